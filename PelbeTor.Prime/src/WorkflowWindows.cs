/*
 * Builds the code-only WPF windows for reviewing internal reference standards, excluded ppm
 * regions, individual spectra and per-region component decompositions. Each public method creates
 * a window, fills a DockPanel with notes, button rows and grids or plots, wires the handlers as
 * local functions that share captured variables, and returns the window for the caller to show.
 * The two ReviewWindow builders edit a clone of their input and only assign w.Value when the user
 * saves. Long calculations run through Task.Run with a CancellationTokenSource, disable the
 * controls that could change their inputs, and are cancelled when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using PelbeTor.Core;
using Controls = System.Windows.Controls;

namespace PelbeTor.Prime.App;
public static class WorkflowWindows
{
    /// <summary>
    /// Wrapping text block with a top and bottom margin, used both for fixed explanations and as a
    /// status line whose Text is replaced later.
    /// </summary>
    private static TextBlock Note(string text) => new(){Text=text,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,12)};
    /// <summary>
    /// Adds a button to the panel and returns it so callers can toggle IsEnabled or attach more
    /// handlers. Exceptions thrown synchronously by the action, such as the selection and range
    /// checks below, go to Dialogs.Message with the button's window as owner instead of escaping
    /// the click handler.
    /// </summary>
    private static Button Button(Panel parent,string title,Action action)
    {
        Button b=new(){Content=title};
        b.Click+=(_,_)=>{try{action();}catch(Exception e){Dialogs.Message(Window.GetWindow(b),UiText.TranslateDisplay(e.Message),UiText.T("Revise los datos"));}};
        parent.Children.Add(b);return b;
    }
    /// <summary>
    /// Read-only, single-selection grid with one text column per (header, property path) pair, all
    /// given equal star width.
    /// </summary>
    private static DataGrid Table(params(string Header,string Path)[] columns)
    {
        DataGrid g=new(){AutoGenerateColumns=false,IsReadOnly=true,SelectionMode=DataGridSelectionMode.Single};
        foreach(var c in columns)g.Columns.Add(new DataGridTextColumn{Header=c.Header,Binding=new Binding(c.Path),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
        return g;
    }
    /// <summary>
    /// The attached Dock value is set before the child is added. DockPanel fills the remaining
    /// space with its last child by default, which is why each builder adds its grid last.
    /// </summary>
    private static void Dock(DockPanel root,UIElement child,Dock position){DockPanel.SetDock(child,position);root.Children.Add(child);}

    /// <summary>
    /// Edits calibration settings on a clone of input, with reference rows held in an observable
    /// list until saved. Precondition: study.Rows must contain at least one row, because the header
    /// text reads Rows[0].
    /// </summary>
    public static ReviewWindow<CalibrationSettings> References(Window owner,PrimeStudy study,CalibrationSettings input,double? selected)
    {
        ReviewWindow<CalibrationSettings> w=new(owner,"Prime · gestionar patrones internos",PrimeJson.Clone(input));
        DockPanel root=new() { Margin = new Thickness(20) };
        w.Content=root;
        Dock(root,Note(study.Rows[0].Nucleus+" / "+study.Rows[0].Solvent+" · adquisición "+study.TemperatureK.ToString("F3")+" K. Cada patrón se ajusta a sus puntos originales. D esperada debe corresponder a estas condiciones; una coincidencia ppm no confirma identidad. Desactivar conserva la definición, eliminar la quita sólo de esta configuración."),Controls.Dock.Top);
        CheckBox enabled=new(){Content="Aplicar referencias internas al próximo cálculo",IsChecked=input.UseInternalReferences,Margin=new Thickness(0,4,0,12)};
        Dock(root,enabled,Controls.Dock.Top);
        // The collection copies the references of the clone's ReferenceRegion objects. Adding or
        // removing rows does not change w.Value.References, but toggling Enabled mutates the
        // shared objects.
        var rows=new ObservableCollection<ReferenceRegion>(w.Value.References);
        DataGrid grid=Table(("Activo",nameof(ReferenceRegion.Enabled)),
            ("Patrón",nameof(ReferenceRegion.Name)),
            ("δ ppm",nameof(ReferenceRegion.Ppm)),
            ("± ppm",nameof(ReferenceRegion.HalfWidthPpm)),
            ("Rh patrón (Å)",nameof(ReferenceRegion.RadiusAngstrom)),
            ("D esperada¹ (10⁻⁹)",nameof(ReferenceRegion.ExpectedDAtAcquisition)),
            ("Revisado",nameof(ReferenceRegion.Reviewed)),
            ("Fuente y condiciones",nameof(ReferenceRegion.Evidence)));
        grid.ItemsSource=rows;
        WrapPanel actions=new();Dock(root,actions,Controls.Dock.Top);
        void Edit(bool add)
        {
            // A new standard takes its ppm from the spectrum selection, or 0 when there is none,
            // and an expected D of 0, which the footnote treats as pending. Editing without a
            // selected row throws, and the Button wrapper shows that as a message.
            ReferenceRegion current=add?new ReferenceRegion{Ppm=selected??0,ExpectedDAtAcquisition=0}:
                grid.SelectedItem as ReferenceRegion??throw new InvalidOperationException("Seleccione un patrón en la tabla.");
            // The editor receives w.Value, whose References list does not reflect add, edit or
            // remove changes made in rows until the next save.
            var editor=new ReferenceEditorWindow(w,study,w.Value,current);
            if(editor.ShowDialog()!=true||editor.Result is null)return;
            // A replacement keeps the row's position in the table rather than appending it.
            if(add)rows.Add(editor.Result);else rows[rows.IndexOf(current)]=editor.Result;
            grid.SelectedItem=editor.Result;
        }
        Button(actions,"Añadir",()=>Edit(true));
        Button(actions,"Editar seleccionado",()=>Edit(false));
        // The flag is changed in place instead of replacing the item, so Items.Refresh forces the
        // grid to read the row again.
        Button(actions,"Activar / desactivar",()=>{if(grid.SelectedItem is ReferenceRegion r){r.Enabled=!r.Enabled;grid.Items.Refresh();}});
        Button(actions,"Eliminar seleccionado",()=>{if(grid.SelectedItem is ReferenceRegion r)rows.Remove(r);});
        var status=Note("¹ Con Rh, la D esperada se recalcula con η(T) al aplicar; 0 significa pendiente, no D medida. Puede guardar una definición sin confirmar. Guardar no cambia resultados anteriores.");
        Dock(root,status,Controls.Dock.Bottom);
        var progress=new ProgressBar{Height=5,IsIndeterminate=true,Visibility=Visibility.Collapsed};
        Dock(root,progress,Controls.Dock.Bottom);
        WrapPanel commands=new();Dock(root,commands,Controls.Dock.Bottom);
        // Shared by the preview handler and the Closing handler: running blocks a second check and
        // blocks closing, and cancellation lets Closing stop the check.
        CancellationTokenSource? cancellation=null;bool running=false;
        // Created with an empty action because the real handler, attached below, is async, and the
        // wrapper's try/catch only covers synchronous work.
        Button preview=Button(commands,"Comprobar D y factores",()=>{});
        // Publishes the same snapshot that preview uses. Setting DialogResult on a modally shown
        // window closes it, and apply is disabled while a check runs.
        Button apply=Button(commands,"Guardar configuración",()=>{w.Value=Ext();w.DialogResult=true;});
        Button(commands,"Cancelar",()=>w.Close());
        // Returns a fresh clone of w.Value carrying the current rows and checkbox, so preview
        // calculates exactly what Save would store without touching w.Value.
        CalibrationSettings Ext()
        {
            var config=PrimeJson.Clone(w.Value);
            config.References=rows.ToList();config.UseInternalReferences=enabled.IsChecked==true;
            return config;
        }
        preview.Click+=async(_,_)=>{
            if(running)return;
            // The snapshot's list holds the same ReferenceRegion objects as rows, so disabling the
            // row actions keeps their Enabled flags from changing while the background calculation
            // reads them.
            running=true;preview.IsEnabled=actions.IsEnabled=enabled.IsEnabled=apply.IsEnabled=false;
            progress.Visibility=Visibility.Visible;
            cancellation=new CancellationTokenSource();var token=cancellation.Token;
            try
            {
                var config=Ext();
                // The token goes both to Task.Run and to Calibration.Apply, so cancellation can
                // stop the task before it starts or during the calculation.
                var result=await System.Threading.Tasks.Task.Run(()=>Calibration.Apply(study,config,token),token);
                // A calculation that finishes after a cancel request is still reported as
                // cancelled, and its result is not shown.
                token.ThrowIfCancellationRequested();
                // Calibrated D is each standard's local measured D times the total factor. For
                // example, a measured D of 2.0 with a total factor of 1.05 is listed as 2.1.
                status.Text=$"fRef {result.ReferenceFactor:G6}; fT {result.TemperatureFactor:G6}; total {result.TotalFactor:G6}. {result.ReferenceStatus}\n"+
                    String.Join("\n",result.References.Select(r=>$"{r.Name}: D local medida {r.MeasuredD:G6}; D calibrada {r.MeasuredD*result.TotalFactor:G6}; R² {r.R2:F5}"));
            }
            catch(OperationCanceledException)
            {
                status.Text="Comprobación cancelada; configuración sin aplicar.";
            }
            catch(Exception e)
            {
                // Failures from the async work land here rather than in the Button wrapper's
                // dialog, so they appear in the status line.
                status.Text=e.Message;
            }
            finally
            {
                // Runs on success, cancellation or error alike, so the controls are always enabled
                // again and the token source is always released.
                running=false;preview.IsEnabled=actions.IsEnabled=enabled.IsEnabled=apply.IsEnabled=true;
                progress.Visibility=Visibility.Collapsed;cancellation.Dispose();cancellation=null;
            }
        };
        // Closing during a check is refused and the check is cancelled. The user has to close
        // again once the finally block has cleared running.
        w.Closing+=(_,e)=>{if(running){e.Cancel=true;cancellation?.Cancel();status.Text="Cancelando comprobación. Cierre al terminar.";}};
        // Added last so the table fills the space between the top and bottom docked panels.
        root.Children.Add(grid);return w;
    }

    /// <summary>
    /// Edits the list of excluded ppm ranges. Rows start from input's elements, and edits replace
    /// elements with new DosyExclusion instances, so the input objects are not modified.
    /// </summary>
    public static ReviewWindow<DosyExclusion[]> Exclusions(Window owner,PrimeStudy study,DosyExclusion[] input,double? selected,double halfWidth)
    {
        ReviewWindow<DosyExclusion[]> w=new(owner,"Prime · regiones excluidas del mapa",PrimeJson.Clone(input));
        DockPanel root=new(){Margin=new Thickness(20)};w.Content=root;
        Dock(root,Note(study.Rows[0].Nucleus+" / "+study.Rows[0].Solvent+". Seleccione sobre el espectro las regiones de disolvente, artefactos u otras señales que quiera excluir del mapa. Las exclusiones no borran espectros, no excluyen automáticamente impurezas y no alteran ajustes locales de D o patrones. Recalcule el mapa para aplicarlas."),Controls.Dock.Top);
        var rows=new ObservableCollection<DosyExclusion>(input);
        DataGrid grid=Table(("Región",nameof(DosyExclusion.Label)),
            ("Mínimo ppm",nameof(DosyExclusion.MinimumPpm)),("Máximo ppm",nameof(DosyExclusion.MaximumPpm)));
        grid.ItemsSource=rows;WrapPanel buttons=new();Dock(root,buttons,Controls.Dock.Top);
        void Edit(bool add)
        {
            // The default range is centered on the selection, or on the mean ppm when there is
            // none, and clamped to the spectrum, which the code treats as descending (Ppm[0]
            // largest, Ppm[^1] smallest). Example: selection 3.50, halfWidth 0.05 and a 10 to −1
            // axis give 3.45 to 3.55. A selection of 9.98 gives a maximum of min(10, 10.03) = 10.
            DosyExclusion old=add?new(Math.Max(study.Ppm[^1],(selected??study.Ppm.Average())-halfWidth),Math.Min(study.Ppm[0],(selected??study.Ppm.Average())+halfWidth),"Región revisada"):
                grid.SelectedItem as DosyExclusion??throw new InvalidOperationException("Seleccione una región.");
            // Values come back keyed by the ids given here ("label", "min", "max"). A null result
            // means the dialog was dismissed, and nothing changes.
            var p=Dialogs.Fields(w,"Región excluida","Los límites se expresan en ppm, mínimo menor que máximo.",
                ("label","Motivo / nombre",old.Label),("min","Mínimo ppm",old.MinimumPpm.ToString("G8")),("max","Máximo ppm",old.MaximumPpm.ToString("G8")));
            if(p is null)return;
            var next=new DosyExclusion(Dialogs.Number(p["min"]),Dialogs.Number(p["max"]),p["label"]);
            // Requires min strictly below max, both inside the spectrum, and a non-blank label.
            // The exception leaves the row unchanged and is shown by the Button wrapper.
            if(next.MinimumPpm>=next.MaximumPpm||next.MinimumPpm<study.Ppm[^1]||next.MaximumPpm>study.Ppm[0]||String.IsNullOrWhiteSpace(next.Label))
                throw new ArgumentException("Revise límites dentro del espectro y motivo.");
            if(add)rows.Add(next);else rows[rows.IndexOf(old)]=next;grid.SelectedItem=next;
        }
        Button(buttons,"Añadir selección / región",()=>Edit(true));
        Button(buttons,"Editar",()=>Edit(false));
        Button(buttons,"Eliminar",()=>{if(grid.SelectedItem is DosyExclusion x)rows.Remove(x);});
        WrapPanel commands=new();Dock(root,commands,Controls.Dock.Bottom);
        // Saving publishes the current rows as a new array, and Cancel leaves w.Value as the clone
        // of input.
        Button(commands,"Guardar exclusiones",()=>{w.Value=rows.ToArray();w.DialogResult=true;});
        Button(commands,"Cancelar",()=>w.Close());
        root.Children.Add(grid);return w;
    }

    /// <summary>
    /// Non-modal viewer for the raw spectra, with one experiment or all of them overlaid in the
    /// upper plot and, when a region is selected, its signed attenuation below.
    /// </summary>
    public static Window Spectra(Window owner,PrimeStudy study,double? selected,double width)
    {
        Window w=new(){Owner=owner,Title="Prime · espectros individuales y atenuación",Width=1120,Height=820,MinWidth=850,MinHeight=650,WindowStartupLocation=WindowStartupLocation.CenterOwner};
        DockPanel root=new(){Margin=new Thickness(18)};w.Content=root;
        StackPanel header=new();Dock(root,header,Controls.Dock.Top);
        header.Children.Add(Note("Espectros adquiridos con signo y escala original. No se normaliza cada experimento por separado. La región se integra por promedio de los puntos originales; esta revisión no sustituye el detector ni fuerza un ajuste."));
        WrapPanel controls=new();header.Children.Add(controls);
        ComboBox choose=new(){ItemsSource=study.Rows.Select(r=>$"Exp. {r.Experiment} · {r.TemperatureK:F2} K"),SelectedIndex=0,Width=260};controls.Children.Add(choose);
        CheckBox overlay=new(){Content="Superponer todos",Margin=new Thickness(10),VerticalAlignment=VerticalAlignment.Center};controls.Children.Add(overlay);
        var info=Note("");header.Children.Add(info);
        // Two rows with default star height split the plot area equally between the spectrum and
        // attenuation plots.
        Grid grid=new();grid.RowDefinitions.Add(new RowDefinition());grid.RowDefinitions.Add(new RowDefinition());root.Children.Add(grid);
        var spectrum=new CurvePlot{Title="Espectro individual",XLabel="δ / ppm",ReverseX=true};
        grid.Children.Add(spectrum);
        var attenuation=new CurvePlot{Title="Seleccione una región en la ventana principal",XLabel="b / 10⁹ s m⁻²"};
        Grid.SetRow(attenuation,1);grid.Children.Add(attenuation);
        // Inserted ahead of the grid so the plots stay the DockPanel's last child and keep filling
        // the remaining space.
        WrapPanel actions=new();DockPanel.SetDock(actions,Controls.Dock.Bottom);root.Children.Insert(root.Children.IndexOf(grid),actions);
        // The file-name lambda runs at export time, so it uses the experiment chosen then.
        // Math.Max guards against index −1 when nothing is selected.
        var exportSpectrum=PrimePngExport.Button(w,spectrum,()=>PrimePngExport.Name("spectrum_exp_"+study.Rows[Math.Max(0,choose.SelectedIndex)].Experiment),
            esLabel:"PNG · espectro…",enLabel:"PNG · spectrum…");
        var exportAttenuation=PrimePngExport.Button(w,attenuation,()=>PrimePngExport.Name("observed_attenuation",selected),
            name:"ExportObservedAttenuationButton",esLabel:"PNG · atenuación…",enLabel:"PNG · attenuation…");
        // This enabled state is provisional and is replaced after setup by whether the attenuation
        // plot actually holds data.
        exportAttenuation.IsEnabled=selected.HasValue;actions.Children.Add(exportSpectrum);actions.Children.Add(exportAttenuation);
        exportSpectrum.ToolTip=PrimePngExport.T("Exportar espectro individual o superposición actual.","Export the current individual spectrum or overlay.");
        exportAttenuation.ToolTip=PrimePngExport.T("Exportar atenuación firmada original de la región.","Export the region's original signed attenuation.");
        if(selected.HasValue)
        {
            var points=SpectrumReview.Region(study,selected.Value,width);
            // The x axis is all-or-nothing: if every point has a b value, b is scaled by 1e-9 into
            // 10⁹ s m⁻² (2.5e9 becomes 2.5). Otherwise experiment numbers are used for every
            // point, so units are never mixed.
            bool hasB=points.All(p=>p.BSi.HasValue);
            var bValues=points.Select(p=>hasB?p.BSi!.Value*1e-9:(double)p.Experiment).ToArray();
            attenuation.Title=$"Atenuación δ {selected.Value:F4} ±{width:F4} ppm · datos firmados";
            attenuation.XLabel=hasB?"b / 10⁹ s m⁻²":"Experimento (codificación b pendiente)";
            attenuation.Curves=new[]{new PlotCurve("Observada",bValues,points.Select(p=>p.SignedIntensity).ToArray(),Brushes.Teal,true)};
            // The point table is only offered when a region exists, and it shows the same points
            // that were plotted.
            Button(controls,"Tabla de puntos",()=>AnalysisWindows.Table(w,"Puntos de la región",points,"Valores originales con signo. Las unidades b son s/m²; intensidad en la escala común de importación.").ShowDialog());
        }
        void Refresh()
        {
            int index=Math.Max(0,choose.SelectedIndex);
            // In overlay mode only the selected experiment gets a label and the blue brush.
            // Sorting by label length puts the unlabeled curves first and the selected one last in
            // the array.
            spectrum.Curves=overlay.IsChecked==true?study.Rows.Select((r,i)=>new PlotCurve(i==index?$"Seleccionado exp. {r.Experiment}":"",study.Ppm,study.Spectra[i],
                i==index?Brushes.RoyalBlue:Brushes.LightSteelBlue,false)).OrderBy(c=>c.Label.Length).ToArray():
                new[]{new PlotCurve("Exp. "+study.Rows[index].Experiment,study.Ppm,study.Spectra[index],Brushes.RoyalBlue)};
            spectrum.InvalidateVisual();
            // b is shown only when BSi has one entry per row. Any other length displays it as
            // pending rather than risk using a misaligned index.
            info.Text=$"{study.Rows[index].Title}\nSecuencia {study.Rows[index].Sequence}; gradiente {study.Rows[index].GradientPercent:G5} %; b {(study.BSi.Length==study.Rows.Length?study.BSi[index]:(double?)null)?.ToString("G6")??"pendiente"} s/m².";
        }
        // The explicit call draws the first experiment before any selection change occurs.
        choose.SelectionChanged+=(_,_)=>Refresh();overlay.Checked+=(_,_)=>Refresh();overlay.Unchecked+=(_,_)=>Refresh();Refresh();
        exportAttenuation.IsEnabled=PrimePngExport.HasData(attenuation);
        return w;
    }

    /// <summary>
    /// Shows a region's 1D distribution with its local components, moment availability and a
    /// residual plot. Saving a new revision needs both study and commitRevision; otherwise the view
    /// is read-only.
    /// </summary>
    public static Window Components(Window owner,RegionDistribution d,PrimeStudy? study=null,Action<RegionDistribution>? commitRevision=null)
    {
        Window w=new(){Owner=owner,Title="Prime · componentes de δ "+d.Ppm.ToString("F4"),Width=1100,Height=820,MinWidth=850,MinHeight=650,WindowStartupLocation=WindowStartupLocation.CenterOwner};
        DockPanel root=new(){Margin=new Thickness(20)};w.Content=root;
        // Replaces the Spanish-only title set above with one in the current UI language.
        w.Title=Localize("Prime · componentes de δ "+d.Ppm.ToString("F4"),"Prime · components at δ "+d.Ppm.ToString("F4"));
        Dock(root,Note("Descomposición de la distribución 1D original. Los valles asignan la señal a componentes; las gaussianas en log D sólo describen su forma. No se eliminan extremos ni señales débiles. Esto es distinto de descomponer la proyección del mapa DOSY."),Controls.Dock.Top);
        WrapPanel commands=new();Dock(root,commands,Controls.Dock.Top);
        // Starts from the stored component maximum, or 10 when the distribution has no components
        // yet.
        var maximum=new TextBox{Text=(d.Components?.Maximum??10).ToString(),Width=55};
        // Empty action because the async revision handler is attached further down.
        var run=Button(commands,UiText.Language=="es"?"Separar / guardar revisión nueva…":"Separate / save new revision…",()=>{});
        var choose=new ComboBox{Width=270};commands.Children.Add(choose);
        bool persistent=study is not null&&commitRevision is not null;
        run.IsEnabled=persistent;if(!persistent)Dock(root,Note(UiText.Language=="es"?"Vista de sólo lectura. Abra la distribución desde Regiones calculadas o añada primero el resultado local para guardar una revisión nueva sin modificar su origen.":"Read-only view. Open the distribution from Calculated regions, or add the local result first, to save a new revision without modifying its source."),Controls.Dock.Top);
        StackPanel advanced=new();advanced.Children.Add(Note(GaussianComponentPolicy.Describe(UiText.Language)));advanced.Children.Add(maximum);
        Button(advanced,UiText.Language=="es"?"Restaurar máximo estándar (10)":"Restore standard maximum (10)",()=>maximum.Text=10.ToString());
        Dock(root,new Expander{Header="Advanced · component decomposition",IsExpanded=false,Content=advanced},Controls.Dock.Top);
        var status=Note("Pulse Separar componentes. La cancelación conserva la separación anterior.");
        status.MaxHeight=150;
        Dock(root,new ScrollViewer{Content=status,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MaxHeight=160},Controls.Dock.Bottom);
        var progress=new ProgressBar{Height=5,IsIndeterminate=true,Visibility=Visibility.Collapsed};
        Dock(root,progress,Controls.Dock.Bottom);
        CancellationTokenSource? cancellation=null;
        // cancellation is null whenever no revision is running, hence the null-conditional call.
        var cancel=Button(commands,"Cancelar cálculo",()=>cancellation?.Cancel());cancel.IsEnabled=false;
        // Set when the window closes, so a revision finishing afterwards is not committed.
        bool closed=false;
        var availability=Table((Localize("Componente local","Local component"),nameof(PelbeTor.Core.ComponentReportRow.Component)),
            ("Mn* (Da)",nameof(PelbeTor.Core.ComponentReportRow.Mn)),
            ("Mw* (Da)",nameof(PelbeTor.Core.ComponentReportRow.Mw)),
            ("Đ*",nameof(PelbeTor.Core.ComponentReportRow.Pdi)),
            (Localize("Disponibilidad","Availability"),nameof(PelbeTor.Core.ComponentReportRow.Availability)),
            (Localize("Motivo / límite","Reason / limitation"),"Reason"));
        // A NaN row height lets each row grow to fit wrapped reason text.
        availability.Name="PrimeComponentAvailabilityTable";availability.CanUserAddRows=false;availability.MaxHeight=165;availability.MinHeight=80;availability.RowHeight=double.NaN;
        foreach(DataGridTextColumn textColumn in availability.Columns.OfType<DataGridTextColumn>())
        {
            // Mn, Mw and Pdi (the nameof paths) are formatted to six significant digits in the UI
            // culture, with a dash for null. Every other column wraps its text instead.
            if(textColumn.Binding is Binding binding&&(binding.Path.Path=="Mn"||binding.Path.Path=="Mw"||binding.Path.Path=="Pdi"))
            {
                binding.StringFormat="{0:G6}";binding.TargetNullValue="—";binding.ConverterCulture=UiText.Culture;
            }
            else textColumn.ElementStyle=new Style(typeof(TextBlock)){Setters={new Setter(TextBlock.TextWrappingProperty,TextWrapping.Wrap)}};
        }
        var moments=new StackPanel();
        moments.Children.Add(Note(Localize("C1, C2… pertenecen sólo a esta señal y rampa; no son los grupos del resumen global ni identifican especies. — significa no disponible, no cero. Seleccione una componente para consultar el motivo y la revisión propuesta.","C1, C2… belong only to this signal and ramp; they are neither global-summary groups nor identified species. — means unavailable, not zero. Select a component to inspect its reason and suggested review.")));
        moments.Children.Add(availability);
        Dock(root,new Expander{Header=Localize("Momentos y límites · revisión de resultados guardados","Moments and limitations · saved-result review"),IsExpanded=true,Content=moments},Controls.Dock.Top);
        Grid plotGrid=new();plotGrid.RowDefinitions.Add(new RowDefinition());plotGrid.RowDefinitions.Add(new RowDefinition());root.Children.Add(plotGrid);
        var plot=new CurvePlot{Title="Distribución y componentes",XLabel="D calibrada / 10⁻⁹ m²/s",LogX=true,ShowSupportBoundaries=true};
        plotGrid.Children.Add(plot);
        var residue=new CurvePlot{Title="Original − suma de gaussianas descriptivas",XLabel="D calibrada / 10⁻⁹ m²/s",LogX=true};
        Grid.SetRow(residue,1);plotGrid.Children.Add(residue);
        var colors=new[]{Brushes.Teal,Brushes.DarkOrange,Brushes.MediumVioletRed,Brushes.OliveDrab};
        void Refresh()
        {
            // The original distribution is always plotted, even when no components exist.
            RegionComponents? c=d.Components;var curves=new List<PlotCurve>{new PlotCurve("Original",d.CalibratedD,d.Weights,Brushes.RoyalBlue)};
            var report=PrimeArchivedResults.ComponentRows(d,study,UiText.Language);
            // The anonymous properties match the column binding paths, including the literal
            // "Reason" path.
            availability.ItemsSource=report.Select(g=>new{g.Component,g.Mn,g.Mw,g.Pdi,Availability=g.Availability(UiText.Language),Reason=g.MissingMomentsReason(UiText.Language)}).ToArray();
            if(c!=null)
            {
                c.Validate(d);
                // Combo index 0 means all components, and index i+1 shows only component i.
                for(int i=0;i<c.Separation.Components.Length;i++)if(choose.SelectedIndex<=0||choose.SelectedIndex==i+1)
                {var comp=c.Separation.Components[i];curves.Add(new PlotCurve("C"+(i+1)+Localize(" asignada"," assigned"),d.CalibratedD,comp.Assigned,colors[i%colors.Length]));
                 curves.Add(new PlotCurve(Localize("Gaussiana descriptiva","Descriptive Gaussian"),d.CalibratedD,comp.Gaussian,Brushes.Gray));}
                // Each residual point is the weight minus the sum of all Gaussians at that D. For
                // example, 0.8 − (0.5 + 0.2) = 0.1. Without components, the residual plot keeps
                // whatever curves it already had.
                residue.Curves=new[]{new PlotCurve(Localize("Residuo firmado","Signed residual"),d.CalibratedD,Enumerable.Range(0,d.Weights.Length).Select(i=>d.Weights[i]-c.Separation.Components.Sum(p=>p.Gaussian[i])).ToArray(),Brushes.DarkOrange)};
                status.Text=$"{report.Count(g=>g.HasCompleteMoments)}/{report.Length} {Localize("componentes con momentos completos admisibles","components with eligible complete moments")}; {Localize("error gaussiano descriptivo","descriptive Gaussian error")} {c.Separation.Error.ToString("P2")}. {Localize("Se conserva toda la señal original. No es validación experimental.","All original signal is retained. This is not experimental validation.")}";
                // Selecting a single component replaces the summary with that component's
                // availability, reason, coverage and advice.
                if(choose.SelectedIndex>0&&choose.SelectedIndex<=report.Length){
                    var item=report[choose.SelectedIndex-1];
                    status.Text=$"{item.Component} · {item.Availability(UiText.Language)}\n{item.MissingMomentsReason(UiText.Language)}\n{item.DomainCoverageText(UiText.Language)}\n{item.DiagnosticAdvice(UiText.Language)}";
                } else if(report.Any(g=>!g.HasCompleteMoments)){status.Text+="\n"+Localize("Hay valores no disponibles: seleccione C1, C2… para revisar su causa. No se sustituye un momento por una masa derivada de D central.","Some values are unavailable: select C1, C2… to review their cause. A moment is not replaced by a mass mapped from central D.");}
            }
            plot.Curves=[.. curves];plot.InvalidateVisual();residue.InvalidateVisual();
        }
        // Rebuilds the combo from the current distribution's summaries. Clearing the items and
        // resetting the index can raise SelectionChanged, so Refresh may run more than once.
        void Choices()
        {
            choose.Items.Clear();choose.Items.Add(Localize("Todos los componentes locales","All local components"));
            foreach(var comp in d.Components?.Summaries(d)??Array.Empty<ComponentSummary>())
                choose.Items.Add(comp.Id+" · "+Localize("señal ","signal ")+comp.SignalFraction.ToString("P1",UiText.Culture));
            choose.SelectedIndex=0;
            Refresh();
        }
        choose.SelectionChanged+=(_,_)=>Refresh();
        run.Click+=async(_,_)=>
        {
            // Ignores clicks while a revision is running, or when there is nowhere to commit it.
            if(cancellation is not null||!persistent)return;
            string prompt=UiText.Language=="es"
                ?"Crear una revisión nueva de componentes. Se conserva la inversión, calibración y resultado original; las colas abiertas no aportan momentos completos válidos. No se identifican especies ni se repite la inversión. ¿Continuar?"
                :"Create a new component revision. The inversion, calibration and original result are retained; open tails do not supply valid complete moments. This neither identifies species nor repeats inversion. Continue?";
            if(!PelbeTor.SharedUi.ScientificConfigurationDialog.Confirm(w,UiText.Language=="es"?"Revisión de componentes":"Component revision",prompt,Array.Empty<string>(),UiText.Language,prompt))return;
            try
            {
                // Parsed with the invariant culture before the token source exists. A
                // FormatException is reported in the status line, and the finally block's null
                // checks cover the missing source.
                int components=Int32.Parse(maximum.Text,System.Globalization.CultureInfo.InvariantCulture);
                cancellation=new CancellationTokenSource();var token=cancellation.Token;
                run.IsEnabled=maximum.IsEnabled=false;cancel.IsEnabled=true;progress.Visibility=Visibility.Visible;
                status.Text=UiText.Language=="es"?"Creando revisión sin repetir inversión…":"Creating revision without repeating inversion…";
                var replacement=await System.Threading.Tasks.Task.Run(()=>
                    RegionComponentRevision.Create(study!,d,components,token),token);
                // A revision that completes after cancellation is discarded as cancelled.
                token.ThrowIfCancellationRequested();
                if(!closed)
                {
                    commitRevision!(replacement);
                    // Reassigning the captured d makes Refresh and Choices show the new revision
                    // from now on.
                    d=replacement;
                    Choices();
                    status.Text=(UiText.Language=="es"
                        ?"Revisión añadida al proyecto; guárdelo para conservarla. "
                        :"Revision added to the project; save it to retain it. ")
                        +replacement.Id+"\n"+status.Text;
                }
            }
            catch(OperationCanceledException){status.Text="Cancelado; separación anterior conservada.";}
            catch(Exception error){status.Text=error.Message;}
            finally{cancellation?.Dispose();cancellation=null;run.IsEnabled=persistent;maximum.IsEnabled=true;cancel.IsEnabled=false;progress.Visibility=Visibility.Collapsed;}
        };
        // Closing the window cancels any running revision and marks the window closed, so a late
        // result is dropped.
        w.Closed+=(_,_)=>{closed=true;cancellation?.Cancel();};
        Choices();return w;
    }

    /// <summary>
    /// Any language value other than exactly "es" yields the English text.
    /// </summary>
    internal static string Localize(string es,string en)=>UiText.Language=="es"?es:en;
}
