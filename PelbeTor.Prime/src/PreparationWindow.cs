/*
 * Runs a multi-tab dialog where a user prepares calibration and mass-axis options for a study. The
 * tabs cover the solvent viscosity, the confirmation of internal reference candidates found by a
 * spectral scan, and the mass model. The dialog keeps working copies of settings in the controls;
 * ReadCalibration and Read build cloned settings from them on demand. Long operations go through
 * Run, which lets only one run at a time, disables the tabs and reports failures in the status
 * text. Finish validates the result before closing. A manual point review stored for one candidate
 * is tied to that candidate through CandidateKey, so it is reused only while the same candidate
 * stays selected.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

sealed partial class PreparationWindow : PrimeWindow
{
    readonly PrimeStudy study;
    readonly PrimeMapOptions options;
    readonly InstrumentSettings instrument;
    readonly ComboBox solvent, law, mass, responseBasis, probe, viscosityBasis;
    /// <summary>
    /// Point-selection state for shared references: sharedReference picks extraction from the
    /// original window, and selectAdmissibleReferencePoints asks for automatic point selection.
    /// </summary>
    readonly CheckBox viscosity, etaReviewed, thermal, references, identity, massReviewed, sharedReference, selectAdmissibleReferencePoints;
    /// <summary>
    /// Admission policy to reuse for automatic point selection; kept when a manual review is
    /// dropped, so the user's policy is not lost.
    /// </summary>
    ReferencePointSelectionPolicy? existingPointSelection;
    /// <summary>
    /// Extraction spec carrying a manual point choice accepted in the review dialog; it applies
    /// only while selectedCandidateKey matches the selected row.
    /// </summary>
    ReferenceExtractionSpec? reviewedPointExtraction;
    /// <summary>
    /// CandidateKey of the row the manual choice in reviewedPointExtraction belongs to; null when
    /// no manual choice is bound to a row.
    /// </summary>
    string? selectedCandidateKey;
    /// <summary>
    /// Study fingerprint baked into every CandidateKey and compared in MatchesDiagnosticStudy;
    /// being readonly, it keeps keys stable for the dialog's lifetime.
    /// </summary>
    readonly string pointReviewStudyFingerprint;
    /// <summary>
    /// Set to true only while ReviewSelectedPointsAsync sets the two point-selection checkboxes
    /// itself.
    /// </summary>
    bool pointChoiceUpdating;
    readonly TextBox target, referenceTemperature, etaA, etaT, etaSource, mediumNotes, massSource, slope, intercept;
    readonly WeighingsEditor weighings;
    readonly TextBlock mediumInfo, referenceInfo, status, activeInfo, massInfo, referenceMediumInfo, pointReviewInfo;
    readonly ReferenceDiagnosticPanel referenceDiagnostic;
    readonly PrimeReferenceDiagnosticLoader diagnosticLoader;
    readonly DataGrid candidates;
    readonly ProgressBar progress;
    readonly TabControl tabs;
    readonly StackPanel footer;
    readonly Button scanButton, confirmButton, reviewPointsButton;
    /// <summary>
    /// updating guards UpdateMedium against re-entry; busy lets only one Run action execute at a
    /// time.
    /// </summary>
    bool updating, busy;
    /// <summary>
    /// Created per Run call and disposed in its finally block; null whenever no action is running.
    /// </summary>
    CancellationTokenSource? cancellation;
    internal PreviousReferenceRampHint PreviousRampHint { get; }

    /// <summary>
    /// These tasks let callers await work that button handlers start; each starts completed, so
    /// awaiting before any click returns at once.
    /// </summary>
    internal Task DiscoveryTask { get; private set; } = Task.CompletedTask;
    internal Task ConfirmationTask { get; private set; } = Task.CompletedTask;
    internal Task PointReviewTask { get; private set; } = Task.CompletedTask;
    internal Task DiagnosticTask => diagnosticLoader.PendingTask;
    /// <summary>
    /// True only when the fingerprint, source process number and study root all agree with this
    /// dialog's study.
    /// </summary>
    internal bool MatchesDiagnosticStudy(PrimeStudy candidate) => pointReviewStudyFingerprint == candidate.Fingerprint && study.SourceProcessNumber == candidate.SourceProcessNumber && PrimeReferenceDiagnosticContext.SameStudyRoot(study.Root, candidate.Root);

    /// <summary>
    /// Read turns a combo's SelectedIndex into a position in these arrays, so index 0 of the mass
    /// combo yields "DOSY" and index 3 yields "empirical".
    /// </summary>
    static readonly string[] MassKeys = ["DOSY", "ps", "ppg", "empirical", "custom"];
    static readonly string[] ResponseKeys = ["unknown", "number", "mass", "mass_assumed"];

    /// <summary>
    /// Set only by Finish after validation succeeds; stays null if the dialog closes any other way.
    /// </summary>
    public PrimeMapOptions? Result { get; private set; }
    /// <summary>
    /// Returns the same instance that Read mutates, not a copy.
    /// </summary>
    public InstrumentSettings ResultInstrument => instrument;
    public bool Recalculate { get; private set; }

    /// <summary>
    /// Formats with 12 significant digits and invariant culture, so text written to the fields is
    /// parsed back the same way whatever the UI locale.
    /// </summary>
    static string N(double d) => d.ToString("G12", CultureInfo.InvariantCulture);
    /// <summary>
    /// Picks the Spanish text only when UiText.Language is exactly "es"; any other language gets
    /// the English text.
    /// </summary>
    static string L(string es, string en) => UiText.Language == "es" ? es : en;

    /// <summary>
    /// Builds a key from the fingerprint, catalogue id, ppm and half-width. For fingerprint "f", id
    /// "x", ppm 0.05 and width 0.02 the key is "f|x|0.05|0.02". The "R" round-trip format keeps
    /// doubles that differ slightly from producing the same key.
    /// </summary>
    string CandidateKey(ReferenceCandidate candidate) => pointReviewStudyFingerprint + "|" + candidate.CatalogueId + "|" +
        candidate.Ppm.ToString("R", CultureInfo.InvariantCulture) + "|" +
        candidate.HalfWidth.ToString("R", CultureInfo.InvariantCulture);

    void RefreshCurrentReferenceChoice()
    {
        // Re-issue the same row selection values when a pending manual choice
        // is discarded. The ordinary SelectionChanged handler also refreshes
        // identity and point-review metadata, including changed=false cases.
        var current = candidates.SelectedItem;
        // Clearing the key first makes PointReviewSpec for the re-selected row fall back to no
        // point selection instead of the discarded manual one.
        selectedCandidateKey = null;
        candidates.SelectedItem = null;
        candidates.SelectedItem = current;
        // Unchecked last, so any identity state set by the re-selection handlers is cleared as
        // well.
        identity.IsChecked = false;
    }

    /// <summary>
    /// Does nothing when no manual choice exists. Otherwise it keeps the manual evidence's policy
    /// as the automatic fallback and then drops the manual spec.
    /// </summary>
    void ClearManualPointChoice()
    {
        if (reviewedPointExtraction is null) return;
        // The ?? keeps the earlier policy if the manual selection or its evidence is null.
        existingPointSelection = reviewedPointExtraction.ManualSelection?.Evidence.Policy ?? existingPointSelection;
        reviewedPointExtraction = null;
        pointReviewInfo.Text = L("Selección manual retirada al cambiar el protocolo. Vuelva a revisar esta candidata; no se ha aplicado ningún factor.",
            "Manual selection cleared because the protocol changed. Review this candidate again; no factor has been applied.");
    }

    string DiagnosticSelection()
    {
        // With a shared reference there are three labels: an accepted manual choice (with its
        // observation count), automatic selection requested, or a full fit. Without one the label
        // names the historical protocol.
        if (sharedReference.IsChecked == true)
        {
            var manual = reviewedPointExtraction?.ManualSelection;
            return manual is null
                ? selectAdmissibleReferencePoints.IsChecked == true
                    ? L("Ventana original · selección automática solicitada (sin aplicar)", "Original window · automatic selection requested (not applied)")
                    : L("Ventana original · ajuste completo (sin selección de puntos)", "Original window · full fit (no point selection)")
                : L($"Ventana original · selección manual aceptada: {manual.SelectedExperimentIds.Length} observaciones (sin aplicar)",
                    $"Original window · accepted manual choice: {manual.SelectedExperimentIds.Length} observations (not applied)");
        }
        return L("Prime histórico (protocolo seleccionado)", "Historical Prime (selected protocol)");
    }

    static string DiagnosticSuggestion() => L("Revisar manualmente puntos y ajuste (opcional; no aplicado)", "Manually review points and fit (optional; not applied)");

    void RefreshDiagnostic()
    {
        var selection = DiagnosticSelection();
        var suggestion = DiagnosticSuggestion();
        // A rejected row can also be selected; only an empty selection clears the panel.
        if (candidates.SelectedItem is not ReferenceCandidate candidate)
        {
            diagnosticLoader.Clear(selection, suggestion,
                L("Seleccione una candidata de la tabla, aunque esté rechazada, para ver todas sus observaciones originales.",
                  "Select a table candidate, including a rejected one, to see all its original observations."),
                PreviousRampHint.Text);
            return;
        }
        // The candidate name is prefixed so the panel shows which row the description belongs to.
        selection = candidate.Candidate + " · " + selection;
        var statusContext = sharedReference.IsChecked == true
            ? L("Vista documental de la ventana original seleccionada. El estado/R² del escaneo de la tabla pertenece al ajuste histórico, no a esta selección. No se ajusta ni aplica calibración aquí.",
                "Documentary view of the selected original window. The table discovery status/R² belongs to the historical fit, not this selection. No reference is fitted or calibration applied here.")
            : L("Vista documental de la ventana Bruker original: NO es el ajuste histórico de Prime seleccionado. No se cambia el protocolo ni se aplica un factor.",
                "Documentary view of the original Bruker window: this is NOT the selected historical Prime fit. The protocol is not changed and no factor is applied.");
        // The discovery state is appended separately, because the table's status and R² come from
        // the historical fit and not from the selection shown.
        statusContext = statusContext + "\n" + L("Estado del escaneo: ", "Discovery status: ") + UiText.TranslateDisplay(candidate.State);
        // PointReviewSpec reuses a manual or stored policy only when this row's key matches
        // selectedCandidateKey.
        diagnosticLoader.Refresh(PointReviewSpec(candidate), selection, suggestion, PreviousRampHint.Text, statusContext);
    }

    async Task ReviewSelectedPointsAsync()
    {
        // Checked here as well as in Run, so a busy dialog does not even clear the diagnostic
        // panel.
        if (busy) return;
        // The panel is cleared before the dialog opens, so it never shows stale data for a choice
        // that may be about to change.
        diagnosticLoader.Clear(DiagnosticSelection(), DiagnosticSuggestion(),
            L("Revisión manual abierta; el diagnóstico no cambia la selección.", "Manual review opened; the diagnostic does not change the selection."),
            PreviousRampHint.Text);
        try
        {
            await Run(async ct =>
            {
                // Throwing inside Run sends this message to the status text through Run's general
                // catch.
                var selected = candidates.SelectedItem as ReferenceCandidate ?? throw new InvalidOperationException(L("Seleccione una candidata, aunque esté rechazada, para revisar sus puntos originales.", "Select a candidate, including a rejected one, to review its original observations."));
                var spec = PointReviewSpec(selected);
                status.Text = L("Leyendo la atenuación original y comprobando huellas; sin aplicar factores…", "Reading original attenuation and checking hashes; no factors applied…");
                // Reading the original attenuation runs off the UI thread; the token lets Cancel
                // stop it.
                var data = await Task.Run(() => RawReferenceExtraction.Inspect(study, spec, ct), ct);
                ct.ThrowIfCancellationRequested();
                // An earlier decision is offered to the dialog only when it was made for this
                // exact row; any other row starts without one.
                var existingDecision = selectedCandidateKey == CandidateKey(selected)
                    ? reviewedPointExtraction?.ManualSelection
                    : null;
                var window = new ReferencePointReviewWindow(this, selected.Candidate, data, existingDecision);
                var accepted = window.ShowDialog();
                // A dialog closed without acceptance, or without a decision, leaves every earlier
                // field untouched.
                if (accepted != true || window.Decision is null)
                {
                    status.Text = L("Revisión cancelada; selección, identidad y calibración anteriores intactas.",
                        "Review cancelled; previous selection, identity and calibration unchanged.");
                    return;
                }
                // The inspected spec is copied with the decision attached, so the stored
                // extraction matches the window actually reviewed.
                reviewedPointExtraction = data.Spec with { ManualSelection = window.Decision };
                selectedCandidateKey = CandidateKey(selected);
                // Keep the selected admission choice as metadata for the
                // manual audit trail, but do not launch an automatic fit.
                existingPointSelection = window.Decision.Evidence.Policy;
                // The flag is true only while the two checkboxes are set here. The shared
                // reference is forced on and automatic selection off, because a manual choice
                // replaces the automatic one.
                pointChoiceUpdating = true;
                sharedReference.IsChecked = true;
                selectAdmissibleReferencePoints.IsChecked = false;
                pointChoiceUpdating = false;
                // Identity must be confirmed again after every point review.
                identity.IsChecked = false;
                pointReviewInfo.Text = L("Puntos aceptados para esta candidata/rampa. Confirme identidad y Rh por separado y pulse Añadir / actualizar. No se ha aplicado ningún factor.",
                    "Points accepted for this candidate/ramp. Confirm identity and Rh separately, then choose Add / update. No factor has been applied.");
                status.Text = pointReviewInfo.Text;
            });
        }
        finally { RefreshDiagnostic(); }
    }

    /// <summary>
    /// Always returns a new spec centred on the candidate's window. It carries a point-selection
    /// policy only when the candidate owns the current manual key: first the manual evidence
    /// policy, otherwise existingPointSelection.
    /// </summary>
    ReferenceExtractionSpec? PointReviewSpec(ReferenceCandidate candidate) => new()
    {
        CenterPpm = candidate.Ppm, HalfWidthPpm = candidate.HalfWidth,
        PointSelection = selectedCandidateKey == CandidateKey(candidate)
            ? reviewedPointExtraction?.ManualSelection?.Evidence.Policy ?? existingPointSelection
            : null
    };

    static void Label(Panel p, string title, Control c) { p.Children.Add(StudioUi.Text(title)); p.Children.Add(c); }

    /// <summary>
    /// Each page goes inside a ScrollViewer that is the tab's Content; EnsureConfirmButtonVisible
    /// casts the content of tab 1 on that basis.
    /// </summary>
    StackPanel Page(string title)
    {
        var p = new StackPanel { Margin = new Thickness(14) };
        tabs.Items.Add(new TabItem { Header = title, Content = new ScrollViewer { Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        return p;
    }

    void UpdateMedium()
    {
        // The flag stops control changes made inside this method from re-entering it.
        if (updating) return;
        updating = true;
        try
        {
            // Database mode fills η from a solvent curve and locks the text fields. Reference mode
            // (basis index 0) uses one η at Tref for both acquisition and output, so etaT is
            // locked in that mode too.
            var useDatabase = viscosity.IsChecked == true;
            var referenceMode = viscosityBasis.SelectedIndex == 0;
            solvent.IsEnabled = useDatabase;
            referenceTemperature.IsEnabled = referenceMode;
            etaA.IsReadOnly = etaSource.IsReadOnly = useDatabase;
            etaT.IsReadOnly = useDatabase || referenceMode;
            etaReviewed.Content = useDatabase
                ? "Acepto la aproximación de disolvente puro/no deuterado para esta muestra"
                : "He revisado las viscosidades manuales, sus unidades y su fuente";
            if (!useDatabase)
            {
                // In manual reference mode the output η is copied from the acquisition η, because
                // the same value is used for both.
                if (referenceMode) etaT.Text = etaA.Text;
                mediumInfo.Text = "Modo manual: η en Pa·s; documente la medida. No se presume el valor precargado." + (referenceMode ? " Se usa la misma η a Tref en el patrón y Rh/Mw." : "");
                return;
            }
            // In database mode a missing curve throws, and the catch shows the message in
            // mediumInfo instead of guessing a solvent.
            if (solvent.SelectedItem is not ViscosityCurve c)
                throw new InvalidOperationException("Seleccione una curva o use viscosidad manual. No se ha adivinado un disolvente desconocido.");
            // In reference mode the curve is read at Tref. Otherwise it is read at the study
            // temperature for acquisition, and at the target temperature for output only when
            // thermal correction is on. With Tref 298.15, both fields receive c.At(298.15).
            var referenceK = referenceMode ? Dialogs.Number(referenceTemperature.Text) : study.TemperatureK;
            var eta = c.At(referenceK);
            var output = referenceMode
                ? eta
                : c.At(thermal.IsChecked == true ? Dialogs.Number(target.Text) : study.TemperatureK);
            etaA.Text = N(eta); etaT.Text = N(output); etaSource.Text = c.Source;
            mediumInfo.Text = (referenceMode
                ? $"η fija a Tref={referenceK:G6} K = {eta:G8} Pa·s ({eta * 1000:F5} cP). Se usa en el patrón y Rh/Mw.\n"
                : $"η adquirida = {N(eta)} Pa·s · η salida = {N(output)} Pa·s\n") +
                   $"{c.Name}: {c.MinimumK}–{c.MaximumK} K · log₁₀(η/cP)=A+B/T+CT+DT²\nEstimación del líquido puro; no es una medida de viscosidad de su muestra.";
        }
        catch (Exception ex) { mediumInfo.Text = ex.Message; }
        finally { updating = false; RefreshReferenceMedium(); }
    }

    (ViscosityCurve Curve, double ReferenceK, double Eta)? ReferenceProposal()
    {
        // A proposal exists only for database viscosity, reference basis and law index 0, and only
        // when the chosen curve is the one detected for the study. Otherwise the user must review
        // η explicitly.
        if (viscosity.IsChecked != true || viscosityBasis.SelectedIndex != 0 || law.SelectedIndex != 0) return null;
        var curve = solvent.SelectedItem as ViscosityCurve;
        if (curve is null || SolventViscosity.Detect(study).CurveId != curve.Id) return null;
        // Dialogs.Number may throw on bad Tref text; the callers catch it.
        var referenceK = Dialogs.Number(referenceTemperature.Text);
        return (curve, referenceK, curve.At(referenceK));
    }

    void RefreshReferenceMedium()
    {
        // Event handlers can fire while the constructor is still building controls, before
        // confirmButton is assigned.
        if (confirmButton is null) return;
        confirmButton.Content = "Añadir / actualizar candidata confirmada";
        identity.Content = "Confirmo que añadí este patrón y he revisado su identidad y región";
        try
        {
            var proposal = ReferenceProposal();
            // Three states: an unreviewed proposal (the button and identity texts then mention the
            // Tref estimate), an accepted η resolved from current settings, or no accepted
            // viscosity.
            if (etaReviewed.IsChecked != true && proposal is { } p)
            {
                referenceMediumInfo.Text = $"Propuesta: {p.Curve.Name} · η({p.ReferenceK:G6} K) = {p.Eta:G8} Pa·s. La D esperada de la tabla es una vista previa.\nConfirmar acepta esta aproximación de disolvente puro/no deuterado; no es una medida de la muestra. No se activa ningún patrón hasta confirmar.";
                confirmButton.Content = $"Confirmar patrón y usar η a {p.ReferenceK:G6} K";
                identity.Content = $"Confirmo la identidad y región del patrón; acepto la estimación η a {p.ReferenceK:G6} K indicada arriba.";
            }
            else if (etaReviewed.IsChecked == true)
            {
                var resolved = SolventViscosity.Resolve(study, ReadCalibration());
                referenceMediumInfo.Text = $"η aceptada = {resolved.ViscosityAtAcquisitionPas:G8} Pa·s · " +
                    (resolved.ViscosityReferenceTemperatureK is { } k ? $"fija a Tref={k:G6} K (aproximación)" : "a T adquirida") +
                    $".\nD esperada usa T adquirida = {study.TemperatureK:G6} K. Confirmar no cambia resultados previos; aplique y recalcule.";
            }
            else referenceMediumInfo.Text = "Falta aceptar una viscosidad. Abra Cambiar Tref / revisar viscosidad. Para medio desconocido, mezcla o entrada manual no se adivina η. Rh del patrón y viscosidad son requisitos distintos.";
        }
        catch (Exception ex) { referenceMediumInfo.Text = "Revise Tref: " + ex.Message; }
        // Placed outside the try, so the table preview is recomputed even when the Tref text could
        // not be parsed.
        RefreshExpectedPreview();
    }

    void RefreshExpectedPreview()
    {
        // Runs only once a scan has set an array as the items source.
        if (candidates.ItemsSource is not ReferenceCandidate[] source) return;
        double? radiusOverride = null;
        try
        {
            // radiusOverride holds a viscosity: the accepted η when reviewed, or else the
            // unaccepted proposal's η. Any read error is swallowed, leaving it null, so expected D
            // is cleared and no error is shown.
            radiusOverride = etaReviewed.IsChecked == true
                ? SolventViscosity.Resolve(study, ReadCalibration()).ViscosityAtAcquisitionPas
                : ReferenceProposal()?.Eta;
        }
        catch { }
        var selected = candidates.SelectedItem as ReferenceCandidate;
        var previous = identity.IsChecked == true;
        // Each row is copied with `with`, so the scan's records are not changed. ExpectedD needs
        // both a radius and a positive η; otherwise it is null.
        var rows = source.Select(r =>
        {
            var row = r with { };
            return row with { ExpectedD = r.Radius is { } rh && radiusOverride is > 0 and var eta ? Calibration.ExpectedDiffusion(rh, study.TemperatureK, eta) : null };
        }).ToArray();
        candidates.ItemsSource = rows;
        // The rows are new instances, so the selection is found again by catalogue id and ppm.
        if (selected is not null) candidates.SelectedItem = rows.FirstOrDefault(r => r.CatalogueId == selected.CatalogueId && r.Ppm == selected.Ppm);
        // Identity is captured before the rows are swapped and restored afterwards, so refreshing
        // the preview alone never changes it.
        identity.IsChecked = previous;
    }

    async Task ConfirmSelectedAsync() => await Run(async ct =>
    {
        // Transfer and local reference modes are mutually exclusive, so confirming fails while a
        // transfer is configured.
        if (options.Calibration.ReferenceFactorTransfer is not null)
            throw new InvalidOperationException(L("Quite expresamente la transferencia de la configuración futura antes de confirmar un patrón local. No se combinan ambos modos.",
                "Explicitly remove the transfer from future settings before confirming a local reference. These modes are not combined."));
        var selected = candidates.SelectedItem as ReferenceCandidate ?? throw new InvalidOperationException("Seleccione una candidata de la tabla.");
        var confirmed = identity.IsChecked == true;
        if (!confirmed) throw new InvalidOperationException("Confirme identidad y condiciones en la casilla situada sobre el botón.");
        var c = ReadCalibration();
        // Confirming an unreviewed proposal also accepts its η at Tref, so one click approves both
        // reference and viscosity.
        if (!c.ViscosityReviewed && ReferenceProposal() is { } proposal)
            c = SolventViscosity.AcceptReferenceEstimate(study, c, proposal.ReferenceK, true);
        bool sharedReferenceChosen = sharedReference.IsChecked == true;
        bool sharedReferenceSelectedByCheckbox = selectAdmissibleReferencePoints.IsChecked == true;
        // With automatic selection requested, the stored policy is used, or a default policy when
        // none is stored.
        var pointSelection = sharedReferenceSelectedByCheckbox
            ? existingPointSelection ?? new()
            : null;
        // The extraction is null without a shared reference. A manual choice is cloned only when
        // it belongs to the selected row; otherwise a fresh spec on the candidate window is built,
        // with the automatic policy or none.
        var extraction = sharedReferenceChosen
            ? reviewedPointExtraction?.ManualSelection is not null && selectedCandidateKey == CandidateKey(selected)
                ? PrimeJson.Clone(reviewedPointExtraction)
                : new() { CenterPpm = selected.Ppm, HalfWidthPpm = selected.HalfWidth, PointSelection = pointSelection }
            : null;
        // Confirm and Review run off the UI thread; nothing is stored in options until every check
        // below passes.
        var added = await Task.Run(() => ReferenceEditing.Review(study, ReferenceDiscovery.Confirm(study, selected, c, confirmed, extraction), c), ct);
        ct.ThrowIfCancellationRequested();
        var prior = c.References.FirstOrDefault(x => x.CatalogueId == added.CatalogueId);
        // Rejects another enabled reference (not the one being replaced) with the same name or an
        // overlapping window. For δ 0.00 ± 0.02 and 0.03 ± 0.02, 0.03 < 0.04, so they overlap and
        // the confirmation is refused.
        if (c.References.Any(x => !ReferenceEquals(x, prior) && x.Enabled && (x.Name == added.Name || Math.Abs(x.Ppm - added.Ppm) < x.HalfWidthPpm + added.HalfWidthPpm)))
            throw new InvalidOperationException("Ya hay otro patrón activo en esta región o con ese nombre. No se cuenta la misma señal dos veces; revíselo en Gestionar varios.");
        // Matching by catalogue id means confirming again replaces the entry instead of adding a
        // duplicate.
        if (prior is null) c.References.Add(added);
        else c.References[c.References.IndexOf(prior)] = added;
        // Confirming a reference clears any reference-free decision and turns on internal
        // references.
        c.ReferenceFreeDecision = null;
        c.UseInternalReferences = true;
        options.Calibration = c;
        // The controls are synced back from the saved settings, because accepting a proposal may
        // have changed the viscosity review state.
        mediumNotes.Text = c.ViscosityReviewNote ?? "";
        etaReviewed.IsChecked = c.ViscosityReviewed;
        references.IsChecked = true;
        identity.IsChecked = false;
        RefreshActive();
        RefreshReferenceMedium();
        status.Text = $"{added.Name}: patrón confirmado · D esperada {added.ExpectedDAtAcquisition:G6} ×10⁻⁹ m²/s. η={c.ViscosityAtAcquisitionPas:G8} Pa·s. Ahora puede aplicar y recalcular; los resultados anteriores siguen intactos.";
    });

    void RefreshMass()
    {
        // Index 0 maps to "DOSY" in MassKeys, so any higher index is a mass model; the weighings
        // editor is shown only for index 3 ("empirical").
        var reference = mass.SelectedIndex > 0;
        weighings.Visibility = mass.SelectedIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
        massReviewed.IsEnabled = massSource.IsEnabled = reference;
        massInfo.Text = reference
            ? "Masa aparente: se usará η de salida revisada y D calibrada una sola vez. La proyección y sus momentos siguen el mismo eje."
            : "D medida o calibrada en ×10⁻⁹ m²/s. Si no activa referencias, se declara SIN REFERENCIA INTERNA.";
    }

    void RefreshActive()
    {
        // Enabled references are marked ● and disabled ones ○. A reference with a radius shows Rh;
        // one without shows the stored expected D.
        var registryText = options.Calibration.References.Count == 0
            ? "Sin patrones confirmados. Detectar no los activa automáticamente."
            : string.Join("\n", options.Calibration.References.Select(r =>
                $"{(r.Enabled ? "●" : "○")} {r.Name} · δ {r.Ppm:F4} ± {r.HalfWidthPpm:F4} ppm · " +
                $"{(r.RadiusAngstrom is { } rh ? $"Rh {rh:G4} Å → D esperada a T adquirida" : $"D esperada {r.ExpectedDAtAcquisition:G6}")}"));
        // In transfer mode the transfer description comes first, and local definitions are listed
        // as kept but not applied.
        activeInfo.Text = options.Calibration.ReferenceFactorTransfer is { } transfer
            ? PelbeTor.Core.ReferenceFactorTransfer.Describe(transfer, UiText.Language) + "\n" +
                L("Definiciones locales conservadas, NO aplicadas en modo transferencia:\n",
                    "Local definitions retained, NOT applied in transfer mode:\n") + registryText
            : registryText;
    }

    async Task PrepareTransferredReferenceAsync() => await Run(async ct =>
    {
        // A null result means the workflow was cancelled, and the settings stay as they were.
        var c = await PrimeReferenceTransferWorkflow.PrepareCurrentAsync(this, study, ReadCalibration(), ct);
        ct.ThrowIfCancellationRequested();
        if (c is null) return;
        options.Calibration = c;
        // Internal references are turned off, because the transferred factor replaces them.
        references.IsChecked = false;
        identity.IsChecked = false;
        RefreshActive();
        status.Text = L("Transferencia preparada sólo para el próximo cálculo de esta rampa. Guardar parámetros no recalcula ni sustituye resultados anteriores.",
            "Transfer prepared only for this ramp's next calculation. Saving settings does not recalculate or replace prior results.");
    });

    async Task ArchiveLocalTtmsAsync() => await Run(async ct =>
    {
        var settings = ReadCalibration();
        // Exactly one enabled, reviewed reference with catalogue id "ttms-lab" is required; zero
        // or several stop the archive.
        var enabled = settings.References.Where(r => r.Enabled && r.Reviewed && r.CatalogueId == "ttms-lab").ToArray();
        if (enabled.Length != 1)
            throw new InvalidOperationException(L("Añada o revise exactamente un TTMS primario confirmado para esta rampa antes de archivarlo. No se confirma una candidata automáticamente.",
                "Add or review exactly one confirmed primary TTMS for this ramp before archiving it. A candidate is not automatically confirmed."));
        var archived = await PrimeTtmsArchiveWorkflow.ArchiveAsync(this, study, settings, enabled[0], ct);
        status.Text = archived is null
            ? L("Archivo cancelado; parámetros y resultados intactos.", "Archiving cancelled; settings and results unchanged.")
            : L("TTMS local archivado sin ILT ni mapa. Factor aún no transferido. Archivo: ", "Local TTMS archived without ILT or a map. Factor not yet transferred. Archive: ") + archived.Path;
    });

    /// <summary>
    /// Works on a clone, so options.Calibration changes only when a caller assigns the result.
    /// Dialogs.Number throws on text it cannot parse, so callers must handle errors.
    /// </summary>
    CalibrationSettings ReadCalibration()
    {
        var c = PrimeJson.Clone(options.Calibration);
        c.UseInternalReferences = references.IsChecked == true;
        c.CorrectTemperature = thermal.IsChecked == true;
        c.TargetTemperatureK = Dialogs.Number(target.Text);
        // Law index 1 selects the Stokes–Einstein viscosity law; every other index selects the
        // empirical temperature ratio.
        c.TemperatureLaw = law.SelectedIndex == 1 ? "stokes-einstein-viscosity" : "empirical-T-ratio";
        c.ViscosityReviewed = etaReviewed.IsChecked == true;
        c.ViscosityEvidence = etaSource.Text;
        // Tref is stored only for a reviewed η in reference mode; otherwise η is taken at the
        // acquisition temperature.
        c.ViscosityReferenceTemperatureK = c.ViscosityReviewed && viscosityBasis.SelectedIndex == 0 ? Dialogs.Number(referenceTemperature.Text) : null;
        // A curve id is stored only when the database is used and η has been reviewed. A reviewed
        // database η with no curve selected throws.
        c.ViscosityModel = viscosity.IsChecked == true && c.ViscosityReviewed ? (solvent.SelectedItem as ViscosityCurve)?.Id ?? throw new InvalidOperationException("Seleccione la curva de viscosidad o use un valor manual.") : null;
        // The review is tied to this study's fingerprint whenever a curve model is stored.
        c.ViscosityReviewFingerprint = c.ViscosityModel is null ? null : study.Fingerprint;
        c.ReferenceTransferTargetMediumReview = null;
        c.ViscosityReviewNote = string.IsNullOrWhiteSpace(mediumNotes.Text) ? null : mediumNotes.Text;
        c.ViscosityAtAcquisitionPas = Dialogs.Number(etaA.Text);
        c.ViscosityAtTargetPas = Dialogs.Number(etaT.Text);
        return c;
    }

    PrimeMapOptions Read()
    {
        // Builds the full options from a clone plus the current controls, with the same parse
        // errors as ReadCalibration.
        var o = PrimeJson.Clone(options);
        o.Calibration = ReadCalibration();
        // Math.Max maps an unselected combo (-1) to the first key.
        o.Mass.Model = MassKeys[Math.Max(0, mass.SelectedIndex)];
        o.Mass.ResponseBasis = ResponseKeys[Math.Max(0, responseBasis.SelectedIndex)];
        weighings.Apply(o.Mass);
        o.Mass.ApplicabilityReviewed = massReviewed.IsChecked == true;
        o.Mass.Evidence = massSource.Text;
        o.Mass.CustomSlope = Dialogs.Number(slope.Text);
        o.Mass.CustomIntercept = Dialogs.Number(intercept.Text);
        o.Mass.ViscosityConvention = "reviewed-medium";
        // Unlike the options, the shared instrument object is changed in place here.
        instrument.Probe = probe.SelectedItem?.ToString() ?? "Automática";
        return o;
    }

    async Task ScanAsync()
    {
        if (busy) return;
        await Run(async ct =>
        {
            CalibrationSettings current;
            // If the fields cannot be read, empty settings are used instead, so a scan still runs
            // with half-edited fields.
            try { current = ReadCalibration(); }
            catch { current = new(); }
            var found = await Task.Run(() => ReferenceDiscovery.Scan(study, current, ct), ct);
            ct.ThrowIfCancellationRequested();
            // Setting the items source first lets RefreshExpectedPreview find the array and fill
            // in expected D.
            candidates.ItemsSource = found;
            RefreshExpectedPreview();
            status.Text = $"{found.Length} candidatas espectrales; ninguna se ha aprobado automáticamente. Seleccione una para ver sus condiciones.";
        });
    }

    async Task CheckAsync() => await Run(async ct =>
    {
        var c = ReadCalibration();
        // Factors are computed on a worker thread and only displayed; settings stay unchanged.
        var result = await Task.Run(() => Calibration.Apply(study, c, ct), ct);
        ct.ThrowIfCancellationRequested();
        ShowFactors(result);
    });

    void ShowFactors(CalibrationResult c)
    {
        // Each reference shows measured D, expected D, final D (measured × total factor) and the
        // Rh of the final D. In transfer mode the transfer description is shown instead.
        status.Text = $"fReferencia={c.ReferenceFactor:G7} · fTemperatura={c.TemperatureFactor:G7} · total={c.TotalFactor:G7} · T salida={c.OutputTemperatureK:G7} K\n{c.ReferenceStatus}\n" +
                      (c.ReferenceFactorTransfer is { } transfer ? PelbeTor.Core.ReferenceFactorTransfer.Describe(transfer, UiText.Language) : string.Join(" · ", c.References.Select(r => $"{r.Name}: D medida={r.MeasuredD:G6}, esperada={r.ExpectedD:G6}, final={r.MeasuredD * c.TotalFactor:G6}, Rh={c.RadiusAngstrom(r.MeasuredD * c.TotalFactor):F3} Å")));
    }

    async Task Finish(bool recalculate)
    {
        // Run swallows errors, so the dialog closes only when this flag shows the whole action
        // finished.
        var completed = false;
        await Run(async ct =>
        {
            var o = Read();
            var result = await Task.Run(() => Calibration.Apply(study, o.Calibration, ct), ct);
            // Non-DOSY mass models are tried on a small throwaway D list, so configuration errors
            // come up here instead of after closing.
            if (o.Mass.Model != "DOSY")
            {
                var scratch = new DosyMapResult { MeasuredD = [.2, .5, 1, 2] };
                MassAxis.Calculate(scratch, study, result, o.Mass);
            }
            ct.ThrowIfCancellationRequested();
            // The viscosity fields in the stored calibration are resolved before Result is set.
            o.Calibration = SolventViscosity.Resolve(study, o.Calibration);
            Result = o;
            Recalculate = recalculate;
            completed = true;
        });
        if (completed) DialogResult = true;
    }

    async Task Run(Func<CancellationToken, Task> action)
    {
        // A second call while busy returns at once without running its action.
        if (busy) return;
        // Tabs are disabled while an action runs, and everything set here is undone in the finally
        // block.
        busy = true; cancellation = new(); progress.Visibility = Visibility.Visible; tabs.IsEnabled = false;
        try { await action(cancellation.Token); }
        catch (OperationCanceledException) { status.Text = "Cancelado; no se ha aplicado ningún cambio."; }
        catch (ReferencePointSelectionException ex)
        {
            // Point-selection failures show the full selection report in referenceInfo and a short
            // count of eligible b levels in status.
            var selection = ex.Selection;
            var english = UiText.Language != "es";
            referenceInfo.Text = ReferencePointSelectionReporting.Describe(selection, english);
            status.Text = english
                ? $"Reference requires review: {selection.SelectedDistinctB}/{selection.EligibleDistinctB} eligible b levels. See the reference details for full/selected R² and exclusion reasons. No calibration applied."
                : $"La referencia requiere revisión: {selection.SelectedDistinctB}/{selection.EligibleDistinctB} niveles b admisibles. Consulte los detalles de referencia para ver R² completo/seleccionado y motivos. No se ha aplicado calibración.";
        }
        catch (Exception ex) { status.Text = "Revise: " + ex.Message; }
        finally { busy = false; cancellation.Dispose(); cancellation = null; tabs.IsEnabled = true; progress.Visibility = Visibility.Collapsed; }
    }

    /// <summary>
    /// Walks the dialog through a fixed sequence and throws with a message when any expectation
    /// fails. The capture callback receives the window and a file name at each checkpoint.
    /// </summary>
    internal async Task SmokeReviewAsync(Action<Window, string> capture)
    {
        await DiscoveryTask;
        var query = Calibration.Apply(study, ReadCalibration());
        // An unaccepted viscosity estimate must leave the reference factor at 1 and no output
        // viscosity.
        if (query.OutputViscosityPas is not null || query.ReferenceFactor != 1)
            throw new InvalidOperationException("La estimación sin aceptar bloquea o altera el modo D sin referencia.");
        if (candidates.Items.Count == 0)
            throw new InvalidOperationException("No se han mostrado candidatas en el asistente.");
        capture(this, "prime-preparation-medium.png");
        tabs.SelectedIndex = 1;
        await DiscoveryTask;
        // Requires an accepted "ttms-lab" row whose expected D is shown while η is still
        // unreviewed.
        var ttms = candidates.Items.Cast<ReferenceCandidate>().FirstOrDefault(c => c.CatalogueId == "ttms-lab" && c.FitAccepted) ??
            throw new InvalidOperationException("Falta candidata TTMS en interfaz.");
        if (ttms.ExpectedD is not { } expected || expected <= 0 || etaReviewed.IsChecked == true) throw new InvalidOperationException("La tabla no distingue propuesta D/η de aprobación.");
        candidates.SelectedItem = ttms; identity.IsChecked = true;
        // Changing Tref must recompute the preview with the curve at 298.15 K (relative error
        // within 1e-12) and must clear the identity confirmation.
        referenceTemperature.Text = "298.15";
        if ((candidates.SelectedItem as ReferenceCandidate)?.ExpectedD is not { } afterRetarget || Math.Abs(afterRetarget / Calibration.ExpectedDiffusion(3.65, study.TemperatureK, SolventViscosity.Get("Chloroform").At(298.15)) - 1) > 1e-12 || identity.IsChecked == true || etaReviewed.IsChecked == true)
            throw new InvalidOperationException("Cambiar Tref no actualiza D previa / invalida la confirmación.");
        referenceTemperature.Text = "293";
        ttms = (ReferenceCandidate)candidates.SelectedItem; candidates.SelectedItem = ttms;
        capture(this, "prime-reference-viscosity-proposal.png");
        EnsureConfirmButtonVisible();
        // The first click, without identity confirmation, must approve nothing; the second click,
        // with identity, must store η at Tref 293 and exactly one reference.
        confirmButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await ConfirmationTask;
        if (etaReviewed.IsChecked == true || options.Calibration.References.Count != 0) throw new InvalidOperationException("Se ha aprobado η o el patrón sin confirmar identidad.");
        identity.IsChecked = true; confirmButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await ConfirmationTask;
        var checkedSettings = ReadCalibration();
        if (!checkedSettings.ViscosityReviewed || checkedSettings.ViscosityReferenceTemperatureK != 293 ||
            checkedSettings.References.Count != 1 || !checkedSettings.UseInternalReferences)
            throw new InvalidOperationException("El botón no resuelve la aceptación conjunta η(Tref) / patrón: " + status.Text);
        // The accepted η must equal the chloroform curve at 293 K within a relative error of
        // 1e-10.
        if (Math.Abs(checkedSettings.ViscosityAtAcquisitionPas / SolventViscosity.Get("Chloroform").At(293) - 1) > 1e-10)
            throw new InvalidOperationException("La viscosidad confirmada no usa Tref=293 K.");
        await CheckAsync();
        if (!status.Text.Contains("fReferencia=", StringComparison.Ordinal)) throw new InvalidOperationException("El botón comprobar no generó factores: " + status.Text);
        capture(this, "prime-preparation-references.png");
        EnsureConfirmButtonVisible();
        tabs.SelectedIndex = 2;
        mass.SelectedIndex = 1; massReviewed.IsChecked = true; massSource.Text = "Synthetic UI test of documented CDCl3 293 K applicability";
        var mwSettings = Read();
        var mwResult = new DosyMapResult { MeasuredD = [.3, .5, 1] };
        MassAxis.Calculate(mwResult, study, Calibration.Apply(study, mwSettings.Calibration), mwSettings.Mass);
        capture(this, "prime-preparation-zentetix.png");
        // A Tref of 1000 K with η marked reviewed must give a status containing "fuera".
        tabs.SelectedIndex = 0; referenceTemperature.Text = "1000"; etaReviewed.IsChecked = true;
        await CheckAsync();
        if (!status.Text.Contains("fuera", StringComparison.Ordinal)) throw new InvalidOperationException("No se muestra rechazo de extrapolación.");
    }

    void EnsureConfirmButtonVisible()
    {
        // Tab 1's content is the ScrollViewer built by Page, so the button's bounds are converted
        // into that scroller's coordinates.
        var scroller = (ScrollViewer)((TabItem)tabs.Items[1]).Content;
        var bounds = confirmButton.TransformToAncestor(scroller).TransformBounds(new Rect(new Point(), confirmButton.RenderSize));
        // Throws if the button is disabled or lies outside the visible height of the scroller.
        if (!confirmButton.IsEnabled || bounds.Top < 0 || bounds.Bottom > scroller.ActualHeight)
            throw new InvalidOperationException("El botón de confirmar no queda accesible en la vista inicial de referencias.");
    }
}
