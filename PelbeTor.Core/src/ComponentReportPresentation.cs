/*
 * Converts archived component results into report rows and explanatory operator text. Resin walks
 * each batch entry that has results. For each component row it collects the matching distribution
 * contract, the assigned amplitudes and the diffusion axis, then passes them to Create. Create
 * turns the flags and data checks into reason codes, computes conditional values from the bins
 * above the saved threshold, and puts complete moments into either the admitted or the withheld
 * slots. Notice and DescribeStoredMeasure build Spanish or English text, and no member keeps state
 * between calls.
 */
using System.Globalization;

namespace PelbeTor.Core;

/// <summary>Read-only operator presentation for archived component reports.
/// It never re-decodes, refits, corrects, relabels, sums, averages or merges batch exports.</summary>
public static class ComponentReportPresentation
{
    public const string Version = "archived-component-presentation-v2";

    /// <summary>
    /// Only the exact code "es" selects Spanish; any other value, including null, returns the
    /// English text.
    /// </summary>
    public static string Notice(string language) => language == "es"
        ? "Cada Cn pertenece únicamente a su señal y rampa; no son especies ni se emparejan entre rampas. La fracción es amplitud de señal, no fracción molar o másica. Los momentos usan amplitudes asignadas originales y el umbral guardado propio de cada componente, no las colas gaussianas ni el umbral visual. Los momentos completos se omiten ante censura, separación no resuelta, falta de convergencia o respuesta desconocida. Los valores condicionados, cuando se muestran aparte, describen sólo los bins admitidos y no una distribución completa. Un R² monoexponencial global de la señal no se adjudica a sus componentes ni valida su separación. No se ha ajustado ni separado nada al exportar."
        : "Each Cn belongs only to its signal and ramp; components are not species and are not matched across ramps. Fractions are signal amplitudes, not molar or mass fractions. Moments use original assigned amplitudes and each component's saved threshold, not Gaussian tails or the visual threshold. Complete moments are withheld for censoring, unresolved separation, missing convergence or unknown response. Conditional values, where listed separately, describe only supported bins, not a complete distribution. A whole-signal mono-exponential R² is not assigned to individual components and does not validate their separation. Nothing is fitted or separated during export.";

    public static ComponentReportRow Create(string sample, string ramp, string signal, string component,
        double? signalFraction, double[] measuredD, double[] correctedD, double[] assigned,
        DistributionMeasure? molecular, double threshold, bool sourceBound, bool converged,
        bool eligible, bool boundary, bool resolved, string? declaredResponseBasis = null)
    {
        // The threshold is relative to the largest assigned amplitude, so it must lie in [0, 1];
        // NaN fails IsFinite and is rejected before the range comparisons.
        if (!double.IsFinite(threshold) || threshold < 0d || threshold > 1d)
            throw new InvalidDataException("An archived component needs its explicit finite moment threshold.");
        // Codes accumulate in check order and duplicates are removed when the row is built, so
        // callers see each reason once.
        List<string> reasons = [];
        if (!sourceBound) reasons.Add("source-unverified");
        if (!converged) reasons.Add("nonconverged");
        if (boundary) reasons.Add("boundary");
        if (!eligible) reasons.Add("component-ineligible");
        if (!resolved) reasons.Add("unresolved");
        DistributionSupportReview? review = null;
        // All of these must hold for support review and conditional values; an empty assigned or
        // axis array, a zero total amplitude or a non-positive corrected value makes alignable
        // false and yields "support-unavailable".
        bool alignable = measuredD.Length > 1 && measuredD.Length == assigned.Length && correctedD.Length == assigned.Length
            && assigned.All(v => double.IsFinite(v) && v >= 0d) && assigned.Sum() > 0d
            && correctedD.All(v => double.IsFinite(v) && v > 0d);
        if (alignable && molecular is not null)
        {
            molecular.Validate();
            double[] molecularWeights = molecular.GetIntegratedWeights();
            // The tolerance scales with the peak amplitude, e.g. a maximum of 2.0 allows 2e-10 per
            // bin; the 1e-25 floor keeps very small amplitudes from demanding exact equality. A
            // mismatch throws instead of adding a reason code.
            double tolerance = Math.Max(1e-25, assigned.Max() * 1e-10);
            if (molecularWeights.Length != assigned.Length || molecularWeights.Where((value, i) => Math.Abs(value - assigned[i]) > tolerance).Any())
                throw new InvalidDataException("The molecular component contract is not bound to these original assigned amplitudes.");
        }
        // Missing molecular centers become NaN for the review. Argument and data exceptions from
        // the review only demote the row to not alignable; other exceptions propagate.
        if (alignable)
            try { review = DistributionSupportReviewService.Evaluate(measuredD, assigned, molecular?.Centers.Select(v => v ?? double.NaN).ToArray()); }
            catch (ArgumentException) { alignable = false; }
            catch (InvalidDataException) { alignable = false; }
        if (!alignable || review is null) reasons.Add("support-unavailable");
        if (review?.LowerCensored == true) reasons.Add("lower-censored");
        if (review?.UpperCensored == true) reasons.Add("upper-censored");
        double? conditionalMw = null, conditionalD = null;
        if (alignable && sourceBound && converged)
        {
            double maximum = assigned.Max();
            // Example: assigned [1, 4, 4, 0.02] with threshold 0.01 gives a cutoff of 0.04, so
            // bins 0, 1 and 2 qualify and bin 3 does not. Zero-amplitude bins never qualify, even
            // when the threshold is 0.
            int[] rankable = Enumerable.Range(0, assigned.Length).Where(i => assigned[i] > 0 && assigned[i] >= maximum * threshold).ToArray();
            double rankedAmplitude = rankable.Sum(i => assigned[i]);
            if (rankedAmplitude > 0)
            {
                // Takes the corrected value of the highest-amplitude bin, and a tie goes to the
                // smaller value; with correctedD [2, 3, 5, 7] the tied bins 1 and 2 give 3.
                conditionalMw = rankable.OrderByDescending(i => assigned[i]).ThenBy(i => correctedD[i]).Select(i => (double?)correctedD[i]).First();
                // Amplitude-weighted mean over qualifying bins only; for the example it is (2·1 +
                // 3·4 + 5·4) / 9 ≈ 3.78.
                conditionalD = rankable.Sum(i => correctedD[i] * (assigned[i] / rankedAmplitude));
            }
        }
        // A molecular contract's basis overrides the declared one, and "unknown" is used when
        // neither is given.
        string basis = molecular?.ResponseBasis ?? declaredResponseBasis ?? "unknown";
        if (basis is not "mass" and not "mass_assumed" and not "number") reasons.Add("response-unknown");
        DistributionMomentSummary? complete = molecular?.Moments(threshold);
        if (molecular is null) reasons.Add("molecular-contract-unavailable");
        // Coverage comes from the zero-threshold moments and is null without a contract, which
        // also blocks admission.
        double? coverage = molecular?.Moments(0d).DomainAmplitudeFraction;
        if (coverage.HasValue && coverage.Value < 1d - 1e-10) reasons.Add("molecular-domain-incomplete");
        // The or-pattern applies only to basis; the boolean flags are combined with && as usual.
        bool completeCandidate = sourceBound && converged && eligible && !boundary && resolved && basis is "mass" or "mass_assumed" or "number";
        bool admitted = completeCandidate && review is not null && !review.LowerCensored && !review.UpperCensored
            && coverage.HasValue && coverage.Value >= 1d - 1e-10;
        // At most one of the two moment triples is filled, admitted values first and withheld
        // candidates second; both stay null without a molecular contract.
        return new ComponentReportRow(
            sample, ramp, signal, component, signalFraction,
            conditionalMw, conditionalD,
            admitted ? complete?.Mn : null, admitted ? complete?.Mw : null, admitted ? complete?.Pdi : null,
            completeCandidate && !admitted ? complete?.Mn : null, completeCandidate && !admitted ? complete?.Mw : null, completeCandidate && !admitted ? complete?.Pdi : null,
            coverage, threshold, basis, [.. reasons.Distinct()]);
    }

    public static string DescribeStoredMeasure(DistributionMeasure measure, ComponentReportRow completeGate, string language)
    {
        bool spanish = language == "es";
        // Culture-specific formatting gives decimal commas for Spanish; the em dash marks any
        // missing value.
        CultureInfo culture = CultureInfo.GetCultureInfo(spanish ? "es-ES" : "en-GB");
        string Number(double? value) => value.HasValue ? value.Value.ToString("G8", culture) : "—";
        var atThreshold = measure.Moments();
        var atZero = measure.Moments(0);
        string summary = (spanish
            ? "Descriptores de los bins guardados, no una distribución completa ni el resultado principal: "
            : "Descriptors of stored bins, not a complete distribution or the primary result: ") +
            $"{measure.Quantity} · {measure.Representation} · {measure.AxisUnit} · {measure.Orientation}. " +
            (spanish ? "Respuesta declarada " : "Declared response ") + measure.ResponseBasis + "; " +
            (spanish ? "umbral guardado " : "saved threshold ") + (measure.MomentRelativeThreshold * 100d).ToString("G6", culture) + " %. " +
            (spanish ? "Media sobre bins admitidos al umbral guardado / 0 %: " : "Mean over admitted bins at saved threshold / 0%: ") +
            $"{Number(atThreshold.Mean)} / {Number(atZero.Mean)}; " +
            (spanish ? "cobertura molecular de todos los centros antes del umbral " : "all mapped-center coverage before threshold ") +
            (atZero.DomainAmplitudeFraction * 100d).ToString("G6", culture) + " %.";
        // Only molecular-mass measures show the gated complete moments, which are the admitted
        // triple from Create and therefore print as dashes unless that row was admitted.
        if (measure.Quantity == "M")
            summary += (spanish ? " Mn/Mw/Đ completos al 0 %: " : " Complete 0% Mn/Mw/Đ: ") +
                $"{Number(completeGate.Mn)} / {Number(completeGate.Mw)} / {Number(completeGate.Pdi)}. " +
                completeGate.State(language) + ".";
        return summary + (spanish
            ? " Amplitud integrada por bin, no altura de densidad. Los descriptores condicionados a un soporte truncado no completan colas externas ni validan especies. Revisión "
            : " Integrated amplitude per bin, not density height. Descriptors conditional on truncated support neither complete exterior tails nor validate species. Revision ") +
            $"{measure.Revision}.";
    }

    /// <summary>Adapts archived resin components without using the requested public label as molecular evidence.</summary>
    public static ComponentReportRow[] Resin(IReadOnlyList<BatchReportEntry> entries)
    {
        List<ComponentReportRow> rows = [];
        // Entries without results are skipped, and every component row of the others yields
        // exactly one report row.
        foreach (BatchReportEntry entry in entries.Where(e => e.Results is not null))
        {
            ResultBundle results = entry.Results!;
            foreach (var row in results.Components.Rows)
            {
                // Missing or unparsable numbers fall back to 0, and the cast truncates any
                // fraction; the component number falls back to PeakNumber before 0.
                int peak = (int)Number(row, "SourcePeakNumber", 0d);
                int component = (int)Number(row, "ComponentNumber", Number(row, "PeakNumber", 0d));
                // SingleOrDefault throws if two contract entries share a peak and component, and
                // it returns null when none match.
                ResinDistributionContractEntry? contract = results.DistributionContracts?.Entries
                    .SingleOrDefault(e => e.SourcePeakNumber == peak && e.ComponentNumber == component);
                string suffix = contract?.Suffix ?? $"Pico{peak}";
                string assignedColumn = $"Assigned_{suffix}_C{component}";
                // A missing assigned column gives an empty array, which later makes the row not
                // alignable.
                double[] assigned = results.ComponentDistributions.Columns.Contains(assignedColumn)
                    ? results.ComponentDistributions.GetNumericColumn(assignedColumn) : [];
                double[] measured = results.Distributions.GetNumericColumn("ObservedDiffusion_1e9m2s");
                // The contract's total factor takes precedence; otherwise the first calibration
                // row is read, and a missing row or key gives NaN, which leaves corrected empty.
                double factor = results.DistributionContracts?.TotalFactor
                    ?? Number(results.Calibration.Rows.FirstOrDefault() ?? new Dictionary<string, string>(), "TotalCorrectionFactor", double.NaN);
                double[] corrected = double.IsFinite(factor) && factor > 0 ? measured.Select(v => v / factor).ToArray() : [];
                // True only when a single diagnostics row exists for the peak and its unresolved
                // interior mode count parses as exactly 0; this value is passed to Create as the
                // resolved flag.
                bool boundary = results.ComponentDiagnostics.Rows.SingleOrDefault(r => Number(r, "PeakNumber", 0d) == peak) is { } diagnostics
                    && Number(diagnostics, "UnresolvedInteriorModeCount", double.NaN) == 0d;
                // Example: peak 2 labelled "A" with shift 1.25 displays "#2 · A · δ 1.25 ppm".
                string displayed = $"#{peak} · {row.GetValueOrDefault("SourcePeakLabel", row.GetValueOrDefault("PeakLabel", ""))}";
                double chemicalShift = Number(row, "ChemicalShiftPpm", double.NaN);
                if (double.IsFinite(chemicalShift))
                    displayed += " · δ " + chemicalShift.ToString("G8", CultureInfo.InvariantCulture) + " ppm";
                // The threshold comes from the contract, then from the row, then defaults to 0.01.
                // A row is source-bound only when a contract exists, and eligibility needs both
                // the row flag and the contract's flag.
                var rawRow = Create($"{entry.Project.SampleName}{ResinSummary.ProcessingSuffix(entry, entries)}",
                    entry.Project.Sample.ExperimentExpression,
                    displayed,
                    $"C{component}",
                    Finite(Number(row, "ComponentSignalFraction", double.NaN)), corrected, measured, assigned,
                    contract?.Mass, contract?.Diffusion.MomentRelativeThreshold ?? Number(row, "MomentRelativeThreshold", 0.01),
                    contract is not null,
                    ScientificResultPolicy.True(row.GetValueOrDefault("InversionConverged")),
                    ScientificResultPolicy.True(row.GetValueOrDefault("ComponentEligibleForSummary")) && (contract?.EligibleForSummary ?? false),
                    ScientificResultPolicy.True(row.GetValueOrDefault("IsBoundaryComponent")), boundary,
                    contract?.Diffusion.ResponseBasis) with
                { SourcePeakNumber = peak, ExcludedFromGlobalSummary = !ResinSummary.IsIncluded(row) };
                // Appended after Create, so this code is not part of its de-duplication.
                if (contract?.Mass is null && !ResinScope.CanContribute(row.GetValueOrDefault("ResinSignalRole")))
                    rawRow = rawRow with
                    {
                        ReasonCodes = [.. rawRow.ReasonCodes, "role-molecular-domain-unavailable"]
                    };
                rows.Add(rawRow);
            }
        }
        return rows.ToArray();
    }

    /// <summary>
    /// Parsing uses invariant culture, so a comma decimal falls back; an absent key also falls
    /// back.
    /// </summary>
    private static double Number(IReadOnlyDictionary<string, string> row, string key, double fallback)
        => double.TryParse(row.GetValueOrDefault(key), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : fallback;

    /// <summary>
    /// Converts NaN and infinities to null so non-finite fractions are reported as missing.
    /// </summary>
    private static double? Finite(double value) => double.IsFinite(value) ? value : null;
}
