/*
 * Describes noise in forward responses and a train/test split of observations, and checks both
 * against a given row count. ForwardNoiseModel holds unknown noise, independent per-row sigmas, or
 * a dense covariance. Its Validate method checks the schema, model name, units, evidence and
 * shape. Matrix validates first, then returns null for unknown noise or a fresh covariance copy.
 * ObservationReservation holds a partition of row indices and is validated when Create builds it.
 * Each Snapshot method copies its record's arrays, so later edits to those arrays do not reach the
 * copy.
 */
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

/// <summary>Finite-rank/full forward-response noise, independent from unknown parameters.</summary>
public sealed record ForwardNoiseModel {
    public string Schema { get; init; } = "pelbetor.forward-noise.v1";
    public string Model { get; init; } = "unknown";
    public bool Reviewed { get; init; }
    public string Evidence { get; init; } = "";
    public string Unit { get; init; } = "input-response";
    public double[]? IndependentSigmas { get; init; }
    public double[][]? Covariance { get; init; }
    public string NormalizationProvenance { get; init; } = "";
    private string? declaredCovarianceUnit;
    /// <summary>
    /// The default is Unit with "^2" appended, so Unit "mV" gives "mV^2". A value set explicitly
    /// must equal that exact text, or Validate throws.
    /// </summary>
    public string CovarianceUnit { get => declaredCovarianceUnit ?? Unit + "^2"; init => declaredCovarianceUnit = value; }
    public static ForwardNoiseModel Unknown(string evidence = "", string unit = "input-response") =>
        new() { Evidence = evidence, Unit = unit };
    public static ForwardNoiseModel Independent(double[] sigmas, bool reviewed = false, string evidence = "", string unit = "input-response") =>
        new() { Model = "independent", IndependentSigmas = sigmas.ToArray(), Reviewed = reviewed, Evidence = evidence, Unit = unit };
    public static ForwardNoiseModel Correlated(double[][] covariance, bool reviewed = false, string evidence = "", string unit = "input-response") =>
        new() { Model = "correlated", Covariance = covariance.Select(r => r.ToArray()).ToArray(), Reviewed = reviewed, Evidence = evidence, Unit = unit };
    /// <summary>Creates an immutable value copy so mutable/user arrays cannot alter a reviewed proof between calls.</summary>
    public ForwardNoiseModel Snapshot() => this with {
        IndependentSigmas = IndependentSigmas?.ToArray(),
        Covariance = Covariance?.Select(r => r.ToArray()).ToArray()
    };
    /// <summary>
    /// Checks run in this order: row range, then schema, model and unit, then covariance unit, then
    /// evidence for reviewed models, then the shape for the chosen model. Every model except
    /// unknown is limited to 1024 rows.
    /// </summary>
    public void Validate(int rows) {
        if (rows < 1 || rows > 10000) throw new ArgumentException("Noise rows outside 1–10000 observations.");
        if (Schema != "pelbetor.forward-noise.v1" || Model is not ("unknown" or "independent" or "correlated" or "shared-normalization-delta") || string.IsNullOrWhiteSpace(Unit))
            throw new ArgumentException("Unknown noise schema/model or missing response units.");
        if (CovarianceUnit != Unit + "^2") throw new ArgumentException("Covariance units must equal the square of current response units.");
        if (Reviewed && string.IsNullOrWhiteSpace(Evidence)) throw new ArgumentException("Reviewed noise requires documented evidence.");
        if (Model == "unknown") {
            // Unknown noise must carry no sigmas and no covariance, and cannot be marked reviewed.
            if (Reviewed || IndependentSigmas is not null || Covariance is not null) throw new ArgumentException("Unknown noise cannot claim a reviewed covariance.");
        } else {
            // Dense response/acquisition covariance must never be inferred.  This opt-in model is explicit and bounded.
            if (rows > 1024) throw new ArgumentException("Explicit dense acquisition covariance is limited to 1024 rows; unknown noise remains available for larger inputs.");
            if (Model == "independent") {
                // The s*s tests reject sigmas whose square becomes infinite or zero, such as 1e200
                // or 1e-200. Matrix puts these squares on the diagonal.
                if (Covariance is not null || IndependentSigmas is null || IndependentSigmas.Length != rows || IndependentSigmas.Any(s => !double.IsFinite(s) || s <= 0 || !double.IsFinite(s*s) || !(s*s > 0)))
                    throw new ArgumentException("Individual independent sigmas must be finite, positive, and match acquisitions.");
            } else {
                // Both "correlated" and "shared-normalization-delta" take this branch, and both
                // need a covariance.
                if (IndependentSigmas is not null || Covariance is null) throw new ArgumentException("Correlated noise requires a covariance, not independent sigmas.");
                // An all-zero covariance is accepted only when NormalizationProvenance is set.
                ValidateCovariance(Covariance, rows, allowStructuralZero: !string.IsNullOrWhiteSpace(NormalizationProvenance));
                if (Model == "shared-normalization-delta" && string.IsNullOrWhiteSpace(NormalizationProvenance)) throw new ArgumentException("Shared normalization requires its first-order provenance.");
            }
        }
    }
    public double[][]? Matrix(int rows) {
        Validate(rows);
        if (Model == "unknown") return null;
        // Correlated models get a row-by-row copy of the covariance. Independent models get a
        // diagonal matrix of squared sigmas, so sigmas [2,3] give [[4,0],[0,9]].
        return (Covariance?.Select(r=>r.ToArray()).ToArray()) ?? Enumerable.Range(0,rows).Select(i=>Enumerable.Range(0,rows).Select(j=>i==j?IndependentSigmas![i]*IndependentSigmas[i]:0.0).ToArray()).ToArray();
    }
    internal static void ValidateCovariance(double[][] c, int rows, bool allowStructuralZero = false) {
        if (rows is < 1 or > 1024 || c.Length != rows || c.Any(r => r is null || r.Length != rows || r.Any(v => !double.IsFinite(v))))
            throw new ArgumentException("Covariance dimensions/nonfinite values, or more than 1024 rows.");
        // Scale is the largest absolute diagonal entry. It sets the symmetry tolerance and
        // normalizes the matrix before the eigen decomposition.
        var scale = c.Select((r,i)=>Math.Abs(r[i])).DefaultIfEmpty(0).Max();
        // A scale of zero means every diagonal entry is zero. Such a matrix passes only when every
        // entry is zero and structural zeros are allowed.
        if (!(scale>0)) { if (allowStructuralZero && c.All(r=>r.All(v=>v==0))) return; throw new ArgumentException("All-zero covariance is not a noise estimate."); }
        for (var i=0;i<rows;i++) for (var j=0;j<rows;j++)
            if (c[i][i]<0 || Math.Abs(c[i][j]-c[j][i])>1e-10*scale) throw new ArgumentException("Covariance must be symmetric with nonnegative diagonal.");
        // Divides by scale and averages the matrix with its transpose. This lets the fixed 1e-10
        // eigenvalue tolerance apply whatever the magnitude of the entries.
        var ev = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(rows, rows, (i,j)=>0.5*(c[i][j]/scale + c[j][i]/scale)).Evd(Symmetricity.Symmetric).EigenValues;
        // Rejects indefinite matrices. For example, [[1,2],[2,1]] has eigenvalues 3 and -1.
        if (ev.Any(v => Math.Abs(v.Imaginary) > 1e-10 || v.Real < -1e-10)) throw new ArgumentException("Covariance must be positive semidefinite; correlation cannot be invented.");
    }
}

/// <summary>Evidence that a data partition was reserved before response-dependent optimization, defaults or penalization.</summary>
public sealed record ObservationReservation {
    public string Schema { get; init; } = "pelbetor.observation-reservation.v1";
    /// <summary>A random identity for this reservation, independent of caller-chosen evidence text.</summary>
    public string Revision { get; init; } = Guid.NewGuid().ToString("N");
    public int[] TrainIndices { get; init; } = Array.Empty<int>();
    public int[] TestIndices { get; init; } = Array.Empty<int>();
    public string DecisionEvidence { get; init; } = "";
    public bool BeforeResponseDependentProcessing { get; init; }
    public bool SelectionOnly { get; init; }
    /// <summary>
    /// Copies both index arrays, sets BeforeResponseDependentProcessing, and validates. An invalid
    /// partition therefore throws at creation.
    /// </summary>
    public static ObservationReservation Create(int rows, int[] train, int[] test, string evidence) =>
        new ObservationReservation() { TrainIndices = [.. train], TestIndices = [.. test], DecisionEvidence = evidence,
                BeforeResponseDependentProcessing = true }.Checked(rows);
    private ObservationReservation Checked(int rows) { Validate(rows); return this; }
    public void Validate(int rows) {
        // Init properties can still be set to null, so this is checked before Concat reads the
        // arrays.
        if (TrainIndices is null || TestIndices is null) throw new ArgumentException("Reservation indices are missing.");
        var all = TrainIndices.Concat(TestIndices).ToArray();
        // Training must be nonempty unless SelectionOnly is set. Together the indices must cover 0
        // to rows-1 exactly once each. With rows 4, train [0,2] and test [1,3] pass, but test
        // [1,1] or [1,4] fails.
        if (Schema != "pelbetor.observation-reservation.v1" || string.IsNullOrWhiteSpace(Revision) ||
            !BeforeResponseDependentProcessing || string.IsNullOrWhiteSpace(DecisionEvidence) ||
            TrainIndices.Length == 0 && !SelectionOnly ||
            all.Length != rows || all.Distinct().Count() != rows || all.Any(i => i < 0 || i >= rows))
            throw new ArgumentException("Reservation must partition every acquisition before response-dependent processing, with evidence and nonempty training.");
    }
    /// <summary>
    /// The copy keeps the same Revision, so it shares the original's identity.
    /// </summary>
    public ObservationReservation Snapshot() => this with { TrainIndices=TrainIndices.ToArray(), TestIndices=TestIndices.ToArray() };
}

public sealed record ObservationOperatorRow(int[] SourceIndices, double[] Weights) {
    /// <summary>
    /// Copies both arrays, so the copy does not depend on the caller's arrays.
    /// </summary>
    public ObservationOperatorRow Snapshot() => new(SourceIndices.ToArray(), Weights.ToArray());
}
