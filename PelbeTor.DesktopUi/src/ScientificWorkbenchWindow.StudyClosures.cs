/*
 * Nested scopes hold the controls and handlers for four study panels of the workbench: joint
 * reconstruction, qNMR, resin-lot comparison and adjacent-overlap deconvolution. The window fills
 * each scope's public fields before calling its methods, as the null! initializers expect. The
 * calculating methods read inputs through window helpers such as Value, Integer, Optional and
 * fields, and build a PelbeTor.Core input record. They then call the core calculation, publish
 * input and result through SetReviewResult or SetReviewResultAsync, and write display text. Long
 * calculations go through window.Run, which hands the work a cancellation token.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

public sealed partial class ScientificWorkbenchWindow : Window {
  /// <summary>
  /// Groups the handlers for the joint reconstruction tab; every localizer rewrites one header or
  /// label from the current UiText language.
  /// </summary>
  private sealed class JointReconstructionScope {
    public TabItem tab = null!;
    public ScientificWorkbenchWindow window = null!;
    public Expander advance = null!;
    public void LocalizeTab() => tab.Header = L("Reconstrucción conjunta", "Joint reconstruction");
    public void LoadSyntheticRequest() => window.SetJointRequest(ScientificJointReconstruction.CreateSyntheticRequest("overlap"), false);
    public void LocalizeStationary() => window.jointStationary.Content = L("He revisado que la preparación y las extracciones son estacionarias; no es validación experimental", "I reviewed stationary preparation and extraction; this is not experimental validation");
    public void LocalizeAdvanced() => advance.Header = L("Avanzado · receta, partición previa y matriz firmada JSON", "Advanced · recipe, prior split and signed matrix JSON");
    public void LocalizeRetainReviewed() => window.jointRetainReviewed.Content = L("Conservar sólo como borrador EXPERIMENTAL; no aceptar, aplicar ni promover a producción", "Retain only as an EXPERIMENTAL draft; do not accept, apply or promote to production");
    public void RequestChanged(object sender, TextChangedEventArgs e) {
      if (window.jointUpdating) return;
      // Bumping jointEpoch and clearing the shown result keeps a stale result from staying next to
      // an edited request; edits made while jointUpdating is true are ignored.
      window.jointEpoch++; window.ClearJointResult(); window.UpdateJointActions();
    }
    public void StationaryChecked(object sender, RoutedEventArgs e) => window.JointStationarityChanged();
    public void StationaryUnchecked(object sender, RoutedEventArgs e) => window.JointStationarityChanged();
    public void ActionsChecked(object sender, RoutedEventArgs e) => window.UpdateJointActions();
    public void ActionsUnchecked(object sender, RoutedEventArgs e) => window.UpdateJointActions();
    /// <summary>
    /// LanguageChanged can arrive off the UI thread; in that case the refresh is queued with
    /// BeginInvoke rather than run inline, because it touches WPF controls.
    /// </summary>
    public void OnLanguageChanged(object? sender, EventArgs args) {
      if (window.Dispatcher.CheckAccess()) { RefreshLanguage(); return; }
      window.Dispatcher.BeginInvoke(new Action(RefreshLanguage));
    }
    public void RefreshLanguage() { foreach (Action refresh in window.jointLanguageRefresh) refresh(); window.RenderJoint(); }
    /// <summary>
    /// UiText.LanguageChanged is subscribed through a static member, so without this unsubscribe
    /// the handler would keep the scope and its window reachable.
    /// </summary>
    public void Detach(object? sender, EventArgs e) => UiText.LanguageChanged -= OnLanguageChanged;
  }

  private sealed class QnmrScope {
    public WorkbenchSpectralRegion region = null!;
    public ScientificWorkbenchWindow window = null!;
    public CheckBox acquisition = null!;
    public CheckBox relaxation = null!;
    public CheckBox baseline = null!;
    public TextBlock output = null!;
    public CheckBox reviewed = null!;
    public MatrixEditor corr = null!;
    public void PrepareOriginal() {
      // Keeps indices whose ppm lies inside [qppmMin, qppmMax] inclusive, sorted by descending
      // ppm; first is the row of the smallest b value, the earliest one on ties. For example,
      // Ppm=[1.0,3.0,2.0] with range 1.5–3.0 gives indices [1,2], and BSi=[500,50,1000] gives
      // first=1.
      var indices = Enumerable.Range(0, region.Ppm.Length).Where(i => region.Ppm[i] >= window.Value("qppmMin") && region.Ppm[i] <= window.Value("qppmMax")).OrderByDescending(i => region.Ppm[i]).ToArray(); var first = Array.IndexOf(window.signal.BSi, window.signal.BSi.Min());
      // The "R" format with the invariant culture writes a value that parses back to the same
      // double in the qa field.
      window.fields["qa"].Text = QuantitativeOverlap.Integrate([.. indices.Select(i => region.Ppm[i])], [.. indices.Select(i => region.Spectra[first][i])]).ToString("R", CultureInfo.InvariantCulture);
      window.status.Text = L("Integral firmada del espectro original a b mínimo. No es extrapolación a b=0 ni adquisición cuantitativa validada.", "Signed integral from the original lowest-b spectrum. It is not b=0 extrapolation or a validated quantitative acquisition.");
    }
    public void InvalidateOnChecked(object sender, RoutedEventArgs e) { window.InvalidatePendingReview(); }
    public void InvalidateOnUnchecked(object sender, RoutedEventArgs e) { window.InvalidatePendingReview(); }
    private QnmrInput Input() {
      // T1 and delay are optional; they are validated only when given, and zero or a negative
      // value is rejected.
      if ((window.Optional("qt1") is { } t1 && t1 <= 0) || (window.Optional("qd1") is { } delay && delay <= 0)) throw new ArgumentException("T1 and relaxation delay must be positive when provided.");
      // The evidence text gains the measured T1 and delay, with "unknown" written for an empty
      // field, so the input records what was and wasn't known.
      return new(window.Value("qa"), window.Integer("qna"), window.Value("qs"), window.Integer("qns"), window.Value("qamount"), window.Value("qpurity"), window.Optional("qvolume"), acquisition.IsChecked == true, relaxation.IsChecked == true, baseline.IsChecked == true, $"{window.fields["qevidence"].Text}\nMeasured T1(s)={window.Optional("qt1")?.ToString("R", CultureInfo.InvariantCulture) ?? "unknown"}; relaxation delay(s)={window.Optional("qd1")?.ToString("R", CultureInfo.InvariantCulture) ?? "unknown"}");
    }
    public void Calculate() {
      // Registered under the "qnmr" key; amount and concentration are shown to 8 significant
      // digits, followed by the translated notice.
      var input = Input(); var result = QuantitativeNmr.Calculate(input); window.SetReviewResult("qnmr", new(input, result), false); output.Text = $"n={result.AmountMol:G8} mol · c={result.ConcentrationMolPerLiter:G8} mol/L\n{UiText.TranslateDisplay(result.Notice)}";
    }
    public async Task UncertaintyAsync() {
      // The Monte Carlo run is refused until the user ticks the review box for uncertainties and
      // correlations.
      if (reviewed.IsChecked != true) throw new InvalidOperationException("Review qNMR uncertainties and correlations.");
      var q = Input();
      var au = window.Optional("qau"); var su = window.Optional("qsu"); var nu = window.Optional("qamountu"); var pu = window.Optional("qpurityu");
      // Every field, including the correlation matrix, is read here on the UI thread, before the
      // background task starts, since that task can't touch controls.
      var correlations = corr.Read(); var count = window.Integer("qmcSamples"); var seed = window.Integer("qmcSeed");
      await window.Run(async ct => {
        // Task.Run moves the simulation off the UI thread, and the same token ct lets it stop when
        // cancelled.
        var uncertainty = await Task.Run(() => ScientificUncertainty.MonteCarloQnmr(q, au, su, nu, pu, q.Evidence, correlations, count, seed, ct), ct);
        window.SetReviewResult("uncertainty-monte-carlo", new(q, uncertainty), false); output.Text = DescribeMonteCarlo(uncertainty);
      });
    }
  }

  private sealed class ResinLotScope {
    public (DataTable Table, DataGrid Grid) table;
    public ScientificWorkbenchWindow window = null!;
    public DataGrid result = null!;
    public TextBlock note = null!;
    public void Calculate() {
      // Committed rows are grouped by sample ID, group and whether Role equals "Control" ignoring
      // case; the same ID with different roles yields separate groups.
      var samples = Committed(table.Table, table.Grid).GroupBy(r => (Id: Cell(r, "Sample/preparation"), Group: Cell(r, "Group"), Control: Cell(r, "Role").Equals("Control", StringComparison.OrdinalIgnoreCase))).ToArray();
      // There must be exactly one non-control group; zero or several evaluated samples are
      // rejected. Any number of control groups passes.
      var tests = samples.Where(g => !g.Key.Control).ToArray(); if (tests.Length != 1) throw new ArgumentException("Exactly one evaluated sample/preparation is required.");
      var job = new LotJob(Fingerprint(tests[0]), [.. samples.Where(g => g.Key.Control).Select(Fingerprint)], window.Value("lotZ")); var r = ResinLotAnalysis.Compare(job.Current, job.Controls, job.ZLimit); window.SetReviewResult("resin-lots", new(job, r), false); result.ItemsSource = r.Features; note.Text = UiText.TranslateDisplay(r.Notice);
    }
    /// <summary>
    /// Rows are ordered by feature name with ordinal comparison, so the name and value arrays line
    /// up across samples; family, nucleus, solvent, protocol, T and C come from shared fields and
    /// match in every fingerprint.
    /// </summary>
    private SampleFingerprint Fingerprint(IGrouping<(string Id, string Group, bool Control), DataRow> g) { var rows = g.OrderBy(r => Cell(r, "Feature"), StringComparer.Ordinal).ToArray(); return new(g.Key.Id, g.Key.Group, window.fields["lotFamily"].Text, window.fields["lotNucleus"].Text, window.fields["lotSolvent"].Text, window.fields["lotProtocol"].Text, window.Value("lotT"), window.Value("lotC"), [.. rows.Select(r => Cell(r, "Feature"))], [.. rows.Select(r => Numeric(r, "Value"))]); }
  }

  private sealed class OverlapScope {
    public ScientificWorkbenchWindow window = null!;
    public StackPanel matrixPanel = null!;
    public (DataTable Table, DataGrid Grid)? matrix;
    public WorkbenchSpectralRegion linked = null!;
    public (DataTable Table, DataGrid Grid) anchors;
    public CheckBox stationary = null!;
    public DataGrid areas = null!;
    /// <summary>
    /// Records the table and ppm axis from the last Create so that Calculate can detect a later
    /// edit of the ppm text.
    /// </summary>
    private (DataTable Table, double[] Ppm)? built;
    public TextBlock note = null!;
    /// <summary>
    /// Splits on semicolons, trims and drops empty entries; "3.2; 3.1;;" gives [3.2, 3.1].
    /// </summary>
    public double[] Ppm() => [.. window.fields["overlapPpm"].Text.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(Number)];
    private void Create(double[] ppm) {
      // Positions must be strictly descending: [3.2, 3.2] fails because the pair is equal, and
      // [3.1, 3.2] fails because the order rises.
      if(ppm.Length<2||ppm.Length>256||ppm.Zip(ppm.Skip(1)).Any(v=>v.First<=v.Second)) throw new ArgumentException("Use 2–256 descending ppm positions in the native table; larger arrays can use the typed research contract.");
      matrixPanel.Children.Clear(); matrix = window.Editable(matrixPanel, [("bSI", typeof(double)), .. ppm.Select((_, i) => ("I" + i, typeof(double)))]);
      built = (matrix.Value.Table, ppm);
      // Column 0 is bSI, so column c shows ppm[c-1]; with ppm [3.2, 3.1], columns 1 and 2 become
      // "δ 3.2" and "δ 3.1".
      for (int c = 1; c < matrix.Value.Grid.Columns.Count; c++) matrix.Value.Grid.Columns[c].Header = "δ " + ppm[c - 1].ToString("G6", UiText.Culture);
    }
    public void CreateIntegrals() => Create(Ppm());
    public void Link() {
      // Sorting the linked region by descending ppm makes the written axis pass the ordering check
      // in Create.
      var indices = Enumerable.Range(0, linked.Ppm.Length).OrderByDescending(i => linked.Ppm[i]).ToArray();
      window.fields["overlapPpm"].Text = string.Join(';', indices.Select(i => linked.Ppm[i].ToString("R", CultureInfo.InvariantCulture)));
      Create(Ppm());
      // Row r pairs BSi[r] with spectrum r's intensities, taken in the same descending order as
      // the axis text.
      for (int r = 0; r < window.signal.BSi.Length; r++) matrix!.Value.Table.Rows.Add(new object[] { window.signal.BSi[r] }.Concat(indices.Select(i => (object)linked.Spectra[r][i])).ToArray());
      window.status.Text = linked.Evidence;
    }
    public async Task Calculate() {
      if (matrix is null) throw new ArgumentException("Create or load the signed spectra table first.");
      var m = Committed(matrix.Value.Table, matrix.Value.Grid); var anchors = Committed(this.anchors.Table, this.anchors.Grid);
      var ppm = Ppm();
      // If overlapPpm is edited after the table is built, the column count or the positions no longer
      // match and the calculation stops instead of pairing intensities with the wrong positions.
      if (matrix.Value.Table.Columns.Count != ppm.Length + 1 || (built is { } b && b.Table == matrix.Value.Table && !ppm.SequenceEqual(b.Ppm))) throw new ArgumentException("The ppm axis changed; recreate the spectral table before calculating.");
      // ItemArray[1..] skips the bSI column, so each spectrum row holds only the intensity
      // columns, in ppm order.
      var input = new OverlapInput([.. m.Select(r => Numeric(r, "bSI"))], ppm, [.. m.Select(r => r.ItemArray[1..].Cast<double>().ToArray())], [.. anchors.Select(r => Numeric(r, "MeasuredD"))], [.. anchors.Select(r => Cell(r, "IndependentEvidence"))], window.fields["overlapPreparation"].Text, stationary.IsChecked == true);
      // Deconvolution runs on a pool thread, so the grid and note are set through
      // Dispatcher.Invoke; the result is also returned for SetReviewResultAsync to register under
      // "overlap".
      await window.Run(ct => window.SetReviewResultAsync("overlap", input, Task.Run(() => { var result = QuantitativeOverlap.DeconvolveAdjacent(input, ct); window.Dispatcher.Invoke(() => { areas.ItemsSource = result.Components; note.Text = UiText.TranslateDisplay(result.Notice); }); return result; }, ct), false));
    }
  }
}
