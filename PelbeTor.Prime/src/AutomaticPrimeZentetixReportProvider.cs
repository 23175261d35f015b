namespace PelbeTor.Prime.App;

// The batch report's ZenteTix figure of one entry: the entry's own map when it already has an
// apparent-mass axis, otherwise a map made by the supplied factory; without either the figure is
// reported as unavailable instead of being invented.
public sealed partial class AutomaticPrimeZentetixReportProvider
{
    public async Task<ReportMapPreparation> PrepareAsync(PrimeSession session, string folder, IProgress<string>? progress, CancellationToken ct)
    {
        var study = session.Study ?? throw new InvalidDataException("The batch entry has no study.");
        var key = PrimeRampMeanReport.SampleKey(study);
        string[] ids = [PrimeRampMeanReport.RampId(study)];
        var language = _reportLanguage ?? UiText.Language;
        await PreparationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var map = session.Map;
            if ((map is null || map.Options.Mass.Model == "DOSY") && _createMap is not null)
                map = _createMap(study, PrimeJson.Clone(session.Options), progress ?? new Progress<string>(), ct);
            if (map is null || map.Options.Mass.Model == "DOSY")
                return new ReportMapPreparation(null, language == "es"
                    ? "Sin mapa ZenteTix de esta rampa: el resultado está en el eje D y no se calcula otro."
                    : "No ZenteTix map for this ramp: the result is on the D axis and no other map is calculated.", key, study.Name, ids);
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "map-" + language + ".png");
            await RenderAsync(study, map, path, language, null, ct).ConfigureAwait(false);
            var figure = new ReportMapFigure
            {
                PngBytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false),
                Folder = folder,
                Metadata = new ReportMapMetadata
                {
                    Language = language, SampleKey = key, SampleLabel = study.Name, Mode = "ZenteTix", AxisMode = map.Options.Mass.Model,
                    SourceIds = ids, SourceLabels = [study.Name], SourceFingerprints = [study.Fingerprint],
                },
            };
            return new ReportMapPreparation(figure, null, key, study.Name, ids);
        }
        finally { PreparationGate.Release(); }
    }
}
