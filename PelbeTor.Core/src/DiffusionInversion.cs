/*
 * Holds the saved-state Gaussian residual diagnostics and renders them as bilingual text (Spanish
 * or English). Each diagnostic section is optional. Describe builds a compact summary from
 * whichever sections are present. Detailed repeats that summary and then adds one line per section
 * with full-precision numbers, ending with a closing notice. The Support and LateralFeasibility
 * sections produce their own text through their own Describe and Detailed methods, using the same
 * language argument. GaussianResidualCell carries the coordinates and densities of a single grid
 * cell.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed class GaussianResidualDiagnosticResult
{
    /// <summary>
    /// Init-only defaults mean a result built without these properties still serializes the schema
    /// tag and notice.
    /// </summary>
    public string Schema { get; init; } = "pelbetor.gaussian-residual-diagnostics.v1";
    /// <summary>
    /// Inserted after every Q value in the Describe sentences, so it should hold the unit of Q.
    /// </summary>
    public string AxisUnit { get; init; } = "";
    /// <summary>
    /// Serialized with the result, and also used as the final English sentence of Detailed.
    /// </summary>
    public string Notice { get; init; } = "Deterministic saved-state diagnostics, not independent measurement evidence, a new fit or a species test. Original and active model-envelope projections remain distinct. Saved review and acceptance are unchanged.";

    /// <summary>
    /// When a section is null it is left out of the JSON, and both renderers skip its text.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GaussianOriginalFieldResidual? Field { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GaussianMorphologyDiagnostics? Morphology { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GaussianFieldSupportAudit? Support { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GaussianLateralContinuationDiagnostics? LateralContinuation { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GaussianLateralFeasibilityResult? LateralFeasibility { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GaussianObservedLateralDiagnostics? ObservedLateral { get; init; }

    /// <summary>
    /// Each present section adds sentences that end in a space, and the final TrimEnd removes the
    /// last one. If no section qualifies, the result is an empty string.
    /// </summary>
    public string Describe(string language)
    {
        // Only the exact string "es" selects Spanish. Any other value, including "ES" or null,
        // produces English.
        var es = language == "es";
        // The culture controls Rounded and the percent formats. For example, Rounded(1234.5678)
        // gives "1234.6" in en-US and "1234,6" in es-ES.
        var culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-US");

        string Rounded(double value) => value.ToString("G5", culture);

        // Maps known control ids to short labels and passes any unknown id through unchanged. The
        // triangular and binomial labels are the same in both languages.
        string Lobe(string id) => id switch
        {
            "raw" => es ? "crudo" : "raw",
            "triangular-3" => "triangular",
            "binomial-5-interior-fixed-endpoints" => "binomial",
            "coarse-even-triangular-3" => es ? "pares" : "even",
            "coarse-odd-triangular-3" => es ? "impares" : "odd",
            _ => id
        };

        // Formats a control as "label original/active", so a raw control with 2 and 3 saved modes
        // gives "raw 2/3". A null saved count interpolates as empty, giving for example "raw /3".
        string ControlCounts(GaussianMorphologyControlReview control)
            => $"{Lobe(control.Id)} {control.SavedOriginalModes}/{control.SavedActiveModes}";

        var text = new StringBuilder();
        // This sentence needs both a Field and a positive residual cell. A Field without a cell
        // adds nothing to the summary.
        if (Field is { } field && field.MaximumPositiveResidualCell is { } peak)
        {
            text.Append(es
                ? $"Pico residual 2D positivo frente al original continuo: ppm {Rounded(peak.Ppm)}, Q {Rounded(peak.Q)} {AxisUnit}; {field.RelativePositivePeakResidual.ToString("P2", culture)} del máximo de densidad original (no del residuo lateral). "
                : $"Positive 2D residual peak against the continuous original: ppm {Rounded(peak.Ppm)}, Q {Rounded(peak.Q)} {AxisUnit}; {field.RelativePositivePeakResidual.ToString("P2", culture)} of the original density maximum (not the side-projection residual). ");
        }
        if (Morphology is { } morphology)
        {
            // Comparing with true treats an unknown (null) disagreement the same as no
            // disagreement. The raw-only maxima are listed only inside this branch, so they appear
            // in the summary only when the saved counts differ.
            if (morphology.SavedControlCountsDiffer == true)
            {
                var counts = string.Join("; ", morphology.Controls.Select(ControlCounts));
                text.Append(es
                    ? "Recuento global original/activo: " + counts + ". La discrepancia mantiene la revisión aunque cada lóbulo coincida en todos los controles; no son controles de ruido independientes. "
                    : "Global original/active count: " + counts + ". The disagreement retains review even when each lobe matches all controls; these are not independent noise controls. ");
                foreach (var raw in morphology.RawOnlyOriginalModes)
                    text.Append(es
                        ? $"Máximo original sólo crudo: Q {Rounded(raw.Q)} {AxisUnit}, prominencia {raw.ProminenceToOriginalPeak.ToString("P1", culture)}, FWHM {Rounded(raw.FwhmInFullGridBins)} bins; no establece otra especie. "
                        : $"Raw-only original maximum: Q {Rounded(raw.Q)} {AxisUnit}, prominence {raw.ProminenceToOriginalPeak.ToString("P1", culture)}, FWHM {Rounded(raw.FwhmInFullGridBins)} bins; does not establish another species. ");
            }
        }
        // The trailing space keeps the delegated sentence separate from the next section's text.
        if (Support is { } support) text.Append(support.Describe(language)).Append(' ');
        // The P3 format prints the errors as percentages with three decimals. CandidateAdopted
        // selects the yes/no wording.
        if (LateralContinuation is { } continuation)
            text.Append(es
                ? $"Continuación lateral explícita: error previo/candidato/final {continuation.PreviousRelativeError.ToString("P3", culture)}/{continuation.CandidateRelativeError.ToString("P3", culture)}/{continuation.FinalRelativeError.ToString("P3", culture)}; candidato adoptado={(continuation.CandidateAdopted ? "sí" : "no")}, sólo por error estrictamente menor. Presupuesto {continuation.MaximumIterations} iteraciones/{continuation.StartsPerCandidate} inicios por candidata; no elimina la revisión morfológica. "
                : $"Explicit lateral continuation: previous/candidate/final error {continuation.PreviousRelativeError.ToString("P3", culture)}/{continuation.CandidateRelativeError.ToString("P3", culture)}/{continuation.FinalRelativeError.ToString("P3", culture)}; candidate adopted={(continuation.CandidateAdopted ? "yes" : "no")}, only for strictly lower error. Budget {continuation.MaximumIterations} iterations/{continuation.StartsPerCandidate} starts per candidate; does not remove morphology review. ");
        if (LateralFeasibility is { } feasibility) text.Append(feasibility.Describe(language)).Append(' ');
        if (ObservedLateral is { } observed)
            text.Append(es
                ? $"Modelo lateral con soporte observado: error previo/candidato/final {observed.PreviousRelativeError.ToString("P3", culture)}/{observed.CandidateRelativeError.ToString("P3", culture)}/{observed.FinalRelativeError.ToString("P3", culture)}; candidato adoptado={(observed.CandidateAdopted ? "sí" : "no")}. {observed.ProposedSupports.Length} términos de extremo propuestos; {observed.RetainedCensoredTerms} conservados. No son lóbulos cerrados ni especies y la censura sigue requiriendo revisión. "
                : $"Observed-support lateral model: previous/candidate/final error {observed.PreviousRelativeError.ToString("P3", culture)}/{observed.CandidateRelativeError.ToString("P3", culture)}/{observed.FinalRelativeError.ToString("P3", culture)}; candidate adopted={(observed.CandidateAdopted ? "yes" : "no")}. {observed.ProposedSupports.Length} proposed endpoint terms; {observed.RetainedCensoredTerms} retained. Not closed lobes or species; censoring still requires review. ");
        // TrimEnd removes the separator space left after the last sentence.
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// Starts from the Describe output and adds each section on a new line. Numbers go through
    /// Number at full precision rather than the culture-rounded summary formats. If Describe
    /// returned an empty string, the output begins with a line break.
    /// </summary>
    public string Detailed(string language)
    {
        var es = language == "es";
        var text = new StringBuilder(Describe(language));
        // Unlike Describe, this line is written whenever Field exists, even when there is no
        // positive residual cell.
        if (Field is { } field)
            text.AppendLine().Append(es
                ? $"Campo sobre el original continuo: máximo de densidad={Number(field.OriginalMaximumDensity)}, máximo positivo O−G={Number(field.MaximumPositiveResidualDensity)}, cociente={Number(field.RelativePositivePeakResidual)}; celdas elegibles={field.EligibleCells}. Depósitos discretos restados antes de dividir por la anchura logarítmica. "
                : $"Field on the continuous original: density maximum={Number(field.OriginalMaximumDensity)}, positive O−G maximum={Number(field.MaximumPositiveResidualDensity)}, ratio={Number(field.RelativePositivePeakResidual)}; eligible cells={field.EligibleCells}. Discrete deposits are subtracted before division by logarithmic width. ");
        // The null-conditional access skips the cell details when either Field or its cell is
        // missing. Without a leading AppendLine, they continue the same line as the field text.
        if (Field?.MaximumPositiveResidualCell is { } cell)
            text.Append(es
                ? $"Celda ppm/eje (índices desde cero)={cell.PpmIndex}/{cell.AxisIndex}, ppm={Number(cell.Ppm)}, Q={Number(cell.Q)}, log10Q={Number(cell.Log10Q)}, densidad original/campo={Number(cell.OriginalDensity)}/{Number(cell.ModeledDensity)}. "
                : $"ppm/axis cell (zero-based indices)={cell.PpmIndex}/{cell.AxisIndex}, ppm={Number(cell.Ppm)}, Q={Number(cell.Q)}, log10Q={Number(cell.Log10Q)}, original/field density={Number(cell.OriginalDensity)}/{Number(cell.ModeledDensity)}. ");
        // Appended to the same line as the field and cell text. A null agreement prints as
        // unknown.
        if (Field is not null)
            text.Append(es
                ? "Concordancia con el pico guardado dentro del redondeo=" + Optional(Field.SavedPeakAgreesWithinRoundoff, es) + ". No es el máximo de la envolvente ni el residuo lateral integrado. "
                : "Agreement with the saved peak within roundoff=" + Optional(Field.SavedPeakAgreesWithinRoundoff, es) + ". This is neither the envelope maximum nor the integrated side-projection residual. ");
        if (Morphology is { } morphology)
        {
            text.AppendLine().Append(es
                ? $"Revisión morfológica guardada={Optional(morphology.SavedMorphologyReviewRequired, es)}; desacuerdo global de recuentos guardados={Optional(morphology.SavedControlCountsDiffer, es)}; todos los recuentos recalculados concuerdan={Optional(morphology.AllSavedCountsReproduced, es)}. "
                : $"Saved morphology review={Optional(morphology.SavedMorphologyReviewRequired, es)}; global saved-count disagreement={Optional(morphology.SavedControlCountsDiffer, es)}; all recalculated counts agree={Optional(morphology.AllSavedCountsReproduced, es)}. ");
            // A null saved count prints as unknown. The recomputed counts are non-null and print
            // directly, so mismatches can be read side by side.
            foreach (var control in morphology.Controls)
                text.AppendLine().Append(es
                    ? $"Control '{control.Id}': original/activo guardados={control.SavedOriginalModes?.ToString() ?? "desconocido"}/{control.SavedActiveModes?.ToString() ?? "desconocido"}; recalculados={control.RecomputedOriginalModes}/{control.RecomputedActiveModes}. "
                    : $"Control '{control.Id}': saved original/active={control.SavedOriginalModes?.ToString() ?? "unknown"}/{control.SavedActiveModes?.ToString() ?? "unknown"}; recomputed={control.RecomputedOriginalModes}/{control.RecomputedActiveModes}. ");
            text.AppendLine().Append(es
                ? $"Activadores guardados: componentes manuales={Optional(morphology.ManualComponentCount, es)}, modos no resueltos={Optional(morphology.UnresolvedModes, es)}, candidatas rechazadas={Optional(morphology.RejectedCandidates, es)}, algún lóbulo no estable={Optional(morphology.NonStableBand, es)}, codificación medida={Optional(morphology.SavedMeasuredEncodingReviewRequired, es)}. "
                : $"Saved triggers: manual component count={Optional(morphology.ManualComponentCount, es)}, unresolved modes={Optional(morphology.UnresolvedModes, es)}, rejected candidates={Optional(morphology.RejectedCandidates, es)}, any non-stable lobe={Optional(morphology.NonStableBand, es)}, measured encoding={Optional(morphology.SavedMeasuredEncodingReviewRequired, es)}. ");
            // Unlike Describe, this lists the raw-only maxima whatever the value of
            // SavedControlCountsDiffer.
            foreach (var raw in morphology.RawOnlyOriginalModes)
                text.AppendLine().Append(es
                    ? $"Máximo original sólo crudo: índice de eje={raw.AxisIndex}, log10Q={Number(raw.Log10Q)}, Q={Number(raw.Q)}, semialturas={Number(raw.LeftHalfLog10Q)}/{Number(raw.RightHalfLog10Q)}, prominencia/máximo original={Number(raw.ProminenceToOriginalPeak)}, FWHM log10Q={Number(raw.FwhmLog10Q)}, FWHM/bins de malla completa={Number(raw.FwhmInFullGridBins)}, semialturas cerradas={Optional(raw.LeftHalfClosed, es)}/{Optional(raw.RightHalfClosed, es)}, anclas de descubrimiento que lo contienen='{string.Join(",", raw.ContainingDiscoveryAnchorIds)}'. Es sensibilidad de representación, no identidad química ni evidencia de una especie adicional. "
                    : $"Raw-only original maximum: axis index={raw.AxisIndex}, log10Q={Number(raw.Log10Q)}, Q={Number(raw.Q)}, half-height positions={Number(raw.LeftHalfLog10Q)}/{Number(raw.RightHalfLog10Q)}, prominence/original maximum={Number(raw.ProminenceToOriginalPeak)}, log10Q FWHM={Number(raw.FwhmLog10Q)}, full-grid FWHM/bins={Number(raw.FwhmInFullGridBins)}, closed half-heights={Optional(raw.LeftHalfClosed, es)}/{Optional(raw.RightHalfClosed, es)}, containing discovery anchors='{string.Join(",", raw.ContainingDiscoveryAnchorIds)}'. This is representation sensitivity, not chemical identity or evidence of another species. ");
        }
        // The support audit supplies its own detailed text in the requested language.
        if (Support is { } support) text.AppendLine().Append(support.Detailed(language));
        if (LateralContinuation is { } continuationAudit)
            text.AppendLine().Append(es
                ? $"Auditoría de continuación lateral guardada: decisión='{continuationAudit.Decision}', error previo/candidato/final={Number(continuationAudit.PreviousRelativeError)}/{Number(continuationAudit.CandidateRelativeError)}/{Number(continuationAudit.FinalRelativeError)}; objetivo lateral inalterado={Number(continuationAudit.TargetError)}. La mejora numérica no cierra colas censuradas ni sustituye controles morfológicos o de ruido desconocido."
                : $"Saved lateral-continuation audit: decision='{continuationAudit.Decision}', previous/candidate/final error={Number(continuationAudit.PreviousRelativeError)}/{Number(continuationAudit.CandidateRelativeError)}/{Number(continuationAudit.FinalRelativeError)}; unchanged lateral target={Number(continuationAudit.TargetError)}. Numerical improvement does not close censored tails or replace morphology or unknown-noise controls.");
        if (LateralFeasibility is { } feasibilityDetail)
            text.AppendLine().Append(feasibilityDetail.Detailed(language));
        if (ObservedLateral is { } observedDetail)
        {
            text.AppendLine().Append(es
                ? $"Decisión del protocolo de soporte observado='{observedDetail.Decision}'; objetivo lateral intacto={Number(observedDetail.TargetError)}. Las cotas del modelo cerrado anterior no se aplican al nuevo término censurado. "
                : $"Observed-support protocol decision='{observedDetail.Decision}'; unchanged lateral target={Number(observedDetail.TargetError)}. The previous closed-model bounds do not apply to the new censored term. ");
            // Each proposed endpoint gets its own line. A control counts as agreeing only when all
            // four flags hold, so three controls with one lacking ValleyMatched give "2/3", and an
            // empty control list gives "0/0".
            foreach (var evidence in observedDetail.ProposedSupports)
            {
                var shape = evidence.Shape;
                text.AppendLine().Append(es
                    ? $"Extremo '{shape.Side}': logQ observado={Number(shape.EndpointLog)}, valle={Number(shape.ValleyLog)}, semialtura interior={Number(shape.HalfHeightLog)}, parámetro de forma unilateral={Number(shape.SigmaLog)}; semialtura/bins={Number(shape.OneSidedHalfHeightBins)}, resolución limitada={Optional(shape.GridResolutionLimited, es)}. Controles concordantes={evidence.Controls.Count(c => c.MonotoneDecline && c.ProminenceSupported && c.InteriorHalfHeightClosed && c.ValleyMatched)}/{evidence.Controls.Length}; original y activo no son réplicas independientes. "
                    : $"Endpoint '{shape.Side}': observed logQ={Number(shape.EndpointLog)}, valley={Number(shape.ValleyLog)}, inward half-height={Number(shape.HalfHeightLog)}, one-sided shape parameter={Number(shape.SigmaLog)}; half-height/bins={Number(shape.OneSidedHalfHeightBins)}, resolution limited={Optional(shape.GridResolutionLimited, es)}. Agreeing controls={evidence.Controls.Count(c => c.MonotoneDecline && c.ProminenceSupported && c.InteriorHalfHeightClosed && c.ValleyMatched)}/{evidence.Controls.Length}; original and active are not independent replicates. ");
            }
        }
        // Spanish output uses a fixed sentence, while English uses the Notice property. A
        // customized Notice therefore changes only the English output.
        return text.AppendLine().Append(es
            ? "Diagnóstico determinista del estado guardado; sin nuevo ajuste, inversión, validación ni cambio de aceptación. Las representaciones original y envolvente activa derivan de las mismas observaciones; no son réplicas independientes."
            : Notice).ToString();
    }

    /// <summary>
    /// G17 with the invariant culture keeps enough digits to round-trip a double and always uses a
    /// '.' decimal point, even inside Spanish text. For example, 0.1 prints as
    /// "0.10000000000000001".
    /// </summary>
    internal static string Number(double value) => value.ToString("G17", CultureInfo.InvariantCulture);

    /// <summary>
    /// Maps a tri-state flag to yes/no/unknown, with null becoming unknown. "no" is spelled the
    /// same in both languages.
    /// </summary>
    private static string Optional(bool? value, bool es)
        => value is true ? es ? "sí" : "yes" : value is false ? es ? "no" : "no" : es ? "desconocido" : "unknown";

}

/// <summary>
/// The indices are zero-based positions on the ppm and axis grids, and Detailed labels them that
/// way. Ppm, Q and Log10Q are the coordinates of the cell. OriginalDensity and ModeledDensity are
/// the two values whose difference forms the residual, and Detailed prints ModeledDensity as the
/// field density.
/// </summary>
public sealed record GaussianResidualCell(
    int PpmIndex,
    int AxisIndex,
    double Ppm,
    double Q,
    double Log10Q,
    double OriginalDensity,
    double ModeledDensity);
