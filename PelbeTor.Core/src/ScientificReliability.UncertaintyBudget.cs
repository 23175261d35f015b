/*
 * Holds a revisioned inventory of scientific uncertainty sources and turns it into correlated
 * Gaussian draws. The budget record validates its own shape and model-bias rules, and reports
 * which inputs are still missing before any calculation may run. The sampler's constructor
 * validates a snapshot, refuses to build while anything is missing, and factors the correlation
 * matrix once. Each later Draw call reuses that factor.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using MathNet.Numerics;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace PelbeTor.Core;

/// <summary>
/// Reviewed, versioned source inventory for scientific uncertainty.
/// This is deliberately separate from compatibility source preferences.
/// </summary>
public sealed record ScientificUncertaintyBudget
{
    public const string CurrentSchema = "pelbetor.uncertainty-budget.v1";
    public string Schema { get; init; } = CurrentSchema;

    /// <summary>Immutable revision identity.</summary>
    public string Revision { get; init; } = Guid.NewGuid().ToString("N");

    public ScientificUncertaintySource[] Sources { get; init; } = [];

    /// <summary>Symmetric j×j correlation matrix.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double[][]? Correlations { get; init; }
    public bool CorrelationsReviewed { get; init; }
    public string CorrelationEvidence { get; init; } = "";

    public string ModelBiasStatus { get; init; } = "unknown";
    public string ModelBiasEvidence { get; init; } = "";
    public string[] Limitations { get; init; } = [];

    /// <summary>
    /// Copies the source and limitation arrays, each source record shallowly and each correlation
    /// row, so later edits to the caller's arrays cannot alter a validated copy.
    /// </summary>
    public ScientificUncertaintyBudget Snapshot() =>
        this with
        {
            Sources = [.. Sources.Select(s => s with { })],
            Correlations = Correlations?.Select(r => r.ToArray()).ToArray(),
            Limitations = [.. Limitations]
        };

    public void Validate()
    {
        // The revision must parse as a 32-digit hex GUID. There must be 1 to 128 sources, and
        // their Ids must be unique under ordinal comparison.
        if (Schema != CurrentSchema ||
            !Guid.TryParseExact(Revision, "N", out _) ||
            Sources is null || Sources.Length is < 1 or > 128 ||
            Sources.Any(s => s is null) ||
            Sources.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count() != Sources.Length ||
            CorrelationEvidence is null || CorrelationEvidence.Length > 20_000 ||
            ModelBiasEvidence is null || ModelBiasEvidence.Length > 20_000 || ModelBiasStatus is not ("unknown" or "declared-stochastic-discrepancy") ||
            Limitations is null || Limitations.Length > 100 ||
            Limitations.Any(s => string.IsNullOrWhiteSpace(s) || s.Length > 10_000))
        {
            throw new ArgumentException("Invalid uncertainty budget schema, revision, sources or limitations.");
        }
        foreach (var source in Sources)
        {
            source.Validate();
        }

        // Model bias can be declared only with evidence and a source whose Kind and Effect are
        // both "model-bias". While the status is "unknown", no model-bias source may carry a
        // standard uncertainty.
        if (ModelBiasStatus == "declared-stochastic-discrepancy")
        {
            if (string.IsNullOrWhiteSpace(ModelBiasEvidence) ||
                !Sources.Any(s => s.Kind == "model-bias" && s.Effect == "model-bias"))
            {
                throw new ArgumentException("A declared model discrepancy needs a documented bias source; absence never means zero bias.");
            }
        }
        else if (ModelBiasStatus == "unknown" &&
                 Sources.Any(s => s.Effect == "model-bias" && s.StandardUncertainty != null))
        {
            throw new ArgumentException("Known stochastic discrepancy inputs require declared-stochastic-discrepancy status and evidence; unknown model bias cannot be included as if known.");
        }

        if (CorrelationsReviewed && string.IsNullOrWhiteSpace(CorrelationEvidence))
        {
            throw new ArgumentException("Reviewed correlations require their own evidence; a checkbox alone is not a covariance source.");
        }

        if (CorrelationsReviewed && Correlations is null && Sources.Length > 1)
        {
            throw new ArgumentException("Reviewed multi-source dependence requires an explicit correlation matrix. Identity must be deliberately declared.");
        }

        // The Propagate result is discarded; the call runs only so that a malformed matrix throws
        // here, using zero uncertainties and zero sensitivities.
        if (Correlations is not null)
        {
            _ = ScientificUncertainty.Propagate(
                "correlation-contract",
                [.. Sources.Select(s => new UncertaintyInput(s.Id, s.Value, 0.0, "validation only"))],
                new double[Sources.Length],
                0,
                Correlations);
        }
    }

    /// <summary>Every required input for a scientific/GUM calculation; empty only when complete.</summary>
    public string[] Missing(bool includeProbabilityModel = false)
    {
        Validate();
        // A source counts as missing when it lacks a standard uncertainty or evidence. When
        // sampling is requested, any non-"gaussian" distribution also counts. For example, two
        // complete sources with CorrelationsReviewed false yield only
        // ["source-correlations-unreviewed"].
        var missing = Sources
            .Where(s => s.StandardUncertainty == null || string.IsNullOrWhiteSpace(s.Evidence) ||
                        (includeProbabilityModel && s.Distribution != "gaussian"))
            .Select(s => s.Id)
            .ToList();
        if (Sources.Length > 1)
        {
            if (!CorrelationsReviewed || Correlations == null)
            {
                missing.Add("source-correlations-unreviewed");
            }
        }
        return [.. missing];
    }
}

/// <summary>
/// Parameter/input-uncertainty Monte Carlo contract.
/// </summary>
public sealed class GaussianSourceSampler
{
    private readonly ScientificUncertaintyBudget budget;
    private readonly Matrix<double> root;
    /// <summary>
    /// The order matches the values returned by Draw, since both follow budget.Sources.
    /// </summary>
    public string[] SourceIds => [.. budget.Sources.Select(s => s.Id)];
    public string InputHash { get; }
    internal GaussianSourceSampler(ScientificUncertaintyBudget input)
    {
        input.Validate(); budget = input.Snapshot();
        // Any missing entry blocks construction. With more than one source this requires a
        // reviewed matrix, so the [[1.0]] fallback below is reached only for a single source.
        var missing = budget.Missing(includeProbabilityModel: true);
        if (missing.Length > 0)
        {
            throw new InvalidOperationException("Unknown uncertainty inputs/dependence cannot be sampled: " + string.Join(", ", missing));
        }

        var correlation = budget.Correlations ?? [[1.0]];
        var matrix = Matrix<double>.Build.Dense(budget.Sources.Length, budget.Sources.Length, (i, j) => correlation[i][j]);
        var evd = matrix.Evd(Symmetricity.Symmetric);
        // Builds root = V·diag(√λ) so that root·rootᵀ rebuilds the matrix. Eigenvalues below zero
        // are clamped to 0 so the square root stays real. For [[1,0.5],[0.5,1]], λ = 1.5 and 0.5,
        // with vectors (1,1)/√2 and (1,−1)/√2.
        root = evd.EigenVectors * Matrix<double>.Build.DenseDiagonal(
            matrix.RowCount,
            matrix.ColumnCount,
            i => Math.Sqrt(Math.Max(0.0, evd.EigenValues[i].Real)));
        // Computed over a fixed schema tag plus the validated snapshot, not the caller's instance.
        InputHash = ScientificReliability.Hash(new { schema = "reviewed-gaussian-sources-v1", budget });
    }

    /// <summary>Returns dependent absolute Gaussian source draws for one candidate.</summary>
    public double[] Draw(Random random, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(random);
        ct.ThrowIfCancellationRequested();
        var independent = Vector<double>.Build.Dense(budget.Sources.Length, _ => ScientificUncertainty.DrawStandardNormal(random));
        // Applying root gives standard-normal values whose correlation follows the reviewed
        // matrix.
        var dependent = root * independent;
        // Each draw is Value + u·z; for example, Value 10, u 0.2 and z 1.5 give 10.3.
        var values = budget.Sources.Select((source, i) => source.Value + source.StandardUncertainty!.Value * dependent[i]).ToArray();
        // A huge Value or uncertainty can overflow to infinity. The whole draw is then rejected
        // rather than returned.
        if (values.Any(v => !double.IsFinite(v)))
        {
            throw new InvalidDataException("Gaussian source draw overflow: no nonfinite input is published.");
        }

        return values;
    }
}
