/*
 * Records describing the correction factors captured with a scientific result and the engine and
 * numerical environment that produced it. FromSignal builds a content hash from the signal's
 * reference factor, temperature factor, temperature and viscosity, and stores the product of the
 * two factors as the total. The environment's fingerprint is a hash of the whole record.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed record ScientificExchangeBlockFactors(string Block, double ReferenceFactor, double TemperatureFactor, double TotalFactor, string Evidence);

public sealed record ScientificExchangeCalibration(string Protocol, string ContentHash, double ReferenceFactor, double TemperatureFactor, double TotalFactor, string Evidence)
{
    public ScientificExchangeBlockFactors[] Blocks { get; init; } = Array.Empty<ScientificExchangeBlockFactors>();

    /// <summary>
    /// TotalFactor is the product of the two factors, so reference 1.2 and temperature 0.5 give
    /// 0.6. Blocks keeps its empty default here.
    /// </summary>
    public static ScientificExchangeCalibration FromSignal(WorkbenchSignal signal, string evidence = "Captured result context; correction factors retained separately and applied once to the complete output axis.")
        => new("captured-scientific-factors-v1", ScientificReliability.Hash(new
        {
            signal.ReferenceFactor,
            signal.TemperatureFactor,
            signal.TemperatureK,
            signal.ViscosityPas
        }), signal.ReferenceFactor, signal.TemperatureFactor, signal.ReferenceFactor * signal.TemperatureFactor, evidence);
}

public sealed record ScientificExchangeNumericalEnvironment(
    string NumericalProvider,
    int MaxDegreeOfParallelism,
    string FrameworkDescription,
    string ProcessArchitecture,
    string OSArchitecture,
    string OSDescription,
    int ProcessorCount)
{
    public const string Protocol = "pelbetor.scientific-exchange-numerical-environment.v1";

    /// <summary>
    /// Kept out of JSON and recomputed from the record's current values on each read.
    /// </summary>
    [JsonIgnore]
    public string Fingerprint => ScientificReliability.Hash(this);

    public void Validate() => ScientificExchange.ValidateNumericalEnvironment(this);
}

public sealed record ScientificExchangeEngine(
    string Fingerprint,
    string ReliabilityProtocol,
    string TrainVersion,
    string VendorCommit)
{
    /// <summary>
    /// Left out of the JSON output when no environment is set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ScientificExchangeNumericalEnvironment? NumericalEnvironment { get; init; }
}
