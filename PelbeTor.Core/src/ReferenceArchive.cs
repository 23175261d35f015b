using System.Text.Json;

namespace PelbeTor.Core;

// Moved from PelbeTor.Continuum.Batch/src/Internal/Batch.cs with the ReferencePoint* records.
internal static class ReferenceHash
{
    public static string Hash<T>(T value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value))).ToLowerInvariant();
}
internal static class ReferenceArchive
{
    public static void Validate(ReferencePointSelectionEvidence evidence, double[] b, double[] signal, double[] sigma, int[] experiments)
    {
        evidence.Policy.Validate();
        if (b.Length != signal.Length || sigma.Length != b.Length || experiments.Length != b.Length || evidence.Used.Length != b.Length || evidence.Reasons.Length != b.Length) throw new InvalidDataException("Reference archive arrays have inconsistent shapes.");
        // Sorting by b and then by experiment makes the hash independent of input order, and the
        // anonymous property names form part of the hashed JSON.
        // Hashed exactly as ReferencePointSelection.Assess records InputSha256 and PolicySha256.
        string path = ScientificReliability.Hash(Enumerable.Range(0, b.Length).OrderBy(i => b[i]).ThenBy(i => experiments[i]).Select(i => new { experiment = experiments[i], bSi = b[i], intensity = signal[i], sigma = sigma[i] }).ToArray());
        // Both the inputs and the serialized policy must match the archived SHA-256 values.
        if (evidence.InputSha256 != path || evidence.PolicySha256 != ScientificReliability.Hash(evidence.Policy)) throw new InvalidDataException("Reference archive inputs or frozen policy changed.");
    }
}
