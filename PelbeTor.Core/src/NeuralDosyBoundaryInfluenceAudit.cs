namespace PelbeTor.Core;

/// <summary>A finite-grid D=0/free-Dmax boundary operator, not an experimental finite-domain physical diffusion model.</summary>
public sealed record NeuralDosyBoundaryGeometry(
    double[] MeasuredDSi,
    string AxisSha256,
    int[] SortedOriginalRows,
    int MinimumBOriginalRow,
    int MaximumBOriginalRow,
    double MinimumBSi,
    double MaximumBSi,
    double[] LowerKernelColumn,
    double[] UpperKernelColumn,
    double UpperToFirstRowImpulseL2,
    double LowerToConstantL2,
    double? UpperToTwiceDL2,
    double? LowerToHalfDL2);

/// <summary>
/// One edge node's share of the fitted signal: its grid index, which side of the grid it sits on,
/// its amplitude, that amplitude's fraction of the stored positive amplitude, and its contribution
/// to the predicted signal. IsIdentifiedFiniteDiffusion is always false, so an edge node is never
/// reported as an identified finite diffusion coefficient, whatever its amplitude or fraction.
/// </summary>
public sealed record NeuralDosyBoundaryContribution(
    int GridIndex,
    string Side,
    double GridCoordinateMeasuredDSi,
    double ConditionalNodeAmplitude,
    double FractionOfStoredPositiveAmplitude,
    double[] PredictedContribution,
    bool IsMaximum,
    bool PositiveAmountPresent)
{
    /// <summary>Always false: a boundary node belongs to the frozen D=0/free-Dmax operator, not to an identified finite diffusion coefficient.</summary>
    public bool IsIdentifiedFiniteDiffusion => false;
}

/// <summary>Effect of replacing a measured boundary column by an alternative column, with prediction and residual changes.</summary>
public sealed record NeuralDosyBoundaryCounterfactual(
    string Status,
    string Kind,
    double OriginalMeasuredDSi,
    double? AlternativeMeasuredDSi,
    double[] PredictionChange,
    double? PredictionChangeL2,
    double? AlternativeResidualL2,
    double? SignedSseChange,
    bool? WithinOriginalOperationalResidualCap);
