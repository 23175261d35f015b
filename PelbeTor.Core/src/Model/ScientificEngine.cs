using PelbeTor.Core.Analysis;

namespace PelbeTor.Core;

/// <summary>
/// Classic single-component analysis: the Stejskal–Tanner log-linear attenuation fit, the
/// acquisition timing factor K = γ² δef² H τ, the diffusion coefficient it gives, and the
/// Stokes–Einstein friction and equivalent sizes.
/// Stejskal EO, Tanner JE, J Chem Phys 42, 288 (1965); Sinnaeve D, Concepts Magn Reson A 40, 39
/// (2012) for SMSQ10.100; Einstein A, Ann Phys 17, 549 (1905).
/// </summary>
public static class ScientificEngine
{
    public const double BoltzmannConstant = 1.380649e-23; // J/K
    private const string PercentMode = "gradient-percent-squared";
    private const string BSiMode = "b-si";
    private const int MicrofrictionIterationLimit = 1000;

    /// <summary>
    /// x of the Stejskal–Tanner line: b/10⁹ (b in s/m²) for a point carrying a reviewed SI b,
    /// otherwise (g/100)², so 50 % gives 0.25. A value that cannot be placed gives NaN.
    /// </summary>
    public static double AttenuationCoordinate(DataPoint point)
        => point.BValueSi is { } b
            ? (double.IsFinite(b) && b >= 0 ? b / 1e9 : double.NaN)
            : (double.IsFinite(point.GradientPercent) && Math.Abs(point.GradientPercent) <= 100 ? Math.Pow(point.GradientPercent / 100, 2) : double.NaN);

    /// <summary>
    /// Ordinary least squares of y = ln(I/I0) on x = AttenuationCoordinate over the included points.
    /// I0 is the given normalization, or the first point's intensity whether or not that point is
    /// included. Residuals keep the order of <paramref name="points"/>, NaN for excluded points.
    /// </summary>
    public static FitResult Fit(IReadOnlyList<DataPoint> points, double? normalizationIntensity = null)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count == 0) throw new ArgumentException("No hay puntos de atenuación para ajustar.");
        var i0 = normalizationIntensity ?? points[0].Intensity;
        if (!double.IsFinite(i0) || i0 <= 0) throw new ArgumentException("La intensidad de normalización I0 debe ser finita y positiva.");
        var included = points.Select((point, position) => (point, position)).Where(p => p.point.Included).ToArray();
        // The b-si coordinate is used only when every included point carries a reviewed b; a ramp
        // mixing both coordinates has no common axis.
        var physical = included.Length > 0 && included.All(p => p.point.BValueSi.HasValue);
        if (!physical && included.Any(p => p.point.BValueSi.HasValue))
            throw new ArgumentException("Los puntos incluidos mezclan b físico revisado y porcentaje de gradiente; elige una sola coordenada.");
        if (physical && included.Any(p => p.point.BReviewFingerprint.Length == 0))
            throw new ArgumentException("Cada b físico incluido necesita la huella de su revisión.");
        if (included.Length < 3) throw new ArgumentException($"El ajuste requiere al menos tres puntos incluidos; hay {included.Length}.");
        var x = new double[included.Length];
        var y = new double[included.Length];
        for (var k = 0; k < included.Length; k++)
        {
            var point = included[k].point;
            x[k] = AttenuationCoordinate(point);
            if (!double.IsFinite(x[k])) throw new ArgumentException($"El punto {point.Index + 1} no tiene una coordenada de atenuación válida.");
            if (!double.IsFinite(point.Intensity) || point.Intensity <= 0) throw new ArgumentException($"El punto {point.Index + 1} no tiene una intensidad positiva y finita; no se puede tomar su logaritmo.");
            y[k] = Math.Log(point.Intensity) - Math.Log(i0);
        }

        int n = x.Length;
        double meanX = x.Average(), meanY = y.Average(), sxx = 0, sxy = 0, syy = 0;
        for (var k = 0; k < n; k++)
        {
            sxx += (x[k] - meanX) * (x[k] - meanX);
            sxy += (x[k] - meanX) * (y[k] - meanY);
            syy += (y[k] - meanY) * (y[k] - meanY);
        }
        if (!(sxx > 0)) throw new ArgumentException("Los puntos incluidos necesitan al menos dos gradientes distintos.");
        var slope = sxy / sxx;
        var intercept = meanY - slope * meanX;
        double sse = 0;
        for (var k = 0; k < n; k++) sse += Math.Pow(y[k] - (intercept + slope * x[k]), 2);
        var residuals = Enumerable.Repeat(double.NaN, points.Count).ToArray();
        foreach (var (point, position) in included)
            residuals[position] = Math.Log(point.Intensity) - Math.Log(i0) - (intercept + slope * AttenuationCoordinate(point));
        return new FitResult
        {
            Slope = slope,
            Intercept = intercept,
            // A flat series is fitted exactly by its own mean; r is then undefined and reported as 0.
            RSquared = syy > 0 ? 1 - sse / syy : 1,
            Correlation = syy > 0 ? sxy / Math.Sqrt(sxx * syy) : 0,
            StandardError = Math.Sqrt(sse / (n - 2) / sxx),
            Count = n,
            Residuals = residuals,
            CoordinateMode = physical ? BSiMode : PercentMode,
            BScale = physical ? 1e9 : 1,
            Points = points.Select(Copy).ToList()
        };
    }

    /// <summary>
    /// K = γ² δef² H τ in s/T², so b = K·G². Times are in milliseconds. A stimulated echo with
    /// bipolar pairs doubles the lobe δ (δef = 2δ) and subtracts half the gap τ. H is 1 for
    /// rectangular, 4/π² for sine and 0.81 for SMSQ10.100. The SMSQ delay coefficient is
    /// analytic (Sinnaeve 2012) unless a legacy 0.32525 model is named; the literal probe-recipe
    /// model uses a fixed 1 ms gap.
    /// </summary>
    public static double TimingFactor(double gamma, double deltaMilliseconds, double bigDeltaMilliseconds, double tauMilliseconds,
        PulseSequence sequence, GradientShape shape, string smsqTimingModel)
    {
        var stimulated = sequence switch
        {
            PulseSequence.Pgse => false,
            PulseSequence.SteBpp => true,
            _ => throw new NotSupportedException($"Secuencia sin modelo temporal: {sequence}.")
        };
        var legacy = smsqTimingModel is "legacy-tbo-0.32525" or "literal-probe-recipes-0.32525";
        if (shape == GradientShape.Smsq && legacy && !stimulated) throw new ArgumentException("El modelo SMSQ literal requiere STE-BPP.");
        var delta = deltaMilliseconds / 1000 * (stimulated ? 2 : 1);
        var bigDelta = bigDeltaMilliseconds / 1000;
        var gap = (smsqTimingModel == "literal-probe-recipes-0.32525" && shape == GradientShape.Smsq ? 1 : tauMilliseconds) / 1000;
        var (h, coefficient) = shape switch
        {
            GradientShape.Rectangular => (1d, 1d / 3),
            GradientShape.Sine => (4 / (Math.PI * Math.PI), stimulated ? 5d / 16 : .25),
            GradientShape.Smsq => (.81, stimulated
                ? legacy ? .32525 : (6344 * Math.PI * Math.PI - 207) / (19440 * Math.PI * Math.PI)
                : (1484 * Math.PI * Math.PI - 207) / (4860 * Math.PI * Math.PI)),
            _ => throw new NotSupportedException($"Forma de gradiente sin modelo temporal: {shape}.")
        };
        var tau = bigDelta - coefficient * delta - (stimulated ? gap / 2 : 0);
        var value = gamma * gamma * delta * delta * h * tau;
        if (!double.IsFinite(value) || value <= 0) throw new ArgumentException("El factor temporal no es positivo: revise γ, δ, Δ y la separación BPP.");
        return value;
    }

    /// <summary>Rectangular PGSE: K = γ² δ² (Δ − δ/3), times in milliseconds.</summary>
    public static double TimingFactor(double gamma, double deltaMilliseconds, double bigDeltaMilliseconds)
        => TimingFactor(gamma, deltaMilliseconds, bigDeltaMilliseconds, 0, PulseSequence.Pgse, GradientShape.Rectangular, "analytic-sinnaeve-2012");

    /// <summary>
    /// Base D in m²/s from the attenuation slope. With reviewed SI b: D = −m/10⁹. On the absolute
    /// route: D = −m/(K·Gmax²). With an external reference: D = Dref·(m/mref)·(Kref/K). No
    /// temperature, viscosity or internal-standard factor is applied here.
    /// </summary>
    public static DiffusionResult CalculateDiffusion(FitResult fit, AnalysisSettings settings)
    {
        ArgumentNullException.ThrowIfNull(fit);
        ArgumentNullException.ThrowIfNull(settings);
        if (!double.IsFinite(fit.Slope) || fit.Slope >= 0) throw new ArgumentException("La señal no se atenúa: la pendiente debe ser negativa.");
        DiffusionResult result;
        if (fit.CoordinateMode == BSiMode)
        {
            result = new DiffusionResult
            {
                Diffusion = -fit.Slope / fit.BScale,
                Method = "b SI revisado",
                AttenuationFactor = fit.BScale,
                Notes = ["D = −m/10⁹ sobre b revisado; no se aplica K ni Gmax."]
            };
        }
        else
        {
            var k = TimingFactor(settings.Gamma, settings.DeltaMilliseconds, settings.BigDeltaMilliseconds, settings.BppGapMilliseconds,
                settings.Sequence, settings.Shape, settings.SmsqTimingModel);
            if (settings.UseReference)
            {
                if (!double.IsFinite(settings.ReferenceDiffusion) || settings.ReferenceDiffusion <= 0 || !double.IsFinite(settings.ReferenceSlope) || settings.ReferenceSlope >= 0)
                    throw new ArgumentException("El patrón externo necesita D positivo y pendiente negativa.");
                var kReference = TimingFactor(settings.ReferenceGamma, settings.ReferenceDeltaMilliseconds, settings.ReferenceBigDeltaMilliseconds,
                    settings.ReferenceBppGapMilliseconds, settings.ReferenceSequence, settings.ReferenceShape, settings.ReferenceSmsqTimingModel);
                result = new DiffusionResult
                {
                    Diffusion = settings.ReferenceDiffusion * (fit.Slope / settings.ReferenceSlope) * (kReference / k),
                    Method = "Patrón externo",
                    AttenuationFactor = k,
                    CorrectionFactor = kReference / k,
                    Notes = ["D = Dref·(m/mref)·(Kref/Kmuestra); misma escala máxima de gradiente."]
                };
            }
            else
            {
                if (!double.IsFinite(settings.GradientTeslaPerMeter) || settings.GradientTeslaPerMeter <= 0)
                    throw new ArgumentException("El gradiente máximo debe ser positivo y finito.");
                var bMaximum = k * settings.GradientTeslaPerMeter * settings.GradientTeslaPerMeter;
                result = new DiffusionResult
                {
                    Diffusion = -fit.Slope / bMaximum,
                    Method = "Gradiente absoluto",
                    AttenuationFactor = bMaximum,
                    Notes = ["D = −m/(K·Gmax²); el gradiente debe estar calibrado."]
                };
            }
        }
        if (!double.IsFinite(result.Diffusion) || result.Diffusion <= 0) throw new ArgumentException("El coeficiente de difusión calculado no es positivo y finito.");
        result.MeasuredDiffusion = result.Diffusion;
        return result;
    }

    /// <summary>
    /// Friction f = kB·T/D and the Stokes–Einstein radius Rh = kB·T/(6πηD), with the cylinder,
    /// ellipsoid and Wirtz/Chen microfriction variants. T is TemperatureKelvin and η is
    /// ViscosityMilliPascalSeconds/1000 Pa·s of <paramref name="settings"/>.
    /// </summary>
    public static HydrodynamicResult CalculateHydrodynamics(double diffusion, AnalysisSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var temperature = settings.TemperatureKelvin;
        var viscosity = settings.ViscosityMilliPascalSeconds / 1000;
        if (!double.IsFinite(diffusion) || diffusion <= 0) throw new ArgumentException("D debe ser positivo y finito.");
        if (!double.IsFinite(temperature) || temperature <= 0) throw new ArgumentException("La temperatura debe ser positiva (K).");
        if (!double.IsFinite(viscosity) || viscosity <= 0) throw new ArgumentException("La viscosidad debe ser positiva (mPa·s).");
        var friction = BoltzmannConstant * temperature / diffusion;
        var sphere = friction / (6 * Math.PI * viscosity) * 1e10;

        // Cylinder (P = a/b > 1) and ellipsoid (Q = b/a > 0) keep the volume of their equivalent
        // sphere; an aspect ratio outside its range leaves that model undefined (NaN).
        var p = settings.AspectP;
        var cylinder = double.NaN;
        var cylinderB = double.NaN;
        if (double.IsFinite(p) && p > 1)
        {
            var cylinderFactor = Math.Cbrt(2 * p * p / 3) / (Math.Log(p) + .312 + .565 / p + .1 / (p * p));
            cylinder = sphere / cylinderFactor;
            cylinderB = cylinder * Math.Cbrt(2 / (3 * p));
        }
        var q = settings.AspectQ;
        var ellipsoid = double.NaN;
        var ellipsoidA = double.NaN;
        if (double.IsFinite(q) && q > 0)
        {
            var ellipsoidFactor = q == 1 ? 1
                : q < 1 ? Math.Sqrt(1 - q * q) / (Math.Pow(q, 2d / 3) * Math.Log((1 + Math.Sqrt(1 - q * q)) / q))
                : Math.Sqrt(q * q - 1) / (Math.Pow(q, 2d / 3) * Math.Atan(Math.Sqrt(q * q - 1)));
            ellipsoid = sphere / ellipsoidFactor;
            ellipsoidA = ellipsoid / Math.Pow(q, 2d / 3);
        }

        var solvent = settings.SolventRadiusAngstrom;
        return new HydrodynamicResult
        {
            Friction = friction,
            SphereRadiusAngstrom = sphere,
            CylinderRadiusAngstrom = cylinder,
            CylinderAAngstrom = p * cylinderB,
            CylinderBAngstrom = cylinderB,
            EllipsoidRadiusAngstrom = ellipsoid,
            EllipsoidAAngstrom = ellipsoidA,
            EllipsoidBAngstrom = q * ellipsoidA,
            Wirtz = SolveMicrofriction("Wirtz", sphere, solvent),
            Chen = SolveMicrofriction("Chen", sphere, solvent),
            CylinderWirtz = SolveMicrofriction("Wirtz", cylinder, solvent),
            CylinderChen = SolveMicrofriction("Chen", cylinder, solvent),
            EllipsoidWirtz = SolveMicrofriction("Wirtz", ellipsoid, solvent),
            EllipsoidChen = SolveMicrofriction("Chen", ellipsoid, solvent)
        };
    }

    /// <summary>
    /// One point per spectrum for the resonance: the sampled maximum near its ppm, the spectrum's
    /// gradient level and its included flag. Index is the position of the spectrum in the ramp.
    /// </summary>
    public static List<DataPoint> ExtractTrace(IReadOnlyList<Spectrum> spectra, Resonance resonance, int halfWindowSamples = 26, double? maximumDistancePpm = null)
    {
        ArgumentNullException.ThrowIfNull(spectra);
        ArgumentNullException.ThrowIfNull(resonance);
        return spectra.Select((spectrum, index) =>
        {
            var tracking = LocalPeakTracker.FindMaximum(spectrum, resonance.Ppm, halfWindowSamples, maximumDistancePpm);
            return new DataPoint
            {
                Index = index,
                GradientPercent = spectrum.GradientPercent,
                Intensity = tracking.Intensity,
                Included = spectrum.Included,
                Tracking = tracking
            };
        }).ToList();
    }

    /// <summary>
    /// Damped fixed point r = 6r0/c(r) with z = rsolvent/r: Wirtz c = 6/[1.5z + 1/(1+z)], Chen
    /// c = 6/[1 + 0.695 z^2.234]. Each step averages r and its target; it stops when the change is
    /// at most 10⁻⁸·max(1, r).
    /// </summary>
    private static MicrofrictionResult SolveMicrofriction(string model, double r0, double solventRadius)
    {
        double C(double r)
        {
            var z = solventRadius / r;
            return model == "Wirtz" ? 6 / (1.5 * z + 1 / (1 + z)) : 6 / (1 + .695 * Math.Pow(z, 2.234));
        }
        var result = new MicrofrictionResult { Model = model };
        if (!double.IsFinite(r0) || r0 <= 0 || !double.IsFinite(solventRadius) || solventRadius < 0)
        {
            result.Diagnostic = "Radio equivalente o radio del disolvente no válidos.";
            return result;
        }
        var radius = r0;
        for (var iteration = 1; iteration <= MicrofrictionIterationLimit; iteration++)
        {
            var next = (radius + 6 * r0 / C(radius)) / 2;
            result.Iterations = iteration;
            if (!double.IsFinite(next) || next <= 0)
            {
                result.Diagnostic = $"El punto fijo de {model} salió del dominio físico en la iteración {iteration}.";
                return result;
            }
            result.History.Add(new MicrofrictionIteration { Iteration = iteration, RadiusAngstrom = next, FrictionFactor = C(next) });
            var change = Math.Abs(next - radius);
            radius = next;
            if (change <= 1e-8 * Math.Max(1, next))
            {
                var factor = C(radius);
                result.Converged = true;
                result.RadiusAngstrom = radius;
                result.FrictionFactor = factor;
                result.ViscosityContribution = factor / 6;
                result.ShapeCorrection = radius / r0;
                result.Diagnostic = $"{model}: convergencia numérica en {iteration} iteraciones.";
                return result;
            }
        }
        result.Diagnostic = $"{model}: sin convergencia tras {MicrofrictionIterationLimit} iteraciones.";
        return result;
    }

    private static DataPoint Copy(DataPoint point) => new()
    {
        Index = point.Index,
        GradientPercent = point.GradientPercent,
        BValueSi = point.BValueSi,
        BReviewFingerprint = point.BReviewFingerprint,
        Intensity = point.Intensity,
        Included = point.Included,
        Tracking = point.Tracking
    };
}
