/*
 * Runs and presents attenuation-curvature inspections for the workspace's resonances.
 * CreateAttenuationInspectionRequest turns a trace's points in the displayed scope into an
 * OverlapAnalysisInput on either a physical b axis or a relative (g/100)² axis, and hashes all
 * inputs into a signature. ScheduleAttenuationInspection runs at most one inspection per
 * trace-and-scope key and signature, skipping cached results and sharing pending tasks. The batch
 * review walks every resonance in turn. Shared state is the generation counter and the
 * dictionaries keyed by "traceId|scope" or "key|signature", which ResetAttenuationInspectionCache
 * clears together. The string properties build bilingual text for the inspection window, and
 * ReviewSignedWindow gives a separate read-only signed-mean fit.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Data;
using PelbeTor.Core;
using PelbeTor.Desktop.Controls;
using PelbeTor.Desktop.Infrastructure;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.Storage;

namespace PelbeTor.Desktop;

public sealed partial class WorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// True only when the newest signature requested for the current key still has a pending task,
    /// so an older run that is still in flight for a superseded signature does not count.
    /// </summary>
    private bool IsCurrentAttenuationInspectionPending =>
        AttenuationInspectionKey() is { } key
        && latestAttenuationInspectionRequests.TryGetValue(key, out var signature)
        && pendingAttenuationInspections.ContainsKey(key + "|" + signature);
    /// <summary>
    /// With no inspection this falls back to generic relative-axis wording, so the view always has
    /// axis context to show.
    /// </summary>
    public string AttenuationInspectionAxisContext => CurrentAttenuationInspection?.AxisEvidence
        ?? ReviewText("Pendientes y fracciones pueden revisarse en el eje relativo; D de componentes requiere una codificación física validada.", "Slopes and fractions can be inspected on the relative axis; component D requires validated physical encoding.");
    public string AttenuationCurvatureSummary
    {
        get
        {
            // Returns an empty string until an inspection result exists, so the view can hide the
            // block.
            if (CurrentAttenuationInspection?.Result is not { } result) return "";
            var curvature = result.Curvature;
            // Each value goes through Optional, so missing or non-finite statistics appear as "—"
            // and do not break the text.
            return ReviewText("Curvatura observada (cuadrática de ln I; x normalizada): ", "Observed curvature (quadratic ln I; normalized x): ") + Optional(curvature.ObservedQuadraticCurvature) + " · SE=" + Optional(curvature.ObservedQuadraticStandardError) + "\n" +
                ReviewText("Curvatura del modelo (x normalizada): ", "Model curvature (normalized x): ") + Optional(curvature.NormalizedCurvature) + " · SE=" + Optional(curvature.StandardError) + " · |κ/SE|=" + Optional(curvature.Significance) + "\n" +
                ReviewText("Pendiente inicial / final (x normalizada): ", "Early / late slope (normalized x): ") + Optional(curvature.EarlyLogSlope) + " / " + Optional(curvature.LateLogSlope) + " · " + ReviewText("contraste: ", "contrast: ") + Optional(curvature.SlopeContrast) + "\n" +
                ReviewText("El contraste es descriptivo; no identifica por sí solo moléculas ni un número de especies.", "The contrast is descriptive; it does not by itself identify molecules or a species count.");
        }
    }
    /// <summary>
    /// Text is produced only when the result carries a ReferenceX; the physical axis labels it as b
    /// in s/m², and the relative axis labels it as a bare x.
    /// </summary>
    public string AttenuationFractionContext => CurrentAttenuationInspection?.Result is { ReferenceX: double x } result
        ? ReviewText("Fracciones de respuesta en ", "Response fractions at ") + (result.AxisKind == OverlapAxisKind.Physical ? "b=" + F(x, "G6") + " s/m²" : "x=" + F(x, "G6")) +
            ReviewText(". No son fracciones molares ni concentraciones; las incertidumbres mostradas son condicionales al modelo.", ". These are neither mole fractions nor concentrations; displayed uncertainties are conditional on the model.")
        : "";
    /// <summary>
    /// Lines are joined in a fixed order: diagnostic, information criteria with noise,
    /// leave-one-out stability, order 3 versus 2, then evidence, warnings and method. Null or blank
    /// lines, such as an empty Diagnostic, are dropped.
    /// </summary>
    public string AttenuationInspectionEvidence => CurrentAttenuationInspection?.Result is { } result
        ? string.Join("\n", new[]
        {
            result.Diagnostic,
            $"ΔAICc={Optional(result.DeltaAICc)} · ΔBIC={Optional(result.DeltaBIC)} · " + ReviewText("σ de ruido: ", "Noise σ: ") + Optional(result.NoiseStandardDeviation) + " · " + result. NoiseSource,
            ReviewText("Validación interna leave-one-out · cambio relativo máximo de tasa: ", "Internal leave-one-out check · maximum relative rate change: ") + Optional(result.MaximumLeaveOneOutRateRelativeChange) +
                " · " + ReviewText("cambio de fracción: ", "fraction change: ") + Optional(result.MaximumLeaveOneOutFractionChange)
        }.Concat([ReviewText("Orden 3 frente a 2: ", "Order 3 versus 2: ") + "ΔAICc=" + Optional(result.DeltaAICcThreeVsTwo) + " · ΔBIC=" + Optional(result.DeltaBICThreeVsTwo)]).Concat(result.Evidence).Concat(result.Warnings)
        .Concat([ReviewText("Método: ", "Method: ") + result.SourceMethodVersion]).Where(line => !string.IsNullOrWhiteSpace(line)))
        : "";
    /// <summary>
    /// Null, NaN and infinite values become "—", and finite values use five significant digits; for
    /// example 0.000123456 becomes "0.00012346".
    /// </summary>
    private static string Optional(double? value) => value is { } finite && double.IsFinite(finite) ? F(finite, "G5") : "—";
    /// <summary>
    /// Two or more resolved components take precedence over Status. Only single-component or
    /// unresolved results fall through to the status mapping, and any other status gets the
    /// unresolved wording.
    /// </summary>
    private static string InspectionStatus(OverlapAnalysisResult result) => result.ResolvedComponentCount >= 2
        ? ReviewText($"Indicios compatibles con {result.ResolvedComponentCount} componentes de atenuación; revisión condicionada al modelo.", $"Evidence compatible with {result.ResolvedComponentCount} attenuation components; model-conditional inspection.")
        : result.Status switch
        {
            OverlapAnalysisStatus.ExternalReferenceRequired => ReviewText("Una componente compatible · no demuestra ausencia de solapamiento.", "One compatible component · this does not establish absence of overlap."),
            OverlapAnalysisStatus.Insufficient => ReviewText("Datos insuficientes para resolver componentes.", "Insufficient data to resolve components."),
            OverlapAnalysisStatus.Ambiguous => ReviewText("Revisa los datos incluidos antes de interpretar componentes.", "Review the included data before interpreting components."),
            _ => ReviewText("Componentes no resueltos · conserva el ajuste y revisa la evidencia.", "Components unresolved · retain the fit and inspect the evidence.")
        };
    private void InitializeAttenuationInspection()
    {
        // The command delegates re-check Busy, the selection and the displayed scope. The batch
        // command is also disabled while a batch is running, so a second batch cannot start.
        // Export needs at least one current review.
        ReviewAttenuationCommand = new RelayCommand(async () => await GuardAsync(() => ReviewAttenuationAsync()), () => !Busy && SelectedResonance != null && DisplayedScopeKey() != null);
        ReviewAllAttenuationsCommand = new RelayCommand(async () => await GuardAsync(() => ReviewAllAttenuationsAsync()), () => !Busy && !attenuationBatchRunning && Resonances.Count > 0 && DisplayedScopeKey() != null);
        OpenAttenuationInspectionCommand = new RelayCommand(OpenAttenuationInspection, () => !Busy && SelectedResonance != null);
        ExportAttenuationInspectionCommand = new RelayCommand(ChooseAttenuationInspectionExport, () => !Busy && currentAttenuationReviews > 0);
    }
    /// <summary>
    /// Opens a modal window that owns an AttenuationInspectionView bound to this view model, so the
    /// view reads the same properties and commands.
    /// </summary>
    public void OpenAttenuationInspection()
    {
        // Each size is the smaller of a fixed cap and a share of the work area; on a
        // 1000-pixel-wide work area the width becomes 950 rather than 1140.
        var window = new Window
        {
            Title = ReviewText("Curvatura y componentes · PelbeTor", "Curvature and components · PelbeTor"),
            Width = Math.Min(1140, SystemParameters.WorkArea.Width * 0.95),
            Height = Math.Min(900, SystemParameters.WorkArea.Height * 0.94),
            MinWidth = 730, MinHeight = 520,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Content = new PelbeTor.Desktop.Controls.AttenuationInspectionView(this)
        };
        // An owner is set only when a main window exists; CenterOwner depends on it for placement.
        if (Application.Current?.MainWindow is { } owner)
            window.Owner = owner;
        _ = window.ShowDialog();
    }
    public void SelectAttenuationResonance(string traceId)
    {
        // An unknown trace id leaves the current selection unchanged.
        if (Resonances.FirstOrDefault(row => row.Model.Id == traceId) is { } row)
            SelectedResonance = row;
    }
    public void RefreshAttenuationInspectionPresentation()
    {
        // Raises change notifications for every inspection-related property, so after any state
        // change the whole inspection view re-reads its values.
        foreach (var property in new[] { nameof(AutomaticAttenuationInspection), nameof(ShowAttenuationInspectionCurves),
            nameof(MaximumAttenuationComponents), nameof(AttenuationNoiseStandardDeviationText), nameof(AttenuationInspectionSummary),
            nameof(AttenuationInspectionAxisContext), nameof(AttenuationCurvatureSummary), nameof(AttenuationFractionContext), nameof(AttenuationInspectionEvidence),
            nameof(CurrentAttenuationInspection), nameof(AttenuationInspectionSeries), nameof(AttenuationComponentRows), nameof(AttenuationResonanceRows), nameof(AttenuationInspectionProgress),
            nameof(AttenuationSelectedTraceId), nameof(AttenuationInspectionResonance), nameof(AttenuationInspectionRamp) })
            Notify(property);
        // Commands' CanExecute depends on Busy, the batch flag and the review counts, which are
        // not observable properties, so WPF is asked to re-query them.
        CommandManager.InvalidateRequerySuggested();
    }
    private void ResetAttenuationInspectionCache()
    {
        // Incrementing the generation lets a running batch loop see the reset and stop before it
        // schedules more work.
        attenuationInspectionGeneration++;
        attenuationInspectionOptions.Clear();
        attenuationInspectionCache.Clear();
        latestAttenuationInspectionRequests.Clear();
        pendingAttenuationInspections.Clear();
        failedAttenuationInspections.Clear();
        CurrentAttenuationInspection = null;
        AttenuationInspectionSeries = [];
        AttenuationComponentRows = [];
        AttenuationResonanceRows = [];
        attenuationInspectionIssue = "";
        currentAttenuationReviews = activeAttenuationReviews = 0;
    }
    /// <summary>
    /// Returns null when there is no displayed scope, when legacy Bruker spectra or the acquisition
    /// group rule out attenuation, or when the trace has no points in scope. An unparsable or
    /// non-positive noise entry throws, while a blank entry leaves noise null so the analysis
    /// estimates it.
    /// </summary>
    private InspectionRequest CreateAttenuationInspectionRequest(TraceState trace)
    {
        if (DisplayedScopeKey() is not { } scope)
            return null;
        if (AnalysisSpectra().Any(LegacyBruker) || DisplayedAcquisition is { } group && !GroupAllowsAttenuation(group))
            return null;
        var options = InspectionOptions(trace);
        double? noise = null;
        if (!string.IsNullOrWhiteSpace(options.NoiseText))
        {
            if (!TryNumber(options.NoiseText, out var explicitNoise) || explicitNoise <= 0)
                throw new ArgumentException(ReviewText("σ de ruido debe ser positiva; deja el campo vacío para estimarla.", "Noise σ must be positive; leave it blank to estimate it."));
            noise = explicitNoise;
        }
        var points = ScopePoints(trace, scope).ToArray();
        if (points.Length == 0)
            return null;
        bool physical = false;
        double scale = 1;
        string axisEvidence = ReviewText("Eje relativo (g/100)²: las tasas se muestran como pendientes; D de componentes pendiente de conversión física validada.", "Relative (g/100)² axis: rates are shown as slopes; component D awaits validated physical conversion.");
        // With explicit SI b, the physical axis is used only if every included point has a finite,
        // non-negative b whose review fingerprint matches the current review. Otherwise the axis
        // stays relative.
        if (UsesExplicitPhysicalB)
        {
            try
            {
                ValidatePhysicalReviewForCalculation();
                var fingerprint = Settings.BrukerExplicitBReview.Fingerprint;
                if (points.Where(point => point.Included).All(point => point.BValueSi is { } value && double.IsFinite(value) && value >= 0 && point.BReviewFingerprint == fingerprint))
                {
                    physical = true;
                    scale = 1e9;
                    axisEvidence = ReviewText("b SI validado contra las fuentes y su revisión. D de componentes se refiere a la adquisición, sin aplicar correcciones posteriores.", "SI b validated against the sources and their review. Component D refers to the acquisition, without applying later corrections.");
                }
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidDataException or IOException or UnauthorizedAccessException)
            {
                // A validation failure is not fatal; its message becomes the axis evidence, and
                // the inspection falls back to the relative axis.
                axisEvidence = ReviewText("Revisión b SI pendiente: ", "SI b review pending: ") + exception.Message;
            }
        }
        else if (Settings.AppliedProbeProfile is not null || Settings.GradientCalibrationId.Length > 0 || Settings.UseReference)
        {
            // This is exactly the rate from the resonance/ramp's verified finite
            // current calculation; acquired diffusion corrections are deliberately not supplied.
            var calculation = ValidCalculation(trace, scope);
            // Conversion needs a fit in gradient-percent-squared coordinates with a negative slope
            // plus a diffusion result. Scale = −slope / D; for example, slope −0.5 and D = 2e-9
            // m²/s give 2.5e8.
            if (calculation?.Fit is { CoordinateMode: "gradient-percent-squared", Slope: < 0 } fit && calculation.Diffusion is not null)
            {
                try
                {
                    var diffusion = ScientificEngine.CalculateDiffusion(fit, Clone(Settings));
                    var physicalRate = -fit.Slope / diffusion.Diffusion;
                    if (double.IsFinite(physicalRate) && physicalRate > 0)
                    {
                        physical = true;
                        scale = physicalRate;
                        axisEvidence = ReviewText("Conversión física procedente del cálculo actual verificado de esta resonancia y rampa; se usa el D adquirido antes de correcciones. Las pendientes siguen el eje mostrado.", "Physical conversion from this resonance and ramp's verified current calculation; acquired D before corrections is used. Slopes follow the displayed axis.");
                    }
                }
                catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or NotSupportedException)
                {
                    // A failed conversion keeps the relative axis and appends the reason to the
                    // default evidence text.
                    axisEvidence += ReviewText(" Revisión de conversión: ", " Conversion review: ") + exception.Message;
                }
            }
        }
        // X on the derived physical axis is (g/100)² × scale, and on the relative axis it is
        // (g/100)²; g = 80 gives 0.64, and |g| > 100 gives NaN. With explicit b, the physical axis
        // uses BValueSi, while the relative axis sets every X to NaN.
        var observations = points.Select(point => new OverlapObservation
        {
            Index = point.Index,
            Included = point.Included,
            Intensity = point.Intensity,
            X = physical
                ? UsesExplicitPhysicalB ? point.BValueSi ?? double.NaN : Math.Pow(point.GradientPercent / 100, 2) * scale
                : UsesExplicitPhysicalB ? double.NaN
                : Math.Abs(point.GradientPercent) <= 100 ? Math.Pow(point.GradientPercent / 100, 2) : double.NaN
        }).ToArray();
        var input = new OverlapAnalysisInput
        {
            Observations = observations,
            AxisKind = physical ? OverlapAxisKind.Physical : OverlapAxisKind.Relative,
            NoiseStandardDeviation = noise,
            MaximumComponents = options.MaximumComponents
        };
        // The signature is the SHA-256 hex of the method tag, trace, scope, full input, scale,
        // axis evidence and normalization. Changing any of them, including the evidence wording,
        // forces a new run instead of a cache hit.
        var signature = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            new { method = "positive-exp-varpro-curvature-v1", trace = trace.Id, scope, input, scale, axisEvidence, normalization = trace.NormalizationIntensity ?? points[0].Intensity }, JsonFileStore.SerializerOptions)));
        // The key is "traceId|scope", which matches the dictionaries used by scheduling.
        // Normalization falls back to the first point's intensity when the trace has none.
        return new InspectionRequest(trace.Id + "|" + scope, attenuationInspectionGeneration, trace.Id, scope, signature, scale, trace.NormalizationIntensity ?? points[0].Intensity, axisEvidence, input);
    }
    public string ReviewSignedWindow(out PlotSeries[] curves, out string axis)
    {
        curves = [];
        axis = "";
        // Needs a selected resonance with a ppm value and a buildable request. A request is built
        // only after the same scope, axis and noise checks, so the noise check can throw here too.
        if (SelectedResonance?.Model is not { Ppm: double ppm } trace || CreateAttenuationInspectionRequest(trace) is not { } request)
            return ReviewText("Selecciona una resonancia y una rampa con espectros originales.", "Select a resonance and a ramp with original spectra.");
        var points = request.Input.Observations.ToArray();
        // Every observation index must address an existing spectrum before Spectra is indexed
        // below.
        if (points.Any(p => p.Index < 0 || p.Index >= Spectra.Count) || points.Length == 0) return ReviewText("Espectros no disponibles.", "Spectra unavailable.");
        // Each spectrum is measured in a fixed ±0.04 ppm window around the resonance's δ, giving
        // one row per observation.
        var rows = points.Select(p => Spectra[p.Index].Model).Select(s => AcquiredReview.Measure(s.Ppm, s.Intensity, ppm, 0.04)).ToArray();
        var fit = AcquiredReview.Fit(points.Select(p => p.X).ToArray(), rows, points.Select(p => p.Included).ToArray());
        var zero = AcquiredReview.AllPositiveControl(points.Select(p => p.X).ToArray(), rows, points.Select(p => p.Included).ToArray());
        var text = new System.Text.StringBuilder().AppendLine(ReviewText("Media firmada fija ±0,04 ppm; fondo y σ de ventanas independientes en cada espectro. Los puntos excluidos siguen visibles. Sólo lectura.", "Fixed signed mean ±0.04 ppm; background and σ from independent windows in each spectrum. Excluded rows remain visible. Read only."))
            .AppendLine($"δ = {ppm:G7} ppm · {fit.Included.Count(z => z)}/{rows.Length} · S/N ≥ 5")
            .AppendLine(request.AxisEvidence);
        var physical = request.Input.AxisKind == OverlapAxisKind.Physical;
        text.AppendLine($"I > 0 · {zero.Included.Count(z => z)}/{rows.Length} · R² = {(double.IsFinite(zero.RSquared) ? zero.RSquared.ToString("G8") : "—")}");
        axis = physical ? "b / 10⁹ s m⁻²" : "(g/100)²";
        // Physical b values are divided by 1e9 for plotting, so b = 2.5e9 s/m² is drawn at 2.5.
        var display = physical ? 1e9 : 1.0;
        var rendered = new List<PlotSeries>();
        // Builds two scatter series, the rows kept by the fit and the excluded rows. Points with a
        // non-finite log ratio appear in neither series.
        foreach (var kept in new[] { true, false })
        {
            var indices = Enumerable.Range(0, rows.Length).Where(i => fit.Included[i] == kept && double.IsFinite(fit.LogRatio[i])).ToArray();
            rendered.Add(new PlotSeries { Name = kept ? "S/N ≥ 5" : "Excl.", X = indices.Select(i => points[i].X / display).ToArray(), Y = indices.Select(i => fit.LogRatio[i]).ToArray(), Color = kept ? Colors.DodgerBlue : Colors.Gray, Scatter = true });
        }
        // The fitted line is drawn only when the rate is finite, spanning the smallest to the
        // largest included X, with end values taken from fit.Predict.
        if (double.IsFinite(fit.Rate))
        {
            var dq = points.Where((_, i) => fit.Included[i]).Select(p => p.X).ToArray();
            var min = dq.Min(); var max = dq.Max();
            rendered.Add(new PlotSeries { Name = "OLS", X = [min / display, max / display], Y = [fit.Predict(min), fit.Predict(max)], Color = Colors.DarkOrange });
        }
        curves = rendered.ToArray();
        // The label follows the axis: D in m²/s on the physical axis, or the negated slope on the
        // relative axis.
        text.AppendLine(double.IsFinite(fit.Rate) ? $"{(physical ? "D (m²/s)" : "−m · (g/100)²")} = {fit.Rate:G9} · R² = {fit.RSquared:G8}" : ReviewText("Sin ajuste: se exige ancla, cinco niveles y pendiente decreciente.", "No fit: requires the anchor, five distinct levels and a decreasing slope."));
        text.AppendLine("Exp.  |  I  |  σ  |  S/N  |  n ventanas/windows  |  estado/status");
        // Every observation gets a table row, excluded ones included, with its status computed
        // from its X, measurement and inclusion flag.
        for (int i = 0; i < rows.Length; i++)
            text.AppendLine($"{Spectra[points[i].Index].Model.Name}  |  {rows[i].Intensity:G6}  |  {rows[i].Sigma:G5}  |  {rows[i].Snr:G5}  |  {rows[i].Windows}  |  {AcquiredReview.Status(points[i].X, rows[i], points[i].Included)}");
        return text.ToString();
    }
    public Task ReviewAttenuationAsync()
    {
        if (SelectedResonance?.Model is not { } trace)
            return Task.CompletedTask;
        var request = CreateAttenuationInspectionRequest(trace);
        // Clearing the failure marker for this exact key and signature lets an explicit review
        // retry a run that failed before.
        if (request is not null)
            failedAttenuationInspections.Remove(request.Key + "|" + request.Signature);
        return request is null ? Task.CompletedTask : ScheduleAttenuationInspection(request);
    }
    public async Task ReviewAllAttenuationsAsync()
    {
        // A batch does not start while another is running or when no scope is displayed.
        if (attenuationBatchRunning || DisplayedScopeKey() is not { } scope)
            return;
        // The generation and scope are captured so the loop can stop if a reset or scope change
        // happens while it awaits.
        int generation = attenuationInspectionGeneration;
        attenuationBatchRunning = true;
        RefreshAttenuationInspectionPresentation();
        try
        {
            // Iterates over a snapshot so the collection can change during awaits; rows removed in
            // the meantime are skipped.
            foreach (var row in Resonances.ToArray())
            {
                if (generation != attenuationInspectionGeneration || DisplayedScopeKey() != scope)
                    break;
                if (!Resonances.Contains(row))
                    continue;
                if (TryAttenuationInspectionRequest(row.Model) is { } request)
                {
                    failedAttenuationInspections.Remove(request.Key + "|" + request.Signature);
                    // Each inspection is awaited before the next is scheduled, so a batch runs one
                    // inspection at a time.
                    await ScheduleAttenuationInspection(request);
                }
            }
        }
        finally
        {
            // The finally block clears the flag and refreshes even when a run throws, so the batch
            // command becomes available again.
            attenuationBatchRunning = false;
            RefreshAttenuationOverview();
            RefreshAttenuationInspectionPresentation();
        }
    }
    private Task ScheduleAttenuationInspection(InspectionRequest request)
    {
        // The latest signature is recorded before the cache check, so
        // IsCurrentAttenuationInspectionPending always compares against the newest request.
        latestAttenuationInspectionRequests[request.Key] = request.Signature;
        if (attenuationInspectionCache.TryGetValue(request.Key, out var cached) && cached.InputSignature == request.Signature)
            return Task.CompletedTask;
        string taskKey = request.Key + "|" + request.Signature;
        // Duplicate requests for the same key and signature share the existing pending task
        // instead of starting a second run.
        if (pendingAttenuationInspections.TryGetValue(taskKey, out var pending))
            return pending;
        // RunContinuationsAsynchronously keeps awaiting code from running inline on whichever
        // thread completes the source.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        pendingAttenuationInspections[taskKey] = completion.Task;
        // The run is started without awaiting; callers wait on completion.Task, which is already
        // registered as pending.
        _ = RunAttenuationInspectionAsync(request, taskKey, completion);
        RefreshAttenuationOverview();
        RefreshAttenuationInspectionPresentation();
        return completion.Task;
    }
}
