/*
 * Lets the user give a ramp's two weighings in mg (solute, then solute plus solvent) or type the
 * concentration ratio directly. It turns either input into a ConcentrationPreparation stored on
 * MassSettings. The editor starts from a proposal built from the study and settings, and falls
 * back to what the first experiment's title yields. Every edit re-reads the boxes, refreshes the
 * summary and raises Changed. Nothing reaches the target settings until Apply runs.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;

namespace PelbeTor.Prime.App;
internal sealed class WeighingsEditor:StackPanel{readonly TextBox solute=new(),total=new(),direct=new();readonly CheckBox useDirect=new(){Content="Introducir C directamente (mg/mg)"};
 readonly TextBlock calculated=StudioUi.Text(""),source=StudioUi.Text("",11);readonly MassSettings initial;readonly ConcentrationPreparation provenance;public event Action? Changed;
 internal TextBox SoluteBox=>solute;internal TextBox TotalBox=>total;internal string Summary=>calculated.Text;
 /// <summary>
 /// provenance is the baseline that ReadValues clones and compares against. Its Origin also picks
 /// the explanatory text under the summary.
 /// </summary>
 public WeighingsEditor(PrimeStudy study,MassSettings settings){initial=ConcentrationPreparation.Propose(study,settings);provenance=initial.Weighings??ConcentrationPreparation.ReadFirstTitle(study);
  Children.Add(StudioUi.Text("Pesadas de esta rampa",15,true));Children.Add(StudioUi.Text("1 · Soluto (mg)",12));Children.Add(solute);
  Children.Add(StudioUi.Text("2 · Soluto + disolvente (mg)",12));Children.Add(total);solute.Text=N(initial.Weighings?.SoluteMg);total.Text=N(initial.Weighings?.TotalMg);
  // Direct mode starts checked only when a positive ratio exists and the proposal either has no
  // weighings or has weighings already marked "manual-ratio". A ratio backed by real weighings
  // therefore opens in mass mode.
  direct.Text=initial.ConcentrationMassRatio>0?N(initial.ConcentrationMassRatio):"";useDirect.IsChecked=initial.ConcentrationMassRatio>0&&(initial.Weighings==null||initial.Weighings.Origin=="manual-ratio");
  Children.Add(calculated);Children.Add(source);Children.Add(new Expander{Header="Concentración directa / datos históricos",Content=new StackPanel{Children={useDirect,direct}}});
  if(provenance.OriginalTitle.Length>0){var t=new TextBlock{Text=provenance.OriginalTitle,TextWrapping=TextWrapping.Wrap,FontSize=12};DesktopUi.DesktopUiLocalization.SetSkip(t,true);Children.Add(new Expander{Header=UiText.F($"Ver title original · exp. {provenance.SourceExperiment}"),Content=t});}
  foreach(var box in new[]{solute,total,direct}){box.TextChanged+=(_,_)=>{Refresh();Changed?.Invoke();};}useDirect.Checked+=(_,_)=>{Refresh();Changed?.Invoke();};useDirect.Unchecked+=(_,_)=>{Refresh();Changed?.Invoke();};Refresh();}
 /// <summary>
 /// Number accepts a comma or a dot as decimal mark, so "1,5" parses as 1.5. NaN, infinity and
 /// unparsable text all give null. N shows null as an empty box.
 /// </summary>
 static string N(double? n)=>n?.ToString("G12",CultureInfo.InvariantCulture)??"";static double? Number(string? text)=>double.TryParse(text?.Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out var n)&&double.IsFinite(n)?n:null;
 void Refresh(){var direct=useDirect.IsChecked==true;solute.IsEnabled=total.IsEnabled=!direct;this.direct.IsEnabled=direct;var v=ReadValues();
  calculated.Text=direct?"C directa · mg/mg. No se reconstruyen pesadas a partir de C.":v.Ratio is not {} c?"Sin C calculada. Introduzca dos masas positivas; el total debe superar al soluto. Sólo se exige para el modelo de concentración.":$"Disolvente: {v.SolventMg:G8} mg\nC = soluto / (total − soluto) = {c:G8} mg/mg";
  source.Text=direct?UiText.T("Concentración introducida directamente o recuperada del resultado histórico."):$"{UiText.F($"Title del primer experimento de la rampa: {provenance.SourceExperiment?.ToString()??"—"}. ")}{UiText.T(provenance.Origin=="missing"?"No contiene dos pesadas inequívocas con unidades mg/g; no se toman de otros experimentos.":v.Origin=="manual"?"Cantidades editadas; title original conservado.":"Primera masa = soluto; segunda = soluto + disolvente. Revise las cantidades.")}";}
 /// <summary>
 /// Works on a clone, so provenance itself is never changed and stays the reference for later
 /// comparisons.
 /// </summary>
 ConcentrationPreparation ReadValues(){var value=PrimeJson.Clone(provenance);value.SoluteMg=Number(solute.Text);value.TotalMg=Number(total.Text);
  // Origin becomes "manual" only when a parsed mass differs from provenance, so retyping the same
  // number keeps the original origin.
  if(useDirect.IsChecked==true){value.SoluteMg=value.TotalMg=null;value.Origin="manual-ratio";}else if(value.SoluteMg!=provenance.SoluteMg||value.TotalMg!=provenance.TotalMg)value.Origin="manual";return value;}
 /// <summary>
 /// The ratio comes from the direct box in direct mode, otherwise from the parsed weighings. A
 /// missing or non-positive ratio blocks only the "empirical" model; other models store it as 0.
 /// Require runs last and can still reject the result.
 /// </summary>
 public void Apply(MassSettings target){var v=ReadValues();var r=useDirect.IsChecked==true?Number(direct.Text):v.Ratio;if(target.Model=="empirical"&&!(r is > 0))throw new InvalidOperationException("Complete las pesadas: 1) soluto en mg; 2) soluto + disolvente en mg, mayor que la primera. Si conoce C, puede introducirla directamente en la opción avanzada. No es necesaria para D, PS o PPG.");target.Weighings=v;target.ConcentrationMassRatio=r is > 0 ? r.Value : 0;ConcentrationPreparation.Require(target,null);}
}
/// <summary>
/// Value has a public setter so the caller can read back whatever the window ends up holding.
/// </summary>
public sealed class ReviewWindow<T>:PrimeWindow{public T Value {get; set;}
 public ReviewWindow(Window owner,string title,T value){Owner=owner;Title=title;Value=value;Width=1050;Height=730;MinWidth=800;MinHeight=580;WindowStartupLocation=WindowStartupLocation.CenterOwner;}
}
