using System.Runtime.CompilerServices;

namespace PelbeTor.Core;

/// <summary>Statistics of one distinct-b regression over reference observations.</summary>
public sealed record ReferencePointFitStatistics
{
    /// <summary>Retained reference observations, including replicate rows.</summary>
    public required int Rows { get; init; }

    /// <summary>Retained distinct b levels used by the regression.</summary>
    public required int DistinctB { get; init; }

    /// <summary>Measured D parameter pooled from replicates, or null when unavailable.</summary>
    public double? MeasuredD { get; init; }

    /// <summary>Operational measured-D standard error from the regression design, or null.</summary>
    public double? DStandardError { get; init; }

    /// <summary>Coefficient of determination, or null.</summary>
    public double? R2 { get; init; }

    /// <summary>Measured-D SE divided by D, or null when undefined.</summary>
    public double? RelativeStandardError { get; init; }

    /// <summary>RMS retained-row residual divided by the RMS observed intensity, or null.</summary>
    public double? RelativeResidual { get; init; }

    /// <summary>Retained RMS residual as a multiple of the median retained spectral noise proxy, or null.</summary>
    public double? InformationRatio { get; init; }

    /// <summary>Noiseless-regression value for each original observation at its measured b; never a retained flag.</summary>
    public double[] Prediction { get; init; } = [];

    /// <summary>Non-empty only for an unreproduced archived fit.</summary>
    public string Error { get; init; } = "";
}

/// <summary>Deterministic, reproducible evidence for operational reference-point selection.
/// <para>
/// The first failed distinct-b signal/SNR level censors that level and every later level; this is not a
/// claim that those observations are erroneous. Replicates move together. Only independently flagged,
/// isolated outlier b groups may be removed, within the frozen count/span budget.
/// </para>
/// </summary>
public sealed record ReferencePointSelectionEvidence
{
    /// <summary>
    /// The frozen policy that bounds the outlier count/span budget. Validation feeds this same
    /// value back into the assessment, so replacing it makes the archived record fail to reproduce.
    /// </summary>
    public required ReferencePointSelectionPolicy Policy { get; init; }

    /// <summary>Per observation: true when it is not censored by the first-failure rule. This does not say
    /// whether an observed low point failed for a physical or chemical reason.</summary>
    public required bool[] Eligible { get; init; }

    /// <summary>Per observation: true when it is retained in the selected fit.</summary>
    public required bool[] Used { get; init; }

    /// <summary>Explicit reason for each censored, removed or accepted observation.</summary>
    public required string[] Reasons { get; init; }

    /// <summary>Statistics of the full fit, retained alongside the selected fit.</summary>
    public required ReferencePointFitStatistics FullFit { get; init; }

    /// <summary>Statistics of the selected fit.</summary>
    public required ReferencePointFitStatistics SelectedFit { get; init; }

    /// <summary>Rows retained by the same censor/deduplication process, independent of outlier removal.</summary>
    public required int EligibleRows { get; init; }

    /// <summary>
    /// Distinct b levels left after censoring and deduplication, before any outlier removal.
    /// SelectedDistinctB can only be equal or lower.
    /// </summary>
    public required int EligibleDistinctB { get; init; }
    /// <summary>
    /// Rows and distinct b levels in the selected fit. Replicates move together, so removing one b
    /// group lowers SelectedRows by that group's replicate count.
    /// </summary>
    public required int SelectedRows { get; init; }
    public required int SelectedDistinctB { get; init; }
    /// <summary>
    /// Spread of b values before and after removal. The frozen policy limits how far removal may
    /// shrink it.
    /// </summary>
    public required double EligibleBSpan { get; init; }
    public required double SelectedBSpan { get; init; }
    /// <summary>
    /// Observations not used in the selected fit, whether censored or removed.
    /// </summary>
    public required int ExcludedRows { get; init; }

    /// <summary>Number of b groups flagged as isolated outliers.</summary>
    public required int FlaggedGroups { get; init; }

    /// <summary>Complete groups that met both independent flags; each was eligible for exact joint removal, subject to budget.</summary>
    public required int[] CandidateOutlierGroups { get; init; }

    /// <summary>Number of candidate subsets evaluated by the limited search.</summary>
    public required int CandidatesInspected { get; init; }

    /// <summary>Number of leave-one-group-out fits performed.</summary>
    public required int LeaveOneGroupOutFits { get; init; }

    /// <summary>True only when every count/span combination allowed by the frozen policy was checked.</summary>
    public required bool SearchCompleted { get; init; }

    /// <summary>True when the selection was accepted.</summary>
    public required bool Accepted { get; init; }

    /// <summary>Operator explicitly chose an eligible subset and that exact choice was revalidated.</summary>
    public bool ManualSelection { get; init; }

    /// <summary>Selection outcome; <c>requires_review</c> unless the selection was accepted.</summary>
    public required string Status { get; init; }

    /// <summary>SHA-256 of the input observations.</summary>
    public required string InputSha256 { get; init; }

    /// <summary>
    /// SHA-256 of the policy. Validation compares whole-record hashes, so a changed policy shows up
    /// as a mismatch.
    /// </summary>
    public required string PolicySha256 { get; init; }

    /// <summary>Noise compatibility assessment; <c>unknown</c> by default.</summary>
    public string NoiseCompatibility { get; init; } = "unknown";

    /// <summary>
    /// Fixed disclosure carried in every record. It is part of the hashed record, so editing this
    /// text makes earlier archived records fail Validate.
    /// </summary>
    public string Notice { get; init; } =
        "Operational signed mono-exponential reference-point selection. The first failed distinct-b signal/SNR level censors that level and every later level; this is not a claim that those observations are erroneous. Replicates move together. Only independently leave-one-b-group-out flagged, isolated outliers may be removed, within the frozen count/span budget. Maximum retained count takes precedence over R2. Full and selected fits and every original observation must be retained. Selected-fit SE is conditional on this data-dependent selection and uses an operational spectral-noise proxy, not a covariance model or total uncertainty. Noise compatibility, chemical identity, absence of convection and experimental validation remain unknown. No historical calibration or result is changed by this assessment.";

    /// <summary>Validate this assessment against the original archived observations, not a downstream report.</summary>
    /// <param name="bSi">Every original b value.</param>
    /// <param name="intensity">Every original intensity.</param>
    /// <param name="sigmaProxy">Original independent spectral noise or its supplied multiplicative/variance proxy.</param>
    /// <param name="experiments">Original series numbers used for the first-failure rule.</param>
    public void Validate(
        double[] bSi,
        double[] intensity,
        double[] sigmaProxy,
        int[] experiments,
        CancellationToken ct = default)
    {
        // Re-runs the whole selection from the raw arrays with the archived policy, so the check
        // covers censoring, removal and statistics, not just the stored fields. A manual record
        // passes the series numbers of its used rows back in as the operator choice. An automatic
        // record passes null, so the search must arrive at the same subset by itself.
        var recomputed = ReferencePointSelection.Assess(
            bSi, intensity, sigmaProxy, experiments, Policy, ct,
            ManualSelection
                ? experiments.Where((_, i) => Used[i]).ToArray()
                : null);
        // Equality is judged on a hash of the entire record, so any drifted field fails
        // validation, including reasons, counts, status and notice text. A recomputation that
        // differs only in a derived statistic is rejected just the same.
        if (ReferenceHash.Hash(this) != ReferenceHash.Hash(recomputed))
            throw new InvalidDataException(
                "Reference-point selection evidence does not reproduce its preserved observations, policy and decisions.");
    }

    /// <summary>Archive-level validation against the original observations.</summary>
    public void ValidateArchive(
        double[] bSi,
        double[] intensity,
        double[] sigmaProxy,
        int[] experiments)
    {
        // Archive-level checks are delegated, so this method adds no comparison of its own beyond
        // what that call performs.
        ReferenceArchive.Validate(this, bSi, intensity, sigmaProxy, experiments);
    }
}
