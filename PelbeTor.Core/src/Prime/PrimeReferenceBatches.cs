namespace PelbeTor.Core;

/// <summary>
/// Future revisions of a saved Prime batch that change how references are used. Each fork is a
/// new document: the parent file is pinned (path and SHA-256), the revised ramps lose their
/// results and return to "pending", and every other ramp and the parent stay as they were.
/// </summary>
internal static class PrimeBatchFork
{
    public static PrimeBatchDocument Start(PrimeBatchDocument original, string parentPath, string suffix)
    {
        var full = Path.GetFullPath(parentPath);
        if (!File.Exists(full)) throw new FileNotFoundException("Guarde primero el lote del que parte la revisión.", full);
        var fork = PrimeJson.Clone(original)!;
        fork.Id = Guid.NewGuid().ToString("N");
        fork.Name = original.Name + suffix;
        fork.State = "pending"; fork.ReportState = ""; fork.ReportFolder = ""; fork.ReportDetail = "";
        return fork;
    }

    public static ReferenceInputHash Pin(string parentPath)
    {
        var full = Path.GetFullPath(parentPath);
        return new ReferenceInputHash(full, TraceabilityService.ComputeFileSha256(full));
    }

    public static void Reset(PrimeBatchEntry entry)
    {
        entry.State = "pending"; entry.Detail = ""; entry.ReportState = ""; entry.ReportDetail = "";
        entry.OutputFolder = ""; entry.SessionSha256 = ""; entry.Session = null;
    }
}

public static class PrimeReferenceTransferBatch
{
    /// <summary>Applies each confirmed transfer decision to its entry (by id) in a new batch.</summary>
    public static PrimeBatchDocument Fork(PrimeBatchDocument original, string parentPath,
        IReadOnlyDictionary<string, ReferenceFactorTransferDecision> decisions, CancellationToken ct)
    {
        if (decisions.Count == 0) throw new InvalidOperationException("No se ha confirmado ninguna transferencia; no se crea una revisión.");
        var fork = PrimeBatchFork.Start(original, parentPath, " · transferencia fTTMS");
        foreach (var (id, decision) in decisions)
        {
            ct.ThrowIfCancellationRequested();
            var entry = fork.Entries.SingleOrDefault(e => e.Id == id) ?? throw new InvalidOperationException("La decisión nombra una rampa que no está en el lote: " + id);
            var options = entry.Options ?? new PrimeMapOptions();
            options.Calibration = PrimeReferenceFactorTransfers.PrepareTarget(options.Calibration, decision);
            entry.Options = options;
            PrimeBatchFork.Reset(entry);
        }
        fork.ReferenceTransferRevision = new PrimeBatchRevision(PrimeBatchFork.Pin(parentPath));
        PrimeBatchDocuments.Validate(fork);
        return fork;
    }
}

public static class PrimeReferenceResolutionBatch
{
    /// <summary>
    /// The next-calculation options of one ramp with an explicit, acknowledged decision to work
    /// without an internal reference (fRef = 1): local references are disabled and no transferred
    /// factor is kept. Core's decision binds the ramp's data folder, processing and experiments.
    /// </summary>
    public static PrimeMapOptions WithoutReference(PrimeMapOptions options, PrimeStudy study, string reason, string actor, bool acknowledged)
    {
        if (study.Synthetic || string.IsNullOrWhiteSpace(study.Root))
            throw new InvalidOperationException("La decisión sin patrón se registra para una adquisición original (carpeta, procesado y experimentos).");
        var next = PrimeJson.Clone(options)!;
        next.Calibration.UseInternalReferences = false;
        foreach (var reference in next.Calibration.References) reference.Enabled = false;
        next.Calibration.ReferenceFactorTransfer = null;
        var sample = new SampleConfiguration { DataRoot = study.Root, ExperimentExpression = PrimeRampMeanReport.RampId(study), ProcessNumber = study.SourceProcessNumber };
        next.Calibration.ReferenceFreeDecision = NoInternalReferenceChoice.Confirm(sample, study.Name, reason ?? "", actor, acknowledged);
        return next;
    }
}

public static class PrimeLocalReferenceArchiveBinding
{
    /// <summary>
    /// A new pending revision of one ramp that uses the local TTMS of an archive: the archived
    /// region (with its expected D and the archive's acquisition viscosity) becomes the only active
    /// reference of that ramp, and the archive is linked to the ramp and the batch.
    /// </summary>
    public static PrimeBatchDocument ForkPending(PrimeBatchDocument original, string parentPath, string entryId, ReferenceInputHash archivePin,
        string actor, string reason, bool acknowledged, CancellationToken ct)
    {
        if (!acknowledged || reason is null || reason.Trim().Length < 15 || string.IsNullOrWhiteSpace(actor))
            throw new InvalidOperationException("Se necesita una confirmación explícita con un motivo de al menos 15 caracteres.");
        var archive = PrimeTtmsReferenceArchives.Read(archivePin);
        ct.ThrowIfCancellationRequested();
        var fork = PrimeBatchFork.Start(original, parentPath, " · TTMS local");
        var entry = fork.Entries.SingleOrDefault(e => e.Id == entryId) ?? throw new InvalidOperationException("La rampa no está en el lote: " + entryId);
        var options = entry.Options ?? new PrimeMapOptions();
        var region = PrimeJson.Clone(archive.PrimaryTtms)!;
        region.Enabled = true; region.Reviewed = true;
        region.ExpectedDAtAcquisition = archive.Calibration.References[0].ExpectedD;
        region.Evidence = (region.Evidence + "\n" + reason.Trim() + " (" + actor.Trim() + ")").Trim();
        foreach (var reference in options.Calibration.References) reference.Enabled = false;
        options.Calibration.References.RemoveAll(r => r.CatalogueId is not null && r.CatalogueId == region.CatalogueId);
        options.Calibration.References.Add(region);
        options.Calibration.UseInternalReferences = true;
        options.Calibration.ReferenceFactorTransfer = null;
        options.Calibration.ReferenceFreeDecision = null;
        options.Calibration.ViscosityAtAcquisitionPas = archive.EffectiveSettings.ViscosityAtAcquisitionPas;
        entry.Options = options;
        entry.LocalReferenceSourceArchive = archivePin;
        if (!fork.ReferenceSourceArchives.Any(p => p.Path == archivePin.Path && p.Sha256 == archivePin.Sha256)) fork.ReferenceSourceArchives.Add(archivePin);
        PrimeBatchFork.Reset(entry);
        PrimeBatchDocuments.Validate(fork);
        return fork;
    }
}
