namespace PelbeTor.Core.Analysis;

/// <summary>
/// A literature D offered for a probe: Value (1e-9 m²/s) is null whenever it may not be used, and
/// Diagnostic says why.
/// </summary>
public sealed record DiffusionReferenceSuggestion(double? Value, string Evidence, string Diagnostic, bool CanUse);

/// <summary>A publication that diffusion references cite.</summary>
public sealed record DiffusionLiteratureSource
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Doi { get; init; } = "";
    public string Url { get; init; } = "";
}

/// <summary>
/// A temperature law for D: "speedy-angell" (d0SI, tsKelvin, gamma) or "arrhenius-ln-d1e9" (c1, c2),
/// valid only between its temperature bounds.
/// </summary>
public sealed record DiffusionReferenceModel
{
    public string Kind { get; init; } = "";
    public double MinTemperatureKelvin { get; init; }
    public double MaxTemperatureKelvin { get; init; }
    public Dictionary<string, double> Parameters { get; init; } = new(StringComparer.Ordinal);
}

/// <summary>One literature D of a species in a matrix, a single point or a temperature law.</summary>
public sealed record DiffusionLiteratureReference
{
    public string Id { get; init; } = "";
    public string Identity { get; init; } = "";
    public string Composition { get; init; } = "";
    public string Solvent { get; init; } = "";
    public string Nucleus { get; init; } = "";
    public string Method { get; init; } = "";
    public string SourceId { get; init; } = "";
    public double TemperatureKelvin { get; init; }
    public double Diffusion1e9 { get; init; }
    public DiffusionReferenceModel? Model { get; init; }
    public bool RequireConfirmedIsotopologue { get; init; }
    public bool AutoProposalAllowed { get; init; }
    public string NotesEs { get; init; } = "";
}
