namespace PelbeTor.Core.Storage;

/// <summary>
/// One catalogue record: a nucleus (gamma), a diffusion standard (D, slope, timings in seconds,
/// temperature, sequence and shape) or a solvent viscosity (Pa·s).
/// </summary>
public sealed class CatalogEntry
{
    public CatalogKind Kind { get; set; }
    public string Name { get; set; } = "";
    public double Gamma { get; set; }
    public double Diffusion { get; set; }
    public double Slope { get; set; }
    public double SmallDelta { get; set; }
    public double Delta { get; set; }
    public double Tau { get; set; }
    public double TemperatureKelvin { get; set; }
    public PulseSequence Sequence { get; set; }
    public GradientShape GradientShape { get; set; }
    public double ViscosityPas { get; set; }
    public string Notes { get; set; } = "";
}

/// <summary>The local catalogue of nuclei, standards and solvents.</summary>
public sealed class CatalogDocument
{
    public List<CatalogEntry> Entries { get; set; } = [];
}
