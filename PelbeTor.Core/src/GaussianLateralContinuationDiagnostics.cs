/*
 * Immutable record of a continuation step's relative errors, whether the candidate was adopted and
 * why, and the iteration, start and target settings.
 */
namespace PelbeTor.Core;

public sealed record GaussianLateralContinuationDiagnostics(
    double PreviousRelativeError,
    double CandidateRelativeError,
    double FinalRelativeError,
    bool CandidateAdopted,
    string Decision,
    int MaximumIterations,
    int StartsPerCandidate,
    double TargetError);
