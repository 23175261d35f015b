/*
 * Immutable result record whose init-only properties serialize under snake_case JSON keys via
 * System.Text.Json attributes; any property not set falls back to the defaults shown.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelbeTor.Core;

#nullable enable

namespace PelbeTor.Core;

public sealed record TrainMfV22RankTrial
{
    [JsonPropertyName("rank")] public int Rank { get; init; }
    /// <summary>
    /// An instance built without setting Status serializes with this review value, so other
    /// outcomes must be set explicitly.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; init; } = "train_mf_requires_review";
    [JsonPropertyName("success")] public bool Success { get; init; }
    [JsonPropertyName("residual")] public double Residual { get; init; }
    /// <summary>
    /// Array properties default to empty, so serialized output carries [] rather than null; record
    /// equality compares these arrays by reference.
    /// </summary>
    [JsonPropertyName("residual_history")] public double[] ResidualHistory { get; init; } = Array.Empty<double>();
    [JsonPropertyName("iterations")] public int Iterations { get; init; }
    /// <summary>
    /// Unless set, the exit reason reads as hitting the iteration limit.
    /// </summary>
    [JsonPropertyName("exit_reason")] public string ExitReason { get; init; } = "maximum_iterations";
    [JsonPropertyName("seed_failures")] public int SeedFailures { get; init; }
    [JsonPropertyName("subproblem_failures")] public int SubproblemFailures { get; init; }
    [JsonPropertyName("subproblem_failure_details")] public TrainMfV22InnerDiagnostics[] SubproblemFailureDetails { get; init; } = Array.Empty<TrainMfV22InnerDiagnostics>();
    [JsonPropertyName("seed_columns")] public int[] SeedColumns { get; init; } = Array.Empty<int>();
    [JsonPropertyName("inactive_factors")] public int[] InactiveFactors { get; init; } = Array.Empty<int>();
    [JsonPropertyName("residual_units")] public string ResidualUnits { get; init; } = "training Y divided by candidate_fit_scale";
}
