using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>
/// Members the other pieces of the workbench call and no piece defines: field readers, the
/// pending-review cycle (set, invalidate, accept), the sample-study and uncertainty page helpers.
/// </summary>
public sealed partial class ScientificWorkbenchWindow : Window
{
    private MatrixEditor? _dCorr, _rhCorr, _mCorr;
    private TextBlock? _dOutput, _rhOutput, _mOutput;
    private CheckBox? _uncertaintyReviewed;

    /// <summary>Product name the window was opened for; dialogs it opens carry it in their titles.</summary>
    internal string Product => product;

    /// <summary>Monospaced multi-line editor for the JSON contracts, drafts and diagnostics.</summary>
    private static TextBox JsonEditor(double height, bool readOnly = false) => new()
    {
        Height = height, AcceptsReturn = true, AcceptsTab = true, IsReadOnly = readOnly, TextWrapping = TextWrapping.NoWrap,
        FontFamily = new System.Windows.Media.FontFamily("Consolas"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(4)
    };

    /// <summary>Required number from a registered field (current culture first, then invariant).</summary>
    private double NumericField(string key) => Value(key);

    /// <summary>Semicolon-separated numbers; empty entries and surrounding spaces are dropped.</summary>
    private double[] NumericList(string key) => fields[key].Text
        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Number).ToArray();

    /// <summary>Blank means unknown (null); any other text must be a finite number.</summary>
    private static double? OptionalDouble(string text) => string.IsNullOrWhiteSpace(text) ? null : Number(text);

    private string Field(string key) => fields[key].Text;

    /// <summary>Closing is refused and actions are disabled while a job owns the token source.</summary>
    private bool Busy => cancellation is not null;

    /// <summary>
    /// Any edit of the inputs drops the review computed from them; the result can only be accepted
    /// again after it is recalculated.
    /// </summary>
    private void InvalidatePendingReview()
    {
        pendingReview = null;
        UpdateReviewAcceptance();
    }

    /// <summary>
    /// Publishes a result as the pending review. It is bound to the linked signal when there is one,
    /// otherwise to the acquisition fingerprint; synthetic provenance can only be added. With neither
    /// there is no source to bind, so the result stays exportable but no review is pending (callers
    /// with their own source, such as the benchmark plan, bind it themselves).
    /// </summary>
    private void SetReviewResult(string kind, object result, bool synthetic = false)
    {
        lastResult = result;
        if (signal is null && string.IsNullOrEmpty(acquisitionFingerprint)) { InvalidatePendingReview(); return; }
        var record = signal is null
            ? ScientificReviewRecord.CreateForAcquisition(kind, acquisitionFingerprint, result, sourceSynthetic || synthetic)
            : ScientificReviewRecord.Create(kind, signal, result, sourceSynthetic || synthetic, acquisitionFingerprint);
        pendingReview = originalContentHash is null ? record : record with { OriginalContentHash = originalContentHash };
        acceptanceConfirmed.IsChecked = false;
        UpdateReviewAcceptance();
    }

    /// <summary>
    /// Acceptance needs an idle window, an unaccepted pending review, a project that takes reviews,
    /// the explicit confirmation and a justification of at least 15 characters.
    /// </summary>
    private void UpdateReviewAcceptance()
    {
        if (acceptButton is null) return;
        acceptButton.IsEnabled = cancellation is null && pendingReview is { IsAccepted: false } && acceptReview is not null
            && acceptanceConfirmed.IsChecked == true && acceptanceNote.Text.Trim().Length >= 15;
    }

    private void BuildAcceptance(Panel footer, Panel footerActions)
    {
        footer.Children.Add(Text(L("Justificación y límites de la revisión (mínimo 15 caracteres)", "Review justification and limits (at least 15 characters)"), 12.5));
        footer.Children.Add(acceptanceNote);
        acceptanceConfirmed.Content = L("He revisado el resultado; aceptarlo lo añade al proyecto y al informe sin cambiar la señal original",
            "I reviewed the result; accepting it adds it to the project and report without changing the original signal");
        footer.Children.Add(acceptanceConfirmed);
        acceptanceNote.TextChanged += (_, _) => UpdateReviewAcceptance();
        acceptanceConfirmed.Checked += (_, _) => UpdateReviewAcceptance();
        acceptanceConfirmed.Unchecked += (_, _) => UpdateReviewAcceptance();
        acceptButton = AsyncAction(L("Aceptar revisión en el proyecto", "Accept review in project"), AcceptPendingReview);
        footerActions.Children.Add(acceptButton);
        UpdateReviewAcceptance();
    }

    /// <summary>
    /// The source is validated again before accepting, so a review whose signal changed meanwhile is
    /// refused; only the record still pending after validation is accepted.
    /// </summary>
    private async Task AcceptPendingReview()
    {
        if (pendingReview is not { IsAccepted: false } || acceptReview is null || acceptanceConfirmed.IsChecked != true)
            throw new InvalidOperationException(L("Calcule y confirme una revisión antes de aceptarla.", "Calculate and confirm a review before accepting it."));
        var candidate = pendingReview.Snapshot();
        string note = acceptanceNote.Text.Trim();
        if (validateSource is not null) await Run(token => validateSource(candidate, token));
        if (pendingReview?.Id != candidate.Id) throw new InvalidOperationException(L("La revisión cambió durante la validación; no se acepta.", "The review changed during validation; it was not accepted."));
        var accepted = candidate.Accept(note);
        acceptReview(accepted);
        pendingReview = accepted;
        acceptanceConfirmed.IsChecked = false;
        status.Text = L("Revisión aceptada en el proyecto: ", "Review accepted in the project: ") + accepted.Id;
        UpdateReviewAcceptance();
    }

    /// <summary>Texts the generic localization skips: culture of the window and the linked context.</summary>
    private void LocalizeContent(object? sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => LocalizeContent(sender, e)); return; }
        Language = XmlLanguage.GetLanguage(UiText.Culture.IetfLanguageTag);
        RenderLinkedContext();
    }

    /// <summary>Joint-reconstruction labels; LanguageChanged may come from another thread.</summary>
    private void LanguageChanged(object? sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => LanguageChanged(sender, e)); return; }
        foreach (var refresh in jointLanguageRefresh) refresh();
        RenderJoint();
    }

    private void ClosedCleanup(object? sender, EventArgs e) => UiText.LanguageChanged -= LanguageChanged;

    private TextBlock Label(string es, string en, double size, bool bold)
    {
        var text = Text(L(es, en), size, bold);
        DesktopUiLocalization.SetSkip(text, true);
        EventHandler refresh = (_, _) => Dispatcher.BeginInvoke(() => text.Text = L(es, en));
        UiText.LanguageChanged += refresh;
        Closed += (_, _) => UiText.LanguageChanged -= refresh;
        return text;
    }

    // ---- sample studies ----

    private bool SampleStudiesCurrent => pendingReview is { IsAccepted: false } review && review.Id == sampleStudiesReviewId
        && review.Kind is "sample-comparison-v2" or "sample-kinetics-v2";

    private bool SampleStudiesCanRetain => cancellation is null && SampleStudiesCurrent && retainExperimentalReview is not null
        && sampleStudiesRetainReviewed.IsChecked == true;

    private TextBlock SampleStudiesText(string es, string en, double size, bool bold)
    {
        var text = Text(L(es, en), size, bold);
        DesktopUiLocalization.SetSkip(text, true);
        sampleStudiesLabels.Add(LocalizedText(text, es, en));
        return text;
    }

    /// <summary>
    /// Input buttons (open, templates, import) follow the idle state; the others are enabled by
    /// UpdateSampleStudiesActions.
    /// </summary>
    private Button SampleStudiesButton(string name, string es, string en, Func<Task> action, bool input)
    {
        var button = new Button { Name = name, Margin = new Thickness(4), Padding = new Thickness(12, 7, 12, 7) };
        DesktopUiLocalization.SetSkip(button, true);
        sampleStudiesLabels.Add(() => button.Content = L(es, en));
        button.Click += async (_, _) =>
        {
            try { await action(); }
            catch (OperationCanceledException) { status.Text = L("Operación cancelada.", "Operation cancelled."); }
            catch (Exception error) { sampleStudiesError = error.Message; sampleStudiesDiagnostic.Text = error.ToString(); status.Text = UiText.TranslateDisplay(error.Message); }
        };
        if (input) sampleStudiesInputButtons.Add(button);
        return button;
    }

    private TextBox SampleStudiesField(Panel parent, string key, string es, string en)
    {
        var label = Text(L(es, en), 12.5);
        DesktopUiLocalization.SetSkip(label, true);
        sampleStudiesLabels.Add(LocalizedText(label, es, en));
        var box = new TextBox { MinWidth = 190, MinHeight = 28, Padding = new Thickness(5), Margin = new Thickness(0, 0, 8, 0) };
        // Editing a basic field makes the recipe stale until it is applied again.
        box.TextChanged += (_, _) => { if (!sampleStudiesUpdating) { if (key.StartsWith("cmp", StringComparison.Ordinal)) sampleComparisonBasicDirty = true; else sampleKineticsBasicDirty = true; } SampleStudiesEdited(); };
        sampleStudiesFields[key] = box;
        parent.Children.Add(new StackPanel { Margin = new Thickness(4), Children = { label, box } });
        return box;
    }

    private Expander SampleStudiesAdvanced(string name, string es, string en, UIElement content)
    {
        var expander = new Expander { Name = name, Content = content, Margin = new Thickness(4) };
        DesktopUiLocalization.SetSkip(expander, true);
        sampleStudiesLabels.Add(() => expander.Header = L(es, en));
        return expander;
    }

    /// <summary>Columns bound to row properties with bilingual headers, rebuilt on every render.</summary>
    private static void Columns(DataGrid grid, params (string Path, string Es, string En)[] columns)
    {
        grid.AutoGenerateColumns = false;
        grid.Columns.Clear();
        foreach (var (path, es, en) in columns)
            grid.Columns.Add(new DataGridTextColumn { Header = L(es, en), Binding = new Binding(path), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
    }

    /// <summary>A documented value with its unit; unknown stays visibly unknown.</summary>
    private static string I(ExchangeNumberField field) => field.Value is double value
        ? value.ToString("G6", UiText.Culture) + " " + field.Unit : L("desconocida", "unknown") + " (" + field.State + ")";

    // ---- uncertainty ----

    private void RequireUncertaintyReviewed()
    {
        if (_uncertaintyReviewed?.IsChecked != true)
            throw new InvalidOperationException(L("Revise las fuentes, distribuciones y correlaciones antes de combinar incertidumbres.", "Review sources, distributions and correlations before combining uncertainty."));
    }

    /// <summary>
    /// First order runs synchronously so its errors reach the button; Monte Carlo clears the earlier
    /// review and output first and runs as one cancellable job.
    /// </summary>
    private Task PropagateD(bool monteCarlo)
    {
        RequireUncertaintyReviewed();
        double d = Value("ud"), rf = signal?.ReferenceFactor ?? 1d, tf = signal?.TemperatureFactor ?? 1d;
        double? fit = Optional("ufit"), b = Optional("ub") / 100, r = Optional("uref") / 100, t = Optional("utemp") / 100;
        string evidence = fields["uevidence"].Text; var corr = _dCorr!.Read();
        if (!monteCarlo)
        {
            var estimate = ScientificUncertainty.Diffusion(d, rf, tf, fit, b, r, t, evidence, corr);
            SetReviewResult("uncertainty", estimate, false);
            _dOutput!.Text = DescribeUncertainty(estimate);
            return Task.CompletedTask;
        }
        int count = Integer("mcSamples"), seed = Integer("mcSeed");
        InvalidatePendingReview(); lastResult = null; _dOutput!.Text = "";
        return Run(async ct =>
        {
            var result = await Task.Run(() => ScientificUncertainty.MonteCarloDiffusion(d, rf, tf, fit, b, r, t, evidence, corr, count, seed, ct), ct);
            ct.ThrowIfCancellationRequested();
            SetReviewResult("uncertainty-monte-carlo", result, false);
            _dOutput.Text = DescribeMonteCarlo(result);
        });
    }

    private Task PropagateRh(bool monteCarlo)
    {
        RequireUncertaintyReviewed();
        double rh = Value("urh"), d = Value("urhd"), t = Value("urht"), eta = Value("urheta");
        double? du = Optional("urhdu"), tu = Optional("urhtu"), eu = Optional("urhetau");
        string evidence = fields["uevidence"].Text; var corr = _rhCorr!.Read();
        if (!monteCarlo)
        {
            var estimate = ScientificUncertainty.Radius(rh, d, t, eta, du, tu, eu, evidence, corr);
            SetReviewResult("uncertainty", estimate, false);
            _rhOutput!.Text = DescribeUncertainty(estimate);
            return Task.CompletedTask;
        }
        int count = Integer("mcSamples"), seed = Integer("mcSeed");
        InvalidatePendingReview(); lastResult = null; _rhOutput!.Text = "";
        return Run(async ct =>
        {
            var result = await Task.Run(() => ScientificUncertainty.MonteCarloRadius(rh, d, t, eta, du, tu, eu, evidence, corr, count, seed, ct), ct);
            ct.ThrowIfCancellationRequested();
            SetReviewResult("uncertainty-monte-carlo", result, false);
            _rhOutput.Text = DescribeMonteCarlo(result);
        });
    }

    private Task PropagateMass(bool monteCarlo)
    {
        RequireUncertaintyReviewed();
        double d = Value("umd"), a = Value("uma"), b = Value("umb");
        double? du = Optional("umdu"), au = Optional("umau"), bu = Optional("umbu");
        string evidence = fields["uevidence"].Text; var corr = _mCorr!.Read();
        if (!monteCarlo)
        {
            var estimate = ScientificUncertainty.PowerLawMass(d, a, b, du, au, bu, evidence, corr);
            SetReviewResult("uncertainty", estimate, false);
            _mOutput!.Text = DescribeUncertainty(estimate);
            return Task.CompletedTask;
        }
        int count = Integer("mcSamples"), seed = Integer("mcSeed");
        InvalidatePendingReview(); lastResult = null; _mOutput!.Text = "";
        return Run(async ct =>
        {
            var result = await Task.Run(() => ScientificUncertainty.MonteCarloPowerLawMass(d, a, b, du, au, bu, evidence, corr, count, seed, ct), ct);
            ct.ThrowIfCancellationRequested();
            SetReviewResult("uncertainty-monte-carlo", result, false);
            _mOutput.Text = DescribeMonteCarlo(result);
        });
    }

    /// <summary>
    /// Resamples the frozen procedure off the UI thread; a superseded run never overwrites the
    /// review state or the output text.
    /// </summary>
    private async Task CalculateProcedureUncertainty()
    {
        var request = new ProcedureUncertaintyRequest
        {
            Signal = ProcedureSignal(), Candidates = SelectedConfigurations(),
            Mode = uncertaintyProcedureMode.SelectedItem is ComboBoxItem mode ? mode.Tag as string ?? "fixed-recipe" : "fixed-recipe",
            Samples = Integer("uncProcedureSamples"), Seed = Integer("uncProcedureSeed"), SourceRevision = acquisitionFingerprint,
            Evidence = fields["uncProcedureEvidence"].Text.Trim(), FrozenPreprocessingReviewed = uncertaintyFrozenReviewed.IsChecked == true
        };
        InvalidatePendingReview(); lastResult = null; procedureUncertaintyOutput.Text = "";
        await Run(async ct =>
        {
            var result = await Task.Run(() => ScientificUncertainty.Procedure(request, null, ct), ct);
            ct.ThrowIfCancellationRequested();
            SetReviewResult("uncertainty-procedure", result, false);
            procedureUncertaintyOutput.Text = DescribeNewUncertaintyReview("uncertainty-procedure", result);
        });
    }
}

/// <summary>Control factories for the workbench's benchmark page, tinted by the theme brushes.</summary>
internal static class AppTheme
{
    public static TextBox Editor(string text, double height) => new()
    {
        Text = text, Height = height, AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.NoWrap,
        FontFamily = new System.Windows.Media.FontFamily("Consolas"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(4)
    };

    public static TextBlock Text(string text, double size, bool bold, string brushKey)
    {
        var block = new TextBlock { Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 5, 4, 7) };
        block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return block;
    }

    public static DataGrid Grid() => new()
    {
        AutoGenerateColumns = true, IsReadOnly = true, CanUserAddRows = false, MinHeight = 100, MaxHeight = 260,
        Margin = new Thickness(4), HeadersVisibility = DataGridHeadersVisibility.Column
    };
}
