/*
 * Checks that a caller explicitly chose the one supported portable backend with a matching recipe,
 * then runs the portable projected train solver on each signed column against a kernel rebuilt
 * from the settings' log grid. ValidateBackend is called again inside Solve, so a batch cannot run
 * on settings that fail the recipe. Axis produces the only display axis Solve accepts. Mean is a
 * standalone averaging helper.
 */
using System.Text.Json;
using System.Runtime.CompilerServices;

namespace PelbeTor.Core;

public static class PortableBruker2DAdapter
{
    public const string Backend = "pelbetor-train-portable-projected-v5";
    /// <summary>
    /// A null backend returns false, and any other string that differs from Backend throws. Past
    /// that, settings must match the fixed recipe and also pass InversionSettings.Validate; only
    /// then is true returned.
    /// </summary>
    public static bool ValidateBackend(string? backend, AnalysisSettings settings)
    {
        if (backend is null) return false;
        if (backend != Backend) throw new InvalidOperationException("Unknown explicit 2rr backend; legacy is null, not a fallback.");
        if (settings.InversionEngine != "native" || settings.InversionMethod != "train" || settings.InversionAxisMode != "diffusion" || settings.GridSpacing != "log" || settings.AutomaticSupport is not null || settings.SupportPolicy is not null || settings.GridSize is < 64 or > 512 || settings.MaxIterations is < 1 or > 10_000)
            throw new InvalidOperationException("Portable 2rr beta requires an explicit native/train, manual logarithmic measured-D recipe.");
        InversionSettings.Validate(settings);
        return true;
    }
    public static double[] Axis(AnalysisSettings settings) => PortableKernelGrid.LogGrid(settings.MinimumDiffusion, settings.MaximumDiffusion, settings.GridSize);
    public static double Mean(IEnumerable<double> values)
    {
        var finite = values.ToArray();
        if (finite.Length == 0 || finite.Any(v => !double.IsFinite(v))) throw new InvalidDataException("Finite nonempty original bin required.");
        // Each value is divided by the largest magnitude before summing, so the running sum cannot
        // overflow. For example, [3, -6] gives a maximum of 6 and a scaled sum of 0.5 - 1 = -0.5,
        // so the mean is 6 * (-0.5 / 2) = -1.5.
        double maximum = 0; foreach (double value in finite) maximum = Math.Max(maximum, Math.Abs(value));
        if (maximum == 0) return 0;
        double scaled = 0;
        foreach (double value in finite) scaled += value / maximum;
        double mean = maximum * (scaled / finite.Length);
        if (!double.IsFinite(mean)) throw new InvalidDataException("Portable bin-mean overflow.");
        return mean;
    }
    public static InversionBatch Solve(double[] displayAxis, double[] bSi, double[][] normalizedSignedColumns, AnalysisSettings settings, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ValidateBackend(Backend, settings);
        // The comparison is exact element by element, so the axis must be regenerated from these
        // same settings rather than built some other way.
        if (!displayAxis.SequenceEqual(Axis(settings))) throw new InvalidDataException("Portable display axis is not its declared grid.");
        // Each display-axis value is multiplied by 1e-9 before the kernel is built. The kernel is
        // built once and shared by every column.
        var physical = PortableKernelGrid.PhysicalKernel(bSi, displayAxis.Select(value => value * 1e-9).ToArray());
        var fits = new InversionFit[normalizedSignedColumns.Length]; var candidates = new AlphaCandidate[normalizedSignedColumns.Length][];
        for (int P = 0; P < fits.Length; P++)
        {
            ct.ThrowIfCancellationRequested();
            // Each column is solved on its own. Cancellation is checked both before each column
            // and inside the solver.
            var value = PortableTrainProjected.SolveSignedTrain(physical, normalizedSignedColumns[P], settings.TrainTerminationFactor, settings.MaxIterations, ct);
            fits[P] = new InversionFit(value.distribution, value.prediction, value.residualNorm, double.NaN, value.alpha, value.iterations, value.exitReason, value.converged, value.noiseLevel, value.residualHistory) {
                ParameterName = value.parameterName, Representation = value.representation, InputNormalizationScale = value.inputNormalizationScale,
                NnlsDiagnostics = new NnlsResult(value.nnlsDiagnostics.x, value.nnlsDiagnostics.residual, value.nnlsDiagnostics.lambda, value.nnlsDiagnostics.residualSquared, value.nnlsDiagnostics.exitFlag, value.nnlsDiagnostics.outerIterations, value.nnlsDiagnostics.innerIterations, value.nnlsDiagnostics.tolerance)
            };
            // No alpha candidates are produced, so each entry is an empty array.
            candidates[P] = [];
        }
        return new InversionBatch(fits, candidates, "native-portable-beta:" + Backend, "train-portable-projected-v5");
    }
}
