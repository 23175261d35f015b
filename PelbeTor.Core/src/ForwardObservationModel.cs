/*
 * Holds a linear forward model that maps weights on a grid of diffusion coefficients D to signal
 * amplitudes at b-values. Each kernel entry is a weighted sum of exp(-b·D) over original
 * acquisition rows. FromMeasured starts with one row per acquisition. Regrid, Aggregate,
 * AggregateMeans, Select, NormalizeShared, WithNoise and WithObserved each return a deep snapshot
 * with a new Revision, SourceRevision pointing to the predecessor and, for most, a step appended
 * to ProcessingTrace, then revalidate it. RowOperator indices always point back into SourceBSi, so
 * provenance and train/test disjointness are judged on original acquisitions, and covariance is
 * carried through every linear step.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed record ForwardObservationModel
{
    /// <summary>
    /// ValidateDimensions accepts only this exact schema string, so any other value makes the
    /// record invalid.
    /// </summary>
    public string Schema { get; init; } = "pelbetor.forward-observation.v1";
    /// <summary>
    /// Each instance gets a fresh GUID; every derived model sets SourceRevision to its parent's
    /// Revision, forming a chain back to the measured model.
    /// </summary>
    public string Revision { get; init; } = Guid.NewGuid().ToString("N");
    public string SourceRevision { get; init; } = "";
    public string BUnit { get; init; } = "s/m2";
    public string DUnit { get; init; } = "m2/s";
    public string AmplitudeUnit { get; init; } = "input-response";
    public string CoefficientUnit { get; init; } = "input-response";
    /// <summary>
    /// Equal units cancel; after NormalizeShared the amplitude unit becomes "ratio" while the
    /// coefficient unit stays, giving for example "ratio/(input-response)".
    /// </summary>
    public string KernelValueUnit => AmplitudeUnit == CoefficientUnit ? "dimensionless" : $"{AmplitudeUnit}/({CoefficientUnit})";
    public string EncodingEvidence { get; init; } = "";
    public double[] SourceBSi { get; init; } = [];
    public double[] BDisplaySi { get; init; } = [];
    public double[] MeasuredDSi { get; init; } = [];
    public double[][] KernelRows { get; init; } = [];
    public ObservationOperatorRow[] RowOperator { get; init; } = [];
    public double[]? Observed { get; init; }
    public double[][]? Covariance { get; init; }
    public ForwardNoiseModel Noise { get; init; } = ForwardNoiseModel.Unknown("", "input-response");
    public ObservationReservation? Reservation { get; init; }
    public string[] ProcessingTrace { get; init; } = ["measured-kernel"];
    /// <summary>
    /// Original source rows whose observed values fed response-dependent preprocessing, such as a
    /// normalization denominator; test rows may never draw on them.
    /// </summary>
    public int[] ResponseDependentSourceIndices { get; init; } = [];
    public DiffusionAcquisitionAudit? AcquisitionAudit { get; init; }
    /// <summary>
    /// True only when no shared normalization was applied and every row averages sources sharing
    /// one b-value with weights summing to 1; a mean of two b=1000 repeats qualifies, a mean of b=0
    /// and b=1000 does not, and NormalizeShared breaks it because weights are divided by the
    /// denominator.
    /// </summary>
    [JsonIgnore] public bool UsesSingleBKernel => !ProcessingTrace.Any(p => p.StartsWith("delta-method shared", StringComparison.Ordinal)) && RowOperator.All(r => r.SourceIndices.Select(i => SourceBSi[i]).Distinct().Count() == 1 && Math.Abs(r.Weights.Sum() - 1) <= 1e-12);
    [JsonIgnore] public bool HasNonNominalRows => !UsesSingleBKernel;
    [JsonIgnore]
    public bool HasResponseDependentProcessing => ResponseDependentSourceIndices.Length != 0
        || AmplitudeUnit == "ratio"
        || Noise.Model == "shared-normalization-delta"
        || ProcessingTrace.Any(p => p.StartsWith("delta-method shared", StringComparison.Ordinal));

    [JsonIgnore] public int ObservationCount => BDisplaySi.Length;

    /// <summary>
    /// Copies the inputs, gives row i the operator {i: 1}, and takes both amplitude and coefficient
    /// units from the noise model, so the first validated kernel is plain exp(-b·D).
    /// </summary>
    public static ForwardObservationModel FromMeasured(double[] bSi, double[] measuredDSi,
        double[]? observed = null, ForwardNoiseModel? noise = null, ObservationReservation? reservation = null,
        string encodingEvidence = "", CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(bSi); ArgumentNullException.ThrowIfNull(measuredDSi);
        ct.ThrowIfCancellationRequested();
        noise = (noise ?? ForwardNoiseModel.Unknown("", "input-response")).Snapshot();
        var m = new ForwardObservationModel
        {
            SourceBSi = [.. bSi], BDisplaySi = [.. bSi], MeasuredDSi = [.. measuredDSi], Observed = observed is null ? null : [.. observed],
            RowOperator = [.. Enumerable.Range(0, bSi.Length).Select(i => new ObservationOperatorRow([i], [1]))],
            Noise = noise, Covariance = noise.Matrix(bSi.Length), Reservation = reservation?.Snapshot(),
            EncodingEvidence = encodingEvidence, AmplitudeUnit = noise.Unit, CoefficientUnit = noise.Unit
        };
        // Dimensions are checked before BuildKernel because the kernel is still empty here and the
        // full Validate would reject it.
        m.ValidateDimensions();
        m = m with { KernelRows = BuildKernel(m.SourceBSi, m.MeasuredDSi, m.RowOperator, ct) };
        m.Validate();
        ct.ThrowIfCancellationRequested();
        return m;
    }

    /// <summary>
    /// Every array is copied and nested objects are taken through their own Snapshot, so a later
    /// `with` on the result does not share the arrays assigned here.
    /// </summary>
    public ForwardObservationModel Snapshot() => this with
    {
        SourceBSi = [.. SourceBSi], BDisplaySi = [.. BDisplaySi], MeasuredDSi = [.. MeasuredDSi],
        Observed = Observed is null ? null : [.. Observed],
        KernelRows = KernelRows.Select(r => r.ToArray()).ToArray(),
        RowOperator = RowOperator.Select(r => r.Snapshot()).ToArray(),
        Covariance = Covariance?.Select(r => r.ToArray()).ToArray(),
        Noise = Noise.Snapshot(), Reservation = Reservation?.Snapshot(), ProcessingTrace = [.. ProcessingTrace],
        ResponseDependentSourceIndices = [.. ResponseDependentSourceIndices],
        AcquisitionAudit = AcquisitionAudit?.Snapshot()
    };

    /// <summary>
    /// Checks everything except the kernel, so it can run before KernelRows exists.
    /// </summary>
    void ValidateDimensions()
    {
        if (SourceBSi is null || BDisplaySi is null || MeasuredDSi is null || RowOperator is null || Noise is null || ProcessingTrace is null || ResponseDependentSourceIndices is null) throw new ArgumentException("Measured forward-model arrays/noise/provenance are missing.");
        if (ProcessingTrace.Any(operation => operation is null)) throw new ArgumentException("Forward processing trace contains a missing operation.");
        int m = BDisplaySi.Length;
        // Limits are at most 10000 sources and rows, 8192 D values and 8,000,000 kernel entries;
        // 1000 rows with 8000 D values is exactly at the limit. b may be zero, D must be strictly
        // positive.
        if (Schema != "pelbetor.forward-observation.v1" || string.IsNullOrWhiteSpace(Revision) || BUnit != "s/m2" || DUnit != "m2/s" || string.IsNullOrWhiteSpace(AmplitudeUnit) || string.IsNullOrWhiteSpace(CoefficientUnit)
            || SourceBSi.Length is < 1 or > 10000 || m is < 1 or > 10000 || MeasuredDSi.Length is < 1 or > 8192 || (long)m * MeasuredDSi.Length > 8_000_000 || SourceBSi.Any(b => !double.IsFinite(b) || b < 0) || BDisplaySi.Any(b => !double.IsFinite(b) || b < 0) || MeasuredDSi.Any(d => !double.IsFinite(d) || d <= 0) || Observed is not null && (Observed.Length != m || Observed.Any(y => !double.IsFinite(y))) || RowOperator.Length != m)
            throw new ArgumentException("Measured forward-model dimensions, finite signed response and SI units are required.");
        // Every row must name at least one distinct in-range source with a finite positive weight;
        // zero weights are not allowed, which is why Aggregate drops them.
        foreach (var r in RowOperator)
            if (r is null || r.SourceIndices is null || r.Weights is null || r.SourceIndices.Length == 0 || r.SourceIndices.Length != r.Weights.Length || r.SourceIndices.Distinct().Count() != r.SourceIndices.Length || r.SourceIndices.Any(i => i < 0 || i >= SourceBSi.Length) || r.Weights.Any(w => !double.IsFinite(w) || w <= 0) || !double.IsFinite(r.Weights.Sum())) throw new ArgumentException("Invalid sparse observation operator.");
        if (ResponseDependentSourceIndices.Distinct().Count() != ResponseDependentSourceIndices.Length || ResponseDependentSourceIndices.Any(i => i < 0 || i >= SourceBSi.Length)) throw new ArgumentException("Response-dependent preprocessing sources do not match ORIGINAL acquisition rows.");
        // The displayed b of each row must match the mean recomputed from its sources within a
        // relative 1e-12, so BDisplaySi cannot drift from RowOperator.
        for (int i = 0; i < m; i++)
        {
            var expected = SourceCoordinateMean(SourceBSi, RowOperator[i]);
            if (Math.Abs(BDisplaySi[i] - expected) > 1e-12 * Math.Max(1, Math.Abs(expected))) throw new ArgumentException("Displayed b disagrees with source row coordinates.");
        }
        if (Noise.Unit != AmplitudeUnit) throw new ArgumentException("Noise and response units differ.");
        Noise.Validate(m);
        Reservation?.Validate(m);
        // Train and test rows must not share any original source, checked through
        // IsSourceDisjointPartition.
        if (Reservation != null && !IsSourceDisjointPartition(Reservation.TrainIndices, Reservation.TestIndices)) throw new ArgumentException("A reserved partition shares ORIGINAL observations or an observed preprocessing denominator with training.");
        // A covariance must exist exactly when the noise model is known; an "unknown" model with a
        // matrix, or a known one without, is rejected.
        if ((Covariance is null) != (Noise.Model == "unknown")) throw new ArgumentException("Missing/invented covariance.");
        if (Covariance is not null)
        {
            ForwardNoiseModel.ValidateCovariance(Covariance, m, !string.IsNullOrWhiteSpace(Noise.NormalizationProvenance));
            var expected = Noise.Matrix(m);
            // Comparison is exact with no tolerance, so Covariance must be produced by
            // Noise.Matrix itself.
            for (int i = 0; i < m; i++) for (int j = 0; j < m; j++) if (Covariance[i][j] != expected[i][j]) throw new ArgumentException("Observation covariance differs from its declared noise model.");
        }
        if (AcquisitionAudit is not null)
        {
            AcquisitionAudit.Validate();
            // Audit b-values must equal SourceBSi element by element, in the same order.
            if (!AcquisitionAudit.MeasuredBSi.SequenceEqual(SourceBSi)) throw new ArgumentException("Acquisition evidence does not match ORIGINAL measured b rows.");
        }
    }
    /// <summary>
    /// Adds kernel checks on top of ValidateDimensions: the shape is rows by D values and every
    /// entry is finite and nonnegative.
    /// </summary>
    public void Validate()
    {
        ValidateDimensions();
        if (KernelRows is null || KernelRows.Length != ObservationCount || KernelRows.Any(r => r is null || r.Length != MeasuredDSi.Length || r.Any(v => !double.IsFinite(v) || v < 0))) throw new ArgumentException("Invalid measured kernel.");
        for (int i = 0; i < ObservationCount; i++) for (int s = 0; s < MeasuredDSi.Length; s++)
        {
            // Recomputes the entry from the operator; the difference is judged relative to the
            // larger of the two values, and a pair that is both zero is skipped.
            var measured = RowOperator[i].SourceIndices.Select((k, q) => RowOperator[i].Weights[q] * Math.Exp(-SourceBSi[k] * MeasuredDSi[s])).Sum();
            var scale = Math.Max(measured, KernelRows[i][s]);
            if (scale > 0 && Math.Abs(KernelRows[i][s] / scale - measured / scale) > 1e-12) throw new ArgumentException("Kernel disagrees with the measured-coordinate row operator.");
        }
    }
    /// <summary>
    /// Entry [i][j] is the sum over row i's sources of weight·exp(-b·D_j); for sources b=0 and
    /// b=1000 with weights 0.5 and D=0.001 this gives 0.5 + 0.5·e^-1 ≈ 0.684.
    /// </summary>
    static double[][] BuildKernel(double[] b, double[] d, ObservationOperatorRow[] rows, CancellationToken ct)
    {
        var result = new double[rows.Length][];
        for (int i = 0; i < rows.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            result[i] = new double[d.Length]; for (int j = 0; j < d.Length; j++) result[i][j] = rows[i].SourceIndices.Select((n, q) => rows[i].Weights[q] * Math.Exp(-b[n] * d[j])).Sum();
        }
        return result;
    }
    /// <summary>
    /// Matrix-vector product: result[i] is the sum over D of KernelRows[i][s]·integratedWeights[s];
    /// weights may be negative but must be finite and match the D grid.
    /// </summary>
    public double[] Predict(double[] integratedWeights, CancellationToken ct = default)
    {
        if (integratedWeights.Length != MeasuredDSi.Length || integratedWeights.Any(w => !double.IsFinite(w))) throw new ArgumentException("Prediction weights do not match measured D.");
        var result = new double[ObservationCount];
        for (int i = 0; i < result.Length; i++) { ct.ThrowIfCancellationRequested(); result[i] = KernelRows[i].Zip(integratedWeights, (a, b) => a * b).Sum(); }
        return result;
    }
    /// <summary>
    /// Replaces only the observed vector; Validate then enforces its length and finiteness.
    /// </summary>
    public ForwardObservationModel WithObserved(double[] observed)
    {
        var next = Snapshot() with{Observed=[.. observed],Revision=Guid.NewGuid().ToString("N"),SourceRevision=Revision};
        next.Validate(); return next;
    }
    /// <summary>
    /// Maps current row indices to original sources. Rows averaging sources {0,1} and {1,2} are not
    /// disjoint because source 1 is shared, and a test row touching any response-dependent source
    /// also fails.
    /// </summary>
    public bool IsSourceDisjointPartition(int[] trainIndices, int[] testIndices)
    {
        if (trainIndices.Concat(testIndices).Any(i => i < 0 || i >= ObservationCount)) throw new ArgumentException("Partition index outside current observation rows.");
        var train = trainIndices.SelectMany(i => RowOperator[i].SourceIndices).ToHashSet();
        var test = testIndices.SelectMany(i => RowOperator[i].SourceIndices).ToHashSet();
        return !train.Overlaps(test) && !test.Overlaps(ResponseDependentSourceIndices);
    }
    /// <summary>
    /// The unit must match the current amplitude unit, and covariance is regenerated from the new
    /// noise so the exact-equality check holds.
    /// </summary>
    public ForwardObservationModel WithNoise(ForwardNoiseModel noise)
    {
        ArgumentNullException.ThrowIfNull(noise);
        noise = noise.Snapshot();
        if (noise.Unit != AmplitudeUnit) throw new ArgumentException("Noise units must match current response units.");
        var next = Snapshot() with { Revision = Guid.NewGuid().ToString("N"), SourceRevision = Revision, Noise = noise, Covariance = noise.Matrix(ObservationCount), ProcessingTrace = [.. ProcessingTrace, "current-observation-noise-declared"] };
        next.Validate();
        return next;
    }
    /// <summary>
    /// Rebuilds the kernel from the original b-values and operator weights rather than resampling
    /// the old kernel, so normalization already folded into the weights carries over.
    /// </summary>
    public ForwardObservationModel Regrid(double[] measuredDSi, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var next = Snapshot() with { MeasuredDSi = [.. measuredDSi], Revision = Guid.NewGuid().ToString("N"), SourceRevision = Revision };
        // Checks the new D grid before BuildKernel allocates rows of that length.
        next.ValidateDimensions();
        next = next with { KernelRows = BuildKernel(SourceBSi, measuredDSi, RowOperator, ct), ProcessingTrace = [.. ProcessingTrace, "regrid-original-measured-kernel"] };
        next.Validate();
        ct.ThrowIfCancellationRequested();
        return next;
    }
    /// <summary>
    /// Each row of rowWeights is a convex combination of current observations within 1e-12; zero
    /// weights are dropped so the sparse operator keeps only positive entries.
    /// </summary>
    public ForwardObservationModel Aggregate(double[][] rowWeights, CancellationToken ct = default)
    {
        if (rowWeights.Length is < 1 or > 10000 || (long)rowWeights.Length * ObservationCount > 8_000_000 || rowWeights.Any(r => r is null || r.Length != ObservationCount || r.Any(w => !double.IsFinite(w) || w < 0) || Math.Abs(r.Sum() - 1) > 1e-12)) throw new ArgumentException("Aggregation rows must be finite, nonnegative, match observations and sum to one.");
        var ops = rowWeights.Select(r => new ObservationOperatorRow([.. Enumerable.Range(0, r.Length).Where(i => r[i] > 0)], [.. r.Where(w => w > 0)])).ToArray();
        return AggregateRows(ops, "linear-mean-AK-ACA-transpose", ct);
    }
    /// <summary>
    /// Each group becomes an equal-weight mean, e.g. three rows get weight 1/3 each.
    /// </summary>
    public ForwardObservationModel AggregateMeans(int[][] groups, CancellationToken ct = default) => AggregateRows(groups.Select(g=>{if(g is null||g.Length==0||g.Distinct().Count()!=g.Length)throw new ArgumentException("Mean group must contain unique acquisition indices.");return new ObservationOperatorRow([.. g],[.. Enumerable.Repeat(1.0/g.Length,g.Length)]);}).ToArray(),"group-means-AK-ACA-transpose",ct);
    /// <summary>
    /// Rows are picked with weight 1 in the given order; duplicates are rejected because they would
    /// duplicate observations.
    /// </summary>
    public ForwardObservationModel Select(int[] indices, CancellationToken ct = default) { if (indices.Distinct().Count() != indices.Length) throw new ArgumentException("Selection cannot duplicate observations."); return AggregateRows(indices.Select(i=>new ObservationOperatorRow([i],[1])).ToArray(),"select-reserved-observations",ct); }
    /// <summary>
    /// Shared by Aggregate, AggregateMeans and Select; the current model is validated first so
    /// KernelRows and Covariance can be indexed safely.
    /// </summary>
    ForwardObservationModel AggregateRows(ObservationOperatorRow[] ops, string operation, CancellationToken ct)
    {
        Validate(); ct.ThrowIfCancellationRequested();
        if (ops.Length is < 1 or > 10000 || ops.Any(r=>r.SourceIndices.Any(i=>i<0||i>=ObservationCount))) throw new ArgumentException("Aggregation index outside current observations.");
        var train=Reservation?.TrainIndices.ToHashSet(); var role=new bool[ops.Length];
        // A row's role comes from its first index, and every other member must have the same
        // training membership.
        if(Reservation!=null)for(int i=0;i<ops.Length;i++){role[i]=train!.Contains(ops[i].SourceIndices[0]);if(ops[i].SourceIndices.Any(j=>train.Contains(j)!=role[i]))throw new ArgumentException("An average cannot mix reserved and training observations.");}
        var rows=new ObservationOperatorRow[ops.Length];var kernel=new double[ops.Length][];var b=new double[ops.Length];var y=Observed==null?null:new double[ops.Length];
        // Observed values and kernel rows are weighted sums of current rows, while each current
        // row's operator is composed onto original sources: current rows {2:1} and {3:0.5, 4:0.5}
        // averaged 0.5/0.5 give {2:0.5, 3:0.25, 4:0.25}.
        for(int i=0;i<ops.Length;i++){ct.ThrowIfCancellationRequested();var sourceWeights=new SortedDictionary<int,double>();kernel[i]=new double[MeasuredDSi.Length];for(int j=0;j<ops[i].SourceIndices.Length;j++){int s=ops[i].SourceIndices[j];double w=ops[i].Weights[j];b[i]+=w*BDisplaySi[s];if(y!=null)y[i]+=w*Observed![s];for(int d=0;d<MeasuredDSi.Length;d++)kernel[i][d]+=w*KernelRows[s][d];var source=RowOperator[s];for(int k=0;k<source.SourceIndices.Length;k++)sourceWeights[source.SourceIndices[k]]=sourceWeights.GetValueOrDefault(source.SourceIndices[k])+w*source.Weights[k];}
            // The displayed b is recomputed from the composed operator, replacing the weighted sum
            // built in the loop, so it matches what ValidateDimensions recomputes.
            rows[i]=new([.. sourceWeights.Keys],[.. sourceWeights.Values]);b[i]=SourceCoordinateMean(SourceBSi,rows[i]);}
        double[][]? covariance=null;
        if(Covariance is not null)
        {
            // Dense propagation is capped at 1024 rows, bounding the matrix at about a million
            // entries.
            if(ops.Length>1024)throw new ArgumentException("Aggregated dense covariance exceeds 1024 rows.");
            covariance=Enumerable.Range(0,ops.Length).Select(_=>new double[ops.Length]).ToArray();
            // Propagates covariance as A·C·Aᵀ over the upper triangle and mirrors it, keeping the
            // result exactly symmetric.
            for(int i=0;i<ops.Length;i++)for(int j=i;j<ops.Length;j++){ct.ThrowIfCancellationRequested();double sum=0;for(int a=0;a<ops[i].SourceIndices.Length;a++)for(int c=0;c<ops[j].SourceIndices.Length;c++)sum+=ops[i].Weights[a]*Covariance[ops[i].SourceIndices[a]][ops[j].SourceIndices[c]]*ops[j].Weights[c];covariance[i][j]=covariance[j][i]=sum;}
        }
        ObservationReservation? nextRoles=null;
        // New train/test indices refer to the new rows; the reservation keeps its revision and
        // records the operation in its evidence.
        if(Reservation!=null)nextRoles=new(){TrainIndices=[.. Enumerable.Range(0,ops.Length).Where(i=>role[i])],TestIndices=[.. Enumerable.Range(0,ops.Length).Where(i=>!role[i])],DecisionEvidence=Reservation.DecisionEvidence+"; "+operation,Revision=Reservation.Revision,BeforeResponseDependentProcessing=true,SelectionOnly=true};
        var noiseProvenance="linear covariance propagated as A C A^T; "+Noise.NormalizationProvenance;
        // The propagated matrix becomes the noise model, so the covariance stored next equals
        // Noise.Matrix as validation requires.
        var noise=covariance==null?ForwardNoiseModel.Unknown(Noise.Evidence,AmplitudeUnit):ForwardNoiseModel.Correlated(covariance,Noise.Reviewed,Noise.Evidence,AmplitudeUnit) with {NormalizationProvenance=noiseProvenance};
        var next=Snapshot() with{Revision=Guid.NewGuid().ToString("N"),SourceRevision=Revision,RowOperator=rows,BDisplaySi=b,Observed=y,KernelRows=kernel,Covariance=covariance,Noise=noise,Reservation=nextRoles,ProcessingTrace=[.. ProcessingTrace,operation]};
        next.Validate(); ct.ThrowIfCancellationRequested(); return next;
    }
    /// <summary>
    /// Returns the shared b exactly when all sources agree, which also covers all-zero b. Otherwise
    /// it takes the weighted mean after dividing by the largest b to avoid overflow: b 0 and 1000
    /// with weights 0.5 give (0.5·0 + 0.5·1)/1·1000 = 500. Dividing by the weight sum keeps the
    /// mean correct after normalization scales the weights.
    /// </summary>
    static double SourceCoordinateMean(double[] sourceB, ObservationOperatorRow row)
    {
        double first = sourceB[row.SourceIndices[0]];
        if (row.SourceIndices.All(index => sourceB[index] == first)) return first;
        double bScale = row.SourceIndices.Max(index => sourceB[index]), weightSum = row.Weights.Sum();
        double displayed = row.SourceIndices.Select((index,q) => row.Weights[q] * (sourceB[index] / bScale)).Sum() / weightSum * bScale;
        if (!double.IsFinite(displayed)) throw new ArgumentException("Displayed source-coordinate mean is outside finite SI units.");
        return displayed;
    }
    /// <summary>
    /// Divides observations, kernel rows and operator weights by the observed value of the
    /// reference row, keeping prediction and observation on the same ratio scale.
    /// </summary>
    public ForwardObservationModel NormalizeShared(int referenceRow, bool deltaReviewed = false, string evidence = "", CancellationToken ct = default)
    {
        Validate(); ct.ThrowIfCancellationRequested();
        if (Observed is null || referenceRow < 0 || referenceRow >= ObservationCount || Observed[referenceRow] <= 0) throw new ArgumentException("A finite positive observed normalization denominator is required.");
        // With a reservation, only a training row may supply the denominator.
        if (Reservation != null && !Reservation.TrainIndices.Contains(referenceRow)) throw new ArgumentException("Reserved observations cannot determine a normalization denominator.");
        double denominator = Observed[referenceRow];
        var ratios = Observed.Select(y => y / denominator).ToArray();
        if (ratios.Any(y => !double.IsFinite(y))) throw new ArgumentException("Normalization ratios are outside finite response units.");
        double[][]? covariance = null;
        if (Covariance is not null)
        {
            covariance = Enumerable.Range(0, ObservationCount).Select(_ => new double[ObservationCount]).ToArray();
            for (int i = 0; i < ObservationCount; i++) for (int j = i; j < ObservationCount; j++)
            {
                ct.ThrowIfCancellationRequested();
                // Delta-method covariance of ratios r_i = y_i/y_ref: (C_ij + r_i·r_j·C_rr −
                // r_j·C_ir − r_i·C_rj)/y_ref². The reference row and column are zero because its
                // ratio is exactly 1.
                double value = i == referenceRow || j == referenceRow ? 0
                    : StableSignedSum(RatioCovarianceTerm(Covariance[i][j], 1, 1, denominator),
                        RatioCovarianceTerm(Covariance[referenceRow][referenceRow], ratios[i], ratios[j], denominator),
                        -RatioCovarianceTerm(Covariance[i][referenceRow], 1, ratios[j], denominator),
                        -RatioCovarianceTerm(Covariance[referenceRow][j], ratios[i], 1, denominator));
                covariance[i][j] = covariance[j][i] = value;
            }
        }
        string deltaProvenance=$"delta-method shared y[{referenceRow}]; observed denominator={denominator:R}; covariance includes numerator-denominator correlations; ratio nonlinearity unvalidated";
        // The noise counts as reviewed only when both the prior noise and the delta step were
        // reviewed.
        var noise=covariance==null?ForwardNoiseModel.Unknown(Noise.Evidence+"; "+deltaProvenance,"ratio"):ForwardNoiseModel.Correlated(covariance,Noise.Reviewed&&deltaReviewed,evidence,"ratio") with {Model="shared-normalization-delta",NormalizationProvenance=deltaProvenance};
        // The reference row's original sources become response-dependent, so later partitions
        // cannot test on them.
        var next=Snapshot() with{Revision=Guid.NewGuid().ToString("N"),SourceRevision=Revision,AmplitudeUnit="ratio",Observed=ratios,KernelRows=KernelRows.Select(r=>r.Select(v=>v/denominator).ToArray()).ToArray(),RowOperator=RowOperator.Select(r=>new ObservationOperatorRow([.. r.SourceIndices],r.Weights.Select(w=>w/denominator).ToArray())).ToArray(),Covariance=covariance,Noise=noise,ProcessingTrace=[.. ProcessingTrace,deltaProvenance],ResponseDependentSourceIndices=[.. ResponseDependentSourceIndices.Concat(RowOperator[referenceRow].SourceIndices).Distinct().Order()]};
        next.Validate(); ct.ThrowIfCancellationRequested(); return next;
    }

    /// <summary>
    /// Computes covariance·left·right/denominator² by splitting each factor into a mantissa and a
    /// binary exponent, so an intermediate such as denominator² cannot underflow to zero or
    /// overflow before the final ScaleB.
    /// </summary>
    static double RatioCovarianceTerm(double covariance, double leftRatio, double rightRatio, double denominator)
    {
        // Use exact binary scaling; never manufacture a limit or a unit amplitude.
        if (covariance == 0 || leftRatio == 0 || rightRatio == 0) return 0;
        int cExp = Math.ILogB(Math.Abs(covariance)), leftExp = Math.ILogB(Math.Abs(leftRatio));
        int rightExp = Math.ILogB(Math.Abs(rightRatio)), denomExp = Math.ILogB(denominator);
        double m=Math.ScaleB(denominator,-denomExp); return Math.ScaleB(Math.ScaleB(covariance,-cExp)*Math.ScaleB(leftRatio,-leftExp)*Math.ScaleB(rightRatio,-rightExp)/m/m,cExp+leftExp+rightExp-2*denomExp);
    }
    /// <summary>
    /// Non-finite terms are rejected. Every term is divided by the largest magnitude before
    /// summing, so partial sums stay near unit size; when all terms are zero the result is 0.
    /// </summary>
    static double StableSignedSum(params double[] terms)
    {
        if (terms.Any(v => !double.IsFinite(v))) throw new ArgumentException("Normalized covariance terms exceed finite response units.");
        double scale = terms.Max(Math.Abs);
        if (scale == 0) return 0;
        double sum = terms.Sum(v => v / scale) * scale;
        if (!double.IsFinite(sum)) throw new ArgumentException("Normalized covariance exceeds finite response units.");
        return sum;
    }
    /// <summary>
    /// Takes the largest absolute observation over training rows only, so reserved rows never
    /// influence scaling; `!(scale &gt; 0)` also rejects NaN.
    /// </summary>
    public double TrainingMaximumScale()
    {
        if (Observed is null || Reservation is null || Reservation.TrainIndices.Length == 0) throw new InvalidOperationException("Training-only scaling requires observations and a prior reservation with training rows.");
        double scale = Reservation.TrainIndices.Max(i => Math.Abs(Observed[i]));
        if (!(scale > 0)) throw new InvalidOperationException("Training response has zero amplitude.");
        return scale;
    }
}
