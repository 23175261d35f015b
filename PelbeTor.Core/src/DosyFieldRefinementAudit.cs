/*
 * Holds the audit record of a continuous refinement that starts from a seed Gaussian field.
 * Alongside the hashes and the seed field, fixed strings state the objective, optimizer,
 * preconditioning, support limits and normalization that the numbers refer to. Counters, objective
 * and error values, per-axis minimum widths, pass flags and a progress list make up the rest. The
 * class only stores values; defaults are empty strings, zeros, false and empty arrays.
 */
namespace PelbeTor.Core;

public sealed class DosyFieldRefinementAudit
{
    public string Schema { get; set; } = "pelbetor.field-refinement.v1";
    public string InputSha256 { get; set; } = "";
    public string RecipeSha256 { get; set; } = "";
    public string SeedSha256 { get; set; } = "";
    public DosyGaussianField SeedField { get; set; } = new();
    /// <summary>
    /// Dividing the weighted SSE by the weighted target norm makes the objective relative, so it
    /// does not scale with the data's absolute intensity.
    /// </summary>
    public string Objective { get; set; } =
        "0.5*original-cell-weighted-SSE/original-cell-weighted-norm + " +
        "regularizationRelative*sum(nonnegative-unit-L2-coefficients)";
    public string Optimizer { get; set; } =
        "projected-limited-memory-BFGS-Jacobian-diagonal-Armijo-canonical-axis-v3";
    /// <summary>
    /// Only the search path changes: per the text, shape-parameter diagonals are clamped below at
    /// 1e-8, so a flat log-derivative cannot give a zero or infinite inverse.
    /// </summary>
    public string Preconditioning { get; set; } =
        "Positive inverse diagonal of the original-cell unit-L2 Gaussian Jacobian Gram. Coefficient diagonal=1; " +
        "shape diagonal=max(u^2*weighted variance of its log-derivative,1e-8). L-BFGS two-loop uses this " +
        "diagonal with positive curvature scaling; bound-outward gradient entries are zeroed before the search. " +
        "This changes the numerical search, not objective, weights, bounds, targets or budgets.";
    /// <summary>
    /// Widths are bounded below at 0.55 times the nearest seed cell's width and above by the larger
    /// of the floor and the option maximum.
    /// </summary>
    public string SupportPolicy { get; set; } =
        "original ppm segment per seed atom; means inside original axis/segment; widths >=0.55 nearest-seed-cell " +
        "width and <=max(floor,option maximum); no new atoms. V3's local 2*observed-shape catalogue proposal " +
        "width is NOT retained: V4 searches the unchanged global option width domain continuously.";
    /// <summary>
    /// Worked example of the stated target: with maximumOriginalDensity 4, a cell density of 2
    /// scales to 0.5, which is then divided by the square root of the measure-weighted sum of
    /// squared scaled densities.
    /// </summary>
    public string Normalization { get; set; } =
        "Target = original-cell density / maximumOriginalDensity / sqrt(sum(cellMeasure*(density/maximumOriginalDensity)^2)); " +
        "cellMeasure=widthPpm*centerLog10AxisWidth. Internal bins are accumulated in increasing physical axis " +
        "order with the corresponding original weight indices and original center-log cell widths, solely to " +
        "avoid orientation-dependent floating-point search paths; source/output axes and arrays are unchanged. " +
        "Each truncated sampler atom has unit weighted L2 norm on original eligible cells. Parameters u are " +
        "its coefficients divided by original target norm. Objective=.5*relativeSSE+regularizationRelative*sum(u). " +
        "This retains V3's relative L1 convention after dividing V3's grouped objective by its grouped target " +
        "norm; the V4 original-cell/8-sigma operator is not the V3 grouped/4-sigma catalogue objective.";
    public string StoppingReason { get; set; } = "";
    /// <summary>
    /// Atom counts differ in meaning: Initial/FinalAtoms count kept slots, while positive counts
    /// skip slots whose coefficient is exactly zero.
    /// </summary>
    public string CapacityHistory { get; set; } =
        "DictionaryAtoms/DictionaryResourceLimited/DictionaryAudit catalogue metadata describe the preserved V3 seed " +
        "search only; current continuous refinement has its own iteration/stopping audit. InitialAtoms/FinalAtoms " +
        "count preserved parameter slots; positive counts and field.ActiveAtoms exclude exact zero coefficients.";
    /// <summary>
    /// Run counters start at 0 and are only meaningful once a run has set them.
    /// </summary>
    public int Iterations { get; set; }
    public int Evaluations { get; set; }
    public int AcceptedSteps { get; set; }
    public int LineSearchRejections { get; set; }
    public int HistoryRestarts { get; set; }
    public int InitialAtoms { get; set; }
    public int FinalAtoms { get; set; }
    public int InitialPositiveAtoms { get; set; }
    public int FinalPositiveAtoms { get; set; }
    /// <summary>
    /// Both minimum-width arrays default to empty rather than null.
    /// </summary>
    public double[] MinimumSigmaPpm { get; set; } = Array.Empty<double>();
    public double[] MinimumSigmaLog10Q { get; set; } = Array.Empty<double>();
    public double InitialObjective { get; set; }
    public double FinalObjective { get; set; }
    public double InitialRelativeError { get; set; }
    public double FinalRelativeError { get; set; }
    public double FinalPositivePeakResidual { get; set; }
    public double ProjectedGradientInfinityNorm { get; set; }
    public double CoefficientProjectedGradientInfinityNorm { get; set; }
    /// <summary>
    /// These flags default to false, so an audit that was never filled reports neither monotone
    /// progress nor passed criteria.
    /// </summary>
    public bool ObjectiveNonincreasing { get; set; }
    public bool WeightedSseNonincreasing { get; set; }
    public bool GlobalCriterionPassed { get; set; }
    public bool PositivePeakCriterionPassed { get; set; }
    public DosyFieldRefinementStep[] Progress { get; set; } = Array.Empty<DosyFieldRefinementStep>();
}
