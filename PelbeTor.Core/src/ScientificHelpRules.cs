/*
 * Builds help findings lazily from a ScientificHelpContext, yielding one per rule that fires, in a
 * fixed order: missing spectrum, D range, sample preparation, signal mapping, reference
 * assignments, temperature spread, convection, stale result, cursor region and selected result
 * values. The rules are independent, so several can fire together and none stops the ones after
 * it. Each finding carries an id, a severity, a title, a detail, a consequence and an action in
 * Spanish or English, then a key string such as "identity" and a trailing integer.
 */
using System.Globalization;

namespace PelbeTor.Core;

public static partial class ScientificHelpEngine
{
    /// <summary>
    /// The rule-based findings for the current state: what is missing, stale or open to review.
    /// Wording informs and never authorizes a result.
    /// </summary>
    public static IEnumerable<HelpFinding> Evaluate(ScientificHelpContext c, string language)
    {
        // Only the exact string "es" selects Spanish; any other value, such as "es-ES", falls back
        // to English.
        bool es = language == "es";
        // Every user-facing text goes through L, so both wordings have to be changed together when
        // a rule changes.
        string L(string spanish, string english) => es ? spanish : english;
        // The invariant culture keeps "." as the decimal separator in numeric details, whatever
        // the machine's locale is.
        var culture = CultureInfo.InvariantCulture;
        // Evaluation continues after this guide, so rules that depend on settings or sample state
        // can still fire without a spectrum.
        if (!c.HasSpectrum)
            yield return new("no-spectrum", HelpSeverity.Guide, L("Sin espectro cargado", "No spectrum loaded"),
                L("No hay un experimento procesado en la vista.", "No processed experiment is in view."),
                L("Las comprobaciones de señal y resultado necesitan datos.", "Signal and result checks need data."),
                L("Elija la carpeta de datos y el experimento.", "Choose the data folder and experiment."), "identity", 1);
        // Equal limits count as invalid, because they give an empty range. This is the only
        // Error-severity rule here.
        if (c.Settings.MinimumDiffusion >= c.Settings.MaximumDiffusion)
            yield return new("diffusion-range", HelpSeverity.Error, L("Rango de D no válido", "Invalid D range"),
                "Dmin = " + c.Settings.MinimumDiffusion.ToString("G4", culture) + " · Dmax = " + c.Settings.MaximumDiffusion.ToString("G4", culture),
                L("La malla de inversión necesita Dmin < Dmax.", "The inversion grid needs Dmin < Dmax."),
                L("Corrija los límites de D antes de calcular.", "Correct the D limits before calculating."), "dosy-attenuation", 3);
        if (c.Sample.PreparationRequiresReview)
            yield return new("preparation", HelpSeverity.Warning, L("Preparación pendiente de revisión", "Preparation needs review"),
                L("Las masas o el título de la muestra no concuerdan.", "Sample masses or title disagree."),
                L("La concentración no queda establecida.", "The concentration is not established."),
                L("Revise las masas de soluto y disolvente.", "Review the solute and solvent masses."), "preparation", 1);
        // An empty SelectionMappingError means there is no mapping problem. When the message is
        // present, it becomes the detail as written.
        if (c.Sample.SelectionMappingError.Length > 0)
            yield return new("selection-mapping", HelpSeverity.Warning, L("Señales sin correspondencia", "Unmapped signals"),
                c.Sample.SelectionMappingError, L("Alguna señal elegida no corresponde al espectro actual.", "A chosen signal does not map to the current spectrum."),
                L("Vuelva a elegir las señales en este espectro.", "Choose the signals again on this spectrum."), "identity", 1);
        // Each unassigned reference yields its own finding, and the label is appended to the id. A
        // label "A" gives "reference-A", so two entries with the same label give two findings with
        // the same id.
        foreach (var (label, error) in c.Sample.ReferenceAssignmentErrors)
            yield return new("reference-" + label, HelpSeverity.Warning, L("Referencia sin asignar: ", "Unassigned reference: ") + label, error,
                L("Sin referencia confirmada no se corrigen temperatura ni viscosidad.", "Without a confirmed reference, temperature and viscosity are not corrected."),
                L("Confirme la identidad de la referencia interna.", "Confirm the internal reference identity."), "references", 2);
        // Acquisitions without a recorded temperature are skipped rather than counted as zero.
        var temperatures = c.Acquisitions.Where(a => a.TemperatureK is not null).Select(a => a.TemperatureK!.Value).ToArray();
        // This needs at least two temperatures and a spread above 0.5 K. For example, 298.0 and
        // 298.4 stay silent, while 298.0 and 298.6 fire with the detail "298.0–298.6 K".
        if (temperatures.Length > 1 && temperatures.Max() - temperatures.Min() > 0.5)
            yield return new("acquisition", HelpSeverity.Warning, L("Temperaturas distintas en la rampa", "Different temperatures in the ramp"),
                temperatures.Min().ToString("0.0", culture) + "–" + temperatures.Max().ToString("0.0", culture) + " K",
                L("La difusión cambia con la temperatura.", "Diffusion changes with temperature."),
                L("Revise la estabilidad térmica de la adquisición.", "Review the thermal stability of the acquisition."), "dosy-attenuation", 1);
        // The match is a case-insensitive substring test on any state, so "FLOW" alone triggers
        // it. The detail then lists every state, including those that did not match.
        if (c.ConvectionDetectionStates.Any(s => s.Contains("convection", StringComparison.OrdinalIgnoreCase) || s.Contains("flow", StringComparison.OrdinalIgnoreCase)))
            yield return new("convection", HelpSeverity.Warning, L("Posible convección", "Possible convection"), string.Join(", ", c.ConvectionDetectionStates),
                L("La convección imita una difusión más rápida.", "Convection mimics faster diffusion."),
                L("Revise el diagnóstico de convección antes de interpretar D.", "Review the convection diagnosis before interpreting D."), "dosy-attenuation", 4);
        // This fires only when a result exists; with no result the mismatch flag is ignored. A
        // null ResultIdentity leaves the detail empty.
        if (c.Results is not null && !c.ResultMatchesConfiguration)
            yield return new("result-stale", HelpSeverity.Warning, L("Resultado de otra configuración", "Result from another configuration"),
                c.ResultIdentity ?? "", L("El resultado visible no corresponde a los ajustes actuales.", "The visible result does not match the current settings."),
                L("Recalcule antes de interpretar.", "Recalculate before interpreting."), "identity", 4);
        // This fires only on page indices 1 and 2 with a cursor position, and that index is also
        // passed as the trailing integer. The "0.###" format gives at most three decimals, so
        // 7.2600 shows as "7.26 ppm". Intensity is appended only when known.
        if (c.CurrentPageIndex is 1 or 2 && c.CursorPpm is double ppm)
            yield return new("cursor", HelpSeverity.Observation, L("Región seleccionada", "Selected region"),
                ppm.ToString("0.###", culture) + " ppm" + (c.CursorIntensity is double i ? " · I = " + i.ToString("G4", culture) : ""),
                L("Una región no identifica por sí sola una molécula.", "A region does not identify a molecule by itself."),
                L("Compare con las regiones estructurales antes de asignar.", "Compare with the structural regions before assigning."), "references", c.CurrentPageIndex);
        // With no result, or an index outside the summary rows, ElementAtOrDefault yields null and
        // no finding is produced. Only the five listed keys are shown, in the row's own order.
        if (c.ResultMatchesConfiguration && c.Results?.Summary.Rows.ElementAtOrDefault(c.SelectedResultIndex) is { } row)
            yield return new("result-values", HelpSeverity.Observation, L("Valores del resultado seleccionado", "Selected result values"),
                string.Join(" · ", row.Where(kv => kv.Key is "PeakLabel" or "MeanDiffusion_1e9m2s" or "Mw" or "Mn" or "PDI").Select(kv => kv.Key + " = " + kv.Value)),
                L("Las masas son aparentes y dependen de la calibración.", "Masses are apparent and depend on the calibration."),
                L("Revise la componente y sus controles.", "Review the component and its checks."), "components", 4);
    }
}
