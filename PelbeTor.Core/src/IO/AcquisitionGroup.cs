using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace PelbeTor.Core.IO;

/// <summary>
/// One named data set. HasMetadata means the ZIP contains its list sidecar;
/// Key is the canonical ZIP entry key used to attach that metadata.
/// </summary>
public sealed record AcquisitionGroup(string Label,
    IReadOnlyList<string> SpectrumNames, bool HasMetadata, string Key)
{
    /// <summary>Canonical sidecar key. Listed separately so older callers can create a validated group without changing Key semantics.</summary>
    public string MetadataKey { get; init; } = string.Empty;
    /// <summary>The group is a Bruker RAMP sequence rather than a simple diffusion acquisition.</summary>
    public bool IsRamp { get; init; }
    public int RampIndex { get; init; }
    public int RampCount { get; init; }
    public string Diagnostic { get; init; } = string.Empty;
    /// <summary>How the group was discovered: foreign ZIP sidecars or native Bruker acquisition folders.</summary>
    public string SourceKind { get; init; } = "";
    /// <summary>Coarse scientific category evaluated from the recognized method parameters (for example Diffusion or Field).</summary>
    public string Classification { get; init; } = "";
    /// <summary>Sample and experiment identity shared by all rows in this acquisition, not its individual diffusion rows, RAMP pulses, or processed datasets.</summary>
    public string SampleRoot { get; init; } = "";
    /// <summary>
    /// Empty arrays by default, so callers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<string> AcquisitionPaths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ProcessingPaths { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Null, not zero, marks a group with no processing number.
    /// </summary>
    public int? ProcessingNumber { get; init; }
    /// <summary>True only when Bruker protocol or gradient parameters distinguish the diffusion axis from ordinary stability/reference experiments.</summary>
    public bool CanConfirmDiffusionAxis { get; init; }
    /// <summary>Bruker's matching variable gradient table, exactly one value per spectrum.</summary>
    public GradientListData? GradientList { get; init; }
    public double? GradientTeslaPerMeter { get; init; }
    /// <summary>
    /// Each bound is null when no temperature was supplied, independently of the other.
    /// </summary>
    public double? TemperatureMinimumKelvin { get; init; }
    public double? TemperatureMaximumKelvin { get; init; }
    /// <summary>
    /// 0.1 K applies only when the initializer leaves it unset; an explicit zero stays zero.
    /// </summary>
    public double TemperatureToleranceKelvin { get; init; } = 0.1;
    /// <summary>
    /// Each instance gets its own empty dictionary, never null. Record equality compares this and
    /// the list members by reference, so two groups with matching contents but separate collections
    /// are unequal.
    /// </summary>
    public IReadOnlyDictionary<string, string> Parameters { get; init; } =
        new Dictionary<string, string>();
    public IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> DiagnosticCodes { get; init; } = Array.Empty<string>();
}
