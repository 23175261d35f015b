/*
 * Hosts the main desktop window, which builds its whole interface in code and drives a
 * WorkspaceService. Data comes from the demo, from an imported JSON request or from a saved
 * project, and lands in _data, _basis and the editor boxes. ApplyPlan checks the draft and stores
 * it as _appliedPlan; Calculate runs only while the draft still equals that plan. After each
 * workspace change, SyncProject copies the project and its JSON so the pickers, plots, table and
 * unsaved state all read one snapshot. UpdateState recomputes the status text and which controls
 * are enabled, using _busy and the current plans.
 */
using PelbeTor.Continuum.Application;
using PelbeTor.Continuum.Contracts;
using PelbeTor.Continuum.Scientific;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace PelbeTor.Continuum.Wpf;
/// <summary>
/// Only the constructor is public; everything else is driven by control events.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// 2 × 1024 × 1024 = 2,097,152 bytes. ReadBounded checks this against the file length and again
    /// against the UTF-8 size of the decoded text.
    /// </summary>
    private const long MaximumImportBytes = 2L * 1024L * 1024L;
    /// <summary>
    /// Not readonly, because SetInput and OpenProject swap in a new service. SyncProject must run
    /// after any swap or mutation, or the snapshot fields go stale.
    /// </summary>
    private WorkspaceService _workspace = new();
    /// <summary>
    /// Each entry pairs a setter with a UiText key. Register fills it and RefreshLanguage replays
    /// every entry when the language changes.
    /// </summary>
    private readonly List<(Action<string> Set,string Key)> _localized=[];
    /// <summary>
    /// Every ActionButton is added here so UpdateState can disable all of them while busy. The
    /// cancel button is taken out again because it follows the opposite rule.
    /// </summary>
    private readonly List<Button> _idleButtons=[];
    /// <summary>
    /// _projectSnapshot and _currentJson are copies taken by SyncProject. _data is the loaded
    /// input, or the input of the revision opened from a project.
    /// </summary>
    private ProjectDocument _projectSnapshot=new(); private string _currentJson=""; private ObservationSet _data=new();
    /// <summary>
    /// _basis is the plan the draft is built on, _appliedPlan is the validated plan Calculate
    /// requires, and _visible is the revision shown in the results.
    /// </summary>
    private AnalysisPlan _basis=new(); private AnalysisPlan? _appliedPlan; private AnalysisRevision? _visible;
    /// <summary>
    /// _savedJson holds the project JSON last written or opened, or null when there is none;
    /// comparing it with _currentJson gives the unsaved state. _statusKey and _statusDetail feed
    /// the status bar through UpdateState.
    /// </summary>
    private string? _savedJson; private string _language="es"; private string _statusKey="ready"; private string _statusDetail="";
    /// <summary>
    /// _refreshing suppresses change handlers while code sets control values. _closeWhenIdle asks
    /// Calculate's finally block to close the window once the run stops.
    /// </summary>
    private bool _refreshing; private bool _busy; private bool _closeWhenIdle; private CancellationTokenSource? _calculation;
    private readonly ComboBox _languageBox=new() { Width=105 },_modeBox=new() { Width=132 },_methodBox=new() { Width=240 },_revisionBox=new() { MinWidth=310,MaxWidth=550 },_signalBox=new() { MinWidth=180,MaxWidth=320 };
    private readonly TextBox _minimum=new() { Text="1e-12",Width=152 },_maximum=new() { Text="3e-9",Width=152 },_grid=new() { Text="96",Width=128 },_lambda=new() { Text="1e-4",Width=140 },_order=new() { Text="2",Width=126 };
    private readonly TextBlock _draftState=Dynamic(),_appliedState=Dynamic(),_storedState=Dynamic(),_sourceState=Dynamic(),_sourceKind=Dynamic(),_statistics=Dynamic(),_diagnostics=Dynamic(),_trace=Dynamic(),_status=Dynamic(),_storedSupport=Dynamic();
    private readonly DataGrid _observations=new() { Height=255,Margin=new(0,12,0,0) };
    private readonly ScientificPlot _attenuation=new() { Height=300 },_distribution=new() { Height=305,LogarithmicX=true },_residual=new() { Height=255 };
    private Button? _calculateButton,_cancelButton,_saveButton,_exportButton; private readonly ProgressBar _progress=new() { Height=3,IsIndeterminate=true,Visibility=Visibility.Collapsed };
    /// <summary>
    /// Any language other than "en" formats numbers with es-ES, so decimals use a comma there.
    /// </summary>
    private string T(string key)=>UiText.Get(key,_language); private CultureInfo Culture=>CultureInfo.GetCultureInfo(_language=="en"?"en-GB":"es-ES");
    /// <summary>
    /// A project with no revisions never counts as unsaved, even when its JSON differs from
    /// _savedJson. Expert mode is the second item of the mode box.
    /// </summary>
    private bool Expert=>_modeBox.SelectedIndex==1; private bool HasUnsavedRevisions=>_projectSnapshot.Revisions.Length!=0&&_currentJson!=_savedJson;
    public MainWindow()
    {
        Title="PelbeTor Continuum "+typeof(MainWindow).Assembly.GetName().Version?.ToString(3)+" · Development · individual workspace";
        Icon=BrandMark.WindowIcon;
        // Sizes are clamped to the work area less 32 pixels. On a 1280-wide work area the width
        // becomes min(1390, 1248) = 1248. BuildWindow runs before the combo boxes are filled
        // below.
        WindowStartupLocation=WindowStartupLocation.CenterScreen;Width=Math.Min(1390,SystemParameters.WorkArea.Width-32);Height=Math.Min(965,SystemParameters.WorkArea.Height-32);MinWidth=Math.Min(940,SystemParameters.WorkArea.Width-32);MinHeight=Math.Min(550,SystemParameters.WorkArea.Height-32);MaxHeight=SystemParameters.WorkArea.Height;AutomationProperties.SetAutomationId(this,"ContinuumMainWindow");Content=BuildWindow();
        _languageBox.Items.Add("Español · ES");_languageBox.Items.Add("English · EN");_modeBox.Items.Add(new ComboBoxItem());_modeBox.Items.Add(new ComboBoxItem());
        _methodBox.Items.Add(new ComboBoxItem { Content="Tikhonov · reference v1",Tag="tikhonov" });_methodBox.Items.Add(new ComboBoxItem { Content="NNLS · reference v1",Tag="nnls" });
        // Initial selections are made under _refreshing and before the SelectionChanged handlers
        // below are attached, so no handler fires during construction.
        _refreshing=true;_languageBox.SelectedIndex=0;_modeBox.SelectedIndex=0;_methodBox.SelectedIndex=0;_refreshing=false;
        _languageBox.SelectionChanged+=(_,_)=>{if(!_refreshing){_language=_languageBox.SelectedIndex==1?"en":"es";RefreshLanguage();}};
        _modeBox.SelectionChanged+=(_,_)=>{if(!_refreshing)UpdateState();};_methodBox.SelectionChanged+=(_,_)=>{if(!_refreshing)UpdateState();};
        // SelectVisibleRevision checks _refreshing itself, so its handler is attached without the
        // guard.
        _revisionBox.SelectionChanged+=(_,_)=>SelectVisibleRevision();_signalBox.SelectionChanged+=(_,_)=>{if(!_refreshing)RefreshPlots();};
        // Any edit to a draft box recomputes the draft, applied and stored cards and the button
        // states.
        foreach(var box in new[] { _minimum,_maximum,_grid,_lambda,_order })box.TextChanged+=(_,_)=>{if(!_refreshing)UpdateState();};
        // RefreshLanguage runs last so every registered text, the combo item labels and the first
        // UpdateState happen with all controls in place.
        Closing+=OnClosing;RefreshLanguage();
    }
    /// <summary>
    /// Builds a two-column grid: a dark sidebar with navigation buttons, and a main column with a
    /// header row, a scrolling body and a status bar row. Every label is created through Register
    /// so it follows language changes.
    /// </summary>
    private UIElement BuildWindow()
    {
        Grid root=new();root.ColumnDefinitions.Add(new() { Width=new(205)});root.ColumnDefinitions.Add(new());
        DockPanel side=new() { Background=Brush("#123047"),LastChildFill=true};Grid.SetColumn(side,0);root.Children.Add(side);
        StackPanel top=new() { Margin=new(17,24,14,28)};
        StackPanel mark=new() { Orientation=Orientation.Horizontal,Margin=new(0,0,0,12)};
        mark.Children.Add(BrandMark.Create(45,new Thickness(0,0,9,0)));
        StackPanel markText=new() { VerticalAlignment=VerticalAlignment.Center};
        markText.Children.Add(new TextBlock { Text="PelbeTor",Foreground=Brush("#CFDBEC"),FontSize=12 });
        markText.Children.Add(new TextBlock { Text="Continuum",Foreground=Brushes.White,FontSize=19,FontWeight=FontWeights.SemiBold });
        mark.Children.Add(markText);top.Children.Add(mark);top.Children.Add(Label("product",12,"#B6CAD8",false));DockPanel.SetDock(top,Dock.Top);side.Children.Add(top);
        StackPanel bottom=new() { Margin=new(18,20,16,24)};bottom.Children.Add(Label("local",11,"#62D9C9",false));bottom.Children.Add(new TextBlock { Text=typeof(MainWindow).Assembly.GetName().Version?.ToString(3)+" · .NET 10\nReference engine / float64",Foreground=Brush("#A9C3D4"),FontSize=11,Margin=new(0,8,0,0)});DockPanel.SetDock(bottom,Dock.Bottom);side.Children.Add(bottom);
        StackPanel nav=new() { Margin=new(10,0,6,0)};side.Children.Add(new ScrollViewer { Content=nav,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled });
        Grid main=new();main.RowDefinitions.Add(new() { Height=GridLength.Auto});main.RowDefinitions.Add(new());main.RowDefinitions.Add(new() { Height=GridLength.Auto});Grid.SetColumn(main,1);root.Children.Add(main);
        WrapPanel header=new() { Margin=new(22,16,14,8)};
        StackPanel language=new();language.Children.Add(Label("language",11,"#365369",false));language.Children.Add(_languageBox);header.Children.Add(language);
        StackPanel mode=new();mode.Children.Add(Label("mode",11,"#365369",false));mode.Children.Add(_modeBox);header.Children.Add(mode);
        TextBlock modeHelp=Label("mode-help",12,"#607589",false);modeHelp.MaxWidth=580;modeHelp.Margin=new(12,16,0,0);header.Children.Add(modeHelp);main.Children.Add(header);
        Id(_languageBox,"LanguageSelector");Id(_modeBox,"ModeSelector");
        ScrollViewer content=new() { VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,CanContentScroll=false};Grid.SetRow(content,1);main.Children.Add(content);
        StackPanel body=new() { Margin=new(22,2,22,22)};content.Content=body;
        StackPanel title=new();title.Children.Add(Label("workspace",27,"#133348",true));title.Children.Add(Label("subtitle",13,"#62778A",false));body.Children.Add(title);
        StackPanel phase=new();phase.Children.Add(Label("phase",11,"#8A5A00",true));phase.Children.Add(Label("phase-detail",12,"#6D571E",false));body.Children.Add(new Border { Background=Brush("#FFF5DD"),BorderBrush=Brush("#F0D49C"),BorderThickness=new(1),CornerRadius=new(7),Padding=new(13),Margin=new(0,16,0,16),Child=phase});
        WrapPanel buttons=new();
        buttons.Children.Add(ActionButton("demo","LoadSynthetic",LoadDemo));
        buttons.Children.Add(ActionButton("import","ImportInput",ImportInput));
        buttons.Children.Add(ActionButton("open","OpenProject",OpenProject));
        buttons.Children.Add(ActionButton("bruker-batch","OpenBrukerBatch",OpenBrukerBatch));
        // Copies the current language into the shared UiText before opening the molecule window as
        // a modal dialog owned by this one. Its canvas and ink brushes are mapped to the system
        // window colours.
        buttons.Children.Add(ActionButton("small-molecules","OpenMoleculeLibrary", (_,_)=>{PelbeTor.Core.UiText.Language=_language;new PelbeTor.DesktopUi.StructureDiffusionWindow(this){Resources={["CanvasBrush"]=SystemColors.WindowBrush,["InkBrush"]=SystemColors.WindowTextBrush}}.ShowDialog();}));
        buttons.Children.Add(_saveButton=ActionButton("save","SaveNewProject",SaveProject));
        buttons.Children.Add(_exportButton=ActionButton("export","ExportFrozenHtml",ExportReport));
        body.Children.Add(buttons);
        Grid stateRow=new() { Margin=new(0,7,0,16)};for(int i=0;i<3;i++)stateRow.ColumnDefinitions.Add(new());
        Border first=StateCard("draft",_draftState,"#EEF3F8"),second=StateCard("applied",_appliedState,"#E9F7F4"),third=StateCard("stored",_storedState,"#EDF1FC");stateRow.Children.Add(first);Grid.SetColumn(second,1);stateRow.Children.Add(second);Grid.SetColumn(third,2);stateRow.Children.Add(third);body.Children.Add(stateRow);
        StackPanel plan=new();
        WrapPanel controls=new();controls.Children.Add(Field("method",_methodBox));controls.Children.Add(Field("min-d",_minimum));controls.Children.Add(Field("max-d",_maximum));controls.Children.Add(Field("grid",_grid));controls.Children.Add(Field("lambda",_lambda));controls.Children.Add(Field("order",_order));
        Id(_methodBox,"AlgorithmSelector");Id(_minimum,"DraftMinimumD");Id(_maximum,"DraftMaximumD");Id(_grid,"DraftGridSize");Id(_lambda,"DraftLambda");Id(_order,"DraftOrder");
        plan.Children.Add(controls);plan.Children.Add(Label("plan-help",12,"#607589",false));
        WrapPanel planButtons=new() { Margin=new(0,15,0,0)};
        planButtons.Children.Add(ActionButton("apply","ApplyPlan",ApplyPlan));
        planButtons.Children.Add(_calculateButton=ActionButton("calculate","CalculateRevision",Calculate,true));
        planButtons.Children.Add(_cancelButton=ActionButton("cancel","CancelCalculation",CancelCalculation));
        // The cancel button must stay enabled while busy, which is the opposite of the idle-button
        // loop in UpdateState, so it is excluded from that list.
        _idleButtons.Remove(_cancelButton!);
        plan.Children.Add(planButtons);plan.Children.Add(_progress);
        Border planCard=Section("plan-title",plan);body.Children.Add(planCard);
        StackPanel inputPanel=new();_sourceKind.FontWeight=FontWeights.SemiBold;_sourceKind.Foreground=Brush("#087E8B");inputPanel.Children.Add(_sourceKind);inputPanel.Children.Add(_sourceState);inputPanel.Children.Add(Label("input-help",12,"#607589",false));Expander observationsExpander=new() { Content=_observations};Register(s=>observationsExpander.Header=s,"observations");inputPanel.Children.Add(observationsExpander);Border dataCard=Section("data",inputPanel);body.Children.Add(dataCard);
        StackPanel results=new();WrapPanel pickers=new();_revisionBox.DisplayMemberPath="Label";_signalBox.DisplayMemberPath="Label";pickers.Children.Add(Field("revision",_revisionBox));pickers.Children.Add(Field("signal",_signalBox));Id(_revisionBox,"VisibleRevisionSelector");Id(_signalBox,"VisibleSignalSelector");results.Children.Add(pickers);results.Children.Add(_storedSupport);_statistics.FontSize=14;_statistics.Margin=new(0,8,0,12);results.Children.Add(_statistics);results.Children.Add(ChartPanel("attenuation",_attenuation));results.Children.Add(ChartPanel("distribution",_distribution));results.Children.Add(ChartPanel("residual",_residual));
        results.Children.Add(Label("scientific-caveat",12,"#607589",false));Border resultsCard=Section("result-title",results);body.Children.Add(resultsCard);
        StackPanel audit=new();audit.Children.Add(Label("diagnostics",16,"#193348",true));_diagnostics.Margin=new(0,10,0,16);audit.Children.Add(_diagnostics);Expander traceExpander=new() { Content=_trace};_trace.FontFamily=new FontFamily("Consolas");_trace.FontSize=11;_trace.Margin=new(0,12,0,6);Register(s=>traceExpander.Header=s,"trace");audit.Children.Add(traceExpander);audit.Children.Add(Label("pending-title",15,"#193348",true));audit.Children.Add(Label("pending",12,"#607589",false));Border auditCard=Section(null,audit);body.Children.Add(auditCard);
        // Each sidebar button scrolls its target card into view; the workspace entry targets the
        // title block.
        foreach((string key,FrameworkElement item) in new[] { ("nav-workspace",(FrameworkElement)title),("nav-plan",planCard),("nav-results",resultsCard),("nav-trace",auditCard) })
        {
            // The key chooses a fixed automation id, and any key not listed falls through to
            // "NavTrace".
            Button b=new() { HorizontalContentAlignment=HorizontalAlignment.Left,Background=Brush("#1A415A"),Foreground=Brushes.White,BorderBrush=Brush("#2A536A"),FontSize=12,Margin=new(0,0,0,10),Padding=new(10,13,8,13)};Register(s=>b.Content=s,key);Id(b,key=="nav-workspace"?"NavWorkspace":key=="nav-plan"?"NavPlan":key=="nav-results"?"NavResults":"NavTrace");
            b.Click+=(_,_)=>item.BringIntoView();nav.Children.Add(b);
        }
        Border statusBar=new() { Background=Brushes.White,BorderBrush=Brush("#DBE5ED"),BorderThickness=new(0,1,0,0),Padding=new(20,10,20,10),Child=_status };
        _status.FontSize=12;_status.MaxHeight=76;_status.TextTrimming=TextTrimming.CharacterEllipsis;Id(_status,"OperationStatus");Grid.SetRow(statusBar,2);main.Children.Add(statusBar);return root;
    }
    private static TextBlock Dynamic()=>new() { TextWrapping=TextWrapping.Wrap,Margin=new(0,3,0,4),Foreground=Brush("#365369")};
    /// <summary>
    /// The colour text is parsed at every call, so each call returns a new brush.
    /// </summary>
    private static Brush Brush(string color)=>new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)!);
    private static void Id(DependencyObject control,string id)=>AutomationProperties.SetAutomationId(control,id);
    /// <summary>
    /// Sets the text at once and records the pair, so controls show the current language both at
    /// creation and after RefreshLanguage.
    /// </summary>
    private void Register(Action<string> setter,string key){_localized.Add((setter,key));setter(T(key));}
    private TextBlock Label(string key,double size=13,string color="#365369",bool bold=false)
    {
        TextBlock block=new() { FontSize=size,TextWrapping=TextWrapping.Wrap,Foreground=Brush(color),FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal,Margin=new(0,0,0,6) };
        Register(s=>block.Text=s,key);return block;
    }
    private Button ActionButton(string key,string id,RoutedEventHandler action,bool primary=false)
    {
        Button button=new();Register(s=>button.Content=s,key);Id(button,id);button.Click+=action;
        if(primary){button.Background=Brush("#087E8B");button.Foreground=Brushes.White;button.BorderBrush=Brush("#087E8B");button.FontWeight=FontWeights.SemiBold;}
        // Every button made here starts out governed by the busy state in UpdateState.
        _idleButtons.Add(button);return button;
    }
    private StackPanel Field(string key,FrameworkElement control){StackPanel p=new() { Margin=new(0,0,13,8)};p.Children.Add(Label(key,11,"#365369",false));p.Children.Add(control);return p;}
    private Border Section(string? titleKey,UIElement content)
    {
        StackPanel p=new();if(titleKey!=null)p.Children.Add(Label(titleKey,18,"#193348",true));p.Children.Add(content);
        return new Border { Background=Brushes.White,BorderBrush=Brush("#D7E2EB"),BorderThickness=new(1),CornerRadius=new(9),Padding=new(18),Margin=new(0,0,0,16),Child=p };
    }
    private Border StateCard(string key,TextBlock block,string color){StackPanel p=new();p.Children.Add(Label(key,10,"#5D7386",true));p.Children.Add(block);block.FontSize=12;return new Border { Background=Brush(color),CornerRadius=new(7),Padding=new(12),Margin=new(0,0,7,0),Child=p };}
    private Border ChartPanel(string key,ScientificPlot plot){StackPanel p=new();p.Children.Add(Label(key,14,"#193348",true));p.Children.Add(plot);return new Border { BorderBrush=Brush("#D9E4EC"),BorderThickness=new(1),CornerRadius=new(7),Padding=new(12,12,8,5),Margin=new(0,10,0,10),Child=p };}
    /// <summary>
    /// An item with no string Tag, or no selection, falls back to "tikhonov".
    /// </summary>
    private PlanDraft ReadDraft()=>new() { MinimumD=_minimum.Text,MaximumD=_maximum.Text,GridSize=_grid.Text,Lambda=_lambda.Text,Order=_order.Text,Method=(_methodBox.SelectedItem as ComboBoxItem)?.Tag as string??"tikhonov" };
    /// <summary>
    /// Parsing and validation of the text boxes happen in PlanDraft.TryCreate, using _basis and the
    /// mode name "expert" or "assisted".
    /// </summary>
    private bool TryDraft(out AnalysisPlan plan)=>ReadDraft().TryCreate(_basis,Expert?"expert":"assisted",out plan);
    private void SetEditor(AnalysisPlan plan)
    {
        // _refreshing stops these assignments from firing UpdateState once per box. Callers run
        // UpdateState afterwards themselves.
        var d=PlanDraft.From(plan);_refreshing=true;_minimum.Text=d.MinimumD;_maximum.Text=d.MaximumD;_grid.Text=d.GridSize;_lambda.Text=d.Lambda;_order.Text=d.Order;_methodBox.SelectedIndex=d.Method=="nnls"?1:0;_refreshing=false;
    }
    private void RefreshLanguage()
    {
        // The combo items are not registered, so their labels are reset by hand here.
        foreach((Action<string> set,string key) in _localized)set(T(key));
        ((ComboBoxItem)_modeBox.Items[0]).Content=T("assisted");((ComboBoxItem)_modeBox.Items[1]).Content=T("expert");((ComboBoxItem)_methodBox.Items[0]).Content=T("method-tikhonov");((ComboBoxItem)_methodBox.Items[1]).Content=T("method-nnls");
        // Revision and signal labels, source text and plots contain translated words or
        // culture-formatted numbers, so they are all rebuilt, and UpdateState runs last.
        RefreshRevisionChoices();RefreshSource();RefreshPlots();UpdateState();
    }
    private void UpdateState()
    {
        // A draft counts as applied only if it parses and PlanDraft.ScientificallyEqual matches it
        // against _appliedPlan. Calculate is enabled only in that case.
        bool valid=TryDraft(out var plan);bool applied=valid&&_appliedPlan!=null&&PlanDraft.ScientificallyEqual(plan,_appliedPlan);
        // The + binds tighter than ?:, so an invalid draft shows only the invalid message. A valid
        // one shows the match line followed by its support range.
        _draftState.Text=!valid?T("draft-invalid"):(applied?T("draft-matches"):T("draft-differs"))+"\n"+Support(plan);
        _appliedState.Text=_appliedPlan==null?T("not-applied"):Support(_appliedPlan)+"\n"+MethodName(_appliedPlan);
        // The stored card shows the visible revision's short id, its plan range and whether the
        // project JSON matches the last saved or opened file.
        _storedState.Text=_visible==null?T("not-stored"):Short(_visible.RevisionId)+"\n"+Support(_visible.Request.Plan)+"\n"+T(HasUnsavedRevisions?"not-file-saved":"file-saved");
        // Save needs at least one revision, export needs a visible revision, and calculate needs a
        // matching applied plan and at least one signal. Cancel is enabled only while busy with an
        // uncancelled token.
        foreach(Button b in _idleButtons)b.IsEnabled=!_busy;_saveButton!.IsEnabled=!_busy&&_projectSnapshot.Revisions.Length>0;_exportButton!.IsEnabled=!_busy&&_visible!=null;_calculateButton!.IsEnabled=!_busy&&applied&&_data.Signals.Length>0;_cancelButton!.IsEnabled=_busy&&_calculation is { IsCancellationRequested:false };
        // Draft boxes are editable only in expert mode and when idle. Lambda and order are
        // disabled again when the parsed draft's method is "nnls".
        foreach(TextBox box in new[] { _minimum,_maximum,_grid,_lambda,_order })box.IsEnabled=Expert&&!_busy;_lambda.IsEnabled=Expert&&!_busy&&plan?.Method!="nnls";_order.IsEnabled=Expert&&!_busy&&plan?.Method!="nnls";_methodBox.IsEnabled=!_busy;_modeBox.IsEnabled=!_busy;_revisionBox.IsEnabled=!_busy&&_projectSnapshot.Revisions.Length>0;_signalBox.IsEnabled=!_busy;
        // An "error" status turns the text a dark red; a detail, when present, goes on a second
        // line.
        _status.Text=T(_statusKey)+(string.IsNullOrWhiteSpace(_statusDetail)?"":"\n"+_statusDetail);_status.Foreground=Brush(_statusKey=="error"?"#A33A20":"#365369");
    }
    /// <summary>
    /// The unit word is chosen here rather than through UiText. For 1e-12 to 3e-9 over 96 cells in
    /// English this gives "D 1E-12 — 3E-09 m²/s · 96 cells".
    /// </summary>
    private string Support(AnalysisPlan plan)=>$"D {F(plan.MinimumD)} — {F(plan.MaximumD)} m²/s · {plan.GridSize} {(_language=="en"?"cells":"celdas")}";
    private string MethodName(AnalysisPlan plan)=>plan.Method == "nnls" ? T("method-nnls") : $"Tikhonov · λ {F(plan.Lambda)} · r {plan.RegularizationOrder}";
    /// <summary>
    /// Ids longer than 18 characters keep their first 18 and gain an ellipsis, so a 40-character id
    /// shows as 19 characters.
    /// </summary>
    private static string Short(string value)=>value.Length>18?value[..18]+"…":value;
    /// <summary>
    /// G5 keeps five significant digits in the current culture: 0.000123456 becomes "0.00012346" in
    /// English and "0,00012346" in Spanish.
    /// </summary>
    private string F(double value)=>value.ToString("G5",Culture);
    /// <summary>
    /// Every status change goes through UpdateState, so the enabled states are refreshed at the
    /// same time.
    /// </summary>
    private void SetStatus(string key,string detail=""){_statusKey=key;_statusDetail=detail;UpdateState();}
    /// <summary>
    /// The progress bar and _busy change together; UpdateState then disables the idle controls.
    /// </summary>
    private void SetBusy(bool busy){_busy=busy;_progress.Visibility=busy?Visibility.Visible:Visibility.Collapsed;UpdateState();}
    /// <summary>
    /// Must follow every call that changes the workspace; HasUnsavedRevisions and the revision
    /// picker read only these copies.
    /// </summary>
    private void SyncProject(){_projectSnapshot=_workspace.Project;_currentJson=_workspace.GetProjectJson();}
    private void RefreshSource()
    {
        // A source kind containing "synthetic" in any case gets the synthetic label; any other
        // non-empty data gets the explicit one.
        _sourceKind.Text=_data.Signals.Length==0?"":T(_data.SourceKind.Contains("synthetic",StringComparison.OrdinalIgnoreCase)?"synthetic-data":"explicit-data");
        _sourceState.Text=_data.Signals.Length==0?T("no-data"):$"{T("source")}: {_data.SourceLabel}\n{_data.BValues.Length} {T("row-count")} · {_data.Signals.Length} {T("signal-count")} · b: {_data.BUnit} · I: {_data.SignalUnit}\n{T("provenance")}: {_data.EncodingProvenance}";
    }
    private void RefreshRevisionChoices()
    {
        // The current signal id is kept so the selection can survive rebuilding the list.
        string? selectedSignal=(_signalBox.SelectedItem as SignalChoice)?.Id;
        _refreshing=true;
        // Revisions are listed in reverse array order. Setting ItemsSource and SelectedValue
        // raises SelectionChanged, which _refreshing makes SelectVisibleRevision ignore.
        _revisionBox.ItemsSource=_projectSnapshot.Revisions.Reverse().Select(r=>new RevisionChoice(r.RevisionId,$"{Short(r.RevisionId)} · {r.Request.Plan.Method} · {r.CreatedUtc:yyyy-MM-dd HH:mm} UTC")).ToArray();
        _revisionBox.SelectedValuePath="Id";_revisionBox.SelectedValue=_visible?.RevisionId;
        // Signals come from the visible revision when there is one, and otherwise from the loaded
        // data. A ppm value is added to the label when present.
        var choices=(_visible?.Signals.Select(s=>new SignalChoice(s.Id,s.Ppm==null?s.Id:$"{s.Id} · δ {s.Ppm.Value.ToString("0.####",Culture)} ppm")) ??
             _data.Signals.Select(s=>new SignalChoice(s.Id,s.Ppm==null?s.Id:$"{s.Id} · δ {s.Ppm.Value.ToString("0.####",Culture)} ppm"))).ToArray();
        // The previous signal stays selected if its id still exists; otherwise the first choice is
        // picked, or nothing if the list is empty.
        _signalBox.ItemsSource=choices;_signalBox.SelectedValuePath="Id";_signalBox.SelectedValue=choices.Any(s=>s.Id==selectedSignal)?selectedSignal:choices.FirstOrDefault()?.Id;
        _refreshing=false;
    }
    /// <summary>
    /// Redraws the three plots, the result texts and the observation table for the visible revision
    /// and the selected signal.
    /// </summary>
    private void RefreshPlots()
    {
        string? selected=(_signalBox.SelectedItem as SignalChoice)?.Id;
        // With a visible revision, the plots use the data stored in that revision rather than
        // _data. An unknown selected id falls back to the first signal.
        var source=_visible?.Request.Data??_data;var input=source.Signals.FirstOrDefault(s=>s.Id==selected)??source.Signals.FirstOrDefault();
        // A result exists only when the visible revision has a signal with the same id as the
        // input.
        var result=_visible?.Signals.FirstOrDefault(s=>s.Id==input?.Id);
        _attenuation.Culture=_distribution.Culture=_residual.Culture=Culture;_attenuation.XLabel=_residual.XLabel="b · s/m²";_attenuation.YLabel=T("signed-signal");_residual.YLabel=T("signed-residual");_distribution.XLabel=T("log-axis");_distribution.YLabel=T("amplitude");
        // Without a visible revision both bounds become null.
        _distribution.MinimumX=_visible?.CellEdges.FirstOrDefault();_distribution.MaximumX=_visible?.CellEdges.LastOrDefault();
        _attenuation.EmptyMessage=T("empty-input");_distribution.EmptyMessage=T("empty-result");_residual.EmptyMessage=T("empty-residual");
        var observed=System.Windows.Media.Color.FromRgb(0x28,0x66,0xBA);var model=System.Windows.Media.Color.FromRgb(0x00,0x8A,0x8B);var residual=System.Windows.Media.Color.FromRgb(0xBB,0x66,0x2A);
        // Observed points alone are drawn until a matching result exists; after that, the
        // prediction is drawn over them.
        if(input==null)_attenuation.SetSeries([]);
        else if(result==null)_attenuation.SetSeries([new PlotSeries(T("observed"),source.BValues,input.Values,observed,true)]);
        else _attenuation.SetSeries([new PlotSeries(T("observed"),source.BValues,input.Values,observed,true),new PlotSeries(T("predicted"),source.BValues,result.Prediction,model)]);
        // Without a matching result, the result plots are emptied, the texts fall back to the
        // not-stored and not-validated messages, and the trace is cleared.
        if(_visible==null||result==null){_distribution.SetSeries([]);_residual.SetSeries([]);_statistics.Text=T("not-stored");_storedSupport.Text=T("not-stored");_diagnostics.Text=T("not-validated");_trace.Text="";}
        else
        {
            _distribution.SetSeries([new PlotSeries(T("amplitude"),_visible.DiffusionAxis,result.IntegratedAmplitudes,model)]);_residual.SetSeries([new PlotSeries(T("residual-col"),source.BValues,result.Residual,residual,true)]);
            _storedSupport.Text=T("support-saved")+": "+Support(_visible.Request.Plan)+" · "+MethodName(_visible.Request.Plan);
            // The relative residual is shown as a percentage with three decimals: 0.01234 becomes
            // "1.234 %" in English. A missing mean D shows as a dash.
            _statistics.Text=T(result.NoSignal?"no-signal":result.Converged?"converged":"not-converged")+$"   ·   {T("residual-norm")}: {(result.RelativeResidual*100).ToString("0.000",Culture)} %\n{T("mean-d")}: {(result.MeanD==null?"—":F(result.MeanD.Value)+" m²/s")}   ·   {T(result.BoundaryReview?"boundary-review":"boundary-clear")}";
            _diagnostics.Text=T("noise")+"\n"+T("not-validated")+"\n\n"+string.Join("\n\n",_visible.Diagnostics.Select(d=>$"[{d.Severity}] {d.Code}\n{(_language=="en"?d.MessageEn:d.MessageEs)}"));
            // The trace uses fixed English labels whatever the language. G17 prints the gradient
            // norm with full double precision.
            _trace.Text=$"Revision: {_visible.RevisionId}\nCreated UTC: {_visible.CreatedUtc:O}\nEngine: {_visible.EngineVersion}\nAlgorithm: {_visible.AlgorithmVersion}\nSource SHA256: {_visible.SourceHash}\nPlan SHA256: {_visible.PlanHash}\nScientific SHA256: {_visible.ScientificHash}\nStop: {result.StopReason}\nProjected gradient: {result.ProjectedGradientNorm:G17}";
        }
        RefreshObservationTable(source,input,result);_attenuation.InvalidateVisual();_distribution.InvalidateVisual();_residual.InvalidateVisual();
    }
    private void RefreshObservationTable(ObservationSet source,SignalSeries? input,SignalResult? result)
    {
        // Columns are rebuilt on every refresh so the headers pick up the current language.
        _observations.Columns.Clear();
        _observations.Columns.Add(new DataGridTextColumn { Header=T("row"),Binding=new System.Windows.Data.Binding("Row"),SortMemberPath="Row",Width=115 });
        _observations.Columns.Add(new DataGridTextColumn { Header="b · s/m²",Binding=new System.Windows.Data.Binding("B") { StringFormat="G7" },SortMemberPath="B",Width=new(1,DataGridLengthUnitType.Star)});
        _observations.Columns.Add(new DataGridTextColumn { Header=T("observed"),Binding=new System.Windows.Data.Binding("Observed") { StringFormat="G7" },SortMemberPath="Observed",Width=new(1,DataGridLengthUnitType.Star)});
        _observations.Columns.Add(new DataGridTextColumn { Header=T("predicted"),Binding=new System.Windows.Data.Binding("Prediction") { StringFormat="G7" },SortMemberPath="Prediction",Width=new(1,DataGridLengthUnitType.Star)});
        _observations.Columns.Add(new DataGridTextColumn { Header=T("residual-col"),Binding=new System.Windows.Data.Binding("Residual") { StringFormat="G7" },SortMemberPath="Residual",Width=new(1,DataGridLengthUnitType.Star)});
        // The grid's language is set from the culture name so that the G7 formats use the same
        // decimal separator as the plots.
        _observations.Language=System.Windows.Markup.XmlLanguage.GetLanguage(Culture.Name);
        // Rows are numbered from 1. A value whose index is past the end of its array is left null,
        // so shorter series leave blank cells instead of failing.
        _observations.ItemsSource=input==null?Array.Empty<ObservationRow>():source.BValues.Select((b,i)=>new ObservationRow(i+1,b,i<input.Values.Length?input.Values[i]:null,result!=null&&i<result.Prediction.Length?result.Prediction[i]:null,result!=null&&i<result.Residual.Length?result.Residual[i]:null)).ToArray();
    }
    /// <summary>
    /// The choice records carry an Id for SelectedValuePath and a Label for DisplayMemberPath.
    /// </summary>
    private sealed record RevisionChoice(string Id,string Label);private sealed record SignalChoice(string Id,string Label);private sealed record ObservationRow(int Row,double B,double? Observed,double? Prediction,double? Residual);
    /// <summary>
    /// Asks only when there are unsaved revisions, and the default button is No, so a stray Enter
    /// keeps the current work.
    /// </summary>
    private bool ConfirmReplace()=>!HasUnsavedRevisions || MessageBox.Show(this,T("replace"),"PelbeTor Continuum",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)==MessageBoxResult.Yes;
    /// <summary>
    /// Ignored while busy or if the user declines. A failure in building or validating the demo is
    /// reported instead of thrown.
    /// </summary>
    private void LoadDemo(object sender,RoutedEventArgs e){if(_busy||!ConfirmReplace())return;try{SetInput(DevelopmentExamples.CreateRequest());SetStatus("loaded-demo");}catch(Exception ex){RecoverableError(ex);}}
    private void SetInput(AnalysisRequest request)
    {
        // Validation runs first, so a request with errors throws before any state is cleared.
        ValidateInput(request);
        // A fresh WorkspaceService drops all earlier revisions. _savedJson becomes null and
        // _appliedPlan is cleared, so the user must apply a plan again before calculating.
        _workspace=new();SyncProject();_savedJson=null;_visible=null;_data=request.Data;_basis=request.Plan;_appliedPlan=null;SetEditor(request.Plan);RefreshRevisionChoices();RefreshSource();RefreshPlots();UpdateState();
    }
    /// <summary>
    /// Only diagnostics whose severity is exactly "error" block input. Each is listed by code with
    /// its Spanish and English messages.
    /// </summary>
    private static void ValidateInput(AnalysisRequest request)
    {var errors=ScientificEngine.Validate(request).Where(d=>d.Severity=="error").ToArray();if(errors.Length>0)throw new InvalidDataException(string.Join("\n",errors.Select(d=>$"{d.Code}: {d.MessageEs} / {d.MessageEn}")));}
    private void ApplyPlan(object sender,RoutedEventArgs e)
    {
        // Checks run in order: busy, then no data, then a draft that does not parse, each ending
        // the call before validation.
        if(_busy)return;if(_data.Signals.Length==0){Alert("need-data");return;}if(!TryDraft(out var plan)){Alert("error-numbers");return;}
        // The draft is validated together with the current data before it becomes _appliedPlan; a
        // failure leaves the earlier applied plan in place.
        try{ValidateInput(new AnalysisRequest { Data=_data,Plan=plan });_appliedPlan=plan;SetStatus("applied-ok");}catch(Exception ex){RecoverableError(ex);}
    }
    /// <summary>
    /// The draft must still equal _appliedPlan at click time. The finally block always disposes the
    /// token and clears busy, and closes the window if closing was requested during the run.
    /// </summary>
    private async void Calculate(object sender,RoutedEventArgs e)
    {
        if(_busy)return;if(_appliedPlan==null||!TryDraft(out var plan)||!PlanDraft.ScientificallyEqual(plan,_appliedPlan)){Alert("need-apply");return;}
        _calculation=new();SetBusy(true);SetStatus("working");
        // The await resumes on the UI thread, so the new revision becomes visible and the snapshot
        // is re-synced before the pickers and plots are rebuilt.
        try{var revision=await _workspace.AnalyzeAsync(new AnalysisRequest { Data=_data,Plan=_appliedPlan },_calculation.Token);_visible=revision;SyncProject();RefreshRevisionChoices();RefreshPlots();SetStatus("completed",revision.RevisionId);}
        catch(OperationCanceledException){SetStatus("cancelled");}
        catch(Exception ex){RecoverableError(ex);}
        finally{_calculation.Dispose();_calculation=null;SetBusy(false);if(_closeWhenIdle){_closeWhenIdle=false;Close();}}
    }
    /// <summary>
    /// Only signals the token. Calculate reports "cancelled" if the awaited analysis ends with
    /// OperationCanceledException.
    /// </summary>
    private void CancelCalculation(object sender,RoutedEventArgs e){_calculation?.Cancel();SetStatus("cancelling");}
    private void OpenBrukerBatch(object sender,RoutedEventArgs e)
    {
        if(_busy)return;
        // Opens the batch window as a modal dialog with the current language and mode; nothing it
        // does flows back into this window.
        new BrukerBatchWindow(_language,Expert){Owner=this}.ShowDialog();
    }
    private void SelectVisibleRevision()
    {
        // Ignores selections raised by RefreshRevisionChoices (guarded by _refreshing), selections
        // while busy, and empty selections.
        if(_refreshing||_busy||_revisionBox.SelectedItem is not RevisionChoice choice)return;
        // Single throws unless exactly one revision has the id; that case and any failure in
        // SelectRevision are reported as recoverable errors.
        try{_workspace.SelectRevision(choice.Id);SyncProject();_visible=_projectSnapshot.Revisions.Single(r=>r.RevisionId==choice.Id);RefreshRevisionChoices();RefreshPlots();SetStatus("selected-revision",choice.Id);}
        catch(Exception ex){RecoverableError(ex);}
    }
    private async void ImportInput(object sender,RoutedEventArgs e)
    {
        // The dialog is shown before busy is set; cancelling it leaves the state untouched.
        if(_busy)return;OpenFileDialog dialog=new() { Title=T("import-input"),Filter="JSON (*.json)|*.json",CheckFileExists=true,Multiselect=false };if(dialog.ShowDialog(this)!=true)return;
        SetBusy(true);
        // The request is validated before the replace prompt, so an invalid file never asks to
        // discard work. Declining returns through the finally block, which clears busy.
        try{string json=await ReadBounded(dialog.FileName);var request=JsonSerializer.Deserialize<AnalysisRequest>(json,JsonDefaults.Options)??throw new InvalidDataException("Empty AnalysisRequest.");ValidateInput(request);if(!ConfirmReplace())return;SetInput(request);SetStatus("loaded-input",dialog.FileName);}
        catch(Exception ex){RecoverableError(ex);}finally{SetBusy(false);}
    }
    private async void OpenProject(object sender,RoutedEventArgs e)
    {
        if(_busy)return;OpenFileDialog dialog=new() { Title=T("open-project"),Filter="Continuum JSON (*.json)|*.json",CheckFileExists=true,Multiselect=false };if(dialog.ShowDialog(this)!=true)return;
        SetBusy(true);
        // The project loads into a separate service, so a bad file or a declined prompt leaves the
        // current workspace untouched. An opened project counts as saved. With no matching active
        // revision, data and basis reset to empty and no plan is applied.
        try{string json=await ReadBounded(dialog.FileName);var imported=new WorkspaceService();imported.LoadProjectJson(json);if(!ConfirmReplace())return;_workspace=imported;SyncProject();_savedJson=_currentJson;_visible=_projectSnapshot.Revisions.FirstOrDefault(r=>r.RevisionId==_projectSnapshot.ActiveRevisionId);_data=_visible?.Request.Data??new();_basis=_visible?.Request.Plan??new();_appliedPlan=_visible?.Request.Plan;SetEditor(_basis);RefreshRevisionChoices();RefreshSource();RefreshPlots();SetStatus("opened",dialog.FileName);}
        catch(Exception ex){RecoverableError(ex);}finally{SetBusy(false);}
    }
    private async Task<string> ReadBounded(string path)
    {
        // Empty files and files over the limit are rejected before reading. The decoded text is
        // checked again as UTF-8, since decoding from another encoding can change the size.
        await using FileStream stream=new(path,FileMode.Open,FileAccess.Read,FileShare.Read,8192,useAsync:true);if(stream.Length<=0||stream.Length>MaximumImportBytes)throw new InvalidDataException(T("read-limit"));using StreamReader reader=new(stream,detectEncodingFromByteOrderMarks:true);var value=await reader.ReadToEndAsync();if(System.Text.Encoding.UTF8.GetByteCount(value)>MaximumImportBytes)throw new InvalidDataException(T("read-limit"));return value;
    }
    private async void SaveProject(object sender,RoutedEventArgs e)
    {
        // Returns early when there is nothing to save or no new path was chosen.
        if(_busy||_projectSnapshot.Revisions.Length==0)return;string? path=NewPath("save-project","Continuum JSON (*.json)|*.json",".json","Continuum-project.json");if(path==null)return;
        // The JSON is captured before the background write, and _savedJson is set to exactly that
        // text only after the write succeeds.
        SetBusy(true);try{string json=_workspace.GetProjectJson();await Task.Run(()=>NewFileStore.SaveNew(path,json));_savedJson=json;SetStatus("saved",path);}catch(Exception ex){RecoverableError(ex);}finally{SetBusy(false);}
    }
    private async void ExportReport(object sender,RoutedEventArgs e)
    {
        // The suggested name uses at most the first 12 characters of the revision id, so shorter
        // ids are used whole.
        if(_busy||_visible==null)return;string? path=NewPath("export-report","HTML (*.html)|*.html",".html",$"Continuum-{_language}-{_visible.RevisionId[..Math.Min(12,_visible.RevisionId.Length)]}.html");if(path==null)return;
        // The language is copied to a local before the background work, so the report uses the
        // language chosen at click time.
        SetBusy(true);try{string reportLanguage=_language;string html=await Task.Run(()=>_workspace.ExportHtml(reportLanguage));await Task.Run(()=>NewFileStore.SaveNew(path,html));SetStatus("exported",path);}catch(Exception ex){RecoverableError(ex);}finally{SetBusy(false);}
    }
    /// <summary>
    /// Overwrite prompts are off; an existing file is refused with an alert and null is returned,
    /// so callers only ever write new paths.
    /// </summary>
    private string? NewPath(string title,string filter,string extension,string name)
    {SaveFileDialog dialog=new() { Title=T(title),Filter=filter,DefaultExt=extension,AddExtension=true,FileName=name,OverwritePrompt=false,CheckPathExists=true };if(dialog.ShowDialog(this)!=true)return null;if(File.Exists(dialog.FileName)){Alert("new-path");return null;}return dialog.FileName;}
    /// <summary>
    /// Every alert is informational, with a localized title and text.
    /// </summary>
    private void Alert(string key)=>MessageBox.Show(this,T(key),T("warning"),MessageBoxButton.OK,MessageBoxImage.Information);
    /// <summary>
    /// Messages longer than 1800 characters are cut and marked with an ellipsis, then shown in both
    /// the status bar and a dialog.
    /// </summary>
    private void RecoverableError(Exception exception){string message=exception.Message;if(message.Length>1800)message=message[..1800]+"…";SetStatus("error",message);MessageBox.Show(this,T("error")+"\n\n"+message,"PelbeTor Continuum",MessageBoxButton.OK,MessageBoxImage.Warning);}
    private void OnClosing(object? sender,CancelEventArgs e)
    {
        // Closing is always refused while busy. If a calculation is running and the user agrees,
        // it is cancelled and the window closes once Calculate finishes; other busy work just
        // keeps the window open.
        if(_busy){e.Cancel=true;if(_calculation!=null&&MessageBox.Show(this,T("close-busy"),"PelbeTor Continuum",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)==MessageBoxResult.Yes){_closeWhenIdle=true;_calculation.Cancel();SetStatus("cancelling");}return;}
        // With unsaved revisions, only an explicit Yes lets the window close; the default answer
        // is No.
        if(HasUnsavedRevisions&&MessageBox.Show(this,T("close-dirty"),"PelbeTor Continuum",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes)e.Cancel=true;
    }
}
