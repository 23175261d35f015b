/*
 * Runs the single-peak workflow of a DOSY study: it extracts one region's signed attenuation and
 * fits either one monoexponential D or a full D distribution with moments, then hands the result
 * to the commit delegate. Every calculation first passes a scientific-configuration guard: the
 * current settings are compared with the last confirmed ones, and any change must be accepted
 * before work starts. The busy flag and cancellation source are shared by the fit and by the
 * D-support estimate, so only one of them runs at a time and each restores the controls when it
 * ends. Editing parameters clears the unsaved results through InvalidateResults. A support
 * proposal is hashed against its context and applied only if that context is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelbeTor.DesktopUi;
using PelbeTor.SharedUi;
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.Prime.App;

internal sealed partial class PeakAnalysisWindow : PrimeWindow
{
    /// <summary>
    /// Indexed by massChoice.SelectedIndex in ReadMass, so this order must match the combo box
    /// items; an index of -1 (no selection) is clamped to the first entry.
    /// </summary>
    private static readonly string[] Models = ["DOSY", "ps", "ppg", "empirical", "custom"];
    /// <summary>
    /// Indexed by responseBasis.SelectedIndex in the same way as Models, so the order must match
    /// that combo box.
    /// </summary>
    private static readonly string[] ResponseKeys =
        ["unknown", "number", "mass", "mass_assumed"];
    private readonly PrimeStudy study;
    private readonly SelectedMaximum peak;
    private readonly CalibrationSettings calibration;
    private readonly MassSettings mass;
    /// <summary>
    /// Not readonly: SetGaussianMaximum, the automatic-support handler and ApplySupportAsync change
    /// this recipe in place, and each calculation builds its settings from it.
    /// </summary>
    private AnalysisSettings inversion;
    /// <summary>
    /// Snapshot of the local configuration last confirmed by the user; null until the first
    /// confirmation, so the first calculation is compared against nothing.
    /// </summary>
    private IReadOnlyDictionary<string, string>? reviewedLocalConfiguration;
    /// <summary>
    /// Receives the accepted result; one of the two arguments is null because each calculation
    /// keeps only one result kind.
    /// </summary>
    private readonly Action<PeakResult?, RegionDistribution?> commit;
    private readonly LogFitPanel linearPanel;
    private readonly TabControl resultTabs;
    private readonly WrapPanel algorithmBar;
    private readonly Expander algorithmAdvanced;
    private readonly StackPanel advancedSettings;
    private readonly Button componentLimit;
    private readonly TextBlock recipeInfo;
    private readonly TextBlock solverInfo;
    private readonly TextBox width;
    private readonly TextBox massEvidence;
    private readonly WeighingsEditor weighings;
    private readonly ComboBox massChoice;
    private readonly ComboBox responseBasis;
    private readonly ComboBox method;
    private readonly ComboBox distributionAxis;
    private readonly CheckBox massReviewed;
    private readonly TextBlock status;
    private readonly TextBlock summary;
    private readonly TextBlock regionInfo;
    private readonly TextBlock referenceInfo;
    private readonly CurvePlot attenuation;
    private readonly CurvePlot distributionPlot;
    private readonly StackPanel controls;
    private readonly Button save;
    private readonly Button cancel;
    private readonly Button quick;
    private readonly Button distributionButton;
    private readonly Button exportAttenuation;
    private readonly Button exportDistribution;
    private readonly Button reviewComponents;
    private readonly ProgressBar progress;
    /// <summary>
    /// Non-null only while a calculation or support estimate runs; it is created at the start and
    /// disposed in that operation's finally block.
    /// </summary>
    private CancellationTokenSource? cancellation;
    private bool busy;
    /// <summary>
    /// While true, InvalidateResults and the automatic-support handler ignore control changes so
    /// that filling the controls does not discard anything.
    /// </summary>
    private bool initializing;
    private string currentMethodId;
    private PeakResult? fitted;
    private RegionDistribution? distribution;
    /// <summary>
    /// When set, it replaces the modal dialog for confirmations; the smoke checks set it to always
    /// return true.
    /// </summary>
    public Func<string, bool>? ConfirmScientificConfigurationChange { get; set; }
    internal string ResultText => summary.Text;
    /// <summary>
    /// Set by the support buttons so callers can await the running estimate or apply step.
    /// </summary>
    internal Task? PendingCalculation { get; private set; }
    internal CurvePlot DistributionChart => distributionPlot;
    internal CurvePlot AttenuationChart => attenuation;
    internal Button ExportAttenuationButton => exportAttenuation;
    internal Button ExportDistributionButton => exportDistribution;
    internal RegionDistribution? DistributionResult => distribution;
    internal Button CalculateButton => quick;

    /// <summary>
    /// Formats with 12 significant digits and the invariant culture, so the text written back into
    /// a TextBox reads the same in any locale.
    /// </summary>
    private static string N(double value) => value.ToString("G12", CultureInfo.InvariantCulture);

    /// <summary>
    /// Drops both unsaved results after a parameter edit and redraws. Results already passed to
    /// commit are not touched.
    /// </summary>
    private void InvalidateResults()
    {
        // Skipped while the controls are being filled or a calculation runs, so neither setup nor
        // a calculation's own control changes clear results.
        if (initializing || busy) return;
        fitted = null;
        distribution = null;
        save.IsEnabled = false;
        // With both results null, RefreshDistribution shows the "pending" title and
        // RefreshObserved redraws the raw attenuation.
        RefreshDistribution();
        summary.Text = "Parámetros editados: vuelva a calcular. Los resultados guardados anteriormente no cambian.";
        RefreshObserved();
    }

    /// <summary>
    /// Uses the b values scaled by 1e-9 (for example 2.5e9 s m⁻² becomes 2.5, matching the "b /
    /// 10⁹" label) when there is one b per row; otherwise it falls back to experiment numbers.
    /// </summary>
    private double[] X =>
        study.BSi.Length == study.Rows.Length ? study.BSi.Select(b => b * 1e-9).ToArray()
            : study.Rows.Select(r => (double)r.Experiment).ToArray();

    private void RefreshObserved()
    {
        try
        {
            // The half-width is parsed on every refresh, so a width that cannot be read lands in
            // the catch block and clears the plot.
            double half = Dialogs.Number(width.Text);
            double[] y = Signals.Extract(study, peak.Ppm, half);
            // Counts the spectral points whose ppm lies within ±half of the marked peak, bounds
            // included; this only describes the region.
            int points = study.Ppm.Count(p => Math.Abs(p - peak.Ppm) <= half);
            regionInfo.Text = UiText.F(
$"{points} puntos espectrales · {y.Length} adquisiciones\nδ {peak.Ppm - half:F4}…{peak.Ppm + half:F4} ppm · promedio firmado, sin recortar negativos.");
            attenuation.XLabel = study.BSi.Length == study.Rows.Length
                ? "b / 10⁹ s m⁻²" : "Experimento · falta codificación b";
            attenuation.Curves = [new PlotCurve("Medida", X, y, Brushes.RoyalBlue)];
            attenuation.InvalidateVisual();
            // A peak with S/N below 8 only gets a warning text; the region is still loaded and can
            // still be calculated.
            status.Text = peak.Snr < 8
                ? "Máximo de baja S/R: no confirma una señal. El cálculo comprobará la suficiencia de la atenuación."
                : "Atenuación cargada. La región es ajustable; el punto marcado no cambia.";
            // The ln(I/I₀) panel needs real b values, so it is filled only for a diffusion ramp
            // with one b per row and is cleared otherwise.
            if (study.Kind == AcquisitionKind.DiffusionRamp
                && study.BSi.Length == study.Rows.Length)
                linearPanel.Load(half, y);
            else
                linearPanel.Clear();
        }
        catch (Exception ex)
        {
            // On any extraction error the plot and linear panel are emptied, so no stale
            // attenuation stays visible next to the error.
            attenuation.Curves = [];
            attenuation.InvalidateVisual();
            linearPanel.Clear();
            status.Text = "Revise región: " + ex.Message;
        }
        // Runs after both paths so the export buttons follow whether the attenuation plot now has
        // data.
        RefreshPlotExports();
    }

    private void RefreshPlotExports()
    {
        exportAttenuation.IsEnabled = !busy && PrimePngExport.HasData(attenuation);
        // The distribution export also counts vertical markers, because the monoexponential view
        // draws only markers and no curves.
        exportDistribution.IsEnabled = !busy &&
            (PrimePngExport.HasData(distributionPlot) || distributionPlot.VerticalMarkers.Length != 0);
        // The null test lets this run while reviewComponents is still unassigned.
        if (reviewComponents is not null)
            reviewComponents.IsEnabled = !busy && distribution is not null;
    }

    /// <summary>
    /// Builds the mass settings from the stored ones, overlaid with the current UI choices, so a
    /// calculation sees unsaved edits without changing the mass field.
    /// </summary>
    private MassSettings ReadMass()
    {
        MassSettings result = PrimeJson.Clone(mass);
        result.Model = Models[Math.Max(0, massChoice.SelectedIndex)];
        result.ApplicabilityReviewed = massReviewed.IsChecked == true;
        result.Evidence = massEvidence.Text;
        result.ResponseBasis = ResponseKeys[Math.Max(0, responseBasis.SelectedIndex)];
        weighings.Apply(result);
        // Always overwritten, whatever convention the stored settings carried.
        result.ViscosityConvention = "reviewed-medium";
        return result;
    }

    /// <summary>
    /// With full set, runs the distribution inversion; otherwise it runs only the monoexponential
    /// fit. Inputs are read and confirmed before the UI is locked.
    /// </summary>
    internal async Task CalculateAsync(bool full)
    {
        if (busy) return;
        double half;
        MassSettings capturedMass;
        AnalysisSettings settings;
        // Everything that can fail before the heavy work (width parsing, method choice,
        // configuration guard) stays in this block, so errors or a refusal return with the
        // controls still enabled and no result cleared.
        try
        {
            half = Dialogs.Number(width.Text);
            capturedMass = ReadMass();
            settings = PrimeJson.Clone(inversion);
            settings.InversionMethod = method.SelectedItem?.ToString()
                ?? throw new InvalidOperationException("Seleccione método.");
            // Only the "train" method runs on the native engine; every other method name goes to
            // "api".
            settings.InversionEngine = settings.InversionMethod == "train" ? "native" : "api";
            settings.InversionAxisMode = "diffusion";
            var localConfiguration =
                PrimeScientificConfigurationGuard.CaptureLocal(settings, capturedMass, calibration, half);
            var localChanges = PrimeScientificConfigurationGuard.Changes(
                reviewedLocalConfiguration, localConfiguration, UiText.Language);
            // An empty change list means the configuration matches the last confirmed one, so
            // repeat calculations with unchanged settings run without asking.
            if (localChanges.Length != 0)
            {
                string question = string.Join("\n", localChanges) + "\n\n" +
                    (UiText.Language == "es"
                    ? "¿Usar esta configuración sólo para el nuevo cálculo local? No se modifica el mapa ni los resultados guardados."
                    : "Use these settings only for the new local calculation? The map and saved results are not modified.");
                bool confirmed = ConfirmScientificConfigurationChange is not null
                    ? ConfirmScientificConfigurationChange(question)
                    : ScientificConfigurationDialog.Confirm(this,
                        UiText.Language == "es" ? "Confirmar configuración local" : "Confirm local configuration",
                        UiText.Language == "es" ? "Nuevo cálculo local; mapa y resultados archivados conservados." : "New local calculation; map and archived results preserved.",
                        localChanges, UiText.Language, question);
                if (!confirmed)
                {
                    status.Text = UiText.Language == "es"
                        ? "Cálculo no iniciado; cambios pendientes de confirmar."
                        : "Calculation not started; changes awaiting confirmation.";
                    return;
                }
                // Stored only after confirmation, so a refused change is asked about again on the
                // next attempt.
                reviewedLocalConfiguration = localConfiguration;
            }
        }
        catch (Exception ex)
        {
            status.Text = ex.Message;
            return;
        }
        busy = true;
        RefreshPlotExports();
        controls.IsEnabled = algorithmBar.IsEnabled = quick.IsEnabled =
            distributionButton.IsEnabled = save.IsEnabled = false;
        cancel.IsEnabled = true;
        progress.Visibility = Visibility.Visible;
        // A new token per run; the cancel button is expected to cancel this source, which the
        // finally block disposes and sets to null.
        cancellation = new();
        status.Text = full ? "Calculando distribución y momentos…" : "Ajustando la atenuación…";
        try
        {
            // Progress messages are posted to the UI thread through the Dispatcher because the
            // calculation reports from a worker task.
            var progressReport = new Progress<string>(t =>
                Dispatcher.InvokeAsync(() => status.Text = t));
            if (full)
            {
                RegionDistribution value = await Task.Run(() =>
                    PrimeAutomaticConvection.CalculateDistribution(study, peak.Ppm, half,
                        settings, calibration, capturedMass, progressReport, cancellation.Token),
                        cancellation.Token);
                // Checked again after the await, so a cancel that arrives just as the worker
                // finishes still discards the result instead of showing it.
                cancellation.Token.ThrowIfCancellationRequested();
                distribution = value;
                // A distribution run clears any monoexponential fit, so fitted and distribution
                // are never both set after a successful run.
                fitted = null;
                attenuation.Curves =
                [
                    new PlotCurve("Medida", X, value.Observed, Brushes.RoyalBlue),
                    OrderedCurve("Ajuste distribución", X, value.Prediction, Brushes.DarkOrange)
                ];
                // Mean of Rh(D), not Rh at a mean/median D.
                summary.Text = value.Summary + "\n" + value.DiffusionMoments.Notice
                    + "\n" + value.Components?.Describe(value)
                    + "\nRh medio en Å = media ponderada de Rh(D), no Rh(D media).\n"
                    + Factors(value.Calibration) + "\n\n"
                    + value.ConvectionAssessment?.Text(UiText.Language);
            }
            else
            {
                PeakResult value = await Task.Run(() =>
                    PrimeAutomaticConvection.CalculatePeak(study,
                        peak.Ppm, half, calibration, progressReport, cancellation.Token),
                        cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                fitted = value;
                // The monoexponential run likewise clears any distribution, and the distribution
                // plot is emptied before RefreshDistribution draws its marker view.
                distribution = null;
                attenuation.Curves =
                [
                    new PlotCurve("Medida", X, value.Signal, Brushes.RoyalBlue),
                    OrderedCurve("Monoexponencial", X, value.Prediction, Brushes.DarkOrange)
                ];
                distributionPlot.Curves = [];
            summary.Text = $"D medida = {value.MeasuredD:G7} · D final = {value.FinalD:G7} ± "
                + $"{value.FinalStandardError:G4} ×10⁻⁹ m²/s (error del ajuste)\nRh efectivo = "
                    + (value.Calibration.RadiusAngstrom(value.FinalD)?.ToString("G6") ?? "no disponible: revise η") + $" Å · R² = {value.R2:F6}\n";
                // For any mass model other than "DOSY", the single fitted D goes into
                // MassAxis.Calculate as a one-entry map result, and element [0] is its apparent
                // mass.
                if (capturedMass.Model != "DOSY")
                {
                    // Converts the D of the selected monoexponential peak
                    // without assuming that one peak is a distribution.
                    try { var single = new PelbeTor.Core.DosyMapResult { MeasuredD = [value.MeasuredD] };
                        double m = MassAxis.Calculate(single, study, value.Calibration, capturedMass)[0];
                        // A non-finite mass (for example NaN for a D outside the model's domain)
                        // is reported as out of domain and is not extrapolated.
                        summary.Text += double.IsFinite(m)
                            ? $"M aparente del ajuste monoexponencial = {m:G7} Da.\n"
                            : "M fuera del dominio: no se extrapola.\n"; }
                    catch (Exception ex) { summary.Text += "D calculada; conversión molecular pendiente: " + ex.Message + "\n"; }
                }
                summary.Text += "Este ajuste no resuelve una distribución ni estima dispersidad; la línea señala sólo su D. Para los promedios use Calcular D / Mw y distribución.\n" + value.Note + "\n" + Factors(value.Calibration) + "\n\n"
                    + value.ConvectionAssessment?.Text(UiText.Language);
            }
            RefreshDistribution();
            attenuation.InvalidateVisual();
            resultTabs.SelectedIndex = 0;
            // A distribution that did not converge is still kept and shown, but the status marks
            // it as a diagnostic iterate; Commit asks again before saving it.
            status.Text = full
                ? (distribution?.Converged == true
                    ? "Distribución calculada. Revise residuos, rejilla y sensibilidad; converger no valida el número de especies."
                    : "ADVERTENCIA: NO CONVERGIDO. Se muestra el último iterado como diagnóstico, no una solución aceptada. Revise iteraciones, λ y residuos.")
                : "Sólo ajuste monoexponencial: D como línea, no como distribución. El ajuste ln(I/I₀) está disponible en su pestaña.";
            // The convection note comes from the distribution when one exists, otherwise from the
            // monoexponential fit; with neither, only a newline is added.
            status.Text += "\n" + (distribution?.ConvectionAssessment
                ?? fitted?.ConvectionAssessment)?.Summary(UiText.Language);
        }
        catch (OperationCanceledException)
        {
            status.Text = "Cálculo cancelado. No se han añadido resultados.";
        }
        catch (Exception ex)
        {
            // fitted and distribution are assigned only after a successful await, so on failure
            // they still hold the previous result and the text says so.
            status.Text = "No se ha completado el nuevo cálculo: " + ex.Message +
                ((fitted is not null || distribution is not null)
                    ? " El resultado visible sigue siendo el anterior."
                    : "");
            summary.Text = status.Text + "\nMétodo: " + method.SelectedItem +
                "; " + solverInfo.Text +
                "\nUse Restablecer parámetros del método si heredó ajustes incompatibles. ln(I/I₀) sigue disponible.\n" + ex.GetType().Name;
        }
        finally
        {
            busy = false;
            RefreshPlotExports();
            cancellation?.Dispose(); cancellation = null;
            progress.Visibility = Visibility.Collapsed;
            controls.IsEnabled = algorithmBar.IsEnabled = quick.IsEnabled =
                distributionButton.IsEnabled = true;
            cancel.IsEnabled = false;
            // Save is enabled again only if a result exists. After a failed or cancelled run this
            // can be the earlier result, which is still unsaved.
            save.IsEnabled = fitted is not null || distribution is not null;
        }
    }

    /// <summary>
    /// Scripted end-to-end check: open view, monoexponential fit and save, molecular distribution
    /// and save, then a width edit that must discard the result. It throws on the first expectation
    /// that fails.
    /// </summary>
    internal async Task SmokeCheckAsync(Action<Window, string> capture)
    {
        // Auto-confirms configuration changes so no modal dialog blocks the scripted run.
        ConfirmScientificConfigurationChange = _ => true;
        // Expects exactly the measured curve, with one value per acquisition row, right after the
        // window opens.
        if (attenuation.Curves.Length != 1 || attenuation.Curves[0].Y.Length != study.Rows.Length)
            throw new InvalidOperationException("La atenuación no aparece al abrir el pico.");
        capture(this, "prime-peak-attenuation.png");
        await CalculateAsync(false);
        if (fitted is null || !summary.Text.Contains("Rh efectivo") || !save.IsEnabled)
            throw new InvalidOperationException("Guardar ajuste no disponible: " + status.Text); save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Index 1 selects the second mass model in Models. The reviewed flag and evidence text are
        // filled so the molecular conversion has its inputs.
        massChoice.SelectedIndex = 1; massReviewed.IsChecked = true;massEvidence.Text = "Calibración sintética de prueba para CDCl3 a 293 K";
        massReviewed.IsChecked = true; await CalculateAsync(true);
        if (distribution?.MolecularMoments is null
            || distribution.DiffusionMoments.MeanRhAngstrom is null
            || !save.IsEnabled)
            throw new InvalidOperationException("Guardar distribución no disponible: " + status.Text);
        capture(this, "prime-peak-moments.png");
        // Checks the look as well as IsEnabled: the save template's element named "B" must not be
        // dimmed below 0.9 opacity.
        if (!save.IsEnabled || save.Template.FindName("B", save) is Border { Opacity: < .9 })
            throw new InvalidOperationException($"Guardar no tiene aspecto activo: enabled={save.IsEnabled}, opacity={(save.Template.FindName("B", save) as Border)?.Opacity}");
        save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Widens the region by 10%. Save is already disabled after the commit above, so the
        // effective test is that distribution is cleared.
        width.Text = N(Dialogs.Number(width.Text) * 1.1);
        if (save.IsEnabled || distribution is not null)
            throw new InvalidOperationException("Cambiar región conserva un cálculo obsoleto.");
    }

    /// <summary>
    /// Check for a reference-compound study: the mass model must be fixed at the first entry and
    /// locked, and the fitted radius must be within 0.001 Å of 3.65.
    /// </summary>
    internal async Task SmokeReferenceCheckAsync(Action<Window, string> capture)
    {
        ConfirmScientificConfigurationChange = _ => true;
        if (massChoice.SelectedIndex != 0 || massChoice.IsEnabled)
            throw new InvalidOperationException("Patrón interno convertido a masa de polímero.");
        await CalculateAsync(false);
        if (fitted is null || Math.Abs(fitted.Calibration.RadiusAngstrom(fitted.FinalD)!.Value - 3.65) > 0.001)
            throw new InvalidOperationException("La atenuación del patrón no usa su región revisada: " + status.Text);
        capture(this, "prime-peak-ttms.png");
    }

    /// <summary>
    /// Rebuilds the algorithm summary from the stored recipe. Automatic support can be chosen only
    /// for the "train" method; with no selection, "train" is assumed.
    /// </summary>
    private void UpdateSolverInfo()
    {
        string value = method.SelectedItem?.ToString() ?? "train";
        automaticSupportChoice.Restore(inversion.AutomaticSupport);
        automaticSupportChoice.SetEligibility(value == "train");
        componentLimit.Content = UiText.Language == "es"
            ? $"Máximo de gaussianas: {inversion.MaximumGaussianComponents} · cambiar…"
            : $"Maximum Gaussians: {inversion.MaximumGaussianComponents} · change…";
        solverInfo.Text = $"Rejilla {inversion.MinimumDiffusion:G5}–{inversion.MaximumDiffusion:G5} ×10⁻⁹ m²/s · {inversion.GridSize} bins {inversion.GridSpacing} · {inversion.MaxIterations} iteraciones · " +
            (method.SelectedItem?.ToString() == "train"
                ? $"TRAIn termFac={inversion.TrainTerminationFactor:G5}"
                : $"λ={inversion.RegularizationAlpha:G5} · {inversion.AlphaMode}") +
            (value == "maxent" ? " · MaxEnt Newton dual, versión propia modificada" : "");
        // Tells the user whether the recipe still matches the defaults for the chosen method;
        // custom values are kept, not reset.
        recipeInfo.Text = PrimeAlgorithmDefaults.IsStandard(inversion, value)
            ? UiText.T("Standard algorithm settings")
            : UiText.T("Custom algorithm settings · preserved; available in Advanced");
    }

    internal Expander AdvancedSettings => algorithmAdvanced;
    internal AnalysisSettings InversionOptions => PrimeJson.Clone(inversion);
    internal Button GaussianLimitButton => componentLimit;
    /// <summary>
    /// The limit is validated first, so an invalid value throws even while busy; changing it during
    /// a calculation is refused.
    /// </summary>
    internal void SetGaussianMaximum(int maximum)
    {
        GaussianComponentPolicy.Validate(maximum);
        if (busy) throw new InvalidOperationException(
            UiText.Language == "es"
            ? "Espere a que termine el cálculo antes de cambiar el límite de gaussianas."
            : "Wait for the calculation to finish before changing the Gaussian limit.");
        // An unchanged value returns early, so re-applying the same limit does not discard current
        // results.
        if (inversion.MaximumGaussianComponents == maximum) return;
        inversion.MaximumGaussianComponents = maximum;
        InvalidateResults();
        UpdateSolverInfo();
    }
    internal LogFitPanel LinearPanel => linearPanel;
    internal void ShowLinear() => resultTabs.SelectedIndex = 1;

    internal void ChooseMethod(string name) => method.SelectedItem = name;
    internal void SelectDistributionAxis(bool molecular)
        => distributionAxis.SelectedIndex = molecular ? 1 : 0;

    /// <summary>
    /// Redraws the distribution tab for the current state: the distribution, or the monoexponential
    /// D as a marker, or a placeholder.
    /// </summary>
    private void RefreshDistribution()
    {
        // A null distribution makes the lifted comparison false, so the mass axis can only be
        // chosen when a non-empty mass axis exists.
        distributionAxis.IsEnabled = distribution?.MassAxis.Length > 0;
        if (!distributionAxis.IsEnabled && distributionAxis.SelectedIndex != 0)
        {
            // Resets to the D axis and returns; nothing below runs in this call after that reset.
            distributionAxis.SelectedIndex = 0;
            return;
        }
        distributionPlot.VerticalMarkers = [];
        distributionPlot.Curves = [];
        distributionPlot.ShowYTicks = true;
        referenceInfo.Text = "";
        RegionDistribution? result = distribution;
        if (result is not null)
        {
            // The molecular view is used only when it is selected and a mass axis exists.
            bool molecular = distributionAxis.SelectedIndex == 1 && result.MassAxis.Length > 0;
            distributionPlot.Title =
                (result.Converged ? "" : "NO CONVERGIDO · ") +
                (molecular ? "Distribución de masa aparente" : "Distribución de difusión · D final");
            distributionPlot.XLabel = molecular
                ? "M / Da · log · amplitud por bin" : "D / 10⁻⁹ m²/s · log · amplitud por bin";
            distributionPlot.Curves =
            [
                OrderedCurve("Inversión 1D", molecular ? result.MassAxis : result.CalibratedD,
                             result.Weights, Brushes.Teal)
            ];
            distributionPlot.VerticalMarkers = molecular
                ? []
                : DistributionPlotReferences.Markers(result.Calibration);
            referenceInfo.Text = DistributionPlotReferences.Note(result.Calibration, molecular);
            // The mass axis is passed to the support review only when it has one entry per weight;
            // otherwise null is passed.
            referenceInfo.Text += "\n" + DistributionSupportReviewService.Evaluate(
                result.MeasuredD, result.Weights,
                result.MassAxis.Length == result.Weights.Length ? result.MassAxis : null).Describe(UiText.Language);
            referenceInfo.Text += UiText.Language == "es"
                ? "\nExtremos naranjas abiertos: datos conservados no nulos; no se inventan colas. La ausencia de masa y una cola D abierta son limitaciones distintas."
                : "\nOpen orange endpoints: nonzero conserved data; no tails are invented. An unmapped mass domain and an open D tail are distinct limitations.";
        }
        else if (fitted is not null)
        {
            distributionPlot.Title = "D monoexponencial · no es una distribución";
            distributionPlot.XLabel = "D final / 10⁻⁹ m²/s · log"; distributionPlot.ShowYTicks = false;
            // The fitted D is drawn as a marker line with hidden Y ticks, since one exponential
            // gives no amplitudes or width.
            distributionPlot.VerticalMarkers =
            [
                new PlotMarker($"Ajuste del punto · D {fitted.FinalD:G6} ×10⁻⁹ m²/s", fitted.FinalD, Brushes.Teal,
                    "D del ajuste monoexponencial. No resuelve distribución ni anchura."),
                .. DistributionPlotReferences.Markers(fitted.Calibration)
            ];
            referenceInfo.Text = DistributionPlotReferences.Note(fitted.Calibration, false);
        }
        else
        {
            distributionPlot.Title = "Distribución pendiente · pulse Calcular D / Mw y distribución";
            distributionPlot.XLabel = "D / 10⁻⁹ m²/s";
        }
        distributionPlot.InvalidateVisual();
        RefreshPlotExports();
    }

    /// <summary>
    /// Splits the points into runs of finite values, sorts each run by x, and joins the runs with a
    /// NaN point so the plotted line breaks at gaps. For x = [3,1,NaN,5,4], the output x is
    /// [1,3,NaN,4,5].
    /// </summary>
    private static PlotCurve OrderedCurve(string label, double[] x, double[] y, Brush color)
    {
        var xs = new List<double>(); var ys = new List<double>();
        // Only the shorter of the two arrays' lengths is used, so extra values in the longer one
        // are ignored.
        int n = Math.Min(x.Length, y.Length), start = 0;
        while (start < n)
        {
            while (start < n && (!double.IsFinite(x[start] + y[start]))) start++;
            int end = start;
            while (end < n && double.IsFinite(x[end] + y[end])) end++;
            if (end > start)
            {
                // No separator goes before the first run, so the output never starts with NaN.
                if (xs.Count > 0) { xs.Add(double.NaN); ys.Add(double.NaN); }
                foreach (int i in Enumerable.Range(start, end - start).OrderBy(i => x[i]))
                { xs.Add(x[i]); ys.Add(y[i]); }
            }
            // end is at a non-finite point or at n, so skipping one past it is safe; the inner
            // loop skips any further bad points.
            start = end + 1;
        }
        return new PlotCurve(label, [.. xs], [.. ys], color, false);
    }

    private static string Factors(CalibrationResult c) =>
        $"{c.ReferenceStatus}\nfReferencia={c.ReferenceFactor:G7} · fTemperatura={c.TemperatureFactor:G7} · total={c.TotalFactor:G7}, aplicado una sola vez.\n" +
        $"T salida={c.OutputTemperatureK:G6} K · η salida={c.OutputViscosityPas?.ToString("G7") ?? "sin revisar"} Pa·s.";

    /// <summary>
    /// Adds the current unsaved result to the project through the commit delegate. Nothing happens
    /// while busy or when there is no result.
    /// </summary>
    private void Commit()
    {
        if (busy || (fitted is null && distribution is null)) return;
        // A non-converged distribution is passed on only after an explicit Yes; any other answer
        // returns and keeps it unsaved.
        if (distribution is { Converged:false } &&
            Dialogs.Message(this,
                "El algoritmo NO ha convergido. ¿Guardar este iterado como diagnóstico, con el aviso incluido en el informe?",
                "Inversión pendiente de revisión",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        commit(fitted, distribution);
        // Disabling save after the commit prevents the same result from being added twice; a new
        // calculation enables it again.
        save.IsEnabled = false;
        status.Text = "Añadido al proyecto y a sus resultados exportables. Guarde el proyecto o exporte el informe desde la ventana principal.";
        RefreshPlotExports();
    }

    internal Button EstimateSupportButton => estimateSupport;
    internal Button ApplySupportButton => applySupport;
    internal SampleDiffusionSupportProposal? SupportProposal => supportProposal;
    private SampleDiffusionSupportProposal? supportProposal;
    /// <summary>
    /// Hash of SupportContext taken when the proposal was made; ApplySupportAsync compares it with
    /// the current hash.
    /// </summary>
    private string? supportConfiguration;
    private Button estimateSupport;
    private Button applySupport;
    private readonly TextBlock supportNotice;
    private readonly PrimeAutomaticSupportChoice automaticSupportChoice;

    /// <summary>
    /// Adds the automatic-support choice and the D-support estimate and apply actions to the
    /// controls panel. Apply starts disabled until an estimate allows it.
    /// </summary>
    private void InitializeSupportControls()
    {
        automaticSupportChoice.Restore(inversion.AutomaticSupport);
        controls.Children.Add(automaticSupportChoice);
        // A change in the automatic-support choice is written into the recipe and invalidates
        // results, except during setup or a running calculation.
        automaticSupportChoice.Changed += () =>
        {
            if (initializing || busy) return;
            inversion.AutomaticSupport = automaticSupportChoice.Read(inversion.AutomaticSupport);
            InvalidateResults();
            UpdateSolverInfo();
        };
        controls.Children.Add(StudioUi.Text(UiText.Language == "es"
            ? "Espacio D medido · próxima revisión"
            : "Measured D support · next revision", 14, true));
        controls.Children.Add(StudioUi.Text(UiText.Language == "es"
            ? "Regresión ln(I)–b de ESTA región, con observaciones firmadas conservadas y comparación no lineal. Es sólo una región, no evidencia para todo el mapa. No ejecuta ILT, no cambia referencias y no garantiza cerrar las colas."
            : "ln(I)–b regression of THIS region, retaining signed observations and a nonlinear comparison. One region only, not whole-map evidence. No ILT or reference changes; closed tails are not guaranteed.", 12));
        estimateSupport = StudioUi.Action(UiText.Language == "es" ? "Estimar espacio D" : "Estimate D support",
            async () => await (PendingCalculation = EstimateSupportAsync()), false);
        applySupport = StudioUi.Action(UiText.Language == "es"
            ? "Revisar / aplicar al próximo cálculo…" : "Review / apply to next calculation…",
            async () => await (PendingCalculation = ApplySupportAsync()), false);
        applySupport.IsEnabled = false;
        controls.Children.Add(estimateSupport);
        controls.Children.Add(applySupport);
        controls.Children.Add(supportNotice);
    }

    /// <summary>
    /// Hashes everything the support estimate depends on: recipe, current mass settings,
    /// calibration, width, acquisition fingerprint and peak position. Parsing the width can throw
    /// here.
    /// </summary>
    private string SupportContext() =>
        PrimeJson.Hash(new { inversion, mass = ReadMass(), calibration, half = Dialogs.Number(width.Text), study.Fingerprint, peak.Ppm });

/// <summary>
/// Proposes measured-D bounds from an ln(I)–b regression of this region only. It changes no recipe
/// or result; the proposal is stored for a later apply step.
/// </summary>
internal async Task EstimateSupportAsync()
{
    if (busy) return;
    // Save is put back to this value at the end, because the estimate changes no result.
    bool previousSave = save.IsEnabled;
    // An earlier proposal is dropped at once, so a failed estimate cannot leave an old proposal
    // that can still be applied.
    supportProposal = null; applySupport.IsEnabled = false;
    try
    {
        // A b regression needs real gradient/time/calibration evidence;
        // experiment numbers are not substituted here.
        if (study.BSi.Length != study.Rows.Length || study.BSi.Length < 3)
            throw new InvalidOperationException(UiText.Language == "es"
                ? "Falta una codificación b compatible. Revise secuencia, gradientes, tiempos y calibración; no se estima el espacio desde el número de experimento."
                : "Compatible b encoding is missing. Review sequence, gradients, timing and calibration; experiment numbers do not estimate D support.");
        var settings = PrimeJson.Clone(inversion);
        double half = Dialogs.Number(width.Text);
        // The context is hashed before the awaits so that an edit made during the estimate is
        // detected afterwards.
        string captured = SupportContext();
        cancellation = new();
        var ct = cancellation.Token;
        busy = true;
        controls.IsEnabled = algorithmBar.IsEnabled = quick.IsEnabled =
            distributionButton.IsEnabled = save.IsEnabled = false;
        cancel.IsEnabled = true;
        progress.Visibility = Visibility.Visible;
        status.Text = UiText.Language == "es"
            ? "Estimando espacio D medido; sin inversión ni cambio de resultados…"
            : "Estimating measured-D support; no inversion or result changes…";
        // The source data is verified both before and after the regression, so the proposal relies
        // on data checked on both sides of the work.
        await study.VerifyOriginalsAsync(ct);
        double[] y = Signals.Extract(study, peak.Ppm, half);
        // Only the first and last axis values are passed, as the search bounds for the suggestion.
        var axis = InversionSettings.Axis(settings, 1d);
        var proposal = await Task.Run(() => SampleDiffusionLinearDiagnostic.Suggest(
            study.BSi, [y], axis[0], axis[^1], [peak.Ppm], null, ct), ct);
        await study.VerifyOriginalsAsync(ct);
        ct.ThrowIfCancellationRequested();
        // An unchanged hash shows that no relevant setting was edited while the estimate ran;
        // otherwise the proposal is discarded.
        if (captured != SupportContext())
            throw new InvalidOperationException(UiText.Language == "es"
                ? "La configuración cambió. Estime de nuevo antes de aplicar."
                : "Settings changed. Estimate again before applying.");
        // The proposal is stamped with the acquisition fingerprint and content hash, which ties it
        // to this data.
        proposal = proposal with { AcquisitionFingerprint = study.Fingerprint,
            OriginalContentSha256 = PrimeScientificReviewSource.OriginalContentHash(study) };
        supportProposal = proposal;
        supportConfiguration = captured;
        supportNotice.Text = proposal.Describe(UiText.Language);
        status.Text = UiText.Language == "es"
            ? "Propuesta preparada para esta región y rampa; no se ha aplicado."
            : "Proposal prepared for this region and ramp; not applied.";
    }
    catch (OperationCanceledException)
    {
        status.Text = UiText.Language == "es"
            ? "Estimación cancelada; configuración y resultados conservados."
            : "Estimation cancelled; settings and results retained.";
    }
    catch (Exception ex)
    {
        status.Text = (UiText.Language == "es" ? "No se ha propuesto otro soporte: " : "No new support was proposed: ") + ex.Message;
    }
    finally
    {
        // This also runs when the check fails before busy was set, which leaves the controls
        // enabled either way.
        busy = false;
        controls.IsEnabled = algorithmBar.IsEnabled = quick.IsEnabled =
            distributionButton.IsEnabled = true;
        save.IsEnabled = previousSave; cancel.IsEnabled = false;
        progress.Visibility = Visibility.Collapsed;
        cancellation?.Dispose(); cancellation = null;
        // Apply is enabled only when the new proposal says it can be applied; after any failure it
        // stays disabled.
        applySupport.IsEnabled = supportProposal?.CanApply == true;
        RefreshPlotExports();
    }
}

/// <summary>
/// Writes a confirmed proposal into the recipe for the next calculation. It runs no inversion and
/// leaves saved results alone.
/// </summary>
internal async Task ApplySupportAsync()
{
    if (busy || supportProposal is not { CanApply: true } proposal) return;
    try
    {
        // The context is compared before and after the awaited verification, so edits made while
        // it ran are also caught.
        if (supportConfiguration != SupportContext())
            throw new InvalidOperationException(UiText.Language == "es"
                ? "La propuesta pertenece a otra configuración. Estime de nuevo."
                : "The proposal belongs to another configuration. Estimate again.");
        await study.VerifyOriginalsAsync(System.Threading.CancellationToken.None);
        if (supportConfiguration != SupportContext())
            throw new InvalidOperationException(UiText.Language == "es"
                ? "La configuración cambió durante la comprobación. Estime de nuevo."
                : "Settings changed during verification. Estimate again.");
        string oldAxis = inversion.InversionAxisMode == "kernel"
            ? (UiText.Language == "es" ? "coeficiente del kernel" : "kernel coefficient")
            : (UiText.Language == "es" ? "D medida" : "measured D");
        string question =
            (UiText.Language == "es" ? "Convenio anterior: " : "Previous convention: ")
            + oldAxis + "; " + solverInfo.Text + "\n\n"
            + proposal.Describe(UiText.Language)
            + (UiText.Language == "es"
                ? "\n\n¿Aplicar D MEDIDO y comprobación de soporte a la próxima revisión de ESTA región? Se conservan algoritmo, bins, regularización, calibración y resultados anteriores. Se activa el protocolo explícito de componentes censuradas. No ejecuta ninguna inversión, no se reutiliza como propuesta para otras rampas ni garantiza cerrar colas."
                : "\n\nApply MEASURED D and support preflight to the next revision of THIS region? Algorithm, bins, regularization, calibration and previous results are retained. The explicit censored-component protocol is enabled. No inversion is run; the proposal is not reused for other ramps and cannot guarantee closed tails.");
        bool confirmed = ConfirmScientificConfigurationChange is not null
            ? ConfirmScientificConfigurationChange(question)
            : ScientificConfigurationDialog.Confirm(this,
                UiText.Language == "es" ? "Revisar espacio D" : "Review D support", question, [],
                UiText.Language, question);
        if (!confirmed) return;
        // The axis becomes measured D with the proposed bounds. Automatic support is cleared both
        // in the recipe and in the control, so it cannot override them.
        inversion.InversionAxisMode = "diffusion";
        inversion.MinimumDiffusion = proposal.SuggestedMinimumMeasuredD;
        inversion.MaximumDiffusion = proposal.SuggestedMaximumMeasuredD;
        inversion.AutomaticSupport = null;
        automaticSupportChoice.Restore(null);
        inversion.SupportPolicy = new InversionSupportPolicy { LinearProposal = proposal };
        // The censored-component protocol is switched on together with the proposal, as the
        // confirmation text says.
        inversion.ComponentSeparationProtocol = "valley-basin-native-v2-censored";
        // The stored results were computed with the old recipe, so they are cleared and must be
        // recalculated.
        InvalidateResults();
        UpdateSolverInfo();
        // The proposal is used up: applying again requires a new estimate.
        supportProposal = null;
        applySupport.IsEnabled = false;
        supportNotice.Text = (UiText.Language == "es"
            ? "Aplicado sólo al próximo cálculo; los resultados anteriores se conservan. " : "Applied to the next calculation only; previous results are retained. ") + proposal.Describe(UiText.Language);
        status.Text = UiText.Language == "es"
            ? "Receta editada. Calcule y guarde una revisión nueva para usar el soporte."
            : "Recipe edited. Calculate and save a new revision to use this support.";
    }
    catch (Exception ex) { status.Text = ex.Message; }
}
}
