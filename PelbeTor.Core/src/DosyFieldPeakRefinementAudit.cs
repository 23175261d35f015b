/*
 * Holds the audit record of one peak-constrained refinement, in which only slot amplitudes change
 * while the parent field's shapes stay fixed. The record carries input, recipe and parent hashes,
 * fixed descriptive strings, counters, pass flags, three metric snapshots and the per-round QP
 * progress. None of these types compute anything: every value is set through public setters or
 * init accessors, and each default leaves the record non-null and readable before a run fills it.
 */
namespace PelbeTor.Core;

/// <summary>
/// One metric snapshot of a field. Here Objective is a number, unlike the descriptive Objective
/// string on the audit class.
/// </summary>
public sealed record DosyFieldPeakMetrics(
    double RelativeError,
    double PositivePeakResidual,
    double RelativeAreaError,
    double PositiveOvershootAreaFraction,
    double UnassignedAreaFraction,
    double Objective);

/// <summary>
/// One cutting-plane round: how many constraints it held, how many QP iterations it used, and the
/// error, peak residual and KKT residual it reached.
/// </summary>
public sealed record DosyFieldPeakStep(
    int Round,
    int Constraints,
    int QpIterations,
    double RelativeError,
    double PositivePeakResidual,
    double KktResidual)
{
    // Per-round QP certificate that ValidatePeakRefined checks.
    public string OptimizerStopReason { get; init; } = "iteration_budget_no_certificate";
    /// <summary>
    /// Stays null unless a round sets it, so readers must handle a missing reason.
    /// </summary>
    public string? OptimizerReviewReason { get; init; }
    /// <summary>
    /// The four KKT parts default to 0, so a step that never set them reads as zero violation.
    /// </summary>
    public double PrimalViolation { get; init; }
    public double DualViolation { get; init; }
    public double StationarityInfinityNorm { get; init; }
    public double ComplementarityInfinityNorm { get; init; }
}

public sealed class DosyFieldPeakRefinementAudit
{
    public string Schema { get; set; } = "pelbetor.field-peak-refinement.v1";
    public string InputSha256 { get; set; } = "";
    public string RecipeSha256 { get; set; } = "";
    public string ParentSha256 { get; set; } = "";
    public DosyGaussianField ParentField { get; set; } = new();
    /// <summary>
    /// Documents the solved problem: u is kept in [0,1], and peak residuals are scaled by the
    /// maximum original density.
    /// </summary>
    public string Objective { get; set; } =
        "minimize0.5*original-cell-relative-weighted-SSE+regularizationRelative*sum(unit-L2-coefficients), subject to0<=u<=1 and every original-cell positive density residual/maximum ORIGINAL density<=the unchanged peak target";
    public string Optimizer { get; set; } =
        "fixed-V4-shape-dual-active-set-QP-full-cell-cutting-plane-v1";
    public string Scope { get; set; } =
        "Only amplitudes of the identical parent V4 slots change. Ppm/logQ centers, widths, floors, ppm support, " +
        "sampler and original scientific arrays stay unchanged. V3 and V4 histories remain exclusively in " +
        "ParentField. QP KKT is not an NNLS projected-gradient norm. No atom addition, inverse map, average, " +
        "reference fit or amplitude-wide rescaling.";
    /// <summary>
    /// Counters and flags below default to 0 and false, so an unfilled audit reads as not converged
    /// and not passed.
    /// </summary>
    public int ConstraintRounds { get; set; }
    public int QpIterations { get; set; }
    public int Slots { get; set; }
    public int OriginalPpmCells { get; set; }
    public int OriginalAxisCells { get; set; }
    public int PositiveAtoms { get; set; }
    public string StoppingReason { get; set; } = "";
    public bool CandidateAdopted { get; set; }
    public bool QpConverged { get; set; }
    public bool HessianPositiveDefinite { get; set; }
    public bool FullCellPeakFeasible { get; set; }
    public bool GlobalCriterionPassed { get; set; }
    public bool PeakCriterionPassed { get; set; }
    public double ConstraintInwardMargin { get; set; } = 7.105427357601002e-15;
    public double PrimalViolation { get; set; }
    public double DualViolation { get; set; }
    public double StationarityInfinityNorm { get; set; }
    public double ComplementarityInfinityNorm { get; set; }
    public double KktResidual { get; set; }
    public double FullCellPeakViolation { get; set; }
    /// <summary>
    /// Before, Candidate and Final start as all-zero snapshots rather than null, so comparisons are
    /// possible before they are set.
    /// </summary>
    public DosyFieldPeakMetrics Before { get; set; } =
        new(0, 0, 0, 0, 0, 0);
    public DosyFieldPeakMetrics Candidate { get; set; } =
        new(0, 0, 0, 0, 0, 0);
    public DosyFieldPeakMetrics Final { get; set; } =
        new(0, 0, 0, 0, 0, 0);
    /// <summary>
    /// Array fields default to empty arrays, never null, so length checks are enough on an unfilled
    /// audit.
    /// </summary>
    public double[] InitialCoefficientsUnitL2 { get; set; } = Array.Empty<double>();
    public double[] CandidateCoefficientsUnitL2 { get; set; } = Array.Empty<double>();
    public double[] AmplitudePerUnitCoefficient { get; set; } = Array.Empty<double>();
    public double[] Hessian { get; set; } = Array.Empty<double>();
    public double[] Correlation { get; set; } = Array.Empty<double>();
    public int[] CutCellIndices { get; set; } = Array.Empty<int>();
    public double[] CutRows { get; set; } = Array.Empty<double>();
    public double[] CutBounds { get; set; } = Array.Empty<double>();
    public double[] DualMultipliers { get; set; } = Array.Empty<double>();
    public DosyFieldPeakStep[] Progress { get; set; } = Array.Empty<DosyFieldPeakStep>();
}
