/*
 * Holds the thresholds of a sample log-linear diffusion diagnostic and the per-signal result it
 * produces. It also renders that result as one localized line of text. Validate throws on an
 * unknown protocol tag or on any threshold out of range. The result record starts with empty
 * arrays and "unassessed" states, so its counts and Describe work before any fit fills it.
 * Describe passes each state and reason string through SampleDiffusionLinearDiagnostic.Label to
 * get display text.
 */
using System;
using System.IO;
using System.Linq;

namespace PelbeTor.Core;

/// <summary>
/// Predeclared policy for the sample log-linear diffusion diagnostic.
/// </summary>
public sealed record SampleDiffusionLinearPolicy
{
    /// <summary>
    /// Validate accepts only this exact tag, so changing the default or any init value makes every
    /// instance fail validation.
    /// </summary>
    public string Protocol { get; init; } = "sample-log-linear-policy-v1";
    /// <summary>
    /// Four distinct gradient levels: an intercept, a slope, and two residual
    /// degrees of freedom.
    /// </summary>
    public int MinimumDistinctB { get; init; } = 4;
    public double RelativeSignalFloor { get; init; } = 0.02;
    public double AbsoluteSignalFloor { get; init; } = 0.0;
    public double MinimumRSquared { get; init; } = 0.8;
    /// <summary>Relative one-standard-error in D; point 0.5 is 50%.</summary>
    public double MaximumRelativeStandardError { get; init; } = 0.5;
    /// <summary>Relative linear/nonlinear difference cap; point 0.5 caps it at 50%.</summary>
    public double MaximumLinearNonlinearRelativeDifference { get; init; } = 0.5;

    public void Validate()
    {
        // The five doubles are summed so that a single NaN or infinity among them fails the
        // finiteness test. MinimumDistinctB must lie in 4..10000, and the two maximums only need
        // to be positive, with no upper bound.
        if (Protocol != "sample-log-linear-policy-v1" ||
            MinimumDistinctB is < 4 or > 10000 ||
            !double.IsFinite(RelativeSignalFloor + AbsoluteSignalFloor + MinimumRSquared +
                MaximumRelativeStandardError +
                MaximumLinearNonlinearRelativeDifference) ||
            RelativeSignalFloor < 0d || RelativeSignalFloor >= 1d ||
            AbsoluteSignalFloor < 0d ||
            MinimumRSquared < 0d || MinimumRSquared > 1d ||
            MaximumRelativeStandardError <= 0d ||
            MaximumLinearNonlinearRelativeDifference <= 0d)
        {
            // Every failure gives the same message, so the message does not tell which field was
            // rejected.
            throw new InvalidDataException(
                "Unknown or invalid predeclared sample log-linear diagnostic policy.");
        }
    }
}

/// <summary>Log-linear diagnostic result for one signal.</summary>
public sealed record SampleDiffusionLinearSignal
{
    /// <summary>
    /// With empty arrays, TotalRows and UsedRows are 0 and Describe prints "none" for exclusions
    /// instead of failing on null.
    /// </summary>
    public SampleDiffusionLinearSignal()
    {
        BSi = Array.Empty<double>();
        SignedSignal = Array.Empty<double>();
        Used = Array.Empty<bool>();
        Reasons = Array.Empty<string>();
        GroupBSi = Array.Empty<double>();
        GroupSignedMean = Array.Empty<double>();
        GroupUsed = Array.Empty<bool>();
        GroupLogSignal = Array.Empty<double?>();
        GroupLogPrediction = Array.Empty<double?>();
        GroupLogResidual = Array.Empty<double?>();
        State = "unassessed";
        Comparison = "unassessed";
        GuardReasons = Array.Empty<string>();
    }

    public int Index { get; init; }
    public double? Ppm { get; init; }
    public double[] BSi { get; init; }
    public double[] SignedSignal { get; init; }
    public bool[] Used { get; init; }
    public string[] Reasons { get; init; }
    public int TotalRows => SignedSignal.Length;
    /// <summary>
    /// Used is read in step with SignedSignal and Reasons, and Describe indexes Used by each
    /// Reasons position, so Reasons must not be longer than Used.
    /// </summary>
    public int UsedRows => Used.Count(v => v);
    public int DistinctBUsed { get; init; }
    public double AppliedSignalFloor { get; init; }
    public double[] GroupBSi { get; init; }
    public double[] GroupSignedMean { get; init; }
    public bool[] GroupUsed { get; init; }
    public double?[] GroupLogSignal { get; init; }
    public double?[] GroupLogPrediction { get; init; }
    public double?[] GroupLogResidual { get; init; }
    public double? SlopePerBSi { get; init; }
    public double? LogIntercept { get; init; }
    public double? MeasuredD { get; init; }
    public double? DStandardError { get; init; }
    public double? RSquared { get; init; }
    public double? RelativeStandardError { get; init; }
    public double? LinearNonlinearRelativeDifference { get; init; }
    public string State { get; init; }
    public string Comparison { get; init; }
    public string[] GuardReasons { get; init; }
    public SupportPreflightEstimate? NonlinearComparison { get; init; }
    /// <summary>
    /// True only for the exact string "usable"; every other state, "unassessed" included, counts as
    /// not admissible.
    /// </summary>
    public bool IsAdmissible => State == "usable";

    /// <summary>
    /// Index is printed 1-based, so Index 0 shows as "Signal 1". Excluded rows are grouped by
    /// reason with counts: two rows with reason x and one with y give "x (2); y (1)", each passed
    /// through Label.
    /// </summary>
    public string Describe(string language = "es")
    {
        // Any language other than "es" gives English text with en-GB number formatting.
        var es = language == "es";
        var culture = System.Globalization.CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        // G7 keeps seven significant digits: 1.23456789 prints as "1,234568" under es-ES and as
        // "1.234568" under en-GB. A null value prints as an em dash.
        string N(double? v) => v?.ToString("G7", culture) ?? "—";
        string S(string v) => SampleDiffusionLinearDiagnostic.Label(v, language);
        // When NonlinearComparison is null, its D prints as a dash and its state as
        // "unassessed".
        return (es ? "Señal " : "Signal ") + (Index + 1)
            + (Ppm is null ? "" : " · δ " + Ppm.Value.ToString("G7", culture) + " ppm")
            + $": N={UsedRows}/{TotalRows}; " + (es ? "niveles b distintos=" : "distinct b levels=")
            + DistinctBUsed + "; D " + N(MeasuredD) + " ± " + N(DStandardError)
            + " ×10⁻⁹ m²/s; R²(log I)=" + N(RSquared) + "; "
            + (es ? "pendiente ln(I)/b=" : "ln(I)/b slope=") + N(SlopePerBSi) + "; "
            + S(Comparison) + "; " + S(State)
            + (GuardReasons.Length == 0 ? "" : "; " + string.Join("; ", GuardReasons.Select(S)))
            + ". " + (es ? "D no lineal firmada=" : "Signed nonlinear D=")
            + N(NonlinearComparison?.MeasuredD) + "; "
            + S(NonlinearComparison?.State ?? "unassessed") + ". "
            + (es ? "Exclusiones: " : "Exclusions: ") + (Used.All(v => v)
                ? (es ? "ninguna." : "none.")
                : string.Join("; ", Reasons.Where((a, i) => !Used[i]).GroupBy(v => v)
                    .Select(g => S(g.Key) + " (" + g.Count() + ")"))) + ".";
    }
}
