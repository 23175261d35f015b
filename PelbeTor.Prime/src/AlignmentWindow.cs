/*
 * A WPF dialog for reviewing a proposed spectral alignment before it is applied to a study.
 * Recalculate reads and validates the parameter controls, runs SpectralAlignment.Analyze on a
 * background task with progress and cancellation, then UpdateAudit fills the region grid.
 * Selecting a region drives SelectInterval, which plots displacement per experiment and integrated
 * area before and after; UpdatePreview overlays one experiment's segment. Accept needs a ticked
 * review box, a note and an included region with candidates before it sets DialogResult. The
 * cancellation field is the shared "analysis running" flag for Recalculate, CancelOrClose and
 * WindowClosing.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelbeTor.Core;

namespace PelbeTor.Prime.App;

internal sealed partial class AlignmentWindow : PrimeWindow
{
    private readonly PrimeStudy study;
    private readonly TextBox maximum = new(), minimum = new(), manual = new();
    private readonly ComboBox reference = new();
    private readonly ComboBox experiment = new();
    private readonly DataGrid regions = new();
    private readonly CurvePlot overlay = new();
    private readonly CurvePlot trend = new();
    private readonly CurvePlot attenuation = new();
    private readonly TextBlock summary = new(), detail = new(), notice = new();
    private readonly CheckBox reviewed = new()
    {
        Foreground = Brushes.White,
        Margin = new(0, 0, 18, 0)
    };
    private readonly TextBox note = new();
    private readonly Button recalculate = new();
    private readonly Button apply = new();
    private readonly ProgressBar progress = new();
    /// <summary>
    /// Non-null only while Recalculate is running, so it also serves as the busy flag for the
    /// cancel and close handlers.
    /// </summary>
    private CancellationTokenSource? cancellation;

    /// <summary>
    /// Replaced only after a successful analysis; a failed or cancelled run keeps the previous
    /// audit on screen.
    /// </summary>
    public AlignmentAudit Audit { get; private set; }
    public int[] SelectedIntervals { get; private set; } = Array.Empty<int>();
    public string ReviewNote => note.Text.Trim();

    private sealed class RegionRow
    {
        public bool Include { get; set; }
        public required AlignmentRegion Region { get; init; }
        public string Interval => $"I{Region.Id} · {Region.MinimumPpm:F3}–{Region.MaximumPpm:F3}";
        /// <summary>
        /// Accept ignores a ticked region unless this count is above zero.
        /// </summary>
        public int Candidates => Region.Estimates.Count(e => e.CanApply);
        public int Unresolved => Region.Estimates.Count(e => e.State == "unresolved");
    }

    /// <summary>
    /// Any parameter change withdraws approval, so a review given for older parameters cannot be
    /// applied.
    /// </summary>
    private void InvalidateApproval()
    {
        apply.IsEnabled = false;
        reviewed.IsChecked = false;
        notice.Text = "Parámetros editados: pulse Revisar con estos parámetros antes de aplicar.";
    }
    /// <summary>
    /// Self-check: nudges the minimum shift by 0.0001 ppm, expects the change handlers to drop
    /// approval, recalculates, then checks that the new audit used that minimum, the study
    /// fingerprint is unchanged and the UI is restored.
    /// </summary>
    internal async Task VerifyInteractionAsync()
    {
        string before = study.Fingerprint;
        // Formatted with the invariant culture, so the decimal separator is a point whatever the
        // UI culture.
        minimum.Text = (Audit.Options.MinimumShiftPpm + 0.0001).ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (apply.IsEnabled || reviewed.IsChecked == true) throw new InvalidOperationException("Cambiar parámetros conservó una aprobación antigua.");
        await Recalculate();
        if (Audit.Version != "icoshift-prime-modified-v2"
            || Audit.Options.MinimumShiftPpm != Dialogs.Number(minimum.Text)
            || study.Fingerprint != before || progress.Visibility != Visibility.Collapsed || !recalculate.IsEnabled)
            throw new InvalidOperationException("Revisión de alineamiento incompleta o datos originales modificados.");
        if (attenuation.Curves.Length != 2 || overlay.Curves.Length != 2) throw new InvalidOperationException("Falta comparación antes/después del intervalo.");
    }
    private AlignmentOptions ReadOptions()
    {
        // Starts from the current audit's options, so settings that have no control here keep
        // their values.
        AlignmentOptions v = PrimeJson.Clone(Audit.Options);
        v.MaximumShiftPpm = Dialogs.Number(maximum.Text);
        v.MinimumShiftPpm = Dialogs.Number(minimum.Text);
        // Fails when no reference is selected; Recalculate catches it and shows the message.
        v.ReferenceExperiment = (int)reference.SelectedItem;
        // Intervals are separated by newlines or semicolons, each written "min max"; for example
        // "4.5 5.0; 7.1 7.3" gives two intervals, and empty text gives none.
        v.Intervals = manual.Text.Split(['\r', '\n', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(line =>
        {
            string[] p = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (p.Length != 2) throw new ArgumentException("Cada intervalo necesita dos números: mínimo máximo.");
            return new AlignmentInterval(Dialogs.Number(p[0]), Dialogs.Number(p[1]));
        }).ToArray();
        // Validating here makes bad options throw inside Recalculate's try, before any control is
        // disabled.
        v.Validate();
        return v;
    }
    private async Task Recalculate()
    {
        // Ignores a second request while an analysis is already running.
        if (cancellation is not null) return;
        try
        {
            AlignmentOptions options = ReadOptions();
            cancellation = new();
            apply.IsEnabled = false;
            recalculate.IsEnabled = maximum.IsEnabled = minimum.IsEnabled = reference.IsEnabled = manual.IsEnabled = false;
            progress.Visibility = Visibility.Visible;
            reviewed.IsChecked = false;
            // The Progress is built inside Task.Run, on a pool thread with no UI context, so each
            // report is marshalled through the Dispatcher explicitly.
            AlignmentAudit audit = await Task.Run(() => SpectralAlignment.Analyze(study, options,
                new Progress<string>(x => Dispatcher.InvokeAsync(() => notice.Text = x)), cancellation.Token));
            Audit = audit;
            UpdateAudit();
        }
        catch (OperationCanceledException)
        {
            notice.Text = "Revisión cancelada; no se ha alineado ningún espectro.";
        }
        catch (Exception error)
        {
            notice.Text = error.Message;
        }
        finally
        {
            // Runs after success, cancellation or error alike, restoring the controls and clearing
            // the busy flag.
            cancellation?.Dispose();
            cancellation = null;
            recalculate.IsEnabled = maximum.IsEnabled = minimum.IsEnabled = reference.IsEnabled = manual.IsEnabled = true;
            progress.Visibility = Visibility.Collapsed;
        }
    }
    private void UpdateAudit()
    {
        summary.Text = Audit.Summary + "\n" + Audit.Recommendation;
        // A region starts ticked when at least one of its experiments can be shifted.
        regions.ItemsSource = Audit.Regions.Select(r => new RegionRow
        {
            Region = r,
            Include = r.Estimates.Any(e => e.CanApply)
        }).ToArray();
        regions.SelectedIndex = 0;
        // Applying is offered only when shifts were proposed and the study carries no earlier
        // alignment.
        apply.IsEnabled = Audit.Proposed > 0
            && study.Alignment is null && study.AlignmentShiftsPpm is null;
        notice.Text = study.Alignment is null && study.AlignmentShiftsPpm is null
            ? "Sólo se trasladan puntos existentes; no se normaliza la amplitud ni se inventan desplazamientos en ruido."
            : "Copia ya alineada. Para aplicar otra transformación, abra el proyecto original archivado.";
    }
    private void SelectInterval()
    {
        if (regions.SelectedItem is not RegionRow selected) return;
        experiment.ItemsSource = selected.Region.Estimates.Select(e => e.Experiment).ToArray();
        // Defaults to the first applicable experiment, else the region's first estimate.
        experiment.SelectedItem = (selected.Region.Estimates.FirstOrDefault(e => e.CanApply) ?? selected.Region.Estimates[0]).Experiment;
        trend.Curves = [
            new("ppm observada − ancla", selected.Region.Estimates.Select(e => (double)e.Experiment).ToArray(),
                selected.Region.Estimates.Select(e => e.DisplacementPpm ?? double.NaN).ToArray(), Brushes.RoyalBlue, true)
        ];
        trend.InvalidateVisual();
        UpdatePreview();
        var r = selected.Region;
        // With one b value per row the x axis is b scaled by 1e-9; otherwise experiment numbers
        // are used.
        double[] x = study.BSi.Length == study.Rows.Length
            ? study.BSi.Select(v => v * 1e-9).ToArray()
            : study.Rows.Select(v => (double)v.Experiment).ToArray();
        attenuation.XLabel = study.BSi.Length == study.Rows.Length ? "b / 10⁹ s·m⁻²" : "Experimento (sin b revisada)";
        // The region bounds are inclusive, hence Last + 1: First 100 and Last 149 give 50 points.
        double[][] before = study.Spectra.Select(y => y[r.First..(r.Last + 1)]).ToArray();
        double step = Audit.StepPpm;
        // Area is the point sum times the ppm step; estimates are indexed by the same row position
        // as Spectra, and only applicable ones are shifted.
        attenuation.Curves = [
            new("Antes", x, before.Select(y => y.Sum() * step).ToArray(), Brushes.DarkOrange, true),
            new("Copia propuesta", x, before.Select((y, i) => (r.Estimates[i].CanApply
                ? SpectralAlignment.Shift(y, r.Estimates[i].SourceOffsetPoints!.Value) : y).Sum() * step).ToArray(), Brushes.Teal, true)
        ];
        attenuation.InvalidateVisual();
    }
    private void UpdatePreview()
    {
        // Needs both a region and an experiment; the experiment combo holds boxed ints.
        if (regions.SelectedItem is not RegionRow row || experiment.SelectedItem is not int exp) return;
        AlignmentRegion r = row.Region;
        // The row index locates both the spectrum and its estimate, which share positions.
        int index = Array.FindIndex(study.Rows, x => x.Experiment == exp);
        AlignmentEstimate e = r.Estimates[index];
        double[] before = study.Spectra[index][r.First..(r.Last + 1)];
        double[] ppm = study.Ppm[r.First..(r.Last + 1)];
        overlay.Curves = [new("Antes", ppm, before, Brushes.DarkOrange), new(e.CanApply ? "Candidato (si marca Usar)" : "Sin cambio", ppm, e.CanApply ? SpectralAlignment.Shift(before, e.SourceOffsetPoints!.Value) : before, Brushes.Teal)];
        overlay.InvalidateVisual();
        // Area change is shown only for resolved estimates.
        detail.Text = UiText.F($"Exp. {exp} · Δppm {(e.DisplacementPpm?.ToString("F5", UiText.Culture) ?? UiText.T("no resuelto"))}\nCorrelación {e.BeforeCorrelation:F4} → {e.AfterCorrelation:F4}\nSNR estimada {e.Snr:G4} · cambio área {(e.State == "unresolved" ? UiText.T("no aplicado") : e.AreaChange.ToString("P3", UiText.Culture))}\n{UiText.TranslateDisplay(e.Reason)}");
        if (e.Shape is not null) detail.Text += "\n" + UiText.F($"Residuo de forma {e.Shape.RelativeResidual:P2} / límite {e.Shape.AllowedResidual:P2}\nÁrea perdida {e.Shape.LostAreaFraction:P3} · relleno {e.Shape.FilledAreaFraction:P3}");
    }
    private void Accept()
    {
        // Commits the pending cell and row edit so a just-clicked Include box reaches its
        // RegionRow before it is read.
        regions.CommitEdit();
        regions.CommitEdit(DataGridEditingUnit.Row, true);
        // The note is trimmed before its length is checked, so at least 15 non-edge-whitespace
        // characters are needed.
        if (reviewed.IsChecked != true || ReviewNote.Length < 15)
        {
            notice.Text = "Confirme la revisión y escriba qué ha comprobado (mínimo 15 caracteres).";
            return;
        }
        // Keeps ticked regions that have candidates, returning their region Ids.
        SelectedIntervals = regions.ItemsSource.Cast<RegionRow>().Where(r => r.Include && r.Candidates > 0).Select(r => r.Region.Id).ToArray();
        if (SelectedIntervals.Length == 0)
        {
            notice.Text = "Marque al menos un intervalo con desplazamientos candidatos.";
            return;
        }
        DialogResult = true;
    }
    private void ResetDefaults()
    {
        AlignmentOptions defaults = SpectralAlignment.Defaults(study);
        maximum.Text = defaults.MaximumShiftPpm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        minimum.Text = defaults.MinimumShiftPpm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // With one b value per row, the reference is the experiment with the smallest b: BSi [50,
        // 10, 200] picks the second row. Otherwise the first row is used.
        reference.SelectedItem = study.Rows[study.BSi.Length == study.Rows.Length ? Array.IndexOf(study.BSi, study.BSi.Min()) : 0].Experiment;
        manual.Text = "";
        // Resetting counts as a parameter edit, so approval must be redone.
        InvalidateApproval();
    }
    private void CancelOrClose()
    {
        // During an analysis this button cancels it instead of closing the window.
        if (cancellation is not null)
        {
            cancellation.Cancel();
            return;
        }
        Close();
    }
    private void RegionSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SelectInterval();
    }
    private void ExperimentSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdatePreview();
    }
    private async void RecalculateClick(object sender, RoutedEventArgs e)
    {
        await Recalculate();
    }
    private void ApplyClick(object sender, RoutedEventArgs e)
    {
        Accept();
    }
    private void WindowClosing(object sender, CancelEventArgs e)
    {
        if (cancellation is not null)
        {
            // Closing is refused while an analysis runs; the window must be closed again once
            // cancellation finishes.
            e.Cancel = true;
            cancellation.Cancel();
        }
    }
    private void ParameterTextChanged(object sender, TextChangedEventArgs e)
    {
        InvalidateApproval();
    }
    private void ParameterSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        InvalidateApproval();
    }
}
