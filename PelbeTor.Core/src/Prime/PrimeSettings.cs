using System.Globalization;

namespace PelbeTor.Core;

/// <summary>A reference (standard) region of a Prime study: a signal of known diffusion coefficient
/// at the acquisition temperature, used to scale measured D values.</summary>
public sealed class ReferenceRegion
{
    public bool Enabled { get; set; } = true;
    public string Name { get; set; } = "";
    public double Ppm { get; set; }
    public double HalfWidthPpm { get; set; } = 0.02;
    /// <summary>Expected D at the acquisition temperature, 10⁻⁹ m²/s.</summary>
    public double ExpectedDAtAcquisition { get; set; }
    public double? RadiusAngstrom { get; set; }
    public string Evidence { get; set; } = "";
    public bool Reviewed { get; set; }
    public string SourceFingerprint { get; set; } = "";
    public string? CatalogueId { get; set; }
    /// <summary>SHA-256 of the identity fields when the region was confirmed; an edit after that clears <see cref="Reviewed"/>.</summary>
    public string ReviewedContentSha256 { get; set; } = "";
    public ReferenceExtractionSpec? Extraction { get; set; }
}

/// <summary>Reference and temperature/viscosity corrections applied to measured D values.</summary>
public sealed class CalibrationSettings
{
    public List<ReferenceRegion> References { get; set; } = [];
    public bool UseInternalReferences { get; set; }
    public bool CorrectTemperature { get; set; }
    public double TargetTemperatureK { get; set; } = 298.15;
    /// <summary>Solvent viscosity at the acquisition and target temperatures, Pa·s (0 = unknown).</summary>
    public double ViscosityAtAcquisitionPas { get; set; }
    public double ViscosityAtTargetPas { get; set; }
    public string ViscosityEvidence { get; set; } = "";
    public bool ViscosityReviewed { get; set; }
    /// <summary>"stokes-einstein-viscosity" (T and η ratio) or "empirical-T-ratio" (T ratio only).</summary>
    public string TemperatureLaw { get; set; } = "stokes-einstein-viscosity";
    /// <summary>Solvent viscosity curve the viscosities were read from; null when typed by the user.</summary>
    public string? ViscosityModel { get; set; }
    /// <summary>Fixed temperature at which the viscosity was read (approximation); null = at the acquisition temperature.</summary>
    public double? ViscosityReferenceTemperatureK { get; set; }
    public string? ViscosityReviewNote { get; set; }
    /// <summary>Fingerprint of the study the viscosity review was made for.</summary>
    public string? ViscosityReviewFingerprint { get; set; }
    public NoInternalReferenceDecision? ReferenceFreeDecision { get; set; }
    public ReferenceFactorTransferDecision? ReferenceFactorTransfer { get; set; }
    /// <summary>The reviewed target medium of a transfer (cleared whenever the medium is edited by hand).</summary>
    public string? ReferenceTransferTargetMediumReview { get; set; }
}

/// <summary>Weighed sample preparation: solute and total mass in milligrams.</summary>
public sealed class ConcentrationPreparation
{
    /// <summary>Weighed masses, mg; null when not read or not entered (a direct ratio has none).</summary>
    public double? SoluteMg { get; set; }
    public double? TotalMg { get; set; }
    public string Origin { get; set; } = "";
    public string OriginalTitle { get; set; } = "";
    public int? SourceExperiment { get; set; }
    public double? SolventMg => TotalMg - SoluteMg;
    /// <summary>Concentration as solute/(total − solute), mg/mg; null unless both masses are valid.</summary>
    public double? Ratio => SoluteMg > 0 && TotalMg > SoluteMg ? SoluteMg / SolventMg : null;

    /// <summary>When the settings have no valid weighings yet, proposes the ones read from the first
    /// acquisition title (marked as read from the title).</summary>
    public static MassSettings Propose(PrimeStudy study, MassSettings settings)
    {
        var next = PrimeJson.Clone(settings);
        if (next.Weighings is { SoluteMg: > 0, TotalMg: > 0 }) return next;
        var read = ReadFirstTitle(study);
        if (read.SoluteMg > 0 && read.TotalMg > read.SoluteMg) next.Weighings = read;
        return next;
    }

    /// <summary>The first non-empty acquisition title with the first two masses it states
    /// ("12.5 mg ... 600 mg": solute, then solute + solvent), origin "first-ramp-title"; masses stay
    /// null (origin "missing") when the title has no two masses.</summary>
    public static ConcentrationPreparation ReadFirstTitle(PrimeStudy study)
    {
        var row = study.Rows.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.Title));
        var title = row?.Title ?? "";
        var masses = System.Text.RegularExpressions.Regex.Matches(title, @"(\d+(?:[.,]\d+)?)\s*mg", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            .Select(m => double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture)).ToArray();
        return new ConcentrationPreparation
        {
            SoluteMg = masses.Length >= 2 ? masses[0] : null, TotalMg = masses.Length >= 2 ? masses[1] : null,
            Origin = masses.Length >= 2 ? "first-ramp-title" : "missing", OriginalTitle = title, SourceExperiment = row?.Experiment
        };
    }

    /// <summary>The weighings of <paramref name="settings"/>, refused when the mass model needs a
    /// concentration and no valid weighing is recorded.</summary>
    public static ConcentrationPreparation Require(MassSettings settings, PrimeStudy? study)
    {
        var w = settings.Weighings;
        if (w is null || !(w.SoluteMg > 0) || !(w.TotalMg > w.SoluteMg))
            throw new InvalidOperationException("Registre la masa de soluto y la masa total pesadas (soluto > 0 y total mayor que el soluto)." +
                (study is null ? "" : $" Estudio: {study.Name}."));
        return w;
    }
}

/// <summary>Molecular-mass model settings of a Prime map.</summary>
public sealed class MassSettings
{
    public string Model { get; set; } = "DOSY";
    public string ResponseBasis { get; set; } = "number";
    /// <summary>Concentration C (mg/mg) of the empirical model; 0 when none is set.</summary>
    public double ConcentrationMassRatio { get; set; }
    public bool ApplicabilityReviewed { get; set; }
    public string Evidence { get; set; } = "";
    public string ViscosityConvention { get; set; } = "solvent";
    public double? CustomSlope { get; set; }
    public double? CustomIntercept { get; set; }
    public ConcentrationPreparation? Weighings { get; set; }
}

/// <summary>Probe and notes the user recorded for the instrument.</summary>
public sealed class InstrumentSettings
{
    public string Probe { get; set; } = "Automática";
    public string ProbeNotes { get; set; } = "";
}

/// <summary>Everything a Prime map calculation reads: inversion solver, calibration, mass model,
/// projection and Gaussian field options.</summary>
public sealed record PrimeMapOptions
{
    public DosyOptions Solver { get; set; } = new();
    public CalibrationSettings Calibration { get; set; } = new();
    public MassSettings Mass { get; set; } = new();
    public DosyProjectionOptions Projection { get; set; } = new();
    public DosyFieldOptions Field { get; set; } = new();
    public bool ModelField { get; set; }
    public bool UseDiffusionInversionLibrary { get; set; }

    /// <summary>The attenuation screening of the next calculation (the solver's policy); created
    /// with the historical defaults when the recipe has none, so it can be edited in place.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DosyAttenuationOptions Screening => Solver.Attenuation ??= new DosyAttenuationOptions();

    /// <summary>
    /// Projection options adapted to the map axis (a copy): on a molecular axis the audited
    /// lateral-modes protocol keeps the molecular protocol; on the DOSY axis, and for the
    /// block-Gaussian protocol, no molecular protocol is kept.
    /// </summary>
    public static DosyProjectionOptions ProjectionForAxis(DosyProjectionOptions projection, string axis)
    {
        var next = PrimeJson.Clone(projection)!;
        if (axis == "DOSY" || next.DecompositionProtocol == DosyProjectionOptions.FreeGaussianOrderProtocol)
            next.PreserveMolecularProtocol = null;
        else if (next.DecompositionProtocol == DosyProjectionOptions.AuditedLateralModesProtocol)
            next.PreserveMolecularProtocol = true;
        return next;
    }

    public void Validate()
    {
        Solver.Validate();
        if (!(Calibration.TargetTemperatureK > 0)) throw new InvalidOperationException("La temperatura de salida debe ser positiva.");
        foreach (var r in Calibration.References.Where(r => r.Enabled))
        {
            if (!(r.HalfWidthPpm > 0)) throw new InvalidOperationException($"El patrón {r.Name} necesita una semianchura positiva.");
            if (!(r.ExpectedDAtAcquisition > 0)) throw new InvalidOperationException($"El patrón {r.Name} necesita un D esperado positivo.");
        }
        if (Calibration.CorrectTemperature && Calibration.TemperatureLaw != "empirical-T-ratio" && !(Calibration.ViscosityAtAcquisitionPas > 0 && Calibration.ViscosityAtTargetPas > 0))
            throw new InvalidOperationException("La corrección de temperatura necesita la viscosidad a la temperatura de adquisición y de salida.");
    }
}

/// <summary>The continuous-inversion minimum decay of the screening as the percentage the editor
/// shows and reads back.</summary>
public static class PrimeContinuousDecayRecipe
{
    public static string Percent(double fraction, string language) =>
        (fraction * 100).ToString("0.###", language == "es" ? CultureInfo.GetCultureInfo("es-ES") : CultureInfo.InvariantCulture);
}
