/*
 * Defines value types for report drawing: an RGB color with named presets and an operand string, a
 * point, and a text-drawing command that derives from VectorCommand.
 */
namespace PelbeTor.Desktop.Reports;

internal readonly record struct ReportColor(double R, double G, double B)
{
    /// <summary>
    /// The presets keep every component between 0 and 1, and White has all three at 1.
    /// </summary>
    public static readonly ReportColor Ink = new(0.10, 0.16, 0.23);
    public static readonly ReportColor Muted = new(0.38, 0.45, 0.52);
    public static readonly ReportColor Accent = new(0.02, 0.43, 0.40);
    public static readonly ReportColor Light = new(0.94, 0.96, 0.97);
    public static readonly ReportColor Rule = new(0.80, 0.85, 0.88);
    public static readonly ReportColor Purple = new(0.43, 0.30, 0.65);
    public static readonly ReportColor Red = new(0.73, 0.22, 0.25);
    public static readonly ReportColor White = new(1, 1, 1);

    /// <summary>
    /// Joins the three components with single spaces in R, G, B order, formatting each with
    /// VectorDocument.F.
    /// </summary>
    public string Operands => $"{VectorDocument.F(R)} {VectorDocument.F(G)} {VectorDocument.F(B)}";
}

internal readonly record struct ReportPoint(double X, double Y);


internal sealed record VectorText(
    string Text,
    double X,
    double Y,
    double Size,
    ReportFont Font,
    ReportColor Color,
    double WordSpacing) : VectorCommand;
