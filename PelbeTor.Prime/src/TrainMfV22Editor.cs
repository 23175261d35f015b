using System.Windows;
using System.Windows.Controls;

namespace PelbeTor.Prime.App;

/// <summary>
/// Editor of the TRAIn-MF signed-v2.2 settings (rank, iteration limits, tolerances, independent σ
/// and noise model). Restore fills it from options, Apply validates the text and writes it back,
/// and Snapshot/RestoreDraft keep unsaved text across recovery.
/// </summary>
internal sealed class TrainMfV22Editor : Expander
{
    /// <summary>
    /// The only noise models the editor can select. Any other stored value restores as no
    /// selection, and Apply then refuses it.
    /// </summary>
    static readonly string[] NoiseModels = ["unknown", "gaussian-iid-homogeneous", "heterogeneous", "correlated"];

    /// <summary>
    /// The order matters: the constructor pairs these boxes with labels by position.
    /// </summary>
    readonly TextBox fixedRank = new(), maxRank = new(), outer = new(), inner = new(), tolerance = new(), term = new(), sigma = new(), sigmaSource = new();
    readonly CheckBox sigmaReviewed = new();
    readonly ComboBox noise = new() { ItemsSource = NoiseModels };
    /// <summary>
    /// Labels 0–7 head the boxes in order, and label 8 heads the noise model.
    /// </summary>
    readonly TextBlock[] labels = Enumerable.Range(0, 10).Select(_ => new TextBlock { Margin = new Thickness(0, 6, 0, 1) }).ToArray();
    /// <summary>
    /// True while the editor fills itself, so programmatic changes do not raise Edited.
    /// </summary>
    bool restoring;

    public event EventHandler? Edited;

    public TrainMfV22Editor()
    {
        var body = new StackPanel();
        TextBox[] boxes = [fixedRank, maxRank, outer, inner, tolerance, term, sigma, sigmaSource];
        for (var i = 0; i < boxes.Length; i++)
        {
            body.Children.Add(labels[i]); body.Children.Add(boxes[i]);
            boxes[i].TextChanged += (_, _) => Changed();
        }
        body.Children.Add(labels[8]); body.Children.Add(noise);
        body.Children.Add(sigmaReviewed);
        noise.SelectionChanged += (_, _) => Changed();
        // Click fires on user interaction, not when RestoreDraft sets IsChecked.
        sigmaReviewed.Click += (_, _) => Changed();
        Content = body;
        // Labels start empty; this gives them their first text.
        RefreshLanguage();
    }

    void Changed() { if (!restoring) Edited?.Invoke(this, EventArgs.Empty); }

    public void RefreshLanguage()
    {
        var es = UiText.Language == "es";
        Header = es ? "TRAIn-MF signed-v2.2 · ajustes" : "TRAIn-MF signed-v2.2 · settings";
        string[] text = es
            ? ["Rango fijo (vacío = automático)", "Rango máximo", "Iteraciones exteriores máximas", "Iteraciones interiores máximas", "Tolerancia exterior", "Factor de terminación", "σ independiente (vacío = desconocida)", "Origen de σ", "Modelo de ruido"]
            : ["Fixed rank (empty = automatic)", "Maximum rank", "Maximum outer iterations", "Maximum inner iterations", "Outer tolerance", "Termination factor", "Independent σ (empty = unknown)", "σ source", "Noise model"];
        // Nine texts fill labels 0–8.
        for (var i = 0; i < text.Length; i++) labels[i].Text = text[i];
        sigmaReviewed.Content = es ? "σ revisada de forma independiente" : "σ independently reviewed";
    }

    public void Restore(DosyOptions options)
    {
        // Without stored settings the editor shows the defaults of a new options object.
        var v = options.MfV22 ?? new TrainMfV22Options();
        // Goes through RestoreDraft so both paths use the same keys and the Edited suppression.
        // The "R" format round-trips doubles exactly. A null rank or σ becomes empty text.
        RestoreDraft(new Dictionary<string, string>
        {
            ["FixedRank"] = v.FixedRank?.ToString(CultureInfo.InvariantCulture) ?? "",
            ["MaxRank"] = v.MaxRank.ToString(CultureInfo.InvariantCulture),
            ["MaxOuterIterations"] = v.MaxOuterIterations.ToString(CultureInfo.InvariantCulture),
            ["MaxInnerIterations"] = v.MaxInnerIterations.ToString(CultureInfo.InvariantCulture),
            ["OuterTolerance"] = v.OuterTolerance.ToString("R", CultureInfo.InvariantCulture),
            ["TermFactor"] = v.TermFactor.ToString("R", CultureInfo.InvariantCulture),
            ["Sigma"] = v.Sigma?.ToString("R", CultureInfo.InvariantCulture) ?? "",
            ["SigmaSource"] = options.MfV22SigmaSource,
            ["SigmaReviewed"] = options.MfV22SigmaIndependentReviewed.ToString(),
            ["NoiseModel"] = options.MfV22NoiseModel,
        });
    }

    /// <summary>The editor's text as typed, valid or not.</summary>
    public Dictionary<string, string> Snapshot() => new()
    {
        ["FixedRank"] = fixedRank.Text, ["MaxRank"] = maxRank.Text, ["MaxOuterIterations"] = outer.Text,
        ["MaxInnerIterations"] = inner.Text, ["OuterTolerance"] = tolerance.Text, ["TermFactor"] = term.Text,
        ["Sigma"] = sigma.Text, ["SigmaSource"] = sigmaSource.Text, ["SigmaReviewed"] = (sigmaReviewed.IsChecked == true).ToString(),
        ["NoiseModel"] = noise.SelectedItem as string ?? "",
    };

    public void RestoreDraft(Dictionary<string, string> draft)
    {
        // Reset in finally so a failing setter cannot leave Edited suppressed.
        restoring = true;
        try
        {
            // A missing key restores as empty text.
            string get(string key) => draft.TryGetValue(key, out var value) ? value : "";
            fixedRank.Text = get("FixedRank"); maxRank.Text = get("MaxRank"); outer.Text = get("MaxOuterIterations");
            inner.Text = get("MaxInnerIterations"); tolerance.Text = get("OuterTolerance"); term.Text = get("TermFactor");
            sigma.Text = get("Sigma"); sigmaSource.Text = get("SigmaSource");
            // Anything other than a parsable true restores unchecked.
            sigmaReviewed.IsChecked = bool.TryParse(get("SigmaReviewed"), out var reviewed) && reviewed;
            noise.SelectedItem = NoiseModels.Contains(get("NoiseModel")) ? get("NoiseModel") : null;
        }
        finally { restoring = false; }
    }

    /// <summary>
    /// Writes the editor's values into <paramref name="options"/>. Unparsable or out-of-range text
    /// throws (FormatException, OverflowException or ArgumentException) before anything is written.
    /// </summary>
    public void Apply(DosyOptions options)
    {
        // Invariant culture, surrounding spaces trimmed. Empty text throws FormatException.
        static int integer(TextBox box) => int.Parse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        // The copy keeps any settings this editor does not show. The stored record is untouched
        // until the assignment below.
        var value = (options.MfV22 ?? new TrainMfV22Options()) with
        {
            FixedRank = fixedRank.Text.Trim().Length == 0 ? null : integer(fixedRank),
            MaxRank = integer(maxRank),
            MaxOuterIterations = integer(outer),
            MaxInnerIterations = integer(inner),
            OuterTolerance = Dialogs.Number(tolerance.Text),
            TermFactor = Dialogs.Number(term.Text),
            Sigma = sigma.Text.Trim().Length == 0 ? null : Dialogs.Number(sigma.Text),
        };
        // Validation and the noise-model check both run before any write.
        value.Validate();
        var model = noise.SelectedItem as string ?? throw new ArgumentException(UiText.Language == "es"
            ? "Seleccione el modelo de ruido de signed-v2.2." : "Select the signed-v2.2 noise model.");
        // Reached only when everything parsed and validated, so a throw leaves options unchanged.
        options.MfV22 = value;
        options.MfV22SigmaSource = sigmaSource.Text.Trim();
        options.MfV22SigmaIndependentReviewed = sigmaReviewed.IsChecked == true;
        options.MfV22NoiseModel = model;
    }
}
