/*
 * Holds the settings for residual recycling, together with a per-slot record of what removing a
 * slot would change. Validate fixes every guard value except the outer-iteration count, then
 * checks the nested coefficient QP options.
 */
namespace PelbeTor.Core;

/// <summary>
/// Says, for one slot, how much weighted norm, peak density and objective its removal would take
/// away, and whether it is eligible.
/// </summary>
public sealed record DosyFieldSlotRemoval(
    int Slot,
    double InitialUnitL2Coefficient,
    double RemovedWeightedL2RelativeNorm,
    double RemovedPeakOverMaximumOriginalDensity,
    double RemovedObjectiveAbsoluteChange,
    bool Eligible);

public sealed class DosyFieldResidualRefinementOptions
{
    public int MaximumOuterIterations { get; set; } = 100;
    public int MaximumTrialsPerOuter { get; set; } = 8;
    public double InactiveCoefficientThreshold { get; set; } = 1.4901161193847656E-08;
    public double MaximumRemovedDensityFraction { get; set; } = 1E-08;
    public double MaximumRemovedObjectiveChange { get; set; } = 1E-10;
    public DosyFieldPeakRefinementOptions CoefficientQp { get; set; } = new();

    public void Validate()
    {
        // Only MaximumOuterIterations may vary (1–100, default 100); the other four guards must
        // equal their defaults exactly, or an ArgumentException is thrown.
        if (MaximumOuterIterations is < 1 or > 100 || MaximumTrialsPerOuter != 8 ||
            InactiveCoefficientThreshold != 1.4901161193847656E-08 ||
            MaximumRemovedDensityFraction != 1E-08 ||
            MaximumRemovedObjectiveChange != 1E-10)
        {
            throw new ArgumentException(
                "Residual recycling requires the frozen negligible-slot guards and eight fixed width trials.");
        }
        // Runs after the local checks, so the nested budgets must also pass their own range and
        // tolerance rules.
        CoefficientQp.Validate();
    }
}
