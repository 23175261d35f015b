/*
 * Builds, re-checks and applies TTMS diffusion reference proposals for batch ramps. Assess wraps a
 * reference-point selection result into a hashed proposal. ValidateProposal and
 * ValidateStoredPolicy later replay the frozen censoring, mask and fit rules from the stored
 * numbers alone, so an altered input, decision or derived statistic is rejected. ValidateArchive
 * adds the confirmation record and requires ReferenceFactor to equal the Stokes–Einstein expected
 * D divided by the measured D. ValidateCompatibility limits reuse to matching acquisition
 * metadata, and ResolveCorrection combines the chosen factor with a 293/T temperature factor.
 */
namespace PelbeTor.Continuum.Batch;

using PelbeTor.Core;
using PelbeTor.Continuum.Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

public static class TtmsReferenceService
{
    public const double HistoricalViscosityPaS = 584.794653074285e-6;
    /// <summary>
    /// ValidateProposal requires a stored Notice to equal this text exactly, so any edit to it
    /// makes every previously archived proposal fail validation.
    /// </summary>
    public const string Notice = "Signed fixed-window original observations; balanced reference-points-balanced-v1: at least six distinct b levels, first failed 2%/SNR8 level censors its tail, retain maximum admissible support, R²>=0.98, relative conditional fit SE<=0.20, >=80% useful b span and <=20% isolated omissions. Spectral sigma is an operational independence proxy, not a validated noise/covariance model. Identity, convection and experimental validation remain unknown. Source fTTMS is constant across explicitly approved targets; each target uses its own mean acquisition TE and empirical 293/T exactly once. The fixed viscosity is an explicit historical assumption, not universal solvent thermodynamics.";

    /// <summary>
    /// Stokes–Einstein kT/(6πηr) with the Boltzmann constant, converting the radius from ångström
    /// to metres so the result is in m²/s. Example: T=300 K, η=1e-3 Pa·s, r=1 Å gives 4.142e-21 /
    /// 1.885e-12 ≈ 2.197e-9 m²/s.
    /// </summary>
    public static double ExpectedD(double temperatureK, double radiusAngstrom, double viscosityPaS)
    {
        // Positive rejects zero, negatives, NaN and infinities, so the division below never sees a
        // zero or non-finite denominator.
        if (!Positive(temperatureK) || !Positive(radiusAngstrom) || !Positive(viscosityPaS)) throw new InvalidDataException("Positive finite T, Rh and viscosity required.");
        return 1.380649e-23 * temperatureK / (6.0 * Math.PI * viscosityPaS * radiusAngstrom * 1e-10);
    }

    internal static TtmsProposal Assess(BatchMember member, double center, double halfWidth, double[] signal, double[] sigma, int[]? selectedExperiments, CancellationToken ct = default)
    {
        // A non-null selectedExperiments makes the selection honour a manual mask; the same
        // argument sets ManualSelection below.
        var evidence = ReferencePointSelection.Assess(member.BValues, signal, sigma, member.Experiments, new ReferencePointSelectionPolicy(), ct, selectedExperiments);
        // Every array is copied with ToArray, so later edits to the member or the caller's buffers
        // cannot change the hashed proposal.
        var p = new TtmsProposal { RampId = member.Id, CenterPpm = center, HalfWidthPpm = halfWidth, Experiments = member.Experiments.ToArray(), BValues = member.BValues.ToArray(), Signal = signal.ToArray(), SigmaProxy = sigma.ToArray(), Eligible = evidence.Eligible.ToArray(), Used = evidence.Used.ToArray(), Reasons = evidence.Reasons.ToArray(), FullFit = Convert(evidence.FullFit), SelectedFit = Convert(evidence.SelectedFit), Accepted = evidence.Accepted, ManualSelection = selectedExperiments is not null, Status = evidence.Status, Notice = Notice };
        // InputHash must be set before EvidenceHash, because the evidence hash covers the whole
        // record, InputHash included.
        p = p with { InputHash = InputHash(p, member.SourceHash) };
        // The evidence hash is taken with EvidenceHash blanked; ValidateProposal recomputes it the
        // same way, so this blanking convention must stay identical on both sides.
        return p with { EvidenceHash = BatchJson.Hash(p with { EvidenceHash = "" }) };
    }

    /// <summary>
    /// The selection reports D and its SE in units of 1e-9 m²/s; they are stored in SI m²/s, the
    /// scale that the ReferenceFactor ratio in ValidateArchive and the stored-fit check rely on.
    /// </summary>
    private static TtmsFitStatistics? Convert(ReferencePointFitStatistics? f) => f is null ? null : new TtmsFitStatistics { Rows = f.Rows, DistinctB = f.DistinctB, MeasuredD = f.MeasuredD * 1e-9, StandardErrorD = f.DStandardError * 1e-9, R2 = f.R2, RelativeStandardError = f.RelativeStandardError, RelativeResidual = f.RelativeResidual, InformationRatio = f.InformationRatio, Prediction = f.Prediction.ToArray(), Error = f.Error };

    /// <summary>
    /// Covers only the source hash, window and raw observations, not the decisions, so it ties a
    /// proposal to its source data independently of how points were selected.
    /// </summary>
    private static string InputHash(TtmsProposal p, string sourceHash) => BatchJson.Hash(new { sourceHash, p.CenterPpm, p.HalfWidthPpm, p.Experiments, p.BValues, p.Signal, p.SigmaProxy });

    public static void ValidateProposal(TtmsProposal p, BatchMember member)
    {
        int n = member.Experiments.Length;
        // Identity is checked against the live member (id, experiment and b order, source hash),
        // and both hashes are recomputed. Protocol, NoiseCompatibility and Notice must hold
        // exactly the listed strings.
        if (p is null || p.Experiments is null || p.BValues is null || p.Signal is null || p.SigmaProxy is null || p.Used is null || p.Eligible is null || p.Reasons is null || p.Protocol != "reference-points-balanced-v1" || p.RampId != member.Id || !p.Experiments.SequenceEqual(member.Experiments) || !p.BValues.SequenceEqual(member.BValues) || p.Signal.Length != n || p.SigmaProxy.Length != n || p.Used.Length != n || p.Eligible.Length != n || p.Reasons.Length != n || p.Signal.Any(v => !double.IsFinite(v)) || p.SigmaProxy.Any(v => !double.IsFinite(v) || v < 0) || p.InputHash != InputHash(p, member.SourceHash) || p.EvidenceHash != BatchJson.Hash(p with { EvidenceHash = "" }) || p.NoiseCompatibility != "unknown" || p.Notice != Notice) throw new InvalidDataException("TTMS proposal changed or belongs to different source data.");
        BatchProjectCodec.ValidateWindow(new SignalWindow("TTMS", p.CenterPpm, p.HalfWidthPpm));
        // Replays eligibility and, for accepted proposals, the mask and fit guards from the stored
        // numbers.
        ValidateStoredPolicy(p);
        if (p.Accepted)
        {
            int[] used = Enumerable.Range(0, n).Where(i => p.Used[i]).ToArray();
            var f = p.SelectedFit;
            // Repeats the acceptance thresholds directly on SelectedFit and requires every used
            // row to be eligible, with row and distinct-b counts matching the used mask.
            if (f is null || f.MeasuredD is not > 0 || f.StandardErrorD is null || f.StandardErrorD < 0 || f.R2 is null or < .98 || f.RelativeStandardError is null or > .2 || f.DistinctB < 6 || f.InformationRatio is null or < 1e-6 || used.Any(i => !p.Eligible[i]) || f.Rows != used.Length || f.DistinctB != used.Select(i => p.BValues[i]).Distinct().Count() || f.Prediction is null || f.Prediction.Length != n || f.Prediction.Any(v => !double.IsFinite(v))) throw new InvalidDataException("Accepted TTMS proposal violates frozen guards or its stored fit does not match the retained observation mask.");
        }
    }

    private static void ValidateStoredPolicy(TtmsProposal p)
    {
        int n = p.Experiments.Length;
        // The accepted flag must agree with the Status prefix "accepted_", so the two cannot be
        // edited separately.
        if (n < 1 || n > 512 || p.Status is null || p.Experiments.Any(e => e < 1) || p.Experiments.Distinct().Count() != n || p.BValues.Any(b => !double.IsFinite(b) || b < 0) || p.Reasons.Any(r => r is null) || p.Accepted != p.Status.StartsWith("accepted_", StringComparison.Ordinal)) throw new InvalidDataException("Invalid archived TTMS observation identity or decision state.");
        // Rows are sorted by b, then experiment. GroupBy keeps first-occurrence order, so groups
        // run in ascending b, and each group holds the replicates of one b value.
        int[] rows = Enumerable.Range(0, n).OrderBy(i => p.BValues[i]).ThenBy(i => p.Experiments[i]).ToArray();
        var groups = rows.GroupBy(i => p.BValues[i]).Select(g => g.ToArray()).ToArray();
        // The anchor is the median signal of the lowest-b group. Every censoring and mid-range
        // test below is relative to it.
        double anchor = Median(groups[0].Select(i => p.Signal[i]));
        bool[] expected = new bool[n];
        bool truncated = false;
        foreach (int[] group in groups)
        {
            double magnitude = Median(group.Select(i => p.Signal[i])), noise = group.Max(i => p.SigmaProxy[i]);
            // The flag latches: once a group's median is non-positive, at most 2% of the anchor,
            // or at most 8 times the group's largest sigma, that group and every higher-b group
            // become ineligible. Example: with anchor 100, a median of 1.5 censors that level and
            // the whole tail after it. A non-positive anchor censors everything.
            truncated |= anchor <= 0 || magnitude <= 0 || magnitude <= .02 * anchor || magnitude <= 8 * noise;
            foreach (int i in group) expected[i] = !truncated;
        }
        if (!expected.SequenceEqual(p.Eligible)) throw new InvalidDataException("Archived TTMS eligibility does not reproduce signed signal/SNR tail censorship.");
        // A full fit is checked against all rows, whether or not they are eligible.
        if (p.FullFit is { } fullStored) ValidateStoredFit(fullStored, rows);
        if (!p.Accepted) return;
        // Replicates at one b must be used or dropped together.
        if (p.FullFit is null || p.SelectedFit is null || p.SelectedFit.Error != "" || !p.SigmaProxy.Any(s => s > 0) || groups.Any(g => g.Any(i => p.Used[i]) && g.Any(i => !p.Used[i]))) throw new InvalidDataException("Accepted TTMS source requires full/selected fits, a noise proxy and whole replicate groups.");
        var retained = groups.Where(g => g.All(i => p.Eligible[i])).ToArray();
        var fitted = groups.Where(g => g.All(i => p.Used[i])).ToArray();
        // Transitions are eligible groups left out of the fit, paired with their group index so
        // adjacency can be tested.
        var transitions = groups.Select((g, i) => (g, i)).Where(x => x.g.All(i => p.Eligible[i]) && !x.g.All(i => p.Used[i])).ToArray();
        // The span is the b of the last group minus the b of the first, which relies on groups
        // being in ascending b.
        double range(int[][] gg) => gg.Length < 2 ? 0 : p.BValues[gg[^1][0]] - p.BValues[gg[0][0]];
        // Requires at least six fitted groups, all eligible. Omissions may be at most floor(20%)
        // of the retained groups and never two consecutive groups. The fitted b span must reach
        // 80% of the retained span, and at least three fitted groups must have a median strictly
        // between 5% and 95% of the anchor. Example: 10 retained groups allow at most 2 omissions,
        // and they cannot be adjacent.
        if (fitted.Length < 6 || fitted.Any(g => g.Any(i => !expected[i])) || transitions.Length > Math.Floor(retained.Length * .2) || transitions.Zip(transitions.Skip(1)).Any(pair => pair.Item2.i == pair.Item1.i + 1) || range(retained) <= 0 || range(fitted) < .8 * range(retained) || fitted.Count(g => { double m = Median(g.Select(i => p.Signal[i])); return m > .05 * anchor && m < .95 * anchor; }) < 3) throw new InvalidDataException("Accepted TTMS mask violates frozen count, isolated-omission, support or transition guards.");
        int[] fitRows = rows.Where(i => p.Used[i]).ToArray();
        var fit = p.SelectedFit; ValidateStoredFit(fit, fitRows);
        if (!(fit.MeasuredD is > 0 && fit.R2 >= .98 && fit.RelativeStandardError <= .2 && fit.InformationRatio >= 1e-6)) throw new InvalidDataException("Accepted TTMS fit violates frozen fit guards.");
        double[] residual = fitRows.Select(i => p.Signal[i] - fit.Prediction[i]).ToArray();
        // The scale is the largest of the median sigma, a floor of 1e-12 times the largest
        // absolute signal, and the residual MAD divided by 0.6745, the usual normal-consistent
        // robust spread.
        double middle = Median(residual), scale = Math.Max(Median(fitRows.Select(i => p.SigmaProxy[i])), Math.Max(1e-12 * p.Signal.Max(Math.Abs), Median(residual.Select(v => Math.Abs(v - middle))) / .6744897501960817));
        // Each fitted point's residual must stay within 4 times the larger of its own sigma and
        // the shared scale.
        if (fitRows.Any(i => Math.Abs(p.Signal[i] - fit.Prediction[i]) > 4 * Math.Max(p.SigmaProxy[i], scale))) throw new InvalidDataException("Accepted TTMS fit exceeds the retained-point residual guard.");
        int structuredRun = 0, structuredSign = 0;
        foreach (int[] g in fitted)
        {
            double groupResidual = Median(g.Select(i => p.Signal[i] - fit.Prediction[i]));
            int sign = Math.Abs(groupResidual) > 2.5 * Math.Max(g.Max(i => p.SigmaProxy[i]), scale) ? Math.Sign(groupResidual) : 0;
            // Counts consecutive fitted groups whose median residual exceeds 2.5 times the noise
            // with the same sign. An unflagged group resets the count to 0, and a sign change
            // restarts it at 1. Example: signs +,+,+ reach 3 and throw; +,0,+ give 1,0,1. Omitted
            // groups are skipped, so "adjacent" means adjacent among fitted groups.
            structuredRun = sign != 0 && sign == structuredSign ? structuredRun + 1 : sign == 0 ? 0 : 1;
            structuredSign = sign;
            if (structuredRun >= 3) throw new InvalidDataException("Accepted TTMS residuals contain a structured adjacent run.");
        }

        // Recomputes a stored fit from the signals. When Error is non-empty, only the counts and
        // finiteness checks apply.
        void ValidateStoredFit(TtmsFitStatistics fit, int[] fitRows)
        {
            if (fit.Rows != fitRows.Length || fit.DistinctB != fitRows.Select(i => p.BValues[i]).Distinct().Count() || fit.Error is null || fit.Prediction is null || fit.Prediction.Any(v => !double.IsFinite(v)) || new[] { fit.MeasuredD, fit.StandardErrorD, fit.R2, fit.RelativeStandardError, fit.RelativeResidual, fit.InformationRatio }.Any(v => v.HasValue && !double.IsFinite(v.Value))) throw new InvalidDataException("Archived TTMS fit metadata differs from its original observation mask.");
            if (fit.Error.Length != 0) return;
            // RelativeStandardError must equal SE/D within the Near tolerance.
            if (fitRows.Length < 3 || fit.MeasuredD is not > 0 || fit.StandardErrorD is null or < 0 || fit.R2 is null || fit.RelativeStandardError is null or < 0 || fit.RelativeResidual is null or < 0 || fit.InformationRatio is null or < 0 || fit.Prediction.Length != n || !Near(fit.RelativeStandardError.Value, fit.StandardErrorD.Value / fit.MeasuredD.Value)) throw new InvalidDataException("Archived TTMS fit is incomplete or its SE/D is inconsistent.");
            // Signals are divided by the largest absolute signal, floored at 1e-300 to avoid
            // division by zero, so the Near tolerances act on values of order one.
            double normalization = Math.Max(1e-300, p.Signal.Max(Math.Abs));
            // fitRows is sorted by b, so the origin is the lowest fitted b, and the amplitude is
            // the normalized prediction there.
            double origin = p.BValues[fitRows[0]];
            double amplitude = fit.Prediction[fitRows[0]] / normalization;
            if (amplitude <= 0) throw new InvalidDataException("Archived TTMS fit amplitude is not positive.");
            // Every prediction, including rows outside the fit, must follow
            // amplitude·exp(−D·(b−origin)). D·b is used directly as the exponent, so b must be in
            // the reciprocal of the stored D unit.
            for (int i = 0; i < n; i++)
                if (!Near(fit.Prediction[i] / normalization, amplitude * Math.Exp(-fit.MeasuredD.Value * (p.BValues[i] - origin)))) throw new InvalidDataException("Archived TTMS prediction does not reproduce its stored D and measured b.");
            double total = fitRows.Sum(i => Math.Pow(p.Signal[i] / normalization, 2));
            double residualSum = fitRows.Sum(i => Math.Pow((p.Signal[i] - fit.Prediction[i]) / normalization, 2));
            double mean = fitRows.Average(i => p.Signal[i] / normalization);
            double spread = fitRows.Sum(i => Math.Pow(p.Signal[i] / normalization - mean, 2));
            // RelativeResidual is the square root of SSR divided by the sum of squared signals. R²
            // is 1 − SSR/SST, and a fit whose retained signals are all equal (SST zero) is
            // rejected.
            if (!Near(fit.RelativeResidual.Value, Math.Sqrt(residualSum / Math.Max(total, 1e-300))) || spread <= 0 || !Near(fit.R2.Value, 1 - residualSum / spread)) throw new InvalidDataException("Archived TTMS residual/R2 does not reproduce the retained signed observations.");
            double[] amplitudeColumn = fitRows.Select(i => fit.Prediction[i] / normalization).ToArray();
            // Multiplying the D-derivative by D gives the model's sensitivity to log D, next to
            // the amplitude column, which is its sensitivity to log amplitude.
            double[] diffusionColumn = fitRows.Select((i, j) => -fit.MeasuredD.Value * (p.BValues[i] - origin) * amplitudeColumn[j]).ToArray();
            double normA = Math.Sqrt(amplitudeColumn.Sum(v => v * v)), normD = Math.Sqrt(diffusionColumn.Sum(v => v * v));
            // If either column is zero, the cosine is set to 1, which makes the information ratio
            // 0.
            double cosine = normA > 0 && normD > 0 ? amplitudeColumn.Zip(diffusionColumn, (a, d) => a / normA * (d / normD)).Sum() : 1;
            double largest = Math.Max(normA, normD), relativeA = largest > 0 ? normA / largest : 0, relativeD = largest > 0 ? normD / largest : 0, squares = relativeA * relativeA + relativeD * relativeD;
            // This is 4·det/trace² of the 2×2 Gram matrix of the relative columns. It is 1 for
            // equal-norm orthogonal columns and 0 for collinear ones. Example: relative norms 1
            // and 0.5 with cosine 0 give 1/1.5625 = 0.64, and cosine 0.6 lowers it to 0.41.
            double information = squares > 0 ? Math.Clamp(4 * relativeA * relativeA * relativeD * relativeD * (1 - cosine * cosine) / (squares * squares), 0d, 1d) : 0;
            if (!Near(fit.InformationRatio.Value, information)) throw new InvalidDataException("Archived TTMS information ratio differs from the retained model sensitivities.");
        }
    }

    /// <summary>
    /// Both values must be finite. Up to magnitude 1 the tolerance is an absolute 2e-10; above that
    /// it is relative to the larger value.
    /// </summary>
    private static bool Near(double a, double b) => double.IsFinite(a) && double.IsFinite(b) && Math.Abs(a - b) <= 2e-10 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));
    public static void ValidateArchive(AcceptedTtmsReference r)
    {
        if (r is null || r.Proposal is null || r.Schema != "pelbetor.continuum.local-ttms.v1" || string.IsNullOrWhiteSpace(r.Id) || !r.IdentityConfirmed || string.IsNullOrWhiteSpace(r.IdentityEvidence) || r.IdentityEvidence.Length < 10 || string.IsNullOrWhiteSpace(r.Actor) || r.ConfirmedUtc == default || r.ArchiveHash != BatchJson.Hash(r with { ArchiveHash = "" }) || !Positive(r.RadiusAngstrom) || !Positive(r.ViscosityPaS) || !Positive(r.TemperatureK) || !r.Proposal.Accepted) throw new InvalidDataException("Local TTMS source is not accepted, confirmed and archived.");
        // The member is rebuilt from the archive's own fields, so this checks internal
        // consistency, not agreement with current source data.
        var member = new BatchMember { Id = r.RampId, SourceHash = r.SourceHash, Experiments = r.Proposal.Experiments, BValues = r.Proposal.BValues };
        ValidateProposal(r.Proposal, member);
        // Exact equality requires bit-identical recomputation, so changing ExpectedD or the unit
        // scaling in Convert invalidates stored archives. SelectedFit and a positive MeasuredD are
        // guaranteed by ValidateProposal. Example: expected 2.2e-9 over measured 2.0e-9 gives a
        // factor of 1.1.
        if (r.ExpectedD != ExpectedD(r.TemperatureK, r.RadiusAngstrom, r.ViscosityPaS) || r.ReferenceFactor != r.ExpectedD / r.Proposal.SelectedFit!.MeasuredD!.Value) throw new InvalidDataException("Local TTMS factor does not reproduce expected/measured D.");
    }

    public static void ValidateCompatibility(AcceptedTtmsReference source, BatchMember target)
    {
        ValidateArchive(source);
        // All eight metadata fields must match exactly; same-looking data from another dataset
        // does not qualify.
        if (source.SampleId != target.SampleId || source.DatasetId != target.DatasetId || source.ProcessNumber != target.ProcessNumber || source.Solvent != target.Solvent || source.Probe != target.Probe || source.CalibrationId != target.CalibrationId || source.EncodingProtocol != target.EncodingProtocol || source.DataKind != target.DataKind)
            throw new InvalidDataException("Reference transfer requires the same sample/dataset/processing, solvent, probe and calibration. A folder copy from another dataset is not the same source.");
    }

    public static CorrectionReceipt ResolveCorrection(BatchMember member, IEnumerable<AcceptedTtmsReference> references)
    {
        BatchProjectCodec.ValidateDecision(member, references);
        var d = member.ReferenceDecision;
        // A pending decision is never resolved here, so a correction always rests on a reviewed
        // choice.
        if (d.Mode == "pending") throw new InvalidDataException("Reference decision pending; explicitly review local/transfer/manual/without-reference.");
        if (member.TemperaturesK.Length == 0 || member.TemperaturesK.Any(t => !Positive(t))) throw new InvalidDataException("Each acquisition needs its own finite positive TE; temperature is never copied from source.");
        // The temperature is the target's own mean acquisition TE, never taken from the source
        // reference.
        double temperature = member.TemperaturesK.Average();
        // Modes other than local, transferred and manual keep a reference factor of 1.
        double factor = 1;
        AcceptedTtmsReference? source = null;
        if (d.Mode is "local" or "transferred")
        {
            // Single throws unless exactly one reference carries the decided id.
            source = references.Single(r => r.Id == d.SourceReferenceId);
            factor = source.ReferenceFactor;
        }
        else if (d.Mode == "manual") factor = d.ManualFactor!.Value;
        // Example: factor 1.1 with a mean TE of 298 K gives 293/298 ≈ 0.9832 and a total of about
        // 1.0815.
        var c = new CorrectionReceipt { ReferenceMode = d.Mode, SourceReferenceId = source?.Id, SourceArchiveHash = source?.ArchiveHash, DecisionHash = d.DecisionHash, ReferenceFactor = factor, TemperatureK = temperature, TemperatureFactor = 293 / temperature, TotalFactor = factor * (293 / temperature) };
        if (!Positive(c.TotalFactor)) throw new InvalidDataException("Nonfinite correction factor.");
        return c;
    }

    internal static bool Positive(double x) => double.IsFinite(x) && x > 0;
    /// <summary>
    /// Sorts a copy. Empty input returns 0. An even count averages the two middle values, halving
    /// each before adding to avoid overflow; for example [1,3,4,10] gives 3.5.
    /// </summary>
    internal static double Median(IEnumerable<double> values) { var x = values.Order().ToArray(); return x.Length == 0 ? 0 : x.Length % 2 == 1 ? x[x.Length / 2] : x[x.Length / 2 - 1] / 2 + x[x.Length / 2] / 2; }
}
