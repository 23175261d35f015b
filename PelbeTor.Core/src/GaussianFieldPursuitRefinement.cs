/*
 * Declares two immutable positional records that report refinement outcomes, each carrying parent
 * identity, before and final error and residual figures, a stopping reason, an adoption flag and a
 * nested QP certificate review.
 */
namespace PelbeTor.Core;

/// <summary>
/// Generated value equality compares all eleven members.
/// </summary>
public sealed record GaussianFieldObservedSupportReview(
    string ParentAlgorithm,
    string ParentStatus,
    int RetainedParentSlots,
    int AddedSlots,
    bool CandidateAdopted,
    string StoppingReason,
    double BeforeRelativeError,
    double FinalRelativeError,
    double BeforePositivePeakResidual,
    double FinalPositivePeakResidual,
    GaussianQpCertificateReview CurrentQp);

/// <summary>
/// Equality compares RecycledSlots by array reference, not contents, so two reviews with equal slot
/// lists held in separate arrays are unequal.
/// </summary>
public sealed record GaussianFieldResidualRefinementReview(
    string ParentAlgorithm,
    string ParentStatus,
    int Slots,
    int PositiveAtoms,
    int[] RecycledSlots,
    int Trials,
    string StoppingReason,
    bool CandidateAdopted,
    double BeforeRelativeError,
    double FinalRelativeError,
    double BeforePositivePeakResidual,
    double FinalPositivePeakResidual,
    GaussianQpCertificateReview CurrentQp);
