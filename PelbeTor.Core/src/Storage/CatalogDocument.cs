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
    // Sequence records: timing expressions over acquisition parameters (for example "D[20]*1000"),
    // kept as typed and resolved against an acquisition when applied.
    public string DeltaExpression { get; set; } = "";
    public string SmallDeltaExpression { get; set; } = "";
    public string GapExpression { get; set; } = "";
    /// <summary>True when the record also fixes the pulse sequence and gradient shape.</summary>
    public bool SequenceModelSpecified { get; set; }
    // Solvent records: 0 uses ViscosityPas as entered; 1, 2 and 3 are temperature laws in
    // coefficients A–D (natural or decimal logarithm) valid between the two temperatures.
    public int ViscosityEquation { get; set; }
    public bool DecimalLogarithm { get; set; }
    public double A { get; set; }
    public double B { get; set; }
    public double C { get; set; }
    public double D { get; set; }
    public double MinimumTemperatureKelvin { get; set; }
    public double MaximumTemperatureKelvin { get; set; }
}

/// <summary>The local catalogue of nuclei, standards and solvents.</summary>
public sealed class CatalogDocument
{
    public List<CatalogEntry> Entries { get; set; } = [];
}
