namespace PelbeTor.Core;

/// <summary>
/// One ramp of a ramp-map average calculated from the originals beside the open study. The ramp
/// needs the b encoding that was reviewed for the open study: it is used as is for the open ramp
/// itself, and carried gradient level by gradient level only to a replicate ramp (same pulse
/// program, Δ and gradient levels). Any other ramp is refused rather than given an invented b.
/// </summary>
public static class PrimeRampMapBatch
{
    public static async Task<RampMapSource> CalculateAsync(PrimeStudy source, PrimeMapOptions recipe, string experiments, bool verifyOriginals,
        IProgress<string>? progress, CancellationToken ct)
    {
        if (source.Synthetic || string.IsNullOrWhiteSpace(source.Root)) throw new InvalidOperationException("El promedio de rampas lee los originales Bruker; este estudio no los tiene.");
        if (source.BSi.Length != source.Spectra.Length) throw new InvalidOperationException("Revise primero la codificación b del estudio abierto.");
        if (verifyOriginals) await source.VerifyOriginalsAsync(ct).ConfigureAwait(false);
        var numbers = PrimeBatchDocuments.ParseExperiments(experiments).ToArray();
        PrimeStudy study;
        if (numbers.SequenceEqual(source.Rows.Select(r => r.Experiment))) study = PrimeJson.Clone(source)!;
        else
        {
            study = await Task.Run(() => PrimeImport.Bruker(source.Root, experiments, source.SourceProcessNumber, source.SpectralBinPoints, progress, ct), ct).ConfigureAwait(false);
            var info = new BrukerSpectrumService().Discover(source.Root, source.SourceProcessNumber).ToDictionary(e => e.Number);
            var own = source.Rows.Select(r => info[r.Experiment]).ToArray();
            var other = numbers.Select(n => info[n]).ToArray();
            var byGradient = source.Rows.Select((r, i) => (r.GradientPercent, B: source.BSi[i])).GroupBy(p => Math.Round(p.GradientPercent, 6)).ToDictionary(g => g.Key, g => g.Select(p => p.B).Distinct().ToArray());
            bool replicate = other.All(e => e.PulseProgram == own[0].PulseProgram && Math.Abs(e.BigDeltaSeconds - own[0].BigDeltaSeconds) < 1e-9)
                && own.All(e => e.PulseProgram == own[0].PulseProgram && Math.Abs(e.BigDeltaSeconds - own[0].BigDeltaSeconds) < 1e-9)
                && study.Rows.All(r => byGradient.TryGetValue(Math.Round(r.GradientPercent, 6), out var b) && b.Length == 1);
            if (!replicate)
                throw new InvalidOperationException($"La rampa {experiments} necesita su propia codificación b revisada: no repite la secuencia, Δ y niveles de gradiente de {PrimeRampMeanReport.RampId(source)}.");
            new EncodingManifest
            {
                StudyFingerprint = study.Fingerprint, Experiments = study.Rows.Select(r => r.Experiment).ToArray(),
                B = study.Rows.Select(r => byGradient[Math.Round(r.GradientPercent, 6)][0]).ToArray(),
                Evidence = source.EncodingEvidence + $"\nTrasladada por nivel de gradiente desde la rampa replicada {PrimeRampMeanReport.RampId(source)}.", Reviewed = true
            }.Apply(study);
        }
        var map = await Task.Run(() => MapPipeline.Calculate(study, PrimeJson.Clone(recipe)!, progress, ct), ct).ConfigureAwait(false);
        return Source(study, map, $"{study.Name} · exp. {PrimeRampMeanReport.RampId(study)}");
    }

    /// <summary>One ramp's map as a ramp-average source. A DOSY axis is averaged over its whole support; a molecular
    /// axis over its declared domain, whose missing edge values become NaN so the edge arrays stay aligned with Axis.</summary>
    public static RampMapSource Source(PrimeStudy study, PrimeMap map, string label)
    {
        var contract = map.MolecularDistributionContract;
        // The contract lists its bins by increasing mass; each edge is put back beside its bin of Axis.
        var bin = map.Axis.Select(a => contract is null ? -1 : Array.IndexOf(contract.Centers, (double?)a)).ToArray();
        return new RampMapSource
        {
            Id = study.Fingerprint,
            Label = label,
            Map = map.Raw!, Axis = map.Axis.ToArray(),
            AxisLowerEdges = contract is null ? null : bin.Select(k => k < 0 ? double.NaN : contract.LowerEdges[k] ?? double.NaN).ToArray(),
            AxisUpperEdges = contract is null ? null : bin.Select(k => k < 0 ? double.NaN : contract.UpperEdges[k] ?? double.NaN).ToArray(),
            AxisMode = map.Options.Mass.Model, AxisSupportPolicy = map.Options.Mass.Model == "DOSY" ? "complete" : "declared-molecular-domain",
            AxisRecipe = new Dictionary<string, string> { ["calibrationJson"] = System.Text.Json.JsonSerializer.Serialize(map.Calibration, PrimeJson.Options) },
            CompatibilityKey = PrimeJson.Hash(map.Options.Mass), SourceFingerprint = FamilyMapCalibration.SourceFingerprint(map.Raw!)
        };
    }
}
