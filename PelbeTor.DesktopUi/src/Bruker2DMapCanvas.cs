/*
 * Draws a 2D matrix as a heat map, with rows along the vertical axis and ppm columns across. Set
 * checks dimensions and finiteness, reduces the matrix to at most 1600×1000 pixels and stores a
 * frozen bitmap. OnRender draws that bitmap inside fixed margins with five tick labels per axis.
 * Clear drops the data so the empty-state text is shown.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>True spectrum/DOSY matrix from a recognized Bruker processed 2D package; not a download.</summary>
internal sealed class Bruker2DMapCanvas : FrameworkElement
{
    private double[] ppm = Array.Empty<double>();
    private double[] axis = Array.Empty<double>();
    private double[,] cells = new double[0, 0];
    private bool diffusion;
    private BitmapSource? bitmap;
    private string heading = "";
    /// <summary>
    /// The heading and diffusion flag are kept, so the old heading still appears above "No loaded
    /// matrix".
    /// </summary>
    internal void Clear(){ppm=Array.Empty<double>();axis=Array.Empty<double>();cells=new double[0,0];bitmap=null;InvalidateVisual();}
    internal void Set(double[] ppm,double[] axis,double[,] cells,bool diffusion,string heading)
    {
        if(cells.GetLength(0)!=axis.Length||cells.GetLength(1)!=ppm.Length||ppm.Length==0||axis.Length==0)throw new ArgumentException("Display matrix/axis dimensions differ.");
        this.ppm=ppm;this.axis=axis;this.cells=cells;this.diffusion=diffusion;this.heading=heading;
        // For example, 32768 ppm points give 1600 columns, each covering 20 or 21 cells (32768 /
        // 1600 = 20.48), with integer division setting the bin edges below.
        int w=Math.Min(1600,ppm.Length),h=Math.Min(1000,axis.Length);
        byte[] px=new byte[checked(w*h*4)];double max=0;
        foreach(double v in cells){if(!double.IsFinite(v))throw new ArgumentException("Nonfinite map cell.");max=Math.Max(max,Math.Abs(v));}
        for(int r=0;r<h;r++)for(int c=0;c<w;c++)
        {
            int x0=c*ppm.Length/w,x1=Math.Max(x0+1,(c+1)*ppm.Length/w),y0=r*axis.Length/h,y1=Math.Max(y0+1,(r+1)*axis.Length/h);
            // Keeps the signed cell with the largest magnitude in each bin, so narrow peaks and
            // negative dips survive the reduction.
            double peak=0;for(int ay=y0;ay<y1;ay++)for(int ax=x0;ax<x1;ax++)if(Math.Abs(cells[ay,ax])>Math.Abs(peak))peak=cells[ay,ax];
            // Square-root contrast is display-only; stored cells remain unchanged.
            double t=max>0?Math.Sqrt(Math.Abs(peak)/max):0;int i=4*(r*w+c);
            // In Bgra32 the first byte is blue, so t = 0 is white, a full positive cell is (B220,
            // G125, R45) and a full negative one is (B45, G95, R45).
            byte a=(byte)(255-210*t),b=(byte)(255-(peak<0?160:130)*t),red=(byte)(255-(peak<0?210:35)*t);
            px[i]=red;px[i+1]=b;px[i+2]=a;px[i+3]=255;
        }
        bitmap=BitmapSource.Create(w,h,96,96,PixelFormats.Bgra32,null,px,w*4);bitmap.Freeze();InvalidateVisual();
    }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Below this size nothing is drawn, not even the panel.
        if(ActualWidth<180||ActualHeight<140)return;
        Brush ink=D("InkBrush",Brushes.DarkSlateGray), panel=D("PanelBrush",Brushes.White), line=D("LineBrush",Brushes.LightGray);
        dc.DrawRoundedRectangle(panel,new Pen(line,1),new Rect(0,0,ActualWidth,ActualHeight),8,8);
        Label(heading,12,9,14,ActualWidth-24);
        if(bitmap is null){Label(UiText.Language=="es"?"Sin matriz cargada":"No loaded matrix",12,50);return;}
        // Large margins give the complete Bruker SI spectral/diffusion extent without hidden scrollbars.
        Rect r=new(72,65,Math.Max(50,ActualWidth-94),Math.Max(40,ActualHeight-135));
        dc.DrawImage(bitmap,r);dc.DrawRectangle(null,new Pen(line,1),r);
        // Ticks sit at 0, ¼, ½, ¾ and 1 of each index range, labelled with the nearest axis value.
        // Row 0 is at the top and ppm index 0 is at the left edge.
        for(int i=0;i<=4;i++){double f=i/4.0;int yi=(int)Math.Round(f*(axis.Length-1)),xi=(int)Math.Round(f*(ppm.Length-1));double y=r.Top+f*r.Height,x=r.Left+f*r.Width;Label(axis[yi].ToString("G4",UiText.Culture),4,y-6,10,65);Label(ppm[xi].ToString("G4",UiText.Culture),Math.Clamp(x-15,r.Left,ActualWidth-65),r.Bottom+5,10,65);}
        Label("δ / ppm",r.Left+r.Width/2-25,r.Bottom+25,11,100); Label(diffusion?"D / 10⁻⁹ m²/s":"row / fila",12,43,11,ActualWidth-24);
        Label(UiText.Language=="es"?"Color: raíz de |amplitud|; negativos en otro tono. Reducción sólo visual; celdas guardadas sin cambios.":"Colour: square-root |amplitude|; separate hue for negatives. Display-only reduction; stored cells unchanged.",12,ActualHeight-25,10,ActualWidth-24);

        // Theme brushes come from resources when present; otherwise fixed fallbacks are used.
        Brush D(string key,Brush fallback)=>TryFindResource(key) as Brush??fallback;
        void Label(string text,double x,double y,double size=11,double width=250)
        {
            // Text is wrapped to the given width and cut off at 52 device-independent units high.
            var ft=new FormattedText(text,UiText.Culture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),size,ink,VisualTreeHelper.GetDpi(this).PixelsPerDip){MaxTextWidth=Math.Max(1,width),MaxTextHeight=52};
            dc.DrawText(ft,new Point(x,y));
        }
    }
}
