/*
 * One OLS line fit; MeasuredD negates the slope, so −2e-9 gives 2e-9.
 */
namespace PelbeTor.Core;

public sealed record LogFitStatistics(int Count, double Intercept, double Slope, double SlopeStandardError, double R2, double ResidualSumSquares, double BSpan)
{
    public double MeasuredD => -Slope;
}
