/*
 * Fits, checks and applies a straight-line calibration between log10 of diffusion coefficient and
 * log10 of molar mass for one molecular family. FreezePartition first hashes the sample-to-role
 * assignment. Fit then rechecks request and partition, takes the training rows of the 2N×2N log
 * covariance, searches the slope on a log-spaced grid refined by golden-section steps, and derives
 * intercept, latent masses, coefficient covariance, an effective domain and reserved-sample
 * errors. Every profile Fit returns has passed Validate, which recomputes each derived field from
 * the stored input and rejects mismatches. ValidateApplication, Estimate and
 * CoefficientUncertaintyBudget all run Validate before mapping D to mass or exposing coefficient
 * uncertainties.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelbeTor.Core;

/// <summary>
/// Fits a versioned log10(D)-log10(M) profile only on frozen training preparations.  Observation noise is
/// fixed before fitting and is used by a conditional functional Gaussian errors-in-variables likelihood.
/// The mass is log-normally transformed; D uncertainty is first-order and never inferred from validation.
/// </summary>
public static class FamilyCalibrationProfiles
{
    /// <summary>
    /// Converts a diffusion coefficient to units of 1e-9 m2/s, written D9 throughout. Unit strings
    /// must match exactly, so "M2/s" is rejected. For example, 2e-10 in "m2/s" becomes 0.2, and
    /// 3e-6 in "cm2/s" becomes 0.3.
    /// </summary>
    public static double ToD9(double value, string unit) => PositiveConverted(value,
        unit switch { "1e-9 m2/s" => 1, "m2/s" => 1e9, "cm2/s" => 1e5,
            _ => throw new ArgumentException("Supported diffusion units: 1e-9 m2/s, m2/s, cm2/s.") });
    /// <summary>
    /// Converts a molar mass to daltons, treating g/mol like Da and kg/mol like kDa. For example,
    /// 12.5 kDa becomes 12500.
    /// </summary>
    public static double ToMassDa(double value, string unit) => PositiveConverted(value,
        unit switch { "Da" or "g/mol" => 1, "kDa" or "kg/mol" => 1e3,
            _ => throw new ArgumentException("Supported molar-mass units: Da, g/mol, kDa, kg/mol.") });
    /// <summary>
    /// Checks both the raw value and the product, so an overflow such as 1e300 m2/s times 1e9
    /// becoming infinity is rejected. An underflow to zero is rejected the same way.
    /// </summary>
    private static double PositiveConverted(double value, double factor)
    {
        double converted = value * factor;
        if (!double.IsFinite(value) || value <= 0 || !double.IsFinite(converted) || converted <= 0)
            throw new ArgumentException("Finite positive diffusion and molar mass required.");
        return converted;
    }

    /// <summary>
    /// Returns a finalized profile even when fitting is blocked by an incomplete measurement model
    /// or by a singular residual covariance; those outcomes are recorded in status fields rather
    /// than thrown. An invalid request, a partition that does not match this request, or
    /// cancellation still throws.
    /// </summary>
    public static FamilyCalibrationProfile Fit(FamilyCalibrationRequest request,
        FamilyCalibrationPartition frozenPartition, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(request); ArgumentNullException.ThrowIfNull(frozenPartition);
        FamilyCalibrationRequest input = request.Snapshot();
        // The JSON round trip builds a separate object graph, so later edits to the caller's
        // partition object cannot change the stored profile or invalidate its hash.
        FamilyCalibrationPartition frozen = JsonSerializer.Deserialize<FamilyCalibrationPartition>(
            JsonSerializer.Serialize(frozenPartition))!;
        // Validation must come before any indexing. ValidatePartition compares the assignment hash
        // against entries rebuilt from this request, so the partition must have been frozen from
        // the same ids, preparations, lots, roles and partition evidence.
        ValidateRequest(input); ValidatePartition(input, frozen);
        // Holds each training sample's position in the full sample array. These positions select
        // covariance rows and columns; training keeps the same order, so index i in both refers to
        // the same sample.
        int[] ids = input.Samples.Select((s, i) => (s, i)).Where(t => t.s.Role == "training").Select(t => t.i).ToArray();
        FamilyCalibrationMeasurement[] training = ids.Select(i => input.Samples[i]).ToArray();
        // A nonempty list blocks fitting. The profile is still returned, with no coefficients, so
        // the gaps stay visible.
        string[] missing = MissingMeasurementModel(input, training);
        List<string> limitations = new()
        {
            "Conditional functional Gaussian errors-in-variables fit in logarithms; native standard uncertainties propagated by u(log10 z)=u(z)/(z ln10). Covariance must document all shared errors.",
            "Measurement covariance fixed before fitting; training uses only its own block, never reserved observations or covariance cross-blocks to tune coefficients.",
            "Parameter covariance is local Fisher/Gauss-Newton at adjusted latent masses, conditioned on the declared measurement model; not scaled by observed residuals or validation RMSE.",
            "Bounded deterministic slope search; numerical convergence does not prove global optimization, chemical identifiability or experimental validity.",
            "Validation/external errors are descriptive, not individual uncertainty. Outside-domain points remain present but are not extrapolated.",
            "Linear-family profiles do not establish absolute masses for stars/brushes. Unknown model bias remains unknown; architecture-specific evidence is preserved, not automatically certified.",
            "No change to TBO, historical PS/PPG or KK2 TTMS×temperature rules. Input D must already be in the declared corrected state; this profile never applies correction factors.",
            "Methods: NIST ODR https://www.itl.nist.gov/div898/software/dataplot/refman1/auxillar/orthdist.htm ; York et al. (2004), doi:10.1119/1.1632486. Implementation is our full-correlated functional EIV adaptation."
        };
        // Fields are filled in stages through `with` copies. ExperimentalValidation starts as
        // "synthetic-only" or "not-evaluated"; EvaluateReserved replaces it only when a fit
        // completes.
        FamilyCalibrationProfile result = new()
        {
            Input = input, Partition = frozen, InputHash = ScientificReliability.Hash(input),
            EngineFingerprint = ScientificCheckpoint.EngineFingerprint,
            TrainingIds = training.Select(static s => s.Id).ToArray(), Missing = missing, Limitations = limitations.ToArray(),
            ExperimentalValidation = input.Metadata.Origin == "synthetic" ? "synthetic-only" : "not-evaluated",
            ExecutionStatus = missing.Length == 0 ? "running" : "blocked-unknown-measurement-model"
        };
        // Hashes the profile with IntegrityHash blanked, the same form Validate recomputes, and
        // then runs the profile's own Validate. A profile that fails its checks is thrown here and
        // never returned.
        FamilyCalibrationProfile finalize(FamilyCalibrationProfile value)
        {
            cancellationToken.ThrowIfCancellationRequested();
            FamilyCalibrationProfile hashed = value with { IntegrityHash = ScientificReliability.Hash(value with { IntegrityHash = "" }) };
            hashed.Validate();
            return hashed;
        }
        // Blocked profiles keep null coefficients. Validate's null-slope branch expects exactly
        // this shape.
        if (missing.Length != 0) return finalize(result);
        int n=training.Length; int total=input.Samples.Length;
        // The covariance stores all log10 masses first and all log10 D values second. Sample k's
        // mass is at row k and its D is at row k+total.
        var covariance = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfRowArrays(input.LogObservationCovariance!);
        // Copies only the training-by-training entries. For example, with total=6 and
        // ids=[0,2,3,5], xx uses rows and columns {0,2,3,5}, yy uses {6,8,9,11}, and xy pairs the
        // two sets. Rows of reserved samples are never read, so they cannot influence the
        // coefficients.
        MathNet.Numerics.LinearAlgebra.Matrix<double> xx = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n,n,
            (i,j)=>covariance[ids[i],ids[j]]);
        MathNet.Numerics.LinearAlgebra.Matrix<double> yy = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n,n,
            (i,j)=>covariance[ids[i]+total,ids[j]+total]);
        MathNet.Numerics.LinearAlgebra.Matrix<double> xy = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n,n,
            (i,j)=>covariance[ids[i],ids[j]+total]);
        // Both axes are converted to canonical units before taking log10. The coefficients
        // therefore always refer to D9 and daltons, whatever units the request declares.
        MathNet.Numerics.LinearAlgebra.Vector<double> x = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(n,
            i=>Math.Log10(ToMassDa(training[i].Mass, input.Metadata.MassUnit)));
        MathNet.Numerics.LinearAlgebra.Vector<double> y = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(n,
            i=>Math.Log10(ToD9(training[i].D, input.Metadata.DiffusionUnit)));
        MathNet.Numerics.LinearAlgebra.Vector<double> ones = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(n,1);
        // A log10 mass span below 1e-6 (about 2.3e-6 relative) cannot resolve a slope.
        // ValidateRequest already requires four distinct masses; this catches masses that differ
        // only in far digits.
        if (x.Maximum()-x.Minimum()<1e-6)
            return finalize(result with { ExecutionStatus="completed", ConvergenceStatus="not-run-unresolvable-span",
                Identifiability="unresolvable-mass-span" });
        try
        {
            FamilyCalibrationFitOptions options = input.Options;
            // Searches over ln(-slope) because ValidateRequest guarantees MinimumSlope <
            // MaximumSlope < 0. For bounds -1 and -0.3, lowerLog = ln 0.3 ≈ -1.204 maps to the
            // shallower bound and upperLog = 0 to the steeper one.
            double lowerLog = Math.Log(-options.MaximumSlope), upperLog = Math.Log(-options.MinimumSlope);
            // Uses 65 evenly spaced points, which gives 64 intervals. With the bounds above, each
            // step is about 0.0188 in ln|slope|.
            double[] grid = Enumerable.Range(0,65).Select(i=>lowerLog+(upperLog-lowerLog)*i/64).ToArray();
            FitValue[] evaluations = grid.Select(v=>EvaluateTrainingSlope(xx,yy,xy,x,y,ones,-Math.Exp(v), cancellationToken)).ToArray();
            // On ties, MinBy keeps the first minimum, which is the shallowest slope.
            int bestIndex = Enumerable.Range(0,65).MinBy(i=>evaluations[i].Objective);
            bool boundaryClassified = bestIndex==0 || bestIndex==64;
            FitValue best = evaluations[bestIndex]; int iterations=0; bool converged=false;
            // Brackets the best grid point by its neighbours, clamped to the grid. The refined
            // slope can never leave the declared bounds.
            double lower=grid[Math.Max(0,bestIndex-1)], upper=grid[Math.Min(64,bestIndex+1)];
            const double invPhi=0.6180339887498949;
            // Golden-section interior points. Each iteration keeps one old point and evaluates one
            // new one, shrinking the bracket by 0.618 while reusing an objective value.
            double c=upper-invPhi*(upper-lower), d=lower+invPhi*(upper-lower);
            FitValue fc=EvaluateTrainingSlope(xx,yy,xy,x,y,ones,-Math.Exp(c), cancellationToken), fd=EvaluateTrainingSlope(xx,yy,xy,x,y,ones,-Math.Exp(d), cancellationToken);
            for (;iterations<options.MaximumIterations;iterations++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Tolerance is measured in ln|slope|, so it acts roughly as a relative tolerance
                // on the slope. The factor Math.Max(1, …) turns it absolute when both ends are
                // near zero, that is, for slopes near -1.
                if (upper-lower <= options.RelativeTolerance*Math.Max(1,Math.Max(Math.Abs(lower),Math.Abs(upper)))) { converged=true; break; }
                // Keeps the side holding the smaller objective. The points are reassigned in this
                // exact order so that each retained point stays at its golden-ratio position in
                // the new bracket.
                if (fc.Objective<fd.Objective)
                {
                    upper=d; d=c; fd=fc; c=upper-invPhi*(upper-lower); fc=EvaluateTrainingSlope(xx,yy,xy,x,y,ones,-Math.Exp(c), cancellationToken);
                }
                else
                {
                    lower=c; c=d; fc=fd; d=lower+invPhi*(upper-lower); fd=EvaluateTrainingSlope(xx,yy,xy,x,y,ones,-Math.Exp(d), cancellationToken);
                }
            }
            // The final interior points and the bracket midpoint may beat the grid minimum. A
            // candidate replaces the grid result only when its objective is strictly smaller, so
            // the returned point never has a larger objective than the grid best.
            foreach (FitValue candidate in new[] { fc, fd, EvaluateTrainingSlope(xx, yy, xy, x, y, ones, -Math.Exp((lower + upper) / 2), cancellationToken) })
                if (candidate.Objective < best.Objective) best = candidate;
            double slope=best.Slope, intercept=best.Intercept;
            // A result counts as bound-constrained only if the grid minimum sat at an end and the
            // refined slope is within 1e-6 relative of that bound. An end minimum that moved
            // inward during refinement is not flagged.
            boundaryClassified = boundaryClassified && (Math.Abs(slope-options.MinimumSlope)<1e-6*Math.Abs(slope) ||
                Math.Abs(slope-options.MaximumSlope)<1e-6*Math.Abs(slope));
            (bool identifiable, double[][]? parameterCovariance) = CoefficientInformation(best);
            // The objective is a generalized chi-square with n-2 degrees of freedom, one each for
            // slope and intercept. The four-preparation rule keeps n at 4 or more, so degrees ≥ 2.
            // A p-value below 0.01 marks the declared noise as incompatible.
            int degrees = n-2; double compatibility = Math.Clamp(1-MathNet.Numerics.Distributions.ChiSquared.CDF(degrees,best.Objective),0,1);
            string noise = compatibility<0.01 ? "incompatible-declared-noise" : "compatible-declared-log-noise";
            // The effective mass support is the intersection of the declared domain and the span
            // of the training masses. The fit is never applied outside the masses it saw.
            double minMass=ToMassDa(input.Domain.MinimumMass,input.Metadata.MassUnit), maxMass=ToMassDa(input.Domain.MaximumMass,input.Metadata.MassUnit);
            double effMinMass=Math.Max(minMass,training.Min(s=>ToMassDa(s.Mass,input.Metadata.MassUnit)));
            double effMaxMass=Math.Min(maxMass,training.Max(s=>ToMassDa(s.Mass,input.Metadata.MassUnit)));
            // With a negative slope, the heaviest mass gives the smallest D. For example, slope
            // -0.5, intercept 3 and masses 1e4 to 1e6 Da give D9 = 10 at 1e4 and D9 = 1 at 1e6. D
            // support is then capped to [1, 10], further intersected with declared and training D.
            double maxMassD9=Math.Pow(10,slope*Math.Log10(effMaxMass)+intercept), minMassD9=Math.Pow(10,slope*Math.Log10(effMinMass)+intercept);
            double effMinD9=Math.Max(ToD9(input.Domain.MinimumD,input.Metadata.DiffusionUnit),Math.Max(training.Min(s=>ToD9(s.D,input.Metadata.DiffusionUnit)),maxMassD9));
            double effMaxD9=Math.Min(ToD9(input.Domain.MaximumD,input.Metadata.DiffusionUnit),Math.Min(training.Max(s=>ToD9(s.D,input.Metadata.DiffusionUnit)),minMassD9));
            // If the line and the D/M boxes do not overlap, the profile is still stored but
            // flagged for review. Every reserved point then becomes outside-domain.
            bool emptyDomain = !double.IsFinite(effMinD9) || !double.IsFinite(effMaxD9) || effMaxD9<=effMinD9;
            if (emptyDomain)
                result = result with { Missing = ["nonempty intersection of declared/training D/M domain"] };
            double diffusionUnit=ToD9(1,input.Metadata.DiffusionUnit), massUnit=ToMassDa(1,input.Metadata.MassUnit);
            // Re-expresses the canonical intercept in the user's units: b_user = b + a·log10(fM) −
            // log10(fD), where f is the factor to D9 or Da. For kDa and m2/s with a=-0.5 and b=3,
            // this gives 3 − 1.5 − 9 = −7.5.
            double inverseIntercept=intercept+slope*Math.Log10(massUnit)-Math.Log10(diffusionUnit);
            // Round-trip, invariant-culture formatting. Validate rebuilds both equation strings
            // with the same formatter and requires exact string equality.
            static string R(double v) => v.ToString("R",CultureInfo.InvariantCulture);
            result = result with {
                Slope=slope, Intercept=intercept,
                Equation=$"log10(D[{input.Metadata.DiffusionUnit}]) = {R(slope)} * log10(M[{input.Metadata.MassUnit}]) + {R(inverseIntercept)}",
                CanonicalEquation="log10(D[1e-9 m2/s]) = "+R(slope)+" * log10(M[Da]) + "+R(intercept),
                ParameterCovariance=parameterCovariance,
                ParameterCovarianceStatus=parameterCovariance is null? "unknown-unresolvable" : "conditional-local-fisher-known-log-covariance",
                MinimumD9=effMinD9, MaximumD9=effMaxD9, MinimumMassDa=effMinMass, MaximumMassDa=effMaxMass,
                ExecutionStatus="completed", ConvergenceStatus=converged ? boundaryClassified?"bound-constrained-requires-review":"converged" : "iteration-limit-requires-review",
                NoiseCompatibility=noise, Identifiability=identifiable?"locally-resolvable":"unresolvable-parameter-information",
                RequiresReview=!converged || boundaryClassified || !identifiable || emptyDomain || compatibility<0.01,
                Objective=best.Objective, DegreesOfFreedom=degrees, CompatibilityPValue=compatibility, Iterations=iterations,
                AdjustedLogMass=best.AdjustedX.ToArray()
            };
            // Reserved samples are judged against the effective support computed above, not the
            // raw declared domain.
            var reserved = EvaluateReserved(input, ids, slope, intercept, effMinD9, effMaxD9, effMinMass, effMaxMass,
                emptyDomain, cancellationToken);
            result = result with { ValidationPoints=reserved.Points, Validation=reserved.Summaries, ExperimentalValidation=reserved.Label };
            return finalize(result);
        }
        catch (InvalidOperationException exception)
        {
            // Reached when EvaluateTrainingSlope finds a singular residual covariance or a
            // nonfinite objective at any slope. Coefficients stay null, and the message becomes
            // the only Missing entry.
            return finalize(result with { ExecutionStatus="completed-requires-review", ConvergenceStatus="not-converged",
                Missing=[exception.Message], RequiresReview=true });
        }
    }

    /// <summary>
    /// For a fixed slope a, the residual r = y − a·x − b combines both error sources, so its
    /// covariance is Syy + a²Sxx − a(Sxy + Sxyᵀ). The routine profiles out the intercept by
    /// generalized least squares and returns the Mahalanobis objective, the residual covariance and
    /// the adjusted latent log masses.
    /// </summary>
    private static FitValue EvaluateTrainingSlope(MathNet.Numerics.LinearAlgebra.Matrix<double> xx,
        MathNet.Numerics.LinearAlgebra.Matrix<double> yy, MathNet.Numerics.LinearAlgebra.Matrix<double> xy,
        MathNet.Numerics.LinearAlgebra.Vector<double> x, MathNet.Numerics.LinearAlgebra.Vector<double> y,
        MathNet.Numerics.LinearAlgebra.Vector<double> ones, double slope, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Residual covariance for this slope. It changes with a, which is why each trial slope
        // needs a new factorization.
        MathNet.Numerics.LinearAlgebra.Matrix<double> sigma = yy + slope*slope*xx - slope*(xy + xy.Transpose());
        MathNet.Numerics.LinearAlgebra.Factorization.Cholesky<double> cholesky;
        // A failed Cholesky factorization is reported as InvalidOperationException. Fit then
        // records the failure instead of adding jitter or switching to ordinary least squares.
        try { cholesky = sigma.Cholesky(); }
        catch (ArgumentException) { throw new InvalidOperationException("Residual covariance is singular; no pseudo-noise/jitter or OLS fallback."); }
        MathNet.Numerics.LinearAlgebra.Vector<double> projectedResponse = y - slope*x;
        MathNet.Numerics.LinearAlgebra.Vector<double> inverseOnes = cholesky.Solve(ones);
        // GLS intercept: b = 1ᵀΣ⁻¹(y − a·x) / 1ᵀΣ⁻¹1. With a diagonal Σ this reduces to a
        // precision-weighted mean of y − a·x.
        double intercept = ones.DotProduct(cholesky.Solve(projectedResponse))/ones.DotProduct(inverseOnes);
        MathNet.Numerics.LinearAlgebra.Vector<double> error = projectedResponse - intercept*ones;
        MathNet.Numerics.LinearAlgebra.Vector<double> weightedError = cholesky.Solve(error);
        // The objective eᵀΣ⁻¹e is what the slope search minimizes and what the chi-square test
        // reads.
        double objective = error.DotProduct(weightedError);
        // Round-off can leave a tiny negative value; anything down to -1e-8 is tolerated and
        // clamped to zero on return.
        if (!double.IsFinite(objective) || objective < -1e-8 || !double.IsFinite(intercept)) throw new InvalidOperationException("Nonfinite functional EIV objective.");
        // Adjusted log masses subtract from x the part of each observation error predicted by the
        // residual, since Cov(δx, r) = Sxy − a·Sxx. These latent masses become the design points
        // for CoefficientInformation.
        return new FitValue(slope,intercept,Math.Max(0,objective),sigma,x+(slope*xx-xy)*weightedError);
    }

    /// <summary>
    /// Builds the 2×2 Fisher information of (slope, intercept) at the fitted latent masses. Returns
    /// null covariance when that information is numerically rank-deficient.
    /// </summary>
    private static (bool Identifiable,double[][]? Covariance) CoefficientInformation(FitValue best)
    {
        var cholesky = best.ResidualCovariance.Cholesky();
        // Centering the design column separates slope from intercept and keeps the information
        // matrix well conditioned. The intercept is re-expressed at log10 M = 0 afterwards.
        double center = best.AdjustedX.Average();
        var basis = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(best.AdjustedX.Count,2,
            (i,j)=>j==0 ? best.AdjustedX[i]-center : 1);
        // Information = BᵀΣ⁻¹B, with B = [ξ − mean, 1] and Σ the residual covariance at the best
        // slope.
        var information = basis.TransposeThisAndMultiply(cholesky.Solve(basis));
        var svd = information.Svd(true);
        // Identifiable only if the second singular value exceeds 1e-12 times the first. The
        // negated comparison also rejects NaN.
        if (svd.S.Count!=2 || !(svd.S[1]>svd.S[0]*1e-12)) return (false,null);
        // Maps (slope, centered intercept) to (slope, intercept at zero) through b = b_c −
        // a·center. With center 4, Var(b) = Var(b_c) + 16·Var(a) − 8·Cov(a, b_c).
        var jacobian = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(new double[,]{{1,0},{-center,1}});
        return (true,(jacobian*information.Inverse()*jacobian.Transpose()).ToRowArrays());
    }

    /// <summary>
    /// Reproduces the training result at the stored slope without searching again, and rejects a
    /// profile whose stored intercept, objective, latent masses, identifiability or coefficient
    /// covariance do not follow from the frozen covariance block.
    /// </summary>
    private static void ValidateTrainingReadout(FamilyCalibrationProfile profile, int[] ids)
    {
        FamilyCalibrationRequest input=profile.Input; int n=ids.Length,total=input.Samples.Length;
        double[][] rows=input.LogObservationCovariance!;
        var xx=MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n,n,(i,j)=>rows[ids[i]][ids[j]]);
        var yy=MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n,n,(i,j)=>rows[ids[i]+total][ids[j]+total]);
        var xy=MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n,n,(i,j)=>rows[ids[i]][ids[j]+total]);
        var x=MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(n,i=>Math.Log10(ToMassDa(input.Samples[ids[i]].Mass,input.Metadata.MassUnit)));
        var y=MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(n,i=>Math.Log10(ToD9(input.Samples[ids[i]].D,input.Metadata.DiffusionUnit)));
        try
        {
            // The optional cancellation token is omitted, so verification runs to completion.
            FitValue value=EvaluateTrainingSlope(xx,yy,xy,x,y,
                MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(n,1),profile.Slope!.Value);
            // Uses Same, so values must agree within 1e-10 relative (absolute near zero). The
            // Where lambda indexes value.AdjustedX by the stored position; Validate has already
            // checked both arrays have the training length.
            if (!Same(profile.Intercept!.Value,value.Intercept) || !Same(profile.Objective!.Value,value.Objective) ||
                profile.AdjustedLogMass.Where((v,i)=>!Same(v,value.AdjustedX[i])).Any())
                throw new InvalidDataException("Stored EIV objective, intercept or latent masses do not reproduce the frozen training operator at the saved slope; no refit performed.");
            (bool identifiable,double[][]? covariance)=CoefficientInformation(value);
            // Covariance presence and the identifiability label must both agree with a fresh
            // CoefficientInformation result.
            if (identifiable!=(profile.ParameterCovariance is not null) ||
                identifiable!=(profile.Identifiability=="locally-resolvable"))
                throw new InvalidDataException("Stored EIV identifiability/covariance differs from conditional training information.");
            if (covariance is not null)
            {
                for (int i=0;i<2;i++)
                {
                    for (int j=0;j<2;j++)
                    {
                        // Variances are compared relative to their own size. Covariances are
                        // compared relative to the product of standard deviations, so a near-zero
                        // correlation is not held to an impossibly tight absolute bound.
                        double scale=i==j ? Math.Abs(covariance[i][i]) : Math.Sqrt(covariance[i][i])*Math.Sqrt(covariance[j][j]);
                        if (Math.Abs(covariance[i][j]-profile.ParameterCovariance![i][j])>Math.Max(1e-300,1e-8*scale))
                            throw new InvalidDataException("Stored EIV coefficient covariance does not reproduce conditional Fisher information from the frozen training block; no refit performed.");
                    }
                }
            }
        }
        catch (InvalidOperationException e) { throw new InvalidDataException("Stored EIV training readout cannot be verified without inventing noise or a different solver.", e); }
    }

    /// <summary>
    /// Holds everything one slope evaluation yields. ResidualCovariance and AdjustedX feed
    /// CoefficientInformation.
    /// </summary>
    private sealed record FitValue(double Slope,double Intercept,double Objective,
        MathNet.Numerics.LinearAlgebra.Matrix<double> ResidualCovariance,
        MathNet.Numerics.LinearAlgebra.Vector<double> AdjustedX);

    /// <summary>
    /// Lists every gap that blocks a fit: no covariance, unreviewed covariance, or any training
    /// sample lacking uncertainty, evidence, or with relative uncertainty above 20%. Validate
    /// reruns this list so a fitted profile cannot carry an incomplete model.
    /// </summary>
    private static string[] MissingMeasurementModel(FamilyCalibrationRequest input,
        FamilyCalibrationMeasurement[] training)
    {
        List<string> missing = new();
        if (input.LogObservationCovariance is null) missing.Add("full covariance [logM, logD]");
        if (!input.CovarianceReviewed || string.IsNullOrWhiteSpace(input.CovarianceEvidence))
            missing.Add("reviewed covariance and evidence");
        foreach (FamilyCalibrationMeasurement s in training)
        {
            if (s.DStandardUncertainty is null || string.IsNullOrWhiteSpace(s.DEvidence))
                missing.Add(s.Id + ": D uncertainty/evidence");
            if (s.MassStandardUncertainty is null || string.IsNullOrWhiteSpace(s.MassEvidence))
                missing.Add(s.Id + ": reference-mass uncertainty/evidence");
            // A null uncertainty makes the division null and the comparison false, so a missing
            // value is reported only once, by the checks above. For example, u(D)=0.3 with D=1
            // exceeds 0.2 and is blocked.
            if ((s.DStandardUncertainty / s.D) > 0.2 || (s.MassStandardUncertainty / s.Mass) > 0.2)
                missing.Add(s.Id + ": relative uncertainty >20%; first-order log model not approved, use original-coordinate model");
        }
        return missing.ToArray();
    }

    /// <summary>
    /// Predicts mass for every non-training sample, classifies it as inside or outside the
    /// effective support, and summarizes errors for the validation and external roles. Fit and
    /// Validate both call it, and Validate compares the results by hash.
    /// </summary>
    private static (FamilyCalibrationValidationPoint[] Points,FamilyCalibrationValidation[] Summaries,string Label)
        EvaluateReserved(FamilyCalibrationRequest input,int[] trainingIds,double slope,double intercept,
        double minD,double maxD,double minMass,double maxMass,bool emptyDomain,CancellationToken ct = default)
    {
        int total=input.Samples.Length;
        double[][] covariance=input.LogObservationCovariance!;
        List<FamilyCalibrationValidationPoint> points=new();
        foreach ((FamilyCalibrationMeasurement sample,int index) in input.Samples.Select((s,i)=>(s,i)).Where(p=>p.s.Role!="training"))
        {
            ct.ThrowIfCancellationRequested();
            double d9=ToD9(sample.D,input.Metadata.DiffusionUnit), massTruth=ToMassDa(sample.Mass,input.Metadata.MassUnit);
            // Inverts the fitted line. For slope -0.5, intercept 3 and D9=2: (0.30103 − 3)/−0.5 =
            // 5.398, which gives 2.5e5 Da.
            double predictedMass=Math.Pow(10,(Math.Log10(d9)-intercept)/slope);
            // D and predicted mass get 1e-12 relative slack for round-off, while the true mass is
            // compared strictly. Temperature and concentration use raw declared limits, because
            // those are never transformed.
            bool outside=emptyDomain || d9<minD*(1-1e-12) || d9>maxD*(1+1e-12) ||
                massTruth<minMass || massTruth>maxMass || predictedMass<minMass*(1-1e-12) || predictedMass>maxMass*(1+1e-12) ||
                sample.TemperatureK<input.Domain.MinimumTemperatureK || sample.TemperatureK>input.Domain.MaximumTemperatureK ||
                sample.Concentration<input.Domain.MinimumConcentration || sample.Concentration>input.Domain.MaximumConcentration;
            // Flags a reserved point when any of its four covariance blocks with any training
            // sample is nonzero. Its error then is not independent of the fit.
            bool trainingCovariance=trainingIds.Any(i=>covariance[index][i]!=0 || covariance[index][i+total]!=0 ||
                covariance[index+total][i]!=0 || covariance[index+total][i+total]!=0);
            // Outside points keep their measured values but have null predictions and errors.
            // Summaries therefore never average extrapolated values.
            points.Add(new(sample.Id,sample.Role,outside?"outside-domain-not-estimated":"evaluated-reserved",d9,massTruth,outside?null:predictedMass,outside?null:Math.Log10(predictedMass)-Math.Log10(massTruth),outside?null:predictedMass/massTruth-1,trainingCovariance,
                outside?"Retained without extrapolation; domain/conditions mismatch.":trainingCovariance?"Shares measurement errors with training; not independent external validation.":"Independent preparation/lot partition; measurement-model independence remains conditional on reviewed covariance."));
        }
        // Always returns exactly two summaries, validation then external. Validate requires Length
        // == 2. Statistics are RMS, mean and maximum absolute relative error over in-domain points
        // only, and stay null when none exist.
        FamilyCalibrationValidation[] summaries=new[]{"validation","external"}.Select(role =>
        {
            FamilyCalibrationValidationPoint[] all=points.Where(p=>p.Role==role).ToArray();
            FamilyCalibrationValidationPoint[] inside=all.Where(p=>p.InDomain).ToArray();
            return new FamilyCalibrationValidation(role,all.Length,inside.Length,all.Length-inside.Length,
                inside.Length==0?null:Math.Sqrt(inside.Average(static p=>p.ErrorLog10Mass!.Value*p.ErrorLog10Mass.Value)),
                inside.Length==0?null:inside.Average(static p=>p.ErrorLog10Mass!.Value),
                inside.Length==0?null:inside.Max(static p=>Math.Abs(p.RelativeMassError!.Value)),
                all.Length==0?"not-available":inside.Length==0?"outside-domain-only":inside.Any(static p=>p.SharesTrainingErrors)?"reserved-correlated-errors":"reserved-evaluated-conditional");
        }).ToArray();
        // Label precedence: synthetic origin, then any in-domain external point, then any
        // in-domain validation point, otherwise exploratory. One in-domain external point outranks
        // any number of validation points.
        string label=input.Metadata.Origin=="synthetic" ? "synthetic-only" : summaries.First(s=>s.Role=="external").InDomain>0 ? "external-evaluation-not-certification" :
            summaries.First(s=>s.Role=="validation").InDomain>0 ? "reserved-evaluation-no-external-validation" : "exploratory-no-in-domain-validation";
        return (points.ToArray(),summaries,label);
    }

    /// <summary>
    /// Produces the partition Fit requires. Its hash covers id, preparation, lot and role of every
    /// sample plus the partition evidence, in request order, so reordering or reassigning samples
    /// breaks it.
    /// </summary>
    public static FamilyCalibrationPartition FreezePartition(FamilyCalibrationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        FamilyCalibrationRequest input=request.Snapshot();
        ValidateRequest(input);
        FamilyCalibrationPartitionEntry[] entries=Entries(input);
        FamilyCalibrationPartition value=new(){ Entries=entries, Evidence=input.PartitionEvidence };
        // The hash is computed on the entries and evidence placed in the value, so it matches what
        // ValidatePartition later recomputes from the stored partition.
        return value with { AssignmentHash=AssignmentHash(entries,value.Evidence) };
    }

    private static FamilyCalibrationPartitionEntry[] Entries(FamilyCalibrationRequest request) => request.Samples
        .Select(static s=>new FamilyCalibrationPartitionEntry(s.Id,s.PreparationId,s.LotId,s.Role)).ToArray();

    /// <summary>
    /// The fixed schema string is part of the hashed payload, so hashes from a different partition
    /// schema cannot match.
    /// </summary>
    private static string AssignmentHash(FamilyCalibrationPartitionEntry[] entries,string evidence)
        => ScientificReliability.Hash(new { Schema = "pelbetor.family-calibration-partition.v1", Entries = entries, Evidence = evidence });

    /// <summary>
    /// Rejects a partition that is oversized, malformed or dated more than a second in the future.
    /// Its hash must match both its own stored entries and entries rebuilt from the request; the
    /// second comparison ties the partition to this exact request.
    /// </summary>
    private static void ValidatePartition(FamilyCalibrationRequest request,FamilyCalibrationPartition plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Revision must be a 32-digit hexadecimal GUID ("N" format), and CreatedUtc must parse as
        // round-trip date text.
        if (plan.Entries is null || plan.Entries.Length>128 || plan.Entries.Any(static e=>e is null ||
            e.Id is null || e.Id.Length>160 || e.PreparationId is null || e.PreparationId.Length>160 ||
            e.LotId is null || e.LotId.Length>160 || e.Role is null || e.Role.Length>20) ||
            plan.Evidence is null || plan.Evidence.Length>20000 || plan.CreatedUtc is null ||
            plan.CreatedUtc.Length>100 || plan.Schema!="pelbetor.family-calibration-partition.v1" ||
            !Guid.TryParseExact(plan.Revision,"N",out _) ||
            !DateTimeOffset.TryParse(plan.CreatedUtc,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out DateTimeOffset created) ||
            created>DateTimeOffset.UtcNow.AddSeconds(1) || plan.AssignmentHash!=AssignmentHash(plan.Entries,plan.Evidence) ||
            plan.AssignmentHash!=AssignmentHash(Entries(request),request.PartitionEvidence))
            throw new InvalidDataException("Frozen preparation/lot partition is missing, changed or corrupt. Freeze before fitting.");
    }

    /// <summary>
    /// Enforces only sizes, nulls and lengths. Validate calls it before the hash checks, so
    /// oversized stored profiles are rejected before any expensive hashing or matrix work.
    /// </summary>
    public static void ValidateRequestShape(FamilyCalibrationRequest input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // A covariance may be absent, which MissingMeasurementModel reports. If present it must be
        // 2N×2N: for N=5 samples, ten rows of ten values.
        if (input.Metadata is null || input.Domain is null || input.Options is null || input.Samples is null ||
            input.Samples.Length is < 4 or > 128 || input.Samples.Any(static s=>s is null) ||
            input.Metadata.References is null || input.Metadata.References.Length>64 ||
            input.Metadata.References.Any(static s=>s is null || s.Length>4000) ||
            (input.LogObservationCovariance is not null && (input.LogObservationCovariance.Length!=2*input.Samples.Length ||
            input.LogObservationCovariance.Any(r=>r is null || r.Length!=2*input.Samples.Length))))
            throw new ArgumentException("Bounded calibration request: 4–128 measurements, ≤64 references and a matching 2N covariance required.");
        FamilyCalibrationMetadata m=input.Metadata;
        // Puts every free-text field, including per-sample fields, under one 20,000-character
        // limit. A null text field is rejected here even where later rules would allow it to be
        // blank.
        if (new[] { input.Schema,m.Family,m.Architecture,m.Solvent,m.Signal,m.Instrument,m.Protocol,m.DiffusionUnit,
                m.MassUnit,m.ConcentrationUnit,m.MassReferenceKind,m.MassReferenceMethod,m.Provenance,m.Origin,
                m.EquationModel,m.ArchitectureSpecificEvidence,input.Domain.Evidence,input.CovarianceEvidence,
                input.PartitionEvidence,input.MeasurementModel }.Concat(input.Samples.SelectMany(static s=>
                new[] { s.Id,s.PreparationId,s.LotId,s.Role,s.DEvidence,s.MassEvidence,s.Provenance })).Any(static s=>s is null || s.Length>20000))
            throw new ArgumentException("Calibration text/provenance fields are bounded to 20,000 characters.");
        if (input.Samples.Any(static s=>s.Id.Length>160 || s.PreparationId.Length>160 || s.LotId.Length>160))
            throw new ArgumentException("Measurement/preparation/lot identifiers are bounded to 160 characters.");
    }
    /// <summary>
    /// Semantic checks for fitting. Shape is checked first, so the repeated null and count tests
    /// here cannot meet an oversized or null array.
    /// </summary>
    private static void ValidateRequest(FamilyCalibrationRequest input)
    {
        ValidateRequestShape(input);
        if (input.Schema!="pelbetor.family-calibration-request.v1" || input.Metadata is null || input.Domain is null || input.Options is null || input.Samples is null ||
            input.Samples.Length is < 4 or > 128 ||
            input.Samples.Any(static s=>s is null) || string.IsNullOrWhiteSpace(input.PartitionEvidence))
            throw new ArgumentException("Versioned request, 4–128 measurements and prior partition evidence required.");
        FamilyCalibrationMetadata m=input.Metadata; FamilyCalibrationDomain d=input.Domain; FamilyCalibrationFitOptions o=input.Options;
        if (new[]{m.Family,m.Architecture,m.Solvent,m.Signal,m.Instrument,m.Protocol,m.MassReferenceKind,m.MassReferenceMethod,m.Provenance,m.ConcentrationUnit}
                .Any(string.IsNullOrWhiteSpace) || m.Origin is not ("experimental" or "synthetic" or "historical") ||
            m.EquationModel!="log10(D)=a*log10(M)+b" || m.References is null || m.References.Any(string.IsNullOrWhiteSpace) ||
            m.MassReferenceKind is not ("Mn" or "Mw" or "modal" or "nominal" or "monodisperse"))
            throw new ArgumentException("Family, architecture, solvent, signal, instrument, protocol, reference-mass kind/method and provenance required.");
        // The conversion results are discarded; the calls only throw on an unsupported unit
        // string.
        _=ToD9(1,m.DiffusionUnit); _=ToMassDa(1,m.MassUnit);
        if (!double.IsFinite(d.MinimumD)||d.MinimumD<=0||!double.IsFinite(d.MaximumD)||d.MaximumD<=d.MinimumD||
            !double.IsFinite(d.MinimumMass)||d.MinimumMass<=0||!double.IsFinite(d.MaximumMass)||d.MaximumMass<=d.MinimumMass||
            !double.IsFinite(d.MinimumTemperatureK)||d.MinimumTemperatureK<=0||!double.IsFinite(d.MaximumTemperatureK)||d.MaximumTemperatureK<d.MinimumTemperatureK||
            !double.IsFinite(d.MinimumConcentration)||d.MinimumConcentration<0||!double.IsFinite(d.MaximumConcentration)||d.MaximumConcentration<d.MinimumConcentration||
            string.IsNullOrWhiteSpace(d.Evidence))
            throw new ArgumentException("Documented finite D, mass, temperature and concentration domain required.");
        // Converting the declared maxima also catches a domain that would overflow once scaled
        // into canonical units.
        _=ToD9(d.MaximumD,m.DiffusionUnit); _=ToMassDa(d.MaximumMass,m.MassUnit);
        // Slopes must lie in [-100, -1e-8) with MinimumSlope below MaximumSlope. This keeps
        // ln(-slope) in Fit finite, and keeps the mass inversion away from dividing by a zero
        // slope.
        if (!double.IsFinite(o.MinimumSlope)||!double.IsFinite(o.MaximumSlope)||o.MinimumSlope>=o.MaximumSlope||o.MinimumSlope<-100||o.MaximumSlope>=-1e-8||
            o.MaximumIterations is < 1 or > 2000 || !double.IsFinite(o.RelativeTolerance)|| o.RelativeTolerance<1e-14||o.RelativeTolerance>1e-3 ||
            input.MeasurementModel!="gaussian-log-first-order")
            throw new ArgumentException("Finite negative slope search bounds, bounded iterations and gaussian-log-first-order model required.");
        foreach (FamilyCalibrationMeasurement s in input.Samples)
        {
            if (new[] { s.Id, s.PreparationId, s.Provenance }.Any(string.IsNullOrWhiteSpace) || s.Role is not ("training" or "validation" or "external") || !double.IsFinite(s.TemperatureK) || s.TemperatureK <= 0 || !double.IsFinite(s.Concentration) || s.Concentration < 0 ||
                (s.DStandardUncertainty is { } du && (!double.IsFinite(du) || du < 0)) ||
                (s.MassStandardUncertainty is { } mu && (!double.IsFinite(mu) || mu < 0)))
                throw new ArgumentException("Measurement identities, roles, conditions, provenance and finite nonnegative standard uncertainties required.");
            // Checks every sample, reserved ones too, for a finite positive D and mass in the
            // declared units.
            _=ToD9(s.D,m.DiffusionUnit); _=ToMassDa(s.Mass,m.MassUnit);
            // Training samples must lie inside the declared domain, compared in native units.
            // Reserved samples may lie outside and are later marked outside-domain rather than
            // rejected.
            if (s.Role=="training" && (s.D<d.MinimumD||s.D>d.MaximumD||s.Mass<d.MinimumMass||s.Mass>d.MaximumMass ||
                s.TemperatureK<d.MinimumTemperatureK||s.TemperatureK>d.MaximumTemperatureK || s.Concentration<d.MinimumConcentration||s.Concentration>d.MaximumConcentration))
                throw new ArgumentException("Training preparation outside its declared domain; changing the domain requires a new request/partition.");
        }
        // One preparation or one nonblank lot may not appear under two roles. Otherwise a reserved
        // sample could share material with training. Blank lot ids are exempt from the lot rule.
        if (input.Samples.Select(s=>s.Id).Distinct(StringComparer.Ordinal).Count()!=input.Samples.Length || input.Samples.GroupBy(static s=>s.PreparationId, StringComparer.Ordinal).Any(g=>g.Select(static s=>s.Role).Distinct().Count()!=1) ||
            input.Samples.Where(static s=>!string.IsNullOrWhiteSpace(s.LotId)).GroupBy(static s=>s.LotId, StringComparer.Ordinal).Any(g=>g.Select(static s=>s.Role).Distinct().Count()!=1))
            throw new ArgumentException("Duplicate measurement or preparation/lot leakage across training, validation and external roles.");
        FamilyCalibrationMeasurement[] training=input.Samples.Where(static s=>s.Role=="training").ToArray();
        // Four distinct preparations and four distinct native masses among training samples. This
        // gives at least two degrees of freedom for the chi-square test.
        if (training.Select(static s=>s.PreparationId).Distinct().Count()<4 || training.Select(static s=>s.Mass).Distinct().Count()<4)
            throw new ArgumentException("At least four independent training preparations at four distinct reference masses required.");
        double[][]? cov=input.LogObservationCovariance;
        if (cov!=null)
        {
            int n=2*input.Samples.Length;
            if (cov.Length!=n || cov.Any(r=>r is null || r.Length!=n || r.Any(v=>!double.IsFinite(v))))
                throw new ArgumentException("Log covariance must have 2N finite rows/columns, ordered [logM, logD].");
            // An all-zero covariance is rejected, because every residual covariance would then be
            // singular.
            if (cov.SelectMany(static r=>r).Max(Math.Abs)<=0)
                throw new ArgumentException("A fully zero covariance does not identify a stochastic errors-in-variables fit.");
            // Symmetry is relative: entries 1.0 and 1.0+1e-11 pass, while 1.0 and 1.001 fail.
            for (int i=0;i<n;i++) for (int j=0;j<n;j++)
                if (Math.Abs(cov[i][j]-cov[j][i])>Math.Max(1e-300,Math.Max(Math.Abs(cov[i][j]),Math.Abs(cov[j][i]))*1e-10) || (i==j&&cov[i][i]<0))
                    throw new ArgumentException("Log covariance must be symmetric with nonnegative variance.");
            // The PSD test runs on the correlation matrix, so coordinates with very different
            // variances get one uniform eigenvalue tolerance.
            double[] standard=Enumerable.Range(0,n).Select(i=>Math.Sqrt(cov[i][i])).ToArray();
            if (MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n,n,(i,j)=>{
                // A zero-variance coordinate must have a zero row. It is given unit
                // self-correlation so that it neither creates nor hides a negative eigenvalue.
                if (standard[i]==0 || standard[j]==0)
                {
                    if (cov[i][j]!=0)
                        throw new ArgumentException("Nonzero covariance with a declared deterministic coordinate.");
                    return i==j ? 1 : 0;
                }
                double correlation=cov[i][j]/standard[i]/standard[j];
                if (!double.IsFinite(correlation) || Math.Abs(correlation)>1+1e-10)
                    throw new ArgumentException("Covariance exceeds the marginal-uncertainty product.");
                return correlation;
            }).Evd(MathNet.Numerics.LinearAlgebra.Symmetricity.Symmetric).EigenValues.Any(v=>v.Real < -1e-10))
                throw new ArgumentException("Log covariance is not positive semidefinite; no diagonal jitter is added.");
            // Each declared native uncertainty must match its diagonal entry under first-order
            // propagation, Var(log10 z) = (u/(z·ln10))². For example, D=2 with u=0.1 gives
            // 4.716e-4. A null uncertainty is skipped here and reported by
            // MissingMeasurementModel.
            for (int i=0;i<input.Samples.Length;i++)
            {
                FamilyCalibrationMeasurement s=input.Samples[i];
                void check(int idx, double? u, double value)
                {
                    if (u is null) return;
                    // Value and uncertainty share the same native unit, so their ratio and the
                    // resulting log variance do not depend on the unit declared.
                    double the=Math.Pow(u.Value/value/Math.Log(10),2);
                    if (!double.IsFinite(the) || Math.Abs(cov[idx][idx]-the)>Math.Max(1e-300,Math.Max(cov[idx][idx],the)*1e-8))
                        throw new ArgumentException("Native standard uncertainties and log covariance diagonal disagree.");
                }
                check(i,s.MassStandardUncertainty,s.Mass);
                check(i+input.Samples.Length,s.DStandardUncertainty,s.D);
            }
        }
    }

    /// <summary>
    /// Checks a stored profile end to end: bounds, partition, hashes, the request rules, state
    /// labels, and then every fitted number, which is recomputed from the stored input. Any
    /// mismatch throws InvalidDataException.
    /// </summary>
    public static void Validate(FamilyCalibrationProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (profile.Input is null || profile.Partition is null)
            throw new InvalidDataException("Calibration profile input or partition absent.");
        ValidateRequestShape(profile.Input);
        // Bounds the arrays before anything iterates over them.
        if (profile.TrainingIds is null || profile.TrainingIds.Length>128 || profile.AdjustedLogMass is null || profile.AdjustedLogMass.Length>128 ||
            profile.ValidationPoints is null || profile.ValidationPoints.Length>128 || profile.ValidationPoints.Any(static p=>p is null) ||
            profile.Validation is null || profile.Validation.Length>2 || profile.Validation.Any(static v=>v is null) ||
            profile.Missing is null || profile.Missing.Length>512 || profile.Limitations is null || profile.Limitations.Length>128 ||
            profile.Partition.Entries is null || profile.Partition.Entries.Length>128 ||
            profile.Partition.Entries.Any(static e=>e is null) || profile.Missing.Concat(profile.Limitations).Any(static s=>s is null || s.Length>20000) ||
            (profile.ParameterCovariance is not null && (profile.ParameterCovariance.Length != 2 || profile.ParameterCovariance.Any(
                r=>r is null || r.Length != 2)))) throw new InvalidDataException("Calibration profile arrays/text exceed their closed contract limits.");
        ValidatePartition(profile.Input,profile.Partition);
        if (new[]{ profile.Schema,profile.Revision,profile.CreatedUtc,profile.InputHash,profile.IntegrityHash,
                profile.Engine,profile.EngineFingerprint,profile.Equation,profile.CanonicalEquation,
                profile.ParameterCovarianceStatus,profile.ExecutionStatus,profile.ConvergenceStatus,profile.NoiseCompatibility,
                profile.Identifiability,profile.ExperimentalValidation}
            .Concat(profile.TrainingIds).Concat(profile.ValidationPoints.SelectMany(static p=>new[]{p.Id,p.Role,p.State,p.Notice}))
            .Concat(profile.Validation.SelectMany(static v=>new[]{v.Role,v.Status})).Any(static s=>s is null || s.Length>20000))
            throw new InvalidDataException("Oversized/null profile scalar text.");
        // The profile may not predate its partition by more than a second or lie more than a
        // second in the future. The engine fingerprint must be 64 hexadecimal characters, and
        // IntegrityHash is recomputed with the hash field blanked, as in Fit's finalize step.
        if (profile.Schema!="pelbetor.family-calibration-profile.v1" || !Guid.TryParseExact(profile.Revision,"N",out _) ||
            !DateTimeOffset.TryParse(profile.CreatedUtc,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out DateTimeOffset created) || created < DateTimeOffset.Parse(profile.Partition.CreatedUtc, CultureInfo.InvariantCulture).AddSeconds(-1) ||
            created>DateTimeOffset.UtcNow.AddSeconds(1) || profile.Engine!="correlated-functional-log-eiv.v1" || profile.Input is null || profile.Partition is null ||
            !Regex.IsMatch(profile.EngineFingerprint ?? "", @"\A[0-9A-Fa-f]{64}\z") ||
            string.IsNullOrWhiteSpace(profile.IntegrityHash) || profile.IntegrityHash!=ScientificReliability.Hash(profile with { IntegrityHash="" }) ||
            profile.InputHash!=ScientificReliability.Hash(profile.Input))
            throw new InvalidDataException("Family calibration profile integrity, schema or input hash failed.");
        // The request is rechecked in full, because a stored profile may have been deserialized
        // from any source.
        ValidateRequest(profile.Input);
        ValidatePartition(profile.Input,profile.Partition);
        // Slope must be finite and negative, and slope and intercept must both be present or both
        // absent.
        if (profile.Slope is { } slope && (!double.IsFinite(slope) || slope>=0) || profile.Intercept is { } intercept && !double.IsFinite(intercept) || (profile.Slope is null)!=(profile.Intercept is null))
            throw new InvalidDataException("Invalid family coefficient.");
        double[][]? covariance=profile.ParameterCovariance;
        if (covariance is not null) ValidateParameterCovariance(covariance);
        FamilyCalibrationMeasurement[] training=profile.Input.Samples.Where(s=>s.Role=="training").ToArray();
        // TrainingIds must equal the training ids in request order, and every status field must
        // carry one of the labels Fit can produce.
        if (!profile.TrainingIds.SequenceEqual(training.Select(s=>s.Id)) || profile.Iterations<0 || profile.Iterations>profile.Input.Options.MaximumIterations ||
            profile.Objective is { } objective && (!double.IsFinite(objective) || objective<0) ||
            profile.CompatibilityPValue is { } p && (!double.IsFinite(p) || p<0 || p>1) ||
            profile.AdjustedLogMass.Any(v=>!double.IsFinite(v)) || profile.ExecutionStatus is not ("completed" or "completed-requires-review" or "blocked-unknown-measurement-model") ||
            profile.ConvergenceStatus is not("unknown" or "not-run-unresolvable-span" or "converged" or "bound-constrained-requires-review" or "iteration-limit-requires-review" or "not-converged") ||
            profile.NoiseCompatibility is not("unknown" or "compatible-declared-log-noise" or "incompatible-declared-noise") ||
            profile.Identifiability is not("unknown" or "unresolvable-mass-span" or "locally-resolvable" or "unresolvable-parameter-information") ||
            profile.ExperimentalValidation is not("not-evaluated" or "synthetic-only" or "external-evaluation-not-certification" or "reserved-evaluation-no-external-validation" or "exploratory-no-in-domain-validation"))
            throw new InvalidDataException("Profile execution/convergence/noise/identifiability/validation states or training descriptors inconsistent.");
        // Without coefficients the profile must require review, carry no covariance or latent
        // masses, and keep the initial experimental-validation label.
        if (profile.Slope is null)
        {
            if (!profile.RequiresReview || profile.ParameterCovariance is not null || profile.AdjustedLogMass.Length!=0 ||
                profile.ConvergenceStatus=="converged" || profile.NoiseCompatibility!="unknown")
                throw new InvalidDataException("Unavailable EIV result cannot carry invented coefficients, covariance or compatibility.");
            if (profile.ExperimentalValidation!=(profile.Input.Metadata.Origin=="synthetic" ? "synthetic-only" : "not-evaluated"))
                throw new InvalidDataException("Unavailable or synthetic EIV result cannot claim a reserved/external experimental evaluation.");
        }
        else
        {
            // A fitted profile whose measurement model is now incomplete is rejected, even when
            // its hashes match.
            if (MissingMeasurementModel(profile.Input,training).Length!=0)
                throw new InvalidDataException("Fitted coefficients/covariance cannot upgrade an unknown or unreviewed measurement model. Recalculate a separate review.");
            // Degrees of freedom must equal the training count minus 2, and there must be one
            // validation point per reserved sample.
            if (profile.AdjustedLogMass.Length!=training.Length || profile.DegreesOfFreedom!=training.Length-2 ||
                profile.Objective is null || profile.CompatibilityPValue is null || !double.IsFinite(profile.MinimumD9) ||
                !double.IsFinite(profile.MaximumD9) || profile.MinimumD9<=0 || profile.MaximumD9<=0 ||
                !double.IsFinite(profile.MinimumMassDa) || !double.IsFinite(profile.MaximumMassDa) ||
                profile.MinimumMassDa<=0 || profile.MaximumMassDa<=profile.MinimumMassDa ||
                profile.ValidationPoints.Length!=profile.Input.Samples.Count(s=>s.Role!="training") || profile.Validation.Length!=2)
                throw new InvalidDataException("Fitted profile support, diagnostics or reserved evaluations incomplete.");
            double r=profile.Slope.Value, b=profile.Intercept.Value;
            double minMass=Math.Max(ToMassDa(profile.Input.Domain.MinimumMass,profile.Input.Metadata.MassUnit),training.Min(s=>ToMassDa(s.Mass,profile.Input.Metadata.MassUnit)));
            double maxMass=Math.Min(ToMassDa(profile.Input.Domain.MaximumMass,profile.Input.Metadata.MassUnit),training.Max(s=>ToMassDa(s.Mass,profile.Input.Metadata.MassUnit)));
            // Recomputes the effective support exactly as Fit does. Mass extremes map to the
            // opposite D extremes because the slope is negative.
            double minDTransform=Math.Pow(10,r*Math.Log10(maxMass)+b), maxDTransform=Math.Pow(10,r*Math.Log10(minMass)+b);
            double minD=Math.Max(ToD9(profile.Input.Domain.MinimumD,profile.Input.Metadata.DiffusionUnit),Math.Max(training.Min(s=>ToD9(s.D,profile.Input.Metadata.DiffusionUnit)),minDTransform));
            double maxD=Math.Min(ToD9(profile.Input.Domain.MaximumD,profile.Input.Metadata.DiffusionUnit),Math.Min(training.Max(s=>ToD9(s.D,profile.Input.Metadata.DiffusionUnit)),maxDTransform));
            // Recomputes the p-value from the stored objective; the stored value must agree within
            // 1e-10 absolute.
            double pValue=Math.Clamp(1-MathNet.Numerics.Distributions.ChiSquared.CDF(profile.DegreesOfFreedom,profile.Objective.Value),0,1);
            // Intercept in user units, built the same way as in Fit, so the stored Equation string
            // can be matched exactly.
            double displayIntercept=b+r*Math.Log10(ToMassDa(1,profile.Input.Metadata.MassUnit))-Math.Log10(ToD9(1,profile.Input.Metadata.DiffusionUnit));
            static bool Near(double actual,double expected)=>double.IsFinite(actual)&&double.IsFinite(expected)&&Math.Abs(actual-expected)<=1e-10*Math.Max(1e-300,Math.Max(Math.Abs(actual),Math.Abs(expected)));
            static string R(double v) => v.ToString("R", CultureInfo.InvariantCulture);
            // Support values use Near, a 1e-10 relative comparison. Both equation strings must be
            // byte-identical, and covariance presence must agree with the identifiability label.
            if (!Near(profile.MinimumD9,minD) || !Near(profile.MaximumD9,maxD) ||
                !Near(profile.MinimumMassDa,minMass) || !Near(profile.MaximumMassDa,maxMass) ||
                Math.Abs(profile.CompatibilityPValue.Value-pValue)>1e-10 ||
                profile.NoiseCompatibility!=(pValue<0.01?"incompatible-declared-noise":"compatible-declared-log-noise") ||
                profile.CanonicalEquation!="log10(D[1e-9 m2/s]) = "+R(r)+" * log10(M[Da]) + "+R(b) ||
                profile.Equation!=$"log10(D[{profile.Input.Metadata.DiffusionUnit}]) = {R(r)} * log10(M[{profile.Input.Metadata.MassUnit}]) + {R(displayIntercept)}" ||
                (profile.ParameterCovariance is not null && (profile.Identifiability!="locally-resolvable" || profile.ParameterCovarianceStatus!="conditional-local-fisher-known-log-covariance")) ||
                (profile.Identifiability=="locally-resolvable" && profile.ParameterCovariance is null))
                throw new InvalidDataException("Literal equation, effective domain, compatibility or coefficient covariance status inconsistent with the fitted data/model.");
            // A profile not flagged for review must be converged, identifiable, noise-compatible,
            // covariance-bearing, with nonempty support and no missing items.
            if (!profile.RequiresReview && (profile.ConvergenceStatus!="converged" || profile.Identifiability!="locally-resolvable" ||
                profile.NoiseCompatibility!="compatible-declared-log-noise" || profile.ParameterCovariance is null ||
                profile.MaximumD9<=profile.MinimumD9 || profile.Missing.Length!=0))
                throw new InvalidDataException("A requires_review condition cannot be hidden in an applicable profile.");
            int[] ids=profile.Input.Samples.Select((s,i)=>(s,i)).Where(t=>t.s.Role=="training").Select(t=>t.i).ToArray();
            // The training readout is verified first; the reserved evaluation below relies on the
            // verified slope and intercept.
            ValidateTrainingReadout(profile,ids);
            // Uses the support recomputed here rather than the stored fields. Those fields were
            // already required to agree within tolerance.
            var reserved=EvaluateReserved(profile.Input,ids,r,b,minD,maxD,minMass,maxMass,
                !double.IsFinite(minD)||!double.IsFinite(maxD)||maxD<=minD);
            if (ScientificReliability.Hash(profile.ValidationPoints)!=ScientificReliability.Hash(reserved.Points) ||
                ScientificReliability.Hash(profile.Validation)!=ScientificReliability.Hash(reserved.Summaries) ||
                profile.ExperimentalValidation!=reserved.Label)
                throw new InvalidDataException("Reserved errors, summaries or experimental-validation label differ from the frozen data and fitted profile.");
        }
    }
    /// <summary>
    /// For a 2×2 matrix with nonnegative variances, a correlation magnitude of at most 1 is the
    /// same as positive semidefiniteness. That is why no eigenvalue check is needed.
    /// </summary>
    private static void ValidateParameterCovariance(double[][] c)
    {
        if (c.Length!=2 || c.Any(r=>r is null || r.Length!=2 || r.Any(v=>!double.IsFinite(v))) ||
            c[0][0]<0 || c[1][1]<0 || Math.Abs(c[0][1]-c[1][0])>Math.Max(1e-300,Math.Max(Math.Abs(c[0][1]),Math.Abs(c[1][0]))*1e-10))
            throw new InvalidDataException("Parameter covariance must be finite, symmetric and have nonnegative variances.");
        double a1=Math.Sqrt(c[0][0]), b1=Math.Sqrt(c[1][1]);
        // A zero variance marks a fixed coefficient, whose covariances must then be exactly zero.
        if (a1==0 || b1==0)
        {
            if (c[0][1]!=0 || c[1][0]!=0) throw new InvalidDataException("Nonzero parameter covariance with a declared deterministic coefficient.");
            return;
        }
        double rho01=c[0][1]/a1/b1, rho10=c[1][0]/a1/b1;
        if (!double.IsFinite(rho01) || !double.IsFinite(rho10) || Math.Abs(rho01)>1.0000000001 || Math.Abs(rho10)>1.0000000001)
            throw new InvalidDataException("Parameter covariance is not positive semidefinite; no clipping or jitter fallback.");
    }

    /// <summary>Checks that an arbitrary D axis and query are inside the frozen profile before every solver branch.</summary>
    public static void ValidateApplication(FamilyCalibrationProfile profile,MolecularFamilyContext context,double[] fullD9Axis)
    {
        // Gatekeeper for every use of a profile: full validation, a completed and unflagged fit, a
        // context matching the stored metadata, and every D9 value and its transformed mass inside
        // the stored support.
        Validate(profile);
        ArgumentNullException.ThrowIfNull(context); ArgumentNullException.ThrowIfNull(fullD9Axis);
        if (profile.ExecutionStatus!="completed" || profile.ConvergenceStatus!="converged" ||
            profile.Identifiability!="locally-resolvable" || profile.RequiresReview ||
            profile.Slope is null || profile.Intercept is null)
            throw new InvalidOperationException("Profile is unavailable/requires_review; convergence, identifiability and uncertainty must be reviewed.");
        FamilyCalibrationMetadata metadata=profile.Input.Metadata; FamilyCalibrationDomain domain=profile.Input.Domain;
        // Metadata strings match after trimming and ignoring case, through Same. Temperature and
        // concentration must fall inside the declared domain, and context evidence must be
        // nonblank.
        if (!Same(context.Family,metadata.Family)||!Same(context.Architecture,metadata.Architecture)||
            !Same(context.Solvent,metadata.Solvent)||!Same(context.Signal,metadata.Signal)||
            !Same(context.Instrument,metadata.Instrument)||!Same(context.Protocol,metadata.Protocol)||
            !Same(context.ConcentrationUnit,metadata.ConcentrationUnit)||!Same(context.MassReferenceKind,metadata.MassReferenceKind)||
            !double.IsFinite(context.TemperatureK)||context.TemperatureK<domain.MinimumTemperatureK||context.TemperatureK>domain.MaximumTemperatureK||
            !double.IsFinite(context.Concentration)||context.Concentration<domain.MinimumConcentration||context.Concentration>domain.MaximumConcentration||
            string.IsNullOrWhiteSpace(context.Evidence)) throw new InvalidOperationException("Incompatible family/architecture/solvent/signal/instrument/protocol/mass-reference kind or T/concentration domain.");
        // The whole axis is checked before any point is used, so a single out-of-support bin
        // rejects the axis rather than being dropped. Between 1 and 100,000 values are accepted.
        if (fullD9Axis.Length==0 || fullD9Axis.Length>100000 || fullD9Axis.Any(v=>!double.IsFinite(v) || v<=0 || v<profile.MinimumD9*(1-1e-12) || v>profile.MaximumD9*(1+1e-12)))
            throw new InvalidOperationException("Full diffusion axis or bin edges outside calibration support; extrapolation and silently dropping bins are blocked.");
        foreach (double d9 in fullD9Axis)
        {
            // A D inside D support can still map outside mass support, because D support is an
            // intersection of several ranges. Each point's mass is therefore checked separately.
            double massDa=Math.Pow(10,(Math.Log10(d9)-profile.Intercept.Value)/profile.Slope.Value);
            if (!double.IsFinite(massDa) || massDa<profile.MinimumMassDa*(1-1e-12) || massDa>profile.MaximumMassDa*(1+1e-12))
                throw new InvalidOperationException("Transformed mass outside calibration support; no extrapolation.");
        }
    }
    /// <summary>Transforms a native positive D via M10=10^((log10 D-b)/a) and propagates only validated standard uncertainties.</summary>
    public static FamilyMassEstimate Estimate(
        FamilyCalibrationProfile profile,MolecularFamilyContext context,double d,string diffusionUnit = "1e-9 m2/s",
        double? dStandardUncertainty = null,string evidence="",bool IndependentOfCalibrationReviewed=false,
        double[]? NativeDParameterCovariances = null)
    {
        // The query is converted to D9 first, so the support check and the inversion work in
        // canonical units.
        double d9=ToD9(d,diffusionUnit);
        ValidateApplication(profile,context,[d9]);
        if (dStandardUncertainty is { } u && (!double.IsFinite(u) || u<0)) throw new ArgumentException("Finite nonnegative D standard uncertainty required.");
        // Declaring both reviewed independence and explicit covariances is rejected, as is any
        // covariance array not holding exactly two finite values.
        if (NativeDParameterCovariances is { } nc && (IndependentOfCalibrationReviewed || nc.Length!=2 ||
            nc.Any(static v=>!double.IsFinite(v)))) throw new ArgumentException("Declare either reviewed independence or two finite native Cov(D,a), Cov(D,b), not both.");
        double slope=profile.Slope!.Value, intercept=profile.Intercept!.Value;
        // Maps D to log10 mass. For slope -0.5, intercept 3 and D9=2, x = 5.398 and the mass is
        // 2.5e5 Da.
        double x=(Math.Log10(d9)-intercept)/slope;
        double transformedMass=Math.Pow(10,x);
        double[][]? joint=null; double? response=null; string method="unknown";
        List<string> limitations=profile.Limitations.Concat(new[]{"Mass inferred from a specified D, not Mn/Mw of a distribution; no validation of absolute mass or unknown model bias."}).ToList();
        // Uncertainty is propagated only when a D uncertainty, a coefficient covariance, nonblank
        // evidence and a declared dependence (independent or explicit covariances) are all
        // present. Otherwise the response stays null.
        if (dStandardUncertainty is { } du && profile.ParameterCovariance is { } C && !string.IsNullOrWhiteSpace(evidence))
        {
            if (IndependentOfCalibrationReviewed || NativeDParameterCovariances is not null)
            {
                // Despite its name, this value equals dM/dD9 = M/(a·D9). In the example above it
                // is 2.5e5/(−0.5·2) = −2.5e5, so u(D9)=0.02 contributes 5000 Da.
                double dM10_dlnD=transformedMass/(slope*d9);
                // dM/da = −M·ln10·x/a, from differentiating 10^((log10 D9 − b)/a) with respect to
                // a.
                double dM10_da=-transformedMass*Math.Log(10)*x/slope;
                double dM10_db=-transformedMass*Math.Log(10)/slope;
                // Converts the query's standard uncertainty into D9 units. Supplied covariances
                // with the coefficients are scaled by the same factor.
                double queryScale=du*ToD9(1,diffusionUnit);
                double queryParameterCovariance=0;
                double queryNoncollapsedCovariance=0;
                if (NativeDParameterCovariances is { } queryToParameter)
                {
                    queryParameterCovariance=queryToParameter[0]*ToD9(1,diffusionUnit);
                    queryNoncollapsedCovariance=queryToParameter[1]*ToD9(1,diffusionUnit);
                }
                // Joint covariance of (D9, slope, intercept). It is returned as InputCovariance so
                // the propagation can be traced.
                joint=[[queryScale*queryScale,queryParameterCovariance,queryNoncollapsedCovariance],
                    [queryParameterCovariance,C[0][0],C[0][1]],[queryNoncollapsedCovariance,C[1][0],C[1][1]]];
                double[] scales=[queryScale,Math.Sqrt(C[0][0]),Math.Sqrt(C[1][1])];
                // Checks that the joint covariance is a valid correlation structure before it is
                // used. A zero-uncertainty coordinate must have zero covariances.
                var rho=MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(3,3,(i,j)=>{
                    if (scales[i]==0 || scales[j]==0)
                    {
                        if (joint[i][j]!=0) throw new ArgumentException("Nonzero covariance with declared zero uncertainty.");
                        return i==j?1:0;
                    }
                    return joint[i][j]/scales[i]/scales[j];
                });
                if (rho.Enumerate().Any(v=>!double.IsFinite(v) || Math.Abs(v)>1+1e-10) ||
                    rho.Evd(MathNet.Numerics.LinearAlgebra.Symmetricity.Symmetric).EigenValues.Any(v=>v.Real < -1e-10))
                    throw new ArgumentException("Query/parameter covariance is not positive semidefinite; no independence or jitter fallback.");
                // First-order variance gᵀΣg with g = (dM/dD9, dM/da, dM/db). The cross terms with
                // the query vanish when independence is declared.
                double varianceX=dM10_dlnD*dM10_dlnD*queryScale*queryScale+dM10_da*dM10_da*C[0][0]+
                    dM10_db*dM10_db*C[1][1]+2*dM10_da*dM10_db*C[0][1]+
                    2*dM10_dlnD*dM10_da*queryParameterCovariance +
                    2*dM10_dlnD*dM10_db*queryNoncollapsedCovariance;
                if (!double.IsFinite(varianceX) || varianceX<-1e-12) throw new InvalidOperationException("Invalid propagated variance.");
                response=Math.Sqrt(Math.Max(0,varianceX));
                // The method label records which dependence assumption produced the uncertainty.
                method=NativeDParameterCovariances is null ? "conditional-first-order-independent-query" :
                    "conditional-first-order-correlated-query";
            }
        }
        // Without a propagated uncertainty, the limitation text says so and no validation error is
        // substituted.
        if (response is null) limitations.Add("Individual uncertainty unknown: requires query D uncertainty/evidence and documented dependence with the fitted profile. Validation RMSE is not substituted.");
        // The quantity is labelled architecture-specific only when the request carried nonblank
        // architecture-specific evidence.
        string quantity=!string.IsNullOrWhiteSpace(profile.Input.Metadata.ArchitectureSpecificEvidence)
            ? "architecture-specific calibrated mass from D / Da (conditional)" : "apparent mass from D / Da";
        return new(profile.Revision,profile.IntegrityHash,quantity,d9,transformedMass,response,method,limitations.ToArray())
        {
            InputCovariance=joint,
            UncertaintyEvidence=response is null ? "" : evidence
        };
    }
    /// <summary>
    /// Exposes slope and intercept as two correlated uncertainty sources, taken from a validated
    /// profile that carries a coefficient covariance.
    /// </summary>
    public static ScientificUncertaintyBudget CoefficientUncertaintyBudget(FamilyCalibrationProfile profile)
    {
        Validate(profile);
        if (profile.Slope is null || profile.Intercept is null || profile.ParameterCovariance is null)
            throw new InvalidOperationException("Documented fitted coefficients/covariance unavailable; unknown stays unknown.");
        double u_a=Math.Sqrt(profile.ParameterCovariance[0][0]), u_b=Math.Sqrt(profile.ParameterCovariance[1][1]);
        // Correlation is set to zero when either coefficient is fixed. Clamping absorbs round-off
        // just past ±1, since ValidateParameterCovariance allows up to 1.0000000001.
        double rho=u_a==0 || u_b==0 ? 0 : Math.Clamp(profile.ParameterCovariance[0][1]/u_a/u_b,-1,1);
        string covEvidence=profile.ParameterCovarianceStatus+"; "+profile.Input.CovarianceEvidence;
        // Both sources share the profile revision as their group and the integrity hash as source
        // hash, which ties them to one fitted profile.
        ScientificUncertaintyBudget budget = new ScientificUncertaintyBudget
        {
            Sources=[
                new(){ Id="family-slope", Kind="molecular-calibration", Effect="shape", Unit="log10(D9)/log10(M Da)", Value=profile.Slope.Value, StandardUncertainty=u_a, Evidence=covEvidence, ValueEvidence=profile.CanonicalEquation, SharedGroup=profile.Revision, SourceHash=profile.IntegrityHash },
                new(){ Id="family-intercept", Kind="molecular-calibration", Effect="scale", Unit="log10(D9)", Value=profile.Intercept.Value, StandardUncertainty=u_b, Evidence=covEvidence, ValueEvidence=profile.CanonicalEquation, SharedGroup=profile.Revision, SourceHash=profile.IntegrityHash }
            ],
            Correlations=[[1,rho],[rho,1]], CorrelationsReviewed=true, CorrelationEvidence=covEvidence,
            ModelBiasStatus="unknown",
            Limitations=["Only conditional fitted coefficients; dependency with query diffusion and other scientific sources remains unknown until separately documented.","Local Gaussian coefficient approximation, not a complete procedural confidence interval or experimental validation."]
        };
        budget.Validate();
        return budget;
    }
    internal static string V(double v) => v.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// Relative tolerance of 1e-10 with a floor of 1, so values below 1 in magnitude are compared
    /// with an absolute 1e-10. NaN or infinity never compare equal.
    /// </summary>
    internal static bool Same(double a,double b)=>double.IsFinite(a)&&double.IsFinite(b)&&
        Math.Abs(a-b)<=1e-10*Math.Max(1,Math.Max(Math.Abs(a),Math.Abs(b)));
    /// <summary>
    /// Null never matches, even null against null. Surrounding whitespace and letter case are
    /// ignored, with ordinal character comparison.
    /// </summary>
    internal static bool Same(string? x, string? y) => x is not null && y is not null && string.Equals(x.Trim(), y.Trim(), StringComparison.OrdinalIgnoreCase);
}
