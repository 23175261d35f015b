namespace PelbeTor.Core;

/// <summary>
/// One small molecule of the diffusion catalogue: its identity, structure and the geometry
/// descriptors (hull volume, Perrin factor, hydrogen-bond donors) that the model sizes it by.
/// </summary>
public sealed record DiffusionCompound(string Name = "", IReadOnlyList<string>? Aliases = null, string Smiles = "",
    string Source = "", string StructureNote = "")
{
    public static IReadOnlyList<string> NoAliases { get; } = Array.Empty<string>();
    public IReadOnlyList<string> Aliases { get; init; } = Aliases ?? NoAliases;
    public string? CanonicalSmiles { get; init; }
    public double HullVolumeA3 { get; init; }
    public double PerrinFactor { get; init; }
    public int DonorCount { get; init; }
}

/// <summary>Tabulated viscosity of a solvent at one temperature.</summary>
public sealed record SolventViscosityPoint(double TemperatureK, double ViscosityMpaS, string? Source = null);

/// <summary>
/// One solvent of the diffusion catalogue: its molecular volume, slip and donor parameters, and
/// its viscosity at a reference temperature with the law (arrhenius or handbook) and range that
/// carry it to other temperatures.
/// </summary>
public sealed record DiffusionSolvent
{
    public string Id { get; init; } = "";
    public double VolumeA3 { get; init; }
    public double SlipLengthA { get; init; }
    public double DonorVolumeA3 { get; init; }
    /// <summary>"geometry", "fitted" or "transferred".</summary>
    public string ParameterKind { get; init; } = "geometry";
    public string? ParameterSourceId { get; init; }
    public double ReferenceTemperatureK { get; init; }
    public double ViscosityMpaS { get; init; }
    public string? Source { get; init; }
    public IReadOnlyList<SolventViscosityPoint> ViscosityPoints { get; init; } = Array.Empty<SolventViscosityPoint>();
    public double? MinTemperatureK { get; init; }
    public double? MaxTemperatureK { get; init; }
    public string? ViscosityLaw { get; init; }
    public double? ActivationEnergyJMol { get; init; }
    public double[]? ViscosityCoefficients { get; init; }
    public string? ViscosityCurveSource { get; init; }
}
