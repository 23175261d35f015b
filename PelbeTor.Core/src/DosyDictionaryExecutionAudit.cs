/*
 * Stores the execution record of one dictionary optimisation as plain settable properties with
 * defaults, and has no behaviour of its own. Any agreement between its counters and flags (for
 * example examined plus unexamined against template candidates) is kept only by the code that
 * fills and reads it, not by this class.
 */
namespace PelbeTor.Core;

/// <summary>
/// Execution evidence of one dictionary optimisation: candidate accounting, selection, coefficient
/// sweeps and the grouped/full-resolution stopping criteria that DosyGaussianField.Validate
/// re-checks against the saved field.
/// </summary>
public sealed class DosyDictionaryExecutionAudit
{
    /// <summary>
    /// Schema tag defaulting to the v1 execution record, so a freshly constructed audit already
    /// names its format.
    /// </summary>
    public string Schema { get; set; } = "pelbetor.dictionary-execution.v1";
    /// <summary>
    /// Empty until the filling code sets the hash of the input.
    /// </summary>
    public string InputSha256 { get; set; } = "";
    public int TemplateCandidates { get; set; }
    public int ExaminedCandidates { get; set; }
    public int UnexaminedCandidates { get; set; }
    public int ZeroNormCandidates { get; set; }
    public bool CandidateCountLimitReached { get; set; }
    public bool SparseEntryLimitReached { get; set; }
    public int SelectedAtoms { get; set; }
    public bool ActiveSelectionLimitReached { get; set; }
    /// <summary>
    /// Empty until a stopping reason is recorded.
    /// </summary>
    public string StoppingReason { get; set; } = "";
    public int LastCoefficientSweeps { get; set; }
    public bool LastCoefficientsConverged { get; set; }
    public double LastCoefficientChangeRelative { get; set; }
    public bool CoefficientSweepLimitReached { get; set; }
    public double ProjectedGradientRelative { get; set; }
    public double GroupedRelativeError { get; set; }
    public double GroupedPeakResidual { get; set; }
    public double GlobalRelativeErrorTarget { get; set; }
    public double PositivePeakResidualTarget { get; set; }
    public bool GroupedGlobalCriterionPassed { get; set; }
    public bool GroupedPeakCriterionPassed { get; set; }
    public bool FullResolutionGlobalCriterionPassed { get; set; }
    public bool FullResolutionPeakCriterionPassed { get; set; }
    /// <summary>Separable protocol only; zero for the historical dictionary.</summary>
    public int MaximumSelectionAttempts { get; set; }
    public int SelectionAttempts { get; set; }
    public int RecycledAtoms { get; set; }
    /// <summary>
    /// Declared long so an entry count beyond the int range can still be stored.
    /// </summary>
    public long CoefficientWorkspaceEntries { get; set; }
}
