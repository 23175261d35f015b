/*
 * Collects chemical-shift annotations per ramp source, each tagged reference or monitored, then
 * validates them, hashes them and turns them into numbered markers and a Spanish or English
 * caption. FromSources calls FromMap for each source. FromMap starts from FromSample's enabled
 * peaks and references, and when the map carries reference diagnostics it replaces the sample
 * references with them. Every build path ends in Create, which copies and validates the items;
 * Sha256, Markers and Caption validate again before reading Items.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

public sealed record ReportSpectrumAnnotations {
    public string Schema { get; init; } = "pelbetor.report-spectrum-annotations.v1";
    public ReportSpectrumAnnotation[] Items { get; init; } = [];

    /// <summary>
    /// An item's identity is its (SourceId, Id) pair, so an Id may repeat across sources but not
    /// within one. A null HalfWidthPpm passes; a set one must be finite and positive. Ownership is
    /// checked against sourceIds only when that list is passed.
    /// </summary>
    public void Validate(IEnumerable<string>? sourceIds = null) {
        if (Schema != "pelbetor.report-spectrum-annotations.v1" || Items == null || Items.Length > 16_384 ||
            Items.Any(item => item == null || string.IsNullOrWhiteSpace(item.SourceId) ||
                              item.SourceId.Length > 8_192 || string.IsNullOrWhiteSpace(item.Id) || item.Id.Length > 1_024 ||
                              item.Kind is not ("reference" or "monitored") || !double.IsFinite(item.Ppm) ||
                              string.IsNullOrWhiteSpace(item.Label) || item.Label.Length > 2_048 ||
                              item.HalfWidthPpm is { } width && (!double.IsFinite(width) || width <= 0)) ||
            Items.Select(item => (item.SourceId, item.Id)).Distinct().Count() != Items.Length)
            throw new InvalidDataException("Report spectral annotations are malformed or repeat an identity.");
        if (sourceIds != null) {
            var allowed = sourceIds.ToHashSet(StringComparer.Ordinal);
            if (Items.Any(item => !allowed.Contains(item.SourceId)))
                throw new InvalidDataException("Report spectral annotation belongs to another ramp source.");
        }
    }

    public string Sha256() {
        Validate();
        // The hash covers the JSON of the whole record, Schema included, so changing any item or
        // the item order changes the hex string.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(this, JsonDefaults.Options)));
    }

    public ReportSpectrumMarker[] Markers() {
        Validate();
        int reference = 0;
        int monitored = 0;
        // Items with equal kind, ppm and label merge into one marker across sources. The counters
        // advance in sorted order: references first, higher ppm first, then ordinal label. So
        // references at 7.26 and 0.0 ppm become R1 and R2 before the monitored points become P1,
        // P2 and so on.
        return Items.GroupBy(item => (item.Kind, item.Ppm, item.Label)).OrderBy(group => group.Key.Kind == "reference" ? 0 : 1)
            .ThenByDescending(group => group.Key.Ppm).ThenBy(group => group.Key.Label, StringComparer.Ordinal)
            .Select(group => new ReportSpectrumMarker(group.Key.Kind == "reference" ? "R" + ++reference : "P" + ++monitored,
                group.Key.Kind, group.Key.Ppm, group.Key.Label, group.Select(item => item.SourceId).Distinct(StringComparer.Ordinal).ToArray(),
                group.Select(item => item.Id).ToArray()))
            .ToArray();
    }

    public string Caption(string language, IReadOnlyDictionary<string, string>? sourceLabels = null) {
        if (language is not ("es" or "en")) throw new ArgumentException("An explicit report language is required.");
        bool es = language == "es";
        // The culture sets the decimal separator in the ppm text, which keeps at most eight
        // significant digits: 7.26 prints as "7,26" in Spanish and "7.26" in English.
        var culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-US");
        var markers = Markers();
        if (markers.Length == 0) return es ? "No hay referencias o puntos monitorizados conservados en esta fuente."
            : "No references or monitored points are retained in this source.";
        return (es ? "Referencias y puntos monitorizados conservados (no identifican especies): "
            : "Retained references and monitored points (not species identification): ") + string.Join("; ", markers.Select(marker =>
            $"{marker.Id} · {marker.Label} · δ {marker.Ppm.ToString("G8", culture)} ppm · {(es ? "rampas " : "ramps ")}" +
            string.Join(" / ", marker.SourceIds.Select(id => sourceLabels != null && sourceLabels.TryGetValue(id, out var label)
                    ? ReportMapFigures.DisplayRampLabel(label) : ReportMapFigures.DisplayRampLabel(id)))));
    }

    public static ReportSpectrumAnnotations Create(IEnumerable<ReportSpectrumAnnotation> items) {
        ArgumentNullException.ThrowIfNull(items);
        // The empty with-expression gives each item a new record instance; a null item throws
        // rather than being skipped.
        var result = new ReportSpectrumAnnotations { Items = items.Select(item => item is { } value ? value with {}
            : throw new InvalidDataException("Missing report spectral annotation.")).ToArray() };
        result.Validate();
        return result;
    }

    public static ReportSpectrumAnnotations FromSources(IEnumerable<RampMapSource> sources) {
        ArgumentNullException.ThrowIfNull(sources);
        var source = sources.ToArray();
        var result = Create(source.SelectMany(source => FromMap(source.Id, source.Map).Items));
        result.Validate(source.Select(source => source.Id));
        return result;
    }

    public static ReportSpectrumAnnotations FromMap(string sourceId, DosyMapResult map, SampleConfiguration? selections = null) {
        ArgumentNullException.ThrowIfNull(map);
        var monitored = FromSample(sourceId, selections ?? map.Project.Sample);
        if (map.ReferenceDiagnostics.Length == 0) return monitored;
        var references = new List<ReportSpectrumAnnotation>();
        for (int i = 0; i < map.ReferenceDiagnostics.Length; i++) {
            var diagnostic = map.ReferenceDiagnostics[i];
            // Diagnostics with a missing, unparsable or non-finite ChemicalShiftPpm are skipped,
            // but i still counts them. So the third diagnostic, if it has no label, becomes "R3"
            // with Id "reference-diagnostic:2".
            if (!double.TryParse(diagnostic.GetValueOrDefault("ChemicalShiftPpm"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double ppm) || !double.IsFinite(ppm)) continue;
            string label = diagnostic.GetValueOrDefault("StandardLabel") ?? "";
            if (string.IsNullOrWhiteSpace(label)) label = "R" + (i + 1);
            references.Add(new ReportSpectrumAnnotation { SourceId = sourceId,
                Id = "reference-diagnostic:" + i.ToString(CultureInfo.InvariantCulture),
                Kind = "reference", Ppm = ppm, Label = label });
        }
        // Sample references are dropped whenever diagnostics exist, even if every diagnostic was
        // skipped above; only monitored peaks are kept.
        return Create(monitored.Items.Where(item => item.Kind == "monitored").Concat(references));
    }

    public static ReportSpectrumAnnotations FromSample(string sourceId, SampleConfiguration sample) {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        ArgumentNullException.ThrowIfNull(sample);
        // Disabled entries are left out. The "peak:" and "reference:" prefixes keep peak and
        // reference Ids from colliding within one source.
        return Create(sample.Peaks.Where(peak => peak.Enabled).Select(peak => new ReportSpectrumAnnotation { SourceId = sourceId,
            Id = "peak:" + peak.Id.ToString("N"), Kind = "monitored", Ppm = peak.Ppm, Label = peak.Label })
            .Concat(sample.References.Where(reference => reference.Enabled).Select(reference => new ReportSpectrumAnnotation {
                SourceId = sourceId, Id = "reference:" + reference.Id.ToString("N"), Kind = "reference",
                Ppm = reference.Ppm, Label = reference.Label })));
    }
}
