/*
 * Provides a WPF window that derives 2D diffusion maps from the batch workspace passed to the
 * constructor, builds its whole layout in code and keeps every visible text bilingual through
 * registered setters. Editing the recipe controls makes RefreshPlan re-read and validate the draft
 * and compare it with the plan frozen by ApplyPlan. Calculate runs only when that draft still
 * equals the applied plan, and it adds a new revision through Execute, which allows one background
 * job at a time. RenderVisible draws the selected revision, target and axis into an SVG and
 * freezes the exact options used, so the report and figure exports match the screen. D-support
 * proposals carry a hash of the source, the selected ramps and the extraction settings, and any
 * later mismatch marks them stale.
 */
using PelbeTor.Continuum.Application;
using PelbeTor.Continuum.Batch;
using PelbeTor.Continuum.Contracts;
using PelbeTor.Continuum.Maps;
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PelbeTor.Continuum.Wpf;

public sealed partial class MapsWindow : Window
{
    /// <summary>
    /// The map workspace starts empty and is filled from the batch project in the constructor. The
    /// source project id and import hash are captured once, at construction.
    /// </summary>
    readonly BatchWorkspaceService _batch; readonly string _sourceProjectId, _sourceImportHash; readonly MapWorkspaceService _maps = new();
    /// <summary>
    /// Each entry pairs a text setter with its Spanish and English strings, so RefreshLanguage can
    /// replay them all after a language switch. Button adds every button it creates to _idle, and
    /// the cancel button is removed again straight after it is created.
    /// </summary>
    MapProjectDocument? _project; readonly List<(Action<string>Set,string Es,string En)> _labels=new(); readonly List<Control> _idle=new();
    /// <summary>
    /// Revision and target lists hold Choice records and show their Label through
    /// DisplayMemberPath.
    /// </summary>
    readonly ComboBox _language=new(){Width=112},_mode=new(){Width=145},_method=new(){Width=135},_revision=new(){MinWidth=260,DisplayMemberPath="Label"},_target=new(){MinWidth=320,DisplayMemberPath="Label"},_axis=new(){Width=165};
    readonly ComboBox _spectrumScale=new(){Width=170},_projectionExport=new(){MinWidth=232};
    readonly TextBox _spectrumLow=new(){Width=100},_spectrumHigh=new(){Width=100},_regionPpm=new(){Width=95,Text="0"},_regionHalf=new(){Width=75,Text="0.04"},_regionSnr=new(){Width=65,Text="5"};
    readonly TextBox _regionSummary=new(){IsReadOnly=true,MaxHeight=225,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
    /// <summary>
    /// The diagnostic plot stays collapsed until a region inspection returns a non-empty SVG.
    /// </summary>
    readonly MapSvgView _regionPlot=new(){MaximumFigureHeight=245,Visibility=Visibility.Collapsed};
    /// <summary>
    /// Base view options, replaced only by the "apply to view only" spectrum button. ViewOptions
    /// copies them with the axis, threshold, target and viewport filled in.
    /// </summary>
    MapViewOptions _spectrumOptions=new();
    /// <summary>
    /// The viewport uses fractions of the full figure. History keeps at most 25 earlier viewports,
    /// dropping the oldest. _zoomBinding is a project|revision|target|axis key, and when
    /// RenderVisible sees it change it resets zoom and history.
    /// </summary>
    readonly ComboBox _zoomAxes=new(){MinWidth=130}; MapViewport _zoom=MapViewport.Full; readonly List<MapViewport> _zoomHistory=[]; string _zoomBinding="";
    /// <summary>
    /// Holds the drag anchor in mapped figure coordinates while the left button is down, and is
    /// null otherwise.
    /// </summary>
    readonly TextBlock _zoomState=Text(); Point? _zoomStart;
    readonly ComboBox _massModel=new(){Width=220},_preprocessingMethod=new(){MinWidth=300,MaxWidth=580};
    readonly Expander _setup=new(){IsExpanded=true}; readonly CheckBox _fitFigure=new(){IsChecked=true,VerticalAlignment=VerticalAlignment.Center}; readonly ListBox _members=new(){Height=136,SelectionMode=SelectionMode.Extended,DisplayMemberPath="Label"};
    /// <summary>
    /// The default D bounds here match the manual cache defaults in _manualMinimumD and
    /// _manualMaximumD.
    /// </summary>
    readonly TextBox _dmin=new(){Width=130,Text="1e-12"},_dmax=new(){Width=130,Text="3e-9"},_grid=new(){Width=65,Text="64"},_lambda=new(){Width=95,Text="1e-4"},_order=new(){Width=60,Text="2"},_ppmMin=new(){Width=95,Text="-0.1"},_ppmMax=new(){Width=95,Text="8.4"},_columns=new(){Width=65,Text="192"},_viscosity=new(){Width=160,Text="0.000584794653074285"};
    readonly TextBox _massProvenance=new(){MinWidth=350,MaxWidth=1000,TextWrapping=TextWrapping.Wrap,MinHeight=42};
    readonly CheckBox _massReviewed=new();
    readonly TextBox _preprocessingProvenance=new(){MinWidth=350,MaxWidth=1000,TextWrapping=TextWrapping.Wrap,MinHeight=42,MaxLength=4000};
    readonly CheckBox _preprocessingReviewed=new();
    /// <summary>
    /// Snapping to 0.01 keeps the slider on the same two-decimal grid that ApplyVisualThreshold
    /// rounds typed values to.
    /// </summary>
    readonly Slider _threshold=new(){Minimum=.01,Maximum=2,Value=.2,SmallChange=.01,LargeChange=.1,TickFrequency=.01,IsSnapToTickEnabled=true,MinWidth=260,MaxWidth=500,Width=360};
    readonly TextBox _thresholdValue=new(){Width=75,Text="0.20"}; readonly TextBlock _planState=Text(),_supportState=Text(),_manualDState=Text(); readonly ListBox _supportRanges=new(){MaxHeight=260,HorizontalContentAlignment=HorizontalAlignment.Stretch};
    readonly TextBlock _identity=Text(),_status=Text(),_viewNotice=Text();
    readonly MapSvgView _view=new(){MinWidth=400,MinHeight=400};
    /// <summary>
    /// Debounce for threshold and wheel-zoom changes: each change restarts the 180 ms interval, and
    /// RenderVisible stops the timer, so a burst of changes gives a single render.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _visualDelay=new(){Interval=TimeSpan.FromMilliseconds(180)};
    readonly ProgressBar _progress=new(){Height=4,Visibility=Visibility.Collapsed};
    /// <summary>
    /// These are nullable because Build assigns them, which happens after field initialisation.
    /// </summary>
    Button? _cancel,_calculate,_save,_report,_figure,_proposeSupport,_useSupport,_manualSupport;
    /// <summary>
    /// Cancellation source for the job Execute is running; it is null whenever no job is active.
    /// </summary>
    CancellationTokenSource? _job;
    /// <summary>
    /// _applied is the plan frozen by ApplyPlan and cloned by Calculate. Each support object
    /// carries the SupportBinding hash that was current when it was produced, and a mismatch later
    /// marks it stale.
    /// </summary>
    MapPlan? _applied; MapSupportProposal? _supportProposal,_automaticSupport; string? _supportProposalBinding,_automaticSupportBinding;
    /// <summary>
    /// Manual D cache: UseAutomaticSupport stores valid D text here, and ReadPlan sends these
    /// values instead of the text boxes while automatic support is active.
    /// </summary>
    double _manualMinimumD=1e-12,_manualMaximumD=3e-9;
    /// <summary>
    /// _saved is the JSON from the last save or open and is compared by IsDirty. _svg is the exact
    /// figure on screen. Both status languages are kept so a language switch can redisplay the
    /// status. _visibleContext freezes the project, options and language of the last successful
    /// render.
    /// </summary>
    string _lang="es",_saved="",_svg="",_statusEs="",_statusEn=""; (MapProjectDocument Project,MapViewOptions Options,string Language)? _visibleContext;
    /// <summary>
    /// _refreshing marks programmatic list and field updates so handlers skip them. _busy is owned
    /// by Execute. _syncThreshold stops the slider and text box from echoing each other.
    /// _renderPending blocks exports while a debounced render is waiting.
    /// </summary>
    bool _refreshing,_busy,_syncThreshold,_closeWhenIdle,_renderPending;

    /// <summary>
    /// Any language value other than "en" yields the Spanish text.
    /// </summary>
    string L(string es,string en)=>_lang=="en"?en:es;
    /// <summary>
    /// Null when there is no project or no revision has the active id.
    /// </summary>
    MapRunRevision? Run=>_project?.Revisions.FirstOrDefault(r=>r.Id==_project.ActiveRevisionId);
    /// <summary>
    /// Empty string when no target is selected, and RenderVisible then draws nothing.
    /// </summary>
    string TargetId=>(_target.SelectedItem as Choice)?.Id??"";

    public MapsWindow(BatchWorkspaceService batch,string language="es",bool expert=false,string[]? selectedIds=null)
    {
        // Any language other than "en" falls back to Spanish.
        _batch=batch;_lang=language=="en"?"en":"es";
        // The map project is created directly from the current batch project, so the first
        // revision list reflects that source.
        BatchProjectDocument source=batch.Project; _sourceProjectId=source.ProjectId; _sourceImportHash=source.ImportHash; _maps.CreateFromBatch(source);_project=_maps.Project;
        Title="PelbeTor Continuum "+typeof(MapsWindow).Assembly.GetName().Version?.ToString(3)+" · DOSY / ZenteTix 2D"; Icon=BrandMark.WindowIcon;
        // Size is capped at 28 px less than the work area; for example, a 1366-pixel-wide work
        // area gives a width of min(1560, 1338) = 1338.
        Width=Math.Min(1560,SystemParameters.WorkArea.Width-28);Height=Math.Min(1020,SystemParameters.WorkArea.Height-28);
        MinWidth=Math.Min(920,SystemParameters.WorkArea.Width-28);MinHeight=Math.Min(620,SystemParameters.WorkArea.Height-28);MaxHeight=SystemParameters.WorkArea.Height;
        // _refreshing stays true while the layout and lists are filled, so guarded handlers treat
        // this setup as programmatic; it is cleared at the end of the defaults below.
        WindowStartupLocation=WindowStartupLocation.CenterScreen; AutomationProperties.SetAutomationId(this,"ContinuumMapsWindow");_refreshing=true;Content=Build();
        // Index 0 is Spanish and index 1 is English, the order the SelectionChanged handler relies
        // on.
        foreach(var item in new(string,string)[]{("Español · ES","English · EN")}){_language.Items.Add(item.Item1);_language.Items.Add(item.Item2);}_language.SelectedIndex=_lang=="en"?1:0;
        // Index 1 means expert, which ReadPlan and UseManualSupport both rely on.
        _mode.Items.Add("Asistido / Assisted");_mode.Items.Add("Experto / Expert");_mode.SelectedIndex=expert?1:0;
        // Method index 1 maps to "nnls" and any other index to "tikhonov". Axis index 1 is the
        // mass axis, and RenderVisible and ViewOptions test that index.
        _method.Items.Add("Tikhonov");_method.Items.Add("NNLS");_method.SelectedIndex=0;_axis.Items.Add("DOSY · D / m² s⁻¹");_axis.Items.Add("ZenteTix · M / Da");_axis.SelectedIndex=0;
        // Index 1 maps to the PPG model in ReadPlan; every other index means PS.
        _massModel.Items.Add("PS · high dilution");_massModel.Items.Add("PPG · high dilution");_massModel.SelectedIndex=0;
        // The item order (originals, constant baseline, affine baseline) must match the index
        // switch in ReadPreprocessing.
        foreach(var option in new[]{("Originales firmados · sin procesado adicional","Signed originals · no additional processing"),("Comparación exploratoria · línea base constante","Exploratory comparison · constant baseline"),("Comparación exploratoria · línea base afín","Exploratory comparison · affine baseline")}){var item=new ComboBoxItem();Register(v=>item.Content=v,option.Item1,option.Item2);_preprocessingMethod.Items.Add(item);}_preprocessingMethod.SelectedIndex=0;
        // The range label prefers acquisition experiment numbers when there are any. With no
        // selectedIds every ramp starts selected; otherwise only the listed ids do.
        foreach(var member in source.Members){var e=member.AcquisitionExperiments.Length>0?member.AcquisitionExperiments:member.Experiments;var text=$"{member.SampleName} · {e.FirstOrDefault()}–{e.LastOrDefault()} · {member.BValues.Length} obs. · p{member.ProcessNumber} · {member.ReferenceDecision.Mode}";var choice=new Choice(member.Id,text);_members.Items.Add(choice);if(selectedIds==null||selectedIds.Contains(member.Id))_members.SelectedItems.Add(choice);}
        // Handlers are attached only after this point, so the default text set here does not
        // revoke any review.
        _massProvenance.Text="PS high-dilution apparent-mass model; +daltail/molecularCalibrationProfile.m; log10((D/1e-9)×η) = -0.5682 log10(M) - 1.775. Conditional transfer, not absolute mass validation.";_refreshing=false;
        _language.SelectionChanged+=(_,_)=>{if(!_refreshing){_lang=_language.SelectedIndex==1?"en":"es";RefreshLanguage();}};
        _revision.SelectionChanged+=(_,_)=>SelectRevision();
        _target.SelectionChanged+=(_,_)=>{if(!_refreshing)RenderVisible();};
        // Every recipe field redraws the plan state when it changes. The ppm and column fields get
        // a second handler below, because those values are also part of the support binding.
        _axis.SelectionChanged+=(_,_)=>{if(!_refreshing)RenderVisible();};foreach(TextBox r in new[]{_dmin,_dmax,_grid,_lambda,_order,_ppmMin,_ppmMax,_columns,_viscosity,_massProvenance})r.TextChanged+=(_,_)=>RefreshPlan();
        foreach(TextBox r in new[]{_ppmMin,_ppmMax,_columns}){r.TextChanged+=(_,_)=>{if(_refreshing)return;InvalidateSupport();RefreshPlan();};}
        // Typing D bounds while automatic support is active switches back to manual, which also
        // selects expert mode.
        foreach(TextBox r in new[]{_dmin,_dmax}){r.TextChanged+=(_,_)=>{if(!_refreshing&&_automaticSupport!=null)UseManualSupport();};}
        _method.SelectionChanged+=(_,_)=>RefreshPlan();_mode.SelectionChanged+=(_,_)=>RefreshPlan();_massReviewed.Checked+=(_,_)=>RefreshPlan();_massReviewed.Unchecked+=(_,_)=>RefreshPlan();
        // Changing the mass model unchecks its review, so a confirmation never carries over to a
        // different model.
        _massModel.SelectionChanged+=(_,_)=>{if(_refreshing)return;_massReviewed.IsChecked=false;RefreshPlan();};
        // Editing the viscosity or the provenance text also revokes the mass review.
        foreach(TextBox r in new[]{_viscosity,_massProvenance})r.TextChanged+=(_,_)=>{if(_refreshing)return;_massReviewed.IsChecked=false;RefreshPlan();};
        // The preprocessing choice is hashed into the support binding through ReadSupportPlan, so
        // any proposal is dropped and the review is revoked.
        _preprocessingMethod.SelectionChanged+=(_,_)=>{if(_refreshing)return;InvalidateSupport();_preprocessingReviewed.IsChecked=false;RefreshPlan();};
        _preprocessingProvenance.TextChanged+=(_,_)=>{if(_refreshing)return;InvalidateSupport();_preprocessingReviewed.IsChecked=false;RefreshPlan();};
        // Toggling the review changes whether ReadPreprocessing succeeds and what it hashes, so
        // existing support proposals are discarded either way.
        _preprocessingReviewed.Checked+=(_,_)=>{if(_refreshing)return;InvalidateSupport();RefreshPlan();};_preprocessingReviewed.Unchecked+=(_,_)=>{if(_refreshing)return;InvalidateSupport();RefreshPlan();};
        _visualDelay.Tick+=(_,_)=>RenderVisible();
        // Ctrl+wheel zooms around the mapped pointer: wheel up scales by 0.75 (zoom in) and wheel
        // down by 4/3. Zoom-axes index 2 locks the δ axis and index 1 locks the D axis. The render
        // is debounced.
        _view.PreviewMouseWheel+=(_,e)=>{if(!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)||_busy||!_view.TryMapPoint(e.GetPosition(_view),out var p))return;e.Handled=true;SetZoom(_zoom.At(p.X,p.Y,e.Delta>0?.75:4.0/3.0,_zoomAxes.SelectedIndex!=2,_zoomAxes.SelectedIndex!=1),true);};
        // A drag starts only on a point that maps inside the figure, and capturing the mouse keeps
        // move and up events arriving outside the view.
        _view.MouseLeftButtonDown+=(_,e)=>{if(!_busy&&_view.TryMapPoint(e.GetPosition(_view),out var p)){_zoomStart=p;_view.CaptureMouse();e.Handled=true;}};
        // A locked axis draws the drag box across its full 0–1 span, so the box shows which axis
        // the drag will change.
        _view.MouseMove+=(_,e)=>{if(_zoomStart is{} s&&_view.TryMapPoint(e.GetPosition(_view),out var p,true)){var left=_zoomAxes.SelectedIndex==2?0:Math.Min(s.X,p.X);var right=_zoomAxes.SelectedIndex==2?1:Math.Max(s.X,p.X);var top=_zoomAxes.SelectedIndex==1?0:Math.Min(s.Y,p.Y);var bottom=_zoomAxes.SelectedIndex==1?1:Math.Max(s.Y,p.Y);_view.SetDragBox(new Rect(left,top,right-left,bottom-top));}};
        _view.LostMouseCapture+=(_,_)=>{_zoomStart=null;_view.SetDragBox(null);};
        // Drag fractions are relative to the current viewport. From full view, dragging x 0.2→0.6
        // gives 0.2–0.6; a second drag from 0.5→1 inside that gives 0.2+0.5×0.4 = 0.4 to 0.6.
        // Results narrower than 1/64 (0.015625) on either axis are ignored, so a plain click never
        // zooms.
        _view.MouseLeftButtonUp+=(_,e)=>{var start=_zoomStart;_zoomStart=null;if(_view.IsMouseCaptured)_view.ReleaseMouseCapture();if(!_busy&&start!=null&&_view.TryMapPoint(e.GetPosition(_view),out var end,true)){var w=_zoom.Right-_zoom.Left;var h=_zoom.Bottom-_zoom.Top;var xControl=_zoomAxes.SelectedIndex!=2;var yControl=_zoomAxes.SelectedIndex!=1;var next=new MapViewport(xControl?_zoom.Left+Math.Min(start.Value.X,end.X)*w:_zoom.Left,yControl?_zoom.Top+Math.Min(start.Value.Y,end.Y)*h:_zoom.Top,xControl?_zoom.Left+Math.Max(start.Value.X,end.X)*w:_zoom.Right,yControl?_zoom.Top+Math.Max(start.Value.Y,end.Y)*h:_zoom.Bottom);if(next.Right-next.Left>=0.015625&&next.Bottom-next.Top>=0.015625){SetZoom(next);e.Handled=true;}}};
        // The slider writes its value into the text box with two invariant decimals under
        // _syncThreshold. The render is debounced, and the pending flag disables exports until the
        // redraw runs.
        _threshold.ValueChanged+=(_,_)=>{if(_syncThreshold)return;_syncThreshold=true;_thresholdValue.Text=_threshold.Value.ToString("0.00",System.Globalization.CultureInfo.InvariantCulture);_syncThreshold=false;if(!_refreshing){_renderPending=true;_viewNotice.Text=L("Actualizando sólo el umbral visual…","Updating visual threshold only…");_visualDelay.Stop();_visualDelay.Start();RefreshEnabled();}};
        // Typed thresholds take effect only on focus loss or Enter, never on each keystroke.
        _thresholdValue.LostFocus+=(_,_)=>ApplyVisualThreshold();
        _thresholdValue.KeyDown+=(_,e)=>{if(e.Key==Key.Enter){ApplyVisualThreshold();e.Handled=true;}};
        // Changing the ramp selection invalidates support, since the selected ids are part of the
        // binding. The final RefreshLanguage also fills the plan state, the revision list and the
        // first render.
        _members.SelectionChanged+=(_,_)=>{if(_refreshing)return;InvalidateSupport();RefreshPlan();};_fitFigure.Checked+=(_,_)=>RefreshFit();_fitFigure.Unchecked+=(_,_)=>RefreshFit();SizeChanged+=(_,_)=>RefreshFit();Closing+=OnClosing;RefreshLanguage();
        // The wording depends on whether the batch still has raw import data attached, which
        // proposing support also requires.
        if(!_batch.HasRawImport)Status("Puede abrir mapas guardados sin recalcular. Para calcular nuevos mapas, cierre esta ventana y vuelva a adjuntar exactamente la misma copia Bruker en el lote; no se sustituyen sus referencias ni resultados.","Stored maps can be opened without recalculation. For new maps, close this window and reattach the exact same Bruker copy in the batch; its references and results are not replaced.");
        else Status("Preparado: aplica una receta y calcula una revisión 2D nueva. Las referencias y resultados del lote fuente no cambian.","Ready: apply a recipe and calculate a new 2D revision. Source-batch references and results do not change.");
    }
    /// <summary>
    /// The DockPanel fills with its last child, so the scroll viewer is added after the header and
    /// status bar and takes the remaining space. In the header, the title label is added last and
    /// fills between the mark and the selectors.
    /// </summary>
    UIElement Build(){var root=new DockPanel{Margin=new Thickness(16)};var top=new DockPanel{};DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);var mark=BrandMark.Create(34,new Thickness(0,0,10,0));DockPanel.SetDock(mark,Dock.Left);top.Children.Add(mark);var choices=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right};DockPanel.SetDock(choices,Dock.Right);choices.Children.Add(_language);choices.Children.Add(_mode);top.Children.Add(choices);top.Children.Add(Label("DOSY / ZenteTix · mapas 2D","DOSY / ZenteTix · 2D maps",25,true));var status=new Border{Background=Brush("#E5F3F0"),Padding=new Thickness(9),Child=_status,Margin=new Thickness(0,8,0,0)};DockPanel.SetDock(status,Dock.Bottom);root.Children.Add(status);var scroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,CanContentScroll=false};root.Children.Add(scroll);var n=new StackPanel();scroll.Content=n;n.Children.Add(Label("Desarrollo local. Inversión 2D por columnas ppm de la copia original firmada. Las revisiones 1D, referencias y aplicaciones anteriores quedan intactas. Ruido, identidad y validez experimental no se deducen del ajuste.","Local development. 2D inversion over ppm columns from the signed original copy. Previous 1D revisions, references and applications remain intact. Noise, identity and experimental validity are not established by a fit.",12,false));
        var actions=new WrapPanel{Margin=new Thickness(0,8,0,8)};actions.Children.Add(Button("Abrir archivo de mapas…","Open map archive…","OpenContinuumMapArchive",Open));_save=Button("Guardar copia nueva…","Save new copy…","SaveContinuumMapArchive",Save);actions.Children.Add(_save);_report=Button("Informe de la vista…","Visible-view report…","ExportContinuumMapReport",ExportReport);actions.Children.Add(_report);
        // The item order (global, signal, mass, number) must match the index switch in
        // FrozenExportOptions.
        foreach(var c in new(string,string)[]{("Sólo global","Global only"),("Global + componentes de señal","Global + signal components"),("+ hipótesis de respuesta másica","+ mass-response hypothesis"),("+ hipótesis de respuesta de número","+ number-response hypothesis")}){var item=new ComboBoxItem();Register(v=>item.Content=v,c.Item1,c.Item2);_projectionExport.Items.Add(item);}_projectionExport.SelectedIndex=0;Id(_projectionExport,"MapProjectionExport");
        actions.Children.Add(Field("Contenido del informe ZenteTix","ZenteTix report content",_projectionExport));_figure=Button("Figura SVG exacta…","Exact SVG figure…","ExportContinuumMapSvg",ExportFigure);actions.Children.Add(_figure);n.Children.Add(actions);
        var setup=new StackPanel();setup.Children.Add(Label("Rampas de origen · Ctrl / Mayús para selección múltiple","Source ramps · Ctrl / Shift for multiple selection",14,true));setup.Children.Add(_members);
        // "Selected sample only" expands the first selected ramp to every ramp of the same sample;
        // see SelectSample.
        var selectionActions=new WrapPanel();selectionActions.Children.Add(Button("Marcar todas","Select all","SelectAllMapMembers",(_,_)=>_members.SelectAll()));selectionActions.Children.Add(Button("Sólo muestra seleccionada","Selected sample only","SelectMapSample",(_,_)=>SelectSample()));setup.Children.Add(selectionActions);
        setup.Children.Add(Label("Receta del PRÓXIMO cálculo · D medido antes de TTMS/temperatura","NEXT-calculation recipe · measured D before TTMS/temperature",14,true));setup.Children.Add(Label("Soporte D por rampa: propuesta desde los b originales y regresiones de varias señales, no sólo TTMS. Proponer no invierte, aplica ni modifica un mapa guardado. Soporte y regresión no son aceptación de componentes, ruido o colas.","Per-ramp D support: proposal from original b values and multi-signal regressions, not TTMS alone. Proposing does not invert, apply or change a saved map. Support and regression do not establish components, noise or complete tails.",12,false));
        // Proposing only estimates support. Using automatic copies the current proposal into the
        // draft, and manual clears it and switches to expert mode.
        var supportActions=new WrapPanel();_proposeSupport=Button("Proponer soporte D · rampas marcadas","Propose D support · checked ramps","ProposeMapDSupport",ProposeSupport);supportActions.Children.Add(_proposeSupport);_useSupport=Button("Usar automático por rampa · borrador","Use automatic per-ramp support · draft","UseAutomaticMapDSupport",(_,_)=>UseAutomaticSupport());supportActions.Children.Add(_useSupport);_manualSupport=Button("Editar rango manual","Edit manual range","UseManualMapDSupport",(_,_)=>UseManualSupport());supportActions.Children.Add(_manualSupport);setup.Children.Add(supportActions);setup.Children.Add(_supportState);setup.Children.Add(_supportRanges);setup.Children.Add(_manualDState);
        var plan=new WrapPanel();plan.Children.Add(Field("Método","Method",_method));plan.Children.Add(Field("D mín. / m² s⁻¹","D min / m² s⁻¹",_dmin));plan.Children.Add(Field("D máx. / m² s⁻¹","D max / m² s⁻¹",_dmax));plan.Children.Add(Field("Celdas D","D cells",_grid));plan.Children.Add(Field("λ","λ",_lambda));plan.Children.Add(Field("Orden L","Order L",_order));plan.Children.Add(Field("δ mín. / ppm","δ min / ppm",_ppmMin));plan.Children.Add(Field("δ máx. / ppm","δ max / ppm",_ppmMax));plan.Children.Add(Field("Columnas ppm","ppm columns",_columns));setup.Children.Add(plan);
        var preprocessing=new Expander{IsExpanded=false};Register(v=>preprocessing.Header=v,"Línea base · comparación exploratoria, no adoptada automáticamente","Baseline · exploratory comparison, not automatically adopted");var preprocessingSetup=new StackPanel();preprocessing.Content=preprocessingSetup;preprocessingSetup.Children.Add(Label("Opcional y no validado como mejora de KK2. Resta una línea base espectral firmada antes de invertir, estimada sólo en δ [−2,2; −1,0] y [8,8; 10,2] ppm de cada espectro original. La fase no cambia; no se reaplican PHC0/PHC1. Se conservan entradas originales y procesadas en una revisión nueva, sin cambiar referencias, TTMS ni temperatura. No es un modelo de ruido ni aceptación experimental; no se recorta el signo.","Optional and not validated as an improvement for KK2. Subtract a signed spectral baseline before inversion, estimated only from δ [−2.2; −1.0] and [8.8; 10.2] ppm in each original spectrum. Phase is unchanged; PHC0/PHC1 are not reapplied. Original and processed inputs are retained in a new revision without changing references, TTMS or temperature. This is not a noise model or experimental acceptance; signs are not clipped.",12,false));preprocessingSetup.Children.Add(Field("Entradas del próximo cálculo","Inputs for the next calculation",_preprocessingMethod));preprocessingSetup.Children.Add(Field("Procedencia y revisión de anclas · mínimo 20 caracteres","Provenance and anchor review · at least 20 characters",_preprocessingProvenance));_preprocessingReviewed.Content=Label("He revisado ambas regiones en estos espectros y sus límites. Autorizo sólo una comparación exploratoria nueva; no acepto automáticamente una mejora ni modifico resultados previos.","I reviewed both regions in these spectra and their limits. I authorize a new exploratory comparison only; I do not automatically accept an improvement or change previous results.",12,false);preprocessingSetup.Children.Add(_preprocessingReviewed);setup.Children.Add(preprocessing);
        var mass=new Expander{IsExpanded=false};Register(v=>mass.Header=v,"ZenteTix · modelo aparente PS/PPG y confirmación explícita","ZenteTix · apparent PS/PPG model and explicit review");var massSetup=new StackPanel();mass.Content=massSetup;massSetup.Children.Add(Field("Modelo declarado · alta dilución","Declared model · high dilution",_massModel));massSetup.Children.Add(Label("Alta dilución: log₁₀[(D/10⁻⁹)η] = a log₁₀(M)+c. PS: a=−0,5682; c=−1,775. PPG: a=−0,546; c=−1,8882. D es el eje corregido; η en Pa·s. Cambiar modelo retira la confirmación: revise también su procedencia. No valida masas absolutas de resinas ramificadas ni da Mn/Mw/PDI. No se convierte TTMS a masa de polímero.","High dilution: log₁₀[(D/10⁻⁹)η] = a log₁₀(M)+c. PS: a=−0.5682; c=−1.775. PPG: a=−0.546; c=−1.8882. D is the corrected axis; η is in Pa·s. Changing model revokes review: check its provenance too. Does not validate absolute branched-resin masses or produce Mn/Mw/PDI. TTMS is not converted to polymer mass.",12,false));massSetup.Children.Add(Field("Viscosidad declarada / Pa·s","Declared viscosity / Pa·s",_viscosity));massSetup.Children.Add(Field("Procedencia y límites del modelo","Model provenance and limits",_massProvenance));Register(v=>_massReviewed.Content=v,"He revisado este modelo, su viscosidad y su transferencia condicionada a la muestra. Usar sólo masa aparente.","I reviewed this model, viscosity and conditional transfer to the sample. Use apparent mass only.");massSetup.Children.Add(_massReviewed);setup.Children.Add(mass);
        // The cancel button is removed from _idle right after Button adds it. Clicking it with no
        // job running does nothing, because _job is null then.
        var draft=new WrapPanel();draft.Children.Add(Button("Aplicar receta al próximo mapa","Apply recipe to next map","ApplyMapPlan",(_,_)=>ApplyPlan()));_calculate=Button("Calcular mapas · revisión nueva","Calculate maps · new revision","CalculateContinuumMaps",Calculate,true);draft.Children.Add(_calculate);_cancel=Button("Cancelar","Cancel","CancelContinuumMaps",(_,_)=>_job?.Cancel());_idle.Remove(_cancel);draft.Children.Add(_cancel);setup.Children.Add(draft);setup.Children.Add(_planState);setup.Children.Add(_progress);
        _setup.Content=setup;Register(v=>_setup.Header=v,"01 · Origen y receta del próximo cálculo · desplegar para editar","01 · Source and next-calculation recipe · expand to edit");n.Children.Add(Card(_setup));
        var view=new StackPanel();var visible=new WrapPanel();visible.Children.Add(Field("Revisión visible archivada","Visible archived revision",_revision));visible.Children.Add(Field("Promedio o rampa","Average or ramp",_target));visible.Children.Add(Field("Eje","Axis",_axis));Register(v=>_fitFigure.Content=v,"Ajustar figura completa a pantalla","Fit complete figure to screen");visible.Children.Add(_fitFigure);view.Children.Add(visible);
        // Index order auto, full, manual is read by the spectrum "apply to view only" button.
        foreach(var s in new(string,string)[]{("Automática · detalle","Auto · detail"),("Completa","Full"),("Manual","Manual")}){var choice=new ComboBoxItem();Register(v=>choice.Content=v,s.Item1,s.Item2);_spectrumScale.Items.Add(choice);}_spectrumScale.SelectedIndex=0;
        // Manual mode needs two finite numbers with high > low and a finite difference; -1e308 to
        // 1e308 is rejected because the difference overflows to infinity. The other modes send
        // null limits. Only the view is redrawn.
        var spectrum=new WrapPanel();spectrum.Children.Add(Field("Y del espectro","Spectrum Y",_spectrumScale));spectrum.Children.Add(Field("Y mín. manual","Manual Y min.",_spectrumLow));spectrum.Children.Add(Field("Y máx. manual","Manual Y max.",_spectrumHigh));spectrum.Children.Add(Button("Aplicar sólo a la vista","Apply to view only","ApplySpectrumScale",(_,_)=>{try{var scale=_spectrumScale.SelectedIndex==1?"full":_spectrumScale.SelectedIndex==2?"manual":"auto";double? low=scale=="manual"?Number(_spectrumLow):null,high=scale=="manual"?Number(_spectrumHigh):null;if(scale=="manual"&&(!(high>low)||!double.IsFinite(high.Value-low.Value)))throw new InvalidDataException(L("Y mínima debe ser menor que Y máxima.","Y minimum must be below Y maximum."));_spectrumOptions=new(){SpectrumScale=scale,SpectrumLow=low,SpectrumHigh=high};RenderVisible();}catch(Exception exception){Error(exception);}}));view.Children.Add(spectrum);
        var signal=new WrapPanel();signal.Children.Add(Field("Centro / ppm","Centre / ppm",_regionPpm));signal.Children.Add(Field("± ppm","± ppm",_regionHalf));signal.Children.Add(Field("S/R mín. (5–100)","Min. S/N (5–100)",_regionSnr));signal.Children.Add(Button("Comparar ajuste por S/R · rampa","Compare S/N fit · ramp","InspectSignedRegion",(_,_)=>{
            // The plot is hidden before the inspection so a failure cannot leave an old figure
            // visible. Expected input or state errors are written into the summary box instead of
            // opening a dialog.
            try{_regionPlot.Visibility=Visibility.Collapsed;var diagnostic=SignedRegionDiagnostic.Inspect(_batch,Run??throw new InvalidDataException(L("Abra una revisión de mapa.","Open a map revision.")),TargetId,_lang,Number(_regionPpm),Number(_regionHalf),Number(_regionSnr));_regionSummary.Text=diagnostic.Summary;_regionPlot.SetSvg(diagnostic.Svg);if(diagnostic.Svg.Length>0)_regionPlot.Visibility=Visibility.Visible;}
            catch(Exception exception)when(exception is InvalidOperationException or ArgumentException or InvalidDataException){_regionSummary.Text=exception.Message;}}));
        // Editing any region input clears the summary, and the handler below then collapses the
        // plot, so an old diagnostic never sits next to new inputs.
        foreach(var r in new[]{_regionPpm,_regionHalf,_regionSnr})r.TextChanged+=(_,_)=>_regionSummary.Clear();
        // RenderVisible also clears the summary, so changing revision, target or zoom hides the
        // diagnostic plot as well.
        _regionSummary.TextChanged+=(_,_)=>{if(_regionSummary.Text.Length==0)_regionPlot.Visibility=Visibility.Collapsed;};
        view.Children.Add(signal);view.Children.Add(_regionPlot);view.Children.Add(_regionSummary);
        // Index 0 controls both axes, 1 only δ and 2 only D or mass, matching the checks in the
        // zoom and drag handlers.
        var zoom=new WrapPanel();foreach(var c in new(string,string)[]{("Ambos ejes","Both axes"),("Sólo δ / ppm","δ / ppm only"),("Sólo D / masa","D / mass only")}){var item=new ComboBoxItem();Register(v=>item.Content=v,c.Item1,c.Item2);_zoomAxes.Items.Add(item);}_zoomAxes.SelectedIndex=0;
        // Buttons zoom around the centre (0.5, 0.5): in by 0.67 and out by its reciprocal, so one
        // in and one out return to the same span.
        zoom.Children.Add(Field("Ejes del zoom","Zoom axes",_zoomAxes));zoom.Children.Add(Button("Acercar +","Zoom in +","MapZoomIn",(_,_)=>SetZoom(_zoom.At(.5,.5,.67,_zoomAxes.SelectedIndex!=2,_zoomAxes.SelectedIndex!=1))));zoom.Children.Add(Button("Alejar −","Zoom out −","MapZoomOut",(_,_)=>SetZoom(_zoom.At(.5,.5,1/.67,_zoomAxes.SelectedIndex!=2,_zoomAxes.SelectedIndex!=1))));
        // Each arrow pans by ±0.22 on one axis through MapViewport.Pan, with automation ids
        // MapPanLeft, MapPanRight, MapPanUp and MapPanDown.
        foreach(var pan in new[]{("←",-.22,0d,"Left"),("→",.22,0d,"Right"),("↑",0d,-.22,"Up"),("↓",0d,.22,"Down")})zoom.Children.Add(Button(pan.Item1,pan.Item1,"MapPan"+pan.Item4,(_,_)=>SetZoom(_zoom.Pan(pan.Item2,pan.Item3))));
        // Undo restores the last stored viewport without pushing the current one. Full view goes
        // through SetZoom, so it is recorded and can itself be undone.
        zoom.Children.Add(Button("Deshacer zoom","Undo zoom","MapZoomUndo",(_,_)=>{if(_zoomHistory.Count>0){_zoom=_zoomHistory[^1];_zoomHistory.RemoveAt(_zoomHistory.Count-1);RenderVisible();}}));zoom.Children.Add(Button("Vista completa","Full view","MapZoomReset",(_,_)=>SetZoom(MapViewport.Full)));
        view.Children.Add(zoom);view.Children.Add(Label("Ctrl + rueda sobre el mapa: zoom en el cursor. Arrastre para encuadrar. Las proyecciones siguen los ejes, sin recalcular ni normalizar de nuevo.","Ctrl + wheel on map: zoom at pointer. Drag to frame a region. Projections follow axes without inversion or renormalization.",12,false));view.Children.Add(_zoomState);
        var controls=new WrapPanel();controls.Children.Add(Field("Umbral visual fino · 0,01–2 %","Fine visual threshold · 0.01–2%",_threshold));controls.Children.Add(Field("%","%",_thresholdValue));view.Children.Add(controls);view.Children.Add(Label("Sólo visibilidad: no modifica la matriz, las proyecciones, el soporte, el factor TTMS ni la revisión. La figura exportada es la vista archivada elegida, no una nueva inversión.","Visibility only: does not change the matrix, projections, support, TTMS factor or revision. Export uses the selected archived view, not a new inversion.",12,false));view.Children.Add(_identity);view.Children.Add(_viewNotice);view.Children.Add(_view);
        // Automation ids give the controls stable names for UI automation, independent of the
        // displayed language.
        n.Children.Add(Card(view));Id(_language,"MapsLanguageSelector");Id(_mode,"MapsModeSelector");Id(_members,"MapsSourceMembers");Id(_method,"MapsAlgorithm");Id(_dmin,"MapsMinimumD");Id(_dmax,"MapsMaximumD");Id(_grid,"MapsGridSize");Id(_lambda,"MapsLambda");Id(_order,"MapsRegularizationOrder");Id(_ppmMin,"MapsMinimumPpm");Id(_ppmMax,"MapsMaximumPpm");Id(_columns,"MapsPpmColumns");Id(_massReviewed,"MapsMassReviewed");Id(_massModel,"MapsMassModel");Id(_viscosity,"MapsViscosity");Id(_massProvenance,"MapsMassProvenance");Id(_preprocessingMethod,"MapsPreprocessingMethod");Id(_preprocessingReviewed,"MapsPreprocessingReviewed");Id(_preprocessingProvenance,"MapsPreprocessingProvenance");Id(preprocessing,"MapsPreprocessingExpander");Id(_revision,"MapsVisibleRevision");Id(_target,"MapsVisibleTarget");Id(_axis,"MapsAxis");Id(_threshold,"MapsVisualThreshold");Id(_thresholdValue,"MapsVisualThresholdPercent");Id(_planState,"MapsPlanState");Id(_status,"MapsOperationStatus");Id(_identity,"MapsVisibleIdentity");Id(_view,"MapsExactSharedSvg");Id(_setup,"MapsSourcePlanExpander");Id(_fitFigure,"MapsFitCompleteFigure");Id(_supportState,"MapsDSupportState");Id(_supportRanges,"MapsDSupportRanges");Id(_manualDState,"MapsManualDSupportState");return root;}
    /// <summary>
    /// Register applies the current language at once and keeps the setter, so later switches need
    /// no per-control code.
    /// </summary>
    static TextBlock Text()=>new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,5,0,5)};TextBlock Label(string es,string en,double size=13,bool bold=false){var t=Text();t.FontSize=size;t.FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal;Register(v=>t.Text=v,es,en);return t;}void Register(Action<string>set,string es,string en){_labels.Add((set,es,en));set(L(es,en));}
    static Brush Brush(string s)=>(Brush)new BrushConverter().ConvertFromString(s);static void Id(DependencyObject c,string id)=>AutomationProperties.SetAutomationId(c,id);
    /// <summary>
    /// Each button is registered for translation and listed in _idle. Primary buttons get the
    /// filled teal style.
    /// </summary>
    Button Button(string es,string en,string id,RoutedEventHandler action,bool primary=false){var b=new Button{Margin=new Thickness(0,4,8,4),Padding=new Thickness(12,8,12,8)};Register(v=>b.Content=v,es,en);Id(b,id);b.Click+=action;if(primary){b.Background=Brush("#00867E");b.Foreground=Brushes.White;}_idle.Add(b);return b;}
    UIElement Field(string es,string en,UIElement input){var p=new StackPanel{Margin=new Thickness(0,0,12,5)};p.Children.Add(Label(es,en,11,false));p.Children.Add(input);return p;}
    static UIElement Card(UIElement content)=>new Border{Child=content,Background=Brushes.White,BorderBrush=Brush("#D5E3EA"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(10),Padding=new Thickness(15),Margin=new Thickness(0,8,0,8)};
    /// <summary>
    /// Both texts are stored so RefreshLanguage can show the latest status in the new language.
    /// </summary>
    void Status(string es,string en){_statusEs=es;_statusEn=en;_status.Text=L(es,en);}
    /// <summary>
    /// After relabelling, the plan state, revision labels, figure and enabled states are rebuilt,
    /// because those texts are composed at run time rather than registered.
    /// </summary>
    void RefreshLanguage(){foreach(var item in _labels)item.Set(L(item.Es,item.En));_status.Text=L(_statusEs,_statusEn);RefreshPlan();RefreshRevisions();RenderVisible();RefreshEnabled();}
    /// <summary>
    /// Commas become dots and parsing uses the invariant culture, so "0,5" reads as 0.5, while
    /// "1,000.5" becomes "1.000.5" and is rejected. NaN, infinities and blank input throw.
    /// </summary>
    static double Number(TextBox box)=>double.TryParse(box.Text.Trim().Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out var v)&&double.IsFinite(v)?v:throw new InvalidDataException("Finite numerical input required.");
    /// <summary>
    /// Accepts whole values within the int range only: "64.0" gives 64, and "64.5" or "3e10" throw.
    /// </summary>
    static int Integer(TextBox box){var v=Number(box);return v==Math.Truncate(v)&&v>=int.MinValue&&v<=int.MaxValue?(int)v:throw new InvalidDataException("Integer input required.");}
    /// <summary>
    /// Index 0 means unprocessed originals (null). Indexes 1 and 2 build baseline plans, which must
    /// be reviewed and carry at least 20 trimmed provenance characters. Any other index throws.
    /// </summary>
    MapInputProcessingPlan? ReadPreprocessing(){MapInputProcessingPlan? result=_preprocessingMethod.SelectedIndex switch{0=>null,1=>new()
    {
        Method="signed-constant-outer-anchors-v1",Reviewed=_preprocessingReviewed.IsChecked==true,Provenance=_preprocessingProvenance.Text.Trim()
    },2=>new()
    {
        Method="signed-affine-outer-anchors-v1",Reviewed=_preprocessingReviewed.IsChecked==true,Provenance=_preprocessingProvenance.Text.Trim()
    },_=>throw new InvalidDataException(L("Seleccione las entradas originales o un método de comparación exploratoria conocido.","Select original inputs or a known exploratory comparison method."))};if(result!=null&&(!result.Reviewed||result.Provenance.Length<20))throw new InvalidDataException(L("Confirme la revisión de ambas anclas y documente al menos 20 caracteres de procedencia. Comparación exploratoria; no se acepta una mejora automáticamente.","Acknowledge both reviewed anchors and document at least 20 provenance characters. Exploratory comparison; an improvement is not automatically accepted."));return result;}
    /// <summary>
    /// Reads only the fields that shape the extracted columns (ppm range, column count and
    /// preprocessing), which are the inputs support proposals depend on.
    /// </summary>
    MapPlan ReadSupportPlan(){var result=new MapPlan{MinimumPpm=Number(_ppmMin),MaximumPpm=Number(_ppmMax),Columns=Integer(_columns),Preprocessing=ReadPreprocessing()};MapProjectCodec.ValidatePlan(result);return result;}
    string[] SelectedMemberIds()=>_members.SelectedItems.Cast<Choice>().Select(c=>c.Id).ToArray();
    /// <summary>
    /// Hashes the batch project and import identity, the selected ramp ids and the extraction plan.
    /// An unreadable draft returns null, which never equals a stored binding, so the proposal then
    /// counts as stale.
    /// </summary>
    string? SupportBinding(){try{var project=_batch.Project;var plan=ReadSupportPlan();return BatchJson.Hash(new{project.ProjectId,project.DocumentHash,project.ImportHash,SourceMemberIds=SelectedMemberIds(),plan.MinimumPpm,plan.MaximumPpm,plan.Columns,plan.Preprocessing});}catch(Exception exception)when(exception is InvalidDataException or InvalidOperationException or FormatException or OverflowException or ArgumentException){return null;}}
    /// <summary>
    /// A proposal is current only when its stored binding equals the hash recomputed from the
    /// present source, selection and extraction.
    /// </summary>
    bool ProposalCurrent()=>_supportProposal!=null&&_supportProposalBinding!=null&&_supportProposalBinding==SupportBinding();
    bool AutomaticSupportCurrent()=>_automaticSupport!=null&&_automaticSupportBinding!=null&&_automaticSupportBinding==SupportBinding();
    /// <summary>
    /// Clears both the proposal and the automatic copy together with their bindings.
    /// </summary>
    void InvalidateSupport(){_supportProposal=null;_supportProposalBinding=null;_automaticSupport=null;_automaticSupportBinding=null;}
    async void ProposeSupport(object? sender,RoutedEventArgs e)
    {
        // Refuses to start while another job is running.
        if(_busy)return;
        try
        {
            // Needs raw import data and at least one checked ramp.
            if(!_batch.HasRawImport||_members.SelectedItems.Count==0)throw new InvalidDataException(L("Adjunte la copia Bruker y marque rampas antes de proponer D; no hace falta aceptar otro TTMS.","Attach the Bruker copy and check ramps before proposing D; no new TTMS acceptance is required."));
            // The seed plan, ids and binding are captured before any await, so the proposal is
            // computed for exactly these inputs.
            var seed=ReadSupportPlan();var ids=SelectedMemberIds();var binding=SupportBinding()??throw new InvalidDataException(L("Revise la extracción antes de proponer D.","Review extraction before proposing D."));
            // Earlier support is discarded before the run, so a failed or cancelled proposal
            // leaves none behind.
            InvalidateSupport();RefreshPlan();Status("Estimando soporte D sin invertir ni cambiar referencias/resultados…","Estimating D support without inversion or reference/result changes…");
            // The advisor runs on the thread pool. Afterwards the binding is recomputed, and if
            // the user changed the source, selection or extraction meanwhile the result is thrown
            // away. Otherwise a clone is stored with the captured binding.
            await Execute(async ct=>{var proposal=await Task.Run(()=>MapDSupportAdvisor.Propose(_batch,seed,ids,ct),ct);if(binding!=SupportBinding())throw new InvalidOperationException(L("La fuente, selección o extracción cambió: la propuesta no se ha usado. Vuelva a proponer.","Source, selection or extraction changed: the proposal was not used. Propose again."));_supportProposal=BatchJson.Clone(proposal);_supportProposalBinding=binding;RefreshPlan();Status("Propuesta preparada por rampa, no aplicada. Revise sus límites y avisos antes de usar automático o editar manualmente.","Per-ramp proposal prepared, not applied. Review bounds and warnings before using automatic support or editing manually.");});
        }catch(Exception exception){Error(exception);}
    }
    /// <summary>
    /// Needs a current proposal with at least one range in the "proposed" state. The D text is
    /// cached only when 0 &lt; min &lt; max, and unparsable text keeps the old cache. The proposal
    /// is cloned into the draft with the same binding.
    /// </summary>
    void UseAutomaticSupport(){try{if(!ProposalCurrent()||!_supportProposal!.Ranges.Any(r=>r.Status=="proposed"))throw new InvalidDataException(L("No hay propuesta actual admisible. Revise la selección y vuelva a proponer; no se rellena un rango ficticio.","No current usable proposal. Review selection and propose again; no fictitious range is filled."));try{var minimum=Number(_dmin);var maximum=Number(_dmax);if(minimum>0&&maximum>minimum){_manualMinimumD=minimum;_manualMaximumD=maximum;}}catch(InvalidDataException){}_automaticSupport=BatchJson.Clone(_supportProposal);_automaticSupportBinding=_supportProposalBinding;RefreshPlan();Status("Automático por rampa en el borrador. Aplique explícitamente la receta antes de calcular una revisión nueva; el mapa guardado no cambia.","Automatic per-ramp support in the draft. Explicitly apply the recipe before calculating a new revision; the saved map is unchanged.");}catch(Exception exception){Error(exception);}}
    /// <summary>
    /// Clearing automatic support and selecting expert mode also triggers RefreshPlan through the
    /// mode handler; the explicit call covers the case where expert mode was already selected.
    /// </summary>
    void UseManualSupport(){if(_busy)return;_automaticSupport=null;_automaticSupportBinding=null;_mode.SelectedIndex=1;RefreshPlan();Status("Rango manual activado en Experto: edite D mínimo/máximo y aplique la receta. No se modifica la revisión visible.","Manual range enabled in Expert mode: edit D min/max and apply the recipe. The visible revision is unchanged.");}
    /// <summary>
    /// Shows a dash unless both bounds exist, formatted to five significant digits.
    /// </summary>
    static string DRange(double? min,double? max)=>min is {} lower&&max is {} upper?lower.ToString("G5",CultureInfo.InvariantCulture)+"–"+upper.ToString("G5",CultureInfo.InvariantCulture)+" m²/s":"—";
    void RenderSupport()
    {
        // The range list is rebuilt from scratch and shown only while a proposal exists.
        _supportRanges.Items.Clear();_supportRanges.Visibility=_supportProposal==null?Visibility.Collapsed:Visibility.Visible;
        // The manual-bounds note switches to describe the D fields as a cache while automatic
        // support is active.
        _manualDState.Text=_automaticSupport==null?L("D mínimo/máximo son límites MANUALES medidos antes de TTMS/temperatura. Edite en Experto y aplique la receta.","D min/max are MANUAL measured bounds before TTMS/temperature. Edit in Expert mode and apply the recipe."):L("Los campos D manuales están inactivos: sólo conservan una caché. Cada rampa usará sus límites de la propuesta, no un intervalo global ficticio. El mapa guardado no cambia.","Manual D fields are inactive: a cache only. Each ramp uses its proposal bounds, not a fictitious global range. The saved map is unchanged.");
        // The state line gives priority to automatic support, then an unapplied proposal, then the
        // manual range.
        _supportState.Text=_automaticSupport!=null?L("AUTOMÁTICO POR RAMPA en el editor. Los cambios requieren Aplicar; consulte el estado del plan.","AUTOMATIC PER-RAMP support in the editor. Changes require Apply; see the plan status."):_supportProposal!=null?L("PROPUESTA SIN APLICAR · revise cada rampa antes de usarla.","UNAPPLIED PROPOSAL · review each ramp before use."):L("RANGO MANUAL · puede pedir una propuesta diagnóstica sin invertir.","MANUAL RANGE · request a diagnostic proposal without inversion.");
        if(_supportProposal==null)return;
        // A stale proposal shows only the stale notice, and no ranges are listed.
        if(!ProposalCurrent()){_supportState.Text=L("PROPUESTA CADUCADA · cambió la fuente, selección o extracción. Vuelva a proponer; no se ha aplicado nada.","STALE PROPOSAL · source, selection or extraction changed. Propose again; nothing was applied.");return;}
        // The protocol and proposal hash are appended so the reviewed proposal can be identified.
        _supportState.Text+="\n"+_supportProposal.Protocol+" · SHA-256 "+_supportProposal.ProposalHash;
        foreach(var range in _supportProposal.Ranges)
        {
            // Each ramp's heading gives its sample, experiment span, observation and distinct-b
            // counts, and the number of qualified regressions.
            var panel=new StackPanel{Margin=new Thickness(6)};var title=Text();title.FontWeight=FontWeights.SemiBold;title.Text=$"{range.SampleName} · {range.FirstExperiment}–{range.LastExperiment} · {range.Observations} obs. / {range.DistinctB} b · {L("regresiones útiles","qualified regressions")}: {range.QualifiedFits}";panel.Children.Add(title);
            // Only ranges in the "proposed" state show D bounds; every other state is shown as
            // blocked.
            var summary=Text();summary.Text=range.Status=="proposed"?$"{L("D propuesto medido","Proposed measured D")}: {DRange(range.MinimumD,range.MaximumD)}\n{L("Sensibilidad del operador","Operator sensitivity")}: {DRange(range.OperatorMinimumD,range.OperatorMaximumD)}":L("BLOQUEADA · sin rango propuesto; cortafuegos conservado.","BLOCKED · no range proposed; firewall retained.");panel.Children.Add(summary);
            // The expander header adds "operator only" when a range is proposed with zero
            // qualified fits, meaning no sample regression backed it.
            var details=Text();details.Text=string.Join("\n",range.Diagnostics.Select(d=>L(d.MessageEs,d.MessageEn)));var expander=new Expander{Header=$"{L("Rápidas no resueltas / persistentes","Fast unresolved / persistent")}: {range.FastUnresolvedColumns} / {range.PersistentColumns}"+(range.Status=="proposed"&&range.QualifiedFits==0?L(" · sólo operador, sin D de muestra"," · operator only, no sample D"):""),Content=details};panel.Children.Add(expander);
            _supportRanges.Items.Add(panel);
        }
    }
    MapPlan ReadPlan(){
        // Stale automatic support is refused rather than silently dropped. While automatic support
        // is active, the D bounds come from the manual cache instead of the text boxes. The
        // automatic support is cloned into the plan so later edits cannot change it.
        if(_automaticSupport!=null&&!AutomaticSupportCurrent())throw new InvalidDataException(L("Soporte automático caducado: cambió fuente, selección o extracción. Vuelva a proponer o elija manual explícitamente.","Automatic support is stale: source, selection or extraction changed. Propose again or explicitly choose manual."));var plan=new MapPlan{Analysis=new AnalysisPlan{Mode=_mode.SelectedIndex==1?"expert":"assisted",Method=_method.SelectedIndex==1?"nnls":"tikhonov",MinimumD=_automaticSupport!=null?_manualMinimumD:Number(_dmin),MaximumD=_automaticSupport!=null?_manualMaximumD:Number(_dmax),GridSize=Integer(_grid),Lambda=Number(_lambda),RegularizationOrder=Integer(_order)},MinimumPpm=Number(_ppmMin),MaximumPpm=Number(_ppmMax),Columns=Integer(_columns),Mass=new(){Model=_massModel.SelectedIndex==1?"ppg-high-dilution":"ps-high-dilution",ViscosityPaS=Number(_viscosity),Reviewed=_massReviewed.IsChecked==true,Provenance=_massProvenance.Text.Trim()},Preprocessing=ReadPreprocessing(),AutomaticSupport=_automaticSupport==null?null:BatchJson.Clone(_automaticSupport)};
        // The codec's validation runs here, so an invalid plan never reaches _applied.
        MapProjectCodec.ValidatePlan(plan);return plan;
    }
    /// <summary>
    /// Only a plan that reads and validates is stored; otherwise the previous applied plan stays.
    /// </summary>
    void ApplyPlan(){try{_applied=ReadPlan();RefreshPlan();Status("Receta aplicada al próximo cálculo. No se ha modificado el mapa visible.","Recipe applied to the next calculation. The visible map has not changed.");}catch(Exception exception){Error(exception);}}
    /// <summary>
    /// Shows one of three states: no plan applied, draft equal to the applied plan, or a different
    /// draft (calculation blocked). Parse and validation failures show an invalid-draft message
    /// instead of throwing.
    /// </summary>
    void RefreshPlan(){if(_refreshing)return;try{var matches=MapPlanDraftGuard.MatchesApplied(ReadPlan(),_applied);_planState.Text=_applied==null?L("BORRADOR · aplique la receta antes de calcular. El mapa guardado visible no cambia.","DRAFT · apply the recipe before calculating. The visible saved map is unchanged."):matches?L("APLICADA · sólo para el próximo mapa; la revisión visible no cambia.","APPLIED · next map only; visible revision unchanged."):L("BORRADOR DIFERENTE · cálculo bloqueado: aplique explícitamente los cambios antes de calcular. No se usará la receta aplicada anterior por sorpresa; el mapa guardado visible no cambia.","DIFFERENT DRAFT · calculation blocked: explicitly apply these edits before calculating. The previous applied recipe will not run unexpectedly; the visible saved map is unchanged.");if(_applied!=null)_planState.Text+=$"\n{_applied.Analysis.Method}; {SupportIdentity(_applied)}; {_applied.Analysis.GridSize} D × {_applied.Columns} ppm; δ {_applied.MinimumPpm:G5}–{_applied.MaximumPpm:G5}; λ={_applied.Analysis.Lambda:G5}; L{_applied.Analysis.RegularizationOrder}.";if(_applied!=null)_planState.Text+="\n"+PreprocessingIdentity(_applied);}catch(Exception exception)when(exception is InvalidDataException or FormatException or OverflowException){_planState.Text=L("BORRADOR NO VÁLIDO · no se aplican estos cambios. ","INVALID DRAFT · these edits are not applied. ")+exception.Message;}RefreshEnabled();}
    /// <summary>
    /// Calculate requires an applied plan, selected ramps and a matching draft. The applied plan is
    /// cloned before the await. Progress&lt;T&gt; created on the UI thread reports back on it, so
    /// the bar and status can be updated directly.
    /// </summary>
    async void Calculate(object? sender,RoutedEventArgs e){if(_busy||_applied==null)return;var ids=_members.SelectedItems.Cast<Choice>().Select(x=>x.Id).ToArray();if(ids.Length==0)return;if(!DraftMatchesApplied()){RefreshPlan();Status("No se ha iniciado el cálculo: el borrador es distinto de la receta aplicada o no es válido. Revise y aplique explícitamente la receta. La revisión guardada visible no cambia.","Calculation not started: the draft differs from the applied recipe or is invalid. Review and explicitly apply the recipe. The visible saved revision is unchanged.");return;}var plan=BatchJson.Clone(_applied);await Execute(async ct=>{var progress=new Progress<MapProgress>(p=>{_progress.IsIndeterminate=false;_progress.Maximum=p.Total;_progress.Value=p.Finished;Status($"Mapas: {p.Finished}/{p.Total} · {p.Status} · {p.MemberId}",$"Maps: {p.Finished}/{p.Total} · {p.Status} · {p.MemberId}");});var revision=await _maps.CalculateAsync(_batch,plan,ids,progress,ct);RefreshRevisions();_setup.IsExpanded=false;_view.BringIntoView();Status($"Revisión 2D nueva {revision.Id}: {revision.Results.Count(r=>r.Status=="completed")}/{revision.Results.Length} rampas completadas. Los bloqueos y avisos permanecen visibles.",$"New 2D revision {revision.Id}: {revision.Results.Count(r=>r.Status=="completed")}/{revision.Results.Length} ramps completed. Blocks and findings remain visible.");});}
    /// <summary>
    /// Each revision label shows the local creation time, the first 12 id characters and
    /// completed/total ramps. The selection is set under _refreshing so SelectRevision does not
    /// fire, and targets and the figure are rebuilt after the flag is cleared.
    /// </summary>
    void RefreshRevisions(){if(!_maps.HasProject)return;_project=_maps.Project;_refreshing=true;_revision.Items.Clear();foreach(var r in _project.Revisions)_revision.Items.Add(new Choice(r.Id,$"{r.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss} · {r.Id[..Math.Min(12,r.Id.Length)]} · {r.Results.Count(x=>x.Status=="completed")}/{r.Results.Length}"));_revision.SelectedItem=_revision.Items.Cast<Choice>().FirstOrDefault(x=>x.Id==_project.ActiveRevisionId);_refreshing=false;RefreshTargets();RenderVisible();}
    /// <summary>
    /// Switches the workspace's active revision, then rebuilds targets and the figure for it.
    /// </summary>
    void SelectRevision(){if(_refreshing||_revision.SelectedItem is not Choice choice)return;try{_maps.SelectRevision(choice.Id);_project=_maps.Project;RefreshTargets();RenderVisible();}catch(Exception exception){Error(exception);}}
    /// <summary>
    /// Sample averages are listed before individual ramps. Ramp labels prefer acquisition
    /// experiment numbers, the same as the source list.
    /// </summary>
    void RefreshTargets(){var old=TargetId;_refreshing=true;_target.Items.Clear();if(Run is {} run){foreach(var a in run.SampleAverages)_target.Items.Add(new Choice(a.Id,$"{L("PROMEDIO","AVERAGE")} · {a.SampleName} · {a.MemberIds.Length} {L("rampas","ramps")}"));foreach(var m in run.Results){int[] e=m.Member.AcquisitionExperiments.Length>0?m.Member.AcquisitionExperiments:m.Member.Experiments;_target.Items.Add(new Choice(m.MemberId,$"{m.SampleName} · {e.FirstOrDefault()}–{e.LastOrDefault()} · {m.Status}"));}}
    // Keeps the previous target when the new revision still has it and falls back to the first
    // entry otherwise; both happen under _refreshing, so no render fires halfway.
    _target.SelectedItem=_target.Items.Cast<Choice>().FirstOrDefault(x=>x.Id==old)??_target.Items.Cast<Choice>().FirstOrDefault();_refreshing=false;}
    /// <summary>
    /// Ignored while busy, with no revision, or when the viewport is unchanged. Before the change
    /// the current viewport is pushed onto a history capped at 25 entries. The debounced path keeps
    /// redraws from piling up during wheel bursts.
    /// </summary>
    void SetZoom(MapViewport v,bool debounce=false){if(_busy||Run==null||v==_zoom)return;v.Validate();if(_zoomHistory.Count==25)_zoomHistory.RemoveAt(0);_zoomHistory.Add(_zoom);_zoom=v;if(!debounce)RenderVisible();else{_renderPending=true;_visualDelay.Stop();_visualDelay.Start();RefreshEnabled();}}
    /// <summary>
    /// The viewport is sent as null at full view, so the renderer gets no explicit zoom in that
    /// case.
    /// </summary>
    MapViewOptions ViewOptions()=>_spectrumOptions with{Axis=_axis.SelectedIndex==1?"zentetix":"dosy",ThresholdPercent=_threshold.Value,TargetId=TargetId,Viewport=_zoom==MapViewport.Full?null:_zoom};
    /// <summary>
    /// A new project, revision, target or axis resets zoom and history. The zoom text shows the
    /// reciprocal span, so a width of 0.25 reads ×4. The old SVG and context are cleared before
    /// rendering, so a failed render leaves nothing to export.
    /// </summary>
    void RenderVisible(){var binding=$"{_project?.ProjectId}|{Run?.Id}|{TargetId}|{_axis.SelectedIndex}";if(binding!=_zoomBinding){_zoomBinding=binding;_zoomHistory.Clear();_zoom=MapViewport.Full;_zoomStart=null;}_zoomState.Text=$"Zoom: δ ×{1/(_zoom.Right-_zoom.Left):0.##} · {(_axis.SelectedIndex==1?"M":"D")} ×{1/(_zoom.Bottom-_zoom.Top):0.##}";_regionSummary.Clear();_visualDelay.Stop();_renderPending=false;_svg="";_visibleContext=null;_view.SetSvg("");if(Run==null){_identity.Text=L("Sin revisión 2D guardada. Los límites del editor no son un mapa.","No stored 2D revision. Editor limits are not a map.");_viewNotice.Text="";RefreshEnabled();return;}
        // The identity block records the revision id, its scientific hash, the source batch and
        // the stored method, so every screen or export can be traced to one revision.
        var run=Run;_identity.Text=$"{L("Revisión visible","Visible revision")}: {run.Id}\nSHA-256: {run.ScientificHash}\n{L("Lote de origen","Source batch")}: {run.SourceBatchProjectId} · {L("plan guardado","stored plan")} {run.Plan.Analysis.Method}, {(_axis.SelectedIndex==1?"ZenteTix · Da":"DOSY · m²/s")} · {_threshold.Value:0.00} %";
        // These lines describe the stored revision's plan, not the editor draft.
        _identity.Text+="\n"+PreprocessingIdentity(run.Plan);_identity.Text+="\n"+SupportIdentity(run.Plan);
        // The ZenteTix axis is refused unless the stored revision's own mass plan was reviewed. The
        // current editor checkbox does not count. _visibleContext records the exact project,
        // options and language used for this SVG, and the HTML report reuses them.
        try{if(_axis.SelectedIndex==1&&!run.Plan.Mass.Reviewed)throw new InvalidDataException(L("ZenteTix no disponible en esta revisión: falta confirmar el modelo aparente. Revise y aplique una receta nueva y calcule una revisión nueva; no se modifica esta revisión.","ZenteTix is unavailable in this revision: the apparent-mass model was not reviewed. Review and apply a new recipe, then calculate a new revision; this revision is not changed."));if(string.IsNullOrEmpty(TargetId))return;var options=ViewOptions();_svg=MapFrozenReport.RenderSvg(run,TargetId,_lang,options);_view.SetSvg(_svg);_visibleContext=(_project!,options,_lang);_viewNotice.Text=L("Misma figura SVG y mismos arrays que web e informe. Proyecciones sin umbral; soporte completo guardado, sin inventar colas. Masa aparente: no aceptación experimental.","Same SVG figure and arrays as web and report. Projections are unthresholded; full stored support, no invented tails. Apparent mass is not experimental acceptance.");}catch(Exception exception)when(exception is InvalidDataException or ArgumentException or InvalidOperationException or System.Xml.XmlException or FormatException or NotSupportedException){_viewNotice.Text=exception.Message;_svg="";_visibleContext=null;_view.SetSvg("");}
        // Runs after both a successful and a failed render, so buttons reflect whether _svg and
        // _visibleContext are now set.
        RefreshEnabled();}
    /// <summary>
    /// Accepts 0.01–2 and rounds to two decimals, so "0,456" becomes 0.46. Setting the slider
    /// triggers its debounced render. On error the text reverts to the slider's value.
    /// </summary>
    void ApplyVisualThreshold(){try{var percent=Number(_thresholdValue);if(percent<.01||percent>2)throw new InvalidDataException(L("El umbral visual debe estar entre 0,01 y 2 %.","Visual threshold must be between 0.01 and 2%."));_threshold.Value=Math.Round(percent,2);_thresholdValue.Text=_threshold.Value.ToString("0.00",CultureInfo.InvariantCulture);}catch(Exception exception){Error(exception);_thresholdValue.Text=_threshold.Value.ToString("0.00",CultureInfo.InvariantCulture);}}
    /// <summary>
    /// With fitting on, the figure height is the window height minus 260, clamped to 400–720: a 900
    /// px window gives 640 and a 600 px window gives 400. Unchecking removes the limit.
    /// </summary>
    void RefreshFit()=>_view.MaximumFigureHeight=_fitFigure.IsChecked==true?Math.Max(400,Math.Min(720,ActualHeight-260)):double.PositiveInfinity;
    /// <summary>
    /// Uses the first selected ramp's sample. Single throws unless exactly one batch member has
    /// that id. All ramps of that sample are then selected, and every other ramp is deselected.
    /// </summary>
    void SelectSample(){if(_members.SelectedItem is not Choice selected)return;var project=_batch.Project;var sample=project.Members.Single(m=>m.Id==selected.Id).SampleId;var ids=project.Members.Where(m=>m.SampleId==sample).Select(m=>m.Id).ToHashSet();_members.SelectedItems.Clear();foreach(Choice item in _members.Items)if(ids.Contains(item.Id))_members.SelectedItems.Add(item);}
    /// <summary>
    /// False when nothing has been applied or the draft cannot be read, so Calculate never runs an
    /// unreadable draft.
    /// </summary>
    bool DraftMatchesApplied(){if(_applied==null)return false;try{return MapPlanDraftGuard.MatchesApplied(ReadPlan(),_applied);}catch(Exception exception)when(exception is InvalidDataException or FormatException or OverflowException or ArgumentException){return false;}}
    string PreprocessingIdentity(MapPlan plan)
    {
        // Null preprocessing means the original inputs were used.
        var p=plan.Preprocessing;
        // For baseline comparisons the method id and its provenance text are both shown.
        return p==null?L("Entradas originales; fase sin cambios","Original inputs; phase unchanged"):$"{L("Comparación exploratoria de línea base; no adoptada automáticamente; fase sin cambios","Exploratory baseline comparison; not automatically adopted; phase unchanged")} · {p.Method}\n{p.Provenance}";
    }
    /// <summary>
    /// With automatic support the global D fields are described as a cache, because each ramp's own
    /// bounds apply instead.
    /// </summary>
    string SupportIdentity(MapPlan plan)=>plan.AutomaticSupport==null?"D "+L("manual medido","manual measured")+" "+DRange(plan.Analysis.MinimumD,plan.Analysis.MaximumD):L("D automático POR RAMPA: consulte límites efectivos de cada mapa; los campos globales son sólo caché manual","Automatic PER-RAMP D: see each map's effective bounds; global fields are a manual cache only");
    /// <summary>
    /// Only one job at a time: a second call while busy returns at once. Cancellation keeps earlier
    /// revisions and reports that. The finally block always clears the busy state, and if closing
    /// was requested during the job it closes the window then.
    /// </summary>
    async Task Execute(Func<CancellationToken,Task>operation){if(_busy)return;_busy=true;_job=new();_progress.Visibility=Visibility.Visible;_progress.IsIndeterminate=true;RefreshEnabled();try{await operation(_job.Token);}catch(OperationCanceledException){Status("Trabajo cancelado; se conservan las revisiones anteriores.","Job cancelled; previous revisions retained.");}catch(Exception exception){Error(exception);}finally{_job.Dispose();_job=null;_busy=false;_progress.Visibility=Visibility.Collapsed;RefreshEnabled();if(_closeWhenIdle){_closeWhenIdle=false;Close();}}}
    /// <summary>
    /// Messages longer than 1800 characters are cut with an ellipsis before going to the status
    /// line and the warning dialog.
    /// </summary>
    void Error(Exception e){var message=e.Message.Length>1800?e.Message[..1800]+"…":e.Message;Status("Operación no completada; archivos anteriores intactos. "+message,"Operation incomplete; previous files intact. "+message);MessageBox.Show(this,message,"PelbeTor Continuum",MessageBoxButton.OK,MessageBoxImage.Warning);}
    /// <summary>
    /// The dialog's overwrite prompt is off, and an existing path is refused outright, so a save
    /// always goes to a new file; null means cancelled or refused.
    /// </summary>
    string? NewPath(string filename,string filter,string extension){var dialog=new SaveFileDialog{Title=L("Guardar archivo NUEVO · sin sobrescribir","Save a NEW file · no overwrite"),Filter=filter,DefaultExt=extension,AddExtension=true,CheckPathExists=true,OverwritePrompt=false,FileName=filename};if(dialog.ShowDialog(this)!=true)return null;if(File.Exists(dialog.FileName)){MessageBox.Show(this,L("El archivo existe. Elija un nombre nuevo; no se sobrescribe.","The file exists. Choose a new name; it will not be overwritten."));return null;}return dialog.FileName;}
    /// <summary>
    /// Serialisation and writing run on the thread pool. _saved is updated only after the write
    /// succeeds, so IsDirty stays true if saving fails.
    /// </summary>
    async void Save(object? sender,RoutedEventArgs e){if(_busy)return;var path=NewPath("Continuum-2D-maps.json","Continuum maps JSON (*.json)|*.json",".json");if(path==null)return;await Execute(async ct=>{var json=await Task.Run(_maps.SaveJson,ct);await Task.Run(()=>NewFileStore.SaveNew(path,json),ct);_saved=json;Status("Copia nueva de mapas guardada: "+path,"New map copy saved: "+path);});}
    /// <summary>
    /// Unsaved work is confirmed first, with "No" as the default. Empty files and files over
    /// 67108864 bytes (64 MiB) are refused before reading. After opening, _saved is set from the
    /// re-serialised project, so a freshly opened archive counts as unchanged.
    /// </summary>
    async void Open(object? sender,RoutedEventArgs e){if(_busy)return;var dialog=new OpenFileDialog{Title=L("Abrir mapas guardados · sin invertir","Open stored maps · no inversion"),Filter="Continuum maps JSON (*.json)|*.json"};if(dialog.ShowDialog(this)!=true)return;if(IsDirty()&&MessageBox.Show(this,L("¿Dejar el archivo de mapas actual sin guardar? No se sobrescribe ningún resultado.","Leave the current map workspace unsaved? No result will be overwritten."),"Continuum",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)return;await Execute(async ct=>{var json=await Task.Run(()=>{using FileStream stream=new(dialog.FileName,FileMode.Open,FileAccess.Read,FileShare.Read);if(stream.Length<=0||stream.Length>67108864)throw new InvalidDataException("Map file exceeds the shared archive read budget.");using StreamReader reader=new(stream);return reader.ReadToEnd();},ct);await Task.Run(()=>_maps.OpenJson(json),ct);_saved=_maps.SaveJson();RefreshRevisions();_setup.IsExpanded=false;_view.BringIntoView();Status("Archivo de mapas abierto y verificado sin invertir ni cambiar el lote fuente.","Map archive opened and verified without inversion or changing the source batch.");});}
    /// <summary>
    /// The report uses the options and language frozen at the last render, not the current
    /// controls, so it matches the figure on screen. Only the projection choice is taken live.
    /// Projections other than global need the ZenteTix axis.
    /// </summary>
    async void ExportReport(object? sender,RoutedEventArgs e){if(_busy||_renderPending||_visibleContext is not {} frozen)return;var options=FrozenExportOptions(frozen.Options);if(options.ProjectionExport!="global"&&options.Axis!="zentetix"){Status("Elija un mapa ZenteTix con calibración revisada para describir componentes de masa.","Choose a reviewed ZenteTix mass calibration to describe mass components.");return;}var language=frozen.Language;var run=Run!;var path=NewPath($"Continuum-2D-{language}-{run.Id[..Math.Min(12,run.Id.Length)]}.html","HTML (*.html)|*.html",".html");if(path==null)return;await Execute(async ct=>{var html=await Task.Run(()=>MapFrozenReport.Render(frozen.Project,frozen.Language,options,ct),ct);await Task.Run(()=>NewFileStore.SaveNew(path,html),ct);Status("Informe de la vista exacta exportado sin calcular: "+path,"Exact visible-view report exported without calculation: "+path);});}
    /// <summary>
    /// Only the projection choice is read live: index 1 is signal, 2 mass, 3 number, and anything
    /// else means global.
    /// </summary>
    MapViewOptions FrozenExportOptions(MapViewOptions view)=>view with{ProjectionExport=_projectionExport.SelectedIndex switch{1=>"signal",2=>"mass",3=>"number",_=>"global"}};
    /// <summary>
    /// The SVG string is copied before the dialog opens, so the file holds exactly the figure shown
    /// when the button was clicked, even if the view changes meanwhile.
    /// </summary>
    async void ExportFigure(object? sender,RoutedEventArgs e){if(_busy||_renderPending||_svg.Length==0)return;var frozen=_svg;var path=NewPath($"Continuum-{ViewOptions().Axis}-{_lang}.svg","SVG (*.svg)|*.svg",".svg");if(path==null)return;await Execute(async ct=>{await Task.Run(()=>NewFileStore.SaveNew(path,frozen),ct);Status("SVG exacto de la vista exportado sin calcular: "+path,"Exact visible SVG exported without calculation: "+path);});}
    /// <summary>
    /// Dirty only when there is a project with at least one revision whose serialisation differs
    /// from _saved; a serialisation error also counts as dirty.
    /// </summary>
    bool IsDirty(){try{return _maps.HasProject&&_project?.Revisions.Length>0&&_maps.SaveJson()!=_saved;}catch{return true;}}
    /// <summary>
    /// While busy, closing is cancelled and can be turned into cancel-then-close, which Execute
    /// finishes in its finally block. Unsaved revisions need confirmation. The render timer is
    /// stopped only when the close goes ahead.
    /// </summary>
    void OnClosing(object? sender,System.ComponentModel.CancelEventArgs e){if(_busy){e.Cancel=true;if(MessageBox.Show(this,L("¿Cancelar el trabajo y cerrar cuando termine?","Cancel the job and close when it stops?"),"Continuum",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)==MessageBoxResult.Yes){_closeWhenIdle=true;_job?.Cancel();}return;}if(IsDirty()&&MessageBox.Show(this,L("Hay revisiones de mapas sin guardar. ¿Cerrar sin guardarlas? Los resultados anteriores no cambian.","There are unsaved map revisions. Close without saving them? Previous results do not change."),"Continuum",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes)e.Cancel=true;if(!e.Cancel)_visualDelay.Stop();}
    /// <summary>
    /// Id is the key used for matching; Label is the display text shown through DisplayMemberPath.
    /// </summary>
    sealed record Choice(string Id,string Label);
}
