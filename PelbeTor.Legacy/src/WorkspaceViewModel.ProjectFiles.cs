/*
 * Project file handling for the workspace: importing CSV or legacy JSON data, building a synthetic
 * demo, saving and opening project JSON, exporting CSV and reports, capturing a reference
 * calibration and applying catalog entries. Every loader builds a WorkspaceState and passes it to
 * LoadState, which rebuilds all view-model state from it and leaves the workspace clean. Snapshot
 * goes the other way, packing the current state for saving or export. Import paths call MarkDirty
 * after LoadState, so new data counts as unsaved. A loaded file instead keeps the clean flag and
 * gets its ProjectPath set afterwards.
 */
using System; using System.Collections.Generic; using System.Collections.ObjectModel; using System.Globalization; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Threading.Tasks; using System.Windows; using System.Windows.Input; using PelbeTor.Core; using PelbeTor.Core.Analysis; using PelbeTor.Core.IO; using PelbeTor.Core.Storage; using PelbeTor.Desktop.Controls; using PelbeTor.Desktop.Infrastructure; using PelbeTor.Desktop.Reports; using Microsoft.Win32;

namespace PelbeTor.Desktop;

public sealed partial class WorkspaceViewModel : ObservableObject
{
 /// <summary>
 /// ConfirmReplace runs only after files are chosen, so cancelling the dialog never asks to discard
 /// the current project.
 /// </summary>
 private void ImportCsv(){var dialog=new OpenFileDialog{Filter="CSV de atenuación o espectros|*.csv;*.tsv;*.txt",Multiselect=true};if(dialog.ShowDialog()!=true||!ConfirmReplace())return;
 // Only the first line of the first selected file picks the format, with a leading byte-order mark
 // stripped so the header test still matches.
 var first=File.ReadLines(dialog.FileNames[0]).FirstOrDefault()?.TrimStart('\uFEFF');
 // With a "ppm" header, every selected file is imported as a spectrum, each with its own
 // fingerprint. The project name comes from FileName, which for a multiselect dialog is the first
 // selected file.
 if(first?.StartsWith("ppm",StringComparison.OrdinalIgnoreCase)==true){var spectra=dialog.FileNames.Select(CsvImporter.ImportSpectrum).ToList();LoadState(new(){ProjectName=Path.GetFileNameWithoutExtension(dialog.FileName),DataKind="Datos importados · espectros CSV",Spectra=spectra,Provenance=dialog.FileNames.Select(BrukerImporter.Fingerprint).ToList(),Diagnostics="Espectros CSV: eje ppm e intensidad; gradiente_percent declarado o pendiente de indicar."},false);MarkDirty();return;}
 // A non-spectral import accepts exactly one file. This check comes after ConfirmReplace, so the
 // user has already agreed to replace the project when it throws.
 if(dialog.FileNames.Length!=1)throw new ArgumentException("Selecciona un único CSV de atenuación, o varios CSV espectrales.");
 // Each decay series becomes one trace named by its key, with the first trace selected. Section 1
 // then opens the analysis view.
 var imported=CsvImporter.ImportDecaySeries(dialog.FileName);LoadState(new(){ProjectName=Path.GetFileNameWithoutExtension(dialog.FileName),DataKind="Datos importados · CSV",Traces=imported.Series.Select(s=>new TraceState{Name=s.Key,Points=s.Value}).ToList(),Provenance=imported.Provenance,Diagnostics="CSV: "+dialog.FileName+"\nLas unidades del gradiente son porcentajes. Parámetros de adquisición introducidos por el usuario.",SelectedTrace=0},false);SourceSummary=dialog.FileName;Section=1;MarkDirty();
 }
 /// <summary>
 /// A null result from SelectLegacyProject, whether the hook is unset or the user cancels, stops
 /// the import with the workspace untouched. Otherwise the project loads, is fitted and is marked
 /// dirty.
 /// </summary>
 private void ImportLegacy(){var dialog=new OpenFileDialog{Title="Exportación científica Access del PelbeTor original",Filter="Exportación histórica JSON|*.json",InitialDirectory=Path.Combine(MainWindow.FindWorkspace(),"migration"),FileName="legacy-access-debug.json"};if(dialog.ShowDialog()!=true||!ConfirmReplace())return;var projects=LegacyAccessImporter.ImportStoredProjects(dialog.FileName);var old=SelectLegacyProject?.Invoke(projects);if(old is null)return;LoadHistorical(old);FitOnly();Section=1;MarkDirty();}
 /// <summary>
 /// When the stored settings are incomplete, the gradient text is preset to empty so the value must
 /// be re-entered. Diagnostics join the project message with one "trace: message" line per trace.
 /// </summary>
 public void LoadHistorical(LegacyStoredProject old){var state=new WorkspaceState{ProjectName=old.Name,DataKind="REPRODUCCIÓN HISTÓRICA · datos guardados",Traces=old.Traces.Select(t=>new TraceState{Name=t.Name,Ppm=t.Ppm,Points=t.Points,NormalizationIntensity=t.NormalizationIntensity}).ToList(),Settings=old.Settings,InputText=old.SettingsComplete?new():new(){["GradientText"]=""},Provenance=old.Provenance,Notes=old.Diagnostic,Diagnostics=old.Diagnostic+"\n"+string.Join("\n",old.Traces.Select(t=>t.Name+": "+t.Diagnostic)),SelectedTrace=0};LoadState(state,false);}
 /// <summary>
 /// Builds 16 spectra at gradients 5, 10 … 80 percent, each on a 4096-point ppm axis running from
 /// 10 down to 0. Each spectrum has two Gaussian peaks at 7.26 and 3.62 ppm that decay as
 /// exp(-b·D·(g/100)²) with D of 1.25e-9 and 0.72e-9. A small sine ripple, damped as the spectrum
 /// index grows, is added on top.
 /// </summary>
 public void LoadDemo(){var spectra=new List<Spectrum>();const double gamma=2.6752218744e8,big=100;var b=ScientificEngine.TimingFactor(gamma,2.0,big)*.25;for(var i=0;i<16;i++){var g=5+i*5.0;var ppmPoints=Enumerable.Range(0,4096).Select(j=>10.0-j*10.0/4095).ToArray();var intensity=ppmPoints.Select(ppm=>10000.0*Math.Exp(-b*1.25e-9*Math.Pow(g/100,2))*Math.Exp(-Math.Pow((ppm-7.26)/.018,2))+7000.0*Math.Exp(-b*.72e-9*Math.Pow(g/100,2))*Math.Exp(-Math.Pow((ppm-3.62)/.025,2))+15*Math.Sin(ppm*145+i)*Math.Exp(-i*.08)).ToArray();spectra.Add(new(){Name=$"{i+1:00}",SourcePath="synthetic://pelbetor/demo",GradientPercent=g,Ppm=ppmPoints,Intensity=intensity});}
 // The demo adds one resonance per synthetic peak and calculates at once, so results show without
 // user input. Because it never calls MarkDirty, it stays clean.
 LoadState(new WorkspaceState{ProjectName="Difusión molecular · ejemplo sintético",DataKind="EJEMPLO SINTÉTICO · no experimental",Spectra=spectra,Notes="Ejemplo matemático generado: señales a 7.26 y 3.62 ppm, D nominales 1.25 y 0.72 ×10⁻⁹ m²/s. No es una adquisición experimental ni valida los modelos físicos.",Diagnostics="16 espectros sintéticos · PGSE rectangular · G = 0.5 T/m · δ = 2 ms · Δ = 100 ms. Sin datos reales ni calibración experimental."},false);AddResonance(7.26);AddResonance(3.62);SelectedResonance=Resonances[0];Calculate();Section=0;}
 /// <summary>
 /// RefreshMolecularMass runs first so the snapshot carries up-to-date derived values.
 /// </summary>
 public WorkspaceState Snapshot(){RefreshMolecularMass();return SnapshotWithoutRefresh();}
 /// <summary>
 /// SelectedTrace is stored as -1 when nothing is selected. Only non-built-in probe profiles are
 /// written. The exclusions and input text are placed in new collections, so later edits to those
 /// workspace collections do not change this snapshot.
 /// </summary>
 private WorkspaceState SnapshotWithoutRefresh()=>new()
 {CreatedEngineVersion=CreatedEngineVersion,ExchangeArchive=ExchangeArchive,PeakReferenceContexts=Clone(PeakReferenceContexts),ProbeProfileHistory=Clone(ProbeProfileHistory),CustomProbeProfiles=AvailableProbeProfiles.Where(p=>!ProbeProfiles.IsBuiltIn(p.Id)).ToList(),AcquisitionAssociationVersion=1,ManuallyExcludedSpectra=new(manuallyExcludedSpectra,StringComparer.Ordinal),ProjectName=ProjectName,Notes=Notes,DataKind=DataKind,Diagnostics=Diagnostics,Spectra=Spectra.Select(s=>s.Model).ToList(),Traces=Resonances.Select(r=>r.Model).ToList(),Settings=Settings,InputText=new(input),Provenance=Provenance,AcquisitionMetadata=AcquisitionMetadata,AppliedCatalog=AppliedCatalog,RampConfigurations=RampConfigurations,SelectedTrace=SelectedResonance is null?-1:Resonances.IndexOf(SelectedResonance),SelectedGeometryModel=selectedGeometryModel,SelectedMicrofriction=SelectedMicrofriction,ShowAllResultCards=ShowAllResultCards,ShowMolecularZones=ShowMolecularZones,MonitoringSpectrumIndex=preferredMonitoringSpectrumIndex};
 /// <summary>
 /// Order matters here. Clearing Spectra, Resonances and Points before repopulating prevents mixing
 /// old and new items. Unknown geometry or microfriction names fall back to "Esfera" and "Sin
 /// corrección". A stored SelectedTrace of -1 maps to the first resonance, or null when there are
 /// none. Unless newAcquisitions is set, each acquisition group without a ramp configuration is
 /// seeded from the loaded settings. An acquisition group is preselected only when exactly one
 /// exists. IsDirty ends false, and history reset and recovery retirement are skipped while history
 /// is being replayed.
 /// </summary>
 public void LoadState(WorkspaceState state,bool newAcquisitions=false){state=PrepareWorkspaceState(state);ResetAttenuationInspectionCache();if(IsPickingInternalStandard)CancelInternalStandardPeakSelection();if(!IsImporting)ClearBrukerImportReport();using(SuspendScientificHistory()){CreatedEngineVersion=state.CreatedEngineVersion;ExchangeArchive=state.ExchangeArchive?.Clone();projectProbeProfiles=Clone(state.CustomProbeProfiles??new());ProbeProfileHistory=Clone(state.ProbeProfileHistory??new());allowNewAcquisitionProfileDefaults=newAcquisitions;manuallyExcludedSpectra=new(state.ManuallyExcludedSpectra??new(),StringComparer.Ordinal);PeakReferenceContexts=Clone(state.PeakReferenceContexts??new());peakSuggestionKey="";Settings=state.Settings;input.Clear();foreach(var value in state.InputText)input[value.Key]=value.Value;Provenance=state.Provenance;AcquisitionMetadata=state.AcquisitionMetadata;AppliedCatalog=state.AppliedCatalog;RampConfigurations=state.RampConfigurations??new();Spectra.Clear();Resonances.Clear();Points.Clear();selected=null;preferredMonitoringSpectrumIndex=state.MonitoringSpectrumIndex;showMolecularZones=state.ShowMolecularZones;foreach(var item in state.Spectra)Spectra.Add(new(item,SpectrumChanged));foreach(var item in state.Traces)Resonances.Add(new(item));ProjectName=state.ProjectName;Notes=state.Notes;DataKind=state.DataKind;Diagnostics=state.Diagnostics;ProjectPath="Proyecto todavía sin guardar";SourceSummary=state.Provenance.FirstOrDefault()?.Path??state.Spectra.FirstOrDefault()?.SourcePath??"Serie de atenuación";selectedGeometryModel=GeometryModelOptions.Contains(state.SelectedGeometryModel)?state.SelectedGeometryModel:"Esfera";selectedMicrofriction=MicrofrictionOptions.Contains(state.SelectedMicrofriction)?state.SelectedMicrofriction:"Sin corrección";showAllResultCards=state.ShowAllResultCards;RebuildAcquisitionGroups();if(!newAcquisitions)foreach(var group in AcquisitionGroups)if(!RampConfigurations.ContainsKey(group.Key))RampConfigurations[group.Key]=new RampConfiguration{Settings=Clone(Settings),InputText=new(input),AppliedCatalog=Clone(AppliedCatalog)};SelectedResonance=Resonances.ElementAtOrDefault(Math.Max(0,state.SelectedTrace));UpdateSpectra();RefreshSelectedCalculation();var groups=CurrentAnalysisGroups();SelectedAcquisitionGroup=groups.Count==1?groups[0]:null;Notify(nameof(AcquisitionHint));Notify(nameof(CalculationActionText));Notify(nameof(NeedsAcquisitionSelection));Notify(nameof(SelectedGeometryModel));Notify(nameof(SelectedMicrofriction));Notify(nameof(ShowAllResultCards));Notify(nameof(ShowMolecularZones));foreach(var name in new[]{nameof(GammaText),nameof(DeltaText),nameof(BigDeltaText),nameof(GapText),nameof(GradientText),nameof(TemperatureText),nameof(ViscosityText),nameof(AspectPText),nameof(AspectQText),nameof(SolventRadiusText),nameof(Sequence),nameof(Shape),nameof(UseReference),nameof(ReferenceDiffusionText),nameof(ReferenceSlopeText),nameof(ReferenceSummary),nameof(AspectP),nameof(AspectQ)})Notify(name);IsDirty=false;Notify(nameof(IsDirty));Status=HasLegacyAcquisitionAssociation?"Proyecto anterior: reimporta las carpetas Bruker para detectar adquisiciones; se conservan datos y decisiones.":"Proyecto cargado. Revisa los datos y calcula para actualizar los resultados.";NotifyAcquisitionPresentation();RefreshAssistance();if(!replayingHistory)ResetScientificHistory();if(!replayingHistory)RetireRecoveryAfterSave();}}
 /// <summary>
 /// LoadState sets ProjectPath to a placeholder without ".json", so a never-saved project is
 /// offered SafeName(ProjectName)+".pelbetor.json". A saved project reuses its file name and
 /// folder. Saving runs synchronously on the calling thread.
 /// </summary>
 public bool Save(string? path=null){if(path is null){var dialog=new SaveFileDialog{Filter="Proyecto PelbeTor|*.pelbetor.json",FileName=ProjectPath.EndsWith(".json")?Path.GetFileName(ProjectPath):SafeName(ProjectName)+".pelbetor.json"};if(ProjectPath.EndsWith(".json"))dialog.InitialDirectory=Path.GetDirectoryName(ProjectPath);if(dialog.ShowDialog()!=true)return false;path=dialog.FileName;}JsonFileStore.Save(path,Snapshot());ProjectPath=path;IsDirty=false;Notify(nameof(IsDirty));RetireRecoveryAfterSave();Status="Proyecto guardado: datos, parámetros, resonancias, exclusiones y procedencia.";return true;}
 /// <summary>
 /// Returns false instead of waiting when another operation is busy. Snapshot runs on the calling
 /// thread, and only the write of the CloneWorkspaceState result runs on the thread pool. The
 /// finally clears Busy even when saving throws, and the exception still reaches the caller.
 /// </summary>
 public async Task<bool> SaveAsync(string? path=null){if(Busy)return false;if(path is null){var dialog=new SaveFileDialog{Filter="Proyecto PelbeTor|*.pelbetor.json",FileName=ProjectPath.EndsWith(".json")?Path.GetFileName(ProjectPath):SafeName(ProjectName)+".pelbetor.json"};if(ProjectPath.EndsWith(".json"))dialog.InitialDirectory=Path.GetDirectoryName(ProjectPath);if(dialog.ShowDialog()!=true)return false;path=dialog.FileName;}SetBusy(true);Status="Guardando el proyecto completo y los espectros originales…";try{var state=CloneWorkspaceState(Snapshot());await Task.Run(()=>JsonFileStore.Save(path,state));ProjectPath=path;IsDirty=false;Notify(nameof(IsDirty));RetireRecoveryAfterSave();Status="Proyecto guardado: datos, parámetros, resonancias, exclusiones y procedencia.";return true;}finally{SetBusy(false);}}
 /// <summary>
 /// ProjectPath is assigned after LoadState because LoadState overwrites it with the unsaved
 /// placeholder.
 /// </summary>
 public void LoadFile(string path){LoadState(JsonFileStore.Load<WorkspaceState>(path));ProjectPath=path;}
 /// <summary>
 /// Unlike SaveAsync, a busy workspace makes this throw rather than return. Only reading and
 /// deserializing run off the calling thread; LoadState runs after the await on the captured
 /// context.
 /// </summary>
 public async Task LoadFileAsync(string path){if(Busy)throw new InvalidOperationException("Espera a que termine la operación actual.");SetBusy(true);Status="Abriendo el proyecto y sus espectros…";try{LoadState(await Task.Run(()=>JsonFileStore.Load<WorkspaceState>(path)));ProjectPath=path;}finally{SetBusy(false);}}
 /// <summary>
 /// Errors from LoadFileAsync, including the busy exception, propagate to the caller of OpenAsync.
 /// </summary>
 private async Task OpenAsync(){var dialog=new OpenFileDialog{Filter="Proyecto PelbeTor|*.pelbetor.json;*.json"};if(dialog.ShowDialog()==true&&ConfirmReplace())await LoadFileAsync(dialog.FileName);}
 /// <summary>
 /// The CSV is written from a fresh Snapshot, so it reflects the current exclusions.
 /// </summary>
 private void ExportCsv(){var dialog=new SaveFileDialog{Filter="CSV de atenuación|*.csv",FileName=SafeName(ProjectName)+"-atenuacion.csv"};if(dialog.ShowDialog()!=true)return;ScientificReport.ExportCsv(dialog.FileName,Snapshot());Status="CSV exportado con intensidades, gradientes y exclusiones.";}
 /// <summary>
 /// Two filters share the .eps extension, so FilterIndex, which is 1-based, tells them apart. Index
 /// 5 is the spectrum EPS, and any other .eps is attenuation. The extension is lowercased before
 /// matching, and an unlisted one throws.
 /// </summary>
 private void ExportReport(){var dialog=new SaveFileDialog{Filter="Informe PDF|*.pdf|Informe PostScript vectorial|*.ps|Informe Excel|*.xlsx|Atenuación EPS vectorial|*.eps|Espectro EPS vectorial|*.eps",FileName=SafeName(ProjectName)+"-informe",AddExtension=true};if(dialog.ShowDialog()!=true)return;var format=Path.GetExtension(dialog.FileName).ToLowerInvariant() switch{".pdf"=>"PDF",".ps"=>"PS",".xlsx"=>"XLSX",".eps"when dialog.FilterIndex==5=>"EPS-spectrum",".eps"=>"EPS-attenuation",_=>throw new ArgumentException("Usa una extensión PDF, PS, EPS o XLSX.")};ExportScientificReport(dialog.FileName,format);}
 private void ExportExcel(){var dialog=new SaveFileDialog{Filter="Informe Excel|*.xlsx",FileName=SafeName(ProjectName)+"-informe.xlsx"};if(dialog.ShowDialog()==true)ExportScientificReport(dialog.FileName,"XLSX");}
 /// <summary>
 /// Records the current fit slope and the full acquisition as the reference calibration.
 /// </summary>
 private void CaptureReference(){
  // A slope measured against an explicit physical b cannot recalibrate the gradient, so capture is
  // refused in that mode.
  if(UsesExplicitPhysicalB)throw new InvalidOperationException("La pendiente frente a b SI no calibra otra vez el gradiente. Vuelve a gradientes y tiempos para capturar un patrón externo.");
  // With no fit there is no slope to capture, so the method silently does nothing.
  if(Fit is null)return;
  // ParseSettings runs first so the copied acquisition values match the text fields the user sees.
  // The slope is also written back into the input text with G12 formatting.
  ParseSettings();Settings.ReferenceSlope=Fit.Slope;input[nameof(ReferenceSlopeText)]=F(Fit.Slope,"G12");
  // Experimental calibration, not derived query state: capture the complete active acquisition.
  Settings.ReferenceGamma=Settings.Gamma;Settings.ReferenceDeltaMilliseconds=Settings.DeltaMilliseconds;Settings.ReferenceBigDeltaMilliseconds=Settings.BigDeltaMilliseconds;Settings.ReferenceBppGapMilliseconds=Settings.BppGapMilliseconds;Settings.ReferenceSequence=Settings.Sequence;Settings.ReferenceShape=Settings.Shape;Settings.ReferenceSmsqTimingModel=Settings.SmsqTimingModel;Settings.ReferenceTemperatureKelvin=Settings.TemperatureKelvin;
  // ReferenceChanged updates the summary and invalidates the results, so the next calculation uses
  // the new reference.
  Notify(nameof(ReferenceSlopeText));ReferenceChanged();Status="Adquisición y pendiente capturadas. Introduce el D conocido del patrón.";
 }
 /// <summary>
 /// Invalidate is called on every reference change, so results computed with the old reference are
 /// not kept.
 /// </summary>
 public void ReferenceChanged(){Notify(nameof(ReferenceSummary));Invalidate();}
 /// <summary>
 /// Rebuilds the catalog list with only the entries whose kind matches the current Kind.
 /// </summary>
 private void RefreshCatalog(){CatalogRows.Clear();foreach(var entry in Library.Entries.Where(e=>e.Kind==Kind))CatalogRows.Add(new(entry));Notify(nameof(CatalogRows));}
 /// <summary>
 /// Throws if no row is selected. A sequence entry changes Sequence and Shape only when it
 /// specifies a model; its timings always fill the text fields. A standard fills the reference
 /// fields, scaling Diffusion by 1e9 and the three times by 1000 into the millisecond settings,
 /// then turns the reference on. A JSON round trip stores a separate copy of the applied entry
 /// under its kind name, replacing any earlier entry of that kind.
 /// </summary>
 private void ApplyCatalog(){var entry=SelectedCatalog?.Model??throw new InvalidOperationException("Selecciona un registro.");switch(entry.Kind){case PelbeTor.Core.Storage.CatalogKind.Nucleus:GammaText=F(entry.Gamma,"G12");break;case PelbeTor.Core.Storage.CatalogKind.Viscosity:ViscosityText=F(LocalLibrary.CalculateViscosity(entry,Number(TemperatureText,"temperatura"))*1000,"G12");break;case PelbeTor.Core.Storage.CatalogKind.Sequence:var timing=LocalLibrary.ResolveSequence(entry,IncludedAcquisitionMetadata());if(entry.SequenceModelSpecified){Sequence=entry.Sequence;Shape=entry.GradientShape;}DeltaText=F(timing.DeltaMilliseconds,"G6");BigDeltaText=F(timing.BigDeltaMilliseconds,"G6");GapText=F(timing.BppGapMilliseconds,"G6");break;case PelbeTor.Core.Storage.CatalogKind.Standard:ReferenceDiffusionText=F(entry.Diffusion*1e9,"G6");ReferenceSlopeText=F(entry.Slope,"G6");Settings.ReferenceGamma=entry.Gamma;Settings.ReferenceDeltaMilliseconds=entry.SmallDelta*1000;Settings.ReferenceBigDeltaMilliseconds=entry.Delta*1000;Settings.ReferenceBppGapMilliseconds=entry.Tau*1000;Settings.ReferenceSequence=entry.Sequence;Settings.ReferenceShape=entry.GradientShape;Settings.ReferenceTemperatureKelvin=entry.TemperatureKelvin;UseReference=true;ReferenceChanged();break;}AppliedCatalog[entry.Kind.ToString()]=JsonSerializer.Deserialize<CatalogEntry>(JsonSerializer.Serialize(entry,JsonFileStore.SerializerOptions),JsonFileStore.SerializerOptions)!;Notify(nameof(ReferenceSummary));Status=entry.Name+" aplicado. Recalcula el resultado.";}
}
