/*
 * Fits a single exponential decay to signal measured against x, inverts a power-law calibration of
 * diffusion against mass (optionally with a concentration correction from MolecularCalibration),
 * and summarizes weighted mass distributions into string-keyed rows. Fit yields a rate, Map turns
 * diffusion values into masses, and Statistics combines per-component weights, diffusion values
 * and masses into averages, modes and log-moment spreads. N and Row format every output with the
 * invariant culture, so the strings do not depend on the machine's locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
namespace PelbeTor.Core;
public static class NativeScience
{
    /// <summary>
    /// Used both to divide in Base and to multiply in Map's closed-form inversion, so the forward
    /// and inverse calibrations share the same value.
    /// </summary>
    public const double Viscosity = 0.000584794653074285;
    /// <summary>
    /// NaN and both infinities all print as "NaN"; G17 keeps enough digits for the double to
    /// round-trip.
    /// </summary>
    public static string N(double v) => double.IsFinite(v) ? v.ToString("G17", CultureInfo.InvariantCulture) : "NaN";
    /// <summary>
    /// Doubles go through N, bools become "1"/"0", and null becomes an empty string; ToDictionary
    /// throws if two fields share a name.
    /// </summary>
    public static Dictionary<string, string> Row(params (string Name, object? Value)[] fields) => fields.ToDictionary(p => p.Name, p => p.Value is double d ? N(d) : p.Value is bool b ? (b ? "1" : "0") : p.Value == null ? "" : Convert.ToString(p.Value, CultureInfo.InvariantCulture) ?? "");
    /// <summary>
    /// Stokes-Einstein kT/(6πηr) with radius scaled by 1e-10 and the result scaled by 1e9, matching
    /// the _1e9m2s keys in Statistics.
    /// </summary>
    public static double DRadius(double radius, double temperature) => 1.380649e-23 * temperature / (6 * Math.PI * Viscosity * radius * 1e-10) * 1e9;
    /// <summary>
    /// DRadius is inversely proportional to radius, so D(1)/d inverts it: a d equal to half of
    /// DRadius(1, T) gives radius 2.
    /// </summary>
    public static double Radius(double d, double temperature) => DRadius(1, temperature) / d;
    public static MonoFit Fit(double[] x, double[] signal, bool nonlinear = false)
    {
        // Only the log-linear path needs positive signal; the nonlinear path keeps zero and
        // negative values.
        var ok = Enumerable.Range(0, x.Length).Where(i => double.IsFinite(signal[i]) && (nonlinear || signal[i] > 0)).ToArray();
        // Three points are the minimum because both branches divide by n - 2.
        if (ok.Length < 3) throw new InvalidDataException("At least three usable attenuation points are required.");
        var xx = ok.Select(i => x[i]).ToArray(); var yy = ok.Select(i => signal[i]).ToArray();
        double rate, amp;
        double se, r2;
        if (!nonlinear)
        {
            // Ordinary least squares on ln y = ln amp - rate·x.
            var yl = yy.Select(v => Math.Log(v)).ToArray();
            double mx = xx.Average(), my = yl.Average();
            // den is zero when every kept x is equal, so the slope would be undefined.
            double den = xx.Sum(v => (v - mx) * (v - mx)); if (den <= 0) throw new InvalidDataException("Degenerate diffusion encoding.");
            var slope = Enumerable.Zip(xx, yl, (a, b) => (a - mx) * (b - my)).Sum() / den;
            rate = -slope; amp = Math.Exp(my - slope * mx);
            var sse = Enumerable.Zip(xx, yl, (a, b) => Math.Pow(b - (my + slope * (a - mx)), 2)).Sum();
            // Standard error of the slope is sqrt(s²/Sxx) with s² = sse/(n-2), so it measures rate
            // in log space.
            se = Math.Sqrt(sse / (ok.Length - 2) / den);
            r2 = 1 - sse / yl.Sum(v => (v - my) * (v - my));
        }
        else
        {
            // 181 log-rates spanning 1e-10 to 1e8, ten points per decade.
            var grid = Enumerable.Range(0, 181).Select(i => Math.Log(1e-10) + i * (Math.Log(1e8) - Math.Log(1e-10)) / 180).ToArray();
            (double a, double sse) Prof(double logRate)
            {
                // For a fixed rate the best amplitude has a closed form, <u,y>/<u,u>, clamped at
                // zero, so only the rate has to be searched.
                double k = Math.Exp(logRate);
                var u = xx.Select(v => Math.Exp(-k * v)).ToArray();
                double z = u.Sum(v => v * v);
                // When every u underflows, the model is zero and the error is simply Σy².
                if (z < 1e-290) return (0, yy.Sum(v => v * v));
                double an = Math.Max(0, Enumerable.Zip(u, yy, (a, b) => a * b).Sum() / z);
                return (an, Enumerable.Zip(u, yy, (a, b) => Math.Pow(an * a - b, 2)).Sum());
            }
            // The coarse minimum and its grid neighbours bracket the refinement; at a grid edge
            // the bracket is one-sided.
            int mi = Enumerable.Range(0, grid.Length).MinBy(i => Prof(grid[i]).sse);
            double lo = grid[Math.Max(0, mi - 1)], hi = grid[Math.Min(grid.Length - 1, mi + 1)];
            // Golden-section search; 0.381966… is 2 - φ, and each step keeps about 0.618 of the
            // bracket.
            for (int it = 0; it < 110; it++) { double a = lo + (hi - lo) * 0.3819660112501051, b = hi - (hi - lo) * 0.3819660112501051; if (Prof(a).sse < Prof(b).sse) hi = b; else lo = a; }
            double opt = (lo + hi) / 2; var best = Prof(opt); rate = Math.Exp(opt); amp = best.a;
            // Jacobian of amp·exp(-rate·x) with respect to (amp, rate), used to get the covariance
            // σ²(JᵀJ)⁻¹; the pseudo-inverse still yields a result when amp is zero and the rate
            // column vanishes.
            var X = Matrix<double>.Build.Dense(xx.Length, 2, (i, j) => j == 0 ? Math.Exp(-rate * xx[i]) : -amp * xx[i] * Math.Exp(-rate * xx[i]));
            var cov = X.TransposeThisAndMultiply(X).PseudoInverse() * (best.sse / (xx.Length - 2));
            se = Math.Sqrt(Math.Max(0, cov[1, 1]));
            // Unlike the log-space r2 of the linear branch, this r2 is measured on the raw signal.
            double mean = yy.Average(); r2 = 1 - best.sse / yy.Sum(v => (v - mean) * (v - mean));
        }
        // Applies to both branches, so a rising signal in the linear fit also throws.
        if (!double.IsFinite(rate) || rate <= 0) throw new InvalidDataException("Nonpositive fitted diffusion rate.");
        // The curve is evaluated at every original x, including points dropped from the fit.
        return new(rate, se, r2, x.Select(v => amp * Math.Exp(-rate * v)).ToArray());
    }
    public static (double[] D, double[] M) Map(double[] diffusion, AnalysisSettings settings, double concentration)
    {
        if (!double.IsFinite(concentration) || concentration < 0 || diffusion.Any(v => !double.IsFinite(v) || v <= 0)) throw new InvalidDataException("D must be finite and positive; concentration finite and nonnegative.");
        // The same condition selects the coefficients, the domain and the validation below.
        bool concentrationActive = settings.ApplyConcentrationCorrection || concentration > 0;
        string method = MolecularCalibration.Resolve(settings);
        var (slope, intercept) = MolecularCalibration.Coefficients(method, concentrationActive);
        if (settings.ApplyConcentrationCorrection || concentration > 0) MolecularCalibration.ValidateConcentration(settings);
        var (minMass, maxMass) = MolecularCalibration.Domain(method, concentrationActive);
        // Calibration log10(D·η) = slope·log10(M) + intercept, solved for D.
        double Base(double m) => Math.Pow(10, slope * Math.Log10(m) + intercept) / Viscosity;
        // A mass-independent factor allows closed-form inversion; the exponent is evaluated once
        // with mass 1 and applied to every point.
        if (concentration == 0 || settings.ConcentrationLaw == "constant")
        {
            double exponent = concentration == 0 ? 0 : MolecularCalibration.Exponent(settings, 1, concentration);
            // Solves log10(D·η) = slope·log10(M) + intercept + exponent/ln10 for M.
            var constantMasses = diffusion.Select(v => Math.Pow(10, (Math.Log10(v * Viscosity) - exponent / Math.Log(10) - intercept) / slope)).ToArray();
            // Masses outside the domain, with a 1e-12 relative tolerance, become NaN unless the
            // method is legacy.
            for (int i = 0; i < constantMasses.Length; i++) if (!double.IsFinite(constantMasses[i]) || (!MolecularCalibration.IsLegacy(method) && (constantMasses[i] < minMass * (1 - 1e-12) || constantMasses[i] > maxMass * (1 + 1e-12)))) constantMasses[i] = double.NaN;
            return (constantMasses, constantMasses.Select((m, i) => double.IsFinite(m) ? diffusion[i] * Math.Exp(-exponent) : double.NaN).ToArray());
        }
        // 50,000 log-spaced masses from minMass to maxMass inclusive (i/49999 reaches 1).
        var masses = Enumerable.Range(0, 50000).Select(i => Math.Pow(10, Math.Log10(minMass) + (Math.Log10(maxMass) - Math.Log10(minMass)) * i / 49999.0)).ToArray();
        bool piecewise = method == "ps" || method == "empirical";
        const double Crossover = 117_000.0;
        // Inserting the crossover and the double just below it samples both sides of the piecewise
        // switch; Distinct and Order keep the grid sorted.
        if (piecewise && minMass < Crossover && maxMass >= Crossover) masses = masses.Append(Math.BitDecrement(Crossover)).Append(Crossover).Distinct().Order().ToArray();
        var lookup = masses.Select(m => Base(m) * Math.Exp(MolecularCalibration.Exponent(settings, m, concentration))).ToArray();
        // Reversed so diffusion ascends, which the binary search needs; the next check demands
        // strict increase, meaning diffusion must fall as mass rises.
        var valid = Enumerable.Range(0, masses.Length).Where(i => lookup[i] >= 1e-300 && double.IsFinite(lookup[i])).Reverse().ToArray();
        if (valid.Length < 2) throw new InvalidDataException("Concentration model has insufficient finite support.");
        var lx = valid.Select(i => Math.Log10(lookup[i])).ToArray(); var lm = valid.Select(i => Math.Log10(masses[i])).ToArray();
        if (Enumerable.Zip(lx, lx.Skip(1)).Any(v => v.First >= v.Second)) throw new InvalidDataException("Concentration model is not strictly monotone in the valid range.");
        double Inverse(double v)
        {
            // An exact hit returns its mass; otherwise ~k is the insertion point, and values
            // beyond either end give NaN rather than extrapolating.
            double lv = Math.Log10(v); int k = Array.BinarySearch(lx, lv);
            if (k >= 0) return Math.Pow(10, lm[k]);
            k = ~k;
            if (k == 0 || k == lx.Length) return double.NaN;
            // Because of the reversal, a is the smaller mass and b the larger.
            double a = masses[valid[k]], b = masses[valid[k - 1]], best;
            // Across the piecewise jump, v only gets a mass if it matches an endpoint to within
            // 1e-12 relative.
            if (piecewise && a < Crossover && b >= Crossover)
            {
                double da = Math.Abs(lookup[valid[k]] / v - 1), db = Math.Abs(lookup[valid[k - 1]] / v - 1);
                return Math.Min(da, db) <= 1e-12 ? (da <= db ? a : b) : double.NaN;
            }
            // Linear interpolation in log-log space.
            best = Math.Pow(10, lm[k - 1] + (lv - lx[k - 1]) / (lx[k] - lx[k - 1]) * (lm[k] - lm[k - 1]));
            // Next to the crossover the curve may not be log-linear, so the code bisects on the
            // real model: D decreasing in mass means D(m) > v moves a up.
            if (piecewise && (a == Crossover || b == Math.BitDecrement(Crossover)))
            {
                for (int j = 0; j < 50; j++)
                {
                    double m = a + (b - a) / 2; if (m == a || m == b) break;
                    if (Base(m) * Math.Exp(MolecularCalibration.Exponent(settings, m, concentration)) > v) a = m; else b = m;
                }
                best = Math.Abs(Base(a) * Math.Exp(MolecularCalibration.Exponent(settings, a, concentration)) / v - 1) <= Math.Abs(Base(b) * Math.Exp(MolecularCalibration.Exponent(settings, b, concentration)) / v - 1) ? a : b;
            }
            return best;
        }
        var res = diffusion.Select(Inverse).ToArray();
        // Non-legacy results must reproduce their input D to within 1e-6 relative under the
        // forward model, or they become NaN.
        if (!MolecularCalibration.IsLegacy(method))
            for (int i = 0; i < res.Length; i++)
                if (double.IsFinite(res[i]) && Math.Abs(Base(res[i]) * Math.Exp(MolecularCalibration.Exponent(settings, res[i], concentration)) / diffusion[i] - 1) >= 1e-6) res[i] = double.NaN;
        // The second array is the calibration diffusion without the concentration factor; a NaN
        // mass stays NaN.
        return (res, res.Select(Base).ToArray());
    }
    public static Dictionary<string, string> Statistics(double[] f, double[] d, double[] di, double[] m, double temperature, string responseBasis = "mass_assumed")
    {
        if (responseBasis is not ("mass_assumed" or "mass" or "number" or "unknown")) throw new InvalidDataException("Unknown signal-response basis.");
        // Points need a nonnegative weight and a positive, finite mass and corrected diffusion.
        var valid = Enumerable.Range(0, f.Length).Where(i => f[i] >= 0 && double.IsFinite(m[i]) && m[i] > 0 && double.IsFinite(di[i]) && di[i] > 0).ToArray();
        // Invalid points are zeroed so they can never be modes.
        var mapped = new double[f.Length]; foreach (int i in valid) mapped[i] = f[i];
        double max = mapped.Max();
        // A mode is a local maximum of at least 0.05% of the peak, keeping the top three; on a
        // plateau like [0,2,2,1], indices 1 and 2 both count.
        var modes = Enumerable.Range(0, f.Length).Where(i => max > 0 && mapped[i] >= 5e-4 * max && (i == 0 ? mapped[i] > mapped[i + 1] : i == f.Length - 1 ? mapped[i] > mapped[i - 1] : mapped[i] >= mapped[i - 1] && mapped[i] >= mapped[i + 1] && (mapped[i] > mapped[i - 1] || mapped[i] > mapped[i + 1]))).OrderByDescending(i => mapped[i]).Take(3).ToArray();
        // With no mode, the first global maximum is used; -1 means there is no mapped signal.
        int primary = modes.Length > 0 ? modes[0] : (max > 0 ? Array.IndexOf(mapped, max) : -1);
        // The 1% threshold uses the maximum over all of f, including invalid points.
        var ordinary = valid.Where(i => f[i] > 0 && f[i] >= 1e-2 * f.Max()).ToArray();
        double total = f.Sum();
        double areal = ordinary.Sum(i => f[i]);
        // For a mass-response basis, Mn = Σf/Σ(f/M) and Mw = ΣfM/Σf; equal weights at 1000 and
        // 3000 give 1500, 2000 and a PDI of 1.33.
        double meanD = areal > 0 ? areal / ordinary.Sum(i => f[i] / m[i]) : double.NaN;
        double w = areal > 0 ? ordinary.Sum(i => f[i] * m[i]) / areal : double.NaN;
        if (responseBasis == "number" && areal > 0) { meanD = ordinary.Sum(i => f[i] * m[i]) / areal; w = ordinary.Sum(i => f[i] * m[i] * m[i]) / ordinary.Sum(i => f[i] * m[i]); }
        if (responseBasis == "unknown") meanD = w = double.NaN;
        // PDI is floored at 1, but a NaN average keeps it NaN.
        double pdi = Math.Max(1.0, w / meanD);
        (double Mn, double Mm, double Pdi, double Sigma, double RelativeSigma, string Status) LogDistribution(int[] ids)
        {
            // These are weighted moments of log10 M; second is the variance divided by the mean,
            // and it feeds Mm, the PDI and the relative sigma as powers of 10.
            double sum = ids.Sum(i => f[i]);
            if (sum <= 0) return (double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, "Sin señal válida");
            double mean = ids.Sum(i => f[i] * Math.Log10(m[i])) / sum;
            // Dividing by the mean needs it positive, so a geometric mean of 1 Da or less is
            // rejected.
            if (mean <= 0) return (double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, "Media log10 no positiva");
            double second = ids.Sum(i => f[i] * Math.Pow(Math.Log10(m[i]) - mean, 2)) / sum / mean;
            double rel = Math.Sqrt(Math.Exp(Math.Log(10) * second) - 1), mn = Math.Pow(10, mean), mm = Math.Pow(10, mean + second), pm = Math.Pow(10, second);
            return (mn, mm, pm, mn * rel, rel, "Válido");
        }
        var full = LogDistribution(valid);
        var filteredIds = valid.Where(i => f[i] > 0 && f[i] >= 1e-2 * f.Max()).ToArray();
        var filtered = LogDistribution(filteredIds);
        // These indices skip the validity check, so coverage is the share of above-threshold
        // signal that mapped to valid masses.
        var molecularIds = Enumerable.Range(0, f.Length).Where(i => f[i] > 0 && f[i] >= 1e-2 * f.Max()).ToArray();
        double totalMolecular = molecularIds.Sum(i => f[i]);
        var stats = Row(("ModeCount", modes.Length), ("PrimaryObservedDiffusion_1e9m2s", primary < 0 ? double.NaN : d[primary]), ("PrimaryInfiniteDilutionDiffusion_1e9m2s", primary < 0 ? double.NaN : di[primary]), ("PrimaryMolecularWeightDa", primary < 0 ? double.NaN : m[primary]), ("PrimaryHydrodynamicRadiusNm", primary < 0 ? double.NaN : Radius(di[primary], temperature) / 10), ("NumberAverageMolecularWeightDa", meanD), ("WeightAverageMolecularWeightDa", w), ("PDI", pdi), ("MomentRelativeThreshold", 1e-2), ("MomentSignalFraction", areal / total), ("MatlabLogMwnDa", full.Mn), ("MatlabLogMwmDa", full.Mm), ("MatlabLogPDI", full.Pdi), ("SigmaLogDa", full.Sigma), ("SigmaLogRelative", full.RelativeSigma), ("SigmaLogStatus", full.Status), ("SigmaLogValidPointCount", valid.Length), ("SigmaNumberDa", meanD * Math.Sqrt(pdi - 1)), ("SigmaNumberRelative", Math.Sqrt(pdi - 1)), ("SigmaLogFilteredDa", filtered.Sigma), ("SigmaLogFilteredRelative", filtered.RelativeSigma), ("MatlabLogFilteredMwnDa", filtered.Mn), ("MatlabLogFilteredMwmDa", filtered.Mm), ("MatlabLogFilteredPDI", filtered.Pdi), ("SigmaLogRelativeThreshold", 1e-2), ("SigmaLogFilteredSignalFraction", areal / total), ("SigmaLogFilteredStatus", filtered.Status), ("SigmaLogFilteredPointCount", filteredIds.Length), ("ComponentAverageD_1e9m2s", molecularIds.Sum(i => f[i] * d[i]) / totalMolecular), ("ComponentAverageDinf_1e9m2s", ordinary.Sum(i => f[i] * di[i]) / areal), ("ComponentRhAngstrom", ordinary.Sum(i => f[i] * Radius(di[i], temperature)) / areal), ("ComponentMolecularCoverage", areal / totalMolecular));
        stats["SignalResponseBasis"] = responseBasis;
        if (responseBasis == "unknown") { stats["DistributionResultEligible"] = "0"; stats["DistributionEligibilityReason"] = "unknown-response"; }
        if (responseBasis is "number" or "unknown")
        {
            // The keys are copied with ToArray before stats is written, because changing the
            // dictionary while enumerating Keys would throw; counts, thresholds and fractions keep
            // their values.
            foreach (string key in stats.Keys.Where(k => (k.StartsWith("SigmaLog") || k.StartsWith("MatlabLog")) && k != "SigmaLogRelativeThreshold" && k != "SigmaLogValidPointCount" && k != "SigmaLogFilteredSignalFraction" && k != "SigmaLogFilteredPointCount").ToArray())
                if (double.TryParse(stats[key], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)) stats[key] = "NaN";
            // Status strings don't parse as numbers, so they are set here instead.
            stats["SigmaLogStatus"] = stats["SigmaLogFilteredStatus"] = "unavailable-response-basis";
        }
        return stats;
    }
}
