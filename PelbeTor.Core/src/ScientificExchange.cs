namespace PelbeTor.Core;

/// <summary>
/// A typed numerical experiment series whose unit belongs to the values themselves.
/// State and Evidence describe the values, never a substitute for them.
/// </summary>
public sealed record ExchangeSeriesField(
    double[]? Values = null,
    string Unit = "",
    string State = "unknown",
    string Evidence = "");

/// <summary>
/// Scientific metadata for exchange. Every field starts with no value and the
/// "unknown" state; numeric fields carry their unit.
/// </summary>
public sealed record ScientificExchangeMetadata
{
    /// <summary>
    /// Text fields start with no value and the "unknown" state, so a reader can tell an unrecorded
    /// field from one set to an empty string.
    /// </summary>
    public ExchangeTextField Sample { get; init; } = new(null, "unknown");
    public ExchangeTextField Preparation { get; init; } = new(null, "unknown");
    public ExchangeTextField Sequence { get; init; } = new(null, "unknown");
    public ExchangeTextField Nucleus { get; init; } = new(null, "unknown");
    public ExchangeTextField Solvent { get; init; } = new(null, "unknown");
    public ExchangeTextField Instrument { get; init; } = new(null, "unknown");
    public ExchangeTextField Probe { get; init; } = new(null, "unknown");
    public ExchangeTextField Format { get; init; } = new(null, "unknown");
    public ExchangeTextField Processing { get; init; } = new(null, "unknown");
    public ExchangeTextField Noise { get; init; } = new(null, "unknown");
    public ExchangeTextField SignalExtraction { get; init; } = new(null, "unknown");
    /// <summary>
    /// Numeric fields start with no value but already carry their unit, so a value set later via
    /// with-expressions keeps the unit unless it is replaced too.
    /// </summary>
    public ExchangeNumberField Temperature { get; init; } = new(null, "K");
    public ExchangeNumberField SoluteMass { get; init; } = new(null, "mg");
    public ExchangeNumberField SolutionMass { get; init; } = new(null, "mg");
    public ExchangeNumberField Delta { get; init; } = new(null, "s");
    public ExchangeNumberField SmallDelta { get; init; } = new(null, "s");
    /// <summary>
    /// The series unit applies to every element of the values array, not to each element
    /// separately.
    /// </summary>
    public ExchangeSeriesField EffectiveGradients { get; init; } = new(null, "T/m");
    public ExchangeSeriesField AcquisitionTimes { get; init; } = new(null, "s");
    /// <summary>
    /// Keys are compared ordinally, so keys differing only in case or culture-equivalent spelling
    /// are distinct entries.
    /// </summary>
    public Dictionary<string, ExchangeTextField> Additional { get; init; } = new(StringComparer.Ordinal);
}

/// <summary>
/// Severity is free text; nothing here restricts it to a fixed set of levels.
/// </summary>
public sealed record ScientificExchangeDiagnostic(
    string Code,
    string Severity,
    string Message);

/// <summary>
/// A DOSY analysis recipe: the methods to run and whether stability is included.
/// </summary>
public sealed record ScientificExchangeRecipe(
    AnalysisSettings[] Methods,
    bool IncludeStability = false);
