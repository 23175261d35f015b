/*
 * Edits one reference region held in `draft`. `Load` copies the draft into the form and clears
 * `updating` after the programmatic writes. `Preview` derives the expected D from Rh, the
 * acquisition temperature and the resolved viscosity. `RefreshDiagnostic` sends the diagnostic
 * loader a spec built from the current centre and half-width. `ReviewPointsAsync` reads the raw
 * window on a worker thread and stores the manual point decision on the draft. `Read` clones the
 * draft, applies the form values and passes the result through `ReferenceEditing.Review`.
 * `SmokeCheck` runs a catalogue round trip through `Load` and `Read`.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

/// <summary>Local editor, check and preview for one reference ramp.</summary>
internal sealed partial class ReferenceEditorWindow : PrimeWindow
{
    /// <summary>
    /// Numeric boxes are parsed with Dialogs.Number when read. A blank radius means no Rh, and a
    /// blank diffusion box becomes an expected D of 0.
    /// </summary>
    private readonly TextBox name, ppm, width, radius, diffusion, evidence;
    private readonly CheckBox reviewed, rawWindow, selectAdmissiblePoints;
    private readonly TextBlock preview, status, pointReviewInfo;
    private readonly ReferenceDiagnosticPanel referenceDiagnostic;
    private readonly PrimeReferenceDiagnosticLoader diagnosticLoader;
    private readonly PreviousReferenceRampHint previousRampHint;
    private readonly Button reviewPointsButton, saveButton, cancelInspectionButton;
    private readonly StackPanel definitionPanel;
    private readonly ProgressBar inspectionProgress;
    private readonly ComboBox catalogue;
    private readonly PrimeStudy study;
    private readonly CalibrationSettings settings;
    /// <summary>
    /// Region being edited. ReviewPointsAsync and ClearManualSelection replace its Extraction. Read
    /// works on a clone and never writes the form back into it.
    /// </summary>
    private ReferenceRegion draft;
    /// <summary>
    /// Set to true while the code itself writes form fields. Every path that sets it also clears
    /// it, including the catch blocks and the finally block.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Remembers the selection policy from the stored extraction or the last manual review. It
    /// therefore outlives a cleared manual selection and serves as a fallback in PointReviewSpec
    /// and Read.
    /// </summary>
    private ReferencePointSelectionPolicy? pointReviewPolicy;
    /// <summary>
    /// Non-null only while a point-review read is running, so it also blocks a second concurrent
    /// review.
    /// </summary>
    private CancellationTokenSource? inspectionCancellation;
    /// <summary>Pending manual point review, if any.</summary>
    internal Task? PointReviewTask { get; private set; }
    /// <summary>Pending diagnostic load for the current draft.</summary>
    internal Task? DiagnosticTask => diagnosticLoader.PendingTask;

    /// <summary>Saved region when accepted.</summary>
    public ReferenceRegion Result { get; private set; } = null!;

    /// <summary>
    /// Builds an item template that binds each item's DisplayName into one TextBlock, trimmed with
    /// an ellipsis when it is too wide.
    /// </summary>
    private static DataTemplate ReferenceNameTemplate()
    {
        var factory = new FrameworkElementFactory(typeof(TextBlock));
        factory.SetBinding(TextBlock.TextProperty,
            new System.Windows.Data.Binding(nameof(InternalReferenceDefinition.DisplayName)));
        factory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        return new DataTemplate { VisualTree = factory };
    }
    /// <summary>
    /// Uses the "R" format with the invariant culture, so the text parses back to the same double
    /// with '.' as the decimal point whatever the UI language; 0.08 becomes "0.08".
    /// </summary>
    private static string N(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// Returns the Spanish text only when UiText.Language is exactly "es"; any other language gets
    /// the English text.
    /// </summary>
    private static string L(string es, string en) => PelbeTor.Core.UiText.Language == "es" ? es : en;

    private void Load()
    {
        // Prefers the stored automatic-selection policy, then the policy recorded with an archived
        // manual selection.
        pointReviewPolicy = draft.Extraction?.PointSelection ?? draft.Extraction?.ManualSelection?.Evidence.Policy;
        updating = true;
        name.Text = draft.Name;
        // Shows the extraction window's centre when an extraction exists, otherwise the region's
        // ppm; the width follows the same rule.
        ppm.Text = N(draft.Extraction?.CenterPpm ?? draft.Ppm);
        width.Text = N(draft.Extraction?.HalfWidthPpm ?? draft.HalfWidthPpm);
        // A blank radius makes Preview treat D as manual and leave the diffusion box editable.
        radius.Text = draft.RadiusAngstrom is { } value ? N(value) : "";
        // An expected D of zero or less is shown blank, and Read turns a blank back into 0.
        diffusion.Text = draft.ExpectedDAtAcquisition > 0 ? N(draft.ExpectedDAtAcquisition) : "";
        evidence.Text = draft.Evidence;
        rawWindow.IsChecked = draft.Extraction is not null;
        selectAdmissiblePoints.IsChecked = draft.Extraction?.PointSelection is not null;
        // Automatic point selection only applies to the original window, so it is enabled only
        // when rawWindow is checked.
        selectAdmissiblePoints.IsEnabled = rawWindow.IsChecked == true;
        reviewed.IsChecked = draft.Reviewed;
        updating = false;
        // Runs after `updating` is cleared because Preview may rewrite the diffusion box itself.
        Preview();
        pointReviewInfo.Text = draft.Extraction?.ManualSelection is null ? string.Empty
            : L("Selección manual archivada sólo para esta rampa; revise antes de cambiarla.",
                "Archived manual selection for this ramp only; review before changing it.");
        RefreshDiagnostic();
    }

    private void ClearManualSelection()
    {
        // Does nothing when there is no manual selection. Otherwise it keeps that selection's
        // policy so that later specs still carry it.
        if (draft.Extraction?.ManualSelection is not { } manual) return;
        pointReviewPolicy = manual.Evidence.Policy;
        draft.Extraction = draft.Extraction with { ManualSelection = null };
        pointReviewInfo.Text = L("La selección manual se ha retirado al cambiar región/protocolo. Vuelva a revisar los puntos de esta rampa.",
            "Manual selection cleared because the region/protocol changed. Review this ramp's points again.");
    }

    private async Task ReviewPointsAsync()
    {
        // Only one review read at a time; a second call returns while one is pending.
        if (inspectionCancellation is not null) return;
        // Invalidate the previous diagnostic before the manual review.
        diagnosticLoader.Clear(DiagnosticSelection(), DiagnosticSuggestion(),
            L("Revisión manual abierta; no se cambia la selección automáticamente.",
                "Manual review opened; the selection is not changed automatically."),
            previousRampHint.Text);
        inspectionCancellation = new CancellationTokenSource();
        var ct = inspectionCancellation.Token;
        // Hides nothing and disables the definition panel and buttons, so the centre and width
        // cannot change during the read; the finally block restores them.
        inspectionProgress.Visibility = cancelInspectionButton.Visibility = Visibility.Visible;
        reviewPointsButton.IsEnabled = saveButton.IsEnabled = false;
        definitionPanel.IsEnabled = false;
        status.Text = L("Leyendo originales y comprobando sus huellas; no se aplica calibración…",
            "Reading originals and checking their hashes; no calibration is applied…");
        try
        {
            var spec = PointReviewSpec();
            // Inspects on the thread pool. The check after the await also catches a cancellation
            // that arrives after Inspect has returned.
            var review = await Task.Run(() => RawReferenceExtraction.Inspect(study, spec, ct), ct);
            ct.ThrowIfCancellationRequested();
            // Offers the previous manual choice only when its window equals the new spec exactly
            // (double equality); otherwise the dialog starts without one.
            var existing = draft.Extraction is { } e && e.CenterPpm == spec.CenterPpm && e.HalfWidthPpm == spec.HalfWidthPpm
                ? e.ManualSelection : null;
            var accordion = new ReferencePointReviewWindow(this, name.Text, review, existing);
            // If the dialog is closed or gives no decision, the draft is left as it was; the
            // finally block still restores the UI.
            if (accordion.ShowDialog() != true || accordion.Decision is not { } decision)
            {
                status.Text = L("Revisión cancelada; definición y calibración intactas.", "Review cancelled; definition and calibration unchanged.");
                return;
            }
            // Keeps the spec the review actually read, plus the decision, and stamps the study
            // fingerprint on the draft.
            draft.Extraction = review.Spec with { ManualSelection = decision };
            pointReviewPolicy = decision.Evidence.Policy;
            draft.SourceFingerprint = study.Fingerprint;
            updating = true;
            rawWindow.IsChecked = true;
            // Unchecked because Read discards ManualSelection whenever automatic selection is
            // checked. Reviewed is cleared so identity and Rh must be confirmed again.
            selectAdmissiblePoints.IsChecked = false;
            selectAdmissiblePoints.IsEnabled = true;
            updating = false;
            reviewed.IsChecked = false;
            pointReviewInfo.Text = L("Puntos aceptados para esta rampa. Falta confirmar identidad/Rh y guardar la definición; no se ha aplicado ningún factor.",
                "Points accepted for this ramp. Confirm identity/Rh and save the definition separately; no factor has been applied.");
            status.Text = pointReviewInfo.Text;
        }
        catch (OperationCanceledException) { status.Text = L("Lectura cancelada; definición y calibración intactas.", "Read cancelled; definition and calibration unchanged."); }
        catch (Exception error) { status.Text = L("No se ha cambiado la referencia: ", "Reference unchanged: ") + error.Message; }
        finally
        {
            // Also resets `updating` if an exception is thrown while the checkboxes are being set.
            updating = false;
            inspectionCancellation.Dispose();
            inspectionCancellation = null;
            inspectionProgress.Visibility = cancelInspectionButton.Visibility = Visibility.Collapsed;
            reviewPointsButton.IsEnabled = saveButton.IsEnabled = true;
            definitionPanel.IsEnabled = true;
            RefreshDiagnostic();
        }
    }

    /// <summary>
    /// Builds the region label from the raw box text. An archived manual selection is reported
    /// ahead of the automatic-selection checkbox.
    /// </summary>
    private string DiagnosticSelection()
        => L("Región ", "Region ") + ppm.Text + " ± " + width.Text + " ppm · " +
           (rawWindow.IsChecked == true
               ? (draft.Extraction?.ManualSelection is { } manual
                   ? L($"Ventana original · selección manual archivada: {manual.SelectedExperimentIds.Length} observaciones (sin aplicar)", $"Original window · archived manual choice: {manual.SelectedExperimentIds.Length} observations (not applied)")
                   : selectAdmissiblePoints.IsChecked == true
                       ? L("Ventana original · selección automática solicitada (sin aplicar)", "Original window · automatic selection requested (not applied)")
                       : L("Ventana original · ajuste completo (sin selección de puntos)", "Original window · full fit (no point selection)"))
               : L("Prime histórico (protocolo seleccionado)", "Historical Prime (selected protocol)"));

    private static string DiagnosticSuggestion()
        => L("Revisar manualmente puntos y ajuste (opcional; no aplicado)", "Manually review points and fit (optional; not applied)");

    /// <summary>
    /// Before the window is loaded it only shows a placeholder. After that, an unparsable centre or
    /// width from PointReviewSpec is caught and shown as a message.
    /// </summary>
    private void RefreshDiagnostic()
    {
        var selection = DiagnosticSelection();
        var suggestion = DiagnosticSuggestion();
        if (!IsLoaded)
        {
            diagnosticLoader.Clear(selection, suggestion,
                L("Al abrir se mostrarán todas las observaciones originales firmadas; revisar no aplica factores.",
                "Opening displays every original signed observation; review applies no factors."),
                previousRampHint.Text);
            return;
        }
        try
        {
            var note = rawWindow.IsChecked == true
                ? L("Vista documental de la ventana original seleccionada. Incluye valores negativos y no decide qué puntos aceptar. Identidad/Rh y aplicación del factor se confirman por separado.",
                    "Documentary view of the selected original window. Negative values are retained and no point acceptance is decided. Identity/Rh and factor application are confirmed separately.")
                : L("Vista documental de la ventana Bruker original: NO es el ajuste histórico de Prime seleccionado. No se cambia el protocolo ni se aplica un factor.",
                    "Documentary view of the original Bruker window: this is NOT the selected historical Prime fit. The protocol is not changed and no factor is applied.");
            diagnosticLoader.Refresh(PointReviewSpec(), selection, suggestion,
                previousRampHint.Text, note);
        }
        catch (Exception error)
        {
            diagnosticLoader.Clear(selection, suggestion,
                L("Revise el centro y semianchura: ", "Review the centre and half-width: ") + error.Message,
                previousRampHint.Text);
        }
    }
    /// <summary>
    /// The policy is taken in this order: stored PointSelection, the manual selection's policy, the
    /// remembered policy, then a default policy only if the checkbox is checked. The checkbox
    /// therefore matters only when none of these exist.
    /// </summary>
    private ReferenceExtractionSpec PointReviewSpec() => new()
    {
        CenterPpm = Dialogs.Number(ppm.Text),
        HalfWidthPpm = Dialogs.Number(width.Text),
        PointSelection = draft.Extraction?.PointSelection ?? draft.Extraction?.ManualSelection?.Evidence.Policy
            ?? pointReviewPolicy
            ?? (selectAdmissiblePoints.IsChecked == true ? new ReferencePointSelectionPolicy() : null)
    };

    /// <summary>
    /// A non-blank radius makes the diffusion box read-only, and D is then computed. For example, a
    /// radius of "3.65" with a reviewed viscosity fills D automatically.
    /// </summary>
    private void Preview()
    {
        diffusion.IsReadOnly = !string.IsNullOrWhiteSpace(radius.Text);
        try
        {
            // Resolved before the manual-D branch, so a resolution error shows "Revise" even when
            // D is declared manually.
            var resolved = SolventViscosity.Resolve(study, settings);
            if (!diffusion.IsReadOnly)
            {
                preview.Text = "D se declara manualmente: incluya disolvente, temperatura y fuente. No se deduce un Rh sin η revisada.";
                return;
            }
            var rhAngstrom = Dialogs.Number(radius.Text);
            if (!resolved.ViscosityReviewed)
            {
                preview.Text = $"Rh = {rhAngstrom:G5} Å. D esperada pendiente de revisar η; guarde sin confirmar o revise primero el medio.";
                return;
            }
            // The result is shown in units of ×10⁻⁹ m²/s and written back into the read-only
            // diffusion box.
            var expected = Calibration.ExpectedDiffusion(rhAngstrom, study.TemperatureK, resolved.ViscosityAtAcquisitionPas);
            updating = true;
            diffusion.Text = N(expected);
            updating = false;
            preview.Text = $"Rh = {rhAngstrom:G5} Å → D esperada = {expected:G6} ×10⁻⁹ m²/s\n" +
                           $"T adquirida = {study.TemperatureK:F3} K · η = {resolved.ViscosityAtAcquisitionPas:G7} Pa·s" +
                           (resolved.ViscosityReferenceTemperatureK is { } viscosityReferenceK
                               ? $" (fija a Tref={viscosityReferenceK:G6} K; aproximación)"
                               : " (a T adquirida)") + ". No es la D medida del ajuste.";
        }
        catch (Exception error) { updating = false; preview.Text = "Revise: " + error.Message; }
    }

    private ReferenceRegion Read()
    {
        // Works on a clone, so the draft stays unchanged until a result is accepted.
        var result = PrimeJson.Clone(draft)!;
        result.Name = name.Text.Trim();
        result.Ppm = Dialogs.Number(ppm.Text);
        result.HalfWidthPpm = Dialogs.Number(width.Text);
        // The extraction window follows the region's ppm and half-width. The manual selection
        // survives only with automatic selection off and an exactly equal prior window. For
        // example, a prior window of 0.08 ± 0.06 edited to a width of 0.07 drops it.
        result.Extraction = rawWindow.IsChecked == true
            ? new ReferenceExtractionSpec
            {
                CenterPpm = result.Ppm,
                HalfWidthPpm = result.HalfWidthPpm,
                PointSelection = selectAdmissiblePoints.IsChecked == true
                    ? draft.Extraction?.PointSelection ?? pointReviewPolicy ?? new ReferencePointSelectionPolicy()
                    : null,
                ManualSelection = selectAdmissiblePoints.IsChecked == true ? null
                    : draft.Extraction is { } priorExtraction && priorExtraction.CenterPpm == result.Ppm
                        && priorExtraction.HalfWidthPpm == result.HalfWidthPpm
                    ? priorExtraction.ManualSelection : null
            }
            : null;
        result.RadiusAngstrom = string.IsNullOrWhiteSpace(radius.Text) ? null : Dialogs.Number(radius.Text);
        result.ExpectedDAtAcquisition = string.IsNullOrWhiteSpace(diffusion.Text) ? 0 : Dialogs.Number(diffusion.Text);
        result.Evidence = evidence.Text;
        result.Reviewed = reviewed.IsChecked == true;
        // Single throws if the catalogue id is missing or duplicated. A changed Rh unlinks the
        // catalogue entry and appends a note to the evidence.
        if (result.CatalogueId is { } catalogueId &&
            InternalReferenceCatalogue.All.Single(x => x.Id == catalogueId).RadiusAngstrom != result.RadiusAngstrom)
        {
            result.CatalogueId = null;
            result.Evidence += "\nRh modificado manualmente respecto al catálogo.";
        }
        // The assembled region is passed through ReferenceEditing.Review with the study and
        // settings before being returned.
        return ReferenceEditing.Review(study, result, settings);
    }
    /// <summary>
    /// Uses the "ttms-lab" entry with a window of 0.08 ± 0.06. It expects an Rh of 3.65 and a
    /// positive D, expects a name edit to uncheck reviewed, and expects the catalogue id to survive
    /// a plain edit.
    /// </summary>
    internal void SmokeCheck()
    {
        catalogue.SelectedItem = catalogue.Items.Cast<InternalReferenceDefinition>().Single(x => x.Id == "ttms-lab");
        draft = ReferenceEditing.FromCatalogue(study, "ttms-lab", 0.08, 0.06);
        Load();
        reviewed.IsChecked = true;
        var saved = Read();
        if (saved.RadiusAngstrom != 3.65 || saved.ExpectedDAtAcquisition <= 0.0)
            throw new InvalidOperationException("El editor perdió el Rh de TTMS.");
        name.Text = "TTMS · edición comprobada";
        if (reviewed.IsChecked == true)
            throw new InvalidOperationException("Edición no invalida confirmación.");
        reviewed.IsChecked = true;
        saved = Read();
        if (saved.RadiusAngstrom != 3.65 || saved.CatalogueId != "ttms-lab")
            throw new InvalidOperationException("Editar elimina procedencia/Rh.");
    }
}
