/*
 * Checks a stored linear attenuation fit against its data points and derives residual, leverage
 * and conditional-error diagnostics. It also combines documented uncertainty contributions into a
 * standard uncertainty, builds a gradient contribution for D, compares two analysis contexts field
 * by field, and gathers evidence for a multi-peak candidate. The only call between these methods
 * is EvaluateCandidate calling CompareContexts once per diffusion pair. All methods are static,
 * keep no state, and return new result objects. Apart from argument checks that throw, problems
 * come back as diagnostic strings.
 */
namespace PelbeTor.Core.Analysis;

/// <summary>
/// Pure diagnostics derived from explicit inputs.  These functions do not
/// provide statistical significance tests or reject points.
/// </summary>
public static class ResultDiagnostics
{
    /// <summary>
    /// Exact allowed contribution-report sources, in the order completeness
    /// reports missing categories.
    /// </summary>
    public static IReadOnlyList<string> AllowedSources { get; } =
        ["Gradient", "Reference", "Temperature", "Viscosity", "Preparation",
         "Model", "Other"];

    /// <summary>
    /// Rebuilds the fit model from the points: x = (gradient%/100)², measured = ln(I) − ln(I0) and
    /// estimate = intercept + slope·x. It trusts the stored residuals, leverages and standard error
    /// only while every cross-check agrees. Once any check fails, the fit is still described but no
    /// conditional uncertainty is propagated.
    /// </summary>
    public static FitDiagnostics Inspect(
        IReadOnlyList<DataPoint> points,
        FitResult fit,
        DiffusionResult? diffusion = null,
        HydrodynamicResult? hydro = null,
        double? normalizationIntensity = null)
    {
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(fit);
        var diagnostics = new List<string>();
        // I0 comes from the explicit normalization, or else from the first point whether or not
        // that point is included. An empty list gives NaN, which makes usable false.
        var initial = normalizationIntensity ?? points.FirstOrDefault()?.Intensity
            ?? double.NaN;
        bool usable = double.IsFinite(initial) && initial > 0 &&
            double.IsFinite(fit.Slope) && double.IsFinite(fit.Intercept);
        // Each point keeps its position in the full list because fit.Residuals is indexed by that
        // position, not by rank among the included points.
        var selected = points.Select((point, position) => (point, position))
            .Where(p => p.point.Included).ToArray();
        // Requiring at least three included points guarantees one or more degrees of freedom, so
        // the later divisions by degrees are defined whenever consistent is true.
        bool consistent = usable &&
            selected.Length == fit.Count && selected.Length >= 3 &&
            fit.Residuals.Length == points.Count &&
            selected.All(p =>
                double.IsFinite(p.point.GradientPercent) &&
                p.point.GradientPercent is >= -100 and <= 100 &&
                double.IsFinite(p.point.Intensity) && p.point.Intensity > 0 &&
                double.IsFinite(fit.Residuals[p.position]));
        if (!consistent)
            diagnostics.Add(
                "El ajuste guardado y sus puntos no coinciden o faltan datos positivos: se conserva el resultado, sin propagar su incertidumbre.");
        // With nothing selected, meanX is NaN and the sum over an empty set makes sxx zero, which
        // the check below rejects. Example: gradients 10, 50 and 100% give x = 0.01, 0.25 and 1,
        // so meanX = 0.42 and sxx = 0.1681 + 0.0289 + 0.3364 = 0.5334.
        double meanX = selected.Length == 0
            ? double.NaN
            : selected.Average(p => Math.Pow(p.point.GradientPercent / 100.0, 2));
        double sxx = selected.Sum(p => Math.Pow(
            Math.Pow(p.point.GradientPercent / 100.0, 2) - meanX, 2));
        consistent &= double.IsFinite(sxx) && sxx > 0;
        // The residual sum of squares covers only the included points, and only after the count
        // and range checks have passed.
        double sumSquared = consistent
            ? selected.Sum(p => fit.Residuals[p.position] * fit.Residuals[p.position])
            : double.NaN;
        int degrees = Math.Max(0, fit.Count - 2);
        // sigma is the residual standard deviation √(SSR/(n−2)). It is computed before the
        // per-point check below, which can still clear consistent.
        double sigma = consistent && degrees > 0
            ? Math.Sqrt(sumSquared / degrees) : double.NaN;
        // Builds one diagnostic row per point, excluded points included. ToArray runs the lambda
        // at once, so any change it makes to consistent is visible to the checks that follow.
        var points2 = points.Select((point, position) =>
        {
            double? x = double.IsFinite(point.GradientPercent)
                ? Math.Pow(point.GradientPercent / 100.0, 2) : null;
            double? measured = usable && double.IsFinite(point.Intensity) && point.Intensity > 0
                ? Math.Log(point.Intensity) - Math.Log(initial) : null;
            // The estimate is produced for excluded points too, so they can be plotted against the
            // fitted line.
            double? estimate = usable && x is { } dx
                ? fit.Intercept + fit.Slope * dx : null;
            // The residual is reported only for included points whose position exists in the
            // residual array and whose stored value is finite.
            double? residual = point.Included && position < fit.Residuals.Length &&
                double.IsFinite(fit.Residuals[position])
                ? fit.Residuals[position] : null;
            // The stored residual must equal measured minus estimate within a relative tolerance
            // of 1e-9 of max(1, |measured|). Any mismatch marks the whole fit inconsistent.
            if (point.Included && residual is { } rv && measured is { } mv &&
                estimate is { } ev && Math.Abs(rv - (mv - ev)) > 1e-9 *
                Math.Max(1, Math.Abs(mv)))
                consistent = false;
            // Leverage is h = 1/n + (x − meanX)²/sxx. With the example above, the 100% point gets
            // 1/3 + 0.3364/0.5334 ≈ 0.964, so it dominates the slope.
            double? leverage = point.Included && double.IsFinite(sxx) &&
                sxx > 0 && x is { } lx && selected.Length > 0
                ? 1.0 / selected.Length + Math.Pow(lx - meanX, 2) / sxx
                : null;
            // The internally studentized residual is r/(σ√(1−h)). It is left null when h reaches 1
            // or σ is not positive.
            double? standardized = residual is { } r && leverage is { } h &&
                h < 1 && sigma > 0 ? r / (sigma * Math.Sqrt(1 - h)) : null;
            return new ResidualDiagnosticPoint(
                point.Index, point.Included, x, measured, estimate,
                residual, leverage, standardized);
        }).ToArray();
        // This second message is added only when the earlier mismatch message was not, so the list
        // never holds both.
        if (!consistent && diagnostics.Count == 0)
            diagnostics.Add(
                "Los residuos guardados no corresponden a las intensidades o gradientes actuales. No se calculan errores condicionales.");
        // The stored standard error must match the slope standard error √(SSR/(n−2)/sxx) within a
        // relative 1e-9. A negative or non-finite value also fails.
        if (consistent && (!double.IsFinite(fit.StandardError) ||
            fit.StandardError < 0 || Math.Abs(fit.StandardError -
            Math.Sqrt((sumSquared / degrees) / sxx)) > 1e-9 *
            Math.Max(1, Math.Abs(fit.StandardError))))
        { consistent = false;
          diagnostics.Add("El error estándar guardado no corresponde a estos residuos. Revisa la procedencia del ajuste."); }
        var includedResiduals = points2
            .Where(p => p.Included && p.Residual is not null)
            .Select(p => p.Residual!.Value).ToArray();
        // Counts runs of residual sign in point order, skipping exact zeros. Example: +, +, −, 0,
        // + gives three runs.
        int runs = 0;
        int previousSign = 0;
        foreach (double r in includedResiduals)
        {
            int sign = Math.Sign(r);
            if (sign == 0) continue;
            if (sign != previousSign) runs++;
            previousSign = sign;
        }
        // The lag-one correlation pairs each residual with the next one and needs at least four
        // residuals, which gives three pairs.
        double? lag1 = includedResiduals.Length < 4 ? null
            : Correlation(includedResiduals[..^1], includedResiduals[1..]);
        var standardizedResiduals = points2
            .Where(p => p.StandardizedResidual is not null)
            .Select(p => Math.Abs(p.StandardizedResidual!.Value)).ToArray();
        double? maxStandardized = standardizedResiduals.Length == 0
            ? null : (double?)standardizedResiduals.Max();
        // Threshold checks only add text: no point is excluded and no result is withheld because
        // of them.
        if (maxStandardized is > 3)
            diagnostics.Add("Hay un residuo estandarizado de magnitud > 3: inspecciona el punto. Este indicador no lo excluye automáticamente.");
        if (lag1 is { } lag && Math.Abs(lag) >= 0.5)
            diagnostics.Add("Los residuos sucesivos muestran correlación descriptiva |r| ≥ 0,5: revisa curvatura, solapamiento, deriva y ruido; no constituye un contraste estadístico.");
        if (consistent && fit.StandardError == 0)
            diagnostics.Add("Error del ajuste igual a cero bajo este modelo; las fuentes experimentales siguen sin cuantificar.");
        if (fit.Slope >= 0)
            diagnostics.Add("Pendiente no negativa: el ajuste no permite una difusión física positiva con el modelo de atenuación seleccionado.");
        if (fit.RSquared > 0.99)
            diagnostics.Add("R² alto no valida el modelo monoexponencial, la calibración ni la identidad de la señal.");
        // The relative slope error is given only for a consistent fit with a negative slope. D and
        // the sphere radius are each scaled by this same fraction to give their conditional
        // standard errors.
        double? relative = consistent && fit.Slope < 0
            ? fit.StandardError / Math.Abs(fit.Slope) : null;
        return new FitDiagnostics
        {
            InputsConsistent = consistent,
            Count = fit.Count,
            DegreesOfFreedom = degrees,
            ResidualStandardDeviation = consistent ? sigma : null,
            MaximumAbsoluteResidual = includedResiduals.Length == 0
                ? null : includedResiduals.Max(Math.Abs),
            MaximumAbsoluteStandardizedResidual = maxStandardized,
            ResidualSignRuns = runs,
            LagOneResidualCorrelation = lag1,
            ConditionalRelativeStandardError = relative,
            ConditionalDiffusionStandardError =
                relative is { } r1 && diffusion?.Diffusion is { } d && double.IsFinite(d) && d > 0
                    ? d * r1 : null,
            ConditionalRadiusStandardErrorAngstrom =
                relative is { } r2 && hydro?.SphereRadiusAngstrom is { } radius &&
                double.IsFinite(radius) && radius > 0 ? radius * r2 : null,
            Points = points2,
            Diagnostics = diagnostics
        };
    }

    /// <summary>
    /// Pearson correlation of two equal-length series. It returns null when either series has zero
    /// variance, and clamps to [−1, 1] against rounding. Example: residuals 1, −1, 1, −1 give a =
    /// [1, −1, 1] and b = [−1, 1, −1], so r = −1.
    /// </summary>
    private static double? Correlation(double[] a, double[] b)
    {
        double ma = a.Average(), mb = b.Average();
        double sa = 0, sb = 0, sab = 0;
        for (int i = 0; i < a.Length; i++)
        {
            double da = a[i] - ma, db = b[i] - mb;
            sa += da * da; sb += db * db; sab += da * db;
        }
        return sa > 0 && sb > 0 ? Math.Clamp(sab / Math.Sqrt(sa * sb), -1, 1) : null;
    }

    /// <summary>
    /// Combines the contributions for one output (D, Rh or Mass) by root-sum-of-squares, optionally
    /// adding the fit's conditional standard error. The result stays null unless every entry is
    /// valid, independence is declared with evidence, and at least one term exists.
    /// </summary>
    public static OutputUncertaintySummary SummarizeBudget(
        string output,
        OutputUncertaintyBudget budget,
        double? conditionalFitStandardError)
    {
        if (output is not ("D" or "Rh" or "Mass"))
            throw new ArgumentException("Magnitud desconocida.");
        ArgumentNullException.ThrowIfNull(budget);
        // Only the contributions tagged with the requested output take part. Entries for other
        // outputs are ignored, not rejected.
        var contributions = budget.Contributions
            .Where(c => c.Output == output).ToArray();
        var diagnostics = new List<string>();
        // Every contribution needs a finite non-negative uncertainty, a source from
        // AllowedSources, a method and evidence. On an empty list All is true.
        bool valid = contributions.All(c =>
            double.IsFinite(c.StandardUncertainty) && c.StandardUncertainty >= 0 &&
            AllowedSources.Contains(c.Source) &&
            !string.IsNullOrWhiteSpace(c.Method) &&
            !string.IsNullOrWhiteSpace(c.Evidence));
        if (!valid)
            diagnostics.Add(
                "Cada contribución necesita u estándar no negativa, método de propagación y evidencia en las unidades de salida.");
        // Sources are compared ordinally, so two entries with the same source make the whole
        // budget invalid.
        if (contributions.Select(c => c.Source).Distinct(StringComparer.Ordinal).Count()
            != contributions.Length)
        {
            valid = false;
            diagnostics.Add(
                "Hay fuentes repetidas: documenta una contribución por fuente para evitar doble cómputo.");
        }
        // Missing independence adds a message but does not set valid to false. It blocks
        // combination through canCombine instead.
        if (contributions.Length > 0 &&
            (!budget.IndependentContributionsDeclared ||
             string.IsNullOrWhiteSpace(budget.IndependenceEvidence)))
            diagnostics.Add(
                "No se combina: falta declarar y documentar independencia. Las covarianzas no se suponen nulas automáticamente.");
        // Asking to include the fit error without a finite non-negative value invalidates the
        // budget.
        if (budget.IncludeConditionalFit &&
            (!conditionalFitStandardError.HasValue ||
             !double.IsFinite(conditionalFitStandardError.Value) ||
             conditionalFitStandardError < 0))
        {
            valid = false;
            diagnostics.Add("No está disponible el error condicional del ajuste para esta magnitud.");
        }
        bool canCombine = valid &&
            budget.IndependentContributionsDeclared &&
            !string.IsNullOrWhiteSpace(budget.IndependenceEvidence) &&
            (contributions.Length > 0 || budget.IncludeConditionalFit);
        // Non-finite uncertainties are left out of the sum. Squaring very large finite values can
        // still overflow to infinity, which the next check catches.
        double sumSquares = contributions.Where(c => double.IsFinite(c.StandardUncertainty))
            .Sum(c => c.StandardUncertainty * c.StandardUncertainty);
        if (budget.IncludeConditionalFit && conditionalFitStandardError.HasValue)
            sumSquares += conditionalFitStandardError.Value *
                conditionalFitStandardError.Value;
        if (canCombine && !double.IsFinite(sumSquares))
        {
            canCombine = false;
            diagnostics.Add("Las contribuciones exceden el rango numérico; no se combina.");
        }
        // While the budget is invalid, the filter drops every entry, so all allowed sources are
        // then reported as missing. The missing list keeps the order of AllowedSources.
        var supplied = contributions
            .Where(c => valid)
            .Select(c => c.Source)
            .ToHashSet(StringComparer.Ordinal);
        // This caveat is added on every call, so diagnostics is never empty.
        diagnostics.Add(
            "Subtotal de fuentes documentadas; no es un presupuesto experimental completo. Verifica correlaciones y que cada aporte excluya el ajuste si éste se añade por separado.");
        // The unit follows the output name, which the check at the top limits to the three handled
        // here.
        string unit = output == "D" ? "m²/s" :
            output == "Rh" ? "Å" : "Da";
        return new OutputUncertaintySummary(
            output, unit, conditionalFitStandardError,
            canCombine ? Math.Sqrt(sumSquares) : null,
            contributions.Length,
            AllowedSources.Where(s => !supplied.Contains(s)).ToArray(),
            diagnostics);
    }

    /// <summary>
    /// Propagates an independently derived absolute gradient standard
    /// uncertainty (tesla per meter) into the standard uncertainty of D.
    /// Rejected when an internal standard shares the gradient scale.
    /// </summary>
    public static OutputUncertaintyContribution AbsoluteGradientContribution(
        AnalysisSettings settings, DiffusionResult diffusion,
        double gradientStandardUncertainty, string evidence)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(diffusion);
        var applied = settings.AppliedProbeProfile;
        // With an applied probe profile, G counts as absolute only in "absolute" mode with a
        // "manual-calibration" source. Without a profile, it counts as absolute whenever no
        // reference scaling is used.
        bool absolute = applied is not null
            ? applied.Mode == "absolute" &&
              applied.GradientSource == "manual-calibration"
            : !settings.UseReference;
        // The applied profile's Gmax takes precedence over the manual gradient setting.
        double gmax = applied?.AppliedGmaxTeslaPerMeter
            ?? settings.GradientTeslaPerMeter;
        if (!absolute || !double.IsFinite(gmax) || gmax <= 0 ||
            !double.IsFinite(gradientStandardUncertainty) ||
            gradientStandardUncertainty < 0 ||
            !double.IsFinite(diffusion.Diffusion) || diffusion.Diffusion <= 0 ||
            string.IsNullOrWhiteSpace(evidence))
            throw new ArgumentException(
                "Se requiere G absoluto independiente, u(G) estándar no negativa y evidencia. Un patrón o G derivado necesita su propia propagación documentada.");
        // This check comes after the absolute test, so an internal standard is rejected even when
        // G is absolute.
        if (settings.UseInternalStandard)
            throw new ArgumentException(
                "La corrección por patrón interno comparte la escala G: u(G) requiere propagar esa correlación, no la sensibilidad absoluta aislada.");
        // Since D varies as 1/G² at a fixed slope, u_D = 2·D·u(G)/G. Example: D = 1e-9 m²/s, u(G)
        // = 0.01 T/m and G = 0.5 T/m give 4e-11 m²/s.
        return new OutputUncertaintyContribution
        {
            Output = "D",
            Source = "Gradient",
            StandardUncertainty = 2.0 * diffusion.Diffusion *
                gradientStandardUncertainty / gmax,
            Method = $"u_D,G = |∂D/∂G| u(G) = 2 D u(G)/G; G={gmax:G17} T/m; u(G)={gradientStandardUncertainty:G17} T/m; coeficientes restantes fijos.",
            Evidence = evidence
        };
    }

    /// <summary>
    /// Lists named settings that differ between two contexts and settings that cannot be judged.
    /// The contexts count as equivalent only when both lists are empty.
    /// </summary>
    public static ContextComparison CompareContexts(
        AnalysisSettings a, AnalysisSettings b,
        string nucleusA = "", string solventA = "",
        string nucleusB = "", string solventB = "")
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        var differences = new List<string>();
        var unknowns = new List<string>();
        // Strings are compared ordinally, so null and empty differ. Required fields that are blank
        // on either side are listed as unknown; two blanks are unknown without being a difference.
        void Text(string name, string? x, string? y, bool required = false)
        {
            if (required && (string.IsNullOrWhiteSpace(x) ||
                string.IsNullOrWhiteSpace(y))) unknowns.Add(name);
            if (!string.Equals(x, y, StringComparison.Ordinal))
                differences.Add(name);
        }
        // A non-finite value on either side is listed only as unknown, never as a difference.
        // Otherwise values differ when they are apart by more than 1e-10 of the larger magnitude
        // (floored at 1e-30). Example: 300 vs 300.00000001 K differ by 1e-8, under the 3e-8
        // tolerance, so they match.
        void Number(string name, double x, double y)
        {
            if (!double.IsFinite(x) || !double.IsFinite(y))
            {
                unknowns.Add(name);
                return;
            }
            double tolerance = Math.Abs(x - y);
            if (tolerance > 1e-10 * Math.Max(1e-30, Math.Max(Math.Abs(x), Math.Abs(y))))
                differences.Add(name);
        }
        void Flag(string name, bool x, bool y)
        {
            if (x != y) differences.Add(name);
        }
        // Nucleus and solvent are normalized before comparison, so spellings that normalize alike
        // compare equal.
        Text("Nucleus", PelbeTor.Core.Storage.PeakMatching.NormalizeNucleus(nucleusA),
             PelbeTor.Core.Storage.PeakMatching.NormalizeNucleus(nucleusB),
             required: true);
        Text("Solvent", PelbeTor.Core.Storage.PeakMatching.NormalizeSolvent(solventA),
             PelbeTor.Core.Storage.PeakMatching.NormalizeSolvent(solventB),
             required: true);
        Number("Temperature", a.TemperatureKelvin, b.TemperatureKelvin);
        Number("Viscosity", a.ViscosityMilliPascalSeconds,
               b.ViscosityMilliPascalSeconds);
        // A non-positive viscosity is also unknown. Distinct at the end removes the duplicate name
        // if both this check and Number add it.
        if (a.ViscosityMilliPascalSeconds <= 0 || b.ViscosityMilliPascalSeconds <= 0)
            unknowns.Add("Viscosity");
        Number("Gamma", a.Gamma, b.Gamma);
        Number("Delta", a.DeltaMilliseconds, b.DeltaMilliseconds);
        Number("BigDelta", a.BigDeltaMilliseconds, b.BigDeltaMilliseconds);
        Number("BppGap", a.BppGapMilliseconds, b.BppGapMilliseconds);
        Text("Sequence", a.Sequence.ToString(), b.Sequence.ToString());
        Text("Shape", a.Shape.ToString(), b.Shape.ToString());
        Text("Waveform", a.GradientWaveformName, b.GradientWaveformName);
        Text("SmsqTimingModel", a.SmsqTimingModel, b.SmsqTimingModel);
        Flag("WaveformSupported", a.WaveformSupported, b.WaveformSupported);
        Flag("UseReference", a.UseReference, b.UseReference);
        Text("ProbeProfile", a.AppliedProbeProfile?.ProfileSha256,
             b.AppliedProbeProfile?.ProfileSha256);
        Text("ProbeMode", a.AppliedProbeProfile?.Mode,
             b.AppliedProbeProfile?.Mode);
        // Compare the explicitly applied source whenever an applied profile is
        // present.  If both contexts are local, the ordinary manual-context
        // comparison below performs the Gmax-only check.
        if (a.AppliedProbeProfile is not null || b.AppliedProbeProfile is not null)
        {
            // When only one side has an applied profile, the other side's Gmax becomes NaN and is
            // recorded as unknown.
            Number("AppliedGradient",
                   a.AppliedProbeProfile?.AppliedGmaxTeslaPerMeter ?? double.NaN,
                   b.AppliedProbeProfile?.AppliedGmaxTeslaPerMeter ?? double.NaN);
            Text("AppliedGradientSource",
                 a.AppliedProbeProfile?.GradientSource,
                 b.AppliedProbeProfile?.GradientSource, required: true);
            Text("AppliedGradientEvidence",
                 a.AppliedProbeProfile?.GradientEvidence,
                 b.AppliedProbeProfile?.GradientEvidence, required: true);
        }
        Text("GradientCalibration", a.GradientCalibrationProfileSha256,
             b.GradientCalibrationProfileSha256);
        // The manual gradient and its evidence matter only when neither side uses a profile or a
        // reference.
        if (a.AppliedProbeProfile is null && b.AppliedProbeProfile is null &&
            !a.UseReference && !b.UseReference)
        {
            Number("Gradient", a.GradientTeslaPerMeter, b.GradientTeslaPerMeter);
            if (string.IsNullOrWhiteSpace(a.GradientCalibrationEvidence) ||
                string.IsNullOrWhiteSpace(b.GradientCalibrationEvidence))
                unknowns.Add("GradientCalibrationEvidence");
        }
        // Reference parameters are compared whenever either side uses a reference, so a one-sided
        // reference also reports these as unknown or different.
        if (a.UseReference || b.UseReference)
        {
            Number("ReferenceDiffusion", a.ReferenceDiffusion, b.ReferenceDiffusion);
            Number("ReferenceSlope", a.ReferenceSlope, b.ReferenceSlope);
            Number("ReferenceGamma", a.ReferenceGamma, b.ReferenceGamma);
            Number("ReferenceDelta", a.ReferenceDeltaMilliseconds,
                   b.ReferenceDeltaMilliseconds);
            Number("ReferenceBigDelta", a.ReferenceBigDeltaMilliseconds,
                   b.ReferenceBigDeltaMilliseconds);
            Number("ReferenceGap", a.ReferenceBppGapMilliseconds,
                   b.ReferenceBppGapMilliseconds);
            Number("ReferenceTemperature", a.ReferenceTemperatureKelvin,
                   b.ReferenceTemperatureKelvin);
            Text("ReferenceSequence", a.ReferenceSequence.ToString(),
                 b.ReferenceSequence.ToString());
            Text("ReferenceShape", a.ReferenceShape.ToString(),
                 b.ReferenceShape.ToString());
            Text("ReferenceSmsqTimingModel", a.ReferenceSmsqTimingModel,
                 b.ReferenceSmsqTimingModel);
        }
        Flag("TemperatureCorrection", a.UseTemperatureCorrection,
             b.UseTemperatureCorrection);
        // Target temperature and viscosity are compared only when at least one side applies
        // temperature correction.
        if (a.UseTemperatureCorrection || b.UseTemperatureCorrection)
        {
            Number("TargetTemperature", a.TargetTemperatureKelvin,
                   b.TargetTemperatureKelvin);
            Flag("CorrectTemperatureViscosity", a.CorrectTemperatureViscosity,
                 b.CorrectTemperatureViscosity);
            Number("TargetViscosity", a.TargetViscosityMilliPascalSeconds,
                   b.TargetViscosityMilliPascalSeconds);
        }
        Flag("InternalStandard", a.UseInternalStandard, b.UseInternalStandard);
        // Any internal standard use requires matching trace, definition, evidence and expected D
        // on both sides.
        if (a.UseInternalStandard || b.UseInternalStandard)
        {
            Text("InternalStandardTrace", a.InternalStandardTraceId,
                 b.InternalStandardTraceId, required: true);
            Text("InternalStandardDefinition",
                 a.InternalStandardDefinitionId, b.InternalStandardDefinitionId,
                 required: true);
            Text("InternalStandardEvidence", a.InternalStandardEvidence,
                 b.InternalStandardEvidence, required: true);
            Number("InternalStandardExpectedD",
                   a.InternalStandardExpectedDiffusion ?? double.NaN,
                   b.InternalStandardExpectedDiffusion ?? double.NaN);
        }
        Number("AspectP", a.AspectP, b.AspectP);
        Number("AspectQ", a.AspectQ, b.AspectQ);
        Number("SolventRadius", a.SolventRadiusAngstrom, b.SolventRadiusAngstrom);
        Text("ViscosityEvidence", a.ViscosityEvidence, b.ViscosityEvidence,
             required: true);
        return new ContextComparison(
            differences.Count == 0 && unknowns.Count == 0,
            differences.Distinct().ToArray(),
            unknowns.Distinct().ToArray());
    }

    /// <summary>
    /// Validates that the primary observation lies inside the matched region and shares its
    /// context. It then collects observations from the same scope that fall in each companion
    /// window. It also pairs current diffusion results with the primary and classifies how the
    /// observed and published multiplicities relate.
    /// </summary>
    public static MultiPeakCandidateEvidence EvaluateCandidate(
        PelbeTor.Core.Storage.PeakMatch match,
        PeakObservation primary,
        IReadOnlyList<PeakObservation> observations,
        double? padding = null)
    {
        ArgumentNullException.ThrowIfNull(match);
        ArgumentNullException.ThrowIfNull(primary);
        ArgumentNullException.ThrowIfNull(observations);
        // An explicit padding overrides each region's own search padding. The extra 1e-12 keeps
        // boundary values inside the window despite rounding.
        bool InWindow(StructuralRegion r, double ppm) =>
            ppm >= r.MinPpm - (padding ?? r.SearchPaddingPpm) - 1e-12 &&
            ppm <= r.MaxPpm + (padding ?? r.SearchPaddingPpm) + 1e-12;
        // The override must be finite and lie in [0, 0.2] ppm. InWindow is called only after this
        // check.
        if (padding is { } pad && (!double.IsFinite(pad) || pad < 0 || pad > 0.2))
            throw new ArgumentException("Margen operativo fuera de rango.");
        if (primary.Tracking is null || !double.IsFinite(primary.Tracking.Ppm) ||
            !InWindow(match.Region, primary.Tracking.Ppm) ||
            !match.Region.RuntimeCandidate || match.Region.SourceConflict ||
            PelbeTor.Core.Storage.PeakMatching.NormalizeNucleus(primary.Nucleus) !=
                PelbeTor.Core.Storage.PeakMatching.NormalizeNucleus(
                    match.Region.Nucleus) ||
            PelbeTor.Core.Storage.PeakMatching.NormalizeSolvent(primary.Solvent) !=
                PelbeTor.Core.Storage.PeakMatching.NormalizeSolvent(
                    match.Region.Solvent))
            throw new ArgumentException(
                "La candidata requiere un máximo original compatible de la resonancia primaria y su contexto.");
        // Eligible observations share the primary's scope key and the region's normalized nucleus
        // and solvent, and have a finite tracked ppm.
        var eligible = observations.Where(o =>
            o.ScopeKey == primary.ScopeKey &&
            o.Tracking is not null && double.IsFinite(o.Tracking.Ppm) &&
            PelbeTor.Core.Storage.PeakMatching.NormalizeNucleus(o.Nucleus) ==
                PelbeTor.Core.Storage.PeakMatching.NormalizeNucleus(
                    match.Region.Nucleus) &&
            PelbeTor.Core.Storage.PeakMatching.NormalizeSolvent(o.Solvent) ==
                PelbeTor.Core.Storage.PeakMatching.NormalizeSolvent(
                    match.Region.Solvent)).ToArray();
        // Regions with identical bounds form one window. The padding reported for a window is the
        // override or else its first region's padding.
        var companions = match.CompanionRegions
            .GroupBy(r => (r.MinPpm, r.MaxPpm))
            .Select(window =>
            {
                var first = window.First();
                // An observation counts once per window, deduplicated by spectrum name and sample
                // index. It counts if it falls inside any region of the group.
                var distinct = eligible.Where(o => window.Any(
                    r => InWindow(r, o.Tracking!.Ppm)))
                    .DistinctBy(o => (o.Tracking!.SpectrumName,
                                      o.Tracking.SampleIndex)).ToArray();
                return new CompanionEvidence(
                    first.MinPpm, first.MaxPpm,
                    padding ?? first.SearchPaddingPpm,
                    string.Join(" / ", window.Select(r => r.PublishedMultiplicity)
                        .Where(m => !string.IsNullOrWhiteSpace(m)).Distinct()),
                    distinct);
            }).ToArray();
        var pairs = new List<PeakDiffusionEvidence>();
        // Pairs are built only when the primary has a current, finite, positive D and settings.
        if (primary.CalculationCurrent && primary.Diffusion?.Diffusion is double d0 &&
            d0 > 0 && double.IsFinite(d0) && primary.Settings is not null)
        {
            // Companion observations are deduplicated by Id across windows, and the primary itself
            // is skipped. Each pair records |D0 − D|/D0, so D0 = 1e-9 and D = 1.1e-9 give 0.1.
            foreach (var other in companions.SelectMany(c => c.Observations)
                .DistinctBy(o => o.Id).Where(o => o.Id != primary.Id &&
                    o.CalculationCurrent && o.Diffusion?.Diffusion is > 0 &&
                    double.IsFinite(o.Diffusion.Diffusion) &&
                    o.Settings is not null))
            {
                var comparison = CompareContexts(
                    primary.Settings, other.Settings!, primary.Nucleus,
                    primary.Solvent, other.Nucleus, other.Solvent);
                pairs.Add(new PeakDiffusionEvidence(
                    primary.Id, other.Id, d0, other.Diffusion!.Diffusion,
                    Math.Abs(d0 - other.Diffusion.Diffusion) / d0, comparison));
            }
        }
        string existing = primary.ObservedMultiplicity.Trim();
        string published = match.Region.PublishedMultiplicity?.Trim() ?? "";
        // Checked in order: missing observed label or evidence, then missing published label, then
        // case-insensitive agreement of the two labels.
        string labelRelation =
            existing.Length == 0 || string.IsNullOrWhiteSpace(primary.MultiplicityEvidence)
                ? "ObservedNotDocumented"
                : published.Length == 0 ? "PublishedNotDocumented"
                : string.Equals(existing, published, StringComparison.OrdinalIgnoreCase)
                    ? "LabelsAgree" : "LabelsDifferReview";
        // ObservedWindowCount counts the companion windows holding at least one observation, not
        // the observations themselves.
        return new MultiPeakCandidateEvidence
        {
            Match = match,
            Companions = companions,
            DiffusionPairs = pairs,
            ObservedWindowCount = companions.Count(c => c.Observations.Count > 0),
            MultiplicityComparison = labelRelation
        };
    }
}
