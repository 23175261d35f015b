using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelbeTor.Core;
using PelbeTor.Prime.App;

namespace PelbeTor.SharedUI;

/// <summary>
/// One ppm column of a calculated map analysed on its own (TRAIn on the column's signed signal)
/// and compared with the map: attenuation with its prediction, the local D distribution (and the
/// mass axis when the map has one), moments and the supplements already applied to the column.
/// The map and the originals are never changed here.
/// </summary>
public sealed class LocalSignalWindow : Window
{
    readonly DosyMapResult map;
    readonly LocalSignalAnalysis analysis;
    readonly double[]? massAxis;
    readonly bool[]? reviewed;
    readonly Func<double[], double[]>? massOf;
    readonly Func<int, string>? appliedSummary;
    readonly string responseBasis;
    /// <summary>
    /// Fixed when the window is built. Later language switches do not relabel this window.
    /// </summary>
    readonly bool es = UiText.Language == "es";
    readonly CurvePlot attenuation = new() { Height = 230, XLabel = "b / 10⁹ s m⁻²" };
    readonly CurvePlot distribution = new() { Height = 230, LogX = true, XLabel = "D / 10⁻⁹ m²/s" };
    readonly TextBlock heading = new() { FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock summary = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
    readonly Button previous, next;
    /// <summary>
    /// The token source for the calculation in flight. It is replaced on every column change and
    /// cancelled when the window closes.
    /// </summary>
    CancellationTokenSource? running;
    int column;

    public LocalSignalWindow(Window owner, DosyMapResult map, int column, LocalSignalAnalysis analysis,
        double[]? massAxis = null, double? viscosityPas = null, double? temperatureK = null, bool[]? reviewed = null,
        Func<double[], double[]>? massOf = null, string responseBasis = "unknown", string? context = null,
        Action<ScientificReviewRecord>? accept = null, Func<IProgress<string>?, CancellationToken, Task>? verifyOriginals = null,
        string? originalHash = null, Action<ScientificExchangeReference>? retainExchange = null, Action? openHistory = null,
        Func<int, string>? appliedSummary = null, bool synthetic = false,
        Func<IReadOnlyList<ScientificReviewRecord>>? reviews = null, Func<IReadOnlyList<ScientificReviewApplication>>? applications = null,
        Action<ScientificReviewRecord>? retainResearch = null)
    {
        Owner = owner; this.map = map; this.analysis = analysis; this.massAxis = massAxis; this.reviewed = reviewed;
        this.massOf = massOf; this.appliedSummary = appliedSummary; this.responseBasis = responseBasis;
        // Math.Clamp throws when map.Ppm is empty, because the upper bound would be -1.
        this.column = Math.Clamp(column, 0, map.Ppm.Length - 1);
        SetResourceReference(StyleProperty, typeof(Window));
        Title = (es ? "Señal local · TRAIn / comparar" : "Local signal · TRAIn / compare") + (synthetic ? (es ? " · datos sintéticos" : " · synthetic data") : "");
        Width = 1040; Height = 860; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        previous = new Button { Content = "◀ δ", Margin = new Thickness(0, 0, 6, 0) };
        next = new Button { Content = "δ ▶", Margin = new Thickness(0, 0, 12, 0) };
        // Out-of-range requests return early in ShowColumnAsync, so clicks at either end do
        // nothing.
        previous.Click += async (_, _) => await ShowColumnAsync(this.column - 1);
        next.Click += async (_, _) => await ShowColumnAsync(this.column + 1);
        var actions = new WrapPanel { Children = { previous, next } };
        if (openHistory is not null) actions.Children.Add(Action(es ? "Historial de revisiones…" : "Review history…", openHistory));
        if (verifyOriginals is not null)
            actions.Children.Add(Action(es ? "Verificar originales" : "Verify originals", async () =>
            {
                // No progress and no cancellation are passed. The confirmation line is appended
                // only if verification completes; failures reach the warning box in Action.
                await verifyOriginals(null, CancellationToken.None);
                summary.Text += "\n" + (es ? "Originales verificados: sin cambios." : "Originals verified: unchanged.");
            }));
        // The column's local result on display becomes a "map-local" review of this acquisition
        // (the context), with its column, ppm and the originals' content hash; the owner's callback
        // decides whether it may still be applied (accepted) or only kept as research.
        ScientificReviewRecord review() => Result is { } shown
            ? ScientificReviewRecord.CreateForAcquisition("map-local", context ?? "", new { Column = column, Ppm = map.Ppm[column], OriginalContentSha256 = originalHash, Result = shown }, synthetic)
            : throw new InvalidOperationException(es ? "Espere a que termine el cálculo local." : "Wait for the local calculation to finish.");
        if (accept is not null) actions.Children.Add(Action(es ? "Aceptar revisión local" : "Accept local review", () => { accept(review()); summary.Text += "\n" + (es ? "Revisión local aceptada; el mapa global no cambia." : "Local review accepted; the global map is unchanged."); }));
        if (retainResearch is not null) actions.Children.Add(Action(es ? "Conservar como investigación" : "Retain as research", () => { retainResearch(review()); summary.Text += "\n" + (es ? "Revisión conservada como investigación, sin aplicarla." : "Review retained as research, not applied."); }));
        actions.Children.Add(Action(es ? "Cerrar" : "Close", Close));
        var conditions = temperatureK is double outputK
            ? UiText.F($"Salida {outputK:F2} K · viscosidad {(viscosityPas is double eta ? eta.ToString("G5", UiText.Culture) : "sin revisar")} Pa·s · respuesta {responseBasis}")
            : "";
        var body = new StackPanel { Children = { heading, new TextBlock { Text = conditions, TextWrapping = TextWrapping.Wrap }, actions, summary, attenuation, distribution } };
        Content = new ScrollViewer { Content = body, Padding = new Thickness(20), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Closing += (_, e) => running?.Cancel();
        // Exposed so callers can await the first calculation or observe its failure.
        Initialization = ShowColumnAsync(this.column);
    }

    /// <summary>The first column's calculation, started with the window.</summary>
    public Task Initialization { get; }
    /// <summary>The local result on display; null until a calculation has finished.</summary>
    public LocalSignalResult? Result { get; private set; }

    /// <summary>
    /// Synchronous actions are wrapped so they share the same error handling as asynchronous ones.
    /// </summary>
    Button Action(string text, Action action) => Action(text, () => { action(); return Task.CompletedTask; });
    Button Action(string text, Func<Task> action)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0) };
        button.Click += async (_, _) =>
        {
            // The exception is caught here because it would otherwise escape the async void click
            // handler. Its message is shown as a warning.
            try { await action(); }
            catch (Exception error) { MessageBox.Show(this, UiText.TranslateDisplay(error.Message), Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
        };
        return button;
    }

    async Task ShowColumnAsync(int requested)
    {
        // Out-of-range requests keep the current column and leave the display unchanged.
        if (requested < 0 || requested >= map.Ppm.Length) return;
        running?.Cancel();
        // The captured cts, rather than the field, is checked later. A newer request that replaces
        // running therefore cannot make this one look uncancelled.
        var cts = running = new CancellationTokenSource();
        column = requested;
        previous.IsEnabled = column > 0; next.IsEnabled = column < map.Ppm.Length - 1;
        heading.Text = UiText.F($"δ {map.Ppm[column]:F4} ppm · columna {column + 1} de {map.Ppm.Length}") +
            (reviewed is { } r && column < r.Length && r[column] ? (es ? " · patrón revisado" : " · reviewed standard") : "");
        summary.Text = es ? "Calculando la señal local…" : "Calculating the local signal…";
        try
        {
            var target = column;
            // The token goes to both Task.Run and Calculate, so cancellation can stop the work
            // before it starts as well as while it runs.
            var result = await Task.Run(() => analysis.Calculate(map, target, cts.Token), cts.Token);
            // A result that arrives after cancellation or after the user has moved to another
            // column is discarded.
            if (cts.IsCancellationRequested || target != column) return;
            Show(result);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { summary.Text = UiText.TranslateDisplay(error.Message); }
    }

    void Show(LocalSignalResult result)
    {
        Result = result;
        // Converts b from s/m² to units of 10⁹ s/m² to match the axis label. For example, 2.5e9
        // becomes 2.5.
        var b = result.BSi.Select(v => v * 1e-9).ToArray();
        attenuation.Title = es ? "Atenuación de la columna · medida y predicción" : "Column attenuation · measured and predicted";
        attenuation.Curves = [new PlotCurve(es ? "Medida" : "Measured", b, result.Observed, Brushes.RoyalBlue, true), new PlotCurve(es ? "Predicción" : "Prediction", b, result.Prediction, Brushes.DarkOrange)];
        var axis = result.CalibratedD;
        var useMass = massOf is not null && massAxis is not null;
        // Both massOf and massAxis must be given. massAxis only switches the mapping on; the
        // plotted values come from massOf.
        if (useMass) axis = massOf!(result.CalibratedD);
        // Reset on every display so it does not depend on earlier state.
        distribution.LogX = true;
        distribution.XLabel = useMass ? (es ? "M aparente / Da" : "Apparent M / Da") : "D / 10⁻⁹ m²/s";
        distribution.Title = es ? "Distribución local" : "Local distribution";
        distribution.Curves = [new PlotCurve(es ? "Pesos" : "Weights", axis, result.Weights, Brushes.Teal)];
        attenuation.InvalidateVisual(); distribution.InvalidateVisual();
        var moments = result.Moments is { } m ? UiText.F($"D pico {m.Peak:G5} · media {m.Mean:G5} · media armónica {m.HarmonicMean:G5} ×10⁻⁹ m²/s") : (es ? "Sin momentos fiables." : "No reliable moments.");
        summary.Text = moments + "\n" +
            UiText.F($"Residuo relativo {result.RelativeResidual:G4} · {(result.Converged ? "convergido" : "sin convergencia")} · {result.Components} componentes · {result.Unresolved} sin resolver · factores ref. {result.ReferenceFactor:G5} / T {result.TemperatureFactor:G5}") +
            (appliedSummary?.Invoke(column) is { Length: > 0 } applied ? "\n" + applied : "");
    }
}
