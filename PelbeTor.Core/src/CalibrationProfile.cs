/*
 * Holds one diffusion-gradient calibration as an editable model and turns an acquisition's probe,
 * sequence and timing into a diffusion coefficient or b-values. Each field-backed setter except
 * Reviewed's clears Reviewed after a real change, and Validate refuses an unreviewed profile, so
 * any edit forces a new review. Coefficient, ValidateAcquisition and BValue each start with
 * Validate, then check Matches against the acquisition, then call ExperimentalTiming, which uses
 * either the Timing formula or DiffusionTimingModel.Evaluate. Reference mode scales a known
 * diffusion over a measured slope by the ratio of reference to acquired timing. Absolute mode uses
 * gamma squared times gradient squared.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed class CalibrationProfile : NotifyingModel
{
    /// <summary>
    /// A new 32-hex-digit identifier is made for each instance. As an auto property, setting it
    /// does not clear Reviewed, but Validate still requires it to be non-blank.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    private string _name = "New calibration";
    private string _probeName = "";
    private string _probeHeaderToken = "";
    private string _pulseProgram = "stebpgp1s1d";
    private string _gradientShape = "SMSQ10.100";
    private string _method = "reference";
    /// <summary>
    /// Starts at zero, so ConvertGradient throws for an absolute percentage profile until a
    /// positive amplitude is entered.
    /// </summary>
    private double _gradientAt100Percent;
    private string _gradientUnit = "T/m";
    private string _nucleus = "1H";
    private double _gyromagneticRatioRad = 2.6752218708e8;
    private bool _gradientVerified;
    private bool _experimentalRecoveryFromAcquisition = true;
    private double _experimentalRecoveryMs = 1.0;
    /// <summary>
    /// Diffusion and slope both start at zero, which the reference checks in Validate reject until
    /// real values are set.
    /// </summary>
    private double _referenceDiffusion;
    private double _referenceSlope;
    private double _referenceTemperatureK = 298.15;
    private double _referenceBigDeltaMs = 50;
    private double _referenceSmallDeltaMs = 1.2;
    private double _referenceRecoveryMs = 1;
    /// <summary>
    /// Reference and experimental factors start equal, so when the acquired timing matches the
    /// reference timing the Timing ratio in Coefficient is exactly 1.
    /// </summary>
    private double _referenceShapeSquared = .81;
    private double _referenceDeltaFactor = .32525;
    private double _referenceRecoveryFactor = .5;
    private double _experimentalShapeSquared = .81;
    private double _experimentalDeltaFactor = .32525;
    private double _experimentalRecoveryFactor = .5;
    /// <summary>
    /// Scales the acquired pulse before its microseconds become milliseconds: 600 µs × 2 / 1000
    /// gives 1.2 ms, the default reference small delta.
    /// </summary>
    private double _pulseMultiplier = 2;
    private string _source = "";
    /// <summary>
    /// A plain auto property that does not clear Reviewed; besides Scenario, Coefficient uses it to
    /// exempt a profile from the protected TBO reference rule.
    /// </summary>
    public bool ComparisonOnly { get; set; }
    [JsonIgnore]
    public string Scenario => ComparisonOnly ? "comparison-only" : UsesExplicitInputs ? "absolute-" + AbsoluteInputMode : IsAbsolute ? "absolute-calibrated-gradient" : "reference-standard";
    [JsonIgnore]
    public double GradientTeslaPerMeter => ConvertGradient(GradientAt100Percent, GradientUnit);
    public static double ConvertGradient(double value, string unit)
    {
        // Unit names must match exactly, case included; for example 50 G/cm × 0.01 gives 0.5 T/m.
        var factorToTesla = unit switch
        {
            "T/m" => 1.0,
            "G/cm" => .01,
            "G/mm" => .1,
            "mT/m" => .001,
            _ => throw new InvalidOperationException("Unknown gradient unit.")
        };
        var gradient = value * factorToTesla;
        // The check runs after conversion, so NaN, infinity, zero and negative inputs all fail
        // here for every accepted unit.
        if (!double.IsFinite(gradient) || gradient <= 0) throw new InvalidOperationException("Enter a finite, positive calibrated gradient at 100% amplitude.");
        return gradient;
    }
    public bool ExperimentalRecoveryFromAcquisition { get => _experimentalRecoveryFromAcquisition; set { if (_experimentalRecoveryFromAcquisition == value) return; Set(ref _experimentalRecoveryFromAcquisition, value); Reviewed = false; } }
    public double ExperimentalRecoveryMs { get => _experimentalRecoveryMs; set { if (_experimentalRecoveryMs == value) return; Set(ref _experimentalRecoveryMs, value); Reviewed = false; } }
    /// <summary>
    /// With recovery taken from the acquisition, d16 in seconds becomes ms; otherwise the stored ms
    /// value is used unchanged.
    /// </summary>
    /// <summary>The profile in force: the one given, or the built-in defaults (1 ms recovery) when none is supplied.</summary>
    public static CalibrationProfile Resolved(CalibrationProfile? profile) => profile ?? new CalibrationProfile();
    /// <summary>
    /// Always uses the stored milliseconds, even when RecoveryMs would read the recovery from the
    /// acquisition instead.
    /// </summary>
    [JsonIgnore] public double RecoverySeconds => ExperimentalRecoveryMs / 1000;
    /// <summary>
    /// Feeds both timing branches in ExperimentalTiming; Coefficient rejects a negative result.
    /// </summary>
    private double RecoveryMs(NumericExperimentInfo acquisition) => ExperimentalRecoveryFromAcquisition ? acquisition.RecoverySeconds * 1000 : ExperimentalRecoveryMs;

    public string Name { get => _name; set { if (EqualityComparer<string>.Default.Equals(_name, value)) return; Set(ref _name, value); Reviewed = false; } }
    public string ProbeName { get => _probeName; set { if (EqualityComparer<string>.Default.Equals(_probeName, value)) return; Set(ref _probeName, value); Reviewed = false; } }
    public string ProbeHeaderToken { get => _probeHeaderToken; set { if (EqualityComparer<string>.Default.Equals(_probeHeaderToken, value)) return; Set(ref _probeHeaderToken, value); Reviewed = false; } }
    public string PulseProgram { get => _pulseProgram; set { if (EqualityComparer<string>.Default.Equals(_pulseProgram, value)) return; Set(ref _pulseProgram, value); Reviewed = false; } }
    public string GradientShape { get => _gradientShape; set { if (EqualityComparer<string>.Default.Equals(_gradientShape, value)) return; Set(ref _gradientShape, value); Reviewed = false; } }
    /// <summary>
    /// A null value is ignored without error. The computed flags that depend on Method have no
    /// setters of their own, so their change notices are raised here. Any string other than
    /// "absolute" counts as reference for IsReference, but Validate rejects it.
    /// </summary>
    public string Method { get => _method; set { if (value is null || _method == value) return; Set(ref _method, value); Reviewed = false; Changed(nameof(IsAbsolute)); Changed(nameof(IsReference)); Changed(nameof(Scenario)); Changed(nameof(UsesExplicitInputs)); Changed(nameof(UsesG100)); } }
    [JsonIgnore] public bool IsAbsolute => Method == "absolute";
    [JsonIgnore] public bool IsReference => !IsAbsolute;
    public double GradientAt100Percent { get => _gradientAt100Percent; set { if (_gradientAt100Percent == value) return; Set(ref _gradientAt100Percent, value); Reviewed = false; } }
    public string GradientUnit { get => _gradientUnit; set { if (_gradientUnit == value) return; Set(ref _gradientUnit, value); Reviewed = false; } }
    public string Nucleus { get => _nucleus; set { if (_nucleus == value) return; Set(ref _nucleus, value); Reviewed = false; } }
    public double GyromagneticRatioRad { get => _gyromagneticRatioRad; set { if (_gyromagneticRatioRad == value) return; Set(ref _gyromagneticRatioRad, value); Reviewed = false; } }
    public bool GradientVerified { get => _gradientVerified; set { if (_gradientVerified == value) return; Set(ref _gradientVerified, value); Reviewed = false; } }
    public double ReferenceDiffusion { get => _referenceDiffusion; set { if (EqualityComparer<double>.Default.Equals(_referenceDiffusion, value)) return; Set(ref _referenceDiffusion, value); Reviewed = false; } }
    public double ReferenceSlope { get => _referenceSlope; set { if (EqualityComparer<double>.Default.Equals(_referenceSlope, value)) return; Set(ref _referenceSlope, value); Reviewed = false; } }
    public double ReferenceTemperatureK { get => _referenceTemperatureK; set { if (EqualityComparer<double>.Default.Equals(_referenceTemperatureK, value)) return; Set(ref _referenceTemperatureK, value); Reviewed = false; } }
    public double ReferenceBigDeltaMs { get => _referenceBigDeltaMs; set { if (EqualityComparer<double>.Default.Equals(_referenceBigDeltaMs, value)) return; Set(ref _referenceBigDeltaMs, value); Reviewed = false; } }
    public double ReferenceSmallDeltaMs { get => _referenceSmallDeltaMs; set { if (EqualityComparer<double>.Default.Equals(_referenceSmallDeltaMs, value)) return; Set(ref _referenceSmallDeltaMs, value); Reviewed = false; } }
    public double ReferenceRecoveryMs { get => _referenceRecoveryMs; set { if (EqualityComparer<double>.Default.Equals(_referenceRecoveryMs, value)) return; Set(ref _referenceRecoveryMs, value); Reviewed = false; } }
    public double ReferenceShapeSquared { get => _referenceShapeSquared; set { if (EqualityComparer<double>.Default.Equals(_referenceShapeSquared, value)) return; Set(ref _referenceShapeSquared, value); Reviewed = false; } }
    public double ReferenceDeltaFactor { get => _referenceDeltaFactor; set { if (EqualityComparer<double>.Default.Equals(_referenceDeltaFactor, value)) return; Set(ref _referenceDeltaFactor, value); Reviewed = false; } }
    public double ReferenceRecoveryFactor { get => _referenceRecoveryFactor; set { if (EqualityComparer<double>.Default.Equals(_referenceRecoveryFactor, value)) return; Set(ref _referenceRecoveryFactor, value); Reviewed = false; } }
    public double ExperimentalShapeSquared { get => _experimentalShapeSquared; set { if (EqualityComparer<double>.Default.Equals(_experimentalShapeSquared, value)) return; Set(ref _experimentalShapeSquared, value); Reviewed = false; } }
    public double ExperimentalDeltaFactor { get => _experimentalDeltaFactor; set { if (EqualityComparer<double>.Default.Equals(_experimentalDeltaFactor, value)) return; Set(ref _experimentalDeltaFactor, value); Reviewed = false; } }
    public double ExperimentalRecoveryFactor { get => _experimentalRecoveryFactor; set { if (EqualityComparer<double>.Default.Equals(_experimentalRecoveryFactor, value)) return; Set(ref _experimentalRecoveryFactor, value); Reviewed = false; } }
    public double PulseMultiplier { get => _pulseMultiplier; set { if (EqualityComparer<double>.Default.Equals(_pulseMultiplier, value)) return; Set(ref _pulseMultiplier, value); Reviewed = false; } }
    public string Source { get => _source; set { if (EqualityComparer<string>.Default.Equals(_source, value)) return; Set(ref _source, value); Reviewed = false; } }
    /// <summary>
    /// Ordered after the order-0 properties, so when System.Text.Json reads back a file it wrote,
    /// the stored true is applied after the other setters that reset it to false.
    /// </summary>
    [JsonPropertyOrder(100)] public bool Reviewed { get => _reviewed; set => Set(ref _reviewed, value); } private bool _reviewed;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// The trimmed header token must appear anywhere in the probe text, ignoring case. "LF" in the
    /// probe text then tells TBI and TBI_LF apart: a TBI profile rejects a header containing LF,
    /// and a TBI_LF profile requires one. Sequence and shape must match whole, ignoring case; only
    /// the profile side is trimmed.
    /// </summary>
    public bool Matches(string probe, string sequence, string shape)
    {
        if (string.IsNullOrWhiteSpace(ProbeHeaderToken) || !probe.Contains(ProbeHeaderToken.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        if (ProbeName.Equals("TBI", StringComparison.OrdinalIgnoreCase) && probe.Contains("LF", StringComparison.OrdinalIgnoreCase)) return false;
        if (ProbeName.Equals("TBI_LF", StringComparison.OrdinalIgnoreCase) && !probe.Contains("LF", StringComparison.OrdinalIgnoreCase)) return false;
        return sequence.Equals(PulseProgram.Trim(), StringComparison.OrdinalIgnoreCase) && shape.Equals(GradientShape.Trim(), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Checks run in a fixed order: the probe-library snapshot first, then completeness, review,
    /// method and modes, shared timing values, and finally the mode-specific values. Absolute
    /// profiles return before the reference checks, so reference fields are not constrained in that
    /// mode.
    /// </summary>
    public void Validate()
    {
        ValidateProbeLibrary();
        if (new[] { Id, Name, ProbeName, ProbeHeaderToken, PulseProgram, GradientShape, Source }.Any(string.IsNullOrWhiteSpace)) throw new InvalidOperationException("Complete the profile name, probe, sequence, gradient shape and source.");
        if (!Reviewed) throw new InvalidOperationException("Review the calibration and acknowledge its validity before applying it.");
        if (Method is not "reference" and not "absolute") throw new InvalidOperationException("Unknown calibration method.");
        // The input and timing modes are checked in both methods, even though AbsoluteInputMode
        // only affects absolute profiles.
        if (AbsoluteInputMode is not ("percentage" or "gradientList" or "bValues") || TimingModel is not ("coefficients" or "sequence")) throw new InvalidOperationException("Unknown gradient input or timing model.");
        // Sequence parameters are checked only under the sequence model. Alpha must lie strictly
        // between -1 and 1, M must be exactly -1 or 1, and the second recovery may be zero.
        if (UsesSequenceModel && (!DiffusionTimingModel.Families.Contains(SequenceFamily) || !DiffusionTimingModel.Shapes.Contains(Waveform) || !double.IsFinite(BigDeltaMultiplier) || BigDeltaMultiplier <= 0 || !double.IsFinite(SecondRecoveryMs) || SecondRecoveryMs < 0 || !double.IsFinite(OneShotAlpha) || Math.Abs(OneShotAlpha) >= 1 || OneShotM is not (-1 or 1))) throw new InvalidOperationException("Invalid sequence model parameters.");
        double[] finitePositive = [ExperimentalShapeSquared, PulseMultiplier];
        double[] finiteNonNegative = [ExperimentalDeltaFactor, ExperimentalRecoveryFactor, ExperimentalRecoveryMs];
        if (finitePositive.Any(v => !double.IsFinite(v) || v <= 0) || finiteNonNegative.Any(v => !double.IsFinite(v) || v < 0)) throw new InvalidOperationException("Invalid experimental timing parameters.");
        if (IsAbsolute)
        {
            if (!GradientVerified || string.IsNullOrWhiteSpace(Nucleus) || !double.IsFinite(GyromagneticRatioRad) || GyromagneticRatioRad <= 0) throw new InvalidOperationException("Confirm a calibrated gradient and the observed nucleus with gamma in rad/s/T.");
            // The value is discarded; reading the property runs ConvertGradient, whose exception
            // reports a bad unit or amplitude. Explicit-input modes skip this because they do not
            // use the 100% amplitude.
            if (!UsesExplicitInputs) _ = GradientTeslaPerMeter;
            return;
        }
        double[] values = [ReferenceDiffusion, ReferenceSlope, ReferenceTemperatureK, ReferenceBigDeltaMs, ReferenceSmallDeltaMs, ReferenceShapeSquared, ExperimentalShapeSquared, PulseMultiplier];
        double[] nonNegative = [ReferenceRecoveryMs, ReferenceDeltaFactor, ReferenceRecoveryFactor, ExperimentalDeltaFactor, ExperimentalRecoveryFactor];
        if (values.Any(v => !double.IsFinite(v) || v <= 0) || nonNegative.Any(v => !double.IsFinite(v) || v < 0)) throw new InvalidOperationException("Calibration values must be finite; diffusion, slope, temperature, pulse times and shape factors must be positive.");
        // With the defaults this is 0.81 × 1.2² × (50 − 0.32525 × 1.2 − 0.5 × 1) ≈ 57.28 ms³. A
        // big delta shorter than the subtracted terms makes it negative and fails the next check.
        double reference = Timing(ReferenceBigDeltaMs, ReferenceSmallDeltaMs, ReferenceRecoveryMs, ReferenceShapeSquared, ReferenceDeltaFactor, ReferenceRecoveryFactor);
        if (!double.IsFinite(reference) || reference <= 0) throw new InvalidOperationException("The reference timing factor must be positive.");
    }
    /// <summary>
    /// Works only for profiles that scale the 100% gradient; explicit-input absolute profiles are
    /// refused because they carry their own encoding list.
    /// </summary>
    public double Coefficient(NumericExperimentInfo acquisition)
    {
        Validate(); if (UsesExplicitInputs) throw new InvalidOperationException("This profile requires the explicit encoding list for each ramp."); if (!Matches(acquisition.ProbeHeader, acquisition.PulseProgram, acquisition.GradientShape)) throw new InvalidOperationException("The selected calibration does not match the acquired probe, pulse sequence and gradient shape.");
        // Reference-mode profiles matching the TBO probe with this sequence and shape are refused
        // unless ComparisonOnly is set; absolute profiles are not affected by this rule.
        if (acquisition.ProbeHeader.Contains("TBO", StringComparison.OrdinalIgnoreCase) && acquisition.PulseProgram.Equals("stebpgp1s1d", StringComparison.OrdinalIgnoreCase) && acquisition.GradientShape.Equals("SMSQ10.100", StringComparison.OrdinalIgnoreCase) && !ComparisonOnly && !IsAbsolute) throw new InvalidOperationException("The shared TBO / stebpgp1s1d / SMSQ10.100 reference is protected. Use the built-in TBO calibration.");
        // Besides the timing factor, the raw acquired delta, pulse and recovery are checked
        // separately, so a zero pulse is reported even if the formula would give a number.
        double experimental = ExperimentalTiming(acquisition); if (!double.IsFinite(experimental) || experimental <= 0 || acquisition.BigDeltaSeconds <= 0 || acquisition.PulseMicroseconds <= 0 || RecoveryMs(acquisition) < 0) throw new InvalidOperationException("The acquired timing factor must be positive. Check d20, p30 and d16.");
        if (IsAbsolute && !acquisition.ObservedNucleus.Equals(Nucleus.Trim(), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The observed Bruker NUC1 does not match the profile nucleus.");
        // Absolute: timing in ms³ × 1e-9 gives seconds³, so the denominator is b at full gradient
        // in s/m², and the result is 1e9 / b. Reference: known diffusion / slope × reference
        // timing / acquired timing; equal timings reduce it to diffusion / slope.
        double coefficient = IsAbsolute ? 1e9 / (GyromagneticRatioRad * GyromagneticRatioRad * GradientTeslaPerMeter * GradientTeslaPerMeter * experimental * 1e-9)
            : ReferenceDiffusion / ReferenceSlope * Timing(ReferenceBigDeltaMs, ReferenceSmallDeltaMs, ReferenceRecoveryMs, ReferenceShapeSquared, ReferenceDeltaFactor, ReferenceRecoveryFactor) / experimental;
        if (!double.IsFinite(coefficient) || coefficient <= 0) throw new InvalidOperationException("The calibration coefficient must be finite and positive."); return coefficient;
    }
    /// <summary>
    /// Units follow the inputs; every caller in this class passes milliseconds, giving ms³.
    /// </summary>
    public static double Timing(double deltaBig, double deltaSmall, double recovery, double shapeSquared, double deltaFactor, double recoveryFactor) => shapeSquared * deltaSmall * deltaSmall * (deltaBig - deltaFactor * deltaSmall - recoveryFactor * recovery);
    public string AbsoluteInputMode { get => _absoluteInputMode; set { if (_absoluteInputMode == value) return; Set(ref _absoluteInputMode, value); Reviewed = false; Changed(nameof(UsesExplicitInputs)); Changed(nameof(UsesG100)); Changed(nameof(Scenario)); } }
    private string _absoluteInputMode = "percentage";
    /// <summary>
    /// True only for absolute profiles; a reference profile left on "gradientList" still uses the
    /// 100% gradient.
    /// </summary>
    [JsonIgnore] public bool UsesExplicitInputs => IsAbsolute && AbsoluteInputMode != "percentage";
    [JsonIgnore] public bool UsesG100 => !UsesExplicitInputs;
    public string TimingModel { get => _timingModel; set { if (_timingModel == value) return; Set(ref _timingModel, value); Reviewed = false; Changed(nameof(UsesSequenceModel)); Changed(nameof(UsesCoefficients)); } }
    private string _timingModel = "coefficients";
    [JsonIgnore] public bool UsesSequenceModel => TimingModel == "sequence";
    [JsonIgnore] public bool UsesCoefficients => !UsesSequenceModel;
    /// <summary>
    /// The change notices keep the one-shot and second-recovery flags current, since both depend
    /// only on this value.
    /// </summary>
    public string SequenceFamily { get => _sequenceFamily; set { if (_sequenceFamily == value) return; Set(ref _sequenceFamily, value); Reviewed = false; Changed(nameof(UsesOneShot)); Changed(nameof(UsesSecondRecovery)); } }
    private string _sequenceFamily = "bipolar";
    [JsonIgnore] public bool UsesOneShot => SequenceFamily == "oneShot";
    [JsonIgnore] public bool UsesSecondRecovery => SequenceFamily == "doubleBipolar";
    public string Waveform { get => _waveform; set { if (_waveform == value) return; Set(ref _waveform, value); Reviewed = false; } }
    private string _waveform = "smsq10";
    public double BigDeltaMultiplier { get => _bigDeltaMultiplier; set { if (_bigDeltaMultiplier == value) return; Set(ref _bigDeltaMultiplier, value); Reviewed = false; } }
    private double _bigDeltaMultiplier = 1;
    public double SecondRecoveryMs { get => _secondRecoveryMs; set { if (_secondRecoveryMs == value) return; Set(ref _secondRecoveryMs, value); Reviewed = false; } }
    private double _secondRecoveryMs = 1;
    public double OneShotAlpha { get => _oneShotAlpha; set { if (_oneShotAlpha == value) return; Set(ref _oneShotAlpha, value); Reviewed = false; } }
    private double _oneShotAlpha;
    public int OneShotM { get => _oneShotM; set { if (_oneShotM == value) return; Set(ref _oneShotM, value); Reviewed = false; } }
    private int _oneShotM = 1;
    /// <summary>
    /// Both branches convert the acquired delta from seconds and the pulse from microseconds into
    /// milliseconds. Only the sequence branch applies BigDeltaMultiplier and passes the second
    /// recovery, alpha and M; the coefficient branch uses the experimental factors instead.
    /// </summary>
    public double ExperimentalTiming(NumericExperimentInfo e)
    {
        if (!UsesSequenceModel) return Timing(e.BigDeltaSeconds * 1000, e.PulseMicroseconds * PulseMultiplier / 1000, RecoveryMs(e), ExperimentalShapeSquared, ExperimentalDeltaFactor, ExperimentalRecoveryFactor);
        return DiffusionTimingModel.Evaluate(SequenceFamily, Waveform, e.BigDeltaSeconds * 1000 * BigDeltaMultiplier, e.PulseMicroseconds * PulseMultiplier / 1000, RecoveryMs(e), SecondRecoveryMs, OneShotAlpha, OneShotM);
    }
    /// <summary>
    /// In "bValues" mode only the profile, the match and the nucleus are checked, because no timing
    /// is needed. Percentage profiles go through the full Coefficient path, which repeats Validate
    /// and Matches. Explicit gradient lists only need a finite, positive timing factor.
    /// </summary>
    public void ValidateAcquisition(NumericExperimentInfo e){ Validate(); if(!Matches(e.ProbeHeader,e.PulseProgram,e.GradientShape))throw new InvalidOperationException("The profile does not match PROBHD, PULPROG and GPNAM6."); if(IsAbsolute&&!e.ObservedNucleus.Equals(Nucleus.Trim(),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("NUC1 does not match the profile nucleus."); if(UsesExplicitInputs&&AbsoluteInputMode=="bValues")return; if(!UsesExplicitInputs)Coefficient(e); else { double x=ExperimentalTiming(e); if(!double.IsFinite(x)||x<=0)throw new InvalidOperationException("Invalid diffusion timing."); } }
    /// <summary>
    /// b = γ² g² × timing × 1e-9 in s/m². For example, 2.675e8 rad/s/T, 0.5 T/m and 57.28 ms³ give
    /// about 1.02e9 s/m². Infinite or NaN gradients are rejected here; zero yields b = 0.
    /// </summary>
    public double BValue(NumericExperimentInfo e,double gradientTeslaPerMeter){ if(!IsAbsolute||AbsoluteInputMode=="bValues")throw new InvalidOperationException("Gradient-to-b conversion requires an absolute gradient mode, not supplied b."); if(!double.IsFinite(gradientTeslaPerMeter))throw new InvalidOperationException("Invalid gradient amplitude."); ValidateAcquisition(e); return GyromagneticRatioRad*GyromagneticRatioRad*gradientTeslaPerMeter*gradientTeslaPerMeter*ExperimentalTiming(e)*1e-9; }
    /// <summary>
    /// Left out of written JSON when no snapshot is attached, so profiles without a library review
    /// serialize without the property.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public ProbeLibrarySnapshot? ProbeLibrary { get; set; }
    /// <summary>
    /// Without a snapshot nothing is checked. With one, its own checks run first. Then
    /// CalibrationHash is recomputed over this profile with the snapshot's stored profile and
    /// reference-measurement hashes, and must equal LocalCalibrationSha256. A mismatch throws
    /// InvalidDataException, not InvalidOperationException like the other checks.
    /// </summary>
    private void ValidateProbeLibrary() { var snapshot=ProbeLibrary; if(snapshot is null)return; snapshot.Validate(); snapshot.ValidateConversion(this); if(snapshot.LocalCalibrationSha256!=ProbeLibrarySnapshot.CalibrationHash(this,snapshot.ProfileSha256,snapshot.ReferenceMeasurementSha256))throw new InvalidDataException("The local probe calibration changed after library review. Create and review a distinct personal copy; do not relabel the applied snapshot."); }
}
