/*
 * Holds a benchmark plan together with the single result payload for its stage. Validate checks
 * the plan, then uses the stage name to decide which payload must be present and that the other
 * two are null. The chosen payload must carry a plan hash equal to the plan's fingerprint, and is
 * then validated itself.
 */
using System.IO;

namespace PelbeTor.Core;

public sealed record BenchmarkReviewDocument(
    string Stage,
    BenchmarkPlan Plan,
    BenchmarkPhaseResult? PhaseResult = null,
    BenchmarkFrozenProtocol? FrozenProtocol = null,
    BenchmarkRunResult? RunResult = null)
{
    public void Validate()
    {
        Plan.Validate();
        switch (Stage)
        {
            case "development" or "selection":
                // Development and selection share one payload type, so its phase must equal the
                // stage; a selection result stored under "development" is rejected.
                if (PhaseResult is null || PhaseResult.Phase != Stage || PhaseResult.PlanHash !=
                    Plan.Fingerprint || FrozenProtocol is not null || RunResult is not null)
                    throw new InvalidDataException("Benchmark stage/payload mismatch.");
                PhaseResult.Validate();
                break;
            case "frozen":
                if (FrozenProtocol is null || FrozenProtocol.PlanHash != Plan.Fingerprint ||
                    PhaseResult is not null || RunResult is not null)
                    throw new InvalidDataException("Missing frozen benchmark.");
                FrozenProtocol.Validate();
                break;
            case "test":
                // A test result carries its frozen protocol, so the plan hash is read through
                // RunResult.Frozen.
                if (RunResult is null || RunResult.Frozen.PlanHash != Plan.Fingerprint ||
                    PhaseResult is not null || FrozenProtocol is not null)
                    throw new InvalidDataException("Missing TEST result.");
                RunResult.Validate();
                break;
            default:
                throw new InvalidDataException("Unknown benchmark stage.");
        }
    }
}
