using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using PelbeTor.Core;
namespace PelbeTor.DesktopUi;
public sealed class SequenceMatrixPlot:FrameworkElement{
 public double[][]? Values{get;set;} public double[]? XAxis{get;set;} public double[]? YAxis{get;set;} public string Caption{get;set;}="";
 public bool Signed{get;set;}
 protected override void OnRender(DrawingContext dc){
  base.OnRender(dc);
  var ink=TryFindResource("InkBrush") as Brush ?? Brushes.Navy;
  var background=TryFindResource("PanelBrush") as Brush ?? Brushes.White;
  dc.DrawRectangle(background,null,new Rect(RenderSize));
  void Text(string text,double x,double y){dc.DrawText(new FormattedText(text,UiText.Culture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),12,ink,VisualTreeHelper.GetDpi(this).PixelsPerDip),new Point(x,y));}
  Text(Caption,18,10);
  var values=Values;
  // Only the first row's length sets the column count, so all rows are assumed to be at least that
  // long.
  if (values is null || values.Length==0 || values[0].Length==0) return;
  int columns=values[0].Length, rows=values.Length;
  // Peak is the largest absolute value, so a zero matrix shades every cell with magnitude 0.
  double peak=values.SelectMany(r=>r).Select(Math.Abs).Max();
  double width=Math.Max(1,ActualWidth-105), height=Math.Max(1,ActualHeight-75);
  for(int row=0;row<rows;row++) for(int column=0;column<columns;column++){
    // The square root brightens weak cells: a cell at 25% of the peak is shaded at 50% intensity.
    double value=values[row][column];double magnitude=peak>0?Math.Sqrt(Math.Abs(value)/peak):0;
    // Negative cells are tinted red only in signed mode; otherwise every cell uses the blue ramp
    // by magnitude.
    var color=value<0&&Signed?Color.FromRgb(239,(byte)(245-160*magnitude),(byte)(247-200*magnitude)):Color.FromRgb((byte)(245-215*magnitude),(byte)(247-130*magnitude),247);
    // The extra 0.1 px overlap hides hairline seams between neighbouring cells.
    dc.DrawRectangle(new SolidColorBrush(color),null,new Rect(75+column*width/columns,34+row*height/rows,width/columns+.1,height/rows+.1));
  }
  dc.DrawRectangle(null,new Pen(ink,.5),new Rect(75,34,width,height));
  // Five ticks sit at 0, 1/4, 1/2, 3/4 and the end index; axis values are used only when their
  // length matches the matrix, otherwise the raw index is shown.
  for(int tick=0;tick<=4;tick++){int column=tick*(columns-1)/4,row=tick*(rows-1)/4;var xValues=XAxis;var yValues=YAxis;Text(((xValues?.Length==columns?xValues[column]:(double)column).ToString("G4",UiText.Culture)),65+(column+.5)*width/columns,height+40);Text(((yValues?.Length==rows?yValues[row]:(double)row).ToString("G4",UiText.Culture)),5,28+(row+.5)*height/rows);}
 }
}
/// <summary>Pure geometry for the coordinated mixed-resolution DOSY axis.</summary>
public sealed record SideProjectionVisual(Rect Bounds,double Origin,double CurveWidth,double LabelLeft,bool Signed=false)
{
 /// <summary>
 /// The side panel takes 16% of the viewport, held between 152 and 240 px.
 /// </summary>
 public static double ReservedWidth(double viewportWidth)=>Math.Clamp(viewportWidth*.16,152,240);
 public static SideProjectionVisual Create(Rect map,double viewportWidth,bool signed=false)
 {
  // The curve width never drops below 40 px, so on narrow viewports the curve and labels can
  // extend past the right edge.
  double graphLeft=map.Right+12, right=viewportWidth-8, zero=graphLeft+6;
  // The trajectory axis remains exactly aligned with the displayed reference
  // x coordinate; its endpoints are therefore ±100% rather than plot pixels.
  double curveWidth=Math.Max(40,right-zero-42), labelLeft=zero+curveWidth+8;
  double center = signed ? zero+curveWidth/2 : zero;
  // In signed mode each half-axis spans 100%, so the amplitude is half the curve width.
  double amplitude = signed ? curveWidth/2 : curveWidth;
  return new(new(graphLeft,map.Top,Math.Max(50,right-graphLeft),map.Height),center,amplitude,labelLeft,signed);
 }
 /// <summary>
 /// The tiny floor on maximum avoids division by zero; a density equal to maximum lands exactly
 /// CurveWidth from Origin.
 /// </summary>
 public Point Point(double density,double maximum,double y)=>new(Origin+CurveWidth*density/Math.Max(maximum,1e-300),y);
 public static Brush ReadableSeries(Brush original,bool dark){return dark&&original is SolidColorBrush brush?brush.Color==Colors.Teal?new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5FD9D1")):brush.Color==Colors.DarkOrange?new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFB459")):brush.Color==Colors.MediumVioletRed?new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFA5DB")):brush.Color==Colors.RoyalBlue?new SolidColorBrush((Color)ColorConverter.ConvertFromString("#80B5FF")):brush.Color==Colors.OliveDrab?new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B6DB75")):brush.Color==Colors.DarkViolet?new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C3ADFF")):original:original;}
 public static double[] CurveAxis(double[] axis,DosyProjectionModel model,double logMinimum,double logMaximum)
 {
  // The continuous probe grid is the WYSIWYG density evaluation set; the
  // observed-column axis and the joint peak are retained by Maximum().
  var probes=Enumerable.Range(0,513).Select(i=>Math.Pow(10,logMinimum+(logMaximum-logMinimum)*i/512));
  var shapeStationaries=model.Bands.SelectMany(b=>b.IsMixture
   ? (b.BasisComponents??Array.Empty<DosyProjectionGaussianBasis>()).SelectMany(g=>Enumerable.Range(-24,49).Select(i=>Math.Pow(10,g.LogCenter+i*g.SigmaLog/6))).Append(b.Center)
   : b.IsCensoredContinuous
    ? (b.CensoredShape is {} shape ? (IEnumerable<double>)new[]{shape.EndpointLog,shape.HalfHeightLog,shape.ValleyLog,Math.BitIncrement(shape.ValleyLog),Math.BitDecrement(shape.ValleyLog)}.Select(v=>Math.Pow(10,v)) : Array.Empty<double>())
   : b.Kind=="gaussian" ? Enumerable.Range(-24,49).Select(i=>Math.Pow(10,b.LogCenter+i*b.SigmaLog/6))
   // A path evaluated for its modal label alone has an observed representative
   // q*, not a full probability profile over the default common support axis.
   // Keep its curve local to q* instead of widening the shared visual scale.
   : new[]{b.Center});
  // Non-positive or non-finite q are filtered after concatenation because the shape points come
  // from Math.Pow of model values.
  return axis.Where(q=>double.IsFinite(q)&&q>0).Concat(probes).Concat(shapeStationaries).Where(q=>double.IsFinite(q)&&q>0).Distinct().ToArray();
 }
 /// <summary>One selection's density as a function of real q. Continuous
 /// bands keep their analytic density; otherwise the band's profile is
 /// interpolated linearly in log q between neighbouring points of the model's
 /// Axis, and a q outside that axis gives zero.</summary>
 public static double BandDensity(DosyProjectionModel model,int band,double q)
 {
  // Continuous bands are evaluated in log10 q, not q.
  if(model.Bands[band].IsContinuous) return model.Bands[band].Value(Math.Log10(q));
  var axis=model.Axis;
  for(int k=0;k<axis.Length-1;k++)
  {
   double a=axis[k],b=axis[k+1];
   // Reversed axis order is accepted through Min/Max; equal or non-positive neighbours are skipped
   // because the log ratio would be zero or undefined.
   if(double.IsFinite(a+b)&&a>0&&b>0&&q>=Math.Min(a,b)&&q<=Math.Max(a,b)&&a!=b)
   {double f=Math.Log(q/a)/Math.Log(b/a);return model.Profiles[band][k]*(1-f)+model.Profiles[band][k+1]*f;}
  }
  return 0;
 }
 /// <summary>The selection interval of a resolved mixture band: the left and
 /// right half-height positions of its retained lobe shape.</summary>
 public static (double LowLog,double HighLog) MixtureSelectionLogBounds(DosyProjectionBand band)
 {
  if(!band.IsMixture||band.MixtureShape is not {} lobes)throw new InvalidDataException("A mixture visual selection requires its retained lobe shape.");
  return (lobes.LeftHalfLog,lobes.RightHalfLog);
 }
 /// <summary>One visual selection per retained censored continuous band; it
 /// spans the observed support between its endpoint and its valley.</summary>
 public static (double LowLog,double HighLog) CensoredSelectionLogBounds(DosyProjectionBand band)
 {
  if(!band.IsCensoredContinuous||band.CensoredShape is not {} support)throw new InvalidDataException("Censored support selection requires its observed interval.");
  return (Math.Min(support.EndpointLog,support.ValleyLog),Math.Max(support.EndpointLog,support.ValleyLog));
 }
 public static double Maximum(IEnumerable<double> observed,DosyProjectionModel? model,IEnumerable<double>? curveAxis=null)
 {
  double peak=observed.Select(Math.Abs).DefaultIfEmpty(0).Max();
  if(model is not null)
  {
   peak=Math.Max(peak,model.Fitted.Select(Math.Abs).DefaultIfEmpty(0).Max());
   // Every selectable density is inside the fitted mixture, so its curve peak
   // cannot exceed the summed peak even before this common-scale guard.
   var probes=curveAxis??model.Axis.Concat(model.Bands.Select(b=>b.Center));
   // The scale must hold the summed density of all bands at every probe, not just each band's own
   // peak.
   foreach(double q in probes)peak=Math.Max(peak,Enumerable.Range(0,model.Bands.Length).Sum(k=>BandDensity(model,k,q)));
  }
  // The floor keeps the result positive, so callers dividing by it never divide by zero when every
  // input is zero.
  return Math.Max(peak,1e-280);
 }
 public void DrawGrid(DrawingContext dc,Brush grid,Brush baseline){
  foreach(double e in Signed?new[]{-1d,0,1}:new[]{0d,.5,1})dc.DrawLine(new Pen(e==0?baseline:grid,e==0?.7:.5){DashStyle=e==0?DashStyles.Solid:DashStyles.Dot},new Point(Origin+e*CurveWidth,Bounds.Top),new Point(Origin+e*CurveWidth,Bounds.Bottom));
 }
 /// <summary>Symmetric projections use fixed −100/0/+100 ticks; the right
 /// half-axis remains the invariant 0–100%, so densities are NOT centred.</summary>
 public void DrawAxis(DrawingContext dc,string language,Brush ink,double pixelsPerDip=1)
 {
  var culture=CultureInfo.GetCultureInfo(language=="es"?"es-ES":"en-GB");
  void Draw(string text,double x,double y,double size,double? width=null){var t=new FormattedText(text,culture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),size,ink,pixelsPerDip);if(width is {} w)t.MaxTextWidth=w;dc.DrawText(t,new Point(x,y));}
  Draw("Σ I / Δlog₁₀ Q",Bounds.Left,Bounds.Top-22,11);
  foreach(double f in Signed?new[]{-1d,0,1}:new[]{0d,.5,1})Draw((100*f).ToString("0",culture),Origin+f*CurveWidth-(f==1?14:4),Bounds.Bottom+7,10);
  Draw(language == "es" ? "Relativa (% del máx. común)" : "Relative (% of common max)",Bounds.Left,Bounds.Bottom+22,9.5,Bounds.Width);
 }
 public void DrawCurve(DrawingContext dc,IEnumerable<Point> samples,Pen pen,Brush? fill=null)
 {
  // Points are ordered by Y because the curve runs vertically along the map's rows; non-finite
  // points are dropped before ordering.
  var points=samples.Where(p=>double.IsFinite(p.X+p.Y)).OrderBy(p=>p.Y).ToArray();
  // A point closer than 0.35 px to Origin counts as absent; each run of present
  // points, starting one point early, is stroked and optionally filled back to
  // Origin.
  void Segment(int first,int last)
  {
   if(last<=first)return;
   var curve=new StreamGeometry();using(var context=curve.Open()){context.BeginFigure(points[first],false,false);for(int i=first+1;i<=last;i++)context.LineTo(points[i],true,false);}curve.Freeze();
   if(fill is not null){
    var outline=new StreamGeometry();using(var context=outline.Open()){
     context.BeginFigure(new Point(Origin,points[first].Y),true,true);
     for(int i=first;i<=last;i++)context.LineTo(points[i],true,false);
     context.LineTo(new Point(Origin,points[last].Y),true,false);
    }outline.Freeze();dc.DrawGeometry(fill,null,outline);
   }
   dc.DrawGeometry(null,pen,curve);
  }
  if(points.Length<2)return;
  int start=-1;
  // A run starts one point before its first present point so the stroke rises from the baseline;
  // the point that ends a run is included too, so the curve also returns to it.
  for(int i=0;i<points.Length;i++){bool present=Math.Abs(points[i].X-Origin)>=.35;if(present&&start<0)start=Math.Max(0,i-1);if(!present&&start>=0){Segment(start,i);start=-1;}}
  if(start>=0)Segment(start,points.Length-1);
 }
 /// <summary>Bounded, height-scaled geometry for the right labels only. A
 /// perfectly stable ranking keeps the same components in the same slots, and
 /// accepted labels remain collision free inside the Density column.</summary>
 public SideProjectionLabel[] PlaceLabels(IEnumerable<(int Band,string Text,Point Anchor)> source,int selectedBand=-1,double labelHeight=14)
 {
  // Rows are never shorter than 14 px, and a non-finite label height falls
  // back to that row height.
  double height=double.IsFinite(labelHeight)?Math.Max(14,labelHeight):14;int slots=(int)Math.Floor(Bounds.Height/height);
  if(slots<1)return Array.Empty<SideProjectionLabel>();
  // Anchors outside the vertical bounds or within 0.35 px of Origin are dropped, matching the
  // threshold DrawCurve uses for absent points.
  var ordered=source.Where(x=>double.IsFinite(x.Anchor.X+x.Anchor.Y)&&x.Anchor.Y>=Bounds.Top&&x.Anchor.Y<=Bounds.Bottom&&x.Anchor.X-Origin>=.35)
   .OrderByDescending(x=>x.Band==selectedBand).ThenByDescending(x=>x.Anchor.X).ThenBy(x=>x.Band).Take(slots).OrderBy(x=>x.Anchor.Y).ThenBy(x=>x.Band).ToArray();
  if(ordered.Length==0)return Array.Empty<SideProjectionLabel>();
  double step=height;
  double[] tops=ordered.Select(x=>Math.Clamp(x.Anchor.Y-height/2,Bounds.Top,Math.Max(Bounds.Top,Bounds.Bottom-height))).ToArray();
  // Downward pass: each label sits at least one row below the previous one, so sorted rows never
  // overlap.
  for(int row=1;row<tops.Length;row++)tops[row]=Math.Max(tops[row],tops[row-1]+step);
  // If the downward pass overflows the bottom, the last label is pinned to the bottom and earlier
  // labels are pushed up to keep one row between each; with more labels than fit, the first tops
  // can rise above Bounds.Top.
  if(tops[^1]+height>Bounds.Bottom){tops[^1]=Math.Max(Bounds.Top,Bounds.Bottom-height);for(int row=tops.Length-2;row>=0;row--)tops[row]=Math.Min(tops[row],tops[row+1]-step);}
  return ordered.Select((x,i)=>new SideProjectionLabel(x.Band,x.Text,x.Anchor,new Rect(LabelLeft,tops[i],Math.Max(24,Bounds.Right-LabelLeft),height))).ToArray();
 }
}
