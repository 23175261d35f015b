/*
 * Immutable records with value equality that bundle one recipe's benchmark outcomes and describe
 * coverage refit entries.
 */
namespace PelbeTor.Core;

public sealed record BenchmarkTrial(
    string RecipeId,
    BenchmarkCaseEvidence Case,
    BenchmarkSolverResult Solver,
    BenchmarkMetricResult Metrics,
    BenchmarkCoverageInterval Coverage);

/// <summary>
/// Converged and MeanD9 are nullable, so an entry can be recorded without those values.
/// </summary>
public sealed record BenchmarkCoverageRefit(
    int Index,
    string DrawHash,
    string SettingsHash,
    bool Executed,
    bool? Converged,
    string Status,
    double? MeanD9);
