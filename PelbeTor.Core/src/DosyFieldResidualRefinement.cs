/*
 * Mutable records for auditing a residual-driven refinement run, holding no logic of their own.
 * The top-level audit holds the parent field, before, candidate and final metrics, one progress
 * step per decision and the latest QP audit. Each step nests its trials, and each trial nests its
 * own QP progress. Every array property starts as an empty array and every metrics property starts
 * as all-zero metrics, so nothing here is null until explicitly set so.
 */
namespace PelbeTor.Core;

/// <summary>
/// One progress entry: the outer iteration and slot it concerns, the residual cell with its ppm and
/// Q coordinates, and the decision taken.
/// </summary>
public sealed class DosyFieldResidualStep
{
    public int Outer { get; set; }
    public int Slot { get; set; }
    public int ResidualCell { get; set; }
    public double ResidualPpm { get; set; }
    public double ResidualQ { get; set; }
    public string Decision { get; set; } = "";
    /// <summary>
    /// Starts as the shared empty array rather than null, so a step with no trials still enumerates
    /// as empty.
    /// </summary>
    public DosyFieldResidualTrial[] Trials { get; set; } = Array.Empty<DosyFieldResidualTrial>();
}

/// <summary>
/// One width trial within a step: the ppm and log Q width factors tried, QP convergence and Hessian
/// flags, whether strict targets were reached, and whether this trial was selected.
/// </summary>
public sealed class DosyFieldResidualTrial
{
    public int SigmaPpmFactor { get; set; }
    public int SigmaLogQFactor { get; set; }
    public bool QpConverged { get; set; }
    public bool HessianPositiveDefinite { get; set; }
    public bool StrictTargetsReached { get; set; }
    public bool Selected { get; set; }
    public double KktResidual { get; set; }
    public string Reason { get; set; } = "";
    public string QpStoppingReason { get; set; } = "";
    /// <summary>
    /// All-zero metrics stay in place until the trial's results are assigned.
    /// </summary>
    public DosyFieldPeakMetrics Metrics { get; set; } = new(0,0,0,0,0,0);
    public DosyFieldPeakStep[] QpProgress { get; set; } = Array.Empty<DosyFieldPeakStep>();
}

/// <summary>
/// Snapshot of one certified coefficient QP solve: convergence and Hessian flags, feasibility and
/// criterion outcomes, KKT error components, and arrays for coefficients, cuts and dual
/// multipliers.
/// </summary>
public sealed class DosyFieldResidualQpAudit
{
    public string Schema { get; set; } = "pelbetor.residual-recycling-qp.v1";
    public bool QpConverged { get; set; }
    public bool HessianPositiveDefinite { get; set; }
    public bool FullCellPeakFeasible { get; set; }
    public bool GlobalCriterionPassed { get; set; }
    public bool PeakCriterionPassed { get; set; }
    public bool CertifiedBoxFallback { get; set; }
    public int OriginalPpmCells { get; set; }
    public int OriginalAxisCells { get; set; }
    public int CertificateRound { get; set; }
    public int QpIterations { get; set; }
    public string StoppingReason { get; set; } = "";
    /// <summary>
    /// Unlike the other doubles here, this margin starts nonzero, so an audit created without
    /// setting it still reports 7.105427357601002E-15.
    /// </summary>
    public double ConstraintInwardMargin { get; set; } = 7.105427357601002E-15;
    public double PrimalViolation { get; set; }
    public double DualViolation { get; set; }
    public double StationarityInfinityNorm { get; set; }
    public double ComplementarityInfinityNorm { get; set; }
    public double KktResidual { get; set; }
    public double FullCellPeakViolation { get; set; }
    public DosyFieldPeakMetrics Metrics { get; set; } = new(0,0,0,0,0,0);
    public DosyFieldComponent[] Components { get; set; } = Array.Empty<DosyFieldComponent>();
    public double[] CoefficientsUnitL2 { get; set; } = Array.Empty<double>();
    public double[] AmplitudePerUnitCoefficient { get; set; } = Array.Empty<double>();
    public double[] Hessian { get; set; } = Array.Empty<double>();
    public double[] Correlation { get; set; } = Array.Empty<double>();
    public int[] CutCellIndices { get; set; } = Array.Empty<int>();
    public double[] CutRows { get; set; } = Array.Empty<double>();
    public double[] CutBounds { get; set; } = Array.Empty<double>();
    public double[] DualMultipliers { get; set; } = Array.Empty<double>();
    public DosyFieldPeakStep[] Progress { get; set; } = Array.Empty<DosyFieldPeakStep>();
}

/// <summary>
/// Top-level audit for one refinement run; the three hash strings start empty and ParentField
/// starts as a new default field.
/// </summary>
public sealed class DosyFieldResidualRefinementAudit
{
    public string Schema { get; set; } = "pelbetor.field-residual-refinement.v1";
    public string InputSha256 { get; set; } = "";
    public string RecipeSha256 { get; set; } = "";
    public string ParentSha256 { get; set; } = "";
    public DosyGaussianField ParentField { get; set; } = new();
    /// <summary>
    /// Objective, Optimizer and Scope default to fixed descriptive text, and their public setters
    /// allow replacing it.
    /// </summary>
    public string Objective { get; set; } =
        "Original-cell relative weighted L2+L1 amplitude QP with unchanged box/peak/global guards; bounded residual-driven recycling of ORIGINAL negligible slots. Among strict full-pass trials minimize L2+L1 objective; among global-admissible partial trials minimize peak, then objective. Fixed width factors and slot index break exact ties; no acceptance epsilon.";
    public string Optimizer { get; set; } =
        "residual-slot-recycling-eight-width-trials-certified-QP-v1";
    public string Scope { get; set; } =
        "Same number of slots, original fixed ppm supports, exact parent-V4 per-slot floors and original global width/axis bounds. Only originally negligible slots passing density/objective removal guards may change shape. Parent V3/V4 histories preserved. No new inverse map, reference, mean, atom, sample or scale correction; numerical atoms are not species.";
    public string StoppingReason { get; set; } = "";
    public bool CandidateAdopted { get; set; }
    public int Slots { get; set; }
    public int PositiveAtoms { get; set; }
    public int ShapeTrials { get; set; }
    public int CoefficientQpCalls { get; set; }
    /// <summary>
    /// Before, Candidate and Final are separate metrics, so a candidate's metrics are kept even
    /// when CandidateAdopted remains false.
    /// </summary>
    public DosyFieldPeakMetrics Before { get; set; } = new(0,0,0,0,0,0);
    public DosyFieldPeakMetrics Candidate { get; set; } = new(0,0,0,0,0,0);
    public DosyFieldPeakMetrics Final { get; set; } = new(0,0,0,0,0,0);
    public double[] InitialCoefficientsUnitL2 { get; set; } = Array.Empty<double>();
    public double[] InitialAmplitudePerUnitCoefficient { get; set; } = Array.Empty<double>();
    public double[] OriginalPpm { get; set; } = Array.Empty<double>();
    public DosyFieldSlotRemoval[] RemovalAudit { get; set; } = Array.Empty<DosyFieldSlotRemoval>();
    public int[] RecycledSlots { get; set; } = Array.Empty<int>();
    public DosyFieldResidualStep[] Progress { get; set; } = Array.Empty<DosyFieldResidualStep>();
    public DosyFieldPeakStep[] InitialQpProgress { get; set; } = Array.Empty<DosyFieldPeakStep>();
    /// <summary>
    /// Starts as a fresh QP audit, so its nonzero margin default applies here too.
    /// </summary>
    public DosyFieldResidualQpAudit CurrentQp { get; set; } = new();
}
