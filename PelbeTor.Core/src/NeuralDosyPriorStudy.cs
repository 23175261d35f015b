/*
 * Immutable records describe a cross-validated study in which each fold splits sample indices into
 * training and held-out sets. A predictive trial pairs one full fit with per-fold fits, their
 * held-out predictions and squared errors, and a combined held-out score.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelbeTor.Core;

public sealed record NeuralDosyFoldPartition(
    int Index,
    int[] TrainingIndices,
    int[] HeldOutIndices);

public sealed record NeuralDosyPredictiveFold(
    int Index,
    int[] TrainingIndices,
    int[] HeldOutIndices,
    NeuralDosyRevision NativeRevision,
    string NativeRevisionSha256,
    double KernelSpectralNormSquared);

public sealed record NeuralDosyPredictivePrior(
    int FoldIndex,
    double[] Prior,
    NeuralDosyPriorAudit Audit);

public sealed record NeuralDosyPredictiveFoldTrial(
    int FoldIndex,
    NeuralDosyPhysicalTrial Fit,
    double[] HeldOutPrediction,
    double HeldOutSquaredError);

public sealed record NeuralDosyPredictiveTrial(
    NeuralDosyPhysicalTrial FullFit,
    NeuralDosyPredictiveFoldTrial[] Folds,
    double HeldOutScore,
    bool SelectionEligible)
{
    /// <summary>
    /// True only when the full fit and every fold fit converged; with an empty Folds array, only
    /// the full fit decides.
    /// </summary>
    public bool NumericallyConverged =>
        FullFit.NumericallyConverged &&
        Folds.All(f => f.Fit.NumericallyConverged);

    /// <summary>
    /// A Lambda of zero or below counts as no neural prior.
    /// </summary>
    public bool UsesNeuralPrior => FullFit.Lambda > 0d;
}
