/*
 * Estimates an apparent molecular mass from a final scalar diffusion coefficient by inverting a
 * calibration of ln(D9·etaPaS) against ln M, optionally with an empirical concentration term
 * k·C^nu. Resolve validates the settings and packs the log product, concentration and catalog
 * profile into an Inputs record. Solve then inverts the model, either in closed form or, for the
 * mass-dependent k(M) law, by bisection that respects the jump at 117000 Da. Evaluate wraps one
 * solve with warnings, calculation steps and an optional one-standard-error band from a fit.
 * Comparison, BuildSensitivity and PredictDiffusion reuse the same Resolve/Solve/LogProduct path,
 * and the class holds no state between calls.
 */
using System.Globalization;
using PelbeTor.Core.Storage;

namespace PelbeTor.Core.Analysis;

public static class MolecularMassEngine
{
    /// <summary>
    /// Natural log of 10. Multiplying a log10 intercept by it gives the natural-log intercept,
    /// since the model is evaluated in ln(D9·etaPaS).
    /// </summary>
    private const double Log10 = 2.302585092994046093;
    /// <summary>
    /// Mass where the k(M) law changes branch. Kappa, KappaSlope and Solve's gap handling all split
    /// here, and M ≥ 117000 takes the upper branch.
    /// </summary>
    public const double ConcentrationSwitchMassDa = 117000.0;

    /// <summary>
    /// A Disabled method returns before D, temperature or viscosity are checked; any other method
    /// goes through Resolve, which throws ArgumentException on invalid input. A mass outside the
    /// support or in the k(M) gap produces a null MassDa with a status and a warning, not an
    /// exception.
    /// </summary>
    public static MolecularMassResult Evaluate(
        DiffusionResult diffusion,
        MolecularMassSettings settings,
        FitResult? fit = null,
        MolecularMassCatalog? catalog = null)
    {
        ArgumentNullException.ThrowIfNull(diffusion);
        ArgumentNullException.ThrowIfNull(settings);

        if (settings.Method == MolecularMassMethod.Disabled)
        {
            return new MolecularMassResult
            {
                Method = settings.Method,
                Status = MolecularMassStatus.Disabled,
                EffectiveDiffusion = diffusion.Diffusion,
                Warnings = ["Estimación de masa desactivada. Selecciona un método y revisa su aplicabilidad."]
            };
        }

        // A null catalog falls back to the built-in one, whose hash and sources are reported in
        // the result.
        catalog ??= MolecularMassCatalog.BuiltIn;
        var input = Resolve(diffusion, settings, catalog);
        var profile = input.Profile;
        var solved = Solve(input.LogProduct, settings, input);
        var mass = solved.Mass;
        // Kappa is reported only for the concentration method and only when a mass was found;
        // under the constant law it is just the declared k.
        var kappa = settings.Method == MolecularMassMethod.ConcentrationEmpirical && mass is double m
            ? Kappa(m, settings)
            : (double?)null;
        // Infinite-dilution D drops the concentration term, keeping slope·ln M plus the
        // natural-log intercept, and ExpDiffusion converts it back to SI. For the high-dilution
        // method this reproduces the input D up to numerical precision.
        var inf = mass is double i
            ? ExpDiffusion(profile.Log10Slope * Math.Log(i) + profile.Log10Intercept * Log10, input.ViscosityMpaS)
            : (double?)null;
        var warnings = new List<string>
        {
            "Masa molecular aparente estimada desde un D escalar. No es Mn, Mw ni una dispersidad; no se deduce una distribución molecular.",
            profile.Conditions,
            $"Soporte numérico: {N(profile.NumericalMinimumMassDa)}–{N(profile.NumericalMaximumMassDa)} Da. No representa un intervalo experimental validado.",
            "Las calibraciones de polímeros lineales no validan de forma independiente resinas ramificadas, estrellas, cepillos ni una familia inferida por ppm."
        };
        // Temperature only triggers this check and is never used in the calculation; for example,
        // 298 K differs from 293 K by more than 0.5 K and adds the warning.
        if (Math.Abs(input.Temperature - 293.0) > 0.5)
            warnings.Add($"El resultado está a {N(input.Temperature)} K; el protocolo molecular original documenta 293 K. Se requiere revisión de transferencia; no se vuelve a corregir la temperatura.");
        // An empty normalized name gets the undeclared warning, and every other name except CDCl3
        // gets a transfer warning.
        var solvent = PeakMatching.NormalizeSolvent(settings.DeclaredSolvent);
        if (solvent.Length == 0)
            warnings.Add("Disolvente no declarado o no reconocido: revisar matriz y condiciones de calibración.");
        else if (solvent != "CDCl3")
            warnings.Add($"Matriz declarada {solvent}: comprobar transferencia de las condiciones del protocolo original; no se asume una curva universal.");
        if (settings.Method == MolecularMassMethod.ConcentrationEmpirical)
        {
            warnings.Add("El modelo de concentración es común y de origen PS; no aplica una segunda corrección a las curvas de alta dilución PS/PPG.");
            // This is the same condition under which Resolve required a ParameterSource, so the
            // echoed source is not blank.
            if (settings.ConcentrationExponent != 1.0 || settings.ConcentrationLaw == MolecularMassConcentrationLaw.Constant)
                warnings.Add($"Parámetros de concentración revisados por el usuario: {settings.ParameterSource}. No son una nueva calibración validada por la aplicación.");
        }

        if (solved.Status == MolecularMassStatus.OutsideNumericalSupport)
            warnings.Add("El D indicado queda fuera del soporte numérico del modelo. No se extrapola una masa finita ni se limita artificialmente al borde.");
        if (solved.Status == MolecularMassStatus.DiscontinuousModelGap)
            warnings.Add("El D cae en el hueco de la ley original k(M) al cambiar de tramo en 117000 Da. No se interpola a través de esa discontinuidad.");

        MolecularMassUncertainty? uncertainty = null;
        // Uncertainty is attempted only when a mass exists and a fit was passed; with no mass, the
        // fit is ignored without a warning.
        if (mass is double mass0)
        {
            if (fit != null)
            {
                // Requires at least three points, a finite negative slope and a finite
                // non-negative standard error; if any of these fails, the warning below is added.
                if (fit.Count >= 3 && double.IsFinite(fit.Slope) && fit.Slope < 0.0 &&
                    double.IsFinite(fit.StandardError) && fit.StandardError >= 0.0)
                {
                    // Relative standard error of D is taken as SE/|slope|, e.g. SE 0.02 on slope
                    // −1.0 gives s = 0.02.
                    var s = fit.StandardError / Math.Abs(fit.Slope);
                    if (double.IsFinite(s))
                    {
                        // Linear propagation: d ln(D9·eta)/d ln M is the calibration slope, so the
                        // relative mass error is s divided by the magnitude of that derivative.
                        var slopeMagnitude = profile.Log10Slope;
                        // Under the k(M) law the concentration term also varies with M, adding
                        // dk/dM·M·C^nu to the derivative; the constant law adds nothing.
                        if (settings.Method == MolecularMassMethod.ConcentrationEmpirical &&
                            settings.ConcentrationLaw == MolecularMassConcentrationLaw.PolystyreneMathiesen)
                            slopeMagnitude += KappaSlope(mass0) * mass0 * input.ConcentrationPower;
                        var massSe = mass0 * s / Math.Abs(slopeMagnitude);
                        // A larger D, scaled by (1+s), maps to a smaller mass, so it gives the
                        // lower bound. Each bound is a separate full solve and can fall outside
                        // the support or into the gap on its own.
                        var lower = Solve(input.LogProduct + Math.Log(1.0 + s), settings, input);
                        // ln(1−s) is undefined for s ≥ 1, so that bound is marked outside the
                        // support instead of being solved.
                        var upper = s < 1.0
                            ? Solve(input.LogProduct + Math.Log(1.0 - s), settings, input)
                            : new Solution(MolecularMassStatus.OutsideNumericalSupport);
                        uncertainty = new MolecularMassUncertainty
                        {
                            RelativeDiffusionStandardError = s,
                            MassStandardErrorDa = double.IsFinite(massSe) ? massSe : null,
                            LowerMassDa = lower.Mass,
                            UpperMassDa = upper.Mass
                        };
                        if (lower.Mass is null || upper.Mass is null)
                            warnings.Add("Una cota de la propagación parcial de 1 SE no tiene soporte en el modelo o atraviesa su discontinuidad; esa cota permanece no disponible.");
                    }
                }
                if (uncertainty is null)
                    warnings.Add("El ajuste aportado no permite propagar un error estándar relativo de difusión finito. No se fabrica una incertidumbre de masa.");
            }
        }

        var steps = new List<string>
        {
            $"D final suministrado = {N(input.Diffusion)} m²/s. Patrón interno, temperatura y viscosidad no se aplican otra vez.",
            $"Condiciones del resultado: T={N(input.Temperature)} K; eta={N(input.ViscosityMpaS)} mPa·s = {N(input.ViscosityMpaS / 1000.0)} Pa·s.",
            $"D9 = D(SI) × 1e9; ln(D9 etaPaS) = {N(input.LogProduct)}.",
            $"Perfil: {profile.Label}; pendiente log10/log10={N(profile.Log10Slope)}; intercepto={N(profile.Log10Intercept)}."
        };
        // The null-forgiving operators hold because Resolve has already rejected missing or
        // invalid masses for this method.
        if (settings.Method == MolecularMassMethod.ConcentrationEmpirical)
            steps.Add($"C = m(soluto)/m(disolvente) = {N(settings.SoluteMassMg!.Value)}/{N(settings.SolventMassMg!.Value)} = {N(input.Concentration)} mg/mg; nu={N(settings.ConcentrationExponent)}.");
        if (mass is double mass1)
        {
            // inf is non-null whenever a mass exists, since both come from the same check.
            steps.Add($"M aparente = {N(mass1)} Da; D equivalente a dilución infinita del modelo = {N(inf!.Value)} m²/s.");
            if (kappa is double k)
                steps.Add($"k(M)={N(k)}; exponente k C^nu={N(k * input.ConcentrationPower)}; este traslado es un valor auxiliar del modelo, no cambia D ni Rh de la muestra.");
        }
        else
        {
            steps.Add($"Sin masa estimable: {solved.Status}.");
        }

        return new MolecularMassResult
        {
            Method = settings.Method,
            Curve = settings.Method == MolecularMassMethod.HighDilution ? settings.Curve : MolecularMassCurve.Unspecified,
            Status = solved.Status,
            MassDa = mass,
            EffectiveDiffusion = input.Diffusion,
            EffectiveTemperatureKelvin = input.Temperature,
            EffectiveViscosityMilliPascalSeconds = input.ViscosityMpaS,
            DiffusionTimesViscosity = Math.Exp(input.LogProduct),
            ConcentrationRatio = input.Concentration,
            InfiniteDilutionDiffusion = inf,
            Log10Slope = profile.Log10Slope,
            Log10Intercept = profile.Log10Intercept,
            ConcentrationKappa = kappa,
            Equation = Equation(settings),
            CalculationSteps = steps.ToArray(),
            Warnings = warnings.ToArray(),
            NumericalMinimumMassDa = profile.NumericalMinimumMassDa,
            NumericalMaximumMassDa = profile.NumericalMaximumMassDa,
            SourceCatalogSha256 = catalog.CatalogSha256,
            Sources = catalog.SourcesFor(profile),
            PartialUncertainty = uncertainty
        };
    }

    /// <summary>
    /// Forward model: returns D in m²/s for a given mass under the settings' method and
    /// concentration, always using the built-in catalog. Resolve receives a placeholder D of 1e-9
    /// only to pass its positivity check, and that value does not enter the prediction.
    /// </summary>
    public static double PredictDiffusion(double massDa, MolecularMassSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Positive(massDa, "La masa molecular");
        var input = Resolve(new DiffusionResult { Diffusion = 1e-9 }, settings, MolecularMassCatalog.BuiltIn);
        // Masses outside the support throw instead of extrapolating, matching Solve's refusal to
        // go past the bounds.
        if (massDa < input.Profile.NumericalMinimumMassDa || massDa > input.Profile.NumericalMaximumMassDa)
            throw new ArgumentOutOfRangeException(nameof(massDa), "Masa fuera del soporte numérico del modelo.");
        return ExpDiffusion(LogProduct(massDa, settings, input), input.ViscosityMpaS);
    }

    /// <summary>
    /// Evaluates the same D under both high-dilution curves and, when the masses allow, under the
    /// concentration method. Copies are used so the caller's settings are never changed. Errors
    /// from the two high-dilution evaluations propagate to the caller.
    /// </summary>
    public static IReadOnlyList<MolecularMassResult> Comparison(
        DiffusionResult diffusion,
        MolecularMassSettings settings,
        FitResult? fit = null,
        MolecularMassCatalog? catalog = null)
    {
        ArgumentNullException.ThrowIfNull(diffusion);
        ArgumentNullException.ThrowIfNull(settings);
        var ps = Copy(settings);
        ps.Method = MolecularMassMethod.HighDilution;
        ps.Curve = MolecularMassCurve.Polystyrene;
        var ppg = Copy(settings);
        ppg.Method = MolecularMassMethod.HighDilution;
        ppg.Curve = MolecularMassCurve.PolypropyleneGlycol;
        var results = new List<MolecularMassResult>
        {
            Evaluate(diffusion, ps, fit, catalog),
            Evaluate(diffusion, ppg, fit, catalog)
        };
        // The concentration variant is added only when the masses would pass Resolve. Other
        // settings Resolve rejects skip the variant, so the two high-dilution results are kept.
        if (settings.SoluteMassMg is >= 0 and var solute &&
            settings.SolventMassMg is > 0 and var solvent &&
            double.IsFinite(solute) && double.IsFinite(solvent))
        {
            var concentration = Copy(settings);
            concentration.Method = MolecularMassMethod.ConcentrationEmpirical;
            concentration.Curve = MolecularMassCurve.Unspecified;
            try
            {
                results.Add(Evaluate(diffusion, concentration, fit, catalog));
            }
            catch (ArgumentException)
            {
            }
        }
        return results.AsReadOnly();
    }

    /// <summary>
    /// Sweeps D over evenly spaced factors from 1−span to 1+span and solves each one. With the
    /// defaults, 41 points and 0.25, the factors run 0.75, 0.7625, … 1.25, and i = 20 gives exactly
    /// 1.0.
    /// </summary>
    public static IReadOnlyList<MolecularMassSensitivityPoint> BuildSensitivity(
        DiffusionResult diffusion,
        MolecularMassSettings settings,
        int points = 41,
        double relativeSpan = 0.25,
        MolecularMassCatalog? catalog = null)
    {
        ArgumentNullException.ThrowIfNull(diffusion);
        ArgumentNullException.ThrowIfNull(settings);
        if (points is < 3 or > 2001) throw new ArgumentOutOfRangeException(nameof(points));
        // Keeping the span below 1 keeps every factor positive, so Math.Log(factor) stays finite.
        if (!double.IsFinite(relativeSpan) || relativeSpan <= 0.0 || relativeSpan >= 1.0) throw new ArgumentOutOfRangeException(nameof(relativeSpan));
        var input = Resolve(diffusion, settings, catalog ?? MolecularMassCatalog.BuiltIn);
        var rows = new List<MolecularMassSensitivityPoint>(points);
        for (var i = 0; i < points; i++)
        {
            var factor = 1.0 - relativeSpan + 2.0 * relativeSpan * i / (points - 1);
            var d = diffusion.Diffusion * factor;
            // Adding ln(factor) to the log product is the same as scaling D, so Resolve runs only
            // once for the whole sweep.
            var solved = Solve(input.LogProduct + Math.Log(factor), settings, input);
            rows.Add(new MolecularMassSensitivityPoint(d, solved.Mass, solved.Status));
        }
        return rows.AsReadOnly();
    }

    /// <summary>
    /// Any law other than Constant uses the two-branch linear k(M); e.g. M = 50000 gives
    /// −0.0002194·50000 − 1.9007 = −12.8707. The Constant law returns the declared k and throws if
    /// it is missing.
    /// </summary>
    public static double Kappa(double massDa, MolecularMassSettings settings)
    {
        Positive(massDa, "La masa molecular");
        if (settings.ConcentrationLaw != MolecularMassConcentrationLaw.Constant)
            return massDa < ConcentrationSwitchMassDa
                ? -0.0002194 * massDa - 1.9007
                : -0.0000105 * massDa - 26.355;
        if (settings.ConstantK is not double k) throw new ArgumentException("Falta k declarado.");
        return k;
    }
    /// <summary>
    /// Derivative dk/dM of the two-branch law, used only for error propagation.
    /// </summary>
    private static double KappaSlope(double m) => m < ConcentrationSwitchMassDa ? -0.0002194 : -0.0000105;

    /// <summary>
    /// Validates everything a solve needs and precomputes the target. It throws ArgumentException
    /// for a disabled or undefined method, for a non-finite or non-positive D, temperature or
    /// viscosity, and for bad concentration inputs.
    /// </summary>
    private static Inputs Resolve(
        DiffusionResult diffusion,
        MolecularMassSettings settings,
        MolecularMassCatalog catalog)
    {
        if (!Enum.IsDefined(settings.Method) || settings.Method == MolecularMassMethod.Disabled)
            throw new ArgumentException("Selecciona un método de masa molecular.");
        Positive(diffusion.Diffusion, "La difusión final");
        // Conditions stored on the diffusion result take precedence over the settings; the
        // settings only fill in missing values.
        var t = diffusion.EffectiveTemperatureKelvin ?? settings.TemperatureKelvin;
        var eta = diffusion.EffectiveViscosityMilliPascalSeconds ?? settings.ViscosityMilliPascalSeconds;
        Positive(t, "La temperatura del resultado");
        Positive(eta, "La viscosidad del resultado");
        var profile = catalog.Profile(settings.Method, settings.Curve);
        var concentration = 0.0;
        var power = 0.0;
        if (settings.Method == MolecularMassMethod.ConcentrationEmpirical)
        {
            if (settings.SoluteMassMg is not double solute || !double.IsFinite(solute) || solute < 0.0 ||
                settings.SolventMassMg is not double solvent || !double.IsFinite(solvent) || solvent <= 0.0)
                throw new ArgumentException("Introduce masa de soluto finita no negativa y masa de disolvente positiva en mg; no uses la masa total como denominador.");
            // Gravimetric ratio of solute to solvent; e.g. 5 mg in 500 mg gives C = 0.01. A zero
            // solute is allowed and makes C^nu zero, which Solve handles in closed form.
            concentration = solute / solvent;
            if (!double.IsFinite(concentration))
                throw new ArgumentException("La razón gravimétrica no es finita.");
            Positive(settings.ConcentrationExponent, "El exponente de concentración nu");
            if (!Enum.IsDefined(settings.ConcentrationLaw))
                throw new ArgumentException("Ley de concentración desconocida.");
            if (settings.ConcentrationLaw == MolecularMassConcentrationLaw.Constant &&
                (settings.ConstantK is not double constantK || !double.IsFinite(constantK)))
                throw new ArgumentException("Introduce un k constante finito.");
            // Using the constant law, or any nu other than 1, requires a documented
            // ParameterSource.
            if (settings.ConcentrationLaw == MolecularMassConcentrationLaw.Constant || settings.ConcentrationExponent != 1.0)
                if (string.IsNullOrWhiteSpace(settings.ParameterSource)) throw new ArgumentException("Documenta la procedencia de k y nu modificados.");
            power = Math.Pow(concentration, settings.ConcentrationExponent);
            // A large C raised to a large nu can overflow to infinity.
            if (!double.IsFinite(power)) throw new ArgumentException("C^nu excede el soporte numérico.");
        }
        // Natural log of D scaled by 1e9 times eta converted from mPa·s to Pa·s; this is the
        // dependent variable of every calibration here.
        var logProduct = Math.Log(diffusion.Diffusion) + 20.7232658369464140 + Math.Log(eta) - Math.Log(1000.0);
        return new Inputs(diffusion.Diffusion, t, eta, logProduct, concentration, power, profile);
    }

    /// <summary>
    /// Inverts the model for M. A mass is returned only when the target lies inside the profile's
    /// numerical mass support, within a 1e-12 tolerance.
    /// </summary>
    private static Solution Solve(double target, MolecularMassSettings settings, Inputs input)
    {
        var profile = input.Profile;
        var lower = profile.NumericalMinimumMassDa;
        var upper = profile.NumericalMaximumMassDa;
        // Without a mass-dependent concentration term, the model is linear in ln M and is solved
        // directly.
        if (settings.Method == MolecularMassMethod.HighDilution ||
            input.Concentration == 0.0 ||
            settings.ConcentrationLaw == MolecularMassConcentrationLaw.Constant)
        {
            // In this branch a positive concentration implies the constant law, so ConstantK was
            // already validated by Resolve.
            var concentrationTerm = settings.Method == MolecularMassMethod.ConcentrationEmpirical && input.Concentration > 0.0
                ? settings.ConstantK!.Value * input.ConcentrationPower
                : 0.0;
            var direct = (target - concentrationTerm - profile.Log10Intercept * Log10) / profile.Log10Slope;
            if (!double.IsFinite(direct) ||
                direct < Math.Log(lower) - 1e-12 ||
                direct > Math.Log(upper) + 1e-12)
                return new Solution(MolecularMassStatus.OutsideNumericalSupport);
            // The clamp only absorbs the 1e-12 tolerance, so the mass cannot land a rounding step
            // outside the bounds.
            var massDirect = Math.Clamp(Math.Exp(direct), lower, upper);
            return double.IsFinite(massDirect)
                ? new Solution(MolecularMassStatus.Estimated, massDirect)
                : new Solution(MolecularMassStatus.OutsideNumericalSupport);
        }

        // Rejects targets whose implied ln(D9) falls below this fixed threshold, before any
        // bracketing.
        if (target - Math.Log(input.ViscosityMpaS) + Math.Log(1000.0) < -690.7755278982148)
            return new Solution(MolecularMassStatus.OutsideNumericalSupport);
        // The bracket test treats LogProduct as decreasing in mass: the lightest mass gives the
        // largest target, and a target outside these two values has no solution in the support.
        var targetLowerSideMass = LogProduct(lower, settings, input);
        var targetUpperSideMass = LogProduct(upper, settings, input);
        if (target > targetLowerSideMass + 1e-12 || target < targetUpperSideMass - 1e-12)
            return new Solution(MolecularMassStatus.OutsideNumericalSupport);

        // k(M) jumps at the switch. Just below it, k = −0.0002194·117000 − 1.9007 = −27.5705; at
        // the switch, k = −0.0000105·117000 − 26.355 = −27.5835. LogProduct therefore drops by
        // 0.013·C^nu, and a target inside that drop has no mass.
        var preSwitch = Math.BitDecrement(ConcentrationSwitchMassDa);
        var preSwitchTarget = LogProduct(preSwitch, settings, input);
        var switchTarget = LogProduct(ConcentrationSwitchMassDa, settings, input);
        // A target matching either side of the jump returns that side's mass directly.
        if (Math.Abs(target - preSwitchTarget) <= 1e-12)
            return new Solution(MolecularMassStatus.Estimated, preSwitch);
        if (Math.Abs(target - switchTarget) <= 1e-12)
            return new Solution(MolecularMassStatus.Estimated, ConcentrationSwitchMassDa);
        // Narrows the bisection bracket to the branch that holds the target.
        if (target >= preSwitchTarget)
            upper = preSwitch;
        else if (target <= switchTarget)
            lower = ConcentrationSwitchMassDa;
        else
            return new Solution(MolecularMassStatus.DiscontinuousModelGap);

        var lo = Math.Log(lower);
        var hi = Math.Log(upper);
        // Bisection runs in ln M, and 120 halvings shrink the bracket well below double precision.
        // If the log product at the midpoint is above the target, the mass is still too small, so
        // the lower end moves up.
        for (var iteration = 0; iteration < 120; iteration++)
        {
            var mid = (lo + hi) / 2.0;
            if (LogProduct(Math.Exp(mid), settings, input) > target)
                lo = mid;
            else
                hi = mid;
        }
        var mass = Math.Clamp(Math.Exp((lo + hi) / 2.0), lower, upper);
        return new Solution(MolecularMassStatus.Estimated, mass);
    }

    /// <summary>
    /// Forward model in natural logs: slope·ln M + intercept·ln10, plus k(M)·C^nu for the
    /// concentration method. The concentration term is zero when C^nu is zero.
    /// </summary>
    private static double LogProduct(
        double mass,
        MolecularMassSettings settings,
        Inputs input) => input.Profile.Log10Slope * Math.Log(mass)
        + input.Profile.Log10Intercept * Log10
        + (settings.Method == MolecularMassMethod.ConcentrationEmpirical
            ? Kappa(mass, settings) * input.ConcentrationPower
            : 0.0);

    /// <summary>
    /// Inverse of Resolve's log product: it removes ln eta and undoes the Pa·s conversion and the
    /// 1e9 scaling, returning D in m²/s.
    /// </summary>
    private static double ExpDiffusion(double logProduct, double etaMpaS) => Math.Exp(
        logProduct - Math.Log(etaMpaS) + Math.Log(1000.0) - 20.7232658369464140);

    /// <summary>
    /// Display text only. Every method other than high dilution gets the concentration form, and
    /// every curve other than Polystyrene gets the second high-dilution equation.
    /// </summary>
    private static string Equation(MolecularMassSettings settings)
    {
        if (settings.Method != MolecularMassMethod.HighDilution)
            return "ln(D9 etaPaS_inf) = -1.2606 log10(M/Da) - 4.3142; Deta(c) = Deta_inf exp[k(M) C^nu]; C = m_solute/m_solvent (mg/mg); " +
                   (settings.ConcentrationLaw == MolecularMassConcentrationLaw.Constant
                       ? "k = " + N(settings.ConstantK!.Value)
                       : "k(M) = -0.0002194 M - 1.9007 below 117000 Da; -0.0000105 M - 26.355 at or above 117000 Da") +
                   "; nu = " + N(settings.ConcentrationExponent);
        return settings.Curve == MolecularMassCurve.Polystyrene
            ? "log10(D9 etaPaS) = -0.5682 log10(M/Da) - 1.775"
            : "log10(D9 etaPaS) = -0.546 log10(M/Da) - 1.8882";
    }

    /// <summary>
    /// Field-by-field copy, so Comparison can override Method and Curve without changing the
    /// caller's settings. A field left out here would be lost in every variant.
    /// </summary>
    private static MolecularMassSettings Copy(MolecularMassSettings s) => new()
    {
        Method = s.Method,
        Curve = s.Curve,
        TemperatureKelvin = s.TemperatureKelvin,
        ViscosityMilliPascalSeconds = s.ViscosityMilliPascalSeconds,
        SoluteMassMg = s.SoluteMassMg,
        SolventMassMg = s.SolventMassMg,
        ConcentrationExponent = s.ConcentrationExponent,
        ConcentrationLaw = s.ConcentrationLaw,
        ConstantK = s.ConstantK,
        ParameterSource = s.ParameterSource,
        DeclaredSolvent = s.DeclaredSolvent
    };

    /// <summary>
    /// Rejects NaN, infinities, zero and negative values.
    /// </summary>
    private static void Positive(double n, string label)
    {
        if (!double.IsFinite(n) || n <= 0.0) throw new ArgumentException($"{label} debe ser finita y positiva.");
    }
    /// <summary>
    /// Nine significant digits in the invariant culture, so the decimal separator does not depend
    /// on the user's locale.
    /// </summary>
    private static string N(double n) => n.ToString("G9", CultureInfo.InvariantCulture);

    /// <summary>
    /// Resolved values shared by Solve and LogProduct. Temperature is carried only for reporting,
    /// and ConcentrationPower is 0 for high dilution.
    /// </summary>
    private sealed record Inputs(
        double Diffusion,
        double Temperature,
        double ViscosityMpaS,
        double LogProduct,
        double Concentration,
        double ConcentrationPower,
        MolecularMassCalibration Profile);

    /// <summary>
    /// Mass stays null unless Solve found an estimate; it is set only together with the Estimated
    /// status.
    /// </summary>
    private sealed record Solution(MolecularMassStatus Status, double? Mass = null);
}
