namespace PelbeTor.Core;

/// <summary>
/// A computed Prime DOSY map: the raw inversion of the study's spectra (Core's
/// <see cref="DosyMapResult"/>), the options it was computed with, its calibration and the views
/// derived from it (projection onto a D or mass axis, Gaussian field).
/// </summary>
public sealed partial class PrimeMap
{
    public string StudyFingerprint { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public PrimeMapOptions Options { get; set; } = new();
    public DosyMapResult? Raw { get; set; }
    public CalibrationResult Calibration { get; set; } = new();
    /// <summary>"original" when the views read the measured map, "model" when they read the field model.</summary>
    public string Representation { get; set; } = "original";
    public DosyProjectionModel? Projection { get; set; }
    public DosyGaussianField? Field { get; set; }
    /// <summary>Axis of the projection (D in 10⁻⁹ m²/s, or mass when a mass model is applied).</summary>
    public double[]? Axis { get; set; }
    public PrimeMassGaussianField? ContinuousMassField { get; set; }

    /// <summary>Computes the map of <paramref name="study"/> in process (see <see cref="MapPipeline"/>).</summary>
    public static PrimeMap Compute(PrimeStudy study, PrimeMapOptions options) => MapPipeline.Calculate(study, options);

    /// <summary>Refuses a map that was computed from another study or whose raw map does not fit the study axis.</summary>
    public void Validate(PrimeStudy study)
    {
        if (StudyFingerprint != study.Fingerprint) throw new InvalidDataException("El mapa pertenece a otro estudio.");
        if (Raw is null) return;
        if (Raw.Ppm.Length == 0 || Raw.MeasuredD.Length == 0) throw new InvalidDataException("El mapa no tiene columnas o eje D.");
        double min = study.Ppm.Min(), max = study.Ppm.Max();
        if (Raw.Ppm.Any(p => p < min - 1e-9 || p > max + 1e-9)) throw new InvalidDataException("Las columnas del mapa quedan fuera del eje del estudio.");
        if (Representation is not ("original" or "model")) throw new InvalidDataException($"Representación desconocida: {Representation}.");
    }
}

/// <summary>Mass field sampled on the observed map columns and interpolated between them: the
/// Gaussian field fitted on the apparent-mass axis (Gaussian in ppm and log10 M), evaluated at any
/// ppm and mass.</summary>
public sealed record PrimeMassGaussianField(int ObservedColumns, int InterpolatedColumns, double RelativeError)
{
    public DosyGaussianField? Field { get; init; }

    /// <summary>The field density on the grid <paramref name="ppm"/> × <paramref name="log10Mass"/>.</summary>
    public SampledMassField Sample(double[] ppm, double[] log10Mass)
    {
        var field = Field ?? throw new InvalidOperationException("El campo de masa guardado no conserva sus componentes; recalcule la vista.");
        var values = new double[ppm.Length * log10Mass.Length];
        for (int x = 0; x < ppm.Length; x++)
            for (int y = 0; y < log10Mass.Length; y++)
                values[x * log10Mass.Length + y] = field.Value(ppm[x], log10Mass[y]);
        return new SampledMassField(ppm.Length, log10Mass.Length, values);
    }
}

/// <summary>A mass field sampled on a pixel grid (column x, row y).</summary>
public sealed class SampledMassField(int width, int height, double[] values)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public double Value(int x, int y) => values[x * Height + y];
}

/// <summary>The diffusion distribution of one spectral region (a regularized inversion of its
/// attenuation), with its calibration, moments and optional component separation.</summary>
public sealed class RegionDistribution
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string StudyFingerprint { get; set; } = "";
    public double Ppm { get; set; }
    public double HalfWidth { get; set; }
    public AnalysisSettings Settings { get; set; } = new();
    public AnalysisSettings? AutomaticSupportRequestedSettings { get; set; }
    public MassSettings MassSettings { get; set; } = new();
    public CalibrationResult Calibration { get; set; } = new();
    /// <summary>Measured D axis (10⁻⁹ m²/s) and the same axis after calibration.</summary>
    public double[] MeasuredD { get; set; } = [];
    public double[] CalibratedD { get; set; } = [];
    public double[] Weights { get; set; } = [];
    public double[] Observed { get; set; } = [];
    public double[] Prediction { get; set; } = [];
    public double[] MassAxis { get; set; } = [];
    public double RelativeResidual { get; set; }
    public string Status { get; set; } = "";
    public bool Converged { get; set; }
    public string Summary { get; set; } = "";
    public OriginalPointExtraction? OriginalPointExtraction { get; set; }
    public AutomaticConvectionAssessment? ConvectionAssessment { get; set; }
    public RegionDiffusionMoments DiffusionMoments { get; set; } = new(double.NaN, double.NaN, double.NaN, null, "");
    /// <summary>Moments on the molecular-mass axis when a mass model applies; null otherwise.</summary>
    public SignalMoments? MolecularMoments { get; set; }
    public RegionComponents? Components { get; set; }

    public void Validate(PrimeStudy study)
    {
        if (StudyFingerprint != study.Fingerprint) throw new InvalidDataException($"La distribución {Id} pertenece a otro estudio.");
        if (MeasuredD.Length == 0 || Weights.Length != MeasuredD.Length || CalibratedD.Length != MeasuredD.Length)
            throw new InvalidDataException($"La distribución {Id} tiene ejes y pesos de distinta longitud.");
        if (Observed.Length != study.Spectra.Length || Prediction.Length != Observed.Length)
            throw new InvalidDataException($"La distribución {Id} no tiene un punto observado por espectro.");
    }
}

/// <summary>A straight-line fit of ln(I) against b over a chosen window (the classic Stejskal–Tanner plot).</summary>
public sealed class LinearAttenuationResult
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string StudyFingerprint { get; set; } = "";
    public double Ppm { get; set; }
    public double HalfWidthPpm { get; set; }
    public double D { get; set; }
    public double StandardError { get; set; }
    public double R2 { get; set; }
    public string Summary { get; set; } = "";

    public void Validate(PrimeStudy study)
    {
        if (StudyFingerprint != study.Fingerprint) throw new InvalidDataException($"El ajuste lineal {Id} pertenece a otro estudio.");
        if (!(D > 0) || !double.IsFinite(StandardError)) throw new InvalidDataException($"El ajuste lineal {Id} no tiene un D válido.");
    }
}

/// <summary>Limits of an alignment audit: the reference experiment, the ppm intervals searched and
/// the smallest/largest shift that counts.</summary>
public sealed class AlignmentOptions
{
    public int ReferenceExperiment { get; set; }
    public AlignmentInterval[] Intervals { get; set; } = [];
    public double MinimumShiftPpm { get; set; } = 0.0005;
    public double MaximumShiftPpm { get; set; } = 0.02;
    public void Validate()
    {
        if (!(MinimumShiftPpm >= 0) || !(MaximumShiftPpm > MinimumShiftPpm)) throw new InvalidOperationException("El desplazamiento máximo debe superar al mínimo.");
        if (Intervals.Any(i => !(i.MaximumPpm > i.MinimumPpm))) throw new InvalidOperationException("Cada intervalo necesita un máximo mayor que su mínimo.");
    }
}

public sealed record AlignmentInterval(double MinimumPpm, double MaximumPpm);

public sealed record AlignmentShape(double RelativeResidual, double AllowedResidual, double LostAreaFraction, double FilledAreaFraction);

/// <summary>The displacement estimated for one experiment in one region.</summary>
public sealed record AlignmentEstimate
{
    public int Experiment { get; init; }
    public string State { get; init; } = "";
    public bool CanApply { get; init; }
    public double? DisplacementPpm { get; init; }
    public int? SourceOffsetPoints { get; init; }
    public double BeforeCorrelation { get; init; }
    public double AfterCorrelation { get; init; }
    public double AreaChange { get; init; }
    public double Snr { get; init; }
    public AlignmentShape? Shape { get; init; }
    public string Reason { get; init; } = "";
}

public sealed record AlignmentRegion(int Id, double MinimumPpm, double MaximumPpm, int First, int Last, AlignmentEstimate[] Estimates);

/// <summary>The record of an alignment review of a study.</summary>
public sealed record AlignmentAudit
{
    public string Version { get; init; } = "pelbetor.prime.alignment.v1";
    public string SourceFingerprint { get; init; } = "";
    public AlignmentOptions Options { get; init; } = new();
    public double StepPpm { get; init; }
    public AlignmentRegion[] Regions { get; init; } = [];
    public int Proposed { get; init; }
    public string Recommendation { get; init; } = "";
    public string Summary { get; init; } = "";
    public string[] Admissions { get; init; } = [];
}
