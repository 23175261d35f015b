/*
 * Builds an ordered list of drawing commands for a page of fixed width and height. Each method
 * appends exactly one record to Commands in call order, filling in default colors where the caller
 * passes null. Nothing here pairs a Clip with a later Restore or checks coordinates against the
 * page size.
 */
namespace PelbeTor.Desktop.Reports;

internal sealed class VectorPage
{
    public VectorPage(double width, double height)
    {
        Width = width;
        Height = height;
        Commands = [];
    }

    public double Width { get; }
    public double Height { get; }
    public List<VectorCommand> Commands { get; }

    public void Text(string text, double x, double y, double size = 9, ReportFont font = ReportFont.Regular, ReportColor? color = null, double wordSpacing = 0)
    {
        // Text is passed through VectorDocument.Normalize before storing, and a null color becomes
        // Ink.
        Commands.Add(new VectorText(VectorDocument.Normalize(text), x, y, size, font, color ?? ReportColor.Ink, wordSpacing));
    }

    public void Line(double x1, double y1, double x2, double y2, ReportColor? color = null, double width = 0.6)
    {
        Commands.Add(new VectorLine(x1, y1, x2, y2, color ?? ReportColor.Rule, width));
    }

    public void Rect(double x, double y, double w, double h,
        ReportColor? fill = null, ReportColor? stroke = null, double lineWidth = 0.6)
    {
        // Unlike the other shapes, null fill and stroke are stored as given, with no default
        // color.
        Commands.Add(new VectorRect(x, y, w, h, fill, stroke, lineWidth));
    }

    public void Circle(double x, double y, double r, ReportColor? fill, ReportColor? stroke = null, double width = 0.8)
    {
        // Fill has no default value but may be null; a null stroke becomes Accent.
        Commands.Add(new VectorCircle(x, y, r, fill, stroke ?? ReportColor.Accent, width));
    }

    public void Path(IEnumerable<ReportPoint> points, ReportColor color, double width = 0.8)
    {
        // The spread copies the points into a new array, so a lazy sequence is enumerated once
        // here.
        Commands.Add(new VectorPath([.. points], color, width));
    }

    public void Clip(double x, double y, double w, double h)
    {
        Commands.Add(new VectorClip(x, y, w, h));
    }

    public void Restore()
    {
        Commands.Add(new VectorRestore());
    }
}
