using System.Security.Cryptography;
using System.Text.Json;
using MathNet.Numerics.LinearAlgebra;
using PelbeTor.Continuum.Contracts;

namespace PelbeTor.Continuum.Scientific;

/// <summary>
/// Phase 0–1 reference engine: explicit-b decays y(b) = Σ a_j exp(-b D_j) inverted on the plan's
/// log-spaced D cells, by nonnegative least squares ("nnls") or nonnegative Tikhonov least squares
/// with a difference penalty of the plan's order ("tikhonov"). Each revision is archived with the
/// hashes of its source, its plan and its whole scientific content.
/// </summary>
public static class ScientificEngine
{
    private const string NnlsVersion = "continuum-nnls-lawson-hanson-v1";
    private const string TikhonovVersion = "continuum-tikhonov-nonnegative-lawson-hanson-v1";

    public static AlgorithmInfo[] Algorithms =>
    [
        new("tikhonov", "Tikhonov (no negativo)", true, TikhonovVersion,
            "Penalización de diferencias de orden 0–2 con λ explícito; λ no se elige automáticamente y la forma suavizada no es una prueba de unicidad.",
            "Difference penalty of order 0–2 with explicit λ; λ is not chosen automatically and the smoothed shape is not evidence of uniqueness."),
        new("nnls", "NNLS", true, NnlsVersion,
            "Mínimos cuadrados no negativos sin regularización; soluciones dispersas y sensibles al ruido.",
            "Unregularized nonnegative least squares; sparse, noise-sensitive solutions.")
    ];

    public static IEnumerable<Diagnostic> Validate(AnalysisRequest request)
    {
        var issues = new List<Diagnostic>();
        void Error(string code, string es, string en) => issues.Add(new Diagnostic(code, "error", es, en));
        if (request?.Data is null || request.Plan is null)
        {
            Error("request.missing", "Faltan los datos o el plan del análisis.", "The analysis data or plan is missing.");
            return issues;
        }
        ObservationSet data = request.Data; AnalysisPlan plan = request.Plan;
        if (plan.Schema != Protocol.Analysis) Error("plan.schema", "Esquema de plan no admitido.", "Unsupported plan schema.");
        if (plan.Mode is not ("assisted" or "expert")) Error("plan.mode", "El modo debe ser asistido o experto.", "Mode must be assisted or expert.");
        if (plan.Method is not ("tikhonov" or "nnls")) Error("plan.method", "Método no disponible: sólo tikhonov o nnls.", "Unavailable method: only tikhonov or nnls.");
        if (!double.IsFinite(plan.MinimumD) || !double.IsFinite(plan.MaximumD) || plan.MinimumD <= 0 || plan.MaximumD <= plan.MinimumD)
            Error("plan.support", "El soporte D requiere 0 < D mínimo < D máximo finitos (m²/s).", "D support requires finite 0 < minimum D < maximum D (m²/s).");
        if (plan.GridSize is < 8 or > 512) Error("plan.grid", "La rejilla D debe tener entre 8 y 512 celdas.", "The D grid must have 8–512 cells.");
        if (!double.IsFinite(plan.Lambda) || plan.Lambda < 0) Error("plan.lambda", "λ debe ser finito y no negativo.", "λ must be finite and nonnegative.");
        if (plan.RegularizationOrder is < 0 or > 2) Error("plan.order", "El orden de regularización debe ser 0, 1 o 2.", "Regularization order must be 0, 1 or 2.");
        if (plan.MaximumInnerIterations is < 1 or > 1_000_000) Error("plan.iterations", "Presupuesto de iteraciones fuera de 1–1 000 000.", "Iteration budget outside 1–1,000,000.");
        if (!double.IsFinite(plan.KktTolerance) || plan.KktTolerance <= 0 || plan.KktTolerance >= 1) Error("plan.kkt", "La tolerancia KKT debe estar entre 0 y 1.", "KKT tolerance must lie between 0 and 1.");
        if (plan.NoiseModel is null || plan.ResponseBasis is null) Error("plan.declarations", "Faltan las declaraciones de ruido o respuesta.", "Noise or response declarations are missing.");
        if (data.SourceKind is not ("explicit-b" or "synthetic")) Error("data.kind", "Sólo se admiten datos b explícitos o sintéticos en esta fase.", "Only explicit-b or synthetic data are accepted in this phase.");
        if (!data.EncodingReviewed || string.IsNullOrWhiteSpace(data.EncodingProvenance))
            Error("data.encoding-review", "La codificación b debe estar revisada y su procedencia declarada.", "The b encoding must be reviewed and its provenance declared.");
        if (data.BUnit != "s/m2") Error("data.b-unit", "Los valores b deben estar en s/m².", "b values must be in s/m2.");
        if (string.IsNullOrWhiteSpace(data.SignalUnit) || data.SourceLabel is null) Error("data.labels", "Falta la unidad de señal o la etiqueta de origen.", "Signal unit or source label is missing.");
        double[]? b = data.BValues;
        if (b is null || b.Length is < 4 or > 8192 || b.Any(v => !double.IsFinite(v) || v < 0) || b.Distinct().Count() < 3)
            Error("data.b-values", "Se requieren 4–8192 valores b finitos y no negativos con al menos 3 niveles distintos.", "4–8192 finite nonnegative b values with at least 3 distinct levels are required.");
        if (data.Signals is null || data.Signals.Length is < 1 or > 1024 || data.Signals.Any(s => s is null))
            Error("data.signals", "Se requieren entre 1 y 1024 señales.", "Between 1 and 1024 signals are required.");
        else
        {
            if (data.Signals.Any(s => string.IsNullOrWhiteSpace(s.Id)) || data.Signals.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count() != data.Signals.Length)
                Error("data.signal-ids", "Cada señal necesita un identificador único.", "Every signal needs a unique id.");
            if (data.Signals.Any(s => s.Ppm is { } ppm && !double.IsFinite(ppm)))
                Error("data.ppm", "El desplazamiento químico debe ser finito.", "Chemical shift must be finite.");
            if (data.Signals.Any(s => s.Values is null || s.Values.Length != (b?.Length ?? -1) || s.Values.Any(v => !double.IsFinite(v))))
                Error("data.signal-values", "Cada señal necesita un valor finito por cada valor b.", "Every signal needs one finite value per b value.");
        }
        if (plan.Method == "nnls" && plan.Lambda != 0)
            issues.Add(new Diagnostic("plan.lambda-ignored", "info", "NNLS no usa λ ni el orden de regularización.", "NNLS uses neither λ nor the regularization order."));
        return issues;
    }

    public static AnalysisRevision Analyze(AnalysisRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var issues = Validate(request).ToList();
        var errors = issues.Where(d => d.Severity == "error").ToArray();
        if (errors.Length > 0) throw new ArgumentException(string.Join("; ", errors.Select(d => d.Code + ": " + d.MessageEn)), nameof(request));
        // The archived request is a deep copy, so later edits of the caller's arrays cannot reach it.
        request = JsonSerializer.Deserialize<AnalysisRequest>(JsonSerializer.SerializeToUtf8Bytes(request))!;
        AnalysisPlan plan = request.Plan; double[] b = request.Data.BValues;
        var (edges, axis) = Grid(plan);
        Matrix<double> kernel = Matrix<double>.Build.Dense(b.Length, axis.Length, (i, j) => Math.Exp(-b[i] * axis[j]));
        Matrix<double>? penalty = plan.Method == "tikhonov" && plan.Lambda > 0 ? Math.Sqrt(plan.Lambda) * Difference(axis.Length, plan.RegularizationOrder) : null;
        var signals = new List<SignalResult>();
        foreach (SignalSeries series in request.Data.Signals)
        {
            cancellationToken.ThrowIfCancellationRequested();
            SignalResult result = Solve(kernel, penalty, axis, series, plan, cancellationToken);
            signals.Add(result);
            if (result.NoSignal)
                issues.Add(new Diagnostic("signal.no-signal", "info", $"{series.Id}: sin amplitud no negativa que ajustar.", $"{series.Id}: no nonnegative amplitude to fit."));
            else if (result.BoundaryReview)
                issues.Add(new Diagnostic("signal.boundary", "warning", $"{series.Id}: ≥1 % de la amplitud máxima en una celda extrema del soporte D.", $"{series.Id}: ≥1% of the peak amplitude sits in an end cell of the D support."));
            if (!result.Converged)
                issues.Add(new Diagnostic("signal.not-converged", "warning", $"{series.Id}: condiciones KKT no alcanzadas ({result.StopReason}).", $"{series.Id}: KKT conditions not reached ({result.StopReason})."));
        }
        var revision = new AnalysisRevision
        {
            RevisionId = Guid.NewGuid().ToString("N"),
            CreatedUtc = DateTimeOffset.UtcNow,
            EngineVersion = Protocol.Engine,
            AlgorithmVersion = AlgorithmVersion(plan),
            SourceHash = ComputeSourceHash(request.Data),
            PlanHash = ComputePlanHash(plan),
            Request = request,
            DiffusionAxis = axis,
            CellEdges = edges,
            Signals = signals.ToArray(),
            Diagnostics = issues.ToArray()
        };
        return revision with { ScientificHash = ScientificHash(revision) };
    }

    public static string ComputeSourceHash(ObservationSet data) => Hash(data);

    public static string ComputePlanHash(AnalysisPlan plan) => Hash(plan);

    /// <summary>Throws InvalidDataException when an archived revision is not the unchanged output of this engine.</summary>
    public static void VerifyRevision(AnalysisRevision revision)
    {
        if (revision?.Request?.Data is null || revision.Request.Plan is null || revision.Signals is null || revision.Diagnostics is null || revision.DiffusionAxis is null || revision.CellEdges is null)
            throw new InvalidDataException("Incomplete analysis revision.");
        if (revision.Schema != Protocol.Analysis || revision.EngineVersion != Protocol.Engine || !Guid.TryParseExact(revision.RevisionId, "N", out _) || revision.CreatedUtc == default)
            throw new InvalidDataException("Unsupported analysis revision identity.");
        if (Validate(revision.Request).Any(d => d.Severity == "error")) throw new InvalidDataException("Archived analysis request no longer validates.");
        AnalysisPlan plan = revision.Request.Plan; ObservationSet data = revision.Request.Data;
        if (revision.AlgorithmVersion != AlgorithmVersion(plan) || revision.SourceHash != ComputeSourceHash(data) || revision.PlanHash != ComputePlanHash(plan))
            throw new InvalidDataException("Revision source, plan or algorithm hash mismatch.");
        var (edges, axis) = Grid(plan);
        if (!edges.SequenceEqual(revision.CellEdges) || !axis.SequenceEqual(revision.DiffusionAxis)) throw new InvalidDataException("Revision D cells differ from its plan.");
        if (revision.Signals.Length != data.Signals.Length) throw new InvalidDataException("Revision signal count differs from its source.");
        for (int i = 0; i < revision.Signals.Length; i++)
        {
            SignalResult s = revision.Signals[i];
            if (s is null || s.Id != data.Signals[i].Id || s.Ppm != data.Signals[i].Ppm || s.IntegratedAmplitudes is null || s.Prediction is null || s.Residual is null
                || s.IntegratedAmplitudes.Length != axis.Length || s.IntegratedAmplitudes.Any(v => !double.IsFinite(v) || v < 0)
                || s.Prediction.Length != data.BValues.Length || s.Residual.Length != data.BValues.Length || s.Prediction.Concat(s.Residual).Any(v => !double.IsFinite(v)))
                throw new InvalidDataException("Revision signal result is malformed.");
        }
        if (revision.ScientificHash != ScientificHash(revision)) throw new InvalidDataException("Revision scientific hash mismatch.");
    }

    private static string AlgorithmVersion(AnalysisPlan plan) =>
        plan.Method == "nnls" ? NnlsVersion : $"{TikhonovVersion}; order {plan.RegularizationOrder}";

    private static string ScientificHash(AnalysisRevision revision) => Hash(revision with { ScientificHash = "" });

    private static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value))).ToLowerInvariant();

    /// <summary>GridSize cells with log-uniform edges from MinimumD to MaximumD; each center is the geometric mean of its edges.</summary>
    private static (double[] Edges, double[] Axis) Grid(AnalysisPlan plan)
    {
        int n = plan.GridSize; double low = Math.Log(plan.MinimumD), high = Math.Log(plan.MaximumD);
        double[] edges = Enumerable.Range(0, n + 1).Select(i => i == 0 ? plan.MinimumD : i == n ? plan.MaximumD : Math.Exp(low + (high - low) * i / n)).ToArray();
        double[] axis = Enumerable.Range(0, n).Select(i => Math.Sqrt(edges[i] * edges[i + 1])).ToArray();
        return (edges, axis);
    }

    private static Matrix<double> Difference(int n, int order)
    {
        Matrix<double> r = Matrix<double>.Build.DenseIdentity(n);
        for (int k = 0; k < order; k++) { var previous = r; r = Matrix<double>.Build.Dense(previous.RowCount - 1, n, (i, j) => previous[i + 1, j] - previous[i, j]); }
        return r;
    }

    private static SignalResult Solve(Matrix<double> kernel, Matrix<double>? penalty, double[] axis, SignalSeries series, AnalysisPlan plan, CancellationToken token)
    {
        double[] y = series.Values; int m = y.Length, n = kernel.ColumnCount;
        double scale = y.Max(Math.Abs);
        if (scale == 0)
            return new SignalResult { Id = series.Id, Ppm = series.Ppm, IntegratedAmplitudes = new double[n], Prediction = new double[m], Residual = new double[m],
                Converged = true, StopReason = "zero-signal", NoSignal = true };
        // The problem is solved on data scaled to unit peak magnitude; amplitudes scale back linearly.
        Matrix<double> a = penalty is null ? kernel : kernel.Stack(penalty);
        Vector<double> target = Vector<double>.Build.Dense(a.RowCount, i => i < m ? y[i] / scale : 0);
        var (x, iterations, budgetReached) = Nnls(a, target, plan.KktTolerance, plan.MaximumInnerIterations, token);
        Vector<double> gradient = a.TransposeThisAndMultiply(target - a * x);
        double reference = Math.Max(a.TransposeThisAndMultiply(target).AbsoluteMaximum(), double.Epsilon);
        // Projected gradient: free cells must be stationary, cells at zero may only push down.
        double projected = Enumerable.Range(0, n).Max(j => x[j] > 0 ? Math.Abs(gradient[j]) : Math.Max(gradient[j], 0)) / reference;
        bool converged = !budgetReached && projected <= plan.KktTolerance;
        double[] amplitudes = x.Select(v => v * scale).ToArray();
        double[] prediction = (kernel * x).Select(v => v * scale).ToArray();
        double[] residual = y.Select((v, i) => v - prediction[i]).ToArray();
        if (amplitudes.Concat(prediction).Any(v => !double.IsFinite(v))) throw new ArithmeticException("Nonfinite inverse solution.");
        double total = amplitudes.Sum(), peak = amplitudes.Max();
        double norm = Math.Sqrt(y.Sum(v => v * v));
        int mode = Array.IndexOf(amplitudes, peak);
        return new SignalResult
        {
            Id = series.Id, Ppm = series.Ppm,
            IntegratedAmplitudes = amplitudes, Prediction = prediction, Residual = residual,
            TotalAmplitude = total,
            MeanD = total > 0 ? amplitudes.Select((v, j) => v * axis[j]).Sum() / total : null,
            ModeD = total > 0 ? axis[mode] : null,
            RelativeResidual = Math.Sqrt(residual.Sum(v => v * v)) / norm,
            ProjectedGradientNorm = projected,
            Converged = converged,
            StopReason = budgetReached ? $"iteration-budget-{iterations}" : converged ? "kkt-satisfied" : "kkt-tolerance-not-met",
            BoundaryReview = peak > 0 && (amplitudes[0] >= 0.01 * peak || amplitudes[^1] >= 0.01 * peak),
            NoSignal = total == 0
        };
    }

    /// <summary>
    /// Lawson–Hanson active-set NNLS. A cell enters the free set while its gradient exceeds the KKT
    /// tolerance relative to |Aᵀy|∞; each free-set least-squares solve counts against the budget.
    /// </summary>
    private static (Vector<double> X, int Iterations, bool BudgetReached) Nnls(Matrix<double> a, Vector<double> y, double tolerance, int budget, CancellationToken token)
    {
        int n = a.ColumnCount, iterations = 0;
        var x = Vector<double>.Build.Dense(n);
        var free = new bool[n];
        double threshold = tolerance * Math.Max(a.TransposeThisAndMultiply(y).AbsoluteMaximum(), double.Epsilon);
        var blocked = new bool[n];
        while (true)
        {
            token.ThrowIfCancellationRequested();
            Vector<double> w = a.TransposeThisAndMultiply(y - a * x);
            int enter = -1; double best = threshold;
            for (int j = 0; j < n; j++) if (!free[j] && !blocked[j] && w[j] > best) { best = w[j]; enter = j; }
            if (enter < 0) return (x, iterations, false);
            free[enter] = true;
            for (bool first = true; ; first = false)
            {
                if (++iterations > budget) return (x, iterations - 1, true);
                int[] ids = Enumerable.Range(0, n).Where(j => free[j]).ToArray();
                Vector<double> solution = Matrix<double>.Build.Dense(a.RowCount, ids.Length, (i, k) => a[i, ids[k]]).Svd(true).Solve(y);
                var candidate = Vector<double>.Build.Dense(n);
                for (int k = 0; k < ids.Length; k++) candidate[ids[k]] = solution[k];
                if (ids.All(j => candidate[j] > 0)) { x = candidate; break; }
                // In exact arithmetic the entering cell moves up; when rounding says otherwise it
                // waits until another cell has changed the solution, instead of cycling.
                if (first && candidate[enter] <= 0) { free[enter] = false; blocked[enter] = true; break; }
                // Step from x toward the candidate only as far as every free cell stays nonnegative.
                double alpha = 1; int leaving = -1;
                foreach (int j in ids) if (candidate[j] <= 0 && x[j] / (x[j] - candidate[j]) < alpha) { alpha = x[j] / (x[j] - candidate[j]); leaving = j; }
                x += alpha * (candidate - x);
                if (leaving >= 0) x[leaving] = 0;
                foreach (int j in ids) if (x[j] <= 0) { x[j] = 0; free[j] = false; }
            }
            if (!blocked[enter]) Array.Clear(blocked);
        }
    }
}
