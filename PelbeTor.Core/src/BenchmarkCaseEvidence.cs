/*
 * Holds one benchmark case's identifiers, seed, hashes and row split; record equality compares the
 * row arrays by reference.
 */
namespace PelbeTor.Core;

public sealed record BenchmarkCaseEvidence(
    string Id,
    string PreparationId,
    string Phase,
    string Scenario,
    int Replicate,
    int Seed,
    string ObservationHash,
    string OperatorHash,
    string TruthHash,
    string NoiseHash,
    int[] TrainingRows,
    int[] ReservedRows,
    string Units,
    string Protocol,
    string ModelLimit);
