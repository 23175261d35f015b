/*
 * Fits a nonnegative amplitude map H over log-spaced D and T2 grids so that A·H·Bᵀ matches the
 * magnitude data, where A holds exp(−b·D) per position and B holds exp(−t/T2) per echo. Fit
 * validates the inputs and scales the data by its maximum. It forms AᵀA, BᵀB and AᵀSB once, then
 * runs an accelerated projected-gradient loop with adaptive restart and a KKT stopping test. The
 * map, fit, residual and marginals are rescaled to the original amplitude before they are
 * returned.
 */
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

/// <summary>UF – Ultrafast methodology. Separable C# FISTA: D and T2 grids have their amplitudes computed in one convex projected problem.</summary>
public static class UfSeparableFista
{
    public static UfSeparableResult Fit(
        UfNotebookProfiles profiles,
        UfSeparableSettings settings,
        CancellationToken ct = default)
    {
        int position_count = profiles.BSi.Length;
        int echo_count = profiles.EchoTimesSeconds.Length;
        int d_count = settings.DBins;
        int t_count = settings.T2Bins;
        // One failed condition is enough to reject the call. The helper Finite also requires a
        // value above zero, so echo times, grid bounds and the KKT tolerance must be strictly
        // positive, and the tolerance must lie in (0, 0.01].
        bool reject = !profiles.Recipe.ExploratoryAssumptionsAccepted
            || string.IsNullOrWhiteSpace(profiles.InputHash)
            || position_count < 4 || echo_count < 4
            || d_count is < 3 or > 128 || t_count is < 3 or > 128
            || (long)position_count * echo_count > 262144
            || profiles.BSi.Any(v => !double.IsFinite(v) || v < 0)
            || profiles.BSi.Distinct().Count() < 4
            || profiles.EchoTimesSeconds.Any(v => !Finite(v))
            || !profiles.EchoTimesSeconds.Zip(profiles.EchoTimesSeconds.Skip(1)).All(p => p.First < p.Second)
            || profiles.MagnitudeByPosition.Length != position_count
            || profiles.MagnitudeByPosition.Any(r => r.Length != echo_count || r.Any(v => !double.IsFinite(v) || v < 0))
            || !Finite(settings.MinimumD) || !Finite(settings.MaximumD) || settings.MaximumD <= settings.MinimumD
            || !Finite(settings.MinimumT2) || !Finite(settings.MaximumT2) || settings.MaximumT2 <= settings.MinimumT2
            || !double.IsFinite(settings.Lambda) || settings.Lambda < 0
            || settings.MaximumIterations is < 1 or > 20000
            || !Finite(settings.KktTolerance) || settings.KktTolerance > .01;
        if (reject) throw new ArgumentException("ILT UF: rejillas de 3–128 bins, datos no negativos finitos, tiempos crecientes, λ≥0 y 1–20000 iteraciones.");
        ct.ThrowIfCancellationRequested();
        // Log spaces the bins evenly on a log scale: min 1, max 100 and 3 bins give 1, 10, 100.
        double[] d = Log(settings.MinimumD, settings.MaximumD, d_count);
        double[] t = Log(settings.MinimumT2, settings.MaximumT2, t_count);
        // Dividing by the largest magnitude puts the data in [0, 1], so λ acts on normalized
        // signal. An all-zero data set is refused rather than turned into an empty map.
        double scale = profiles.MagnitudeByPosition.SelectMany(r => r).Max();
        if (scale <= 0) throw new ArgumentException("No hay señal para invertir; no se devuelve un mapa vacío convergido.");
        Matrix<double> observed = Matrix<double>.Build.Dense(position_count, echo_count, (i, j) => profiles.MagnitudeByPosition[i][j] / scale);
        Matrix<double> a = Matrix<double>.Build.Dense(position_count, d_count, (i, j) => Math.Exp(-profiles.BSi[i] * d[j]));
        Matrix<double> b = Matrix<double>.Build.Dense(echo_count, t_count, (i, j) => Math.Exp(-profiles.EchoTimesSeconds[i] / t[j]));
        // A column summing below 1e-12 is a bin whose kernel decays to nothing at every acquired b
        // value or echo time. Such a bin cannot be determined from the data.
        if (a.ColumnSums().Any(v => v < 1e-12) || b.ColumnSums().Any(v => v < 1e-12))
            throw new ArgumentException("Hay bins sin sensibilidad numérica. Revise los límites de D/T₂; no se inventa información fuera del rango adquirido.");
        Matrix<double> aa = a.TransposeThisAndMultiply(a);
        Matrix<double> bb = b.TransposeThisAndMultiply(b);
        // The gradient of ½‖AHBᵀ−S‖² is AᵀA·H·BᵀB − AᵀSB, so these products are reused in every
        // iteration.
        Matrix<double> rhs = a.TransposeThisAndMultiply(observed) * b;
        double rhs_norm = Math.Max(1e-30, rhs.FrobeniusNorm());
        // The Lipschitz constant of that gradient is the product of the largest eigenvalues of AᵀA
        // and BᵀB. The tiny factor keeps the step 1/lip just below the limit.
        double lip = aa.Evd(MathNet.Numerics.LinearAlgebra.Symmetricity.Symmetric).EigenValues.Max(v => v.Real)
            * bb.Evd(MathNet.Numerics.LinearAlgebra.Symmetricity.Symmetric).EigenValues.Max(v => v.Real) * 1.000000000001;
        if (!(lip > 0) || !double.IsFinite(lip)) throw new ArithmeticException("Kernel degenerado.");

        double Objective(Matrix<double> h)
        {
            double residual_norm = (a * h * b.Transpose() - observed).FrobeniusNorm();
            return .5 * residual_norm * residual_norm + settings.Lambda * h.Enumerate().Sum();
        }

        Matrix<double> Gradient(Matrix<double> h) => aa * h * bb - rhs;
        // On H≥0 the term λΣH is linear, so its proximal step is a gradient step with λ added to
        // every entry, followed by clamping at zero.
        Matrix<double> ProximalStep(Matrix<double> x) => (x - (Gradient(x) + settings.Lambda) / lip).Map(v => Math.Max(0, v), Zeros.AllowSkip);

        Matrix<double> h = Matrix<double>.Build.Dense(d_count, t_count);
        Matrix<double> y = h.Clone();
        double current_t = 1;
        double objective = Objective(h);
        List<double> objectives = [objective];
        double final_kkt = double.PositiveInfinity;
        bool converged = false;
        int iterations = 0;
        for (int k = 0; k < settings.MaximumIterations; k++)
        {
            ct.ThrowIfCancellationRequested();
            Matrix<double> trial = ProximalStep(y);
            double trial_objective = Objective(trial);
            if (trial_objective > objective)
            {
                // Adaptive restart: discard momentum if the objective does not decrease
                y = h;
                current_t = 1;
                trial = ProximalStep(h);
                trial_objective = Objective(trial);
            }
            if (!double.IsFinite(trial_objective) || trial.Enumerate().Any(v => !double.IsFinite(v)))
                throw new ArithmeticException("Iteración UF no finita; no se conserva como resultado.");
            // t goes from 1 to about 1.618, then to about 2.19. The extrapolation weight
            // (t−1)/new_t is therefore 0 on the first step and about 0.28 on the second.
            double new_t = (1 + Math.Sqrt(1 + 4 * current_t * current_t)) / 2;
            y = trial + ((current_t - 1) / new_t) * (trial - h);
            h = trial;
            current_t = new_t;
            objective = trial_objective;
            iterations = k + 1;
            // At the optimum, an entry above zero needs gradient+λ = 0, while an entry at zero
            // only needs it to be nonnegative, so only its negative part counts. Dividing by
            // ‖AᵀSB‖ makes the tolerance independent of scale.
            Matrix<double> kkt = Gradient(h) + settings.Lambda;
            double residual = 0;
            for (int i = 0; i < d_count; i++) for (int j = 0; j < t_count; j++)
            {
                double term = h[i, j] > 0 ? kkt[i, j] : Math.Min(kkt[i, j], 0);
                residual += term * term;
            }
            final_kkt = Math.Sqrt(residual) / rhs_norm;
            // The history keeps the starting value, every 25th iteration and the final value, so
            // the last entry can repeat the one before it.
            if (iterations % 25 == 0) objectives.Add(objective);
            if (final_kkt <= settings.KktTolerance) { converged = true; break; }
        }
        objectives.Add(objective);

        Matrix<double> fit = a * h * b.Transpose() * scale;
        Matrix<double> residual_matrix = observed * scale - fit;
        double mass = h.Enumerate().Sum();
        double edge_mass = 0;
        // Edge mass sums the bins on the first or last row or column of the grid. It is reported
        // as a share of the total mass.
        for (int i = 0; i < d_count; i++) for (int j = 0; j < t_count; j++)
            if (i == 0 || i == d_count - 1 || j == 0 || j == t_count - 1) edge_mass += h[i, j];
        // A large enough λ drives every entry to zero, and that outcome is refused.
        if (!(mass > 0))
            throw new InvalidOperationException("λ elimina toda la señal. No se presenta el mapa vacío como solución; revise regularización y datos.");
        if (!double.IsFinite(mass * scale) || fit.Enumerate().Concat(residual_matrix.Enumerate()).Any(v => !double.IsFinite(v)))
            throw new ArithmeticException("Desbordamiento al restituir amplitudes: no se exportan resultados no finitos.");

        // Row sums of H give the D projection and column sums give the T2 projection, each taken
        // over every bin. The relative residual is divided by the original data norm, which is
        // ‖observed‖·scale.
        return new(ScientificReliability.Hash(new { profiles, settings, algorithm = "uf-fista-csharp-modified-v1" }),
            "PelbeTor FISTA 2D · variante propia inspirada en ITAMeD",
            d, t, Rows(h * scale), Rows(fit), Rows(residual_matrix),
            h.RowSums().Select(v => v * scale).ToArray(), h.ColumnSums().Select(v => v * scale).ToArray(),
            residual_matrix.FrobeniusNorm() / (observed.FrobeniusNorm() * scale), edge_mass / mass, objective,
            final_kkt, iterations, converged, objectives.ToArray(),
            (converged ? "Convergencia numérica KKT; NO validación física. " : "Límite de iteraciones: ajuste pendiente de convergencia, no aprobado. ") +
            "VARIANTE PROPIA C#: min ½‖A H Bᵀ − S/max(S)‖² + λΣH, H≥0. λ actúa sobre señal normalizada, distinto al valor absoluto de itamed.py. Amplitudes por bin restauradas a escala común, sin corte posterior; proyecciones suman todos los bins, no sólo máximos. No se infieren especies ni concentraciones. D exploratoria según b aproximado, T₂ efectivo; perfil uniforme supuesto y suelo de magnitud sin corregir. Revisar límites, bordes, orientación, filtro, perfil y estabilidad frente a λ/rejilla antes de interpretar.");
    }

    /// <summary>
    /// Despite its name, Finite also requires the value to be strictly positive.
    /// </summary>
    static bool Finite(double v) => double.IsFinite(v) && v > 0;
    static double[] Log(double min, double max, int count) => Enumerable.Range(0, count).Select(i =>
        Math.Exp(Math.Log(min) + i * (Math.Log(max) - Math.Log(min)) / (count - 1))).ToArray();
    static double[][] Rows(Matrix<double> m) => Enumerable.Range(0, m.RowCount).Select(i => m.Row(i).ToArray()).ToArray();
}
