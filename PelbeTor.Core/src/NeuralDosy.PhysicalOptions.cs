namespace PelbeTor.Core;

/// <summary>
/// Physical DECODE-DOSY refinement constraints.
/// </summary>
public sealed record NeuralDosyPhysicalOptions
{
    /// <summary>
    /// Lower edge of the newly measured point-source isotropic diffusion support.
    /// Responsibility: fitting method. Default: 1e-12 m²/s.
    /// </summary>
    public double MinimumMeasuredDSi { get; init; } = 1e-12;

    /// <summary>
    /// Upper edge of the newly measured point-source isotropic diffusion support.
    /// Responsibility: fitting method. Default: 1e-8 m²/s.
    /// </summary>
    public double MaximumMeasuredDSi { get; init; } = 1e-8;

    /// <summary>
    /// Logarithmic DOSY bins spanning the measured support.
    /// Responsibility: inverse problem resolution. Default: 256, bounded to 16–512.
    /// </summary>
    public int Bins { get; init; } = 256;

    /// <summary>
    /// Explicit evidence that the row-to-D domain was audited. Responsibility: evidence control.
    /// </summary>
    public bool Reviewed { get; init; }

    /// <summary>Validates the new physical support and reviewed adapter.</summary>
    public void Validate()
    {
        // Rejects the support unless Reviewed is set, so review is a precondition, not just
        // metadata. Both edges must be finite, the minimum strictly positive and strictly below
        // the maximum, and Bins must lie in 16–512. A NaN edge fails every comparison, so the
        // IsFinite checks are what catch it.
        if (!Reviewed ||
            !double.IsFinite(MinimumMeasuredDSi) || !double.IsFinite(MaximumMeasuredDSi) ||
            MinimumMeasuredDSi <= 0 || MaximumMeasuredDSi <= MinimumMeasuredDSi || Bins is < 16 or > 512 ||
            !double.IsFinite(Math.Log(MaximumMeasuredDSi) - Math.Log(MinimumMeasuredDSi)))
        {
            // A single bilingual message covers every failed rule, so the exception does not say
            // which condition tripped.
            throw new ArgumentException("Revise explícitamente el nuevo espacio D medido de IA + ajuste físico. / Explicitly review the new measured-D support for AI + physical refinement.");
        }
    }
};

/// <summary>
/// Source accounting before renormalising a public DECODE prior.
/// </summary>
/// <param name="NegativeCount">Rows excluded because wᵢ≤0. Responsibility: signed-data diagnostic.</param>
/// <param name="NegativeAbsoluteAmount">Sum of -wᵢ. Responsibility: signed-data diagnostic.</param>
/// <param name="NativePositiveAmount">Positive mass on the reviewed newly measured support.</param>
/// <param name="ZeroPositiveCount">Positive rows whose native value is zero. Responsibility: neural-prior vigilance.</param>
/// <param name="ZeroPositiveAmount">Sum of positive amounts on zero-D rows.</param>
/// <param name="OutOfGridPositiveCount">Positive rows above native logarithmic support.</param>
/// <param name="OutOfGridPositiveAmount">Sum of their excluded raw values.</param>
/// <param name="MappedAmountBeforeNormalization">Native positive amount before mapping absent support to zero.</param>
/// <param name="ConservationError">|1-Σself(Dᵢ)|.</param>
/// <param name="NativeEligibleFirstMoment">Amount D on native-eligible rows before downsampling or renormalisation.</param>
/// <param name="MappedFirstMoment">Σwᵢ_selfD̄ᵢ after mapping to the physical grid.</param>
public sealed record NeuralDosyPriorAudit(
    int NegativeCount,
    double NegativeAbsoluteAmount,
    double NativePositiveAmount,
    int ZeroPositiveCount,
    double ZeroPositiveAmount,
    int OutOfGridPositiveCount,
    double OutOfGridPositiveAmount,
    double MappedAmountBeforeNormalization,
    double ConservationError,
    double NativeEligibleFirstMoment,
    double MappedFirstMoment);

/// <summary>
/// Active-set and bound-constrained KKT certificate of the explicit linear refinement.
/// </summary>
public sealed record NeuralDosyPhysicalCertificate(
    double PrimalViolationScaled,
    double DualViolationScaled,
    double ComplementarityScaled,
    double ActiveGradientScaled)
{
    /// <summary>True only for a numerical KKT certificate; this is not mathematical certification.</summary>
    public bool NumericalKktCertified =>
        PrimalViolationScaled <= 1e-12 && DualViolationScaled <= 1e-8 &&
        ComplementarityScaled <= 1e-8 && ActiveGradientScaled <= 1e-8;
}

/// <summary>One λ candidate of the explicit refinement.</summary>
public sealed record NeuralDosyPhysicalTrial(
    double Lambda,
    double LambdaRatio,
    double[] Weights,
    string SolverStatus,
    int SolverIterations,
    NeuralDosyPhysicalCertificate Certificate,
    double ResidualL2,
    double RelativeResidualL2,
    double PriorDistanceL2,
    double Objective,
    bool WithinReferenceBudget)
{
    /// <summary>True only after an auditable terminal status plus validated numerical KKT certificate.</summary>
    public bool NumericallyConverged =>
        SolverStatus == "completed" && Certificate.NumericalKktCertified;
}
