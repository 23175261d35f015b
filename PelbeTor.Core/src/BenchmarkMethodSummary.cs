/*
 * Holds one immutable row of benchmark results for a recipe, method and scenario: trial and
 * outcome counts, a selection score, optional mean error measures, mean time and allocation, a
 * coverage value and a promotion flag and status. The constructor copies twenty-two arguments into
 * init-only properties, and Deconstruct hands back the same twenty-two in the same order. One
 * further property is outside both, so it can be set only through an object initializer or a with
 * expression.
 */
namespace PelbeTor.Core;

/// <summary>
/// As a record it gets value equality over every property, including MeanAbsoluteRelativeDError, so
/// two summaries that differ only in that value are not equal. Sealed means no derived type can
/// change that equality.
/// </summary>
public sealed record BenchmarkMethodSummary
{
    /// <summary>
    /// Parameter order is the positional contract that Deconstruct mirrors, so reordering or
    /// inserting a parameter here must be matched there, or positional callers will silently get
    /// values in the wrong slots.
    /// </summary>
    public BenchmarkMethodSummary(
        string RecipeId,
        string Method,
        string Scenario,
        int Trials,
        int Preparations,
        int Executed,
        int Converged,
        int FailedOrNonconverged,
        double SelectionScore,
        double? MeanRelativeDBias,
        double? MeanReservedRelativeError,
        double? MeanShapeWassersteinLogD9,
        double? MeanTotalAmplitudeRelativeError,
        double? MeanMinorAbsoluteError,
        double? MeanFalseComponents,
        double? MeanEdgeFraction,
        double MeanTimeSeconds,
        double MeanManagedAllocatedBytes,
        BinomialCoverage CoverageAllIndependentPreparations,
        int CoverageUnavailable,
        bool NumericalPromotionCandidate,
        string PromotionStatus)
    {
        // Parameters share the property names, so the this. qualifier is what targets the
        // property; without it each line would assign the parameter to itself and leave every
        // property at its default.
        this.RecipeId = RecipeId;
        this.Method = Method;
        this.Scenario = Scenario;
        this.Trials = Trials;
        this.Preparations = Preparations;
        this.Executed = Executed;
        this.Converged = Converged;
        this.FailedOrNonconverged = FailedOrNonconverged;
        this.SelectionScore = SelectionScore;
        this.MeanRelativeDBias = MeanRelativeDBias;
        this.MeanReservedRelativeError = MeanReservedRelativeError;
        this.MeanShapeWassersteinLogD9 = MeanShapeWassersteinLogD9;
        this.MeanTotalAmplitudeRelativeError = MeanTotalAmplitudeRelativeError;
        this.MeanMinorAbsoluteError = MeanMinorAbsoluteError;
        this.MeanFalseComponents = MeanFalseComponents;
        this.MeanEdgeFraction = MeanEdgeFraction;
        this.MeanTimeSeconds = MeanTimeSeconds;
        this.MeanManagedAllocatedBytes = MeanManagedAllocatedBytes;
        this.CoverageAllIndependentPreparations = CoverageAllIndependentPreparations;
        this.CoverageUnavailable = CoverageUnavailable;
        this.NumericalPromotionCandidate = NumericalPromotionCandidate;
        this.PromotionStatus = PromotionStatus;
    }

    public string RecipeId { get; init; }
    public string Method { get; init; }
    public string Scenario { get; init; }
    public int Trials { get; init; }
    public int Preparations { get; init; }
    public int Executed { get; init; }
    public int Converged { get; init; }
    public int FailedOrNonconverged { get; init; }
    public double SelectionScore { get; init; }
    /// <summary>
    /// A null mean stands for no value rather than zero, so readers must check HasValue before
    /// using these seven fields in arithmetic or comparisons.
    /// </summary>
    public double? MeanRelativeDBias { get; init; }
    public double? MeanReservedRelativeError { get; init; }
    public double? MeanShapeWassersteinLogD9 { get; init; }
    public double? MeanTotalAmplitudeRelativeError { get; init; }
    public double? MeanMinorAbsoluteError { get; init; }
    public double? MeanFalseComponents { get; init; }
    public double? MeanEdgeFraction { get; init; }
    public double MeanTimeSeconds { get; init; }
    public double MeanManagedAllocatedBytes { get; init; }
    public BinomialCoverage CoverageAllIndependentPreparations { get; init; }
    public int CoverageUnavailable { get; init; }
    public bool NumericalPromotionCandidate { get; init; }
    public string PromotionStatus { get; init; }
    /// <summary>
    /// Neither the constructor nor Deconstruct touches this value, so it stays null unless a caller
    /// sets it, for example with summary with { MeanAbsoluteRelativeDError = 0.1 }.
    /// </summary>
    public double? MeanAbsoluteRelativeDError { get; init; }

    /// <summary>
    /// Enables var (recipe, method, ...) = summary with exactly twenty-two targets in constructor
    /// order; MeanAbsoluteRelativeDError must be read through its property.
    /// </summary>
    public void Deconstruct(
        out string RecipeId,
        out string Method,
        out string Scenario,
        out int Trials,
        out int Preparations,
        out int Executed,
        out int Converged,
        out int FailedOrNonconverged,
        out double SelectionScore,
        out double? MeanRelativeDBias,
        out double? MeanReservedRelativeError,
        out double? MeanShapeWassersteinLogD9,
        out double? MeanTotalAmplitudeRelativeError,
        out double? MeanMinorAbsoluteError,
        out double? MeanFalseComponents,
        out double? MeanEdgeFraction,
        out double MeanTimeSeconds,
        out double MeanManagedAllocatedBytes,
        out BinomialCoverage CoverageAllIndependentPreparations,
        out int CoverageUnavailable,
        out bool NumericalPromotionCandidate,
        out string PromotionStatus)
    {
        // The this. qualifier reads the property here; an unqualified name would refer to the out
        // parameter itself, which has not yet been assigned.
        RecipeId = this.RecipeId;
        Method = this.Method;
        Scenario = this.Scenario;
        Trials = this.Trials;
        Preparations = this.Preparations;
        Executed = this.Executed;
        Converged = this.Converged;
        FailedOrNonconverged = this.FailedOrNonconverged;
        SelectionScore = this.SelectionScore;
        MeanRelativeDBias = this.MeanRelativeDBias;
        MeanReservedRelativeError = this.MeanReservedRelativeError;
        MeanShapeWassersteinLogD9 = this.MeanShapeWassersteinLogD9;
        MeanTotalAmplitudeRelativeError = this.MeanTotalAmplitudeRelativeError;
        MeanMinorAbsoluteError = this.MeanMinorAbsoluteError;
        MeanFalseComponents = this.MeanFalseComponents;
        MeanEdgeFraction = this.MeanEdgeFraction;
        MeanTimeSeconds = this.MeanTimeSeconds;
        MeanManagedAllocatedBytes = this.MeanManagedAllocatedBytes;
        CoverageAllIndependentPreparations = this.CoverageAllIndependentPreparations;
        CoverageUnavailable = this.CoverageUnavailable;
        NumericalPromotionCandidate = this.NumericalPromotionCandidate;
        PromotionStatus = this.PromotionStatus;
    }
}
