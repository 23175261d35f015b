namespace PelbeTor.Core;

using System.Text.Json.Serialization;
// Structural Gaussian-QP certificate metadata recorded with a candidate.
/// <summary>Records the structural certificate outcome for one solved Gaussian-QP candidate.</summary>
/// <param name="QpConverged">Whether the downstream non-negative QP solve converged.</param>
/// <param name="FullCellPeakFeasible">Whether full-cell exterior peak certificates stayed within budget.</param>
/// <param name="GlobalCriterionPassed">Whether active-set global positive certification passed.</param>
/// <param name="PeakCriterionPassed">Whether staged peak certification passed when staging is enabled.</param>
/// <param name="PrimalViolation">Maximum primal feasibility violation.</param>
/// <param name="DualViolation">Maximum dual feasibility violation.</param>
/// <param name="StationarityInfinityNorm">Infinity-norm derivative projection norm.</param>
/// <param name="ComplementarityInfinityNorm">Infinity-norm complementarity residual.</param>
/// <param name="KktResidual">Combined finite KKT residual.</param>
public sealed record GaussianQpCertificateReview(
    bool QpConverged,
    bool FullCellPeakFeasible,
    bool GlobalCriterionPassed,
    bool PeakCriterionPassed,
    double PrimalViolation,
    double DualViolation,
    double StationarityInfinityNorm,
    double ComplementarityInfinityNorm,
    double KktResidual)
{
    /// <summary>Constraint rounds attempted while obtaining the certificate.</summary>
    [JsonPropertyName("attemptedConstraintRounds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ConstraintRounds { get; init; }

    /// <summary>Coordinate iterations used by the non-negative QP solver.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? QpIterations { get; init; }

    /// <summary>Certificate round that produced this report.</summary>
    public int CertificateRound { get; init; }

    /// <summary>Whether the reported atoms came from a certified Gaussian-box fallback.</summary>
    public bool CertifiedBoxFallback { get; init; }

    /// <summary>Structural solver reason labelled candidate-local rather than a global certificate.</summary>
    public string StoppingReason { get; init; } = "";
}

/// <summary>Records a bounded Gaussian-QP peak refinement after its incumbent was compared.</summary>
/// <param name="ParentAlgorithm">Incumbent algorithm identifier.</param>
/// <param name="ParentStatus">Incumbent structural status.</param>
/// <param name="Slots">Incumbent occupied slot count.</param>
/// <param name="PositiveAtoms">Incumbent strictly positive-atom count.</param>
/// <param name="ConstraintRounds">Constraint rounds attempted in the optimization postprocessor.</param>
/// <param name="QpIterations">Coordinate iterations used by the final QP.</param>
/// <param name="StoppingReason">Structural reason reported by the optimization postprocessor.</param>
/// <param name="CandidateAdopted">Whether the bounded candidate won the existing field comparator.</param>
/// <param name="QpConverged">Whether the QP converged.</param>
/// <param name="FullCellPeakFeasible">Whether exterior peak certificates stayed within budget.</param>
/// <param name="GlobalCriterionPassed">Whether active-set global certification passed.</param>
/// <param name="PeakCriterionPassed">Whether staged peak certification passed.</param>
/// <param name="PrimalViolation">Maximum primal feasibility violation.</param>
/// <param name="DualViolation">Maximum dual feasibility violation.</param>
/// <param name="StationarityInfinityNorm">Infinity-norm stationarity projection.</param>
/// <param name="ComplementarityInfinityNorm">Infinity-norm complementarity residual.</param>
/// <param name="KktResidual">Combined finite KKT residual.</param>
/// <param name="BeforeRelativeError">Incumbent relative L2 reconstruction error.</param>
/// <param name="FinalRelativeError">Adopted or retained candidate relative L2 reconstruction error.</param>
/// <param name="BeforePositivePeakResidual">Incumbent positive-peak residual.</param>
/// <param name="FinalPositivePeakResidual">Adopted or retained candidate positive-peak residual.</param>
public sealed record GaussianFieldPeakRefinementReview(
    string ParentAlgorithm,
    string ParentStatus,
    int Slots,
    int PositiveAtoms,
    int ConstraintRounds,
    int QpIterations,
    string StoppingReason,
    bool CandidateAdopted,
    bool QpConverged,
    bool FullCellPeakFeasible,
    bool GlobalCriterionPassed,
    bool PeakCriterionPassed,
    double PrimalViolation,
    double DualViolation,
    double StationarityInfinityNorm,
    double ComplementarityInfinityNorm,
    double KktResidual,
    double BeforeRelativeError,
    double FinalRelativeError,
    double BeforePositivePeakResidual,
    double FinalPositivePeakResidual);
