/*
 * Immutable record holding one fit's results: row and distinct-B counts, optional fit metrics, a
 * prediction array and an error string.
 */
namespace PelbeTor.Continuum.Contracts;

public sealed record TtmsFitStatistics
{
    public int Rows { get; init; }

    public int DistinctB { get; init; }

    /// <summary>
    /// These metrics stay null when no initializer sets them, so readers must check for a value.
    /// </summary>
    public double? MeasuredD { get; init; }

    public double? StandardErrorD { get; init; }

    public double? R2 { get; init; }

    public double? RelativeStandardError { get; init; }

    public double? RelativeResidual { get; init; }

    public double? InformationRatio { get; init; }

    public double[] Prediction { get; init; } = [];

    public string Error { get; init; } = "";
}
