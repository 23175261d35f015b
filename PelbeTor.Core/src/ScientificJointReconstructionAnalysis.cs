/*
 * Defines two immutable records: a recipe of fitting settings whose defaults apply unless a caller
 * overrides them in an object initializer or with-expression, and a truth record that pairs
 * measured D9 values with integrated bin weights and a minority D9 range.
 */
using System.IO.Compression;
using System.Text.Json;
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

public sealed record ScientificJointReconstructionRecipe
{
    public string Protocol { get; init; } = "experimental-ppm-attenuation-pilot-v1";
    public int Bins { get; init; } = 64;
    public double MinimumMeasuredD9 { get; init; } = 0.05;
    public double MaximumMeasuredD9 { get; init; } = 4.0;
    public int Iterations { get; init; } = 600;
    public double LambdaD { get; init; } = 1e-3;
    public double LambdaPpm { get; init; } = 2e-2;
    public double TrainingMaskRelativeRms { get; init; } = 1e-2;
    public double StationarityTolerance { get; init; } = 1e-5;
    public int Seed { get; init; } = 20261005;
    public bool IncludeMfControl { get; init; } = true;
    public int MfMaximumRank { get; init; } = 2;
    public int MfIterations { get; init; } = 20;
    public double MfLambdaS { get; init; } = 1e-8;
    public double MfLambdaA { get; init; } = 1e-6;
    public string Regularization { get; init; } =
        "fixed before fitting; second difference on integrated log-D-bin weights; first difference between original adjacent ppm columns";
}

/// <summary>
/// Record equality compares these arrays by reference, so two truths holding equal values in
/// separate arrays are unequal.
/// </summary>
public sealed record ScientificJointReconstructionTruth(
    double[] MeasuredD9,
    double[][] IntegratedBinWeights,
    double MinorityMinimumMeasuredD9,
    double MinorityMaximumMeasuredD9,
    int ExpectedDescriptiveModes,
    string Evidence)
{
    /// <summary>
    /// This flag is not a constructor parameter, so it stays false unless an initializer sets it.
    /// </summary>
    public bool HasDocumentedMinority { get; init; }
}
