namespace PelbeTor.Core;

/// <summary>Machine-readable, explicitly labeled M/n disagreement comparison.</summary>
public sealed record SpectralMnDisagreement {
    /// <summary>Schema identifier for forward-compatible parsers.</summary>
    public string Schema { get; init; } = "pelbetor.spectral-mn.disagreement.v1";

    /// <summary>Unique identifier of this disagreement artifact.</summary>
    public string Revision { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>Revision of the deterministic M/n prediction being compared.</summary>
    public string SpectralPredictionRevision { get; init; } = "";

    /// <summary>Revision of the held-out model used for inference.</summary>
    public string ModelRevision { get; init; } = "";

    /// <summary>Canonical model fingerprint used for inference.</summary>
    public string ModelHash { get; init; } = "";

    /// <summary>Canonical runtime/build fingerprint.</summary>
    public string EngineHash { get; init; } = "";

    /// <summary>Deterministic analytic interval and it remains authoritative.</summary>
    public SpectralMnPrediction Prediction { get; init; } = new();

    /// <summary>Held-out diffusion check, as defined by the source revision.</summary>
    public SpectralMnDiffusionComparison Diffusion { get; init; } = null!;

    /// <summary>not-comparable, compatible, or review.</summary>
    public string Status { get; init; } = "not-comparable";

    /// <summary>Diffusion minus analytic estimate in g/mol.</summary>
    public double? DifferenceGPerMol { get; init; }

    /// <summary>Difference over the analytic sigma; |value| greater than 3 requires review.</summary>
    public double? StandardizedDifference { get; init; }

    /// <summary>Whether analytic and diffusion 68% intervals overlap.</summary>
    public bool? IntervalsOverlap { get; init; }

    /// <summary>True unless the artifact is compatible.</summary>
    public bool RequiresReview { get; init; } = true;

    /// <summary>Implementation and trial controls attached to the result.</summary>
    public string[] Controls { get; init; } = [];

    /// <summary>Required statement carried in every artifact.</summary>
    public string Notice { get; init; } = "";

    /// <summary>Unique fingerprint of this complete artifact.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Fingerprint => ScientificReliability.Hash(this);

    /// <summary>Rejects inputs that could otherwise round or copy incorrectly.</summary>
    public void Validate() => SpectralMn.ValidateDisagreement(this);

    /// <summary>Deep immutable copy using the same rules.</summary>
    public SpectralMnDisagreement Snapshot() {
        // Validation runs before the round trip so a rejected artifact is never copied; the copy
        // therefore always satisfies the same rules as the original.
        Validate();
        // Serializing and deserializing through System.Text.Json produces a deep copy, so the
        // Controls array and the nested prediction and diffusion records are new instances rather
        // than shared references. Fingerprint is marked JsonIgnore and is recomputed from the copy
        // instead of being carried over. Revision is serialized, so the copy keeps the original
        // identifier rather than drawing a new Guid from its initializer. The null-forgiving
        // operator relies on a serialized object never producing a JSON null.
        return System.Text.Json.JsonSerializer.Deserialize<SpectralMnDisagreement>(
            System.Text.Json.JsonSerializer.Serialize(this))!;
    }
}
