/*
 * Describes a rendered report map figure: the metadata records which sample, mode and source ramps
 * produced a PNG, along with hashes of its inputs, and builds the bilingual caption shown with the
 * figure. ReportMapFigure pairs the PNG bytes with that metadata and a folder.
 * ReportMapPreparation carries an optional figure, an optional unavailability reason, and the
 * sample and source ids involved. Caption relies on ReportMapFigures helpers to shorten the sample
 * key and format ramp labels.
 */
using System;
using System.Linq;

namespace PelbeTor.Core;

public sealed record ReportMapMetadata
{
    public string Schema { get; init; } = "pelbetor.report-map.v1";
    /// <summary>
    /// Defaults to a fresh GUID written as 32 hex digits without dashes, so each new instance gets
    /// a distinct id unless one is supplied.
    /// </summary>
    public string RevisionId { get; init; } = Guid.NewGuid().ToString("N");
    public string Language { get; init; } = "es";
    public string SampleKey { get; init; } = "";
    public string SampleLabel { get; init; } = "";
    public string Mode { get; init; } = "";
    public string AxisMode { get; init; } = "";
    /// <summary>
    /// Caption reads SourceIds and SourceLabels as parallel arrays matched by position.
    /// </summary>
    public string[] SourceIds { get; init; } = Array.Empty<string>();
    public string[] SourceLabels { get; init; } = Array.Empty<string>();
    public string[] SourceFingerprints { get; init; } = Array.Empty<string>();
    public string[] SourceSnapshotHashes { get; init; } = Array.Empty<string>();
    public string PngSha256 { get; init; } = "";
    public string? AverageInputSha256 { get; init; }
    public string Representation { get; init; } = "original";
    public string ModelingDiagnostic { get; init; } = "";
    /// <summary>
    /// When these nullable properties are null, System.Text.Json leaves them out of the output
    /// entirely instead of writing null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? PresentationRevision { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public ReportSpectrumAnnotations? SpectrumAnnotations { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? SpectrumAnnotationsSha256 { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? SingleViewSha256 { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? AverageViewSha256 { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? CapturedAverageSha256 { get; init; }

    /// <summary>
    /// Any language other than exactly "es" yields English text. One source id gives the "no
    /// averaging" wording; three ids give "mean of 3 ramps with equal weights". The exact-view
    /// sentence appears only when AverageViewSha256 is set.
    /// </summary>
    public string Caption(string language)
    {
        bool es = language == "es";
        string revision = ReportMapFigures.DisplaySampleKey(SampleKey, 12);
        string coherence = SourceIds.Length == 1
            ? (es ? "Una rampa sin promedio entre réplicas" : "One ramp without averaging replicates")
            : (es ? $"Promedio aritmético de {SourceIds.Length} rampas con pesos iguales" : $"Arithmetic mean of {SourceIds.Length} ramps with equal weights");
        string exact = AverageViewSha256 == null ? ""
            : "\n" + (es ? "Vista seleccionada conservada exactamente; sin recalcular el promedio ni ajustar de nuevo las gaussianas."
                          : "Selected view retained exactly; no average recalculation or Gaussian refitting.");
        // Zip stops at the shorter of the id and label arrays. ToDictionary throws on a duplicate
        // source id. "Apparent masses" is added only when Mode is "ZenteTix", and a blank
        // ModelingDiagnostic is skipped.
        return $"{SampleLabel} [{revision}] · {Mode} · {coherence}{exact}\n{(es ? "Rampas incluidas: " : "Included ramps: ")}{string.Join("; ", SourceLabels.Select(ReportMapFigures.DisplayRampLabel))}\n{(es ? "Cada eje conserva su corrección individual aplicada una sola vez. Soporte común sin normalizar amplitudes; " : "Each axis retains its individual correction applied once. Common support without amplitude normalization; ")}{(Mode == "ZenteTix" ? (es ? "masas aparentes. " : "apparent masses. ") : "")}\n{(es ? "Las gaussianas son descriptivas, no especies. Compatibilidad con ruido desconocida; no es validación experimental." : "Gaussians are descriptive, not species. Noise compatibility is unknown; this is not experimental validation.")}{(string.IsNullOrWhiteSpace(ModelingDiagnostic) ? "" : "\n" + ModelingDiagnostic)}{(SpectrumAnnotations == null ? "" : "\n" + SpectrumAnnotations.Caption(language, SourceIds.Zip(SourceLabels).ToDictionary(pair => pair.First, pair => pair.Second, StringComparer.Ordinal)))}";
    }
}

public sealed record ReportMapFigure
{
    public byte[] PngBytes { get; init; } = Array.Empty<byte>();
    public ReportMapMetadata Metadata { get; init; } = new();
    public string Folder { get; init; } = "";
}

public sealed record ReportMapPreparation(
    ReportMapFigure? Figure,
    string? UnavailableReason,
    string? SampleKey,
    string? SampleLabel,
    string[] SourceIds);
