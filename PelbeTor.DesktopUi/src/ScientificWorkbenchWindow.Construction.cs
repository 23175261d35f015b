using System;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelbeTor.Core;
namespace PelbeTor.DesktopUi;

public sealed partial class ScientificWorkbenchWindow : Window {
  public ScientificWorkbenchWindow(Window owner,string product,WorkbenchSignal? signal=null,AnalysisSettings? settings=null,string acquisitionFingerprint="",Action<ScientificReviewRecord>? acceptReview=null,bool synthetic=false,Func<ScientificReviewRecord,CancellationToken,Task>? validateSource=null,string? originalContentHash=null,Action<ScientificExchangeReference>? retainExchange=null,Action<ScientificReviewRecord>? retainExperimentalReview=null) {
    Owner=owner;
    ShowActivated=owner.ShowActivated;
    this.product=product;
    // A null signal stays null. That later disables the DRECT action and selects the no-signal
    // text in RenderLinkedContext.
    this.signal=signal?.Snapshot();
    // Without passed settings, the "train" defaults are used. Either way, the value passes through
    // AnalysisRunner.Clone before being stored as initial.
    initial=AnalysisRunner.Clone(settings??ScientificReliability.Defaults("train"));
    this.acquisitionFingerprint=acquisitionFingerprint;
    this.acceptReview=acceptReview;
    sourceSynthetic=synthetic;
    this.validateSource=validateSource;
    this.originalContentHash=originalContentHash;
    this.retainExchange=retainExchange;
    this.retainExperimentalReview=retainExperimentalReview;
    Title=product+" · Laboratorio científico";
    Width=1180;Height=850;MinWidth=900;MinHeight=630;
    WindowStartupLocation=WindowStartupLocation.CenterOwner;
    FontFamily=new FontFamily("Segoe UI");FontSize=13;
    Language=System.Windows.Markup.XmlLanguage.GetLanguage(UiText.Culture.IetfLanguageTag);
    // The fixed colours apply only when the owner lacks these resources. When a resource exists,
    // the next lines bind to it dynamically, so a later resource swap restyles the window.
    Background=owner.TryFindResource("CanvasBrush") as Brush??new SolidColorBrush(Color.FromRgb(244,247,251));
    Foreground=owner.TryFindResource("InkBrush") as Brush??new SolidColorBrush(Color.FromRgb(25,43,66));
    if(owner.TryFindResource("CanvasBrush") is Brush) SetResourceReference(Control.BackgroundProperty,"CanvasBrush");
    if(owner.TryFindResource("InkBrush") is Brush) SetResourceReference(Control.ForegroundProperty,"InkBrush");
    var root=new DockPanel{Margin=new Thickness(20)};
    root.SetResourceReference(Panel.BackgroundProperty,"CanvasBrush");
    Content=root;
    var header=new StackPanel();
    header.Children.Add(Text("Laboratorio científico",27,true));
    header.Children.Add(ScientificWorkflowTheme.Selector(this));
    header.Children.Add(Text("Fiabilidad · cuantificación · resinas · adquisición · evidencia",14));
    // The context block is flagged with SetSkip. Its text is already composed per language by
    // RenderLinkedContext through L and UiText.Culture.
    DesktopUiLocalization.SetSkip(context,true);
    RenderLinkedContext();
    header.Children.Add(context);
    DockPanel.SetDock(header,Dock.Top);
    root.Children.Add(header);
    // The lambda reads the stored fields, so the dialog receives the snapshot kept in this.signal.
    var guidedDrect=Action(L("DRECT / DREAM · revisión IA experimental…","DRECT / DREAM · experimental AI review…"),()=>{new SpectralEstimationAiReviewWindow(this,this.signal,initial,this.acquisitionFingerprint,this.retainExperimentalReview).ShowDialog();});
    // A null signal makes the comparison null != null, which is false, so the button is disabled
    // without a linked signal that has a SpectralRegion.
    guidedDrect.IsEnabled=this.signal?.SpectralRegion!=null;
    guidedDrect.ToolTip=L("Requiere una matriz espectral adquirida; no convierte un pico aislado ni un promedio de rampas en observaciones nuevas.","Requires an acquired spectral matrix; an isolated peak or ramp average is not converted into new observations.");
    header.Children.Add(guidedDrect);
    var footer=new StackPanel();
    footer.Children.Add(progress);footer.Children.Add(status);
    var footerActions=new WrapPanel();
    footerActions.Children.Add(Action("Exportar revisión + SHA-256…",Export));
    // Cancel starts disabled. The null-conditional call makes a click do nothing when no
    // cancellation source exists.
    cancel=new Button{Content="Cancelar",IsEnabled=false,Margin=new Thickness(4),Padding=new Thickness(12,7,12,7)};cancel.Click+=(_,_)=>cancellation?.Cancel();footerActions.Children.Add(cancel);
    footerActions.Children.Add(Action("Cerrar",Close));
    // BuildAcceptance runs before footerActions joins the footer, so anything it appends to footer
    // sits above the action row.
    BuildAcceptance(footer,footerActions);
    footer.Children.Add(footerActions);
    DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);
    // DockPanel's last child fills the remaining space. Adding tabs after the header and footer
    // places it between them.
    root.Children.Add(tabs);
    BuildComparison();BuildUncertainty();BuildQnmr();BuildNativeStudies();BuildResolution();BuildBenchmark();BuildExchange();BuildPlanner();BuildResearch();BuildGuide();
    comparison.AutoGeneratingColumn+=LocalizeScientificColumn;
    sensitivity.AutoGeneratingColumn+=LocalizeScientificColumn;
    UiText.LanguageChanged+=LocalizeContent;
    // LanguageChanged is a static event, so unsubscribing on Closed stops it from holding this
    // window after it closes.
    Closed+=(_,_)=>UiText.LanguageChanged-=LocalizeContent;
    RegisterModifiedDocument();
    SetResourceReference(StyleProperty,typeof(Window));
    ScientificWorkflowTheme.Set(this,ScientificWorkflowTheme.IsDark(owner));
    // The assignment both sets Cancel and tests it. When Busy is true, the close is refused and
    // the status line explains why.
    Closing+=(_,cancellation)=>{ if(cancellation.Cancel=Busy){status.Text=L("Espere a que termine la operación en curso.","Wait for the current operation to finish.");} };
  }
  /// <summary>
  /// Shows ppm with five decimals, for example 7.26 as "7.26000", or "not recorded" when Ppm is
  /// null. The acquisition count is the length of Intensity, both factors use G7, and provenance
  /// goes on a second line.
  /// </summary>
  void RenderLinkedContext() {context.Text=signal is null?L("Sin señal vinculada. Abra este laboratorio desde una señal local para comparar métodos. Los demás módulos admiten datos documentados.","No linked signal. Open this workbench from a local signal to compare methods. Other modules accept documented data."):L("SEÑAL VINCULADA","LINKED SIGNAL")+"  ·  δ "+(signal.Ppm?.ToString("F5",UiText.Culture)??L("no registrada","not recorded"))+" ppm  ·  "+signal.Intensity.Length.ToString(UiText.Culture)+" "+L("adquisiciones","acquisitions")+"  ·  fRef "+signal.ReferenceFactor.ToString("G7",UiText.Culture)+" × fT "+signal.TemperatureFactor.ToString("G7",UiText.Culture)+"\n"+signal.Provenance;}
  /// <summary>
  /// The text is translated once, at creation.
  /// </summary>
  static TextBlock Text(string value,double size=13,bool bold=false) => new(){ Text=UiText.TranslateDisplay(value),FontSize=size,FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(4,5,4,7)};
  static CheckBox Check(string label,bool yes=false)=>new(){Content=UiText.T(label),IsChecked=yes,Margin=new Thickness(6),VerticalContentAlignment=VerticalAlignment.Center};
  /// <summary>
  /// Tables are read-only, with no add-row, and their height is bounded between 100 and 230.
  /// </summary>
  static DataGrid Table()=>new(){AutoGenerateColumns=true,IsReadOnly=true,CanUserAddRows=false,MaxHeight=230,MinHeight=100,Margin=new Thickness(4),HeadersVisibility=DataGridHeadersVisibility.Column};
  /// <summary>
  /// The header comes from the bound property name, so renaming a property changes its lookup.
  /// </summary>
  void LocalizeScientificColumn(object? sender,DataGridAutoGeneratingColumnEventArgs e)=>e.Column.Header=ScientificColumnTitle(e.PropertyName);
}
