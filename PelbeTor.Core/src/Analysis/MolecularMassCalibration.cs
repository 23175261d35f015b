namespace PelbeTor.Core.Analysis;

/// <summary>
/// One calibration line log10(D9·eta[Pa·s]) = Log10Slope·log10(M) + Log10Intercept with the mass
/// range over which the engine may solve it numerically.
/// </summary>
public sealed record MolecularMassCalibration(
    MolecularMassMethod Method,
    MolecularMassCurve Curve,
    string Label,
    double Log10Slope,
    double Log10Intercept,
    double NumericalMinimumMassDa,
    double NumericalMaximumMassDa,
    string Conditions,
    string[] SourceIds);
