/*
 * Defines immutable records for benchmark output: a phase result holding trials and per-method
 * summaries, a frozen protocol that embeds a selection phase with its chosen recipe ids, and a run
 * result that pairs that frozen protocol with a test phase. Each record's Validate hands itself to
 * a ScientificBenchmark static check.
 */
using System.Security.Cryptography;
using System.Text.Json;


namespace PelbeTor.Core;

public sealed record BenchmarkPhaseResult(
	string Schema,
	string Revision,
	DateTimeOffset CreatedUtc,
	string Phase,
	string PlanHash,
	BenchmarkPlan Plan,
	BenchmarkTrial[] Trials,
	BenchmarkMethodSummary[] Summaries,
	string EngineHash,
	string Notice)
{
	/// <summary>
	/// These environment properties are filled from the running process when a record is built, but
	/// init lets a with-expression or deserializer replace them.
	/// </summary>
	public string Runtime { get; init; } = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
	public string Platform { get; init; } = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
	public string Architecture { get; init; } = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
	public string NumericalProvider { get; init; } =
		MathNet.Numerics.Providers.LinearAlgebra.LinearAlgebraControl.Provider.ToString() ?? "unknown";
	public int ProcessorCount { get; init; } = Environment.ProcessorCount;

	public void Validate() => ScientificBenchmark.ValidatePhase(this);

	/// <summary>
	/// Kept out of JSON output and recomputed on every access.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public string Fingerprint => ScientificReliability.Hash(this);
}

/// <summary>
/// A sealed comparison protocol.
/// </summary>
public sealed record BenchmarkFrozenProtocol(
	string Schema,
	string Revision,
	DateTimeOffset FrozenUtc,
	string PlanHash,
	BenchmarkPlan Plan,
	string SelectionHash,
	BenchmarkPhaseResult Selection,
	string[] SelectedRecipeIds,
	string SealHash,
	string Notice)
{
	public void Validate() => ScientificBenchmark.ValidateFrozen(this);
}

/// <summary>
/// The outcome of scientific comparison.
/// </summary>
public sealed record BenchmarkRunResult(
	string Schema,
	string Revision,
	DateTimeOffset CreatedUtc,
	BenchmarkFrozenProtocol Frozen,
	BenchmarkPhaseResult Test,
	string ExternalComparatorStatus,
	string Availability,
	string ExperimentalValidation,
	string Notice)
{
	/// <summary>
	/// Checks the whole run, including its nested frozen protocol and test phase.
	/// </summary>
	public void Validate() => ScientificBenchmark.ValidateRun(this);
}
