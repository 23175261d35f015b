namespace PelbeTor.Core;

using System.Text.Json.Serialization;

/// <summary>Provenance-carrying result for one Portable source column.</summary>
public sealed record Bruker2DAnalysisColumn(
    int FirstSourceColumn,
    int SourceColumnCount,
    double Ppm,
    double[] SignedObserved,
    double[] Prediction,
    double[] Distribution,
    bool Converged,
    string ExitReason,
    double? RelativeResidual,
    bool LowerEdgeRequiresReview,
    bool UpperEdgeRequiresReview)
{
    /// <summary>
    /// Omitted from serialized output when no diagnostics were attached, so JSON for columns
    /// without them carries no null field.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PortableColumnDiagnostics? PortableDiagnostics { get; init; }

    /// <summary>True when at least one observed value is non-zero.</summary>
    public bool HasNonzeroObservedSignal => Array.Exists(SignedObserved, static value => value != 0d);

    /// <summary>Numerical convergence; null when the signal is identically zero.</summary>
    public bool? NumericalConvergence => HasNonzeroObservedSignal ? Converged : null;

    /// <summary>
    /// Convergence alone never establishes identifiability; an all-zero column, including an empty
    /// one, reports D as unidentified.
    /// </summary>
    public string Identifiability => HasNonzeroObservedSignal
        ? "not-established-by-numerical-convergence"
        : "null-signal-D-unidentified";
}
