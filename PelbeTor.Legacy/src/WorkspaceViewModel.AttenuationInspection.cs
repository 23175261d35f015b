/*
 * Runs the overlap analysis of the selected resonance's attenuation data and presents the result.
 * Requests are built from a trace, analysed on the thread pool, and cached by request key together
 * with the input signature. A generation counter and a map of the latest signature per key keep
 * late results from replacing newer ones. Cached snapshots feed the component table, the
 * per-resonance overview rows, the plot overlay and the CSV export. The file also builds the probe
 * calibration summaries and applies or clears a detected gradient calibration, writing the cleared
 * one to the parameter history.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.IO;
using PelbeTor.Core.Storage;
using PelbeTor.Desktop.Controls;
using PelbeTor.Desktop.Infrastructure;

namespace PelbeTor.Desktop;

public sealed partial class WorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Runs one scheduled analysis. The result is cached only if no newer generation has started
    /// and no newer signature has been recorded for the key. The completion is always given a
    /// result, never an exception, so whoever awaits it never sees a failure; failures are instead
    /// recorded by message under workKey.
    /// </summary>
    private async Task RunAttenuationInspectionAsync(
        InspectionRequest request,
        string workKey,
        TaskCompletionSource completion)
    {
        try
        {
            // Task.Run moves the engine off the calling thread. With no ConfigureAwait(false), the
            // code after the await resumes on the captured context, so on the UI thread when
            // started there.
            var result = await Task.Run(() => OverlapAnalysisEngine.Analyze(request.Input));
            // Both checks are needed. If the user edits the input after scheduling, the latest
            // signature for the key changes and this now stale result is dropped, even though the
            // generation is unchanged.
            if (request.Generation == attenuationInspectionGeneration &&
                latestAttenuationInspectionRequests.GetValueOrDefault(request.Key) == request.Signature)
            {
                attenuationInspectionCache[request.Key] = new()
                {
                    TraceId = request.TraceId,
                    ScopeKey = request.ScopeKey,
                    InputSignature = request.Signature,
                    PlotToAnalysisScale = request.PlotScale,
                    NormalizationIntensity = request.Normalization,
                    AxisEvidence = request.AxisEvidence,
                    Observations = request.Input.Observations,
                    Result = result
                };
            }
            // TrySetResult does not throw if the completion was already set elsewhere; SetResult
            // would.
            completion.TrySetResult();
        }
        catch (Exception caught)
        {
            // A failure from an older generation is dropped, so it cannot block a retry after the
            // state was reset.
            if (request.Generation == attenuationInspectionGeneration)
                failedAttenuationInspections[workKey] = caught.Message;
            completion.TrySetResult();
        }
        finally
        {
            // Pending bookkeeping and the refresh happen only for the current generation; a
            // superseded run leaves the display alone.
            if (request.Generation == attenuationInspectionGeneration)
                pendingAttenuationInspections.Remove(workKey);
            if (request.Generation == attenuationInspectionGeneration)
            {
                RefreshAttenuationOverview();
                UpdateFitPlot();
            }
        }
    }

    /// <summary>
    /// Clears the current inspection, then uses the first case that applies: a cached snapshot
    /// whose signature matches is shown, a failure recorded under "key|signature" becomes the issue
    /// text, or, when automatic and Section is 1, a new run is scheduled. Otherwise nothing happens
    /// until the user starts one. Only the four listed exception types become issue text; any other
    /// propagates.
    /// </summary>
    private void RefreshAttenuationInspection()
    {
        CurrentAttenuationInspection = null;
        attenuationInspectionIssue = "";
        var trace = SelectedResonance?.Model;
        if (trace != null)
        {
            try
            {
                if (CreateAttenuationInspectionRequest(trace) is { } request)
                {
                    if (attenuationInspectionCache.TryGetValue(request.Key, out var cached) &&
                        cached.InputSignature == request.Signature)
                    {
                        CurrentAttenuationInspection = cached;
                    }
                    else if (failedAttenuationInspections.TryGetValue(
                        request.Key + "|" + request.Signature, out var failure))
                    {
                        attenuationInspectionIssue = ReviewText(
                            "Revisión no disponible: ", "Inspection unavailable: ") + failure;
                    }
                    else if (InspectionOptions().Automatic && Section == 1)
                    {
                        ScheduleAttenuationInspection(request);
                    }
                }
            }
            catch (Exception caught) when (
                caught is ArgumentException or InvalidDataException or IOException or UnauthorizedAccessException)
            {
                attenuationInspectionIssue = caught.Message;
            }
        }
        // Worked example: with rate 0.5 and PlotToAnalysisScale 2, the slope column shows -1, and
        // a fraction of 0.25 shows as "25 %". Standard errors that are null show as a dash.
        var inspection = CurrentAttenuationInspection;
        // Rows are numbered from 1. Slopes are shown on the plotted axis; D only on the
        // diffusion-weighting axis, where the engine reports it.
        AttenuationComponentRows = inspection is null ? []
            : inspection.Result.Components.Select((component, index) => new AttenuationComponentRow
            {
                Component = ReviewText("Componente ", "Component ") + (index + 1),
                Slope = F(-component.Rate * inspection.PlotToAnalysisScale, "G6"),
                Fraction = F(component.Fraction * 100, "G5") + " %",
                FractionError = component.FractionStandardError is { } f ? F(f * 100, "G5") + " pp" : "—",
                Diffusion = inspection.Result.AxisKind == OverlapAxisKind.Logarithmic
                    ? Optional(component.Diffusion) : ReviewText("Pendiente de b", "Awaiting b"),
                RateError = component.RateStandardError is { } r ? Optional(r * inspection.PlotToAnalysisScale) : "—"
            }).ToArray();
        // Runs even when there is no current inspection, so the overview and the panel lose any
        // stale content.
        RefreshAttenuationOverview();
        RefreshAttenuationInspectionPresentation();
    }

    /// <summary>
    /// Turns the same four exception types into null, so the overview and the export skip a trace
    /// that cannot form a request instead of failing for every row.
    /// </summary>
    private InspectionRequest? TryAttenuationInspectionRequest(TraceState trace)
    {
        try { return CreateAttenuationInspectionRequest(trace); }
        catch (Exception caught) when (caught is ArgumentException or InvalidDataException
            or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Returns the cached snapshot only when its signature equals the request's. A snapshot cached
    /// for older input gives null.
    /// </summary>
    private AttenuationInspectionSnapshot? CurrentInspectionFor(InspectionRequest request) =>
        attenuationInspectionCache.GetValueOrDefault(request.Key) is { } snapshot &&
        snapshot.InputSignature == request.Signature ? snapshot : null;

    /// <summary>
    /// Maps the engine status to a short label. Any status not listed, including ones added to the
    /// enum later, reads as "Unresolved".
    /// </summary>
    private static string CompactInspectionStatus(OverlapAnalysisResult result) => result.Status switch
    {
        OverlapAnalysisStatus.ResolvedSingle => ReviewText("1 compatible", "1 compatible"),
        OverlapAnalysisStatus.ResolvedOverlap2 => ReviewText("2 componentes", "2 components"),
        OverlapAnalysisStatus.ResolvedOverlap3 => ReviewText("3 componentes", "3 components"),
        OverlapAnalysisStatus.InsufficientData => ReviewText("Datos insuficientes", "Insufficient data"),
        OverlapAnalysisStatus.InvalidInput => ReviewText("Revisar datos", "Check inputs"),
        _ => ReviewText("Sin resolver", "Unresolved")
    };

    /// <summary>
    /// Rebuilds one row per resonance for the displayed scope, or no rows when there is no scope.
    /// currentAttenuationReviews counts the traces with a current snapshot. It is counted before
    /// the query filter, so hidden rows still count.
    /// </summary>
    private void RefreshAttenuationOverview()
    {
        var scope = DisplayedScopeKey();
        currentAttenuationReviews = activeAttenuationReviews = 0;
        AttenuationResonanceRows = scope is null ? [] : Resonances.Select(resonance =>
        {
            var trace = resonance.Model;
            var request = TryAttenuationInspectionRequest(trace);
            // A trace with no request is looked up under an empty key; the signature checks below
            // still require a match against a null signature.
            _ = attenuationInspectionCache.TryGetValue(request?.Key ?? "", out var cached);
            if (cached is not null && cached.InputSignature == request?.Signature) currentAttenuationReviews++;
            // A cached conclusion from another version of the overlap method stays visible as old.
            bool compatible = cached is null || cached.Result.SourceMethodVersion == OverlapAnalysisEngine.MethodVersion;
            // Labels are chosen in this order: a current snapshot gives its compact status, then
            // an incompatible method version, then a non-inspection section, then manual mode,
            // then a run pending under the key ("Calculating"), and otherwise "Pending". A
            // snapshot of the same version whose signature no longer matches falls through to the
            // later cases.
            string status = cached is not null && cached.InputSignature == request?.Signature ? CompactInspectionStatus(cached.Result)
                : !compatible ? ReviewText("Conclusión antigua", "Old conclusion")
                : Section != 1 ? ReviewText("Pendiente", "Pending")
                : !InspectionOptions().Automatic ? ReviewText("Manual", "Manual") :
                pendingAttenuationInspections.ContainsKey(request?.Key ?? "")
                ? ReviewText("Calculando", "Calculating") : ReviewText("Pendiente", "Pending");
            // The review text replaces the status only when a snapshot exists, its signature still
            // matches and its method version differs. In every other case the conclusion repeats
            // the status.
            string conclusion = cached is null || cached.InputSignature != request?.Signature || compatible ? status
                : ReviewText("Revisar conclusión anterior; sus constantes son comparativas.", "Review old conclusion: constants are comparative.");
            // Rows that do not match the query are left out. The ppm value is formatted invariantly
            // to four decimals, so a query like "1.2345" matches regardless of culture.
            var result = cached is not null && cached.InputSignature == request?.Signature ? cached.Result : null;
            // Used for the Selection column, for example "12 / 15" when 12 of 15 scope points are
            // included.
            var points = ScopePoints(trace, scope).ToArray();
            bool visible = TextMatches(trace.Name, Settings.QueryText) ||
                TextMatches(trace.Ppm?.ToString("F4", Invariant), Settings.QueryText) ||
                TextMatches(status, Settings.QueryText) ||
                TextMatches(conclusion, Settings.QueryText);
            // Rows that do not match the query become null and are dropped by OfType below.
            return visible ? new AttenuationResonanceRow
            {
                TraceId = trace.Id,
                Resonance = resonance.Display,
                State = status,
                Proposal = conclusion,
                Fractions = result?.ResolvedComponentCount > 0
                    ? string.Join(" / ", result.Components.Select(c => F(c.Fraction * 100, "G4") + " %")) : "—",
                Curvature = result is null ? "—"
                    : Optional(result.Curvature.ObservedQuadraticCurvature) + " · SE " + Optional(result.Curvature.ObservedQuadraticStandardError),
                Selection = $"{points.Count(p => p.Included)} / {points.Length}"
            } : null;
        }).OfType<AttenuationResonanceRow>().ToArray();
        // Progress is notified as well, because currentAttenuationReviews may have changed.
        Notify(nameof(AttenuationResonanceRows));
        Notify(nameof(AttenuationInspectionProgress));
    }

    /// <summary>
    /// Asks for a path first and does nothing if the dialog is cancelled. An empty CSV means no
    /// resonance has a current snapshot; the user gets a status message and no file is written.
    /// </summary>
    private void ChooseAttenuationInspectionExport()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = ReviewText("Diagnóstico de atenuación CSV|*.csv",
                "Attenuation diagnosis CSV|*.csv"),
            FileName = SafeName(ProjectName) + "-curvatura.csv", DefaultExt = ".csv"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            string content = BuildAttenuationInspectionCsv();
            if (content.Length == 0)
            {
                Status = ReviewText(
                    "Revisa al menos una resonancia de la rampa actual para exportar.",
                    "Review at least one resonance in the current ramp to export.");
                return;
            }
            // The leading U+FEFF is the UTF-8 byte order mark, which lets spreadsheet programs
            // recognise the encoding.
            JsonFileStore.WriteAtomicText(dialog.FileName, "\uFEFF" + content);
            Status = ReviewText("Diagnósticos vigentes de la rampa exportados.",
                "Current ramp diagnostics exported.");
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Status = caught.Message;
        }
    }

    /// <summary>
    /// Builds semicolon-separated rows for traces that have a current snapshot. The header is
    /// written only before the first data row, so an empty return means there was nothing to export
    /// or no scope.
    /// </summary>
    public string BuildAttenuationInspectionCsv()
    {
        if (DisplayedScopeKey() is null) return "";
        var output = new StringBuilder();
        foreach (var resonance in Resonances)
        {
            var trace = resonance.Model;
            if (TryAttenuationInspectionRequest(trace) is not { } request) continue;
            if (CurrentInspectionFor(request) is not { } snapshot) continue;
            var result = snapshot.Result;
            if (output.Length == 0)
                output.AppendLine("resonance;ppm;ramp;status;points_included;axis;observed_curvature;observed_curvature_se;component;log_slope;signal_fraction;signal_fraction_se;diffusion_m2_s;method_version");
            string[] common =
            [
                CsvText(trace.Name),
                CsvNumber(trace.Ppm),
                CsvText(AttenuationInspectionRamp),
                result.Status.ToString(),
                snapshot.Observations.Count(point => point.Included).ToString(Invariant),
                result.AxisKind.ToString(),
                CsvNumber(result.Curvature.ObservedQuadraticCurvature),
                CsvNumber(result.Curvature.ObservedQuadraticStandardError)
            ];
            // Gives one row per resolved component and always at least one. With two resolved
            // components there are two rows sharing the common columns. With none there is one row
            // whose component fields are empty.
            for (int index = 0; index < Math.Max(1, result.ResolvedComponentCount); index++)
            {
                // ElementAtOrDefault gives null rather than throwing if the count exceeds the
                // list. That null is why every component field below handles a missing component.
                var component = result.Components.ElementAtOrDefault(index);
                string[] componentValues =
                [
                    component is null ? "" : (index + 1).ToString(Invariant),
                    CsvNumber(component is null ? null : -component.Rate),
                    CsvNumber(component?.Fraction),
                    CsvNumber(component?.FractionStandardError),
                    CsvNumber(result.AxisKind == OverlapAxisKind.Diffusion
                        ? component?.Diffusion : null),
                    result.SourceMethodVersion
                ];
                output.AppendLine(string.Join(';', [.. common, .. componentValues]));
            }
        }
        return output.ToString();
    }

    /// <summary>
    /// Null, NaN and infinities become empty cells. Finite values use the round-trip "R" format
    /// with invariant culture, so 0.1 is written as "0.1" with no locale separator.
    /// </summary>
    private static string CsvNumber(double? value) =>
        value is { } number && double.IsFinite(number)
            ? number.ToString("R", Invariant) : "";

    /// <summary>
    /// Adds an apostrophe when the trimmed text starts with =, +, - or @, or the raw text starts
    /// with a tab or line break, so spreadsheet programs keep the cell as text rather than a
    /// formula. The length check protects value[0]. It then quotes the cell and doubles inner
    /// quotes, so =A1 becomes "'=A1" and a"b becomes "a""b".
    /// </summary>
    private static string CsvText(string value)
    {
        var trimmed = value.TrimStart();
        if (value.Length > 0 && (trimmed.StartsWith('=') || trimmed.StartsWith('+') ||
            trimmed.StartsWith('-') || trimmed.StartsWith('@') ||
            value[0] is '\t' or '\r' or '\n'))
            value = "'" + value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Refreshes the inspection first, then builds the overlay only when the snapshot has a
    /// positive normalization intensity. AttenuationInspectionSeries keeps every series, including
    /// the scatter; the caller's list gets only the curves, and only when
    /// ShowAttenuationInspectionCurves is set.
    /// </summary>
    private void AppendAttenuationInspectionSeries(List<PlotSeries> series)
    {
        RefreshAttenuationInspection();
        var overlay = new List<PlotSeries>();
        var inspection = CurrentAttenuationInspection;
        if (inspection is { NormalizationIntensity: > 0 } snapshot)
        {
            var result = snapshot.Result;
            var observations = snapshot.Observations;
            foreach (bool included in new[] { true, false })
            {
                // Only points with finite X and a positive, finite intensity are plotted, sorted
                // by X. An empty group adds no series.
                var points = observations
                    .Where(point => point.Included == included &&
                        double.IsFinite(point.X) && point.Intensity > 0 &&
                        double.IsFinite(point.Intensity))
                    .OrderBy(point => point.X)
                    .ToArray();
                if (points.Length == 0) continue;
                overlay.Add(new PlotSeries
                {
                    Name = ReviewText(
                        included ? "Incluidos" : "Excluidos",
                        included ? "Included" : "Excluded"),
                    X = points.Select(point => point.X).ToArray(),
                    Y = points.Select(point => point.Intensity).ToArray(),
                    Scatter = true,
                    PointIndices = points.Select(point => point.Index).ToArray(),
                    Color = included ? Color.FromRgb(79, 224, 208)
                        : Color.FromRgb(213, 119, 136)
                });
            }
            // Evaluates the sum of amplitude × exp(−rate × (x − reference)) at each distinct
            // finite X, then rescales by the normalization intensity. For example, amplitude 1,
            // rate 0.5 and x − reference = 2 give e^−1 ≈ 0.368, which becomes about 368 at
            // intensity 1000. It is skipped when there is no fit, the amplitudes sum to zero or
            // less, or there is no reference X.
            void AddFit(OverlapFitDiagnostics? fit, string name, Color color)
            {
                if (fit is null || fit.Amplitudes.Sum() <= 0 || result.ReferenceX is not { } reference) return;
                var x = observations.Where(p => double.IsFinite(p.X))
                    .Select(p => p.X).Distinct().Order().ToArray();
                overlay.Add(new PlotSeries
                {
                    Name = name,
                    X = x.ToArray(),
                    Y = x.Select(value => fit.Rates.Zip(fit.Amplitudes, (rate, amplitude) => amplitude * Math.Exp(-rate * (value - reference))).Sum()
                        * snapshot.NormalizationIntensity).ToArray(),
                    Color = color,
                    StrokeWidth = 1.7
                });
            }
            AddFit(result.MonoFit, ReviewText("Mono exponencial · intensidad", "Monoexponential · intensity"), Color.FromRgb(139, 174, 230));
            // The total and each component are drawn only for resolved overlaps; a single
            // component draws just the mono-exponential fit.
            if (result.ResolvedComponentCount >= 2)
            {
                AddFit(result.MultiFit, ReviewText("Total de componentes", "Component total"), Color.FromRgb(247, 192, 102));
                Color[] palette =
                [
                    Color.FromRgb(181, 149, 239), Color.FromRgb(101, 189, 217), Color.FromRgb(236, 145, 165)
                ];
                // Every component curve shares these sorted, distinct finite X values.
                var allX = observations
                    .Where(point => double.IsFinite(point.X))
                    .Select(point => point.X)
                    .Distinct()
                    .Order()
                    .ToArray();
                foreach (var (component, index) in result.Components.Select((component, index) => (component, index)))
                {
                    // Components with non-positive amplitude are not drawn. The colour index wraps
                    // modulo 3, so a fourth component would reuse the first colour.
                    if (component.Amplitude <= 0 || result.ReferenceX is not { } reference) continue;
                    overlay.Add(new PlotSeries
                    {
                        Name = ReviewText("Componente ", "Component ") + (index + 1),
                        X = allX.Select(reference => reference).ToArray(),
                        Y = allX.Select(x => Math.Exp(-component.Rate * (x - reference)) *
                            component.Amplitude * snapshot.NormalizationIntensity).ToArray(),
                        Color = palette[index % palette.Length],
                        StrokeWidth = 1.3
                    });
                }
            }
        }
        // The list is stored and notified whether or not it is empty, so an earlier overlay is
        // replaced.
        AttenuationInspectionSeries = overlay.ToArray();
        if (ShowAttenuationInspectionCurves) series.AddRange(overlay.Where(item => !item.Scatter));
        Notify(nameof(AttenuationInspectionSeries));
    }

    /// <summary>
    /// Resets all display state from the inspection and redraws the overview and the panel without
    /// scheduling any work.
    /// </summary>
    private void ClearAttenuationInspectionDisplay()
    {
        CurrentAttenuationInspection = null;
        AttenuationInspectionSeries = [];
        AttenuationComponentRows = [];
        attenuationInspectionIssue = "";
        RefreshAttenuationOverview();
        RefreshAttenuationInspectionPresentation();
    }

    /// <summary>
    /// Schedules an analysis for the selection when automatic inspection is on, unless a failure is
    /// already recorded for this key and signature. That check keeps a failing input from being
    /// retried each time the view is shown.
    /// </summary>
    public void InspectAttenuationWhenShown()
    {
        if (!AutomaticAttenuationInspection || SelectedResonance is null) return;
        try
        {
            var request = CreateAttenuationInspectionRequest(SelectedResonance.Model);
            if (request is not null &&
                !failedAttenuationInspections.ContainsKey(request.Key + "|" + request.Signature))
                ScheduleAttenuationInspection(request);
        }
        catch (Exception caught) when (caught is ArgumentException or InvalidDataException
            or IOException or UnauthorizedAccessException)
        {
            attenuationInspectionIssue = caught.Message;
            RefreshAttenuationInspectionPresentation();
        }
    }

    /// <summary>
    /// Stays null until InitializeCalibrationAssistance assigns it, so that must run before
    /// anything binds to the command.
    /// </summary>
    public ICommand ApplyDetectedCalibrationCommand { get; private set; } = null!;

    /// <summary>
    /// Requires an idle workspace, a displayed ramp that allows attenuation, and an assessment that
    /// can be applied after review.
    /// </summary>
    public bool CanApplyDetectedCalibration =>
        !Busy && DisplayedAcquisition is { } group && GroupAllowsAttenuation(group) &&
        calibrationAssessment.CanApplyAfterReview;

    /// <summary>
    /// Joins three parts: the probe identity, one calibration line and any warnings. The
    /// calibration line is the first that applies: an applied probe profile, an applied gradient
    /// calibration id, a compatible proposal, or none. The non-null assertion on the effective
    /// gradient is reached only in the proposal case.
    /// </summary>
    public string ProbeCalibrationSummary
    {
        get
        {
            var assessment = calibrationAssessment;
            var probe = assessment.ProbeHeader.Length > 0
                ? "Sonda adquirida: " + assessment.ProbeHeader + " · instrumento " + assessment.Instrument
                : "Sonda: sin identidad adquirida verificable.";
            var applied = Settings.AppliedProbeProfile is { } applied2
                ? "\nCalibración actual: " + applied2.Profile.Name + ". La calibración experimental HDO anterior permanece como alternativa independiente."
                : Settings.GradientCalibrationId.Length > 0
                ? $"\nAplicada: {Settings.GradientCalibrationId}\nG100 efectivo = {F(Settings.GradientTeslaPerMeter, "G12")} T/m; deriva del patrón HDO, no de la especificación nominal."
                : assessment.CanApplyAfterReview
                    ? "\nPropuesta compatible: G100 efectivo = " + F(assessment.EffectiveGradientTeslaPerMeter!.Value, "G12") +
                      " T/m. " +
                      (assessment.CanApplyAutomatically ? "Archivos de programa y forma verificados." : "Requiere revisión: faltan archivos verificables.")
                    : "\nSin calibración experimental aplicada a esta sonda. G máximo manual requiere una fuente propia.";
            return probe + applied + (assessment.Warnings.Count > 0 ? "\n" + string.Join(" ", assessment.Warnings) : "");
        }
    }

    /// <summary>
    /// Without a supported waveform the summary says calculation is blocked. Otherwise it gives the
    /// SMSQ equation for the BPP Lorentz chord-squared shape, or a note on δ for the other shapes.
    /// </summary>
    public string WaveformSummary =>
        "Forma adquirida: " + (calibrationAssessment.GradientWaveformName.Length > 0 ? calibrationAssessment.GradientWaveformName : "no indicada") + ". " + (Settings.WaveformSupported
            ? Settings.Shape == GradientShape.BppLorentzChordSquared
                ? ProbeCalibration.SmsqEquation(Settings.Sequence, Settings.SmsqTimingModel)
                : "Modelo seleccionado: " + Settings.Shape + "; δ es la duración de un lóbulo. En BPP se usa δeff=2δ."
            : "Forma no respaldada: el cálculo está bloqueado hasta seleccionar un modelo revisado.");

    public string InternalStandardSuggestionSummary => standardSuggestionSummary;

    /// <summary>
    /// Shows "pendiente" in place of η when the stored viscosity is zero or negative.
    /// </summary>
    public string ViscositySuggestionSummary => Settings.ViscosityEvidence.Length > 0
        ? $"η = {(Settings.ViscosityMilliPascalSeconds > 0 ? F(Settings.ViscosityMilliPascalSeconds, "G6") + " mPa·s" : "pendiente")} · {F(Settings.TemperatureKelvin, "G6")} K. {Settings.ViscosityEvidence}"
        : "Viscosidad manual: comprueba disolvente, temperatura, concentración y fuente antes de interpretar Rh o usar un patrón de Rh operativo.";

    /// <summary>
    /// Applies directly when the assessment allows automatic use. Otherwise it applies only after a
    /// Yes in the dialog, which lists the evidence and warnings. Both paths pass explicitlyReviewed
    /// as true. CanExecute reuses CanApplyDetectedCalibration.
    /// </summary>
    private void InitializeCalibrationAssistance()
    {
        ApplyDetectedCalibrationCommand = new RelayCommand(() => Guard(() =>
        {
            if (calibrationAssessment.CanApplyAutomatically ||
                MessageBox.Show(string.Join("\n", calibrationAssessment.Evidence.Concat(calibrationAssessment.Warnings)) + "\n\n¿Has revisado la compatibilidad de esta adquisición con la calibración experimental indicada?",
                    "Revisar calibración de sonda", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                ApplyDetectedCalibration(explicitlyReviewed: true);
        }), () => CanApplyDetectedCalibration);
    }

    /// <summary>
    /// Assesses the group's spectra again rather than reusing the stored assessment. Both guards
    /// throw before anything changes, which leaves the previous settings in place.
    /// </summary>
    public void ApplyDetectedCalibration(bool explicitlyReviewed = false)
    {
        if (DisplayedAcquisition is not { } group || !GroupAllowsAttenuation(group))
            throw new InvalidOperationException("Selecciona una rampa compatible antes de aplicar la calibración.");
        var assessment = ProbeCalibration.Assess(GroupSpectra(group));
        if (!assessment.CanApplyAutomatically && (!explicitlyReviewed || !assessment.CanApplyAfterReview))
            throw new InvalidOperationException("Revisa una calibración compatible antes de aplicarla; se conserva la configuración anterior.");
        // The previous calibration is cleared and logged before the new one is written, so its
        // history entry holds the old values.
        ClearDetectedCalibration("Nueva aplicación de calibración de sonda");
        ProbeCalibration.Apply(Settings, assessment, explicitlyReviewed);
        // Removes these keys from input, then notifies them together with the shape, sequence and
        // reference properties, so they are read again from the updated settings.
        foreach (var key in new[] { "GradientText", "GammaText" })
            input.Remove(key);
        foreach (var key in new[] { "GradientText", "GammaText", "Shape", "Sequence", "UseReference" })
            Notify(key);
        Invalidate();
        RememberRampConfiguration(group.Key);
        RefreshCalibrationPresentation();
        Status = "Calibración HDO aplicada a esta rampa con su forma, secuencia y procedencia. Recalcula las resonancias.";
    }

    /// <summary>
    /// Always clears the applied probe profile. Only when a gradient calibration id is set does it
    /// also log that calibration with a round-trip UTC timestamp, its hash, its G100 in G17 format
    /// and its model, then reset the fields and the timing model to its fixed default.
    /// </summary>
    private void ClearDetectedCalibration(string reason)
    {
        ClearAppliedProbeProfile(reason);
        if (Settings.GradientCalibrationId.Length == 0) return;
        Settings.ScientificParameterHistory.Add($"{DateTimeOffset.UtcNow:O} · {reason}. Perfil anterior {Settings.GradientCalibrationId}; SHA-256 {Settings.GradientCalibrationProfileSha256}; G100={Settings.GradientCalibrationAppliedGmax?.ToString("G17", Invariant)} T/m; modelo={Settings.SmsqTimingModel}. {Settings.GradientCalibrationEvidence}");
        Settings.GradientCalibrationId = "";
        Settings.GradientCalibrationProfileSha256 = "";
        Settings.GradientCalibrationAppliedGmax = null;
        Settings.GradientCalibrationEvidence = "";
        Settings.SmsqTimingModel = "analytic-sinnaeve-2012";
    }
}
