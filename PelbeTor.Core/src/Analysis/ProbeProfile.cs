using System.Text.Json.Serialization;

namespace PelbeTor.Core.Analysis;

/// <summary>
/// One user-serialisable probe-head / measurement-equipment calibration
/// profile. It carries the identity, the matching rules, the literature
/// reference constants and the operative experimental calibration for ONE
/// probe head, against which a measurement is interpreted.
///
/// <para>Empty value lists act as <em>wildcards</em>: a profile with empty
/// <see cref="Serials"/> matches any scanner serial.</para>
///
/// <para>Equality, <see cref="ToString"/>, <see cref="GetHashCode"/> and
/// member-wise <c>with</c> are the record's synthesized members; array members
/// compare by reference there.</para>
/// </summary>
public sealed record ProbeProfile
{
    /// <summary>Initialises a profile with sensible defaults so object-initializer syntax stays terse.</summary>
    public ProbeProfile() { }

    /// <summary>Schema version for the on-disk envelope.</summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 1;

    /// <summary>Stable identity for this probe, e.g. <c>dcp-blue-head</c>.</summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    /// <summary>Edit revision for this id.</summary>
    [JsonPropertyName("revision")]
    public int Revision { get; init; } = 1;

    /// <summary>Display name shown in pickers.</summary>
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    /// <summary>True when the profile is selectable.</summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// Family of probe-head field geometry; what the calibration is keyed on.
    /// Empty when no family is recorded.
    /// </summary>
    [JsonPropertyName("probeFamily")]
    public string ProbeFamily { get; init; } = "";

    /// <summary>
    /// Scanner serials this probe pertains to. Empty array = wildcard (matches
    /// any scanner).
    /// </summary>
    [JsonPropertyName("serials")]
    public string[] Serials { get; init; } = [];

    /// <summary>
    /// Instrument/model strings this profile pertains to. Empty array =
    /// wildcard.
    /// </summary>
    [JsonPropertyName("instruments")]
    public string[] Instruments { get; init; } = [];

    /// <summary>Alternative serials that historically identified this probe, most-recent first. Empty = none.</summary>
    [JsonPropertyName("aliases")]
    public string[] Aliases { get; init; } = [];

    /// <summary>
    /// Nucleus the calibration is keyed on, for example <c>"1H"</c>.
    /// </summary>
    [JsonPropertyName("nucleus")]
    public string Nucleus { get; init; } = "1H";

    /// <summary>The gyromagnetic ratio in rad·s⁻¹·T⁻¹; defaults to the proton value.</summary>
    [JsonPropertyName("gamma")]
    public double Gamma { get; init; } = 2.6752218744e+08;

    /// <summary>
    /// Literature/reference calibration constants for SMSQ-BPP survey probes.
    /// This is deliberately not the user-selectable profile: those operative
    /// values live in <see cref="Experimental"/>. Null unless set.
    /// </summary>
    [JsonPropertyName("reference")]
    public ProbeReference Reference { get; init; }

    /// <summary>Self-contained probe calibration used by the SMSQ-BPP transform.</summary>
    [JsonPropertyName("experimental")]
    public ProbeExperiment Experimental { get; init; } = new();

    /// <summary>
    /// Calibration mode for this head, e.g. <c>reference</c> (the default) or
    /// <c>experimental</c>.
    /// </summary>
    [JsonPropertyName("mode")]
    public string Mode { get; init; } = "reference";

    /// <summary>
    /// Magnetic field gradient magnitude in tesla per metre for the absolute
    /// mode. Null when no absolute value is recorded.
    /// </summary>
    [JsonPropertyName("absoluteGradientTeslaPerMeter")]
    public double? AbsoluteGradientTeslaPerMeter { get; init; }

    /// <summary>
    /// Evidence label describing the absolute-gradient value's provenance.
    /// Vocabulary: <c>InferredFromHardware</c>, <c>VendorDisclosed</c>, or
    /// <c>UserCalibrated</c>.
    /// </summary>
    [JsonPropertyName("absoluteGradientEvidence")]
    public string AbsoluteGradientEvidence { get; init; } = "";

    /// <summary>
    /// Free-form string identifying the calibration source for the absolute
    /// gradient (e.g. scanner ID + calibration date).
    /// </summary>
    [JsonPropertyName("absoluteGradientSource")]
    public string AbsoluteGradientSource { get; init; } = "manual-calibration";

    /// <summary>Real-world channel inventory label. For documentation / search surfaces.</summary>
    [JsonPropertyName("source")]
    public string Source { get; init; } = "";

    /// <summary>
    /// Free-form evidence label describing the provenance of the calibration
    /// constants. Vocabulary: <c>Calibrated</c> or <c>Estimated</c>.
    /// </summary>
    [JsonPropertyName("evidence")]
    public string Evidence { get; init; } = "";

    /// <summary>
    /// Date the calibration values in this profile were taken, as
    /// the user's labelled date string. No format constraint; the empty
    /// string is the unknown case.
    /// </summary>
    [JsonPropertyName("calibrationDate")]
    public string CalibrationDate { get; init; } = "";
}
