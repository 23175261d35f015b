/*
 * Holds the main window's shared state and the commands that replace, open, save and recalculate a
 * study. A study comes in through the demo, a Bruker import or a project file. SetStudy, or the
 * open path, installs a new session, and RefreshSession pushes it into every view. Long operations
 * run through Work, which locks the panels, captures recovery before and after, and can then run
 * alignment and reference review. Safe wraps short synchronous actions. Handlers check busy first
 * and set loading while they sync controls, so Peak_Changed ignores updates the code makes itself.
 */
using System.IO;
using System.Net.Http;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using Microsoft.Win32;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using UIView = PelbeTor.Prime.App.StudioUi;
namespace PelbeTor.Prime.App;
public partial class MainWindow : Window {
 /// <summary>
 /// The session starts with fresh support options but no study, so the Study property throws until
 /// SetStudy or an opened project assigns one.
 /// </summary>
 PrimeSession session=new(){Options=FreshSupportOptions()}; AssistantSettings assistant=new();
 private PrimeAutomaticSupportChoice automaticSupportChoice=new();
 private readonly TextBlock automaticSupportReview=UIView.Text("",12,false),
  automaticSupportProposal=UIView.Text("",12,false);
 private readonly Button automaticSupportPreview=new();
 DetectedPeak[] peaks=[]; string projectPath=""; string currentMethodId="train-per-bin";
 bool loading,busy,ready,dosyFastPath,programmaticPreferences,rampAveragingEnabled;
 /// <summary>
 /// cancellation is non-null only while Work runs, so Cancel_Click's null-conditional call does
 /// nothing between operations. The client does not follow redirects and gives up after five
 /// minutes.
 /// </summary>
 CancellationTokenSource? cancellation; readonly HttpClient http=new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(5)};
 bool firstRun,decisionPending;
 string alignmentNotice="";
 string batchDocumentPath="";string batchDocumentFileSha256="";
 readonly Border batchWorkspace=new(){Visibility=Visibility.Collapsed,Margin=new(12,3,12,6),
  Padding=new(10,7,10,7),CornerRadius=new(9),BorderThickness=new(1)};
 readonly TextBlock batchHeading=new(){FontWeight=FontWeights.SemiBold,FontSize=15},
  batchScope=new(){FontSize=11,TextWrapping=TextWrapping.Wrap},
  batchDetailNote=new(){FontSize=11,TextWrapping=TextWrapping.Wrap};
 readonly ComboBox batchResults=new(){MinHeight=34,DisplayMemberPath="Label"};
 readonly Button batchPrevious=new(),batchNext=new(),batchManager=new(),
  batchSave=new(),batchOpen=new();
 readonly Button referencePreflightButton=new(){Name="PrimeReferencePreflight"};
 readonly Button gridParametersButton=new(){Name="PrimeGridSettings"},neuralReviewButton=new(){Name="PrimeNeuralReview"};
 bool suppressBatchResultSelection;
 string resultsRoot; string assistantPreferencesOverride; readonly System.Windows.Threading.DispatcherTimer hoverTimer=new(){Interval=TimeSpan.FromMilliseconds(320)};
 string hoverKey=""; PlotPeakTarget? hoverTarget; System.Windows.Point? peakCardPoint;
 private readonly Button inspectProjectionComponents=new(){Name="InspectPrimeProjectionComponents"},
  openComponentAnalysis=new(){Name="OpenPrimeComponentAnalysis"};
 private readonly TextBlock scientificRecipe=new(){TextWrapping=TextWrapping.Wrap,FontSize=11},
  scientificChanges=new(){TextWrapping=TextWrapping.Wrap,FontSize=11};
 private readonly Expander scientificConfigurationPanel=new(){Margin=new Thickness(0,5,0,9)};
 private string scientificWorkflowStatusRendered="";
 readonly LocalSignalAnalysis localSignals=new();
 readonly TrainMfV22Editor mfV22Editor=new();
 DosyOptions mfV22OptionSnapshot=new();
 string lastMfProtocolId="signed-v2";
 bool signedMfV22Enabled,signedMfV22UsesRampColumns;
 string catalogueStudy="";
 readonly List<AssistantContext> adviceHistory=[];
 DateTime mutedUntil=DateTime.MinValue,lastPopup=DateTime.MinValue;
 RegionDistribution[] distributions=[]; AnalysisSettings distributionSettings=FreshDistributionSupport();
 ReferenceCandidate[] referenceCandidates=[];
 string referenceAuditKey="",mediumSummary="";
 RegionScan? catalogueScan;
 private readonly Button allRampsAverage=new(){Name="CalculateAllRampsAverage"};
 private readonly System.Windows.Threading.DispatcherTimer recoveryTimer=new(){Interval=TimeSpan.FromSeconds(30)};
 /// <summary>
 /// With an initial and maximum count of one, only one holder can pass the gate at a time.
 /// </summary>
 private readonly SemaphoreSlim recoveryGate=new(1,1);
 private string recoverySavedHash="";
 private bool recoveryDirty=true;
 private string? recoveryOwnerToken;
 /// <summary>
 /// SetStudy increments this each time it installs a new study.
 /// </summary>
 private int recoveryRevision;
 private int recoverySaveSequence;
 private string batchDocumentRecoveryBinding="";private string recoveryBatchNotice="";
 /// <summary>
 /// RunContinuationsAsynchronously keeps awaiters such as OpenProjectPathAsync from resuming inline
 /// on whatever thread completes this source.
 /// </summary>
 private readonly TaskCompletionSource recoveryInitialized=new(
   TaskCreationOptions.RunContinuationsAsynchronously);
 public MainWindow(string assistantPreferencesPath) {
  resultsRoot=Path.Combine(Environment.GetFolderPath(
   Environment.SpecialFolder.MyDocuments),"PelbeTor Prime Results");
  assistantPreferencesOverride=assistantPreferencesPath;
  // InitializeComponent creates the XAML controls, such as Plot, Method and MapActionsPanel, that
  // the rest of the constructor wires up. ready becomes true only after the first group of
  // initializers.
  InitializeComponent(); InitializeVisualThreshold(); SetResourceReference(IconProperty,"PrimeIcon"); InitializeDiffusionAlgorithms(); InitializeMfProtocols(); InitializeAutomaticSupport(); ready=true;
  InitializeLanguage();
  InitializeFamilyMapCalibration();
  InitializeRampMapAverage();
  InitializeReferencePreflight();
  InitializeResultScope();
  InitializeBatchWorkspace();
  // RegisterName makes the button findable by its Name in the window's name scope. It starts
  // disabled.
  var calculate=new Button{Name="ProjectionRebuildButton",
   Content=PelbeTor.Core.UiText.T("Recalcular componentes de la proyección lateral"),
   HorizontalAlignment=HorizontalAlignment.Left,IsEnabled=false,ToolTip=PelbeTor.Core.UiText.T(
    "Recalcula sólo componentes gaussianos 1D de la proyección activa. Conserva el campo 2D, inversión y calibración; la revisión anterior sigue en Historial y recuperación.")}; RegisterName(calculate.Name,calculate); calculate.Click+=ProjectionRebuild_Click; MapActionsPanel.Children.Add(calculate);
  // Plot events are routed to selection, the cursor readout, peak analysis and local-signal views.
  // The local-signal request goes through Safe, so it is refused while busy and any failure is
  // shown.
  InitializeProjectionComponents(); InitializeBruker2rr(); Plot.SelectedPpm+=SelectPpm; Plot.Hover+=v=>CursorInfo.Text=v; Plot.PeakActivated+=OpenPeakAnalysis; Plot.LocalSignalRequested+=column=>Safe(()=>OpenMapLocalSignal(column));
  Button localSignalButton=new(){Content="Señal local · TRAIn / comparar"}; localSignalButton.Click+=LocalSignal_Click;
  ((Panel)Method.Parent).Children.Insert(2,localSignalButton);
  // Only the item tagged train-per-bin is relabelled; that tag matches currentMethodId's initial
  // value.
  foreach(ComboBoxItem item in Method.Items) if(item.Tag?.ToString()=="train-per-bin") item.Content="TRAIn coherente · señal y mapa";
  Title="PelbeTor Prime · Scientific studio · "+typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
  // The plot's band index is shifted by one, so band 0 on the plot selects Band item 1.
  // SyncOptionControls runs with loading set, inside try/finally, so the flag is cleared even if
  // syncing throws.
  Plot.HoverTarget+=HoverPeakCard; Plot.BandPicked+=i=>Band.SelectedIndex=i+1; LoadPreferences(); InitializeAssistant(); loading=true; try{SyncOptionControls();}finally{loading=false;}
  InitializeScientificConfigurationGuard();InitializeRecovery();
  // Library synchronization is skipped whenever any command-line argument contains "check" or
  // "capture", compared case-insensitively.
  Loaded+=async(_,_)=>{ if(!Environment.GetCommandLineArgs().Any(c=>c.Contains("check",StringComparison.OrdinalIgnoreCase)||c.Contains("capture",StringComparison.OrdinalIgnoreCase))) await ProbeLibraryRuntime.Shared.AutoSynchronizeAsync();};
 }
 /// <summary>
 /// Unlike Demo_Click, this returns silently when busy and neither asks about replacing recovery
 /// nor runs the alignment and reference review.
 /// </summary>
 public void LoadDemo(){if(busy)return;SetStudy(PrimeImport.Demo()); Status.Text="Demostración sintética cargada. No corresponde a una muestra real.";}
 /// <summary>
 /// Replacement must be confirmed first. Running through Work adds the before and after recovery
 /// captures and the post-load review.
 /// </summary>
 async void Demo_Click(object sender,RoutedEventArgs e){if(!await ConfirmRecoveryReplacementAsync())return;await Work("Preparando demostración y revisando deriva…",(_,_)=>{SetStudy(PrimeImport.Demo());return Task.CompletedTask;});}
 /// <summary>
 /// Validation runs before anything is reset, so an invalid study leaves the current session and
 /// batch workspace untouched. Clearing projectPath makes the next save suggest estudio.prime.json.
 /// </summary>
 void SetStudy(PrimeStudy study){study.Validate(false);DetachBatchWorkspace();
  recoveryRevision++;
  // The mass preparation is proposed from the new study, starting from the fresh options' mass
  // settings.
  session=new PrimeSession{Study=study,Options=FreshSupportOptions()};distributionSettings=FreshDistributionSupport();projectPath="";physicalInput=null;selected=null;alignmentNotice="";session.Options.Mass=ConcentrationPreparation.Propose(study,session.Options.Mass);session.Options.Solver.SupportPolicy=new InversionSupportPolicy();
  // Seeding WorkingEditor with the serialized distribution settings lets RefreshSession's
  // ApplyWorkingEditor restore them into the editor.
  session.WorkingEditor=new(){["DistributionSettings"]=JsonSerializer.Serialize(distributionSettings,PrimeJson.Options)};RefreshSession();}
 /// <summary>
 /// Distribution settings come from the last distribution, preferring
 /// AutomaticSupportRequestedSettings over Settings. They are cloned so editing them leaves the
 /// stored result unchanged, with defaults when there is none. The study is required, and s.Rows[0]
 /// needs at least one row. The scientific baseline and batch view refresh after loading is
 /// cleared.
 /// </summary>
 void RefreshSession(){RestoreRequestedSupportEditor();var last=session.Distributions.LastOrDefault();distributionSettings=last is null?DistributionAnalysis.Defaults():PrimeJson.Clone(last.AutomaticSupportRequestedSettings??last.Settings);loading=true;try{catalogueScan=null;catalogueStudy="";Plot.ToolTip=null;ClosePeakCard();if(advicePopup is not null)advicePopup.IsOpen=false;var s=session.Study!;StudyTitle.Text=s.Name;AcquisitionInfo.Text=$"{PelbeTor.Core.UiText.F($"{s.Rows.Length} experimentos\n{s.Rows[0].Nucleus} · {s.Rows[0].Solvent}\n{s.TemperatureK:F2} K\n{s.Rows[0].Sequence}")}";EncodingInfo.Text=s.BSi.Length==0?PelbeTor.Core.UiText.T("Falta b revisada. Puede inspeccionar el espectro."):PelbeTor.Core.UiText.T("b SI disponible · ")+PelbeTor.Core.UiText.TranslateDisplay(s.EncodingEvidence);Technique.SelectedIndex=(int)s.Kind;peaks=Signals.Detect(s);PeaksList.ItemsSource=peaks;Plot.Set(s,session.Map);SyncOptionControls();UpdateMapUi();RefreshAdvice();if(session.WorkingEditor is{} w)ApplyWorkingEditor(w);}finally{loading=false;}RetainScientificConfigurationBaseline();RefreshBatchWorkspace();}
 PrimeStudy Study=>session.Study??throw new InvalidOperationException("Abra una adquisición o la demostración primero.");
 /// <summary>
 /// Each access builds a new Progress, which captures the current SynchronizationContext. Created
 /// on the UI thread, its reports update Status there.
 /// </summary>
 IProgress<string> Progress=>new Progress<string>(v=>Status.Text=v);
 /// <summary>
 /// Runs one long operation at a time: a second call while busy only updates the status and
 /// returns. The busy flag, cancellation source and panel locks are always reset in finally.
 /// Cancellation and screening failures keep the previous result, and other exceptions are shown in
 /// a dialog unless suppressError is set (then only on the status line).
 /// </summary>
 async Task Work(string label,Func<CancellationToken,IProgress<string>,Task> action,bool reviewAfter=true,bool suppressError=false)
 { if(busy){Status.Text="Hay una operación en curso. Espere o pulse Cancelar.";return;} MapScreeningFailure? screeningFailure=null; busy=true; RefreshBatchWorkspace(); RefreshFigureExport(); ClosePeakCard(); cancellation=new CancellationTokenSource(); BusyBar.Visibility=Visibility.Visible; CancelButton.IsEnabled=true; ExplorerPanel.IsEnabled=Plot.IsEnabled=InspectorPanel.IsEnabled=false; Status.Text=label;
  // Recovery is captured before the action, and the token is checked after that capture, so a
  // cancel pressed during the capture skips the action. Alignment and reference review run only
  // when reviewAfter is true; project opening passes false.
  try { await CaptureRecoveryAsync("before-operation"); cancellation.Token.ThrowIfCancellationRequested(); await action(cancellation.Token,Progress); if(reviewAfter) { await EnsureAlignmentAuditAsync(cancellation.Token,Progress); await EnsureReferenceDiscoveryAsync(cancellation.Token,Progress); } Status.Text="Operación completada · originales intactos."; }
  catch(OperationCanceledException){Status.Text="Operación cancelada. Se conserva el último resultado completo.";}
  catch(MapScreeningException cleanFailure)
  { screeningFailure=cleanFailure.Diagnostic;Status.Text="Sin mapa nuevo. Consulte los motivos del cribado; el resultado anterior se conserva.";}
  catch(Exception x){Status.Text="No completado · "+x.Message; if(!suppressError) Dialogs.Message(this,x.Message,"PelbeTor Prime · revise este paso",MessageBoxButton.OK,MessageBoxImage.Warning);}
  finally{cancellation.Dispose();cancellation=null;busy=false;RefreshBatchWorkspace();RefreshFigureExport();BusyBar.Visibility=Visibility.Collapsed;CancelButton.IsEnabled=false;ExplorerPanel.IsEnabled=Plot.IsEnabled=InspectorPanel.IsEnabled=true;RefreshAdvice();MaybeSuggest();await CaptureRecoveryAsync("after-operation");}
  // This dialog opens after finally, so busy is already false and the panels are enabled when it
  // asks to open options or jump to a ppm in the spectra.
  if(screeningFailure is not null){var window=new ScreeningFailureWindow(this,screeningFailure);window.ShowDialog();
   if(window.RequestedAction=="options")Options_Click(this,new());
   else if(window.SelectedPpm is not null){SelectPpm(window.SelectedPpm.Value);Spectra_Click(this,new());}}
 }
 /// <summary>
 /// Unlike Work, this sets no busy flag and captures no recovery. Any exception goes to both the
 /// status line and a dialog.
 /// </summary>
 void Safe(Action action){try{if(busy){Status.Text="Espere o cancele la operación actual.";return;}action();}catch(Exception error){Status.Text=error.Message;Dialogs.Message(this,error.Message,"Prime · revise este paso",MessageBoxButton.OK,MessageBoxImage.None);}}
 // As every calculation of this window, the map is confirmed against the reviewed scientific configuration first.
 async void MapButton_Click(object sender,RoutedEventArgs e){if(busy)return;PrimeMapOptions options;try{options=ReadOptions();if(!ReviewScientificConfigurationBeforeCalculation(options))return;}catch(Exception error){Status.Text=error.Message;return;}
  // The calculation runs on the thread pool with the cancellation token. ShowMap resumes on the UI
  // context after the await.
  await Work("Calculando mapa…",async(ct,p)=>ShowMap(await Task.Run(()=>MapPipeline.Calculate(Study,options,p,ct),ct),options));}
 /// <summary>
 /// Both the map and the options that produced it are stored, so the session and the controls agree
 /// on the settings behind the shown map.
 /// </summary>
 void ShowMap(PrimeMap map,PrimeMapOptions options){session.Map=map;session.Options=options;loading=true;SyncOptionControls();loading=false;Plot.Set(Study,map,true);UpdateMapUi();}
 void Cancel_Click(object sender,RoutedEventArgs e){cancellation?.Cancel();Status.Text="Cancelación solicitada. Algunos motores externos terminan al llegar a su siguiente punto de control.";}
 async void Import_Click(object sender,RoutedEventArgs e){if(busy)return;OpenFolderDialog folder=new() {Title="Seleccione la adquisición Bruker (carpetas numéricas)"};if(!Dialogs.Show(folder,this).GetValueOrDefault())return;
  // Experiments found in the folder are split into ramps, and only complete ramps are kept for the
  // suggestion.
  var ramps=RampDetector.Split(new BrukerSpectrumService().Discover(folder.FolderName)).Where(RampDetector.IsComplete).ToArray();
  // The first complete ramp gives the range from its first to its last experiment number, for
  // example 10 and 32 give "10:32"; with no complete ramp, "10:32" is offered.
  var suggested=ramps.Length==0?"10:32":$"{ramps[0][0].Number}:{ramps[0][^1].Number}";
  var fields=Dialogs.Fields(this,"Importar rampa Bruker","Seleccione UNA rampa. Se comprobarán ejes, amplitudes, RG/NS, secuencia, d20 y temperatura. La lectura no modifica archivos.",("experiments","Experimentos (ej. 10:32)",suggested),("process","Número de procesado pdata","1"),("bin","Puntos por bin espectral (1 conserva toda la resolución; 16 acelera)","16"));if(fields==null)return;
  // Confirmation comes after the fields dialog, so cancelling the fields never touches recovery.
  if(!await ConfirmRecoveryReplacementAsync())return;
  // int.Parse runs inside the Task.Run lambda, so non-numeric process or bin text throws there and
  // Work reports it in a dialog.
  await Work("Importando originales…",async(ct,p)=>SetStudy(await PrimeOperation.ReadyToCommitAsync(Task.Run(()=>PrimeImport.Bruker(folder.FolderName,fields["experiments"],int.Parse(fields["process"]),int.Parse(fields["bin"]),p,ct),ct),ct)));}
 async void Open_Click(object sender,RoutedEventArgs e){if(busy)return;OpenFileDialog dialog=new(){Filter="Proyecto / lote Prime|*.prime.json;*.prime-batch.json;proyecto.json|JSON|*.json"};if(!Dialogs.Show(dialog,this).GetValueOrDefault())return;await OpenProjectPathAsync(dialog.FileName);}
 internal async Task OpenProjectPathAsync(string path,bool showWholeMap=false) {
  // Opening waits until recovery initialization has completed before confirming replacement.
  await recoveryInitialized.Task;
  if(!await ConfirmRecoveryReplacementAsync())return;
  // The file is first tried as a batch document; a null result means it is opened as a single
  // project. MarkRecoverySaved runs after RefreshSession, so the freshly opened file counts as
  // already saved.
  await Work("Abriendo proyecto…",async(_,_)=>{var batch=await PrimeOperation.ReadyToCommitAsync(LoadBatchWorkspaceAsync(path,default));if(batch!=null){await PrimeOperation.FinishCommitAsync(SetBatchWorkspace(batch,path,showWholeMap));return;}var opened=await PrimeOperation.ReadyToCommitAsync(PrimeJson.OpenAsync(path,default));await PrimeOperation.FinishCommitAsync(() => {DetachBatchWorkspace();session=opened;distributionSettings=session.Distributions.LastOrDefault()?.Settings is { } lastSettings?PrimeJson.Clone(lastSettings):DistributionAnalysis.Defaults();projectPath=path;RefreshSession();MarkRecoverySaved();});},false);
 }
 /// <summary>
 /// A loaded batch document takes the batch save path; otherwise the working project is saved.
 /// </summary>
 async void Save_Click(object sender,RoutedEventArgs e){if(batchDocument!=null)await SaveBatchWithDialogAsync();else await SaveWorkingProjectAsync();}
 Task<bool> SaveWorkingProjectAsync()=>SaveWorkingProjectFromAsync(this);
 async Task<bool> SaveWorkingProjectFromAsync(Window dialogOwner)
 {if(busy)return false;if(session.Study is null){Status.Text="No hay estudio que guardar.";return false;}var owner=dialogOwner;SaveFileDialog dialog=new(){Filter="Proyecto Prime|*.prime.json",FileName=projectPath.Length==0?"estudio.prime.json":Path.GetFileName(projectPath)};
  // Instead of Work, this disables the whole window, so no review or before-operation capture
  // runs. Cancelling the file dialog returns before busy is set.
  if(!Dialogs.Show(dialog,owner).GetValueOrDefault())return false;busy=true;IsEnabled=false;BusyBar.Visibility=Visibility.Visible;Status.Text=PelbeTor.Core.UiText.Language=="es"?"Guardando una copia del proyecto…":"Saving a project snapshot…";
  // The session and editor are captured on the UI thread before Task.Run. The clone is validated
  // before the editor is attached and written, so a failed validation writes nothing.
  try{var ownedSession=session;var editor=CaptureWorkingEditor();var path=dialog.FileName;await Task.Run(async()=>{var snapshot=PrimeJson.Clone(ownedSession);PrimeArchiveValidation.ValidateArchive(snapshot);snapshot.WorkingEditor=editor;await PrimeJson.SaveAsync(path,snapshot).ConfigureAwait(false);});
   // The live session gets the editor only after the write succeeds; a failure leaves
   // WorkingEditor and projectPath as they were.
   session.WorkingEditor=editor;
   projectPath=path;
   MarkRecoverySaved();
   Status.Text=PelbeTor.Core.UiText.T("Proyecto guardado.");return true;}
  catch(Exception error){Status.Text=PelbeTor.Core.UiText.TranslateDisplay(error.Message);Dialogs.Message(owner,error.Message,"Prime · revise este paso",MessageBoxButton.OK,MessageBoxImage.None);return false;}
  finally{busy=false;IsEnabled=true;BusyBar.Visibility=Visibility.Collapsed;await CaptureRecoveryAsync("after-save");}}
 async void Export_Click(object sender,RoutedEventArgs e)
 {await ExportSameRevisionReportsAsync();}
 /// <summary>
 /// Detection reruns on the current study and replaces the list. For example, 12 maxima with 3
 /// flagged broad report "12 máximos detectados; 3 anchos".
 /// </summary>
 void Detect_Click(object sender,RoutedEventArgs e){Safe(()=>{peaks=Signals.Detect(Study);PeaksList.ItemsSource=peaks;Status.Text=$"{peaks.Length} máximos detectados; {peaks.Count(p=>p.Broad)} anchos. Hipótesis de forma, no identificación.";});}
 /// <summary>
 /// Ignored while loading, so refilling PeaksList during RefreshSession does not move the
 /// selection.
 /// </summary>
 void Peak_Changed(object sender,SelectionChangedEventArgs e){if(loading)return;if(PeaksList.SelectedItem is DetectedPeak p)SelectPpm(p.Ppm);}
 /// <summary>
 /// The label uses four decimals, so 7.26 shows as "δ 7.2600 ppm". Advice is refreshed and a
 /// suggestion may follow each selection.
 /// </summary>
 void SelectPpm(double ppm){selected=ppm;Plot.Selection=ppm;Plot.InvalidateVisual();SelectedLabel.Text=$"δ {ppm:F4} ppm";RefreshAdvice();MaybeSuggest();}}
