/*
 * Shows a dialog that edits a private copy of the analysis settings before a run. The constructor
 * clones the incoming settings and adds one labelled text box per numeric property, choosing which
 * by inversion method, plus a spacing combo box and sometimes an L-curve checkbox. Apply reads the
 * boxes back into a second clone through reflection and checks it with InversionSettings.Validate.
 * Only if that passes does it set Result and close with DialogResult true. Labels are stored as
 * Spanish/English pairs, and RefreshLanguage swaps them at startup and whenever the language
 * selector fires.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Media;
using PelbeTor.Core;
using UiText = PelbeTor.Core.UiText;
namespace PelbeTor.DesktopUi;

// Pre-run editor for the D-grid and inversion settings of the next calculation. It never
// changes signal signs or calibration, and never mutates an existing result.
public sealed class DiffusionGridSettingsWindow : Window
{
    /// <summary>
    /// fields maps a property name to its box, and ReadSettings writes back only those keys, so any
    /// property without a box keeps its cloned value. labels keeps each label block with its
    /// Spanish and English text so RefreshLanguage can retext them in place.
    /// </summary>
    readonly AnalysisSettings original; readonly Dictionary<string,TextBox> fields=new(StringComparer.Ordinal); readonly List<(TextBlock Label,string Es,string En)> labels=new();
    readonly CheckBox curve=new(); readonly ComboBox spacing=new(){ItemsSource=new[]{"log","linear"}}; readonly TextBlock notice=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,14)};
    readonly TextBlock error=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,8)}; readonly Button apply=new(),cancel=new();
    public AnalysisSettings Result{get;private set;}
    public DiffusionGridSettingsWindow(Window owner,AnalysisSettings settings){
        // The settings are cloned so that edits never touch the caller's object; cancelling leaves
        // Result null.
        Owner=owner;original=AnalysisRunner.Clone(settings);Width=650;Height=760;MinWidth=500;MinHeight=460;
        WindowStartupLocation=WindowStartupLocation.CenterOwner;FontFamily=new FontFamily("Segoe UI");FontSize=13;ScientificWorkflowTheme.Set(this,ScientificWorkflowTheme.IsDark(owner));NameScope.SetNameScope(this,new NameScope());
        var root=new DockPanel{Margin=new Thickness(22)};Content=root;var actions=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right};
        DockPanel.SetDock(actions,Dock.Bottom);root.Children.Add(actions);apply.Margin=cancel.Margin=new Thickness(6);
        // Any parse, range or validation exception lands here, and its message is shown while the
        // dialog stays open. Result is assigned only after Validate returns.
        apply.Click+=(_,_)=>{try{var draft=ReadSettings();InversionSettings.Validate(draft);Result=draft;DialogResult=true;}catch(Exception exception){error.Text=exception.Message;}};
        cancel.Click+=(_,_)=>Close();actions.Children.Add(cancel);actions.Children.Add(apply);
        var panel=new StackPanel();root.Children.Add(new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        panel.Children.Add(new DesktopLanguageSelector(this,RefreshLanguage){HorizontalAlignment=HorizontalAlignment.Right});panel.Children.Add(notice);
        Number(nameof(AnalysisSettings.MinimumDiffusion),"D mínima · convención de origen · 10⁻⁹ m²/s","Minimum D · source convention · 10⁻⁹ m²/s");Number(nameof(AnalysisSettings.MaximumDiffusion),"D máxima · convención de origen · 10⁻⁹ m²/s","Maximum D · source convention · 10⁻⁹ m²/s");
        Number(nameof(AnalysisSettings.GridSize),"Número de bins D","Number of D bins");var spacingLabel=new TextBlock{Margin=new Thickness(0,9,0,3)};labels.Add((spacingLabel,"Espaciado de la malla D","D-grid spacing"));panel.Children.Add(spacingLabel);
        // If the stored spacing is neither "log" nor "linear", nothing is selected, and
        // ReadSettings then throws "Choose grid spacing." until the user picks one.
        spacing.SelectedItem=original.GridSpacing;panel.Children.Add(spacing);
        Number(nameof(AnalysisSettings.MaxIterations),"Iteraciones máximas","Maximum iterations");Number(nameof(AnalysisSettings.InversionTolerance),"Tolerancia numérica · no criterio científico","Numerical tolerance · not a scientific criterion");
        // Only fields that the selected inversion actually uses are presented; hidden fields are cloned unchanged.
        var method=original.InversionMethod;
        // The TRAIn path excludes every penalty, sparsity and L-curve field below, so those values
        // pass through unchanged.
        if(InversionSettings.UsesTrain(original)) Number(nameof(AnalysisSettings.TrainTerminationFactor),"TRAIn · termFac (1,02–1,05)","TRAIn · termFac (1.02–1.05)");
        else
        {
            if(InversionSettings.UsesPenalty(method))Number(nameof(AnalysisSettings.RegularizationAlpha),InversionSettings.ParameterName(original),InversionSettings.ParameterName(original));
            if(InversionSettings.UsesOrder(method))Number(nameof(AnalysisSettings.RegularizationOrder),"Orden de diferencias (0/1/2)","Difference order (0/1/2)");
            if(InversionSettings.UsesSparse(method))Number(nameof(AnalysisSettings.SparsePenalty),"Penalización L1","L1 penalty");
            if(method=="lowrank_sparse"||method=="reweighted_lowrank_sparse")Number(nameof(AnalysisSettings.LowRankPenalty),"Penalización de bajo rango","Low-rank penalty");
            if(method=="palma"||method=="omp")Number(nameof(AnalysisSettings.NoiseRadius),"Radio de ruido por curva · requiere revisión","Noise radius per curve · review required");
            if(method=="palma")Number(nameof(AnalysisSettings.EntropyWeight),"Peso de entropía (0, 1]","Entropy weight (0, 1]");
            if(method=="omp")Number(nameof(AnalysisSettings.ApiSparsity),"Máximo de átomos OMP","Maximum OMP atoms");
            if(method=="curvature_reweighted")Number(nameof(AnalysisSettings.OuterIterations),"Iteraciones de reponderación","Reweighting iterations");
            if(InversionSettings.SupportsLcurve(original))
            {
                // The checkbox starts ticked only when AlphaMode is "lcurve". ReadSettings writes
                // AlphaMode back only under this same SupportsLcurve test.
                curve.IsChecked=original.AlphaMode=="lcurve";panel.Children.Add(curve);Number(nameof(AnalysisSettings.AlphaSearchMinimum),"Curva L · λ mínima","L-curve · minimum λ");Number(nameof(AnalysisSettings.AlphaSearchMaximum),"Curva L · λ máxima","L-curve · maximum λ");Number(nameof(AnalysisSettings.AlphaSearchCount),"Curva L · candidatos (5–15)","L-curve · candidates (5–15)");
            }
        }
        panel.Children.Add(error);
        RefreshLanguage();
        // This local function appends a label and a box for one property. Each property may be
        // added only once per dialog, because RegisterName rejects a duplicate name in the scope
        // created for this window.
        void Number(string property,string es,string en){var block=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,9,0,3)};labels.Add((block,es,en));panel.Children.Add(block);
            // The current value is formatted with the invariant culture, so 0.001 appears as
            // "0.001" whatever the system locale is.
            object value=typeof(AnalysisSettings).GetProperty(property).GetValue(original);var box=new TextBox{Text=Convert.ToString(value,CultureInfo.InvariantCulture),Name="GridSetting"+property,MinHeight=30};fields[property]=box;RegisterName(box.Name,box);panel.Children.Add(box);}
    }
    public AnalysisSettings ReadSettings()
    {
        // This starts from a fresh clone, so calling it twice gives independent drafts.
        var result=AnalysisRunner.Clone(original);result.GridSpacing=spacing.SelectedItem as string??throw new ArgumentException("Choose grid spacing.");
        foreach(var(property,box)in fields)
        {
            // A comma is turned into a dot so that "1,5" reads as 1.5. Thousands separators are
            // not supported, so "1,000" becomes 1. Text that does not parse throws a
            // FormatException. Input such as "Infinity" or "NaN" does parse, but the finite check
            // then rejects it.
            var info=typeof(AnalysisSettings).GetProperty(property);double value=double.Parse(box.Text.Trim().Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture);if(!double.IsFinite(value))throw new ArgumentException(property+": finite value required.");
            // Integer properties must be whole numbers: 50 is accepted and 50.5 is rejected. The
            // checked cast makes a value like 3e10 throw an OverflowException rather than wrap
            // around. Every other property is set as a double.
            if(info.PropertyType==typeof(int)){if(value!=Math.Truncate(value))throw new ArgumentException(property+": integer required.");info.SetValue(result,checked((int)value));}else info.SetValue(result,value);
        }
        // A ticked box gives "lcurve" and anything else gives "manual", including an indeterminate
        // state.
        if(InversionSettings.SupportsLcurve(original))result.AlphaMode=curve.IsChecked==true?"lcurve":"manual";return result;
    }
    void RefreshLanguage()
    {
        // Any language other than "es" falls back to English.
        var spanish=UiText.Language=="es";
        // The method name is appended as it is stored, without translation.
        Title=(spanish?"Parámetros de inversión · ":"Inversion settings · ")+original.InversionMethod;
        foreach(var(block,es,en)in labels)block.Text=spanish?es:en;
        apply.Content=spanish?"Aplicar al próximo cálculo":"Apply to next calculation";cancel.Content=spanish?"Cancelar · conservar receta":"Cancel · retain recipe";
        curve.Content=spanish?"Seleccionar λ por curva L · heurística":"Select λ by L-curve · heuristic";
        notice.Text=spanish?"Sólo se muestran parámetros usados por este método. Se conserva el signo de la señal y la calibración. Un radio de ruido estándar no es una medida experimental. Cambiar el borrador requiere calcular una revisión nueva; no modifica mapas ni resultados archivados. Los límites de D usan la convención declarada en la ventana de origen.":
            "Only parameters used by this method are shown. Signal signs and calibration are retained. A standard noise radius is not an experimental measurement. Editing this draft requires calculating a new revision; archived maps and results are unchanged. D bounds use the convention declared in the source window.";
    }
}
