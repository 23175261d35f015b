using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

/// <summary>
/// A research kernel supplied and reviewed by the user: the forward matrix (one row per
/// observation, one column per axis node), the observed signal and the axis. It is inverted with
/// the native TRAIn kernel solver as it stands; nothing validates the sequence or the physics
/// that produced the matrix.
/// </summary>
public sealed class ResearchKernel
{
    public string Schema { get; set; } = "pelbetor.research-kernel.v1";
    public string Name { get; set; } = "";
    public string Evidence { get; set; } = "";
    public double[] Axis { get; set; } = [];
    public double[][] Kernel { get; set; } = [];
    public double[] Observed { get; set; } = [];
    public double TerminationFactor { get; set; } = 1.05;

    public ResearchKernelResult Solve(CancellationToken ct)
    {
        if (Schema != "pelbetor.research-kernel.v1") throw new InvalidDataException("Esquema de kernel de investigación desconocido.");
        if (string.IsNullOrWhiteSpace(Evidence)) throw new InvalidOperationException("Documente el origen y la revisión del kernel (Evidence).");
        if (Kernel.Length != Observed.Length || Kernel.Any(row => row is null || row.Length != Axis.Length))
            throw new InvalidDataException("El kernel necesita una fila por observación y una columna por nodo del eje.");
        var settings = new AnalysisSettings { InversionEngine = "native", InversionMethod = "train", GridSize = Axis.Length, TrainTerminationFactor = TerminationFactor };
        var fit = NativeTrain.SolveKernel(Matrix<double>.Build.DenseOfRowArrays(Kernel), Observed, settings, TerminationFactor, ct);
        return new ResearchKernelResult("pelbetor.research-kernel-result.v1", Name, PrimeJson.Hash(this), Axis.ToArray(), fit.Distribution, fit.Prediction, fit.ResidualNorm,
            "Inversión del kernel suministrado; no valida la secuencia ni acredita una reconstrucción SPEN/ultrafast.");
    }
}

public sealed record ResearchKernelResult(string Schema, string Name, string KernelSha256, double[] Axis, double[] Distribution, double[] Prediction, double ResidualNorm, string Notice);
