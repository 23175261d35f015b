/*
 * Holds per-peak forward-model and residual-diagnostic snapshots from a native run, with their
 * block correction factors, and stores them as a JSON review tied by SHA-256 hashes to the CSV
 * files in the same output folder. Create builds the archive from run state. SaveAsync validates
 * it, checks peak identities against the saved peak summary, hashes the CSVs and writes the JSON
 * last. Load reverses this: it deserializes and validates, compares hashes, then checks correction
 * factors and each entry's operator arrays against the CSV columns they came from.
 */
namespace PelbeTor.Core;

/// <summary>
/// Per-peak distribution contract: diffusion and mass distributions, an optional central diffusion
/// value and the mass derived from it.
/// </summary>
public sealed record ResinDistributionContractEntry(
    int SourcePeakNumber, string Signal, string Suffix, int? ComponentNumber, bool EligibleForSummary,
    string ScientificStatus, DistributionMeasure Diffusion, DistributionMeasure Mass, double? CentralDiffusion,
    double? MassFromCentralDiffusion)
{
    /// <summary>
    /// Default text states which estimator produced the central mass value.
    /// </summary>
    public string CentralMassEstimator { get; init; } =
        "M-from-independent-monoexponential-D; not Mn or Mw";
    /// <summary>
    /// Null means the response basis was not recorded, and the property is then left out of the
    /// JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public bool? ResponseBasisDocumented { get; init; }
    /// <summary>Where the distribution came from; the archive writes resin contracts from the embedded run basis.</summary>
    public string Basis { get; init; } = DistributionContractEntry.EmbeddedResinBasis;
}

/// <summary>
/// Suffix must equal "Pico" plus SourcePeakNumber; Validate and ValidateSourceIdentities reject any
/// other value.
/// </summary>
public sealed record ResinForwardNoiseEntry(
    int SourcePeakNumber,
    string Signal,
    string Suffix,
    ForwardObservationModel ForwardModel,
    ResidualSupportReview ForwardDiagnostics);

public sealed class ResinForwardNoiseArchive
{
    public string Schema { get; set; } = "resinatonce.forward-noise-review.v1";
    /// <summary>
    /// Validate requires a 32-hex-digit "N" Guid, so a hand-edited revision id fails on load.
    /// </summary>
    public string RevisionId { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Stays empty until SaveAsync fills it from the file on disk; Load compares it with the
    /// current file hash.
    /// </summary>
    public string DistributionCsvSha256 { get; set; } = "";
    public string AttenuationCsvSha256 { get; set; } = "";
    public string CalibrationCsvSha256 { get; set; } = "";
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? SummaryCsvSha256 { get; set; }
    public double ReferenceFactor { get; set; }
    public double TemperatureFactor { get; set; }
    /// <summary>
    /// Must equal ReferenceFactor * TemperatureFactor to a relative 1e-12. For example, 1.02 and
    /// 0.98 require 0.9996.
    /// </summary>
    public double TotalFactor { get; set; }
    public ResinForwardNoiseEntry[] Entries { get; set; } = [];
    public string Notice { get; set; } =
        "Measured-SI operator and signed residual review for a new identified software revision. Corrections fRef*fT " +
        "apply once to the output D axis, not to the kernel. Endpoint-assigned response is censored within the supplied " +
        "support; missing external amplitude/count remains unknown. No automatic noise compatibility, identifiability or " +
        "experimental validation is inferred from execution or convergence.";

    /// <summary>
    /// Peaks are numbered by their position before filtering, so skipped peaks leave gaps. If only
    /// peaks 1 and 3 have both model and diagnostics, the entries get numbers 1 and 3 and suffixes
    /// Pico1 and Pico3.
    /// </summary>
    public static ResinForwardNoiseArchive? Create(NativeRunState state) => new()
    {
        ReferenceFactor = state.ReferenceFactor,
        TemperatureFactor = state.Temperature.Factor,
        TotalFactor = state.ReferenceFactor * state.Temperature.Factor,
        Entries = state.Peaks
            .Select((peak, index) => (Peak: peak, Number: index + 1))
            .Where(p => p.Peak.ForwardModel != null && p.Peak.ForwardDiagnostics != null)
            .Select(p => new ResinForwardNoiseEntry(p.Number, p.Peak.Peak.Label, p.Peak.Suffix,
                p.Peak.ForwardModel!.Snapshot(), p.Peak.ForwardDiagnostics!))
            .ToArray(),
    };

    public void Validate()
    {
        // The finite-product check catches NaN or infinite factors. An empty entry list is
        // rejected. Peak numbers and suffixes must each be unique across entries.
        if (Schema != "resinatonce.forward-noise-review.v1" || !Guid.TryParseExact(RevisionId, "N", out _) ||
            CreatedUtc == default || !double.IsFinite(ReferenceFactor * TemperatureFactor * TotalFactor) || ReferenceFactor <= 0 ||
            TemperatureFactor <= 0 || Math.Abs(TotalFactor / (ReferenceFactor * TemperatureFactor) - 1d) > 1e-12 ||
            Entries == null || Entries.Length == 0 || Entries.Any(e => e == null || e.SourcePeakNumber < 1 ||
            string.IsNullOrWhiteSpace(e.Signal) || e.Suffix != SourceSuffix(e.SourcePeakNumber)) ||
            (SummaryCsvSha256 != null && (SummaryCsvSha256.Length != 64 || SummaryCsvSha256.Any(c => !Uri.IsHexDigit(c)))) ||
            Entries.Select(e => e.SourcePeakNumber).Distinct().Count() != Entries.Length ||
            Entries.Select(e => e.Suffix).Distinct().Count() != Entries.Length)
            throw new InvalidDataException("Invalid additive forward/noise revision or duplicated source identities.");
        foreach (var e in Entries)
        {
            e.ForwardModel.Validate();
            var diagnostics = e.ForwardDiagnostics;
            // Units are cross-matched: the diagnostics' amplitude unit must equal the model's
            // coefficient unit, and the residual response unit must equal the model's amplitude
            // unit. Observed must be present because Load compares it with the saved signal
            // column.
            if (diagnostics.Schema != "pelbetor.forward-residual-support.v1" || !Guid.TryParseExact(diagnostics.Revision, "N", out _) ||
                diagnostics.ForwardOperatorRevision != e.ForwardModel.Revision ||
                diagnostics.ForwardOperatorSourceRevision != e.ForwardModel.SourceRevision ||
                diagnostics.AmplitudeUnit != e.ForwardModel.CoefficientUnit ||
                diagnostics.ResidualResponseUnit != e.ForwardModel.AmplitudeUnit ||
                diagnostics.Observations != e.ForwardModel.ObservationCount ||
                e.ForwardModel.Observed == null)
                throw new InvalidDataException("Forward/noise diagnostics differ from measured source revision, units or scientific limitations.");
            // Diagnostics must leave noise compatibility and the outside-support amplitude and
            // identifiability claims unset, and experimental validation false, as the Notice text
            // says.
            if (diagnostics.NoiseCompatible is not null || diagnostics.ExperimentalValidation ||
                diagnostics.ActualAmplitudeOutsideSupport is not null || diagnostics.IdentifiableComponentsOutsideSupport is not null ||
                diagnostics.NoiseModel != e.ForwardModel.Noise.Model)
                throw new InvalidDataException(
                    "Forward/noise diagnostics differ from measured source revision, units or scientific limitations.");
        }
    }

    /// <summary>
    /// Validation and the identity check run before any hashing or writing, so an invalid archive
    /// writes no JSON. The hash properties are overwritten on this instance even if the later write
    /// fails or is cancelled.
    /// </summary>
    public async Task SaveAsync(string folder, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        Validate();
        ValidateSourceIdentities(CsvTable.Read(Path.Combine(folder, "resumen_picos.csv")));
        DistributionCsvSha256 = TraceabilityService.ComputeFileSha256(Path.Combine(folder, "distribuciones.csv"));
        AttenuationCsvSha256 = TraceabilityService.ComputeFileSha256(Path.Combine(folder, "atenuaciones.csv"));
        CalibrationCsvSha256 = TraceabilityService.ComputeFileSha256(Path.Combine(folder, "calibracion_difusion.csv"));
        SummaryCsvSha256 = TraceabilityService.ComputeFileSha256(Path.Combine(folder, "resumen_picos.csv"));
        ct.ThrowIfCancellationRequested();
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder, "forward_noise_review.json"), this, ct);
    }

    /// <summary>
    /// Returns null only when the JSON file is absent. Every other inconsistency throws
    /// InvalidDataException.
    /// </summary>
    public static ResinForwardNoiseArchive? Load(string folder)
    {
        var path = Path.Combine(folder, "forward_noise_review.json");
        if (!File.Exists(path)) return null;
        var archive = System.Text.Json.JsonSerializer.Deserialize<ResinForwardNoiseArchive>(File.ReadAllText(path), JsonDefaults.Options)
            ?? throw new InvalidDataException("Empty forward/noise revision.");
        archive.Validate();
        foreach (var (name, expected) in new (string, string)[]
        {
            ("distribuciones.csv", archive.DistributionCsvSha256),
            ("atenuaciones.csv", archive.AttenuationCsvSha256),
            ("calibracion_difusion.csv", archive.CalibrationCsvSha256),
        })
        {
            // Hex hashes are compared case-insensitively.
            if (!string.Equals(expected, TraceabilityService.ComputeFileSha256(Path.Combine(folder, name)),
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Forward/noise evidence is not bound to these saved CSV observations, amplitudes and block corrections.");
        }
        if (archive.SummaryCsvSha256 != null &&
            !string.Equals(archive.SummaryCsvSha256,
                TraceabilityService.ComputeFileSha256(Path.Combine(folder, "resumen_picos.csv")), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Forward/noise source identity is not bound to this saved peak summary.");
        // Runs after the hash checks, so the summary it reads is the hashed one whenever a summary
        // hash was stored.
        archive.ValidateSourceIdentities(CsvTable.Read(Path.Combine(folder, "resumen_picos.csv")));
        var distributions = CsvTable.Read(Path.Combine(folder, "distribuciones.csv"));
        var attenuation = CsvTable.Read(Path.Combine(folder, "atenuaciones.csv"));
        // Only the first calibration row is used.
        var block = CsvTable.Read(Path.Combine(folder, "calibracion_difusion.csv")).Rows.FirstOrDefault()
            ?? throw new InvalidDataException("Missing saved block calibration.");
        // A factor column missing from the calibration row is skipped. A column that is present
        // must match exactly, with no tolerance.
        foreach (var (column, value) in new[] {
            ("InternalStandardFactor", archive.ReferenceFactor),
            ("TemperatureFactor", archive.TemperatureFactor),
            ("TotalCorrectionFactor", archive.TotalFactor) })
            if (block.ContainsKey(column) && NativeAnalysisService.Read(block, column) != value)
                throw new InvalidDataException("Forward/noise correction factors differ from saved block calibration.");
        // Saved in units of 1e-9 m²/s, already multiplied by the correction factors.
        var observedDSi = distributions.GetNumericColumn("ObservedDiffusion_1e9m2s");
        var expectedSupportSi = attenuation.GetNumericColumn("B_s_m2");
        foreach (var entry in archive.Entries)
        {
            var model = entry.ForwardModel;
            var distribution = distributions.GetNumericColumn("Distribution_" + entry.Suffix);
            var observed = attenuation.GetNumericColumn("Signal_" + entry.Suffix);
            var fit = attenuation.GetNumericColumn("Fit_" + entry.Suffix);
            // The B axis and observed signal must match element for element, while the diffusion
            // bins get a tolerance. Each saved value d must give d * 1e-9 / TotalFactor Near the
            // model's SI value. For example, d = 2.0 with TotalFactor 0.9996 gives about 2.0008e-9
            // m²/s.
            if (distribution.Length != model.MeasuredDSi.Length || observedDSi.Length != model.MeasuredDSi.Length ||
                !expectedSupportSi.SequenceEqual(model.BDisplaySi) || !observed.SequenceEqual(model.Observed!) ||
                fit.Length != observed.Length ||
                observedDSi.Where((d, index) => !Near(d * 1e-9 / archive.TotalFactor, model.MeasuredDSi[index])).Any())
                throw new InvalidDataException("Forward operator differs from saved measured bins or original signed attenuation.");
            // The remaining checks of distribution, fit and convergence against the model are done
            // by ForwardModelDiagnostics.
            ForwardModelDiagnostics.Validate(model, distribution, fit, entry.ForwardDiagnostics.NumericalConverged,
                entry.ForwardDiagnostics);
        }
        return archive;
    }

    /// <summary>
    /// Each entry must match exactly one summary row by PeakNumber, and that row's PeakLabel must
    /// equal Signal by ordinal comparison. Rows whose PeakNumber is not an invariant-culture
    /// integer are ignored, and a duplicated number fails.
    /// </summary>
    void ValidateSourceIdentities(CsvTable summary)
    {
        if (!summary.Columns.Contains("PeakNumber", StringComparer.Ordinal) || !summary.Columns.Contains("PeakLabel", StringComparer.Ordinal))
            throw new InvalidDataException("Saved peak summary is required to verify forward/noise source identities.");
        foreach (var entry in Entries)
        {
            var rows = summary.Rows.Where(row => int.TryParse(row.GetValueOrDefault("PeakNumber"),
                System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture,
                out var number) && number == entry.SourcePeakNumber).ToArray();
            if (rows.Length != 1 || rows[0].GetValueOrDefault("PeakLabel") != entry.Signal ||
                entry.Suffix != SourceSuffix(entry.SourcePeakNumber))
                throw new InvalidDataException(
                    "Forward/noise source number, label or suffix does not identify the saved peak summary row; reprocess into a new revision.");
        }
    }

    /// <summary>
    /// Uses invariant culture, so 12 always gives "Pico12".
    /// </summary>
    static string SourceSuffix(int number) => "Pico" + number.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Relative tolerance of 1e-10 of the larger magnitude. The double.Epsilon floor lets 0 match
    /// 0, and NaN or infinity never match. For example, 1.0 against 1.0 + 5e-11 passes, but against
    /// 1.0 + 2e-10 it fails.
    /// </summary>
    static bool Near(double a, double b) =>
        double.IsFinite(a) && double.IsFinite(b) &&
        Math.Abs(a - b) <= Math.Max(Math.Max(Math.Abs(a), Math.Abs(b)), double.Epsilon) * 1e-10;
}
