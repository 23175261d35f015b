/*
 * Holds the results of a predictive refinement: the top-level record carries fingerprints,
 * options, measured values, folds and one column record per spectral column. Each column stores
 * several trials plus the index of the chosen one, and the derived members (selected trial, prior
 * use, mode, per-column weights) all read through that index. Acceptance is fixed to false, and
 * validation against a parent revision is handed to a separate static routine.
 */
namespace PelbeTor.Core
{
    using System;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    public sealed record NeuralDosyPredictiveColumn(
        int Index,
        double Ppm,
        double[] Prior,
        NeuralDosyPriorAudit PriorAudit,
        NeuralDosyPredictivePrior[] FoldPriors,
        NeuralDosyPhysicalTrial Reference,
        NeuralDosyPredictiveTrial[] Trials,
        int SelectedTrialIndex,
        double UnslackedResidualBudget,
        double NumericalResidualSlack,
        double[] PredictedSignedNormalized,
        double FirstBinAmount,
        double LastBinAmount,
        string[] Flags)
    {
        /// <summary>
        /// Computed from SelectedTrialIndex and left out of JSON, so only the index is stored; an
        /// index outside Trials throws IndexOutOfRangeException here and in every member built on
        /// it.
        /// </summary>
        [JsonIgnore]
        public NeuralDosyPredictiveTrial Selected => Trials[SelectedTrialIndex];

        public bool UsesNeuralPrior => Selected.UsesNeuralPrior;

        /// <summary>
        /// Both this and UsesNeuralPrior follow the selected trial, so changing SelectedTrialIndex
        /// can switch the reported mode.
        /// </summary>
        public string Mode => UsesNeuralPrior
            ? "training-only-cv-neural-prior-positive-ridge"
            : "physical-only-nnls-reference";

        /// <summary>
        /// Checks every trial, not just the selected one; an empty Trials array gives true because
        /// All is vacuously true.
        /// </summary>
        public bool SelectionComplete => Trials.All(t => t.NumericallyConverged);
    }

    public sealed record NeuralDosyPredictiveRefinement
    {
        public string Schema { get; init; } = "pelbetor.neural-dosy.predictive.v1";
        public string Protocol { get; init; } = "training-only-three-fold-neural-prior-v1";
        public string Status { get; init; } = "requires-review";
        public DateTimeOffset ParentCreatedUtc { get; init; }
        public string ParentRevisionSha256 { get; init; } = "";
        public string InputFingerprint { get; init; } = "";
        public string NativeOutputSha256 { get; init; } = "";
        public string EvidenceSha256 { get; init; } = "";
        public NeuralDosyPhysicalOptions Options { get; init; } = new();
        public double[] MeasuredDSi { get; init; } = [];
        public double[] Ppm { get; init; } = [];
        public double KernelSpectralNormSquared { get; init; }
        public NeuralDosyPredictiveFold[] Folds { get; init; } = [];
        public NeuralDosyPredictiveColumn[] Columns { get; init; } = [];

        /// <summary>
        /// Yields one weight array per column, in Columns order, taken from each selected trial's
        /// full fit; not serialized, so it is rebuilt on each access.
        /// </summary>
        [JsonIgnore]
        public double[][] Weights =>
            Columns.Select(c => c.Selected.FullFit.Weights).ToArray();

        /// <summary>
        /// Always false, whatever the record contains.
        /// </summary>
        public bool ScientificallyAccepted => false;
        public string Notice =>
            "Separate AI + predictive physical refinement, not native DRECT/DREAM. Each fold's neural prior uses training acquisitions only; bmin and bmax always train. Interior acquired observations select lambda, so this is conditional model-selection evidence, not an unbiased outer test, experimental validation or proof of diffusion support. All original signed observations, calibration factors and previous revisions are retained. The unchanged 1.05 NNLS residual budget is operational, not measured noise. No Mn/Mw/PDI or calibrated uncertainty. Lambda zero is explicitly physical-only NNLS; no claim of neural improvement or scientific acceptance.";

        /// <summary>
        /// All checks live in NeuralDosyPredictive.Validate, which receives both this record and
        /// the parent revision.
        /// </summary>
        public void Validate(NeuralDosyRevision revision)
        {
            NeuralDosyPredictive.Validate(this, revision);
        }
    }
}
