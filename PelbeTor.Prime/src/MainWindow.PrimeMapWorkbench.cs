/*
 * Runs a self-test of the main window and its dialogs: the English interface labels, and whether
 * numerical algorithm settings survive expanding panels, changing methods, resets, saving and
 * switching language. The method snapshots the session and the language, switches to English, and
 * then works through a fixed sequence of steps. Each step calls Check, which either records its
 * description or throws and ends the run; dialogs opened through Track are closed in finally.
 * Evidence files and window captures go into the given folder. The finally block puts back the
 * session, the option controls, the Advanced panel and the language, even when a check fails.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

public partial class MainWindow
{
    /// <summary>
    /// Checks run strictly in order, and the first failing one throws InvalidOperationException,
    /// which skips everything after it, including the final report. A report file that exists with
    /// Passed true therefore means that every check in the sequence succeeded. Later steps rely on
    /// state left by earlier ones, such as the method selected before the restore click, so
    /// reordering steps changes what is being tested.
    /// </summary>
    private async Task SmokeAdvancedEnglishAsync(string folder)
    {
        // The snapshot is held apart from the live session and assigned back in finally, because
        // the test replaces session.Options several times.
        PrimeSession original = PrimeJson.Clone(session);
        // Restored in finally, together with InitializeLanguage, so the user's language returns
        // whatever the outcome.
        string language = UiText.Language;
        List<string> checks = [];
        // Every window opened through Track is collected here so that finally can close them and
        // the localization pass near the end can refresh them.
        List<Window> windows = [];
        try
        {
            DesktopUiLocalization.SetLanguage("en", false);
            InitializeLanguage();
            // Awaiting an empty callback at ApplicationIdle priority lets the dispatcher run the
            // higher-priority layout and rendering work queued by the language switch before any
            // control is read.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            UpdateLayout();
            Check(UiText.Language == "en", "English is selected for the native UI");
            Check(!AlgorithmAdvanced.IsExpanded, "Map algorithm settings are collapsed by default");
            Check(PrimeAlgorithmDefaults.IsStandard(ReadOptions(true, null), "train-per-bin"), "New map uses the standard TRAIn recipe");
            // Hashing the options that ReadOptions returns, before and after toggling the
            // expander, shows that expansion alone does not alter any numerical value.
            string standardHash = PrimeJson.Hash(ReadOptions(true, null));
            AlgorithmAdvanced.IsExpanded = true;
            AlgorithmAdvanced.IsExpanded = false;
            Check(standardHash == PrimeJson.Hash(ReadOptions(true, null)), "Opening and closing map Advanced never changes numerical settings");
            // WPF reports IsVisible as false when any ancestor is collapsed, so this holds only
            // while the Advanced expander is closed.
            Check(!DMin.IsVisible && !DMax.IsVisible && !Iterations.IsVisible && !Lambda.IsVisible && !Gaussian.IsVisible,
                "All map tuning and Gaussian controls stay hidden until requested");
            Check(Method.IsVisible && Scale.IsVisible, "Method and DOSY/ZenteTix scale remain available outside Advanced");

            // Single throws unless exactly one ComboBoxItem carries each tag, so every id listed
            // here must appear once in the Method list.
            string[] methodIds = ["mf-nnls256", "train-mf-historical", "silt-dosy", "silt-original", "rai-s", "dome-s", "api", "train-per-bin"];
            foreach (string id in methodIds)
            {
                Method.SelectedItem = Method.Items.Cast<ComboBoxItem>().Single(item => item.Tag.ToString() == id);
                // Each selection must leave the maximum iterations at 700 and the bin count equal
                // to a freshly built PrimeMapOptions, so choosing a method is not treated as a
                // reset.
                Check(ReadOptions(true, null).Solver.MaxIterations == 700 && ReadOptions(true, null).Solver.Bins == new PrimeMapOptions().Solver.Bins,
                    id + " preserves the existing numerical recipe until an explicit reset");
            }

            // The custom values differ from the standard recipe on purpose, so that a silent reset
            // would show up as a changed hash or field.
            PrimeMapOptions custom = ReadOptions(true, null);
            custom.Solver.MaxIterations = 321;
            custom.Solver.Bins = 256;
            custom.Field.MaximumComponents = 9;
            custom.Projection.MaximumComponents = 3;
            custom.Calibration.TargetTemperatureK = 294;
            custom.Mass.ConcentrationMassRatio = 0.0123;
            // Captures only the sample-related parts (calibration, mass, ppm range and
            // exclusions), so that the restore step can be checked for keeping them while the
            // numerical solver values change.
            string physicalHash = PrimeJson.Hash(new
            {
                custom.Calibration,
                custom.Mass,
                custom.Solver.MinimumPpm,
                custom.Solver.MaximumPpm,
                custom.Solver.Exclusions
            });
            // The session receives the cloned object, while custom itself remains the reference
            // value that is saved and compared at the round-trip step.
            session.Options = PrimeJson.Clone(custom);
            SyncOptionControlsWhileLoading();
            string customHash = PrimeJson.Hash(ReadOptions(true, null));
            AlgorithmAdvanced.IsExpanded = true;
            AlgorithmAdvanced.IsExpanded = false;
            Check(PrimeJson.Hash(ReadOptions(true, null)) == customHash, "Hidden archived custom map settings are retained exactly");
            // With values that no standard recipe matches, the recipe text must contain "Custom";
            // the ordinal comparison makes the match case-sensitive.
            Check(AlgorithmRecipeInfo.Text.Contains("Custom", StringComparison.Ordinal), "The UI clearly indicates a preserved custom recipe");
            // Changing to another method must keep 321 iterations and 9 field components from the
            // custom recipe.
            Method.SelectedItem = Method.Items.Cast<ComboBoxItem>().Single(item => item.Tag.ToString() == "silt-dosy");
            Check(ReadOptions(true, null).Solver.MaxIterations == 321 && ReadOptions(true, null).Field.MaximumComponents == 9,
                "Choosing another method never silently replaces custom values");
            // An unparsable iteration count is typed first, so the restore click is also tested
            // for recovering from invalid input and not only for replacing valid values.
            Iterations.Text = "NaN";
            RestoreAlgorithmDefaults_Click(this, new RoutedEventArgs());
            // 500 is the expected iteration count of the standard recipe for the method selected
            // just before the click.
            Check(ReadOptions(true, null).Solver.MaxIterations == 500, "Explicit restore fixes an invalid numeric edit and applies SILT standards");
            // The restore must change only the numerical values. The same anonymous shape as
            // physicalHash is rebuilt from session.Options, so the two hashes can only match if
            // calibration, mass, ppm range and exclusions are unchanged.
            Check(PrimeJson.Hash(new
            {
                session.Options.Calibration,
                session.Options.Mass,
                session.Options.Solver.MinimumPpm,
                session.Options.Solver.MaximumPpm,
                session.Options.Solver.Exclusions
            }) == physicalHash, "Restore standards preserves sample calibration, concentration and regions");

            string storedPath = Path.Combine(folder, "custom-settings.prime.json");
            // The unmodified custom object is saved, so the reopened options can be compared
            // hash-for-hash against it.
            session.Options = custom;
            await PrimeJson.SaveAsync(storedPath, session, CancellationToken.None);
            PrimeSession reopened = await PrimeJson.ReadAsync<PrimeSession>(storedPath, CancellationToken.None);
            // Validate runs before the comparison, so a file that reads back but breaks the
            // session's rules fails here rather than later.
            reopened.Validate();
            Check(PrimeJson.Hash(reopened.Options) == PrimeJson.Hash(custom), "Saving/reopening a project preserves custom numeric parameters");
            // The reopened options are loaded back into the controls, and ReadOptions must still
            // report 321 with Advanced closed, which shows that hidden fields are read from the
            // session.
            session.Options = reopened.Options;
            SyncOptionControlsWhileLoading();
            Check(ReadOptions(true, null).Solver.MaxIterations == 321, "Reopened custom settings remain active even with Advanced closed");

            // Builds 1D analysis settings in which both the numerical values (456 iterations,
            // alpha 0.006) and many physical fields differ from the defaults, so that any reset or
            // copy that touches the wrong group changes a hash.
            AnalysisSettings archived = DistributionAnalysis.Defaults();
            archived.MaxIterations = 456;
            archived.RegularizationAlpha = 0.006;
            archived.CustomCalibration = new CalibrationProfile
            {
                Name = "Archived physical calibration",
                ProbeName = "TBO",
                Source = "Synthetic preservation test",
                Reviewed = true
            };
            archived.ProbeType = "TBO";
            archived.ReferenceTemperatureK = 294;
            archived.ManualTemperatureK = 297;
            archived.CorrectTemperature = false;
            archived.UseAcquisitionTemperature = false;
            archived.ApplyConcentrationCorrection = true;
            archived.MolecularCalibration = "empirical";
            archived.MolecularCalibrationOrigin = "Archived review";
            archived.ConcentrationLaw = "constant";
            archived.ConcentrationK = -2;
            archived.ConcentrationNu = 0.75;
            archived.ConcentrationParameterSource = "User-reviewed source";
            archived.MinimumReferenceRSquared = 0.97;
            archived.ReferenceFitMethod = "signalNonlinear";
            archived.ReferenceCombinationMode = "geometric";
            archived.ReferenceFactorOverrideReason = "Archived review";
            archived.PeakExtractionMode = "integral";
            archived.PeakHalfWindowPoints = 7;
            archived.PeakSearchRadiusPpm = 0.1;
            archived.ProjectRoot = "C:\\synthetic\\project";
            archived.OutputRoot = "C:\\synthetic\\results";
            archived.MatlabExecutable = "C:\\synthetic\\matlab.exe";
            // archivedHash covers the whole object and is used to detect mutation by the editor.
            // physicalFingerprint covers only what PhysicalSettingsHash includes and is used to
            // check that resets and method changes keep those fields.
            string archivedHash = PrimeJson.Hash(archived);
            string physicalFingerprint = PhysicalSettingsHash(archived);

            // Reset to the standard recipe for the named method, applied on top of the archived
            // settings; the next checks require that physical fields survive and that no physical
            // field makes the result look custom.
            AnalysisSettings reset = PrimeAlgorithmDefaults.Distribution(archived, "tikhonov");
            Check(PhysicalSettingsHash(reset) == physicalFingerprint,
                "Explicit 1D numerical reset preserves calibration, probe, temperatures, concentration, extraction and paths");
            Check(PrimeAlgorithmDefaults.IsStandard(reset, "tikhonov"), "Physical sample metadata does not incorrectly label standard numerics as custom");
            // The map solver is turned into a 1D grid recipe and copied over the archived
            // settings, and the physical fingerprint must stay the same.
            Check(PhysicalSettingsHash(PrimeAlgorithmDefaults.CopyInversionRecipe(archived, DistributionAnalysis.ForDosy(ReadOptions(true, null).Solver))) == physicalFingerprint,
                "Copying the map inversion grid never replaces physical sample metadata or paths");

            DistributionSettingsWindow distributionWindow = new(this, archived);
            Track(distributionWindow);
            Check(!distributionWindow.AdvancedSettings.IsExpanded, "1D method tuning is collapsed by default");
            // Opening and closing the 1D Advanced panel must leave the window's Draft hash
            // unchanged.
            string draftHash = PrimeJson.Hash(distributionWindow.Draft);
            distributionWindow.AdvancedSettings.IsExpanded = true;
            distributionWindow.AdvancedSettings.IsExpanded = false;
            Check(PrimeJson.Hash(distributionWindow.Draft) == draftHash, "Opening 1D Advanced preserves custom settings");
            distributionWindow.MethodChoice.SelectedItem = "tikhonov";
            Check(distributionWindow.Draft.MaxIterations == 456 && distributionWindow.Draft.RegularizationAlpha == 0.006,
                "Switching a 1D method retains explicit custom tuning");
            Check(PhysicalSettingsHash(distributionWindow.Draft) == physicalFingerprint, "Switching a 1D method preserves archived physical settings");
            // The editor works on its own draft, so after all of the edits above the original
            // archived object must still hash the same.
            Check(PrimeJson.Hash(archived) == archivedHash, "The 1D settings editor never mutates its input");
            distributionWindow.RestoreStandard();
            Check(PhysicalSettingsHash(distributionWindow.Draft) == physicalFingerprint,
                "The explicit 1D standard button preserves physical settings in the native UI");

            // This window starts from the standard "train" recipe, not from the custom values, so
            // each loop pass begins from a known standard state.
            DistributionSettingsWindow trainWindow = new(this, PrimeAlgorithmDefaults.Distribution(archived, "train"));
            Track(trainWindow);
            foreach (string gridMethod in InversionSettings.GridMethods)
            {
                // Draft is read before and after the method change; grid size, iterations and
                // alpha must not move when a method is only selected.
                AnalysisSettings before = trainWindow.Draft;
                trainWindow.MethodChoice.SelectedItem = gridMethod;
                AnalysisSettings after = trainWindow.Draft;
                Check(after.GridSize == before.GridSize && after.MaxIterations == before.MaxIterations &&
                    after.RegularizationAlpha == before.RegularizationAlpha,
                    "Method selection does not reset existing 1D numerical values for " + gridMethod);
                // The explicit restore inside the loop means the next pass starts from the
                // previous method's standard values, and each method's standard must keep the
                // physical fingerprint.
                trainWindow.RestoreStandard();
                Check(PrimeAlgorithmDefaults.IsStandard(trainWindow.Draft, gridMethod), "Explicit standard numerical recipe available for " + gridMethod);
                Check(PhysicalSettingsHash(trainWindow.Draft) == physicalFingerprint, "Standard method switch retains physical sample settings for " + gridMethod);
            }

            SelectedMaximum peak = Signals.LocalMaximum(Study, 7.15, 0.05);
            // The commit callback throws, so any attempt by the peak window to add a result during
            // the test aborts the run instead of changing the session.
            PeakAnalysisWindow peakWindow = new(this, Study, peak, 0.08, new PrimeMapOptions(), archived,
                (PeakResult _, RegionDistribution _) => throw new InvalidOperationException("UI test must not commit"), null, null, null);
            Track(peakWindow);
            Check(!peakWindow.AdvancedSettings.IsExpanded, "Selected-peak method tuning is collapsed by default");
            string peakOptionsHash = PrimeJson.Hash(peakWindow.InversionOptions);
            peakWindow.AdvancedSettings.IsExpanded = true;
            peakWindow.AdvancedSettings.IsExpanded = false;
            // The peak window's inversion options, taken from the archived settings, must keep the
            // same hash across an expander toggle.
            Check(PrimeJson.Hash(peakWindow.InversionOptions) == peakOptionsHash, "Selected-peak Advanced retains its frozen custom settings");
            peakWindow.ChooseMethod("tikhonov");
            Check(peakWindow.InversionOptions.MaxIterations == 456, "Selected-peak method choice preserves custom numerical settings");
            Check(PhysicalSettingsHash(peakWindow.InversionOptions) == physicalFingerprint, "Selected-peak method choice preserves all physical settings and paths");

            DesktopUiLocalization.Refresh(this);
            UpdateLayout();
            // The button labels are written to disk before the label checks, so the file exists
            // for inspection even when one of the following checks fails.
            await PrimeJson.SaveAsync(Path.Combine(folder, "native-button-labels.json"),
                Descendants<Button>(this).Select(button => button.Content?.ToString()).ToArray(), CancellationToken.None);
            Check(Descendants<Button>(this).Any(button => button.Content is string label && label == "Calculate map"),
                "Primary map action is displayed in English");
            // None of these Spanish labels may remain on any button of the main window once
            // English is active.
            string[] spanishActions =
            [
                "Calcular mapa", "Abrir Bruker", "Guardar", "Rampas / lote", "Exportar informe", "Preparar DOSY / ZenteTix…",
                "Rango completo", "A señales", "Detectar picos", "Soporte / licencia", "Distribución 1D / momentos…", "Consultar a Ralvino"
            ];
            Check(!Descendants<Button>(this).Any(button => button.Content is string label && spanishActions.Contains(label)),
                "Spanish primary action labels are not left on the English surface");
            Check(Technique.Items.OfType<ComboBoxItem>().First().Content?.ToString() == "Conventional DOSY", "Acquisition techniques are displayed in English");
            Check(AcquisitionInfo.Text.Contains("experiments", StringComparison.Ordinal) && !AcquisitionInfo.Text.Contains("experimentos", StringComparison.Ordinal),
                "Acquisition metadata is displayed in English");
            Check(EncodingInfo.Text.StartsWith("SI b available", StringComparison.Ordinal), "Acquisition encoding status is displayed in English");
            Check(Descendants<TabItem>(this).Any(tab => tab.Header?.ToString() == "Attenuations"), "The main attenuation tab is displayed in English");
            // The check requires the exact default English question text, which is why the test
            // puts back the original text after editing it further down.
            Check(Question.Text == "Explain this selection and recommend the next step.",
                "The supplied Ralvino question is English without replacing user-edited queries");
            Check(CalibrationInfo.Text.Contains("reference", StringComparison.OrdinalIgnoreCase), "Calibration status is displayed in English");

            HelpWindow help = new(this, null, null);
            Track(help);
            // A help window with a chapter count above 3 shows that the English guide was found
            // and parsed.
            Check(help.ChapterCount > 3, "English help is installed and exposes chapters");
            HelpWindow gapsHelp = new(this, null, Path.Combine(AppContext.BaseDirectory, "SCIENTIFIC_GAPS_20261006_EN.md"));
            Track(gapsHelp);
            Check(gapsHelp.ChapterCount >= 5, "Scientific gap guide is bundled and exposes operational steps and limits");
            DesktopUiLocalization.Refresh(help);
            Check(help.Title.Contains("User guide", StringComparison.Ordinal), "Help has an English native title");
            Check(Descendants<TextBlock>(help).Any(text => text.Text == "USER GUIDE  /  PELBETOR PRIME"), "English help has an English native header");
            Check(Descendants<TextBlock>(help).Any(text => text.Text == "From spectrum to result"), "English help has an English introductory heading");
            Check(Descendants<TextBlock>(help).Any(text => text.Text == "Search the guide"), "English help search label is translated");
            Check(Descendants<Button>(help).Any(button => button.Content?.ToString() == "Close help"), "English help close action is translated");

            // Every tracked dialog is refreshed and laid out again, so the peak window checks
            // below read translated labels rather than those created at construction.
            foreach (Window window in windows)
            {
                DesktopUiLocalization.Refresh(window);
                window.UpdateLayout();
            }
            Check(!Descendants<Button>(peakWindow).Any(button => button.Content is string label &&
                    (label == "Cerrar" || label == "Cancelar cálculo" || label == "Añadir a resultados")),
                "Selected-peak action labels are displayed in English");
            // Both conditions are required: the Spanish key must have a translation, and a button
            // must show exactly that translated text.
            Check(UiText.HasTranslation("Laboratorio · fiabilidad / qNMR") &&
                    Descendants<Button>(peakWindow).Any(button => button.Content?.ToString() == UiText.T("Laboratorio · fiabilidad / qNMR")),
                "Selected-peak workbench action is translated");
            Check(Descendants<TextBlock>(peakWindow).Any(text => text.Text == "2 · Molecular result"), "Selected-peak molecular section is translated");
            Check(Descendants<TextBlock>(peakWindow).Any(text => text.Text == "Result view"), "Selected-peak result selector label is translated");
            Check(Descendants<TabItem>(peakWindow).Any(tab => tab.Header?.ToString() == "ln(I/I₀) · linear fit and points"),
                "Selected-peak linear-fit tab is translated");
            Check(UiText.TranslateDisplay("Medida") == "Measured", "The drawn attenuation legend is translated");

            // The study arrays and the b-value encoding are hashed before switching language, to
            // show afterwards that only the display changed.
            string inputHash = PrimeJson.Hash(new { Study.Rows, Study.Ppm, Study.Spectra, Study.BSi });
            string optionsHash = PrimeJson.Hash(ReadOptions(true, null));
            string originalQuestion = Question.Text;
            // User-entered text is placed in the question box and in the help search, so the
            // language round trip can be checked for keeping user input.
            Question.Text = "Pregunta personal conservada / keep my query";
            help.SearchQuery = "user-entered search preserved";
            // The switch is made through the shared localization call rather than the window's own
            // selector, so the selector index and the open help windows must follow from outside.
            // Index 1 is expected for Spanish and index 0 for English.
            DesktopUiLocalization.SetLanguage("es", false);
            Check(LanguageSelector.SelectedIndex == 1, "A language change from shared support synchronizes the Prime ES selector");
            Check(Path.GetFileName(help.SourcePath) == "GUIA_PRIME.md", "Already-open help reloads its Spanish source instead of retaining the English guide");
            Check(Path.GetFileName(gapsHelp.SourcePath) == "SCIENTIFIC_GAPS_20261006.md", "Already-open scientific gap guide reloads its Spanish source");
            Check(help.SearchQuery == "user-entered search preserved" && Question.Text == "Pregunta personal conservada / keep my query",
                "Language switching preserves user-entered help search and Ralvino question");
            DesktopUiLocalization.SetLanguage("en", false);
            Check(LanguageSelector.SelectedIndex == 0, "A language change from shared support synchronizes the Prime EN selector");
            Check(Path.GetFileName(help.SourcePath) == "GUIA_PRIME_EN.md", "Already-open help reloads its English source on return to English");
            Check(Path.GetFileName(gapsHelp.SourcePath) == "SCIENTIFIC_GAPS_20261006_EN.md", "Already-open scientific gap guide returns to its English source");
            Check(optionsHash == PrimeJson.Hash(ReadOptions(true, null)), "External language switching cannot change a custom algorithm recipe");
            // The user input is cleared and the question set back so that later captures and text
            // dumps show the default state.
            help.SearchQuery = "";
            Question.Text = originalQuestion;
            DesktopUiLocalization.Refresh(this);
            Check(PrimeJson.Hash(new { Study.Rows, Study.Ppm, Study.Spectra, Study.BSi }) == inputHash,
                "Switching display language leaves original arrays and b encoding unchanged");

            // The options are reset to the standard map recipe so that the final screenshots show
            // standard settings with Advanced closed.
            session.Options = PrimeAlgorithmDefaults.Map(session.Options, "train-per-bin");
            SyncOptionControlsWhileLoading();
            Check(PrimeAlgorithmDefaults.IsStandard(ReadOptions(true, null), "train-per-bin"), "Final UI capture shows standard settings with Advanced closed");
            CaptureWindow(this, Path.Combine(folder, "prime-english-standard.png"));
            CaptureWindow(peakWindow, Path.Combine(folder, "prime-english-peak.png"));
            CaptureWindow(distributionWindow, Path.Combine(folder, "prime-english-1d-settings.png"));
            CaptureWindow(help, Path.Combine(folder, "prime-english-help.png"));

            // Index 1 is taken as the Ralvino tab; it is set back to 0 after the capture so the
            // inspector state seen later is unchanged.
            Inspector.SelectedIndex = 1;
            DesktopUiLocalization.Refresh(this);
            UpdateLayout();
            Check(Descendants<Button>(this).Any(button => button.Content?.ToString() == "Ask Ralvino"), "The Ralvino tab exposes its English query action");
            CaptureWindow(this, Path.Combine(folder, "prime-english-ralvino.png"));
            Inspector.SelectedIndex = 0;

            Window examples = StudioWindows.Examples(this, null);
            Track(examples);
            DesktopUiLocalization.Refresh(examples);
            examples.UpdateLayout();
            Check(examples.Title.Contains("real examples", StringComparison.Ordinal), "The scientific examples library has an English native title");
            Check(!Descendants<Button>(examples).Any(button => button.Content?.ToString() is "Inspeccionar paquete verificado" or "Fundamentos publicados y cómo citarlos"),
                "Example and bibliography actions are displayed in English");
            Check(Descendants<TextBlock>(examples).Any(text => text.Text == "SPEN-DOSY · two-component mixtures"),
                "SPEN example headings are translated without changing source citations");
            HelpWindow bibliography = new(this, null, Path.Combine(AppContext.BaseDirectory, "BIBLIOGRAFIA_ULTRAFAST_SPEN_EN.md"));
            Track(bibliography);
            Check(bibliography.ChapterCount > 3, "The English SPEN/ultrafast bibliography is packaged and readable");
            CaptureWindow(examples, Path.Combine(folder, "prime-english-examples.png"));
            CaptureWindow(bibliography, Path.Combine(folder, "prime-english-bibliography.png"));

            // Dumps the title, the non-blank TextBlock texts and the button contents of every
            // tracked window and of the main window. Buttons whose content is null keep a null
            // entry, so their count matches the visual tree.
            await PrimeJson.SaveAsync(Path.Combine(folder, "native-visible-text.json"), windows.Append(this).Select(window => new
            {
                window.Title,
                Texts = Descendants<TextBlock>(window).Select(text => text.Text).Where(text => !string.IsNullOrWhiteSpace(text)).ToArray(),
                Buttons = Descendants<Button>(window).Select(button => button.Content?.ToString()).ToArray()
            }), CancellationToken.None);
            // Passed is written as a constant, because this line is reached only when no Check has
            // thrown. CheckCount equals the number of descriptions recorded.
            await PrimeJson.SaveAsync(Path.Combine(folder, "english-advanced-prime.json"), new
            {
                Passed = true,
                CheckCount = checks.Count,
                Checks = checks,
                Scope = "Native WPF UI and immutable synthetic input; no experimental validation"
            }, CancellationToken.None);
        }
        finally
        {
            // Windows are closed in the reverse of their opening order before the session is
            // restored.
            foreach (Window window in windows.AsEnumerable().Reverse())
                window.Close();
            // The session is put back before SyncOptionControlsWhileLoading, so the controls show
            // the user's options and not the last test values.
            session = original;
            SyncOptionControlsWhileLoading();
            AlgorithmAdvanced.IsExpanded = false;
            DesktopUiLocalization.SetLanguage(language, false);
            InitializeLanguage();
        }

        // Throws on the first false condition, and a description is recorded only when the
        // condition holds, so the list contains passed checks only.
        void Check(bool condition, string description)
        {
            if (!condition)
                throw new InvalidOperationException("Check failed: " + description);
            checks.Add(description);
        }

        // Showing the window and running layout before returning makes its controls part of the
        // live visual tree, which the Descendants queries need.
        void Track(Window window)
        {
            windows.Add(window);
            window.Show();
            window.UpdateLayout();
        }

        // loading is true only while SyncOptionControls runs and is cleared in finally, even if
        // the sync throws.
        void SyncOptionControlsWhileLoading()
        {
            loading = true;
            try
            {
                SyncOptionControls();
            }
            finally
            {
                loading = false;
            }
        }
    }

    /// <summary>
    /// Resolution order: the first catalogue choice for which IsSelectedAlgorithm holds; if there
    /// is none, the selected item's Tag when it is a string; otherwise "train-per-bin". For
    /// example, when no catalogue entry matches and the Tag is not a string, the `as string` cast
    /// yields null and the fallback is used.
    /// </summary>
    private string SelectedPrimeMapAlgorithm =>
        DiffusionAlgorithmCatalogue.MapChoices.FirstOrDefault(IsSelectedAlgorithm)?.MapAlgorithm
        ?? (Method.SelectedItem as ComboBoxItem)?.Tag as string
        ?? "train-per-bin";

    private string CurrentMapAlgorithmLabel
    {
        // Returns an empty string when no map has been computed. A map built with the diffusion
        // inversion library flag gets a fixed label. Otherwise the catalogue entry whose id equals
        // SelectionId of the raw options provides its name in the current language, and the raw
        // algorithm string is used when no entry matches.
        get
        {
            PrimeMap? map = session.Map;
            if (map is null)
                return "";
            if (map.Options.UseDiffusionInversionLibrary)
                return "Tikhonov · archived Prime library";
            return DiffusionAlgorithmCatalogue.MapChoices
                       .FirstOrDefault(choice => choice.Id == DiffusionAlgorithmCatalogue.SelectionId(map.Raw.Options))
                       ?.Name(UiText.Language)
                   ?? map.Raw.Options.Algorithm;
        }
    }
}
