/*
 * Bundles an inversion's outputs; Status follows Converged unless an initializer overrides it, and
 * both optional bounds default to null.
 */
namespace PelbeTor.Trace.Inversion;

public sealed record TraceResult(
    double[] Diffusion, double[] Mass, double[] Fitted,
    double RelativeResidual, bool Converged, int Iterations, string Settings)
{
    public string Status { get; init; } =
        Converged ? "converged" : "target_not_reached";
    public double? NoiseRadius { get; init; }
    public double? MinimumResidualBound { get; init; }
}
