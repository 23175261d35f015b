/*
 * Fits amplitudes for a fixed set of field component shapes against a map. It solves a bounded
 * quadratic program and, each round, adds the worst residual cell as a new constraint row,
 * stopping once both the global and peak targets hold or the loop runs out of useful cuts.
 * FitResidualGeometry drives the rounds through PeakProblem, SolvePeakQp and MeasurePeakField.
 * ResidualQpAudit copies the chosen fit and its certificate into a report. The remaining helpers
 * compare and check peak metrics and test the Gram matrix with a Cholesky factorization.
 */
using MathNet.Numerics.LinearAlgebra;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace PelbeTor.Core;

public static partial class GaussianFieldDictionary {
	/// <summary>
	/// Returns the first round that meets both targets. Failing that, it returns the first
	/// certified round, flagged as box fallback and carrying the whole trace. If no round was
	/// certified, it returns the last round.
	/// </summary>
	private static ResidualFit FitResidualGeometry(DosyGaussianField parent, DosyMapResult map, double[] axis, DosyFieldComponent[] shapes, DosyFieldOptions options, CancellationToken ct) {
		DosyGaussianField shapeField = AnalysisRunner.Clone(parent); shapeField.Components = [.. shapes];
		PeakProblem problem = new(map, axis, shapeField, options, ct);
		// The default fallback reason applies when the round limit is reached or a worst cell
		// repeats.
		DosyFieldPeakRefinementOptions o = options.ResidualRefinement.CoefficientQp; List<int> cuts = []; List<DosyFieldPeakStep> trace = []; ResidualFit? first = null, last = null; int iterations = 0; string fallback = "certified_box_fallback_after_rejected_peak_qp";
		for (int round = 0; round < o.MaximumConstraintRounds; round++) {
			ct.ThrowIfCancellationRequested(); var rows = problem.ConstraintRows(cuts, 7.105427357601002e-15);
			var solution = SolvePeakQp(problem.Hessian, problem.Correlation, options.RegularizationRelative, rows.Rows, rows.Bounds, shapes.Length, o.MaximumQpIterations, o.OptimalityTolerance, ct); iterations += solution.Iterations;
			// Solver coefficients are per unit and are scaled by AmplitudeScale[k]; coefficient
			// 0.5 with scale 4 gives amplitude 2.
			DosyGaussianField candidate = AnalysisRunner.Clone(shapeField); candidate.Components = [.. shapes.Select((c,k)=>c with { Amplitude=solution.Coefficients[k]*problem.AmplitudeScale[k] })];
			var metrics = MeasurePeakField(candidate, map, axis, solution.Coefficients, options.RegularizationRelative, ct);
			// Certification needs convergence and every coefficient inside [0,1]; with no shapes,
			// All is vacuously true.
			bool certified = solution.Converged && solution.Coefficients.All(c=>c>=0 && c<=1);
			bool strict = certified && metrics.RelativeError<=options.TargetRelativeError && metrics.PositivePeakResidual<=problem.PeakTarget;
			trace.Add(new DosyFieldPeakStep(round+1, cuts.Count, solution.Iterations, metrics.RelativeError, metrics.PositivePeakResidual, solution.Certificate.Kkt));
			last = new ResidualFit(candidate, problem, solution.Coefficients, solution.Certificate, rows.Rows, rows.Bounds, [.. cuts], round+1, certified, strict, false, strict? "strict_global_and_peak_targets_reached" : certified ? "certified_partial" : "qp_uncertified_requires_review", metrics, [.. trace], round+1, iterations);
			// Breaking on an uncertified round keeps any earlier certified round in first, so the
			// return below prefers it over the failed one.
			if (!certified) break; first ??= last;
			if (strict) return last;
			var worst = problem.WorstCell(solution.Coefficients);
			if (!problem.HasSupport(worst.Index)) { fallback="unsupported_residual_cell_certified_box_fallback"; break; }
			// A cell that is already cut would reproduce the same problem, so the loop stops
			// instead of repeating it.
			if (cuts.Contains(worst.Index)) break; cuts.Add(worst.Index);
		}
		// The fallback keeps the first certified coefficients but reports the trace, call count
		// and iterations of all rounds.
		if (first is not null) return first with { BoxFallback=true, Trace=[.. trace], Calls=trace.Count, Iterations=iterations, Stop=fallback }; return last!;
	}
	/// <summary>
	/// FullCellPeakFeasible and PeakCriterionPassed use the same test. Each array is copied into a
	/// new array for the report.
	/// </summary>
	private static DosyFieldResidualQpAudit ResidualQpAudit(ResidualFit fit, int ppmCells, int axisCells, DosyFieldOptions options) => new() {
		StoppingReason=fit.Stop, QpConverged=fit.Certified,
		HessianPositiveDefinite=PositiveDefiniteGram(fit.Problem.Hessian, fit.Coefficients.Length), FullCellPeakFeasible=fit.Metrics.PositivePeakResidual<=fit.Problem.PeakTarget,
		GlobalCriterionPassed=fit.Metrics.RelativeError<=options.TargetRelativeError, PeakCriterionPassed=fit.Metrics.PositivePeakResidual<=fit.Problem.PeakTarget, CertifiedBoxFallback=fit.BoxFallback,
		OriginalPpmCells=ppmCells, OriginalAxisCells=axisCells, CertificateRound=fit.CertificateRound, QpIterations=fit.Iterations, PrimalViolation=fit.Certificate.Primal, DualViolation=fit.Certificate.Dual,
		StationarityInfinityNorm=fit.Certificate.Stationarity, ComplementarityInfinityNorm=fit.Certificate.Complementarity, KktResidual=fit.Certificate.Kkt,
		FullCellPeakViolation=Math.Max(0, fit.Metrics.PositivePeakResidual-fit.Problem.PeakTarget), Metrics=fit.Metrics, Components=[.. fit.Field.Components], CoefficientsUnitL2=[.. fit.Coefficients], AmplitudePerUnitCoefficient=[.. fit.Problem.AmplitudeScale], Hessian=[.. fit.Problem.Hessian], Correlation=[.. fit.Problem.Correlation], CutCellIndices=[.. fit.Cuts], CutRows=[.. fit.Rows], CutBounds=[.. fit.Bounds], DualMultipliers=[.. fit.Certificate.Multipliers], Progress=[.. fit.Trace] };
	/// <summary>
	/// The tolerance is 1e-12 times the larger magnitude, floored at 1, so it is absolute near
	/// zero; 1e6 against 1e6+5e-7 passes because the limit is 1e-6. NaN or infinity fails.
	/// </summary>
	private static bool PeakNear(double a,double b)=>double.IsFinite(a)&&double.IsFinite(b)&&Math.Abs(a-b)<=1e-12*Math.Max(1,Math.Max(Math.Abs(a),Math.Abs(b)));
	/// <summary>
	/// Requires finite values, nonnegative metrics apart from relative area error (at least -1),
	/// and overshoot minus unassigned equal to relative area error within 1e-10; overshoot 0.1 with
	/// unassigned 0.3 needs -0.2.
	/// </summary>
	private static bool PeakMetricsValid(DosyFieldPeakMetrics m)=>new[]{m.RelativeError,m.PositivePeakResidual,m.RelativeAreaError,m.PositiveOvershootAreaFraction,m.UnassignedAreaFraction,m.Objective}.All(double.IsFinite)&&m.RelativeError>=0&&m.PositivePeakResidual>=0&&m.RelativeAreaError>=-1&&m.PositiveOvershootAreaFraction>=0&&m.UnassignedAreaFraction>=0&&m.Objective>=0&&Math.Abs(m.PositiveOvershootAreaFraction-m.UnassignedAreaFraction-m.RelativeAreaError)<=1e-10;
	private static bool PeakMetricsNear(DosyFieldPeakMetrics a,DosyFieldPeakMetrics b)=>PeakNear(a.RelativeError,b.RelativeError)&&PeakNear(a.PositivePeakResidual,b.PositivePeakResidual)&&PeakNear(a.RelativeAreaError,b.RelativeAreaError)&&PeakNear(a.PositiveOvershootAreaFraction,b.PositiveOvershootAreaFraction)&&PeakNear(a.UnassignedAreaFraction,b.UnassignedAreaFraction)&&PeakNear(a.Objective,b.Objective);
	/// <summary>
	/// h is read as a row-major n by n matrix; a failed Cholesky factorization is rethrown as
	/// InvalidDataException.
	/// </summary>
	private static void RequirePositiveDefiniteGram(double[] h,int n){try{Matrix<double>.Build.Dense(n,n,(i,j)=>h[i*n+j]).Cholesky();}catch(ArgumentException){throw new InvalidDataException("A certified peak QP requires a positive-definite unmodified Gram matrix; no ridge or indefinite KKT certificate is accepted.");}}
	/// <summary>
	/// Turns the throwing check into a boolean for the audit.
	/// </summary>
	private static bool PositiveDefiniteGram(double[] h,int n){try{RequirePositiveDefiniteGram(h,n);return true;}catch(InvalidDataException){return false;}}
}
