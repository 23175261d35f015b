/*
 * Runs the workbench's reliability review and its uncertainty, acquisition-planning and
 * language-following helpers for the scientific window. RunReliabilityAsync reviews each selected
 * configuration against the current signal, optionally adds stability trials, and uses a local
 * checkpoint store to reuse earlier results. It then stores the combined review in window state
 * and fills the comparison and sensitivity grids. The uncertainty helpers read form fields, keep
 * the estimate as the last result and print it. Several helpers subscribe to the static
 * language-changed event to relabel controls, and each removes its handler when the window closes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.DesktopServices;
namespace PelbeTor.DesktopUi {
public sealed partial class ScientificWorkbenchWindow : Window {
    private async Task RunReliabilityAsync(AnalysisSettings[] configurations, bool useCache, bool checkStability, string noiseProvenance, CancellationToken token) {
        // Checkpoints live under the user's local application data folder, so cached reviews are
        // kept across sessions for the same user.
        var conservative = new ScientificCheckpoint(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTor", "ScientificCheckpoints"));
        var reviews = new List<MethodReview>();
        foreach (var s in configurations) {
            token.ThrowIfCancellationRequested();
            await Dispatcher.InvokeAsync(() => status.Text = L("Comparando ", "Comparing ") + s.InversionMethod + "…");
            // The cache key covers the signal, these settings and the forward-noise flag, so a
            // change to any of them misses the cache and recomputes the review.
            var key = ScientificCheckpoint.Key(new { signal, settings = s, forwardNoise = true });
            MethodReview? review = useCache ? await conservative.LoadAsync<MethodReview>(key, token) : null;
            // The review is computed on a worker thread only when the cache is off or has no
            // entry; status updates go through the Dispatcher because the UI must be updated on
            // its own thread.
            review ??= await Task.Run(() => ScientificReliability.Review(signal, s, true, token), token);
            if (useCache) await conservative.SaveAsync(key, review, token);
            reviews.Add(review);
        }
        // The loop adds one review per configuration, so this throws only when the configuration
        // array is empty.
        if (reviews.Count == 0) throw new ArgumentException("Seleccione al menos un método.");
        var stability = new List<MethodStabilityReview>();
        if (checkStability) {
            foreach (var configuration in configurations) {
                token.ThrowIfCancellationRequested();
                await Dispatcher.InvokeAsync(() => status.Text = L("Comprobando estabilidad: ", "Checking stability: ") + configuration.InversionMethod);
                // The key text repeats the trial count 12 and seed 73019 passed below. If one is
                // changed without the other, a cached result computed with the old values is still
                // loaded.
                var key = ScientificCheckpoint.Key(new { signal, settings = configuration, version = "stability-all-v2-12-seed73019" });
                StabilityReview? review = useCache ? await conservative.LoadAsync<StabilityReview>(key, token) : null;
                review ??= await Task.Run(() => ScientificReliability.Stability(signal, configuration, 12, 73019, token), token);
                if (useCache) await conservative.SaveAsync(key, review, token);
                stability.Add(new MethodStabilityReview(configuration.InversionMethod, ScientificReliability.SettingsFingerprint(configuration), review));
            }
        }
        // Only the first configuration's stability review fills the single stability slot, which
        // is null when stability was not checked. The full list goes to MethodStabilities. The
        // noise provenance line is appended only when that text is non-empty.
        var rel = new ReliabilityReview("scientific-reliability-v3.1-forward-noise-audit", ScientificReliability.Hash(new { signal, configurations }), signal, reviews.ToArray(), stability.FirstOrDefault()?.Review, LogAttenuation.Fit(signal.BSi, signal.Intensity), "Revisión independiente: no reemplaza el mapa ni identifica especies. Momentos sobre amplitudes de todos los bins." + (noiseProvenance.Length > 0 ? "\n" + L("Fuente y unidades del radio de ruido PALMA revisadas: ", "Reviewed PALMA noise-radius source and units: ") + noiseProvenance : "")) { MethodStabilities = stability.ToArray() };
        // Cancellation is checked before any window state is replaced, so a run cancelled at this
        // point keeps the previous reliability result on screen.
        token.ThrowIfCancellationRequested();
        reliability = rel;
        RefreshFamilyMethods();
        SetReviewResult("reliability", rel, false);
        // MeanPtUm divides MeanD by both signal factors; for example, MeanD 2.0 with factors 1.25
        // and 0.8 gives 2.0. It stays null when MeanD is null.
        comparison.ItemsSource = reviews.Select(r => new { r.Method, r.Converged, MeanPtUm = r.MeanD.HasValue ? r.MeanD.Value / (signal.ReferenceFactor * signal.TemperatureFactor) : (double?)null, r.MeanD, r.PeakD, r.MeanRhAngstrom, r.RelativeResidual, r.HeldOutError, r.EdgeFraction, r.Components, r.Status }).ToArray();
        // Flattens every stability trial into one row tagged with its method. The grid is empty
        // when stability was not checked.
        sensitivity.ItemsSource = stability.SelectMany(s => s.Review.Trials.Select(t => new { Method = s.Method, t.Label, t.Converged, t.Components, t.Unresolved, t.MeanD, t.PeakD, t.Status })).ToArray();
        RenderReliabilitySummary();
    }

    private void EstimateDiffusionUncertainty(CheckBox independence, TextBlock output) {
        // An unchecked or indeterminate box throws, so uncertainties are combined only after the
        // user confirms they reviewed correlations.
        if (independence.IsChecked != true) throw new InvalidOperationException("Revise las correlaciones antes de combinar incertidumbres.");
        // Without a loaded signal both factors default to 1. The three percentage fields are
        // divided by 100, so an entry of 2 becomes 0.02.
        var estimate = ScientificUncertainty.Diffusion(Value("ud"), signal?.ReferenceFactor ?? 1d, signal?.TemperatureFactor ?? 1d, Optional("ufit"), Optional("ub") / 100, Optional("uref") / 100, Optional("utemp") / 100, fields["uevidence"].Text, null);
        lastResult = estimate;
        // A null standard uncertainty means the budget is incomplete and is shown as a message
        // instead of a number.
        var uncertainty = estimate.StandardUncertainty?.ToString("G6", UiText.Culture) ?? UiText.T("NO ESTIMABLE: presupuesto incompleto");
        output.Text = UiText.F($"{estimate.Quantity}: {estimate.Value:G8}\nIncertidumbre estándar: {uncertainty}\nFaltan: {string.Join(", ", estimate.Missing)}\n{UiText.TranslateDisplay(estimate.Notice)}");
    }

    private void EstimateRadiusUncertainty(CheckBox independence, TextBlock rhOutput) {
        if (independence.IsChecked != true) throw new InvalidOperationException("Revise independencia/correlaciones; fuente obligatoria en el presupuesto superior.");
        // Radius uses three required values and three optional uncertainties, plus the shared
        // evidence field, with the same confirmation guard as the diffusion estimate.
        var estimate = ScientificUncertainty.Radius(Value("urh"), Value("urhd"), Value("urht"), Value("urheta"), Optional("urhdu"), Optional("urhtu"), Optional("urhetau"), fields["uevidence"].Text, null);
        lastResult = estimate;
        var uncertainty = estimate.StandardUncertainty?.ToString("G6", UiText.Culture) ?? UiText.T("incompleta");
        rhOutput.Text = UiText.F($"Rh {estimate.Value:G7} Å · u(k=1) {uncertainty}\n{UiText.TranslateDisplay(estimate.Notice)}");
    }

    private void EstimateMassUncertainty(CheckBox independence, TextBlock mOutput) {
        if (independence.IsChecked != true) throw new InvalidOperationException("Revise independencia/correlaciones; fuente obligatoria en el presupuesto superior.");
        // Mass uses a power law built from three required values, each paired with an optional
        // uncertainty.
        var estimate = ScientificUncertainty.PowerLawMass(Value("umd"), Value("uma"), Value("umb"), Optional("umdu"), Optional("umau"), Optional("umbu"), fields["uevidence"].Text, null);
        lastResult = estimate;
        var uncertainty = estimate.StandardUncertainty?.ToString("G6", UiText.Culture) ?? UiText.T("incompleta");
        mOutput.Text = UiText.F($"M aparente {estimate.Value:G7} Da · u(k=1) {uncertainty}\n{UiText.TranslateDisplay(estimate.Notice)}");
    }

    private void OpenStructureDiffusion() {
        new StructureDiffusionWindow(this).ShowDialog();
    }

    private void FollowPredictorLanguage(Button predictor) {
        EventHandler languageChanged = (sender, args) => Dispatcher.InvokeAsync(() => { predictor.Content = L("Predecir difusión desde una estructura…", "Predict diffusion from a structure…"); });
        UiText.LanguageChanged += languageChanged;
        // The event is static, so without this unsubscription the handler would keep the closed
        // window and button reachable.
        Closed += (_, _) => UiText.LanguageChanged -= languageChanged;
    }

    private void ProposeAcquisition(CheckBox evolving, DataGrid table, TextBlock detail) {
        var proposal = DiffusionAcquisitionPlanner.Propose(Value("slow"), Value("fast"), Integer("npoints"), Value("target"), evolving.IsChecked == true, 73019);
        SetReviewResult("acquisition", proposal, false);
        // SuggestedOrder holds indexes into BSi. For example, [2, 0] yields the rows (1, 2,
        // BSi[2]) and (2, 0, BSi[0]), with Order counting from 1.
        table.ItemsSource = proposal.SuggestedOrder.Select((index, i) => new { Order = i + 1, Index = index, BSi = proposal.BSi[index] }).ToArray();
        detail.Text = string.Join("\n\n", proposal.Recommendations);
    }

    /// <summary>
    /// Creates the text in the current language and registers a relabel action, so a later language
    /// change can update it through the shared list.
    /// </summary>
    private TextBlock LocalizedText(List<Action> labels, string es, string en, int size = 13, bool strong = false) {
        var item = Text(L(es, en), size, strong);
        labels.Add(() => item.Text = L(es, en));
        return item;
    }

    private void FollowProcessedExchangeLanguage(List<Action> labels, Expander advanced) {
        labels.Add(() => processedExchangeTemplate.Content = L("Preparar borrador de originales", "Prepare originals draft"));
        labels.Add(() => processedExchangeBind.Content = L("Verificar y sellar nueva revisión v2", "Verify and seal new v2 revision"));
        labels.Add(() => processedExchangeReplay.Content = L("Reextraer y ejecutar desde originales", "Re-extract and run from originals"));
        labels.Add(() => advanced.Header = L("Avanzado · replay desde originales procesados", "Advanced · replay from processed originals"));
        // Reruns every registered relabel action, including those added by LocalizedText, and then
        // redraws the summary text.
        void Refresh() {
            foreach (var label in labels) label();
            RenderProcessedExchangeSummary();
        }
        EventHandler languageChanged = (sender, args) => {
            // Runs inline when already on the UI thread; otherwise it queues the refresh without
            // waiting.
            if (Dispatcher.CheckAccess()) { Refresh(); return; }
            Dispatcher.BeginInvoke(new Action(Refresh));
        };
        UiText.LanguageChanged += languageChanged;
        Closed += (_, _) => UiText.LanguageChanged -= languageChanged;
    }

    private void OnProcessedExchangeEdited(object sender, TextChangedEventArgs e) {
        // The updating flag suppresses this handler while the code itself writes the text, so only
        // user edits mark the exchange dirty.
        if (processedExchangeUpdating) return;
        processedExchangeDirty = true;
        // An edit drops the evidence and replay and bumps the epoch, so any result tied to the
        // earlier text is discarded before the summary and action states refresh.
        processedExchangeEvidence = null;
        exchangeEpoch++;
        exchangeReplay = null;
        InvalidatePendingReview();
        RenderProcessedExchangeSummary();
        UpdateExchangeActions();
    }

    private void AttachAdvancedPlannerButton(Button button) {
        void Refresh() => button.Content = L("Formas de onda, límites y simulación rPROP…", "Waveforms, limits and rPROP simulation…");
        EventHandler languageChanged = (sender, args) => {
            if (Dispatcher.CheckAccess()) { Refresh(); return; }
            Dispatcher.BeginInvoke(new Action(Refresh));
        };
        UiText.LanguageChanged += languageChanged;
        // The click handler is attached once here, while only the language handler is detached on
        // close.
        button.Click += (_, _) => OpenAdvancedAcquisitionPlanner();
        Closed += (_, _) => UiText.LanguageChanged -= languageChanged;
    }
}

}
