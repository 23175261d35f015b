namespace PelbeTor.Core;

/// <summary>
/// Options of the TRAIn-MF signed-v2.2 solver. FixedRank null means predictive rank selection
/// over 1..MaxRank on held-out rows; Sigma is the independently reviewed noise level in Y units
/// (null: model compatibility stays unknown).
/// </summary>
public sealed record TrainMfV22Options
{
    public int? FixedRank { get; init; }
    public int MaxRank { get; init; } = 8;
    public int MaxOuterIterations { get; init; } = 300;
    public int MaxInnerIterations { get; init; } = 2000;
    /// <summary>Relative change of the residual below which the alternating updates are stationary.</summary>
    public double OuterTolerance { get; init; } = 1e-7;
    /// <summary>TRAIn termination factor: the fit stops once its residual is within this multiple of the full NNLS residual.</summary>
    public double TermFactor { get; init; } = 1.02;
    public double? Sigma { get; init; }
    public double DiagnosticAlpha { get; init; } = 0.05;
    /// <summary>Fraction of the log-D span at each end of the grid counted as boundary.</summary>
    public double BoundaryLogFraction { get; init; } = 0.05;
    /// <summary>Signal-mass fraction inside the boundary region above which a column or factor hits the boundary.</summary>
    public double BoundaryMassFraction { get; init; } = 0.05;
    /// <summary>Explicit held-out gradient rows; null uses the deterministic partition of TrainMfV22Solver.CreateValidationRows.</summary>
    public int[]? ValidationRows { get; init; }

    public void Validate()
    {
        if (FixedRank is < 0 || MaxRank < 1)
            throw new ArgumentException("TRAIn-MF signed-v2.2: fixed rank must be ≥0 and maximum rank ≥1.");
        if (MaxOuterIterations < 1 || MaxInnerIterations < 1)
            throw new ArgumentException("TRAIn-MF signed-v2.2: inner and outer iteration limits must be positive.");
        if (!double.IsFinite(OuterTolerance) || OuterTolerance <= 0 || OuterTolerance >= 1 || !double.IsFinite(TermFactor) || TermFactor < 1 || TermFactor > 2)
            throw new ArgumentException("TRAIn-MF signed-v2.2: 0 < outer tolerance < 1 and 1 ≤ termination factor ≤ 2.");
        if (Sigma is { } sigma && (!double.IsFinite(sigma) || sigma <= 0))
            throw new ArgumentException("TRAIn-MF signed-v2.2: sigma must be finite and positive when given.");
        if (!double.IsFinite(DiagnosticAlpha) || DiagnosticAlpha <= 0 || DiagnosticAlpha >= 1 ||
            !double.IsFinite(BoundaryLogFraction) || BoundaryLogFraction <= 0 || BoundaryLogFraction >= .5 ||
            !double.IsFinite(BoundaryMassFraction) || BoundaryMassFraction <= 0 || BoundaryMassFraction >= 1)
            throw new ArgumentException("TRAIn-MF signed-v2.2: alpha and boundary fractions must lie in (0, 1), boundary span below one half.");
        if (ValidationRows is { } rows && (rows.Any(r => r < 0) || rows.Distinct().Count() != rows.Length))
            throw new ArgumentException("TRAIn-MF signed-v2.2: validation rows must be distinct non-negative indices.");
    }
}
