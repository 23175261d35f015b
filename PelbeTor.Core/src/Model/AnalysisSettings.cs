using PelbeTor.Core.Analysis;
using PelbeTor.Core.IO;

namespace PelbeTor.Core;

/// <summary>
/// Mutable settings of one classic DOSY analysis: paths, gradient encoding and timings, inversion
/// engine and grid, reference and temperature/viscosity corrections, internal standard and
/// molecular-mass calibration. Copies are made by JSON round trip (AnalysisRunner.Clone), so every
/// value is a public read/write property. Times are in milliseconds as entered; diffusion bounds
/// are on the ×10⁻⁹ m²/s scale of the inversion grid.
/// </summary>
public sealed class AnalysisSettings
{
    // Paths of the MATLAB route and of the outputs.
    public string ProjectRoot { get; set; } = "";
    public string OutputRoot { get; set; } = "";
    public string MatlabExecutable { get; set; } = "";

    // Gradient encoding of the sample. The defaults are a rectangular PGSE with δ = 2 ms,
    // Δ = 100 ms and G = 0.5 T/m for protons.
    public PulseSequence Sequence { get; set; } = PulseSequence.Pgse;
    public GradientShape Shape { get; set; } = GradientShape.Rectangular;
    public double DeltaMilliseconds { get; set; } = 2;
    public double BigDeltaMilliseconds { get; set; } = 100;
    public double BppGapMilliseconds { get; set; }
    public double Gamma { get; set; } = ProbeCalibration.ProtonGamma;
    public double GradientTeslaPerMeter { get; set; } = 0.5;
    public string GradientWaveformName { get; set; } = "";
    /// <summary>True while the shape has an admitted timing model; an unrecognised acquired waveform clears it.</summary>
    public bool WaveformSupported { get; set; } = true;
    /// <summary>SMSQ timing: analytic-sinnaeve-2012, legacy-tbo-0.32525 or literal-probe-recipes-0.32525.</summary>
    public string SmsqTimingModel { get; set; } = "analytic-sinnaeve-2012";
    public double AspectP { get; set; }
    /// <summary>Ellipsoid b/a; Q = 1 is the spherical limit.</summary>
    public double AspectQ { get; set; } = 1;
    public string GradientCalibrationId { get; set; } = "";
    public string GradientCalibrationEvidence { get; set; } = "";
    public string GradientCalibrationProfileSha256 { get; set; } = "";
    public double? GradientCalibrationAppliedGmax { get; set; }
    public AppliedProbeProfile? AppliedProbeProfile { get; set; }
    /// <summary>"auto" resolves the probe from PROBHD; a probe name selects it from the catalogue.</summary>
    public string ProbeType { get; set; } = "auto";
    /// <summary>Empty for gradients and timings; "explicit-b-si" when reviewed b values replace them.</summary>
    public string BrukerEncodingMode { get; set; } = "";
    public BrukerPhysicalBReview? BrukerExplicitBReview { get; set; }

    // Encoding of the external reference.
    public PulseSequence ReferenceSequence { get; set; } = PulseSequence.Pgse;
    public GradientShape ReferenceShape { get; set; } = GradientShape.Rectangular;
    public double ReferenceDeltaMilliseconds { get; set; } = 2;
    public double ReferenceBigDeltaMilliseconds { get; set; } = 100;
    public double ReferenceBppGapMilliseconds { get; set; }
    public double ReferenceGamma { get; set; } = ProbeCalibration.ProtonGamma;
    public string ReferenceSmsqTimingModel { get; set; } = "analytic-sinnaeve-2012";

    // Inversion engine and grid.
    public string InversionEngine { get; set; } = "native";
    public string InversionMethod { get; set; } = "train";
    public string InversionAxisMode { get; set; } = "diffusion";
    public int GridSize { get; set; } = 256;
    public string GridSpacing { get; set; } = "log";
    public double MinimumDiffusion { get; set; } = .01;
    public double MaximumDiffusion { get; set; } = 10;
    public double MinimumKernelCoefficient { get; set; } = .01;
    public double MaximumKernelCoefficient { get; set; } = 10;
    public int MaxIterations { get; set; } = 700;
    public int OuterIterations { get; set; } = 1;
    public double InversionTolerance { get; set; } = 1e-6;
    public double RegularizationAlpha { get; set; } = .001;
    public int RegularizationOrder { get; set; } = 2;
    public string AlphaMode { get; set; } = "manual";
    public int AlphaSearchCount { get; set; } = 9;
    public double AlphaSearchMinimum { get; set; } = 1e-6;
    public double AlphaSearchMaximum { get; set; } = 1;
    /// <summary>TRAIn alpha = termFac, accepted between 1.02 and 1.05.</summary>
    public double TrainTerminationFactor { get; set; } = 1.05;
    public double EntropyWeight { get; set; }
    public double NoiseRadius { get; set; }
    public int ApiSparsity { get; set; } = 1;
    public double SparsePenalty { get; set; }
    public double LowRankPenalty { get; set; }
    public InversionSupportPolicy? SupportPolicy { get; set; }
    public AdaptiveDiffusionSupportOptions? AutomaticSupport { get; set; }
    public int MaximumGaussianComponents { get; set; } = GaussianComponentPolicy.DefaultMaximum;
    public bool ComponentsEnabled { get; set; }
    public string? ComponentSeparationProtocol { get; set; } = NativeComponents.CurrentProtocol;
    public string PeakExtractionMode { get; set; } = "";
    public int PeakHalfWindowPoints { get; set; } = 7;
    public double PeakSearchRadiusPpm { get; set; } = .1;
    public bool LegacyTrainL2RequiresReview { get; set; }

    // External reference and temperature/viscosity corrections.
    public bool UseReference { get; set; }
    /// <summary>Reference D in m²/s.</summary>
    public double ReferenceDiffusion { get; set; }
    /// <summary>Reference slope of ln(I/I0) against (g/100)².</summary>
    public double ReferenceSlope { get; set; }
    public string ReferenceFitMethod { get; set; } = "";
    public string ReferenceCombinationMode { get; set; } = "primary";
    public double MinimumReferenceRSquared { get; set; } = .97;
    public double ReferenceTemperatureK { get; set; } = 298.15;
    public double ReferenceTemperatureKelvin { get; set; } = 298.15;
    public string ReferenceFactorOverrideReason { get; set; } = "";
    public double TemperatureKelvin { get; set; } = 298.15;
    public double ManualTemperatureK { get; set; } = 298.15;
    public bool UseAcquisitionTemperature { get; set; }
    public bool UseTemperatureCorrection { get; set; }
    public bool CorrectTemperature { get; set; }
    public bool CorrectTemperatureViscosity { get; set; }
    public double TargetTemperatureKelvin { get; set; } = 298.15;
    public double ViscosityMilliPascalSeconds { get; set; }
    public string ViscosityModelId { get; set; } = "";
    public string ViscosityEvidence { get; set; } = "";
    public double TargetViscosityMilliPascalSeconds { get; set; }
    public string TargetViscosityModelId { get; set; } = "";
    public string TargetViscosityEvidence { get; set; } = "";
    public double SolventRadiusAngstrom { get; set; }

    // Internal standard measured in the same ramp.
    public bool UseInternalStandard { get; set; }
    public string InternalStandardDefinitionId { get; set; } = "";
    public string InternalStandardEvidence { get; set; } = "";
    /// <summary>Expected D of the standard in m²/s at InternalStandardExpectedTemperatureKelvin.</summary>
    public double? InternalStandardExpectedDiffusion { get; set; }
    public double? InternalStandardExpectedTemperatureKelvin { get; set; }
    public bool InternalStandardIdentityConfirmed { get; set; }
    public string InternalStandardIdentityText { get; set; } = "";
    public double? InternalStandardRadiusAngstrom { get; set; }
    public string InternalStandardTraceId { get; set; } = "";

    // Molecular-mass calibration and concentration correction.
    public string? MolecularCalibration { get; set; }
    public string MolecularCalibrationOrigin { get; set; } = "";
    public CalibrationProfile? CustomCalibration { get; set; }
    public bool ApplyConcentrationCorrection { get; set; }
    /// <summary>"family" (tabulated k(M), the ResinAtOnce default) or "constant" k.</summary>
    public string ConcentrationLaw { get; set; } = "family";
    public double? ConcentrationK { get; set; }
    /// <summary>ν of Dηc = Dη∞ exp(k C^ν); the DALTAIL code uses ν = 1.</summary>
    public double ConcentrationNu { get; set; } = 1;
    public string ConcentrationParameterSource { get; set; } = "";
    public CalibrationSourceMode CalibrationSourceMode { get; set; }

    /// <summary>Dated notes of every scientific parameter change kept with the project.</summary>
    public List<string> ScientificParameterHistory { get; set; } = new();
    public string QueryText { get; set; } = "";
}
