namespace PelbeTor.Core;

using System.Text.Json.Serialization;

/// Reproducibility metadata for the shared one-dimensional area used to reference every
/// ppm axis.

public sealed record ReferenceExtractionSpec
{
    public const string CurrentProtocol = "raw-bruker-ppm-window-mean-v1";
    /// <summary>
    /// The field starts at the current protocol, so a document that leaves it out deserializes as
    /// the current protocol.
    /// </summary>
    private readonly string? _protocol = CurrentProtocol;
    /// <summary>Shared extraction contract.</summary>
    public string Protocol { get => _protocol!; init => _protocol = value; }
    /// <summary>Requested 1D ppm window center.</summary>
    public double CenterPpm { get; init; }
    /// <summary>Positive half-width; the retained window is center ± half-width.</summary>
    public double HalfWidthPpm { get; init; } = 0.02;
    /// <summary>Automatic point-selection policy.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ReferencePointSelectionPolicy? PointSelection { get; init; }
    /// <summary>Manually confirmed point selection; cannot be combined with the automatic policy.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ReferenceManualSelectionDecision? ManualSelection { get; init; }

    public void Validate()
    {
        // The half-width must lie in (0, 1] ppm, so the widest window spans 2 ppm around the
        // center.
        if (Protocol != CurrentProtocol || !double.IsFinite(CenterPpm) || !double.IsFinite(HalfWidthPpm) || HalfWidthPpm <= 0 || HalfWidthPpm > 1)
            throw new InvalidDataException("Invalid shared raw-reference protocol or fixed ppm window.");
        // Each selection validates itself, and the check that they are not combined runs between
        // the two calls, so an invalid automatic policy is reported before a conflict with a
        // manual one.
        PointSelection?.Validate();
        if (PointSelection is not null && ManualSelection is not null) throw new InvalidDataException("A reference cannot combine automatic and manually confirmed point-selection protocols.");
        ManualSelection?.Validate();
    }
}
