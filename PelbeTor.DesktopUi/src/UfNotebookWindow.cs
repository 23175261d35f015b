/*
 * Builds a WPF window that turns one raw ultrafast CPMG acquisition into echo profiles, inverts
 * them into a D–T₂ map with either a trust-region (TRAIn2D) or FISTA solver, and can then fit a
 * descriptive 2D Gaussian field over that map. The path runs through Prepare (raw → profiles),
 * then CalculateAsync (profiles → fit on a worker thread), then RebuildGaussianFieldAsync (fit →
 * Gaussian field and display samples). Any edit to a processing or algorithm field calls
 * InvalidateResult, which drops profiles, fit and field together. The fieldGeneration counter and
 * the cancellation sources let background results that finish late be discarded instead of shown.
 * ShowReviewedResult loads an earlier checked result, and BuildTraceabilityExport serialises the
 * current state.
 */
using System; using System.Linq; using System.Threading; using System.Threading.Tasks;
using System.Windows; using System.Windows.Controls; using PelbeTor.Core;
namespace PelbeTor.DesktopUi;
public sealed class UfNotebookWindow : Window
{
 /// <summary>
 /// Default texts for the processing and algorithm inputs; the algorithm defaults match the values
 /// that UsesStandardAlgorithmValues compares against and that RestoreStandardAlgorithmValues
 /// writes back.
 /// </summary>
 readonly UltrafastCpmgRaw raw; readonly TextBox gradient=Field("0.535"),sweep=Field("480000"),crop=Field("6"),drop=Field("1"),center=Field("0"),dmin=Field("0.01"),dmax=Field("3"),nd=Field("32"),tmin=Field("0.04"),tmax=Field("3"),nt=Field("24"),lambda=Field("0.001"),iterations=Field("5000"),termFac=Field("1.02");
 readonly ComboBox method=new(){ItemsSource=new[]{"TRAIn2D · C# · adaptación propia","FISTA 2D · C# · variante propia"},SelectedIndex=0,Margin=new(3)}; readonly CheckBox historicalPruning=new(){Content="Recorte histórico <10⁻⁶ del máximo",Margin=new(4)}; readonly TextBlock methodHelp=Text(""),status=Text("Seleccione y compruebe parámetros. No se presupone que sean transferibles del experimento 10 al 1502."),result=Text("");
 readonly CheckBox filter=new(){Content="Retirar GRPDLY como en el cuaderno",IsChecked=true,Margin=new(4)}, reverse=new(){Content="Invertir sentido de codificación b",Margin=new(4)},accept=new(){Content="Acepto uso exploratorio: Gmax/sweep por comprobar, b aproximado, perfil uniforme supuesto y magnitud sin corregir",Margin=new(4),MaxWidth=290};
 readonly ComboBox coordinates=new(){ItemsSource=new[]{"Cuaderno · extremos inclusivos","Variante propia · centros FFT"},SelectedIndex=0,Margin=new(3)}, view=new(){ItemsSource=new[]{"Perfiles adquiridos seleccionados","Mapa D–T₂ efectivo","Residuos en espacio–eco"},SelectedIndex=0,Margin=new(4)};
 /// <summary>
 /// The 350 ms debounce delays a Gaussian refit while the user is still typing in the model
 /// options, so each keystroke does not start a new fit.
 /// </summary>
 readonly CheckBox gaussianEnabled=new(){Content="Modelar campo gaussiano 2D automáticamente · conservar señal original",IsChecked=true,Margin=new(4)}; readonly TextBox maximumGaussians=Field("48"),gaussianErrorPercent=Field("6"),sigmaLogD=Field("0.6"),sigmaLogT2=Field("0.6"); readonly TextBlock modelStatus=Text("Campo 2D en log D / log T₂, descriptivo. No convierte componentes en especies ni modifica la inversión."); readonly System.Windows.Threading.DispatcherTimer modelDebounce=new(){Interval=TimeSpan.FromMilliseconds(350)};
 /// <summary>
 /// A non-null cancellation means an inversion is running. fieldGeneration is increased by every
 /// action that makes a Gaussian fit stale, and closed stops late callbacks from touching the UI
 /// after the window is closing.
 /// </summary>
 readonly UfNotebookPlot plot=new(){MinHeight=300}; readonly StackPanel fields=new(); readonly TextBlock algorithmSettingsStatus=Text(""); readonly Expander algorithmAdvanced=new(){IsExpanded=false,Margin=new(4)}; readonly Button run,prepare,export; CancellationTokenSource? cancellation,fieldCancellation; long fieldGeneration; bool closed; UfGaussianField? gaussianField; UfGaussianDisplay? gaussianDisplay; UfNotebookProfiles? profiles; UfSeparableResult? fit; UfSeparableSettings? fittedSettings;
 /// <summary>
 /// acceptReview is used only by the guided-workflow window opened from the header. In the
 /// constructor body, accept's text is replaced by a wrapping TextBlock so that the long disclaimer
 /// fits within its 290-pixel MaxWidth.
 /// </summary>
 public UfNotebookWindow(Window owner, UltrafastCpmgRaw input,Action<ScientificReviewRecord>? acceptReview=null)
 { raw=input; Owner=owner; Title="Prime · ultrafast D–T₂ · TRAIn2D / FISTA C#"; Width=1210; Height=850; MinWidth=940; MinHeight=650; WindowStartupLocation=WindowStartupLocation.CenterOwner; SetResourceReference(StyleProperty,typeof(Window)); SetResourceReference(BackgroundProperty,"CanvasBrush"); SetResourceReference(ForegroundProperty,"InkBrush"); var root=new DockPanel{Margin=new(16)}; Content=root; accept.Content=Text("Acepto uso exploratorio: Gmax/sweep por comprobar, b aproximado, perfil uniforme supuesto y magnitud sin corregir");
  // The header reads raw.Real[0] and the first 16 characters of SourceHash, so it expects at least
  // one echo row and a hash of 16 or more characters; otherwise construction throws.
  var header=new StackPanel(); header.Children.Add(new TextBlock{Text="Ultrafast D–T₂ · laboratorio C#",FontSize=25,FontWeight=FontWeights.SemiBold}); header.Children.Add(Text(UiText.F($"{raw.Title} · {raw.TemperatureK:F3} K adquiridos · {raw.Real.Length} ecos × {raw.Real[0].Length} complejos · {raw.SourceHash[..16]}…"))); header.Children.Add(ActionButton(Pick("Recorrido guiado / calibración y controles…","Guided workflow / calibration and controls…"),()=>new SequenceWorkflowWindow(this,raw,acceptReview).Show())); DockPanel.SetDock(header,Dock.Top); root.Children.Add(header);
  var statusPanel=new StackPanel(); statusPanel.Children.Add(status); DockPanel.SetDock(statusPanel,Dock.Bottom); root.Children.Add(statusPanel);
  var grid=new Grid(); grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(310)}); grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)}); root.Children.Add(grid); var left=new ScrollViewer{Content=fields,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new(0,0,12,0)}; grid.Children.Add(left);
  fields.Children.Add(Text("1 · Procesado espacial y supuestos"));
  fields.Children.Add(Text("Gmax nominal del cuaderno: 0,535 T/m. No es la calibración TBO ni una calibración independiente.")); Add("Gmax / T·m⁻¹",gradient); Add("Barrido chirp / Hz",sweep); Add("Centro espacial / Hz",center); fields.Children.Add(new Expander{Header=Pick("Avanzado · procesado espacial","Advanced · spatial processing"),Content=AdvancedProcessingPanel(),IsExpanded=false,Margin=new(4)}); fields.Children.Add(accept);
  prepare=ActionButton("Preparar perfiles",Prepare); fields.Children.Add(prepare);
  fields.Children.Add(algorithmSettingsStatus);
  algorithmAdvanced.Header=Pick("Avanzado · algoritmo seleccionado","Advanced · selected algorithm");
  algorithmAdvanced.Content=AlgorithmOptionsPanel();
  fields.Children.Add(algorithmAdvanced);
  fields.Children.Add(methodHelp);
  RefreshMethod();
  fields.Children.Add(new Expander{Header="3 · Campo gaussiano 2D · opciones avanzadas",Content=GaussianModelOptionsPanel(),Margin=new(4)});
  // Cancel signals both the inversion and the Gaussian fit. The run and export buttons discard
  // their tasks with `_=` because CalculateAsync and Export catch their own errors.
  var mid=new DockPanel(); Grid.SetColumn(mid,1); grid.Children.Add(mid); var actions=new WrapPanel(); method.MinWidth=260; actions.Children.Add(method); run=ActionButton("Calcular D–T₂ exploratorio",()=>_=CalculateAsync()); actions.Children.Add(run); actions.Children.Add(ActionButton("Cancelar",()=>{cancellation?.Cancel();fieldCancellation?.Cancel();})); export=ActionButton("Exportar trazabilidad…",()=>_=Export()); actions.Children.Add(export); actions.Children.Add(view); DockPanel.SetDock(actions,Dock.Top); mid.Children.Add(actions);
  var results=new StackPanel(); results.Children.Add(modelStatus); results.Children.Add(result); var resultScroll=new ScrollViewer{Content=results,MaxHeight=180,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}; DockPanel.SetDock(resultScroll,Dock.Bottom); mid.Children.Add(resultScroll); mid.Children.Add(plot);
  // The final ItemsSource holds five views. Indices 3 and 4 (field residual, pure Gaussian model)
  // are the ones RefreshFieldView and BuildTraceabilityExport treat as Gaussian-only. Any edit to
  // a text box or checkbox wipes the current result, so no stale result is shown.
  view.SelectionChanged+=(_,_)=>{plot.Mode=view.SelectedIndex;RefreshFieldView();}; foreach(var box in new[]{gradient,sweep,crop,drop,center,dmin,dmax,nd,tmin,tmax,nt,lambda,iterations,termFac}) box.TextChanged+=(_,_)=>{InvalidateResult();RefreshAlgorithmSettingsStatus();}; foreach(var box in new[]{filter,reverse,accept,historicalPruning}){box.Checked+=(_,_)=>InvalidateResult();box.Unchecked+=(_,_)=>InvalidateResult();} method.SelectionChanged+=(_,_)=>{RefreshMethod();InvalidateResult();RefreshAlgorithmSettingsStatus();}; historicalPruning.Checked+=(_,_)=>RefreshAlgorithmSettingsStatus(); historicalPruning.Unchecked+=(_,_)=>RefreshAlgorithmSettingsStatus(); RefreshAlgorithmSettingsStatus(); coordinates.SelectionChanged+=(_,_)=>InvalidateResult(); view.ItemsSource=new[]{"Perfiles adquiridos seleccionados","Mapa D–T₂ efectivo · representación activa","Residuos de inversión en espacio–eco","Residuo del campo · original − modelo","Modelo gaussiano puro · no conserva todo"};
  // Each Gaussian option edit discards the current field and restarts the debounce, but only if an
  // inversion exists and modelling is enabled. When the plot reports a change, the handler is
  // marshalled back to the dispatcher and checks closed before doing anything.
  gaussianEnabled.Checked+=(_,_)=>{RefreshFieldView();_=RebuildGaussianFieldAsync();}; gaussianEnabled.Unchecked+=(_,_)=>{fieldGeneration++;fieldCancellation?.Cancel();modelDebounce.Stop();RefreshFieldView();}; foreach(var box in new[]{maximumGaussians,gaussianErrorPercent,sigmaLogD,sigmaLogT2})box.TextChanged+=(_,_)=>{fieldGeneration++;fieldCancellation?.Cancel();gaussianField=null;gaussianDisplay=null;RefreshFieldView();modelDebounce.Stop();if(fit is not null&&gaussianEnabled.IsChecked==true)modelDebounce.Start();}; modelDebounce.Tick+=(_,_)=>{modelDebounce.Stop();_=RebuildGaussianFieldAsync();}; plot.GaussianFieldInvalidated+=(_,_)=>Dispatcher.BeginInvoke(new Action(()=>{if(closed)return;fieldGeneration++;fieldCancellation?.Cancel();gaussianField=null;gaussianDisplay=null;RefreshFieldView();modelStatus.Text+=" La adquisición/rejilla/señal ha cambiado; el campo anterior se ha descartado.";}));
  // Raising fieldGeneration here makes any Gaussian fit still in flight fail its generation check
  // and leave the UI alone.
  Closing+=(_,_)=>{closed=true;fieldGeneration++;modelDebounce.Stop();cancellation?.Cancel();fieldCancellation?.Cancel();};
 }
 /// <summary>
 /// Pick returns the Spanish text only when UiText.Language is exactly "es"; any other language
 /// gets English.
 /// </summary>
 static TextBox Field(string value)=>new(){Text=value,Margin=new(4),MinHeight=28}; static string Pick(string es,string en)=>UiText.Language=="es"?es:en; static TextBlock Text(string value)=>new(){Text=UiText.TranslateDisplay(value),TextWrapping=TextWrapping.Wrap,Margin=new(4)}; void Add(string label,TextBox box){fields.Children.Add(Text(label));fields.Children.Add(box);}
 /// <summary>
 /// Exceptions thrown synchronously by an action are shown in the status line rather than
 /// propagated. For async actions this covers only the part before their first await.
 /// </summary>
 Button ActionButton(string title,Action action){var b=new Button{Content=UiText.T(title),Margin=new(4)};b.Padding=new(10,7,10,7);b.Click+=(_,_)=>{try{action();}catch(Exception ex){status.Text=UiText.T("No completado: ")+UiText.T(ex.Message);}};return b;}
 public bool AdvancedAlgorithmExpanded=>algorithmAdvanced.IsExpanded;
 /// <summary>
 /// Exact double comparisons are intended here, because the defaults are parsed from the same
 /// literal texts. Which extra field is checked depends on the method: TRAIn needs termFac 1.02
 /// with pruning off, FISTA needs λ 0.001. Any unparseable field counts as non-standard.
 /// </summary>
 public bool UsesStandardAlgorithmValues{get{try{return Number(dmin)==0.01&&Number(dmax)==3&&Integer(nd)==32&&Number(tmin)==0.04&&Number(tmax)==3&&Integer(nt)==24&&Integer(iterations)==5000&&(method.SelectedIndex==0?Number(termFac)==1.02&&historicalPruning.IsChecked!=true:Number(lambda)==0.001);}catch(ArgumentException){return false;}}}
 void RefreshAlgorithmSettingsStatus(){algorithmSettingsStatus.Text=UsesStandardAlgorithmValues?Pick("Algoritmo: valores estándar · abrir Avanzado para personalizar","Algorithm: standard values · open Advanced to customize"):Pick("Algoritmo: valores personalizados/importados · revisar en Avanzado","Algorithm: custom/imported values · review in Advanced");}
 public void RestoreStandardAlgorithmValues(){dmin.Text="0.01";dmax.Text="3";nd.Text="32";tmin.Text="0.04";tmax.Text="3";nt.Text="24";lambda.Text="0.001";iterations.Text="5000";termFac.Text="1.02";historicalPruning.IsChecked=false;RefreshAlgorithmSettingsStatus();}
 /// <summary>
 /// Parsing tries the current culture first and then the invariant culture. With a comma-decimal
 /// culture, "0,535" parses on the first try; "0.535" fails there, because Float does not allow
 /// thousands separators, and then parses as 0.535 on the second try. Infinite or NaN values are
 /// not rejected here.
 /// </summary>
 static double Number(TextBox box) { if(!double.TryParse(box.Text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.CurrentCulture,out var value) && !double.TryParse(box.Text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out value)) throw new ArgumentException("Valor numérico inválido."); return value; }
 /// <summary>
 /// Accepts only whole numbers from 0 to 100000. For example, "32" returns 32, while "32.5", "-1"
 /// and "100001" throw. The narrower per-method bin and iteration ranges shown in the labels are
 /// not checked in this window.
 /// </summary>
 static int Integer(TextBox box) { var value=Number(box); if(!double.IsFinite(value)||value!=Math.Truncate(value)||value<0||value>100000) throw new ArgumentException("Se requiere entero entre 0 y 100000, dentro de los límites del método."); return (int)value; }
 /// <summary>
 /// Enables termFac and pruning for TRAIn and λ for FISTA, so only the parameters the selected
 /// solver reads can be edited.
 /// </summary>
 void RefreshMethod(){bool t=method.SelectedIndex==0;termFac.IsEnabled=historicalPruning.IsEnabled=t;lambda.IsEnabled=!t;methodHelp.Text=t?"Método TRAIn: Xu y Zhang (2014), DOI 10.1021/ac402698h. Implementación C# del código aportado y operador 2D: η², región de confianza, Steihaug y parada term_fac × residuo NNLS. No usa λ. Sin recorte por defecto.":"FISTA: Beck y Teboulle (2009), DOI 10.1137/080716542. ITAMeD: Urbańczyk et al. (2013), DOI 10.1021/ac3032004. Variante C# 2D con penalización L1, paso espectral, reinicio y parada KKT; sin recorte final.";}
 /// <summary>
 /// TRAIn results (Train2D non-null) report the residual ratio against the NNLS residual and the
 /// termFac target. FISTA results report relative KKT instead.
 /// </summary>
 static string Describe(UfSeparableResult value) { var trainDiagnostics=value.Train2D; string convergence=trainDiagnostics is null?$"{(value.Converged?"KKT alcanzado":"REVISAR CONVERGENCIA")} · KKT {value.RelativeKkt:G4}":$"{(value.Converged?"Objetivo TRAIn alcanzado":"REVISAR: "+trainDiagnostics.StopReason)} · ||residuo||/||NNLS|| {trainDiagnostics.ResidualToNnls:G6} (objetivo ≤ {trainDiagnostics.Settings.TermFac:G6}) · ||NNLS|| {trainDiagnostics.NnlsResidualNorm:G6}"; return $"{value.Method}\n{convergence} · residuo {value.RelativeResidual:P2} · peso en bordes {value.BoundaryFraction:P2} · {value.Iterations} iteraciones\n{value.Notice}"; }
 /// <summary>
 /// Clears profiles, fit, settings and Gaussian state together, and raises the generation so a
 /// Gaussian fit still running cannot publish into the cleared state.
 /// </summary>
 void InvalidateResult(){ fieldGeneration++; fieldCancellation?.Cancel(); modelDebounce.Stop(); gaussianField=null; gaussianDisplay=null; profiles=null;fit=null;fittedSettings=null;plot.Profiles=null;plot.Fit=null;plot.InvalidateVisual();result.Text="";plot.GaussianField=null;plot.GaussianDisplay=null;modelStatus.Text="Campo gaussiano pendiente de una inversión de esta adquisición y parámetros.";status.Text="Parámetros cambiados: prepare y calcule de nuevo. No se muestran resultados de otra configuración.";}
 /// <summary>
 /// Does nothing while an inversion is running. Parse errors in the processing fields throw before
 /// any state is touched, and the caller shows them.
 /// </summary>
 void Prepare(){ if(cancellation is not null)return; var recipe=new UfNotebookRecipe(Number(gradient),Number(sweep),filter.IsChecked==true,coordinates.SelectedIndex==0,Integer(drop),Integer(crop),reverse.IsChecked==true,Number(center),accept.IsChecked==true); fieldGeneration++;fieldCancellation?.Cancel();modelDebounce.Stop();gaussianField=null;gaussianDisplay=null;
  // Preparing new profiles drops any previous fit, because that fit was computed from different
  // profiles.
  profiles=UltrafastNotebook.Prepare(raw,recipe); fit=null;
  // Switching to view 0 shows the freshly prepared profiles. The result line reports the min and
  // max b and the first and last echo times used.
  fittedSettings=null; plot.Profiles=profiles;plot.Fit=null;plot.GaussianField=null;plot.GaussianDisplay=null;view.SelectedIndex=0;plot.InvalidateVisual();modelStatus.Text="Campo gaussiano pendiente de la inversión: no se reutiliza el modelo de otra configuración.";status.Text=profiles.Notice; result.Text=$"b seleccionado: {profiles.BSi.Min():G5}…{profiles.BSi.Max():G5} s/m² · ecos {profiles.EchoTimesSeconds[0]:G4}…{profiles.EchoTimesSeconds[^1]:G4} s.\nLa inversión usa todos estos puntos, sin umbral visual. Cambie orientación/filtro sólo con evidencia; mejorar el residuo no valida la elección.";}
 async Task CalculateAsync()
 {
  // Guards against a second run while one is active; cancellation is set only after Prepare
  // succeeds.
  if(cancellation is not null)return;
  try
  {
   // Re-running Prepare makes the inversion always use profiles built from the current field
   // values, never an older preparation.
   Prepare(); bool train=method.SelectedIndex==0;
   // D inputs are in units of 10⁻⁹ m²/s, so the defaults 0.01 and 3 become 1e-11 and 3e-9 m²/s.
   // TRAIn gets λ = 0 because it does not use it.
   UfSeparableSettings settings=new(Number(dmin)*1e-9,Number(dmax)*1e-9,Integer(nd),Number(tmin),Number(tmax),Integer(nt),train?0:Number(lambda),Integer(iterations));
   Train2DSettings? trainSettings=train?new(settings.MaximumIterations,Number(termFac),historicalPruning.IsChecked==true):null;
   // localCancellation is captured so that progress reports can tell whether they still belong to
   // this run. All inputs are locked until the finally block.
   var current=profiles!;cancellation=new CancellationTokenSource();var localCancellation=cancellation;(fields.IsEnabled,method.IsEnabled,run.IsEnabled,prepare.IsEnabled,export.IsEnabled)=(false,false,false,false,false);status.Text="Invirtiendo en C# · operador separable sin matriz Kronecker · puede cancelar.";
   // A progress report updates the status only while cancellation is still this run's source. Once
   // finally resets it to null, late reports are ignored.
   var token=cancellation.Token; var progress=new Progress<Train2DProgress>(p=>{if(!Dispatcher.HasShutdownStarted)Dispatcher.BeginInvoke(()=>{if(ReferenceEquals(cancellation,localCancellation))status.Text=$"{p.Stage} · iteración {p.Iteration} · ||residuo|| {p.ResidualNorm:G6} · puede cancelar.";});});
   // The solver runs on the thread pool with the cancellation token. Only TRAIn2D receives
   // progress reports; cancellation surfaces as OperationCanceledException.
   fit=await Task.Run(()=>train?UfTrain2D.Fit(current,settings,trainSettings,token,progress):UfSeparableFista.Fit(current,settings,token));
   // Settings are recorded only after a successful fit, so the export never pairs a fit with
   // settings it was not computed from.
   fittedSettings=settings; plot.Fit=fit; view.SelectedIndex=1;plot.InvalidateVisual();result.Text=Describe(fit);
   // The Gaussian rebuild handles its own errors and cancellation, so a field failure does not
   // turn the inversion into "not completed".
   await RebuildGaussianFieldAsync();
   status.Text="Resultado exploratorio. No se incorpora automáticamente a DOSY, Mw ni informes cuantitativos. Originales intactos.";
  }
  catch(OperationCanceledException){status.Text="Cálculo cancelado; no se conserva un resultado parcial.";}
  catch(Exception ex){status.Text="No completado: "+ex.Message;}
  finally{cancellation?.Dispose();cancellation=null;(fields.IsEnabled,method.IsEnabled,run.IsEnabled,prepare.IsEnabled,export.IsEnabled)=(true,true,true,true,true);}
 }
 /// <summary>
 /// Export needs prepared profiles; a missing fit or Gaussian field is exported as null. Cancelling
 /// the dialog returns without writing anything.
 /// </summary>
 async Task Export(){try{if(profiles is null)throw new InvalidOperationException("Prepare perfiles primero.");var dialog=new Microsoft.Win32.SaveFileDialog{Filter="JSON|*.json",FileName="ultrafast-cuaderno-exploratorio.json"};if(dialog.ShowDialog(this)!=true)return;await TraceabilityService.WriteJsonAndHashAsync(dialog.FileName,BuildTraceabilityExport());status.Text="Exportados datos seleccionados, índices, parámetros, predicción, residuos, proyecciones y SHA-256. No es validación experimental.";}catch(Exception ex){status.Text=ex.Message;}}

 /// <summary>
 /// The error target is entered as a percent and stored as a fraction, so 6 becomes 0.06.
 /// </summary>
 UfGaussianFieldOptions FieldOptions()=>new(){MaximumComponents=Integer(maximumGaussians),TargetRelativeError=Number(gaussianErrorPercent)/100d,MaximumSigmaLog10D=Number(sigmaLogD),MaximumSigmaLog10T2=Number(sigmaLogT2)};
 void RefreshFieldView()
 {
  // Views 3 and 4 need a Gaussian field, so without one the view falls back to the D–T₂ map.
  // Changing SelectedIndex fires the view handler, which calls this method once more with index 1.
  if((gaussianEnabled.IsChecked!=true||gaussianField is null)&&view.SelectedIndex>=3)view.SelectedIndex=1; plot.GaussianField=gaussianField; plot.GaussianDisplay=gaussianDisplay; plot.UseGaussianField=gaussianEnabled.IsChecked==true; plot.InvalidateVisual();
  // The status text has three states: modelling off, enabled but no field yet, or a field with its
  // diagnostics, labelled by which view is active.
  modelStatus.Text=gaussianEnabled.IsChecked==true?gaussianField is null?"ORIGINAL visible · campo 2D pendiente o no disponible; no se muestra un campo de otra inversión.":UiText.F($"{UiText.T(view.SelectedIndex==4?"MODELO GAUSSIANO PURO · excluye señal no ajustada":view.SelectedIndex==3?"RESIDUO ORIGINAL − MODELO · firmado":"MODELO + SEÑAL CONSERVADA")} · {gaussianField.Components.Length} gaussianas · error {gaussianField.RelativeError:P1} · señal no ajustada {gaussianField.PreservedAreaFraction:P1} · área visual añadida al mapa conservado {gaussianField.AddedAreaFraction:P1}. {UiText.TranslateDisplay(gaussianField.Status)}\nDiagnósticos de la rejilla original. Vista fina descriptiva y sus proyecciones del mismo campo; no concentra ni identifica especies."):"ORIGINAL · inversión intacta; proyecciones de su densidad en log D / log T₂. Modelado automático desactivado.";
 }
 public async Task RebuildGaussianFieldAsync()
 {
  // Returns after a refresh when there is nothing to model. Otherwise it cancels any earlier fit
  // and takes a new generation number that identifies this run.
  if(closed||gaussianEnabled.IsChecked!=true||fit is null){RefreshFieldView();return;} modelDebounce.Stop(); fieldCancellation?.Cancel(); long generation=++fieldGeneration; var localCancellation=fieldCancellation=new CancellationTokenSource();
  try
  {
   var source=fit; var options=FieldOptions(); gaussianField=null;gaussianDisplay=null;RefreshFieldView();modelStatus.Text="Modelando campo gaussiano 2D en log D / log T₂ · inversión original disponible · puede cancelar.";
   // Fitting and display sampling both run off the UI thread. The final token check catches a
   // cancellation that arrived after sampling finished.
   var output=await Task.Run(()=>UfGaussianField.Fit(source,options,localCancellation.Token));var display=await Task.Run(()=>UfGaussianDisplay.Sample(output,localCancellation.Token));localCancellation.Token.ThrowIfCancellationRequested();
   // A result is dropped silently if the window closed, a newer generation started, the fit it
   // came from was replaced, or modelling was switched off while it ran.
   if(closed||generation!=fieldGeneration||!ReferenceEquals(source,fit)||gaussianEnabled.IsChecked!=true)return;
   // The field is validated against the exact fit it was computed from before it becomes visible.
   output.Validate(source);gaussianField=output;gaussianDisplay=display;RefreshFieldView();
  }
  catch(OperationCanceledException){if(!closed&&generation==fieldGeneration){RefreshFieldView();modelStatus.Text+=" Modelado cancelado; la inversión original sigue disponible.";}}
  catch(Exception ex){if(!closed&&generation==fieldGeneration){gaussianField=null;gaussianDisplay=null;RefreshFieldView();modelStatus.Text+=" Modelado no completado: "+ex.Message;}}
  finally{if(ReferenceEquals(fieldCancellation,localCancellation))fieldCancellation=null;localCancellation.Dispose();}
 }
 /// <summary>
 /// Requires profiles. An existing Gaussian field must validate against the current fit, and throws
 /// if no fit exists. For view index 1, the exported representation depends on whether a Gaussian
 /// field is active.
 /// </summary>
 public object BuildTraceabilityExport() { if(profiles is null)throw new InvalidOperationException("Prepare perfiles primero."); gaussianField?.Validate(fit??throw new InvalidOperationException("No hay inversión para validar el campo.")); return new{Format="pelbetor.uf-notebook.v3",ExperimentalValidation=false,raw.SourceHash,raw.FilesSha256,raw.TemperatureK,Profiles=profiles,Settings=fittedSettings,TrainSettings=fit?.Train2D?.Settings,Result=fit,GaussianField=gaussianField,GaussianDisplay=gaussianDisplay,GaussianModelEnabled=gaussianEnabled.IsChecked==true,GaussianOptions=FieldOptions(),ActiveRepresentation=gaussianEnabled.IsChecked==true&&gaussianField!=null?"gaussian-model-plus-conserved-original":"original-inversion",DisplayedView=view.SelectedIndex==4?"gaussian-model-only":view.SelectedIndex==3?"signed-original-minus-gaussian-model":view.SelectedIndex==2?"signed-inversion-residual-in-acquisition-space":view.SelectedIndex==0?"acquired-profiles":gaussianEnabled.IsChecked==true&&gaussianField!=null?"gaussian-model-plus-conserved-original":"original-inversion",ViewIndex=view.SelectedIndex,GaussianSourceFingerprint=gaussianField?.SourceFingerprint,ActiveDensity="max(original-density, continuous Gaussian model-density); no source mutation; density per log10D/log10T2; finer display-only log-grid samples the analytic model and bilinear original; both displayed projections integrate this same active density; source-grid fit/area diagnostics are separate",Scope="D–T2 effective, not ppm–D. Gaussian components are descriptive, not species or quantitative concentrations. Added display area and retained signal are disclosed. Inversion source remains exported separately."}; }
 /// <summary>
 /// Accepts a result only if its source hash matches this acquisition and its input hash,
 /// recomputed here, matches the profiles and settings. Each field assignment fires TextChanged or
 /// SelectionChanged and so InvalidateResult, which is why profiles, settings and fit are assigned
 /// only after every control has been set. "R" formatting keeps the values round-trippable, and the
 /// Gaussian field is left to be rebuilt.
 /// </summary>
 public void ShowReviewedResult(UfNotebookProfiles input,UfSeparableSettings settings,UfSeparableResult output){void Set(TextBox box,double v)=>box.Text=v.ToString("R",System.Globalization.CultureInfo.InvariantCulture);var hash=output.Train2D is not null?UfTrain2D.Fingerprint(input,settings,output.Train2D.Settings):ScientificReliability.Hash(new{input,settings,method="uf-fista-csharp-modified-v1"});if(input.SourceHash!=raw.SourceHash||output.InputHash!=hash)throw new ArgumentException("Resultado y adquisición/parámetros no coinciden.");fieldGeneration++;fieldCancellation?.Cancel();modelDebounce.Stop();gaussianField=null;gaussianDisplay=null;plot.GaussianField=null;plot.GaussianDisplay=null;Set(gradient,input.Recipe.GmaxTeslaPerMeter);Set(sweep,input.Recipe.ChirpSweepHz);Set(center,input.Recipe.SpatialCenterHz);Set(crop,input.Recipe.CropEachEdge);Set(drop,input.Recipe.DiscardFirstEchoes);Set(dmin,settings.MinimumD*1e9);Set(dmax,settings.MaximumD*1e9);Set(nd,settings.DBins);Set(tmin,settings.MinimumT2);Set(tmax,settings.MaximumT2);Set(nt,settings.T2Bins);Set(lambda,settings.Lambda);Set(iterations,settings.MaximumIterations);filter.IsChecked=input.Recipe.RemoveDigitalFilter;reverse.IsChecked=input.Recipe.ReverseEncoding;accept.IsChecked=input.Recipe.ExploratoryAssumptionsAccepted;coordinates.SelectedIndex=input.Recipe.LegacyEndpoints?0:1;method.SelectedIndex=output.Train2D is null?1:0;if(output.Train2D is {} train){Set(termFac,train.Settings.TermFac);historicalPruning.IsChecked=train.Settings.HistoricalPruning;}profiles=input;fittedSettings=settings;fit=output;plot.Profiles=input;plot.Fit=output;view.SelectedIndex=1;plot.InvalidateVisual();result.Text=Describe(output);status.Text=input.Notice;RefreshFieldView();}

 object AdvancedProcessingPanel()
 {
  var panel=new StackPanel();
  panel.Children.Add(filter); panel.Children.Add(coordinates);
  panel.Children.Add(Text("Ecos iniciales excluidos")); panel.Children.Add(drop);
  panel.Children.Add(Text("Puntos excluidos en cada extremo")); panel.Children.Add(crop);
  panel.Children.Add(reverse);
  // Each reset change fires the invalidation handlers, so a restore also clears the current
  // result.
  panel.Children.Add(ActionButton(Pick("Restablecer procesado estándar","Restore standard processing"),()=>{filter.IsChecked=true;coordinates.SelectedIndex=0;drop.Text="1";crop.Text="6";reverse.IsChecked=false;}));
  return panel;
 }

 object AlgorithmOptionsPanel()
 {
  var panel=new StackPanel();
  panel.Children.Add(Text(Pick("Estos valores estándar no son una calibración experimental. Los ajustes importados se conservan hasta que usted los cambie.","Standard values are not experimental calibration. Imported settings remain unchanged until you edit them.")));
  void labeled(string label,TextBox box){panel.Children.Add(Text(label));panel.Children.Add(box);}
  // D bounds are entered in 10⁻⁹ m²/s and converted in CalculateAsync. termFac and pruning are
  // only enabled for TRAIn, and λ only for FISTA.
  labeled("D mínimo / 10⁻⁹ m²·s⁻¹",dmin); labeled("D máximo / 10⁻⁹ m²·s⁻¹",dmax); labeled("Bins D (TRAIn: 2–256; FISTA: 3–128)",nd); labeled("T₂ efectivo mínimo / s",tmin); labeled("T₂ efectivo máximo / s",tmax); labeled("Bins T₂ (TRAIn: 2–256; FISTA: 3–128)",nt); labeled("term_fac · sólo TRAIn2D (>1; ≤2)",termFac); panel.Children.Add(historicalPruning); labeled("λ · sólo FISTA, señal normalizada",lambda); labeled("Iteraciones (TRAIn ≤100000; FISTA ≤20000)",iterations);
  // The restore action also sets pruning off and refreshes the standard-values status line.
  panel.Children.Add(ActionButton(Pick("Restablecer valores estándar del algoritmo","Restore standard algorithm values"),RestoreStandardAlgorithmValues));
  return panel;
 }

 object GaussianModelOptionsPanel()
 {
  // The options panel shares its text boxes with the debounce handlers wired in the constructor,
  // so editing here triggers a delayed refit.
  var panel=new StackPanel(); panel.Children.Add(gaussianEnabled); void labeled(string label,TextBox box){panel.Children.Add(Text(label));panel.Children.Add(box);}
  labeled("Máximo de gaussianas descriptivas",maximumGaussians); labeled("Objetivo de error relativo / %",gaussianErrorPercent); labeled("σ máximo en log₁₀ D / décadas",sigmaLogD); labeled("σ máximo en log₁₀ T₂ / décadas",sigmaLogT2);
  panel.Children.Add(Text("El eje es D–T₂ efectivo, no ppm–D. Vista modelada = máximo(original, modelo): conserva la señal no ajustada y declara el área visual añadida. No es una nueva distribución cuantitativa."));
  return panel;
 }
}
