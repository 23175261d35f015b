using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelbeTor.Prime.App;

/// <summary>
/// ln(I/I₀) against b for the selected region: the S/N-gated OLS fit when the region is loaded,
/// an R² exploration on request (Optimize) and a manual subset (SetExcluded). Excluded rows stay
/// plotted; the original observations and the inversion are never changed here.
/// </summary>
internal sealed class LogFitPanel : DockPanel
{
    readonly PrimeStudy study;
    readonly double ppm;
    readonly TextBlock summary = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    double half;
    double[] observed = [];

    public CurvePlot Chart { get; } = new() { MinHeight = 220, Title = "ln(I/I₀)", XLabel = "b − b₀ / 10⁹ s m⁻²" };
    public LogFitResult? Fit { get; private set; }

    public LogFitPanel(PrimeStudy study, double ppm)
    {
        this.study = study; this.ppm = ppm;
        SetDock(summary, Dock.Bottom);
        Children.Add(summary); Children.Add(Chart);
    }

    int[] Experiments => study.Rows.Select(r => r.Experiment).ToArray();

    /// <summary>Fits the region's signed intensities with the noise-based selection.</summary>
    public void Load(double halfWidthPpm, double[] intensities)
    {
        half = halfWidthPpm; observed = intensities.ToArray();
        var evidence = SpectralWindowLogNoise.Measure(study.Ppm, study.Spectra, ppm, half, observed, SpectralWindowLogNoise.DefaultThreshold);
        Show(SpectralWindowLogNoise.Select(study.BSi.ToArray(), observed, Experiments, evidence));
    }

    /// <summary>Exploratory R² search within the selection policy (removes at most a bounded share of rows).</summary>
    public void Optimize()
    {
        if (observed.Length == 0) return;
        Show(LogAttenuation.Optimize(study.BSi.ToArray(), observed, Experiments, Fit?.Policy));
    }

    /// <summary>Refits with exactly these row indices left out.</summary>
    public void SetExcluded(IEnumerable<int> rows)
    {
        if (observed.Length == 0) return;
        Show(LogAttenuation.Fit(study.BSi.ToArray(), observed, Experiments, rows.ToHashSet()));
    }

    public void Clear()
    {
        Fit = null; observed = [];
        Chart.Curves = []; summary.Text = "";
        Chart.InvalidateVisual();
    }

    void Show(LogFitResult fit)
    {
        Fit = fit;
        var included = fit.Points.Where(p => p.Included && p.X is not null && p.LogRatio is not null).ToArray();
        var excluded = fit.Points.Where(p => !p.Included && p.X is not null && p.LogRatio is not null).ToArray();
        var curves = new List<PlotCurve>
        {
            new("Incluidos", included.Select(p => p.X!.Value).ToArray(), included.Select(p => p.LogRatio!.Value).ToArray(), Brushes.RoyalBlue, true),
        };
        if (excluded.Length > 0)
            curves.Add(new("Excluidos", excluded.Select(p => p.X!.Value).ToArray(), excluded.Select(p => p.LogRatio!.Value).ToArray(), Brushes.Gray, true));
        if (fit.Selected is { } s && included.Length > 1)
        {
            double[] x = [included.Min(p => p.X!.Value), included.Max(p => p.X!.Value)];
            curves.Add(new("Ajuste OLS", x, x.Select(v => s.Intercept + s.Slope * v).ToArray(), Brushes.DarkOrange));
        }
        Chart.Curves = curves.ToArray();
        Chart.InvalidateVisual();
        summary.Text = (fit.Selected is { } sel
            ? UiText.F($"D = {-sel.Slope:G5} ×10⁻⁹ m²/s ± {sel.SlopeStandardError:G3} · R² {sel.R2:F4} · {sel.Count} puntos")
            : UiText.T("Sin ajuste lineal válido.")) + "\n" + UiText.TranslateDisplay(fit.Notice);
    }
}
