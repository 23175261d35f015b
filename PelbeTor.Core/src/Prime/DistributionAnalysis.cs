/*
 * Inverts the attenuation of one ppm window into a weight distribution on a D grid, calibrates
 * that grid, and reports its moments and Stokes–Einstein radius. Compute takes the study and
 * window half width from a session and hands off to Calculate, which extracts the window signal,
 * solves it with a trace inversion method, scales the D axis by the calibration factor and packs
 * everything into a RegionDistribution. RegionComponents splits such a distribution into
 * descriptive components and is tied to it by its Id. BandMoments does the moment step for one
 * projection band of a finished map instead.
 */
using PelbeTor.Trace.Inversion;

namespace PelbeTor.Core;

/// <summary>Diffusion moments of a region distribution on its calibrated axis.</summary>
public sealed record RegionDiffusionMoments(double Peak, double Mean, double HarmonicMean, double? MeanRhAngstrom, string Notice);

/// <summary>One component of a region's descriptive separation: its id, share of the signal and position.</summary>
public sealed record ComponentSummary(string Id, double SignalFraction, double CenterD, double Width, bool Boundary, bool Eligible);

/// <summary>
/// Descriptive separation of a region distribution into Gaussian-shaped components, done by Core's
/// <see cref="NativeComponents.Separate"/> on the calibrated axis. It describes shapes, not chemical identities.
/// </summary>
public sealed class RegionComponents
{
    public int Maximum { get; set; } = 10;
    public string DistributionId { get; set; } = "";
    public NativeSeparation Separation { get; set; } = new([], 0, 0, 0);

    /// <summary>
    /// The weights and the calibrated D axis are passed together, so component centers and widths
    /// come out in calibrated D; a count outside 1–20 is refused before any separation work starts.
    /// </summary>
    public static RegionComponents Calculate(RegionDistribution distribution, int maximum, CancellationToken ct, string protocol)
    {
        if (maximum is < 1 or > 20) throw new ArgumentOutOfRangeException(nameof(maximum), "Entre 1 y 20 componentes.");
        var separation = NativeComponents.Separate(distribution.Weights, distribution.CalibratedD, maximum, ct, protocol);
        return new RegionComponents { Maximum = maximum, DistributionId = distribution.Id, Separation = separation };
    }

    /// <summary>Refuses a separation made for another distribution or whose components do not fit its axis.</summary>
    public void Validate(RegionDistribution distribution)
    {
        if (DistributionId != distribution.Id) throw new InvalidDataException("La separación pertenece a otra distribución.");
        // Each component must carry one assigned value and one Gaussian value per distribution
        // cell, otherwise the signal fractions summed in Summaries would not match the
        // distribution's weights.
        if (Separation.Components.Any(c => c.Assigned.Length != distribution.Weights.Length || c.Gaussian.Length != distribution.Weights.Length))
            throw new InvalidDataException("Los componentes no tienen un valor por celda de la distribución.");
    }

    public ComponentSummary[] Summaries(RegionDistribution distribution)
    {
        Validate(distribution);
        // Example: weights summing to 2.0 and a component whose assigned values sum to 0.5 give a
        // 25 % share; an all-zero distribution gives 0 for every component rather than NaN. Ids
        // follow the array order as C1, C2 and so on.
        double total = distribution.Weights.Sum();
        return Separation.Components.Select((c, i) => new ComponentSummary("C" + (i + 1), total > 0 ? c.Assigned.Sum() / total : 0, c.Center, c.Width, c.Boundary, c.Eligible)).ToArray();
    }

    /// <summary>
    /// Goes through Summaries, so a separation that does not match the given distribution throws
    /// InvalidDataException here as well.
    /// </summary>
    public string Describe(RegionDistribution distribution) =>
        $"{Separation.Components.Length} componente(s) descriptivo(s) · error gaussiano {Separation.Error:P2}" +
        (Separation.Unresolved > 0 ? $" · {Separation.Unresolved} sin resolver" : "") + "\n" +
        string.Join("\n", Summaries(distribution).Select(s => $"{s.Id}: D ≈ {s.CenterD:G4} · {s.SignalFraction:P1} de la señal{(s.Boundary ? " · toca el borde del eje" : "")}"));
}

/// <summary>
/// Region distributions: the attenuation of one window inverted on a D grid by the trace
/// inversion engines (<see cref="TraceInversion.Solve"/>: TRAIn, ITAMeD, dART, PALMA, MaxEnt,
/// Tikhonov, CONTIN), then calibrated, with its moments.
/// </summary>
public static class DistributionAnalysis
{
    /// <summary>
    /// The D range is in units of 10⁻⁹ m²/s: Calculate multiplies it by 10⁻⁹, so 0.01 to 10 becomes
    /// 1e-11 to 1e-8 m²/s.
    /// </summary>
    public static AnalysisSettings Defaults() => new() { InversionEngine = "native", InversionMethod = "train", GridSize = 64, MinimumDiffusion = .01, MaximumDiffusion = 10 };

    /// <summary>The distribution settings that invert like the map solver (engine, method, grid and D range).</summary>
    public static AnalysisSettings ForDosy(DosyOptions solver)
    {
        // Starting from Defaults keeps default values for every field the map solver options do
        // not set.
        var settings = Defaults();
        settings.InversionEngine = solver.Engine; settings.InversionMethod = solver.Algorithm;
        settings.GridSize = solver.Bins; settings.MinimumDiffusion = solver.MinimumD; settings.MaximumDiffusion = solver.MaximumD;
        settings.MaxIterations = solver.MaxIterations; settings.GridSpacing = solver.TrainGridSpacing;
        return settings;
    }

    public static RegionDistribution Analyze(PrimeStudy study, double ppm, double halfWidth) =>
        Calculate(study, ppm, halfWidth, Defaults(), new CalibrationSettings(), new MassSettings());

    public static RegionDistribution Compute(PrimeSession session, double ppm, PrimeMapOptions options, AnalysisSettings? settings, IProgress<string>? progress, CancellationToken ct)
    {
        var study = session.Study ?? throw new InvalidOperationException("Abra una adquisición primero.");
        ct.ThrowIfCancellationRequested();
        // The session peak's half width is used only when the requested ppm lies inside that peak.
        // Example: a peak centered at 3.50 with half width 0.05 gives 0.05 for 3.53, but 3.60
        // falls outside and gets the fixed 0.08.
        double halfWidth = session.Peak is { } peak && Math.Abs(peak.CenterPpm - ppm) <= peak.HalfWidthPpm ? peak.HalfWidthPpm : 0.08;
        progress?.Report($"Invirtiendo {ppm:G6} ± {halfWidth:G3} ppm…");
        return Calculate(study, ppm, halfWidth, settings ?? Defaults(), options.Calibration, options.Mass);
    }

    public static RegionDistribution Calculate(PrimeStudy study, double ppm, double halfWidth, AnalysisSettings settings, CalibrationSettings calibration, MassSettings mass)
    {
        Signals.EnsureConventional(study);
        // The match ignores case and returns the spelling from the method list, so that spelling
        // is what reaches Solve and the summary text.
        var method = TraceInversion.Methods.SingleOrDefault(m => string.Equals(m, settings.InversionMethod, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"El método '{settings.InversionMethod}' no invierte distribuciones de una región; use {string.Join(", ", TraceInversion.Methods)}.");
        var y = Signals.Extract(study, ppm, halfWidth);
        // The grid size is forced into 8–256 points: 64 stays 64, 4 becomes 8 and 300 becomes 256.
        var trace = TraceInversion.Solve(method, study.BSi, y, settings.MinimumDiffusion * 1e-9, settings.MaximumDiffusion * 1e-9, Math.Clamp(settings.GridSize, 8, 256));
        var cal = Calibration.Apply(study, calibration);
        // Solve works in m²/s; multiplying by 10⁹ brings the grid back to the 10⁻⁹ m²/s units of
        // the settings. The calibrated axis is this grid scaled by one total factor, so 1.2 with a
        // factor of 0.9 becomes 1.08. The weights are left unchanged.
        var measured = trace.Diffusion.Select(d => d * 1e9).ToArray();
        var calibrated = measured.Select(d => d * cal.TotalFactor).ToArray();
        var moments = SignalDistributionMoments.Calculate(calibrated, trace.Mass);
        var distribution = new RegionDistribution
        {
            StudyFingerprint = study.Fingerprint, Ppm = ppm, HalfWidth = halfWidth, Settings = PrimeJson.Clone(settings), MassSettings = PrimeJson.Clone(mass),
            Calibration = cal, MeasuredD = measured, CalibratedD = calibrated, Weights = trace.Mass, Observed = y, Prediction = trace.Fitted,
            RelativeResidual = trace.RelativeResidual, Converged = trace.Converged, Status = trace.Converged ? "converged" : "not-converged",
            DiffusionMoments = new RegionDiffusionMoments(moments.Peak, moments.Mean, moments.HarmonicMean, cal.RadiusAngstrom(moments.Mean),
                cal.OutputViscosityPas is null ? "Radio no calculado: falta la viscosidad del disolvente." : "Radio de Stokes–Einstein a la temperatura de salida."),
            Summary = $"{method} · {ppm:G6} ± {halfWidth:G3} ppm · D pico {moments.Peak:G4}, D medio {moments.Mean:G4} × 10⁻⁹ m²/s · residuo relativo {trace.RelativeResidual:P2}" +
                (trace.Converged ? "" : " · sin convergencia")
        };
        return distribution;
    }

    /// <summary>Peak, mean, Stokes–Einstein radius (D axis) or apparent dispersity Mw/Mn (mass axis)
    /// of one projection band of a map.</summary>
    public static SignalMoments BandMoments(PrimeMap map, int band)
    {
        var projection = map.Projection ?? throw new InvalidOperationException("El mapa no tiene proyección.");
        if (band < 0 || band >= projection.Bands.Length) throw new ArgumentOutOfRangeException(nameof(band));
        var axis = map.Axis ?? throw new InvalidOperationException("El mapa no tiene eje de proyección.");
        var m = SignalDistributionMoments.Calculate(axis, projection.MomentProfile(band));
        // Mass models "none" and "DOSY" keep a D axis and get a radius from the mean. Any other
        // model gets Mean/HarmonicMean instead, and null when the harmonic mean is not positive.
        bool diffusionAxis = map.Options.Mass.Model is "none" or "DOSY";
        return new SignalMoments(m.Peak, m.Mean, diffusionAxis ? map.Calibration.RadiusAngstrom(m.Mean) : null,
            !diffusionAxis && m.HarmonicMean > 0 ? m.Mean / m.HarmonicMean : null);
    }
}

/// <summary>A progress sink that discards every report.</summary>
public sealed class NullProgress : IProgress<string>
{
    /// <summary>
    /// Holds no state, so one shared instance serves every caller that needs a non-null progress
    /// sink.
    /// </summary>
    public static NullProgress Instance { get; } = new();
    public void Report(string value) { }
}
