namespace PelbeTor.Core;

/// <summary>User declaration that signed processing and phase were reviewed for one exact source region.</summary>
public sealed record Bruker2DProcessingDeclaration(
    bool Confirmed,
    string SourceFingerprint,
    double MinimumPpm,
    double MaximumPpm,
    string Evidence)
{
    /// <summary>A user declaration is never independent validation.</summary>
    public bool IsIndependentValidation => false;

    /// <summary>
    /// Every field must match exactly, with ppm bounds compared by exact double equality, so a
    /// declaration for another source or a slightly different region is rejected.
    /// </summary>
    public void Validate(string fingerprint, double minimumPpm, double maximumPpm)
    {
        if (!Confirmed ||
            SourceFingerprint != fingerprint ||
            MinimumPpm != minimumPpm ||
            MaximumPpm != maximumPpm ||
            string.IsNullOrWhiteSpace(Evidence) ||
            Evidence.Length > 10000)
        {
            // One message covers every failure, including missing confirmation, mismatch, blank
            // evidence, or evidence over 10000 characters.
            throw new InvalidDataException("Portable 2rr: review signed processing/phase for this exact source and ppm region. A user declaration is not independent validation.");
        }
    }
}
