/*
 * Describes a benchmark run as immutable configuration: recipes that pair an ID and method with
 * analysis settings, acceptance thresholds, and a plan holding seeds, counts and scenario lists.
 * The plan exposes a fingerprint computed from its current contents. Snapshot gives an independent
 * copy, and Validate hands the plan to the benchmark's own checker.
 */
namespace PelbeTor.Core;

public sealed record BenchmarkRecipe(string Id, string Method, AnalysisSettings Settings);

public sealed record BenchmarkCriteria
{
    public string SelectionRule { get; init; } = "minimum-preparation-mean-reserved-relative-norm; failed-or-nonconverged=penalty";
    /// <summary>
    /// Default penalty value that the selection rule text pairs with failed or nonconverged fits.
    /// </summary>
    public double FailurePenalty { get; init; } = 10;
    public double MaximumMeanRelativeDBias { get; init; } = 0.15;
    public double MaximumMeanReservedRelativeError { get; init; } = 0.10;
    public double MaximumMeanMinorAbsoluteError { get; init; } = 0.05;
    public double MaximumMeanShapeWassersteinLogD9 { get; init; } = 0.15;
    public double MaximumMeanTotalAmplitudeRelativeError { get; init; } = 0.10;
    public double MaximumFailureFraction { get; init; } = 0.05;
    public double MaximumMeanFalseComponents { get; init; } = 0.50;
    public double MaximumMeanEndpointFraction { get; init; } = 0.10;
    public string Promotion { get; init; } = "scenario-specific numerical candidate only; requires independent experimental validation";
}

public sealed record BenchmarkPlan
{
    public string Schema { get; init; } = "pelbetor.scientific-benchmark-plan.v1";
    public string Generator { get; init; } = "synthetic-measured-kernel-v1";
    public int Seed { get; init; } = 20261004;
    /// <summary>
    /// Together with ReplicatesPerPreparation, the defaults give 2 × 2 = 4 replicates per scenario.
    /// </summary>
    public int PreparationsPerScenario { get; init; } = 2;
    public int ReplicatesPerPreparation { get; init; } = 2;
    public int ObservationCount { get; init; } = 24;
    public int CoverageRefits { get; init; } = 32;
    public string[] CoverageScenarios { get; init; } = ["mono", "mixture"];
    public string[] Scenarios { get; init; } = ["null","mono","mixture","minority","broad","overlap","correlated","drift","outside-slow","outside-fast","grouped"];
    public BenchmarkRecipe[] Recipes { get; init; } = [];
    public BenchmarkCriteria Criteria { get; init; } = new();
    public double ReferenceFactor { get; init; } = 0.9;
    public double TemperatureFactor { get; init; } = 0.9827268153613954;
    public string CorrectionProtocol { get; init; } = "SYNTHETIC fTTMS*fT once on complete output axis; not experimental TBO calibration";
    public string PartitionProtocol { get; init; } = "preparation IDs and seeds fixed by development/selection/test role before observations; all replicates stay together";
    public string WassersteinCoordinate { get; init; } = "log10(D / (1e-9 m2/s)); integrated bin amplitudes normalized for shape only";
    /// <summary>
    /// Kept out of JSON output and recomputed from the current contents on every read. Because the
    /// arrays stay mutable under init-only properties, editing an element changes the fingerprint.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Fingerprint => ScientificReliability.Hash(this);

    /// <summary>
    /// A bare `with` would share the array and settings references, so each array is copied and
    /// each recipe's settings are cloned. Criteria holds only strings and doubles, so `with { }`
    /// fully separates it.
    /// </summary>
    public BenchmarkPlan Snapshot() => this with
    {
        Scenarios = Scenarios.ToArray(),
        CoverageScenarios = CoverageScenarios.ToArray(),
        Recipes = Recipes.Select(r => r with { Settings = AnalysisRunner.Clone(r.Settings) }).ToArray(),
        Criteria = Criteria with { }
    };

    public void Validate() => ScientificBenchmark.ValidatePlan(this);
}
