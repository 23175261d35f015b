/*
 * Turns a time series of integrated signals from one sample into signals relative to the earliest
 * point. It also yields an apparent rate from a fit and a flag for signal change during
 * acquisition. Analyze validates the points, sorts them by elapsed time, normalizes them, and asks
 * NativeScience.Fit for a decay and R². It then checks each consecutive pair for change within an
 * acquisition. Rate and R² are reported only when the caller states that the quantitative protocol
 * was reviewed.
 */
namespace PelbeTor.Core;

/// <summary>Serie de señal relativa frente al tiempo. Tres o más tiempos y duración de cada adquisición.</summary>
public sealed record KineticResult(string InputHash, double[] Time, double[] RelativeSignal,
    double? ApparentRatePerSecond, double? R2, bool EvolutionDuringRampRisk, string Notice);

/// <summary>Tasa aparente de cambio de una señal integrada frente al tiempo. Sólo bajo protocolo cuantitativo
/// revisado. Cambio >2 % durante la rampa es un aviso de no estacionariedad, no una cifra cinética absoluta.</summary>
public static class ResinKinetics
{
    public static KineticResult Analyze(KineticPoint[] points, bool QuantitativeProtocolReviewed)
    {
        // At least three points are required, with distinct elapsed times and a single shared
        // SampleId; an uncertainty may be null but, if present, must be finite and nonnegative.
        if (points.Length < 3 || points.Any(p => string.IsNullOrWhiteSpace(p.SampleId)
            || double.IsFinite(p.ElapsedSeconds) == false || p.ElapsedSeconds < 0
            || double.IsFinite(p.AcquisitionDurationSeconds) == false || p.AcquisitionDurationSeconds <= 0
            || double.IsFinite(p.Signal) == false || p.Signal <= 0
            || p.StandardUncertainty is not null && (!double.IsFinite(p.StandardUncertainty.Value) || p.StandardUncertainty.Value < 0))
            || points.Select(p => p.ElapsedSeconds).Distinct().Count() != points.Length
            || points.Select(p => p.SampleId).Distinct().Count() != 1)
            throw new ArgumentException("Serie temporal: una misma muestra, ≥3 tiempos distintos, señal positiva y duración de cada adquisición documentada.");
        var ordered = points.OrderBy(p => p.ElapsedSeconds).ToArray();
        var t = ordered.Select(p => p.ElapsedSeconds).ToArray();
        // Dividing by the earliest signal makes y[0] exactly 1.
        var y = ordered.Select(p => p.Signal / ordered[0].Signal).ToArray();
        double? rate = null, r2 = null;
        // An InvalidDataException from the fit leaves rate and r2 null instead of failing; other
        // exceptions propagate.
        try { var fit = NativeScience.Fit(t, y, false); rate = fit.Decay; r2 = fit.R2; }
        catch (System.IO.InvalidDataException) { /* sigue como señal relativa */ }
        // For each adjacent pair, the absolute log ratio per second times the longer acquisition
        // estimates the fractional change during one acquisition; signals 100 and 90 taken 60 s
        // apart with 10 s acquisitions give |ln 0.9|/60·10 ≈ 0.0176, below 0.02.
        bool evolved = Enumerable.Range(0, ordered.Length - 1)
            .Any(i => Math.Abs(Math.Log(ordered[i + 1].Signal / ordered[i].Signal)) / (ordered[i + 1].ElapsedSeconds - ordered[i].ElapsedSeconds)
                * Math.Max(ordered[i].AcquisitionDurationSeconds, ordered[i + 1].AcquisitionDurationSeconds) > 0.02);
        var hash = ScientificReliability.Hash(new { points, QuantitativeProtocolReviewed });
        // The protocol flag gates only the reported rate and R²; the fit still runs and the ramp
        // flag is computed either way.
        return new KineticResult(hash, t, y,
            QuantitativeProtocolReviewed ? rate : null, QuantitativeProtocolReviewed ? r2 : null, evolved,
            "Señal relativa, no grado de curado automático. La tasa es aparente monoexponencial sólo con protocolo cuantitativo revisado; no demuestra mecanismo. " +
            "Cambio estimado >2 % durante la rampa es un aviso operativo de no estacionariedad: revisar orden de gradientes, controles y p-DOSY. " +
            "Fuente: doi:10.1016/j.jmr.2015.06.002.");
    }
}
