/*
 * Shows a modal review in which the user picks which reference observations feed an attenuation
 * fit, and returns the confirmed choice in Decision. The constructor builds the layout, and Loaded
 * either revalidates a prior decision or requests a proposal on a worker task. Every change to the
 * checkbox mask or the note clears the evidence and restarts a 250 ms debounce, which then calls
 * AssessAsync. Propose, Assess and Confirm each take a new generation number, and a result is
 * dropped if that number has changed before it comes back. The confirm button is enabled only when
 * Busy is off, the evidence is accepted, the review box is ticked and the trimmed note has at
 * least ten characters.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>Explicit manual-point-selection review modal.</summary>
public sealed class ReferencePointReviewWindow : Window
{
    private readonly ReferenceAttenuationReviewData data;
    private readonly ReferenceManualSelectionDecision existing;
    private readonly ObservableCollection<PointRow> rows = [];
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Each QueueAssessment restarts this timer, so a burst of edits within 250 ms leads to a
    /// single assessment.
    /// </summary>
    private readonly DispatcherTimer debounce = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly TextBlock summary = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock state = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBox note = new() { AcceptsReturn = true, MinHeight = 48, TextWrapping = TextWrapping.Wrap, MaxLength = 4000 };
    private readonly TextBox count = new() { Width = 46, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly CheckBox reviewed = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Button confirm = new();
    private readonly List<Button> selectionButtons = [];
    private readonly PointReviewPlot curve = new() { MinHeight = 190 };
    private readonly PointReviewPlot residual = new() { MinHeight = 145 };
    private readonly DataGrid table;
    /// <summary>
    /// Holds the latest accepted-or-diagnostic assessment for the current mask and note; it is null
    /// whenever the inputs have changed since that assessment.
    /// </summary>
    private ReferenceManualPointSelectionEvidence? evidence;
    /// <summary>
    /// Holds one code per row from the last proposal; it stays empty until a proposal runs, and
    /// AssessAsync uses it only when its length equals the row count.
    /// </summary>
    private string[] proposalReasons = [];
    /// <summary>
    /// Counts async operations; each operation keeps its own value and applies its results only if
    /// the counter has not moved by the time the work returns.
    /// </summary>
    private long generation;
    /// <summary>
    /// While set, row Use changes and note text changes do not trigger level propagation or
    /// reassessment, so programmatic bulk updates cause one assessment instead of one per row.
    /// </summary>
    private bool bulk;
    private bool busy;
    private bool closed;
    /// <summary>
    /// This text is placed before every later state message from AssessAsync, so the result of the
    /// prior-selection check stays visible.
    /// </summary>
    private string priorSelectionNotice = "";
    private readonly bool en;
    public ReferenceManualSelectionDecision? Decision { get; private set; }
    /// <summary>
    /// Returns the English text when the UI language is "en" and the Spanish text for any other
    /// language.
    /// </summary>
    private string T(string es, string english) => en ? english : es;

    public ReferencePointReviewWindow(
        Window owner, string referenceLabel,
        ReferenceAttenuationReviewData data,
        ReferenceManualSelectionDecision? existing = null)
    {
        // Formats a number with at most three decimals, e.g. 0.98765 becomes "0.988" (the decimal
        // mark depends on UiText.Culture).
        static string F(double value) => value.ToString("0.###", UiText.Culture);

        this.data = data;
        this.existing = existing;
        // Validation runs before any UI is built, so rows and header counts can index Experiments,
        // BSi and NormalizedSignal in parallel.
        data.Validate();
        en = UiText.Language == "en";
        Owner = owner;
        Title = T("Referencia interna · selección de puntos", "Internal reference · point selection");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The window fits inside the work area with a 28-pixel margin, e.g. a 1366×728 area gives
        // 1260×700, with MinHeight capped at 650.
        Rect work = SystemParameters.WorkArea;
        Width = Math.Min(1260, work.Width - 28);
        Height = Math.Min(920, work.Height - 28);
        MinWidth = Math.Min(840, Width); MinHeight = Math.Min(650, Height);
        MaxWidth = work.Width; MaxHeight = work.Height;
        ScientificWorkflowTheme.Set(this, ScientificWorkflowTheme.IsDark(owner));
        DesktopUiLocalization.SetSkip(this, true);
        var grid = new Grid { Margin = new Thickness(16) };
        foreach (var h in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            grid.RowDefinitions.Add(new RowDefinition { Height = h });

        StackPanel header = new();
        header.Children.Add(Label(referenceLabel, 21, true));
        header.Children.Add(Label(T(
            $"{data.Experiments.Length} observaciones originales · {data.BSi.Distinct().Count()} niveles b · ventana {data.Spec.CenterPpm:G7} ± {data.Spec.HalfWidthPpm:G4} ppm",
            $"{data.Experiments.Length} original observations · {data.BSi.Distinct().Count()} b levels · window {data.Spec.CenterPpm:G7} ± {data.Spec.HalfWidthPpm:G4} ppm"), 12, false));
        header.Children.Add(Label(T(
            "1 · Revisa la propuesta. 2 · Cambia los puntos o el número de niveles. 3 · Confirma la selección; identidad y Rh se confirman después.",
            "1 · Review the proposal. 2 · Change points or number of levels. 3 · Confirm the selection; identity and Rh are confirmed afterwards."), 12, false));
        header.Children.Add(Label(T("Controles de esta referencia: ", "This reference's checks: ")
            + $"≥{data.Policy.MinimumDistinctB} b · R²≥{F(data.Policy.MinimumR2)} · SE/D≤{F(100 * data.Policy.MaximumRelativeSE)} % · "
            + T("intervalo b útil ", "useful b span ") + $"≥{F(100 * data.Policy.MinimumBSpanFraction)} %", 12, false));
        grid.Children.Add(header);

        WrapPanel controls = new() { Margin = new Thickness(0, 8, 0, 8) };
        controls.Children.Add(Action(T("Proponer puntos", "Propose points"), async () => await ProposeAsync()));
        controls.Children.Add(Action(T("Seleccionar todos", "Select all"), () => { SetMask(data.Experiments); QueueAssessment(); return Task.CompletedTask; }));
        controls.Children.Add(Action(T("Rechazar / limpiar", "Reject / clear"), () => { SetMask([]); QueueAssessment(); return Task.CompletedTask; }));
        controls.Children.Add(Label(T("Niveles b:", "b levels:"), 12, false));
        // The box starts with the total number of distinct b values, so "Use first N" with the
        // default keeps every level.
        int levelCount = data.BSi.Distinct().Count();
        count.Text = levelCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        controls.Children.Add(count);
        AutomationProperties.SetName(count, T("Número de niveles b", "Number of b levels"));
        controls.Children.Add(Action(T("Usar primeros N", "Use first N"), () =>
        {
            // Accepts only 1 to the distinct-level count; anything else only shows a message, and
            // the mask and evidence are left as they are.
            if (!int.TryParse(count.Text, out int n) || n < 1 || n > data.BSi.Distinct().Count())
            {
                state.Text = T("Introduce un número válido de niveles b distintos.", "Enter a valid number of distinct b levels.");
                return Task.CompletedTask;
            }
            // Sorts distinct b values ascending and keeps the smallest n, e.g. levels {0, 500,
            // 1000} with n = 2 select every experiment at b 0 or 500.
            var levels = data.BSi.Distinct().OrderBy(v => v).Take(n).ToHashSet();
            SetMask(data.Experiments.Where((_, i) => levels.Contains(data.BSi[i])).ToArray());
            QueueAssessment();
            return Task.CompletedTask;
        }));
        controls.Children.Add(ScientificWorkflowTheme.Selector(this));
        Grid.SetRow(controls, 1); grid.Children.Add(controls);

        var body = new Grid { MinHeight = 355 };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.04, GridUnitType.Star) });
        for (int i = 0; i < data.Experiments.Length; i++)
        {
            // The row keeps its position i, which is used as the index into BSi and into the Used,
            // Eligible and residual arrays of the result, and b is scaled by 1e-6 for the s/mm²
            // column.
            var row = new PointRow(i, data.Experiments[i], data.BSi[i] * 1e-6, data.NormalizedSignal[i]);
            row.PropertyChanged += RowChanged; rows.Add(row);
        }
        table = new DataGrid
        {
            ItemsSource = rows, AutoGenerateColumns = false, CanUserAddRows = false,
            CanUserDeleteRows = false, RowHeight = 30,
            SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            EnableRowVirtualization = true,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        var useFactory = new FrameworkElementFactory(typeof(CheckBox));
        // The two-way binding with PropertyChanged writes each click straight to PointRow.Use,
        // which RowChanged then spreads to the whole b level.
        useFactory.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(nameof(PointRow.Use))
        { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
        useFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        useFactory.SetValue(AutomationProperties.NameProperty, T("Usar observación", "Use observation"));
        table.Columns.Add(new DataGridTemplateColumn { Header = T("Usar", "Use"), Width = 42, CellTemplate = new DataTemplate { VisualTree = useFactory } });
        Column("Exp.", nameof(PointRow.Experiment), 48);
        Column("b · s/mm²", nameof(PointRow.BDisplay), 89);
        Column("I / Imax", nameof(PointRow.YDisplay), 78);
        Column(T("Residuo", "Residual"), nameof(PointRow.Residual), 78);
        Column(T("Control / exclusión", "Check / exclusion"), nameof(PointRow.Reason), 220);
        body.Children.Add(table);
        Grid plots = new();
        plots.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.2, GridUnitType.Star) });
        plots.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        plots.Children.Add(curve);
        Grid.SetRow(residual, 1); residual.Margin = new Thickness(0, 8, 0, 0); plots.Children.Add(residual);
        Grid.SetColumn(plots, 2); body.Children.Add(plots);
        // A click on a point in either plot toggles the matching row by index.
        curve.PointClicked += ToggleAt; residual.PointClicked += ToggleAt;
        body.Height = 355;
        var bodyScroll = new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // The body fills the visible viewport minus 4 pixels but never drops below 355, so on
        // small windows the scroll viewer scrolls instead of shrinking the grid and plots.
        bodyScroll.SizeChanged += (_, args) => body.Height = Math.Max(355, args.NewSize.Height - 4);
        Grid.SetRow(bodyScroll, 2);
        grid.Children.Add(bodyScroll);

        StackPanel footer = new() { Margin = new Thickness(0, 10, 0, 0) };
        footer.Children.Add(state);
        var summaryScroll = new ScrollViewer
        {
            Content = summary,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 110,
            Margin = new Thickness(0, 6, 0, 6)
        };
        footer.Children.Add(summaryScroll);
        footer.Children.Add(Label(T("Motivo de la selección (mínimo 10 caracteres; queda archivado):", "Reason for selection (at least 10 characters; retained in the evidence):"), 12, false));
        footer.Children.Add(note);
        reviewed.Content = T("He revisado los puntos y los motivos de exclusión", "I have reviewed the points and exclusion reasons");
        reviewed.Margin = new Thickness(0, 8, 0, 4); footer.Children.Add(reviewed);
        var footerScroll = new ScrollViewer
        {
            Content = footer,
            MaxHeight = Math.Min(290, Height * 0.32),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(footerScroll, 3);
        grid.Children.Add(footerScroll);
        DockPanel actions = new() { Margin = new Thickness(0, 8, 0, 0) };
        confirm.Content = T("Usar esta selección en la definición", "Use this selection in the definition");
        confirm.Padding = new Thickness(14, 8, 14, 8); confirm.IsEnabled = false;
        confirm.Click += async (_, _) => await ConfirmAsync();
        Button cancel = new()
        {
            Content = T("Cancelar · no cambiar nada", "Cancel · change nothing"), IsCancel = true,
            Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(8, 0, 0, 0)
        };
        DockPanel.SetDock(cancel, Dock.Right); actions.Children.Add(cancel);
        DockPanel.SetDock(confirm, Dock.Right); actions.Children.Add(confirm);
        // The shown code never deletes data; only the confirmed decision leaves the window,
        // through Decision.
        actions.Children.Add(Label(T("No se borra ninguna observación ni se aplica un factor al cerrar esta revisión.", "No observations are deleted and no factor is applied by this review."), 11, false));
        Grid.SetRow(actions, 4); grid.Children.Add(actions);
        Content = grid;

        // Stopping first makes each debounce fire only once; the assessment then reads the mask
        // and note as they are at that moment.
        debounce.Tick += async (_, _) => { debounce.Stop(); await AssessAsync(); };
        // The note is passed to Assess and becomes part of the evidence, so editing it makes the
        // evidence stale; bulk stops the restored archived note from queuing an extra assessment.
        note.TextChanged += (_, _) => { if (!bulk) QueueAssessment(); };
        reviewed.Checked += (_, _) => UpdateConfirmation();
        reviewed.Unchecked += (_, _) => UpdateConfirmation();
        Loaded += async (_, _) => await InitializeAsync();
        // Cancelling the shared token ends any running worker call, and the closed flag makes the
        // continuations that come back skip all UI updates.
        Closed += (_, _) =>
        {
            closed = true; lifetime.Cancel(); debounce.Stop();
            foreach (var r in rows) r.PropertyChanged -= RowChanged;
        };
    }

    private TextBlock Label(string text, double size, bool bold = false)
    {
        var result = new TextBlock
        {
            Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 7, 3),
            VerticalAlignment = VerticalAlignment.Center
        };
        // A dynamic resource reference lets the text colour follow a theme switch made after the
        // window opens.
        result.SetResourceReference(TextBlock.ForegroundProperty, "InkBrush");
        return result;
    }

    private Button Action(string text, Func<Task> action)
    {
        var result = new Button { Content = text, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 6, 0) };
        result.Click += async (_, _) => await action();
        // Registering the button lets Busy turn it off while a worker call is running.
        selectionButtons.Add(result); return result;
    }

    private async Task InitializeAsync()
    {
        // The prior decision is reused only if ValidateBinding succeeds for these exact data; on
        // any other exception a notice is set and a fresh proposal runs instead.
        if (existing is not null)
        {
            bool valid = false;
            Busy(true);
            // The note and review box are locked during validation so the user cannot change what
            // is about to be overwritten.
            note.IsEnabled = reviewed.IsEnabled = false;
            try
            {
                await Task.Run(() => existing.ValidateBinding(data, lifetime.Token), lifetime.Token);
                if (closed) return;
                valid = true;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception)
            {
                priorSelectionNotice = T(
                    "La selección anterior ya no corresponde a estos datos y NO se reutiliza. ",
                    "The previous selection no longer matches these data and is NOT reused. ");
            }
            finally
            {
                if (!closed) { note.IsEnabled = reviewed.IsEnabled = true; Busy(false); }
            }
            if (valid && !closed)
            {
                bulk = true;
                note.Text = existing.Note;
                bulk = false;
                // SetMask uses experiment ids, not row positions, so the archived selection maps
                // onto rows by experiment number.
                SetMask(existing.SelectedExperimentIds);
                priorSelectionNotice = T(
                    "Selección archivada verificada; requiere nueva confirmación. ",
                    "Archived selection verified; renewed confirmation required. ");
                // AssessAsync is called directly instead of through the debounce, and SetMask has
                // already cleared the review box, so an archived selection still needs a new
                // confirmation.
                await AssessAsync();
                return;
            }
        }
        await ProposeAsync();
    }
    private void RowChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only user changes to Use pass this check; bulk updates, Reason and Residual changes are
        // ignored.
        if (bulk || args.PropertyName != nameof(PointRow.Use) || sender is not PointRow changed) return;
        bulk = true;
        // Rows are tied by b value: changing one row sets every row with the same b, e.g. three
        // replicates at one b are checked or unchecked together.
        foreach (var r in rows.Where(r => data.BSi[r.Index] == data.BSi[changed.Index])) r.Use = changed.Use;
        bulk = false;
        QueueAssessment();
    }

    private void ToggleAt(int index)
    {
        // Clicks during a worker call are ignored, and out-of-range indices from the plots are
        // dropped; setting Use here goes through RowChanged, so the whole level toggles.
        if (!busy && index >= 0 && index < rows.Count) rows[index].Use = !rows[index].Use;
    }

    private void SetMask(int[] experiments)
    {
        bulk = true;
        var selected = experiments.ToHashSet();
        // Rows whose experiment is not in the array are cleared, so an empty array unchecks
        // everything.
        foreach (var row in rows) row.Use = selected.Contains(row.Experiment);
        bulk = false;
        // Any new mask withdraws the user's review tick, which must be given again for the new
        // points.
        reviewed.IsChecked = false;
    }

    private void QueueAssessment()
    {
        // The generation bump discards any assessment still running, and clearing evidence keeps
        // confirm off until the next result.
        reviewed.IsChecked = false; evidence = null; generation++;
        confirm.IsEnabled = false;
        state.Text = T("Selección modificada · calculando previsualización…", "Selection changed · preparing preview…");
        debounce.Stop(); debounce.Start();
    }

    private void Busy(bool value)
    {
        busy = value;
        foreach (var b in selectionButtons) b.IsEnabled = !value;
        table.IsEnabled = !value; count.IsEnabled = !value;
        // Rechecks the confirm button because busy is one of its conditions.
        UpdateConfirmation();
    }

    private async Task ProposeAsync()
    {
        if (busy || closed) return;
        // Incrementing generation here makes any pending assessment result stale, and stopping the
        // debounce stops a queued one from replacing the proposal.
        debounce.Stop(); long current = ++generation;
        Busy(true); reviewed.IsChecked = false;
        state.Text = T("Preparando propuesta equilibrada; no se busca el subconjunto con mayor R²…",
            "Preparing balanced proposal; not searching for the highest-R² subset…");
        try
        {
            ReferencePointSelectionEvidence proposal;
            try
            {
                proposal = await Task.Run(() => ReferenceManualPointSelection.Propose(data, lifetime.Token), lifetime.Token);
                // A superseded or closed proposal returns without touching the mask, and the
                // finally block then skips Busy(false) because a newer operation owns the busy
                // state.
                if (closed || current != generation) return;
                proposalReasons = proposal.Reasons.ToArray();
                // The mask is set under bulk without QueueAssessment, so the assessment below runs
                // exactly once for the proposed points.
                SetMask(data.Experiments.Where((_, i) => proposal.Used[i]).ToArray());
            }
            catch (OperationCanceledException) { return; }
            catch (Exception exception)
            {
                if (!closed) state.Text = T("No se pudo proponer: ", "Could not propose: ") + exception.Message;
                return;
            }
        }
        finally { if (!closed && current == generation) Busy(false); }
        // Runs only after a successful proposal; every early return above skips it.
        await AssessAsync();
    }

    private async Task AssessAsync()
    {
        if (closed) return;
        long current = ++generation;
        // The mask and note are copied on the UI thread before the worker call, so later edits
        // cannot change what this call evaluates.
        int[] selected = rows.Where(r => r.Use).Select(r => r.Experiment).ToArray();
        string reason = note.Text;
        Busy(true); confirm.IsEnabled = false;
        try
        {
            var result = await Task.Run(() => ReferenceManualPointSelection.Assess(data, selected, reason, lifetime.Token), lifetime.Token);
            if (closed || current != generation) return;
            evidence = result;
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // Rows without a residual for the selected fit show a dash.
                row.Residual = result.SelectedResidual[i]?.ToString("G4", UiText.Culture) ?? "—";
                // Each row gets one status: excluded, included and eligible, or included but
                // failing the signal/SNR check; the proposal's explanation is added after it when
                // one exists for every row.
                row.Reason = !result.Used[i] ? T("Excluido por selección · conservado", "Excluded by selection · retained")
                    : result.Eligible[i] ? T("Incluido · señal admisible", "Included · admissible signal")
                    : T("Incluido · NO supera señal/SNR", "Included · signal/SNR FAILED");
                if (proposalReasons.Length == rows.Count)
                    row.Reason += T(" · Propuesta: ", " · Proposal: ")
                        + ReferencePointSelectionReporting.ExplainReason(proposalReasons[i], en);
            }
            curve.Set(data, result, false, en); residual.Set(data, result, true, en);
            summary.Text = result.Describe(en ? "en" : "es");
            state.Text = priorSelectionNotice + (result.Accepted
                ? T("Selección admisible · falta tu confirmación explícita. R² no es la probabilidad de identidad.",
                    "Admissible selection · your explicit confirmation is still required. R² is not an identity probability.")
                : T("Sólo diagnóstico · no se puede aceptar este ajuste como calibración.",
                    "Diagnostic only · this fit cannot be accepted as calibration."));
        }
        catch (OperationCanceledException) { return; }
        catch (Exception exception)
        {
            // A failed assessment clears the evidence only if no newer operation has started, so
            // confirm stays off and the exception text is shown.
            if (!closed && current == generation) { evidence = null; state.Text = exception.Message; }
        }
        finally { if (!closed && current == generation) Busy(false); }
    }

    private void UpdateConfirmation() =>
        confirm.IsEnabled = !busy && evidence?.Accepted == true
            && reviewed.IsChecked == true && note.Text.Trim().Length >= 10;

    /// <summary>
    /// Confirms the snapshot of evidence and note on a worker task, and accepts the returned
    /// decision only if nothing changed meanwhile.
    /// </summary>
    private async Task ConfirmAsync()
    {
        if (!confirm.IsEnabled || evidence is null) return;
        debounce.Stop(); long current = ++generation;
        // Locking the note and review box stops the most common changes during the worker call;
        // the check after the await still catches any other change.
        Busy(true); note.IsEnabled = reviewed.IsEnabled = false;
        var accepted = evidence; string reason = note.Text;
        try
        {
            var decision = await Task.Run(() => ReferenceManualPointSelection.Confirm(data, accepted, reason, lifetime.Token), lifetime.Token);
            // Needs the same generation, note text, review tick and the same evidence object;
            // setting DialogResult then closes the dialog with Decision set.
            if (!closed && current == generation && note.Text == reason && reviewed.IsChecked == true && evidence == accepted)
            { Decision = decision; DialogResult = true; }
            else if (!closed) state.Text = T("La selección cambió durante la comprobación. Revísala y confirma otra vez.", "Selection changed during verification. Review and confirm again.");
        }
        catch (OperationCanceledException) { return; }
        catch (Exception exception) { if (!closed) state.Text = exception.Message; }
        finally { if (!closed) { note.IsEnabled = reviewed.IsEnabled = true; Busy(false); } }
    }

    private void Column(string title, string path, double width)
    {
        // The tooltip shows the same bound text, so values cut off by the fixed column width can
        // still be read.
        Style style = new(typeof(TextBlock));
        style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty,
            new System.Windows.Data.Binding(path)));
        table.Columns.Add(new DataGridTextColumn
        {
            Header = title, Binding = new System.Windows.Data.Binding(path),
            IsReadOnly = true, Width = width, ElementStyle = style
        });
    }

    private sealed class PointRow(int index, int experiment, double b, double y) : INotifyPropertyChanged
    {
        /// <summary>
        /// These values are fixed for the row's lifetime and are used only for display.
        /// </summary>
        private double bInternal = b, yInternal = y;
        public int Index { get; } = index; public int Experiment { get; } = experiment;
        public string BDisplay => bInternal.ToString("G6", UiText.Culture);
        public string YDisplay => yInternal.ToString("G5", UiText.Culture);
        private bool use;
        private string reason = "";
        private string residual = "—";
        /// <summary>
        /// The setter does nothing when the value is unchanged, so setting a row to its current
        /// state raises no event and queues no assessment.
        /// </summary>
        public bool Use { get => use; set { if (use == value) return; use = value; Changed(); } }
        /// <summary>
        /// Reason and Residual raise a change on every set, even when the text is the same, so each
        /// assessment refreshes the grid.
        /// </summary>
        public string Reason { get => reason; set { reason = value; Changed(); } }
        public string Residual { get => residual; set { residual = value; Changed(); } }
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
