/*
 * Builds and checks an audit record that ties each acquisition row to its measured b value in s/m²
 * and to whatever acquisition metadata could be read beside it. Capture walks the rows in order
 * and reads each row's acqus file when it exists. It hashes that file before and after parsing,
 * derives timing, scan and gradient values, and collects per-row warnings. It then runs Validate
 * before returning. Snapshot makes an independent copy for storage, and Describe turns the
 * recorded status and warnings into an English or Spanish summary.
 */
using System.IO;

namespace PelbeTor.Core;

public sealed class DiffusionAcquisitionAudit
{
    public string Schema { get; init; } = "pelbetor.diffusion-acquisition-audit.v1";
    /// <summary>
    /// A fresh Guid is drawn per instance; Snapshot carries it over unchanged, so a copy keeps the
    /// same revision identity.
    /// </summary>
    public Guid Revision { get; init; } = Guid.NewGuid();
    public string InputFingerprint { get; init; } = "";
    public string EncodingUnits { get; init; } = "s/m2";
    public string EncodingEvidence { get; init; } = "";
    /// <summary>
    /// Capture replaces this default with the historical-assumption status when the built-in path
    /// applies; Describe keys on that prefix.
    /// </summary>
    public string EncodingStatus { get; init; } = "supplied-measured-coordinates; experimental-validation-unknown";
    public string KernelCoordinateConvention => "exp(-b_SI * D_measured_SI); output reference and temperature corrections are applied once after inversion";
    public string SequenceValidation => "Metadata/evidence audit only; neither the pulse-program name nor a fitted reference verifies the complete measured gradient waveform.";
    public string DurationStatus => "Actual experiment duration is unknown unless separately measured/reviewed. FID duration does not include NS, relaxation, pulse-program delays, overhead or dummy scans.";
    public double[] MeasuredBSi { get; init; } = [];
    public DiffusionAcquisitionRowAudit[] Rows { get; init; } = [];
    public string[] Warnings { get; init; } = [];

    /// <summary>
    /// Copies each array and each row's warning array (rows are records, so `with` yields a new
    /// row), so mutating the copy's arrays cannot reach this instance. The computed convention and
    /// status texts are not stored, so they need no copying.
    /// </summary>
    public DiffusionAcquisitionAudit Snapshot()
        => new()
        {
            Schema = Schema,
            Revision = Revision,
            InputFingerprint = InputFingerprint,
            EncodingUnits = EncodingUnits,
            EncodingEvidence = EncodingEvidence,
            EncodingStatus = EncodingStatus,
            MeasuredBSi = MeasuredBSi.ToArray(),
            Rows = Rows.Select(r => r with { Warnings = r.Warnings.ToArray() }).ToArray(),
            Warnings = Warnings.ToArray()
        };

    public void Validate()
    {
        // Row checks index MeasuredBSi[i] safely only because the length comparison runs first and
        // short-circuits. Each row must sit at its own index and repeat the audit's b exactly, not
        // within a tolerance. A stored hash must be 64 hex characters. Every optional number must
        // be absent or finite, and FID duration must also be above zero.
        if (Schema != "pelbetor.diffusion-acquisition-audit.v1" || Revision == Guid.Empty ||
            EncodingUnits != "s/m2" || MeasuredBSi == null || Rows == null || Rows.Length != MeasuredBSi.Length ||
            Rows.Length == 0 || MeasuredBSi.Any(b => !double.IsFinite(b) || b < 0) ||
            Rows.Where((r, i) => r.Row != i || r.MeasuredBSi != MeasuredBSi[i] || r.Experiment <= 0 ||
                                 r.MetadataStatus is not ("captured" or "partial" or "unavailable") ||
                                 (r.AcqusSha256 is not null && (r.AcqusSha256.Length != 64 || !r.AcqusSha256.All(Uri.IsHexDigit))) ||
                                 new double?[] { r.GradientPercent, r.CalibratedGradientTeslaPerMeter, r.BigDeltaSeconds, r.Pulse30Microseconds,
                                     r.RecoverySeconds, r.TemperatureK, r.ReceiverGain, r.ScanCount, r.RelaxationDelaySeconds, r.DateUnixSeconds, r.DateStartUnixSeconds,
                                     r.FidDurationSeconds }.Any(v => v.HasValue && !double.IsFinite(v.Value)) ||
                                 (r.FidDurationSeconds is double duration && duration <= 0)).Any())
        {
            throw new InvalidDataException("Invalid acquisition/encoding audit. Missing metadata must not be invented.");
        }
    }

    public string Describe(string language = "en")
    {
        // Any language code other than "es" falls back to English.
        bool es = language == "es";
        string s = es
            ? $"Modelo directo · b en s/m² · {Rows.Length} adquisiciones · metadatos capturados en {Rows.Count(r => r.MetadataStatus != "unavailable")}."
            : $"Forward model · b in s/m² · {Rows.Length} acquisitions · metadata captured for {Rows.Count(r => r.MetadataStatus != "unavailable")}.";
        s += es
            ? " Kernel en D medida; patrón y temperatura se aplican después, una sola vez. La duración total y la forma de onda completa no están validadas por este registro."
            : " Kernel uses measured D; reference and temperature are applied afterwards, once. Total acquisition duration and the complete waveform are not validated by this record.";
        // Ordinal prefix match, so the status must start exactly with this text as written by
        // Capture.
        if (EncodingStatus.StartsWith("historical-built-in-assumptions", StringComparison.Ordinal))
        {
            s += es
                ? " Codificación histórica: d16 asumido de 1 ms y convenciones de forma/tiempo 0,81 / 0,32525 / 0,5; no se ha vuelto a validar b experimentalmente."
                : " Historical encoding: assumed d16=1 ms and waveform/timing conventions 0.81 / 0.32525 / 0.5; b has not been experimentally revalidated.";
            // Reads the row warning prefixes that Capture writes, so renaming those prefixes
            // silently drops these sentences.
            if (Rows.Any(r => r.Warnings.Any(w => w.StartsWith("historical-recovery-mismatch:", StringComparison.Ordinal))))
                s += es
                    ? " ADVERTENCIA: el d16 registrado difiere del asumido; revise un perfil calibrado o una lista b documentada."
                    : " WARNING: recorded d16 differs from the assumption; review a calibrated profile or documented b list.";
            if (Rows.Any(r => r.Warnings.Any(w => w.StartsWith("historical-sequence-shape-mismatch:", StringComparison.Ordinal))))
                s += es
                    ? " ADVERTENCIA: la secuencia/forma registrada no coincide con la convención histórica."
                    : " WARNING: recorded sequence/waveform does not match the historical convention.";
        }
        // A single row without a calibrated gradient is enough to add the sentence.
        if (Rows.Any(r => r.CalibratedGradientTeslaPerMeter is null))
            s += es
                ? " No se inventa G efectiva desde b o desde el nombre de la sonda."
                : " Effective G is not invented from b or a probe name.";
        return s;
    }

    public static DiffusionAcquisitionAudit Capture(
        IReadOnlyList<NumericExperimentInfo> acquisitions, double[] measuredBSi, string encodingEvidence,
        string inputFingerprint, GradientInput? gradientInput = null, CalibrationProfile? profile = null,
        IReadOnlyDictionary<string, string>? expectedAcqusHashes = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(acquisitions);
        ArgumentNullException.ThrowIfNull(measuredBSi);
        // Mirrors the Validate rules early so a bad call fails before any file is touched: at
        // least one row, one b per row, each b finite and not negative.
        if (acquisitions.Count == 0 || acquisitions.Count != measuredBSi.Length ||
            measuredBSi.Any(b => !double.IsFinite(b) || b < 0))
        {
            throw new ArgumentException("Acquisition rows and measured b SI must correspond exactly.");
        }
        // The pattern binds to encodingEvidence as a whole, so this is true only when no profile
        // is passed and the evidence is one of the three listed codes.
        bool historicalBuiltIn = profile is null && encodingEvidence is "TBI" or "TBI_LF" or "BBFO";
        var rows = new List<DiffusionAcquisitionRowAudit>();
        for (int i = 0; i < acquisitions.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var n = acquisitions[i];
            var warnings = new List<string>();
            BrukerJcampDocument? doc = null;
            string? path = null, hash = null;
            if (!string.IsNullOrWhiteSpace(n.Directory))
            {
                // The full path is also the key looked up in expectedAcqusHashes, so callers must
                // supply keys in the same full-path form.
                string candidate = Path.GetFullPath(Path.Combine(n.Directory, "acqus"));
                if (File.Exists(candidate))
                {
                    // A file over 2,000,000 bytes throws instead of being read.
                    if (new FileInfo(candidate).Length > 2_000_000)
                        throw new InvalidDataException("acqus exceeds the bounded metadata size: " + candidate);
                    // Hashing before the read lets the expected hash be checked first. The second
                    // hash after parsing catches a file that changed while it was read. The stored
                    // hash is the pre-read one.
                    string preReadHash = TraceabilityService.ComputeFileSha256(candidate);
                    if (expectedAcqusHashes is not null && expectedAcqusHashes.TryGetValue(candidate, out string? expected) &&
                        !string.Equals(expected, preReadHash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Original acquisition metadata changed: " + candidate);
                    doc = BrukerJcampReader.Read(candidate);
                    ct.ThrowIfCancellationRequested();
                    if (TraceabilityService.ComputeFileSha256(candidate) != preReadHash)
                        throw new IOException("Acquisition metadata changed while read: " + candidate);
                    path = candidate; hash = preReadHash;
                }
            }
            if (doc is null)
                warnings.Add("Original acqus metadata unavailable; source coordinates are retained, not experimentally verified.");
            // Missing arrays become empty, so the index guards below fall back to the supplied row
            // values.
            var d = doc?.GetDoubleArray("D") ?? Array.Empty<double>();
            var p = doc?.GetDoubleArray("P") ?? Array.Empty<double>();
            // File values win when the array is long enough. For example, a D array of 21 entries
            // supplies d[20] and ignores n.BigDeltaSeconds.
            double? Δ = Positive(d.Length > 20 ? d[20] : n.BigDeltaSeconds);
            double? pul = Positive(p.Length > 30 ? p[30] : n.PulseMicroseconds);
            // A file value of zero is kept as zero, while the supplied fallback must be above
            // zero.
            double? rec = d.Length > 16 ? Nonnegative(d[16]) : Positive(n.RecoverySeconds);
            // The supplied count is used only when the document yields no value. A present but
            // invalid file value becomes null rather than falling back.
            double? ns = Positive(doc?.GetDouble("NS") ?? n.ScanCount);
            double? rg = Positive(doc?.GetDouble("RG") ?? n.ReceiverGain);
            double? ds = d.Length > 1 ? Nonnegative(d[1]) : null;
            double? date = Nonnegative(doc?.GetDouble("DATE"));
            double? dateStart = Nonnegative(doc?.GetDouble("DATE_START"));
            double? fid = Positive(doc?.GetDouble("AQ"));
            string durationKind = fid is not null ? "literal acqus AQ / seconds; FID only" : "unavailable";
            // The derived duration is used only when AQ is absent or not positive and both TD and
            // SW_h are positive. For example, TD 65536 and SW_h 8000 give 65536 / 16000 = 4.096 s.
            if (fid is null && doc?.GetDouble("TD") is double td && Positive(td) is double tdp &&
                doc.GetDouble("SW_h") is double sw && Positive(sw) is double swp)
            {
                fid = tdp / (2 * swp);
                durationKind = "derived TD(real points)/(2*SW_h); nominal complex FID duration only";
            }
            // Each missing group adds one warning. Any warning later marks a row with a readable
            // file as "partial" rather than "captured".
            if (Δ is null || pul is null || rec is null) warnings.Add("Missing/invalid d20, p30 or d16; no independent pulse-timing validation.");
            if (ns is null || rg is null) warnings.Add("Missing/invalid NS or RG; scaling compatibility is not independently verified by this audit.");
            if (fid is null) warnings.Add("FID duration unavailable; actual experiment duration remains unknown.");
            if (date is null && dateStart is null) warnings.Add("No literal DATE/DATE_START chronology; experiment number is not a measured acquisition time.");
            // When a file was read, its PULPROG (empty if absent) wins over the supplied program;
            // otherwise the supplied value is used.
            string optionalPulseProgram = doc?.GetString("PULPROG", "") ?? n.PulseProgram;
            string optionalGradientShapeForAudit = doc?.GetString("GPNAM6", "") ?? n.GradientShape;
            if (historicalBuiltIn)
            {
                // The pre-audit code always used this coefficient for TBI/TBI_LF/BBFO as an
                // assumed value; do not let it relabel an independently supplied b array.
                if (rec is double recovery && Math.Abs(recovery - CalibrationProfile.Resolved(profile).RecoverySeconds) > 1e-9)
                    warnings.Add("historical-recovery-mismatch: literal d16 differs from the preserved built-in 1 ms assumption. Recorded b is retained, not experimentally revalidated.");
                // Both names are compared case-insensitively; either one differing triggers the
                // shape warning.
                if (!optionalPulseProgram.Equals("stebpgp1s1d", StringComparison.OrdinalIgnoreCase) ||
                    !optionalGradientShapeForAudit.Equals("SMSQ10.100", StringComparison.OrdinalIgnoreCase))
                    warnings.Add("historical-sequence-shape-mismatch: literal PULPROG/GPNAM6 differ from the built-in assumed stebpgp1s1d/SMSQ10.100 convention. Use reviewed encoding evidence; no replacement b is invented.");
            }
            // Applies only when a file was read. Temperatures are compared only when both the
            // supplied and literal values are positive, so a missing TE never flags a mismatch.
            if (doc is not null &&
                (!doc.GetString("PULPROG", "").Equals(n.PulseProgram, StringComparison.OrdinalIgnoreCase) ||
                 !doc.GetString("NUC1", "").Equals(n.ObservedNucleus, StringComparison.OrdinalIgnoreCase) ||
                 Positive(n.TemperatureK) is double tk && Positive(doc.GetDouble("TE")) is double tc && Math.Abs(tk - tc) > 1e-9))
            {
                warnings.Add("Supplied acquisition row differs from literal sequence/nucleus/temperature metadata; review the archived encoding source.");
            }
            double? g = null;
            string gs = "unknown; no nominal gradient fallback";
            // A gradient amplitude is recorded only for an absolute profile marked reviewed; every
            // other case leaves g null with the "unknown" label.
            if (profile is { IsAbsolute: true, Reviewed: true })
            {
                if (profile.UsesExplicitInputs && profile.AbsoluteInputMode == "gradientList" && gradientInput is not null)
                {
                    // SingleOrDefault throws if two points share this experiment number; no point
                    // leaves g null.
                    var point = gradientInput.Points.SingleOrDefault(p => p.ExperimentNumber == n.Number);
                    if (point is not null)
                    {
                        // ConvertGradient(1, unit) yields the factor for one unit, which is then
                        // scaled by the point value.
                        g = point.Value * CalibrationProfile.ConvertGradient(1d, gradientInput.Unit);
                        gs = "reviewed explicit gradient list; " + gradientInput.Source;
                    }
                }
                // Excludes the explicit-list branch, so at most one source sets g. For example,
                // G100 = 0.5 T/m and GPZ6 = 40 give 0.5 × 40 / 100 = 0.2 T/m.
                if (!profile.UsesExplicitInputs && n.GradientPercent is double gz)
                {
                    g = profile.GradientTeslaPerMeter * gz / 100d;
                    gs = "reviewed calibrated G100 × acquired GPZ6/100; " + profile.Source;
                }
            }
            // Guards the multiplication results so Validate never has to reject a reviewed
            // gradient later.
            if (g is double gv && !double.IsFinite(gv))
                throw new InvalidDataException("Nonfinite reviewed gradient amplitude.");
            // NaN fails the range pattern and infinity fails IsFinite, so both become null.
            // Positive(0) is null, but Nonnegative(0) keeps 0.
            static double? Positive(double? x) => x is > 0 && double.IsFinite(x.Value) ? x : null;
            static double? Nonnegative(double? x) => x is >= 0 && double.IsFinite(x.Value) ? x : null;
            // Supplied probe header and gradient shape win over the file values unless they are
            // blank. A non-finite gradient percent is dropped to null. Status is "unavailable"
            // without a file, "captured" with no warnings, and "partial" otherwise.
            rows.Add(new DiffusionAcquisitionRowAudit(
                i, n.Number, measuredBSi[i], n.PulseProgram, n.ObservedNucleus, n.Solvent,
                !string.IsNullOrWhiteSpace(n.ProbeHeader) ? n.ProbeHeader : doc?.GetString("PROBHD", "") ?? "",
                !string.IsNullOrWhiteSpace(n.GradientShape) ? n.GradientShape : doc?.GetString("GPNAM6", "") ?? "",
                n.GradientPercent is double gp && double.IsFinite(gp) ? gp : null, g, gs, Δ, pul, rec,
                Positive(n.TemperatureK), rg, ns, Nonnegative(ds), date, dateStart, fid, durationKind, path, hash,
                doc is null ? "unavailable" : warnings.Count == 0 ? "captured" : "partial", warnings.ToArray()));
        }
        // Audit-level warnings start with these two statements on every capture; the conditions
        // below append to them.
        var a = new List<string> { "Stored b is the measured/pre-fit encoding, not a reference- or temperature-corrected axis.",
            "Exact repeated b may share an identical kernel row; averages require the propagated row operator and covariance, not a claim of independent individual noise." };
        if (encodingEvidence.Contains("TBO_HDO_20260904", StringComparison.Ordinal))
            a.Add("Protected shared TBO HDO calibration retained; no nominal 5.35 G/mm substitution. Thermal reference remains approximate.");
        if (historicalBuiltIn)
            a.Add("Historical TBI/TBI_LF/BBFO built-in calculation retains assumed d16=1 ms and experimental timing coefficients shapeSquared=.81, deltaFactor=.32525, recoveryFactor=.5. Literal metadata is recorded separately; neither sequence metadata nor these inherited assumptions experimentally verify b or the full waveform.");
        // The tuple compares sequence, shape and three timing values across rows; any second
        // distinct combination adds the variation warning once.
        if (rows.Select(r => (r.Sequence, r.GradientShape, r.BigDeltaSeconds, r.Pulse30Microseconds, r.RecoverySeconds)).Distinct().Count() > 1)
            a.Add("Acquisition timing/sequence metadata vary: b rows are retained individually; review whether the complete encoding calculation covers each row.");
        // Revision comes from the property default, so every capture gets a new Guid.
        var r = new DiffusionAcquisitionAudit
        {
            InputFingerprint = inputFingerprint,
            EncodingEvidence = encodingEvidence,
            EncodingStatus = historicalBuiltIn
                ? "historical-built-in-assumptions; experimental-validation-unknown"
                : "supplied-measured-coordinates; experimental-validation-unknown",
            MeasuredBSi = measuredBSi.ToArray(),
            Rows = rows.ToArray(),
            Warnings = a.ToArray()
        };
        // Rerunning the full check means Capture never returns an audit that Validate would
        // reject, for example a non-finite scan count from the file.
        r.Validate();
        // One last cancellation check after validation, so a cancelled capture returns nothing.
        ct.ThrowIfCancellationRequested();
        return r;
    }
}
