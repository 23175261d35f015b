/*
 * Builds the window's text from the current saved ramp average and saves that average to a folder.
 * RefreshSummary reads Average once and fills three text elements: summary gets a short overview,
 * diagnostics gets a long report, and evidence gets a JSON record. Percent, YesNo, ModelState and
 * SavedDiffusionSupportSummary format the values it pulls from the 2D field fit, the side
 * projection and the per-ramp sources. SaveAverageAsync uses the window's busy flag and
 * cancellation source, and resets both in a finally block. Every visible string is passed to L as
 * a Spanish and English pair.
 */
namespace PelbeTor.DesktopUi;

using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;

public sealed partial class RampMapAverageWindow : Window
{
    /// <summary>
    /// Rebuilds all text from whatever Average holds at the time of the call. The summary and
    /// diagnostics texts are always overwritten. The evidence text is written only when an average
    /// exists.
    /// </summary>
    private void RefreshSummary()
    {
        // Average is copied into a local so that the null check and every later read use the same
        // instance.
        var average = Average;
        if (average is null)
        {
            // With no average, placeholder texts explain how to enable Calculate. The method then
            // returns, so the evidence text keeps whatever it held before.
            summary.Text = L(
@"Todavía no hay un promedio calculado.

Seleccione dos o más rampas y confirme la revisión para habilitar Calcular.",
@"No calculated average yet.

Select two or more ramps and confirm the review to enable Calculate.");
            diagnostics.Text = L(
                "Aquí aparecerán el residuo, los límites del ajuste, los factores por rampa y la señal fuera de soporte. Calcular un promedio no constituye una validación experimental.",
                "Residuals, fit limits, per-ramp factors and out-of-support signal will appear here. Calculating an average does not constitute experimental validation.");
            // Leaving here also skips the JSON evidence block, which needs Sources and
            // SourceSnapshots from a non-null average.
            return;
        }
        // The field headline reports ActiveAtoms for a dictionary fit and the Components count
        // otherwise. ModelState and the error-versus-target line are appended in both cases. For
        // example, a RelativeError of 0.0412 against a target of 0.06 prints as roughly "4.1% /
        // 6.0%", depending on UiText.Culture.
        var field = average.Field is { } fitted
            ? (fitted.IsDictionary
                ? L($"CAMPO 2D · {fitted.ActiveAtoms} átomos activos\n", $"2D FIELD · {fitted.ActiveAtoms} active atoms\n")
                : L($"CAMPO 2D · {fitted.Components.Length} gaussianas históricas\n", $"2D FIELD · {fitted.Components.Length} historical Gaussians\n")) + ModelState(fitted.Status) + "\n" + L("Error / objetivo: ", "Error / target: ") + Percent(fitted.RelativeError) + " / " + Percent(fitted.Options.TargetRelativeError)
            : L("CAMPO 2D\nTodavía sin ajustar.", "2D FIELD\nNot fitted yet.");
        // The projection headline has three forms. A dictionary marginal counts the bands whose
        // Kind is "gaussian". Mixture lobes show lobe and basis counts, plus a censored-edge line
        // only when CensoredContinuousCount is above zero. Any other projection counts the
        // gaussian bands. The parentheses close before ModelState, so the state and error line
        // follow every branch.
        var projection = average.Projection is { } p
            ? (p.IsDictionaryMarginal
                ? L($"PROYECCIÓN LATERAL · {p.Bands.Count(static b => b.Kind == "gaussian")} marginales de átomos 2D\n", $"SIDE PROJECTION · {p.Bands.Count(static b => b.Kind == "gaussian")} 2D atom marginals\n")
                : p.IsMixtureLobes
                    ? L($"PROYECCIÓN LATERAL · {p.ContinuousLobeCount} lóbulos cerrados / {p.GaussianBasisCount} bases gaussianas\n", $"SIDE PROJECTION · {p.ContinuousLobeCount} closed lobes / {p.GaussianBasisCount} Gaussian bases\n") + (p.CensoredContinuousCount > 0 ? L($"{p.CensoredContinuousCount} contribución(es) de borde censurada(s), no especies\n", $"{p.CensoredContinuousCount} censored edge contribution(s), not species\n") : "")
                    : L($"PROYECCIÓN LATERAL · {p.Bands.Count(static b => b.Kind == "gaussian")} gaussianas\n", $"SIDE PROJECTION · {p.Bands.Count(static b => b.Kind == "gaussian")} Gaussians\n")) + ModelState(p.Status) + "\n" + L("Error / objetivo: ", "Error / target: ") + Percent(p.RelativeError) + " / " + Percent(p.Options.TargetError)
        : L("PROYECCIÓN LATERAL\nTodavía sin ajustar.", "SIDE PROJECTION\nNot fitted yet.");
        // Each snapshot contributes its algorithm name. MfProtocol is appended only for
        // "mf-nnls256" and "train-mf-historical". Distinct with ordinal comparison removes exact
        // repeats, so three ramps using "a", "a" and "b" yield two entries joined by "; ".
        var hypotheses = string.Join("; ", average.SourceSnapshots
            .Select(s => s.Map.Options.Algorithm
                + (s.Map.Options.Algorithm is "mf-nnls256" or "train-mf-historical" ? " · " + s.Map.Options.MfProtocol : ""))
            .Distinct(StringComparer.Ordinal));
        // The summary blocks are joined in a fixed order: ramp count and weighting, saved
        // inversion, D support, field, then projection. Each block is separated by a blank line.
        summary.Text =
            L($"{average.Sources.Length} rampas · pesos iguales\nPromedio descriptivo: requiere revisión científica.", $"{average.Sources.Length} ramps · equal weights\nDescriptive average: requires scientific review.") + "\n\n" +
            L("INVERSIÓN GUARDADA\n", "SAVED INVERSION\n") + hypotheses + "\n\n" + SavedDiffusionSupportSummary(average) + "\n\n" +
            field + "\n\n" + projection;
        // The tooltip shows the raw saved status codes. When Field or Projection is null, the
        // null-conditional gives null, which concatenates as empty text, leaving an empty slot
        // between the slashes.
        summary.ToolTip =
            L("Estados guardados · ", "Saved states · ") + average.Status +
            " / " + average.Field?.Status +
            " / " + average.Projection?.Status;
        // Every diagnostics section becomes one list entry. The entries are joined with blank
        // lines at the end. This fixed paragraph always comes first.
        var details = new List<string>
        {
            L(
@"PROMEDIO Y SOPORTE
Media aritmética de amplitudes integradas. Se conserva cada corrección una sola vez. Las rampas originales no se sustituyen.
El soporte es común; la señal fuera del rango se documenta, no se extrapola.",
@"AVERAGE AND SUPPORT
Arithmetic mean of integrated amplitudes. Each correction is retained once. Original ramps are not replaced.
Support is common; out-of-range signal is documented, not extrapolated.")
        };
        // The field sections appear only when a field has been fitted. The projection sections
        // below do not depend on this branch.
        var averageField = average.Field;
        if (averageField is not null)
        {
            // The limit line compares ActiveAtoms for a dictionary fit, or the Components count
            // otherwise, against the same MaximumComponents option.
            details.Add(
                L("CAMPO GAUSSIANO 2D\n", "2D GAUSSIAN FIELD\n") +
                ModelState(averageField.Status) +
                "\n" + L("Error relativo: ", "Relative error: ") + Percent(averageField.RelativeError) +
                L("; objetivo: ", "; target: ") + Percent(averageField.Options.TargetRelativeError) +
                "\n" + L("Cambio de área del modelo: ", "Model area change: ") + Percent(averageField.RelativeAreaError) +
                "\n" + L("Señal dentro del dominio del eje: ", "Signal within the axis domain: ") + Percent(averageField.MappedSignalFraction) +
                "\n" + (averageField.IsDictionary
                    ? L("Átomos activos / límite: ", "Active atoms / limit: ") + averageField.ActiveAtoms +
                      " / " + averageField.Options.MaximumComponents
                    : L("Gaussianas históricas / límite: ", "Historical Gaussians / limit: ") + averageField.Components.Length +
                      " / " + averageField.Options.MaximumComponents) +
                "\n" + L("Receta: ", "Recipe: ") + averageField.Options.Protocol + L("\nCódigo guardado: ", "\nSaved code: ") + averageField.Status);
            // The audits are tried in order: residual recycling, peak control, plain refinement,
            // then dictionary execution. Only the first one present is shown; later audits on the
            // same field are not displayed.
            if (averageField.ResidualRefinementAudit is { } recycling)
            {
                details.Add(
                    L("CONTINUACIÓN NUEVA · RECICLAJE RESIDUAL ACOTADO\n", "NEW CONTINUATION · BOUNDED RESIDUAL RECYCLING\n") +
                    L("Padre V4 íntegro: ", "Complete V4 parent: ") + recycling.ParentField.RevisionId +
                    "\n" + L("Candidato adoptado: ", "Candidate adopted: ") + YesNo(recycling.CandidateAdopted) +
                    L("; parada: ", "; stop: ") + recycling.StoppingReason +
                    "\n" + L("Ranuras originales casi nulas recicladas: ", "Recycled originally near-zero slots: ") + string.Join(", ", recycling.RecycledSlots) +
                    "\n" + L("Error global inicial / final: ", "Initial / final global error: ") + Percent(recycling.Before.RelativeError) + " / " + Percent(recycling.Final.RelativeError) +
                    "\n" + L("Residuo positivo máximo inicial / final: ", "Initial / final maximum positive residual: ") + Percent(recycling.Before.PositivePeakResidual) + " / " + Percent(recycling.Final.PositivePeakResidual) +
                    "\n" + L("Sólo pueden cambiar de forma ranuras originalmente casi nulas dentro de su mismo soporte y pisos. No se añaden átomos, señales ni especies; los criterios 6 % / 1,2 % / 3 % no se relajan.", "Only originally near-zero slots may change shape within their same support and floors. No atoms, signals or species are added; the 6% / 1.2% / 3% criteria are not relaxed."));
                // The QP block appears only inside the residual-recycling branch, and only when
                // the audit carries a current QP. The four violation measures are formatted with
                // G6 and joined by " / ".
                if (recycling.CurrentQp is { } residualQp)
                {
                    // The tolerance printed here comes from ResidualRefinement.CoefficientQp in
                    // the field options. It is not the PeakRefinement tolerance used in the next
                    // branch.
                    details.Add(
                        L("QP DEL INTENTO ACTUAL · GEOMETRÍA CANDIDATA, NO FORMAS V4 FIJAS\n", "CURRENT-ATTEMPT QP · CANDIDATE GEOMETRY, NOT FIXED V4 SHAPES\n") +
                        L("QP certificado / factibilidad en todas las celdas: ", "Certified QP / full-cell feasibility: ") + YesNo(residualQp.QpConverged) + " / " + YesNo(residualQp.FullCellPeakFeasible) +
                        "\n" + L("Criterios global / pico de este QP: ", "Global / peak criteria of this QP: ") + YesNo(residualQp.GlobalCriterionPassed) + " / " + YesNo(residualQp.PeakCriterionPassed) +
                        "\n" + L("Primal / dual / estacionariedad / complementariedad: ", "Primal / dual / stationarity / complementarity: ") + string.Join(" / ", new[] { residualQp.PrimalViolation, residualQp.DualViolation, residualQp.StationarityInfinityNorm, residualQp.ComplementarityInfinityNorm }.Select(v => v.ToString("G6", UiText.Culture))) +
                        "\n" + L("KKT QP / tolerancia: ", "QP KKT / tolerance: ") + residualQp.KktResidual.ToString("G6", UiText.Culture) + " / " + averageField.Options.ResidualRefinement.CoefficientQp.OptimalityTolerance.ToString("G6", UiText.Culture) +
                        "\n" + L("El historial del catálogo/V4 es parental. Este certificado QP no es un gradiente NNLS ni aceptación morfológica o experimental.", "Catalogue/V4 history is parental. This QP certificate is not an NNLS gradient or morphological/experimental acceptance."));
                }
            }
            else if (averageField.PeakRefinementAudit is { } controlledPeak)
            {
                // The peak target is the larger of twice MinimumPeakFraction and one fifth of
                // TargetRelativeError. For example, 0.005 and 0.06 give max(0.01, 0.012) = 0.012,
                // shown as 1.2%. The lateral target uses the projection's TargetError, or 0.03
                // when there is no projection.
                details.Add(L("CONTINUACIÓN NUEVA · CONTROL DEL RESIDUO MÁXIMO\n", "NEW CONTINUATION · MAXIMUM-RESIDUAL CONTROL\n") + L("Padre V4 conservado: ", "Retained V4 parent: ") + controlledPeak.ParentField.RevisionId +
                             "\n" + L("Candidato adoptado: ", "Candidate adopted: ") + YesNo(controlledPeak.CandidateAdopted) + L("; QP certificado: ", "; certified QP: ") + YesNo(controlledPeak.QpConverged) +
                             "\n" + L("Rondas / iteraciones QP: ", "Rounds / QP iterations: ") + controlledPeak.ConstraintRounds + " / " + controlledPeak.QpIterations + L("; parada: ", "; stop: ") + controlledPeak.StoppingReason +
                             "\n" + L("Factibilidad en todas las celdas: ", "Full-cell feasibility: ") + YesNo(controlledPeak.FullCellPeakFeasible) +
                             "\n" + L("Criterios global / pico: ", "Global / peak criteria: ") + YesNo(controlledPeak.GlobalCriterionPassed) + " / " + YesNo(controlledPeak.PeakCriterionPassed) +
                             "\n" + L("Objetivos global / pico / lateral: ", "Global / peak / lateral targets: ") + Percent(averageField.Options.TargetRelativeError) + " / " + Percent(Math.Max(averageField.Options.MinimumPeakFraction * 2, averageField.Options.TargetRelativeError * 0.2)) + " / " + Percent(average.Projection?.Options.TargetError ?? 0.03) +
                             "\n" + L("Error global inicial / final: ", "Initial / final global error: ") + Percent(controlledPeak.Before.RelativeError) + " / " + Percent(controlledPeak.Final.RelativeError) +
                             "\n" + L("Residuo positivo máximo inicial / final: ", "Initial / final maximum positive residual: ") + Percent(controlledPeak.Before.PositivePeakResidual) + " / " + Percent(controlledPeak.Final.PositivePeakResidual) +
                             "\n" + L("Violación primal / dual: ", "Primal / dual violation: ") + controlledPeak.PrimalViolation.ToString("G6", UiText.Culture) + " / " + controlledPeak.DualViolation.ToString("G6", UiText.Culture) +
                             "\n" + L("Estacionariedad / complementariedad: ", "Stationarity / complementarity: ") + controlledPeak.StationarityInfinityNorm.ToString("G6", UiText.Culture) + " / " + controlledPeak.ComplementarityInfinityNorm.ToString("G6", UiText.Culture) +
                             "\n" + L("Residuo KKT QP / tolerancia: ", "QP KKT residual / tolerance: ") + controlledPeak.KktResidual.ToString("G6", UiText.Culture) + " / " + averageField.Options.PeakRefinement.OptimalityTolerance.ToString("G6", UiText.Culture) +
                             "\n" + L("Sólo cambian coeficientes de formas V4 fijas. La historia V3/V4 pertenece al padre, no a una búsqueda de catálogo actual. KKT QP no es el gradiente NNLS ni aceptación morfológica o experimental.", "Only coefficients of fixed V4 shapes change. V3/V4 history belongs to the parent, not a current catalogue search. QP KKT is not an NNLS gradient or morphological/experimental acceptance."));
            }
            else if (averageField.RefinementAudit is { } continuedField)
            {
                // This branch is reached only when neither newer continuation audit exists. It
                // reports iteration and evaluation counts, the start and end errors, and the
                // projected gradient from the plain refinement audit.
                details.Add(
                    L("REFINAMIENTO NUEVO DEL CAMPO\n", "NEW FIELD REFINEMENT\n") +
                    L("Iteraciones / evaluaciones: ", "Iterations / evaluations: ") + continuedField.Iterations + " / " + continuedField.Evaluations +
                    "\n" + L("Parada: ", "Stop: ") + continuedField.StoppingReason +
                    "\n" + L("Error inicial / final: ", "Initial / final error: ") + Percent(continuedField.InitialRelativeError) + " / " + Percent(continuedField.FinalRelativeError) +
                    "\n" + L("Catálogo de la semilla conservada (no una búsqueda nueva): ", "Retained seed catalogue (not a new search): ") + continuedField.SeedField.DictionaryAtoms +
                    "\n" + L("Gradiente proyectado del refinamiento: ", "Refinement projected gradient: ") + continuedField.ProjectedGradientInfinityNorm.ToString("G6", UiText.Culture) +
                    "\n" + L("Los límites históricos de candidatos/selecciones pertenecen a la semilla. No son límites de una búsqueda de catálogo actual.", "Historical candidate/selection limits belong to the seed. They are not limits of a current catalogue search."));
            }
            else if (averageField.DictionaryAudit?.Execution is { } dictionaryExecution)
            {
                // The pattern matches only when both DictionaryAudit and its Execution are
                // non-null. Otherwise no audit section is added for the field.
                details.Add(
                    L("EJECUCIÓN DEL DICCIONARIO\n", "DICTIONARY EXECUTION\n") +
                    L("Candidatos examinados / disponibles: ", "Examined / available candidates: ") + dictionaryExecution.ExaminedCandidates + " / " + dictionaryExecution.TemplateCandidates +
                    "\n" + L("Sin examinar: ", "Unexamined: ") + dictionaryExecution.UnexaminedCandidates +
                    "\n" + L("Coeficientes: ", "Coefficients: ") + (dictionaryExecution.LastCoefficientsConverged ? L("criterio numérico alcanzado", "numerical criterion reached") : L("requieren revisión", "require review")) +
                    "\n" + L("Límite de candidatos: ", "Candidate limit: ") + YesNo(dictionaryExecution.CandidateCountLimitReached) + "; " + L("límite de almacenamiento: ", "storage limit: ") + YesNo(dictionaryExecution.SparseEntryLimitReached) +
                    "\n" + L("Límite de átomos activos: ", "Active-atom limit: ") + YesNo(dictionaryExecution.ActiveSelectionLimitReached) +
                    "\n" + L("Estos controles describen el modelado, no la convergencia del solver de difusión.", "These checks describe modelling, not diffusion-solver convergence."));
            }
        }
        // This section is added whenever a projection exists, even if the field is still missing.
        if (average.Projection is { } averageProjection)
            details.Add(
                L("PROYECCIÓN LATERAL\n", "SIDE PROJECTION\n") +
                ModelState(averageProjection.Status) +
                "\n" + L("Error continuo: ", "Continuous error: ") + Percent(averageProjection.RelativeError) +
                L("; objetivo: ", "; target: ") + Percent(averageProjection.Options.TargetError) +
                "\n" + L("Área sin asignar: ", "Unassigned area: ") + Percent(averageProjection.UnassignedAreaFraction) +
                "\n" + L("Máximos candidatos / sin banda: ", "Candidate maxima / without a band: ") + averageProjection.DetectedModes +
                " / " + averageProjection.UnresolvedModes +
                "\n" + L("Código guardado: ", "Saved code: ") + averageProjection.Status +
                "\n" + L("Las gaussianas son componentes descriptivos, no especies identificadas. El apoyo estadístico en atenuaciones sigue siendo desconocido.", "Gaussians are descriptive components, not identified species. Statistical support in attenuations remains unknown."));
        // The lambda takes the index to number ramps from 1. The total factor is the product of
        // the two factors, so fRef 1.02 and fT 0.98 give 0.9996. When TotalAmplitude is zero or
        // negative, the outside-model fraction is shown as 0% instead of dividing.
        details.Add(L("CORRECCIONES Y CENSURA POR RAMPA\n", "PER-RAMP CORRECTIONS AND CENSORING\n") +
            string.Join("\n\n", average.Sources.Select(static (s, i) =>
                L($"Rampa {i + 1} · ", $"Ramp {i + 1} · ") + s.Label
                + "\n" + $"fRef = {s.ReferenceFactor.ToString("G6", UiText.Culture)}; fT = {s.TemperatureFactor.ToString("G6", UiText.Culture)}\n"
                + L("Factor total = ", "Total factor = ") + (s.ReferenceFactor * s.TemperatureFactor).ToString("G6", UiText.Culture) + "\n"
                + L("Señal censurada: ", "Censored signal: ") + Percent(s.OmittedFraction) + "\n"
                + L("Fuera del modelo molecular: ", "Outside molecular model: ") + Percent(s.TotalAmplitude > 0 ? s.UnmappedAxisAmplitude / s.TotalAmplitude : 0) + $" ({s.UnmappedAxisBins} bins)\n"
                + L("Estado del solver: ", "Solver state: ") + s.SolverStatus)));
        // Each ramp uses its automatic support review's grid description when one exists. Without
        // one, the line falls back to the manual MinimumD–MaximumD range and bin count from the
        // map options.
        details.Add(L("SOPORTE D GUARDADO POR RAMPA\n", "SAVED D SUPPORT PER RAMP\n") +
            string.Join("\n\n", average.SourceSnapshots.Select(static s =>
                s.Label + "\n" + (s.Map.AutomaticSupportReview?.DescribeGridStages(UiText.Language) ??
                L($"Manual: {s.Map.Options.MinimumD:G6}–{s.Map.Options.MaximumD:G6} ×10⁻⁹ m²/s · {s.Map.Options.Bins} nodos.", $"Manual: {s.Map.Options.MinimumD:G6}–{s.Map.Options.MaximumD:G6} ×10⁻⁹ m²/s · {s.Map.Options.Bins} nodes.")))));
        details.Add(L(
@"LÍMITES DE INTERPRETACIÓN
Distintos tiempos de difusión pueden revelar dependencia temporal o evolución de la muestra. El promedio no demuestra una población única.
No es otra inversión, una incertidumbre de la media ni una validación de ruido. Las masas siguen siendo aparentes cuando la calibración no está validada para la muestra.",
@"INTERPRETATION LIMITS
Different diffusion times may reveal time dependence or sample evolution. The average does not demonstrate a single population.
It is not another inversion, uncertainty of the mean or noise validation. Masses remain apparent when calibration is not validated for the sample."));
        // The complete field and projection summaries are appended. A fixed "not fitted yet" text
        // replaces either one when it is absent.
        details.Add(L("DETALLE TÉCNICO COMPLETO CONSERVADO\n", "COMPLETE RETAINED TECHNICAL DETAIL\n") +
            (average.Field?.Summary(UiText.Language) ??
             L("Campo gaussiano todavía sin ajustar.", "Gaussian field not fitted yet.")) +
            "\n\n" +
            (average.Projection?.Summary(UiText.Language) ??
             L("Proyección lateral todavía sin ajustar.", "Side projection not fitted yet.")));
        // The Gaussian model review is computed fresh from the average on every refresh and is
        // always the last diagnostics section.
        details.Add(GaussianModelReview.Analyze(average).Detailed(UiText.Language));
        diagnostics.Text = string.Join("\n\n", details);
        // The evidence JSON holds the raw sources plus, per snapshot, its id, label, map options,
        // axis recipe and a Method value. Method is read from the recipe key
        // "batchAlgorithmSelection" and defaults to "historical-not-recorded" when that key is
        // missing. Property naming follows JsonDefaults.Options.
        evidence.Text = JsonSerializer.Serialize(new
        {
            Sources = average.Sources,
            Algorithms = average.SourceSnapshots.Select(s => new
            {
                s.Id, s.Label, s.Map.Options,
                Method = s.AxisRecipe.GetValueOrDefault("batchAlgorithmSelection", "historical-not-recorded"),
                s.AxisRecipe
            })
        }, JsonDefaults.Options);
    }

    /// <summary>
    /// Returns the summary text as last written: either the built summary or the placeholder shown
    /// when no average exists.
    /// </summary>
    public string ScientificSummaryText => summary.Text;

    /// <summary>
    /// Summarises automatic D-support reviews across ramps. When no snapshot has one, it returns a
    /// fixed text pointing to the per-ramp bounds in diagnostics.
    /// </summary>
    private static string SavedDiffusionSupportSummary(Average2D average)
    {
        // The null filter runs before the non-null assertion, so reviews holds only existing
        // reviews.
        var reviews = average.SourceSnapshots.Select(s => s.Map.AutomaticSupportReview).Where(static r => r is not null).Select(static r => r!).ToArray();
        if (reviews.Length == 0)
            return L(
                "SOPORTE D GUARDADO\nRangos manuales; consulte los límites por rampa en Diagnósticos.",
                "SAVED D SUPPORT\nManual ranges; see per-ramp bounds in Diagnostics.");
        // Any status other than "operationally-closed" counts as needing review. A ramp is counted
        // as closed only when its last iteration has an Edge whose status is "closed-support". A
        // missing iteration or Edge counts as not closed, so with reviews of statuses closed,
        // closed and open, the text reads "3 … 1 require review".
        var needs = reviews.Count(r => r.Status != "operationally-closed");
        var closed = reviews.Count(r => r.Iterations.LastOrDefault()?.Edge?.Status == "closed-support");
        return L("SOPORTE D GUARDADO\n", "SAVED D SUPPORT\n") +
            L($"{reviews.Length} rampas automáticas · {needs} requieren revisión.\n", $"{reviews.Length} automatic ramps · {needs} require review.\n") +
            L($"Proyección total cerrada: {closed}/{reviews.Length}. El cierre total no garantiza el cierre de cada señal muestreada ni valida el resultado.", $"Total projection closed: {closed}/{reviews.Length}. Total closure does not guarantee closure of each sampled signal or validate the result.");
    }

    /// <summary>
    /// Formats a fraction as a percentage with one decimal in UiText.Culture, so 0.0412 becomes
    /// about 4.1%.
    /// </summary>
    private static string Percent(double value) => value.ToString("P1", UiText.Culture);
    private static string YesNo(bool value) => value ? L("sí", "yes") : L("no", "no");
    /// <summary>
    /// Maps a saved status code to a short explanation. Three codes share the no-signal text. Any
    /// other value, including null, falls to the generic text that points to diagnostics.
    /// </summary>
    private static string ModelState(string value) => value switch
    {
        "target_reached" => L("Objetivo descriptivo alcanzado; no es validación física.", "Descriptive target reached; not physical validation."),
        "dictionary_resource_requires_review" => L("Capacidad del diccionario alcanzada; revisar ajuste.", "Dictionary capacity reached; review the fit."),
        "active_atom_limit" => L("Límite de átomos activos alcanzado; revisar residuo.", "Active-atom limit reached; review residuals."),
        "coefficient_stationary" => L("Búsqueda de coeficientes detenida; requiere revisión.", "Coefficient search stopped; requires review."),
        "refinement_requires_review" => L("Refinamiento completado; criterios descriptivos pendientes de revisión.", "Refinement completed; descriptive criteria still require review."),
        "peak_constraints_requires_review" => L("Intento con control del residuo máximo: candidato o criterios no certificados; requiere revisión.", "Maximum-residual-control attempt: candidate or criteria not certified; requires review."),
        "residual_refinement_requires_review" => L("Intento de reciclaje residual: candidato o criterios no certificados; requiere revisión.", "Residual-recycling attempt: candidate or criteria not certified; requires review."),
        "censored_support_requires_review" => L("Señal en el borde: anchura no resuelta; requiere revisión.", "Edge signal: width unresolved; requires review."),
        "unresolved_support_retained" => L("Soporte no resuelto conservado; requiere revisión.", "Unresolved support retained; requires review."),
        "full_resolution_requires_review" => L("Criterios de resolución original no alcanzados; revisar.", "Original-resolution criteria not reached; review."),
        "selection_iteration_limit" => L("Presupuesto de selección agotado; requiere revisión.", "Selection budget exhausted; requires review."),
        "review_residuals" => L("Criterios de proyección pendientes; revisar residuo y soporte.", "Projection criteria pending; review residuals and support."),
        "review_morphology" => L("Soporte o estabilidad pendientes de revisión.", "Support or stability requires review."),
        "unresolved_projection" => L("No hay una gaussiana cerrada justificable; revisar soporte.", "No justified closed Gaussian; review support."),
        "manual_overlap_review" => L("Solapamiento ajustado manualmente; exploratorio.", "Manually fitted overlap; exploratory."),
        "discrete_only" => L("Sólo soporte discreto; sin gaussianas continuas.", "Discrete support only; no continuous Gaussians."),
        "no_continuous_support" or "no_signal_supported" or "empty" => L("Sin señal continua respaldada por este ajuste.", "No continuous signal supported by this fit."),
        "sparse_continuous_support_requires_review" => L("Soporte continuo insuficiente; requiere revisión.", "Insufficient continuous support; requires review."),
        _ => L("Estado histórico o específico: revisar los diagnósticos.", "Historical or specific state: review diagnostics.")
    };

    /// <summary>
    /// Saves the current average to the given folder on a worker thread. It does nothing while busy
    /// or when there is no average. The status text changes only after a successful save; an
    /// exception or cancellation propagates to the caller once the finally block has reset the
    /// state.
    /// </summary>
    public async Task SaveAverageAsync(string folder)
    {
        if (busy || Average is not { } average) return;
        // The busy flag is set and a fresh cancellation source created before the first await. The
        // source's token is passed to both Task.Run and SaveAsync.
        busy = true; cancellation = new(); SetBusy();
        try
        {
            var ct = cancellation.Token;
            // If the token is already cancelled, Task.Run does not start the save and the awaited
            // task is cancelled.
            await Task.Run(() => average.SaveAsync(folder, ct), ct);
            status.Text = L("Promedio conservado: ", "Average saved: ") + folder;
        }
        finally
        {
            // The flag and source are reset even on failure, so the next save starts with a new
            // source and SetBusy sees the idle state.
            busy = false; cancellation.Dispose(); cancellation = null; SetBusy();
        }
    }
}
