/*
 * Builds the preparation dialog in one constructor: each control is seeded from the cloned
 * calibration and mass options, the instrument settings and the study, then placed on four pages,
 * with a footer for checking factors, saving and cancelling. Handlers are wired after layout;
 * edits to solvent, viscosity source, viscosity basis or Tref withdraw the η acceptance and
 * identity confirmation, while target, thermal correction and law only refresh the medium summary.
 * Candidate, confirmation and point-review work is started as tasks kept in properties, and busy
 * work blocks closing. After the initial refreshes, the requested page is selected and a candidate
 * scan starts at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

// The dialog's pages (medium and temperature, internal standards, ZenteTix mass axis, probe), the
// footer actions and the wiring of the handlers above. Everything edits the cloned options; the
// caller receives Result only after Finish.
sealed partial class PreparationWindow
{
    public PreparationWindow(Window owner, PrimeStudy study, PrimeMapOptions options, InstrumentSettings instrument, int page)
    {
        Owner = owner; this.study = study; this.options = PrimeJson.Clone(options); this.instrument = instrument;
        // The study fingerprint is recorded when the dialog opens, before any edit.
        pointReviewStudyFingerprint = study.Fingerprint;
        PreviousRampHint = PrimeReferenceDiagnosticContext.ForOwner(owner, study);
        Title = L("Prime · preparar DOSY / ZenteTix", "Prime · prepare DOSY / ZenteTix");
        Width = 1100; Height = 860; MinWidth = 860; MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var c = this.options.Calibration;

        solvent = new ComboBox { ItemsSource = SolventViscosity.Curves, DisplayMemberPath = "Name" };
        // A stored viscosity model wins; when it is null the curve detected from the study is
        // used, and if no curve has that id FirstOrDefault leaves the solvent unselected.
        solvent.SelectedItem = SolventViscosity.Curves.FirstOrDefault(v => v.Id == (c.ViscosityModel ?? SolventViscosity.Detect(study).CurveId));
        law = new ComboBox { ItemsSource = new[] { L("Relación empírica de T", "Empirical T ratio"), L("Stokes–Einstein con viscosidad", "Stokes–Einstein with viscosity") } };
        // Only the exact value "stokes-einstein-viscosity" selects the viscosity law; any other
        // value, null included, opens on the empirical T ratio.
        law.SelectedIndex = c.TemperatureLaw == "stokes-einstein-viscosity" ? 1 : 0;
        viscosityBasis = new ComboBox { ItemsSource = new[] { L("η fija a Tref", "η fixed at Tref"), L("η a la temperatura adquirida", "η at the acquisition temperature") } };
        // Index 1 needs both a reviewed viscosity and no stored reference temperature; for
        // example, reviewed with Tref stored opens on "η fixed at Tref".
        viscosityBasis.SelectedIndex = c.ViscosityReviewed && c.ViscosityReferenceTemperatureK is null ? 1 : 0;
        mass = new ComboBox { ItemsSource = new[] { "DOSY · D", "ZenteTix · PS", "ZenteTix · PPG", "ZenteTix · empírica (C)", "ZenteTix · personalizada" } };
        // An unknown mass model gives IndexOf -1, which Math.Max turns into the first entry, "DOSY
        // · D"; the response basis below falls back to the first entry the same way.
        mass.SelectedIndex = Math.Max(0, Array.IndexOf(MassKeys, this.options.Mass.Model));
        responseBasis = new ComboBox { ItemsSource = new[] { L("Desconocida", "Unknown"), L("Número", "Number"), L("Masa", "Mass"), L("Masa supuesta", "Assumed mass") } };
        responseBasis.SelectedIndex = Math.Max(0, Array.IndexOf(ResponseKeys, this.options.Mass.ResponseBasis));
        probe = new ComboBox { ItemsSource = new[] { "Automática", "TBO", "BBO / BBFO", "TXI / TBI", "CryoProbe", "HR-MAS", "Microsonda", "Otra (ver notas)" } };
        // A probe value not among the items is shown as "Otra (ver notas)".
        probe.SelectedItem = probe.Items.Contains(instrument.Probe) ? instrument.Probe : "Otra (ver notas)";

        // Unchecked only when the viscosity was reviewed and no database model is stored; every
        // other combination starts checked.
        viscosity = new CheckBox { Content = L("Viscosidad de la base de datos de disolventes", "Viscosity from the solvent database"), IsChecked = c.ViscosityModel is not null || !c.ViscosityReviewed };
        etaReviewed = new CheckBox { IsChecked = c.ViscosityReviewed };
        thermal = new CheckBox { Content = L("Corregir a la temperatura de salida", "Correct to the output temperature"), IsChecked = c.CorrectTemperature };
        references = new CheckBox { Content = L("Usar patrones internos confirmados", "Use confirmed internal standards"), IsChecked = c.UseInternalReferences };
        identity = new CheckBox();
        massReviewed = new CheckBox { Content = L("He revisado que la curva se aplica a esta muestra", "I reviewed that the curve applies to this sample"), IsChecked = this.options.Mass.ApplicabilityReviewed };
        sharedReference = new CheckBox { Content = L("Ajustar sobre la ventana original", "Fit on the original window") };
        selectAdmissibleReferencePoints = new CheckBox { Content = L("Seleccionar automáticamente los puntos admisibles", "Automatically select admissible points") };

        target = new TextBox { Text = N(c.TargetTemperatureK) };
        // Without a stored reference temperature, Tref starts at the study's acquisition
        // temperature.
        referenceTemperature = new TextBox { Text = N(c.ViscosityReferenceTemperatureK ?? study.TemperatureK) };
        etaA = new TextBox { Text = N(c.ViscosityAtAcquisitionPas) };
        etaT = new TextBox { Text = N(c.ViscosityAtTargetPas) };
        etaSource = new TextBox { Text = c.ViscosityEvidence };
        mediumNotes = new TextBox { Text = c.ViscosityReviewNote ?? "", AcceptsReturn = true, MinHeight = 44, TextWrapping = TextWrapping.Wrap };
        massSource = new TextBox { Text = this.options.Mass.Evidence };
        // Missing custom slope and intercept are shown as 0.
        slope = new TextBox { Text = N(this.options.Mass.CustomSlope ?? 0) };
        intercept = new TextBox { Text = N(this.options.Mass.CustomIntercept ?? 0) };
        weighings = new WeighingsEditor(study, this.options.Mass);

        TextBlock info() => new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
        mediumInfo = info(); referenceInfo = info(); status = info(); activeInfo = info(); massInfo = info(); referenceMediumInfo = info(); pointReviewInfo = info();
        referenceDiagnostic = new ReferenceDiagnosticPanel { MinHeight = 220 };
        diagnosticLoader = new PrimeReferenceDiagnosticLoader(study, referenceDiagnostic);
        candidates = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, MaxHeight = 240 };
        // Headers are translated through UiText.T, and a null format shows the bound value without
        // formatting.
        foreach (var (header, path, format) in new[] { ("Candidata", "Candidate", (string?)null), ("δ ppm", "Ppm", "F4"), ("± ppm", "HalfWidth", "F4"), ("D esperada", "ExpectedD", "G5"), ("Estado", "State", null) })
            candidates.Columns.Add(new DataGridTextColumn { Header = UiText.T(header), Binding = new Binding(path) { StringFormat = format } });
        progress = new ProgressBar { IsIndeterminate = true, Height = 6, Visibility = Visibility.Collapsed };
        tabs = new TabControl();
        footer = new StackPanel();
        scanButton = new Button { Content = L("Detectar candidatas", "Detect candidates") };
        confirmButton = new Button();
        confirmButton.SetResourceReference(StyleProperty, "Primary");
        reviewPointsButton = new Button { Content = L("Revisar puntos originales…", "Review original points…") };

        var medium = Page(L("Medio y temperatura", "Medium and temperature"));
        medium.Children.Add(viscosity);
        Label(medium, L("Disolvente (curva de viscosidad)", "Solvent (viscosity curve)"), solvent);
        Label(medium, L("Base de la viscosidad", "Viscosity basis"), viscosityBasis);
        Label(medium, "Tref / K", referenceTemperature);
        Label(medium, L("η a T adquirida / Pa·s", "η at acquisition T / Pa·s"), etaA);
        Label(medium, L("η a T de salida / Pa·s", "η at output T / Pa·s"), etaT);
        Label(medium, L("Fuente de η", "η source"), etaSource);
        medium.Children.Add(mediumInfo);
        medium.Children.Add(thermal);
        Label(medium, L("Temperatura de salida / K", "Output temperature / K"), target);
        Label(medium, L("Ley de temperatura", "Temperature law"), law);
        medium.Children.Add(etaReviewed);
        Label(medium, L("Notas de la revisión del medio", "Medium review notes"), mediumNotes);

        var standards = Page(L("Patrones internos", "Internal standards"));
        standards.Children.Add(references);
        standards.Children.Add(new WrapPanel { Children = { scanButton, reviewPointsButton } });
        standards.Children.Add(candidates);
        standards.Children.Add(referenceInfo);
        standards.Children.Add(referenceMediumInfo);
        standards.Children.Add(sharedReference);
        standards.Children.Add(selectAdmissibleReferencePoints);
        standards.Children.Add(pointReviewInfo);
        standards.Children.Add(identity);
        standards.Children.Add(confirmButton);
        standards.Children.Add(new WrapPanel
        {
            Children =
            {
                StudioUi.Action(L("Transferir factor de otra rampa…", "Transfer factor from another ramp…"), () => _ = PrepareTransferredReferenceAsync()),
                StudioUi.Action(L("Archivar TTMS local…", "Archive local TTMS…"), () => _ = ArchiveLocalTtmsAsync()),
            }
        });
        standards.Children.Add(activeInfo);
        standards.Children.Add(referenceDiagnostic);

        var zentetix = Page(L("ZenteTix · masa aparente", "ZenteTix · apparent mass"));
        Label(zentetix, L("Eje", "Axis"), mass);
        Label(zentetix, L("Base de la respuesta", "Response basis"), responseBasis);
        zentetix.Children.Add(weighings);
        zentetix.Children.Add(massReviewed);
        Label(zentetix, L("Fuente de la curva", "Curve source"), massSource);
        Label(zentetix, L("Pendiente (personalizada)", "Slope (custom)"), slope);
        Label(zentetix, L("Intercepto (personalizada)", "Intercept (custom)"), intercept);
        zentetix.Children.Add(massInfo);

        var instrumentPage = Page(L("Sonda", "Probe"));
        Label(instrumentPage, L("Sonda", "Probe"), probe);

        // One button serves two roles: while busy it cancels the running operation, otherwise it
        // closes the dialog.
        var cancelButton = StudioUi.Action(L("Cancelar", "Cancel"), () => { if (busy) cancellation?.Cancel(); else Close(); });
        footer.Children.Add(progress);
        footer.Children.Add(status);
        footer.Children.Add(new WrapPanel
        {
            Children =
            {
                StudioUi.Action(L("Comprobar factores", "Check factors"), () => _ = CheckAsync()),
                StudioUi.Action(L("Guardar parámetros", "Save settings"), () => _ = Finish(false)),
                StudioUi.Action(L("Guardar y recalcular", "Save and recalculate"), () => _ = Finish(true), primary: true),
                cancelButton,
            }
        });
        // The footer is added before tabs, so the tabs fill whatever height the docked footer
        // leaves.
        DockPanel.SetDock(footer, Dock.Bottom);
        Content = new DockPanel { Margin = new Thickness(16), Children = { footer, tabs } };

        // A changed Tref or medium withdraws the η acceptance and the identity confirmation, so
        // nothing accepted for one medium is reused for another.
        void mediumEdited() { if (updating) return; etaReviewed.IsChecked = false; identity.IsChecked = false; UpdateMedium(); }
        // Viscosity source, solvent, basis and Tref withdraw acceptance through mediumEdited; the
        // updating flag stops this during programmatic refreshes.
        viscosity.Click += (_, _) => mediumEdited();
        solvent.SelectionChanged += (_, _) => mediumEdited();
        viscosityBasis.SelectionChanged += (_, _) => mediumEdited();
        referenceTemperature.TextChanged += (_, _) => mediumEdited();
        // Target, thermal correction and law refresh the summary without withdrawing any
        // acceptance.
        target.TextChanged += (_, _) => UpdateMedium();
        thermal.Click += (_, _) => UpdateMedium();
        law.SelectionChanged += (_, _) => UpdateMedium();
        // η at acquisition and its review flag only affect the reference medium summary.
        etaA.TextChanged += (_, _) => RefreshReferenceMedium();
        etaReviewed.Click += (_, _) => RefreshReferenceMedium();
        mass.SelectionChanged += (_, _) => RefreshMass();
        candidates.SelectionChanged += (_, _) =>
        {
            // Any change of candidate clears the identity confirmation, so a confirmation never
            // carries over to another candidate.
            identity.IsChecked = false;
            // The notice appears only when a manual point choice was accepted and the newly
            // selected candidate's key differs from it.
            if (candidates.SelectedItem is ReferenceCandidate candidate && selectedCandidateKey is not null && selectedCandidateKey != CandidateKey(candidate))
                pointReviewInfo.Text = L("La selección manual aceptada pertenece a otra candidata; ésta usa el ajuste de su ventana.",
                    "The accepted manual choice belongs to another candidate; this one uses its window fit.");
            RefreshDiagnostic();
        };
        // pointChoiceUpdating keeps programmatic checkbox changes from clearing the manual choice;
        // a user toggle of either fitting option drops it.
        void protocolChanged() { if (pointChoiceUpdating) return; ClearManualPointChoice(); RefreshDiagnostic(); }
        sharedReference.Click += (_, _) => protocolChanged();
        selectAdmissibleReferencePoints.Click += (_, _) => protocolChanged();
        // Scan, confirmation and point review start without being awaited; their tasks are kept in
        // DiscoveryTask, ConfirmationTask and PointReviewTask.
        scanButton.Click += (_, _) => DiscoveryTask = ScanAsync();
        confirmButton.Click += (_, _) => ConfirmationTask = ConfirmSelectedAsync();
        reviewPointsButton.Click += (_, _) => PointReviewTask = ReviewSelectedPointsAsync();
        // Closing while busy is refused and the running operation cancelled.
        Closing += (_, e) => { if (busy) { e.Cancel = true; cancellation?.Cancel(); } };
        // The diagnostic loader is disposed only once the dialog has closed.
        Closed += (_, _) => diagnosticLoader.Dispose();

        // The initial refreshes fill the info texts and diagnostic before the first page is shown.
        UpdateMedium();
        RefreshMass();
        RefreshActive();
        RefreshDiagnostic();
        // The requested page is clamped to the tab range, so an out-of-range value opens the first
        // or last tab.
        tabs.SelectedIndex = Math.Clamp(page, 0, tabs.Items.Count - 1);
        // Candidate detection starts as soon as the dialog is built, without waiting for the user.
        DiscoveryTask = ScanAsync();
    }
}
