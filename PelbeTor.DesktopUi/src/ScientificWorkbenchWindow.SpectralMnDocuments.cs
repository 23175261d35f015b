/*
 * Handles spectral Mn review documents in the workbench window: picking and importing JSON,
 * writing hashed exports, saving to a per-product folder, and retaining an experimental review.
 * Operations run through ExecuteSpectralMn, ExecuteSpectralMnAsync or RunSpectralMn, which route
 * failures to ShowSpectralMnError. ShowSpectralMnError puts the raw exception in a diagnostic
 * expander and a bilingual summary in the status bar. Import fills the training, query and
 * diffusion editors, sets the model, prediction and disagreement fields, then publishes and
 * renders. Retention compares the pending review and an epoch counter before and after a yield, so
 * a review that changed in between is rejected.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using Microsoft.Win32;

namespace PelbeTor.DesktopUi;
public sealed partial class ScientificWorkbenchWindow:Window{
 private static async Task WriteSpectralMn(string path,ScientificReviewRecord record,CancellationToken token){
  // Validation runs before anything is written, so an invalid record leaves no file; the hash
  // returned by the JSON write goes into a ".sha256" sidecar, written second and ended with a
  // newline.
  record.Validate();var hash=await TraceabilityService.WriteJsonAndHashAsync(path,record,token);await AtomicProjectFile.WriteAsync(path+".sha256",hash+"\n",token);
 }
 public void TestConfigureSpectralMn(SpectralMnRequest request)=>ConfigureSpectralMnTraining(request);
 public void TestConfigureSpectralMnQuery(SpectralMnQuery query)=>ConfigureSpectralMnQuery(query);
 /// <summary>
 /// Refuses while a spectral Mn operation is running, then fills the diffusion editor with the
 /// comparison serialized using the shared JSON options.
 /// </summary>
 public void TestConfigureSpectralMnDiffusion(SpectralMnDiffusionComparison diffusion){RequireSpectralMnIdle();spectralMnDiffusionEditor.Text=JsonSerializer.Serialize(diffusion,JsonDefaults.Options);}
 public void TestInspectSpectralMn()=>InspectSpectralMnTraining();
 public Task TestTrainSpectralMn()=>TrainSpectralMn();
 public Task TestSpectralMnSyntheticQa()=>RunSpectralMnTraining(true);
 public Task TestPredictSpectralMn()=>PredictSpectralMn();
 public Task TestCompareSpectralMn()=>CompareSpectralMn();
 public void TestImportSpectralMn(string json)=>ImportSpectralMn(json);
 /// <summary>
 /// The null-conditional makes this a no-op when no cancellation source is set.
 /// </summary>
 public void TestCancelSpectralMn()=>cancellation?.Cancel();
 public void TestReviewSpectralMnRetention(){spectralMnRetentionReviewed.IsChecked=true;UpdateSpectralMnActions();}
 public Task TestRetainSpectralMn()=>RetainSpectralMn();
 /// <summary>
 /// Throws unless the pending review is current, then serializes a snapshot of it with the shared
 /// JSON options.
 /// </summary>
 public string TestExportSpectralMnJson(){if(!SpectralMnCurrent)throw new InvalidOperationException("No coherent spectral Mn review.");return JsonSerializer.Serialize(pendingReview!.Snapshot(),JsonDefaults.Options);}
 /// <summary>
 /// The current-review check happens before any write starts, so a non-current review throws
 /// synchronously instead of returning a faulted task.
 /// </summary>
 public Task TestExportSpectralMn(string path,CancellationToken token=default){var snapshot=path;if(!SpectralMnCurrent)throw new InvalidOperationException("No coherent spectral Mn review.");return WriteSpectralMn(snapshot,pendingReview!.Snapshot(),token);}
 public string SpectralMnTechnicalDiagnostic=>spectralMnErrorDetails.Text;
 private void BuildSpectralMnErrorDetails(Panel page){
  // Wraps the raw diagnostic text box in a collapsible section whose header has a Spanish and an
  // English form.
  var advanced=SpectralMnAdvanced("SpectralMnDiagnosticAdvanced","Último diagnóstico técnico original · desplegar si necesita revisarlo","Last original technical diagnostic · expand when needed",spectralMnErrorDetails);
  page.Children.Add(advanced);
 }
 /// <summary>
 /// Resetting all three values means a later RefreshSpectralMnError has nothing to re-render.
 /// </summary>
 private void ClearSpectralMnError(){spectralMnLastError=null;spectralMnLastErrorRendered=null;spectralMnErrorDetails.Text="";}
 /// <summary>
 /// Keeps the exception itself so the message can be re-rendered in another language. Keeps the
 /// rendered text so a refresh can tell whether the status bar still shows it.
 /// </summary>
 private void ShowSpectralMnError(Exception error){
  spectralMnLastError=error;
  spectralMnErrorDetails.Text=error.ToString();
  spectralMnLastErrorRendered=SpectralMnErrorMessage(error,UiText.Language);
  status.Text=spectralMnLastErrorRendered;
 }
 private void RefreshSpectralMnError(){
  // Re-renders only while the status bar still shows this error. If another message replaced it,
  // it is left alone. Example: an error shown in Spanish is redrawn in English after the language
  // switches.
  if(spectralMnLastError!=null&&status.Text==spectralMnLastErrorRendered){
   spectralMnLastErrorRendered=SpectralMnErrorMessage(spectralMnLastError,UiText.Language);
   status.Text=spectralMnLastErrorRendered;
  }
 }
 /// <summary>
 /// Clears the previous error first, so a run that succeeds leaves no stale diagnostic; exceptions
 /// are shown rather than propagated.
 /// </summary>
 private void ExecuteSpectralMn(Action action){ClearSpectralMnError();try{action();}catch(Exception error){ShowSpectralMnError(error);}}
 private async Task ExecuteSpectralMnAsync(Func<Task>action){ClearSpectralMnError();try{await action();}catch(Exception error){ShowSpectralMnError(error);}}
 /// <summary>
 /// Non-cancellation exceptions are recorded and rethrown so Run sees the failure. If Run then
 /// returns, the recorded error is displayed. Cancellation is never recorded, so it is never shown
 /// here as an error.
 /// </summary>
 private async Task RunSpectralMn(Func<CancellationToken,Task>action){Exception?captured=null;await Run(async token=>{try{await action(token);}catch(Exception error)when(error is not OperationCanceledException){captured=error;throw;}});if(captured!=null)ShowSpectralMnError(captured);}
 private static string SpectralMnErrorMessage(Exception error,string language){
  // Only the exact code "es" selects Spanish; every other language code gets English.
  var spanish=language=="es";
  string message;
  if(error is JsonException json){
   // An empty document is told apart from other parse failures by the start of the
   // System.Text.Json message.
   message=json.Message.StartsWith("The input does not contain any JSON tokens.",StringComparison.Ordinal)
    ?(spanish?"El documento JSON está vacío. Abra o complete un contrato de Mn espectral.":"The JSON document is empty. Open or complete a spectral Mn contract.")
    :(spanish?"El documento JSON es inválido o incompleto. Revise su sintaxis y los tipos de los campos; no se ha sustituido la revisión anterior.":"The JSON document is invalid or incomplete. Review its syntax and field types; the previous revision has not been replaced.");
   if(json.LineNumber is{}line)message+=spanish?$" Línea {line+1}, posición de byte {json.BytePositionInLine}.":$" Line {line+1}, byte position {json.BytePositionInLine}.";
  }else if(SpectralMnErrorPairs.FirstOrDefault(p=>error.Message==p.Item1||error.Message==p.Item2) is{Item1:not null} known){
   message=spanish?known.Item2:known.Item1;
  }else if(error is OperationCanceledException){
   // JSON errors and known messages are tested first, so a cancellation whose message is in the
   // known pairs gets that pair's text instead.
   message=spanish?"Operación cancelada. Revise si la exportación o revisión se completó antes de la cancelación; se mantienen los controles de resultados científicos.":"Operation cancelled. Check whether an export or revision completed before cancellation; scientific result controls remain in effect.";
  }else if(error.Message.StartsWith("Documented ",StringComparison.Ordinal)&&error.Message.EndsWith(" is required (bounded text).",StringComparison.Ordinal)){
   // The English text keeps the original message because it already names the field; the Spanish
   // text is generic and points to the diagnostic.
   message=spanish
    ?"Falta un campo documentado obligatorio o supera la longitud permitida. Revise metadatos, fuentes, dominio y partición; el nombre original del campo aparece en el diagnóstico técnico."
    :error.Message;
  }else if(error is UnauthorizedAccessException){
   message=spanish?"No tiene permiso para este archivo o carpeta. Elija una ubicación accesible; no se han modificado los datos originales.":"Access to this file or folder is not authorized. Choose a writable location; original data have not been modified.";
  }else if(error is IOException){
   message=spanish?"No se completó la operación de archivo. Revise la ubicación, los permisos y si la exportación o revisión se completó antes del error; se mantienen los controles de resultados científicos.":"The file operation did not complete. Check the location and permissions, and whether the export or revision completed before the error; scientific result controls remain in effect.";
  }else{
   message=spanish?"No se completó la operación de Mn espectral. Revise la elegibilidad, el contrato documentado y el diagnóstico técnico original. No se ha omitido ningún control fallido.":"The spectral Mn operation did not complete. Review eligibility, the documented contract and original technical diagnostic. No failed control has been bypassed.";
  }
  // Every branch gets the same suffix pointing to the expander that ShowSpectralMnError filled.
  return message+(spanish
   ?" Los detalles técnicos originales siguen disponibles en el apartado desplegable de diagnóstico de esta pestaña."
   :" Original technical details remain available in this tab's diagnostic expander.");
 }
 public void TestImportSpectralMnDisplayed(string json)=>ExecuteSpectralMn(()=>ImportSpectralMn(json));
 public Task TestTrainSpectralMnDisplayed()=>ExecuteSpectralMnAsync(TrainSpectralMn);
 public Task TestSpectralMnSyntheticQaDisplayed()=>ExecuteSpectralMnAsync(()=>RunSpectralMnTraining(true));
 public Task TestPredictSpectralMnDisplayed()=>ExecuteSpectralMnAsync(PredictSpectralMn);
 /// <summary>
 /// The token is checked and the snapshot taken before the write starts. Failures inside the write
 /// are shown by RunSpectralMn, and anything that escapes is caught by ExecuteSpectralMnAsync.
 /// </summary>
 public Task TestExportSpectralMnDisplayed(string path,CancellationToken token=default)=>ExecuteSpectralMnAsync(async()=>{token.ThrowIfCancellationRequested();if(!SpectralMnCurrent)throw new InvalidOperationException("No coherent spectral Mn review to export.");var snapshot=pendingReview!.Snapshot();await RunSpectralMn(ct=>WriteSpectralMn(path,snapshot,ct));});
 public string AdvancedUncertaintyStatus=>advancedUncertaintyOutput.Text;public string ProcedureUncertaintyStatus=>procedureUncertaintyOutput.Text;public int UncertaintySourceCount=>uncertaintySources.Count;
 /// <summary>
 /// Returns null when the dialog is dismissed. The file size is checked before reading, so an
 /// oversized file is never loaded into memory.
 /// </summary>
 private string? PickSpectralMnDocument(string es,string en){var dialog=new OpenFileDialog{Filter="JSON|*.json",Title=L(es,en)};if(ShowFileDialog(dialog)!=true)return null;if(new FileInfo(dialog.FileName).Length>33554432L)throw new InvalidDataException("Spectral Mn document exceeds 32 MiB.");return File.ReadAllText(dialog.FileName);}
 private void OpenSpectralMnTraining(){var text=PickSpectralMnDocument("Datos espectrales documentados","Documented spectral data");if(text!=null)ConfigureSpectralMnTraining(ReadSpectralMnJson<SpectralMnRequest>(text));}
 private void OpenSpectralMnModel(){var text=PickSpectralMnDocument("Modelo / revisión espectral Mn","Spectral Mn model / review");if(text!=null)ImportSpectralMn(text);}
 private void OpenSpectralMnQuery(){var text=PickSpectralMnDocument("Espectro y condiciones de nueva preparación","New-preparation spectrum and conditions");if(text!=null)ConfigureSpectralMnQuery(ReadSpectralMnJson<SpectralMnQuery>(text));}
 /// <summary>
 /// Deserializing and then re-serializing means the editor only receives content that binds to the
 /// comparison type, laid out with the shared options.
 /// </summary>
 private void OpenSpectralMnDiffusion(){var text=PickSpectralMnDocument("Mn de difusión y procedencia","Diffusion Mn and provenance");if(text!=null){RequireSpectralMnIdle();spectralMnDiffusionEditor.Text=JsonSerializer.Serialize(ReadSpectralMnJson<SpectralMnDiffusionComparison>(text),JsonDefaults.Options);}}
 private void ImportSpectralMn(string json){
  // Property names are matched ignoring case, and the first match wins. A non-object root or a
  // missing name gives an Undefined element, which the callers' ValueKind checks reject.
  static JsonElement Named(JsonElement root,string name){if(root.ValueKind!=JsonValueKind.Object)return default;return root.EnumerateObject().FirstOrDefault(p=>p.Name.Equals(name,StringComparison.OrdinalIgnoreCase)).Value;}
  // The limit here counts characters, not bytes. A top-level "record" object is unwrapped, so both
  // wrapped and bare documents are accepted.
  RequireSpectralMnIdle();if(json.Length>33554432)throw new InvalidDataException("Spectral Mn document exceeds 32 MiB.");using var document=JsonDocument.Parse(json);var root=document.RootElement;ScientificReviewRecord? incomingRecord=null;var wrapped=Named(root,"record");if(wrapped.ValueKind==JsonValueKind.Object)root=wrapped;
  // A missing, non-string or unrecognised schema falls back to the model branch; for example, a
  // schema of "pelbetor.spectral-mn.prediction.v1" selects "spectral-mn-prediction".
  var schema=(Named(root,"schema").ValueKind==JsonValueKind.String?Named(root,"schema").GetString():"")switch{"pelbetor.spectral-mn.prediction.v1"=>"spectral-mn-prediction","pelbetor.spectral-mn.disagreement.v1"=>"spectral-mn-disagreement",_=>"spectral-mn-model"};
  // A string "kind" marks a full review record. It must validate, be a spectral Mn kind and not be
  // accepted. Its Result becomes the payload, and its Kind replaces the schema chosen above.
  if(Named(root,"kind").ValueKind==JsonValueKind.String){incomingRecord=JsonSerializer.Deserialize<ScientificReviewRecord>(root,JsonDefaults.Options)??throw new InvalidDataException("Missing spectral Mn record.");incomingRecord.Validate();if(!SpectralMnKind(incomingRecord.Kind)||incomingRecord.IsAccepted)throw new InvalidDataException("Not a standalone experimental spectral Mn review.");root=incomingRecord.Result;schema=incomingRecord.Kind;}
  SpectralMnPrediction? incomingPrediction=null;SpectralMnDisagreement? incomingComparison=null;SpectralMnModel incomingModel;
  // Each branch ends with a model: a disagreement contains a prediction, which contains the model,
  // so all three levels come from one document.
  if(schema=="spectral-mn-disagreement"){
   incomingComparison=JsonSerializer.Deserialize<SpectralMnDisagreement>(root,JsonDefaults.Options)??throw new InvalidDataException("Missing spectral Mn disagreement.");incomingComparison.Validate();
   incomingPrediction=incomingComparison.Prediction.Snapshot();incomingModel=incomingPrediction.Model.Snapshot();
  }else if(schema=="spectral-mn-prediction"){
   incomingPrediction=JsonSerializer.Deserialize<SpectralMnPrediction>(root,JsonDefaults.Options)??throw new InvalidDataException("Missing spectral Mn prediction.");
   incomingPrediction.Validate();incomingModel=incomingPrediction.Model.Snapshot();
  }else{
   incomingModel=JsonSerializer.Deserialize<SpectralMnModel>(root,JsonDefaults.Options)??throw new InvalidDataException("Missing spectral Mn model.");
   incomingModel.Validate();
  }
  var model=incomingModel.Snapshot();
  // The training, query and diffusion editors are filled before the result fields are assigned; a
  // failure in one of these calls leaves the earlier model, prediction and disagreement fields in
  // place.
  ConfigureSpectralMnTraining(model.Input);if(incomingPrediction!=null)ConfigureSpectralMnQuery(incomingPrediction.Query);if(incomingComparison!=null)spectralMnDiffusionEditor.Text=JsonSerializer.Serialize(incomingComparison.Diffusion,JsonDefaults.Options);
  spectralMnModel=model;spectralMnPrediction=incomingPrediction;spectralMnDisagreement=incomingComparison;
  // The most specific result present is published: disagreement, then prediction, then model.
  object publishedResult=incomingComparison??(object?)incomingPrediction??model;
  // Identity comes from the prediction's query hash when one exists, otherwise from the model's
  // input hash.
  PublishSpectralMn(schema,incomingPrediction?.QueryHash??incomingModel.InputHash,publishedResult,incomingModel.SyntheticQaOnly,incomingRecord);RenderSpectralMn();status.Text=L("Modelo EXPERIMENTAL reabierto con su identidad original; no se vincula a la muestra abierta.","EXPERIMENTAL model reopened with its original identity; not linked to the open sample.");
 }
 /// <summary>
 /// Reviews go under LocalApplicationData in a "resin" folder when the product name contains
 /// "Resin" ignoring case, otherwise "prime". The status shows the path only when the repository
 /// returned one.
 /// </summary>
 private async Task SaveSpectralMn(){if(!SpectralMnCurrent)throw new InvalidOperationException("No coherent spectral Mn review to save.");var record=pendingReview!.Snapshot();string? saved=null;var directory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelbeTor","ScientificSpectralMn",product.Contains("Resin",StringComparison.OrdinalIgnoreCase)?"resin":"prime");await RunSpectralMn(async token=>{saved=await new ScientificReviewRepository(directory).SaveAsync(record,token);});if(saved!=null)status.Text=L("Revisión EXPERIMENTAL guardada sin sobrescribir: ","EXPERIMENTAL review saved without overwrite: ")+saved;UpdateSpectralMnActions();}
 /// <summary>
 /// The default file name is the record kind, a hyphen and the record id. Nothing is written if the
 /// dialog is dismissed, but the action buttons are refreshed either way.
 /// </summary>
 private async Task ExportSpectralMn(){if(!SpectralMnCurrent)throw new InvalidOperationException("No coherent spectral Mn review to export.");var record=pendingReview!.Snapshot();var dialog=new SaveFileDialog{Filter="JSON|*.json",FileName=record.Kind+"-"+record.Id+".json"};if(ShowFileDialog(dialog)==true)await RunSpectralMn(token=>WriteSpectralMn(dialog.FileName,record,token));UpdateSpectralMnActions();}
 private async Task RetainSpectralMn(){
  if(!SpectralMnCanRetain)throw new InvalidOperationException(L("Confirme la conservación independiente EXPERIMENTAL en un proyecto conectado.","Confirm independent EXPERIMENTAL retention in a connected project."));
  // The candidate and epoch captured here are the baseline that the check after the yield compares
  // against.
  var candidate=pendingReview!.Snapshot();var epoch=spectralMnEpoch;var retained=false;
  // After yielding, retention proceeds only if the epoch, current state, review id, result hash
  // and review checkbox are all unchanged. Otherwise it throws, and RunSpectralMn shows the
  // stale-study message.
  await RunSpectralMn(async token=>{await Task.Yield();token.ThrowIfCancellationRequested();if(spectralMnEpoch!=epoch||!SpectralMnCurrent||pendingReview!.Id!=candidate.Id||pendingReview.ResultHash!=candidate.ResultHash||spectralMnRetentionReviewed.IsChecked!=true)throw new InvalidOperationException(L("La revisión cambió; no se conserva un estudio obsoleto.","Review changed; a stale study is not retained."));retainExperimentalReview(candidate);retained=true;});
  // Unticking the checkbox means another retention needs a fresh review confirmation.
  if(retained){spectralMnRetentionReviewed.IsChecked=false;status.Text=L("Estudio EXPERIMENTAL independiente conservado; no aceptado, aplicado ni reasignado a la muestra.","Independent EXPERIMENTAL study retained; not accepted, applied or reassigned to the sample.");}
  UpdateSpectralMnActions();
 }
}
