/*
 * Holds one boundary column's shape, native output, lower and upper contributions, predictions,
 * residual figures, half-D and double-D counterfactuals and findings.
 */
namespace PelbeTor.Core;

public sealed record NeuralDosyBoundaryColumn(
    int Index,
    double Ppm,
    double WidthPpm,
    NeuralDosySignedShape Shape,
    NeuralDosyOutputColumn NativeOutput,
    double NativeFirstSignedOrdinate,
    double NativeLastSignedOrdinate,
    NeuralDosyBoundaryContribution Lower,
    NeuralDosyBoundaryContribution Upper,
    double? StoredPositiveAmplitudeSum,
    double[] FullStoredPrediction,
    double[] InteriorPrediction,
    double? FullResidualL2,
    double? OriginalUnslackedResidualCap,
    double? OriginalNumericalSlack,
    NeuralDosyBoundaryCounterfactual LowerHalfD,
    NeuralDosyBoundaryCounterfactual UpperDoubleD,
    string[] Findings)
{
    /// <summary>
    /// Constant false whatever the constructor values, as are the two flags below, so a boundary
    /// column never counts as a finite D estimate or feeds calibration or moments.
    /// </summary>
    public bool IsFiniteDEstimate => false;

    public bool CanUseForReferenceCalibration => false;
    public bool CanUseForMolecularMoments => false;
}
