/*
 * Keeps MainWindow's session, language and help surfaces consistent. It retains experimental
 * scientific reviews into the session only after guard checks against the loaded acquisition, and
 * it keeps the language selector and localized texts in step with UiText. It also adds the
 * family-map button and the field-review notice, and runs an offscreen smoke test of help,
 * weighings and screening-failure windows. Retained reviews are appended as snapshots and never
 * replace an entry with the same Id. The languageSubscribed and languageLoading flags coordinate
 * InitializeLanguage, ExternalLanguageChanged and Language_Changed so that programmatic selector
 * updates do not feed back into another language change.
 */
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Threading;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

public partial class MainWindow
{
    /// <summary>
    /// Picks its guard by the first matching case: independent sample study, independent design
    /// simulation, a Kind starting with spectral-mn-, and otherwise only a
    /// joint-reconstruction-pilot bound to a signal. Every case refuses while busy, without a
    /// study, when the study fingerprint differs from capturedAcquisition, or when the review is
    /// already accepted, and signals refusal by throwing.
    /// </summary>
    internal void RetainExperimentalScientificReview(
        ScientificReviewRecord review, string capturedAcquisition)
    {
        // Validation runs before any guard, so a malformed review fails whatever its kind.
        review.Validate(null, default);
        if (review.IsIndependentSampleStudy)
        {
            // Independent studies must be scoped to the acquisition and carry no original content
            // hash, so they cannot be tied to one particular signal.
            if (busy || session.Study is null ||
                session.Study.Fingerprint != capturedAcquisition ||
                review.IsAccepted ||
                review.SourceScope != "acquisition" ||
                review.OriginalContentHash is not null)
                throw new InvalidOperationException(
                    "Reopen the unchanged project before retaining an " +
                    "independent multi-acquisition study; no retrospective " +
                    "signal binding is allowed.");
            // A duplicate Id is rejected instead of updated, so every retained revision stays as
            // it was first stored.
            if (session.ScientificReviews.Any(r => r.Id == review.Id))
                throw new InvalidOperationException(
                    "This study revision is already retained; never " +
                    "overwrite revisions.");
            // A snapshot is stored rather than the caller's object; recovery is then marked dirty
            // so the new entry is included in recovery state.
            session.ScientificReviews.Add(review.Snapshot());
            MarkRecoveryDirty();
            SetScientificWorkflowStatus(
                "Comparación / cinética independiente conservada. Su " +
                "dependencia residual requiere revisión; no identifica " +
                "crecimiento ni modifica resultados aceptados.",
                "Independent comparison / kinetics retained. Residual " +
                "dependence requires review; it does not identify growth " +
                "or change accepted results.");
            return;
        }
        if (review.IsIndependentDesignSimulation)
        {
            // Same acquisition-scope guards as the sample-study case; only the refusal message and
            // status text differ.
            if (busy || session.Study is null ||
                session.Study.Fingerprint != capturedAcquisition ||
                review.IsAccepted ||
                review.SourceScope != "acquisition" ||
                review.OriginalContentHash is not null)
                throw new InvalidOperationException(
                    "Reopen the unchanged project before retaining a " +
                    "standalone gradient simulation; no instrument " +
                    "execution or measured-result binding is allowed.");
            if (session.ScientificReviews.Any(r => r.Id == review.Id))
                throw new InvalidOperationException(
                    "This proposal simulation is already retained; never " +
                    "overwrite revisions.");
            session.ScientificReviews.Add(review.Snapshot());
            MarkRecoveryDirty();
            SetScientificWorkflowStatus(
                "Propuesta y simulación de gradientes conservadas por separado. " +
                "No programan el instrumento ni modifican resultados de " +
                "difusión.",
                "Gradient proposal and simulation retained separately. They " +
                "do not program the instrument or change diffusion results.");
            return;
        }
        // Ordinal prefix match, so the spectral Mn case does not depend on culture rules.
        if (review.Kind.StartsWith("spectral-mn-", StringComparison.Ordinal))
        {
            if (busy || session.Study is null ||
                session.Study.Fingerprint != capturedAcquisition ||
                review.IsAccepted ||
                review.SourceScope != "acquisition" ||
                review.OriginalContentHash is not null)
                throw new InvalidOperationException(
                    "Reopen the unchanged project before retaining an " +
                    "independent spectral Mn study; no retrospective " +
                    "sample binding is allowed.");
            if (session.ScientificReviews.Any(r => r.Id == review.Id))
                throw new InvalidOperationException(
                    "This independent study is already retained; never " +
                    "overwrite revisions.");
            session.ScientificReviews.Add(review.Snapshot());
            MarkRecoveryDirty();
            SetScientificWorkflowStatus(
                "Estudio Mn espectral independiente EXPERIMENTAL conservado. " +
                "No se vincula retrospectivamente a la muestra ni modifica " +
                "resultados de difusión.",
                "Independent EXPERIMENTAL spectral Mn study retained. Not " +
                "retrospectively bound to the sample; diffusion results " +
                "remain unchanged.");
            return;
        }
        // The fallback case is the strictest. The review's own fingerprint must match too, its
        // synthetic flag must equal the study's, and its OriginalContentHash must be 64 characters
        // long and equal, ignoring case, to the hash computed from the loaded study, so a review
        // made against changed source is refused.
        if (busy || session.Study is null ||
            session.Study.Fingerprint != capturedAcquisition ||
            review.AcquisitionFingerprint != capturedAcquisition ||
            review.Kind != "joint-reconstruction-pilot" ||
            review.IsAccepted ||
            review.SourceScope != "signal" ||
            review.Synthetic != session.Study.Synthetic ||
            review.OriginalContentHash is not { Length: 64 } ||
            !string.Equals(review.OriginalContentHash,
                PrimeOriginalContentHash(session.Study),
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "The experimental review does not match this unchanged " +
                "acquisition. Reopen its source; no result was replaced.");
        // Checked after the guards, so a mismatched review reports the mismatch rather than a
        // duplicate.
        if (session.ScientificReviews.Any(r => r.Id == review.Id))
            throw new InvalidOperationException(
                "This research revision is already retained. Previous " +
                "revisions are never replaced.");
        session.ScientificReviews.Add(review.Snapshot());
        MarkRecoveryDirty();
        SetScientificWorkflowStatus(
            "Revisión conjunta EXPERIMENTAL conservada. Guarde el proyecto; no " +
            "está aceptada ni aplicada al mapa o a resultados anteriores.",
            "EXPERIMENTAL joint review retained. Save the project; it is not " +
            "accepted or applied to the map or previous results.");
    }
    /// <summary>
    /// Subscribes once to global language changes and detaches on close, then syncs the selector
    /// and language-dependent texts.
    /// </summary>
    void InitializeLanguage()
    {
        if (!languageSubscribed)
        {
            languageSubscribed = true;
            UiText.LanguageChanged += ExternalLanguageChanged;
            // Unsubscribing on Closed stops the static UiText event from holding the closed window
            // and calling into it; resetting the flag lets ExternalLanguageChanged drop events
            // already queued.
            Closed += (_, _) =>
            {
                UiText.LanguageChanged -= ExternalLanguageChanged;
                languageSubscribed = false;
            };
        }
        // Raised so the SelectedIndex change below is ignored by Language_Changed instead of
        // starting another language change.
        languageLoading = true;
        try
        {
            // Index 0 is English; any other language selects index 1.
            LanguageSelector.SelectedIndex =
                UiText.Language == "en"
                    ? 0 : 1;
            visualThreshold?.RefreshLanguage();
            Threshold.ToolTip = visualThreshold?.ToolTip;
            LocalizeDefaultQuestion();
            RefreshFigureExport();
        }
        finally { languageLoading = false; }
    }
    /// <summary>
    /// Handles language changes raised anywhere through UiText, rebuilding every localized part of
    /// the window.
    /// </summary>
    void ExternalLanguageChanged(object? sender, EventArgs e)
    {
        // Events dispatched before Closed can arrive after the handler was detached; this skips
        // them.
        if (!languageSubscribed) return;
        // The event may be raised off the UI thread, so the handler re-queues itself on the
        // dispatcher and returns; the refresh below then runs on the window's thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(
                () => ExternalLanguageChanged(sender, e));
            return;
        }
        InitializeLanguage();
        RefreshBandLanguage();
        DesktopUiLocalization.Refresh(this);
        RefreshContinuousDecay();
        RefreshFigureExport();
        RefreshGaussianFieldReviewNotice();
        RefreshScientificWorkflowStatusLanguage();
        RefreshMfProtocolLanguage();
        RefreshDiffusionAlgorithmLanguage();
        RefreshAssistantMode();
        RefreshAdvice();
        UpdateWorkspaceHeader();
        // The plot is redrawn so text drawn on it follows the new language.
        Plot.InvalidateVisual();
    }
    /// <summary>
    /// Item 0 is the all-bands entry and is the only item translated; nothing happens while the
    /// list is empty.
    /// </summary>
    void RefreshBandLanguage()
    {
        if (Band.Items.Count == 0) return;
        // loading is restored to its previous value rather than cleared, so a call made during an
        // outer load keeps that load flagged; the saved index is reassigned because replacing the
        // item can change the selection.
        bool wasLoading = loading;
        int selected = Band.SelectedIndex;
        loading = true;
        try
        {
            Band.Items[0] =
                UiText.T("Todas las bandas");
            Band.SelectedIndex = selected;
        }
        finally { loading = wasLoading; }
    }
    /// <summary>
    /// Applies a language chosen in the selector; the change is ignored before the window is ready,
    /// while InitializeLanguage is setting the selector, or when the item has no string Tag code.
    /// </summary>
    void Language_Changed(object sender,
                          SelectionChangedEventArgs e)
    {
        if (!ready || languageLoading
            || LanguageSelector.SelectedItem
                    is not ComboBoxItem item
            || item.Tag is not string code)
            return;
        // While busy the choice is not applied, and the selector is reset to the current language.
        if (busy)
        {
            InitializeLanguage();
            return;
        }
        try
        {
            // persist: true asks for the choice to be kept as a preference; any failure in this
            // block lands in the catch.
            DesktopUiLocalization.SetLanguage(code, persist: true);
            LocalizeDefaultQuestion();
            DesktopUiLocalization.Refresh(this);
            RefreshFigureExport();
            RefreshGaussianFieldReviewNotice();
            RefreshMfProtocolLanguage();
            RefreshDiffusionAlgorithmLanguage();
            Plot.InvalidateVisual();
        }
        catch (Exception exception)
        {
            // On failure the selector is put back to whatever UiText.Language still holds, and the
            // message is shown translated.
            InitializeLanguage();
            MessageBox.Show(this,
                UiText.TranslateDisplay(exception.Message),
                UiText.T("Language preferences"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Only the two built-in default prompts are swapped, so a question typed by the user is never
    /// overwritten; any language other than es gets the English prompt.
    /// </summary>
    void LocalizeDefaultQuestion()
    {
        if (Question.Text ==
                "Explica esta selección y recomienda el siguiente " +
                "paso." ||
            Question.Text ==
                "Explain this selection and recommend the next step.")
            Question.Text = UiText.Language == "es"
                ? "Explica esta selección y recomienda el siguiente " +
                  "paso."
                : "Explain this selection and recommend the next step.";
    }
    void LocalSignal_Click(object sender, RoutedEventArgs e)
        => Safe(() => OpenMapLocalSignal());
    /// <summary>
    /// Exercises real help, weighings, preparation and screening-failure windows offscreen on a
    /// cloned study, checking each step, capturing light and dark screenshots, and writing a JSON
    /// report into folder.
    /// </summary>
    private async Task SmokeHelpWeighingsAsync(string folder)
    {
        var checks = new List<string>();
        void Check(bool passed, string name)
        {
            if (!passed)
                throw new InvalidOperationException(
                    "Smoke check failed: " + name);
            checks.Add(name);
        }
        // Shows a window far off screen without activation or taskbar entry so it renders for
        // capture unseen.
        static void ShowOffscreen(Window window)
        {
            window.ShowActivated = false;
            window.ShowInTaskbar = false;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = -10000;
            window.Top = -10000;
            window.Show();
        }
        // Theme on entry, restored in finally.
        bool dark = PrimeTheme.IsDark;
        // Fingerprint before the test, compared at the end to show that Study was not changed.
        string source = Study.Fingerprint;
        // Works on a clone so the edited title never touches Study; the title carries the
        // comma-decimal masses 7,52 mg and 827,09 mg on separate lines for the editor to propose.
        var study = PrimeJson.Clone(Study);
        study.Rows[0] = study.Rows[0] with
        {
            Title = "TP194 · 293 K\n7,52 mg\n827,09 mg\nDiffusion"
        };
        var help = new HelpWindow(this, "Pesadas");
        var editor = new WeighingsEditor(study, new MassSettings());
        var content = new Grid { Margin = new Thickness(24) };
        content.SetResourceReference(Control.BackgroundProperty, "CanvasBrush");
        content.Children.Add(new ScrollViewer { Content = editor,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var shell = new PrimeWindow
        {
            Owner = this, Title = "Prime · pesadas del title",
            Width = 620, Height = 750, Content = content
        };
        // Synthetic failure with two noise_unavailable columns at 4.418 and 4.415 ppm and, for
        // each b value, two attenuations, exp(-b·5e-10) and 0.9 times that, one per column.
        var rejected = new ScreeningFailureWindow(this,
            new MapScreeningFailure(
                study.Fingerprint, "train-per-bin", 4.36, 4.48, 23,
                new DosyAttenuationReport
                {
                    NoiseSigma = 0, Columns = [
                        new DosyAttenuationColumn {
                            Ppm = 4.418, Reason = "noise_unavailable" },
                        new DosyAttenuationColumn { Index = 1,
                            Ppm = 4.415, Reason = "noise_unavailable" }
                    ], NoiseEvidence =
                        "Synthetic failure fixture; no experimental diagnosis"
                },
                study.BSi, [.. study.BSi.Select(b =>
                    new[] { Math.Exp(-b * 5e-10),
                            .9 * Math.Exp(-b * 5e-10) })]));
        try
        {
            PrimeTheme.Apply(false);
            ShowOffscreen(help);
            string text = new TextRange(help.Document.ContentStart,
                help.Document.ContentEnd).Text;
            // More than 15 chapters and no leftover ** or ## marks show that the Markdown was
            // rendered; 819,57 is 827,09 minus 7,52, the same difference the weighings below use.
            Check(help.ChapterCount > 15 && !text.Contains("**") &&
                  !text.Contains("##") && text.Contains("819,57"),
                "help renders native headings and inline formatting, not " +
                "raw Markdown");
            Check(help.Title.Contains("0.9.2"),
                "help version follows running assembly");
            // Paths climbing out of the folder and file URIs must resolve to null, while the
            // bundled guide name resolves.
            Check(HelpWindow.LocalDocument("../outside.md") == null &&
                  HelpWindow.LocalDocument("file:///c:/outside.md") == null &&
                  HelpWindow.LocalDocument("GUIA_PRIME.md") is not null,
                "help local links stay within bundled documentation");
            CaptureWindow(help, Path.Combine(folder, "help-weighings-light.png"));
            PrimeTheme.Apply(true);
            CaptureWindow(help, Path.Combine(folder, "help-weighings-dark.png"));
            // Jumping to a section and re-reading the whole document checks that context help
            // reaches specific troubleshooting text.
            help.SelectSection("No hay atenuaciones");
            text = new TextRange(help.Document.ContentStart,
                help.Document.ContentEnd).Text;
            Check(text.Contains("resultado") &&
                  text.Contains("Ver espectros"),
                "context help presents specific troubleshooting actions");
            CaptureWindow(help, Path.Combine(folder, "help-screening-dark.png"));
            PrimeTheme.Apply(false);
            ShowOffscreen(shell);
            var mass = new MassSettings { Model = "empirical" };
            editor.Apply(mass);
            // Expected ratio 7.52 / (827.09 − 7.52) = 7.52 / 819.57 ≈ 9.1755e-3, with origin
            // first-ramp-title because the masses came from the first row's title.
            Check(Math.Abs(mass.ConcentrationMassRatio -
                9.175543272691777e-3) < 1e-12 &&
                  mass.Weighings?.Origin == "first-ramp-title",
                "production editor proposes title masses and correct " +
                "concentration");
            CaptureWindow(shell, Path.Combine(folder,
                "weighings-title-light.png"));
            // With the total cleared, a default MassSettings gets ratio 0 and no total, while the
            // empirical model below must throw because it needs the total.
            editor.TotalBox.Text = "";
            var partial = new MassSettings();
            editor.Apply(partial);
            Check(partial.ConcentrationMassRatio == 0 &&
                  partial.Weighings?.TotalMg is null,
                "partial masses leave C unset without blocking DOSY");
            bool rejectedConcentration = false;
            try { editor.Apply(new MassSettings
                { Model = "empirical" }); }
            catch (InvalidOperationException) { rejectedConcentration = true; }
            Check(rejectedConcentration,
                "concentration model demands missing total in actual editor");
            // The same mass object is reapplied with a manual total of 907,52: 7.52 / (907.52 −
            // 7.52) = 7.52 / 900 ≈ 8.3556e-3, origin becomes manual, and the original title with
            // 827,09 is kept.
            editor.TotalBox.Text = "907,52";
            editor.Apply(mass);
            Check(mass.Weighings?.Origin == "manual" &&
                  mass.Weighings.OriginalTitle.Contains("827,09") &&
                  Math.Abs(mass.ConcentrationMassRatio -
                      0.008355555555555555) < 1e-12,
                "manual correction preserves original title and recomputes C");
            PrimeTheme.Apply(true);
            CaptureWindow(shell, Path.Combine(folder,
                "weighings-manual-dark.png"));
            // A real preparation dialog on the clone; its discovery task must finish before its
            // editor is read.
            var prep = new PreparationWindow(this, study,
                new PrimeMapOptions
                { Mass = new MassSettings { Model = "empirical"} },
                new InstrumentSettings(), 2);
            ShowOffscreen(prep);
            try
            {
                await prep.DiscoveryTask;
                CaptureWindow(prep, Path.Combine(folder,
                    "preparation-weighings-dark.png"));
                // The comma-decimal 7,52 from the title must appear as 7.52 in the dialog's solute
                // box.
                Check(Descendants<WeighingsEditor>(prep).Single().SoluteBox.Text ==
                          "7.52",
                    "actual preparation dialog shows proposed masses in " +
                    "concentration mode");
            }
            finally { prep.Close(); }
            ShowOffscreen(rejected);
            CaptureWindow(rejected, Path.Combine(folder,
                "screening-reasons-dark.png"));
            Check(Descendants<CurvePlot>(rejected).Single().Curves.Length == 1,
                "failure review shows the exact signed column from the failed " +
                "attempt, not a neighbouring region");
            // Clicking the region-spectra button must record attenuation as the action and the
            // first failing column, 4.418 ppm, compared exactly because the same literal was
            // passed in.
            Descendants<Button>(rejected)
                .Single(b => b.Content?.ToString() ==
                             "Ver espectros de la región")
                .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Check(rejected.RequestedAction == "attenuation" &&
                  rejected.SelectedPpm == 4.418,
                "failure review selects actual rejected column for original " +
                "attenuation");
            // Checks the live Study, not the clone, and that no map result was produced.
            Check(Study.Fingerprint == source && session.Map is null,
                "help and diagnostics never change input or fabricate a result");
            await PrimeJson.SaveAsync(Path.Combine(folder,
                "help-weighings-ui.json"), new { ok = true, checks = checks.Count,
                details = checks,
                scope = "Own offscreen WPF windows with synthetic fixtures, not " +
                        "experimental validation" });
        }
        finally
        {
            help.Close(); shell.Close();
            if (rejected.IsVisible) rejected.Close();
            // Theme restored last, after every window this test opened is closed.
            PrimeTheme.Apply(dark);
        }
    }
    /// <summary>
    /// Adds a family-map button at position 2 of the panel that holds Method, registers it by name,
    /// and keeps its label in the current language.
    /// </summary>
    private void InitializeFamilyMapCalibration()
    {
        var button = new Button
        {
            Name = "PrimeFamilyMap",
            Content = UiText.Language == "es"
                ? "Mapa global · perfil familiar…" : "Global map · family profile…"
        };
        RegisterName(button.Name, button);
        // Safe wraps both building the window and showing it.
        button.Click += (_, _) => Safe(() => OpenFamilyMapCalibration().Show());
        ((Panel)Method.Parent).Children.Insert(2, button);
        EventHandler changed = (_, _) =>
            button.Content = UiText.Language == "es"
                ? "Mapa global · perfil familiar…" : "Global map · family profile…";
        // The label follows later language changes; the handler is removed on close so the static
        // event no longer references this window.
        UiText.LanguageChanged += changed;
        Closed += (_, _) => UiText.LanguageChanged -= changed;
    }
    void RefreshGaussianFieldReviewNotice()
    {
        // Notice text comes from the current map's field, or from null when no map exists; empty
        // text collapses the notice.
        GaussianFieldReviewNotice.Text = ScientificPlot.FieldReviewNotice(
            session.Map?.Field,
            PelbeTor.Core.UiText.Language == "es");
        GaussianFieldReviewNotice.Visibility =
            GaussianFieldReviewNotice.Text.Length == 0
                ? Visibility.Collapsed : Visibility.Visible;
        GaussianFieldReviewNotice.ToolTip =
            PelbeTor.Core.UiText.Language == "es"
                ? "Aviso del modelado visual, separado del solver de " +
                  "inversión y de la validación experimental. La proyección " +
                  "azul es el total, no una gaussiana individual."
                : "Visual-modelling warning, separate from inversion-solver " +
                  "and experimental validation. The blue projection is the " +
                  "total, not one individual Gaussian.";
    }
}
