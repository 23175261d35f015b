/*
 * Defines two immutable records for probe ramp analysis: one gathers a ramp's spectra, settings
 * and probe and instrument context as input, the other holds the evidence of a reference
 * attenuation fit for a ramp. Both use init-only properties with non-null defaults, so an instance
 * built without initializers carries empty strings, arrays and dictionaries rather than nulls.
 */
namespace PelbeTor.Core.Analysis;

public sealed record ProbeStudioInput
{
    public string RampId { get; init; } = "";
    public string Label { get; init; } = "";
    public int RampIndex { get; init; }
    public bool CanFit { get; init; }
    public string Diagnostic { get; init; } = "";
    public Spectrum[] Spectra { get; init; } = [];
    /// <summary>
    /// Record equality compares this array, Spectra and Metadata by reference, so two inputs
    /// holding equal contents in separate arrays are not equal.
    /// </summary>
    public int[] SpectrumIndices { get; init; } = [];
    public AnalysisSettings Settings { get; init; } = new();
    public string Solvent { get; init; } = "";
    public string Nucleus { get; init; } = "";
    public string ProbeFamily { get; init; } = "";
    public string ProbeSerial { get; init; } = "";
    public string Instrument { get; init; } = "";
    /// <summary>
    /// Null means the bound is unknown, and nothing here checks that the minimum does not exceed
    /// the maximum.
    /// </summary>
    public double? TemperatureMinimumKelvin { get; init; }
    public double? TemperatureMaximumKelvin { get; init; }
    public Dictionary<string, string> Metadata { get; init; } = new();
}

public sealed record ProbeRampFitEvidence
{
    public int Version { get; init; } = 1;
    public string Method { get; init; } = "reference-attenuation-fit";
    public string RampId { get; init; } = "";
    public string ReferenceIdentity { get; init; } = "";
    public string ReferenceEvidence { get; init; } = "";
    public double? Diffusion1e9 { get; init; }
    public double? TemperatureKelvin { get; init; }
    public string Solvent { get; init; } = "";
    public string Nucleus { get; init; } = "";
    public double? ReferencePpm { get; init; }
    public double NormalizationIntensity { get; init; }
    public ProbeReferenceFit Fit { get; init; } = new();
    public string Sequence { get; init; } = "";
    public string Shape { get; init; } = "";
    public string SmsqTimingModel { get; init; } = "";
    public double? Gamma { get; init; }
    public double? DeltaMilliseconds { get; init; }
    public double? BigDeltaMilliseconds { get; init; }
    public double? BppGapMilliseconds { get; init; }
    public double? GradientTeslaPerMeter { get; init; }
    public ProbeReferencePoint[] Points { get; init; } = [];
    public Dictionary<string, string> SourceMetadata { get; init; } = new();
    /// <summary>
    /// The default is read when each instance is constructed, so a copy made with a with expression
    /// keeps the original timestamp.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public string SourceKind { get; init; } = "experimental";
}
