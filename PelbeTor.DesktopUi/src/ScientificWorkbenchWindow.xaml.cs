/*
 * Part of a WPF window that runs the overlap fit and the resolution benchmark off the UI thread,
 * then binds their results to controls and records them with SetReviewResult. It also walks the
 * control tree so that later edits call InvalidatePendingReview, builds scrollable sample-study
 * tabs, and routes sample-study and spectral Mn buttons to shared loaders keyed by strings such as
 * "comparison", "kinetics" and "training". Language-change handlers move back to the dispatcher
 * thread and replay stored label actions before re-rendering. Edit handlers consult
 * sampleStudiesUpdating so that programmatic updates do not count as user edits.
 */
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

public sealed partial class ScientificWorkbenchWindow : Window
{
    /// <summary>
    /// Reads one value per ppm point from columns named "I" plus the index, so three ppm points
    /// read I0, I1 and I2 from the row.
    /// </summary>
    private static double[] SignalIntensities(double[] ppm, DataRow r)
    {
        return Enumerable.Range(0, ppm.Length).Select(i => Numeric(r, "I" + i)).ToArray();
    }

    private async Task FitOverlap(OverlapInput input, ItemsControl areas, TextBlock note, CancellationToken ct)
    {
        // The token goes to both Task.Run and Fit: Task.Run uses it only to skip work that has not
        // yet started, and stopping a fit already running is left to Fit.
        var result = await Task.Run(() => QuantitativeOverlap.Fit(input, ct), ct);
        // Stores the input together with the result, so the recorded review carries what produced
        // it.
        SetReviewResult("overlap", new { Input = input, Result = result }, false);
        // Rows are numbered from 1, and index i is also used for PredictedAreas and
        // UnassignedAreas, so both must be at least as long as ObservedAreas.
        areas.ItemsSource = Enumerable.Range(0, result.ObservedAreas.Length)
            .Select(i => new { Component = i + 1, Observed = result.ObservedAreas[i], Predicted = result.PredictedAreas[i], Unassigned = result.UnassignedAreas[i] })
            .ToArray();
        note.Text = L("residuo", "residual") + $"={result.RelativeResidual:G6} · " + L("condición kernel", "kernel condition")
            + $"={result.KernelCondition:G6}\n" + UiText.TranslateDisplay(result.Notice);
    }

    private async Task RunResolutionBenchmark(DataGrid resultTable, TextBlock note)
    {
        // The benchmark reuses the linked signal's BSi values, so it cannot run without a signal.
        if (signal == null)
            throw new InvalidOperationException(L("Abra desde una señal real para reutilizar sus b, no para convertir el ensayo en una medida.", "Open from a linked signal to reuse its b values, not to convert a simulation into a measurement."));
        // All form fields are read here on the UI thread, before Run, so the background work uses
        // a fixed copy of the inputs.
        var request = new ResolutionBenchmarkInput(signal.BSi.ToArray(), SelectedConfigurations(), Value("resSlow"),
            Numbers("resRatios"), Numbers("resAreas"), Numbers("resSnr"), Integer("resRepeats"), Integer("resSeed"),
            Value("resDTolerance"), Value("resAreaTolerance"));
        // Progress<T> captures the synchronization context it is created on, so reports raised by
        // the worker update status.Text on the UI thread.
        var reporter = new Progress<string>(s => status.Text = s);
        await Run(async ct =>
        {
            var result = await Task.Run(() => ScientificResolutionBenchmark.Run(request, reporter, ct), ct);
            SetReviewResult("resolution-benchmark", result, true);
            resultTable.ItemsSource = result.Summaries;
            note.Text = UiText.TranslateDisplay(result.Notice);
        });

        // Splits a semicolon list, trimming entries and dropping empty ones, so "0.5; 1;;2" yields
        // three numbers parsed by Number.
        double[] Numbers(string key) => fields[key].Text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Number).ToArray();
    }

    /// <summary>
    /// Only controls already in the logical tree when this runs get handlers; controls added
    /// afterwards are not tracked.
    /// </summary>
    private void RegisterModifiedDocument()
    {
        var seen = new HashSet<DependencyObject>();
        void Register(DependencyObject value)
        {
            // The seen set stops a node that is reached twice from being wired twice.
            if (!seen.Add(value)) return;
            // The review checkboxes are excluded, so ticking a confirmation does not invalidate
            // the review it confirms.
            if (value is CheckBox toggle
                && !ReferenceEquals(toggle, acceptanceConfirmed)
                && !ReferenceEquals(toggle, jointRetainReviewed)
                && !ReferenceEquals(toggle, spectralMnRetentionReviewed)
                && !ReferenceEquals(toggle, sampleStudiesRetainReviewed))
            {
                toggle.Checked += (_, _) => InvalidatePendingReview();
                toggle.Unchecked += (_, _) => InvalidatePendingReview();
            }
            if (value is ComboBox combo)
                combo.SelectionChanged += (_, _) => InvalidatePendingReview();
            // Read-only boxes, the acceptance note and any box held in fields never invalidate the
            // review.
            if (value is TextBox box && !box.IsReadOnly && !ReferenceEquals(box, acceptanceNote) && !fields.Values.Contains(box))
                box.TextChanged += (_, _) => InvalidatePendingReview();
            // GetChildren can return plain objects such as string content, so only
            // DependencyObject children are visited.
            foreach (var child in LogicalTreeHelper.GetChildren(value).OfType<DependencyObject>())
                Register(child);
        }
        Register(this);
    }

    /// <summary>
    /// Returns the inner stack for the caller to fill, while the tab and its scroll viewer are
    /// added to studies here.
    /// </summary>
    private StackPanel CreateSampleStudyPage(TabControl studies, string name, string es, string en, string active)
    {
        var stack = new StackPanel { Margin = new Thickness(10) };
        DesktopUiLocalization.SetSkip(stack, true);
        // The height cap is the window height minus 500, with a floor of 180: a height of 900
        // gives 400, and 600 gives 180. Each resize recomputes the cap from ActualHeight.
        var scroll = new ScrollViewer { Name = name + "Scroll", Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = Math.Max(180, Height - 500) };
        SizeChanged += (_, _) => scroll.MaxHeight = Math.Max(180, ActualHeight - 500);
        var tab = new TabItem { Name = name, Content = scroll };
        // The header is set only when the stored action runs, which lets a language refresh apply
        // it again.
        DesktopUiLocalization.SetSkip(tab, true); sampleStudiesLabels.Add(() => tab.Header = L(es, en));
        studies.Items.Add(tab);
        // Focusing the tab records which study type is active.
        tab.GotFocus += (_, _) => sampleStudiesActive = active;
        return stack;
    }

    private Task LoadSampleStudyJson()
    {
        return OpenSampleStudies("comparison");
    }

    private Task LoadSampleStudyTemplate()
    {
        // The synchronous loaders return a completed task so they match the signature of the JSON
        // loaders, which delegate to OpenSampleStudies.
        ConfigureSampleComparison(SampleStudies.Template());
        return Task.CompletedTask;
    }

    private Task LoadSampleStudyExample()
    {
        ConfigureSampleComparison(SampleStudies.Example());
        return Task.CompletedTask;
    }

    private Task CommitSampleStudyJsonToJoint()
    {
        CommitSampleComparisonBasic();
        return Task.CompletedTask;
    }

    private Task LoadSampleKineticsJson()
    {
        return OpenSampleStudies("kinetics");
    }

    private Task LoadSampleKineticsTemplate()
    {
        ConfigureSampleKinetics(SampleKinetics.Template());
        return Task.CompletedTask;
    }

    private Task LoadSampleKineticsExample()
    {
        ConfigureSampleKinetics(SampleKinetics.Example());
        return Task.CompletedTask;
    }

    private void ResetSampleStudyForEditing()
    {
        sampleKineticsQuantitative.Content = L($"Protocolo cuantitativo revisado · evidencia obligatoria en JSON", $"Quantitative protocol reviewed · evidence required in JSON");
    }

    private void SampleStudiesEdited(object sender, RoutedEventArgs e)
    {
        // Changes made while sampleStudiesUpdating is set do not mark the basic kinetics form
        // dirty.
        if (!sampleStudiesUpdating) sampleKineticsBasicDirty = true;
        SampleStudiesEdited();
    }

    private void SampleStudiesJsonEdited(object sender, RoutedEventArgs e)
    {
        if (!sampleStudiesUpdating) sampleKineticsBasicDirty = true;
        SampleStudiesEdited();
    }

    private Task CommitSampleKineticsJsonToJoint()
    {
        CommitSampleKineticsBasic();
        return Task.CompletedTask;
    }

    private Task ReviewKineticsRetention()
    {
        return OpenSampleStudies("review");
    }

    private void AcceptSampleStudiesRetentionBoundaries()
    {
        sampleStudiesRetainReviewed.Content = L("He revisado sus límites; conservar estudio independiente en el proyecto", "I reviewed its limitations; retain a standalone study in the project");
    }

    private void SampleStudiesChecked(object sender, RoutedEventArgs e) => UpdateSampleStudiesActions();

    private void SampleStudiesUnchecked(object sender, RoutedEventArgs e) => UpdateSampleStudiesActions();

    private void SampleComparisonTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!sampleStudiesUpdating)
        {
            // A JSON edit clears the basic dirty flag and rebuilds the basic fields from the JSON
            // text. This is skipped during programmatic updates so the refresh does not feed back
            // into itself.
            sampleComparisonBasicDirty = false;
            RefreshSampleStudiesBasicFromJson("comparison");
        }
        SampleStudiesEdited();
    }
    private void SampleKineticsTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!sampleStudiesUpdating)
        {
            sampleKineticsBasicDirty = false;
            RefreshSampleStudiesBasicFromJson("kinetics");
        }
        SampleStudiesEdited();
    }

    private void UpdateSampleStudiesLanguage(object? sender, EventArgs e)
    {
        // LanguageChanged may fire on another thread, so the call is re-queued on the dispatcher
        // and this invocation returns.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => UpdateSampleStudiesLanguage(sender, e)); return; }
        foreach (var label in sampleStudiesLabels) label();
        RenderSampleStudies();
        UpdateSampleStudiesActions();
    }

    private void UnsubscribeSampleStudiesLanguage(object? sender, EventArgs e)
    {
        // UiText.LanguageChanged is static and keeps a reference to each subscriber; removing the
        // handler lets the window be collected.
        UiText.LanguageChanged -= UpdateSampleStudiesLanguage;
    }

    private Task ExportSampleStudyPage(StackPanel page, StackPanel comparisonPage)
    {
        // Any page other than comparisonPage exports as kinetics.
        return ExportSampleStudiesDraft(page == comparisonPage ? "comparison" : "kinetics");
    }

    private static Action LocalizedText(TextBlock block, string es, string en)
    {
        // The text is assigned only when the returned action is invoked.
        return () => block.Text = L(es, en);
    }

    private void RefreshSpectralMnLanguage(TabItem tab)
    {
        tab.Header = L("Mn espectral · experimental", "Spectral Mn · experimental");
    }

    private void LoadSpectralMnQuery()
    {
        ConfigureSpectralMnTraining(SpectralMn.Template());
    }

    private void LoadSpectralMnStaleExample()
    {
        // A query template needs an existing model, so this throws when spectralMnModel is null.
        ConfigureSpectralMnQuery(SpectralMn.QueryTemplate(
            spectralMnModel ?? throw new InvalidOperationException(L("Abra o entrene primero un modelo.", "Open or train a model first."))));
    }

    private void ResetSpectralMnRetentionReview()
    {
        spectralMnRetentionReviewed.Content = L("Conservar estudio independiente EXPERIMENTAL en el proyecto actual; NO como resultado de la muestra", "Keep independent EXPERIMENTAL study in the current project; NOT as the sample result");
    }

    private void SpectralMnChecked(object sender, RoutedEventArgs e) => UpdateSpectralMnActions();
    private void SpectralMnUnchecked(object sender, RoutedEventArgs e) => UpdateSpectralMnActions();

    /// <summary>
    /// Each editor reports its own key, so only that input is handled as changed.
    /// </summary>
    private void SpectralMnTrainingChanged(object sender, TextChangedEventArgs e) => SpectralMnInputChanged("training");
    private void SpectralMnQueryChanged(object sender, TextChangedEventArgs e) => SpectralMnInputChanged("query");
    private void SpectralMnDiffusionChanged(object sender, TextChangedEventArgs e) => SpectralMnInputChanged("diffusion");

    private void UpdateSpectralMnLanguage(object? sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => UpdateSpectralMnLanguage(sender, e)); return; }
        foreach (var label in spectralMnLanguageRefresh) label();
        RenderSpectralMn();
        UpdateSpectralMnActions();
        RefreshSpectralMnError();
    }

    private void UnsubscribeSpectralMnLanguage(object? sender, EventArgs e)
    {
        UiText.LanguageChanged -= UpdateSpectralMnLanguage;
    }

    private async Task RecomputeSpectralMnDisagreement(SpectralMnPrediction prediction, SpectralMnDiffusionComparison diffusion,
        long epoch, string hash, CancellationToken token)
    {
        // Passing the token to Task.Run does not stop a comparison already running, hence the
        // explicit check afterwards.
        var disagreement = await Task.Run(() => SpectralMn.Compare(prediction, diffusion), token);
        token.ThrowIfCancellationRequested();
        // The result is published only if the epoch, the prediction fingerprint and the hash of
        // the diffusion JSON re-read from the editor all still match the values taken at the
        // start. Any change throws instead of publishing.
        if (spectralMnEpoch != epoch
            || spectralMnPrediction?.Fingerprint != prediction.Fingerprint
            || ScientificReliability.Hash(ReadSpectralMnJson<SpectralMnDiffusionComparison>(spectralMnDiffusionEditor.Text)) != hash)
            throw new InvalidOperationException(L("La comparación cambió; no se publica un desacuerdo obsoleto.", "Comparison changed; no stale disagreement is published."));
        // Validation runs before the snapshot is stored, so a failing comparison leaves the
        // previous disagreement in place.
        disagreement.Validate();
        spectralMnDisagreement = disagreement.Snapshot();
        PublishSpectralMn("spectral-mn-disagreement", disagreement.Prediction.QueryHash, disagreement,
            disagreement.Prediction.SyntheticQaOnly, null);
        RenderSpectralMn();
    }
}
