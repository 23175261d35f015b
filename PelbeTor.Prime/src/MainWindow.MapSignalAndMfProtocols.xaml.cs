/*
 * Handles several main-window jobs: opening a local-signal review on the current map, guarding
 * when background map results may be published, building the zoom menu, managing the MF protocol
 * picker, saving and loading preferences, and caching a catalogue scan per study. The local-signal
 * path records the study fingerprint, the options hash, the recovery revision and the map instance
 * when the review opens. Its callbacks check these again before accepting a review, so a review
 * built on old state is refused. MapPublication snapshots work the same way: progress and results
 * are dropped once session, map, revision or fingerprint no longer match. The MF controls keep a
 * cloned option snapshot, which RestoreMfV22 fills and ApplyMfV22 copies into the options being
 * calculated.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using PelbeTor.Core;
using AppText = PelbeTor.Core.UiText;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
namespace PelbeTor.Prime.App;

public partial class MainWindow : Window
{
    private void OpenMapLocalSignal(int? requested = null)
    {
        // While busy, the method returns silently instead of throwing.
        if (busy)
            return;
        var map = session.Map ?? throw new InvalidOperationException("Calcule o abra un mapa primero.");
        var source = PrimeJson.Clone(Study);
        // A map computed from another acquisition is refused, because its columns and ppm values
        // would not describe this study's data.
        if (map.StudyFingerprint != source.Fingerprint)
            throw new InvalidOperationException("The local map belongs to a different acquisition; reopen its saved context.");
        // These four values form the staleness key that both callbacks below check before changing
        // the session.
        var context = source.Fingerprint;
        var originalHash = PrimeOriginalContentHash(source);
        var optionsHash = PrimeJson.Hash(session.Options);
        var revision = recoveryRevision;
        // An explicit requested index wins. Otherwise the method picks the column whose ppm is
        // closest to the selected ppm, or to the first ppm when nothing is selected, which yields
        // column 0. Example: ppm [1.0, 2.0, 3.0] with selected 2.4 gives distances 1.4, 0.6 and
        // 0.6 apart from column 1 at 0.4, so column 1 is chosen.
        var nearest = requested ?? Enumerable.Range(0, map.Raw.Ppm.Length)
            .MinBy(j => Math.Abs(map.Raw.Ppm[j] - (selected ?? map.Raw.Ppm[0])));
        // A column is flagged when any enabled, reviewed calibration reference lies within its
        // half width, inclusive. Example: a reference at 4.70 with half width 0.05 flags a column
        // at 4.74, since 0.04 ≤ 0.05.
        var reviewed = map.Raw.Ppm.Select(ppm => map.Options.Calibration.References
            .Any(r => r.Enabled && r.Reviewed && Math.Abs(r.Ppm - ppm) <= r.HalfWidthPpm)).ToArray();
        // The DOSY model passes no axis and no converter, so the window stays in diffusion values.
        // Other models divide each value by TotalFactor before MassAxis.Calculate. The response
        // basis falls back to "mass_assumed" without a molecular distribution contract and to
        // "unknown" with one.
        new PelbeTor.SharedUI.LocalSignalWindow(this, map.Raw, nearest, localSignals,
            map.Options.Mass.Model == "DOSY" ? null : map.Axis,
            map.Calibration.OutputViscosityPas, map.Calibration.OutputTemperatureK, reviewed,
            map.Options.Mass.Model == "DOSY" ? null : values => MassAxis.Calculate(
                new DosyMapResult { MeasuredD = values.Select(v => v / map.Calibration.TotalFactor).ToArray() },
                source, map.Calibration, map.Options.Mass),
            map.Options.Mass.ResponseBasis ?? (map.MolecularDistributionContract == null ? "mass_assumed" : "unknown"),
            context, review =>
            {
                // ReferenceEquals means a recomputed map counts as changed even if its content is
                // equal. Any mismatch throws, so nothing is accepted.
                if (revision != recoveryRevision || Study.Fingerprint != context ||
                    PrimeJson.Hash(session.Options) != optionsHash || !ReferenceEquals(session.Map, map))
                    throw new InvalidOperationException("The local map, acquisition or scientific parameters changed; reopen this review.");
                AcceptScientificReview(review, context, separateRaw: false);
            },
            (_, ct) => source.VerifyOriginalsAsync(ct),
            originalHash.Length == 64 ? originalHash : null,
            RetainExchangeReference,
            () => OpenScientificReviewHistory("map-local"),
            index => AppliedMapLocalReviewSummary(context, originalHash, map.Raw, index),
            synthetic: source.Synthetic,
            reviews: () => session.ScientificReviews,
            applications: () => session.ScientificReviewApplications,
            retainResearch: review =>
            {
                // Research retention uses the same staleness guard as acceptance, so an
                // experimental review cannot be kept after the map or parameters change.
                if (revision != recoveryRevision || Study.Fingerprint != context ||
                    PrimeJson.Hash(session.Options) != optionsHash || !ReferenceEquals(session.Map, map))
                    throw new InvalidOperationException("The local map, acquisition or parameters changed; reopen this research review.");
                RetainExperimentalScientificReview(review, context);
            }).Show();
    }
    private string AppliedMapLocalReviewSummary(string context, string originalHash, DosyMapResult map, int column)
    {
        var ids = ScientificWorkflowAdvice.ExactMapSupplements(
            session.ScientificReviews, session.ScientificReviewApplications, context, originalHash, map, column)
            .Select(a => a.ReviewId).ToArray();
        // An empty string means no supplement applies to this column. Otherwise the result is a
        // localized prefix followed by comma-joined review ids.
        return ids.Length == 0 ? ""
            : (UiText.Language == "es"
                ? "Suplementos aplicados explícitamente a esta señal local, sin cambiar el mapa global: "
                : "Supplements explicitly applied to this local signal, without changing the global map: ")
              + string.Join(", ", ids);
    }
    private async Task SmokeLogFitAsync(string folder)
    {
        // Every later expectation depends on this saved session, including the 23-row and
        // 21-selected counts.
        var loaded = await PrimeJson.ReadAsync<PrimeSession>(
            @"C:\Users\beldavo\Documents\PelbeTor Prime Results\Calibracion_20260929_084154_43b4f1\calibrado.prime.json");
        var source = loaded.Study;
        // This hash is taken before any UI action and compared at the end, to show the actions did
        // not mutate the source observations.
        var sourceHash = PrimeJson.Hash(source);
        // The theme in use is saved so the finally block can restore it after the test forces
        // light and then dark.
        var theme = PrimeTheme.IsDark;
        var checks = new List<string>();
        // Each check records a ✓ or ✗ line and throws on failure, so the first failure aborts the
        // run. The results file is written only after every check passes.
        void ok(bool value, string name)
        {
            checks.Add((value ? "[✓] " : "[✗] ") + name);
            if (!value)
                throw new InvalidOperationException($"Smoke check failed: {name}");
        }
        var peak = Signals.LocalMaximum(source, 4.4182, 0.015);
        // The window is placed far off-screen, not activated and kept out of the taskbar, so it
        // can be laid out and captured without showing up for the user.
        var window = new PeakAnalysisWindow(this, source, peak, 0.04, loaded.Options,
            DistributionAnalysis.Defaults(), (_, _) => { }, _ => { })
        { ShowInTaskbar = false, ShowActivated = false, WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -10000, Top = -10000 };
        try
        {
            PrimeTheme.Apply(false);
            window.Show();
            window.UpdateLayout();
            // This check runs before any calculation: the initial fit must be in snr mode with a
            // minimum S/N of 5, and must hold 23 points and a 23-row baseline.
            ok(window.LinearPanel.Fit is { Mode: "snr" } autoDiagnostic && autoDiagnostic.NoiseSelection is { MinimumSnr: 5 }
               && autoDiagnostic.Points.Length == 23 && autoDiagnostic.Baseline?.Count == 23,
                "S/N diagnostic opens before inversion with all original rows and the unfiltered comparison");
            foreach (var method in new[] { "train", "tikhonov", "maxent" })
            {
                window.ChooseMethod(method);
                // Raising Click runs the same handler as a user click. Awaiting PendingCalculation
                // makes sure the result exists before the checks read it.
                window.CalculateButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await window.PendingCalculation;
                ok(window.DistributionResult?.Converged == true, method + " visible button produces converged real-point result");
                ok(window.DistributionChart.Curves.Length == 1
                   && window.DistributionChart.Curves[0].Y.Any(v => v > 0), method + " distribution curve visible");
                if (method == "maxent")
                    CaptureWindow(window, Path.Combine(folder, "point-maxent-light.png"));
            }
            window.ShowLinear();
            CaptureWindow(window, Path.Combine(folder, "linear-all-light.png"));
            var initialR2 = window.LinearPanel.Fit.Baseline.R2;
            window.LinearPanel.Optimize();
            // Optimization must not lower R2 below the baseline and may exclude at most 4 points.
            ok(window.LinearPanel.Fit.Selected.R2 >= initialR2 &&
               window.LinearPanel.Fit.Points.Count(p => !p.Included) <= 4,
                "auto R2 updates plot with bounded exclusions");
            ok(window.LinearPanel.Chart.Curves.Any(c => c.Label == "Excluidos"), "excluded points remain plotted");
            PrimeTheme.Apply(true);
            CaptureWindow(window, Path.Combine(folder, "linear-auto-dark.png"));
            // Excluding indices 2 and 4 switches to manual mode and leaves 21 of the 23 points
            // selected.
            window.LinearPanel.SetExcluded([2, 4]);
            ok(window.LinearPanel.Fit.Mode == "manual" && window.LinearPanel.Fit.Selected.Count == 21,
                "manual subset recomputes linear statistics");
            // The fit is hashed before the method switch, so equality afterwards shows that the
            // inversion method does not touch the linear selection.
            var selection = PrimeJson.Hash(window.LinearPanel.Fit);
            window.ChooseMethod("train");
            ok(selection == PrimeJson.Hash(window.LinearPanel.Fit),
                "changing inversion method preserves linear selection");
            ok(sourceHash == PrimeJson.Hash(source), "all UI actions preserve source observations");
            await PrimeJson.SaveAsync(Path.Combine(folder, "linear-ui.json"), new { complete = true, checks = checks.Count, items = checks, failed = false });
        }
        finally
        {
            // This cleanup runs even when a check throws, so the hidden window is closed and the
            // user's theme comes back.
            window.Close();
            PrimeTheme.Apply(theme);
        }
    }
    /// <summary>
    /// Snapshots the session, map, revision and fingerprint with the token, before work whose
    /// result may later need publishing.
    /// </summary>
    private MapPublication CaptureMapPublication(CancellationToken token)
        => new(session, session.Map, recoveryRevision, Study.Fingerprint, token);
    /// <summary>
    /// Session and map are compared by identity, so replacing either with equal content still makes
    /// the publication stale. A missing study also makes it stale.
    /// </summary>
    private bool IsMapPublicationCurrent(MapPublication publication)
        => !publication.Token.IsCancellationRequested
           && ReferenceEquals(session, publication.Source)
           && ReferenceEquals(session.Map, publication.Map)
           && recoveryRevision == publication.Revision
           && session.Study is not null
           && session.Study.Fingerprint == publication.AcquisitionFingerprint;
    /// <summary>
    /// Progress&lt;T&gt; runs its handler on the synchronization context that was current when it
    /// was created. The currency check therefore runs when each message is delivered, not when it
    /// is reported.
    /// </summary>
    private IProgress<string> MapPublicationProgress(MapPublication publication, Action<string> publish)
        => new Progress<string>(message =>
        {
            if (IsMapPublicationCurrent(publication))
                publish(message);
        });
    private void EnsureMapPublication(MapPublication publication)
    {
        // A cancelled token raises its own exception first. Staleness then raises
        // OperationCanceledException tied to the same token, so callers handle both the same way.
        publication.Token.ThrowIfCancellationRequested();
        if (!IsMapPublicationCurrent(publication))
            throw new OperationCanceledException("The Prime study or window generation changed; the completed worker result was not published.", publication.Token);
    }
    /// <summary>
    /// The menu is rebuilt on each click, so every enabled and checked state reflects the current
    /// plot. The ppm zoom needs only a loaded study; the zooms on both axes and on D/M also need an
    /// active map.
    /// </summary>
    private void MapZoom_Click(object sender, RoutedEventArgs e)
    {
        var es = UiText.Language == "es";
        var menu = new ContextMenu { PlacementTarget = MapZoomButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        var loaded = session.Study is not null;
        MenuItem item(string text, Action action, bool enabled)
        {
            var control = new MenuItem { Header = text, IsEnabled = enabled };
            control.Click += (_, _) => action();
            return control;
        }
        var rectangle = new MenuItem { Header = es ? "Seleccionar región con el ratón" : "Select a region with the mouse",
            IsEnabled = loaded, IsCheckable = true, IsChecked = Plot.RegionTool,
            InputGestureText = "Shift + ↘" };
        // The region tool is toggled only when the plot allows it; otherwise the click does
        // nothing.
        rectangle.Click += (_, _) => { if (Plot.CanActivateRegionTool) Plot.ArmRegion(!Plot.RegionTool); };
        menu.Items.Add(rectangle);
        foreach (var (header, axes, enabled) in new[] {
            (es ? "Ambos ejes" : "Both axes", PrimeZoomAxes.Both, loaded && Plot.ActiveMap is not null),
            ("δ (ppm)", PrimeZoomAxes.Ppm, loaded),
            ("D / M", PrimeZoomAxes.Q, loaded && Plot.ActiveMap is not null) })
        {
            var group = new MenuItem { Header = header, IsEnabled = enabled };
            // Every zoom disarms the region tool before zooming around the centre on the chosen
            // axes.
            void ZoomGroup(double factor) { Plot.ArmRegion(false); Plot.CenterZoom(factor, axes); }
            group.Items.Add(item((es ? "Ampliar" : "Zoom in") + "  ×1.25", () => ZoomGroup(1.25), true));
            group.Items.Add(item((es ? "Reducir" : "Zoom out") + "  ×0.80", () => ZoomGroup(0.80), true));
            menu.Items.Add(group);
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(item((es ? "Volver al encuadre anterior" : "Previous view") + "   ⌫",
            () => { Plot.ArmRegion(false); Plot.BackZoom(); }, Plot.CanBack));
        menu.Items.Add(item((es ? "Restaurar rango completo" : "Restore full range") + "   Home",
            Plot.FullRange, loaded));
        // This item is disabled on purpose and serves only as a usage hint.
        var hint = new MenuItem { Header = es
            ? "Rueda: zoom al cursor · espectro: ppm · lateral: D/M"
            : "Wheel: zoom at cursor · spectrum: ppm · side: D/M", IsEnabled = false };
        menu.Items.Add(hint);
        menu.IsOpen = true;
    }
    private void InitializeMfProtocols()
    {
        mfV22Editor.SetResourceReference(StyleProperty, typeof(Expander));
        MfV22EditorHost.Content = mfV22Editor;
        // Any edit in the v2.2 editor refreshes the recipe summary immediately.
        mfV22Editor.Edited += (_, _) => UpdateAlgorithmRecipeInfo();
        RefreshMfProtocolLanguage();
    }
    /// <summary>
    /// The property throws ArgumentException when nothing is selected, so reading it also validates
    /// that a protocol was chosen explicitly.
    /// </summary>
    private string SelectedMfProtocol =>
        (MfProtocol.SelectedItem as ComboBoxItem)?.Tag?.ToString() ??
        throw new ArgumentException(UiText.Language == "es"
            ? "Seleccione un protocolo MF explícito. signed-v2.2 sólo corresponde a TRAIn-MF."
            : "Select an explicit MF protocol. signed-v2.2 applies only to TRAIn-MF.");
    private void SelectMfProtocol(string id)
    {
        // Single throws when no item or more than one item carries the id, so an unknown protocol
        // id fails instead of leaving the old selection.
        MfProtocol.SelectedItem = MfProtocol.Items.Cast<ComboBoxItem>()
            .Single(item => item.Tag?.ToString() == id);
    }
    private void MfProtocol_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Changes are ignored before the window is ready and during loading or language refresh,
        // so selections set from code do not run this logic.
        if (!ready || loading || languageLoading)
            return;
        var current = (MfProtocol.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        if (lastMfProtocolId == "signed-v2.2" && current != "signed-v2.2")
        {
            // The editor's values are written into the snapshot when signed-v2.2 is left, keeping
            // those edits. Invalid editor input is ignored here so it does not block the switch.
            try { mfV22Editor.Apply(mfV22OptionSnapshot!); }
            catch (ArgumentException) { }
            catch (FormatException) { }
            catch (OverflowException) { }
        }
        // No selection is stored as an empty string.
        lastMfProtocolId = current ?? "";
        RefreshMfProtocolControls();
        UpdateAlgorithmRecipeInfo();
    }
    private void RefreshMfProtocolControls()
    {
        var method = SelectedPrimeMapAlgorithm;
        var visible = method is "mf-nnls256" or "train-mf-historical";
        MfProtocolPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        var train = method == "train-mf-historical";
        var signed = train;
        // signed-v2.2 is enabled and visible only for train-mf-historical.
        MfProtocol.Items.Cast<ComboBoxItem>().Single(i => i.Tag?.ToString() == "signed-v2.2")
            .IsEnabled = train;
        MfProtocol.Items.Cast<ComboBoxItem>().Single(i => i.Tag?.ToString() == "signed-v2.2")
            .Visibility = train ? Visibility.Visible : Visibility.Collapsed;
        var selection = (MfProtocol.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        signed = selection == "signed-v2.2";
        // A saved signed-v2.2 selection from another method behaves like "no protocol chosen".
        if (visible && !train && signed && !loading)
        {
            // The clearing is skipped while loading, so a restored session keeps its saved
            // protocol until the user acts.
            MfProtocol.SelectedIndex = -1;
            signed = false;
        }
        // The v2.2 editor appears only for TRAIn-MF with signed-v2.2 selected. The legacy numerics
        // show in every other case except grid-api.
        mfV22Editor.Visibility = train && signed ? Visibility.Visible : Visibility.Collapsed;
        LegacyMfNumerics.Visibility = !(train && signed) && method != "grid-api"
            ? Visibility.Visible : Visibility.Collapsed;
        RefreshMfProtocolLanguage();
    }
    private void RefreshMfProtocolLanguage()
    {
        var es = UiText.Language == "es";
        MfProtocolLabel.Text = es ? "Protocolo MF · elección explícita" : "MF protocol · explicit choice";
        foreach (ComboBoxItem item in MfProtocol.Items)
            item.Content = item.Tag?.ToString() switch
            {
                "legacy-v1" => es ? "legacy-v1 · reproducción histórica" : "legacy-v1 · historical replay",
                "signed-v2.2" => es ? "signed-v2.2 · TRAIn-MF predictivo" : "signed-v2.2 · predictive TRAIn-MF",
                _ => es ? "signed-v2 · revisión anterior" : "signed-v2 · previous revision"
            };
        var signed = (MfProtocol.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "signed-v2.2";
        MfProtocolNote.Text = signed
            ? (es ? "2000 iteraciones interiores estándar · σ independiente opcional, desconocida por defecto · rango predictivo, no especies. El mapa actual no cambia hasta recalcular."
                  : "Standard 2000 inner iterations · optional independent σ, unknown by default · predictive rank, not species. The current map stays unchanged until recalculation.")
            : (es ? "Los archivos conservan su protocolo. MF-NNLS256 sólo admite legacy-v1/signed-v2; no es TRAIn-MF v2.2."
                  : "Archives retain their protocol. MF-NNLS256 supports only legacy-v1/signed-v2; it is not TRAIn-MF v2.2.");
        var method = (Method.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        // With no protocol selected for either MF method, this prompt replaces the protocol note.
        if (MfProtocol.SelectedItem is null && method is "mf-nnls256" or "train-mf-historical")
            MfProtocolNote.Text = es
                ? "Seleccione un protocolo explícito antes de calcular. MF-NNLS256 sólo admite legacy-v1/signed-v2."
                : "Select an explicit protocol before calculating. MF-NNLS256 supports only legacy-v1/signed-v2.";
        mfV22Editor.RefreshLanguage();
        // The diagnostics text is empty while no map exists.
        if (MfV22Diagnostics is not null)
            MfV22Diagnostics.Text = session.Map is null ? ""
                : TrainMfV22Presentation.Describe(session.Map.Raw, UiText.Language);
    }
    private void RestoreMfV22(DosyOptions options)
    {
        // The snapshot must be set here before ApplyMfV22 runs, since ApplyMfV22 reads it without
        // a null check.
        mfV22OptionSnapshot = AnalysisRunner.Clone(options);
        // Setting this before selecting means a change event raised by the selection compares
        // against the restored protocol.
        lastMfProtocolId = options.MfProtocol;
        mfV22Editor.Restore(options);
        SelectMfProtocol(options.MfProtocol);
        RefreshMfProtocolControls();
    }
    private void ApplyMfV22(DosyOptions options)
    {
        // Algorithms other than the two MF methods keep their existing protocol when nothing is
        // selected.
        if (MfProtocol.SelectedItem is not null)
            options.MfProtocol = SelectedMfProtocol;
        else if (options.Algorithm is "mf-nnls256" or "train-mf-historical")
            throw new ArgumentException(UiText.Language == "es"
                ? "Seleccione un protocolo MF explícito." : "Select an explicit MF protocol.");
        // The v2.2 fields always come from the snapshot. For signed-v2.2, the editor's current
        // values then override them and LambdaS and LambdaA are set to zero.
        options.MfV22 = mfV22OptionSnapshot!.MfV22;
        options.MfV22SigmaSource = mfV22OptionSnapshot.MfV22SigmaSource;
        options.MfV22SigmaIndependentReviewed = mfV22OptionSnapshot.MfV22SigmaIndependentReviewed;
        options.MfV22NoiseModel = mfV22OptionSnapshot.MfV22NoiseModel;
        if (options.IsSignedV22Mf)
        {
            mfV22Editor.Apply(options);
            options.LambdaS = options.LambdaA = 0;
        }
    }
    /// <summary>
    /// A test override path takes precedence. Otherwise the file lives under
    /// LocalApplicationData\PelbeTorPrime\preferences.json.
    /// </summary>
    private string PreferencesPath => assistantPreferencesOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PelbeTorPrime", "preferences.json");
    private void LoadPreferences()
    {
        try
        {
            // A missing file or null JSON keeps the current preferences. Any exception is shown in
            // the status bar instead of being thrown.
            if (!File.Exists(PreferencesPath)) return;
            var loaded = JsonSerializer.Deserialize<PrimePreferences>(File.ReadAllText(PreferencesPath), PrimeJson.Options);
            if (loaded is null) return;
            assistant = loaded.Assistant;
            Proactive.IsChecked = loaded.Proactive;
            Motion.IsChecked = loaded.Motion;
            StudioUi.Motion = loaded.Motion;
        }
        catch (Exception ex)
        {
            Status.Text = AppText.T("Preferencias no cargadas: ") + AppText.TranslateDisplay(ex.Message);
        }
    }
    /// <summary>
    /// Because this is async void and nothing awaits it, exceptions must be caught here. Motion is
    /// saved from StudioUi.Motion, not from the checkbox.
    /// </summary>
    private async void SavePreferences()
    {
        try
        {
            await PrimeJson.SaveAsync(PreferencesPath, new PrimePreferences
            {
                Assistant = assistant,
                Proactive = Proactive.IsChecked == true,
                Motion = StudioUi.Motion
            });
        }
        catch (Exception ex)
        {
            Status.Text = AppText.T("No se guardaron preferencias: ") + AppText.TranslateDisplay(ex.Message);
        }
    }
    private RegionScan Scan()
    {
        var fingerprint = Study.Fingerprint;
        // The scan is cached per study fingerprint and recomputed only when the fingerprint
        // differs from the one last scanned.
        if (catalogueScan is null || catalogueStudy != fingerprint)
        {
            catalogueScan = PrimeKnowledge.Scan(Study, true); catalogueStudy = fingerprint;
        }
        return catalogueScan;
    }
}
