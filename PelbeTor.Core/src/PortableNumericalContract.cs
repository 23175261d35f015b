/*
 * Records the Portable numerical contract as identifiers, two SHA-256 source hashes and a
 * qualification label, with one fixed expected instance and constant explanatory text about hashes
 * and noise.
 */
namespace PelbeTor.Core;

/// <summary>Identity and qualification of the Portable numerical contract.</summary>
public sealed record PortableNumericalContract(
    string Id,
    string Protocol,
    string MathProtocol,
    string SolverSourceSha256,
    string MathSourceSha256,
    string Qualification)
{
    public string SourceHashMeaning => "Audited algorithm origin bytes before namespace integration; exact integrated source and assembly hashes belong to the release manifest.";

    public string NoiseCompatibility => "unknown";

    public string NoiseMeaning => "model-grid-residual-not-measured-experimental-noise";

    /// <summary>
    /// Built once and shared; record equality against it compares only the six positional values,
    /// because the text properties are computed getters with no stored fields.
    /// </summary>
    public static PortableNumericalContract Expected { get; } = new(
        "train-portable-projected-v5",
        "pelbetor-train-portable-projected-v5",
        "pelbetor-portable-kernel-grid-v1",
        "A78B54AD3020F752A42F686E924D83B671B38C01C2FE627A45EF5ABAFC0A48F7",
        "C58BFA23D1DA78F6C79D1F363D1FCA95AE9085C165234ECBE7C97CE0E24725A0",
        "beta-synthetic-software-qa-only");
}
