/*
 * Lets the user pick an inversion method, a rate search range and a bin count, then runs
 * TraceInversion.Solve on a background task over the included observations and plots both the
 * resulting distribution and the reconstructed attenuation curve. The constructor copies the
 * selected rows' coordinates and intensities into parallel arrays whose positions match
 * TraceResult.Fitted. Editing any input calls ClearResult, which drops the stored result and
 * disables export. The parameters of the last successful solve are kept beside the result, so
 * CurrentCsv and the exported file describe exactly what is plotted.
 */
using PelbeTor.Core;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using PelbeTor.Core.Storage;
using PelbeTor.Desktop.Controls;
using PelbeTor.DesktopUi;
using PelbeTor.Trace.Inversion;

namespace PelbeTor.Desktop.Dialogs;

public partial class TraceDistributionWindow : Window
{
    private readonly TraceSelection selection;
    /// <summary>
    /// BuildCsv takes Fitted entries one at a time for each included observation in order, so
    /// Selected must list exactly the included observations in that order.
    /// </summary>
    private readonly TraceObservation[] selected;
    private readonly string coordinateUnit, rateUnit;
    private readonly double[] weights, intensities;
    private TraceResult? result;
    /// <summary>
    /// These are set together with result only after a solve succeeds; they record the inputs that
    /// produced it.
    /// </summary>
    private string solvedMethod = "";
    private double solvedMin, solvedMax;
    private int solvedBins;
    /// <summary>
    /// running blocks a second solve while one is pending; closed stops UI updates once the window
    /// has gone away during the await.
    /// </summary>
    private bool running, closed;

    /// <summary>
    /// Only the exact value "en" selects English; any other language falls back to Spanish.
    /// </summary>
    private static string T(string es, string en) => UiText.Language == "en" ? en : es;

    public TraceDistributionWindow(TraceSelection selection)
    {
        InitializeComponent();
        this.selection = selection;
        selected = selection.Selected;
        weights = selected.Select(row => row.Coordinate).ToArray();
        intensities = selected.Select(row => row.Intensity).ToArray();
        coordinateUnit = selection.Physical ? "b (s/m²)" : "(g/100)²";
        rateUnit = selection.Physical ? "D (m²/s)" : "k [1/(g/100)²]";
        Width = Math.Min(Width, SystemParameters.WorkArea.Width * .95);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height * .93);
        ResonanceHeading.Text = selection.Resonance +
            (selection.Ppm is { } value ? $" · {value:G7} ppm" : "");
        RampLine.Text = $"{selection.Ramp} · {selected.Length}/{selection.Observations.Length} {T("puntos incluidos", "points included")}";
        EncodingLine.Text = selection.Encoding;
        MinLabel.Content = T("Mínimo ", "Minimum ") + rateUnit;
        MaxLabel.Content = T("Máximo ", "Maximum ") + rateUnit;
        BinsLabel.Content = T("Intervalos", "Bins");
        MethodLabel.Content = T("Método", "Method");
        MethodBox.ItemsSource = TraceInversion.Methods.Where(TraceInversion.IsAvailable).ToArray();
        MethodBox.SelectedIndex = 0;
        BinsBox.ItemsSource = new[] { 32, 48, 64, 96, 128 };
        BinsBox.SelectedItem = 64;
        // With no points, or all coordinates equal, span is 0 and the range boxes keep their XAML
        // defaults.
        double span = weights.Length == 0 ? 0 : weights.Max() - weights.Min();
        if (span > 0)
        {
            // Example: coordinates spanning 2e9 s/m² give a default minimum of 0.05/2e9 = 2.5e-11
            // and a maximum of 30/2e9 = 1.5e-8.
            MinBox.Text = (0.05 / span).ToString("G5", CultureInfo.CurrentCulture);
            MaxBox.Text = (30 / span).ToString("G5", CultureInfo.CurrentCulture);
        }
        RunButton.Content = T("Calcular distribución", "Calculate distribution");
        ExportButton.Content = T("Exportar CSV", "Export CSV");
        DistributionPlot.XLabel = selection.Physical ? "log₁₀(D / (m²/s))" : "log₁₀(k / (g/100)⁻²)";
        DistributionPlot.YLabel = T("Señal por intervalo (%)", "Signal per bin (%)");
        AttenuationPlot.XLabel = coordinateUnit;
        AttenuationPlot.YLabel = T("Intensidad", "Intensity");
        // Any change to the solve inputs invalidates the shown result so it cannot be exported
        // with mismatched settings.
        MethodBox.SelectionChanged += (_, _) => ClearResult();
        BinsBox.SelectionChanged += (_, _) => ClearResult();
        MinBox.TextChanged += (_, _) => ClearResult();
        MaxBox.TextChanged += (_, _) => ClearResult();
        Closed += (_, _) => closed = true;
        // Draws the raw observations before any solve has run.
        ClearResult();
    }

    private void ClearResult()
    {
        result = null;
        ExportButton.IsEnabled = false;
        DistributionPlot.Series = [];
        DrawAttenuation(null);
        ResultLine.Text = T("Elige el método y el intervalo de búsqueda.", "Choose the method and search range.");
        DetailLine.Text = T("La resolución de los máximos depende del ruido, la rampa y la regularización.",
            "Peak resolution depends on noise, the sampled ramp and regularization.");
    }

    private void DrawAttenuation(TraceResult? fit)
    {
        var series = new List<PlotSeries>();
        // The first pass draws included points and the second draws excluded ones, both from the
        // full observation list; rows with non-finite values are skipped, and an empty group adds
        // no series.
        foreach (bool included in new[] { true, false })
        {
            TraceObservation[] points = selection.Observations
                .Where(p => p.Included == included && double.IsFinite(p.Coordinate) && double.IsFinite(p.Intensity))
                .ToArray();
            if (points.Length == 0) continue;
            series.Add(new PlotSeries
            {
                Name = included ? T("Incluidos", "Included") : T("Excluidos", "Excluded"),
                X = points.Select(p => p.Coordinate).ToArray(), Y = points.Select(p => p.Intensity).ToArray(),
                Scatter = true, Color = included ? (System.Windows.Media.Color)FindResource("AccentColor") : System.Windows.Media.Colors.SlateGray
            });
        }
        if (fit is not null)
        {
            // Indexes are sorted by coordinate so the line is drawn left to right, while Fitted is
            // still read at each row's original position.
            int[] orderedIndexes = Enumerable.Range(0, weights.Length).OrderBy(i => weights[i]).ToArray();
            series.Add(new PlotSeries
            {
                Name = T("Reconstrucción", "Reconstruction"),
                X = orderedIndexes.Select(i => weights[i]).ToArray(),
                Y = orderedIndexes.Select(i => fit.Fitted[i]).ToArray(),
                Color = (System.Windows.Media.Color)FindResource("VioletColor"), StrokeWidth = 2
            });
        }
        AttenuationPlot.Series = series;
        AttenuationPlot.FitToData();
    }

    private async void SolveClick(object sender, RoutedEventArgs e)
    {
        // Ignores clicks during a run or when either combo box has no valid selection.
        if (running || MethodBox.SelectedItem is not string method || BinsBox.SelectedItem is not int bins) return;
        // Clearing first means a failed parse or solve leaves no stale result or enabled export.
        ClearResult();
        try
        {
            double min = WorkspaceViewModel.Number(MinBox.Text, T("el mínimo", "the minimum"));
            double max = WorkspaceViewModel.Number(MaxBox.Text, T("el máximo", "the maximum"));
            // The check rejects zero, negative and reversed ranges. The exception is caught below
            // and its message is shown in ResultLine.
            if (min <= 0 || max <= min) throw new ArgumentException(T("El intervalo debe cumplir 0 < mínimo < máximo.",
                "The range must satisfy 0 < minimum < maximum."));
            running = true;
            // Disabling the inputs also stops their change handlers from clearing the display
            // mid-run.
            RunButton.IsEnabled = MethodBox.IsEnabled = MinBox.IsEnabled = MaxBox.IsEnabled = BinsBox.IsEnabled = false;
            ResultLine.Text = T("Calculando con ", "Calculating with ") + method + "…";
            // The solver runs on the thread pool; weights and intensities are never modified after
            // construction.
            TraceResult solution = await Task.Run(() => TraceInversion.Solve(method, weights, intensities, min, max, bins));
            // If the window was closed while solving, the result is discarded; finally still
            // resets running.
            if (closed) return;
            DistributionPlot.Series = [new PlotSeries
            {
                // The X axis is log10 of the grid rates. Mass is multiplied by 100 to match the
                // percent-per-bin Y label.
                Name = method, X = solution.Diffusion.Select(Math.Log10).ToArray(), Y = solution.Mass.Select(m => 100 * m).ToArray(),
                Color = (System.Windows.Media.Color)FindResource("AccentColor"), StrokeWidth = 2
            }];
            DistributionPlot.FitToData();
            DrawAttenuation(solution);
            // When several bins tie, IndexOf returns the first maximum. An empty Mass array makes
            // Max throw, which the catch reports.
            int peak = Array.IndexOf(solution.Mass, solution.Mass.Max());
            string rate = $"{T("máximo de la distribución", "distribution maximum")} {solution.Diffusion[peak]:G4}{(selection.Physical ? " m²/s" : " (g/100)⁻²")}";
            // Known status codes get specific text; any other code, including null, falls back to
            // the Converged flag.
            string status = solution.Status switch
            {
                "noise_target_unattainable" => T("objetivo de ruido inalcanzable · ajuste no negativo de mínimo residuo (NNLS)",
                    "unattainable noise target · minimum-residual nonnegative fit (NNLS)"),
                "iteration_limit" => T("límite de iteraciones alcanzado", "iteration limit reached"),
                "stalled" => T("el ajuste se detuvo antes de alcanzar el objetivo", "fit stalled before reaching the target"),
                _ when !solution.Converged => T("criterio de convergencia no alcanzado", "convergence target not reached"),
                _ => T("convergencia alcanzada", "converged"),
            };
            ResultLine.Text = $"{method} · {rate} · {T("residuo relativo ", "relative residual ")}{solution.RelativeResidual:P3} · {status}";
            var details = new List<string> { solution.Settings };
            if (solution.NoiseRadius is { } radius) details.Add(T("Radio de ruido L2 normalizado", "Normalized L2 noise radius") +
                $" {radius:G4}");
            if (solution.MinimumResidualBound is { } bound) details.Add(T("Cota inferior del residuo L2", "L2 residual lower bound") +
                $" {bound:G4}");
            DetailLine.Text = string.Join(" · ", details);
            // The snapshot is stored only after every display step succeeded, so export never sees
            // a half-built state.
            solvedMethod = method; solvedMin = min; solvedMax = max; solvedBins = bins; result = solution;
            ExportButton.IsEnabled = true;
        }
        catch (Exception error)
        {
            // Nothing is touched after the window has closed; otherwise the error message replaces
            // the prompt text.
            if (!closed)
            {
                ClearResult();
                ResultLine.Text = error.Message;
            }
        }
        finally
        {
            running = false;
            if (!closed)
            {
                RunButton.IsEnabled = MethodBox.IsEnabled = MinBox.IsEnabled = MaxBox.IsEnabled = BinsBox.IsEnabled = true;
            }
        }
    }

    private void ExportClick(object sender, RoutedEventArgs e)
    {
        // Export needs a completed solve.
        if (result is null) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = "pelbetor-trace.csv",
            DefaultExt = ".csv",
            Filter = "CSV (*.csv)|*.csv"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The CSV text is prefixed with the U+FEFF byte order mark before it is written.
            JsonFileStore.WriteAtomicText(dialog.FileName, "\uFEFF" + CurrentCsv());
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Only file and permission errors are shown to the user; other exceptions propagate.
            MessageBox.Show(this, error.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>CSV exactamente igual al archivo exportado por esta ventana.</summary>
    public string CurrentCsv() => result is null ? "" :
        BuildCsv(selection, solvedMethod, result, solvedMin, solvedMax, solvedBins);

    /// <summary>
    /// Observaciones y distribución modelo; las filas están desagrupadas para
    /// graficar directamente y conservar la procedencia.
    /// </summary>
    public static string BuildCsv(TraceSelection selection, string method,
        TraceResult solution, double minimum, double maximum, int requestedBins)
    {
        var csv = new StringBuilder();
        // These 14 leading columns repeat on every row, and the trailing semicolon lets the
        // per-row columns follow directly.
        string selectionFields = Field(selection.Resonance) + ";" +
            (selection.Ppm is { } ppm ? Number(ppm) : "") + ";" +
            Field(selection.Ramp) + ";" + Field(selection.Scope) + ";" + Field(selection.Encoding) + ";" +
            Field(method) + ";" + (selection.Physical ? "D_m2_per_s" : "relative_rate_per_gradient_fraction_squared") + ";" +
            Field(solution.Settings) + ";" + (solution.Converged ? "true" : "false") + ";" +
            solution.Iterations.ToString(CultureInfo.InvariantCulture) + ";" + Number(solution.RelativeResidual) + ";" +
            Number(minimum) + ";" + Number(maximum) + ";" + requestedBins.ToString(CultureInfo.InvariantCulture) + ";";
        // A null status and null bounds become empty cells, which keeps the column count fixed.
        string solverFields = string.Join(';', solution.Status ?? "", Number(solution.NoiseRadius),
            Number(solution.MinimumResidualBound));

        // There are 28 columns in all: 14 describe the selection and run, 11 describe the point or
        // bin, and 3 give solver diagnostics.
        csv.AppendLine("resonance;ppm;ramp;ramp_id;encoding;method;distribution_axis;settings;converged;iterations;relative_residual;" +
                       "requested_min;requested_max;requested_bins;record;source_index;included;encoding_coordinate;observed;fitted;residual;grid_rate;" +
                       "signal_fraction;ramp_point;experiment_number;solver_status;noise_radius_l2;minimum_residual_bound_l2");
        // selectedIndex advances only on included rows, walking Fitted in step with the Selected
        // array.
        int selectedIndex = 0;
        for (int rawIndex = 0; rawIndex < selection.Observations.Length; rawIndex++)
        {
            TraceObservation row = selection.Observations[rawIndex];
            // Example: inclusion flags [true, false, true] read Fitted[0], NaN, Fitted[1]. The NaN
            // fitted value and residual are written as empty cells.
            double fitted = row.Included ? solution.Fitted[selectedIndex++] : double.NaN;
            csv.Append(selectionFields).Append(string.Join(';',
            [
                "point", row.Index.ToString(CultureInfo.InvariantCulture), row.Included ? "true" : "false",
                Number(row.Coordinate), Number(row.Intensity), Number(fitted), Number(row.Intensity - fitted),
                "", "",
                (rawIndex + 1).ToString(CultureInfo.InvariantCulture),
                row.ExperimentNumber?.ToString(CultureInfo.InvariantCulture) ?? "",
                solverFields
            ])).AppendLine();
        }
        // Bin rows leave the observation columns blank and fill grid_rate and signal_fraction
        // instead.
        for (int bin = 0; bin < solution.Diffusion.Length; bin++)
        {
            csv.Append(selectionFields).Append(string.Join(';',
            [
                "bin", "", "", "", "", "", "", Number(solution.Diffusion[bin]), Number(solution.Mass[bin]),
                "", "",
                solverFields
            ])).AppendLine();
        }
        return csv.ToString();
    }

    /// <summary>
    /// The "R" format with the invariant culture round-trips doubles with '.' as the decimal
    /// separator; NaN and infinities become empty cells.
    /// </summary>
    private static string Number(double value) =>
        double.IsFinite(value) ? value.ToString("R", CultureInfo.InvariantCulture) : "";

    private static string Number(double? value) => value is { } number ? Number(number) : "";

    private static string Field(string value)
    {
        // Text whose first non-blank character is + - = or @ gets a leading apostrophe so
        // spreadsheets read it as text, for example "=A1" becomes "'=A1".
        if (value.TrimStart().FirstOrDefault() is '+' or '-' or '=' or '@') value = "'" + value;
        // Embedded quotes are doubled inside the surrounding quotes, so a"b is written as "a""b".
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
