/*
 * Copies resin-summary inclusion decisions from recalculated results onto matching peaks of a
 * project, and checks that scientific-core output kept each job peak's inclusion flag and recorded
 * the Rh output temperature. It builds a temperature plan from acquisition TE values or a manual
 * temperature, and parses an explicit pre/post weighing pair out of a title. Results rows are
 * aligned by position with the enabled peaks, so the order of enabled peaks must match the order
 * of summary rows.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelbeTor.Core;

/// <summary>
/// Copies resin-summary membership from recalculated results back into a project
/// when both describe the same ramp, and checks that results preserve it.
/// </summary>
public static class SummaryMembershipService
{
    /// <summary>
    /// Both data roots must be non-blank; they are compared as full paths with any trailing
    /// separator removed, ignoring case. Experiment lists are sorted before comparison, so the same
    /// parsed values in a different order still match, while a repeated value must repeat on both
    /// sides.
    /// </summary>
    public static bool SameRamp(SampleConfiguration a, SampleConfiguration b) =>
        !string.IsNullOrWhiteSpace(a.DataRoot) && !string.IsNullOrWhiteSpace(b.DataRoot) &&
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(a.DataRoot))
            .Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(b.DataRoot)), StringComparison.OrdinalIgnoreCase) &&
        a.ProcessNumber == b.ProcessNumber &&
        ExperimentExpression.Parse(a.ExperimentExpression).OrderBy(value => value)
            .SequenceEqual(ExperimentExpression.Parse(b.ExperimentExpression).OrderBy(value => value));

    /// <summary>
    /// Returns how many target peaks got a new decision. It returns 0 when the ramps differ or the
    /// results lack the inclusion column, and throws when the row count differs from the number of
    /// enabled source peaks.
    /// </summary>
    public static int Apply(SampleConfiguration target, SampleConfiguration source, ResultBundle results,
        string provenance, bool overwrite)
    {
        if (!SameRamp(target, source) || !results.Summary.Columns.Contains("IncludedInResinSummary")) return 0;
        var sourceActive = source.Peaks.Where(p => p.Enabled).ToArray();
        if (results.Summary.Rows.Count != sourceActive.Length)
            throw new InvalidDataException("Result signals do not match the saved project snapshot.");
        int applied = 0;
        for (var i = 0; i < sourceActive.Length; i++)
        {
            var peak = sourceActive[i];
            // A target peak matches on spectrum index and a ppm difference below 1e-6, so 3.5 and
            // 3.5000004 match; zero or several matches skip the row.
            var matches = target.Peaks.Where(p => p.SpectrumIndex == peak.SpectrumIndex && Math.Abs(p.Ppm - peak.Ppm) < 1e-6).ToArray();
            // Without overwrite, an existing decision is kept. The PeakNumber check below
            // therefore runs only for rows that reach it.
            if (matches.Length != 1 || (!overwrite && matches[0].SummaryMembership is not null)) continue;
            var row = results.Summary.Rows[i];
            // Row i must carry PeakNumber i + 1 in invariant culture, so the first row must read
            // "1".
            if (!row.TryGetValue("PeakNumber", out var rowNumber) || rowNumber != (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture))
                throw new InvalidDataException("Result signal order does not match the saved project snapshot.");
            var included = ResinSummary.IsIncluded(row);
            // A missing membership compares as null against a bool, which is unequal, so a first
            // decision is always written; an identical decision is neither rewritten nor counted.
            if (matches[0].SummaryMembership?.Included != included)
            {
                matches[0].SummaryMembership = new SummaryMembershipDecision(included, DateTimeOffset.UtcNow, provenance);
                applied++;
            }
        }
        return applied;
    }

    public static void ValidateOutput(AnalysisJob job, ResultBundle results)
    {
        // Rows are compared with job peaks by index, so a reordered or shortened result fails even
        // when the counts of included peaks agree.
        if (results.Summary.Rows.Count != job.Peaks.Length || !results.Summary.Columns.Contains("IncludedInResinSummary") ||
            job.Peaks.Where((p, i) => p.IncludedInResinSummary != ResinSummary.IsIncluded(results.Summary.Rows[i])).Any())
            throw new InvalidDataException("Scientific core did not preserve resin-summary membership. Update the scientific core before recalculating.");
        if (!results.Calibration.Columns.Contains("OutputTemperatureK"))
            throw new InvalidDataException("Scientific core does not record the temperature used for Rh. Update the scientific core before recalculating.");
    }
}
/// <summary>
/// Factor scales results from the mean sample temperature to OutputK; without correction it is 1
/// and OutputK is the sample mean.
/// </summary>
public sealed record TemperaturePlan(double SampleK, double MinimumK, double MaximumK, double Factor, double OutputK)
{
    /// <summary>
    /// The span must strictly exceed 1 K; a single manual value has zero span and never warns.
    /// </summary>
    public bool HasThermalDrift => MaximumK - MinimumK > 1.0;
    // Deliberately non-blocking: the drift only produces a warning text.
    public string Warning => HasThermalDrift ? ReferenceText.Pick("Deriva térmica >1 K dentro de la rampa: revisar estacionariedad; la media TE no elimina la deriva.", "Within-ramp thermal drift >1 K: review stationarity; mean TE does not remove drift.") : "";

    /// <summary>
    /// Example: TE values 298 and 300 K give a mean of 299, min 298 and max 300, so the 2 K span
    /// warns. With correction and a 310 K reference, Factor is 310/299 ≈ 1.037 and OutputK is 310;
    /// without correction, Factor is 1 and OutputK is 299.
    /// </summary>
    public static TemperaturePlan Create(AnalysisSettings settings, IReadOnlyList<NumericExperimentInfo> ramp)
    {
        void Positive(double value)
        {
            if (!double.IsFinite(value) || value <= 0)
                throw new InvalidOperationException(ReferenceText.Pick("La temperatura debe ser positiva y finita (K).", "Temperature must be positive and finite (K)."));
        }

        double[] values;
        if (settings.UseAcquisitionTemperature)
        {
            // An empty ramp, or any experiment with a missing, non-finite or non-positive TE,
            // stops the plan instead of averaging the remaining values.
            if (ramp.Count == 0 || ramp.Any(e => e.TemperatureK is not { } k || !double.IsFinite(k) || k <= 0))
                throw new InvalidOperationException(ReferenceText.Pick("Falta TE válido en la rampa. Cargue los experimentos o seleccione temperatura manual explícitamente.", "Valid TE is missing in this ramp. Load the experiments or explicitly select manual temperature."));
            values = ramp.Select(e => e.TemperatureK!.Value).ToArray();
        }
        else
        {
            Positive(settings.ManualTemperatureK);
            values = [settings.ManualTemperatureK];
        }
        // The reference temperature is validated only when correction is on, because only then is
        // it used.
        if (settings.CorrectTemperature) Positive(settings.ReferenceTemperatureK);
        var sample = values.Average();
        return new TemperaturePlan(sample, values.Min(), values.Max(),
            settings.CorrectTemperature ? settings.ReferenceTemperatureK / sample : 1.0,
            settings.CorrectTemperature ? settings.ReferenceTemperatureK : sample);
    }
}

/// <summary>
/// Extracts an explicit pre/post weighing pair from a short title note
/// instead of treating arbitrary title numbers as sample masses.
/// </summary>
public static class TitleWeighings
{
    /// <summary>
    /// Accepts an optional ASCII or Unicode minus or plus sign and a dot or comma decimal,
    /// including forms such as ".5" or ",5".
    /// </summary>
    private const string Number = @"[+\-−]?(?:\d+(?:[.,]\d+)?|[.,]\d+)";

    /// <summary>
    /// The lookbehind keeps a match from starting inside a word or another number. The lookahead
    /// rejects an amount followed by "/", so a value such as "mg/mL" is not read as a mass.
    /// </summary>
    private static readonly Regex Amount = new($@"(?<![\p{{L}}\p{{N}}.,+\-−])(?<value>{Number})\s*(?<unit>mg|g)\b(?!\s*/)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches two numbers joined by "/", ";", "→" or the word "y" that share one trailing unit, as
    /// in "10,5/12,0 mg".
    /// </summary>
    private static readonly Regex SharedUnit = new($@"(?<![\p{{L}}\p{{N}}.,+\-−])(?<first>{Number})\s*(?:/|;|→|\by\b)\s*(?<second>{Number})\s*(?<unit>mg|g)\b(?!\s*/)", RegexOptions.IgnoreCase);

    /// <summary>
    /// "0.012 g y 0.015 g" yields two separate amounts and no shared form, giving 12 and 15 mg.
    /// "10,5/12,0 mg" yields one amount (12,0 mg) plus one shared form, giving 10.5 and 12 mg. Any
    /// other count returns null.
    /// </summary>
    public static Preparation? Parse(string title, string source)
    {
        var matches = Amount.Matches(title);
        double pre;
        double post;
        if (matches.Count == 2 && TitleWeighings.SharedUnit.Matches(title).Count == 0)
        {
            pre = Mg(matches[0].Groups["value"].Value, matches[0].Groups["unit"].Value);
            post = Mg(matches[1].Groups["value"].Value, matches[1].Groups["unit"].Value);
        }
        else if (matches.Count is 1 && TitleWeighings.SharedUnit.Matches(title) is { Count: 1 } shared)
        {
            pre = Mg(shared[0].Groups["first"].Value, shared[0].Groups["unit"].Value);
            post = Mg(shared[0].Groups["second"].Value, shared[0].Groups["unit"].Value);
        }
        else return null;
        // A NaN from a failed parse makes the sum non-finite. The second weighing must exceed the
        // first, so equal or reversed pairs return null.
        return double.IsFinite(pre + post) && pre > 0 && post > pre ? new Preparation(pre, post, title, source) : null;
    }

    private static double Mg(string value, string unit)
    {
        // Commas become dots and the Unicode minus becomes ASCII before invariant parsing; an
        // unparsable value yields NaN rather than throwing.
        if (!double.TryParse(value.Replace(',', '.').Replace('−', '-'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var number)) return double.NaN;
        // Grams are converted to milligrams, so "0.012 g" becomes 12.
        return number * (unit.Equals("g", StringComparison.OrdinalIgnoreCase) ? 1000 : 1);
    }
}

/// <summary>
/// Versioned inner-iteration evidence for the upstream TrainMF-v2.2 contract,
/// serialized with snake_case JSON names.
/// </summary>
public sealed record TrainMfV22InnerDiagnostics
{
    /// <summary>True only for an explicit upstream `Converged` exit.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("converged")]
    public bool Converged { get; init; }

    /// <summary>Upstream bounded exit reason; defaults to `maximum_iterations`.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("exit_reason")]
    public string ExitReason { get; init; } = "maximum_iterations";

    /// <summary>NNLS residual of the final inner solve.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("nnls_residual")]
    public double NnlsResidual { get; init; }

    /// <summary>Upstream residual convergence target used by the inner solver.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("residual_target")]
    public double ResidualTarget { get; init; }

    /// <summary>Upstream floating-point residual allowance that is also accepted as reached.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("roundoff_tolerance")]
    public double RoundoffTolerance { get; init; }

    /// <summary>Number of upstream inner iterations executed before convergence or truthful exhaustion.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("iterations")]
    public int Iterations { get; init; }

    /// <summary>True when upstream leaves an entirely zero f vector unchanged.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("zero_initialization_guard")]
    public bool ZeroInitializationGuard { get; init; }

    /// <summary>Scale applied to the upstream NNLS input block without changing physics.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("input_scale")]
    public double InputScale { get; init; }

    /// <summary>High-level residual reported in addition to `NnlsResidual` for API clarity.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("residual")]
    public double Residual { get; init; }
}

/// <summary>
/// Result of the v2.2 inner NNLS solve: the distribution and its diagnostics.
/// </summary>
public sealed record TrainMfV22InnerResult(double[] Distribution, TrainMfV22InnerDiagnostics Diagnostics);
