/*
 * Builds the molecular-mass calibration and sensitivity plots, exports reports once a valid
 * calculation exists, and chooses which spectrum serves as the monitoring reference for the
 * selected resonance's local-maximum tracking. The monitoring reference is an explicit override
 * stored as an index into Spectra, or an automatic choice among the included rows in
 * MonitoringSpectra. MonitorPoint and TrackingPoint find that reference's data point and compute
 * its tracking result lazily through LocalPeakTracker, caching it on the point.
 * RefreshMonitoringSpectra rebuilds the included list while a flag makes the MonitoringSpectrum
 * setter ignore writes. Report export checks format and extension first, then a chain of
 * preconditions, and only then writes the file.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using PelbeTor.Core;
using PelbeTor.Core.IO;
using PelbeTor.Core.Analysis;
using PelbeTor.Desktop.Controls;
using PelbeTor.Desktop.Infrastructure;
using PelbeTor.Desktop.Reports;

namespace PelbeTor.Desktop;

public sealed partial class WorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Both series and the text are reset first, so missing inputs or a failed comparison never
    /// leave plots from an earlier estimate on screen.
    /// </summary>
    void BuildMassPlots()
    {
        MassCalibrationSeries = Array.Empty<PlotSeries>();
        MassSensitivitySeries = Array.Empty<PlotSeries>();
        MassComparisonText = "Los escenarios de calibración aparecerán después de estimar la masa.";
        // Any missing input returns here, keeping the empty series and the placeholder text.
        if (MolecularMass is null || Diffusion is null || SelectedResonance is null) return;
        var settings = Clone(SelectedResonance.Model.MolecularMassSettings);
        // Temperature and viscosity on the value returned by Clone are overwritten with the
        // estimate's effective conditions, so comparisons and curves use the same conditions as
        // the active estimate.
        settings.TemperatureKelvin = MolecularMass.EffectiveTemperatureKelvin;
        settings.ViscosityMilliPascalSeconds = MolecularMass.EffectiveViscosityMilliPascalSeconds;
        var calibration = new List<PlotSeries>();
        var colors = new[] { Color.FromRgb(79, 224, 208), Color.FromRgb(188, 166, 255), Color.FromRgb(245, 193, 103) };
        try
        {
            // Each comparison result becomes one text line, labelled by method or dilution curve,
            // showing the mass in Da or a status label when no estimate exists.
            var comparisons = MolecularMassEngine.Comparison(Diffusion, settings, Fit);
            MassComparisonText = string.Join("\n", comparisons.Select(result =>
                (result.Method == MolecularMassMethod.Concentration ? "A concentración · modelo común"
                  : result.Curve == MolecularMassCurve.PolystyreneDilution ? "Alta dilución · PS"
                  : "Alta dilución · PPG") + ": "
                + (result.IsEstimateAvailable ? F(result.MassDa!.Value,"G6") + " Da" : MassStatusLabel(result.Status)))) +
                "\nEscenarios alternativos: no son identificaciones ni resultados combinados.";

            // The index advances only for comparisons that are not skipped, so colours cycle over
            // plotted scenarios; a fourth scenario would reuse the first colour.
            int scenarioIndex = 0;
            foreach (var comparison in comparisons)
            {
                if (comparison.Status == MolecularMassStatus.NotEstimated) continue;
                var scenario = Clone(settings);
                scenario.Method = comparison.Method;
                scenario.Curve = comparison.Curve;
                // The concentration model is sampled as two ranges split at 117000 Da, giving two
                // separate series so no line joins them across the split; dilution curves use one
                // range from 1 to 1e9 Da.
                double[][] ranges = scenario.Method == MolecularMassMethod.Concentration
                    ? new[] { new[] { 1d, 116999.999 }, new[] { 117000d, 5_000_000 } }
                    : new[] { new[] { 1d, 1_000_000_000d } };
                foreach (var range in ranges)
                {
                    // 101 masses are spaced evenly in log10 between the range ends; for the range
                    // 1 to 1e9, i = 50 gives 10^4.5, about 31623 Da, and i = 0 and i = 100 hit the
                    // ends exactly. Predictions that are non-positive or not finite are dropped.
                    var points = Enumerable.Range(0, 101)
                        .Select(i => Math.Pow(10,
                            Math.Log10(range[0]) + (Math.Log10(range[1]) - Math.Log10(range[0])) * i / 100.0))
                        .Select(m => (m, d: MolecularMassEngine.PredictDiffusion(m, scenario)))
                        .Where(p => p.d > 0 && double.IsFinite(p.d)).ToArray();
                    // A range whose predictions were all dropped adds no series.
                    if (points.Length == 0) continue;
                    calibration.Add(new PlotSeries {
                        Name = scenario.Method == MolecularMassMethod.Concentration ? "Concentración"
                          : scenario.Curve == MolecularMassCurve.PolystyreneDilution ? "PS dilución" : "PPG dilución",
                        X = points.Select(p => Math.Log10(p.m)).ToArray(),
                        Y = points.Select(p => Math.Log10(p.d * 1e9 * comparison.EffectiveViscosityMilliPascalSeconds * 0.001)).ToArray(),
                        Color = colors[scenarioIndex % colors.Length]
                    });
                }
                scenarioIndex++;
            }
            // The active estimate is added as a single white scatter point over the calibration
            // curves.
            if (MolecularMass.IsEstimateAvailable) calibration.Add(new PlotSeries {
                Name="Estimación activa",
                X=new[]{Math.Log10(MolecularMass.MassDa!.Value)},
                Y=new[]{Math.Log10(MolecularMass.DiffusionTimesViscosity)},
                Color=Colors.White,Scatter=true});
            MassCalibrationSeries = calibration.ToArray();

            var sensitivity = MolecularMassEngine.BuildSensitivity(Diffusion, settings, 41, 0.25);
            var curves = new List<PlotSeries>();
            var branch = new List<MolecularMassSensitivityPoint>();
            // Builds one curve from the current run of points and empties the run; the arrays are
            // created before Clear, so clearing does not empty the added series.
            void EndBranch() {
                if (branch.Count > 0) curves.Add(new PlotSeries{
                    Name="Sensibilidad · condiciones fijas",
                    X=branch.Select(p=>p.Diffusion*1e9).ToArray(),
                    Y=branch.Select(p=>p.MassDa!.Value).ToArray(),
                    Color=colors[0]});
                branch.Clear(); }
            foreach (var point in sensitivity)
            {
                // Only points with a positive mass extend a run; any other point closes it, so
                // masses 5, 7, null, 9 give two curves of two points and one point instead of a
                // line across the gap.
                if (point.MassDa is > 0) branch.Add(point); else EndBranch();
            }
            // Flushes the last run, which no failing point has closed.
            EndBranch();
            // The ramp's measured D is marked as a white point at the estimated mass.
            if (MolecularMass.IsEstimateAvailable) curves.Add(new PlotSeries{
                Name="D de la rampa",
                X=new[]{Diffusion.Diffusion*1e9},Y=new[]{MolecularMass.MassDa!.Value},
                Color=Colors.White,Scatter=true});
            // Only ArgumentException is caught; if it comes from BuildSensitivity, the calibration
            // series already assigned above stays in place.
            MassSensitivitySeries = curves.ToArray();
        }
        catch (ArgumentException exception) { MassComparisonText = "Comparación no disponible: " + exception.Message; }
    }
    /// <summary>Exports only the already estimated analysis.</summary>
    public bool ExportScientificReport(string path, string format)
    {
        // Each format maps to the one extension it accepts; an unknown format throws before any
        // file is touched.
        string expected = format switch {
            "PDF" => ".pdf",
            "PS" => ".ps",
            "XLSX" => ".xlsx",
            "EPS-attenuation" or "EPS-spectrum" => ".eps",
            _ => throw new ArgumentException("Formato de informe desconocido.")
        };
        // The comparison ignores case, so a path ending in ".PDF" is accepted for "PDF".
        if (!string.Equals(Path.GetExtension(path), expected, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"El formato {format} requiere un archivo {expected}.");

        // The spectrum EPS needs only a snapshot, so it is exported before any check on selection
        // or calculation.
        if (format == "EPS-spectrum")
        {
            PostScriptReport.ExportSpectrumEps(path, SnapshotWithoutRefresh(), ReportLanguage);
            Status = "Espectro EPS vectorial exportado.";
            return true;
        }

        // Every failed precondition from here on throws an ArgumentException with a message for
        // the user; export never selects acquisitions or recalculates.
        if (NeedsAcquisitionSelection)
            throw new ArgumentException("Selecciona una rampa y calcula su resultado antes de exportar. Exportar no selecciona adquisiciones ni vuelve a ajustar los puntos.");
        ValidateAcquisitionSelection();
        var trace = SelectedResonance?.Model ?? throw new ArgumentException("Selecciona una resonancia calculada antes de exportar.");
        var scope = ScopeForTrace(trace) ?? throw new ArgumentException("Selecciona una única rampa calculada antes de exportar.");
        // The calculation is looked up for the state of the selected ramp's inputs, so a result
        // computed for other points, conditions or sources is not used.
        var calculation = ValidCalculation(trace, scope.CalculationInputState);
        if (calculation?.Fit is null || calculation.Diffusion is null)
            throw new ArgumentException("No hay un cálculo vigente para estos puntos, condiciones y fuentes. El resultado anterior se conserva en Revisión; calcula una nueva revisión antes de exportar. Exportar no recalcula.");
        // Full reports need the hydrodynamic result, which depends on the sample viscosity.
        if (calculation.Hydro is null)
            throw new ArgumentException("D y su ajuste están calculados y guardados. El informe completo incluye Rh y requiere la viscosidad de la muestra; introdúcela y recalcula, o exporta la serie CSV y el espectro EPS mientras está pendiente.");
        ValidateAcquisitionSelection();
        // With explicit physical B, a preserved review must pass its integrity check; otherwise
        // the gradient conversion scale is checked instead.
        if (UsesExplicitPhysicalB && Settings.BrukerExplicitBReview is { } preservedReview)
            LegacyBrukerPhysicalReview.ValidateReviewIntegrity(preservedReview);

        if (!UsesExplicitPhysicalB) ValidateGradientConversionScale();
        var report = SnapshotWithoutRefresh();
        var reporting = trace;
        // Only the four remaining formats reach this switch, since "EPS-spectrum" has already
        // returned and unknown formats threw.
        switch (format)
        {
            case "PDF":
                ScientificReport.ExportPdf(path, report, reporting, calculation.Fit, calculation.Diffusion, calculation.Hydro, ReportLanguage);
                break;
            case "PS":
                PostScriptReport.ExportPs(path, report, reporting, calculation.Fit, calculation.Diffusion, calculation.Hydro, ReportLanguage);
                break;
            case "XLSX":
                SpreadsheetReport.ExportXlsx(path, report, reporting, calculation.Fit, calculation.Diffusion, calculation.Hydro, ReportLanguage);
                break;
            case "EPS-attenuation":
                PostScriptReport.ExportAttenuationEps(path, report, reporting, calculation.Fit, calculation.Diffusion, calculation.Hydro, ReportLanguage);
                break;
        }
        Status = $"Informe {format} exportado con métodos, resultados, selección, fuentes y trazabilidad.";
        return true;
    }
    /// <summary>
    /// Returns the informational version up to its first '+', dropping any build metadata, or an
    /// empty string when the attribute is missing.
    /// </summary>
    public string ApplicationVersion => typeof(WorkspaceViewModel).Assembly
        .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
        .FirstOrDefault()?.InformationalVersion?.Split('+')[0] ?? "";

    /// <summary>
    /// The commands stay unset until InitializeMonitoring assigns them.
    /// </summary>
    public System.Windows.Input.ICommand RetrackResonanceCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand AutomaticMonitoringCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand RecenterResonanceCommand { get; private set; } = null!;
    /// <summary>Provided by the view: finds the visible local maximum near the given ppm.</summary>
    public Func<double, double?>? FindVisibleResonanceCrest { get; set; }
    // Null means automatic: the included spectrum with the highest local maximum, ties broken
    // by the smallest gradient. A stored index is an explicit override.
    SpectrumRow? ExplicitMonitoringSpectrum
    {
        // A stored index counts only while it is in range and its row is still in
        // MonitoringSpectra; otherwise automatic selection applies, but the index is kept, so
        // re-including that same row restores the override.
        get => preferredMonitoringSpectrumIndex is { } index && index is >= 0 && index < Spectra.Count &&
               MonitoringSpectra.Contains(Spectra[index]) ? Spectra[index] : null;
    }
    public bool IsAutomaticMonitoring => ExplicitMonitoringSpectrum is null;
    public string MonitoringReferenceMode =>
        IsAutomaticMonitoring ? "Automático · máximo local más alto visible"
                              : "Referencia fija · exp. " + MonitoringSpectrum?.Name;
    public SpectrumRow? MonitoringSpectrum
    {
        // Resolves to the explicit override when valid, else to the automatic choice for the
        // selected resonance.
        get => ExplicitMonitoringSpectrum ?? AutomaticMonitoringSpectrum(SelectedResonance?.Model);
        set
        {
            // Writes arriving while RefreshMonitoringSpectra rebuilds the list are ignored, so the
            // stored override survives the rebuild.
            if (refreshingMonitoringSpectra) return;
            // Null clears the override and returns to automatic mode; a row not found in Spectra
            // stores -1, which the getter treats as no override.
            int? selected = value is null ? null : Spectra.IndexOf(value);
            // An unchanged index skips the notifications, annotation refresh and dirty mark.
            if (preferredMonitoringSpectrumIndex == selected) return;
            preferredMonitoringSpectrumIndex = selected;
            Notify(nameof(MonitoringSpectrum)); Notify(nameof(IsAutomaticMonitoring));
            Notify(nameof(MonitoringReferenceMode)); RefreshAnnotations(); MarkDirty();
        }
    }
    public string TrackingWindowText { get => trackingWindowText; set => Set(ref trackingWindowText, value); }
    public string TrackingDistanceText { get => trackingDistanceText; set => Set(ref trackingDistanceText, value); }
    public PeakTrackingResult? MonitoredPeak => SelectedResonance is null ? null : MonitorPoint(SelectedResonance.Model)?.Tracking;
    /// <summary>
    /// Without a tracked peak, the selected ppm is used.
    /// </summary>
    public double MonitoredPpm => MonitoredPeak?.Ppm ?? SelectedPpm;
    public string MonitoringCaption => MonitoredPeak is { } peak
        ? $"● Máximo monitorizado: {F(peak.Ppm, "F5")} ppm · exp. {peak.SpectrumName} · I = {F(peak.Intensity, "G6")} · {(IsAutomaticMonitoring ? "automático" : "referencia fija")}{(AtTrackingEdge(peak) ? " · borde de ventana" : "")}"
        : "Selecciona una resonancia para seguir su máximo local.";
    /// <summary>
    /// A maximum counts as on the window edge only when the window had more than one candidate
    /// sample, since a one-sample window always starts and ends at its maximum.
    /// </summary>
    static bool AtTrackingEdge(PeakTrackingResult peak) =>
        peak.CandidateSampleCount > 1 &&
        (peak.SampleIndex == peak.WindowStartSampleIndex || peak.SampleIndex == peak.WindowEndSampleIndex);
    public string MonitoringSummary
    {
        get
        {
            if (SelectedResonance?.Model.Ppm is not { } chosen)
                return "Selecciona un pico: el punto monitorizado se sitúa en el máximo local.";
            var monitoredPoint = MonitorPoint(SelectedResonance.Model);
            var monitored = monitoredPoint?.Tracking;
            if (monitored is null)
                return "Sin espectro disponible para localizar el punto monitorizado; la atenuación guardada se conserva.";
            // When this ramp's automatic internal reference is enabled and not suppressed by the
            // user, the summary reports a fixed automatic basin instead of the half-window size.
            bool recentered = ScopeForTrace(SelectedResonance.Model) is { } monitoringScope &&
                              SelectedResonance.Model.InternalReferenceAutoSelections.TryGetValue(monitoringScope.CalculationInputState, out var monitoringAutomatic) &&
                              monitoringAutomatic.AutoEnabled && !monitoringAutomatic.SuppressedByUser;
            string text = $"{MonitoringReferenceMode}\nMáximo: {F(monitored.Ppm, "F5")} ppm · exp. {monitored.SpectrumName}\n"
                        + $"I original = {F(monitored.Intensity, "G6")} · muestra {monitored.SampleIndex + 1}\n"
                        + $"Centro: {F(chosen, "F5")} ppm · ventana {F(monitored.WindowMinimumPpm, "F5")}–{F(monitored.WindowMaximumPpm, "F5")} ppm"
                        + (recentered ? " · cuenca automática fija de esta rampa." : $" (±{monitored.HalfWindowSamples} muestras).");
            if (AtTrackingEdge(monitored))
                text += "\nEl máximo está en el borde: revisa o amplía la ventana local antes de volver a localizar.";
            // The intensity in use differs from the tracked maximum when an edited or stored
            // attenuation is kept on the point.
            if (monitoredPoint!.Intensity != monitored.Intensity)
                text += $"\nI utilizada = {F(monitoredPoint.Intensity, "G6")}: conserva la atenuación editada/guardada. Volver a localizar extrae el máximo original.";
            return text;
        }
    }

    void InitializeMonitoring()
    {
        // Each command is enabled only while a resonance is selected; recentring also needs the
        // crest finder supplied by the view.
        RetrackResonanceCommand = new RelayCommand(async () =>
            await GuardAsync(RetrackSelectedResonanceAsync), () => SelectedResonance is not null);
        // Setting the reference to null returns monitoring to automatic selection.
        AutomaticMonitoringCommand = new RelayCommand(() => MonitoringSpectrum = null, () => SelectedResonance is not null);
        RecenterResonanceCommand = new RelayCommand(async () => await GuardAsync(async () =>
        {
            if (SelectedResonance?.Model.Ppm is not { } target)
                throw new ArgumentException("Selecciona una resonancia.");
            // A null result from the view means no visible local maximum near the resonance, so
            // nothing is recentred.
            if (FindVisibleResonanceCrest?.Invoke(target) is not { } visiblePpm)
                throw new ArgumentException("No hay un máximo local visible. Muestra la resonancia en el espectro antes de centrarla.");
            await RecenterSelectedResonanceAsync(visiblePpm);
        }), () => FindVisibleResonanceCrest is not null && SelectedResonance is not null);
    }
    /// <summary>
    /// Picks, among included rows, the one whose tracked maximum has the highest finite intensity,
    /// skipping rows rejected for the automatic reference; ties go to the smallest absolute
    /// gradient, with non-finite gradients last. Intensities 5, 5 and 3 at gradients 20 %, 2 % and
    /// 1 % pick the 2 % row.
    /// </summary>
    SpectrumRow? AutomaticMonitoringSpectrum(TraceState? trace)
    {
        if (trace?.Ppm is not null)
        {
            var preferred = MonitoringSpectra
                .Select(row => (row, point: TrackingPoint(trace, row)?.Tracking))
                .Where(candidate => candidate.point is not null && double.IsFinite(candidate.point.Intensity) &&
                       !IsRejectedAutomaticReferenceMonitor(trace, Spectra.IndexOf(candidate.row)))
                .OrderByDescending(candidate => candidate.point!.Intensity)
                .ThenBy(candidate => double.IsFinite(candidate.row.GradientPercent)
                               ? Math.Abs(candidate.row.GradientPercent) : double.PositiveInfinity)
                .FirstOrDefault().row;
            if (preferred is not null) return preferred;
            // When an automatic reference is active and no row qualified, null is returned instead
            // of the fallback below.
            if (HasActiveAutomaticReference(trace)) return null;
        }
        // Fallback, also used when the trace has no ppm: the included row with the smallest
        // absolute gradient, or null when no row is included.
        return MonitoringSpectra.OrderBy(row => double.IsFinite(row.GradientPercent)
            ? Math.Abs(row.GradientPercent) : double.PositiveInfinity).FirstOrDefault();
    }
    DataPoint? MonitorPoint(TraceState? trace, SpectrumRow? reference = null)
    {
        // An explicitly passed reference wins; otherwise the override, then the automatic choice.
        reference ??= ExplicitMonitoringSpectrum ?? AutomaticMonitoringSpectrum(trace);
        return reference is null ? null : TrackingPoint(trace!, reference);
    }
    DataPoint? TrackingPoint(TraceState trace, SpectrumRow reference)
    {
        if (trace.Ppm is not double ppm) return null;
        int index = Spectra.IndexOf(reference);
        // The trace's point for a spectrum is the one whose Index equals that spectrum's position
        // in Spectra.
        var point = trace.Points.FirstOrDefault(point => point.Index == index);
        if (point is null) return null;
        if (point.Tracking is null)
        {
            // Tracking is computed only once and cached on the point; an ArgumentException returns
            // null without caching, so the next call tries again.
            try { point.Tracking = LocalPeakTracker.FindMaximum(reference.Model, ppm, trace.TrackingHalfWindowSamples, trace.TrackingMaximumDistancePpm); }
            catch (ArgumentException) { return null; }
        }
        return point;
    }

    void RefreshMonitoring(bool reloadEditors = false)
    {
        // Reloading writes the backing fields directly from the selected trace, using a window of
        // 26 samples when none is selected and empty text when no maximum distance is set, then
        // raises the notifications itself.
        if (reloadEditors) { trackingWindowText = (SelectedResonance?.Model.TrackingHalfWindowSamples ?? 26).ToString(Invariant); trackingDistanceText = SelectedResonance?.Model.TrackingMaximumDistancePpm is { } distance ? F(distance, "G12") : ""; Notify(nameof(TrackingWindowText)); Notify(nameof(TrackingDistanceText)); }
        foreach (var name in new[]{nameof(MonitoringSpectrum), nameof(IsAutomaticMonitoring),
            nameof(MonitoringReferenceMode), nameof(MonitoredPeak), nameof(MonitoredPpm),
            nameof(MonitoringSummary), nameof(MonitoringCaption)}) Notify(name);
        // Points refresh their tracking before zones and peak identification are rebuilt from
        // them.
        foreach (var point in Points) point.RefreshTracking();
        RefreshMolecularZones();
        RefreshPeakIdentification();
    }
    void RefreshMonitoringSpectra()
    {
        // The flag stays set for the whole rebuild and is cleared in finally even if it throws.
        refreshingMonitoringSpectra = true;
        try
        {
            MonitoringSpectra.Clear();
            foreach (var row in Spectra.Where(row => row.Included)) MonitoringSpectra.Add(row);
        }
        finally { refreshingMonitoringSpectra = false; }
        // Notifications are raised after the flag is cleared, so bindings read the rebuilt list.
        Notify(nameof(MonitoringSpectra)); Notify(nameof(MonitoringSpectrum)); Notify(nameof(IsAutomaticMonitoring));
        Notify(nameof(MonitoringReferenceMode));
    }
    /// <summary>
    /// Retracking passes no new centre; recentring passes the visible crest's ppm to the same
    /// update.
    /// </summary>
    public Task RetrackSelectedResonanceAsync() => UpdateTrackedResonanceAsync(null);
    public Task RecenterSelectedResonanceAsync(double ppm) => UpdateTrackedResonanceAsync(ppm);
}
