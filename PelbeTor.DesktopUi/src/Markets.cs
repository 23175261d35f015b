using PelbeTor.Core;using PelbeTor.DesktopServices;using Microsoft.Win32;using System;using System.Diagnostics;using System.Globalization;using System.IO;using System.IO.Compression;using System.Linq;using System.Text;using System.Text.Json;using System.Threading.Tasks;using System.Windows;using System.Windows.Controls;using System.Windows.Data;using System.Windows.Input;using System.Windows.Media;using System.Windows.Threading;
namespace PelbeTor.DesktopUi;
public sealed partial class ScientificWorkbenchWindow:Window{
#if WORKBENCH_UNIFIED_PROCEDURE // Another version's procedure-uncertainty run, called by nothing; it needs an API no piece defines (ProcedureUncertainty.EvaluateAsync, Scores/Picks, set, SignalLabel, CandidateDisplay ...).
	async Task RunUnified(){var signal=ProcedureSignal();var candidates=SelectedConfigurations();
 // When the acquisition's noise model hashes differently from the window's current one, adopt the
 // acquisition's model and re-snapshot, so the request and the stored signal share the same noise.
 var noise=this.signal?.NoiseModel??this.signal?.ObservationModel?.Noise;var acquisitionNoise=signal.NoiseModel;if(acquisitionNoise is not null&&ScientificReliability.Hash(noise)!=ScientificReliability.Hash(acquisitionNoise)){SetObservationNoiseModel(acquisitionNoise);signal=this.signal!.Snapshot();}var request=new ProcedureUncertaintyRequest{Signal=signal,Candidates=candidates,Mode=uncertaintyProcedureMode.SelectedItem is ComboBoxItem mode?mode.Tag as string??"fixed-recipe":"fixed-recipe",Samples=Integer("uncProcedureSamples"),Seed=Integer("uncProcedureSeed"),
SourceRevision=acquisitionFingerprint,Evidence=fields["uncProcedureEvidence"].Text.Trim(),FrozenPreprocessingReviewed=uncertaintyFrozenReviewed.IsChecked==true};
// If any score is unfinished, the whole run is rejected rather than published in part. An empty
// interval list marks the result NOT ESTIMABLE. Picks are kept only if they match a finished
// score, and nothing is published unless at least one pick survives.
InvalidatePendingReview();lastResult=null;procedureUncertaintyOutput.Text="";ProcedureUncertaintyResult? published=null;await Run(async ct=>{var result=await ProcedureUncertainty.EvaluateAsync(request,ct);var scores=result.Scores.Where(finished).ToArray();if(scores.Length!=result.Scores.Length)throw new InvalidOperationException(L("La revisión terminó en un estado intermedio y no se publica.","Review ended at an interim state and was not published."));if(scores.Length==0)throw new InvalidOperationException(L("Ningún candidato se completó dentro de los límites de datos y religación.","No candidate completed within data and refit limits."));var intervals=result.Intervals;var finalResult=result with{Scores=scores,Intervals=intervals,RepeatedAnalysis=intervals.Length==0?L("NO ESTIMABLE: faltaron ejecuciones completas o válidas.","NOT ESTIMABLE: complete valid runs were unavailable."):null};var picks=result.Picks.Where(pick=>scores.Any(score=>Matches(score.Configuration,pick))).ToArray();if(picks.Length>0)published=ProcedureUncertainty.WithPicks(finalResult,picks);
// The record stores the unfiltered result and is written even when nothing gets published.
InvalidatePendingReview();set.SelectedStore.RecordUncertaintyAnalysis(SignalLabel(),new ProcedureUncertaintyRunRecord{Request=request,Result=result});
// This branch runs when the selected cached signal is no longer this window's signal. picks[0] is
// reachable only when published is non-null, which requires at least one pick. If no score matches
// that pick, the first score is shown instead.
if(!ReferenceEquals(set.SelectedCached,this.signal)){if(published is null){lastResult=null;procedureUncertaintyOutput.Text=L("NO ESTIMABLE: finalice la adquisición antes de publicar.","NOT ESTIMABLE: complete acquisition before publishing.");status.Text=L("Evidencia NO ESTIMABLE. Finalice la adquisición para reproducir exactamente.","NOT ESTIMABLE evidence. Complete acquisition to reproduce exactly.");return;}lastResult=published;comparison.ItemsSource=published.Scores.Where(score=>Matches(score.Configuration,picks[0])).FirstOrDefault() is {} s?[s]:new[]{new CandidateDisplay(published.Scores[0])};
procedureUncertaintyOutput.Text=ProcedureUncertainty.Describe(published);RecordScientificReview("revision-snapshot",published);RenderPreprocessedResult();return;}
if(published is null){lastResult=null;procedureUncertaintyOutput.Text=@"NO ESTIMABLE: ninguna corrida quedó dentro de los datos y el refit congelado.";status.Text=@"Evidencia NO ESTIMABLE. Los resultados originales no cambian.";return;}
// The same rule applies here: a non-null published guarantees picks is non-empty.
comparison.ItemsSource=published.Scores.Where(score=>Matches(score.Configuration,picks[0])).FirstOrDefault() is {} selected?[selected]:new[]{new CandidateDisplay(published.Scores[0])};procedureUncertaintyOutput.Text=ProcedureUncertainty.Describe(published);RecordScientificReview("revision-snapshot",published);RenderPreprocessedResult();});
// published is assigned inside the Run callback, so this check sees the value that callback left.
if(published is not null&&published.Intervals is {Length:0})status.Text=L("Revisión ejecutada; intervalo NO ESTIMABLE. Lea ruido, evidencia, decisiones congeladas y fallos. Los resultados originales no cambian.","Review executed; interval NOT ESTIMABLE. Read noise, evidence, frozen decisions and failures. Original results are unchanged.");}
#endif
}
public sealed class ScientificWorkflowDistributionPlot:FrameworkElement{
ScientificWorkflowMethod[] methods=Array.Empty<ScientificWorkflowMethod>();
public void Set(ScientificWorkflowFacts? facts){methods=facts?.Methods.Where(m=>m.Distribution is not null).ToArray()??Array.Empty<ScientificWorkflowMethod>();Visibility=methods.Length==0?Visibility.Collapsed:Visibility.Visible;InvalidateVisual();}
protected override void OnRender(DrawingContext dc){base.OnRender(dc);if(methods.Length==0||ActualWidth<150||ActualHeight<120)return;
var ink=TryFindResource("InkBrush") as Brush??Brushes.DarkSlateGray;var panel=TryFindResource("PanelBrush") as Brush??Brushes.White;var line=TryFindResource("LineBrush") as Brush??Brushes.LightGray;
// A panel whose RGB sum is under 300 counts as dark and gets the lighter palette. Colours repeat
// every six methods.
string[] palette=panel is SolidColorBrush solid&&solid.Color.R+solid.Color.G+solid.Color.B<300?new[]{"#80B5FF","#FFB459","#5FD9D1","#FFA5DB","#C3ADFF","#B6DB75"}:new[]{"#3157B7","#A84900","#007D74","#B11178","#7343AF","#597E16"};
bool es=UiText.Language=="es";
// Null or non-positive centers cannot be placed on a log axis, so they are dropped. For example, a
// center of 100 plots at 2. Points are sorted so each curve runs left to right.
var series=methods.Select(m=>{var distribution=m.Distribution!;var centers=distribution.Centers;var weights=distribution.GetIntegratedWeights();return centers.Select((c,i)=>(Position:c is > 0?Math.Log10(c.Value):double.NaN,Weight:weights[i])).Where(p=>double.IsFinite(p.Position)&&double.IsFinite(p.Weight)).OrderBy(p=>p.Position).ToArray();}).ToArray();
var points=series.SelectMany(p=>p).ToArray();if(points.Length<2)return;
// A zero span or a non-positive peak would divide by zero in X or Y.
var min=points.Min(p=>p.Position);var max=points.Max(p=>p.Position);var height=points.Max(p=>p.Weight);if(max<=min||height<=0)return;
// The margins are 62 on the left, 43 on top, 21 on the right and 41 at the bottom. The minimum
// sizes keep the area positive.
var area=new Rect(62,43,Math.Max(20,ActualWidth-83),Math.Max(25,ActualHeight-84));
dc.DrawRectangle(panel,new Pen(line,1),area);
Text(es?"Distribuciones de la revisión · amplitud integrada por bin (NO densidad)":"Review distributions · integrated amplitude per bin (NOT density)",0,2,12);
// Four gridlines mark 0, 1/3, 2/3 and the full peak weight.
for(int i=0;i<4;i++){var y=area.Bottom-area.Height*i/3;dc.DrawLine(new Pen(line,0.7),new Point(area.Left,y),new Point(area.Right,y));Text((height*i/3).ToString("G3",UiText.Culture),0,y-6,11);}
// Ticks are back-transformed from log10. For example, a span from 1 to 3 gives labels 10, 31.6,
// 100, 316 and 1000.
for(int i=0;i<5;i++){var value=min+(max-min)*i/4;Text(Math.Pow(10,value).ToString("G4",UiText.Culture),X(value)-17,area.Bottom+4,11);}
dc.PushClip(new RectangleGeometry(area));
// series[i] lines up with methods[i] because both come from the same ordered array. Any status
// other than "converged" draws a dashed curve.
for(int i=0;i<methods.Length;i++){var pen=new Pen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(palette[i%palette.Length])),1.6);if(methods[i].Convergence!="converged")pen.DashStyle=DashStyles.Dash;var curve=series[i];for(int j=1;j<curve.Length;j++)dc.DrawLine(pen,new Point(X(curve[j-1].Position),Y(curve[j-1].Weight)),new Point(X(curve[j].Position),Y(curve[j].Weight)));}
dc.Pop();
// Legend spacing is estimated at 6.1 units per character, with at least 95 per entry.
double left=0;for(int i=0;i<methods.Length;i++){var brush=new SolidColorBrush((Color)ColorConverter.ConvertFromString(palette[i%palette.Length]));var label=methods[i].Method+(methods[i].Convergence!="converged"?es?" · revisar":" · review":"");Text(label,left,22,10,brush);left+=Math.Max(95,label.Length*6.1);}
// The axis caption uses only the first method's quantity and unit.
var first=methods[0].Distribution!;Text(first.Quantity+" / ["+first.AxisUnit+"] · log10 · "+(es?"pesos conservados, sin normalizar":"retained weights, not normalized"),area.Left,ActualHeight-16,10);
void Text(string value,double x,double y,double size=11,Brush? brush=null)=>dc.DrawText(new FormattedText(value,UiText.Culture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),size,brush??ink,VisualTreeHelper.GetDpi(this).PixelsPerDip),new Point(x,y));
double X(double v)=>area.Left+(v-min)/(max-min)*area.Width;
double Y(double v)=>area.Bottom-v/height*area.Height;}
}
