namespace PelbeTor.Core;

/// <summary>
/// A one-sided Gaussian peak shape on a logarithmic axis, cut off outside the
/// interval between its endpoint and the adjacent valley.
/// </summary>
public sealed record DosyProjectionCensoredShape(
    string Side,
    int EndpointAxisIndex,
    int ValleyAxisIndex,
    double EndpointLog,
    double ValleyLog,
    double HalfHeightLog,
    double SigmaLog,
    double EndpointDensity,
    double ValleyDensity,
    double OneSidedHalfHeightBins,
    bool GridResolutionLimited)
{
    /// <summary>
    /// Half-Gaussian centred on the endpoint, nonzero only between endpoint and valley inclusive,
    /// whichever side is lower. Its peak value is 1 at EndpointLog.
    /// </summary>
    public double Value(double logQ)
    {
        if (logQ < Math.Min(EndpointLog, ValleyLog) || logQ > Math.Max(EndpointLog, ValleyLog))
            return 0;
        return Math.Exp(-0.5 * Math.Pow((logQ - EndpointLog) / SigmaLog, 2));
    }
}
