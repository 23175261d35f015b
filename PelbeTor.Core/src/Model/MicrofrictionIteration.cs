namespace PelbeTor.Core;

/// <summary>One step of the microfriction fixed point.</summary>
public sealed class MicrofrictionIteration
{
    public int Iteration { get; set; }
    public double RadiusAngstrom { get; set; }
    public double FrictionFactor { get; set; }
}
