/*
 * Two immutable records hold the results of a MAP baseline fit and of an input-processing step,
 * with data only and no logic. Every property is init-only, so values are set once in an object
 * initializer, and strings and arrays default to empty rather than null.
 */
using System;

namespace PelbeTor.Continuum.Contracts;

/// <summary>
/// Exact persisted protocol/result for the original (non-clone) signed-range MAP baseline fit.
/// </summary>
public sealed record MapSupportFit
{
    public string Id { get; init; } = "";
    public double Ppm { get; init; }
    /// <summary>
    /// Record equality compares arrays by reference, so two fits with equal row contents in
    /// separate arrays are not equal.
    /// </summary>
    public int[] UsedRows { get; init; } = Array.Empty<int>();
    public int DistinctB { get; init; }
    /// <summary>
    /// Null here is distinct from zero and marks a value left unset.
    /// </summary>
    public double? D { get; init; }
    public double? R2 { get; init; }
    public double? RelativeStandardError { get; init; }
    public bool Qualified { get; init; }
    public string Reason { get; init; } = "";
}

/// <summary>
/// Exact FID validity receipt for the signed spatial-position MAP input route.
/// </summary>
public sealed record MapInputProcessingReceipt
{
    public string Protocol { get; init; } = "continuum-signed-spatial-baseline-fv-v1";
    public string Method { get; init; } = "";
    public string Provenance { get; init; } = "";
    public string SourceHash { get; init; } = "";
    public string NativePpmHash { get; init; } = "";
    public string[] NativeRowHashes { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Each new receipt gets its own four-element array from this initializer unless one is
    /// supplied.
    /// </summary>
    public double[] AnchorIntervals { get; init; } = new[] { -2.2, -1.0, 8.8, 10.2 };
    public double PivotPpm { get; init; } = 4.0;
    /// <summary>
    /// This record does not check the lengths of Intercepts, Slopes and AnchorCounts against each
    /// other.
    /// </summary>
    public double[] Intercepts { get; init; } = Array.Empty<double>();
    public double[] Slopes { get; init; } = Array.Empty<double>();
    public int[] AnchorCounts { get; init; } = Array.Empty<int>();
    public double[][] OriginalAcquired { get; init; } = Array.Empty<double[]>();
    public double[] ReservedRmsBefore { get; init; } = Array.Empty<double>();
    public double[] ReservedRmsAfter { get; init; } = Array.Empty<double>();
    public string ReservedDiagnosticWeighting { get; init; } = "pooled-native-bins-not-equal-region-validation";
    public double[] RelativeChange { get; init; } = Array.Empty<double>();
    public string OriginalHash { get; init; } = "";
    public string ProcessedHash { get; init; } = "";
    public string PhaseAction { get; init; } = "unchanged-no-PHC-reapplication";
    public string NoiseCompatibility { get; init; } = "unknown";
    public bool ExperimentalAcceptance { get; init; }
    public string ReceiptHash { get; init; } = "";
}
