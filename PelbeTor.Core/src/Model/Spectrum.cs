using PelbeTor.Core.IO;

namespace PelbeTor.Core;

/// <summary>
/// One processed 1D spectrum of a gradient ramp: its ppm axis, real intensities and the gradient
/// level it was acquired at. Excluded spectra stay in the ramp with Included false.
/// </summary>
public sealed class Spectrum
{
    public string Name { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public double[] Ppm { get; set; } = Array.Empty<double>();
    public double[] Intensity { get; set; } = Array.Empty<double>();
    public bool Included { get; set; } = true;
    /// <summary>Gradient strength as a percentage of the maximum gradient.</summary>
    public double GradientPercent { get; set; }
    /// <summary>Acquisition provenance read from the Bruker folder; null for CSV or synthetic spectra.</summary>
    public AcquisitionSource? Acquisition { get; set; }
}
