/*
 * Builds the ramp-map average window's view choices and presents the chosen plot.
 * ShowSelectedAsync turns the source-menu index into a completed map, an attempted map, or the
 * average, and prepares the plot off the UI thread. It presents the result only if no newer
 * request, close or average swap happened meanwhile, then rebuilds the spectrum menus.
 * RefreshChoices and RefreshSpectrumChoices repopulate combo boxes while the shared refreshing
 * flag is raised. RefreshSpectrumNotice composes the status line and tooltip from the plot's
 * spectrum context.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.Prime.App;
namespace PelbeTor.DesktopUi;

public sealed partial class RampMapAverageWindow:Window
{
 /// <summary>
 /// Menu item 0 is the average, so the index is shifted down by one. Example with 3 completed and 2
 /// attempted maps shown: index 5 gives 4, past the completed range, so attempted[1] is used; index
 /// 0 gives -1, no source, and the average is drawn.
 /// </summary>
 async Task ShowSelectedAsync(CancellationToken ct=default)
 {
  // Halts the pending threshold refresh, because the threshold is read fresh below.
  thresholdRefresh.Stop();
  var average=Average;
  int selected=sourceChoice.SelectedIndex-1;
  // Each call takes a new generation number, so an older request that finishes later sees a
  // mismatch and discards its frame.
  long epoch=++presentationGeneration;
  RampMapSource? source=selected>=0&&selected<completed.Length?completed[selected]:
   showAttempted&&selected>=completed.Length&&selected-completed.Length<attempted.Length?attempted[selected-completed.Length]:null;
  // No map is selected and no average exists, so the method returns before preparing or calling
  // SetBusy.
  if(source is null&&average is null)return;
  // The view setting is deliberately captured up front. The blocking observation is cancelable,
  // but its presentation waits until it returns so a slow request cannot revive a closed window.
  bool frame=FitViewToSignal;
  double threshold=VisualThreshold;
  string requestedRepresentation=representation;
  // Prepared plot geometry, colors and formatted labels are bound to their language snapshot. A
  // slow request may finish after the menu changed and would otherwise redraw stale English.
  string language=UiText.Language;
  // A selected map ignores the representation and language; only the average path uses them.
  var prepared=await Task.Run(()=>source!=null?RampMapAveragePlot.Prepare(source,ct,frame,threshold):
   RampMapAveragePlot.Prepare(average!,requestedRepresentation,ct,frame,language,threshold),ct);
  // Canceling only releases a thread; its observation must not present a prepared frame.
  ct.ThrowIfCancellationRequested();
  // The average is compared by reference: if it was replaced during preparation, the frame
  // describes the old data and is dropped. SetBusy still runs in every case.
  if(!closing&&epoch==presentationGeneration&&ReferenceEquals(Average,average)){Plot.SetPrepared(prepared);RefreshSpectrumChoices();}
  SetBusy();
 }
 public async Task SetRepresentationAsync(string value)
 {
  if(value is not("original"or"model"or"residual"))
   throw new ArgumentException("Invalid representation.");
  // Model and residual views are derived from the fitted field, so they need one; original does
  // not.
  if(value!="original"&&Average?.Field is null)throw new InvalidOperationException("Fit the Gaussian field first.");
  // A busy window ignores the request silently. Raising refreshing around the programmatic index
  // change lets flag-checking code tell it apart from a user choice.
  if(busy)return;representation=value;refreshing=true;representationChoice.SelectedIndex=value switch{"model"=>1,"residual"=>2,_=>0};refreshing=false;await ShowSelectedAsync();
 }
 /// <summary>
 /// The selected argument uses the same shifted numbering as ShowSelectedAsync. Example: 7 with 3
 /// completed maps and no attempts clamps 8 to 3, the last completed map.
 /// </summary>
 void RefreshChoices(int selected)
 {
  refreshing=true;
  try
  {
   sourceChoice.Items.Clear();sourceChoice.Items.Add(Average is null?L("Promedio todavía no disponible","Average not available yet"):L("Promedio de rampas","Ramp average"));
   foreach(var source in completed)sourceChoice.Items.Add(source.Label);
   if(showAttempted)foreach(var source in attempted)sourceChoice.Items.Add(L("Último intento · ","Last attempt · ")+source.Label);
   sourceChoice.SelectedIndex=Math.Clamp(selected+1,0,completed.Length+(showAttempted?attempted.Length:0));
   representationChoice.Items.Clear();representationChoice.Items.Add(L("Promedio original","Original average"));representationChoice.Items.Add(L("Modelo + señal no ajustada","Model + unmodelled signal"));representationChoice.Items.Add(L("Residuo firmado del modelo","Signed model residual"));
   representationChoice.SelectedIndex=representation switch{"model"=>1,"residual"=>2,_=>0};
  }finally{refreshing=false;}
 }
 void RefreshSpectrumChoices()
 {
  // The previous flag is restored rather than cleared, so a call made inside another refreshing
  // block leaves that block's flag up.
  bool previousRefresh=refreshing;refreshing=true;
  try
  {
   string key=Plot.SpectrumSelectionKey;double gain=Plot.SpectrumGain;
   var context=Plot.SpectrumContext;
   // A new context invalidates the old page, so paging restarts at the first page.
   if(!ReferenceEquals(spectrumMenuContext,context)){spectrumMenuContext=context;spectrumMenuPage=0;}
   // Example with a page size of 10: 25 traces allow pages 0 to 2 ((25-1)/10 = 2); no traces give
   // page 0.
   spectrumMenuPage=Math.Clamp(spectrumMenuPage,0,Math.Max(0,(context.Traces.Count-1)/SpectrumMenuPageSize));
   topPanelChoice.Items.Clear();
   topPanelChoice.Items.Add(L("Espectros adquiridos","Acquired spectra"));
   topPanelChoice.Items.Add(L("Proyección del mapa invertido","Inverted-map projection"));

   topPanelChoice.SelectedIndex=Plot.TopPanelMode=="projection"?1:0;
   spectrumChoice.Items.Clear();
   spectrumChoice.Items.Add(new ComboBoxItem{Content=L("Mínimo b de cada rampa · sin promediar","Lowest b from each ramp · not averaged"),Tag="all-lowest"});
   // Paging entries are marker items tagged "page:previous" or "page:next", not spectra.
   if(spectrumMenuPage>0)spectrumChoice.Items.Add(new ComboBoxItem{Content=L("← Adquisiciones anteriores…","← Previous acquisitions…"),Tag="page:previous"});
   var visibleSpectra=context.Traces.Skip(spectrumMenuPage*SpectrumMenuPageSize).Take(SpectrumMenuPageSize).ToArray();
   foreach(var trace in visibleSpectra)
   {
    string label=trace.DisplayLabel(UiText.Language);
    spectrumChoice.Items.Add(new ComboBoxItem{Content=label,Tag=trace.Key,ToolTip=label+"\n"+trace.IdentityEvidence});
   }
   // More traces remain past this page when (page+1)*size is still below the count.
   if((spectrumMenuPage+1)*SpectrumMenuPageSize<context.Traces.Count)
    spectrumChoice.Items.Add(new ComboBoxItem{Content=L("Siguientes adquisiciones… →","Next acquisitions… →"),Tag="page:next"});
   // A selected trace on another page gets an extra "Current" entry, so the selection stays shown.
   if(key!="all-lowest"&&!visibleSpectra.Any(t=>t.Key==key))
   {
    var selected=context.Traces.FirstOrDefault(t=>t.Key==key);
    if(selected is not null)
    {
     string selectedLabel=selected.DisplayLabel(UiText.Language);
     spectrumChoice.Items.Add(new ComboBoxItem{Content=L("Actual · ","Current · ")+selectedLabel,Tag=selected.Key,
      ToolTip=selectedLabel+"\n"+selected.IdentityEvidence});
    }
   }
   // Items are matched by Tag, which holds the trace key or "all-lowest".
   var selectedItem=spectrumChoice.Items.Cast<ComboBoxItem>().FirstOrDefault(item=>Equals(item.Tag,key));
   spectrumChoice.SelectedItem=selectedItem??spectrumChoice.Items[0];
   // Never leave a disabled or accidental hidden value in the model behind a saved choice.
   if(selectedItem is null)Plot.SpectrumSelectionKey="all-lowest";
   spectrumChoice.ToolTip=L("Celdas espectrales conservadas en cada mapa de origen, con su intensidad firmada. No se promedian rampas, no se normalizan amplitudes y no se ocultan celdas excluidas del ajuste. El experimento sólo se indica con vínculo unívoco a la adquisición.","Spectral cells retained in each source map, with signed intensity. Ramps are not averaged, amplitudes are not normalized and cells excluded from fitting are not hidden. An experiment number is shown only with an unambiguous acquisition link.");
   spectrumGainChoice.Items.Clear();
   foreach(double value in new[]{1,2,5,10,20})
    spectrumGainChoice.Items.Add(new ComboBoxItem{Content="×"+value.ToString("G",UiText.Culture),Tag=value});
   // A plot gain outside the listed values matches no tag and leaves the gain menu without a
   // selection.
   spectrumGainChoice.SelectedItem=spectrumGainChoice.Items.Cast<ComboBoxItem>().FirstOrDefault(item=>Equals(item.Tag,gain));
   spectrumGainChoice.ToolTip=L("Ganancia vertical sólo visual, igual para todas las trazas. No modifica intensidades, integrales, ajuste ni resultados guardados.",
    "Display-only vertical gain, identical for all traces. Intensities, integrals, fitting and saved results are unchanged.");
  }finally{refreshing=previousRefresh;}
  // Runs after the flag is restored, so the notice and busy state reflect the rebuilt menus.
  RefreshSpectrumNotice();SetBusy();
 }
 void RefreshSpectrumNotice()
 {
  var context=Plot.SpectrumContext;
  var selected=context.Select(Plot.SpectrumSelectionKey);
  // Spectra are partial when some ramps supplied no lowest-b trace.
  bool partial=context.LowestBTraces.Count<context.SourceCount;
  // Operator precedence puts the gain suffix only in the auto and full branch; manual mode shows
  // just its bounds.
  string spectrumAxis=Plot.SpectrumAxisMode==AcquiredYMode.Manual?
   $"Y [{Plot.ManualSpectrumBounds.Low:G4}, {Plot.ManualSpectrumBounds.High:G4}]":
   (Plot.SpectrumAxisMode==AcquiredYMode.Auto?L("Y automática","Auto Y"):L("Y completa","Full Y"))+L(" · ganancia ×"," · gain ×")+Plot.SpectrumGain.ToString("G");
  // Checked in order: projection mode, no traces, all-lowest selection, then a single row.
  string text=Plot.TopPanelMode=="projection"
   ?L($"Proyección invertida · {context.Traces.Count} filas espectrales disponibles.",$"Inverted projection · {context.Traces.Count} available spectral rows.")
   :context.Traces.Count==0
   ?L("Sin espectros adquiridos disponibles en la fuente conservada.","No acquired spectra available in the retained source.")
   :Plot.SpectrumSelectionKey=="all-lowest"
    ?L($"Menor b: {selected.Count}/{context.SourceCount} rampas · {context.Traces.Count} filas disponibles · {spectrumAxis}.",$"Lowest b: {selected.Count}/{context.SourceCount} ramps · {context.Traces.Count} available rows · {spectrumAxis}.")
    :L($"Fila individual · {context.Traces.Count} filas disponibles · {spectrumAxis}.",$"Individual row · {context.Traces.Count} available rows · {spectrumAxis}.");
  if(partial)text+=" "+L($"Espectros parciales: mínimo b disponible en {context.LowestBTraces.Count} de {context.SourceCount} rampas.",$"Partial spectra: lowest b available in {context.LowestBTraces.Count} of {context.SourceCount} ramps.");
  if(context.Warnings.Count>0)text+=" "+L($"Revisar: {context.Warnings.Count} incidencias; detalles al pasar el ratón.",$"Review: {context.Warnings.Count} issues; hover for details.");
  // The notice is collapsed while the plot has no axis values.
  spectrumNotice.Text=text;spectrumNotice.Visibility=Plot.AxisValues.Length!=0?Visibility.Visible:Visibility.Collapsed;
  // Partial spectra or warnings switch the text to the stronger ink brush instead of the muted
  // one.
  spectrumNotice.SetResourceReference(TextBlock.ForegroundProperty,partial||context.Warnings.Count>0?"InkBrush":"MutedBrush");
  string traces=selected.Count==0?L("No hay trazas adquiridas seleccionadas.","No acquired traces selected."):
   string.Join("\n\n",selected.Select(t=>t.DisplayLabel(UiText.Language)+"\n"+t.IdentityEvidence));
  string warnings=context.Warnings.Count==0?L("Sin incidencias detectadas en este inventario de software; no es validación física.","No issues detected in this software inventory; not physical validation."):string.Join("\n",context.Warnings);
  spectrumNotice.ToolTip=text+"\n\n"+L("Identidad de las trazas seleccionadas\n","Selected-trace identity\n")+traces
   +"\n\n"+L("Diagnósticos del contexto\n","Context diagnostics\n")+warnings;
  // Keeps the detailed tooltip reachable even when the notice is disabled.
  ToolTipService.SetShowOnDisabled(spectrumNotice,true);
 }
}
