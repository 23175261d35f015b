namespace PelbeTor.Core;

/// <summary>
/// Self-consistent microfriction correction (Wirtz or Chen) of one geometric model, solved by a
/// damped fixed point from the radius without microfriction.
/// </summary>
public sealed class MicrofrictionResult
{
    public string Model { get; set; } = "";
    public bool Converged { get; set; }
    public int Iterations { get; set; }
    public double RadiusAngstrom { get; set; } = double.NaN;
    /// <summary>Microfriction factor c(r); 6 is the stick limit of Stokes–Einstein.</summary>
    public double FrictionFactor { get; set; } = double.NaN;
    /// <summary>c(r)/6, the share of stick friction that the solvent size leaves.</summary>
    public double ViscosityContribution { get; set; } = double.NaN;
    /// <summary>Corrected radius over the radius without microfriction.</summary>
    public double ShapeCorrection { get; set; } = double.NaN;
    public string Diagnostic { get; set; } = "";
    public List<MicrofrictionIteration> History { get; set; } = new();
}
