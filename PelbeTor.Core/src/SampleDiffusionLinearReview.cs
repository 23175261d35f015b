/*
 * Holds a linear diffusion diagnostic over signed sample signals and checks that it still agrees
 * with the data it was built from. Validate checks the policy first. It then requires the fixed
 * identity strings and a valid measured-D range. Next it recomputes the input hash from the
 * signals, bounds, optional ppm values and policy, and the evidence hash from the record itself.
 * Last, it checks each signal's internal consistency. Describe builds a Spanish or English summary
 * and appends each signal's own description.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Globalization;
using System.Security.Cryptography;

namespace PelbeTor.Core;

/// <summary>Linear diffusion diagnostic over signed sample signals.</summary>
public sealed record SampleDiffusionLinearReview
{
    /// <summary>
    /// Validate accepts only these default values, so changing a default here without changing
    /// Validate makes every record fail.
    /// </summary>
    public string Schema { get; init; } = "pelbetor.sample-diffusion-linear-review.v1";
    public string Protocol { get; init; } = "sample-log-linear-signed-observations-v1";
    public string RangeBasis { get; init; } = "measured";
    public string DiffusionUnit { get; init; } = "1e-9 m2/s";
    public string NoiseCompatibility { get; init; } = "unknown";
    /// <summary>
    /// Measured D bounds are inclusive, in DiffusionUnit, and must pass ValidRange.
    /// </summary>
    public double MinimumMeasuredD { get; init; }
    public double MaximumMeasuredD { get; init; }
    public SampleDiffusionLinearPolicy Policy { get; init; } = new();
    /// <summary>
    /// Must equal the hash recomputed from the first signal's b values, all signed signals, the
    /// bounds, the ppm values and the policy.
    /// </summary>
    public string InputSha256 { get; init; } = "";
    public string EvidenceSha256 { get; init; } = "";
    public SampleDiffusionLinearSignal[] Signals { get; init; } = [];
    public string Status { get; init; } = "requires-review";
    /// <summary>
    /// Always true and kept out of JSON, so it is never read back from stored data.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ReviewRequired => true;

    /// <summary>
    /// Throws InvalidDataException on the first mismatch, either record-level or per-signal.
    /// </summary>
    public void Validate()
    {
        Policy.Validate();
        // The Signals.Length check comes before any Signals[0] access, so an empty array fails
        // here and is never indexed. ppm is passed as null only when no signal has one. Otherwise
        // each Ppm is read through Value, which throws InvalidOperationException if only some
        // signals have ppm.
        if (Schema != "pelbetor.sample-diffusion-linear-review.v1"
            || Protocol != "sample-log-linear-signed-observations-v1"
            || RangeBasis != "measured"
            || DiffusionUnit != "1e-9 m2/s"
            || NoiseCompatibility != "unknown"
            || !SampleDiffusionLinearDiagnostic.ValidRange(MinimumMeasuredD, MaximumMeasuredD)
            || !SampleDiffusionLinearDiagnostic.ValidHash(InputSha256)
            || Signals.Length == 0
            || InputSha256 != SampleDiffusionLinearDiagnostic.InputHash(
                Signals[0].BSi,
                Signals.Select(s => s.SignedSignal).ToArray(),
                MinimumMeasuredD,
                MaximumMeasuredD,
                Signals.All(s => !s.Ppm.HasValue) ? null : Signals.Select(s => s.Ppm!.Value).ToArray(),
                Policy)
            || EvidenceSha256 != SampleDiffusionLinearDiagnostic.EvidenceHash(this))
            throw new System.IO.InvalidDataException("Sample linear diagnostic no longer matches its signed observations, policy, bounds or evidence.");
        // Per-signal checks run only after both hashes match.
        for (int i = 0; i < Signals.Length; i++)
        {
            var s = Signals[i];
            // Each signal must sit at its own index and share the first signal's b values. Its row
            // arrays must match TotalRows, and its group arrays must be parallel. DistinctBUsed
            // must count the true GroupUsed entries, so [true,false,true] requires 2. An
            // admissible signal also needs a positive MeasuredD, at least MinimumDistinctB used
            // groups and no guard reasons.
            if (s.Index != i
                || !s.BSi.SequenceEqual(Signals[0].BSi)
                || s.SignedSignal.Length != s.BSi.Length
                || s.Used.Length != s.TotalRows
                || s.Reasons.Length != s.TotalRows
                || s.GroupBSi.Length != s.GroupSignedMean.Length
                || s.GroupBSi.Length != s.GroupUsed.Length
                || s.GroupBSi.Length != s.GroupLogSignal.Length
                || s.GroupBSi.Length != s.GroupLogPrediction.Length
                || s.GroupBSi.Length != s.GroupLogResidual.Length
                || s.DistinctBUsed != s.GroupUsed.Count(v => v)
                || s.NonlinearComparison is null
                || s.NonlinearComparison.Index != i
                || s.BSi.Any(b => !double.IsFinite(b) || b < 0)
                || s.SignedSignal.Any(y => !double.IsFinite(y))
                || (s.IsAdmissible && !(s.MeasuredD is > 0 && s.DistinctBUsed >= Policy.MinimumDistinctB && s.GuardReasons.Length == 0)))
                throw new System.IO.InvalidDataException("Invalid per-signal sample linear diagnostic evidence.");
        }
    }

    /// <summary>
    /// Any language other than "es" gives English. Percentages use the es-ES or en-GB culture, and
    /// the other numbers use the invariant culture. Signal lines are joined with newlines.
    /// </summary>
    public string Describe(string language = "es")
    {
        var es = language == "es";
        return (es ? "Diagnóstico lineal de señales de muestra; D MEDIDA antes de TTMS y temperatura. " : "Sample-signal linear diagnostic; MEASURED D before TTMS and temperature. ")
            + (es ? "Límites inclusivos Dmín–Dmáx: " : "Inclusive Dmin–Dmax bounds: ")
            + MinimumMeasuredD.ToString("G8", CultureInfo.InvariantCulture) + "–" + MaximumMeasuredD.ToString("G8", CultureInfo.InvariantCulture) + " ×10⁻⁹ m²/s. "
            + (es ? "Regresión ln(I)–b con medias firmadas de réplicas al mismo b; grupos completos, sin búsqueda de máscaras ni maximización de R². Suelo predeclarado " : "ln(I)–b regression with signed means of exact-b replicates; complete groups, no mask search or R² maximization. Predeclared floor ") + Policy.RelativeSignalFloor.ToString("P0", CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB")) + (es ? " del máximo positivo y suelo absoluto " : " of positive maximum and absolute floor ") + Policy.AbsoluteSignalFloor.ToString("G6", CultureInfo.InvariantCulture) + (es ? "; no son una estimación de ruido. Los valores no positivos se conservan pero no se logaritman. " : "; these are not a noise estimate. Nonpositive values are retained but not logged. ")
            + string.Join("\n", Signals.Select(s => s.Describe(language))) + "\n"
            + (es ? "SE condicional al subconjunto y modelo log-lineal; no incertidumbre total. Comparación no lineal sobre todos los valores firmados. Un D central dentro de la malla no garantiza cerrar colas de mezclas. No valida referencia, convección, componentes ni masa; no ejecuta ILT y requiere revisión explícita." : "SE is conditional on the subset and log-linear model, not total uncertainty. Nonlinear comparison uses all signed observations. A central D within the grid cannot guarantee closed mixture tails. This does not validate a reference, convection, components or mass; no ILT is run and explicit review is required.");
    }
}
