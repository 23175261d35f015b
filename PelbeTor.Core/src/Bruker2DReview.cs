namespace PelbeTor.Core;

/// <summary>
/// 2D-specific reviewed-only inputs for a selected row; every value needs exact source evidence before reconstruction can use it.
/// </summary>
public sealed record Bruker2DReview
{
    /// <summary>Whether the researcher confirmed that acquired rows are valid experiment attenuation rows, not a variable-dwell series.</summary>
    public bool ConfirmedAttenuationRows { get; init; }
    /// <summary>Local provenance note for confirming that inference from a 2D experiment.</summary>
    public string Evidence { get; init; } = "";
    /// <summary>Name of the acquired 2D variable reviewed by the researcher.</summary>
    public string ExperimentalVariable { get; init; } = "";
    /// <summary>
    /// Local provenance note for the reviewed experimental variable name. Like the other notes it
    /// defaults to empty text, and Snapshot turns a null assigned through init back into empty
    /// text.
    /// </summary>
    public string ExperimentalVariableEvidence { get; init; } = "";
    /// <summary>
    /// Researcher-reviewed unit in which the Bruker gradient values are read. It has no
    /// initializer, so a review that never sets it holds the enum's zero value. That record cannot
    /// be told apart from one where the zero value was chosen on purpose, and GradientEvidence is
    /// the only record of the choice.
    /// </summary>
    public BrukerGradientUnit GradientUnit { get; init; }
    /// <summary>Researcher-reviewed Bruker gradient parameterization.</summary>
    public BrukerGradientConvention GradientConvention { get; init; }
    /// <summary>Local provenance note for matching the chosen convention and unit to this experiment.</summary>
    public string GradientEvidence { get; init; } = "";
    /// <summary>Gyromagnetic ratio for the acquired nucleus, in rad/s/T.</summary>
    public double? GammaRadiansPerSecondTesla { get; init; }
    /// <summary>Local provenance note for the nucleus labels and exact gyromagnetic-ratio unit.</summary>
    public string GammaEvidence { get; init; } = "";
    /// <summary>Bruker effective gradient duration, in seconds.</summary>
    public double? EffectiveGradientDurationSeconds { get; init; }
    /// <summary>Bruker effective encoding time, in seconds.</summary>
    public double? EffectiveEncodingTimeSeconds { get; init; }
    /// <summary>Local provenance note for the effective gradient duration and encoding time fields.</summary>
    public string TimingEvidence { get; init; } = "";
    /// <summary>Explicit SI b-values, one for each acquired 2D row.</summary>
    public IReadOnlyList<double>? ExplicitBValuesSi { get; init; }
    /// <summary>Local provenance note for how all explicit SI b-values were reviewed for the selected experiment.</summary>
    public string EncodingEvidence { get; init; } = "";
    /// <summary>
    /// How the row encoding was resolved for this review. It may be null, and Snapshot keeps null
    /// as null. Otherwise Snapshot replaces it with the result of its own Snapshot, so the returned
    /// review holds that result rather than the instance set by the caller.
    /// </summary>
    public Bruker2DEncodingResolution? EncodingResolution { get; init; }
    /// <summary>Acquired nucleus.</summary>
    public string Nucleus { get; init; } = "";
    /// <summary>Temperature condition, in Kelvin.</summary>
    public double? TemperatureKelvin { get; init; }
    /// <summary>Local provenance note for the nucleus and temperature fields.</summary>
    public string ConditionsEvidence { get; init; } = "";

    /// <summary>Returns a copy with a read-only copy of the b-values and empty text in place of missing notes.</summary>
    internal Bruker2DReview Snapshot() => this with
    {
        ExplicitBValuesSi = ExplicitBValuesSi is null ? null : Array.AsReadOnly(ExplicitBValuesSi.ToArray()),
        EncodingResolution = EncodingResolution?.Snapshot(),
        Evidence = Evidence ?? "",
        GradientEvidence = GradientEvidence ?? "",
        GammaEvidence = GammaEvidence ?? "",
        TimingEvidence = TimingEvidence ?? "",
        EncodingEvidence = EncodingEvidence ?? "",
        Nucleus = Nucleus ?? "",
        ConditionsEvidence = ConditionsEvidence ?? "",
        ExperimentalVariable = ExperimentalVariable ?? "",
        ExperimentalVariableEvidence = ExperimentalVariableEvidence ?? ""
    };
}

/// <summary>
/// Path plus byte and digest evidence for each source read by one 2D session's output.
/// </summary>
public sealed record Bruker2DInputPin(string RelativePath, bool Exists, long Length, string Sha256);

/// <summary>
/// Source identity of the selected experiment row.
/// </summary>
public sealed record Bruker2DRowIdentity(string ExperimentDirectory, int ProcessNumber, int AcquiredRowIndex);
