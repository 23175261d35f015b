using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>
/// A local TTMS reference revision of one ramp, archived on its own: the ramp's captured context,
/// the TTMS region with its Rh, the settings it was read under, and the calibration whose single
/// reference carries the fitted raw-window evidence. The archive is never a calculation result and
/// no earlier archive is replaced by a new one.
/// </summary>
public sealed record PrimeTtmsReferenceArchive
{
    public const string CurrentSchema = "pelbetor.prime.ttms-reference.v1";
    public string Schema { get; init; } = CurrentSchema;
    public Guid Id { get; init; } = Guid.NewGuid();
    public string StudyName { get; init; } = "";
    public string StudyFingerprint { get; init; } = "";
    public ReferenceFactorTransferContext Context { get; init; } = new();
    public ReferenceRegion PrimaryTtms { get; init; } = new();
    public CalibrationSettings EffectiveSettings { get; init; } = new();
    public CalibrationResult Calibration { get; init; } = new();
    public string Actor { get; init; } = "";
    public string Comment { get; init; } = "";
    public bool Acknowledged { get; init; }
    public DateTimeOffset CreatedUtc { get; init; }

    /// <summary>The archive must hold exactly one TTMS reference whose fit evidence is unchanged and
    /// belongs to the archived context, with the factor expected/measured D it states.</summary>
    public void Validate()
    {
        if (Schema != CurrentSchema || Id == Guid.Empty || !Acknowledged || Comment.Trim().Length < 15 || string.IsNullOrWhiteSpace(Actor))
            throw new InvalidDataException("El archivo TTMS no es una revisión local confirmada. / The TTMS archive is not a confirmed local revision.");
        Context.Validate();
        if (Calibration.References.Length != 1 || Calibration.References[0].ExtractionEvidence is not { } evidence)
            throw new InvalidDataException("El archivo TTMS debe contener exactamente un patrón con su evidencia de ajuste. / The TTMS archive must hold exactly one reference with its fit evidence.");
        evidence.ValidateArchive();
        var reference = Calibration.References[0];
        if (PrimaryTtms.RadiusAngstrom is not > 0 || !(EffectiveSettings.ViscosityAtAcquisitionPas > 0)
            || !evidence.Experiments.SequenceEqual(Context.ExperimentNumbers)
            || !Near(reference.ExpectedD, PrimeTtmsReferenceArchives.ExpectedD(Context, PrimaryTtms.RadiusAngstrom.Value, EffectiveSettings.ViscosityAtAcquisitionPas))
            || !Near(reference.MeasuredD, evidence.MeasuredD) || !Near(Calibration.ReferenceFactor, reference.ExpectedD / reference.MeasuredD))
            throw new InvalidDataException("El factor TTMS archivado no reproduce su D esperada y medida. / The archived TTMS factor does not reproduce its expected and measured D.");
    }

    private static bool Near(double a, double b) => double.IsFinite(a) && double.IsFinite(b) && Math.Abs(a - b) <= 1e-10 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));
}

public static class PrimeTtmsReferenceArchives
{
    /// <summary>Stokes–Einstein D (10⁻⁹ m²/s) at the mean temperature of the archived ramp, the
    /// temperature the transfer source is checked against.</summary>
    internal static double ExpectedD(ReferenceFactorTransferContext context, double radiusAngstrom, double viscosityPas) =>
        1.380649e-23 * context.MeanTemperatureK / (6d * Math.PI * viscosityPas * radiusAngstrom * 1e-10) * 1e9;

    /// <summary>
    /// Fits the TTMS window of the original Bruker spectra of <paramref name="study"/> with the
    /// balanced point selection (or the region's confirmed manual mask) and builds an archive. The
    /// identity and Rh must be acknowledged with a note of at least 15 characters; a fit the
    /// selection does not accept is not archived.
    /// </summary>
    public static PrimeTtmsReferenceArchive Prepare(PrimeStudy study, CalibrationSettings settings, ReferenceRegion reference,
        string actor, string comment, bool acknowledged, CancellationToken ct)
    {
        if (!acknowledged || comment is null || comment.Trim().Length < 15)
            throw new InvalidOperationException("Confirme la identidad y Rh del TTMS con una nota de al menos 15 caracteres. / Confirm TTMS identity and Rh with a note of at least 15 characters.");
        if (string.IsNullOrWhiteSpace(actor)) throw new InvalidOperationException("Falta el usuario que archiva. / The archiving user is missing.");
        if (reference.RadiusAngstrom is not > 0)
            throw new InvalidOperationException("El TTMS necesita un radio hidrodinámico positivo. / TTMS needs a positive hydrodynamic radius.");
        var context = PrimeReferenceFactorTransfers.CaptureContext(study, ct);
        var effective = PelbeTor.Core.Analysis.SolventViscosity.Resolve(study, settings);
        if (!(effective.ViscosityAtAcquisitionPas > 0))
            throw new InvalidOperationException("Indique la viscosidad del medio a la temperatura de adquisición. / Enter the medium viscosity at the acquisition temperature.");
        var spec = reference.Extraction ?? new ReferenceExtractionSpec { CenterPpm = reference.Ppm, HalfWidthPpm = reference.HalfWidthPpm };
        if (spec.ManualSelection is null && spec.PointSelection is null) spec = spec with { PointSelection = new ReferencePointSelectionPolicy() };
        var experiments = context.ExperimentNumbers;
        var reader = new BrukerSpectrumService();
        var frames = experiments.Select(e => { ct.ThrowIfCancellationRequested(); return reader.Load(context.DataRoot, e, context.ProcessNumber); }).ToArray();
        var evidence = SharedReferenceAttenuation.Fit(spec, frames, context.Acquisitions.Select(a => a.BSi).ToArray(), context.InputHashes, ct);
        if (evidence.ManualSelection is null && evidence.PointSelection is not { Accepted: true })
            throw new InvalidOperationException("La selección de puntos no admite este ajuste TTMS; no se archiva. / The point selection does not accept this TTMS fit; nothing is archived.");
        double expected = ExpectedD(context, reference.RadiusAngstrom.Value, effective.ViscosityAtAcquisitionPas);
        var region = PrimeJson.Clone(reference)!; region.Extraction = spec;
        var thermal = Core.Calibration.Apply(study, new CalibrationSettings
        {
            CorrectTemperature = effective.CorrectTemperature, TargetTemperatureK = effective.TargetTemperatureK, TemperatureLaw = effective.TemperatureLaw,
            ViscosityAtAcquisitionPas = effective.ViscosityAtAcquisitionPas, ViscosityAtTargetPas = effective.ViscosityAtTargetPas
        }, ct);
        var calibration = thermal with
        {
            References = [new CalibrationReference(region.Name, region.Ppm, region.HalfWidthPpm, expected, evidence.MeasuredD, evidence.DStandardError)
                { CatalogueId = region.CatalogueId, R2 = evidence.R2, ExtractionEvidence = evidence }],
            ReferenceFactor = expected / evidence.MeasuredD, ReferenceStatus = "TTMS local archivado"
        };
        var archive = new PrimeTtmsReferenceArchive
        {
            StudyName = study.Name, StudyFingerprint = study.Fingerprint, Context = context, PrimaryTtms = region,
            EffectiveSettings = effective, Calibration = calibration, Actor = actor.Trim(), Comment = comment,
            Acknowledged = true, CreatedUtc = DateTimeOffset.UtcNow
        };
        archive.Validate();
        return archive;
    }

    /// <summary>Writes the archive to a NEW file (an existing file is never replaced) and returns
    /// the pin (full path and SHA-256) that sessions and batches link to.</summary>
    public static async Task<ReferenceInputHash> SaveNewAsync(string path, PrimeTtmsReferenceArchive archive, CancellationToken ct)
    {
        archive.Validate();
        var full = Path.GetFullPath(path);
        await using (var stream = new FileStream(full, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            await JsonSerializer.SerializeAsync(stream, archive, PrimeJson.Options, ct).ConfigureAwait(false);
        return new ReferenceInputHash(full, TraceabilityService.ComputeFileSha256(full));
    }

    /// <summary>Reads the archive a pin names, refusing a file whose hash changed.</summary>
    public static PrimeTtmsReferenceArchive Read(ReferenceInputHash pin)
    {
        if (!File.Exists(pin.Path) || !string.Equals(TraceabilityService.ComputeFileSha256(pin.Path), pin.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("El archivo TTMS enlazado falta o cambió: " + pin.Path + " / The linked TTMS archive is missing or changed.");
        var archive = JsonSerializer.Deserialize<PrimeTtmsReferenceArchive>(File.ReadAllText(pin.Path), PrimeJson.Options)
            ?? throw new InvalidDataException("Archivo TTMS vacío. / Empty TTMS archive.");
        archive.Validate();
        return archive;
    }

    /// <summary>Every link must name an unchanged, valid TTMS archive.</summary>
    public static void ValidateLinks(IEnumerable<ReferenceInputHash> links)
    {
        foreach (var link in links) Read(link);
    }

    /// <summary>The transfer source an archive stands for, bound to its pin.</summary>
    internal static ReferenceFactorTransferSource Source(PrimeTtmsReferenceArchive archive, ReferenceInputHash pin, string actor, CancellationToken ct)
    {
        var reference = archive.Calibration.References[0];
        var evidence = reference.ExtractionEvidence!;
        return ReferenceFactorTransfer.CaptureSource(archive.Context, evidence, new ReferenceFactorSourceRequest
        {
            Label = "TTMS", RadiusAngstrom = archive.PrimaryTtms.RadiusAngstrom!.Value, ExpectedD = reference.ExpectedD,
            ReferenceFactor = archive.Calibration.ReferenceFactor,
            ReferenceCI95 = 1.96 * archive.Calibration.ReferenceFactor * evidence.DStandardError / evidence.MeasuredD,
            ViscosityPaS = archive.EffectiveSettings.ViscosityAtAcquisitionPas,
            IdentityEvidence = archive.Comment.Trim(), SourceRevisionId = archive.Id, SourceRevisionKind = "artifact-derived",
            SourceArtifact = pin, Actor = actor
        }, acknowledged: archive.Acknowledged, ct);
    }
}
