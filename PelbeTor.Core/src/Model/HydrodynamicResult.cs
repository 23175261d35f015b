namespace PelbeTor.Core;

/// <summary>
/// Stokes–Einstein friction and equivalent sizes for one D at the effective temperature and
/// viscosity: sphere, cylinder (P = a/b) and ellipsoid (Q = b/a), each also with the Wirtz and
/// Chen microfriction corrections.
/// </summary>
public sealed class HydrodynamicResult
{
    /// <summary>f = kB·T/D in kg/s.</summary>
    public double Friction { get; set; }
    public double SphereRadiusAngstrom { get; set; }
    public double CylinderRadiusAngstrom { get; set; }
    public double CylinderAAngstrom { get; set; }
    public double CylinderBAngstrom { get; set; }
    public double EllipsoidRadiusAngstrom { get; set; }
    public double EllipsoidAAngstrom { get; set; }
    public double EllipsoidBAngstrom { get; set; }
    public MicrofrictionResult Wirtz { get; set; } = new();
    public MicrofrictionResult Chen { get; set; } = new();
    public MicrofrictionResult CylinderWirtz { get; set; } = new();
    public MicrofrictionResult CylinderChen { get; set; } = new();
    public MicrofrictionResult EllipsoidWirtz { get; set; } = new();
    public MicrofrictionResult EllipsoidChen { get; set; } = new();
}
