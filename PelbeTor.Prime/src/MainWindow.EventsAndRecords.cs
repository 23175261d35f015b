/*
 * Keeps the main window's text, dialogs and assistant context in step with the active study and
 * editor. Language-change handlers may be raised off the UI thread, so each one checks CheckAccess
 * and either relabels its controls at once or queues the work on the Dispatcher. Grid and recipe
 * handlers route user actions to ppm selection, spectrum viewing and recipe-info refresh. Closing
 * is refused while a calculation or batch runs. The Ralvino helpers turn the current study and
 * parsed editor options into a key/value context, a hash and a representative spectrum, and fall
 * back to raw editor state when the options fail to parse.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using PelbeTor.SharedUI;

namespace PelbeTor.Prime.App;

public partial class MainWindow : Window
{
        void LocalizeBatchLevelOne()
        {
            // Only the exact code "es" gives Spanish; every other language value gets the English
            // label.
            allRampsAverage.Content = PelbeTor.Core.UiText.Language == "es"
                ? "Todas las rampas · promedio 2D…"
                : "All ramps · 2D mean…";
            allRampsAverage.ToolTip = PelbeTor.Core.UiText.Language == "es"
                ? "Calcula cada rampa por separado, promedia mapas corregidos y modela después el campo gaussiano. El mapa actual se conserva."
                : "Calculate ramps separately, average corrected maps, then fit the Gaussian field. The current map is preserved.";
        }

        void OnBatchLevelOneChanged(object? sender, EventArgs args)
        {
            // Runs synchronously when already on the UI thread; otherwise the relabel is queued
            // asynchronously, so it may land after this handler returns.
            if (CheckAccess()) LocalizeBatchLevelOne();
            else Dispatcher.BeginInvoke(new Action(LocalizeBatchLevelOne));
        }

        void LocalizeReferencePreflight()
        {
            referencePreflightButton.Content = BatchL(
                "Revisar patrones y D medida…",
                "Review standards and measured D…");
            referencePreflightButton.ToolTip = BatchL(
                "Diagnóstico preventivo de esta rampa; sin ILT, factores ni mapas nuevos.",
                "Preventive review of this ramp; no ILT, applied factors or new maps.");
        }

        void OnReferencePreflightChanged(object? sender, EventArgs args)
        {
            if (CheckAccess()) LocalizeReferencePreflight();
            else Dispatcher.BeginInvoke(new Action(LocalizeReferencePreflight));
        }

        void OpenAlgorithms()
        {
            // Yields an empty tag when nothing is selected or the item has no tag, so the dialog
            // still opens with no preselection.
            string selectedAlgorithmTag =
                (Method.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? string.Empty;
            var chosen = StudioWindows.Algorithms(this, selectedAlgorithmTag);
            if (chosen is null) return;

            // Single throws unless exactly one item's tag equals the returned choice, so the
            // dialog must return one of the combo's own tags.
            Method.SelectedItem = Method.Items
                .Cast<ComboBoxItem>()
                .Single(item => Equals(item.Tag?.ToString(), chosen));
            Status.Text = "Método seleccionado; el mapa actual conserva sus parámetros hasta pulsar Calcular.";
        }

        void OpenAssignmentEvidence()
        {
            // The fingerprint and revision are captured now so the review callback can later tell
            // whether the session moved on while the window was open.
            if (busy || session.Study is null) return;
            string context = Study.Fingerprint;
            long revision = recoveryRevision;
            PrimeStudy study = Study;
            new AssignmentEvidenceWindow(
                this,
                context,
                Study.Id.ToString(),
                Study.Rows[0].Nucleus,
                Study.Rows[0].Solvent,
                peaks.Select(p => p.Ppm).ToArray(),
                review =>
                {
                    // A review finished after the working session changed is refused with an
                    // exception rather than applied to a different session.
                    if (revision != recoveryRevision)
                    {
                        throw new InvalidOperationException("Working session changed; reopen this review.");
                    }
                    AcceptScientificReview(review, context, false);
                },
                Study.Synthetic,
                study.VerifyOriginalsAsync,
                context).Show();
        }

        void ShowCursorInfo(string text)
        {
            CursorInfo.Text = text;
        }

        void OpenColumnSignal(int column)
        {
            Safe(() => OpenMapLocalSignal(column));
        }

        void SelectBand(int index)
        {
            // Band entries sit one place after the caller's index, so band 0 selects item 1.
            Band.SelectedIndex = index + 1;
        }

        void CrossPeaks_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CrossPeaks.SelectedItem is DosyCrossPeak peak)
                SelectPpm(peak.Ppm);
        }

        void Attenuations_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Ignored during a running operation so the spectrum view isn't opened
            // mid-calculation.
            if (busy) return;
            if (Attenuations.SelectedItem is DosyAttenuationColumn column)
            {
                SelectPpm(column.Ppm);
                // Reuses the Spectra button handler after moving the selection to the column's
                // ppm.
                Spectra_Click(this, new RoutedEventArgs());
            }
        }

        void RecipeText_Changed(object sender, TextChangedEventArgs e)
        {
            // All three recipe handlers funnel into the same refresh, so text edits and toggles
            // keep the info panel consistent.
            UpdateAlgorithmRecipeInfo();
        }

        void RecipeToggle_Checked(object sender, RoutedEventArgs e)
        {
            UpdateAlgorithmRecipeInfo();
        }

        void RecipeToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateAlgorithmRecipeInfo();
        }

        void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing is cancelled and both the local and batch operations are asked to stop; the
            // user must close again once work ends.
            if (busy || (batchManagerWindow?.IsBusy ?? false))
            {
                e.Cancel = true;
                cancellation?.Cancel();
                batchManagerWindow?.CancelOperation();
                Status.Text = "Cancelando la operación antes de cerrar. Vuelva a cerrar cuando termine.";
            }
        }

        void Window_Closed(object sender, EventArgs e)
        {
            // Teardown happens only after Closing allowed the close, so no operation should still
            // need the timer or HTTP client.
            ClosePeakCard();
            hoverTimer.Stop();
            http.Dispose();
        }

        RalvinoStationScientificContext RalvinoReactiveContext()
        {
            // Without a study the assistant gets a placeholder name and an empty dictionary.
            if (session.Study is not PrimeStudy study)
                return new RalvinoStationScientificContext(
                    "No active study",
                    new Dictionary<string, string>());
            PrimeMapOptions options;
            // Unparseable editor fields don't fail the context; the assistant is told the editor
            // is incomplete and why.
            try { options = ReadOptions(); }
            catch (Exception error) when (error is ArgumentException or FormatException
                or OverflowException or InvalidOperationException)
            {
                return new RalvinoStationScientificContext(study.Name,
                    new Dictionary<string, string>
                    {
                        ["editorStatus"] = "incomplete",
                        ["editorIssue"] = error.Message,
                        ["synthetic"] = study.Synthetic.ToString(),
                    });
            }
            // FirstOrDefault tolerates a study with no rows; each first-acquisition field then
            // reads "unknown".
            AcquisitionRow? firstAcquisition = study.Rows.FirstOrDefault();
            return new RalvinoStationScientificContext(study.Name,
                new Dictionary<string, string>
                {
                    ["synthetic"] = study.Synthetic.ToString(),
                    ["acquisitionKind"] = study.Kind.ToString(),
                    ["spectraCount"] = study.Spectra.Length.ToString(),
                    ["sourcePointsPerBin"] = study.SpectralBinPoints.ToString(),
                    ["engine"] = options.Solver.Engine,
                    ["method"] = options.Solver.Algorithm,
                    ["internalReferencesEnabled"] =
                        options.Calibration.UseInternalReferences.ToString(),
                    ["targetTemperatureK"] =
                        options.Calibration.TargetTemperatureK.ToString(
                            "G9", CultureInfo.InvariantCulture),
                    ["massModel"] = options.Mass.Model,
                    ["encodingEvidence"] = study.EncodingEvidence,
                    ["firstAcquisitionSequence"] = firstAcquisition?.Sequence ?? "unknown",
                    ["firstAcquisitionNucleus"] = firstAcquisition?.Nucleus ?? "unknown",
                    ["firstAcquisitionSolvent"] = firstAcquisition?.Solvent ?? "unknown",
                    ["firstAcquisitionTitle"] = firstAcquisition?.Title ?? "unknown",
                    ["acquisitionTemperatureRangeK"] =
                        study.Rows.Length == 0
                            ? "unknown"
                            : $"{study.Rows.Min(x => x.TemperatureK).ToString("G9", CultureInfo.InvariantCulture)}–{study.Rows.Max(x => x.TemperatureK).ToString("G9", CultureInfo.InvariantCulture)}",
                });
        }

        string RalvinoStationLocalAIContextHash()
        {
            // A fixed token stands for "no study" so the hash is still a non-empty string.
            if (session.Study is null) return "no-active-prime-study";
            try
            {
                return RalvinoPrimeStationOrchestrator.ContextHash(Study, ReadOptions());
            }
            catch (Exception error) when (error is ArgumentException or FormatException
                or OverflowException or InvalidOperationException)
            {
                // When options won't parse, the hash is built from the raw editor text, so edits
                // to invalid fields still change it.
                return PrimeJson.Hash(new
                {
                    Study.Fingerprint,
                    BackendOptionsMerged = true,
                    LegacyOptions = session.Options,
                    Range = new[] { DMin.Text, DMax.Text, PpmMin.Text, PpmMax.Text, Iterations.Text, Rank.Text, Lambda.Text },
                    Method = Method.SelectedItem?.ToString(),
                    Scale = Scale.SelectedItem?.ToString(),
                    Gaussian.IsChecked,
                });
            }
        }

        PelbeTor.Core.SpectrumData? RalvinoReactiveGeneration()
        {
            PrimeStudy? study = session.Study;
            if (study is null || study.Spectra.Length == 0) return null;
            // Picks the spectrum with the smallest BSi when there is one value per spectrum,
            // otherwise the first; with BSi {0.5, 0.1, 0.1} IndexOf returns 1, the first of the
            // tied minima.
            int first = study.BSi.Length == study.Spectra.Length
                ? Array.IndexOf(study.BSi, study.BSi.Min())
                : 0;
            return new PelbeTor.Core.SpectrumData
            {
                Ppm = study.Ppm.ToArray(),
                Intensity = study.Spectra[first].ToArray(),
                ExperimentNumber = study.Rows[first].Experiment,
                SourcePath = study.Root
            };
        }

        void SupportPreviewChanged(object? sender, EventArgs e)
        {
            if (CheckAccess()) RefreshProjectionComponentControls();
            else Dispatcher.BeginInvoke(new Action(RefreshProjectionComponentControls));
        }


    void ScientificConfigurationChanged(object? sender, EventArgs args)
    {
        if (CheckAccess()) RefreshScientificConfigurationNotice();
        else Dispatcher.BeginInvoke(new Action(RefreshScientificConfigurationNotice));
    }

    /// <summary>
    /// ToString returns Label, so list controls display the label while Id identifies the result.
    /// </summary>
    sealed record BatchResultChoice(string Id, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Carries a map together with the session, revision, acquisition fingerprint and cancellation
    /// token it was produced under.
    /// </summary>
    sealed record MapPublication(
        PrimeSession Source,
        PrimeMap Map,
        long Revision,
        string AcquisitionFingerprint,
        CancellationToken Token);

    sealed partial record PreparedRecovery(
        PrimeSession Session,
        Dictionary<string, string> Editor,
        double? SelectedPpm,
        PrimeBatchDocument? Batch,
        string? BatchPath,
        string? BatchSha256,
        string? BatchUnavailableReason);

    /// <summary>
    /// A new instance starts with default assistant settings and with proactive and motion both on.
    /// </summary>
    sealed class PrimePreferences
    {
        public AssistantSettings Assistant { get; set; } = new();
        public bool Proactive { get; set; } = true;
        public bool Motion { get; set; } = true;
    }

    /// <summary>
    /// Throws with the label when the condition fails; a passing check's label is appended to the
    /// checks list.
    /// </summary>
    static void Check(bool ok, string label, ref MacroChecks a)
    { if (!ok) throw new InvalidOperationException(label); a.checks.Add(label); }

    internal static void PrepareHiddenWindow(Window w)
    {
        // Shown without activation or taskbar entry and placed far off-screen, so layout runs
        // without the window being visible.
        w.ShowActivated=false; w.ShowInTaskbar=false; w.WindowStartupLocation=WindowStartupLocation.Manual;
        w.Left=-10000; w.Top=-10000; w.Show(); w.UpdateLayout();
    }
    /// <summary>
    /// Same pass/fail recording as the other Check overload, for smoke checks.
    /// </summary>
    static void Check(bool ok, string label, ref SmokeChecks a)
    { if (!ok) throw new InvalidOperationException(label); a.checks.Add(label); }
    internal static void Command(ItemsControl host, string text, Action action, bool enabled = true)
    {
        // Each menu item runs its action on click; disabled items are still added but can't be
        // clicked.
        var item=new MenuItem{Header=text,IsEnabled=enabled};
        item.Click += (_,_)=>action();
        host.Items.Add(item);
    }
    /// <summary>
    /// Accepts "SI" or "YES" after trimming, ignoring case; " si " is true, "y" is false.
    /// </summary>
    internal static bool Yes(string value) =>
        value.Trim().Equals("SI", StringComparison.OrdinalIgnoreCase)
        || value.Trim().Equals("YES", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Counts the node itself plus every descendant in the visual tree, recursing through each
    /// child.
    /// </summary>
    static int VisualNodes(DependencyObject node) =>
        1+Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(node))
            .Sum(i=>VisualNodes(VisualTreeHelper.GetChild(node,i)));
}
