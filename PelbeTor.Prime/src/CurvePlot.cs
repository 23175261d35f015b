/*
 * Draws x–y curves as a WPF element, with axes, tick labels, legends and dashed vertical reference
 * markers, and builds those markers from calibration references. On-screen rendering and PNG
 * export both go through DrawPlot. Only the on-screen pass stores marker positions, which the
 * mouse handler hit-tests for tooltips. DrawPlot fits axis ranges to the finite data and markers
 * and maps values through the local P function, which can apply log10 and reverse the axis. It
 * then draws each curve run by run and records run and flagged-endpoint counts in public
 * properties.
 */
using System; using System.Globalization; using System.IO; using System.Linq; using System.Threading; using System.Windows; using System.Windows.Input; using System.Windows.Media; using PelbeTor.Core; using PelbeTor.DesktopUi;
namespace PelbeTor.Prime.App; public sealed record PlotMarker(string Label, double X, Brush Color, string Details = "");
public sealed class CurvePlot : FrameworkElement {
    public string Title { get; set; } = ""; public string XLabel { get; set; } = ""; public PlotCurve[] Curves { get; set; } = []; public bool LogX { get; set; } public bool ReverseX { get; set; } public bool ShowYTicks { get; set; } = true; public bool ShowSupportBoundaries { get; set; } public PlotMarker[] VerticalMarkers { get; set; } = []; internal (PlotMarker Marker, double X, double Top, double Bottom)[] RenderedMarkers { get; private set; } = [];
    public int RenderedSegmentCount { get; private set; } public int RenderedCensoredEndpoints { get; private set; }
    /// <summary>
    /// A marker is hit when the pointer is within 8 px of its line horizontally and inside the plot
    /// box vertically. Several hits are joined with blank lines, and Details is preferred over
    /// Label when it is non-empty.
    /// </summary>
    public CurvePlot() { MouseMove += (_, e) => { var p=e.GetPosition(this); var hits=RenderedMarkers.Where(m=>Math.Abs(m.X-p.X)<8 && p.Y>=m.Top && p.Y<=m.Bottom).ToArray(); ToolTip=hits.Length==0 ? null : UiText.TranslateDisplay(string.Join("\n\n", hits.Select(m=>m.Marker.Details.Length>0 ? m.Marker.Details : m.Marker.Label))); }; MouseLeave += (_, _) => ToolTip=null; }
    protected override void OnRender(DrawingContext dc) { base.OnRender(dc); DrawPlot(dc, true); }
    /// <summary>
    /// rememberMarkers is false for export, so an export pass leaves the on-screen hit-test
    /// geometry untouched. detailScale raises the sampling density for larger output.
    /// </summary>
    private void DrawPlot(DrawingContext dc, bool rememberMarkers, double detailScale = 1) {
        dc.DrawRectangle(PrimeTheme.Brush("PanelBrush"), null, new Rect(RenderSize)); RenderedSegmentCount=0; RenderedCensoredEndpoints=0; if(rememberMarkers) RenderedMarkers=[];
        var displayMarkers=VerticalMarkers.Where(m=>double.IsFinite(m.X) && (!LogX || m.X>0)).ToArray();
        // Marker legend rows (at most 3, 15 px each) push the plot box down. For example, a height
        // of 240 gives (240-165)/15=5, clamped to 3 rows and plotTop 92. Text is a local function
        // declared below, so the title can be drawn here.
        int visibleMarkerLabels=Math.Min(displayMarkers.Length, Math.Clamp((int)((ActualHeight-165)/15),0,3)); double plotTop=47+visibleMarkerLabels*15; Rect box=new(62,plotTop,Math.Max(10,ActualWidth-86),Math.Max(20,ActualHeight-plotTop-46)); Text(Title,16,8,14,PrimeTheme.Brush("InkBrush"));
        // Points from all curves are pooled only to find axis ranges; on a log axis, x must be
        // positive.
        var data=Curves.SelectMany(c=>c.X.Zip(c.Y,(x,y)=>(x,y))).Where(p=>double.IsFinite(p.x+p.y)&&(!LogX||p.x>0)).ToArray();
        // With too little to scale, only the background and title are drawn.
        if(data.Length<2 && displayMarkers.Length==0) return;
        // The y range always includes 0. With no data it defaults to 0..1, so markers alone still
        // get an axis.
        double t(double x)=>LogX?Math.Log10(x):x; double[] xs=data.Select(p=>t(p.x)).Concat(displayMarkers.Select(m=>t(m.X))).ToArray(); double xmin=xs.Min(),xmax=xs.Max(),ymin=data.Length>0?Math.Min(0,data.Min(p=>p.y)):0,ymax=data.Length>0?data.Max(p=>p.y):1;
        // A single x value is widened. For example, linear x=5 becomes 4.5..5.5, while a log axis
        // gains 0.12 decades per side. The extra 2.5% keeps marker lines and endpoint circles off
        // the frame. The 7% y padding keeps extremes off the border.
        if(xmax<=xmin){xmin-=LogX?.12:Math.Max(.1,Math.Abs(xmin)*.1);xmax+=LogX?.12:Math.Max(.1,Math.Abs(xmax)*.1);} if((displayMarkers.Length>0||ShowSupportBoundaries)){double pad=(xmax-xmin)*.025;xmin-=pad;xmax+=pad;} if(ymax<=ymin)ymax=ymin+1;double pady=(ymax-ymin)*.07;ymin-=pady;ymax+=pady;
        // P takes raw x and applies the log transform itself. This is why callers pass 10^xmin
        // when they hold an already transformed value.
        Point P(double x,double y)=>new(box.Left+(ReverseX?(xmax-t(x))/(xmax-xmin):(t(x)-xmin)/(xmax-xmin))*box.Width,box.Bottom-(y-ymin)/(ymax-ymin)*box.Height);
        void Text(string text,double x,double y,double size=11,Brush? color=null)=>dc.DrawText(new FormattedText(UiText.TranslateDisplay(text),UiText.Culture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),size,color ?? PrimeTheme.Brush("MutedBrush"),VisualTreeHelper.GetDpi(this).PixelsPerDip),new Point(x,y));
        int yticks=Math.Clamp((int)(box.Height/26),1,4), xticks=Math.Clamp((int)(box.Width/85),1,4);
        if(ShowYTicks)for(int i=0;i<=yticks;i++){double y=ymin+(ymax-ymin)*i/yticks;dc.DrawLine(new Pen(PrimeTheme.Brush("GridBrush"),1),new Point(box.Left,P(LogX?Math.Pow(10,xmin):xmin,y).Y),new Point(box.Right,P(LogX?Math.Pow(10,xmin):xmin,y).Y));Text(y.ToString("G3",UiText.Culture),5,box.Bottom-box.Height*i/yticks-6);}
        // Tick values follow ReverseX, so the labels match P's mirrored layout.
        for(int i=0;i<=xticks;i++){double x=ReverseX?xmax-(xmax-xmin)*i/xticks:xmin+(xmax-xmin)*i/xticks;Text((LogX?Math.Pow(10,x):x).ToString("G3",UiText.Culture),box.Left+box.Width*i/xticks-13,box.Bottom+7);}
        dc.DrawRectangle(null,new Pen(PrimeTheme.Brush("FieldBorderBrush"),.8),box);
        // Curves and vertical markers are clipped to the plotting area. Dense trace
        // data are reduced to a min/max envelope per chunk.
        dc.PushClip(new RectangleGeometry(box));
        foreach(var curve in Curves){
            int n=Math.Min(curve.X.Length,curve.Y.Length);
            // Line curves are sampled at about two chunks per pixel, with at least 100. For
            // example, 10000 points on a 400 px box give 10000/800 = step 12. Point curves draw
            // every sample.
            int step=curve.Points ? 1 : Math.Max(1,n/(int)Math.Max(100,box.Width*2*detailScale));
            bool Valid(int i)=>double.IsFinite(curve.X[i]+curve.Y[i])&&(!LogX||curve.X[i]>0);
            int start=0;
            // Invalid samples split the curve into runs. previous is reset per run, so gaps are
            // never bridged by a line.
            while(start<n){
                while(start<n && !Valid(start)) start++;
                if(start>=n) break;
                int end=start;
                while(end<n && Valid(end)) end++;
                Point? previous=null;
                RenderedSegmentCount++;
                for(int chunk=start;chunk<end;chunk+=step){
                    int finish=Math.Min(end,chunk+step);
                    int min=chunk,max=chunk;
                    for(int j=chunk;j<finish;j++){
                        if(curve.Y[j]<curve.Y[min])min=j;
                        if(curve.Y[j]>curve.Y[max])max=j;
                    }
                    // The first point, the last point and the extremes of each chunk are drawn in
                    // index order, so peaks survive thinning. Chunks join because previous carries
                    // over.
                    foreach(int j in new[]{chunk,min,max,finish-1}.Distinct().Order()){
                        var point=P(curve.X[j],curve.Y[j]);
                        if(curve.Points) dc.DrawEllipse(PrimeTheme.Series(curve.Color),null,point,2.5,2.5);
                        else if(previous is Point q)dc.DrawLine(new Pen(PrimeTheme.Series(curve.Color),1.6),q,point);
                        previous=point;
                    }
                }
                if(ShowSupportBoundaries){
                    // peak is taken over the whole curve, not just this run.
                    double peak=curve.Y.Where(double.IsFinite).DefaultIfEmpty(0).Max();
                    foreach(int edge in new[]{start,end-1}.Distinct()){
                        // An edge counts only if it reaches 0.5% of the peak. For example, with a
                        // peak of 10, an edge at 0.04 is skipped.
                        if(peak<=0 || curve.Y[edge]<peak*.005)continue;
                        // The search climbs inward while values do not fall, to find the local
                        // maximum the edge belongs to.
                        int direction=edge==start?1:-1,interior=edge; while(interior+direction>=start && interior+direction<end && curve.Y[interior+direction]>=curve.Y[interior])interior+=direction;
                        // The edge is flagged only if it is at least 1% of that local maximum, so
                        // a curve that has clearly decayed before its end is not marked.
                        if(curve.Y[edge]<curve.Y[interior]*.01)continue;
                        var p=P(curve.X[edge],curve.Y[edge]); dc.DrawLine(new Pen(Brushes.DarkOrange,1){DashStyle=DashStyles.Dot},new Point(p.X,box.Bottom),p);dc.DrawEllipse(PrimeTheme.Brush("PanelBrush"),new Pen(Brushes.DarkOrange,2),p,4,4);RenderedCensoredEndpoints++;
                    }
                }
                // end is either n or an invalid index, so the scan resumes after it.
                start=end+1;
            }
        }
        // Marker x positions come from P, so they respect LogX and ReverseX.
        var renderedVerticalMarkers=displayMarkers.Select(m=>(M:m,X:P(m.X,0).X,Top:box.Top,Bottom:box.Bottom)).ToArray(); if(rememberMarkers)RenderedMarkers=renderedVerticalMarkers;
        foreach(var marker in renderedVerticalMarkers) dc.DrawLine(new Pen(PrimeTheme.Series(marker.M.Color),1.8){DashStyle=DashStyles.Dash},new Point(marker.X,box.Top),new Point(marker.X,box.Bottom));
        // The Pop matches the PushClip above, so the labels drawn below are not clipped.
        dc.Pop();
        // Curve legends are placed using a 6 px-per-character estimate. The loop stops at the
        // first label that would overflow, and each step is capped at 200 px.
        Text(XLabel,box.Left+box.Width*.2,box.Bottom+27); double labelX=box.Left; foreach(var curve in Curves.Where(c=>c.Label.Length>0)){if(labelX+curve.Label.Length*6>box.Right)break;Text(curve.Label,labelX,28,10,PrimeTheme.Series(curve.Color));labelX+=Math.Min(200,curve.Label.Length*6+18);}
        // The last visible marker row gets a count of the hidden markers. Each row is cut to an
        // estimated character capacity (at least 12), ending in an ellipsis.
        for(int i=0;i<visibleMarkerLabels;i++){var marker=displayMarkers[i];double y=43+i*15;var color=PrimeTheme.Series(marker.Color);dc.DrawLine(new Pen(color,1.8){DashStyle=DashStyles.Dash},new Point(box.Left,y+5),new Point(box.Left+22,y+5));var markerText=marker.Label+(i==visibleMarkerLabels-1 && displayMarkers.Length>visibleMarkerLabels?$" · +{displayMarkers.Length-visibleMarkerLabels} marcadores (ver detalle)":"");int labelCapacity=Math.Max(12,(int)((box.Width-34)/5.8));if(markerText.Length>labelCapacity)markerText=markerText[..Math.Max(1,labelCapacity-1)]+"…";Text(markerText,box.Left+29,y,10,color);}
    }
    /// <summary>
    /// Options are validated before export. The draw callback scales detail by output width over
    /// on-screen width, never below 1.
    /// </summary>
    public void ExportPng(string path,PngExportOptions options,bool overwrite=false,CancellationToken ct=default){ ArgumentNullException.ThrowIfNull(options);options.Validate(); PngPlotExporter.Export(path,this,options,d=>DrawPlot(d,false,Math.Max(1,options.PixelWidth/ActualWidth)),overwrite,ct); }
}
internal static class DistributionPlotReferences {
    // Marker tints cycle through four colours.
    private static readonly Brush[] Colors={Brushes.MediumVioletRed,Brushes.DarkViolet,Brushes.DarkOrange,Brushes.OliveDrab};
    /// <summary>
    /// Each marker is placed at the measured or the calibrated D, depending on measured, and the
    /// label shows the same value. Colours repeat every four references.
    /// </summary>
    public static PlotMarker[] Markers(CalibrationResult calibration,bool measured=false)=>DistributionReferences.From(calibration).Select((r,i)=>new PlotMarker($"R{i+1} · {r.Name} · D{(measured?" medida":" final")} {(measured?r.MeasuredD:r.CalibratedD):G5} ×10⁻⁹ m²/s",measured?r.MeasuredD:r.CalibratedD,Colors[i%Colors.Length],Describe(r,calibration,measured))).ToArray();
    /// <summary>
    /// The tooltip text lists the chemical shift, both D values, Rh when present, and the reference
    /// and temperature factors.
    /// </summary>
    private static string Describe(DistributionReference r,CalibrationResult c,bool measured)=>$"{r.Name} · δ {r.Ppm:F4} ppm\nD medida {r.MeasuredD:G6}; D final {r.CalibratedD:G6} ×10⁻⁹ m²/s{(r.RhAngstrom is double rh?$"; Rh final {rh:G5} Å":"")}\nfRef={c.ReferenceFactor:G6}; fT={c.TemperatureFactor:G6}. Línea en D {(measured?"medida":"final, corregida una sola vez")}. Marcador, no componente ni área de la distribución.";
    /// <summary>
    /// With no references it returns a single message. Otherwise a header, which differs for the
    /// molecular-weight axis, is followed by each reference's final D and optional Rh.
    /// </summary>
    public static string Note(CalibrationResult calibration,bool molecular=false)=>calibration.References.Length==0?"Sin referencia interna aplicada: no se añade ningún marcador de patrón.":(molecular?"Patrones fuera del eje Mw: no se convierten mediante calibraciones de polímeros. Cambie a D para ver sus líneas.\n":"Patrones del resultado actual · líneas discontinuas, fuera del recuento de componentes:\n")+string.Join(" · ",DistributionReferences.From(calibration).Select(r=>$"{r.Name}: D final {r.CalibratedD:G5} ×10⁻⁹ m²/s{(r.RhAngstrom is double rh?$", Rh {rh:G4} Å":"")}"));
}
