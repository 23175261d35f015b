/*
 * Holds a summary of one refinement run as an immutable positional record: seeding, iteration
 * counts, stopping reason, and error, objective and gradient values.
 */
namespace PelbeTor.Core;

/// <summary>
/// Two reviews compare equal when every value matches; the two nullable limit flags can also be
/// null, so readers must handle that third state.
/// </summary>
public sealed record GaussianFieldRefinementReview(
    string SeedAlgorithm,
    string SeedStatus,
    int SeedCandidates,
    bool? SeedCandidateLimitReached,
    bool? SeedActiveSelectionLimitReached,
    int Iterations,
    int Evaluations,
    int AcceptedSteps,
    string StoppingReason,
    int FinalAtoms,
    double InitialRelativeError,
    double FinalRelativeError,
    double InitialObjective,
    double FinalObjective,
    double ProjectedGradientInfinityNorm,
    double CoefficientProjectedGradientInfinityNorm,
    bool ObjectiveNonincreasing,
    bool WeightedSseNonincreasing,
    string SupportPolicy);
