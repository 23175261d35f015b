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
    Detected,
    // Names that callers of another version use for the same values.
    Proposed = Detected
}

public enum MolecularMassConcentrationLaw
{
    Family,
    Constant,
    // Names that callers of another version use for the same values.
    PolystyreneMathiesen = Family,
    Reciprocal = Family,
    FixedK = Constant
}

public enum MolecularMassCurve
{
    Unspecified,
    Polystyrene,
    PolypropyleneGlycol,
    // Names that callers of another version use for the same values.
    None = Unspecified,
    Generic = Unspecified,
    Ps = Polystyrene,
    PsHighDilution = Polystyrene,
    PolystyreneDilution = Polystyrene,
    PolystyreneBenzene = Polystyrene,
    PolypropyleneGlycolDioxaneChlorinated = PolypropyleneGlycol
}

public enum MolecularMassMethod
{
    Disabled,
    HighDilution,
    ConcentrationEmpirical,
    // Names that callers of another version use for the same values.
    Concentration = ConcentrationEmpirical,
    Common = ConcentrationEmpirical,
    ConcentrationOriginalCommon = ConcentrationEmpirical,
    CustomK = ConcentrationEmpirical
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
    DiscontinuousModelGap,
    // Names that callers of another version use for the same values.
    Available = Estimated,
    EstimateAvailable = Estimated,
    NotEstimated = Disabled,
    BelowNumericalRange = OutsideNumericalSupport,
    AboveNumericalRange = OutsideNumericalSupport,
    OutsideCalibrationDomain = OutsideNumericalSupport,
    DiscontinuityGap = DiscontinuousModelGap,
    ConcentrationModelGap = DiscontinuousModelGap
}

public enum MolecularShapeClass
{
    Undetermined,
    SphereLike,
    Prolate,
    Oblate,
    Triaxial,
    // Names that callers of another version use for the same values.
    Unknown = Undetermined
}

public enum MolecularShapeEvidenceKind
{
    ManualAxes,
    StructuralAxes,
    GyrationEigenvalues,
    // Names that callers of another version use for the same values.
    UserEstimate = ManualAxes,
    ManualSemiAxes = ManualAxes,
    GeneratedStructure = StructuralAxes,
    StructuralRotationalTensor = GyrationEigenvalues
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
    TriexponentialEvidence,
    // Names that callers of another version use for the same values.
    Insufficient = InsufficientData,
    InvalidInput = InvalidData,
    Ambiguous = InvalidData,
    ResolvedSingle = MonoexponentialCompatible,
    ExternalReferenceRequired = MonoexponentialCompatible,
    ResolvedOverlap2 = BiexponentialEvidence,
    ResolvedOverlap3 = TriexponentialEvidence
}

public enum OverlapAxisKind
{
    NormalizedGradientSquared,
    DiffusionWeightingSI,
    // Names that callers of another version use for the same values.
    Relative = NormalizedGradientSquared,
    GradientPercentSquared = NormalizedGradientSquared,
    Physical = DiffusionWeightingSI,
    Diffusion = DiffusionWeightingSI,
    Logarithmic = DiffusionWeightingSI
}

/// <summary>
/// StokesEinsteinViscosity needs a viscosity at each temperature, unlike the temperature-only mode.
/// </summary>
public enum TemperatureCorrectionMode
{
    None,
    TemperatureOnlyConstantViscosity,
    StokesEinsteinViscosity,
    // Names that callers of another version use for the same values.
    TemperatureOnly = TemperatureOnlyConstantViscosity,
    TemperatureAndViscosity = StokesEinsteinViscosity
}

public enum TriaxialApproximation
{
    None,
    Prolate,
    Oblate,
    // Names that callers of another version use for the same values.
    PairedProlate = Prolate,
    PairedOblate = Oblate
}
