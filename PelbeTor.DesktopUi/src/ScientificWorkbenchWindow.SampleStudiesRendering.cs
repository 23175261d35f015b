/*
 * Fills the sample comparison and sample kinetics panels, exposes hooks that drive those studies
 * from tests, and provides accessors and control builders for the Spectral Mn panel. Grid rows
 * come from parsing the JSON editors directly, so they reflect unsaved edits. The summaries and
 * both kinetics plots come from the last calculated results instead. The `cancellation` field is
 * shared: while it is non-null the studies count as busy and Spectral Mn retention is blocked. The
 * Spectral Mn builders register language-refresh callbacks so their captions follow the interface
 * language.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PelbeTor.Core;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfMessageBox = System.Windows.MessageBox;
using WpfTabItem = System.Windows.Controls.TabItem;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPanel = System.Windows.Controls.Panel;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using WpfBrushes = System.Windows.Media.Brushes;
using Path = System.IO.Path;

namespace PelbeTor.DesktopUi;

public sealed partial class ScientificWorkbenchWindow : Window
{
    /// <summary>
    /// Rebuilds every sample-study display from the current fields; it does not calculate anything,
    /// so it can be called again to refresh.
    /// </summary>
    void RenderSampleStudies()
    {
        string historical = L("ARCHIVO HISTÓRICO · motor anterior: integridad y procedencia preservadas; los resultados numéricos NO se han revalidado. Se puede conservar/exportar literalmente. Calcular de nuevo exige una nueva revisión explícita; no se actualiza automáticamente.", "HISTORICAL ARCHIVE · prior engine: integrity and provenance are preserved; numerical results have NOT been revalidated. Literal retention/export is available. Recalculation requires a new explicit revision; no automatic upgrade.");
        // The historical-archive text wins over everything else. Only when the panel is not
        // historical does a null result show the prompt; otherwise the result is described in the
        // current language.
        sampleComparisonSummary.Text = sampleStudiesHistoricalKind == "comparison" ? historical : sampleComparisonResult == null ? L("Sin revisión calculada: complete los datos y pulse Comparar.", "No calculated review: complete the data and click Compare.") : SampleStudies.Describe(sampleComparisonResult, UiText.Language);
        sampleKineticsSummary.Text = sampleStudiesHistoricalKind == "kinetics" ? historical : sampleKineticResult == null ? L("Sin revisión calculada: complete los tiempos, controles y ruido. No se asume estacionariedad.", "No calculated review: complete timing, controls and noise. Stationarity is not assumed.") : SampleKinetics.Describe(sampleKineticResult, UiText.Language);
        // Each tuple is (bound property, Spanish header, English header); the property names must
        // match the anonymous row members built below, or those columns bind to nothing.
        Columns(sampleComparisonEntries, ("Id", "Entrada", "Entry"), ("Preparation", "Preparación / origen", "Preparation / origin"), ("Conditions", "Condiciones documentadas", "Documented conditions"), ("Factors", "D medida / factores", "Measured D / factors"), ("References", "Patrones / referencias", "Standards / references"));
        Columns(sampleKineticsObservations, ("Id", "Adquisición", "Acquisition"), ("Time", "Inicio / centro / duración · s", "Start / midpoint / duration · s"), ("Order", "Orden real", "Actual order"), ("Encoding", "b / operador declarado · s/m²", "Declared b / operator · s/m²"), ("Response", "Señal firmada", "Signed response"), ("Control", "Grupo de control", "Control group"));
        try
        {
            // Parses the editor text rather than the calculated result, so the grid shows entries
            // before Compare is pressed. A parse failure caught below clears the rows instead of
            // showing stale ones.
            SampleStudyInput comparison = ReadSampleStudies<SampleStudyInput>(sampleComparisonEditor.Text);
            sampleComparisonEntries.ItemsSource = comparison.Entries.Select(e => new
            {
                e.Id,
                Preparation = e.Context.PreparationId + "\n" + e.Context.Origin,
                Conditions = "T " + I(e.Conditions.Temperature) + "\nC " + I(e.Conditions.Concentration) + "\nη " + I(e.Conditions.Viscosity),
                Factors = "D " + e.MeasuredDSi.ToString("G6", UiText.Culture) + " m²/s\nfRef " + e.ReferenceFactor.ToString("G6", UiText.Culture) + " × fT " + e.TemperatureFactor.ToString("G6", UiText.Culture),
                References = e.Context.SignalId + "\n" + string.Join(", ", e.Context.InternalReferences.Select(r => r.Id)) + "\n" + string.Join(", ", e.OrthogonalReferences.Select(r => r.Method + ": " + r.Target))
            }).ToArray();
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or NullReferenceException) { sampleComparisonEntries.ItemsSource = null; }
        // Handled separately from the comparison block, so an invalid kinetics editor only empties
        // its own grid.
        try
        {
            SampleKineticsInput kinetics = ReadSampleStudies<SampleKineticsInput>(sampleKineticsEditor.Text);
            // For Encoding, an observation with no encoding terms shows its scalar b. Otherwise it
            // shows one line per term: two terms w=0.5 and b=1000 each give the sum label followed
            // by two "w=0.5; b=1000" lines.
            sampleKineticsObservations.ItemsSource = kinetics.Observations.Select(o => new
            {
                o.Id,
                Time = o.StartSeconds.ToString("G6", UiText.Culture) + " / " + o.MidpointSeconds.ToString("G6", UiText.Culture) + " / " + o.DurationSeconds.ToString("G6", UiText.Culture),
                Order = o.ChronologicalOrder,
                Encoding = o.EncodingTerms.Length == 0 ? o.BSi.ToString("G6", UiText.Culture) : "Σ w exp(−bD)\n" + string.Join("\n", o.EncodingTerms.Select(t => "w=" + t.Weight.ToString("G6", UiText.Culture) + "; b=" + t.BSi.ToString("G6", UiText.Culture))),
                Response = o.Signal.ToString("G6", UiText.Culture),
                Control = o.ControlGroupId
            }).ToArray();
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or NullReferenceException) { sampleKineticsObservations.ItemsSource = null; }
        // Plots use the calculated result's input sorted by time midpoint, not the editor text.
        // With no result the array is empty and the response plot gets no curve.
        SampleKineticObservation[] observations = sampleKineticResult?.Input.Observations.OrderBy(static o => o.MidpointSeconds).ToArray() ?? Array.Empty<SampleKineticObservation>();
        sampleKineticsResponsePlot.Set(
            observations.Length == 0 ? Array.Empty<GradientDesignCurve>() : [new GradientDesignCurve("", observations.Select(static o => o.MidpointSeconds).ToArray(), observations.Select(static o => o.Signal).ToArray())],
            L("Centro temporal / s", "Time midpoint / s"),
            sampleKineticResult?.Input.ResponseUnit ?? "",
            L("Señal medida firmada · sin recortar puntos", "Measured signed response · no point clipping"),
            null);
        // A row counts as unequal-b when its terms contain more than one distinct b. Rows with no
        // terms, or with terms all at one b, go to equalB: terms at b=1000 and b=1000 give one
        // distinct value and plot as 1000, while b=500 and b=1000 are excluded.
        bool unequalB = observations.Any(static o => o.EncodingTerms.Select(static t => t.BSi).Distinct().Count() > 1);
        var equalB = observations.Where(static o => o.EncodingTerms.Select(static t => t.BSi).Distinct().Count() <= 1).ToArray();
        // A curve is drawn only with at least two equal-b rows. The caption switches to the
        // omission notice whenever any row was excluded.
        sampleKineticsEncodingPlot.Set(
            equalB.Length < 2 ? Array.Empty<GradientDesignCurve>() : [new GradientDesignCurve("b", equalB.Select(static o => o.MidpointSeconds).ToArray(), equalB.Select(static o => o.EncodingTerms.Length == 0 ? o.BSi : o.EncodingTerms[0].BSi).ToArray())],
            L("Centro temporal / s", "Time midpoint / s"),
            "s/m²",
            unequalB ? L("Filas de b desigual omitidas del gráfico escalar: se conserva su operador completo", "Unequal-b rows omitted from scalar plot: their complete operator is retained") : L("Codificación medida frente al tiempo · no D corregida", "Measured encoding versus time · not corrected D"),
            null);
    }
    /// <summary>
    /// Test hooks forward to the same members the UI uses, so tests exercise the real configure and
    /// run paths.
    /// </summary>
    public void TestConfigureSampleComparison(SampleStudyInput input)
        => ConfigureSampleComparison(input);
    public void TestConfigureSampleKinetics(SampleKineticsInput input)
        => ConfigureSampleKinetics(input);
    public Task TestRunSampleComparison() => RunSampleComparison();
    public Task TestRunSampleKinetics() => RunSampleKinetics();
    /// <summary>
    /// Any kind other than "comparison" targets the kinetics editor.
    /// </summary>
    public void TestEditSampleStudiesJson(string kind, string json)
    {
        if (kind == "comparison")
            sampleComparisonEditor.Text = json;
        else
            sampleKineticsEditor.Text = json;
    }
    public void TestSampleStudiesBasicField(string key, string value)
        => sampleStudiesFields[key].Text = value;
    /// <summary>
    /// Same kind rule as the editor hook: anything but "comparison" commits the kinetics basic
    /// fields.
    /// </summary>
    public void TestSampleStudiesCommitBasic(string kind)
    {
        if (kind == "comparison")
            CommitSampleComparisonBasic();
        else
            CommitSampleKineticsBasic();
    }
    public string TestSampleStudiesInputJson(string kind)
        => kind == "comparison" ? sampleComparisonEditor.Text : sampleKineticsEditor.Text;
    /// <summary>
    /// Cancelling only signals the running operation; SampleStudiesBusy stays true until the
    /// cancellation field is set back to null.
    /// </summary>
    public void TestCancelSampleStudies() => cancellation?.Cancel();
    public bool SampleStudiesBusy => cancellation != null;
    /// <summary>
    /// Serializes snapshots of both kinetics plots with the shared JSON options, so tests can
    /// compare what was plotted.
    /// </summary>
    public string TestSampleStudiesPlotsJson()
        => JsonSerializer.Serialize(new { Response = sampleKineticsResponsePlot.Snapshot(), Encoding = sampleKineticsEncodingPlot.Snapshot() }, JsonDefaults.Options);
    /// <summary>
    /// True only for an unaccepted pending review whose id equals the stored Spectral Mn review id
    /// and whose kind is one of the three Spectral Mn kinds.
    /// </summary>
    bool SpectralMnCurrent
        => pendingReview is { IsAccepted: false, Id: var id } && id == spectralMnReviewId && pendingReview.Kind is "spectral-mn-model" or "spectral-mn-prediction" or "spectral-mn-disagreement";
    /// <summary>
    /// Each accessor returns a Snapshot of the stored object, or null when nothing is stored.
    /// </summary>
    public SpectralMnModel? SpectralMnModel => spectralMnModel?.Snapshot();
    public SpectralMnPrediction? SpectralMnPrediction => spectralMnPrediction?.Snapshot();
    public SpectralMnDisagreement? SpectralMnDisagreement => spectralMnDisagreement?.Snapshot();
    /// <summary>
    /// Retention needs no running operation, a current Spectral Mn review, a retain callback, and
    /// the review checkbox ticked; an indeterminate (null) checkbox state counts as unticked.
    /// </summary>
    public bool SpectralMnCanRetain => cancellation == null && SpectralMnCurrent && retainExperimentalReview != null && spectralMnRetentionReviewed.IsChecked == true;
    public string SpectralMnStatus => spectralMnAudit.Text + "\n" + spectralMnModelSummary.Text + "\n" + spectralMnPredictionSummary.Text + "\n" + spectralMnDisagreementSummary.Text;
    /// <summary>
    /// Builds a multi-line monospace editor whose MaxLength is 32 × 1024 × 1024 = 33,554,432
    /// characters.
    /// </summary>
    static TextBox SpectralMnEditor(string name) => new()
    {
        Name = name,
        AcceptsReturn = true,
        AcceptsTab = true,
        TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        FontFamily = new("Consolas"),
        MinHeight = 150,
        MaxHeight = 290,
        MaxLength = 32 * 1024 * 1024
    };
    /// <summary>
    /// Sets the text now and also registers a closure, so a later language switch re-applies L(es,
    /// en) to this block.
    /// </summary>
    TextBlock SpectralMnText(string es, string en, double size = 13, bool bold = false)
    {
        var block = Text("", size, bold);
        spectralMnLanguageRefresh.Add(() => block.Text = L(es, en));
        block.Text = L(es, en);
        return block;
    }
    Button SpectralMnButton(string name, string es, string en, Action action)
    {
        // The click goes through ExecuteSpectralMn rather than calling the action directly, so
        // Spectral Mn handling wraps every button action.
        var button = Action(L(es, en), () => ExecuteSpectralMn(action));
        button.Name = name;
        spectralMnLanguageRefresh.Add(() => button.Content = L(es, en));
        return button;
    }
    Button SpectralMnAsyncButton(string name, string es, string en, Func<Task> action)
    {
        // The async variant routes through ExecuteSpectralMnAsync and registers its caption for
        // language refresh in the same way.
        var button = AsyncAction(L(es, en), () => ExecuteSpectralMnAsync(action));
        button.Name = name;
        spectralMnLanguageRefresh.Add(() => button.Content = L(es, en));
        return button;
    }
    Expander SpectralMnAdvanced(string name, string es, string en, object content)
    {
        // Starts collapsed; its header is supplied only through the language-refresh list.
        var box = new Expander { Name = name, Margin = new(4), IsExpanded = false, Content = content };
        spectralMnLanguageRefresh.Add(() => box.Header = L(es, en));
        return box;
    }
}
