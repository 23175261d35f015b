/*
 * Draws a WPF scientific plot with up to three linked panels: acquired spectra across the top, a
 * 2D field of chemical shift against a log-scaled D or apparent-M axis, and a side projection of
 * that axis, plus a reference table and review footers. Set stores the study and map, detects
 * spectral peaks and fits the viewport. The viewport is four shared doubles (xLow, xHigh, logLow,
 * logHigh) that every coordinate transform reads. Every zoom path writes those fields and mostly
 * ends in FinishFrame, which records a back-history frame, rebuilds the cached field bitmap and
 * invalidates. OnRender and both PNG exports go through DrawPlot. Pointer and key handlers mostly
 * report choices through events; wheel, marquee and keys change only the viewport.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

public sealed class ScientificPlot : FrameworkElement
{
    /// <summary>
    /// Cached y-scale for the acquired spectra. DrawAcquiredSpectra re-resolves it when it is null
    /// or when the ppm range differs from scaleXLow/scaleXHigh. ConfigureSpectrumY and Set null it
    /// to force a fresh resolve.
    /// </summary>
    private AcquiredScaleView? acquiredScale;
    private double scaleXLow;
    private double scaleXHigh;
    private PrimeStudy? study;
    private PrimeMap? map;
    private DosyFieldDisplay? display;
    private BitmapSource? bitmap;
    private ProjectionPresentation? projectionEvidence;
    /// <summary>
    /// Outer bounds that wheel zoom may not leave. SetDomain builds it as the union of the viewport
    /// at that moment, the study ppm range and the finite positive log axis. FitSpan clamps to it,
    /// and DrawPlot compares against it to decide whether to show the zoom note.
    /// </summary>
    private Frame domain;
    /// <summary>
    /// True only while Set runs its fit, so FinishFrame skips pushing a back-history frame for a
    /// viewport the user never chose.
    /// </summary>
    private bool settingData;
    /// <summary>
    /// Non-null only while a marquee drag is active and the mouse is captured; LostMouseCapture and
    /// CancelMarquee reset it to null.
    /// </summary>
    private Point? dragStart;
    /// <summary>
    /// Panel rectangle captured when the drag starts; Move clamps dragEnd into it, so the marquee
    /// never leaves the panel it began in.
    /// </summary>
    private Rect dragArea;
    private Point dragEnd;
    /// <summary>
    /// Axes of the panel where the drag began; DrawMarquee and ZoomRegion use it to stretch a
    /// one-axis marquee across the other dimension.
    /// </summary>
    private PrimeZoomAxes dragAxes;
    internal AcquiredYMode SpectrumYMode { get; private set; }
    /// Switching scale never changes data or viewport.
    internal void ConfigureSpectrumY(AcquiredYMode mode, AcquiredYBounds manual)
    {
        // Manual mode needs valid bounds. Other modes keep the last manual bounds, so switching
        // back to Manual restores them.
        if (mode == AcquiredYMode.Manual && !manual.Valid) throw new ArgumentOutOfRangeException(nameof(manual));
        SpectrumYMode = mode; if (mode == AcquiredYMode.Manual) SpectrumManualY = manual;
        // Nulling the cache makes the next render resolve the new mode; the viewport fields are
        // not touched here.
        acquiredScale = null; InvalidateVisual();
    }
    /// The bound actually displayed in the currently resolved frame.
    internal AcquiredYBounds DisplayedSpectrumY => acquiredScale?.Bounds ?? SpectrumManualY;
    /// <summary>
    /// Lays out the reference table as a grid below the spectral panel, with 20 px rows. The column
    /// count is ReferenceColumns, but never more than the number of references and never below one.
    /// Example: width 600 with two columns, index 3 gives column 1 and row 1, so the cell is at
    /// Left+300, Bottom+26, 300 wide and 18 high.
    /// </summary>
    private Rect ReferenceCell(int index)
    {
        var spectral = SpectralRect; int columns = Math.Min(ReferenceColumns, Math.Max(1, map?.Calibration.References.Length ?? 0));
        return new(spectral.Left+ index%columns*spectral.Width/columns, spectral.Bottom+6+index/columns*20, spectral.Width/columns, 18);
    }
    /// <summary>
    /// Dereferences map without a check; callers only reach here inside loops over
    /// map.Calibration.References. The calibrated D is the measured D times TotalFactor, and Rh
    /// shows a dash when RadiusAngstrom returns null.
    /// </summary>
    private string ReferenceValues(int index)
    {
        var reference = map!.Calibration.References[index];
        double d = reference.MeasuredD * map.Calibration.TotalFactor;
        string rh = map.Calibration.RadiusAngstrom(d) is { } radius ? radius.ToString("F2", PlotCulture)+" Å" : "—";
        return $"δ {reference.Ppm.ToString("F3", PlotCulture)} · D {d.ToString("G4", PlotCulture)} · Rh {rh}";
    }
    /// <summary>
    /// Min/max decimation over a run of finite samples. [start,end] is cut into chunks of stride
    /// indices, and each chunk yields its lowest and highest sample in index order, once if they
    /// coincide. The run's first and last index are added when they are not already extremes, so a
    /// run keeps its true ends. Example: row [0,5,1,3], stride 2 yields 0,1 then 2,3. With stride 1
    /// every index is yielded.
    /// </summary>
    private static IEnumerable<int> OutlineIndices(double[] row,int start,int end,int stride)
    {
        // Strict comparisons keep the earliest index among equal values, so flat stretches yield a
        // single point per chunk.
        for(int first=start;first<=end;first+=stride){int stop=Math.Min(end,first+stride-1);int low=first,high=first;for(int k=first+1;k<=stop;k++){if(row[k]<row[low])low=k;if(row[k]>row[high])high=k;}
            if(first==start&&Math.Min(low,high)!=first)yield return first;yield return Math.Min(low,high);if(low!=high)yield return Math.Max(low,high);if(stop==end&&Math.Max(low,high)!=stop)yield return stop;}
    }
    /// Draws true acquisition-index identity. Linear range is dilated by at most
    /// one index per clear pixel edge; points/narrow gaps are not connected by a
    /// fabricated interpolation or an amplitude-pairing assumption. At <=4096
    /// indices every raw point that can influence this resolved frame is drawn.
    private SignedScale DrawAcquiredSpectra(DrawingContext dc, PrimeStudy s, Rect rect, double detailScale)
    {
        // The section header and all later labels switch language on PlotLanguage; "es" selects
        // the Spanish strings.
        var spanish=PlotLanguage=="es"; Text(dc, spanish ? "01   ESPECTROS ADQUIRIDOS" : "01   ACQUIRED SPECTRA", rect.Left, 2, 12,PlotBrush("InkBrush"));
        // Indices whose ppm lies inside the current ppm range. The trace loop below draws from the
        // first to the last of these indices.
        var visible=Enumerable.Range(0,s.Ppm.Length).Where(j=>s.Ppm[j]>=xLow&&s.Ppm[j]<=xHigh).ToArray();
        // The scale is cached per ppm range, so panning or zooming in ppm re-resolves it and a
        // redraw at the same range reuses it.
        if(acquiredScale==null||xLow!=scaleXLow||xHigh!=scaleXHigh){acquiredScale=AcquiredSpectrumScale.Resolve(s.Ppm,s.Spectra,visible,SpectrumYMode,SpectrumManualY);scaleXLow=xLow;scaleXHigh=xHigh;}
        var scaleState=acquiredScale; var scale=new SignedScale(scaleState.Bounds.Low,scaleState.Bounds.High);
        // Builds the mode caption; in Auto mode the text depends on whether the resolver reported
        // AutomaticDetail. The hidden count adds the points clipped above and below the scale.
        string mode=SpectrumYMode switch{AcquiredYMode.Full=>spanish?"Y completa":"full Y",AcquiredYMode.Manual=>spanish?"Y manual":"manual Y",_=>scaleState.AutomaticDetail?(spanish?"Y auto fuera de ±0,10 ppm":"auto Y outside ±0.10 ppm"):(spanish?"Y auto · completa":"auto Y · full")};int hidden=scaleState.ClippedHighPpm.Length+scaleState.ClippedLowPpm.Length;
        // The caption is held to one line and ellipsis-trimmed to the panel width, so narrow
        // windows never wrap it into the traces.
        var note=new FormattedText($"{s.Spectra.Length} {(spanish?"espectros":"spectra")} · {mode}"+(hidden>0?(spanish?$" · {hidden} fuera de escala":$" · {hidden} off scale"):""),PlotCulture,FlowDirection.LeftToRight,new("Segoe UI"),10,PlotBrush("MutedBrush"),VisualTreeHelper.GetDpi(this).PixelsPerDip){MaxTextWidth=Math.Max(1,rect.Width),MaxLineCount=1,Trimming=TextTrimming.CharacterEllipsis};dc.DrawText(note,new(rect.Left,20));
        // Local helper that right-aligns a y tick label 4 px left of the panel, never placing it
        // at negative x.
        void vertical(double v,double y){var label=new FormattedText(v.ToString("G3",PlotCulture),PlotCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),9,PlotBrush("MutedBrush"),VisualTreeHelper.GetDpi(this).PixelsPerDip);dc.DrawText(label,new(Math.Max(0,rect.Left-label.Width-4),y));}
        vertical(scale.High,rect.Top); vertical(scale.Low,rect.Bottom-12);dc.DrawRectangle(null,new Pen(PlotBrush("GridBrush"),1),rect);
        // The dotted zero line is drawn only when zero lies inside the scale range.
        double y0=scale.Y(0,rect); if(scale.Low<=0&&scale.High>=0)dc.DrawLine(new(PlotBrush("MutedBrush"),.7){DashStyle=DashStyles.Dot},new(rect.Left,y0),new(rect.Right,y0));
        // After frame and labels, an empty visible range or an empty spectrum set still returns
        // the resolved scale, which DrawPlot needs for the marked peak.
        if(visible.Length==0||s.Spectra.Length==0)return scale;
        // Colour-by-b needs one finite BSi value per spectrum and a non-zero spread. Otherwise
        // every trace gets fraction 0 and b0/b1 only keep the later division finite.
        bool calibrated=s.BSi.Length==s.Spectra.Length&&s.BSi.All(double.IsFinite)&&s.BSi.Max()>s.BSi.Min();double b0=calibrated?s.BSi.Min():0,b1=calibrated?s.BSi.Max():1;
        // Blends linearly between two theme-dependent endpoint colours. Example, light theme at
        // fraction .5: red is Ramp(46,0,.5) = 23.
        Brush Shade(double fraction,byte alpha){var low=Dark?Color.FromRgb(134,174,255):Color.FromRgb(46,73,169);var high=Dark?Color.FromRgb(85,224,197):Color.FromRgb(0,125,110);return new SolidColorBrush(Color.FromArgb(alpha,Ramp(low.R,high.R,fraction),Ramp(low.G,high.G,fraction),Ramp(low.B,high.B,fraction)));}
        // The min/max b legend appears only when colour carries meaning and the panel is at least
        // 252 px wide; it sits 102 px from the right edge.
        if(calibrated&&rect.Width>=252){double lx=rect.Right-102;dc.DrawLine(new(Shade(0,255),2),new(lx,11),new(lx+10,11));Text(dc,spanish?"b mín.":"min b",lx+13,3,10);dc.DrawLine(new(Shade(1,255),2),new(lx+54,11),new(lx+64,11));Text(dc,spanish?"b máx.":"max b",lx+67,3,10);}
        // Clips traces to the panel inset by 5 px top and bottom, the same padding SignedScale
        // uses. Off-scale values, clamped to ±1000 heights, stay inside the frame.
        dc.PushClip(new RectangleGeometry(new(rect.Left,rect.Top+5,rect.Width,rect.Height-10)));
        // Stride comes from the visible count over max(100, 1.5 × width × detailScale). Example:
        // 8000 visible points, 600 px, detail 1 gives 8000/900, truncated to a stride of 8. Larger
        // export detail lowers the stride.
        int stride=Math.Max(1,(int)(visible.Length/Math.Max(100,rect.Width*1.5*detailScale)));
        // Sort key 1 puts the minimum-b and maximum-b traces last so they paint over the rest;
        // OrderBy is stable, so the others keep index order.
        foreach(int i in Enumerable.Range(0,s.Spectra.Length).OrderBy(i=>calibrated&&(s.BSi[i]==b0||s.BSi[i]==b1)?1:0))
        {
            var row=s.Spectra[i]; var geometry=new StreamGeometry();using(var c=geometry.Open())
            {int first=visible[0],last=visible[^1];for(int k=first;k<=last;k++){if(!double.IsFinite(row[k]))continue;int start=k;for(;k<=last&&double.IsFinite(row[k]);k++){}bool newFigure=true;
                    // The first point of each run begins an unfilled, unclosed figure; later
                    // points are stroked line segments.
                    foreach(int q in OutlineIndices(row,start,k-1,stride)){var p=new Point(X(s.Ppm[q],rect),scale.Y(row[q],rect));if(newFigure){c.BeginFigure(p,false,false);newFigure=false;}else c.LineTo(p,true,false);}}}
            geometry.Freeze();double f=calibrated?(s.BSi[i]-b0)/(b1-b0):0; bool edge=calibrated&&(s.BSi[i]==b0||s.BSi[i]==b1);
            // The edge-b traces are drawn opaque and thicker (1.35 px); the others are translucent
            // at alpha 135 and 0.85 px.
            dc.DrawGeometry(null,new Pen(Shade(f,edge?(byte)255:(byte)135),edge?1.35:.85),geometry);
        }
        // Replaces the inset clip with the full panel so the off-scale chevrons can touch the top
        // and bottom edges.
        dc.Pop(); Brush at = PlotSeries(Brushes.DarkOrange); var marker=new Pen(at,1.6); dc.PushClip(new RectangleGeometry(rect));
        // Draws chevrons at the top edge for points clipped high and at the bottom edge for points
        // clipped low. A chevron within 4 px of the last drawn one is skipped to avoid a solid
        // smear.
        foreach(bool high in new[]{true,false}){double y=high?rect.Top+1:rect.Bottom-1,dy=y+(high?4:-4),lastX=double.NaN;foreach(double p in high?scaleState.ClippedHighPpm:scaleState.ClippedLowPpm){double x=X(p,rect);if(double.IsFinite(lastX)&&Math.Abs(x-lastX)<4)continue;dc.DrawLine(marker,new(x-3,dy),new(x,y));dc.DrawLine(marker,new(x,y),new(x+3,dy));lastX=x;}}
        dc.Pop();return scale;
    }
    /// <summary>
    /// These events are how the plot reports choices to its host; pointer handlers raise them and
    /// do not change study or map data.
    /// </summary>
    public event Action<double>? SelectedPpm;
    public event Action<SelectedMaximum>? PeakActivated;
    /// <summary>
    /// Set only by ActivatePeak. Set clears it together with Selection when the new study's
    /// fingerprint differs from the one stored in the peak.
    /// </summary>
    public SelectedMaximum? MarkedPeak { get; private set; }
    public event Action<int>? LocalSignalRequested;
    public event Action<string>? Hover;
    public event Action<double>? HoverPpm;
    public event Action<PlotPeakTarget?>? HoverTarget;
    public event Action<int>? BandPicked;
    /// <summary>
    /// One column of reference cells below 580 px of map width, otherwise two.
    /// </summary>
    private int ReferenceColumns => MapWidth < 580 ? 1 : 2;
    /// <summary>
    /// Reserved height for the reference table: rows of 20 px plus 12 px of margin. Example: 3
    /// references in 2 columns gives ceil(1.5)·20+12 = 52. It is zero without a map or references.
    /// </summary>
    private double ReferenceHeight => map?.Calibration.References.Length is int count and > 0 ? Math.Ceiling(count / (double)ReferenceColumns) * 20 + 12 : 0;
    // Null means the live shell; a detached report may select a language and theme
    // without allocating a window, changing the viewport or invoking the GPU renderer.
    public string? ReportLanguage { get; set; }
    /// <summary>
    /// When true, PlotBrush uses a fixed palette, Dark is false and series brushes are not remapped
    /// through the theme.
    /// </summary>
    public bool ReportLightTheme { get; set; }
    private string PlotLanguage => ReportLanguage ?? PelbeTor.Core.UiText.Language;
    /// <summary>
    /// Number formatting follows the plot language, so Spanish output uses decimal commas and
    /// English output decimal points.
    /// </summary>
    private CultureInfo PlotCulture => CultureInfo.GetCultureInfo(PlotLanguage == "es" ? "es-ES" : "en-GB");
    public bool Dark => !ReportLightTheme && PrimeTheme.IsDark;
    /// <summary>
    /// In the live shell the brush comes from the theme. A light report uses a fixed palette and
    /// throws on any other key, so every key DrawPlot uses must have an entry here for report
    /// export to work.
    /// </summary>
    private Brush PlotBrush(string key)
    {
        if (!ReportLightTheme) return PrimeTheme.Brush(key);
        string color = key switch {
            "PanelBrush" => "#FFFFFF",
            "InkBrush" => "#1E2D43",
            "MutedBrush" => "#536477",
            "GridBrush" => "#EDF1F6",
            "FieldBorderBrush" => "#8090A7",
            "SeriesBlueBrush" => "#4169E1",
            _ => throw new InvalidOperationException("Unknown detached report palette key: "+key)
        };
        // Frozen so the brush can be shared across drawing calls without change tracking.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)!); brush.Freeze(); return brush;
    }
    private Brush PlotSeries(Brush original) => ReportLightTheme ? original : PrimeTheme.Series(original);
    public double? Selection { get; set; }
    public PrimeMap? ActiveMap => map;
    public string ActiveRepresentation => map?.Representation ?? "none";
    /// <summary>
    /// Relative to display.Maximum (0.01 shows densities from 1 % of the peak). Every set rebuilds
    /// the bitmap, even when the value is unchanged.
    /// </summary>
    public double Threshold
    {
        get => threshold;
        set
        {
            threshold = value; RebuildBitmap(); InvalidateVisual();
        }
    }
    /// <summary>
    /// Snapshot of the current ppm and log range for the host; null without a map.
    /// </summary>
    public PelbeTor.Core.DosyViewport? CaptureViewport() => map is null ? null : new(xLow, xHigh, logLow, logHigh, true);
    public int SelectedBand
    {
        get => selectedBand;
        set
        {
            selectedBand = value; InvalidateVisual();
        }
    }
    /// <summary>
    /// Defaults to ±1 and is reset to that in Set whenever the study instance changes.
    /// </summary>
    internal AcquiredYBounds SpectrumManualY { get; private set; } = new(-1, 1);
    /// <summary>
    /// Detected once per Set; single clicks in the spectral panel snap to the nearest of these
    /// peaks.
    /// </summary>
    private DetectedPeak[] spectralPeaks = [];
    /// <summary>
    /// Current ppm range. X draws xHigh at the left edge, so the axis runs high to low.
    /// </summary>
    private double xLow = -1, xHigh = 9;
    /// <summary>
    /// Current range in log10 of the D or M axis; Y and LogAt map it linearly onto screen height.
    /// </summary>
    private double logLow = -2, logHigh = 1;
    private double threshold = .01;
    private int selectedBand = -1;
    /// <summary>
    /// Stores the user's choice only. The public getter also needs a continuous field on the map
    /// and a non-residual representation.
    /// </summary>
    private bool showContinuousField = true;
    public ReferenceMarker[] VisibleReferenceMarkers { get; private set; } = [];
    /// <summary>
    /// Back-history of viewports for BackZoom; Remember caps it at 32 and drops the oldest entry
    /// first.
    /// </summary>
    private readonly List<Frame> past = [];
    /// <summary>
    /// Width shared by the spectral and map panels: actual width minus the 66 px left margin and
    /// the right reserve (110 px without a map, the projection reserve with one), never below 20.
    /// </summary>
    private double MapWidth => Math.Max((20), ActualWidth - 66 - (map == null ? 110 : SideProjectionVisual.ReservedWidth(ActualWidth)));
    /// <summary>
    /// Without a map the spectra take almost the whole height (at least 72 px); with one they take
    /// 22 % of the height minus 10, at least 62 px.
    /// </summary>
    private Rect SpectralRect => new(66, 39, MapWidth, map == null ? Math.Max((72), ActualHeight - 103) : Math.Max((62), ActualHeight * .22 - 10));

    /// <summary>
    /// The map starts below the spectral panel, its tick gap and the reference table. Its height is
    /// what remains after the footer figures, never below 60.
    /// </summary>
    private Rect MapRect => new(66, SpectralRect.Bottom + 28 + ReferenceHeight, MapWidth, Math.Max(60, ActualHeight - SpectralRect.Bottom - 95 - ReferenceHeight - FieldReviewFooterHeight));
    /// <summary>
    /// Rebuilt on each access from the current MapRect, so it always follows resizing.
    /// </summary>
    internal SideProjectionVisual ProjectionVisual => SideProjectionVisual.Create(MapRect, ActualWidth, map?.Representation == "residual");
    internal Rect ProjectionLegendBounds => new(MapRect.Right + 12, 27, Math.Max(96, ActualWidth - MapRect.Right - 20), 59);
    /// <summary>
    /// A projection applies when it was computed from the representation now shown. A free-Gaussian
    /// projection made from the original also applies to any non-residual representation.
    /// </summary>
    private bool HasActiveProjection => map?.Projection is { } p && (p.SourceRepresentation == map.Representation || p.IsFreeGaussianOrder && p.SourceRepresentation == "original" && map.Representation != "residual");
    public string ProjectionLegendText => map?.Projection?.IsFreeGaussianOrder == true
        ? PlotLanguage == "es"
            ? "Proyección de las columnas observadas. La línea discontinua muestra la suma y cada curva de color una gaussiana en log₁₀(M). Todas comparten la escala de intensidad."
            : "Projection of the observed columns. The dashed curve shows the sum and each coloured curve a Gaussian in log₁₀(M). All curves share one intensity scale."
        : ProjectionGuidance.Legend(HasActiveProjection, map?.Projection?.IsDictionaryMarginal == true, PlotLanguage,
            map?.Projection?.IsMixtureLobes == true);
    /// <summary>
    /// One maximum shared by the observed curve and every band curve, so they share a horizontal
    /// scale. The curve axis is limited to the current log range.
    /// </summary>
    private double ProjectionMaximum => SideProjectionVisual.Maximum(HasActiveProjection ? map!.Projection!.Observed : display?.Projection ?? [],
        HasActiveProjection ? map!.Projection : null, HasActiveProjection ? SideProjectionVisual.CurveAxis(map!.Axis,map.Projection,logLow,logHigh) : null);
    /// <summary>
    /// Each label is anchored at its band's density at the band centre. Dictionary-marginal
    /// projections label only the selected band; PlaceLabels gets the selected band and a 14 px
    /// spacing and may drop labels that do not fit.
    /// </summary>
    internal SideProjectionLabel[] ProjectionLabels
    {
        get
        {
            if (map?.Projection is not { } projection) return [];
            double max = ProjectionMaximum;
            return ProjectionVisual.PlaceLabels(Enumerable.Range(0, projection.Bands.Length)
                                                              .Where(k => !projection.IsDictionaryMarginal || k == selectedBand)
                                                              .Select(k => (k, projection.Bands[k].Id, ProjectionVisual.Point(SideProjectionVisual.BandDensity(projection, k, projection.Bands[k].Center), max, Y(projection.Bands[k].Center, MapRect)))), selectedBand, 14);
        }
    }
    /// <summary>
    /// Counts bands whose anchor lies vertically inside the panel and at least 0.35 px from the
    /// origin, minus the labels actually placed, floored at zero. DrawPlot uses it for the "+N IDs"
    /// note and Move for an extra tooltip line.
    /// </summary>
    internal int ProjectionHiddenLabelCount
    {
        get
        {
            if(map?.Projection is not { } projection || projection.IsDictionaryMarginal)return 0;
            var visual=ProjectionVisual;double max=ProjectionMaximum;
            return Math.Max(0,projection.Bands.Count(b=>{var p=visual.Point(SideProjectionVisual.BandDensity(projection,Array.IndexOf(projection.Bands,b),b.Center),max,Y(b.Center,MapRect));return p.Y>=visual.Bounds.Top&&p.Y<=visual.Bounds.Bottom&&p.X-visual.Origin>=.35;})-ProjectionLabels.Length);
        }
    }
    public string GaussianFieldReviewText => FieldReviewNotice(map?.Field, PlotLanguage == "es");
    /// Short spectrum-panel figure legend. Empty when no caution is required.
    internal string GaussianFieldReviewFigureText => PelbeTor.Core.DosyFieldGuidance.FigureReview(map?.Field, PlotLanguage);
    /// <summary>
    /// Null when the guidance text is empty; otherwise the text wraps to the plot width less 82 px,
    /// but at least 100 px.
    /// </summary>
    private FormattedText? FieldReviewFigure()
    {
        string text = GaussianFieldReviewFigureText;
        return text.Length == 0 ? null : new FormattedText(text,PlotCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),9,PlotBrush("InkBrush"),VisualTreeHelper.GetDpi(this).PixelsPerDip){MaxTextWidth=Math.Max(100,ActualWidth-82)};
    }
    /// <summary>
    /// An active free-Gaussian projection shows its own summary. Otherwise the general review text
    /// is shown, followed by the band-evidence key when evidence exists for an active projection.
    /// </summary>
    public string ProjectionReviewText => !HasActiveProjection || map?.Projection?.IsFreeGaussianOrder != true
        ? ProjectionGuidance.Review(HasActiveProjection ? map?.Projection : null, PlotLanguage) +
          (HasActiveProjection&&projectionEvidence is {} evidence ? "\n" + BandEvidenceVisual.Key(evidence,PlotLanguage,true,map!.Options.Mass.Model!="DOSY") : "")
        : map!.Projection!.Summary(PlotLanguage);
    private FormattedText? ProjectionReviewFigure()=>ProjectionReviewText.Length>0? new FormattedText(ProjectionReviewText,PlotCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),9,PlotBrush("InkBrush"),VisualTreeHelper.GetDpi(this).PixelsPerDip){MaxTextWidth=Math.Max(100,ActualWidth-82)}:null;
    /// <summary>
    /// Combined footer height (each figure plus 12 or 6 px of spacing) that MapRect subtracts. The
    /// figures are rebuilt on every read.
    /// </summary>
    private double FieldReviewFooterHeight=>(FieldReviewFigure()is{}?FieldReviewFigure()!.Height+12:0)+(ProjectionReviewFigure()is{}?ProjectionReviewFigure()!.Height+6:0);
    /// <summary>
    /// The field review figure sits bottom-aligned, 7 px above the element's bottom; Rect.Empty
    /// when there is no text.
    /// </summary>
    internal Rect GaussianFieldReviewFigureBounds
    {
        get
        {
            var figure=FieldReviewFigure();return figure is null?Rect.Empty:new(66,ActualHeight-7-figure.Height,figure.MaxTextWidth,figure.Height);
        }
    }
    /// <summary>
    /// Stacked 4 px above the field review figure, or bottom-aligned like it when that figure is
    /// absent.
    /// </summary>
    internal Rect ProjectionReviewFigureBounds
    {
        get{var figure=ProjectionReviewFigure();return figure is null?Rect.Empty:new(66,(GaussianFieldReviewFigureBounds.IsEmpty?ActualHeight-7:GaussianFieldReviewFigureBounds.Top-4)-figure.Height,figure.MaxTextWidth,figure.Height);}
    }
    internal static string FieldReviewNotice(DosyGaussianField? field, bool es) => DosyFieldGuidance.Review(field, es?"es":"en");
    /// <summary>
    /// Dashed highlight box for a band on the map. Its vertical extent comes from the profile kind:
    /// censored and mixture profiles use their own log bounds, others use ±2 SigmaLog. Example:
    /// LogCenter 1, SigmaLog .1 spans q from about 6.31 to 15.85. Invalid bands or no projection
    /// give Rect.Empty.
    /// </summary>
    internal Rect ProjectionSelectionBounds(int band)
    {
        if(map?.Projection is not { } projection || band<0 || band>=projection.Bands.Length)return Rect.Empty;var rect=MapRect;
        var profile=projection.Bands[band];var bounds=profile.IsCensoredContinuous
            ? SideProjectionVisual.CensoredSelectionLogBounds(profile)
            : profile.IsMixture
                ? SideProjectionVisual.MixtureSelectionLogBounds(profile)
                : (profile.LogCenter-2*profile.SigmaLog,profile.LogCenter+2*profile.SigmaLog);double top=Y(Math.Pow(10,bounds.Item2),rect),bottom=Y(Math.Pow(10,bounds.Item1),rect),left=rect.Left,right=rect.Right;
        // For a dictionary-marginal Gaussian with a matching field component, the box narrows
        // horizontally to ±2 SigmaPpm. That window is cut to the component's ppm limits and the
        // viewport and is empty if it collapses. The higher ppm gives the left edge because the
        // axis is reversed.
        if(projection.IsDictionaryMarginal&&profile.Kind=="gaussian"&&map.Field is {} field&&band<field.Components.Length){
            var component=field.Components[band];var low=Math.Max(xLow,Math.Max(component.MinimumPpm,component.Ppm-2*component.SigmaPpm));var high=Math.Min(xHigh,Math.Min(component.MaximumPpm,component.Ppm+2*component.SigmaPpm));if(high<=low)return Rect.Empty;left=X(high,rect);right=X(low,rect);
        }
        return ProjectionSelectionGeometry.Intersect(rect,left,top,right,bottom,2);
    }
    /// <summary>
    /// Focusable lets the zoom keys arrive after Click calls Focus. ClipToBounds keeps drawing
    /// inside the element.
    /// </summary>
    public ScientificPlot()
    {
        Focusable = true; ClipToBounds = true; MouseMove += Move; MouseLeftButtonDown += Click; MouseLeftButtonUp += EndMarquee;
        // Losing capture mid-drag, for example through a window switch, clears the marquee so it
        // does not stay on screen.
        LostMouseCapture += (_, _) => { dragStart = null; InvalidateVisual(); }; KeyDown += ZoomKey; MouseWheel += Wheel;
        // Leaving the element clears the hover target and any tooltip that Move set.
        MouseLeave += (_, _) => {HoverTarget?.Invoke(null);if(showingProjectionLegendTip){ToolTip=null;showingProjectionLegendTip=false;}};
        Loaded += (_, _) => RefreshTheme();
    }
    /// <summary>
    /// The bitmap colours depend on Dark, so a theme change needs a rebuild, not only a repaint.
    /// </summary>
    internal void RefreshTheme()
    {
        RebuildBitmap(); InvalidateVisual();
    }
    public bool ShowContinuousField
    {
        get=>showContinuousField&&map?.ContinuousMassField is not null&&map.Representation!="residual";
        set
        {
            if(showContinuousField==value)return;
            showContinuousField=value;
            RebuildBitmap();
            InvalidateVisual();
        }
    }
    /// <summary>
    /// Hash of the viewport and selection state only; no study or map data goes into it.
    /// </summary>
    internal string ThemeViewFingerprint=>PrimeJson.Hash(new{xLow,xHigh,logLow,logHigh,threshold,selectedBand,Selection,MarkedPeak,Representation=ActiveRepresentation,SpectrumYMode,SpectrumManualY});
    /// <summary>
    /// Loads data and prepares the view. Pass fit=false to keep the current viewport when reloading
    /// the same objects. A null source clears the whole plot.
    /// </summary>
    public void Set(PrimeStudy? source, PrimeMap? result, bool fit = true)
    {
        // Reference markers and the y-scale cache are cleared on every call because both depend on
        // the data.
        VisibleReferenceMarkers = [];acquiredScale=null;
        // A fit, or a different study or map instance, makes old viewports meaningless, so history
        // is cleared and the region tool is disarmed.
        if (fit || !ReferenceEquals(study, source) || !ReferenceEquals(map, result))
        {
            past.Clear();ArmRegion(false);
        }
        if(!ReferenceEquals(study,source)){SpectrumYMode=AcquiredYMode.Auto;SpectrumManualY=new(-1,1);}
        // A marked peak from another study (its fingerprint differs) is dropped together with the
        // selection line.
        if(MarkedPeak is {} oldMarked&&oldMarked.StudyFingerprint!=source?.Fingerprint){MarkedPeak=null;Selection=null;}
        if(!ReferenceEquals(map,result))showContinuousField=true;
        study=source; map=result; display=map?.Display; selectedBand=-1;
        // Peak list used for click snapping; the parameters 8 and .08 go to Signals.Detect as
        // given.
        spectralPeaks=source==null?[]:Signals.Detect(source,8,.08);
        // No band evidence is built for free-Gaussian projections or without data;
        // ProjectionReviewText and the band dashes then use their null paths.
        projectionEvidence=source is null||map is null||map.Projection?.IsFreeGaussianOrder==true?null:BandEvidenceVisual.ForMap(map.Projection,map.Raw,map.Axis);
        // A null source also nulls map, bitmap, selection and tooltip state, even if a result was
        // passed, and the method returns before any fit.
        if (source == null) { map=null;display=null;bitmap=null;Selection=null;MarkedPeak=null;showingProjectionLegendTip=false;ToolTip=null;InvalidateVisual();return;}
        // Suppresses history for the fit so the first view is not recorded as a step back; the
        // finally block resets it even if the fit throws.
        settingData = true;
        try
        {
            if (fit) FitSignals();
            else
            {
                RebuildBitmap(); InvalidateVisual();
            }
            // The domain is rebuilt after the viewport is settled, so it always contains the view
            // just chosen.
            SetDomain();
        }
        finally
        {
            settingData = false;
        }
    }
    /// <summary>
    /// Shows the whole study: the last ppm becomes xLow and the first xHigh, and the log range
    /// spans every finite positive axis value. The previous frame goes to history.
    /// </summary>
    public void FullRange()
    {
        if (study == null) return;Frame previous=CurrentFrame;
        xLow = study.Ppm[^1]; xHigh = study.Ppm[0];
        if (map != null)
        {
            var values = map.Axis.Where(v => double.IsFinite(v) && v > 0).Select(Math.Log10).ToArray();
            // If the axis has no positive finite values, the log range is left as it was.
            if (values.Length > 0) { logLow = values.Min(); logHigh = values.Max(); }
        }
        FinishFrame(previous);
    }
    /// <summary>
    /// Frames the saved map's raw ppm extent and full log axis. History is cleared rather than
    /// extended, and nothing happens with fewer than two usable axis values.
    /// </summary>
    internal void FrameSavedMap()
    {
        if(map is null||study is null)return;
        var values=map.Axis.Where(q=>double.IsFinite(q)&&q>0).Select(Math.Log10).ToArray();
        if(values.Length<2)return;xLow=map.Raw.Ppm.Min();xHigh=map.Raw.Ppm.Max();logLow=values.Min();logHigh=values.Max();past.Clear();SetDomain();RebuildBitmap();InvalidateVisual();
    }
    /// <summary>
    /// Auto-fits the view to the signal. It uses the spectrum with the lowest BSi (index 0 when BSi
    /// is empty) and keeps ppm points above max(8 × noise, 0.1 % of its maximum). Example: noise
    /// .002 and maximum 10 give a floor of .016. The range is padded by .15 ppm and clamped to the
    /// study.
    /// </summary>
    public void FitSignals()
    {
        if (study == null) return;
        var previous = CurrentFrame;
        var weak = study.BSi.Length > 0 ? Array.IndexOf(study.BSi, study.BSi.Min()) : 0;
        var spectrum = study.Spectra[weak]; double noise = Signals.Noise(spectrum);
        double detectionFloor = spectrum.Length == 0 ? double.PositiveInfinity : Math.Max(noise * 8, spectrum.Max() * .001);
        var visible = Enumerable.Range(0, spectrum.Length).Where(j => spectrum[j] > detectionFloor).Select(j => study.Ppm[j]).ToArray();
        xLow = visible.Length == 0 ? study.Ppm[^1] : Math.Max(study.Ppm[^1], visible.Min() - .15);
        xHigh = visible.Length == 0 ? study.Ppm[0] : Math.Min(study.Ppm[0], visible.Max() + .15);
        if (map != null && display != null)
        {
            // Log columns where any ppm row reaches threshold × maximum density. Density is laid
            // out as ppmIndex × axisLength + axisIndex.
            var columns = Enumerable.Range(0, map.Axis.Length).Where(i => double.IsFinite(map.Axis[i]) && map.Axis[i] > 0 && Enumerable.Range(0, map.Raw.Ppm.Length).Any(j => display.Density[j * map.Axis.Length + i] >= threshold * display.Maximum)).Select(i => Math.Log10(map.Axis[i])).ToArray();
            if (columns.Length > 0)
            {
                // Padding is 8 % of the occupied log span, at least .08 decade. Example: columns
                // 0.5 to 1.5 give a pad of .08 and a range of 0.42 to 1.58.
                double pad = Math.Max(.08, (columns.Max() - columns.Min()) * .08); logLow = columns.Min() - pad; logHigh = columns.Max() + pad;
            }
            else
            {
                // If nothing passes the threshold, fall back to the full positive axis.
                var values = map.Axis.Where(q => double.IsFinite(q) && q > 0).Select(Math.Log10).ToArray();
                if (values.Length > 0)
                {
                    logLow = values.Min(); logHigh = values.Max();
                }
            }
            // Each reference with a resolvable coordinate widens the view to include it: ±.08
            // decade in log and ±.1 ppm, clamped to the study's ppm extremes.
            foreach (var reference in map.Calibration.References)
                if (DosyReferenceCoordinate.TryGet(map.Raw.MeasuredD,reference.MeasuredD,map.Axis,out double coordinate))
                {
                    logLow = Math.Min(logLow, Math.Log10(coordinate) - .08); logHigh = Math.Max(logHigh, Math.Log10(coordinate) + .08);
                    xLow = Math.Max(study.Ppm.Min(), Math.Min(xLow, reference.Ppm - .1)); xHigh = Math.Min(study.Ppm.Max(), Math.Max(xHigh, reference.Ppm + .1));
                }
        }
        SetDomain();FinishFrame(previous);
    }
    /// <summary>
    /// Reversed ppm axis. Example: xLow 0, xHigh 10, Left 66, width 600 puts 2.5 ppm at 66 +
    /// 0.75·600 = 516.
    /// </summary>
    private double X(double ppm, Rect rect)=>rect.Left+(xHigh-ppm)/(xHigh-xLow)*rect.Width;
    /// <summary>
    /// Log mapping: q = 10^logLow sits at the bottom edge and q = 10^logHigh at the top.
    /// </summary>
    private double Y(double q, Rect rect)=>rect.Bottom-(Math.Log10(q)-logLow)/(logHigh-logLow)*rect.Height;
    /// <summary>
    /// Inverse of X, so PpmAt(X(v)) returns v for the same rectangle and viewport.
    /// </summary>
    private double PpmAt(double x, Rect rect)=>xHigh-(x-rect.Left)/rect.Width*(xHigh-xLow);
    /// <summary>
    /// The on-screen field is always rendered at 1000 × 420 and stretched into MapRect by
    /// DrawImage; exports build their own bitmap at output resolution.
    /// </summary>
    private void RebuildBitmap()=>bitmap=CreateBitmap(1000,420);

    /// <summary>
    /// Rasterises the 2D field for the current viewport. Each pixel row picks the nearest axis
    /// column in log space. Each pixel column maps to a raw ppm column via SavedColumns, or to the
    /// sampled continuous field when shown. Cancellation is checked once per row.
    /// </summary>
    private BitmapSource? CreateBitmap(int width,int height,CancellationToken ct=default)
    {
        if(map==null||display==null)return null;ct.ThrowIfCancellationRequested();
        // checked makes an oversized request throw instead of allocating a wrapped-around buffer.
        var pixels=new byte[checked(width*height*4)];
        var order = Enumerable.Range(0, map.Axis.Length).Where(i => double.IsFinite(map.Axis[i]) && map.Axis[i] > 0).OrderBy(i => map.Axis[i]).ToArray();
        // Fewer than two positive finite axis values cannot define a log range, so no image is
        // produced.
        if (order.Length < 2) return null;
        double min=map.Axis[order[0]],max=map.Axis[order[^1]];
        // The floor keeps normalisation finite when the display maximum is zero.
        double scale=Math.Max(display.Maximum,1E-300);bool dark=Dark;
        // Binary search over the axis sorted by value narrows to two adjacent entries, then picks
        // the nearer by log ratio. Example: neighbours 1 and 10 and q = 4 choose 10, since |ln
        // 0.4| < |ln 4|. Callers pass q inside [min, max].
        int Nearest(double q)
        {
            int lo = 0, hi = order.Length - 1;
            while (hi - lo > 1) { int mid = (lo + hi) / 2; if (map.Axis[order[mid]] < q) lo = mid; else hi = mid; }
            return Math.Abs(Math.Log(q / map.Axis[order[lo]])) < Math.Abs(Math.Log(q / map.Axis[order[hi]])) ? order[lo] : order[hi];
        }
        // One raw column may cover width/N-1 pixels; at high zoom some
        // therefore have no raw column and remain intentionally blank.
        var columns=SavedColumns(map.Raw.Ppm,map.Raw.WidthPpm,xLow,xHigh,width);
        // When the continuous field is shown, it is sampled at every pixel centre in ppm and log.
        // Excluded ppm ranges are then blanked by marking those pixel columns -1.
        SampledMassField? field = null;
        if (ShowContinuousField)
        {
            var ppm = Enumerable.Range(0, width).Select(x => xHigh - (x + .5) / width * (xHigh - xLow)).ToArray();
            var logs = Enumerable.Range(0, height).Select(y => logHigh - (y + .5) / height * (logHigh - logLow)).ToArray();
            field = map.ContinuousMassField!.Sample(ppm, logs);
            for (int x = 0; x < width; x++)
                if(map.Raw.Options.Exclusions.Any(e=>ppm[x]>=e.MinimumPpm&&ppm[x]<=e.MaximumPpm))columns[x]=-1;
        }
        for (int y=0;y<height;y++)
        {
            ct.ThrowIfCancellationRequested();
            // Pixel-centre q for this row; rows outside the axis range stay fully transparent.
            double q=Math.Pow(10,logHigh-(y+.5)/height*(logHigh-logLow));if(q<min||q>max)continue;
            int axis=Nearest(q);
            for(int x=0;x<width;x++)
            {
                int savedColumn=columns[x];if(savedColumn<0)continue;
                // Density is normalised by the display maximum; zero, negative or below-threshold
                // pixels stay transparent.
                double d=(field?.Value(x,y)??display.Density[savedColumn*map.Axis.Length+axis])/scale;if(d<=0||d<threshold)continue;
                // The square root lifts faint values. Example: d = .25 gives f = .5 and, in the
                // light theme, alpha 90 + 165·.5 truncated to 172.
                double f=Math.Clamp(Math.Sqrt(d),0,1);int at=(y*width+x)*4;
                byte alpha=(byte)((dark?120:90)+(dark?135:165)*f);
                // Pbgra32 stores premultiplied blue, green, red, alpha, so each colour channel is
                // alpha times a factor below one.
                pixels[at]=(byte)(alpha*(dark?.78+.22*f:.86-.22*f));
                pixels[at+1]=(byte)(alpha*(dark?.77-.11*f:.75-.58*f));
                pixels[at+2]=(byte)(alpha*(dark?.31+.35*f:.26-.14*f));
                pixels[at+3]=alpha;
            }
        }
        // Frozen so OnRender and exports can share the bitmap.
        var b=BitmapSource.Create(width,height,96,96,PixelFormats.Pbgra32,null,pixels,width*4);b.Freeze();return b;
    }
    /// <summary>
    /// Text passes through UiText.TranslateDisplay for the plot language. Without a colour it uses
    /// the muted brush; an explicit colour goes through PlotSeries for theme remapping.
    /// </summary>
    private void Text(DrawingContext dc,string text,double x,double y,double size=11,Brush? color=null){var t=new FormattedText(UiText.TranslateDisplay(text,PlotLanguage),PlotCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),size,color is null ? PlotBrush("MutedBrush") : PlotSeries(color),VisualTreeHelper.GetDpi(this).PixelsPerDip);dc.DrawText(t,new(x,y));}
    /// <summary>
    /// The marquee is drawn last so it sits above every plot layer.
    /// </summary>
    protected override void OnRender(DrawingContext dc){base.OnRender(dc);DrawPlot(dc,bitmap);DrawMarquee(dc);}
    /// <summary>
    /// Draws every layer in order: background, exclusion bands, ppm grid, spectra, selection,
    /// reference table, log grid, field image, band highlight, markers, projection panel, legend,
    /// status and footers. detailScale only affects spectral decimation.
    /// </summary>
    private void DrawPlot(DrawingContext dc,BitmapSource? fieldImage,double detailScale=1)
    {
        // Cleared before drawing so a frame without a map leaves no stale hit targets for
        // ReferenceAt.
        VisibleReferenceMarkers=[];
        dc.DrawRectangle(PlotBrush("PanelBrush"),null,new Rect(RenderSize));
        // Placeholder text when nothing is loaded; no axes are drawn.
        if(study==null){Text(dc,"Tus datos, en primer plano.",55,100,28,PlotBrush("InkBrush"));Text(dc,"Importa una rampa Bruker o abre la demostración.",55,150,15);Text(dc,"DOSY · SPEN · Ultrafast diffusion · Secuencias experimentales",55,183,12);return;}
        // With a map the ppm ticks go under the map, so one axis serves both panels.
        var spectral=SpectralRect;var rect=map==null?spectral:MapRect;
        var grid=new Pen(PlotBrush("GridBrush"),1);
        // Each excluded ppm range is drawn as a red band from the top of the spectra to the bottom
        // of the map, with diagonal hatching spaced 9 px and clipped to the band.
        if(map!=null)foreach(var exclusion in map.Raw.Options.Exclusions)
        {
            // Clamping to the panel can give zero or negative width when the exclusion lies
            // outside the view; such bands are skipped.
            double left=Math.Clamp(X(exclusion.MaximumPpm,rect),rect.Left,rect.Right),right=Math.Clamp(X(exclusion.MinimumPpm,rect),rect.Left,rect.Right);if(right<=left)continue;
            var band=new Rect(left,spectral.Top,right-left,rect.Bottom-spectral.Top);
            var subtlePattern = new Pen(new SolidColorBrush(Color.FromArgb(50, 220, 60, 60)), .6);
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(20, 220, 60, 60)), new Pen(Brushes.IndianRed, .8) { DashStyle = DashStyles.Dash }, band);
            dc.PushClip(new RectangleGeometry(band));
            for (double v = left - band.Height; v < right; v += 9)
                dc.DrawLine(subtlePattern, new(v, band.Bottom), new(v + band.Height, band.Top));
            dc.Pop();
        }
        int columns=6;
        // Six divisions give seven ticks, labelled from xHigh on the left down to xLow on the
        // right.
        for(int i=0;i<=columns;i++){double x=rect.Left+rect.Width*i/columns;dc.DrawLine(grid,new(x,rect.Top),new(x,rect.Bottom));Text(dc,(xHigh-(xHigh-xLow)*i/columns).ToString("0.##",PlotCulture),x-12,rect.Bottom+9);}
        Text(dc,"δ / desplazamiento químico (ppm)",rect.Left+rect.Width*.3,rect.Bottom+30,12);
        // The returned scale places the marked peak on the same y mapping as the traces.
        var scale=DrawAcquiredSpectra(dc,study!,spectral,detailScale);
        // The selection line spans from the top of the spectra to the bottom of the map, and only
        // when the selection lies in range.
        if (Selection is { } selectedPpm && selectedPpm >= xLow && selectedPpm <= xHigh)
        {
            double x = X(selectedPpm, spectral); dc.DrawLine(new(PlotSeries(Brushes.DarkOrange),1){DashStyle=DashStyles.Dash},new(x,spectral.Top),new(x,rect.Bottom));
            // The dot appears only when the marked peak is the current selection (within 1e-10
            // ppm). Dot and label are clamped inside the spectral panel.
            if(MarkedPeak is {} marked&&Math.Abs(marked.Ppm-selectedPpm)<1E-10){double y=Math.Clamp(scale.Y(marked.Height,spectral),spectral.Top+5,spectral.Bottom-5);dc.DrawEllipse(PlotSeries(Brushes.DarkOrange),new(PlotBrush("PanelBrush"),1.5),new(x,y),5.5,5.5);Text(dc,$"δ {marked.Ppm:F4}",Math.Clamp(x+9,spectral.Left,spectral.Right-92),Math.Clamp(y-23,spectral.Top,spectral.Bottom-20),11,Brushes.DarkOrange);}
        }
        // Everything after this point needs a map.
        if(map==null)return;
        for(int i=0;i<map.Calibration.References.Length;i++)
        {
                    var reference=map.Calibration.References[i];var cell=ReferenceCell(i);var amber=PlotSeries(Brushes.DarkOrange);
                    var values=new FormattedText(ReferenceValues(i),PlotCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),11,amber,VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    // Leaves room for the values text plus 14 px; the name is ellipsis-trimmed
                    // into the rest, never narrower than 10 px.
                    double labelWidth=Math.Max((10),cell.Width-values.Width-14);
                    var label=new FormattedText("◇ "+reference.Name,PlotCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),11,amber,VisualTreeHelper.GetDpi(this).PixelsPerDip){MaxTextWidth=labelWidth,MaxLineCount=1,Trimming=TextTrimming.CharacterEllipsis};
                    dc.PushClip(new RectangleGeometry(cell));dc.DrawText(label,cell.TopLeft);dc.DrawText(values,new(cell.Left+Math.Min(labelWidth,label.Width)+8,cell.Top));dc.Pop();
                }
        // One log tick per 32 px, kept between 2 and 5 divisions. Example: a 200 px map gives 6,
        // clamped to 5.
        int yLabels=Math.Clamp((int)(rect.Height/32),2,5);
        for(int i=0;i<=yLabels;i++){double v=logLow+(logHigh-logLow)*i/yLabels;double y=rect.Bottom-rect.Height*i/yLabels;dc.DrawLine(grid,new(rect.Left,y),new(rect.Right,y));Text(dc,Math.Pow(10,v).ToString("G3",PlotCulture),7,y-7);}
        // Keep field and selected-band overlays within the prepared plot area.
        dc.PushClip(new RectangleGeometry(rect));
        if(fieldImage!=null)dc.DrawImage(fieldImage,rect);
        // A selected band gets a dashed box and rings around its in-range peaks, in the band's
        // cycling colour.
        if (selectedBand >= 0 && map.Projection is { } selected && selectedBand < selected.Bands.Length)
        {
            var profile = selected.Bands[selectedBand];var highlight=PlotSeries(BandColors[selectedBand%BandColors.Length]);
            var bounds=ProjectionSelectionBounds(selectedBand);
            if(!bounds.IsEmpty)dc.DrawRectangle(null,new Pen(highlight,1){DashStyle=DashStyles.Dash},bounds);
            foreach (var peak in profile.Peaks.Where(p => p.Ppm >= xLow && p.Ppm <= xHigh))
                dc.DrawEllipse(null, new Pen(highlight, 1.4), new(X(peak.Ppm, rect), Y(peak.Q, rect)), 4, 4);
        }
        // The clip is popped before the markers; DrawReferenceMarkers itself skips points outside
        // the map.
        dc.Pop(); DrawReferenceMarkers(dc, rect);
        dc.DrawRectangle(null,new Pen(PlotBrush("FieldBorderBrush"),.7),rect);
        string space=map.Options.Mass.Model=="DOSY"?"02   DOSY  ·  D / 10⁻⁹ m²/s  ·  log":(PlotLanguage=="es"?"02   ZenteTix  ·  M aparente / Da  ·  log":"02   ZenteTix  ·  Apparent M / Da  ·  log");
        if(ShowContinuousField)space+=PlotLanguage=="es"?"  ·  campo continuo":"  ·  continuous field";
        // The zoom note appears only when history exists and the view is inside the domain by more
        // than 1e-9 on at least one side; the short form is used below 510 px.
        if (CanBack && (xLow > domain.X0 + 1e-9 || xHigh < domain.X1 - 1e-9 || logLow > domain.L0 + 1e-9 || logHigh < domain.L1 - 1e-9)) 
            space += rect.Width < 510 ? "   ·   Zoom" : PlotLanguage == "es" ? "   ·   Zoom visual · proyección guardada, sin recalcular" : "   ·   Display zoom · saved projection, not recalculated";
        Text(dc,space,rect.Left,rect.Top-21,12,PlotBrush("InkBrush"));
        var side=ProjectionVisual;side.DrawGrid(dc,PlotBrush("GridBrush"),PlotBrush("MutedBrush"));side.DrawAxis(dc,PlotLanguage,PlotBrush("MutedBrush"),VisualTreeHelper.GetDpi(this).PixelsPerDip);
        if(ProjectionHiddenLabelCount>0)Text(dc,$"+{ProjectionHiddenLabelCount} IDs",side.Bounds.Right-42,side.Bounds.Top-21,10);
        // The projection curves need display data. The observed curve comes from the active
        // projection when there is one, otherwise from the display.
        if(display!=null)
        {
            double max=ProjectionMaximum;
            dc.PushClip(new RectangleGeometry(side.Bounds));
            var observed=HasActiveProjection?map.Projection!.Observed:display.Projection;
            // Local helper that drops non-positive or non-finite q and maps each value through the
            // shared maximum. Only the observed curve is filled.
            void line(IEnumerable<(double q,double value)> values,Brush brush,bool filled=false,bool dashed=false,bool dotted=false,DashStyle? bandStyle=null){
                side.DrawCurve(dc,values.Where(p=>double.IsFinite(p.q)&&p.q>0)
                                        .Select(p=>new Point(side.Point(p.value,max,Y(p.q,rect)).X,side.Point(p.value,max,Y(p.q,rect)).Y)),
                               new Pen(PlotSeries(brush),filled?1.5:1.3){DashStyle=bandStyle ?? (dotted?DashStyles.Dot:dashed?DashStyles.Dash:DashStyles.Solid)},
                               filled?new SolidColorBrush(Dark?Color.FromArgb(28,128,181,255):Color.FromArgb(24,45,80,190)):null);
            }
            // The observed values are read by axis index, so they pair with map.Axis entry for
            // entry.
            line(map.Axis.Select((q,i)=>(q,observed[i])),Brushes.RoyalBlue,true);
            if(HasActiveProjection&&map.Projection is { } overlay){
                var axis=SideProjectionVisual.CurveAxis(map.Axis,overlay,logLow,logHigh);
                // The model sum is recomputed on the curve axis as the sum of every band's density
                // and drawn dashed.
                line(axis.Select(q=>(q,Enumerable.Range(0,overlay.Bands.Length).Sum(k=>SideProjectionVisual.BandDensity(overlay,k,q)))),Brushes.SlateGray,dashed:true);
                for(int k=0;k<overlay.Bands.Length;k++)
                    line(axis.Select(q=>(q,SideProjectionVisual.BandDensity(overlay,k,q))),BandColors[k%BandColors.Length],bandStyle:BandEvidenceVisual.Dash(projectionEvidence,overlay.Bands[k].Id));
                // Unassigned density is drawn only when it matches the axis length and covers more
                // than 1e-6 of the area.
                if(overlay.Unassigned.Length==map.Axis.Length&&overlay.UnassignedAreaFraction>1E-6)line(map.Axis.Select((q,i)=>(q,overlay.Unassigned[i])),PlotBrush("MutedBrush"),dotted:true);
                if(projectionEvidence is { } evidence)BandEvidenceVisual.DrawMaxima(dc,evidence,map.Axis,side,max,q=>Y(q,rect),PlotBrush("InkBrush"),2.8);
            }
            // Labels are drawn after the clip is popped so they may extend past the curve area; a
            // leader line joins each anchor to its label.
            dc.Pop();foreach(var label in ProjectionLabels)
            {
                var brush=PlotSeries(BandColors[label.Band%BandColors.Length]);dc.DrawLine(new Pen(brush,.8),label.Anchor,new(label.Bounds.Left-3,label.Bounds.Top+7));
                Text(dc,BandEvidenceVisual.MarkedId(projectionEvidence,label.Id),label.Bounds.Left,label.Bounds.Top,11,brush);
            }
            // The unassigned share of the area is printed as a percentage below the map when it is
            // above 1e-6.
            if(HasActiveProjection&&map.Projection is {} unassignedProjection&&unassignedProjection.UnassignedAreaFraction>1E-6)Text(dc,(PlotLanguage=="es"?"Sin asignar":"Unassigned")+" "+unassignedProjection.UnassignedAreaFraction.ToString("P1",PlotCulture),side.Bounds.Left,rect.Bottom+37,10);
        }
        DrawProjectionLegend(dc);
        string status;
        // Without the continuous field the status names the representation; with it, it reports
        // observed and interpolated column counts and relative error.
        if(!ShowContinuousField)status=map.Representation=="model"?(PlotLanguage=="es"?"MODELO + señal conservada":"MODEL + preserved signal"):"ORIGINAL";
        else status=PlotLanguage=="es"
            ? $"Campo 2D · {map.ContinuousMassField.ObservedColumns} columnas observadas + {map.ContinuousMassField.InterpolatedColumns} interpoladas · error {map.ContinuousMassField.RelativeError.ToString("P2",PlotCulture)}"
            : $"2D field · {map.ContinuousMassField.ObservedColumns} observed + {map.ContinuousMassField.InterpolatedColumns} interpolated columns · error {map.ContinuousMassField.RelativeError.ToString("P2",PlotCulture)}";
        string state=status;
        // The status line is drawn only when 64 px remain below the map, so it never collides with
        // the footer.
        if(rect.Bottom+64<=ActualHeight)Text(dc,$"{state} · {map.Raw.SolverStatus} · {(PlotLanguage=="es"?"residuo":"residual")} {map.Raw.RelativeResidual.ToString("P1",PlotCulture)}",rect.Left,rect.Bottom+50,10);
        var figure = FieldReviewFigure();if(figure is not null)dc.DrawText(figure,new Point(66,ActualHeight-7-figure.Height));
        if(ProjectionReviewFigure()is{}review)dc.DrawText(review,ProjectionReviewFigureBounds.TopLeft);
    }

    /// <summary>
    /// Legend beside the projection panel. An active projection gets four entries (total or
    /// observed, model sum, components, unassigned); otherwise two, in 13 px rows.
    /// </summary>
    private void DrawProjectionLegend(DrawingContext dc)
    {
        bool spanish=PlotLanguage=="es";double x=MapRect.Right+18;
        Text(dc,spanish?"03   PROYECCIÓN":"03   PROJECTION",x,4,11,PlotBrush("InkBrush"));
        bool gaussian=map?.Projection?.IsFreeGaussianOrder==true;
        (string label,SolidColorBrush brush,DashStyle style)[] items=HasActiveProjection
            ? [(gaussian?spanish?"Observada":"Observed":"Total",Brushes.RoyalBlue,DashStyles.Solid),(spanish?"Suma modelo":"Model sum",Brushes.SlateGray,DashStyles.Dash),
               (map?.Projection?.IsDictionaryMarginal==true?spanish?"Átomos 2D":"2D atoms":gaussian?spanish?"Gaussianas 1D":"1D Gaussians":spanish?"Componentes 1D":"1D components",Brushes.MediumVioletRed,DashStyles.Solid),
               (spanish?"Sin asignar":"Unassigned",Brushes.Gray,DashStyles.Dot)]
            : [("Total",Brushes.RoyalBlue,DashStyles.Solid),(spanish?"Sin ajuste":"No fit",Brushes.SlateGray,DashStyles.Solid)];
        for(int i=0;i<items.Length;i++)
        {
            double y=30+i*13;var item=items[i];dc.DrawLine(new Pen(PlotSeries(item.brush),1.4){DashStyle=item.style},new(x,y+5),new(x+13,y+5));
            Text(dc,item.label,x+18,y,9);
        }
    }
    /// <summary>
    /// The region tool or Shift starts a marquee instead of a selection. A double-click inside any
    /// panel is marked handled.
    /// </summary>
    private void Click(object sender,MouseButtonEventArgs e){
        Focus();var p=e.GetPosition(this);
        if((RegionTool||(Keyboard.Modifiers&ModifierKeys.Shift)!=0)){if(BeginMarquee(p))e.Handled=true;return;}
        HandlePointer(p,e.ClickCount);
        if(e.ClickCount==2&&(SpectralRect.Contains(p)||map!=null&&(MapRect.Contains(p)||ProjectionVisual.Bounds.Contains(p))))e.Handled=true;
    }
    /// <summary>
    /// Resolves a pointer action in a fixed order: reference marker, then double-click actions
    /// (projection fit, spectral peak activation, local signal on the map). Next come projection
    /// hits, reference cells and map peaks, and last a plain ppm selection. The first match
    /// returns.
    /// </summary>
    internal void HandlePointer(Point at,int clicks)
    {
        var reference=ReferenceAt(at);if(reference is not null){SelectedPpm?.Invoke(reference.Ppm);Hover?.Invoke(reference.Description);return;}
        if(study==null)return;
        if(clicks==2&&map!=null&&ProjectionVisual.Bounds.Contains(at)){FitSignals();return;}
        if(clicks==2&&SpectralRect.Contains(at)){
            // Search radius is max(2 sample steps, min(.12 ppm, 12 px in ppm)). Example: 10 ppm
            // over 600 px makes 12 px .2 ppm, capped at .12.
            double step=Math.Abs(study.Ppm[1]-study.Ppm[0]),tolerance=Math.Max(2*step,Math.Min(.12,(xHigh-xLow)*12/SpectralRect.Width));ActivatePeak(PpmAt(at.X,SpectralRect),tolerance);return;}
        // Reports the index of the raw ppm column nearest the clicked ppm.
        if(clicks==2&&map!=null&&MapRect.Contains(at)){double localPpm=PpmAt(at.X,MapRect);LocalSignalRequested?.Invoke(Enumerable.Range(0,map.Raw.Ppm.Length).MinBy(j=>Math.Abs(map.Raw.Ppm[j]-localPpm)));return;}
        if(map?.Projection is{} projection&&display!=null)
        {
            if(ProjectionVisual.Bounds.Contains(at)){
                // A click on a band label picks that band directly, before any curve-distance
                // search.
                var hit=ProjectionLabels.FirstOrDefault(x=>x.Bounds.Contains(at));if(hit is not null){BandPicked?.Invoke(hit.Band);return;}
                // best starts at 100, a squared distance, so only curve points within 10 px can
                // win; points less than 0.35 px from the origin are ignored.
                double max=ProjectionMaximum;double best=100;int band=-1;
                var axis=SideProjectionVisual.CurveAxis(map.Axis,projection,logLow,logHigh);
                for(int k=0;k<projection.Bands.Length;k++)foreach(double q in axis)
                {double value=SideProjectionVisual.BandDensity(projection,k,q);if(ProjectionVisual.CurveWidth*value/max<.35)continue;double d=(ProjectionVisual.Point(value,max,Y(q,MapRect))-at).LengthSquared;if(d<best){best=d;band=k;}}
                // An unassigned point closer than every band point sets the result to -1.
                if(projection.Unassigned.Length==map.Axis.Length)
                    for(int j=0;j<map.Axis.Length;j++)
                    {
                        if(!double.IsFinite(map.Axis[j])||map.Axis[j]<=0||ProjectionVisual.CurveWidth*projection.Unassigned[j]/max<.35)continue;
                        double d=(ProjectionVisual.Point(projection.Unassigned[j],max,Y(map.Axis[j],MapRect))-at).LengthSquared;if(d<best){best=d;band=-1;}
                    }
                // Reports -1 when no curve point is within 10 px, which the host can treat as
                // clearing the band.
                BandPicked?.Invoke(band);
                return;
            }
        }
        if(map!=null)for(int i=0;i<map.Calibration.References.Length;i++)if(ReferenceCell(i).Contains(at)){SelectedPpm?.Invoke(map.Calibration.References[i].Ppm);return;}
        if(at.X<SpectralRect.Left||at.X>SpectralRect.Right)return;
        if(map?.Projection is{} geometry&&MapRect.Contains(at)){
            var hit=geometry.Bands.SelectMany((b,i)=>b.Peaks.Select(p=>new{Index=i,Peak=p,Distance=Math.Pow(X(p.Ppm,MapRect)-at.X,2)+Math.Pow(Y(p.Q,MapRect)-at.Y,2)})).OrderBy(x=>x.Distance).FirstOrDefault();
            // Map peaks count within 15 px. A double-click activates the local maximum within
            // max(.012 ppm, 2 steps); a single click selects the band and the peak's ppm.
            if(hit is not null&&hit.Distance<15*15){ if(clicks==2)ActivatePeak(hit.Peak.Ppm,Math.Max(.012,2*Math.Abs(study.Ppm[1]-study.Ppm[0])));else{BandPicked?.Invoke(hit.Index);SelectedPpm?.Invoke(hit.Peak.Ppm);Selection=hit.Peak.Ppm;InvalidateVisual();}return;}
        }
        double ppm=PpmAt(at.X,SpectralRect);
        // In the spectral panel the ppm snaps to a detected peak when Signals.PeakAt finds one;
        // below it the raw ppm is kept.
        if(SpectralRect.Contains(at)){BandPicked?.Invoke(-1);ppm=Signals.PeakAt(spectralPeaks,ppm)?.Ppm??ppm;}
        SelectedPpm?.Invoke(ppm);Selection=ppm;InvalidateVisual();
    }
    /// <summary>
    /// Finds the local maximum near ppm within radius and makes it the marked peak and the
    /// selection. It then raises BandPicked(-1), SelectedPpm and PeakActivated in that order. It
    /// throws when no study is loaded.
    /// </summary>
    internal SelectedMaximum ActivatePeak(double ppm,double radius)
    {
        var activated=Signals.LocalMaximum(study??throw new InvalidOperationException("Abra una adquisición primero."),ppm,radius);BandPicked?.Invoke(-1);SelectedPpm?.Invoke(activated.Ppm);Selection=activated.Ppm;MarkedPeak=activated;InvalidateVisual();PeakActivated?.Invoke(activated);return activated;
    }
    /// <summary>
    /// Sends a double-click at the given ppm, 60 % down the spectral panel, through the normal
    /// pointer path.
    /// </summary>
    internal void SmokeDoubleClick(double ppm)=>HandlePointer(new(X(ppm,SpectralRect),SpectralRect.Top+SpectralRect.Height*.6),2);
    internal void SmokeMapDoubleClick(double ppm)=>HandlePointer(new(X(ppm,MapRect),MapRect.Top+MapRect.Height*.5),2);

    /// <summary>
    /// Converts a projection bin into its on-screen curve point and clicks there, so band picking
    /// follows the real hit-test; band -1 uses the unassigned curve.
    /// </summary>
    internal void SmokeProjectionClick(int band,int bin)
    {var projection=map!.Projection!;double value=band<0?projection.Unassigned[bin]:projection.Profiles[band][bin];HandlePointer(ProjectionVisual.Point(value,ProjectionMaximum,Y(map.Axis[bin],MapRect)),1);}
    /// <summary>
    /// True while Move owns the ToolTip, so leaving a hint zone or the element clears only the
    /// tooltip this code set.
    /// </summary>
    private bool showingProjectionLegendTip;
    /// <summary>
    /// An active drag only moves the clamped marquee end. Otherwise hover zones are checked in
    /// order: marker, reference cell, legend, projection panel, then spectra or map. The last
    /// builds a status string for Hover.
    /// </summary>
    private void Move(object sender,MouseEventArgs e){
        if(dragStart is not null){dragEnd=ClampedPoint(e.GetPosition(this),dragArea);InvalidateVisual();e.Handled=true;return;}
        var referenceMarker=ReferenceAt(e.GetPosition(this));if(referenceMarker is not null){HoverTarget?.Invoke(null);Hover?.Invoke(referenceMarker.Description);ToolTip=referenceMarker.Description;showingProjectionLegendTip=true;return;}
        if(map!=null)for(int i=0;i<map.Calibration.References.Length;i++)if(ReferenceCell(i).Contains(e.GetPosition(this))){string text=map.Calibration.References[i].Name+" · "+ReferenceValues(i)+"\nD / 10⁻⁹ m²/s";HoverTarget?.Invoke(null);Hover?.Invoke(text);ToolTip=text;showingProjectionLegendTip=true;return;}
        if(map is not null&&ProjectionLegendBounds.Contains(e.GetPosition(this))){HoverTarget?.Invoke(null);Hover?.Invoke(ProjectionLegendText);ToolTip=ProjectionLegendText;showingProjectionLegendTip=true;return;}
        if(showingProjectionLegendTip){ToolTip=null;showingProjectionLegendTip=false;}
        if(map!=null&&ProjectionVisual.Bounds.Contains(e.GetPosition(this))){
            string text=PlotLanguage=="es"
                ? "Rueda: ampliar el eje D/M. Doble clic: restaurar la vista. Escala lineal común para todas las curvas."
                : "Wheel: zoom the D/M axis. Double-click: reset the view. All curves share one linear intensity scale.";
            if(ProjectionHiddenLabelCount>0)text+="\n"+(PlotLanguage=="es"
                ? "Más etiquetas: seleccione una banda; todas las curvas siguen visibles."
                : "More labels: select a band; all curves remain visible.");
            HoverTarget?.Invoke(null);Hover?.Invoke(text);ToolTip=text;showingProjectionLegendTip=true;return;
        }
        if(study==null)return;
        var p=e.GetPosition(this);if(p.X<SpectralRect.Left||p.X>SpectralRect.Right){HoverTarget?.Invoke(null);return;}
        double ppm=PpmAt(p.X,SpectralRect);string s=$"δ {ppm:F4} ppm";HoverPpm?.Invoke(ppm);
        // On the map the hover target is the nearest band peak within 15 px (225 squared), limited
        // to the selected band when there is one.
        if(map?.Projection is{} projection&&MapRect.Contains(p))
        {var hit=projection.Bands.SelectMany((band,i)=>band.Peaks.Select(peak=>new{Index=i,Peak=peak,Distance=Math.Pow(X(peak.Ppm,MapRect)-p.X,2)+Math.Pow(Y(peak.Q,MapRect)-p.Y,2)})).Where(x=>selectedBand<0||x.Index==selectedBand).MinBy(x=>x.Distance);HoverTarget?.Invoke(hit is not null&&hit.Distance<=225?new(hit.Peak.Ppm,hit.Index,hit.Peak.Q):null);}
        else HoverTarget?.Invoke(SpectralRect.Contains(p)?new(ppm,-1,null):null);
        if(map!=null&&MapRect.Contains(p)){
            // Reads q at the pointer with the same inverse log mapping as LogAt.
            double q=Math.Pow(10,logHigh-(p.Y-MapRect.Top)/MapRect.Height*(logHigh-logLow));s+=$" · {(map.Options.Mass.Model=="DOSY"?"D":"M aparente")} {q:G5} {(map.Options.Mass.Model=="DOSY"?"×10⁻⁹ m²/s":"Da")}";
            // Appends the attenuation decision of the nearest raw column; without attenuation data
            // the appended text is empty.
            int column=Enumerable.Range(0,map.Raw.Ppm.Length).MinBy(i=>Math.Abs(map.Raw.Ppm[i]-ppm));s+=" · "+map.Raw.Attenuation?.Columns[column].Decision;
            if(map.Options.Mass.Model=="DOSY"&&map.Calibration.RadiusAngstrom(q) is {} radius)s+=$" · Rh {radius:F2} Å (η revisada)";
            if(map.Projection is {} selected&&selectedBand>=0&&selectedBand<selected.Bands.Length)
            {
                var selectedProfile=selected.Bands[selectedBand];
                if(selectedProfile.IsCensoredContinuous)s+=" · "+selectedProfile.Id+": "+selected.BandEvidenceDescription(selectedBand,PelbeTor.Core.UiText.Language);
                else
                {
                    var moments=DistributionAnalysis.BandMoments(map,selectedBand);
                    // Shows the selected band's peak and mean and, for DOSY, the mean Rh;
                    // otherwise the apparent PDI, with a fallback word when that moment is null.
                    s+=$" · {selectedProfile.Id}: pico {moments.Peak:G4} · media {moments.Mean:G4}"+(map.Options.Mass.Model=="DOSY"
                        ? " · Rh medio "+(moments.MeanRhAngstrom?.ToString("G4")??"η pendiente")+" Å"
                        : " · PDI aparente "+(moments.ApparentPdi?.ToString("G4")??"no definido"));
                }
            }
        }
        Hover?.Invoke(s);
    }
    /// <summary>
    /// Ignored during a marquee. Shift limits zoom to ppm and Control to the log axis, but only
    /// where the panel under the pointer allows that axis.
    /// </summary>
    private void Wheel(object sender,MouseWheelEventArgs e)
    {
        if(dragStart!=null){e.Handled=true;return;}
        var restriction=(Keyboard.Modifiers&ModifierKeys.Shift)!=0?PrimeZoomAxes.Ppm:(Keyboard.Modifiers&ModifierKeys.Control)!=0?PrimeZoomAxes.Q:PrimeZoomAxes.Both;
        e.Handled=e.Delta!=0&&ZoomAtPanel(e.GetPosition(this),WheelFactor(e.Delta),restriction);
    }
    /// <summary>
    /// One notch (delta 120) gives .8, a 20 % zoom in; -120 gives 1.25. Clamping to five notches
    /// bounds the factor between about .33 and 3.05.
    /// </summary>
    private static double WheelFactor(int delta)=>Math.Pow(.8,Math.Clamp(delta/120.0,-5,5));
    /// Pane-local wheel path used by pointer-aware smoke tests: no synthetic key
    /// modifiers are needed to verify its independent-axis contract.
    internal bool HandleWheel(Point p,int delta)=>delta!=0&&ZoomAtPanel(p,WheelFactor(delta),PrimeZoomAxes.Both);
    /// <summary>
    /// Renders the on-screen view at twice its DIP size and 192 dpi, reusing the cached field
    /// bitmap. Example: a 500 × 300 DIP plot gives a 1000 × 600 PNG.
    /// </summary>
    public void ExportPng(string path)
    {
        // RenderTargetBitmap sizes by effective DPI, so do not also multiply by
        // DPI. ActualWidth/Height is the on-screen element size in DIPs.
        UpdateLayout();
        int width=Math.Max(1,(int)Math.Ceiling(ActualWidth*2)),height=Math.Max(1,(int)Math.Ceiling(ActualHeight*2));
        var visual=new DrawingVisual();using(DrawingContext dc=visual.RenderOpen())DrawPlot(dc,bitmap);
        RenderTargetBitmap arm=new(width,height,192,192,PixelFormats.Pbgra32);
        arm.Render(visual);
        // A WPF software renderer can produce a well-formed all-transparent PNG
        // in an unsuitable session. Validate pixels, not just the metadata.
        var pixels=new byte[width*height*4];arm.CopyPixels(pixels,width*4,0);
        // Fails when every alpha byte is zero, so a blank render is reported instead of saved.
        if(!pixels.Where((b,i)=>i%4==3).Any(b=>b>0))throw new InvalidOperationException("El motor gráfico WPF no ha generado píxeles. No se exportará una figura vacía; vuelva a intentarlo con una sesión gráfica disponible.");
        PngBitmapEncoder encoder=new();encoder.Frames.Add(BitmapFrame.Create(arm));
        using FileStream file=File.Create(path);encoder.Save(file);
    }
    /// <summary>
    /// Export at a chosen pixel width. The field bitmap is rebuilt at MapRect size times the export
    /// scale, and spectral detail rises with that scale, never below 1.
    /// </summary>
    public void ExportPng(string path,PngExportOptions options,bool overwrite=false,CancellationToken ct=default)
    {
        ArgumentNullException.ThrowIfNull(options);options.Validate();
        // The cancellation token reaches CreateBitmap, so a long field rasterisation can stop
        // between rows.
        PngPlotExporter.Export(path,this,options,dc=>{var scale=options.PixelWidth/ActualWidth;var image=map==null?null:CreateBitmap(Math.Max(1,(int)Math.Ceiling(MapRect.Width*scale)),Math.Max(1,(int)Math.Ceiling(MapRect.Height*scale)),ct);DrawPlot(dc,image,Math.Max(1,scale));},overwrite,ct);
    }
    /// <summary>
    /// Hit-test for markers: within 12 px of the centre or inside the label box; the first marker
    /// in list order wins.
    /// </summary>
    public ReferenceMarker? ReferenceAt(Point point)=>VisibleReferenceMarkers.FirstOrDefault(m=>(m.Point-point).Length<=12||m.LabelBounds.Contains(point));
    public string DescribeReference(Point point)=>ReferenceAt(point)?.Description??"";
    public sealed record ReferenceMarker(string Name,double Ppm,double Coordinate,Point Point,Rect LabelBounds,string Description);
    // The view shares one y-range across all traces.
    private readonly record struct SignedScale(double Low,double High)
    {
        /// <summary>
        /// Maps a value into the rectangle with 5 px padding at top and bottom. The normalised
        /// offset is clamped to ±1000 heights so extreme values stay drawable. Example: scale -1..1
        /// in a 110 px panel at top 0 puts 0 at y 55.
        /// </summary>
        internal double Y(double value,Rect rect)=>rect.Top+5+Math.Clamp((High-value)/(High-Low),-1000,1000)*(rect.Height-10);
    }
    /// <summary>
    /// One viewport: X0/X1 in ppm, L0/L1 in log10 units; used for history, the domain and
    /// comparisons.
    /// </summary>
    private readonly record struct Frame(double X0,double X1,double L0,double L1);
    /// <summary>
    /// Draws a ring-and-cross marker for each reference whose coordinate resolves and falls inside
    /// the map. Each gets a trimmed label box and a tooltip description, and
    /// VisibleReferenceMarkers is rebuilt for hit-testing.
    /// </summary>
    private void DrawReferenceMarkers(DrawingContext dc,Rect rect)
    {
        VisibleReferenceMarkers=[];
        if(map==null)return;
        var markers=new List<ReferenceMarker>();bool spanish=PlotLanguage=="es";bool m=map.Options.Mass.Model!="DOSY";
        foreach(var reference in map.Calibration.References)
        {
            if(!PelbeTor.Core.DosyReferenceCoordinate.TryGet(map.Raw.MeasuredD,reference.MeasuredD,map.Axis,out double coordinate))continue;
            var point=new Point(X(reference.Ppm,rect),Y(coordinate,rect));
            if(!rect.Contains(point))continue;var brush=PlotSeries(Brushes.DarkOrange);var pen=new Pen(brush,1.8);
            dc.DrawEllipse(PlotBrush("PanelBrush"),pen,point,6,6);dc.DrawLine(pen,point-new Vector(9,0),point+new Vector(9,0));dc.DrawLine(pen,point-new Vector(0,9),point+new Vector(0,9));
            // The label sits 120 px left of and 24 px above the marker, clamped inside the map;
            // its width is at most 140 px and at most the map width less 8.
            string label=reference.Name+(m?" · M eq.":" · D");double labelWidth=Math.Max(1,Math.Min(140,rect.Width-8));var bounds=new Rect(Math.Clamp(point.X-120,rect.Left+4,Math.Max(rect.Left+4,rect.Right-labelWidth-4)),Math.Clamp(point.Y-24,rect.Top+3,Math.Max(rect.Top+3,rect.Bottom-20)),labelWidth,17);
            dc.DrawRoundedRectangle(PlotBrush("PanelBrush"),null,bounds,3,3);var labelText=new FormattedText(label,PlotCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),10,brush,VisualTreeHelper.GetDpi(this).PixelsPerDip){MaxTextWidth=Math.Max(1,bounds.Width-6),MaxLineCount=1,Trimming=TextTrimming.CharacterEllipsis};
            dc.PushClip(new RectangleGeometry(bounds));dc.DrawText(labelText,new Point(bounds.Left+3,bounds.Top+1));dc.Pop();
            double d=reference.MeasuredD*map.Calibration.TotalFactor;var detail=$"{reference.Name} · δ {reference.Ppm.ToString("F4",PlotCulture)} ppm\nD {d.ToString("G5",PlotCulture)} ×10⁻⁹ m²/s"+(map.Calibration.RadiusAngstrom(d) is {} radius?$" · Rh {radius.ToString("G4",PlotCulture)} Å":"");
            if(m)detail+="\n"+(spanish?$"M eq. = {coordinate.ToString("G5",PlotCulture)} Da: coordenada equivalente de la escala seleccionada, NO masa molecular real del patrón.":$"M eq. = {coordinate.ToString("G5",PlotCulture)} Da: equivalent selected-axis coordinate, NOT the reference's true molecular mass.");
            detail+="\n"+(spanish?"Sólo marcador; no añade amplitud, componentes ni momentos. Factores aplicados una sola vez.":"Marker only; adds no amplitude, components or moments. Factors applied once.");
            markers.Add(new(reference.Name,reference.Ppm,coordinate,point,bounds,detail));
        }
        VisibleReferenceMarkers=markers.ToArray();
    }
    internal bool RegionTool { get; private set; }
    internal bool CanBack => past.Count>0;
    /// <summary>The region tool needs a loaded spectrum to draw on.</summary>
    internal bool CanActivateRegionTool => study != null;
    private Frame CurrentFrame => new(xLow,xHigh,logLow,logHigh);
    /// <summary>
    /// Arming or disarming cancels any drag first; the cross cursor shows that clicks now start a
    /// marquee.
    /// </summary>
    internal void ArmRegion(bool on){CancelMarquee();RegionTool=on;Cursor=on?Cursors.Cross:null;}
    /// <summary>
    /// Skips a frame equal to the newest entry, and removes the oldest once 32 are stored.
    /// </summary>
    private void Remember(Frame state){if(past.Count>0&&past[^1]==state)return;if(past.Count>=32)past.RemoveAt(0);past.Add(state);}
    private void FinishFrame(Frame previous)
    {
        // History is skipped during Set or when the view did not change; the bitmap is rebuilt
        // either way.
        if(!settingData&&previous!=CurrentFrame)Remember(previous);RebuildBitmap();InvalidateVisual();
    }
    /// <summary>
    /// The domain contains the current viewport at call time, so a wider fitted view stays
    /// reachable by wheel zoom.
    /// </summary>
    private void SetDomain()
    {
        if(study==null)return;
        var columns=map?.Axis.Where(q=>double.IsFinite(q)&&q>0).Select(Math.Log10).ToArray()??[];
        domain=new(Math.Min(xLow,study.Ppm.Min()),Math.Max(xHigh,study.Ppm.Max()),columns.Length==0?logLow:Math.Min(logLow,columns.Min()),columns.Length==0?logHigh:Math.Max(logHigh,columns.Max()));
    }
    /// <summary>
    /// Restores the newest stored frame without pushing the current one, so repeated Back walks
    /// steadily older. The domain is not recomputed.
    /// </summary>
    internal bool BackZoom()
    {
        if(!CanBack||study==null)return false;
        CancelMarquee();var previous=past[^1];past.RemoveAt(past.Count-1);
        (xLow,xHigh,logLow,logHigh)=previous;RebuildBitmap();InvalidateVisual();return true;
    }
    /// <summary>
    /// The spectral panel zooms ppm only, the map both axes and the projection panel the log axis
    /// only; they are tested in that order.
    /// </summary>
    private (Rect Rect,PrimeZoomAxes Axes) PanelAt(Point p)
    {
        if(study==null)return(Rect.Empty,PrimeZoomAxes.None);
        if(SpectralRect.Contains(p))return(SpectralRect,PrimeZoomAxes.Ppm);
        if(map!=null&&MapRect.Contains(p))return(MapRect,PrimeZoomAxes.Both);
        if(map!=null&&ProjectionVisual.Bounds.Contains(p))return(ProjectionVisual.Bounds,PrimeZoomAxes.Q);
        return(Rect.Empty,PrimeZoomAxes.None);
    }
    /// <summary>
    /// Scales the span by factor about anchor, keeping the anchor at the same relative position,
    /// and clamps it to the full range. The span is at least min(full, minSpan). Example: 0..10
    /// with anchor 2.5, factor .8 and full 0..12 gives 0.5..8.5. A target equal to the full range
    /// snaps to it.
    /// </summary>
    private static bool FitSpan(double anchor,double low,double high,double fullLow,double fullHigh,double minSpan,double factor,out double a,out double b)
    {
        a=low;b=high;if(!double.IsFinite(factor)||factor<=0||!(high>low)||!(fullHigh>fullLow))return false;
        double span=high-low,full=fullHigh-fullLow,target=Math.Clamp(span*factor,Math.Min(full,minSpan),full);
        if(target==full){a=fullLow;b=fullHigh;return true;}
        double rawA=anchor-(anchor-low)/span*target;a=Math.Clamp(rawA,fullLow,fullHigh-target);b=a+target;return double.IsFinite(a)&&double.IsFinite(b)&&b>a;
    }
    internal bool ZoomAtPanel(Point p,double factor,PrimeZoomAxes restriction=PrimeZoomAxes.Both)
    {
        // The requested restriction is intersected with the axes the panel supports; no common
        // axis means no zoom.
        var(rect,panelAxes)=PanelAt(p);var axes=panelAxes&restriction;if(axes==PrimeZoomAxes.None||!double.IsFinite(factor)||factor<=0)return false;
        var previous=CurrentFrame;double a0=xLow,a1=xHigh,b0=logLow,b1=logHigh;
        // If either axis fails, the method returns before any field changes, so the view never
        // half-updates.
        if((axes&PrimeZoomAxes.Ppm)!=0&&!FitSpan(PpmAt(p.X,rect),a0,a1,domain.X0,domain.X1,MinPpmSpan,factor,out a0,out a1))return false;
        if((axes&PrimeZoomAxes.Q)!=0&&!FitSpan(LogAt(p.Y),b0,b1,domain.L0,domain.L1,MinLogSpan,factor,out b0,out b1))return false;
        // A zoom that changes nothing, such as one already at the full range, still counts as
        // handled but adds no history.
        var next=new Frame(a0,a1,b0,b1);if(next==previous)return true;
        (xLow,xHigh,logLow,logHigh)=next;FinishFrame(previous);return true;
    }
    /// <summary>
    /// Two sample steps of the study's ppm grid, or 1e-6 ppm with fewer than two points.
    /// </summary>
    private double MinPpmSpan=>study is { Ppm.Length:>1 }? Math.Max(1e-12,2*Math.Abs(study.Ppm[0]-study.Ppm[1])):1e-6;
    /// <summary>
    /// At most .005 decade, and never more than the domain's own log span.
    /// </summary>
    private double MinLogSpan=>Math.Max(1e-10,Math.Min(.005,domain.L1-domain.L0));
    private double LogAt(double y)=>logHigh-(y-MapRect.Top)/MapRect.Height*(logHigh-logLow);
    /// <summary>
    /// Zooms about the centre of the map, or of the spectra when there is no map, through the same
    /// path as the wheel.
    /// </summary>
    internal bool CenterZoom(double factor,PrimeZoomAxes axes)
    {
        if(study==null)return false;var rect=map==null?SpectralRect:MapRect;
        return ZoomAtPanel(new(rect.Left+rect.Width/2,rect.Top+rect.Height/2),factor,axes);
    }
    /// <summary>
    /// Starts a marquee in the panel under the point; if mouse capture fails the drag state is
    /// reset and the click is left unhandled.
    /// </summary>
    private bool BeginMarquee(Point at)
    {
        var(rect,axes)=PanelAt(at);if(axes==PrimeZoomAxes.None)return false;
        dragStart=dragEnd=at;dragArea=rect;dragAxes=axes;
        if(!CaptureMouse()){dragStart=null;return false;}
        InvalidateVisual();return true;
    }
    private void CancelMarquee()
    {
        dragStart=null;if(IsMouseCaptured)ReleaseMouseCapture();InvalidateVisual();
    }
    private Point ClampedPoint(Point p,Rect r)=>new(Math.Clamp(p.X,r.Left,r.Right),Math.Clamp(p.Y,r.Top,r.Bottom));
    /// <summary>
    /// Drags under 6 px on an active axis are ignored. The larger x becomes the low ppm because the
    /// axis is reversed, and the larger y becomes the low log. Unlike wheel zoom the result is not
    /// clamped to the domain.
    /// </summary>
    internal bool ZoomRegion(Point start,Point finish)
    {
        var(rect,axes)=PanelAt(start);if(axes==PrimeZoomAxes.None)return false;var end=ClampedPoint(finish,rect);
        var previous=CurrentFrame;double a0=xLow,a1=xHigh,b0=logLow,b1=logHigh;
        if((axes&PrimeZoomAxes.Ppm)!=0)
        {
            if(Math.Abs(end.X-start.X)<6)return false;a0=PpmAt(Math.Max(start.X,end.X),rect);a1=PpmAt(Math.Min(start.X,end.X),rect);
            if(a1-a0<MinPpmSpan)return false;
        }
        if((axes&PrimeZoomAxes.Q)!=0)
        {
            if(Math.Abs(end.Y-start.Y)<6)return false;b0=LogAt(Math.Max(start.Y,end.Y));b1=LogAt(Math.Min(start.Y,end.Y));
            if(b1-b0<MinLogSpan)return false;
        }
        var next=new Frame(a0,a1,b0,b1);if(next==previous)return false;
        (xLow,xHigh,logLow,logHigh)=next;FinishFrame(previous);return true;
    }
    private void EndMarquee(object sender,MouseButtonEventArgs e)
    {
        // The capture is released before zooming so the redraw shows no marquee; the end point is
        // clamped in ZoomRegion.
        if(dragStart is not {} start)return;var finish=e.GetPosition(this);CancelMarquee();ZoomRegion(start,finish);e.Handled=true;
    }
    private void DrawMarquee(DrawingContext dc)
    {
        if(dragStart is not {} start)return;
        var selection=new Rect(start,dragEnd);
        // One-axis panels stretch the marquee across the full panel in the fixed dimension,
        // showing exactly what ZoomRegion will keep.
        if(dragAxes==PrimeZoomAxes.Ppm)selection=new(selection.Left,dragArea.Top,selection.Width,dragArea.Height);
        if(dragAxes==PrimeZoomAxes.Q)selection=new(dragArea.Left,selection.Top,dragArea.Width,selection.Height);
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(42,60,155,235)),new Pen(Brushes.DodgerBlue,1.5){DashStyle=DashStyles.Dash},selection);
    }
    private void ZoomKey(object sender,KeyEventArgs e)
    {
        // Escape cancels a drag and disarms the region tool; Backspace steps back; Home shows the
        // full range.
        if(e.Key==Key.Escape&&(dragStart is not null||RegionTool)){ArmRegion(false);e.Handled=true;return;}
        if(e.Key==Key.Back){e.Handled=BackZoom();return;}
        if(e.Key==Key.Home&&study!=null){FullRange();e.Handled=true;}
    }
    /// Raw-column membership at the exact saved screen resolution. Exact ties
    /// go to the lower column; -1 means a genuine gap.
    internal static int[] SavedColumns(double[] ppm,double[] widths,double left,double right,int pixels)
    {
        // Every pixel starts at -1. Zero pixels or an empty ppm range return that unchanged.
        var result=Enumerable.Repeat(-1,pixels).ToArray();if(pixels==0||!(right>left))return result;
        // Without widths, a uniform grid (steps equal within 1e-7 relative) gets |step| as every
        // width. Mismatched lengths leave every pixel -1.
        if(widths.Length==0&&ppm.Length>1){double step=ppm[1]-ppm[0];if(step!=0&&double.IsFinite(step)&&Enumerable.Zip(ppm,ppm.Skip(1),(a,b)=>b-a).All(d=>Math.Abs(d-step)<=1E-7*Math.Abs(step)))widths=Enumerable.Repeat(Math.Abs(step),ppm.Length).ToArray();}if(widths.Length!=ppm.Length)return result;
        var best=Enumerable.Repeat(double.PositiveInfinity,pixels).ToArray();double scale=(right-left);
        for(int j=0;j<ppm.Length;j++)
        {
            double center=ppm[j],width=widths[j];if(!double.IsFinite(center)||!double.IsFinite(width)||width<=0)continue;
            // First and last pixels whose centres fall inside the column's extent. Example: range
            // 0..10 over 10 px with a column at 5 ppm, width 2, gives pixels 4 and 5, centred at
            // 5.5 and 4.5 ppm.
            double a=Math.Ceiling((right-center-width*.5)/scale*pixels-.5),b=Math.Floor((right-center+width*.5)/scale*pixels-.5);
            if(a>=pixels||b<0)continue;int start=(int)Math.Max(0,a),stop=(int)Math.Min(pixels-1,b);
            // Where columns overlap, the pixel keeps the column whose centre is nearest its own
            // centre.
            for(int p=start;p<=stop;p++){double distance=Math.Abs(right-(p+.5)*scale/pixels-center);if(distance<best[p]){result[p]=j;best[p]=distance;}}
        }
        return result;
    }
    /// <summary>
    /// Band colours cycle by index modulo the array length in every overlay and label.
    /// </summary>
    private static readonly Brush[] BandColors=[Brushes.Teal,Brushes.DarkOrange,Brushes.MediumVioletRed,Brushes.RoyalBlue,Brushes.OliveDrab,Brushes.DarkViolet];
    /// <summary>
    /// Linear blend of two channel bytes, rounded; negative differences work because the arithmetic
    /// is done in int and double.
    /// </summary>
    private static byte Ramp(byte from,byte to,double fraction)=>(byte)Math.Round(from+(to-from)*fraction);
}
