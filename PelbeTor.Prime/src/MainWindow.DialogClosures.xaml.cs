using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

public partial class MainWindow : System.Windows.Window
{
#if PRIME_COMPILER_CLOSURES // compiler-generated closure class (obfuscated); its other half is not in the repo, so it stays out of the build.
    /// <summary>State and handlers of the report figure-map selection dialog.</summary>
    private sealed partial class jt
    {
        internal CheckBox CreateRampCheck(string id)
        {
            var check = new CheckBox();
            check.Content = id + (id == current ? es ? " · rampa actual aceptada" : " · current accepted ramp" : "");
            check.Tag = id;
            // Only the current ramp starts checked.
            check.IsChecked = id == current;
            check.Margin = new Thickness(4);
            return check;
        }

        internal void UpdateModeDependentControls()
        {
            // In frozen-average mode the ramps and mode come from the capture, so these controls
            // are disabled.
            var frozen = ((ComboBoxItem)modes.SelectedItem).Tag?.ToString() == "frozen-average";
            gaussian.IsEnabled = !frozen;
            reviewed.IsEnabled = !frozen;
            foreach (var check in checks)
                check.IsEnabled = !frozen;
        }

        internal void Modes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateModeDependentControls();
        }

        internal async void Ok_Click(object sender, RoutedEventArgs e)
        {
            var mode = ((ComboBoxItem)modes.SelectedItem).Tag.ToString();
            var selected = checks.Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToArray();
            if (mode == "frozen-average")
            {
                var actualMode = "ZenteTix";
                // Preset so that a missing or unreadable capture still yields the current ramp.
                selected = new[] { current };
                // The window stays disabled during the background load so a second click cannot
                // start another load. The finally block re-enables it on every path.
                window.IsEnabled = false;
                try
                {
                    // With no capture for this study's sample key, the dialog keeps mode "ZenteTix"
                    // and only the current ramp.
                    if (cnt.session.CapturedAverageReports.TryGetValue(PrimeRampMeanReport.SampleKey(study), out var path))
                    {
                        var language = UiText.Language;
                        // Capture files are read off the UI thread. The language is read
                        // beforehand, so the load uses the setting at click time.
                        var (figure, average) = await Task.Run(async () =>
                        {
                            var loaded = await ReportMapCapturedAverage.LoadAsync(path, language, default);
                            var averageMap = await ReportMapCapturedAverage.ReadAverageAsync(path, default);
                            return (loaded, averageMap);
                        });
                        // Ramp ids and mode are taken only after Verify returns for this study.
                        PrimeCapturedAverageReportBinding.Verify(average, study, null);
                        selected = PrimeCapturedAverageReportBinding.RampIds(average);
                        actualMode = figure.Metadata.Mode;
                    }
                }
                catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or JsonException)
                {
                    // An unreadable capture keeps the current ramp and the default mode.
                }
                finally
                {
                    window.IsEnabled = true;
                }
                // Frozen-average never fits a Gaussian and ignores the ramp checks and the
                // gaussian box.
                result = new ReportFigureSelection(new ReportMapOptions
                {
                    Mode = actualMode,
                    Source = "frozen-average",
                    FitGaussian = false,
                    IncludeSavedProjectionComponents = components.IsChecked == true,
                    IllustrativeProjectionResponse = cnx()
                }, selected);
                window.DialogResult = true;
                return;
            }
            if (mode != "none")
            {
                // Applies to every mode but "none": at least one ramp, with the current one among
                // them, compared ordinally.
                if (selected.Length == 0 || !selected.Contains(current, StringComparer.Ordinal))
                {
                    Dialogs.Message(window, es ? "Incluya la rampa actual y seleccione al menos una rampa." : "Include the current ramp and select at least one ramp.", "", MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }
            }
            if (mode != "none")
            {
                // Confirmation is required only when a ramp other than the current one is
                // selected.
                if (selected.Any(id => id != current))
                {
                    if (reviewed.IsChecked != true)
                    {
                        Dialogs.Message(window, es ? "Confirme la revisión de las otras rampas seleccionadas." : "Confirm review of the other selected ramps.", "", MessageBoxButton.OK, MessageBoxImage.None);
                        return;
                    }
                }
            }
            result = new ReportFigureSelection(new ReportMapOptions
            {
                Mode = mode,
                FitGaussian = gaussian.IsChecked == true,
                IncludeSavedProjectionComponents = components.IsChecked == true,
                IllustrativeProjectionResponse = cnx()
            }, selected);
            window.DialogResult = true;
        }
    }
#endif

    /// <summary>State and handlers of the frozen report source dialog.</summary>
    private sealed class FrozenReportChoiceDialog
    {
        public bool es;
        public Window dialog;
        public string[] paths;
        public TextBlock sourceNote;
        public bool hasCurrent;
        public RadioButton current;
        public RadioButton allBatch;
        public ComboBox response;
        public RadioButton previous;
        public MainWindow owner;
        public CheckBox components;
        public CheckBox figure;
        public string currentSource;
        public bool batchHasFigure;
        public string batchSource;
        public RadioButton archived;
        public FrozenReportChoice result;

        internal string SourceLabel(FrozenPrimeReportSource source)
        {
            return FrozenReportSourceLabel(source, es);
        }

        internal void BrowseArchived_Click(object sender, RoutedEventArgs e)
        {
            var open = new OpenFileDialog { Multiselect = true };
            open.Title = es ? "Elija todas las rampas guardadas del informe" : "Choose all retained report ramps";
            open.Filter = "Prime|*.prime.json;proyecto.json|JSON|*.json";
            if (Dialogs.Show(open, dialog) == true)
            {
                paths = open.FileNames;
                sourceNote.Text = string.Join("\n", paths);
                return;
            }
            // Requires paths to be an array, never null. A cancel with no earlier files moves the
            // choice off Archived: to the current session when there is one, otherwise to the
            // whole batch.
            if (paths.Length == 0)
            {
                if (hasCurrent)
                {
                    current.IsChecked = true;
                    return;
                }
                allBatch.IsChecked = true;
            }
        }

        internal void RefreshResponseEnabled(object sender, RoutedEventArgs e)
        {
            response.IsEnabled = previous.IsChecked != true;
        }

        internal void DisableResponse(object sender, RoutedEventArgs e)
        {
            response.SelectedIndex = 0;
            response.IsEnabled = false;
        }

        internal void RestorePreviousResponse(object sender, RoutedEventArgs e)
        {
            var previousResponse = owner.lastExportedReportContext?.MapOptions.IllustrativeProjectionResponse;
            // 1 is "mass", 2 is "number", and anything else, including no previous export, falls
            // to 0. The combo item order must match.
            response.SelectedIndex = previousResponse == "mass" ? 1 : previousResponse == "number" ? 2 : 0;
            response.IsEnabled = false;
        }

        internal void ComponentsChanged(object sender, RoutedEventArgs e)
        {
            response.IsEnabled = components.IsChecked == true;
        }

        internal void RestorePreviousComponents(object sender, RoutedEventArgs e)
        {
            components.IsEnabled = false;
            components.IsChecked = owner.lastExportedReportContext?.MapOptions.IncludeSavedProjectionComponents ?? false;
        }

        internal void EnableComponents(object sender, RoutedEventArgs e)
        {
            components.IsEnabled = true;
        }

        internal void ShowPreviousSource(object sender, RoutedEventArgs e)
        {
            figure.IsEnabled = false;
            // With no previous context the comparison is null != "none", which is true.
            figure.IsChecked = owner.lastExportedReportContext?.MapOptions.Mode != "none";
            // Requires a previous export context, which this line reads without a null check.
            sourceNote.Text = owner.lastExportedReportContext.RevisionId + "\n" + string.Join("; ", owner.lastExportedReportContext.Sources.Select(SourceLabel));
        }

        internal void ShowCurrentSource(object sender, RoutedEventArgs e)
        {
            figure.IsEnabled = true;
            figure.IsChecked = PrimeRetainedFigureSelection.HasOwnCapture(owner.session);
            sourceNote.Text = currentSource;
        }

        internal void ShowBatchSource(object sender, RoutedEventArgs e)
        {
            figure.IsEnabled = true;
            figure.IsChecked = batchHasFigure;
            sourceNote.Text = batchSource;
        }

        internal void EnableFigure(object sender, RoutedEventArgs e)
        {
            figure.IsEnabled = true;
        }

        internal void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Archived with no files leaves the dialog open without a message.
            if (archived.IsChecked == true && paths.Length == 0)
                return;
            result = new FrozenReportChoice(
                previous.IsChecked == true,
                archived.IsChecked == true,
                allBatch.IsChecked == true,
                paths,
                figure.IsChecked == true,
                components.IsChecked == true,
                components.IsChecked == true ? (string)((ComboBoxItem)response.SelectedItem).Tag : null);
            dialog.DialogResult = true;
        }
    }

    /// <summary>Prepares and exports a frozen report chosen in the source dialog.</summary>
    private sealed class FrozenReportExportJob
    {
        public MainWindow window;
        public FrozenReportChoice choice;
        public string language;
        public OpenFolderDialog destination;

        internal async Task ExportAsync(CancellationToken ct, IProgress<string> progress)
        {
            // The session and project path are read before Task.Run, on the calling thread.
            var owner = window.session;
            var savedPath = string.IsNullOrWhiteSpace(window.projectPath) ? null : window.projectPath;
            var publication = await Task.Run(async () =>
            {
                // A reused previous context skips loading and preparation. When there is none, a
                // new context is built as if Previous were off.
                var context = choice.Previous ? window.lastExportedReportContext : null;
                if (context == null)
                {
                    PrimeSession[] sessions;
                    string[] sourcePaths;
                    if (choice.Archived)
                    {
                        progress.Report(language == "es" ? "Leyendo únicamente las rampas guardadas elegidas…" : "Reading only the selected retained ramps…");
                        var loaded = new List<PrimeSession>();
                        foreach (var path in choice.Paths)
                        {
                            // Checked before each file, so cancellation stops between reads.
                            ct.ThrowIfCancellationRequested();
                            loaded.Add(await PrimeJson.ReadAsync<PrimeSession>(path, ct));
                        }
                        sessions = loaded.ToArray();
                        sourcePaths = choice.Paths;
                    }
                    else if (choice.Batch)
                    {
                        sessions = CompleteBatchReportInputs(window.batchDocument, language, ct);
                        sourcePaths = null;
                    }
                    else
                    {
                        // The current session goes in through Clone rather than directly, because
                        // the loop below writes into each source's capture map.
                        sessions = new[] { PrimeJson.Clone(owner) };
                        sourcePaths = savedPath == null ? null : new[] { savedPath };
                    }
                    ct.ThrowIfCancellationRequested();
                    var mode = "none";
                    if (choice.Figure)
                    {
                        foreach (var source in sessions)
                        {
                            var key = PrimeRampMeanReport.SampleKey(source.Study);
                            // A capture already present in a source session wins. Only a missing
                            // one is filled from the current session's capture under the same
                            // sample key, so the figure mode below can find it.
                            if (!source.CapturedAverageReports.ContainsKey(key) && owner.CapturedAverageReports.TryGetValue(key, out var capture))
                                source.CapturedAverageReports[key] = capture;
                        }
                        // Mode stays "none" when no figure is requested, and that also selects the
                        // "mean" source below.
                        mode = await PrimeRetainedFigureSelection.ModeAsync(sessions, language, ct, null);
                    }
                    var options = new ReportMapOptions
                    {
                        Mode = mode,
                        Source = mode == "none" ? "mean" : "frozen-average",
                        FitGaussian = false,
                        IncludeSavedProjectionComponents = choice.Components,
                        IllustrativeProjectionResponse = choice.IllustrativeResponse
                    };
                    context = window.PrepareFrozenReportContext(sessions, sourcePaths, options, choice.Batch);
                    ct.ThrowIfCancellationRequested();
                }
                return await ExportPreparedReportContextAsync(context, language, destination.FolderName, ct, progress);
            }, ct);
            // Runs after the background export completes, with ShowVerified as the callback.
            window.PublishSuccessfulReportContext(publication, ShowVerified);
        }

        internal void ShowVerified(FrozenPrimeReportExport exported)
        {
            Dialogs.Text(window, language == "es" ? "Ambos informes verificados" : "Both reports verified",
                exported.RevisionId + "\n\n" + exported.SummaryDocx + "\n\n" + exported.FullDocx + "\n\n"
                + (language == "es"
                    ? "Mismas fuentes y mismas tablas archivadas. Resultados anteriores conservados; mapas sin recalcular. Las versiones HTML y el recibo están en la misma carpeta."
                    : "Same sources and same archived tables. Previous results retained; maps not recalculated. HTML versions and the receipt are in the same folder."));
        }
    }

    /// <summary>Main-window button that opens the read-only result scope summary.</summary>
    private sealed class ScopeSummaryButton
    {
        public Button button;
        public MainWindow window;

        internal void UpdateText()
        {
            button.Content = UiText.Language == "es" ? "Resumen y medias…" : "Summary and means…";
            button.ToolTip = UiText.Language == "es"
                ? "Distinguir el promedio global y la rampa seleccionada. Sólo consulta: no reinvierte, no modifica ni exporta resultados."
                : "Separate the global average from the selected ramp. Read-only: no inversion, result changes or export.";
        }

        internal void LanguageChanged(object sender, EventArgs args)
        {
            // The language event may arrive on another thread. The text is set directly only on
            // the UI thread; otherwise it is queued to it.
            if (window.Dispatcher.CheckAccess())
            {
                UpdateText();
                return;
            }
            window.Dispatcher.BeginInvoke(new Action(UpdateText));
        }

        internal void Detach(object sender, EventArgs e)
        {
            // UiText.LanguageChanged is static, so without this the handler keeps this object
            // reachable.
            UiText.LanguageChanged -= LanguageChanged;
        }

        internal void Click(object sender, RoutedEventArgs e)
        {
            window.Safe(ShowScope);
        }

        internal void ShowScope()
        {
            // The exception goes to window.Safe instead of the summary opening mid-calculation.
            if (window.busy)
                throw new InvalidOperationException(UiText.Language == "es" ? "Espere a que termine el cálculo actual." : "Wait for the current calculation to finish.");
            // The session is passed only when it has a map; otherwise null.
            new PrimeResultScopeWindow(window, null, null, window.session.Map is null ? null : window.session).ShowDialog();
        }
    }

    /// <summary>Ramp average viewer button that opens the read-only result scope summary.</summary>
    private sealed class ViewerScopeSummaryButton
    {
        public Button button;
        public RampMapAverageWindow viewer;
        public MainWindow window;

        internal void UpdateText()
        {
            button.Content = UiText.Language == "es" ? "Resumen global y rampa…" : "Global and ramp summary…";
        }

        internal void LanguageChanged(object sender, EventArgs args)
        {
            if (viewer.Dispatcher.CheckAccess())
            {
                UpdateText();
                return;
            }
            viewer.Dispatcher.BeginInvoke(new Action(UpdateText));
        }

        internal void Detach(object sender, EventArgs e)
        {
            UiText.LanguageChanged -= LanguageChanged;
        }

        internal void Click(object sender, RoutedEventArgs e)
        {
            window.Safe(ShowScope);
        }

        internal void ShowScope()
        {
            // Unlike the main-window button, a busy viewer gets a message, not an exception.
            if (viewer.IsBusy)
            {
                Dialogs.Text(viewer, UiText.T("Resumen"), UiText.Language == "es" ? "Espere a que termine el cálculo actual." : "Wait for the current calculation to finish.");
                return;
            }
            new PrimeResultScopeWindow(viewer, viewer.Average, viewer.CompletedSources, null).ShowDialog();
        }
    }

    /// <summary>State and handlers of the spectrum Y range dialog.</summary>
    private sealed class SpectrumYDialog
    {
        public bool es;
        public CultureInfo culture;
        public StackPanel fields;
        public ComboBox choice;
        public TextBlock warning;
        public AcquiredYBounds initial;
        public TextBox low;
        public TextBox high;
        public MainWindow owner;
        public Window window;

        internal string Text(string spanish, string english)
        {
            if (!es)
                return english;
            return spanish;
        }

        internal TextBox AddField(string label, string name, double initialValue)
        {
            // G12 keeps up to twelve significant digits in the dialog's culture, e.g. 1.0/3 shows
            // as 0.333333333333.
            var box = new TextBox { Name = name, Text = initialValue.ToString("G12", culture) };
            // Label.Target lets the label's access key move focus to the box.
            fields.Children.Add(new Label { Target = box, Content = label });
            fields.Children.Add(box);
            return box;
        }

        internal void Choice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The bound fields are shown only for index 2. Any old warning is cleared on every
            // change.
            fields.Visibility = choice.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            warning.Text = "";
        }

        internal void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The cast relies on the combo items being in the same order as AcquiredYMode. Index
            // 2, the one that shows the fields, must be Manual.
            var mode = (AcquiredYMode)choice.SelectedIndex;
            // Non-manual modes pass the initial bounds through unchanged.
            var bounds = initial;
            if (mode == AcquiredYMode.Manual)
            {
                try
                {
                    bounds = new AcquiredYBounds(Dialogs.Number(low.Text), Dialogs.Number(high.Text));
                }
                catch (ArgumentException)
                {
                    warning.Text = Text("Introduzca dos intensidades numéricas finitas.", "Enter two finite numeric intensities.");
                    return;
                }
                if (!bounds.Valid)
                {
                    // Valid requires the maximum to exceed the minimum and the span to be finite.
                    warning.Text = Text("El máximo debe ser mayor que el mínimo y el intervalo debe ser finito.", "Maximum must exceed minimum and the span must be finite.");
                    return;
                }
            }
            owner.Plot.ConfigureSpectrumY(mode, bounds);
            window.DialogResult = true;
        }
    }

#if PRIME_COMPILER_CLOSURES // compiler-generated closure class (obfuscated); its other half is not in the repo, so it stays out of the build.
    private sealed partial class kh
    {
        public string chosen;
    }
#endif
}
