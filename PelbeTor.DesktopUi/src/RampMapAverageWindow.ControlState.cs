/*
 * Loads a saved average into the window, opens the save and open dialogs, recomputes which
 * controls can be used, and rewrites every caption in the current language. LoadAverageAsync does
 * the slow loading and plot preparation on the thread pool, then writes the result into the shared
 * fields only if the operation is still the current one. SetBusy re-derives each control's enabled
 * state from shared state: busy, Average, the source selection, the pending D-edit flag and the
 * plot's axis and panel state. RefreshLanguage sets the texts, rebuilds the choice lists while the
 * refreshing flag is set, and ends with SetBusy, so tooltips that depend on state are corrected
 * after the default texts are written.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using PelbeTor.Core;
using PelbeTor.Prime.App;
using Microsoft.Win32;

namespace PelbeTor.DesktopUi;

public sealed partial class RampMapAverageWindow : Window
{
    /// <summary>
    /// Either the whole new average is installed or the previous view stays as it was. Every field
    /// assignment happens after both background steps succeed and the staleness check passes.
    /// </summary>
    public async Task LoadAverageAsync(string path)
    {
        // While another operation holds busy, a second load is ignored rather than queued.
        if (busy) return;
        // Clearing initialStatus stops SetBusy and RefreshLanguage from writing the "to calculate"
        // prompt over the load's own status messages.
        initialStatus = false;
        // Each operation gets its own token source, which the finally block disposes and sets to
        // null.
        busy = true; cancellation = new CancellationTokenSource();
        // The epoch is compared with generation after the awaits. If anything increments
        // generation in the meantime (epoch 3, generation now 4), this result is thrown away as
        // stale.
        var epoch = ++generation; SetBusy();
        try
        {
            var ct = cancellation.Token;
            // If ct is already cancelled, Task.Run throws OperationCanceledException, which
            // reaches the same catch as a cancellation during the load.
            var candidate = await Task.Run(() => Average2D.LoadAsync(path, ct), ct);
            // A mismatched axis mode raises InvalidDataException, which this method does not
            // catch. It reaches the caller after the finally block has reset busy, and no field
            // has been changed yet.
            if (candidate.AxisMode != axisMode) throw new InvalidDataException(L("El promedio usa otra escala. Abra una ventana para ese modo DOSY/ZenteTix; la vista actual se conserva.","The average uses another axis mode. Open a window for that DOSY/ZenteTix mode; the current view is retained."));
            var view = DefaultRepresentation(candidate);
            // These values are read on the calling thread before the background step, so
            // preparation uses a fixed snapshot of the view settings.
            bool frame = FitViewToSignal;
            double threshold = VisualThreshold;
            var prepared = await Task.Run(() => RampMapAveragePlot.Prepare(candidate, view, ct, frame, null, threshold), ct);
            ct.ThrowIfCancellationRequested();
            // Closing or a newer operation is turned into a cancellation, so the user sees
            // "Opening cancelled; previous view retained" and nothing is assigned.
            if (closing || epoch != generation) throw new OperationCanceledException(ct);
            // showAttempted is reset because the source choice now belongs to the newly loaded
            // average.
            Average = candidate; completed = candidate.SourceSnapshots; showAttempted = false; representation = view;
            RefreshChoices(-1);
            Plot.SetPrepared(prepared);
            RefreshSpectrumChoices();
            RefreshSummary();
            status.Text = L("Promedio verificado abierto. Los mapas de origen se conservan en su procedencia.","Verified average opened. Source maps are retained in its provenance.");
        }
        catch (OperationCanceledException) { status.Text=L("Apertura cancelada; vista anterior conservada.","Opening cancelled; previous view retained."); }
        finally { busy=false; cancellation.Dispose(); cancellation=null; SetBusy(); }
    }
    /// <summary>
    /// The new revision goes into a fresh subfolder named average_ plus the local time as
    /// yyyyMMdd_HHmmss plus the first 8 of the 32 hex digits of a GUID in "N" format. This keeps
    /// two saves in the same second apart. A cancelled dialog returns a completed task, so callers
    /// can await either outcome.
    /// </summary>
    private Task ChooseSaveAsync()
    { var dialog=new OpenFolderDialog{Title=L("Carpeta para una nueva revisión del promedio","Folder for a new average revision")}; return dialog.ShowDialog(this)==true?SaveAverageAsync(Path.Combine(dialog.FolderName,"average_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+"_"+Guid.NewGuid().ToString("N")[..8])):Task.CompletedTask; }
    /// <summary>
    /// The filter matches only files named exactly ramp_average.json.
    /// </summary>
    private Task ChooseOpenAsync()
    { var dialog=new OpenFileDialog{Filter="Average2D|ramp_average.json"}; return dialog.ShowDialog(this)==true?LoadAverageAsync(dialog.FileName):Task.CompletedTask; }

    /// <summary>
    /// Central rule table for control state. Every flag is recomputed from scratch, so the method
    /// can be called after any change of busy, Average, selection or plot state.
    /// </summary>
    private void SetBusy()
    {
        var acquisitionConflict=SelectedAcquisitionConflict();
        selectionConflict.Text=acquisitionConflict is null?"":AcquisitionConflictText(acquisitionConflict.Value);
        selectionConflict.Visibility=acquisitionConflict is null?Visibility.Collapsed:Visibility.Visible;
        // Tooltip priority: pending D edits come first. With no conflict, the generic requirements
        // are shown; otherwise the conflict text from the line above is reused.
        calculate.ToolTip=supportDraftDirty?L("Aplique o descarte primero los cambios D pendientes.","Apply or discard the pending D edits first."):acquisitionConflict is null?L("Seleccione al menos dos rampas y marque la confirmación de revisión para habilitar el cálculo.","Select at least two ramps and check the review confirmation to enable calculation."):selectionConflict.Text;
        // Example: with three ramps listed and only one checked, Calculate stays disabled even
        // when the review box is confirmed and nothing is busy.
        calculate.IsEnabled=!busy && !supportDraftDirty && acquisitionConflict is null && ReviewedSelection && selections.Values.Count(c=>c.IsChecked==true)>=2;
        cancel.IsEnabled=busy;
        focusPlot.IsEnabled=plotFocused||Plot.DisplayLabel.Length>0;
        selectionPanel.IsEnabled=reviewed.IsEnabled=automatic.IsEnabled=advanced.IsEnabled=open.IsEnabled=!busy;
        algorithmChoice.IsEnabled=!busy&&!supportDraftDirty;
        RefreshDiffusionSupportControls();
        neuralReview.IsEnabled=!busy&&completed.Length>0;
        // Method settings need an API-grid solver and a CalculateWithOptions delegate on every
        // job. When jobs is empty, All returns true, so only the other conditions apply.
        algorithmParameters.IsEnabled=!busy&&!supportDraftDirty&&SelectedSolverOptions?.IsApiGrid==true&&jobs.All(j=>j.CalculateWithOptions is not null);
        algorithmParameters.Visibility=SelectedSolverOptions?.IsApiGrid==true?Visibility.Visible:Visibility.Collapsed;
        // The source choice opens once an average exists or after a show attempt, even if no
        // average has loaded.
        sourceChoice.IsEnabled=!busy && (Average is not null || showAttempted);
        fitView.IsEnabled=visualThreshold.IsEnabled=!busy;
        // Actions on the average itself require source index 0. RefreshLanguage maps SelectedIndex
        // to SelectedIndex-1, so index 0 corresponds to the -1 that LoadAverageAsync passes to
        // RefreshChoices.
        representationChoice.IsEnabled=!busy && Average?.Field is not null && sourceChoice.SelectedIndex==0;
        topPanelChoice.IsEnabled=!busy && Plot.AxisValues.Length>0;
        spectrumChoice.IsEnabled=!busy && Plot.TopPanelMode=="acquired" && Plot.SpectrumContext.Traces.Count>0;
        // Display gain is blocked only in the "acquired" top-panel mode when its Y axis is set
        // manually.
        spectrumGainChoice.IsEnabled=!busy && Plot.AxisValues.Length>0 && (Plot.TopPanelMode!="acquired" || Plot.SpectrumAxisMode!=AcquiredYMode.Manual);
        averageAxis.IsEnabled=!busy && Plot.AxisValues.Length>0 && Plot.TopPanelMode=="acquired";
        resetZoom.IsEnabled=boxZoom.IsEnabled=!busy && Plot.AxisValues.Length>0;
        previousZoom.IsEnabled=!busy && Plot.Navigation.CanUndo;
        fit.IsEnabled=save.IsEnabled=!busy && Average is not null; png.IsEnabled=!busy && Plot.AxisValues.Length>0;
        // The refinement actions are gated by exact, case-sensitive protocol strings. Gaussian
        // refinement needs a v3 separable field with a projection.
        refine.IsEnabled=!busy && Average?.Field?.Options.Protocol=="dictionary-v3-separable" && Average.Projection is not null && sourceChoice.SelectedIndex==0;
        // Peak-residual control needs a v4 refined field whose projection used the
        // gaussian-mixture-lobes-v1 decomposition. The recipe combo box follows the same rule on
        // the next line.
        refinePeak.IsEnabled=!busy && Average?.Field?.Options.Protocol=="dictionary-v4-refined" && Average.Projection?.Options.DecompositionProtocol=="gaussian-mixture-lobes-v1" && sourceChoice.SelectedIndex==0;
        peakRecipeChoice.IsEnabled=refinePeak.IsEnabled;
        refineLateral.IsEnabled=!busy && sourceChoice.SelectedIndex==0 && ScientificLateralRefinement.CanContinue(Average);
        reviewSupport.IsEnabled=!busy && sourceChoice.SelectedIndex==0 && Average?.Field is not null;
        adaptObservedLateral.IsEnabled=!busy && sourceChoice.SelectedIndex==0 && ScientificObservedLateral.CanRefine(Average);
        correctObservedSupport.IsEnabled=!busy && sourceChoice.SelectedIndex==0 && ScientificObservedSupport.CanRefine(Average);
        refinePeak.ToolTip=L("Acción nueva y explícita desde V4 con la receta elegida: V5 conserva formas; V6 sólo permite reciclar ranuras originalmente casi nulas en su soporte y pisos. Coeficientes no negativos y criterios 6 % / 1,2 % / 3 % sin cambios, incluida morfología. No promete aceptación ni especies. Abrir históricos no recalcula.","New explicit action from V4 with the selected recipe: V5 retains shapes; V6 may recycle only originally near-zero slots within their support and floors. Nonnegative coefficients and unchanged 6% / 1.2% / 3% criteria, including morphology. No promise of acceptance or species. Opening historical results does not refit.");
        peakRecipeChoice.ToolTip=refinePeak.ToolTip;
        // For a v4 field the refine button is already disabled by the rule above, so this tooltip
        // explains why instead of describing the action.
        if(Average?.Field?.Options.Protocol=="dictionary-v4-refined") refine.ToolTip=L("Esta revisión ya está refinada. Abra explícitamente el promedio original v3 para ensayar otra receta nueva; no se reinterpreta la semilla ni se sustituye este resultado.","This revision is already refined. Explicitly open the original v3 mean to try another new recipe; its seed is not reinterpreted and this result is not replaced.");
        else refine.ToolTip=L("Acción explícita: campo refinado y lóbulos como sumas de bases gaussianas, no nuevas especies. Conserva el promedio, mapas, factores y objetivos 6 % / 1,2 % / 3 %. Abrir históricos no los recalcula.","Explicit action: refined field and lobes represented by Gaussian basis sums, not new species. Retains the mean, maps, factors and 6% / 1.2% / 3% targets. Opening historical results does not refit them.");
        addReport.IsEnabled=!busy && Average is not null && sourceChoice.SelectedIndex==0 && addToReport is not null;
        detailProjection.IsEnabled=!busy && Average is not null && sourceChoice.SelectedIndex==0 && Plot.DisplayLabel.Length>0;
        RefreshProjectionComponentControls();
        progressPanel.Visibility=busy?Visibility.Visible:Visibility.Collapsed;
        progressBar.IsIndeterminate=busy;
        // The else branch writes the idle prompt only when no average is loaded and initialStatus
        // is still set. In the code shown, LoadAverageAsync is what clears it.
        if(busy) progressLabel.Text=L("Operación en curso · puede cancelar sin perder el último resultado completo.","Operation in progress · cancel without losing the last complete result.");
        else if(Average is null && initialStatus) status.Text=L("Para calcular: seleccione al menos dos rampas y confirme la revisión de regiones y calibraciones.","To calculate: select at least two ramps and confirm the region and calibration review.");
    }

    /// <summary>
    /// Rewrites all captions. Some texts set here, the refine and calculate tooltips, are defaults
    /// that the SetBusy call at the end replaces with the state-dependent version.
    /// </summary>
    private void RefreshLanguage()
    {
        RefreshReadingLabels();
        Title=product+L(" · rampas y promedio DOSY/ZenteTix"," · DOSY/ZenteTix ramps and average");
        heading.Text=L("Rampas y promedio 2D","Ramps and 2D average");
        explanation.Text=L("1 · Revise las rampas.  2 · Calcule cada una con su propia calibración.  3 · Examine el promedio y su modelo descriptivo. Los resultados originales se conservan.","1 · Review ramps.  2 · Calculate each with its own calibration.  3 · Inspect the average and its descriptive model. Original results are retained.");
        calculate.Content=L("Calcular todas las seleccionadas","Calculate all selected");cancel.Content=L("Cancelar","Cancel");
        fit.Content=L("Modelar promedio","Model average");save.Content=L("Guardar revisión…","Save revision…");open.Content=L("Abrir promedio…","Open average…");png.Content=L("PNG alta resolución…","High-resolution PNG…");
        refine.Content=L("Refinar gaussianas · nueva revisión","Refine Gaussians · new revision");
        refinePeak.Content=L("Controlar residuo máximo · nueva revisión","Control maximum residual · new revision");
        RefreshLateralSupportLanguage();
        RefreshObservedSupportLanguage();
        RefreshPeakRecipeChoices();
        // The non-v4 wording is written unconditionally here; SetBusy, called later in this
        // method, overwrites it when the field is v4 refined.
        refine.ToolTip=L("Acción explícita: campo refinado y lóbulos como sumas de bases gaussianas, no nuevas especies. Conserva el promedio, mapas, factores y objetivos 6 % / 1,2 % / 3 %. Abrir históricos no los recalcula.","Explicit action: refined field and lobes represented by Gaussian basis sums, not new species. Retains the mean, maps, factors and 6% / 1.2% / 3% targets. Opening historical results does not refit them.");
        addReport.Content=L("Añadir este promedio al informe","Add this average to report");
        detailProjection.Content=L("Ampliar proyección original…","Enlarge original projection…");
        detailProjection.ToolTip=L("Abre la proyección original a tamaño de lectura, sobre el eje completo de esta revisión. No ajusta ni extrapola.","Open the original projection at reading size over the saved axis of this revision. No fitting or extrapolation.");
        neuralReview.Content=L("DRECT / DREAM · rampas fuente…","DRECT / DREAM · source ramps…");neuralReview.ToolTip=L("IA experimental separada sobre cada matriz firmada y su b físico. No inventa un b promedio ni sustituye inversión, TTMS, masas o resultados.","Separate experimental AI using each signed matrix and its physical b. It never invents an average b or replaces inversion, TTMS, masses or results.");
        addReport.ToolTip=L("Guarda esta vista en ES/EN sin recalcular. Para actualizar una figura guardada anteriormente, abra su revisión, compruebe la vista, añádala de nuevo y genere un informe nuevo. El documento anterior no cambia.","Saves this view in ES/EN without recalculating. To refresh an older figure, open its revision, check the view, add it again and generate a new report. The earlier document stays unchanged.");
        algorithmHeading.Text=L("Algoritmo de inversión · para todas las rampas seleccionadas","Inversion algorithm · for every selected ramp");
        RefreshAlgorithmChoices();
        algorithmParameters.Content=L("Parámetros del método…","Method settings…");
        calculate.ToolTip=L("Seleccione al menos dos rampas y marque la confirmación de revisión para habilitar el cálculo.","Select at least two ramps and check the review confirmation to enable calculation.");
        automatic.Content=new TextBlock{Text=L("Modelar automáticamente el promedio","Automatically model the average"),TextWrapping=TextWrapping.Wrap,FontSize=14,LineHeight=20};
        selectionHeading.Text=L("Rampas de esta muestra","Ramps in this sample");summaryHeading.Text=L("Resumen científico","Scientific summary");
        topPanelHeading.Text=L("Panel superior","Top panel");spectrumChoiceHeading.Text=L("Adquisición mostrada","Displayed acquisition");spectrumGainHeading.Text=L("Ganancia visual","Display gain");
        averageAxis.Content=L("Escala Y…","Y scale…");previousZoom.Content=L("Zoom anterior","Previous zoom");resetZoom.Content=L("Restaurar encuadre","Reset zoom");boxZoom.Content=L("Zoom por recuadro","Box zoom");
        zoomHint.Text=L("Rueda: ambos ejes en el mapa, ppm arriba y D/M al lado. Mayús + arrastrar: recuadro. Desmarque el autoencuadre para ver el soporte completo.","Wheel: both map axes, ppm above and D/M at the side. Shift + drag: box. Uncheck auto-fit for the full recorded support.");
        fitView.Content=L("Ajustar vista a señales","Fit view to signal");
        fitView.ToolTip=L("Encuadra la señal del mapa y la proyección lateral. Desmarque para ver el soporte completo y las referencias que queden fuera. Si la señal llega al último punto calculado, cambiar el zoom no recupera su cola.","Frames the map signal and side projection. Clear to see the full support and references outside the signal view. If signal reaches the last calculated point, zooming cannot recover its tail.");
        visualThreshold.RefreshLanguage();
        reviewed.Content=new TextBlock{Text=L("He revisado las rampas seleccionadas, regiones y calibraciones; el promedio es descriptivo.","I reviewed selected ramps, regions and calibrations; the average is descriptive."),TextWrapping=TextWrapping.Wrap,FontSize=14,LineHeight=20};
        advanced.Header=SectionTitle("Avanzado · diccionario gaussiano","Advanced · Gaussian dictionary");
        diagnosticDetails.Header=SectionTitle("Diagnósticos y límites científicos","Scientific diagnostics and limits");
        sourceDetails.Header=SectionTitle("Procedencia de las rampas","Ramp provenance");
        advancedHint.Text=L("Parámetros del próximo modelado. Cambiarlos no sustituye el resultado actual: aplíquelos con Calcular o Modelar promedio.","Parameters for the next fit. Editing does not replace the current result: apply with Calculate or Model average.");
        sourceHint.Text=L("Identidades, hashes, factores y soporte de las rampas conservadas. Sólo lectura; no modifica las calibraciones.","Identities, hashes, factors and support of retained ramps. Read-only; calibrations remain unchanged.");
        editFieldJson.Content=L("Abrir editor amplio…","Open wide editor…");
        viewEvidence.Content=L("Leer procedencia en grande…","Open wide provenance viewer…");
        if(initialStatus && Average is null) status.Text=L("Para calcular: seleccione al menos dos rampas y confirme la revisión de regiones y calibraciones.","To calculate: select at least two ramps and confirm the region and calibration review.");
        // The source index is captured before RefreshChoices rebuilds the list, so the same source
        // stays selected after the language change. When idle with an average, ShowSelectedAsync
        // is posted to the dispatcher as an async Action. Its exception is caught inside the
        // lambda and shown in status because nothing awaits it.
        int source=sourceChoice.SelectedIndex-1;RefreshChoices(source);RefreshSpectrumChoices();RefreshSummary();Plot.InvalidateVisual();SetBusy();if(!busy&&Average is not null)Dispatcher.BeginInvoke(new Action(async()=>{try{await ShowSelectedAsync();}catch(Exception ex){status.Text=ex.Message;}}));
    }

    /// <summary>
    /// The previous value of refreshing is restored rather than cleared, so a call made inside
    /// another refresh leaves the flag set for the outer one.
    /// </summary>
    private void RefreshPeakRecipeChoices()
    {
        bool old=refreshing;refreshing=true;
        try
        {
            peakRecipeChoice.Items.Clear();
            peakRecipeChoice.Items.Add(new ComboBoxItem{Content=L("V5 · formas V4 fijas","V5 · fixed V4 shapes"),Tag="dictionary-v5-peak-constrained"});
            peakRecipeChoice.Items.Add(new ComboBoxItem{Content=L("V6 · reciclar ranuras casi nulas","V6 · recycle near-zero slots"),Tag="dictionary-v6-residual-recycled-peak-constrained"});
            // Any stored protocol other than the exact V5 string, null included, selects V6.
            peakRecipeChoice.SelectedIndex=selectedPeakFieldProtocol=="dictionary-v5-peak-constrained"?0:1;
        }finally{refreshing=old;}
    }

    /// <summary>
    /// Rebuilds the solver list in the current language and summarises the selected options;
    /// nothing happens until initialSolver is known.
    /// </summary>
    private void RefreshAlgorithmChoices()
    {
        // Methods missing from the catalogue are labelled with their raw id.
        string Method(string id)=>DiffusionAlgorithmCatalogue.MapChoices.FirstOrDefault(x=>x.Id==id)?.Name(UiText.Language)??id;
        if(initialSolver is null) return;
        bool old=refreshing;refreshing=true;
        try
        {
            algorithmChoice.Items.Clear();
            // An inherited library shows a fixed name. Otherwise the algorithm id is shown, with
            // the MF protocol appended for mf-nnls256 and train-mf-historical only.
            var method=inheritedLibrary?"Diffusion-Inversion":initialSolver.Algorithm+(initialSolver.Algorithm is "mf-nnls256" or "train-mf-historical"?" · "+initialSolver.MfProtocol:"");
            // "current" is always item 0, followed by the catalogue's map choices in catalogue
            // order.
            foreach(var id in new[]{"current"}.Concat(DiffusionAlgorithmCatalogue.MapChoices.Select(x=>x.Id)))
            {
                var item=new ComboBoxItem{Tag=id,Content=id=="current"?L("Conservar configuración · ","Keep current settings · ")+method:Method(id)};
                algorithmChoice.Items.Add(item);
                // If selectedAlgorithm matches no id, the rebuilt list has no selected item.
                if(id==selectedAlgorithm)
                {
                    algorithmChoice.SelectedItem=item;
                }
            }
            var o=SelectedSolverOptions;
            // The D range is formatted G5 in the UI culture, giving text such as "0.01–10 ×10⁻⁹
            // m²/s". Signed V22 MF options show outer/inner iteration limits plus a σ caveat; all
            // others show MaxIterations. A null SupportPolicy is reported as historical support
            // without the new check.
            algorithmSummary.Text=(selectedAlgorithm=="current"?L("Se conserva la receta de la ventana de origen.","The source window's recipe is retained."):L("C# nativo · parámetros estándar del método. No se cambia el patrón, la temperatura ni la conversión molecular.","Native C# · standard method parameters. Internal standard, temperature and molecular conversion are unchanged."))+"\n"+L("D medida: ","Measured D: ")+$"{o.MinimumD.ToString("G5",UiText.Culture)}–{o.MaximumD.ToString("G5",UiText.Culture)} ×10⁻⁹ m²/s · {o.Bins} bins · "+(o.SupportPolicy is null?L("soporte histórico sin control nuevo; revise antes de calcular · ","historical support without the new check; review before calculating · "):L("control previo activo · ","pre-inversion check enabled · "))+L("iteraciones: ","iterations: ")+(o.IsSignedV22Mf?$"{o.MfV22.MaxOuterIterations} / {o.MfV22.MaxInnerIterations}":o.MaxIterations.ToString())+(o.IsSignedV22Mf?L(" · σ independiente no se supone; revisar compatibilidad."," · independent σ is not assumed; review compatibility."):"");
            // The tooltip carries the full serialized options, so every parameter can be read
            // without opening the settings.
            algorithmSummary.ToolTip=JsonSerializer.Serialize(o,JsonDefaults.Options);
        }finally{refreshing=old;}
        // This runs after the finally block has restored refreshing, so the support controls
        // update as a normal change.
        RefreshDiffusionSupportControls();
    }

    /// <summary>
    /// Only captions and tooltips are set here; whether these buttons are enabled is decided in
    /// SetBusy.
    /// </summary>
    private void RefreshLateralSupportLanguage()
    {
        refineLateral.Content=L("Mejorar lateral · nueva revisión","Improve side projection · new revision");
        refineLateral.ToolTip=L("Sólo aumenta el esfuerzo numérico a 2000 iteraciones y 12 arranques. Mantiene las mismas anclas, anchuras, cuatro bases por lóbulo, campo y criterios. Un error menor no elimina los avisos de soporte, morfología o ruido. Si ya usa ese presupuesto, no se habilita otro intento idéntico.","Only increases numerical effort to 2000 iterations and 12 starts. Keeps the same anchors, widths, four bases per lobe, field and criteria. Lower error does not remove support, morphology or noise warnings. An identical attempt is disabled once that budget has been used.");
        reviewSupport.Content=L("Revisar soporte · nueva revisión","Review support · new revision");
        reviewSupport.ToolTip=L("Diagnóstico de la señal observada sin cobertura del campo guardado. Crea una revisión con los mismos datos, gaussianas y proyección; no ajusta ni inventa señal fuera del eje. No cambia la aceptación.","Diagnoses observed signal not covered by the saved field. Creates a revision with the same data, Gaussians and projection; does not fit or invent signal outside the axis. Does not change acceptance.");
    }
}
