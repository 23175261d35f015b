namespace PelbeTor.Core;

/// <summary>Audit object for pure-Gaussian DOSY projection dictionary fitting.
/// Every field is the numerical-optimizer and settings evidence behind one
/// candidate dictionary; see <see cref="DosyDiffusionProjection"/> for the
/// projection interpretation, its unconditional structural-advice gate and its
/// possible-not-verified caveat.</summary>
public sealed record DosyProjectionOptimizerAudit {
   /// <summary>Scaled bounded active-set Levenberg-Marquardt algorithm and
   /// projected-gradient stopping rule. This describes numerical evidence only,
   /// not the chemistry or acquisition model of the spectra.</summary>
   public string Algorithm { get; init; } =
      "bounded-scaled-active-set-lm-v1";
   /// <summary>DataFit objective being minimized</summary>
   public string ObjectiveDefinition { get; init; } =
      "sum(log10-bin-width*((fitted-continuous)/continuous-maximum)^2); no noise likelihood";
   /// <summary>Projected-gradient stopping statistic; include noise calibration externally when using an absolute threshold</summary>
   public string ProjectedGradientDefinition { get; init; } =
      "Infinity norm of the gradient of one-half the objective, scaled by inverse weighted Jacobian-column norm; outward-bound-blocked coordinates omitted. Not noise-whitened, not an uncertainty or significance statistic.";
   /// <summary>Objective before optimization</summary>
   public double InitialObjective { get; init; }
   /// <summary>Final objective value</summary>
   public double FinalObjective { get; init; }
   /// <summary>Accepted outer iterations</summary>
   public int Iterations { get; init; }
   /// <summary>Objective or Jacobian evaluations</summary>
   public int Evaluations { get; init; }
   /// <summary>Termination code, for example gradient-converged, budget-limited or below-tolerance</summary>
   public string Termination { get; init; } = "";
   /// <summary>Final scaled projected gradient in the relevant domain interior</summary>
   public double ProjectedGradient { get; init; }
   /// <summary>Same units as <see cref="ProjectedGradient"/></summary>
   public double StationarityTolerance { get; init; }
   /// <summary>Projected gradient reached or fell below <see cref="StationarityTolerance"/></summary>
   public bool Stationary { get; init; }
   /// <summary>
   /// Index into Candidates of the chosen fit; -1 means no candidate was selected, so check it
   /// before indexing.
   /// </summary>
   public int SelectedCandidate { get; init; } = -1;
   /// <summary>
   /// False when testing stopped early, so a better candidate may exist among those not tried.
   /// </summary>
   public bool SelectionComplete { get; init; }
   /// <summary>
   /// Set when the evaluation budget ran out before every candidate was tested; the chosen fit is
   /// then a review case, not proof of minimality.
   /// </summary>
   public bool BudgetLimited { get; init; }
   /// <summary>
   /// Defaults to an empty array rather than null, so callers can enumerate it without a null
   /// check.
   /// </summary>
   public DosyProjectionCandidateOptimization[] Candidates { get; init; } = [];
   /// <summary>
   /// The basis count sets model complexity, so a smaller count that meets the residual target wins
   /// over a larger one with a lower objective. Objective values decide only among allocations with
   /// the same total basis count.
   /// </summary>
   public string SelectionDefinition { get; init; } =
      "Fewest tested Gaussian bases reaching the unchanged residual target; compare all allocations at that total count before choosing the lowest objective. If no candidate reaches it, retain the best tested objective and explicit residual. Budget exhaustion is review, not proof of minimality or convergence. Basis count is approximation complexity, not a lobe/species count, confidence interval or noise-calibrated selection.";
}
