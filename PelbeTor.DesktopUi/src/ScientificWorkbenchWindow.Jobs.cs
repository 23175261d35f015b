/*
 * Backs the job side of the scientific workbench window: JSON job documents are loaded from
 * templates, files or a Bruker FID import into the editor text box, run in the background, and
 * their results shown and kept for export. The editor text, the operation selector, lastResult and
 * the pending review are shared state. Running requires the selector to match the document's
 * operation, and export requires a prior result in lastResult, which both job runs and release
 * verification set. Every file dialog goes through ShowFileDialog so titles and filter labels are
 * translated.
 */
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;
public sealed partial class ScientificWorkbenchWindow:Window
{
 /// <summary>
 /// Maps an operation key to the notice text shown for that module; any key not listed, including
 /// null-free unknown strings, falls to the generic synthetic-template notice, and only the v2
 /// family calibration entry is passed through L with a Spanish/English pair.
 /// </summary>
 static string Description(string operation)=>operation switch
 {
  "overlap"=>"SOLAPAMIENTOS · EXPERIMENTAL. D medidas ancladas con evidencia; espectros firmados completos y eje ppm descendente. No corrige las D por patrón antes de construir el kernel. El residuo queda visible y sin asignar.",
  "resin-lots"=>"RESINAS · Compare características con ≥3 preparaciones independientes de la misma familia y protocolo. No mezclar rampas repetidas, disolventes, temperaturas o concentraciones incompatibles.",
  "kinetics"=>"SERIES TEMPORALES · Señal relativa y aviso de evolución durante la rampa. Tasa aparente sólo con adquisición cuantitativa revisada; no se infiere grado de curado.",
  "family-calibration"=>"CALIBRACIÓN POR FAMILIA · D y masas de referencia con preparación independiente. Separe entrenamiento y validación antes del ajuste. No sustituye PS/PPG ni valida masa absoluta.",
  "family-calibration-v2"=>L("PERFIL v2 · ecuación, unidades y dominio explícitos. Partición congelada por preparación/lote ANTES del ajuste con errores de D/M y covarianza completa. Aplicación molecular explícita en Resinas → Calibración por familia; no sustituye PS/PPG ni resultados históricos.","v2 PROFILE · explicit equation, units and domain. Freeze preparation/lot split BEFORE fitting with D/M errors and full covariance. Explicit molecular application in Resins → Family calibration; does not replace PS/PPG or historical results."),
  "evidence-2d"=>"RALVINO · Correlaciones COSY/HSQC/HMBC y señales acompañantes de la misma preparación. Fuentes obligatorias. Coincidencias, ausencias y conflictos visibles; ninguna identificación automática.",
  "fid-processing"=>"PROCESADO FID · Copia derivada, FFT compleja, retardo conocido, fase manual y anclas de línea base revisadas. El lector acepta Bruker FID 1D; otros fabricantes mediante el contrato complejo explícito. Sin importador universal ser/2rr/nmrML.",
  "spatial-reconstruction"=>"SPEN / ULTRAFAST · EXPERIMENTAL. Ruta EPSI uniforme, no universal. Necesita programa de pulsos, orden de ecos, fase, eje espacial y kernel revisado. La plantilla está bloqueada hasta aportar esos datos. No valida la secuencia nueva.",
  "ultrafast-d-t2"=>"ULTRAFAST CPMG · D–T₂ efectivo, NO ppm–D. Abra SER para inspeccionar los ecos. La inversión requiere perfiles firmados, perfil de bobina y kernel espacial documentados. Sin FFT temporal, sin usar magnitud como atenuación ni inferir b del nombre del chirp.",
  _=>"Contrato tipado local y exportable. Las plantillas son SINTÉTICAS; no se incorporan a la muestra ni al informe final.",
 };

 /// <summary>
 /// With nothing selected the "overlap" template is used; the example job is serialized with the
 /// shared JSON options so it round-trips through the same deserializer used by SaveInput and
 /// ExecuteJob.
 /// </summary>
 void LoadTemplate(){var op=operation.SelectedItem?.ToString()??"overlap";jobEditor.Text=JsonSerializer.Serialize(ScientificWorkbenchJobs.Example(op),JsonDefaults.Options);status.Text="Plantilla SINTÉTICA. Edite una copia y aporte fuentes; no es una medición ni validación experimental.";}
 void LoadJob()
 {
  // The document is validated in full before anything is touched, so a rejected file leaves the
  // editor, selector and status as they were.
  OpenFileDialog dialog=new() { Filter="Contrato científico JSON|*.json" };
  if(ShowFileDialog(dialog) != true)return;
  FileInfo file=new(dialog.FileName);
  // The length check runs before reading, so files over 32 MiB (33,554,432 bytes) are refused
  // without loading them into memory.
  if(file.Length>32L*1024*1024)throw new InvalidDataException("Documento demasiado grande (máximo 32 MiB en editor).");
  string text=File.ReadAllText(dialog.FileName);
  ScientificJob value=JsonSerializer.Deserialize<ScientificJob>(text,JsonDefaults.Options)??throw new InvalidDataException("Documento vacío.");
  // Both the schema string and a known operation are required; a document with the right schema
  // but an operation not in ScientificWorkbenchJobs.Operations is rejected.
  if(value.Schema!="pelbetor.scientific-job.v1" || !ScientificWorkbenchJobs.Operations.Contains(value.Operation))throw new InvalidDataException("Contrato no reconocido.");
  // The raw file text, not a re-serialized copy, goes into the editor, and the Synthetic flag only
  // chooses the status message.
  operation.SelectedItem=value.Operation;jobEditor.Text=text;status.Text=value.Synthetic?"Entrada SINTÉTICA cargada.":"Entrada declarada experimental. Revise procedencia y condiciones antes de ejecutar.";
 }
 /// <summary>
 /// The editor text is parsed and re-serialized before writing, so invalid JSON throws before the
 /// save dialog opens and the saved file is the normalized form rather than the raw editor text.
 /// </summary>
 void SaveInput(){var value=JsonSerializer.Deserialize<ScientificJob>(jobEditor.Text,JsonDefaults.Options)??throw new InvalidDataException("Falta entrada.");var dialog=new SaveFileDialog{Filter="JSON|*.json",FileName="scientific-input.json"};if(ShowFileDialog(dialog) == true)File.WriteAllText(dialog.FileName,JsonSerializer.Serialize(value,JsonDefaults.Options));}
 void ImportFid()
 {
  // The user is asked to confirm before any file is read; answering anything but Yes leaves the
  // workbench unchanged.
  OpenFileDialog fidDialog=new(){Filter="Bruker FID|fid|Todos|*.*",Title="FID 1D con acqus en la misma carpeta"};if(ShowFileDialog(fidDialog) != true)return;
  if(MessageBox.Show(this,UiText.T("¿Ha revisado que es un FID complejo 1D y que dispone de metadatos de adquisición? El procesado exige después revisar GRPDLY, fase y eje. No se modifica el original."),UiText.T("Importación de copia"),MessageBoxButton.YesNo) != MessageBoxResult.Yes)return;
  // The transform size is the smallest power of two not below the point count: 3000 points give
  // 4096, 4096 stays 4096, and an empty FID leaves size at 1.
  RawFid fid=RawSpectralProcessing.ReadBrukerFid(fidDialog.FileName,true);int size=1;while(size<fid.Real.Length)size*=2;
  // The acquisition parameters must sit in a file named acqus in the same folder as the chosen
  // FID; when GRPDLY is absent the recipe receives -1.
  string acqusPath=Path.Combine(Path.GetDirectoryName(fidDialog.FileName)!, "acqus");BrukerJcampDocument acqus=BrukerJcampReader.Read(acqusPath);
  var recipe=new ProcessingRecipe(size,0,acqus.GetDouble("GRPDLY")??-1,0,0,false,Array.Empty<int>(),false);
  // The imported job is declared non-synthetic and wraps the raw FID with its recipe as the result
  // element, so it flows through the same ExecuteJob path as hand-written jobs.
  var job=new ScientificJob("pelbetor.scientific-job.v1","fid-processing",false,JsonSerializer.SerializeToElement(new ProcessingJob(fid,recipe),JsonDefaults.Options));
  operation.SelectedItem=job.Operation;jobEditor.Text=JsonSerializer.Serialize(job,JsonDefaults.Options);
  status.Text="FID importado. Revise retardo, fase, cuadratura y frecuencia; marque Reviewed sólo después. "+fid.Evidence;
 }
 async Task ExecuteJob()
 {
  // A selector/document mismatch is rejected before anything runs, so a job is never executed
  // under a module other than the one shown.
  var request=JsonSerializer.Deserialize<ScientificJob>(jobEditor.Text,JsonDefaults.Options)??throw new InvalidDataException("Falta entrada.");
  if(request.Operation != operation.SelectedItem?.ToString())throw new InvalidOperationException("El selector y el documento indican módulos distintos. Seleccione el módulo del documento.");
  // Run supplies the cancellation token; the computation is pushed to the thread pool and the
  // continuation after the await updates the window controls.
  await Run(async ct=>{
   var result=await Task.Run(()=>ScientificWorkbenchJobs.Run(request,ct),ct);
   // Operations listed as review kinds go to SetReviewResult; any other result replaces lastResult
   // and invalidates the pending review, so Export never pairs a new result with an older review.
   if(ScientificReviewRecord.Kinds.Contains(result.Operation)){SetReviewResult(result.Operation,result,result.Synthetic);}
   else{lastResult=result;InvalidatePendingReview();}
   resultJson.Text=JsonSerializer.Serialize(result,JsonDefaults.Options);
   // The summary note is looked up as "notice", then "Notice", then a fixed fallback; the lookup
   // is case-sensitive, which is why both spellings are tried.
   string note=result.Result.TryGetProperty("notice",out var n)?n.ToString():result.Result.TryGetProperty("Notice",out var n2)?n2.ToString():"Resultado disponible en la pestaña completa.";
   // The summary heading depends only on the result's Synthetic flag, and the input hash comes
   // from the result so the shown digest matches what was run.
   jobSummary.Text=(result.Synthetic?"SINTÉTICO · EJEMPLO, NO MEDICIÓN\n":"REVISIÓN SEPARADA · NO INCORPORADA A RESULTADOS FINALES\n")+request.Operation+"\n"+note+"\nSHA-256 entrada: "+result.InputHash;
  });
 }

 void BuildGuide()
 {
  // The guide page is static text apart from the final action, which starts VerifyRelease.
  var p=Page("Guía y trazabilidad");p.Children.Add(Text("Qué puede concluir de cada módulo",20,true));
  p.Children.Add(Text(L("Flujo habitual: Señal local → Laboratorio → calcular y aceptar → Revisiones científicas → aplicar un suplemento explícito a señal, mapa LOCAL o informe. Retirar añade una decisión; no borra la revisión anterior. Aceptar o aplicar no identifica especies ni sustituye el mapa global. La guía completa SCIENTIFIC_WORKFLOW_20261004.md (ES/EN) acompaña a ambos paquetes.","Normal workflow: Local signal → Workbench → calculate and accept → Scientific reviews → explicitly apply a local-signal, LOCAL-map or report supplement. Withdrawal appends a decision; it does not delete the previous review. Acceptance/application neither identify species nor replace the global map. Both packages include the full SCIENTIFIC_WORKFLOW_20261004.md guide (ES/EN)."),13,false));
  p.Children.Add(Text(L("Mn espectral experimental: Resinas y estudios → Mn espectral. Cargue referencias Mn independientes por familia; entrenamiento/selección anidados por grupos, dominio e intervalos condicionados. Los ejemplos sintéticos son QA y no predicen muestras reales. Conservar un estudio independiente no lo acepta ni aplica a difusión. SPECTRAL_MN_20261005.md y su versión EN acompañan a ambos paquetes; no hay modelo real preentrenado.","Experimental spectral Mn: Resins and studies → Spectral Mn. Load independent family Mn references; grouped nested training/selection, domain and conditional intervals. Synthetic examples are QA and cannot predict real samples. Retaining an independent study does not accept it or apply it to diffusion. Both packages include SPECTRAL_MN_20261005.md and its EN version; no real pretrained model is provided."),13,false));
  p.Children.Add(Text("1. Abra una señal local para comparar una única atenuación. No compare una banda global con un punto.\n\n2. Revise convergencia, error reservado, residuos y estabilidad antes de interpretar componentes.\n\n3. Complete el presupuesto de incertidumbre con fuentes; no confunda dispersión de remuestreos con incertidumbre total.\n\n4. La cuantificación exige integrales y condiciones qNMR. Solapamientos con anclas D son experimentales.\n\n5. Para lotes use preparaciones independientes y protocolos compatibles. Para cinética registre duración de cada rampa.\n\n6. SPEN/ultrafast requiere la reconstrucción y kernel de su secuencia; no hay aprobación automática de una secuencia nueva.",13,false));
  p.Children.Add(Text(L("Exporte para conservar la revisión completa y su SHA-256. Para incorporarla al proyecto/informe se requiere aceptación explícita y comprobación de la fuente cuando está vinculada a originales. La caché es opcional y local; las claves incluyen datos, opciones y hashes del núcleo/bibliotecas. Cancelar nunca escribe sobre experimentos. Los JSON son datos, no comandos ejecutables.","Export to retain the full review and SHA-256. Attaching it to the project/report requires explicit acceptance and source verification when linked to original files. Cache is optional and local; keys include data, options and engine/library hashes. Cancelling never writes to experiments. JSON documents are data, not executable commands."),13,false));
  p.Children.Add(Text("Disponibilidad: comparación, sensibilidad, qNMR, lotes, cinética, calibración por familia, planificador y evidencia 2D. FID 1D y EPSI son rutas delimitadas que necesitan contraste experimental. No se ha entrenado un LLM ni validado una identificación química.",13,false));p.Children.Add(Action("Verificar paquete firmado…",VerifyRelease));
  p.Children.Add(Text("Verificador offline RSA-PSS/SHA-256. Necesita una clave pública confiable proporcionada fuera del paquete, manifiesto y firma. No descarga, instala, rota claves ni sustituye a un actualizador TUF completo. No se incorpora ninguna clave privada al programa.",13,false));
 }
 void VerifyRelease()
 {
  // Cancelling any of the four dialogs throws OperationCanceledException, which ends the whole
  // verification before later files are requested.
  string Pick(string title,string filter){var d=new OpenFileDialog{Title=title,Filter=filter};return ShowFileDialog(d)==true?d.FileName:throw new OperationCanceledException();}
  string manifest=Pick("Manifiesto firmado","JSON|*.json"),signature=Pick("Firma binaria RSA-PSS","Firma|*.sig|Todos|*.*"),pem=Pick("Clave pública de confianza, obtenida fuera del paquete","PEM|*.pem"),asset=Pick("Paquete descargado","Todos|*.*");
  // The manifest, signature and key files are size-checked before they are read into memory.
  if(new FileInfo(manifest).Length>64*1024||new FileInfo(signature).Length>8*1024||new FileInfo(pem).Length>64*1024)throw new InvalidDataException("Archivos de verificación demasiado grandes.");
  // The manifest is parsed here only to read the product and channel, which are checked before the
  // cryptographic verification runs.
  var bytes=JsonSerializer.Deserialize<SignedRelease>(File.ReadAllBytes(manifest),JsonDefaults.Options)??throw new InvalidDataException("Manifiesto inválido.");
  // A window whose product name contains "Resin" (any case) only accepts "resinatonce" manifests;
  // every other product expects "prime".
  if(bytes.Product != (product.Contains("Resin",StringComparison.OrdinalIgnoreCase)?"resinatonce":"prime"))throw new InvalidDataException("Paquete de otro producto.");
  if(bytes.Channel is not ("stable" or "beta" or "lts"))throw new InvalidDataException("Canal no reconocido.");
  // The manifest, signature and key are passed as the bytes and text read from disk, along with
  // the asset path and the current UTC time.
  var release=ScientificReleaseVerification.Verify(File.ReadAllBytes(manifest),File.ReadAllBytes(signature),File.ReadAllText(pem),bytes.Product,bytes.Channel,0,DateTimeOffset.UtcNow,asset);
  // Storing the verified release as lastResult makes it the payload of the next export.
  lastResult=release;
  status.Text=$"Firma e integridad verificadas para {release.Product} {release.Version} ({release.Channel}). Comprobación manual, sin instalar ni protección persistente contra rollback.";
 }
 /// <summary>
 /// Being async void, any write failure is caught here and reported in the status line; the file
 /// name stamps local time, e.g. scientific-review-20250101-093000.json, and review is null when no
 /// review is pending.
 /// </summary>
 async void Export(){if(lastResult is null){status.Text="Calcule una revisión antes de exportar.";return;}var d=new SaveFileDialog{Filter="Revisión científica JSON|*.json",FileName="scientific-review-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".json"};if(ShowFileDialog(d) == true)try{await TraceabilityService.WriteJsonAndHashAsync(d.FileName, new { schema = "pelbetor.scientific-review.v2", product, engine = ScientificCheckpoint.EngineFingerprint, exportedAt = DateTimeOffset.UtcNow, review = pendingReview?.Snapshot(), result = lastResult });status.Text="Revisión y SHA-256 exportados. No se han sustituido resultados finales.";}catch(Exception ex){status.Text=$"No se pudo exportar: {ex.Message}";}}
 /// <summary>
 /// Fills the comparison and sensitivity grids straight from a review object; Stability may be
 /// null, which leaves the sensitivity grid without items.
 /// </summary>
 public void TestPopulateComparison(ReliabilityReview result){reliability=result;comparison.ItemsSource=result.Methods.Select(m=>new{m.Method,m.Converged,m.MeanD,m.Status}).ToList();sensitivity.ItemsSource=result.Stability?.Trials;RenderReliabilitySummary();}

 bool? ShowFileDialog(FileDialog dialog)
 {
  // Translation happens on the dialog object itself before it is shown.
  dialog.Title=UiText.TranslateDisplay(dialog.Title);
  var parts=dialog.Filter.Split('|');
  for(int i=0;i<parts.Length;i+=2)parts[i]=UiText.TranslateDisplay(parts[i]);
  dialog.Filter=string.Join('|',parts);
  return dialog.ShowDialog(this);
 }
 /// <summary>
 /// Callers receive a snapshot rather than the live package.
 /// </summary>
 public ScientificExchangePackage? ExchangePackage=>exchangePackage?.Snapshot();
 /// <summary>
 /// Serializing and deserializing produces a separate ScientificExchangeReplayEvidence instance, so
 /// callers cannot change the evidence held by the window.
 /// </summary>
 public ScientificExchangeReplayEvidence? ExchangeReplayEvidence=>exchangeReplay is null?null:JsonSerializer.Deserialize<ScientificExchangeReplayEvidence>(JsonSerializer.Serialize(exchangeReplay.Evidence,JsonDefaults.Options),JsonDefaults.Options);
 /// <summary>
 /// Replay is offered only when no operation is running, a package exists and the draft has no
 /// unsaved edits.
 /// </summary>
 public bool ExchangeCanReplay=>cancellation is null && exchangePackage is not null && !exchangeDraftDirty;
}
