/*
 * Holds the round and iteration budgets and the tolerance for the fixed-shape QP, and rejects
 * values outside the fixed allowed ranges.
 */
namespace PelbeTor.Core;

/// <summary>
/// Options for field peak refinement.
/// </summary>
public sealed class DosyFieldPeakRefinementOptions
{
    public void Validate()
    {
	    // Rounds must be 1–256 and iterations 1–20000; the tolerance must equal 1e-10 exactly, so
	    // even a tighter value throws.
	    if (MaximumConstraintRounds is < 1 or > 256 || MaximumQpIterations is < 1 or > 20000 ||
            OptimalityTolerance != 1e-10)
        {
            throw new ArgumentException("Invalid fixed-shape peak-constrained QP budget/tolerance.");
        }
    }

    public int MaximumConstraintRounds { get; set; } = 64;

    public int MaximumQpIterations { get; set; } = 2000;

    public double OptimalityTolerance { get; set; } = 1e-10;
}
