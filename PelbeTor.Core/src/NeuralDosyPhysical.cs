/*
 * Records describing a physical refinement of a neural DOSY result. Each column pairs one index
 * and ppm position's prior and audit with a reference trial and candidate trials, and records
 * which one is selected. The refinement record gathers those columns with options, MeasuredDSi,
 * the ppm axis and hash fingerprints, and exposes the selected trials' weights as a matrix. Checks
 * against a parent revision are handed to NeuralDosyPhysical.Validate.
 */
namespace PelbeTor.Core;

public sealed record NeuralDosyPhysicalColumn(
    int Index, double Ppm, double[] Prior, NeuralDosyPriorAudit PriorAudit,
    NeuralDosyPhysicalTrial Reference, NeuralDosyPhysicalTrial[] Trials,
    int SelectedTrialIndex, double UnslackedResidualBudget, double NumericalResidualSlack,
    double[] PredictedSignedNormalized, double DistanceFromNnlsL2,
    double FirstBinAmount, double LastBinAmount, string[] Flags)
{
    /// <summary>
    /// A negative SelectedTrialIndex falls back to Reference; any non-negative index must lie
    /// inside Trials or the lookup throws. It is left out of JSON because it is derived from the
    /// index.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public NeuralDosyPhysicalTrial Selected => SelectedTrialIndex >= 0 ? Trials[SelectedTrialIndex] : Reference;
    public bool UsesNeuralPrior => SelectedTrialIndex >= 0;
    public string Mode => UsesNeuralPrior ? "neural-prior-positive-ridge" : "physical-only-nnls-reference";
    /// <summary>
    /// Enumerable.All returns true on an empty Trials array, so a column with no trials counts as
    /// complete.
    /// </summary>
    public bool SelectionComplete => Trials.All(t => t.NumericallyConverged);
}

public sealed record NeuralDosyPhysicalRefinement
{
    public string Schema { get; init; } = "pelbetor.neural-dosy.physical.v1";
    public string Protocol { get; init; } = "neural-prior-positive-ridge-v1";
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
    public NeuralDosyPhysicalColumn[] Columns { get; init; } = [];
    /// <summary>
    /// One row per column, in Columns order. Each row is the selected trial's Weights array itself,
    /// not a copy.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double[][] Weights => Columns.Select(c => c.Selected.Weights).ToArray();
    /// <summary>
    /// This is false for every refinement, whatever its contents.
    /// </summary>
    public bool ScientificallyAccepted => false;
    public string Notice => "Separate AI + physical positive-ridge reconstruction, not native DRECT/DREAM. All signed original observations are retained; amplitudes are conditional on acquired I(bmin), not I(0), molecular fractions or Mn/Mw/PDI. The 1.05 NNLS residual budget is an operational heuristic, not measured noise. KKT certifies the stated numerical objective only; scientific acceptance and noise compatibility remain unknown. Native signed means/variance, references, temperature factors and earlier revisions are unchanged.";

    public void Validate(NeuralDosyRevision revision) => NeuralDosyPhysical.Validate(this, revision);
}
