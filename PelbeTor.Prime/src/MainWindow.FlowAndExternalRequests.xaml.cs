/*
 * Turns main-window actions into changes of the shared session state: calibration references,
 * b-encoding templates, the acquisition technique, convection diagnosis and correction, the
 * assistant context, and inversion requests sent to external engines. Most long handlers return
 * while busy and run inside Work, which supplies a cancellation token and progress; Escape cancels
 * that token. Flow results depend on call order: Flow_Click fills session.Flow, CorrectFlow_Click
 * needs it and sets FinalCorrection, and importing a physical configuration or changing technique
 * clears both. CurrentContext builds the context that RefreshAdvice summarises and Advice_Click
 * opens.
 */
namespace PelbeTor.Prime.App;
using PelbeTor.Core;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

public partial class MainWindow : System.Windows.Window
{
 private void AddReference_Click(object sender,RoutedEventArgs e)=>Safe(()=>{
  // PPM vacío = dato NO introducido: nada que aceptar.
  if(selected is null) throw new InvalidOperationException("Seleccione la región real de la referencia en el espectro.");
  // The region is centred on the selected ppm with the half-width typed in HalfWidth, and its
  // expected D starts at zero for the editor to fill.
  var editor=new ReferenceEditorWindow(this,Study,session.Options.Calibration,
    new ReferenceRegion{Ppm=selected.Value,HalfWidthPpm=Dialogs.Number(HalfWidth.Text),ExpectedDAtAcquisition=0});
  // A cancelled dialog or an editor without a result adds nothing.
  if(editor.ShowDialog()!=true||editor.Result is null)return;
  session.Options.Calibration.References.Add(editor.Result);
  // A reviewed reference also switches calibration to internal references; an unreviewed one is
  // stored but leaves that switch as it was.
  if(editor.Result.Reviewed)session.Options.Calibration.UseInternalReferences=true;
  // Raising loading around the sync makes change handlers that check it, such as
  // Technique_Changed, ignore the programmatic control updates.
  loading=true;SyncOptionControls();loading=false;
  Status.Text="Definición de patrón añadida con su Rh/fuente. Confirme las condiciones y recalcule para aplicarla; los resultados previos no cambian.";
 });
 /// <summary>
 /// Exports an unapproved template with empty evidence and Reviewed false, so it only lists the
 /// experiments and b values for the user to complete.
 /// </summary>
 private async void EncodingTemplate_Click(object sender,RoutedEventArgs e){if(busy||session.Study==null)return;
  var dlg=new SaveFileDialog{Filter="JSON|*.json",FileName="codificacion_b.json"};if(Dialogs.Show(dlg,this)!=true)return;
  // When BSi is empty, B gets one zero per row, so a 12-row study writes 12 zeros; otherwise the
  // current b values are copied.
  await Work("Guardando plantilla sin aprobar…",async(ct,_)=>await PrimeJson.SaveAsync(dlg.FileName,new EncodingManifest{StudyFingerprint=Study.Fingerprint,
    Experiments=Study.Rows.Select(r=>r.Experiment).ToArray(),B=Study.BSi.Length==0?new double[Study.Rows.Length]:Study.BSi.ToArray(),Evidence="",Reviewed=false},ct));
 }
 private async void Encoding_Click(object sender,RoutedEventArgs e)
 {if(busy)return;var dlg=new OpenFileDialog{Filter="Codificación b SI|*.json"};if(Dialogs.Show(dlg,this)!=true)return;
  await Work("Verificando codificación…",async(ct,_)=>{var manifest=await PrimeJson.ReadAsync<EncodingManifest>(dlg.FileName,ct);
    // The manifest is applied to a clone, so an exception from Apply leaves the current study in
    // place and SetStudy is only reached on success.
    var clone=PrimeJson.Clone(Study);manifest.Apply(clone);SetStudy(clone);});
 }
 private void Technique_Changed(object sender,SelectionChangedEventArgs e){
  if(!ready||loading||session.Study==null)return;
  Safe(()=>{
   // The technique is taken from the combo position, so the order of its items must match the
   // AcquisitionKind values.
   session.Study.Kind=(AcquisitionKind)Technique.SelectedIndex;
   // Every map, peak, fit, flow, correction, control and alignment result is dropped, along with
   // the imported physical configuration, so nothing computed for the previous modality stays
   // attached.
   session.Map=null;session.Peak=null;session.Peaks.Clear();session.Distributions.Clear();session.LinearFits=null;session.Flow=null;session.FinalCorrection=null;session.Control=null;session.AlignmentAudit=null;alignmentNotice="";DriftInfo.Text="Desalineamiento pendiente de revisión para esta modalidad.";physicalInput=null;session.FlowCorrectionFolder=session.FlowCorrectionReport="";
   Plot.Set(Study,null,true);UpdateMapUi();
   RefreshAdvice();
   Status.Text=Technique.SelectedIndex==0?"DOSY convencional seleccionado. Recalcule resultados.":"Modo experimental. El botón Calcular no aplicará un kernel DOSY convencional a datos SPEN/ultrafast.";
  });
 }
 /// <summary>
 /// Without a flow analysis a fixed notice is returned; otherwise each diagnosis is explained,
 /// flagged when its input label matches the signal of the active final correction.
 /// </summary>
 private string FlowContext(){string t=session.Flow==null?"Convección no evaluada en la adquisición activa.":string.Join("\n\n",session.Flow.Diagnoses.Select(d=>PrimeConvection.Explain(d,session.FinalCorrection?.Signal==d.Input.Label)));
  // An active control adds the region's final D, its output temperature and the control
  // acquisition it came from.
  if(session.Control?.Active==true){var c=session.Control;t+=$"\nD final de la región {c.AffectedPpm:F4} ppm: {c.Result.FinalD:G6} ×10⁻⁹ m²/s a {c.Result.Calibration.OutputTemperatureK:G6} K, procedente de la adquisición control {c.ControlStudy.Name}.\n{c.Notice}";}
  return t;}
 /// <summary>
 /// The peak comes from the current selection only when one exists; the base context is then
 /// enriched step by step below.
 /// </summary>
 private AssistantContext CurrentContext(){var peak=selected is double value?Signals.PeakAt(peaks,value):null;var context=Ralvino.Context(session.Study,session.Map,peak,session.Peak,FlowContext(),selected);
  var map=session.Map;
  if(map!=null)
  {
   string changed;
   try
   {
    // Equal hashes mean the visible map was computed with the options now in the controls;
    // ReadOptions can throw on incomplete fields, which the catch turns into a warning.
    changed=PrimeJson.Hash(ReadOptions(true))==PrimeJson.Hash(map.Options)
     ?""
     :"Hay parámetros editados distintos del mapa calculado. Las cifras visibles y exportadas pertenecen a ese mapa; no significa que se haya usado otra muestra. Pulse Calcular para aplicar los cambios o Recuperar parámetros del mapa para volver a su configuración.";
   }catch(Exception ex)
   {
    changed="Parámetros editados incompletos: "+ex.Message+" El mapa guardado permanece intacto.";
   }
   // The warning goes into the fingerprint hash, so a context carrying an alert never shares a
   // fingerprint with the same context without it.
   if(changed.Length>0)context=context with{Fingerprint=PrimeJson.Hash(new{context.Fingerprint,alert=changed}),
    Recommendation=changed+"\n\n"+context.Recommendation,Warnings=context.Warnings.Append(changed).ToArray()};
  }
  var projection=session.Map?.Projection;
  // Band index 0 means no band, and index i maps to Bands[i-1]: SelectedIndex 2 reads Bands[1].
  if(projection!=null&&Band.SelectedIndex>0&&Band.SelectedIndex<=projection.Bands.Length)
  {var band=projection.Bands[Band.SelectedIndex-1];context=context with{Fingerprint=PrimeJson.Hash(new{context.Fingerprint,projection.SourceSha256,band.Id}),
    Selection=context.Selection+" · banda "+band.Id,NumericalFacts=context.NumericalFacts+$"\nBanda {band.Id}: centro {band.Center:G5}, fracción de área de señal {band.AreaFraction:P2}, {band.Peaks.Length} cruces. Proyección {projection.SourceRepresentation}. Las bandas no son especies confirmadas."};}
  // Knowledge is added first, then experimental evidence, preparation advice and finally alignment
  // advice.
  return SpectralAlignment.AddAdvice(AddPreparationAdvice(AddExperimentalEvidence(AddKnowledge(context))),session.Study,session.AlignmentAudit);
 }
 private void RefreshAdvice(){if(!ready)return;
  // The alignment recommendation is shown only when the study has no alignment yet and the audit
  // proposed at least one.
  try{var context=CurrentContext();RefreshAssistantContext(context);Advice.Text=context.Selection+"\n\n"+
   ((session.Study?.Alignment==null&&session.AlignmentAudit?.Proposed>0)?session.AlignmentAudit.Recommendation+"\n\n":"")+
   (context.Candidates.Length==0?context.Recommendation:string.Join("\n",context.Candidates.Take(3).Select(c=>"• "+c.Title))+"\n\nPosibilidades documentales; abra las tarjetas para contrastar sus fuentes.");
   // Long text is cut to 680 characters plus an ellipsis, so a 900-character summary shows 681;
   // any failure is written into the panel rather than thrown.
   if(Advice.Text.Length>680)Advice.Text=Advice.Text[..680]+"…";}catch(Exception ex){Advice.Text="No se puede construir este contexto: "+ex.Message;}}
 /// <summary>
 /// The peak card is closed before the modal assistant opens with this single context.
 /// </summary>
 private void Advice_Click(object s,RoutedEventArgs e)=>Safe(()=>{ClosePeakCard();var context=CurrentContext();StudioWindows.Ralvino(this,new[]{context},context.Fingerprint).ShowDialog();});
 private void AssistantSettings_Click(object s,RoutedEventArgs e)=>Safe(()=>{var value=Dialogs.Json(this,"Proveedor de Ralvino",assistant,"Provider: rules, ralvino-local, gguf-cpu, openai o compatible. ralvino-local: selector documental incluido, sólo IDs; no generador de hechos. Profile: small / medium / large; asigne un modelo distinto a cada ProfileModels, o use Model como respaldo. GGUF CPU requiere ruta absoluta y SHA-256. GPU se conecta a un servidor compatible configurado por usted. Las claves sólo se leen de la variable de entorno indicada. RemoteTransferApproved autoriza enviar el contexto a la URL; false por defecto. Sin descarga ni fine-tuning automático.");
 // A null result means the dialog was cancelled; only an accepted value is saved and then
 // refreshes mode and advice.
 if(value!=null){assistant=value;SavePreferences();RefreshAssistantMode();RefreshAdvice();}});
 private async void Flow_Click(object s,RoutedEventArgs e)=>await Work("Analizando convección con varias rampas…",async(ct,p)=>{
  if(selected is not double value)throw new InvalidOperationException("Seleccione una señal primero.");
  // An imported physical configuration takes precedence; otherwise one is prepared from the
  // selected ppm and the typed half-width.
  var input=physicalInput??PrimeConvection.Prepare(Study,value,Dialogs.Number(HalfWidth.Text));
  // Both roots are expanded to full paths and compared case-insensitively, so relative or
  // differently cased paths to the same acquisition still match.
  if(!string.Equals(Path.GetFullPath(input.DataRoot),Path.GetFullPath(Study.Root),StringComparison.OrdinalIgnoreCase))
   throw new InvalidOperationException("La configuración física pertenece a otra adquisición.");
  // Analysis runs off the UI thread, and the session is only changed after ReadyToCommitAsync
  // returns.
  var result=await PrimeOperation.ReadyToCommitAsync(Task.Run(() => PrimeConvection.Analyze(input,p,ct), ct), ct);
  // A new diagnosis invalidates any previous correction and its report folder.
  session.Flow=result;session.FinalCorrection=null;session.FlowCorrectionFolder=session.FlowCorrectionReport="";
  FlowInfo.Text=string.Join("\n\n",result.Diagnoses.Select(PrimeConvection.Explain));ResultText.Text=FlowInfo.Text;
 });
 private async void FlowInput_Click(object s,RoutedEventArgs e)
 {if(busy)return;var dlg=new OpenFileDialog{Filter="Configuración física FlowInput|*.json"};if(Dialogs.Show(dlg,this)!=true)return;
  await Work("Importando configuración física…",async(ct,p)=>{var imported=await PrimeJson.ReadAsync<PelbeTor.Core.FlowInput>(dlg.FileName,ct);
   // Root and encoding are both checked before the configuration replaces physicalInput, so a
   // rejected file leaves the previous one active.
   if(!string.Equals(Path.GetFullPath(imported.DataRoot),Path.GetFullPath(Study.Root),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Configuración física de otra adquisición.");
   PelbeTor.Core.ConvectionDataService.ValidateEncoding(imported);
   // Earlier flow results are cleared because they were computed without this configuration.
   physicalInput=imported;session.Flow=null;session.FinalCorrection=null;session.FlowCorrectionFolder=session.FlowCorrectionReport="";
   FlowInfo.Text="Configuración importada. Repita el diagnóstico: la plantilla o una casilla no aprueban la corrección.";
  });
 }
 private async void CorrectFlow_Click(object s,RoutedEventArgs e)
 {if(busy)return;if(session.Flow==null){Dialogs.Message(this,"Analice convección primero.");return;}
  // If every diagnosis is a reference signal there is nothing to correct, and the handler returns
  // silently.
  if(session.Flow.Diagnoses.FirstOrDefault(d=>!d.Input.IsReference)is null)return;
  // The review window gets callbacks to open the noise, encoding and figure tools; a null request
  // means the review was cancelled.
  var request=AnalysisWindows.FlowReview(this,session.Flow,()=>Noise_Click(this,new RoutedEventArgs()),()=>FlowEncoding_Click(this,new RoutedEventArgs()),()=>FlowFigures_Click(this,new RoutedEventArgs()));if(request is null)return;
  await Work("Comprobando inversión física y estabilidad…",async(ct,_)=>{
   var result=await PrimeOperation.ReadyToCommitAsync(Task.Run(() => ConvectionInversionService.ExportAsync(session.Flow!,request,resultsRoot,"es",ct), ct), ct);
   // Cancellation is checked after the result is built and before any session field is written.
   var final=ConditionalDiffusionResult.FromRevision(Study,session.Flow!,request,result.Directory);ct.ThrowIfCancellationRequested();
   // The conditional correction becomes the active final result, and any control result is
   // deactivated in its favour.
   session.FlowCorrectionFolder=result.Directory;session.FlowCorrectionReport=result.ReportPath;session.FinalCorrection=final;if(session.Control!=null)session.Control.Active=false;
   FlowInfo.Text=$"Resultado final condicional activo · D media {final.MeanD:G6} ×10⁻⁹ m²/s\n"+result.ReportPath+"\n"+string.Join("\n",result.Checks);ResultText.Text=FlowInfo.Text;
  });
 }
 private async void Research_Click(object s,RoutedEventArgs e)
 {if(busy)return;var dlg=new OpenFileDialog{Filter="Kernel de investigación revisado|*.json"};if(Dialogs.Show(dlg,this)!=true)return;
  await Work("Invirtiendo kernel I+D suministrado…",async(ct,p)=>{
   var kernel=await PrimeJson.ReadAsync<ResearchKernel>(dlg.FileName,ct);
   // The kernel's result is saved under a fresh GUID name in resultsRoot and never touches the
   // session.
   var result=await Task.Run(()=>(object)kernel.Solve(ct),ct);
   var path=Path.Combine(resultsRoot,"research_"+Guid.NewGuid().ToString("N")+".json");
   await PrimeJson.SaveAsync(path,result,ct);
   Dialogs.Text(this,"Resultado I+D",path+"\n\nSe ha invertido el kernel suministrado. Esto no valida la secuencia ni acredita una reconstrucción SPEN/ultrafast.");});
 }
 private InversionRequest ExternalRequest()
 {Study.Validate(true);Signals.EnsureConventional(Study);var o=ReadOptions(true);
  // Spectra with more than 8192 ppm points are refused.
  if(Study.Ppm.Length>8192)throw new InvalidOperationException("Limite resolución/rango antes de transferir un mapa grande.");
  // The D grid is geometric between MinimumD and MaximumD, scaled by 1e-9: minimum 0.1, maximum 10
  // and 3 bins give 0.1, 1 and 10 ×10⁻⁹.
  var d=Enumerable.Range(0,o.Solver.Bins).Select(i=>Math.Exp(Math.Log(o.Solver.MinimumD)+i*Math.Log(o.Solver.MaximumD/o.Solver.MinimumD)/(o.Solver.Bins-1))*1e-9).ToArray();
  // Each spectrum is copied to its own array for the request.
  return new InversionRequest{B=Study.BSi.ToArray(),D=d,Ppm=Study.Ppm.ToArray(),Signals=Study.Spectra.Select(s=>s.ToArray()).ToArray()};}
 private async void External_Click(object s,RoutedEventArgs e)
 {if(busy)return;var config=Dialogs.Json<ExternalAlgorithm>(this,"Motor externo",new ExternalAlgorithm(),"Indique ejecutable absoluto, SHA-256 y argumentos separados. Use {input} y {output}. ExecutionApproved=true autoriza ejecutar ESE programa (no está aislado del sistema). Se guardará su respuesta separada; no sustituirá automáticamente el mapa.");if(config==null)return;
  // Building the request inside Work means validation errors surface through the same path as run
  // errors.
  await Work("Ejecutando motor externo…",async(ct,p)=>{var request=ExternalRequest();var response=await ExternalRunner.RunAsync(config,request,resultsRoot,p,ct);
   Dialogs.Text(this,"Respuesta verificada",$"Motor {response.AlgorithmVersion}; convergencia declarada {response.Converged}. Petición {request.Id}.\nGuardada en la revisión externa. No es validación científica ni se ha aplicado al mapa.");});
 }
 private async void RemoteInversion_Click(object s,RoutedEventArgs e)
 {if(busy)return;
  var f=Dialogs.Fields(this,"API de inversión HTTP","Este puente exige el contrato Prime inversion-request/response v1. No se presupone que el repositorio GitHub ofrezca un servidor HTTP. Se enviarán b, ppm y espectros completos sólo al confirmar abajo.",("url","URL concreta HTTPS (HTTP sólo localhost)","http://127.0.0.1:8000/invert"),("consent","Escriba ENVIAR para autorizar esta transferencia",""));
  // Nothing is sent unless the consent field is exactly ENVIAR; the comparison is case-sensitive.
  if(f==null||f["consent"]!="ENVIAR")return;
  // new Uri throws on a malformed address inside Work, before any transfer.
  await Work("Esperando servicio de inversión…",async(ct,p)=>{var request=ExternalRequest();var response=await ExternalRunner.RemoteAsync(http,new Uri(f["url"]),request,true,ct);
   // Request and response are stored together, named after the request Id.
   var path=Path.Combine(resultsRoot,"api_"+request.Id+".json");await PrimeJson.SaveAsync(path,new{request,response},ct);
   Dialogs.Text(this,"Respuesta de API",path+"\nRespuesta comprobada por esquema, ejes y unidades. No aplicada automáticamente.");});
 }
 private void Help_Click(object s,RoutedEventArgs e)=>Safe(()=>new HelpWindow(this).ShowDialog());
 /// <summary>
 /// Ajusta la altura del panel de detalle del inspector derecho según la
 /// altura de la ventana. Enfocar el gráfico colapsa los paneles.
 /// </summary>
 private void FitDetailPanel()
 {if(DetailRow!=null)DetailRow.Height=new GridLength(focus?0:(this.ActualHeight<780?45:this.ActualHeight<850?75:145));}
 private void Window_SizeChanged(object s,SizeChangedEventArgs e)=>FitDetailPanel();
 /// <summary>
 /// Toggles focus mode: both side columns drop to width 0 and back to 205 and 320.
 /// </summary>
 private void Focus_Click(object s,RoutedEventArgs e)
 {focus=!focus;
  ExplorerColumn.Width=new GridLength(focus?0:205);
  InspectorColumn.Width=new GridLength(focus?0:320);
  ExplorerPanel.Visibility=InspectorPanel.Visibility=focus?Visibility.Collapsed:Visibility.Visible;
  FitDetailPanel();}
 /// <summary>
 /// Switches to whichever theme is not current.
 /// </summary>
 private void Theme_Click(object s,RoutedEventArgs e)=>PrimeTheme.Apply(!PrimeTheme.IsDark);
 /// <summary>
 /// Shortcuts require Control alone, so Ctrl+Shift+S does not save; Escape cancels only when a
 /// cancellation source exists.
 /// </summary>
 private void Window_KeyDown(object s,KeyEventArgs e){if(e.Key==Key.F11)Focus_Click(this,e);if(e.Key==Key.Escape)cancellation?.Cancel();if(Keyboard.Modifiers==ModifierKeys.Control&&e.Key==Key.S)Save_Click(this,e);if(Keyboard.Modifiers==ModifierKeys.Control&&e.Key==Key.O)Import_Click(this,e);}
 }
