/*
 * Declares descriptive metadata for a spectral Mn dataset and a ppm range record carrying evidence
 * text; both use init-only properties.
 */
namespace PelbeTor.Core;

public sealed record SpectralMnMetadata
{
    public string Family { get; init; } = "";
    public string Architecture { get; init; } = "";
    public string Solvent { get; init; } = "";
    /// <summary>
    /// Defaults describe an experimental proton dataset targeting number-average molar mass in
    /// g/mol; unset text fields stay empty.
    /// </summary>
    public string Nucleus { get; init; } = "1H";
    public string Instrument { get; init; } = "";
    public string Protocol { get; init; } = "";
    public string Target { get; init; } = "Mn-number-average-molar-mass";
    public string MassUnit { get; init; } = "g/mol";
    public string MassReferenceScale { get; init; } = "";
    public string MassReferenceInterpretation { get; init; } = "reference-defined";
    public string SpectrumUnit { get; init; } = "signed-response-arbitrary-unit";
    public string Origin { get; init; } = "experimental";
    public string Provenance { get; init; } = "";
    public string ArchitectureSpecificEvidence { get; init; } = "";
    public string[] References { get; init; } = [];
}
/// <summary>
/// No check here that MinimumPpm is below MaximumPpm or that either is finite.
/// </summary>
public sealed record SpectralMnRegion(double MinimumPpm, double MaximumPpm, string Evidence);
