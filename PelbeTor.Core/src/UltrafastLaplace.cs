/*
 * Fits a grid of nonnegative amplitudes over measured D and effective T₂ bins to signed multi-echo
 * profiles from several positions. Fit checks the input and builds one design-matrix row per
 * position-echo pair and one column per D–T₂ bin. It optionally adds ridge rows and solves with
 * MatlabCompatibleNnls. It then rescales the solution and returns it with predictions, residuals,
 * a relative residual and the share of amplitude on the grid edge.
 */
namespace PelbeTor.Core;

/// <summary>
/// Experimental receipt of a research-grade NNLS D–T₂ inversion. Axes, kernel attenuation
/// and coil sensitivity profile are supplied by the caller.
/// </summary>
public sealed record UltrafastLaplaceResult(
    string InputHash,
    double[] MeasuredD,
    double[] EffectiveT2Seconds,
    double[][] AmplitudesDByT2,
    double[][] PredictionByPosition,
    double[][] SignedResidualByPosition,
    double RelativeResidual,
    double BoundaryAmplitudeFraction,
    string Notice);

public static class UltrafastLaplace
{
    public static UltrafastLaplaceResult Fit(UltrafastLaplaceInput input, CancellationToken ct = default)
    {
        int p = input.SignedProfilesByPosition.Length, q = input.EchoTimesSeconds.Length, nd = input.MeasuredD.Length, nt2 = input.EffectiveT2Seconds.Length;
        // Rejects the whole request rather than trimming it. The grid must have 2–64 bins per
        // axis, at most 1024 columns and 8 million data-matrix cells. The kernel must lie in [0,
        // 1] with a small tolerance, and the coil profile must be strictly positive so dividing by
        // its maximum is defined.
        if (!input.PhaseAndSequenceReviewed || string.IsNullOrWhiteSpace(input.SourceHash) || string.IsNullOrWhiteSpace(input.KernelEvidence) || string.IsNullOrWhiteSpace(input.CoilReferenceEvidence) || p < 4 || q < 4 || nd is < 2 or > 64 || nt2 is < 2 or > 64 ||
            (long)p * q * nd * nt2 > 8_000_000 || nd * nt2 > 1024 || !Increasing(input.EchoTimesSeconds) || !Increasing(input.MeasuredD) || !Increasing(input.EffectiveT2Seconds) ||
            input.CoilReferenceProfile.Length != p || input.CoilReferenceProfile.Any(v => !double.IsFinite(v) || v <= 0) ||
            input.SignedProfilesByPosition.Any(r => r.Length != q || r.Any(v => !double.IsFinite(v))) ||
            input.DiffusionKernel.Length != p || input.DiffusionKernel.Any(r => r.Length != nd || r.Any(v => !double.IsFinite(v) || v < 0 || v > 1.000001)) ||
            !double.IsFinite(input.Ridge) || input.Ridge < 0)
            throw new ArgumentException("D–T₂ experimental: intensidad firmada, perfil de bobina positivo, tiempos/ejes crecientes, kernel espacial de atenuación y revisión de fase/secuencia con fuentes obligatorios. Máximo 8 millones de coeficientes.");
        // Dividing by the largest absolute sample puts y in [-1, 1], and dividing by the coil
        // maximum puts coil weights in (0, 1]. Outputs multiply scale back in.
        int rows = p * q, cols = nd * nt2; double scale = input.SignedProfilesByPosition.SelectMany(r => r).Select(Math.Abs).Max(), coil = input.CoilReferenceProfile.Max();
        if (scale <= 0) throw new ArgumentException("No hay señal para invertir.");
        var X = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(rows + (input.Ridge > 0 ? cols : 0), cols);
        var y = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(X.RowCount);
        // Row k = i·q + j is position i at echo j. Column a·nt2 + b is D bin a with T₂ bin b, so
        // with nt2 = 3, bin (1, 2) is column 5.
        for (int i = 0; i < p; i++) for (int j = 0; j < q; j++) { ct.ThrowIfCancellationRequested(); int k = i * q + j; y[k] = input.SignedProfilesByPosition[i][j] / scale; for (int a = 0; a < nd; a++) for (int b = 0; b < nt2; b++) X[k, a * nt2 + b] = input.CoilReferenceProfile[i] / coil * input.DiffusionKernel[i][a] * Math.Exp(-input.EchoTimesSeconds[j] / input.EffectiveT2Seconds[b]); }
        // Coil weights and exponentials are positive, so a column sums to zero only when the
        // kernel's column a is zero at every position.
        if (Enumerable.Range(0, cols).Any(c => X.Column(c).Sum() <= 0)) throw new ArgumentException("Kernel sin sensibilidad en alguna columna.");
        // The targets for these rows stay zero, so they add ridge·‖x‖² to the least-squares
        // objective.
        if (input.Ridge > 0) for (int a = 0; a < cols; a++) X[rows + a, a] = Math.Sqrt(input.Ridge);
        var fit = MatlabCompatibleNnls.Solve(X, y, ct);
        if (fit.ExitFlag != 1) throw new InvalidOperationException("ILT D–T₂ sin convergencia; no se presenta como resultado ni se cambia silenciosamente de método.");
        var pred = new double[p][]; var res = new double[p][]; var pr = X * MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(fit.X); double e = 0, n = 0, boundary = 0, total = fit.X.Sum();
        // e and n use scaled values, so RelativeResidual is ‖residual‖/‖data‖. n is positive
        // because scale > 0 means some sample is nonzero. Ridge rows of pr are never read.
        for (int i = 0; i < p; i++) { pred[i] = new double[q]; res[i] = new double[q]; for (int j = 0; j < q; j++) { int k = i * q + j; pred[i][j] = pr[k] * scale; res[i][j] = input.SignedProfilesByPosition[i][j] - pred[i][j]; e += Math.Pow(res[i][j] / scale, 2); n += y[k] * y[k]; } }
        // Coefficients in the first or last row or column of the D–T₂ grid count as boundary. The
        // unscaled values keep the fraction unit-free.
        var amp=new double[nd][]; for(int a=0;a<nd;a++){amp[a]=new double[nt2];for(int b=0;b<nt2;b++){amp[a][b]=fit.X[a*nt2+b]*scale;if(a==0||a==nd-1||b==0||b==nt2-1)boundary+=fit.X[a*nt2+b];}}
        return new UltrafastLaplaceResult(ScientificReliability.Hash(input), input.MeasuredD.ToArray(), input.EffectiveT2Seconds.ToArray(), amp, pred, res, Math.Sqrt(e / n), total > 0 ? boundary / total : 0,
            "EXPERIMENTAL · NNLS separable con ridge explícito; amplitud por bin, no densidad ni fracción molar. Perfil de bobina incluido en el modelo, sin dividir los datos por zonas de baja sensibilidad. D medida según el kernel suministrado, sin patrón interno ni corrección térmica automática. T₂ EFECTIVO: difusión bajo gradientes de lectura y errores RF pueden modificar la caída CPMG. La separabilidad del kernel requiere revisión; para acoplamiento D-tiempo no descrito por este modelo no usar esta ruta. Compruebe límites, residuo, rejilla/regularización y controles experimentales; una solución no valida la secuencia ni demuestra especies.");
    }
    /// <summary>
    /// An empty array passes, but Fit checks lengths before calling this.
    /// </summary>
    internal static bool Increasing(double[] a)=>a.All(double.IsFinite)&&a.All(v=>v>0)&&a.Zip(a.Skip(1)).All(p=>p.First<p.Second);
}
