namespace PelbeTor.Core.Analysis;

/// <summary>
/// Disabled and the data-quality states come before any verdict, so only NoTail, Ambiguous and
/// Detected report an analysis result.
/// </summary>
public enum AttenuationTailStatus
{
    Disabled,
    InsufficientData,
    InvalidData,
    NoTail,
    Ambiguous,
    Detected
}

public enum MolecularMassConcentrationLaw
{
    Family,
    Constant
}

public enum MolecularMassCurve
{
    Unspecified,
    Polystyrene,
    PolypropyleneGlycol
}

public enum MolecularMassMethod
{
    Disabled,
    HighDilution,
    ConcentrationEmpirical
}

/// <summary>
/// The two failure states separate an input outside the fitted range from one that falls in a gap
/// between model pieces.
/// </summary>
public enum MolecularMassStatus
{
    Disabled,
    Estimated,
    OutsideNumericalSupport,
    DiscontinuousModelGap
}

public enum MolecularShapeClass
{
    Undetermined,
    SphereLike,
    Prolate,
    Oblate,
    Triaxial
}

public enum MolecularShapeEvidenceKind
{
    ManualAxes,
    StructuralAxes,
    GyrationEigenvalues
}

/// <summary>
/// The evidence states run from one to three exponentials; Unresolved means data were valid but no
/// verdict was reached.
/// </summary>
public enum OverlapAnalysisStatus
{
    InsufficientData,
    InvalidData,
    Unresolved,
    MonoexponentialCompatible,
    BiexponentialEvidence,
    TriexponentialEvidence
}

public enum OverlapAxisKind
{
    NormalizedGradientSquared,
    DiffusionWeightingSI
}

/// <summary>
/// StokesEinsteinViscosity needs a viscosity at each temperature, unlike the temperature-only mode.
/// </summary>
public enum TemperatureCorrectionMode
{
    None,
    TemperatureOnlyConstantViscosity,
    StokesEinsteinViscosity
}

public enum TriaxialApproximation
{
    None,
    Prolate,
    Oblate
}
