namespace PelbeTor.Core;

/// <summary>
/// Prime's in-process DOSY map: the study's columns inside the solver's ppm range (binned by
/// SpectralBinPoints, exclusions masked) are screened and inverted as <see cref="DosyService"/>
/// does it, with the native C# engine (<see cref="DosyNativeRunner"/>) for every algorithm it
/// solves, in a temporary job folder: the continuous columns with the selected algorithm, the
/// discrete candidates with the limited method (or omitted with its reason). A map whose screening
/// accepts no column is refused with its <see cref="MapScreeningFailure"/>.
/// </summary>
public static class MapPipeline
{
    public static PrimeMap Calculate(PrimeStudy study, PrimeMapOptions options) => Calculate(study, options, null, CancellationToken.None);

    public static PrimeMap Calculate(PrimeStudy study, PrimeMapOptions options, IProgress<string>? progress, CancellationToken ct)
    {
        study.Validate(true); Signals.EnsureConventional(study);
        // Prime inverts in process: its maps always run on the native C# engine.
        options = PrimeJson.Clone(options); options.Solver.Engine = "native"; options.Validate();
        var solver = options.Solver;
        var eligible = Enumerable.Range(0, study.Ppm.Length).Where(i => study.Ppm[i] >= solver.MinimumPpm && study.Ppm[i] <= solver.MaximumPpm).ToArray();
        if (eligible.Length < 2) throw new ArgumentException("El intervalo ppm elegido contiene menos de dos puntos.");
        var groups = eligible.Chunk(Math.Max(1, solver.SpectralBinPoints)).ToArray();
        solver.CheckMapSize(groups.Length);
        double step = Math.Abs(study.Ppm[1] - study.Ppm[0]);
        var raw = new DosyMapResult
        {
            Options = solver, SourceSpectralBinPoints = study.SpectralBinPoints,
            Ppm = groups.Select(g => g.Average(i => study.Ppm[i])).ToArray(), WidthPpm = groups.Select(g => g.Length * step).ToArray(),
            Excluded = groups.Select(g => g.Any(i => solver.Exclusions.Any(e => study.Ppm[i] >= e.MinimumPpm && study.Ppm[i] <= e.MaximumPpm))).ToArray(),
            Spectra = study.Spectra.Select(s => groups.Select(g => g.Average(i => s[i])).ToArray()).ToArray(), BValuesSi = study.BSi.ToArray()
        };
        progress?.Report("Cribado de atenuaciones…");
        var quality = DosyAttenuationScreen.Analyze(raw, solver.Attenuation ?? new DosyAttenuationOptions(), ct);
        var continuous = quality.Columns.Where(c => c.Route == "continuous").Select(c => c.Index).ToArray();
        if (continuous.Length == 0)
            throw new MapScreeningException(new MapScreeningFailure(study.Fingerprint, solver.Algorithm, raw.Ppm.Min(), raw.Ppm.Max(), study.BSi.Distinct().Count(), quality,
                study.BSi.ToArray(), study.Spectra.Select(s => s.ToArray()).ToArray()));
        // Calibrated before the inversion, which binds an automatic-support review to these factors.
        var calibration = Calibration.Apply(study, options.Calibration, ct);
        raw.ReferenceFactor = calibration.ReferenceFactor; raw.TemperatureFactor = calibration.TemperatureFactor; raw.OutputTemperatureK = calibration.OutputTemperatureK;
        raw.Folder = Directory.CreateTempSubdirectory("prime-map-").FullName;
        try { DosyService.InvertScreenedAsync(raw, raw.Folder, progress, ct).GetAwaiter().GetResult(); }
        finally { Directory.Delete(raw.Folder, true); raw.Folder = ""; }
        var map = new PrimeMap
        {
            StudyFingerprint = study.Fingerprint, Options = options, Raw = raw, Calibration = calibration, Representation = "original",
            Axis = raw.MeasuredD.Select(d => d * calibration.TotalFactor).ToArray()
        };
        // The map carries the view its options ask for (scale, field, projection), as one opened from a project does.
        map.RebuildView(study, options.Mass, options.ModelField, progress, ct);
        return map;
    }
}


/// <summary>The axis a map is viewed on: calibrated D, or the apparent molecular mass of the
/// ZenteTix models through <see cref="DosyMapResult.Axis"/> (with the weighed concentration when
/// the model needs it).</summary>
public static class MassAxis
{
    public static double[] Calculate(DosyMapResult raw, PrimeStudy study, CalibrationResult calibration, MassSettings mass)
    {
        if (mass.Model is "none" or "DOSY") return raw.MeasuredD.Select(d => d * calibration.TotalFactor).ToArray();
        var row = study.Rows.FirstOrDefault();
        var view = new DosyMapResult
        {
            MeasuredD = raw.MeasuredD, ReferenceFactor = calibration.ReferenceFactor, TemperatureFactor = calibration.TemperatureFactor,
            OutputTemperatureK = calibration.OutputTemperatureK,
            Calibration = new Dictionary<string, string> { ["Solvent"] = row?.Solvent ?? "", ["ObservedNucleus"] = row?.Nucleus ?? "" }
        };
        // Partial weighings do not block a DOSY-axis map; a direct C (no masses) enters as C mg per 1 mg.
        bool concentration = mass.Model == "empirical" || mass.Weighings?.Ratio is not null;
        if (concentration && mass.Weighings?.Ratio is null && mass.ConcentrationMassRatio > 0)
        {
            view.Project.Sample.SoluteMassMg = mass.ConcentrationMassRatio; view.Project.Sample.SolventMassMg = 1;
        }
        else if (concentration)
        {
            var weighings = ConcentrationPreparation.Require(mass, study);
            view.Project.Sample.SoluteMassMg = weighings.SoluteMg!.Value; view.Project.Sample.SolventMassMg = weighings.SolventMg!.Value;
        }
        return view.Axis(mass.Model, concentration, true);
    }
}

public sealed partial class PrimeMap
{
    /// <summary>The projected amplitude on the apparent molecular-mass axis, with its bin edges and
    /// response basis; null on a D axis.</summary>
    public DistributionMeasure? MolecularDistributionContract { get; set; }
    /// <summary>The displayed density of the map in its current representation (original
    /// weights, or the Gaussian model plus positive residual); null before calculation.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DosyFieldDisplay? Display => Raw is null || Axis.Length != Raw.MeasuredD.Length ? null
        : new DosyFieldDisplay(Raw, Axis, Field!, Field is null ? "original" : Representation);
    /// <summary>The name of the project the map was calculated for.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? Project => Raw?.Project?.Name;

    /// <summary>
    /// Rebuilds the views of the map from its unchanged raw inversion: the axis for
    /// <paramref name="mass"/>, the Gaussian field (Core's <see cref="DosyFieldFitter"/>) and the
    /// band projection (<see cref="DosyProjectionFitter"/>); <paramref name="useModel"/>
    /// makes the views read the field model instead of the measured map.
    /// </summary>
    public void RebuildView(PrimeStudy study, MassSettings mass, bool useModel, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        Validate(study);
        var raw = Raw ?? throw new InvalidOperationException("El mapa no tiene inversión que proyectar.");
        var axis = MassAxis.Calculate(raw, study, Calibration, mass);
        string mode = mass.Model is "none" ? "DOSY" : mass.Model;
        progress?.Report("Ajustando el campo gaussiano…");
        var field = DosyFieldFitter.Fit(raw, axis, mode, Options.Field, progress, ct);
        ct.ThrowIfCancellationRequested();
        progress?.Report("Proyectando bandas…");
        var projection = DosyProjectionFitter.Fit(raw, axis, mode, Options.Projection, progress, ct, field, useModel ? "model" : "original");
        DistributionMeasure? contract = null;
        if (mode != "DOSY")
        {
            // Bins outside the molecular curve's domain (NaN mass) stay out of the contract.
            var order = Enumerable.Range(0, axis.Length).Where(i => double.IsFinite(axis[i])).OrderBy(i => axis[i]).ToArray();
            var amplitude = raw.Projection();
            contract = DistributionMeasure.FromIntegrated(order.Select(i => axis[i]).ToArray(), order.Select(i => amplitude[i]).ToArray(), "M", "g/mol",
                "input response × ppm", mass.ResponseBasis, 0);
        }
        Options.Mass = PrimeJson.Clone(mass); Options.ModelField = useModel;
        Axis = axis; Field = field; Projection = projection; Representation = useModel ? "model" : "original"; MolecularDistributionContract = contract;
        // On a mass axis the field is also the continuous mass field: fitted on the columns the
        // screening kept and evaluated between them.
        int observed = raw.Attenuation?.Columns.Count(c => c.Included) ?? raw.Ppm.Length;
        ContinuousMassField = mode == "DOSY" || field is null ? null
            : new PrimeMassGaussianField(observed, Math.Max(0, raw.Ppm.Length - observed), field.RelativeError) { Field = field };
    }
}

/// <summary>Refreshes the views of a stored map without a new inversion.</summary>
public static class PrimeMapAnalysis
{
    public static bool RefreshProjection(PrimeMap map, PrimeStudy study)
    {
        map.RebuildView(study, map.Options.Mass, map.Representation == "model", null, CancellationToken.None);
        return map.Projection is not null;
    }
}
