/*
 * Validate rejects out-of-range exclusion limits by throwing ArgumentException.
 */
namespace PelbeTor.Core;

public sealed record LogSelectionPolicy(int MinimumPoints = 6, double MaximumRemovalFraction = .2, double MinimumSpanFraction = .8, int ExhaustiveBudget = 50_000)
{
    public void Validate()
    {
        // Accepted ranges are 6–1000 points, removal 0–0.3, span 0.5–1 and budget 1–200000.
        // IsFinite is needed because NaN fails both range comparisons and would otherwise pass.
        if (MinimumPoints is < 6 or > 1000 || !double.IsFinite(MaximumRemovalFraction) || MaximumRemovalFraction is < 0 or > .3 || !double.IsFinite(MinimumSpanFraction) || MinimumSpanFraction is < .5 or > 1 || ExhaustiveBudget is < 1 or > 200_000)
            throw new ArgumentException("Selección automática: al menos 6 puntos, hasta 30 % de exclusiones y al menos 50 % de cobertura b; presupuesto 1–200000.");
    }
}
