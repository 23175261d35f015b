using System.Globalization;

namespace PelbeTor.Core;

/// <summary>One reference standard as it entered a calibration: measured against expected D.</summary>
public sealed record CalibrationReference(string Name, double Ppm, double HalfWidthPpm, double ExpectedD, double MeasuredD, double StandardError)
{
    public string? CatalogueId { get; init; }
    public double R2 { get; init; }
    public ReferenceExtractionEvidence? ExtractionEvidence { get; init; }
}

/// <summary>The corrections a calibration applies to measured D values: the reference factor (mean
/// expected/measured over the enabled standards) times the Stokes–Einstein temperature factor
/// (T_out/T_acq · η_acq/η_out).</summary>
public sealed record CalibrationResult
{
    public CalibrationReference[] References { get; init; } = [];
    public double ReferenceFactor { get; init; } = 1;
    public double TemperatureFactor { get; init; } = 1;
    public double TotalFactor => ReferenceFactor * TemperatureFactor;
    public double AcquisitionTemperatureK { get; init; }
    public double OutputTemperatureK { get; init; }
    public double? OutputViscosityPas { get; init; }
    public string ReferenceStatus { get; init; } = "sin patrón";
    public string TemperatureStatus { get; init; } = "sin corrección de temperatura";
    public ReferenceFactorTransferDecision? ReferenceFactorTransfer { get; init; }

    /// <summary>Stokes–Einstein hydrodynamic radius (Å) of a corrected D (10⁻⁹ m²/s) at the output
    /// temperature; null without a known viscosity.</summary>
    public double? RadiusAngstrom(double correctedD)
    {
        if (OutputViscosityPas is not > 0 || !(correctedD > 0)) return null;
        const double boltzmann = 1.380649e-23;
        return boltzmann * OutputTemperatureK / (6 * Math.PI * OutputViscosityPas.Value * correctedD * 1e-9) * 1e10;
    }
}

/// <summary>The largest point of the first (least attenuated) spectrum inside a window.</summary>
public sealed record SelectedMaximum(double Ppm, double Height, int Index, double Snr, string StudyFingerprint);

/// <summary>A detected spectral maximum: position, width, signal-to-noise and a shape hypothesis.</summary>
public sealed record DetectedPeak(double Ppm, double FwhmPpm, double Snr, double Height, string Interpretation)
{
    public bool Broad => Interpretation == "broad";
}

/// <summary>The mono-exponential diffusion fit of one signal window of a study.</summary>
public sealed record PeakResult
{
    public string StudyFingerprint { get; init; } = "";
    public double CenterPpm { get; init; }
    public double HalfWidthPpm { get; init; }
    /// <summary>Integrated window intensity per spectrum, in study row order.</summary>
    public double[] Signal { get; init; } = [];
    public double[] Prediction { get; init; } = [];
    /// <summary>D before any correction, 10⁻⁹ m²/s.</summary>
    public double MeasuredD { get; init; }
    public double FinalD { get; init; }
    public double FinalStandardError { get; init; }
    public double R2 { get; init; }
    public CalibrationResult Calibration { get; init; } = new();
    public string Note { get; init; } = "";
    public OriginalPointExtraction? OriginalPointExtraction { get; init; }
    public AutomaticConvectionAssessment? ConvectionAssessment { get; init; }
}

/// <summary>Moments of a diffusion band: its peak, weighted mean D and apparent dispersity.</summary>
public sealed record SignalMoments(double Peak, double Mean, double? MeanRhAngstrom, double? ApparentPdi);

/// <summary>The single original spectral point a result was read from (instead of a window
/// integral): its zero-based index on the study axis and its ppm.</summary>
public sealed record OriginalPointExtraction(int IndexZeroBased, double Ppm);

/// <summary>A reference standard as a distribution plot marks it: measured and final D, and its
/// Stokes–Einstein radius when the viscosity is known.</summary>
public sealed record DistributionReference(string Name, double Ppm, double MeasuredD, double CalibratedD, double? RhAngstrom);

public static class DistributionReferences
{
    public static DistributionReference[] From(CalibrationResult calibration) => calibration.References.Select(r =>
    {
        double calibrated = r.MeasuredD * calibration.TotalFactor;
        return new DistributionReference(r.Name, r.Ppm, r.MeasuredD, calibrated, calibration.RadiusAngstrom(calibrated));
    }).ToArray();
}
