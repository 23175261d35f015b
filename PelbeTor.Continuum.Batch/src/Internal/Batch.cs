/*
 * Fits a single exponential decay to attenuation data, converts between a decay rate and a radius
 * with the Stokes–Einstein relation, and formats values as invariant-culture strings for output
 * rows. Fit first keeps the usable points. It then runs either a log-linear regression or a
 * profiled nonlinear least-squares search. It returns the rate, its standard error, R2 and a
 * prediction for every input x. DRadius and Radius invert each other through the fixed Viscosity.
 */
using PelbeTor.Continuum.Bruker;
using PelbeTor.Continuum.Scientific;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PelbeTor.Continuum.Batch.Internal;
/// <summary>
/// Prediction is amplitude·exp(−Decay·x) for every original x, including points the fit skipped;
/// DecaySE is in the same units as Decay.
/// </summary>
public sealed record MonoFit(double Decay, double DecaySE, double R2, double[] Prediction);
public static class NativeScience
{
    public const double Viscosity = 5.84794653074285E-4;
    public static string N(double v) => double.IsFinite(v) ? v.ToString("G17", CultureInfo.InvariantCulture) : "NaN";
    /// <summary>
    /// Doubles go through N, booleans become 1 or 0 and null becomes empty; ToDictionary throws if
    /// two fields share a name.
    /// </summary>
    public static Dictionary<string, string> Row(params (string Name, object? Value)[] fields) =>
        fields.ToDictionary(p => p.Name, p => p.Value switch { double d => N(d), bool b => b ? "1" : "0", null => "", _ => Convert.ToString(p.Value, CultureInfo.InvariantCulture) ?? "" });
    /// <summary>
    /// Boltzmann's constant times temperature over 6π·viscosity·radius, with the radius taken in
    /// units of 1e-10 m and the result scaled by 1e9.
    /// </summary>
    public static double DRadius(double radius, double temperature) =>
        1.380649E-23 * temperature / (6 * Math.PI * Viscosity * radius * 1e-10) * 1e9;
    /// <summary>
    /// The coefficient is inversely proportional to radius, so dividing the radius-1 value by d
    /// recovers the radius; d = DRadius(2, T) returns 2.
    /// </summary>
    public static double Radius(double d, double temperature) => DRadius(1, temperature) / d;
    public static MonoFit Fit(double[] x, double[] signal, bool nonlinear = false)
    {
        // The log-linear path needs strictly positive signals for Math.Log; the nonlinear path
        // accepts any finite value.
        int[] use = Enumerable.Range(0, x.Length).Where(i => double.IsFinite(signal[i]) && (nonlinear || signal[i] > 0)).ToArray();
        if (use.Length < 3) throw new InvalidDataException("At least three usable attenuation points are required.");
        double[] xx = use.Select(i => x[i]).ToArray(), yy = use.Select(i => signal[i]).ToArray();
        double rate, amp, sigma, r2;
        if (!nonlinear)
        {
            double[] logs = yy.Select(v => Math.Log(v)).ToArray();
            double mx = xx.Average(), mz = logs.Average();
            double denom = xx.Sum(v => (v - mx) * (v - mx));
            if (denom <= 0) throw new InvalidDataException("Degenerate diffusion encoding.");
            double slope = xx.Zip(logs, (a, b) => (a - mx) * (b - mz)).Sum() / denom;
            rate = -slope; amp = Math.Exp(mz - slope * mx);
            double sse = xx.Zip(logs, (a, b) => Math.Pow(b - (mz + slope * (a - mx)), 2)).Sum();
            // This is the slope's standard error. For x 0,1,2 and signals 1, e^-1, e^-2 the logs
            // lie on a line, giving rate 1, amplitude 1, error 0 and R2 1.
            sigma = Math.Sqrt(sse / (use.Length - 2) / denom);
            r2 = 1 - sse / logs.Sum(v => (v - mz) * (v - mz));
        }
        else
        {
            // Grid search over the log rate, refined by golden-section search; the
            // amplitude is projected out at each candidate rate.
            double[] grid = Enumerable.Range(0, 181).Select(i => Math.Log(1e-10) + i * (Math.Log(1e8) - Math.Log(1e-10)) / 180).ToArray();
            (double A, double Sse) Profile(double logRate)
            {
                double k = Math.Exp(logRate);
                double[] b = xx.Select(v => Math.Exp(-k * v)).ToArray();
                double bb = b.Sum(v => v * v);
                if (bb < 1e-290) return (0, yy.Sum(v => v * v));
                // This is the least-squares amplitude at this rate, clamped at zero so the model
                // curve never goes negative.
                double a = Math.Max(0, b.Zip(yy, (u, v) => u * v).Sum() / bb);
                return (a, b.Zip(yy, (u, v) => Math.Pow(a * u - v, 2)).Sum());
            }
            int best = Enumerable.Range(0, grid.Length).MinBy(i => Profile(grid[i]).Sse);
            double left = grid[Math.Max(0, best - 1)], right = grid[Math.Min(grid.Length - 1, best + 1)];
            // This is (3 − √5)/2. Each pass keeps 61.8% of the bracket, so 110 passes shrink the
            // bracket far below double precision.
            const double goldenStep = 0.3819660112501051;
            for (int iteration = 0; iteration < 110; iteration++)
            {
                double c = left + (right - left) * goldenStep;
                double d = right - (right - left) * goldenStep;
                if (Profile(c).Sse < Profile(d).Sse) right = d; else left = c;
            }
            double logBest = (left + right) / 2;
            var fit = Profile(logBest); rate = Math.Exp(logBest); amp = fit.A;
            // The columns are the derivatives of amp·exp(−rate·x) with respect to amplitude and
            // rate, so cov[1,1] is the rate variance.
            var jMatrix = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(xx.Length, 2, (i,j)=> j==0 ? Math.Exp(-rate*xx[i]) : -amp*xx[i]*Math.Exp(-rate*xx[i]));
            var cov = (jMatrix.TransposeThisAndMultiply(jMatrix).PseudoInverse()) * (fit.Sse / (xx.Length - 2));
            sigma = Math.Sqrt(Math.Max(0, cov[1, 1]));
            double mean = yy.Average();
            // Unlike the log-space R2 of the linear branch, this R2 is measured on the raw signal.
            r2 = 1 - fit.Sse / yy.Sum(v => (v - mean) * (v - mean));
        }
        if (!double.IsFinite(rate) || rate <= 0) throw new InvalidDataException("Nonpositive fitted diffusion rate.");
        return new MonoFit(rate, sigma, r2, x.Select(v => amp * Math.Exp(-rate * v)).ToArray());
    }
}
