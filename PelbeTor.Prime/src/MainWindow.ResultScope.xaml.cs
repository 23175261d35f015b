using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
namespace PelbeTor.Prime.App;
public partial class MainWindow:Window{
MainWindow.FrozenReportChoice? ChooseFrozenReportSources(){
var es=PelbeTor.Core.UiText.Language=="es";
var dialog=new Window{Owner=this,Title=es?"Informes · misma revisión":"Reports · same revision",Width=760,Height=620,MinWidth=600,MinHeight=480,WindowStartupLocation=WindowStartupLocation.CenterOwner};
PelbeTor.DesktopUi.DesktopUiLocalization.SetSkip(dialog,true);
dialog.SetResourceReference(Control.BackgroundProperty,"CanvasBrush");
var root=new DockPanel{Margin=new Thickness(24)};dialog.Content=root;
var commands=new WrapPanel{Margin=new Thickness(0,16,0,0)};DockPanel.SetDock(commands,Dock.Bottom);root.Children.Add(commands);
var content=new StackPanel();root.Children.Add(new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
content.Children.Add(new TextBlock{Text=es?"Resumen e informe completo, juntos":"Summary and full report, together",FontSize=24,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)});
content.Children.Add(new TextBlock{Text=es?"Los dos documentos se generan desde una única revisión documental de resultados conservados. No se aplican los cambios pendientes del editor, no se ajustan señales ni se recalculan mapas. Si falta un tipo de resultado, se indica sin inventarlo.":"Both documents are produced from one documentary revision of retained results. Pending editor changes are not applied, signals are not refitted and maps are not recalculated. Missing result types are identified rather than invented.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,18)});
// The batch option counts only when at least one entry is completed and carries a session. It is
// then the default source.
bool hasBatchResults=batchDocument?.Entries.Any(e=>e.State=="completed"&&e.Session!=null)==true;
bool hasCurrent=session.Study!=null;
var allBatch=new RadioButton{Content=es?$"Todo el lote abierto · {BatchResultCount} entradas de rampa/procesado · {BatchSampleCount} muestras":$"Entire open batch · {BatchResultCount} ramp/processing entries · {BatchSampleCount} samples",GroupName="source",IsChecked=hasBatchResults,IsEnabled=hasBatchResults,Margin=new Thickness(0,6,0,6)};
// The open ramp is the default only when there are no batch results.
var current=new RadioButton{Content=es?"Sólo resultados de la rampa abierta (no las opciones pendientes)":"Only results of the open ramp (not pending options)",GroupName="source",IsChecked=!hasBatchResults&&hasCurrent,IsEnabled=hasCurrent,Margin=new Thickness(0,6,0,6)};
var archived=new RadioButton{Content=es?"Rampas guardadas elegidas explícitamente…":"Explicitly selected saved ramps…",GroupName="source",Margin=new Thickness(0,6,0,6)};
var previous=new RadioButton{Content=es?"La última revisión exportada correctamente":"The last successfully exported revision",GroupName="source",ToolTip=lastExportedReportContext==null?null:lastExportedReportContext.RevisionId+"\n"+string.Join("\n",lastExportedReportContext.Sources.Select(s=>FrozenReportSourceLabel(s,es)))+"\n"+(es?"Fuentes de la última pareja de informes exportada; no una preparación pendiente ni cancelada.":"Sources of the last exported report pair; not a pending or cancelled preparation."),IsEnabled=lastExportedReportContext!=null,Margin=new Thickness(0,6,0,6)};
content.Children.Add(allBatch);content.Children.Add(current);content.Children.Add(archived);content.Children.Add(previous);
string currentSource=session.Study==null?es?"La fila de lote abierta no contiene una revisión calculada.":"The open batch row has no calculated revision.":session.Study.Name+" · "+PrimeRampMeanReport.RampDisplayLabel(session.Study,es?"es":"en")+" · pdata/"+session.Study.SourceProcessNumber;
string batchSource=hasBatchResults?string.Join("\n",batchDocument.Entries.Select(e=>$"{e.Sample} · {e.Experiments} · pdata/{e.ProcessNumber} · {e.State}")):"";
var sourceNote=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(20,6,0,12),Text=hasBatchResults?batchSource:currentSource};content.Children.Add(sourceNote);
string[] paths=[];
archived.Checked+=(_,_)=>{
var open=new Microsoft.Win32.OpenFileDialog{Title=es?"Elija todas las rampas guardadas del informe":"Choose all retained report ramps",Filter="Prime|*.prime.json;proyecto.json|JSON|*.json",Multiselect=true};
// Cancelling the file picker before any file was ever picked moves the selection back: to the open
// ramp if there is one, otherwise to the batch.
if(Dialogs.Show(open,dialog)==true){paths=open.FileNames;sourceNote.Text=string.Join("\n",paths);}
else if(paths.Length==0){if(hasCurrent)current.IsChecked=true;else allBatch.IsChecked=true;}
};
bool batchHasFigure=hasBatchResults&&batchDocument.Entries.Any(e=>e.State=="completed"&&PrimeRetainedFigureSelection.HasOwnCapture(e.Session));
// Preselected only when a retained capture already exists for the chosen source.
var figure=new CheckBox{Content=new TextBlock{Text=es?"Incluir el promedio ya añadido al informe, conservando exactamente su vista ES/EN":"Include the already-added average, preserving its exact ES/EN view",TextWrapping=TextWrapping.Wrap},IsChecked=hasBatchResults?batchHasFigure:PrimeRetainedFigureSelection.HasOwnCapture(session),Margin=new Thickness(0,16,0,10)};content.Children.Add(figure);
var components=new CheckBox{Content=new TextBlock{Text=es?"Añadir al resumen global las bandas de la proyección 1D guardada de cada rampa":"Add each ramp’s saved 1D projection bands to the global summary",TextWrapping=TextWrapping.Wrap},IsChecked=false,Margin=new Thickness(0,0,0,8),ToolTip=es?"Sin marcar: sólo global. No son picos espectrales ni gaussianas 2D. No se vuelve a ajustar la proyección.":"Unchecked: global only. These are not spectral peaks or 2D Gaussians. The projection is not refitted."};content.Children.Add(components);
var response=ProjectionResponseChoices(es);content.Children.Add(response);
// The response list stays disabled while the previous revision is selected, even if components are
// checked.
components.Checked+=(_,_)=>response.IsEnabled=!previous.IsChecked.GetValueOrDefault();
components.Unchecked+=(_,_)=>{response.SelectedIndex=0;response.IsEnabled=false;};
// While the previous revision is selected, its saved response, components and figure choice are
// shown and locked, so the export matches what was exported before.
previous.Checked+=(_,_)=>{var saved=lastExportedReportContext?.MapOptions.IllustrativeProjectionResponse;response.SelectedIndex=saved=="mass"?1:saved=="number"?2:0;response.IsEnabled=false;};
previous.Unchecked+=(_,_)=>response.IsEnabled=components.IsChecked.GetValueOrDefault();
previous.Checked+=(_,_)=>{components.IsEnabled=false;components.IsChecked=lastExportedReportContext?.MapOptions.IncludeSavedProjectionComponents==true;};
previous.Unchecked+=(_,_)=>components.IsEnabled=true;
previous.Checked+=(_,_)=>{figure.IsEnabled=false;figure.IsChecked=lastExportedReportContext?.MapOptions.Mode!="none";sourceNote.Text=lastExportedReportContext.RevisionId+"\n"+string.Join("; ",lastExportedReportContext.Sources.Select(s=>FrozenReportSourceLabel(s,es)));};
current.Checked+=(_,_)=>{figure.IsEnabled=true;figure.IsChecked=PrimeRetainedFigureSelection.HasOwnCapture(session);sourceNote.Text=currentSource;};
allBatch.Checked+=(_,_)=>{figure.IsEnabled=true;figure.IsChecked=batchHasFigure;sourceNote.Text=batchSource;};
archived.Checked+=(_,_)=>figure.IsEnabled=true;
content.Children.Add(new TextBlock{Text=es?"Para un promedio de varias rampas, elija sus sesiones guardadas. La figura debe estar ya añadida y cubrir exactamente esas rampas. Una captura ausente nunca se sustituye por un mapa calculado al exportar.":"For a multi-ramp average, select its saved sessions. The figure must already be added and cover exactly those ramps. A missing capture is never replaced by a map calculated during export.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,12)});
FrozenReportChoice? result=null;
var ok=new Button{Content=es?"Exportar los dos informes":"Export both reports",Margin=new Thickness(0,0,10,0),Style=(Style)FindResource("Primary")};
ok.Click+=(_,_)=>
{
// Keeps the dialog open while "saved ramps" is selected with no files chosen.
if(archived.IsChecked==true&&paths.Length==0)return;
// A response tag is read only when projection components are checked. Otherwise it is passed as
// null.
result=new(previous.IsChecked==true,archived.IsChecked==true,allBatch.IsChecked==true,paths,figure.IsChecked==true,components.IsChecked==true,components.IsChecked==true?(string)((System.Windows.Controls.ComboBoxItem)response.SelectedItem).Tag:null);
dialog.DialogResult=true;
};
commands.Children.Add(ok);commands.Children.Add(new Button{Content=es?"Cancelar":"Cancel",IsCancel=true});
return dialog.ShowDialog()==true?result:null;
}
void InitializeResultScope(){
var button=new Button{Name="ResultScopeButton"};
RegisterName(button.Name,button);PelbeTor.DesktopUi.DesktopUiLocalization.SetSkip(button,true);
var actions=(System.Windows.Controls.Panel)MapHeading.Parent;
var dialog=(System.Windows.Controls.Panel)actions.Children[1];
// Replaces the StackPanel with a WrapPanel in the same slot. The children are moved in their
// original order so the new button can wrap.
if(dialog is StackPanel old){var row=new WrapPanel();foreach(var child in old.Children.Cast<UIElement>().ToArray()){old.Children.Remove(child);row.Children.Add(child);}var slot=actions.Children.IndexOf(dialog);actions.Children.RemoveAt(slot);actions.Children.Insert(slot,row);dialog=row;}
dialog.Children.Add(button);
void RefreshResultScope(){button.Content="⌖ "+(PelbeTor.Core.UiText.Language=="es"?"Municipio o entrega…":"Municipality or delivery…");}
void OnLanguageChanged(object? sender,EventArgs e)=>RefreshResultScope();
// The language event is static, so the handler is removed when the window closes. Without this,
// the closed window would stay referenced.
RefreshResultScope();PelbeTor.Core.UiText.LanguageChanged+=OnLanguageChanged;Closed+=(_,_)=>PelbeTor.Core.UiText.LanguageChanged-=OnLanguageChanged;
#if PRIME_RESULT_SCOPE_EXPORT
// The result-scope export below was written against another version of the session and report API
// (PrimeScopeReportExporter, PrimeRecoveryStore, PrimeBatchProjectStore, PrimeMapReportWriter, session.Scope/ScopeRoot),
// which no part defines, and a record FrozenPrimeReportContext with members this version's class lacks. Until they exist the button runs the same-revision
// report-pair export that this version has (ExportSameRevisionReportsAsync: source choice, folder, frozen export).
button.Click+=async(_,_)=>
{
var choice=ChooseFrozenReportSources();if(choice==null)return;
try{
// Uses the open batch document only for the "entire batch" choice. Every other choice reads from
// the selected paths.
var batch=choice.Batch&&batchDocument!=null?batchDocument:PrimeBatchProjectStore.Read(choice.Paths);
// Live viewer options are used only when the map viewer is open. Otherwise the session options are
// used with the map switched off.
var full=choice.Figure&&MapButton.Content is PelbeTor.DesktopUi.RampMapAverageWindow view?view.CurrentOptions():session.Options with{Mode="none"};
Func<string,Task> action=async path=>
{
// The previous revision reuses its cohort, average and revision id instead of rebuilding from
// documents. Choosing it with no recorded export throws, and the catch below reports that.
FrozenPrimeReportContext context=choice.Previous&&lastExportedReportContext!=null?new(lastExportedReportContext.Cohort,lastExportedReportContext.Average,lastExportedReportContext.RevisionId,PelbeTor.Core.UiText.T("Pareja de informes de rampa")):choice.Previous?throw new InvalidOperationException(PelbeTor.Core.UiText.T("No hay una última revisión exportada disponible")):await FrozenPrimeReportContext.CreateFromDocumentAsync(batch,PelbeTor.Core.UiText.T("Pareja de informes de rampa"));
// There are three outcomes. With the figure chosen, the map options come from the open viewer or
// the session, with the projection choices applied. A previous revision that had no map is kept as
// is. Every other case is forced to "none" and the projection options are cleared.
context=choice.Figure?context.WithMapOptions(full with{IncludeSavedProjectionComponents=choice.Components,IllustrativeProjectionResponse=choice.IllustrativeResponse},Study.AcquisitionFingerprint,Study.Ppm.Length):choice.Previous&&lastExportedReportContext.MapOptions.Mode=="none"?context:context with{MapOptions=context.MapOptions with{Mode="none",IncludeSavedProjectionComponents=false,IllustrativeProjectionResponse=null}};
// A null map path means no map is produced for this export.
string? map=context.MapOptions.Mode=="none"?null:Path.Combine(path,"prime-map.html");
if(map!=null)
{
if(choice.Previous)
{
  var reviewed=lastExportedReportContext!;
  // If the meaning is unchanged, the previously exported map is reused when its file is still on
  // disk. Otherwise map becomes null and no map is written.
  if(reviewed.SameSemanticAs(context))map=reviewed.ExportedMapPath is string exported&&File.Exists(exported)?exported:null;
  else
  {
    // The default answer is No. Declining abandons the whole export for this folder, and nothing
    // is written.
    var change=System.Windows.MessageBox.Show(this,PelbeTor.Core.UiText.T("La fuente quedó archivada en disco. La última revisión guardada de sus rampas es otra. "+"¿Desea volver a crear sólo su mapa desde esos proyectos, sin rampas, sin añadir información y sin sustituir el informe anterior?")+"\n\n"+PelbeTor.Core.UiText.T("La opción pendiente queda aparcada y no se aplica."),PelbeTor.Core.UiText.T("Informes autocontenidos"),MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No);
    if(change!=MessageBoxResult.Yes)return;
    // A different file name keeps the earlier prime-map.html.
    map=Path.Combine(path,"prime-map-current.html");
  }
}
}
// The full report is first written to a .tmp file and only renamed once the map and the summary
// are both written, so a failure partway through leaves no new prime-report.json. The map file
// must exist before the summary is built, because the summary embeds its HTML read back from disk
// as UTF-8 without a BOM.
var staged=Path.Combine(path,"prime-report.json.tmp");if(map!=null)PrimeMapReportWriter.Export(context,map);context.RegisterExportedMapPath(map);FrozenPrimeReportWriter.Export(context,map,staged,false,map==null?null:PrimeMapReportWriter.Html(context,map));PrimeReportWriter.ExportSummary(context,context.WithMapHtml(map==null?null:File.ReadAllText(map,new UTF8Encoding(false))),Path.Combine(path,"prime-summary.html"));
// Overwrites any earlier prime-report.json in the same folder. This is the step that makes the
// export pair visible.
File.Move(staged,Path.Combine(path,"prime-report.json"),true);
// Recorded only after both files exist, so "last exported revision" never points at a failed or
// cancelled export.
lastExportedReportContext=context;
};
await PrimeScopeReportExporter.ExportAsync(
 session.Scope with{ScopeType="batch",BlockId=null,Title=PelbeTor.Core.UiText.T("Pareja de informes de rampa")},
 session.ScopeRoot,
 action);
// After export, the recovery snapshot is reloaded but the current session outputs are kept.
session.ImportSnapshot(PrimeRecoveryStore.Load()!.WithOutputs(session.Outputs));
new PelbeTor.DesktopUi.AnalyticsHandoffWindow(this,"PelbeTor Prime",session.ScopeRoot).Show();
// Marks the recovery state dirty so the newly exported outputs are saved.
MarkRecoveryDirty();
}catch(Exception ex){Warn(ex);}
};
#else
button.Click+=async(_,_)=>{try{await ExportSameRevisionReportsAsync();}catch(Exception ex){Warn(ex);}};
#endif
}
void AttachResultScope(PelbeTor.DesktopUi.RampMapAverageWindow viewer){
// Expects the viewer content to be a DockPanel whose first StackPanel holds the action WrapPanel.
// A different layout throws here.
var actions=((System.Windows.Controls.DockPanel)viewer.Content).Children.OfType<StackPanel>().First().Children.OfType<WrapPanel>().First();
var button=new Button{Name="ResultScopeAverageButton"};viewer.RegisterName(button.Name,button);actions.Children.Add(button);
PelbeTor.DesktopUi.DesktopUiLocalization.SetSkip(button,true);
void RefreshResultScope(){button.Content="⌖ "+(PelbeTor.Core.UiText.Language=="es"?"Municipio o entrega…":"Municipality or delivery…");}
void OnLanguageChanged(object? sender,EventArgs e)=>RefreshResultScope();
// Same unsubscribe rule, tied to the viewer's lifetime.
RefreshResultScope();PelbeTor.Core.UiText.LanguageChanged+=OnLanguageChanged;viewer.Closed+=(_,_)=>PelbeTor.Core.UiText.LanguageChanged-=OnLanguageChanged;
#if PRIME_RESULT_SCOPE_EXPORT // see InitializeResultScope
button.Click+=(_,_)=>Safe(async()=>{
await PrimeScopeReportExporter.ExportAsync(
 session.Scope with{ScopeType="batch",BlockId=null,Title=PelbeTor.Core.UiText.T("Rampas de referencia seleccionadas")},
 session.ScopeRoot,
 file=>{PrimeMapReportWriter.Export(viewer,file);return Task.CompletedTask;});
// Same reload as for the report pair, keeping current outputs.
session.ImportSnapshot(PrimeRecoveryStore.Load()!.WithOutputs(session.Outputs));
new PelbeTor.DesktopUi.AnalyticsHandoffWindow(this,"PelbeTor Prime",session.ScopeRoot).Show();
MarkRecoveryDirty();
});
#else
// The viewer's average reaches the report pair once it is added to the report from the viewer.
button.Click+=async(_,_)=>{try{await ExportSameRevisionReportsAsync();}catch(Exception ex){Warn(ex);}};
#endif
}
internal static string? PrimeOriginalContentHash(PrimeStudy? study)=>PrimeScientificReviewSource.OriginalContentHash(study);
/// <summary>
/// Ignored while another operation is running.
/// </summary>
void ScientificWorkbench_Click(object sender,RoutedEventArgs e)=>Safe(new Action(()=>{if(busy)return;
PelbeTor.Core.WorkbenchSignal? signal=null;
// A signal is built only for a conventional acquisition with b values and a selected centre.
// Otherwise the workbench opens without one.
if(session.Study!=null&&selected is double center&&Study.Kind==AcquisitionKind.Conventional&&Study.BSi.Length>0){var calibration=Calibration.Apply(Study,session.Options.Calibration);Signals.EnsureConventional(Study);signal=new PelbeTor.Core.WorkbenchSignal(Study.BSi.ToArray(),Signals.Extract(Study,center,Dialogs.Number(HalfWidth.Text)),calibration.ReferenceFactor,calibration.TemperatureFactor,calibration.OutputTemperatureK,calibration.OutputViscosityPas,"Selección espectral · "+Study.Fingerprint,center);}
// The revision and options hash are captured now, so saves can detect changes made while the
// review is open.
var acquisition=session.Study?.Fingerprint??""; var optionsHash=PrimeJson.Hash(session.Options); long reviewRevision=recoveryRevision;
// The study is cloned so later session edits do not alter the review source. The hash is passed on
// only when it is 64 characters long.
var sourceStudy=session.Study==null?null:PrimeJson.Clone(session.Study);var sourceHash=sourceStudy==null?null:PrimeOriginalContentHash(sourceStudy);
// The region covers points with |ppm − centre| ≤ half-width. For example, centre 3.00 with width
// 0.05 covers 2.95 to 3.05. At least two points are needed; otherwise the signal has no region.
if(signal is not null&&selected is double currentCenter){var width=Dialogs.Number(HalfWidth.Text);var indices=Enumerable.Range(0,Study.Ppm.Length).Where(i=>Math.Abs(Study.Ppm[i]-currentCenter)<=width).ToArray();if(indices.Length>=2)signal=signal with{SpectralRegion=new(indices.Select(i=>Study.Ppm[i]).ToArray(),Study.Spectra.Select(row=>indices.Select(i=>row[i]).ToArray()).ToArray(),acquisition,"Original signed spectral region; same acquisition order as b")};}
// Both save callbacks refuse to save if the recovery revision or options changed after the
// workbench opened.
new PelbeTor.DesktopUi.ScientificWorkbenchWindow(this,"PelbeTor Prime",signal,distributionSettings,acquisition,saved=>{if(reviewRevision!=recoveryRevision||PrimeJson.Hash(session.Options)!=optionsHash)throw new InvalidOperationException("Calibration or parameters changed; reopen the review.");AcceptScientificReview(saved,acquisition,false);},session.Study?.Synthetic==true,sourceStudy==null?null:async(saved,ct)=>await sourceStudy.VerifyOriginalsAsync(ct),sourceHash?.Length==64?sourceHash:null,RetainExchangeReference,saved=>{if(reviewRevision!=recoveryRevision||PrimeJson.Hash(session.Options)!=optionsHash)throw new InvalidOperationException("Working session changed; reopen this research review.");RetainExperimentalScientificReview(saved,acquisition);}).Show();
})); internal void RetainExchangeReference(PelbeTor.Core.ScientificExchangeReference value){value.Validate();if(busy)throw new InvalidOperationException("Wait for the current operation before retaining an exchange reference.");
// A revision id may be retained only once. Duplicates throw rather than replacing the earlier
// reference.
if(session.ScientificExchanges.Any(r=>r.RevisionId==value.RevisionId))throw new InvalidOperationException("This exchange revision is already retained; previous references are never replaced."); session.ScientificExchanges.Add(value);MarkRecoveryDirty();}}
