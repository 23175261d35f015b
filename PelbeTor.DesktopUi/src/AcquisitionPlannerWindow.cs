/*
 * A WPF window that collects diffusion-acquisition planning parameters in text boxes and
 * checkboxes, builds an AcquisitionPlanningInput from them and shows the proposal from
 * AcquisitionPlanning.Propose as a grid of shots plus a text summary. Any edit to a field or
 * checkbox discards the held result, so the grid, the CSV export and CurrentResult reflect only a
 * calculation made after the last change. Bilingual captions are stored as closures and replayed
 * whenever UiText.LanguageChanged fires, and that subscription is removed when the window closes.
 * Inputs load from and save to JSON, the result exports as CSV with a JSON sidecar, and the
 * toolbar opens or reactivates one gradient-design window.
 */
using PelbeTor.Core;
using System.Globalization;
using Microsoft.Win32;
using System.Text.Json;
using System.IO;
using System.Windows; using System.Windows.Controls;
namespace PelbeTor.DesktopUi;
public sealed class AcquisitionPlannerWindow : Window {
    /// <summary>
    /// Text boxes keyed by short names; Number, Count and SetInput index by these keys, so every
    /// key they use must have been created by a Field call.
    /// </summary>
    readonly Dictionary<string, TextBox> fields = new();
    /// <summary>
    /// Each captioned control adds a closure that reapplies its text; RefreshLanguage replays them
    /// all.
    /// </summary>
    readonly List<Action> translations = new();
    readonly CheckBox reviewed=new(),evolving=new();
    readonly DataGrid grid=new(){IsReadOnly=true,AutoGenerateColumns=true,Margin=new Thickness(8),MinHeight=230};
    /// <summary>
    /// Passed unchanged to each GradientDesignWindow this window creates.
    /// </summary>
    readonly Action<ScientificReviewRecord>? gradientResearchRetention;
    /// <summary>
    /// A null result means no calculation matches the current inputs.
    /// </summary>
    readonly TextBlock summary=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(8)}; AcquisitionPlanningResult? result;
    /// <summary>
    /// Only the exact language code "es" selects Spanish; any other value yields English.
    /// </summary>
    public AcquisitionPlanningResult? CurrentResult=>result; static string Bi(string es,string en)=>UiText.Language=="es"?es:en;
    public AcquisitionPlannerWindow(Window owner, Action<ScientificReviewRecord>? retainExperimentalReview=null) {
        gradientResearchRetention=retainExperimentalReview;
        Owner=owner; ShowActivated=owner.ShowActivated; Width=1170;Height=850;MinWidth=930;MinHeight=650;WindowStartupLocation=WindowStartupLocation.CenterOwner;SetResourceReference(StyleProperty,typeof(Window));SetResourceReference(BackgroundProperty,"CanvasBrush");SetResourceReference(ForegroundProperty,"InkBrush");
        // The title is only assigned when RefreshLanguage replays this closure at the end of the
        // constructor.
        DesktopUiLocalization.SetSkip(this,true); translations.Add(()=>Title=Bi("Planificar adquisición de difusión","Plan diffusion acquisition")); var root=new DockPanel{Margin=new Thickness(18)}; Content=root;
        var header=Label("Plan de adquisición · ruido piloto, tiempo y límites reales","Acquisition plan · pilot noise, time and actual limits",24);DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
        var toolbar=new WrapPanel();
        // Save is the only asynchronous action; the others run synchronously and report errors in
        // the summary.
        toolbar.Children.Add(Action("Calcular propuesta","Calculate proposal",Calculate)); toolbar.Children.Add(Action("Cargar plan…","Load plan…",Load)); toolbar.Children.Add(AsyncAction("Guardar plan…","Save plan…",Save)); toolbar.Children.Add(Action("Exportar tabla CSV…","Export CSV table…",ExportCsv));
        var openDesigner=Action("Diseño de gradientes · simulación…","Gradient design · simulation…",()=>OpenGradientDesign());openDesigner.Name="OpenGradientDesign";toolbar.Children.Add(openDesigner);
        // The header and toolbar are docked before the split grid is added, so the grid, as the
        // last child, fills the remaining space.
        DockPanel.SetDock(toolbar,Dock.Bottom); root.Children.Add(toolbar);
        var split=new Grid();split.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(335)});split.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});root.Children.Add(split);
        var form=new StackPanel();var scroll=new ScrollViewer{Content=form,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};split.Children.Add(scroll);
        // Fields without a default start empty, and Number rejects them until they are filled.
        Field(form,"slow","D lenta / ×10⁻⁹ m²/s","Slow D / ×10⁻⁹ m²/s",".2");Field(form,"fast","D rápida / ×10⁻⁹ m²/s","Fast D / ×10⁻⁹ m²/s","2");Field(form,"points","Puntos de rampa (más 3 controles)","Ramp points (plus 3 controls)","24");Field(form,"fraction","Fracción final objetivo de D lenta","Target final fraction of slow D",".05");Field(form,"signal","Señal inicial del piloto","Pilot initial signal");Field(form,"noise","Desviación estándar del ruido piloto","Pilot noise standard deviation");Field(form,"pilotScans","Acumulaciones del piloto","Pilot scans","1");Field(form,"scans","Acumulaciones propuestas","Proposed scans","1");Field(form,"repetition","Periodo completo por adquisición / s","Full repetition period / s");Field(form,"budget","Tiempo disponible / s","Available time / s");Field(form,"gmax","Límite de gradiente documentado / T·m⁻¹","Documented gradient limit / T·m⁻¹");Field(form,"delta","δ rectangular / s","Rectangular δ / s");Field(form,"bigDelta","Δ / s","Δ / s");Field(form,"other","Otros gradientes activos por adquisición / s","Other gradient on-time per shot / s","0");Field(form,"duty","Límite de ciclo activo (0–1)","Gradient duty limit (0–1)");Field(form,"gamma","γ del núcleo / rad·s⁻¹·T⁻¹","Nucleus γ / rad·s⁻¹·T⁻¹","267522187.44");Field(form,"seed","Semilla del orden reproducible","Reproducible order seed","73019");Field(form,"evidence","Fuente de los límites y condiciones del piloto","Hardware-limit source and pilot conditions");
        Caption(reviewed,"He revisado el modelo rectangular PGSE y el núcleo","I reviewed the rectangular PGSE model and nucleus");form.Children.Add(reviewed);Caption(evolving,"Muestra en evolución: orden permutado reproducible","Evolving sample: reproducible permuted order");form.Children.Add(evolving);
        // Defaults were set before these handlers were attached, so only later edits, including
        // the assignments made by SetInput, clear the result.
        foreach (var box in fields.Values) box.TextChanged+=(_,_)=>InvalidateResult();reviewed.Click+=(_,_)=>InvalidateResult();evolving.Click+=(_,_)=>InvalidateResult();
        // RefreshLanguage gives buttons and the title their first text. Until the first edit or
        // calculation, the summary stays empty.
        var panel=new DockPanel();Grid.SetColumn(panel,1);split.Children.Add(panel);var note=Label("La ecuación PGSE rectangular no sustituye una calibración medida ni calcula kernels SPEN/ultrafast. Incluye tres controles b=0 y comprueba los límites declarados; el ciclo activo no es un modelo térmico.","The rectangular PGSE equation does not replace measured calibration or calculate SPEN/ultrafast kernels. Three b=0 controls are included and declared limits are checked; duty is not a thermal model.",12);DockPanel.SetDock(note,Dock.Top);panel.Children.Add(note);DockPanel.SetDock(summary,Dock.Bottom);panel.Children.Add(summary);panel.Children.Add(grid);UiText.LanguageChanged+=LanguageChanged;Closed+=(_,_)=>UiText.LanguageChanged-=LanguageChanged;RefreshLanguage();
        // The property name is kept in SortMemberPath so RefreshLanguage can rebuild headers
        // later. Columns are generated only when ShowResult sets ItemsSource.
        grid.AutoGeneratingColumn+=(_,e)=>{e.Column.SortMemberPath=e.PropertyName;e.Column.Header=ColumnCaption(e.PropertyName);};
    }
    void Caption(CheckBox box,string es,string en){box.Margin=new Thickness(8);box.Content=Label(es,en,12);} TextBlock Label(string es,string en,double size=12){var t=new TextBlock{TextWrapping=TextWrapping.Wrap,FontSize=size,Margin=new Thickness(7)};translations.Add(()=>t.Text=Bi(es,en));t.Text=Bi(es,en);return t;}
    void Field(Panel panel,string key,string es,string en,string value="") { panel.Children.Add(Label(es,en)); var box=new TextBox{Text=value,Margin=new Thickness(7,0,12,5),Padding=new Thickness(7)}; fields[key]=box; panel.Children.Add(box); }
    /// <summary>
    /// Any exception, including validation errors from Number and Count, is shown translated in the
    /// summary instead of propagating.
    /// </summary>
    Button Action(string es,string en,Action action){var b=new Button{Margin=new Thickness(5),Padding=new Thickness(12,8,12,8)};translations.Add(()=>b.Content=Bi(es,en));b.Click+=(_,_)=>{try{action();}catch(Exception error){summary.Text=UiText.TranslateDisplay(error.Message);}};return b;}
    /// <summary>
    /// The button stays disabled until the task finishes, so a second save cannot start meanwhile;
    /// finally re-enables it even after an error.
    /// </summary>
    Button AsyncAction(string es,string en,Func<Task> action){var b=new Button{Margin=new Thickness(5),Padding=new Thickness(12,8,12,8)};translations.Add(()=>b.Content=Bi(es,en));b.Click+=async(_,_)=>{b.IsEnabled=false;try{await action();}catch(Exception error){summary.Text=UiText.TranslateDisplay(error.Message);}finally{b.IsEnabled=true;}};return b;}
    /// <summary>
    /// Tries the UI culture first, then the invariant culture. In a comma-decimal culture ".2"
    /// fails the first parse and reads as 0.2 in the second; empty text fails both and throws with
    /// the field key.
    /// </summary>
    double Number(string key){if(!double.TryParse(fields[key].Text,NumberStyles.Float,UiText.Culture,out var x)&&!double.TryParse(fields[key].Text,NumberStyles.Float,CultureInfo.InvariantCulture,out x))throw new ArgumentException(Bi("Complete el campo: ","Complete field: ")+key);return x;}
    /// <summary>
    /// Accepts only whole numbers from 1 to 1,000,000: "24" passes, while "2.5" and "0" throw.
    /// </summary>
    int Count(string key){double x=Number(key);if(x!=Math.Truncate(x)||x<1||x>1_000_000)throw new ArgumentException(Bi("Se requiere un entero positivo: ","A positive integer is required: ")+key);return (int)x;}
    public void SetInput(AcquisitionPlanningInput value) {
        // Values are written with the invariant culture, which Number's fallback parses back. A
        // null value, such as missing evidence, becomes an empty box.
        foreach (var item in new Dictionary<string,object?> {["slow"]=value.SlowestD,["fast"]=value.FastestD,["points"]=value.Points,["fraction"]=value.TargetFinalFraction,["signal"]=value.PilotInitialSignal,["noise"]=value.PilotNoiseSd,["pilotScans"]=value.PilotScans,["scans"]=value.Scans,["repetition"]=value.RepetitionSeconds,["budget"]=value.TimeBudgetSeconds,["gmax"]=value.GmaxTeslaPerMeter,["delta"]=value.SmallDeltaSeconds,["bigDelta"]=value.BigDeltaSeconds,["other"]=value.OtherGradientOnSeconds,["duty"]=value.MaximumGradientDutyFraction,["evidence"]=value.HardwareEvidence,["gamma"]=value.GammaRadiansPerSecondTesla,["seed"]=value.Seed})fields[item.Key].Text=Convert.ToString(item.Value,CultureInfo.InvariantCulture)??"";
        // Called again so the result is cleared even if no text actually changed.
        reviewed.IsChecked=value.RectangularPgseReviewed;evolving.IsChecked=value.EvolvingSample;InvalidateResult();
    }
    /// <summary>
    /// The seed is parsed as a double, so it must be integral and within Int32 range before the
    /// cast. Arguments follow the record's constructor order, with gamma after the seed. Unchecked
    /// or indeterminate boxes count as false.
    /// </summary>
    public AcquisitionPlanningInput ReadInput() { double seed=Number("seed"); if(seed!=Math.Truncate(seed)||seed<int.MinValue||seed>int.MaxValue)throw new ArgumentException("Seed must be a 32-bit integer.");return new AcquisitionPlanningInput(Number("slow"),Number("fast"),Count("points"),Number("fraction"),Number("signal"),Number("noise"),Count("pilotScans"),Count("scans"),Number("repetition"),Number("budget"),Number("gmax"),Number("delta"),Number("bigDelta"),Number("other"),Number("duty"),fields["evidence"].Text,reviewed.IsChecked==true,evolving.IsChecked==true,(int)seed,Number("gamma"));} 
    /// <summary>
    /// If ReadInput or Propose throws, result keeps its previous value.
    /// </summary>
    public void Calculate(){result=AcquisitionPlanning.Propose(ReadInput());ShowResult();}
    void InvalidateResult(){result=null;grid.ItemsSource=null;summary.Text=Bi("Parámetros editables: calcule para actualizar el plan.","Editable parameters: calculate to update the plan.");}
    /// <summary>
    /// Time is shown in minutes, for example 750 s gives 12.5 min; duty uses percent format with
    /// two decimals, so 0.0345 shows about 3.45 %. Recommendations are translated, references shown
    /// as given.
    /// </summary>
    void ShowResult(){if(result==null)return;grid.ItemsSource=result.Shots;summary.Text=Bi("Tiempo estimado: ","Estimated time: ")+(result.RequiredSeconds/60).ToString("F1",UiText.Culture)+" min · "+Bi("ciclo activo: ","duty: ")+result.GradientDutyFraction.ToString("P2",UiText.Culture)+"\n"+Bi("Dentro de los límites declarados: ","Within declared limits: ")+(result.WithinDeclaredLimits?Bi("sí","yes"):Bi("no; revisar","no; review"))+"\n"+string.Join("\n",result.Recommendations.Select(UiText.TranslateDisplay))+"\n"+string.Join("\n",result.References);}
    /// <summary>
    /// Load checks the 2,000,000-byte cap before reading and treats null JSON as an empty plan;
    /// SetInput then invalidates any result. Save reads the inputs first, so invalid fields throw
    /// before a dialog opens.
    /// </summary>
    void Load(){var d=new OpenFileDialog{Filter="JSON|*.json"};if(d.ShowDialog(this)!=true)return;if(new FileInfo(d.FileName).Length>2_000_000)throw new InvalidDataException("Plan file is too large.");SetInput(JsonSerializer.Deserialize<AcquisitionPlanningInput>(File.ReadAllText(d.FileName),JsonDefaults.Options)??throw new InvalidDataException("Empty plan."));}async Task Save(){var value=ReadInput();var d=new SaveFileDialog{Filter="JSON|*.json",FileName="diffusion-acquisition-plan.json"};if(d.ShowDialog(this)==true)await AtomicProjectFile.WriteAsync(d.FileName,JsonSerializer.Serialize(value,JsonDefaults.Options));}
    /// <summary>
    /// Controls have a null RampIndex and leave that cell empty. Numbers use round-trip invariant
    /// format. The full result is also written beside the CSV, with ".json" appended to its name,
    /// for example plan.csv.json.
    /// </summary>
    void ExportCsv(){var value=result??throw new InvalidOperationException(Bi("Calcule el plan antes de exportar.","Calculate the plan before exporting."));var d=new SaveFileDialog{Filter="CSV|*.csv",FileName="diffusion-acquisition-plan.csv"};if(d.ShowDialog(this)!=true)return;File.WriteAllLines(d.FileName,new[]{"order,ramp_index,low_b_control,b_s_m-2,gradient_T_m-1,slow_SNR,fast_SNR"}.Concat(value.Shots.Select(s=>$"{s.Order},{s.RampIndex?.ToString(CultureInfo.InvariantCulture)},{s.LowBControl},{s.BSi.ToString("R",CultureInfo.InvariantCulture)},{s.GradientTeslaPerMeter.ToString("R",CultureInfo.InvariantCulture)},{s.SlowSignalToNoise.ToString("R",CultureInfo.InvariantCulture)},{s.FastSignalToNoise.ToString("R",CultureInfo.InvariantCulture)}")));File.WriteAllText(d.FileName+".json",JsonSerializer.Serialize(value,JsonDefaults.Options));}
    void LanguageChanged(object? sender,EventArgs e){RefreshLanguage();}
    /// <summary>
    /// Headers are rebuilt from the stored property names, and an existing result is redisplayed so
    /// the summary switches language too.
    /// </summary>
    void RefreshLanguage(){foreach(var update in translations)update();foreach(var column in grid.Columns)column.Header=ColumnCaption(column.SortMemberPath);if(result!=null)ShowResult();}
    /// <summary>
    /// Unknown properties keep their own name as header; the b and G headers are the same in both
    /// languages.
    /// </summary>
    static string ColumnCaption(string key)=>key switch{"Order"=>Bi("Orden","Order"),"RampIndex"=>Bi("Índice de rampa","Ramp index"),"LowBControl"=>Bi("Control b bajo","Low-b control"),"BSi"=>"b / s·m⁻²","GradientTeslaPerMeter"=>"G / T·m⁻¹","SlowSignalToNoise"=>Bi("S/R lenta","Slow S/N"),"FastSignalToNoise"=>Bi("S/R rápida","Fast S/N"),_=>key};
    /// <summary>
    /// The most recently opened designer, or null after it closes.
    /// </summary>
    public GradientDesignWindow? CurrentGradientDesigner{get;private set;}
    public GradientDesignWindow OpenGradientDesign(){
        // A visible designer is brought forward instead of opening a second one.
        var existing=CurrentGradientDesigner;if(existing is not null&&existing.IsVisible){existing.Activate();return existing;}
        var designer=new GradientDesignWindow(this,gradientResearchRetention);CurrentGradientDesigner=designer;
        // The ReferenceEquals check keeps an older designer's Closed event from clearing a newer
        // one.
        designer.Closed+=(_,_)=>{if(ReferenceEquals(CurrentGradientDesigner,designer))CurrentGradientDesigner=null;};
        designer.Show();return designer;
    }
}
