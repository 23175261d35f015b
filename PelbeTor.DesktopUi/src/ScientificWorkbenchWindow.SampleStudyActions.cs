/*
 * Loads, edits, runs, exports and retains two kinds of sample study: a "comparison" and a
 * "kinetics" study. Each kind has a JSON editor and basic form fields that are kept in step with
 * it. Every background operation goes through RunSampleStudies with a cancellation token and first
 * captures sampleStudiesEpoch. ApplyPreparedSampleStudies is the one place that publishes a result
 * and increments that epoch. A run whose captured epoch no longer matches throws instead of
 * overwriting the newer study. Exports and retention work on a Snapshot of pendingReview, and each
 * JSON file written gets a ".sha256" sidecar.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.DesktopServices;
using Microsoft.Win32;
namespace PelbeTor.DesktopUi;
public sealed partial class ScientificWorkbenchWindow:Window {
 /// <summary>
 /// Editor and field writes happen while sampleStudiesUpdating is true, and the finally block
 /// clears it even on a parse failure. The epoch increment, render and action refresh come after
 /// the finally, so they run only if the whole try block succeeded. Both dirty flags are cleared
 /// because the form now mirrors the loaded JSON. The historical kind is set only for Historical
 /// documents, and lastResult takes whichever of Comparison and Kinetics is non-null.
 /// </summary>
 void ApplyPreparedSampleStudies(PreparedSampleStudies prepared){sampleStudiesUpdating=true;try{if(prepared.Kind=="comparison"){sampleComparisonEditor.Text=prepared.InputJson;FillSampleComparisonBasic(ReadSampleStudies<SampleStudyInput>(prepared.InputJson));}else{sampleKineticsEditor.Text=prepared.InputJson;FillSampleKineticsBasic(ReadSampleStudies<SampleKineticsInput>(prepared.InputJson));}sampleComparisonBasicDirty=false;sampleKineticsBasicDirty=false;sampleComparisonResult=prepared.Comparison;sampleKineticResult=prepared.Kinetics;sampleStudiesHistoricalKind=prepared.Historical?prepared.Kind:null;pendingReview=prepared.Review?.Snapshot();sampleStudiesReviewId=pendingReview?.Id;lastResult=prepared.Comparison??(object?)prepared.Kinetics;sampleStudiesRetainReviewed.IsChecked=false;}finally{sampleStudiesUpdating=false;}sampleStudiesEpoch++;sampleStudiesActive=prepared.Kind;RenderSampleStudies();UpdateReviewAcceptance();UpdateSampleStudiesActions();}
 /// <summary>
 /// The epoch is captured before any await, so an apply that lands while this import is parsing
 /// makes the import throw rather than replace that study.
 /// </summary>
 async Task ImportSampleStudies(string json){RequireSampleStudiesIdle();long epoch=sampleStudiesEpoch;await RunSampleStudies(async token=>{await Task.Yield();token.ThrowIfCancellationRequested();var prepared=await Task.Run(()=>PrepareSampleStudiesDocument(json,token),token);token.ThrowIfCancellationRequested();if(epoch!=sampleStudiesEpoch)throw new InvalidOperationException(L("La receta cambió: la importación no sustituye el estudio anterior.","Recipe changed: import does not replace the previous study."));ApplyPreparedSampleStudies(prepared);});}
 /// <summary>
 /// The 32L&lt;&lt;20 limit is 33,554,432 bytes, checked inside Task.Run before the file is read. A
 /// "review" request accepts either study kind, while "comparison" or "kinetics" requires the
 /// document's Kind to match.
 /// </summary>
 async Task OpenSampleStudies(string kind) { RequireSampleStudiesIdle();var dialog=new OpenFileDialog{Filter="JSON|*.json",Title=L("Entrada o revisión científica documentada","Documented scientific input or review")};if(ShowFileDialog(dialog)!=true) return;long epoch=sampleStudiesEpoch;await RunSampleStudies(async token=>{var prepared=await Task.Run(async()=>{if(new FileInfo(dialog.FileName).Length>32L<<20)throw new InvalidDataException("Sample-study JSON exceeds 32 MiB.");string json=await File.ReadAllTextAsync(dialog.FileName,token);return PrepareSampleStudiesDocument(json,token);},token);token.ThrowIfCancellationRequested();if(epoch!=sampleStudiesEpoch)throw new InvalidOperationException("Draft changed while importing; previous review is preserved.");if(kind!="review"&&prepared.Kind!=kind)throw new InvalidDataException("Selected document belongs to the other study; open it in its matching tab.");ApplyPreparedSampleStudies(prepared);});}
 /// <summary>
 /// The editor text is parsed before the write starts, so malformed JSON throws before any file is
 /// created. The sidecar holds the hash returned for the JSON plus a newline. The status text is
 /// set only once RunSampleStudies has returned.
 /// </summary>
 async Task ExportSampleStudiesDraft(string kind) { RequireSampleStudiesIdle();var dialog=new SaveFileDialog{Filter="JSON|*.json",FileName="sample-"+kind+"-draft.json"};if(ShowFileDialog(dialog)!=true)return;string text=kind=="comparison"?sampleComparisonEditor.Text:sampleKineticsEditor.Text;object input=kind=="comparison"?ReadSampleStudies<SampleStudyInput>(text):ReadSampleStudies<SampleKineticsInput>(text);await RunSampleStudies(async token=>{string hash=await TraceabilityService.WriteJsonAndHashAsync(dialog.FileName,input,token);await AtomicProjectFile.WriteAsync(dialog.FileName+".sha256",hash+"\n",token);});status.Text=L("Contrato guardado como borrador; no demuestra ejecución, convergencia ni validación experimental.","Contract saved as a draft; it does not demonstrate execution, convergence or experimental validation.");}
 /// <summary>
 /// The snapshot is taken before the dialog opens, so the file holds the review as it was when
 /// export began, named like "kinetics-&lt;Id&gt;.json".
 /// </summary>
 async Task ExportSampleStudies() { if(!SampleStudiesCurrent)throw new InvalidOperationException("No coherent sample-study revision.");var record=pendingReview!.Snapshot();var dialog=new SaveFileDialog{Filter="JSON|*.json",FileName=record.Kind+"-"+record.Id+".json"};if(ShowFileDialog(dialog)==true)await RunSampleStudies(token=>WriteSampleStudies(dialog.FileName,record,token));}
 /// <summary>
 /// The folder is under LocalApplicationData: PelbeTor\ScientificSampleStudies\resin when product
 /// contains "Resin" in any case (e.g. "PelbeTor RESIN"), otherwise \prime. The status is updated
 /// only if SaveAsync produced a path.
 /// </summary>
 async Task SaveSampleStudies() { if(!SampleStudiesCurrent)throw new InvalidOperationException("No coherent sample-study revision.");var record=pendingReview!.Snapshot();string directory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelbeTor","ScientificSampleStudies",product.Contains("Resin",StringComparison.OrdinalIgnoreCase)?"resin":"prime");string? saved=null;await RunSampleStudies(async token=>saved=await new ScientificReviewRepository(directory).SaveAsync(record,token));if(saved is not null)status.Text=L("Revisión independiente conservada sin sobrescribir: ","Standalone revision preserved without overwrite: ")+saved;}
 /// <summary>
 /// After revalidating off the UI thread, it rechecks five things: the epoch, that a current study
 /// still exists, the same review Id and ResultHash, and that the confirmation box is still ticked.
 /// Only then is a fresh snapshot handed on. The done flag keeps the checkbox reset and the status
 /// message from running when that step did not finish. UpdateSampleStudiesActions runs either way.
 /// </summary>
 async Task RetainSampleStudies() { if(!SampleStudiesCanRetain)throw new InvalidOperationException(L("Revise los límites y confirme la conservación independiente en un proyecto conectado.","Review limitations and confirm standalone retention in a connected project."));var record=pendingReview!.Snapshot();long epoch=sampleStudiesEpoch;bool done=false;await RunSampleStudies(async token=>{await Task.Run(()=>record.Validate(cancellationToken:token),token);token.ThrowIfCancellationRequested();if(epoch!=sampleStudiesEpoch||!SampleStudiesCurrent||pendingReview!.Id!=record.Id||pendingReview.ResultHash!=record.ResultHash||sampleStudiesRetainReviewed.IsChecked!=true)throw new InvalidOperationException("Study changed; no stale standalone review is retained.");retainExperimentalReview(record.Snapshot());done=true;});if(done){sampleStudiesRetainReviewed.IsChecked=false;status.Text=L("Estudio independiente conservado; no aceptado ni reasignado a la adquisición abierta.","Standalone study retained; not accepted or reassigned to the open acquisition.");}UpdateSampleStudiesActions();}
 /// <summary>
 /// Validation runs before any write, so an invalid record leaves the target path untouched. The
 /// hash sidecar is written only after the JSON write completes.
 /// </summary>
 static async Task WriteSampleStudies(string path,ScientificReviewRecord record,CancellationToken token){await Task.Run(()=>record.Validate(cancellationToken:token),token);token.ThrowIfCancellationRequested();string hash=await TraceabilityService.WriteJsonAndHashAsync(path,record,token);await AtomicProjectFile.WriteAsync(path+".sha256",hash+"\n",token);}
 /// <summary>
 /// Public wrappers expose the import, export and retention flows with the same guards used by the
 /// UI handlers.
 /// </summary>
 public Task TestImportSampleStudiesAsync(string json)=>ImportSampleStudies(json);
 public string TestExportSampleStudiesJson(){if(!SampleStudiesCurrent)throw new InvalidOperationException("No coherent sample-study revision.");return JsonSerializer.Serialize(pendingReview!.Snapshot(),JsonDefaults.Options);}
 public Task TestExportSampleStudies(string path,CancellationToken token=default){if(!SampleStudiesCurrent)throw new InvalidOperationException("No coherent sample-study revision.");return WriteSampleStudies(path,pendingReview!.Snapshot(),token);}
 /// <summary>
 /// Ticks the confirmation box as a user would, then recomputes which actions are enabled, so
 /// TestRetainSampleStudies can pass its guard.
 /// </summary>
 public void TestReviewSampleStudiesRetention(){sampleStudiesRetainReviewed.IsChecked=true;UpdateSampleStudiesActions();}
 public Task TestRetainSampleStudies()=>RetainSampleStudies();
 /// <summary>
 /// Surrounding whitespace is trimmed, so a field holding only spaces yields "", which the kinetics
 /// commit treats as an unknown value.
 /// </summary>
 string SampleStudiesFieldValue(string key)=>sampleStudiesFields[key].Text.Trim();
 void FillSampleComparisonBasic(SampleStudyInput input)
 {
  // Copies the domain strings and provenance into the "cmp" fields, one key per property.
  foreach(var pair in new[]{("cmpFamily",input.Domain.Family),("cmpArchitecture",input.Domain.Architecture),("cmpNucleus",input.Domain.Nucleus),("cmpSolvent",input.Domain.Solvent),("cmpSequence",input.Domain.Sequence),("cmpSignal",input.Domain.SignalId),("cmpProtocol",input.Domain.ProtocolHash),("cmpProvenance",input.Provenance)})sampleStudiesFields[pair.Item1].Text=pair.Item2;
 }
 void RefreshSampleStudiesBasicFromJson(string kind)
 {
  // Half-typed JSON is tolerated, and the fields keep their previous text. If a
  // NullReferenceException occurs partway through a fill, the fields already assigned keep their
  // new text.
  sampleStudiesUpdating=true;try{if(kind=="comparison")FillSampleComparisonBasic(ReadSampleStudies<SampleStudyInput>(sampleComparisonEditor.Text));else FillSampleKineticsBasic(ReadSampleStudies<SampleKineticsInput>(sampleKineticsEditor.Text));}catch(Exception ex) when(ex is JsonException or InvalidDataException or NullReferenceException){} finally{sampleStudiesUpdating=false;}
 }
 void FillSampleKineticsBasic(SampleKineticsInput input)
 {
  foreach(var pair in new[]{("kinSample",input.Context.SampleId),("kinPreparation",input.Context.PreparationId),("kinLot",input.Context.LotId),("kinFamily",input.Context.Family),("kinArchitecture",input.Context.Architecture),("kinNucleus",input.Context.Nucleus),("kinSolvent",input.Context.Solvent),("kinSequence",input.Context.Sequence),("kinSignal",input.Context.SignalId)})sampleStudiesFields[pair.Item1].Text=pair.Item2;
  // A condition is shown only when its unit equals the expected one, and it is written with the
  // "R" format under the invariant culture. For example, 298.15 stays "298.15" even on a
  // comma-decimal system. A null value shows as empty. A different unit empties and disables the
  // field, and the tooltip shows the actual unit.
  void Value(string key,ExchangeNumberField field,string unit){bool known=field.Unit==unit;sampleStudiesFields[key].Text=known?field.Value?.ToString("R",CultureInfo.InvariantCulture)??"":"";sampleStudiesFields[key].IsEnabled=known;sampleStudiesFields[key].ToolTip=known?null:L("Unidad distinta: edite la condición completa en JSON sin reinterpretarla.","Different unit: edit the full condition in JSON without reinterpretation.")+" "+field.Unit;}
  Value("kinTemperature",input.Conditions.Temperature,"K");Value("kinConcentration",input.Conditions.Concentration,"mg/mg");Value("kinViscosity",input.Conditions.Viscosity,"Pa s");
  // The evidence field is cleared on every fill, so each later edit of a condition needs its
  // source typed again.
  sampleStudiesFields["kinConditionsEvidence"].Text="";sampleKineticsQuantitative.IsChecked=input.QuantitativeProtocolReviewed;
 }
 void CommitSampleComparisonBasic()
 {
  RequireSampleStudiesIdle();var input=ReadSampleStudies<SampleStudyInput>(sampleComparisonEditor.Text);
  // A new 32-hex-digit revision is created, with its parent set to the edited one. Only the domain
  // strings and provenance come from the form, and the preparations are carried over unchanged.
  ConfigureSampleComparison(input with{Revision=Guid.NewGuid().ToString("N"),ParentRevision=input.Revision,CreatedUtc=DateTimeOffset.UtcNow,Provenance=SampleStudiesFieldValue("cmpProvenance"),Domain=input.Domain with{Family=SampleStudiesFieldValue("cmpFamily"),Architecture=SampleStudiesFieldValue("cmpArchitecture"),Nucleus=SampleStudiesFieldValue("cmpNucleus"),Solvent=SampleStudiesFieldValue("cmpSolvent"),Sequence=SampleStudiesFieldValue("cmpSequence"),SignalId=SampleStudiesFieldValue("cmpSignal"),ProtocolHash=SampleStudiesFieldValue("cmpProtocol")}});
  status.Text=L("Nueva receta de dominio creada. Las condiciones y factores de cada preparación no han cambiado; vuelva a calcular explícitamente.","New domain recipe created. Each preparation's conditions and factors are unchanged; explicitly calculate again.");
 }
 void CommitSampleKineticsBasic()
 {
  // A condition with an unexpected unit is returned unchanged. A value equal to the old one keeps
  // the old field and its source. A cleared field becomes unknown with an empty source. A changed
  // number needs evidence: if the field was 298.15 K and the user enters "300" with a source, the
  // result is Known(300, "K", source). Without evidence it throws before ConfigureSampleKinetics
  // is reached.
  ExchangeNumberField Value(string key,ExchangeNumberField old,string unit)
  {if(old.Unit!=unit)return old;string text=SampleStudiesFieldValue(key);double? value=text.Length==0?null:Number(text);if(value==old.Value)return old;string source=SampleStudiesFieldValue("kinConditionsEvidence");if(value is not null&&source.Length==0)throw new InvalidOperationException(L("Documente la fuente de las condiciones editadas.","Document the source of edited conditions."));return value is null?new ExchangeNumberField(null,unit,"unknown",""):ExchangeNumberField.Known(value.Value,unit,source);}
  RequireSampleStudiesIdle();var input=ReadSampleStudies<SampleKineticsInput>(sampleKineticsEditor.Text);
  // The context strings and the quantitative-review flag come from the form. Conditions pass
  // through Value above, and the response and timing data are copied from the editor's input.
  ConfigureSampleKinetics(input with{Revision=Guid.NewGuid().ToString("N"),ParentRevision=input.Revision,CreatedUtc=DateTimeOffset.UtcNow,Context=input.Context with{SampleId=SampleStudiesFieldValue("kinSample"),PreparationId=SampleStudiesFieldValue("kinPreparation"),LotId=SampleStudiesFieldValue("kinLot"),Family=SampleStudiesFieldValue("kinFamily"),Architecture=SampleStudiesFieldValue("kinArchitecture"),Nucleus=SampleStudiesFieldValue("kinNucleus"),Solvent=SampleStudiesFieldValue("kinSolvent"),Sequence=SampleStudiesFieldValue("kinSequence"),SignalId=SampleStudiesFieldValue("kinSignal")},Conditions=input.Conditions with{Temperature=Value("kinTemperature",input.Conditions.Temperature,"K"),Concentration=Value("kinConcentration",input.Conditions.Concentration,"mg/mg"),Viscosity=Value("kinViscosity",input.Conditions.Viscosity,"Pa s")},QuantitativeProtocolReviewed=sampleKineticsQuantitative.IsChecked==true});
  status.Text=L("Nueva receta de metadatos creada; ninguna señal o tiempo original se ha cambiado. Vuelva a revisar explícitamente.","New metadata recipe created; no original response or timing has changed. Explicitly review again.");
 }
 async Task RunSampleComparison()
 {
  // Runs are refused while the form holds edits that have not been committed to the JSON.
  if(sampleComparisonBasicDirty)throw new InvalidOperationException(L("Actualice primero los campos básicos en la receta.","Update basic fields in the recipe first."));
  // The input is validated before the snapshot and fingerprint are taken.
  RequireSampleStudiesIdle();var input=ReadSampleStudies<SampleStudyInput>(sampleComparisonEditor.Text);input.Validate();input=input.Snapshot();
  // The fingerprint is taken before any re-revisioning, so it still matches the unchanged editor
  // text later. Rerunning a loaded historical comparison gives it a fresh revision whose parent is
  // the loaded one.
  string sourceHash=input.Fingerprint;if(sampleStudiesHistoricalKind=="comparison")input=(input with{Revision=Guid.NewGuid().ToString("N"),ParentRevision=input.Revision,CreatedUtc=DateTimeOffset.UtcNow}).Snapshot();long epoch=sampleStudiesEpoch;
  // The comparison is computed on a worker thread. Afterwards the editor is parsed again, and a
  // changed fingerprint or epoch discards the result instead of publishing it.
  await RunSampleStudies(async token=>{var prepared=await Task.Run(()=>PrepareSampleComparison(SampleStudies.Compare(input,token),token:token),token);token.ThrowIfCancellationRequested();if(epoch!=sampleStudiesEpoch||ReadSampleStudies<SampleStudyInput>(sampleComparisonEditor.Text).Fingerprint!=sourceHash)throw new InvalidOperationException(L("La receta cambió: no se publica un estudio obsoleto.","The recipe changed: no stale study is published."));ApplyPreparedSampleStudies(prepared);});
 }
 async Task RunSampleKinetics()
 {
  // Follows the same steps as RunSampleComparison for the kinetics editor, using the historical
  // kind "kinetics".
  if(sampleKineticsBasicDirty)throw new InvalidOperationException(L("Actualice primero los campos básicos en la receta.","Update basic fields in the recipe first."));
  RequireSampleStudiesIdle();var input=ReadSampleStudies<SampleKineticsInput>(sampleKineticsEditor.Text);input.Validate();input=input.Snapshot();
  string sourceHash=input.Fingerprint;if(sampleStudiesHistoricalKind=="kinetics")input=(input with{Revision=Guid.NewGuid().ToString("N"),ParentRevision=input.Revision,CreatedUtc=DateTimeOffset.UtcNow}).Snapshot();long epoch=sampleStudiesEpoch;
  // The same stale-result check applies here: the epoch and the kinetics editor's fingerprint must
  // be unchanged before the analysis is applied.
  await RunSampleStudies(async token=>{var prepared=await Task.Run(()=>PrepareSampleKinetics(SampleKinetics.Analyze(input,token),token:token),token);token.ThrowIfCancellationRequested();if(epoch!=sampleStudiesEpoch||ReadSampleStudies<SampleKineticsInput>(sampleKineticsEditor.Text).Fingerprint!=sourceHash)throw new InvalidOperationException(L("La receta cambió: no se publica un estudio obsoleto.","The recipe changed: no stale study is published."));ApplyPreparedSampleStudies(prepared);});
 }
}
