/*
 * Immutable record describing one window's proposal: per-experiment inputs, eligibility and use
 * flags with reasons, full and selected fit results, and acceptance state with text defaults.
 */
namespace PelbeTor.Continuum.Contracts;

public sealed record TtmsProposal
{
    public string Protocol { get; init; } = "reference-points-balanced-v1";

    public string RampId { get; init; } = "";

    public string InputHash { get; init; } = "";

    public double CenterPpm { get; init; }

    public double HalfWidthPpm { get; init; }

    /// <summary>
    /// Each array defaults to empty rather than null, so readers can iterate when no initializer
    /// sets it.
    /// </summary>
    public int[] Experiments { get; init; } = [];

    public double[] BValues { get; init; } = [];

    public double[] Signal { get; init; } = [];

    public double[] SigmaProxy { get; init; } = [];

    public bool[] Eligible { get; init; } = [];

    public bool[] Used { get; init; } = [];

    public string[] Reasons { get; init; } = [];

    /// <summary>
    /// Both fits default to a fresh record with zero counts and null metrics.
    /// </summary>
    public TtmsFitStatistics FullFit { get; init; } = new();

    public TtmsFitStatistics SelectedFit { get; init; } = new();

    public bool Accepted { get; init; }

    public bool ManualSelection { get; init; }

    public string Status { get; init; } = "pending";

    public string EvidenceHash { get; init; } = "";

    public string NoiseCompatibility { get; init; } = "unknown";

    public string Notice { get; init; } = "";
}
