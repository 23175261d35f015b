/*
 * Captures the accepted calibration, reference and temperature snapshot from a calculated ramp's
 * saved tables, and checks it for internal consistency before it is reused for an automatic
 * report. Capture is the only way to build the object. The constructor rereads the three CSV
 * files, requires them to match the in-memory results, and cross-checks factors and standards
 * against the project settings. Apply checks that a native encoding state belongs to the same run
 * and settings, then returns a copy carrying the snapshot's factors and calibration keys.
 * VerifySource runs at construction and at the start and end of Apply, so any change to the run,
 * its hash, fingerprint or tables aborts with InvalidDataException.
 */
using DiffusionInversion;

namespace PelbeTor.Core;

/// <summary>Exact reusable provenance for the accepted report-fit snapshot.</summary>
public sealed class AutomaticZentetixReportCalibration
{
    /// <summary>
    /// Apply writes this marker into the returned calibration dictionary to show that its factors
    /// come from this snapshot.
    /// </summary>
    public const string Protocol = "resinatonce.automatic-report-calibration.accepted-snapshot.v1";
    /// <summary>
    /// Identity of the source run, captured once; VerifySource compares the live entry against
    /// these values.
    /// </summary>
    private readonly string sourceFingerprint;
    private readonly string context;
    private readonly string originalContentHash;
    private readonly Guid runId;
    /// <summary>
    /// Case-insensitive copies of the single calibration row and of each reference and temperature
    /// row; Audit hands out only fresh copies of them.
    /// </summary>
    private readonly Dictionary<string,string> calibration;
    private readonly Dictionary<string,string>[] references;
    private readonly Dictionary<string,string>[] temperatures;
    /// <summary>
    /// The tables as reread from disk, kept so that VerifySource can compare them with
    /// entry.Results again later.
    /// </summary>
    private readonly CsvTable calibrationTable, referenceTable, temperatureTable;
    private readonly string recordedTemperatureBasis;
    /// <summary>
    /// referenceCI stays 0 when no standard is enabled, is NaN in consensus mode, and holds the
    /// primary standard's CI95 otherwise.
    /// </summary>
    private readonly double referenceFactor, temperatureFactor, outputTemperatureK, baseCoefficient, referenceCI;
    private readonly ReferenceCombinationResult acceptedCombination;

    private AutomaticZentetixReportCalibration(BatchReportEntry entry)
    {
        sourceFingerprint = ZentetixReportFigures.SourceFingerprint(entry); context = ScientificReviewReporting.ResinContext(entry.Project); runId = entry.Run.RunId;
        if (!ScientificReviewProvenance.TryRunContentHash(entry.Run, out originalContentHash))
            throw new InvalidDataException("Automatic ZenteTix: the calculated ramp's original manifest cannot be verified.");
        ResultBundle results = entry.Results ?? throw new InvalidDataException("Automatic ZenteTix requires calculated ramp results.");
        // Reads the saved files instead of relying on the in-memory bundle alone; the next step
        // requires both sources to agree cell by cell.
        calibrationTable = CsvTable.Read(Path.Combine(results.OutputDirectory, "calibracion_difusion.csv"));
        referenceTable = CsvTable.Read(Path.Combine(results.OutputDirectory, "patrones_internos.csv"));
        temperatureTable = CsvTable.Read(Path.Combine(results.OutputDirectory, "temperaturas.csv"));
        RequireSameTable(results.Calibration, calibrationTable, "calibration"); RequireSameTable(results.References, referenceTable, "references"); RequireSameTable(results.Temperatures, temperatureTable, "temperatures");
        if (calibrationTable.Rows.Count != 1)
            throw new InvalidDataException("Automatic ZenteTix requires exactly one saved calibration row.");
        calibration = new(calibrationTable.Rows[0], StringComparer.OrdinalIgnoreCase);
        references = referenceTable.Rows.Select(r => new Dictionary<string,string>(r, StringComparer.OrdinalIgnoreCase)).ToArray();
        temperatures = temperatureTable.Rows.Select(r => new Dictionary<string,string>(r, StringComparer.OrdinalIgnoreCase)).ToArray();
        // Positive parses with the invariant culture and rejects missing, non-finite, zero or
        // negative values, so all four factors are strictly positive from here on.
        baseCoefficient = Positive(calibration, "BaseDiffusionCoefficient"); referenceFactor = Positive(calibration, "InternalStandardFactor"); temperatureFactor = Positive(calibration, "TemperatureFactor"); outputTemperatureK = Positive(calibration, "OutputTemperatureK");
        var engine = calibration.GetValueOrDefault("InversionEngine", "unknown");
        var useObservedTemperature = entry.Project.Settings.UseAcquisitionTemperature;
        // With a manual temperature, the saved engine must be one of three known values; any other
        // value, including the "unknown" default used when the column is absent, is rejected
        // rather than guessed.
        if (!useObservedTemperature && engine is not ("matlab" or "native" or "api"))
            throw new InvalidDataException("Automatic ZenteTix: the historical manual-temperature observation convention is unknown; no convention is inferred from numerical proximity.");
        // Only a manual temperature combined with the first engine value yields "manual-setpoint",
        // which makes Apply compare each row with ManualTemperatureK; every other accepted case
        // compares against the native observed temperatures.
        recordedTemperatureBasis = !useObservedTemperature && engine == "matlab" ? "manual-setpoint" : "observed-acquisition";
        // The TemperatureSource column is optional, but when present it must read "acquisition" or
        // "manual" in line with the setting.
        if (calibration.TryGetValue("TemperatureSource", out var source) && source != (entry.Project.Settings.UseAcquisitionTemperature ? "acquisition" : "manual"))
            throw new InvalidDataException("Automatic ZenteTix: saved temperature-source declaration differs from the calculated protocol.");
        // Same uses a relative tolerance of 1e-10: for fRef 1.2 and fT 0.95, the saved total must
        // lie within about 1.14e-10 of 1.14.
        Same(Positive(calibration, "TotalCorrectionFactor"), referenceFactor * temperatureFactor, "saved total factor (fRef × fT)");
        // Only enabled standards count; their number must equal the saved rows, and each label
        // must match exactly one row with the same index, radius and, if present, applied factor.
        var selected = entry.Project.Sample.References.Where(r => r.Enabled).ToArray();
        if (references.Length != selected.Length)
            throw new InvalidDataException("Automatic ZenteTix: saved reference diagnostics do not match the calculated ramp's selected standards.");
        foreach (var standard in selected)
        {
            var row = references.Where(r => r.GetValueOrDefault("StandardLabel") == standard.Label).ToArray();
            if (row.Length != 1) throw new InvalidDataException($"Automatic ZenteTix: saved reference identity is missing or ambiguous: {standard.Label}.");
            Same(Positive(row[0], "SpectrumIndex"), standard.SpectrumIndex, "saved reference index");
            Same(Positive(row[0], "KnownRadiusAngstrom"), standard.KnownRadiusAngstrom, "saved reference Rh");
            if (row[0].ContainsKey("AppliedReferenceFactor")) Same(Positive(row[0], "AppliedReferenceFactor"), referenceFactor, "saved applied reference factor");
        }
        // With no enabled standards, the saved factor must be 1, and the combination records mode
        // "none" with zero CI and zero disagreement.
        if (selected.Length == 0) { Same(referenceFactor, 1, "saved no-reference factor"); acceptedCombination = new(1, 0, "none", "", 0); }
        else
        {
            // A missing or non-numeric factor or CI becomes NaN, and Reliable holds only for the
            // literal "1". Single cannot fail here because the loop above already proved one row
            // per label.
            var estimates = selected.Select(standard => { var row = references.Single(r => r.GetValueOrDefault("StandardLabel") == standard.Label); return new ReferenceEstimate(standard.Label, standard.IsPrimary, OptionalNumber(row, "DiffusionCorrectionFactor"), OptionalNumber(row, "CorrectionFactorCI95"), row.GetValueOrDefault("Reliable") == "1"); }).ToArray();
            var mode = entry.Project.Settings.ReferenceCombinationMode;
            // Only "primary" and "consensus" are accepted, and a saved mode column, when present,
            // must equal the setting.
            if (mode is not ("primary" or "consensus") || calibration.TryGetValue("ReferenceCombinationMode", out var savedMode) && savedMode != mode)
                throw new InvalidDataException("Automatic ZenteTix: saved reference combination policy differs from the calculated protocol.");
            var used = mode == "primary" ? estimates.Where(r => r.Primary).ToArray() : estimates;
            // Primary mode needs exactly one primary standard, and every contributing estimate
            // must be reliable with a finite positive factor.
            if (used.Length == 0 || (mode == "primary" && used.Length != 1) || used.Any(r => !r.Reliable || !double.IsFinite(r.Factor) || r.Factor <= 0))
                throw new InvalidDataException("Automatic ZenteTix: saved contributing standard diagnostics are incomplete or inconsistent.");
            // Consensus is the geometric mean: factors 1.1 and 0.9 give exp((ln 1.1 + ln 0.9)/2) =
            // √0.99 ≈ 0.99499, which must match the saved fRef.
            Same(mode == "primary" ? used[0].Factor : Math.Exp(used.Average(r => Math.Log(r.Factor))), referenceFactor, "saved reference combination");
            referenceCI = mode == "primary" ? used[0].CI95 : double.NaN;
            // Disagreement spans all reliable positive estimates, not only the contributing ones:
            // with fRef 1.0 and factors 1.1 and 0.9, each deviates by 0.1, so the maximum is 0.1.
            var disagreement = estimates.Where(r => r.Reliable && double.IsFinite(r.Factor) && r.Factor > 0).Select(r => Math.Abs(r.Factor / referenceFactor - 1)).DefaultIfEmpty(0).Max();
            acceptedCombination = new(referenceFactor, referenceCI, mode, string.Join("; ", used.Select(r => r.Label)), disagreement);
        }
        // Repeats the identity and table checks after all reading, so a source that changed during
        // construction is rejected.
        VerifySource(entry);
    }

    public static AutomaticZentetixReportCalibration Capture(BatchReportEntry entry)
    {
        // Rejects null before the constructor dereferences entry.
        ArgumentNullException.ThrowIfNull(entry);
        return new AutomaticZentetixReportCalibration(entry);
    }

    /// <summary>Returns native encoding state whose only factors are the exact accepted snapshot.</summary>
    public NativeRunState Apply(BatchReportEntry entry, NativeRunState nativeState, CancellationToken ct = default)
    {
        // Stops early if the source changed after Capture.
        ct.ThrowIfCancellationRequested(); VerifySource(entry);
        // The native state must point to the same raw data root (full paths, compared
        // case-insensitively), the same process number, and settings with an equal hash.
        if (!Path.GetFullPath(nativeState.Job.RawDataRoot).Equals(Path.GetFullPath(entry.Project.Sample.DataRoot), StringComparison.OrdinalIgnoreCase) ||
            nativeState.Job.ProcessNumber != entry.Project.Sample.ProcessNumber ||
            ZentetixReportFigures.Hash(nativeState.Job.Settings) != ZentetixReportFigures.Hash(entry.Project.Settings))
            throw new InvalidDataException("Automatic ZenteTix: native encoding state does not identify the calculated ramp and its scientific settings.");
        // Native values must already agree with the snapshot before they are replaced.
        // AcquisitionTemperatureK is required here, although the constructor never demanded it.
        Same(nativeState.BaseCoefficient, baseCoefficient, "measured gradient calibration"); Same(nativeState.Temperature.Factor, temperatureFactor, "temperature factor"); Same(nativeState.Temperature.OutputK, outputTemperatureK, "output temperature"); Same(nativeState.Temperature.SampleK, Positive(calibration, "AcquisitionTemperatureK"), "acquisition temperature");
        // Optional keys are compared only when the saved row contains them; ViscosityPaS is
        // compared against a fixed literal rather than a native value.
        foreach (var (key, actual) in new[]{("MinimumTemperatureK", nativeState.Temperature.MinimumK), ("MaximumTemperatureK", nativeState.Temperature.MaximumK), ("ViscosityPaS", 5.84794653074285e-4)}) if (calibration.ContainsKey(key)) Same(Positive(calibration,key), actual, key);
        var experiments = nativeState.Job.ExperimentNumbers;
        // Experiment numbers must equal the parsed expression in order, and the native and saved
        // temperature arrays must each hold one entry per experiment.
        if (!experiments.AsSpan().SequenceEqual(ExperimentExpression.Parse(entry.Project.Sample.ExperimentExpression)) || nativeState.Temperatures.Length != experiments.Length || temperatures.Length != experiments.Length)
            throw new InvalidDataException("Automatic ZenteTix: saved temperature observations do not match the current acquisition.");
        foreach (var row in temperatures)
        {
            var experiment = Positive(row, "ExperimentNumber"); var i = Array.IndexOf(experiments, (int)experiment);
            // A row fails if its number is not an integer, is absent from experiments, or occurs
            // more than once. With equal lengths, this makes the rows a reordering of experiments.
            if (experiment != (int)experiment || i < 0 || temperatures.Count(r => OptionalNumber(r, "ExperimentNumber") == experiment) != 1) throw new InvalidDataException("Automatic ZenteTix: invalid or repeated temperature acquisition identity.");
            var recorded = recordedTemperatureBasis == "manual-setpoint" ? entry.Project.Settings.ManualTemperatureK : nativeState.Temperatures[i];
            Same(Positive(row, "AcquisitionTemperatureK"), recorded, "per-acquisition recorded temperature (" + recordedTemperatureBasis + ")");
            // The per-row factor is optional, but when present it must equal the single snapshot
            // temperature factor.
            if (row.ContainsKey("TemperatureCorrectionFactor")) Same(Positive(row, "TemperatureCorrectionFactor"), temperatureFactor, "per-acquisition temperature factor");
        }
        // Builds a new dictionary, so nativeState.Calibration itself is left untouched.
        var cal = new Dictionary<string, string>(nativeState.Calibration);
        // Saved values override native ones only for the listed keys the snapshot actually
        // contains; all other native keys pass through.
        foreach (var key in new[] { "InternalStandardFactor", "TemperatureFactor", "TotalCorrectionFactor", "OutputTemperatureK", "AcquisitionTemperatureK", "ReferenceTemperatureK", "TemperatureCorrectionEnabled", "TemperatureSource", "ReferenceCombinationMode", "ReferenceContributors", "InternalStandardApplied", "InternalReferenceStatus", "InternalReferenceCount", "MinimumTemperatureK", "MaximumTemperatureK", "TemperatureRangeK", "TemperatureProtocol" }) if (calibration.TryGetValue(key, out var saved)) cal[key] = saved;
        cal["AutomaticReportCalibrationProtocol"] = Protocol; cal["AutomaticReportCalibrationSourceFingerprint"] = sourceFingerprint; cal["AutomaticReportCalibrationSourceEngine"] = calibration.GetValueOrDefault("InversionEngine", "unknown");
        cal["ReferenceFactorSource"] = "Exact saved calculated-ramp snapshot; reference fitting is not repeated for the automatic report.";
        // Mode and contributors fall back to the accepted combination when the saved row lacks
        // them.
        cal["ReferenceCombinationMode"] = calibration.GetValueOrDefault("ReferenceCombinationMode", acceptedCombination.Mode); cal["ReferenceContributors"] = calibration.GetValueOrDefault("ReferenceContributors", acceptedCombination.Contributors); cal["ReferenceMaximumDisagreement"] = NativeScience.N(acceptedCombination.MaximumDisagreement); cal["ReferenceDisagreementSource"] = "Calculated from the saved reference diagnostics; no new reference fit.";
        // Cancellation and source identity are checked once more after all work, just before the
        // state is returned.
        InternalReferenceStatus.Stamp(cal, references.Length); ct.ThrowIfCancellationRequested(); VerifySource(entry);
        // The record copy replaces the reference and temperature factors with the snapshot's,
        // while the native sample temperature and range are kept.
        return nativeState with { ReferenceFactor = referenceFactor, ReferenceCI = referenceCI, Temperature = nativeState.Temperature with { Factor = temperatureFactor, OutputK = outputTemperatureK }, Calibration = cal,
            References = references.Select(r => new Dictionary<string,string>(r)).ToArray() };
    }

    /// <summary>
    /// The manifest's fingerprint must equal the run content hash recorded at Capture, compared
    /// case-insensitively.
    /// </summary>
    internal void VerifyManifest(DatasetManifest manifest)
    { if (!string.Equals(TraceabilityService.ContentFingerprint(manifest), originalContentHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Automatic ZenteTix: current acquisition inputs differ from the calculated ramp's recorded originals."); }

    /// <summary>
    /// The native refit factor is recorded only when it was computed, and is labelled
    /// comparison-only; the applied factors always come from the snapshot.
    /// </summary>
    internal AutomaticZentetixReportCalibrationAudit Audit(NativeRunState nativeState, bool referenceRefitComputed) => new()
    { RunId = runId, SourceFingerprint = sourceFingerprint, SourceContext = context, OriginalContentHash = originalContentHash,
      AcceptedCalibration = new(calibration), AcceptedReferenceDiagnostics = references.Select(r => new Dictionary<string,string>(r)).ToArray(), AcceptedTemperatureDiagnostics = temperatures.Select(r => new Dictionary<string,string>(r)).ToArray(), RecordedTemperatureBasis = recordedTemperatureBasis,
      NativeDiagnosticCalibration = new(nativeState.Calibration), NativeDiagnosticReferences = nativeState.References.Select(r => new Dictionary<string,string>(r)).ToArray(),
      NativeDiagnosticReferenceFactor = referenceRefitComputed ? nativeState.ReferenceFactor : null, NativeDiagnosticStatus = referenceRefitComputed ? "comparison-only-not-applied" : "not-recomputed",
      AppliedReferenceFactor = referenceFactor, AppliedTemperatureFactor = temperatureFactor, AppliedOutputTemperatureK = outputTemperatureK };

    internal void VerifySource(BatchReportEntry entry)
    {
        // Checks run id, resin context, fingerprint and a recomputable content hash before the
        // table comparison.
        if (entry.Run.RunId != runId || ScientificReviewReporting.ResinContext(entry.Project) != context ||
            ZentetixReportFigures.SourceFingerprint(entry) != sourceFingerprint || !ScientificReviewProvenance.TryRunContentHash(entry.Run, out var currentHash) ||
            !string.Equals(currentHash, originalContentHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Automatic ZenteTix: the calculated ramp or its recorded calibration changed during report preparation.");
        RequireSameTable(entry.Results!.Calibration, calibrationTable, "calibration"); RequireSameTable(entry.Results.References, referenceTable, "references"); RequireSameTable(entry.Results.Temperatures, temperatureTable, "temperatures");
    }
    /// <summary>
    /// Tables match only with the same column order, the same row count and, row by row in order,
    /// equal key counts and ordinal-equal values.
    /// </summary>
    private static void RequireSameTable(CsvTable expected, CsvTable actual, string label)
    { if (!expected.Columns.SequenceEqual(actual.Columns) || expected.Rows.Count != actual.Rows.Count || expected.Rows.Where((r,i) => r.Count != actual.Rows[i].Count || r.Any(kv => !actual.Rows[i].TryGetValue(kv.Key, out var v) || v != kv.Value)).Any()) throw new InvalidDataException("Automatic ZenteTix: loaded " + label + " do not match the saved calculated-ramp tables."); }
    /// <summary>
    /// Throws rather than returning NaN, so callers can use the result directly as a divisor or
    /// factor.
    /// </summary>
    internal static double Positive(IReadOnlyDictionary<string,string> row, string key) { var value = OptionalNumber(row, key); if (!double.IsFinite(value) || value <= 0) throw new InvalidDataException("Automatic ZenteTix: saved calibration is missing or invalid: " + key + "."); return value; }
    /// <summary>
    /// A missing key or unparsable text yields NaN; with the invariant culture, "1,5" does not
    /// parse and gives NaN.
    /// </summary>
    private static double OptionalNumber(IReadOnlyDictionary<string,string> row, string key) => double.TryParse(row.GetValueOrDefault(key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : double.NaN;
    /// <summary>
    /// Both values must be finite and positive. For example, 2.0 versus 2.0000000001 differs by
    /// 1e-10 ≤ 2.0000000001e-10 and passes, while 2.000000001 fails.
    /// </summary>
    internal static void Same(double actual, double expected, string label) { if (!double.IsFinite(actual) || !double.IsFinite(expected) || actual <= 0 || expected <= 0 || Math.Abs(actual - expected) > 1e-10 * Math.Max(actual, expected)) throw new InvalidDataException($"Automatic ZenteTix: incompatible {label}."); }
}
