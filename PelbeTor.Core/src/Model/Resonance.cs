namespace PelbeTor.Core;

/// <summary>A resonance to follow through the spectra of a ramp, by its chemical shift.</summary>
public sealed class Resonance
{
    public string Name { get; set; } = "";
    public double Ppm { get; set; }
}
