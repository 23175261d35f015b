/*
 * Two WPF elements draw diagnostic plots for a neural DOSY request directly in their render pass.
 * The first draws a heat map of per-bin values over chemical shift and log-scaled measured
 * diffusion, and always labels the result as research output that did not pass validation. The
 * second plots one spectral column's signed intensities against b, scaled so the smallest-b point
 * sits at 1. Each element keeps its data in fields filled by Set, which calls InvalidateVisual so
 * WPF renders again. Nothing at all is drawn below a minimum size.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using PelbeTor.Core;
namespace PelbeTor.DesktopUi;
public sealed class NeuralDosyDirectPlot:FrameworkElement{
 private NeuralDosyDirectRevision? revision;private bool corrected;private bool physical;
 /// <summary>
 /// physical is forced to false when the revision has no PhysicalRefinement, so Draw can
 /// dereference it with ! whenever physical is true.
 /// </summary>
 public void Set(NeuralDosyDirectRevision value,bool useCorrection,bool usePhysical){revision=value;corrected=useCorrection;physical=usePhysical&&value.PhysicalRefinement is not null;InvalidateVisual();}
 /// <summary>
 /// Export is handed Draw itself, so the PNG comes from the same drawing code as the screen.
 /// </summary>
 public void ExportPng(string path,PngExportOptions options,bool overwrite=false)=>PngPlotExporter.Export(path,this,options,Draw,overwrite);
 protected override void OnRender(DrawingContext dc){base.OnRender(dc);Draw(dc);}
 /// <summary>
 /// This is a 256-step ramp from white at index 0 to RGB (20,85,180) at index 255. The brushes are
 /// frozen so every render can share them.
 /// </summary>
 private static readonly Brush[] palette=Enumerable.Range(0,256).Select(i=>{double u=i/255d;var b=new SolidColorBrush(Color.FromRgb((byte)(255-235*u),(byte)(255-170*u),(byte)(255-75*u)));b.Freeze();return(Brush)b;}).ToArray();
 /// <summary>
 /// Below 240×110 the method returns before painting even the background. Compact mode (height
 /// under 240) shrinks the margins and later halves the tick count.
 /// </summary>
 private void Draw(DrawingContext dc){double w=ActualWidth,h=ActualHeight;if(w<240||h<110)return;dc.DrawRectangle(Brushes.White,null,new Rect(0,0,w,h));if(revision is null)return;var q=revision.Input;var measured=physical?revision.PhysicalRefinement!.MeasuredDSi:revision.Output.MeasuredDSi;var values=physical?revision.PhysicalRefinement!.Weights:revision.Output.Mean;bool compact=h<240;var rect=new Rect(compact?80:90,compact?55:72,w-(compact?103:115),h-(compact?104:142));var font=new Typeface("Segoe UI");
 // Text positions are clamped so labels stay inside the control. When a width is given, the text
 // is cut to one line with an ellipsis.
 void Text(string text,double tx,double tyy,double size=12,double? width=null){var ft=new FormattedText(text,UiText.Culture,FlowDirection.LeftToRight,font,size,Brushes.DarkSlateGray,VisualTreeHelper.GetDpi(this).PixelsPerDip);if(width is {} availableWidth){ft.MaxTextWidth=Math.Max(1,availableWidth);ft.MaxLineCount=1;ft.Trimming=TextTrimming.CharacterEllipsis;}dc.DrawText(ft,new Point(Math.Clamp(tx,0,Math.Max(0,w-ft.WidthIncludingTrailingWhitespace-2)),Math.Clamp(tyy,0,Math.Max(0,h-ft.Height))));}
 Text(q.Method+" B23"+(physical?" + "+(UiText.Language=="es"?"físico":"physical"):"")+" · "+q.SourceLabel,12,10,17,w-24);Text(UiText.Language=="es"?"INVESTIGACIÓN · validación no superada · sin componentes aceptados ni Mn/Mw/PDI":"RESEARCH · validation did not pass · no accepted components or Mn/Mw/PDI",12,38,12,w-24);
 // The y axis is log10 of measured D, with ymin at the top of the frame. vmax falls back to 1 when
 // the maximum is zero, negative or NaN, so the colour scale never divides by zero.
 var lo=measured.Select(Math.Log10).ToArray();var yEdges=NeuralDosyDiagnostics.CellEdges(lo);double ymin=lo[0],ys=lo[^1]-ymin;double vmax=values.SelectMany(x=>x).Max();if(!(vmax>0))vmax=1;
 // ppmMax holds the lowest left bin edge and ppmMin the highest right edge. ps is the full
 // positive span between them.
 double ppmMax=q.Ppm.Select((p,j)=>p-q.WidthPpm[j]/2).Min(),ppmMin=q.Ppm.Select((p,j)=>p+q.WidthPpm[j]/2).Max(),ps=ppmMin-ppmMax;
 // The colour index is 255·√(v/vmax), so a ratio of 0.25 gives index 127. Index 0 is skipped
 // because it matches the white background. Shift runs from ppmMin at the left. For example, with
 // a span of 0–10 ppm, a bin at 8 ppm and width 1 covers 15%–25% of the width. The clip keeps
 // cells inside the frame.
 dc.PushClip(new RectangleGeometry(rect));for(int p=0;p<q.Ppm.Length;p++)for(int j=0;j<measured.Length;j++){double u=Math.Clamp(values[p][j]/vmax,0,1);int i=(int)(255*Math.Sqrt(u));if(i==0)continue;double x=rect.Left+rect.Width*(ppmMin-q.Ppm[p]-q.WidthPpm[p]/2)/ps,y=rect.Top+rect.Height*(yEdges[j]-ymin)/ys;dc.DrawRectangle(palette[i],null,new Rect(x,y,rect.Width*q.WidthPpm[p]/ps,rect.Height*(yEdges[j+1]-yEdges[j])/ys));}dc.Pop();
 // Correction only rescales the D tick labels, which are multiplied by 1e9 into 10⁻⁹ m²/s units;
 // the cell positions stay the same. Grid lines are drawn only between the outer ticks.
 double r=corrected?q.ReferenceFactor*q.TemperatureFactor:1;dc.DrawRectangle(null,new Pen(Brushes.SlateGray,.7),rect);int ticks=compact?2:4;for(int t=0;t<=ticks;t++){double yy=rect.Top+rect.Height*t/ticks,xx=rect.Left+rect.Width*t/ticks;if(t>0&&t<ticks){dc.DrawLine(new Pen(Brushes.LightSlateGray,.25),new Point(rect.Left,yy),new Point(rect.Right,yy));dc.DrawLine(new Pen(Brushes.LightSlateGray,.25),new Point(xx,rect.Top),new Point(xx,rect.Bottom));}Text((Math.Pow(10,ymin+ys*t/ticks)*r*1e9).ToString("G4",UiText.Culture),8,yy-7,compact?10:12);Text((ppmMin-ps*t/ticks).ToString("G4",UiText.Culture),xx-13,rect.Bottom+(compact?3:7),compact?10:12);}
 Text((corrected?"D corr.":UiText.Language=="es"?"D medida":"D measured")+" · 10⁻⁹ m²/s · log₁₀",10,h-31,11,w*.55);Text("δ / ppm",rect.Left+rect.Width*.65,rect.Bottom+(compact?17:30));Text(physical?UiText.Language=="es"?"Color √ amplitud condicional · 23 adquisiciones originales":"Colour √ conditional amplitude · 23 original acquisitions":UiText.Language=="es"?"Color √ perfil por bin · no amplitud integrada ni fracción molecular":"Colour √ per-bin profile · not integrated amplitude or molecular fraction",12,h-15,10,w-24);}
}
public sealed class NeuralDosySignedInputPlot:FrameworkElement{
 private NeuralDosyRequest? input;private int column;
 public void Set(NeuralDosyRequest q,int c){input=q;column=c;InvalidateVisual();}
 /// <summary>
 /// Every value is divided by the column's value at the smallest b, so that point plots at 1. The
 /// range always includes 0 and 1 and is padded by 7% of the span, with a minimum of 0.03. Values
 /// from −0.2 to 1 give a pad of 0.084.
 /// </summary>
 protected override void OnRender(DrawingContext dc){base.OnRender(dc);double w=ActualWidth,h=ActualHeight;if(w<240||h<90)return;dc.DrawRectangle(Brushes.White,null,new Rect(0,0,w,h));if(input is null)return;var q=input;double anchor=q.SignedSpectra[Array.IndexOf(q.BSi,q.BSi.Min())][column];double[] y=q.SignedSpectra.Select(r=>r[column]/anchor).ToArray();double ymin=Math.Min(0,y.Min()),ymax=Math.Max(1,y.Max());double pad=Math.Max(.03,(ymax-ymin)*.07);ymin-=pad;ymax+=pad;bool compact=h<140;double bmin=q.BSi.Min(),bspan=q.BSi.Max()-bmin;var rect=new Rect(compact?64:72,compact?16:20,w-(compact?88:96),h-(compact?52:70));var font=new Typeface("Segoe UI");Point P(int i)=>new(rect.Left+rect.Width*(q.BSi[i]-bmin)/bspan,rect.Bottom-rect.Height*(y[i]-ymin)/(ymax-ymin));
 // Points are joined in ascending b order whatever their stored order. Negative values are filled
 // orange-red.
 var y0=rect.Bottom-rect.Height*(-ymin)/(ymax-ymin);dc.DrawLine(new Pen(Brushes.SlateGray,.7),new Point(rect.Left,y0),new Point(rect.Right,y0));dc.DrawRectangle(null,new Pen(Brushes.LightSlateGray,.5),rect);var order=Enumerable.Range(0,q.BSi.Length).OrderBy(i=>q.BSi[i]).ToArray();var line=new Pen(Brushes.SteelBlue,1.2);for(int i=1;i<order.Length;i++)dc.DrawLine(line,P(order[i-1]),P(order[i]));foreach(int i in order)dc.DrawEllipse(y[i]<0?Brushes.OrangeRed:Brushes.White,line,P(i),3.4,3.4);
 void Text(string t,double x,double yy){var ft=new FormattedText(t,UiText.Culture,FlowDirection.LeftToRight,font,11,Brushes.DarkSlateGray,VisualTreeHelper.GetDpi(this).PixelsPerDip);dc.DrawText(ft,new Point(Math.Clamp(x,0,Math.Max(0,w-ft.Width)),yy));}
 // The b labels are divided by 1e6 to match the s·mm⁻² caption.
 int ticks=compact?2:4;for(int i=0;i<=ticks;i++){Text((ymax-(ymax-ymin)*i/ticks).ToString("G4",UiText.Culture),7,rect.Top+rect.Height*i/ticks-6);Text(((bmin+bspan*i/ticks)/1e6).ToString("G4",UiText.Culture),rect.Left+rect.Width*i/ticks-15,rect.Bottom+(compact?4:7));}
 Text("I(b) / I(bmin)",6,2);Text("b / s·mm⁻²",rect.Left+rect.Width/2-28,h-19);}
}
