namespace PelbeTor.Core;

/// <summary>Creation and review of reference regions from Core's internal-reference catalogue.</summary>
public static class ReferenceEditing
{
    /// <summary>A draft region for catalogue standard <paramref name="catalogueId"/> at the given
    /// window, with the catalogue's radius and evidence; not yet reviewed.</summary>
    public static ReferenceRegion FromCatalogue(PrimeStudy study, string catalogueId, double ppm, double halfWidthPpm)
    {
        var definition = InternalReferenceCatalogue.All.SingleOrDefault(d => d.Id == catalogueId)
            ?? throw new KeyNotFoundException($"El patrón '{catalogueId}' no está en el catálogo de referencias internas.");
        return new ReferenceRegion
        {
            Name = definition.DisplayName, CatalogueId = catalogueId, Ppm = ppm, HalfWidthPpm = halfWidthPpm, RadiusAngstrom = definition.RadiusAngstrom,
            Evidence = definition.Evidence + "\n" + definition.Conditions, SourceFingerprint = study.Fingerprint, Enabled = true, Reviewed = false
        };
    }

    /// <summary>
    /// Checks a region against the study and fills its expected D: from its radius by
    /// Stokes–Einstein at the acquisition temperature and viscosity when both are known, otherwise
    /// the entered value must be positive. The window must give a measurable attenuation. A region
    /// confirmed earlier whose identity fields changed since loses its confirmation.
    /// </summary>
    public static ReferenceRegion Review(PrimeStudy study, ReferenceRegion region, CalibrationSettings settings)
    {
        var result = PrimeJson.Clone(region);
        if (string.IsNullOrWhiteSpace(result.Name)) throw new InvalidOperationException("El patrón necesita un nombre.");
        if (!(result.HalfWidthPpm > 0)) throw new InvalidOperationException("La semianchura del patrón debe ser positiva.");
        if (result.SourceFingerprint.Length > 0 && result.SourceFingerprint != study.Fingerprint)
            throw new InvalidOperationException("El patrón se definió sobre otro estudio; defínalo de nuevo en éste.");
        result.SourceFingerprint = study.Fingerprint;
        var resolved = PelbeTor.Core.Analysis.SolventViscosity.Resolve(study, settings);
        if (result.RadiusAngstrom is double radius && resolved.ViscosityAtAcquisitionPas > 0)
            result.ExpectedDAtAcquisition = Calibration.ExpectedDiffusion(radius, study.TemperatureK, resolved.ViscosityAtAcquisitionPas);
        if (!(result.ExpectedDAtAcquisition > 0))
            throw new InvalidOperationException($"El patrón {result.Name} necesita un D esperado: indique Rh y la viscosidad del medio, o un D documentado.");
        var fit = Signals.Fit(study, result.Extraction?.CenterPpm ?? result.Ppm, result.Extraction?.HalfWidthPpm ?? result.HalfWidthPpm, new CalibrationSettings());
        if (!(fit.MeasuredD > 0)) throw new InvalidOperationException($"La ventana del patrón {result.Name} no muestra una atenuación medible.");
        var content = PrimeJson.Hash(new { result.Name, result.CatalogueId, result.Ppm, result.HalfWidthPpm, result.RadiusAngstrom, result.Extraction, result.SourceFingerprint });
        if (!result.Reviewed) result.ReviewedContentSha256 = "";
        else if (result.ReviewedContentSha256.Length == 0) result.ReviewedContentSha256 = content;
        else if (result.ReviewedContentSha256 != content) { result.Reviewed = false; result.ReviewedContentSha256 = ""; }
        return result;
    }
}

/// <summary>Ties a captured ramp average to the ramps (studies) of the report it is shown in.</summary>
public static class PrimeCapturedAverageReportBinding
{
    public sealed record RampAcquisition(string DataRoot, string Experiments, int ProcessNumber);

    /// <summary>The acquisition a source of the average came from, with its experiments in ramp-id form.</summary>
    public static RampAcquisition Acquisition(RampMapSource source)
    {
        var sample = source.Map.Project.Sample;
        return new RampAcquisition(sample.DataRoot, PrimeBatchDocuments.FormatExperiments(ExperimentExpression.Parse(sample.ExperimentExpression)), sample.ProcessNumber);
    }

    public static string[] RampIds(Average2D average) => average.SourceSnapshots.Select(s => Acquisition(s).Experiments).ToArray();

    /// <summary>Refuses an average that does not include the study's own ramp from the same data
    /// folder and processing, or whose ramps differ from <paramref name="expectedRampIds"/> when given.</summary>
    public static void Verify(Average2D average, PrimeStudy study, string[]? expectedRampIds = null)
    {
        var ramps = average.SourceSnapshots.Select(Acquisition).ToArray();
        if (ramps.Length == 0) throw new InvalidDataException("El promedio no conserva sus mapas de origen.");
        var rampId = PrimeRampMeanReport.RampId(study);
        var own = ramps.Where(r => r.Experiments == rampId).ToArray();
        if (own.Length != 1) throw new InvalidDataException($"El promedio no contiene exactamente una vez la rampa {rampId} de este estudio.");
        if (!study.Synthetic && (!string.Equals(Path.GetFullPath(own[0].DataRoot), Path.GetFullPath(study.Root ?? ""), StringComparison.OrdinalIgnoreCase) || own[0].ProcessNumber != study.SourceProcessNumber))
            throw new InvalidDataException("El promedio procede de otra carpeta o procesado que este estudio.");
        if (expectedRampIds is not null && !ramps.Select(r => r.Experiments).Order(StringComparer.Ordinal).SequenceEqual(expectedRampIds.Order(StringComparer.Ordinal)))
            throw new InvalidDataException("Las rampas del promedio no coinciden con las del informe.");
    }
}

/// <summary>Reads a reference window from the study's original Bruker spectra (not the binned
/// study arrays) for manual point review, with the hashes of the files it read.</summary>
public static class RawReferenceExtraction
{
    public static ReferenceAttenuationReviewData Inspect(PrimeStudy study, ReferenceExtractionSpec? spec, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(spec);
        if (study.Synthetic || string.IsNullOrWhiteSpace(study.Root) || !Directory.Exists(study.Root))
            throw new InvalidOperationException("La revisión de puntos originales necesita los espectros Bruker originales de la adquisición.");
        if (study.Rows.Length != study.BSi.Length) throw new InvalidOperationException("Cada espectro necesita su experimento y su valor b revisado.");
        var experiments = study.Rows.Select(r => r.Experiment).ToArray();
        var inputs = SharedReferenceAttenuation.CaptureRawInputs(study.Root, experiments, study.SourceProcessNumber, ct);
        var reader = new BrukerSpectrumService();
        var frames = experiments.Select(e => { ct.ThrowIfCancellationRequested(); return reader.Load(study.Root, e, study.SourceProcessNumber); }).ToArray();
        var data = SharedReferenceAttenuation.Inspect(spec, frames, study.BSi.ToArray(), inputs, ct);
        SharedReferenceAttenuation.VerifyInputs(inputs, ct);
        return data;
    }
}

/// <summary>Reference-factor transfer for Prime studies: the target context of a study (its raw
/// inputs, encoding and calibration, captured by Core) and the calibration settings that use a
/// confirmed transfer instead of local references.</summary>
public static class PrimeReferenceFactorTransfers
{
    public static ReferenceFactorTransferContext CaptureContext(PrimeStudy study, CancellationToken ct)
    {
        if (study.Synthetic || string.IsNullOrWhiteSpace(study.Root) || !Directory.Exists(study.Root))
            throw new InvalidOperationException("Un factor de referencia sólo se transfiere entre adquisiciones Bruker originales.");
        var sample = new SampleConfiguration { DataRoot = study.Root, ExperimentExpression = PrimeRampMeanReport.RampId(study), ProcessNumber = study.SourceProcessNumber };
        sample.PreviewExperiment = ExperimentExpression.Parse(sample.ExperimentExpression)[0];
        return ReferenceFactorTransfer.CaptureContext(sample, DistributionAnalysis.Defaults(), study.Name, ct);
    }

    /// <summary>
    /// The transfer sources held by an archived file: a local TTMS archive gives its own source; a
    /// Prime session gives one per TTMS archive it links (each pin re-hashed). A file with none is
    /// refused, so a transferred factor is never read back as a local source.
    /// </summary>
    public static ReferenceFactorTransferSource[] ReadArchivedSources(string path, string actor, CancellationToken ct)
    {
        var full = Path.GetFullPath(path);
        using (var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(full)))
            if (json.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object && json.RootElement.TryGetProperty("schema", out var schema)
                && schema.GetString() == PrimeTtmsReferenceArchive.CurrentSchema)
            {
                var pin = new ReferenceInputHash(full, TraceabilityService.ComputeFileSha256(full));
                return [PrimeTtmsReferenceArchives.Source(PrimeTtmsReferenceArchives.Read(pin), pin, actor, ct)];
            }
        var session = System.Text.Json.JsonSerializer.Deserialize<PrimeSession>(File.ReadAllText(full), PrimeJson.Options)
            ?? throw new InvalidDataException("Sesión vacía. / Empty session.");
        return FromLinks(session.ReferenceSourceArchives, actor, ct, full);
    }

    /// <summary>The sources of every TTMS archive a Prime batch links, for the batch and its ramps.</summary>
    public static ReferenceFactorTransferSource[] ReadArchivedBatchSources(string path, string actor, CancellationToken ct)
    {
        var full = Path.GetFullPath(path);
        var document = System.Text.Json.JsonSerializer.Deserialize<PrimeBatchDocument>(File.ReadAllText(full), PrimeJson.Options)
            ?? throw new InvalidDataException("Lote vacío. / Empty batch.");
        PrimeBatchDocuments.Validate(document);
        var links = document.ReferenceSourceArchives.Concat(document.Entries.Select(e => e.LocalReferenceSourceArchive).OfType<ReferenceInputHash>());
        return FromLinks(links, actor, ct, full);
    }

    private static ReferenceFactorTransferSource[] FromLinks(IEnumerable<ReferenceInputHash> links, string actor, CancellationToken ct, string origin)
    {
        var sources = new List<ReferenceFactorTransferSource>();
        foreach (var link in links.DistinctBy(l => (l.Path, l.Sha256)))
        {
            ct.ThrowIfCancellationRequested();
            sources.Add(PrimeTtmsReferenceArchives.Source(PrimeTtmsReferenceArchives.Read(link), link, actor, ct));
        }
        if (sources.Count == 0)
            throw new InvalidDataException("El archivo no enlaza ninguna revisión TTMS local archivada: " + origin + " / The file links no archived local TTMS revision.");
        return sources.ToArray();
    }

    /// <summary>Settings that take their reference factor from the confirmed transfer; local
    /// references and a reference-free decision are not combined with it.</summary>
    public static CalibrationSettings PrepareTarget(CalibrationSettings settings, ReferenceFactorTransferDecision decision)
    {
        decision.Validate();
        var target = PrimeJson.Clone(settings);
        target.UseInternalReferences = false;
        foreach (var reference in target.References) reference.Enabled = false;
        target.ReferenceFreeDecision = null;
        target.ReferenceFactorTransfer = decision;
        return target;
    }
}
