/*
 * Rewrites per-signal result rows, held as string dictionaries, so that each row carries a
 * scientific result state and eligibility flags, with NaN in place of numbers that its
 * convergence, component and response evidence do not support. It then pools the eligible rows
 * into sample-level statistics. Normalize gives each summary row its recorded convergence flag
 * from the diagnostics and then calls Apply. Eligible and DescriptorEligible are the gates that
 * Apply uses, and SampleView reuses them to choose which rows feed each mean. Flags are read
 * leniently, so a missing or unrecognised value passes every "not false" check.
 */
using System.Globalization;

namespace PelbeTor.Core;

/// <summary>
/// Builds the observed quantities or the canonical hydrodynamic form supported
/// by the adjacent response record; absent evidence remains numerically absent.
/// </summary>
public static class ScientificResultPolicy
{
    /// <summary>
    /// Apply stamps this version on every row it processes. HasResponseOnlyBlock accepts it, or v1,
    /// as proof that a stored blocked-response-unknown state came from this policy.
    /// </summary>
    public const string Version = "scientific-result-v2";

    /// <summary>
    /// Language "es" selects Spanish and any other value selects English. An unrecognised status is
    /// returned unchanged.
    /// </summary>
    public static string Describe(string status, string language) => status switch
    {
        "blocked-nonconverged" => language == "es" ? "Bloqueado: inversión sin convergencia" : "Blocked: inversion did not converge",
        "blocked-unresolved-components" => language == "es" ? "Bloqueado: componentes no resueltas" : "Blocked: unresolved components",
        "blocked-response-unknown" => language == "es" ? "Momentos moleculares no disponibles: respuesta desconocida" : "Molecular moments unavailable: unknown response",
        "apparent-model-dependent" => language == "es" ? "Aparente · depende del modelo" : "Apparent · model-dependent",
        "historical-convergence-unverified" => language == "es" ? "Histórico: convergencia no documentada" : "Historical: convergence not documented",
        _ => status
    };

    /// <summary>
    /// Null gives a null normalized value, which matches neither pattern. False and True are
    /// therefore not complements: a missing value, "" or "yes" is neither false nor true.
    /// </summary>
    public static bool False(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        return normalized is "0" or "false";
    }
    public static bool True(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        return normalized is "1" or "true";
    }
    /// <summary>
    /// A missing flag does not block a row, so rows without convergence data stay eligible. For
    /// example, if all three flags are absent and the basis is "mass", the result is true. An
    /// unknown response basis always fails.
    /// </summary>
    public static bool Eligible(IReadOnlyDictionary<string, string> row) =>
        !False(row.GetValueOrDefault("InversionConverged")) &&
        !False(row.GetValueOrDefault("DistributionResultEligible")) &&
        !False(row.GetValueOrDefault("ComponentEligibleForSummary")) &&
        row.GetValueOrDefault("SignalResponseBasis") != "unknown" &&
        row.GetValueOrDefault("ComponentSelectionPolicy") is not ("global-unresolved" or "unresolved-boundary");

    /// <summary>
    /// The component controls also reject boundary components, which Eligible does not. With an
    /// unknown response, convergence must be explicitly true, and the only allowed distribution
    /// block is the response-only one.
    /// </summary>
    public static bool DescriptorEligible(IReadOnlyDictionary<string, string> row) =>
        ComponentControlsPass(row) &&
        !False(row.GetValueOrDefault("DescriptorResultEligible")) &&
        ((row.GetValueOrDefault("SignalResponseBasis") != "unknown" && Eligible(row)) ||
         (row.GetValueOrDefault("SignalResponseBasis") == "unknown" &&
          True(row.GetValueOrDefault("InversionConverged")) &&
          (!False(row.GetValueOrDefault("DistributionResultEligible")) ||
           HasResponseOnlyBlock(row))));

    /// <summary>
    /// This holds Eligible's component checks without the convergence and response conditions, plus
    /// a boundary-component exclusion.
    /// </summary>
    private static bool ComponentControlsPass(IReadOnlyDictionary<string, string> row) =>
        !False(row.GetValueOrDefault("ComponentEligibleForSummary")) &&
        !True(row.GetValueOrDefault("IsBoundaryComponent")) &&
        row.GetValueOrDefault("ComponentSelectionPolicy") is not ("global-unresolved" or "unresolved-boundary");

    private static bool HasResponseOnlyBlock(IReadOnlyDictionary<string, string> row)
    {
        // Response is the sole unresolved condition.  Any other convergence,
        // component, or distribution failure remains unavailable.
        if (row.GetValueOrDefault("SignalResponseBasis") != "unknown") return false;
        // The empty default keeps StartsWith safe when the state has not been written yet.
        var state = row.GetValueOrDefault("ScientificResultState", "");
        // Any stored blocked state other than the response one means some other failure was
        // recorded.
        if (state.StartsWith("blocked-", StringComparison.Ordinal) && state != "blocked-response-unknown") return false;
        // Apply writes DistributionResultEligible as "0" for every blocked row. On a second pass,
        // the stored state and the policy version are what keep a response-only row
        // descriptor-eligible.
        return row.GetValueOrDefault("DistributionEligibilityReason") == "unknown-response" ||
            (state == "blocked-response-unknown" &&
             row.GetValueOrDefault("ScientificPolicyVersion") is "scientific-result-v1" or Version);
    }

    public static void Apply(Dictionary<string, string> row)
    {
        if (!row.ContainsKey("GlobalMonoexponentialMWDa") && !row.ContainsKey("SelectedComponentNumber"))
            row["GlobalMonoexponentialMWDa"] =
                row.GetValueOrDefault("AverageMolecularWeightDa", "NaN");
        // A distribution Mw replaces the historical average, so the old interval bounds no longer
        // apply and are set to NaN.
        if (row.TryGetValue("WeightAverageMolecularWeightDa", out var weightAverage))
        {
            row["AverageMolecularWeightDa"] = weightAverage;
            row["MassEstimator"] = "distribution-Mw; response=" +
                row.GetValueOrDefault("SignalResponseBasis", "mass_assumed");
            row["AverageMolecularWeightLowerDa"] = row["AverageMolecularWeightUpperDa"] = "NaN";
        }
        else
            row.TryAdd("MassEstimator", "historical estimator; review before comparison");
        var descriptorEligible = DescriptorEligible(row);
        // This is the unknown-response branch of DescriptorEligible without its convergence and
        // DescriptorResultEligible requirements. It therefore labels the blocking reason, not
        // descriptor availability.
        var responseOnly = row.GetValueOrDefault("SignalResponseBasis") == "unknown" &&
            ComponentControlsPass(row) &&
            (!False(row.GetValueOrDefault("DistributionResultEligible")) ||
             HasResponseOnlyBlock(row));
        // Non-convergence outranks the response reason. For example, with converged "1", basis
        // "unknown", passing components and no distribution flag, Eligible is false and
        // responseOnly is true, giving "blocked-response-unknown". An eligible row with no
        // convergence flag becomes "historical-convergence-unverified".
        var state = !Eligible(row) ?
            (False(row.GetValueOrDefault("InversionConverged")) ?
                "blocked-nonconverged" :
                responseOnly ? "blocked-response-unknown" : "blocked-unresolved-components") :
            (True(row.GetValueOrDefault("InversionConverged")) ?
                "apparent-model-dependent" : "historical-convergence-unverified");
        row["ScientificResultState"] = state;
        row["ScientificPolicyVersion"] = Version;
        row["DistributionResultEligible"] = state.StartsWith("blocked-") ? "0" : "1";
        row["DescriptorResultEligible"] = descriptorEligible ? "1" : "0";
        // An unknown-response row can only be descriptor-eligible when convergence is true. So the
        // historical descriptor state arises only for rows with a declared response.
        row["DescriptorResultState"] = descriptorEligible
            ? (!True(row.GetValueOrDefault("InversionConverged"))
                ? "historical-convergence-unverified"
                : responseOnly ? "descriptive-response-only" : "descriptive-model-dependent")
            : (!True(row.GetValueOrDefault("InversionConverged"))
                ? "unavailable-convergence" : "unavailable-quality-controls");
        // A descriptor exception is a property of this response-free result;
        // distribution summaries retain the pre-existing eligibility value.
        if (responseOnly) row["DistributionEligibilityReason"] = "unknown-response";
        // Only values that parse as numbers are replaced, so text annotations survive. Descriptor
        // columns are spared only when the row is descriptor-eligible, and ToArray snapshots the
        // keys before any values are reassigned.
        if (state.StartsWith("blocked-"))
        {
            foreach (var key in row.Keys.Where(k => IsDerivedProperty(k) &&
                (!descriptorEligible || !IsDescriptorProperty(k))).ToArray())
                if (double.TryParse(row[key], NumberStyles.Float, CultureInfo.InvariantCulture, out _)) row[key] = "NaN";
        }
        var basis = row.GetValueOrDefault("SignalResponseBasis");
        // Log-sigma values need a mass response basis. Unknown and number bases therefore clear
        // them whatever the state is, and status columns are changed only if they already exist.
        if (basis is "unknown" or "number")
        {
            foreach (var key in row.Keys.Where(IsLogSigmaValue).ToArray())
                if (double.TryParse(row[key], NumberStyles.Float, CultureInfo.InvariantCulture, out _)) row[key] = "NaN";
            if (row.ContainsKey("SigmaLogStatus")) row["SigmaLogStatus"] = "unavailable-response-basis";
            if (row.ContainsKey("SigmaLogFilteredStatus")) row["SigmaLogFilteredStatus"] = "unavailable-response-basis";
        }
        else if (state.StartsWith("blocked-"))
        {
            if (row.ContainsKey("SigmaLogStatus")) row["SigmaLogStatus"] = "unavailable-quality-controls";
            if (row.ContainsKey("SigmaLogFilteredStatus")) row["SigmaLogFilteredStatus"] = "unavailable-quality-controls";
        }
        // This applies regardless of eligibility. Mass, infinite-dilution, radius, sigma, log and
        // PDI values are masked, but observed diffusion and support metadata are kept.
        if (!ResinScope.CanContribute(row.GetValueOrDefault("ResinSignalRole")))
        {
            row["IncludedInResinSummary"] = "0";
            row["ResinSummaryExclusionReason"] = "Non-resin signal: " + row["ResinSignalRole"];
            row["MassEstimator"] = "Not applicable: polymer calibration withheld for a non-resin signal";
            foreach (var key in row.Keys.Where(k => !IsSupportMetadata(k) &&
                (k.Contains("MolecularWeight") || k.Contains("MWDa") || k.Contains("InfiniteDilution") || k.Contains("Dinf") ||
                 k.Contains("HydrodynamicRadius") || k == "ComponentRhAngstrom" || k.StartsWith("Sigma") ||
                 k.StartsWith("MatlabLog") || k == "PDI")).ToArray())
                if (double.TryParse(row[key], NumberStyles.Float, CultureInfo.InvariantCulture, out _)) row[key] = "NaN";
        }
    }
    /// <summary>
    /// These counts, thresholds and fractions describe the fit itself. Every masking predicate
    /// excludes them, even the ones whose names start with Sigma.
    /// </summary>
    public static bool IsSupportMetadata(string key) => key is
        "MomentRelativeThreshold" or "SigmaLogValidPointCount" or "MomentSignalFraction" or
        "ComponentMolecularCoverage" or "SigmaLogFilteredPointCount" or "SigmaLogRelativeThreshold" or
        "SigmaLogFilteredSignalFraction";
    private static bool IsLogSigmaValue(string key) => !IsSupportMetadata(key) &&
        (key.StartsWith("SigmaLog") || key.StartsWith("MatlabLog"));
    /// <summary>
    /// These columns survive blocking when the row is descriptor-eligible, including
    /// PrimaryMolecularWeightDa.
    /// </summary>
    public static bool IsDescriptorProperty(string key) => key is
        "AverageObservedDiffusion_1e9m2s" or "PrimaryObservedDiffusion_1e9m2s" or
        "AverageObservedDiffusionCI95_1e9m2s" or "AverageInfiniteDilutionDiffusion_1e9m2s" or
        "PrimaryInfiniteDilutionDiffusion_1e9m2s" or "AverageHydrodynamicRadiusAngstrom" or
        "AverageHydrodynamicRadiusLowerAngstrom" or "AverageHydrodynamicRadiusUpperAngstrom" or
        "PrimaryHydrodynamicRadiusNm" or "ComponentAverageDinf_1e9m2s" or
        "PrimaryMolecularWeightDa" or "ComponentAverageD_1e9m2s" or "ComponentRhAngstrom" or
        "MonoexponentialR2";
    /// <summary>
    /// This is the set of value columns masked for blocked rows, limited by IsDescriptorProperty.
    /// </summary>
    private static bool IsDerivedProperty(string key) => !IsSupportMetadata(key) && (key.StartsWith("Average") || key.StartsWith("Primary") ||
        key.Contains("MolecularWeight") || key.StartsWith("Sigma") || key.StartsWith("MatlabLog") ||
        key == "PDI" || key.StartsWith("ComponentAverage") || key == "ComponentRhAngstrom");
    /// <summary>Measured API-derived whole-signal diffusion.  The historical
    /// column may contain only the selected-component inferred value.</summary>
    public static double WholeSignalMeasuredD(IReadOnlyDictionary<string, string> row, CsvTable calibration)
    {
        // An explicit whole-signal column wins whenever it holds a finite value.
        var observed = NativeAnalysisService.Read(row, "WholeSignalMeasuredDiffusion_1e9m2s");
        if (double.IsFinite(observed)) return observed;
        if (!row.ContainsKey("SelectedComponentNumber")) return NativeAnalysisService.Read(row, "MeasuredDiffusion_1e9m2s");
        // A selected-component result stores the corrected global value; the
        // calibration correction factor recovers the measured diffusion.
        var correction = NativeAnalysisService.Read(
            calibration.Rows.FirstOrDefault() ?? new Dictionary<string, string>(), "TotalCorrectionFactor");
        var corrected = NativeAnalysisService.Read(row, "GlobalMonoexponentialD_1e9m2s");
        // For example, a corrected value of 0.8 with a factor of 1.6 gives 0.5. A zero, negative
        // or non-finite factor gives NaN.
        return double.IsFinite(correction) && correction > 0 ? corrected / correction : double.NaN;
    }
    /// <summary>Original/new result views keep identity distinct while applying
    /// convergence-aware eligibility.  Neither view writes the other's source.</summary>
    public static CsvTable Normalize(CsvTable summary, CsvTable diagnostics)
    {
        var rows = summary.Rows.Select(source =>
        {
            var row = source.ToDictionary();
            // The summary's SourcePeakNumber takes precedence, with PeakNumber and then "" as
            // fallbacks.
            var iteration = diagnostics.Rows.Where(d => d.GetValueOrDefault("PeakNumber") ==
                row.GetValueOrDefault("SourcePeakNumber", row.GetValueOrDefault("PeakNumber", ""))).ToArray();
            // Only a single unambiguous match supplies convergence. Zero or several matches leave
            // the row's own flag in place.
            if (iteration.Length == 1 && iteration[0].TryGetValue("Converged", out var recorded)) row["InversionConverged"] = recorded;
            Apply(row);
            return row;
        }).ToArray();
        // The original column order is kept, and keys added by Apply are appended once, in
        // first-seen order.
        return new CsvTable(summary.Columns.Concat(rows.SelectMany(r => r.Keys)).Distinct().ToArray(), rows);
    }
    public static CsvTable SampleView(CsvTable sample, CsvTable summary)
    {
        if (!sample.HasRows) return sample;
        var rows = sample.Rows.Select(r => r.ToDictionary()).ToArray();
        var summaryRows = summary.Rows.Where(ResinSummary.IsIncluded).ToArray();
        var selected = summaryRows.Where(Eligible).ToArray();
        var descriptors = summaryRows.Where(DescriptorEligible).ToArray();
        foreach (var row in rows)
        {
            void MeanSdRange(string source, string mean, string sd, string? min = null, string? max = null,
                bool descriptive = false)
            {
                // Descriptive properties draw on descriptor-eligible rows, and non-finite values
                // are dropped before averaging.
                var vals = (descriptive ? descriptors : selected).Select(r => NativeAnalysisService.Read(r, source)).Where(double.IsFinite).ToArray();
                var average = vals.Length == 0 ? double.NaN : vals.Average();
                row[mean] = NativeScience.N(average);
                // This is the sample SD with n−1. For values 1 and 3, the mean is 2, the sum of
                // squares is 2, and the SD is √2 ≈ 1.414. A single value gives NaN.
                row[sd] = NativeScience.N(vals.Length <= 1 ? double.NaN : Math.Sqrt(vals.Sum(v => Math.Pow(v - average, 2)) / (vals.Length - 1)));
                if (min is not null) row[min] = NativeScience.N(vals.Length == 0 ? double.NaN : vals.Min());
                if (max is not null) row[max] = NativeScience.N(vals.Length == 0 ? double.NaN : vals.Max());
            }
            MeanSdRange("AverageObservedDiffusion_1e9m2s", "Dav_1e9m2s", "DavStandardDeviation_1e9m2s", "DavMinimum_1e9m2s", "DavMaximum_1e9m2s", true);
            MeanSdRange("AverageHydrodynamicRadiusAngstrom", "RhAngstrom", "RhStandardDeviationAngstrom", "RhMinimumAngstrom", "RhMaximumAngstrom", true);
            // Mass averages and PDI require full eligibility, while D, Rh and the primary mass use
            // descriptive rows.
            MeanSdRange("AverageMolecularWeightDa", "MWavDa", "MWavStandardDeviationDa", "MWavMinimumDa", "MWavMaximumDa");
            MeanSdRange("PDI", "PDI", "PDIStandardDeviation");
            MeanSdRange("PrimaryMolecularWeightDa", "PrimaryPeakMeanMolecularWeightDa", "PrimaryPeakStdMolecularWeightDa", null, null, true);
            foreach (var name in new[] { "SigmaLogDa", "SigmaLogRelative", "SigmaNumberDa", "SigmaNumberRelative", "MatlabLogPDI", "SigmaLogFilteredDa", "SigmaLogFilteredRelative", "MatlabLogFilteredPDI" })
                MeanSdRange(name, name, name + "Std");
            MeanSdRange("SigmaLogFilteredSignalFraction", "SigmaLogFilteredSignalFraction", "SigmaLogFilteredSignalFractionStd", null, null, true);
            row["IncludedSignalCount"] = selected.Length.ToString(CultureInfo.InvariantCulture);
            row["DescriptorSignalCount"] = descriptors.Length.ToString(CultureInfo.InvariantCulture);
            // This counts resin-included rows that fail descriptor eligibility.
            row["DescriptorBlockedSignalCount"] = (summaryRows.Length - descriptors.Length).ToString(CultureInfo.InvariantCulture);
            row["ResponseUnknownSignalCount"] =
                summaryRows.Count(r => r.GetValueOrDefault("SignalResponseBasis") == "unknown").ToString(CultureInfo.InvariantCulture);
            // This counts over all summary rows, since excluded signals are outside summaryRows.
            row["IndependentSignalCount"] =
                summary.Rows.Count(r => !ResinSummary.IsIncluded(r)).ToString(CultureInfo.InvariantCulture);
            row["BlockedSignalCount"] = summary.Rows.Count(r =>
                ResinSummary.IsIncluded(r) && !Eligible(r)).ToString(CultureInfo.InvariantCulture);
            row["PropertyEstimator"] = "Per-property eligibility: D/Rh and coordinate modes are descriptive; molecular distribution Mw requires a declared response. Equal weight per eligible signal; between-signal SD is not a CI.";
            // CI95 columns for MW, Dav and Rh are cleared, in line with the estimator text's note
            // that the between-signal SD is not a CI.
            foreach (var key in row.Keys.Where(k => k.Contains("CI95", StringComparison.OrdinalIgnoreCase) && (k.StartsWith("MW") || k.StartsWith("Dav") || k.StartsWith("Rh"))).ToArray()) row[key] = "NaN";
        }
        return new CsvTable(sample.Columns.Concat(rows.SelectMany(r => r.Keys)).Distinct().ToArray(), rows);
    }
}
