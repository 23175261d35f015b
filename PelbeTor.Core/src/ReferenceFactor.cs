using System;
using System.Collections.Generic;

namespace PelbeTor.Core;

/// <summary>
/// Immutable, init-only transfer context; record equality compares its arrays and dictionary by
/// reference, so two contexts holding equal contents in separate instances are not equal.
/// </summary>
public sealed record ReferenceFactorTransferContext
{
    public string Schema { get; init; } = "pelbetor.reference-factor-context.v1";
    public string SampleIdentity { get; init; } = "";
    public string DataRoot { get; init; } = "";
    public string ExperimentExpression { get; init; } = "";
    /// <summary>
    /// Array properties default to empty arrays rather than null.
    /// </summary>
    public int[] ExperimentNumbers { get; init; } = Array.Empty<int>();
    public int ProcessNumber { get; init; }
    public string Nucleus { get; init; } = "";
    public string Solvent { get; init; } = "";
    public string ProbeName { get; init; } = "";
    public string CalibrationIdentitySha256 { get; init; } = "";
    /// <summary>
    /// Defaults to "auto" when not set at initialization.
    /// </summary>
    public string ProbeType { get; init; } = "auto";
    public CalibrationProfile? CustomCalibration { get; init; }
    public GradientInput GradientInput { get; init; }
    public double MeanTemperatureK { get; init; }
    public ReferenceFactorTransferAcquisition[] Acquisitions { get; init; } = Array.Empty<ReferenceFactorTransferAcquisition>();
    public ReferenceInputHash[] InputHashes { get; init; } = Array.Empty<ReferenceInputHash>();
    public string[] ActiveLocalReferenceLabels { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Starts as an empty dictionary; init-only stops reassignment after construction, but entries
    /// can still be added or removed.
    /// </summary>
    public Dictionary<string, string> PendingLocalReferenceDiagnostics { get; init; } = new();
    public string ContextSha256 { get; init; } = "";

    /// <summary>
    /// Hands this instance to ReferenceFactorTransfer.ValidateContext for checking.
    /// </summary>
    public void Validate() => ReferenceFactorTransfer.ValidateContext(this);
}

/// <summary>
/// Positional record for one acquisition; GradientPercent is nullable, so an acquisition may carry
/// no gradient percentage.
/// </summary>
public sealed record ReferenceFactorTransferAcquisition(
    int Experiment,
    double? GradientPercent,
    double TemperatureK,
    string PulseProgram,
    string GradientShape,
    double BigDeltaSeconds,
    double PulseMicroseconds,
    double RecoverySeconds,
    double BSi);
