/*
 * Validates report map settings and turns a saved figure into bilingual caption and provenance
 * text. ReportMapSingleView checks a single-ramp presentation against the RampMapSource it is
 * drawn from, and ReportMapOptions checks the mode and source combination a report asks for.
 * ReportMapFigureExplanation.Read checks the figure's language against the document, then reads
 * the figure's verified average, if it has one, to build a short caption suffix plus one
 * provenance line per ramp source and per fitted band. Every failed check throws
 * InvalidDataException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>
/// Rejects any representation other than original, model or residual; model and residual need a
/// Field. The threshold must be finite and within 0.0001 to 0.2. A field must match the source's
/// map, axis and axis mode, and a viewport must have finite, strictly increasing ppm and log-q
/// ranges.
/// </summary>
public sealed record ReportMapSingleView { public string Representation { get; init; } = "original"; public double Threshold { get; init; } = .002; public DosyViewport? Viewport { get; init; } public DosyGaussianField? Field { get; init; } public DosyProjectionModel? Projection { get; init; } public void Validate(RampMapSource source) { if (Representation is not ("original" or "model" or "residual") || Representation != "original" && Field is null || !double.IsFinite(Threshold) || Threshold is < .0001 or > .2) throw new InvalidDataException("Invalid single-ramp report presentation."); Field?.Validate(); if (Field is not null && !Field.Matches(source.Map, source.Axis, source.AxisMode)) throw new InvalidDataException("Single-ramp report field belongs to another scientific source."); Projection?.Validate(source.Map, source.Axis, source.AxisMode, Field, Representation); if (Viewport is { } view && (!double.IsFinite(view.MinimumPpm) || !double.IsFinite(view.MaximumPpm) || !double.IsFinite(view.MinimumLogQ) || !double.IsFinite(view.MaximumLogQ) || view.MinimumPpm >= view.MaximumPpm || view.MinimumLogQ >= view.MaximumLogQ)) throw new InvalidDataException("Invalid report viewport."); } }

public sealed record ReportMapFigureExplanation(string CaptionSuffix, string[] Provenance)
{
    /// <summary>
    /// The caption suffix stays short, and the full details go into the provenance lines, which are
    /// built in reading order.
    /// </summary>
    public static ReportMapFigureExplanation Read(ReportMapFigure figure, string language)
    {
        // Only Spanish or English is accepted, and the figure must have been made in the same
        // language as the document.
        if (language is not ("es" or "en") || figure.Metadata.Language != language) throw new InvalidDataException("Report figure language disagrees with the document.");
        // A null average means the figure shows a single map rather than an average, which leads
        // to the early return further down.
        var average = ReportMapFigures.VerifyAndReadAverage(figure);
        var m = figure.Metadata;
        var es = language == "es";
        var culture = System.Globalization.CultureInfo.GetCultureInfo(es ? "es-ES" : "en-US");
        string T(string spanish, string english) => es ? spanish : english;
        // Picks the precision from the magnitude, with the culture's separators. In en-US, 1234.5
        // gives "1,235", 3.14159 gives "3.14" and 0.012345 gives "0.0123". In es-ES, 3.14159 gives
        // "3,14".
        string Value(double z) => z.ToString(z >= 100 ? "N0" : z >= 1 ? "0.##" : "G3", culture);
        // DOSY averages are shown as diffusion coefficients, and every other axis mode, or no
        // average, is shown in Da.
        var unit = average is not null && average.AxisMode == "DOSY" ? " ×10⁻⁹ m²/s" : " Da";
        string Q(double value) => Value(value) + unit;
        // Single() throws unless the metadata lists exactly one source id and exactly one
        // fingerprint.
        if (average is null) return new(T("Revisión de figura: ", "Figure revision: ") + m.RevisionId + ".", [T("Fuente del mapa: ", "Map source: ") + m.SourceIds.Single() + " · SHA-256 " + m.SourceFingerprints.Single()]);
        var pres = ProjectionPresentation.From(average);
        string result = T("Revisión del promedio: ", "Average revision: ") + average.RevisionId + ".";
        var provenance = new List<string>
        {
            T("Revisión científica del promedio: ", "Scientific average revision: ") + average.RevisionId + " (" + average.CreatedUtc.ToUniversalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " UTC). " + T("Revisión de figura: ", "Figure revision: ") + m.RevisionId + ".",
            T("Entradas del promedio SHA-256: ", "Average inputs SHA-256: ") + average.InputSha256 + ". " + T("Calibración del eje guardada: ", "Saved axis calibration: ") + average.AxisMode + ".",
        };
        foreach (var source in average.Sources)
            provenance.Add(ReportMapFigures.DisplayRampLabel(source.Label) + ": fRef = " + source.ReferenceFactor.ToString("G8", culture) + "; fT = " + source.TemperatureFactor.ToString("G8", culture) + ". " + T("Señal fuera del soporte común: ", "Signal outside common support: ") + source.OmittedFraction.ToString("P1", culture) + ".");
        var projection = average.Projection;
        // Without a saved projection there are no bands, so only the revision and the per-source
        // lines are reported.
        if (projection is null) return new(result + " " + T("No hay ajuste lateral guardado.", "No saved lateral fit."), provenance.ToArray());
        if (pres.Unresolved && pres.Bands.Length == 0) return new(result + " " + T("Ninguna banda resuelta; señal sin asignar: ", "No resolved bands; unassigned signal: ") + projection.UnassignedAreaFraction.ToString("P0", culture) + ".", provenance.ToArray());
        var bandText = new List<string>();
        foreach (var band in pres.Bands)
        {
            // Adds a count such as "(2/3)" only when both the matched and total control counts
            // exist and the total is positive.
            var matched = band.MatchedControls is { } matchedCount && band.TotalControls is > 0 ? $" ({matchedCount}/{band.TotalControls})" : "";
            // Adds the axis note only when the band is cut off by the axis but its status is not
            // already Censored, so the note is never doubled.
            var status = band.Label(language) + (band.IsAxisCensored && band.Status != ProjectionBandStatus.Censored ? T("; también cortada por el eje", "; also cut off by the axis") : "");
            var detail = band.NearestOriginalMaximum is { } q ? T("; máximo original más próximo: ", "; nearest original maximum: ") + Q(q) : "";
            var center = band.Status == ProjectionBandStatus.Discrete ? Q(band.Center) : T("centro ajustado ", "fitted center ") + Q(band.Center);
            // Every band gets a provenance line. The nearest original maximum is added only for
            // Discrete, FitOnly and Sensitive bands.
            provenance.Add(band.Id + ": " + status + matched + "; " + center + (band.Status is ProjectionBandStatus.Discrete or ProjectionBandStatus.FitOnly or ProjectionBandStatus.Sensitive ? detail : "") + ".");
            // Discrete bands stay out of the caption. Only FitOnly and Sensitive bands carry a
            // center and nearest maximum there.
            if (band.Status != ProjectionBandStatus.Discrete) bandText.Add(band.Id + ": " + status + matched + (band.Status is ProjectionBandStatus.FitOnly or ProjectionBandStatus.Sensitive ? "; " + center + detail : ""));
        }
        if (pres.Bands.Length > 0) provenance.Add(T("El máximo original se lee en el eje observado. La proximidad al centro ajustado no establece una asignación. Los controles comparan representaciones de las mismas observaciones; no son réplicas independientes. Los identificadores de banda pertenecen sólo a este ajuste.", "Original maxima are read on the observed axis. Proximity to a fitted center does not establish an assignment. Controls compare representations of the same observations; they are not independent replicates. Band IDs apply only to this fit."));
        // Five caption entries, for example, become the first three plus a pointer to the
        // provenance.
        if (bandText.Count > 3) bandText = [.. bandText.Take(3), T("Más bandas: véase la procedencia", "Additional bands: see provenance")];
        // The placeholder appears only when the fit has no bands at all. If every band is
        // Discrete, the caption just ends after the revision.
        if (bandText.Count == 0 && pres.Bands.Length == 0) bandText.Add(T("Sin bandas ajustadas en esta revisión", "No fitted bands in this revision"));
        return new(result + (bandText.Count == 0 ? "" : " " + string.Join(". ", bandText) + "."), provenance.ToArray());
    }
}
/// <summary>
/// An illustrative response needs saved projection components and must be "mass" or "number".
/// "selected" requires ZenteTix, and "frozen-average" cannot be combined with mode "none".
/// </summary>
public sealed record ReportMapOptions { public string Mode { get; init; } = "ZenteTix"; public bool FitGaussian { get; init; } = true; public string Source { get; init; } = "mean"; [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool IncludeSavedProjectionComponents { get; init; } [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? IllustrativeProjectionResponse { get; init; } public void Validate() { if (IllustrativeProjectionResponse is not null && (!IncludeSavedProjectionComponents || IllustrativeProjectionResponse is not ("mass" or "number"))) throw new InvalidDataException("An illustrative response requires saved projection components and an explicit mass/number assumption."); if (Mode is not ("none" or "DOSY" or "ZenteTix")) throw new InvalidDataException("Unsupported report map choice."); if (Source is not ("mean" or "selected" or "frozen-average") || (Source == "selected" && Mode != "ZenteTix") || (Source == "frozen-average" && Mode == "none")) throw new InvalidDataException("Selected report attachments require an explicit ZenteTix choice."); } }
