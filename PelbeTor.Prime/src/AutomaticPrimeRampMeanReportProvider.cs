namespace PelbeTor.Prime.App;

/// <summary>
/// The batch report's mean-ramp figure of one sample: the ramps' own maps, averaged with equal
/// weights when there are several (a single ramp is drawn alone), on the requested axis (DOSY or
/// the apparent-mass ZenteTix axis). No map is calculated here: ramps whose retained map is on
/// another axis leave the figure unavailable, with the reason.
/// </summary>
public sealed class AutomaticPrimeRampMeanReportProvider : IPrimeRampMeanReportFigureProvider
{
    public async Task<ReportMapPreparation> PrepareAsync(IReadOnlyList<PrimeSession> sessions, string folder, ReportMapOptions requested, IProgress<string>? progress, CancellationToken ct)
    {
        requested.Validate();
        var studies = sessions.Select(s => s.Study ?? throw new InvalidDataException("A report ramp has no study.")).ToArray();
        var key = PrimeRampMeanReport.SampleKey(studies[0]);
        var label = studies[0].Name;
        var ids = studies.Select(PrimeRampMeanReport.RampId).ToArray();
        var language = UiText.Language == "en" ? "en" : "es";
        var es = language == "es";
        if (requested.Mode == "none")
            return new ReportMapPreparation(null, es ? "Sin figura de mapa: no se pidió." : "No map figure: none was requested.", key, label, ids);
        var maps = sessions.Select(s => s.Map).ToArray();
        bool onAxis(PrimeMap? map) => map?.Raw is not null && (requested.Mode == "DOSY" ? map.Options.Mass.Model == "DOSY" : map.Options.Mass.Model != "DOSY");
        if (!maps.All(onAxis))
            return new ReportMapPreparation(null, es
                ? $"Sin figura {requested.Mode}: alguna rampa no tiene un mapa guardado en ese eje y no se calcula otro."
                : $"No {requested.Mode} figure: a ramp has no retained map on that axis and no other map is calculated.", key, label, ids);
        progress?.Report(es ? $"{label}: figura de {sessions.Count} rampa(s)…" : $"{label}: figure of {sessions.Count} ramp(s)…");
        var sources = studies.Zip(maps, (study, map) => Source(study, map!)).ToArray();
        byte[] png = sources.Length == 1
            ? await PelbeTor.DesktopUi.ReportMapRenderer.RenderAsync(null, sources[0], language, ct).ConfigureAwait(false)
            : await PelbeTor.DesktopUi.ReportMapRenderer.RenderAsync(RampMapAverage.Create(sources, null, ct), null, language, ct).ConfigureAwait(false);
        Directory.CreateDirectory(folder);
        await File.WriteAllBytesAsync(Path.Combine(folder, "map-" + language + ".png"), png, ct).ConfigureAwait(false);
        var figure = new ReportMapFigure
        {
            PngBytes = png,
            Folder = folder,
            Metadata = new ReportMapMetadata
            {
                Language = language, SampleKey = key, SampleLabel = label, Mode = requested.Mode, AxisMode = maps[0]!.Options.Mass.Model,
                SourceIds = ids, SourceLabels = studies.Select(s => s.Name).ToArray(), SourceFingerprints = studies.Select(s => s.Fingerprint).ToArray(),
            },
        };
        return new ReportMapPreparation(figure, null, key, label, ids);
    }

    /// <summary>One ramp's retained map as a report map source; the ZenteTix provider draws from it too.</summary>
    internal static RampMapSource Source(PrimeStudy study, PrimeMap map) =>
        PrimeRampMapBatch.Source(study, map, $"{study.Name} · exp. {string.Join(", ", study.Rows.Select(r => r.Experiment))}");
}
