/*
 * Lets the user edit a working copy of the 1D inversion settings. It hands them back as Result
 * only after they parse, pass InversionSettings.Validate and any scientific change is confirmed.
 * Values flow from draft into the controls through Sync and back out through Read, which lays the
 * text boxes over ReadChoices. The two nested editors replace draft as a whole and then call Sync
 * again. While Sync runs, the editing flag stops control events raised by its own updates from
 * marking geometry as hand-edited or recomputing the recipe.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using PelbeTor.SharedUi;
namespace PelbeTor.Prime.App;

/// <summary>
/// Independent 1D inversion settings for the selected signal.
/// </summary>
sealed class DistributionSettingsWindow : PrimeWindow
{
    /// <summary>
    /// Working settings that Sync shows in the controls; it is replaced on a method switch, on
    /// restore and after either nested editor is accepted.
    /// </summary>
    AnalysisSettings draft;
    public Func<string, bool>? ConfirmScientificConfigurationChange { get; set; }
    /// <summary>
    /// Snapshot of the settings passed in, taken before any edit, so ReviewChanges can list what
    /// differs from them when saving.
    /// </summary>
    readonly IReadOnlyDictionary<string, string> initialConfiguration;
    /// <summary>
    /// Set only by the save button, right before DialogResult is set to true; it stays null if the
    /// window is cancelled or closed.
    /// </summary>
    internal AnalysisSettings? Result { get; private set; }
    /// <summary>
    /// Each entry reapplies one localized string; Translate runs it once when added, and
    /// LanguageChanged runs them all again.
    /// </summary>
    readonly List<Action> translations = new();
    readonly ComboBox method = new() { ItemsSource = InversionSettings.GridMethods };
    readonly Dictionary<string, TextBox> boxes = new();
    readonly CheckBox curve = new() { Content = "Select λ by L-curve (compatible methods only)" };
    readonly CheckBox supportCheck = new() { Content = UiText.Language == "es"
        ? "Comprobar soporte D medido antes de invertir"
        : "Check measured-D support before inversion" };
    readonly PrimeAutomaticSupportChoice automaticSupport = new();
    readonly TextBlock recipe = StudioUi.Text("", 12);
    readonly TextBlock details = StudioUi.Text("", 12);
    internal Expander AdvancedSettings => advanced;
    /// <summary>
    /// Reads the controls on every access, so it throws whenever a box does not parse.
    /// </summary>
    internal AnalysisSettings Draft => Read();
    internal ComboBox MethodChoice => method;
    readonly Expander advanced = new() { Header = "Advanced · algorithm settings", IsExpanded = false };
    /// <summary>
    /// currentMethod holds the method id last synced into the controls, so a selection change can
    /// read the boxes under that id before switching.
    /// </summary>
    bool editing; string currentMethod;
    public DistributionSettingsWindow(Window owner, AnalysisSettings current)
    {
        Owner = owner;
        DesktopUiLocalization.SetSkip(this, true);
        Translate(() => Title = L("Distribución de la señal seleccionada", "Distribution of the selected signal"));
        Width = 620; Height = 720;
        AlgorithmChoicePresentation.Configure(method);
        Translate(() => curve.Content = L("Seleccionar λ mediante curva L (sólo métodos compatibles)", "Select λ by L-curve (compatible methods only)"));
        Translate(() => supportCheck.Content = L("Comprobar soporte D medido antes de invertir", "Check measured-D support before inversion"));
        Translate(() => advanced.Header = L("Avanzado · parámetros del algoritmo", "Advanced · algorithm settings"));
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The initial snapshot comes from current, not draft, so later changes to draft never move
        // the baseline used for the confirmation.
        draft = PrimeJson.Clone(current); currentMethod = draft.InversionMethod; initialConfiguration=PrimeScientificConfigurationGuard.CaptureObject(current);
        var root = new DockPanel { Margin = new Thickness(24) }; Content = root;
        var buttons = new WrapPanel { }; DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons);
        // Save order: Read can throw on bad box text, Validate checks the values, and only
        // confirmed changes produce a Result; DialogResult = true then closes the dialog.
        buttons.Children.Add(Command("Calcular y guardar distribución", "Calculate and save distribution", () =>
        { var next=Read();InversionSettings.Validate(next);if(!ReviewChanges(next))return;Result=next;DialogResult=true; }, true));
        buttons.Children.Add(Command("Cancelar", "Cancel", Close));
        var panel = new StackPanel();
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(Caption("Inversión 1D independiente. Se conservan la atenuación con signo y la calibración física de la muestra. La regularización cambia anchura y resolución; la convergencia no valida especies químicas.", "Independent 1D inversion. Signed attenuation values and the physical sample calibration are preserved. Regularization changes width and resolution; convergence does not validate chemical species.", 13));
        panel.Children.Add(Caption("Método C#", "C# method", 14, true));
        // The automatic-support control's own changes refresh the recipe, except while Sync is
        // restoring it.
        method.SelectedItem=draft.InversionMethod;panel.Children.Add(method); panel.Children.Add(recipe);panel.Children.Add(details);panel.Children.Add(automaticSupport);automaticSupport.Changed+=()=>{if(!editing)UpdateRecipe();};
        var advancedContent = new StackPanel();
        advanced.Content = advancedContent;
        panel.Children.Add(advanced);
        advancedContent.Children.Add(Caption("Los análisis nuevos usan valores estándar. Se conservan los valores personalizados guardados. Abrir o cerrar Avanzado no los restablece.", "Standard values are used for a new analysis. Saved custom values are retained. Opening or closing Advanced does not reset them.",12));
        advancedContent.Children.Add(Command("Restablecer valores estándar del algoritmo", "Restore standard algorithm values", RestoreStandard));
        advancedContent.Children.Add(Command("Parámetros usados por este método…", "Parameters used by this method…", () => {
            var view=new DiffusionGridSettingsWindow(this,Read());
            if(view.ShowDialog()==true && view.Result is not null){
                // A different grid (min, max, bins, spacing or axis mode) compared with draft
                // clears the stored automatic-support result, because that result belongs to the
                // old grid.
                if(GeometryChanged(draft,view.Result))view.Result.AutomaticSupport=null;
                draft=view.Result;Sync();
            }
        }));
        advancedContent.Children.Add(supportCheck);
        advancedContent.Children.Add(Caption("Comprobación previa independiente del modo Automático: revisa D medida antes de correcciones. En Manual no modifica los límites; Automático guarda su propio diagnóstico de ampliación. Desactivarla no acepta señales ni especies.","Preflight is separate from Automatic mode: it reviews measured D before corrections. Manual never changes the bounds; Automatic retains its own extension audit. Turning preflight off does not accept signals or species.",12));
        foreach (var (key, es, en) in new[]{("min","D mínima (10⁻⁹ m²/s)","Minimum D (10⁻⁹ m²/s)"),("max","D máxima (10⁻⁹ m²/s)","Maximum D (10⁻⁹ m²/s)"),("bins","Bins de difusión","Diffusion bins"),("lambda","λ API (no es termFac de TRAIn)","API λ (not TRAIn termFac)"),("term","termFac de TRAIn (1,02–1,05)","TRAIn termFac (1.02–1.05)"),("iter","Iteraciones máximas","Maximum iterations"),("components",$"Máximo de gaussianas descriptivas (estándar: {10}; 1–{64})",$"Maximum descriptive Gaussians (standard: {10}; 1–{64})")}) {
            advancedContent.Children.Add(Caption(es,en));
            var box = new TextBox(); boxes[key] = box; advancedContent.Children.Add(box);
            // Only a user edit of min, max or bins tells the automatic-support control that the
            // grid was set by hand; Sync's writes are skipped by the editing flag.
            box.TextChanged += (_,_) => { if (!editing &&(key == "min" || key == "max" || key == "bins")) automaticSupport.ManualGeometryEdited(); UpdateRecipe(); };
        }
        var gaussianLimits = StudioUi.Text("", 12);
        Translate(() => gaussianLimits.Text = GaussianComponentPolicy.Describe(UiText.Language));
        advancedContent.Children.Add(gaussianLimits);
        advancedContent.Children.Add(curve); curve.Checked+=(_,_)=>UpdateRecipe(); curve.Unchecked+=(_,_)=>UpdateRecipe();
        advancedContent.Children.Add(Command("Todos los parámetros del método…", "All method parameters…", () => {
            // A null result from the JSON dialog means it was cancelled, and draft is left
            // unchanged.
            var edited=Dialogs.Json(this,L("Avanzado · inversión 1D","Advanced · 1D inversion"),Read(),L("Revise la rejilla, tolerancia, ruido, entropía, dispersión y límites de la curva L del método elegido. No amplíe las tolerancias de aceptación para ocultar residuos. PALMA requiere un radio de ruido positivo revisado.","Review grid, tolerance, noise, entropy, sparsity and L-curve bounds for the chosen method. Do not increase acceptance tolerances to conceal residuals. PALMA requires a reviewed positive noise radius.")); if (edited==null) return;
            // The edited settings are validated before they replace draft, so an invalid JSON edit
            // never reaches the controls.
            if(GeometryChanged(draft,edited))edited.AutomaticSupport=null; InversionSettings.Validate(edited); draft=edited; Sync();
        }));
        // Ignored during Sync. A missing selection counts as "train", which uses the "native"
        // engine; any other id, such as "palma", uses "api". If the boxes do not parse, only the
        // method and engine change and the boxes keep the user's text.
        method.SelectionChanged += (_,_) => { if (editing) return; var id=method.SelectedItem?.ToString()??"train"; try { draft=Read(currentMethod);draft.InversionMethod=id;draft.InversionEngine=id=="train"?"native":"api";Sync(); } catch { draft.InversionMethod=id;draft.InversionEngine=id=="train"?"native":"api";currentMethod=id;UpdateRecipe(); } };
        // The boxes and the L-curve box start empty, so this first Sync fills them from draft.
        Sync();
        UiText.LanguageChanged += LanguageChanged;
        // Detaching on Closed stops the language event from holding a reference to a closed
        // window.
        Closed += (_,_)=>UiText.LanguageChanged-=LanguageChanged;
    }
    /// <summary>
    /// Any language other than "es" gets the English text.
    /// </summary>
    static string L(string es,string en)=>UiText.Language=="es"?es:en;
    void Translate(Action update){translations.Add(update);update();}
    TextBlock Caption(string es,string en,int size=12,bool bold=false)
    { var text=StudioUi.Text("",size,bold);DesktopUiLocalization.SetSkip(text,true);Translate(()=>text.Text=L(es,en));return text; }
    Button Command(string es,string en,Action execute,bool primary=false)
    { var button=StudioUi.Action("",execute,primary);DesktopUiLocalization.SetSkip(button,true);Translate(()=>button.Content=L(es,en));return button; }
    void LanguageChanged(object? sender,EventArgs e)
    {
        // A language change raised off the UI thread is re-posted to the dispatcher, because WPF
        // controls may only be updated from their own thread.
        if(!Dispatcher.CheckAccess()){Dispatcher.BeginInvoke(()=>LanguageChanged(sender,e));return;}
        foreach(var update in translations)update();
        UpdateRecipe();
    }
    bool ReviewChanges(AnalysisSettings next)
    {
        var changes=PrimeScientificConfigurationGuard.Changes(initialConfiguration,PrimeScientificConfigurationGuard.CaptureObject(next),UiText.Language);
        // With no scientific differences from the snapshot, saving goes ahead without asking.
        if(changes.Length==0)return true;
        var message=string.Join("\n",changes)+"\n\n"+(UiText.Language=="es"
            ?"¿Aplicar estos cambios sólo a una distribución nueva? Los resultados anteriores se conservan."
            :"Apply these changes only to a new distribution? Previous results are retained.");
        // A set ConfirmScientificConfigurationChange hook decides on its own; the dialog is shown
        // only when the hook is null.
        return ConfirmScientificConfigurationChange?.Invoke(message)
            ??ScientificConfigurationDialog.Confirm(this,
                UiText.Language=="es"?"Confirmar configuración 1D":"Confirm 1D configuration",
                UiText.Language=="es"
                    ?"Distribución nueva; resultados anteriores conservados."
                    :"New distribution; previous results preserved.",
                changes,UiText.Language,message);
    }
    /// <summary>
    /// Standard values are rebuilt from the current input (or from the draft when the boxes do not
    /// parse) for the selected method, defaulting to "train" when nothing is selected.
    /// </summary>
    internal void RestoreStandard(){var id=method.SelectedItem?.ToString()??"train";AnalysisSettings current;try{current=Read();}catch{current=ReadChoices();}draft=PrimeAlgorithmDefaults.Distribution(current,id);Sync();}
    /// <summary>
    /// The draft with the method, engine, axis mode, automatic support and support review the
    /// controls choose; the text boxes are not read.
    /// </summary>
    AnalysisSettings ReadChoices(string? id=null)
    {
        // Every call starts from draft, so settings that have no control here carry over
        // unchanged.
        var result = PrimeJson.Clone(draft);
        // The axis mode is always set to "diffusion". A checked preflight box keeps the existing
        // support policy or creates a default one, and an unchecked box removes it.
        result.InversionMethod=id??method.SelectedItem?.ToString()??"train";result.InversionEngine=result.InversionMethod=="train"?"native":"api";result.InversionAxisMode="diffusion";result.AutomaticSupport=automaticSupport.Read(result.AutomaticSupport);result.SupportPolicy=supportCheck.IsChecked==true?result.SupportPolicy??new InversionSupportPolicy():null;
        return result;
    }
    AnalysisSettings Read(string? id=null)
    {
        var result = ReadChoices(id);
        // Before the boxes exist, only the control choices are returned. Decimal boxes go through
        // Dialogs.Number and integer boxes through invariant int.Parse, which throws on text like
        // "12.5". The Gaussian count is checked by GaussianComponentPolicy.
        if(boxes.Count==0)return result;result.MinimumDiffusion=Dialogs.Number(boxes["min"].Text);result.MaximumDiffusion=Dialogs.Number(boxes["max"].Text);result.GridSize=int.Parse(boxes["bins"].Text,CultureInfo.InvariantCulture);result.RegularizationAlpha=Dialogs.Number(boxes["lambda"].Text);result.TrainTerminationFactor=Dialogs.Number(boxes["term"].Text);result.MaxIterations=int.Parse(boxes["iter"].Text,CultureInfo.InvariantCulture);result.MaximumGaussianComponents=int.Parse(boxes["components"].Text,CultureInfo.InvariantCulture);GaussianComponentPolicy.Validate(result.MaximumGaussianComponents);result.AlphaMode=curve.IsChecked==true?"lcurve":"manual";
        return result;
    }
    void Sync()
    {
        // Decimals are written with G12 in invariant culture so Read can parse them back, for
        // example 0.1 is shown as "0.1". The finally block clears editing even if a write throws,
        // and UpdateRecipe then runs once for the whole update.
        editing=true;try { method.SelectedItem=draft.InversionMethod;currentMethod=draft.InversionMethod;supportCheck.IsChecked=draft.SupportPolicy is not null;automaticSupport.Restore(draft.AutomaticSupport);foreach(var (key,value) in new[]{("min",draft.MinimumDiffusion.ToString("G12",CultureInfo.InvariantCulture)),("max",draft.MaximumDiffusion.ToString("G12",CultureInfo.InvariantCulture)),("bins",draft.GridSize.ToString()),("lambda",draft.RegularizationAlpha.ToString("G12",CultureInfo.InvariantCulture)),("term",draft.TrainTerminationFactor.ToString("G12",CultureInfo.InvariantCulture)),("iter",draft.MaxIterations.ToString()),("components",draft.MaximumGaussianComponents.ToString(CultureInfo.InvariantCulture))}) boxes[key].Text=value;curve.IsChecked=draft.AlphaMode=="lcurve"; } finally{editing=false;}UpdateRecipe(); }
    /// <summary>
    /// Automatic support is enabled only for "train". The label reports standard or custom values,
    /// or incomplete ones when Read throws. A PALMA selection adds the noise-radius note, and other
    /// methods clear it.
    /// </summary>
    void UpdateRecipe()
    {automaticSupport.SetEligibility((method.SelectedItem?.ToString()??"train")=="train");if(editing)return;try{recipe.Text=UiText.T(PrimeAlgorithmDefaults.IsStandard(Read(),method.SelectedItem?.ToString()??"train")?"Standard algorithm settings":"Custom algorithm settings · preserved; available in Advanced");}catch{recipe.Text=UiText.T("Incomplete advanced settings · review before calculating");}details.Text=(method.SelectedItem?.ToString()=="palma"?L("PALMA requiere un radio de ruido revisado. Los valores numéricos estándar no son una estimación de ruido medido.","PALMA requires a reviewed noise radius. Standard numerical values are not a measured noise estimate."):"");}
    /// <summary>
    /// Uses exact equality, so any change in min, max, bin count, spacing or axis mode counts as a
    /// new grid.
    /// </summary>
    static bool GeometryChanged(AnalysisSettings a,AnalysisSettings b)=>a.MinimumDiffusion!=b.MinimumDiffusion||a.MaximumDiffusion!=b.MaximumDiffusion||a.GridSize!=b.GridSize||a.GridSpacing!=b.GridSpacing||a.InversionAxisMode!=b.InversionAxisMode;
}
