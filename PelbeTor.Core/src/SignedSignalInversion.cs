using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

/// <summary>
/// TRAIn on a signed attenuation ("shared-signed-maxabs"): the signal is divided by its largest
/// absolute value, keeping its signs and tails (no minimum subtraction or clipping), solved by
/// NativeTrain, and every returned quantity is multiplied back by that scale, which
/// InputNormalizationScale records. The result is checked to have descended below the zero-signal
/// residual; a fit that did not is returned as not converged.
/// </summary>
public static class SignedSignalInversion
{
    public static InversionFit Train(Matrix<double> k, double[] y, AnalysisSettings settings, double termFac, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(k); ArgumentNullException.ThrowIfNull(y); ArgumentNullException.ThrowIfNull(settings);
        if (y.Any(v => !double.IsFinite(v))) throw new ArgumentException("Invalid signed TRAIn signal.");
        double scale = y.Max(Math.Abs);
        if (!(scale > 0)) throw new ArgumentException("Signed TRAIn requires a nonzero signal; a zero attenuation has no max-abs scale.");
        var fit = NativeTrain.SolveKernel(k, y.Select(v => v / scale).ToArray(), settings, termFac, ct);
        double[] Up(double[] values) => values.Select(v => v * scale).ToArray();
        double zeroResidual = Math.Sqrt(y.Sum(v => v * v));
        double residual = fit.ResidualNorm * scale;
        bool descended = residual <= zeroResidual;
        return fit with
        {
            Distribution = Up(fit.Distribution), Prediction = Up(fit.Prediction), ResidualNorm = residual,
            NoiseLevel = fit.NoiseLevel * scale, ResidualHistory = Up(fit.ResidualHistory),
            Converged = fit.Converged && descended, ExitReason = descended ? fit.ExitReason : "descentCheckFailed",
            InputNormalizationScale = scale
        };
    }
}
