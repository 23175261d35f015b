/*
 * Describes a reference region as a column span plus the D measured at its original point, and
 * renders it as bilingual review text. Contains tests column membership with both ends included.
 * Describe optionally scales D by the map's combined factors, derives a radius from it, and
 * appends warnings based on the supplied radius, the map options, and the reliability and
 * truncation flags.
 */
namespace PelbeTor.Core;

/// <summary>
/// User-reviewed measurement for a calibration reference region analysed as DOSY outside the
/// molecular integration bounds, fitted from its original point.
/// </summary>
public sealed record DosyReferenceRegion(string Label, double Ppm, int CenterColumn,
    int FirstColumn, int LastColumn, double MinimumPpm, double MaximumPpm,
    double? MeasuredD, bool Reliable, double? ExpectedRh, bool Truncated) {
    /// <summary>
    /// Both bounds are inclusive, so a single-column region has FirstColumn equal to LastColumn.
    /// </summary>
    public bool Contains(int column) => column >= FirstColumn && column <= LastColumn;

    public string Describe(DosyMapResult map, bool corrected, string language) {
        bool es = language == "es";
        // When corrected is false the factor is 1, so D is shown exactly as measured.
        double factor = corrected ? map.ReferenceFactor * map.TemperatureFactor : 1;
        string text = (es ? "REFERENCIA SEPARADA" : "SEPARATE REFERENCE")
            + $" · {Label} · δ {Ppm:F4} ppm\n";
        if (MeasuredD is { } measured) {
            text += $"D ({(es ? "punto de referencia" : "reference point")}): {measured * factor:G5} ×10⁻⁹ m²/s";
            if (DosyReferenceReview.Radius(map, measured * factor, corrected) is { } rh)
                text += $" · Rh {rh:G4} Å";
        } else text += es ? "D del punto no disponible." : "Point D unavailable.";
        if (ExpectedRh is { } expected) text += $"\nRh {(es ? "declarado" : "supplied")}: {expected:G4} Å";
        text += $"\n{(es ? "Región revisada" : "Reviewed region")}: {MinimumPpm:F4}–{MaximumPpm:F4} ppm";
        // Uses a ±10% tolerance. For example, a supplied Rh of 3.0 Å and a computed Rh of 3.4 Å
        // differ by about 13%, which triggers the warning. The check runs only on corrected
        // output, and only when both the supplied radius and the measured D are positive.
        if (corrected && ExpectedRh is > 0 && MeasuredD is > 0 && DosyReferenceReview.Radius(
                map, MeasuredD.Value * factor, true) is { } rhCorrected
            && Math.Abs(rhCorrected / ExpectedRh.Value - 1) > .1)
            text += "\n" + (es ? "Referencia discordante con el factor combinado: revise patrones y condiciones; no forzar coincidencia."
                : "Reference disagrees with combined factor: review standards and conditions; do not force agreement.");
        text += "\n" + (es ? "Ajuste del punto original; no es una banda de la proyección. Recuperar el patrón tras calibrarlo NO es validación independiente."
            : "Original-point fit, not a projection band. Recovering a calibrating reference is NOT independent validation.");
        // The map option chooses the message. Without separate reference regions the region may
        // still share the fit used for bands.
        text += "\n" + (map.Options.SeparateReferenceRegions
            ? es ? "Región fuera del ajuste compartido y de la proyección molecular."
                 : "Region outside the shared fit and molecular projection."
            : es ? "Mapa antiguo: esta región aún puede contaminar bandas. Pulse Separar referencias y recalcular."
                 : "Legacy map: this region may still contaminate bands. Click Separate references and recalculate.");
        // Both flags only add text. Neither stops D or the radius from being printed above.
        if (!Reliable) text += "\n" + (es ? "Referencia marcada no fiable: no aprobar D." : "Reference marked unreliable: do not approve D.");
        if (Truncated) text += "\n" + (es ? "Ventana alcanzó límite/borde: revise solapamiento y región." : "Window reached limit/edge: review overlap and region.");
        return text;
    }
}
