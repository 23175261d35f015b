/*
 * Bundles a case's evidence, model, observed and truth arrays and scoring-only data; the arrays
 * stay mutable inside the record.
 */
namespace PelbeTor.Core;

public sealed record BenchmarkCaseFixture(
    BenchmarkCaseEvidence Evidence,
    ForwardObservationModel Model,
    double[] Observed,
    double[] TruthD9,
    double[] TruthIntegratedWeights,
    BenchmarkScoringWindow[] ScoringOnlyWindows,
    double[] ScoringOnlyModesD9);
