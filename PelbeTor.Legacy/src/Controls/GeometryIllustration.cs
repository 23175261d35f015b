/*
 * Draws a small 3D-looking picture of a sphere, spheroid or cylinder directly onto a
 * DrawingContext, with a caption underneath. OnRender picks the shape by substring tests on
 * ShapeName. For a cylinder, DrawCylinder sizes a tilted body from AspectP. Otherwise
 * EllipsoidMetrics turns AspectQ into normalized semi-axes and a projected outline, which
 * DrawEllipsoid fills and overlays with wireframe curves and semi-axis arrows. Every 3D point goes
 * through Project, which uses the same fixed Yaw and Pitch as the outline math. Colors come from
 * theme resources with built-in fallbacks.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Globalization;
using System.Collections.Generic;

namespace PelbeTor.Desktop.Controls;

public sealed class GeometryIllustration : FrameworkElement
{
    public static readonly DependencyProperty ShapeNameProperty =
        DependencyProperty.Register(nameof(ShapeName), typeof(string), typeof(GeometryIllustration), new FrameworkPropertyMetadata("sphere", FrameworkPropertyMetadataOptions.AffectsRender));
    public string ShapeName { get => (string)GetValue(ShapeNameProperty); set => SetValue(ShapeNameProperty, value); }

    public static readonly DependencyProperty AspectPProperty =
        DependencyProperty.Register(nameof(AspectP), typeof(double), typeof(GeometryIllustration), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public double AspectP { get => (double)GetValue(AspectPProperty); set => SetValue(AspectPProperty, value); }

    public static readonly DependencyProperty AspectQProperty =
        DependencyProperty.Register(nameof(AspectQ), typeof(double), typeof(GeometryIllustration), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public double AspectQ { get => (double)GetValue(AspectQProperty); set => SetValue(AspectQProperty, value); }

    /// <summary>
    /// Bound in the constructor with SetResourceReference; because it AffectsRender, changing the
    /// "PaletteRevision" resource re-runs OnRender so the ThemeColor lookups pick up new values.
    /// </summary>
    public static readonly DependencyProperty PaletteRevisionProperty =
        DependencyProperty.Register("PaletteRevision", typeof(int), typeof(GeometryIllustration), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Fixed view angles of 20° and 24° in radians, shared by EllipsoidMetrics, DrawEllipsoid and
    /// Project, so the filled outline stays aligned with the wireframe.
    /// </summary>
    private const double Yaw = 20 * Math.PI / 180; private const double Pitch = 24 * Math.PI / 180;
    /// <summary>
    /// Non-ellipsoid shapes use q = 1 here, so the sphere path always gets valid spherical metrics
    /// whatever AspectQ holds; the metrics are recomputed on each access.
    /// </summary>
    public GeometryIllustrationMetrics IllustrationMetrics => EllipsoidMetrics(IsEllipsoid ? AspectQ : 1);
    /// <summary>
    /// Case-insensitive substring match; a null ShapeName gives false, and names matching neither
    /// test fall through to the sphere drawing.
    /// </summary>
    private bool IsEllipsoid => ShapeName?.Contains("ell", StringComparison.OrdinalIgnoreCase) == true || ShapeName?.Contains("eli", StringComparison.OrdinalIgnoreCase) == true;
    private bool IsCylinder => ShapeName?.Contains("cyl", StringComparison.OrdinalIgnoreCase) == true || ShapeName?.Contains("cil", StringComparison.OrdinalIgnoreCase) == true;
    public GeometryIllustration() => SetResourceReference(PaletteRevisionProperty, "PaletteRevision");
    private Color Cyan => ThemeColor("AccentColor", Color.FromRgb(98, 229, 216)); private Color Gold => ThemeColor("GoldColor", Color.FromRgb(234, 201, 137));
    protected override void OnRender(DrawingContext dc)
    {
        // A control smaller than 30×40 DIPs draws nothing beyond the base rendering.
        base.OnRender(dc); if (ActualWidth < 30 || ActualHeight < 40) return;
        // The bottom 29 DIPs are kept for the caption; e.g. a 200×240 control gives bottom 211,
        // center (100, 106.5) and scale min(58, 75.96) = 58, the on-screen length of a unit
        // semi-axis.
        var bottom = Math.Max(12, ActualHeight - 29); var center = new Point(ActualWidth / 2, bottom / 2 + 1); var scale = Math.Min(ActualWidth * .29, bottom * .36); var accent = IsEllipsoid ? Gold : Cyan;
        // Soft accent-tinted halo, slightly wider than tall, sits behind the shape.
        var dust = new RadialGradientBrush(Color.FromArgb(43,accent.R,accent.G,accent.B),Colors.Transparent){RadiusX=.5,RadiusY=.5,Center=new Point(.5,.5),GradientOrigin=new Point(.5,.5)};
        dc.DrawEllipse(dust,null,center,scale*1.52,scale*1.40);
        // Flattened shadow offset 5 DIPs right and placed near the base of the shape.
        dc.DrawEllipse(new RadialGradientBrush(Color.FromArgb(90,0,0,0),Colors.Transparent),null,new Point(center.X+5,center.Y+scale*.95),scale*1.12,scale*.23);
        // The cylinder test runs first, so a name matching both tests draws a cylinder.
        if (IsCylinder) DrawCylinder(dc, center, scale);
        else if (IllustrationMetrics.Valid) DrawEllipsoid(dc, center, scale, IllustrationMetrics, accent);
        else { var invalid = Text("Introduce Q > 0", 12, ThemeColor("ErrorColor", Color.FromRgb(245, 164, 146))); dc.DrawText(invalid, new Point(center.X - invalid.Width / 2, center.Y - invalid.Height / 2)); }
        // Caption order: cylinder shows P; otherwise a non-ellipsoid shows the sphere text;
        // otherwise invalid Q, the exact-sphere limit, or Q with "prolato" for Q < 1 and "oblato"
        // above.
        var legend = IsCylinder ? "P = " + AspectP.ToString("0.###",CultureInfo.CurrentCulture) + " · a/b" : !IsEllipsoid ? "a = b = c · esfera" : !IllustrationMetrics.Valid ? "Relación geométrica no válida" : IllustrationMetrics.Classification=="spherical" ? "Q = 1 · límite esférico" : "Q = " + AspectQ.ToString("0.###",CultureInfo.CurrentCulture) + " · " + (AspectQ < 1 ? "prolato · a > b" : "oblato · b > a");
        // The caption width is capped at the control width minus 8 and trimmed with an ellipsis;
        // it is centered but never left of x = 4.
        var note = Text(legend, 11, accent); note.MaxTextWidth = Math.Max(1, ActualWidth - 8); note.Trimming = TextTrimming.CharacterEllipsis; dc.DrawText(note, new Point(Math.Max(4, (ActualWidth - note.Width) / 2), ActualHeight - 22));
    }
    /// <summary>
    /// Normalizes the spheroid so its largest semi-axis is 1 and derives the outline it casts at
    /// Yaw/Pitch. A non-finite or non-positive q returns an invalid record filled with NaN.
    /// </summary>
    public static GeometryIllustrationMetrics EllipsoidMetrics(double q)
    {
        if (!double.IsFinite(q) || q <= 0) return new GeometryIllustrationMetrics("invalid", double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, false);
        // q = 2 gives a = 2, b = 0.5, c = 1; q = 0.5 gives a = 1, b = 1, c = 0.5. The values
        // passed on are b, c, c, so the first semi-axis over the other two is 1/q and the largest
        // is always 1.
        var a = Math.Max(1, q); var b = 1 / a; var c = q / a;
        var cv=Math.Cos(Yaw);var sv=Math.Sin(Yaw);var cp=Math.Cos(Pitch);var sp=Math.Sin(Pitch);
        // The three coefficients form the 2×2 quadratic form of the projected silhouette. Its
        // eigenvalues are center ± radial, so major is the root of the larger one, and minor
        // follows because the semi-axes' product equals the root of the determinant. Math.Max(0,
        // …) absorbs tiny negative rounding.
        var coeffA=cv*cv*b*b+sv*sv*c*c;var coeffB=sp*sp*sv*sv*b*b+cp*cp*c*c+sp*sp*cv*cv*c*c;var coeffC=sp*cv*sv*(c*c-b*b);var center=(coeffA+coeffB)/2;var radial=Math.Sqrt(((coeffA-coeffB)*(coeffA-coeffB))/4+coeffC*coeffC);var major=Math.Sqrt(Math.Max(0,center+radial));var minor=major==0?0:Math.Sqrt(Math.Max(0,coeffA*coeffB-coeffC*coeffC))/major;
        // A q within 1e-12 of 1 is classed "spherical", a string the caption compares exactly.
        return new GeometryIllustrationMetrics(Math.Abs(q-1)<=1e-12?"spherical":(q<1?"prolate":"oblate"),b,c,c,major,minor,true);
    }
    private void DrawEllipsoid(DrawingContext dc, Point c, double u, GeometryIllustrationMetrics s, Color accent)
    {
        // Semi-axes in DIPs; the coefficients below repeat those in EllipsoidMetrics on these
        // scaled values only to find the outline's rotation.
        var a = s.A * u; var b = s.B * u; var cc = s.C * u;
        var cv=Math.Cos(Yaw);var sv=Math.Sin(Yaw);var sp=Math.Sin(Pitch);var cp=Math.Cos(Pitch);
        var coeffA=cv*cv*a*a+sv*sv*cc*cc;var coeffB=sp*sp*sv*sv*a*a+cp*cp*b*b+sp*sp*cv*cv*cc*cc;var coeffC=sp*cv*sv*(cc*cc-a*a);
        // Half of atan2(2C, A−B) is the principal-axis angle; the factor 90/π converts that
        // half-angle directly to degrees for RotateTransform.
        var angle=Math.Atan2(2*coeffC,coeffA-coeffB)*90/Math.PI;
        var shell = new RadialGradientBrush { GradientOrigin = new Point(.26,.20), Center = new Point(.34,.30), RadiusX = .82, RadiusY = .82 };
        // Stops run from a brightened accent, with byte clamping, through darker accent shades to
        // the theme base color, lit from the upper left.
        shell.GradientStops = new GradientStopCollection { new(Color.FromRgb((byte)Math.Min(255,accent.R+20),(byte)Math.Min(255,accent.G+17),(byte)Math.Min(255,accent.B+15)),0), new(Color.FromRgb((byte)(accent.R*.70),(byte)(accent.G*.69),(byte)(accent.B*.67)),.29), new(Color.FromRgb((byte)(accent.R*.33),(byte)(accent.G*.38),(byte)(accent.B*.42)),.65), new(ThemeColor("IllustrationBaseColor", Color.FromRgb(18, 32, 49)),1) };
        // The outline is drawn axis-aligned inside a rotation about the center; Pop must follow so
        // later drawing is not rotated.
        dc.PushTransform(new RotateTransform(angle,c.X,c.Y)); dc.DrawEllipse(shell,new Pen(Brush(Color.FromArgb(210,accent.R,accent.G,accent.B)),1.2),c,u*s.ProjectedMajor,u*s.ProjectedMinor); dc.Pop();

        var curves = new List<Func<double,(double,double,double)>>();
        // Seven parallels from −3π/8 to 3π/8; phi is declared inside the body so each lambda
        // captures its own value rather than the shared loop counter.
        for (var i=-3;i<=3;i++) { var phi=i*Math.PI/8; curves.Add(t=>(a*Math.Cos(phi)*Math.Cos(t),b*Math.Sin(phi),cc*Math.Cos(phi)*Math.Sin(t))); }
        // Eight meridians π/8 apart, each a full circle through both poles, together cover every
        // longitude.
        for (var i=0;i<8;i++) { var theta=i*Math.PI/8; curves.Add(t=>(a*Math.Cos(t)*Math.Cos(theta),b*Math.Sin(t),cc*Math.Cos(t)*Math.Sin(theta))); }
        // Hidden halves are drawn first so the front strokes land on top.
        foreach (var curve in curves) DrawCurve(dc,c,curve,s,u,accent,false);
        foreach (var curve in curves) DrawCurve(dc,c,curve,s,u,accent,true);
        DrawSemiaxis(dc,c,Project(a,0,0),"a",ThemeColor("IllustrationAxisAColor", Color.FromRgb(250, 162, 153)),new Vector(7,-7));
        DrawSemiaxis(dc,c,Project(0,b,0),"b",Cyan,new Vector(5,-13));
        DrawSemiaxis(dc,c,Project(0,0,cc),"b",ThemeColor("IllustrationAxisCColor", Color.FromRgb(170, 183, 249)),new Vector(7,1));
    }
    private void DrawSemiaxis(DrawingContext dc, Point center, (double X, double Y, double Z) projected, string name, Color color, Vector labelOffset)
    {
        // Project returns Y pointing up, so it is subtracted for screen coordinates.
        var tip = new Point(center.X + projected.X, center.Y - projected.Y);
        var pen = new Pen(Brush(Color.FromArgb(225, color.R, color.G, color.B)), 1.25);
        dc.DrawLine(pen, center, tip);
        var direction = tip - center;
        // Arrowheads are skipped for axes of 7 DIPs or less, which also avoids normalizing a
        // near-zero vector when an axis points at the viewer.
        if (direction.Length > 7) {
            direction.Normalize();
            var normal = new Vector(-direction.Y, direction.X);
            dc.DrawLine(pen, tip, tip - direction * 5 + normal * 2.4);
            dc.DrawLine(pen, tip, tip - direction * 5 - normal * 2.4);
        }
        dc.DrawEllipse(Brush(color), null, center, 1.8, 1.8);
        var label = Text(name, 12, color);
        var origin = tip + labelOffset;
        // Labels stay inside the control with 26 DIPs free for the caption; Math.Max keeps the
        // upper bound at least 1 so Math.Clamp never gets max < min.
        origin.X = Math.Clamp(origin.X, 1, Math.Max(1, ActualWidth - label.Width - 1));
        origin.Y = Math.Clamp(origin.Y, 1, Math.Max(1, ActualHeight - label.Height - 26));
        dc.DrawText(label, origin);
    }
    /// <summary>
    /// Turns about the vertical axis by Yaw, then tilts by Pitch; returns screen X, screen Y
    /// pointing up, and a depth whose sign DrawCurve uses to tell front from back.
    /// </summary>
    private static (double X,double Y,double Z) Project(double x,double y,double z){var rightX=x*Math.Cos(Yaw)+z*Math.Sin(Yaw);var rightZ=-x*Math.Sin(Yaw)+z*Math.Cos(Yaw);return(rightX,y*Math.Cos(Pitch)-rightZ*Math.Sin(Pitch),y*Math.Sin(Pitch)+rightZ*Math.Cos(Pitch));}
    private static void DrawCurve(DrawingContext dc,Point c,Func<double,(double,double,double)> point,GeometryIllustrationMetrics s,double u,Color accent,bool front)
    {
        var geometry=new StreamGeometry();
        // Samples 121 points over t in [0, 2π]. A point is front when its surface normal (x/A²,
        // y/B², z/C² up to a positive factor) projects to depth ≥ 0; the epsilon floor avoids
        // division by zero. Each run of points on the requested side becomes its own figure, and a
        // non-finite or other-side point ends the run.
        using(var g=geometry.Open()){bool open=false;for(var i=0;i<=120;i++){var p=point(i*2*Math.PI/120);var visible=Project(p.Item1/u/Math.Max(s.A*s.A,double.Epsilon),p.Item2/u/Math.Max(s.B*s.B,double.Epsilon),p.Item3/u/Math.Max(s.C*s.C,double.Epsilon)).Z>=0;var projected=Project(p.Item1,p.Item2,p.Item3);var screen=new Point(c.X+projected.X,c.Y-projected.Y);if(!double.IsFinite(screen.X)||!double.IsFinite(screen.Y)||visible!=front)open=false;else if(!open){g.BeginFigure(screen,false,false);open=true;}else g.LineTo(screen,true,false);}}
        // Back curves are faint and dotted, front curves brighter and thicker.
        geometry.Freeze();var pen=new Pen(Brush(Color.FromArgb(front?(byte)147:(byte)43,accent.R,accent.G,accent.B)),front?.8:.6);if(!front)pen.DashStyle=DashStyles.Dot;dc.DrawGeometry(null,pen,geometry);
    }
    private void DrawCylinder(DrawingContext dc, Point c, double unit)
    {
        // A non-finite or non-positive P falls back to 2.
        var p = double.IsFinite(AspectP) && AspectP > 0 ? AspectP : 2.0;
        // P is height over diameter with the larger size pinned: P = 2 gives height 2u and radius
        // u/2; P = 0.5 gives radius u and height u.
        var height = 2 * unit * (p / Math.Max(1, p));
        var radiusX = unit / Math.Max(1, p);
        // Caps are squashed to 40% to suggest the viewing tilt; the whole body stays rotated −24°
        // until Pop.
        var radiusY = radiusX * .40;
        dc.PushTransform(new RotateTransform(-24, c.X, c.Y));
        var side = new StreamGeometry();
        using (var path = side.Open())
        {
            // Outline: top edge, right side, then the front arc of the bottom cap, closed back to
            // the start.
            path.BeginFigure(new Point(c.X - radiusX, c.Y - height / 2), true, true);
            path.LineTo(new Point(c.X + radiusX, c.Y - height / 2), true, false);
            path.LineTo(new Point(c.X + radiusX, c.Y + height / 2), true, false);
            path.ArcTo(new Point(c.X - radiusX, c.Y + height / 2), new Size(radiusX, radiusY), 0, false, SweepDirection.Clockwise, true, false);
        }
        var sideBrush = new LinearGradientBrush(
            new GradientStopCollection
            {
                new(Color.FromArgb(220, 32, 91, 123), 0),
                new(Color.FromArgb(215, 61, 178, 179), .35),
                new(Color.FromArgb(210, 30, 101, 132), .76),
                new(Color.FromArgb(225, 20, 50, 81), 1)
            }, new Point(0, .5), new Point(1, .5));
        var outline = new Pen(Brush(Color.FromArgb(180, 93, 225, 213)), 1.1);
        dc.DrawGeometry(sideBrush, outline, side);
        // Five rings at sixths of the height and five lines at −2/3 to 2/3 of the radius suggest
        // the curved surface.
        for (var i = 1; i < 6; i++)
            dc.DrawEllipse(null, new Pen(Brush(Color.FromArgb(90, 113, 230, 219)), .8), new Point(c.X, c.Y - height / 2 + height * i / 6), radiusX, radiusY);
        for (var i = -2; i <= 2; i++)
        {
            var x = c.X + radiusX * i / 3;
            dc.DrawLine(new Pen(Brush(Color.FromArgb(70, 113, 230, 219)), .8), new Point(x, c.Y - height / 2), new Point(x, c.Y + height / 2));
        }
        // The top cap is drawn last so it covers the side's top edge.
        dc.DrawEllipse(new LinearGradientBrush(Color.FromRgb(73, 183, 185), Color.FromRgb(25, 95, 124), 45), outline, new Point(c.X, c.Y - height / 2), radiusX, radiusY);
        dc.DrawEllipse(null, new Pen(Brush(Color.FromArgb(100, 134, 244, 229)), 1), new Point(c.X, c.Y - height / 2), radiusX * .68, radiusY * .68);
        dc.Pop();
    }
    /// <summary>
    /// Uses Segoe UI, the current UI culture and this element's DPI scale.
    /// </summary>
    private FormattedText Text(string value,double size,Color color)=>new(value,CultureInfo.CurrentUICulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),size,Brush(color),VisualTreeHelper.GetDpi(this).PixelsPerDip);
    /// <summary>
    /// Only a resource that is a Color is used; a missing or differently typed resource gives the
    /// fallback.
    /// </summary>
    private Color ThemeColor(string key,Color fallback)=>TryFindResource(key) is Color color ? color : fallback;
    private static SolidColorBrush Brush(Color color){var brush=new SolidColorBrush(color);brush.Freeze();return brush;}
}
