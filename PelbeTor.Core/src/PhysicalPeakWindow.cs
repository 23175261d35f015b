/*
 * Describes a fixed ppm basin around an anchor peak, nested inside a wider search window and
 * traced to the spectrum and sample it came from.
 */
namespace PelbeTor.Core;

public sealed record PhysicalPeakWindow(
    double AnchorPpm,
    double MinimumPpm,
    double MaximumPpm,
    double SearchWindowMinimumPpm,
    double SearchWindowMaximumPpm,
    string SourceSpectrumName,
    string SourceSpectrumPath,
    int SourceSampleIndex)
{
    public int Version => 1;
    public string Kind => "fixed-physical-basin";

    /// <summary>
    /// Requires finite values and SearchMin ≤ Min &lt; Max ≤ SearchMax with the anchor in [Min,
    /// Max]; for example, anchor 1.2, basin 1.1–1.3 and search 1.0–1.5 pass.
    /// </summary>
    public bool IsValid() =>
        double.IsFinite(AnchorPpm) &&
        double.IsFinite(MinimumPpm) &&
        double.IsFinite(MaximumPpm) &&
        double.IsFinite(SearchWindowMinimumPpm) &&
        double.IsFinite(SearchWindowMaximumPpm) &&
        SearchWindowMinimumPpm <= MinimumPpm &&
        MaximumPpm <= SearchWindowMaximumPpm &&
        MinimumPpm < MaximumPpm &&
        AnchorPpm >= MinimumPpm &&
        AnchorPpm <= MaximumPpm &&
        SourceSampleIndex >= 0;
}
