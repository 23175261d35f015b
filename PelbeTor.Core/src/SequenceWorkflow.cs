/*
 * Checks and runs workflow documents that turn sequence data into diffusion maps along one of two
 * routes: spatial CPMG with a D × effective-T2 fit, or uniform EPSI with a D × ppm reconstruction.
 * Run first takes a serialized copy of the document, then gets CheckReadiness's list of problems,
 * and throws if any remain. It then sends the copy to the route's fit, puts both routes' results
 * into one D-by-axis amplitude layout, and scores each supplied control against it. FromCpmg gives
 * a starting document whose placeholder calibration still has to be filled in before it passes
 * readiness.
 */
using System.Text.Json;

namespace PelbeTor.Core;

public static class SequenceWorkflow
{
    public const string Schema = "pelbetor.sequence-workflow.v1";

    public static SequenceWorkflowDocument FromCpmg(UltrafastCpmgRaw raw)
    {
        // Zero-fill is the next power of two at or above the echo length, and at least 256: 300
        // points give 512, 100 points give 128 and then 256.
        int zf = 1; while (zf < raw.Real[0].Length) zf *= 2;
        // Echoes are taken in raw order with times one spacing apart, starting at one spacing; a
        // 0.002 s spacing gives 0.002, 0.004, 0.006 s. The spatial, coil and kernel arrays are
        // left empty and review is false, so this calibration fails readiness until it is
        // replaced.
        var preview = new CpmgWorkflowCalibration(new(Math.Max(256, zf), 0, 0, 0),
            Enumerable.Range(0, raw.Real.Length).ToArray(), Enumerable.Range(1, raw.Real.Length).Select(i => i * raw.EchoSpacingSeconds).ToArray(),
            Array.Empty<int>(), Array.Empty<double>(), "m", Array.Empty<double>(), Array.Empty<double>(), Array.Empty<double[]>(), Array.Empty<double>(), Array.Empty<double>(), 0, raw.PulseProgram, "", "", "", "", "", "", false, raw.SourceHash);
        return new(Schema, "spatial-cpmg-d-t2", false, "", raw.Nucleus, raw.Solvent, raw.TemperatureK, raw.PulseProgram, raw, preview, null, Array.Empty<SequenceControl>());
    }

    /// <summary>
    /// The CPMG route reuses the raw acquisition's hash; the other route hashes the EPSI real and
    /// imaginary data together with its sequence hash. Both give an empty string when their input
    /// is absent.
    /// </summary>
    public static string SourceHash(SequenceWorkflowDocument input) => input.Route == "spatial-cpmg-d-t2"
        ? input.RawCpmg?.SourceHash ?? ""
        : input.Spen is { } s ? ScientificReliability.Hash(new { s.Real, s.Imaginary, s.SequenceHash }) : "";

    /// <summary>Return a fully copied value. Analysis always operates on this snapshot, so a later edit cannot race a background run.</summary>
    public static SequenceWorkflowDocument Snapshot(SequenceWorkflowDocument input)
    {
        // The JSON round trip gives a deep copy, but members the serializer skips do not come
        // through.
        var bytes = JsonSerializer.Serialize(input, JsonDefaults.Options);
        var copy = JsonSerializer.Deserialize<SequenceWorkflowDocument>(bytes, JsonDefaults.Options);
        // Deserializing a non-null document never yields JSON null, so the copy is non-null for
        // any real input.
        return copy!;
    }

    /// <summary>
    /// Every failed rule adds its own message instead of stopping at the first one, and an empty
    /// array means the document can run.
    /// </summary>
    public static string[] CheckReadiness(SequenceWorkflowDocument input)
    {
        var missing = new List<string>();
        if (input.Schema != Schema) missing.Add("Unsupported workflow schema.");
        if (string.IsNullOrWhiteSpace(input.SampleId) || string.IsNullOrWhiteSpace(input.Nucleus) || string.IsNullOrWhiteSpace(input.Solvent) || !double.IsFinite(input.TemperatureK) || input.TemperatureK <= 0 || string.IsNullOrWhiteSpace(input.SequenceEvidence)) missing.Add("Supply sample, nucleus, solvent, temperature and sequence evidence.");
        if (input.Route == "spatial-cpmg-d-t2")
        {
            // The CPMG route needs both raw data and a calibration, and it must carry no EPSI
            // payload.
            if (input.RawCpmg is not { } raw || input.Cpmg is not { } cal || input.Spen is not null) missing.Add("Supply CPMG raw data and its calibration contract.");
            else
            {
                // The calibration is bound to one acquisition: the raw hash must be 64 hex
                // characters and match the calibration's recorded source exactly.
                if (!IsHash(raw.SourceHash) || cal.AcquisitionSourceHash != raw.SourceHash) missing.Add("The calibration contract belongs to a different raw acquisition; bind and review it for this source.");
                if (!cal.PhaseAndSequenceReviewed) missing.Add("Review phase, echo order, filter handling and sequence model.");
                // At least four distinct echo indices are needed, each inside the raw echo count,
                // with one strictly increasing positive time per index.
                if (cal.EchoOrder.Length < 4 || cal.EchoOrder.Distinct().Count() != cal.EchoOrder.Length || cal.EchoOrder.Any(e => e < 0 || e >= raw.Real.Length) || cal.EchoTimesSeconds.Length != cal.EchoOrder.Length || !Increasing(cal.EchoTimesSeconds, true)) missing.Add("Supply distinct raw echo indices and matching increasing times in seconds.");
                // Positions must be valid indices below the zero-fill length, and the coordinate
                // axis may run either up or down but must never repeat a value.
                if (cal.SpatialIndices.Length < 4 || cal.SpatialIndices.Distinct().Count() != cal.SpatialIndices.Length || cal.SpatialIndices.Any(z => z < 0 || z >= cal.Processing.ZeroFill) || cal.PositionAxis.Length != cal.SpatialIndices.Length || !Monotone(cal.PositionAxis) || cal.PositionUnit is not ("m" or "mm" or "Hz")) missing.Add("Supply spatial indices with a monotone coordinate axis and units m, mm or Hz.");
                if (cal.SpatialPhaseRadians.Length != cal.SpatialIndices.Length || cal.SpatialPhaseRadians.Any(v => !double.IsFinite(v))) missing.Add("Supply one reviewed phase per selected position.");
                if (cal.CoilProfile.Length != cal.SpatialIndices.Length || cal.CoilProfile.Any(v => !double.IsFinite(v) || v <= 0) || !IsHash(cal.CoilSourceHash)) missing.Add("Import a measured positive coil profile with its SHA-256 source hash.");
                // The kernel has one row per position and one column per D value. Entries must be
                // between 0 and 1, with 1e-6 of slack for rounding.
                if (cal.MeasuredD.Length < 2 || !Increasing(cal.MeasuredD, true) || cal.DiffusionKernel.Length != cal.SpatialIndices.Length || cal.DiffusionKernel.Any(row => row.Length != cal.MeasuredD.Length || row.Any(v => !double.IsFinite(v) || v < 0 || v > 1.000001)) || !IsHash(cal.KernelSourceHash)) missing.Add("Import the reviewed diffusion kernel, D grid and SHA-256 source hash.");
                if (cal.EffectiveT2Seconds.Length < 2 || !Increasing(cal.EffectiveT2Seconds, true)) missing.Add("Supply increasing positive T2 grid values in seconds.");
                if (new[] { cal.EchoOrderEvidence, cal.PhaseEvidence, cal.PositionEvidence, cal.CoilEvidence, cal.KernelEvidence }.Any(string.IsNullOrWhiteSpace)) missing.Add("Document echo order, phase, position, coil profile and kernel evidence.");
                // Temperature must match the acquisition to 1e-9 K here, while controls later get
                // 0.5 K of leeway.
                if (raw.Nucleus != input.Nucleus || raw.Solvent != input.Solvent || Math.Abs(raw.TemperatureK - input.TemperatureK) > 1e-9) missing.Add("Sample conditions differ from the loaded acquisition metadata.");
            }
        }
        else if (input.Route == "uniform-epsi-spen")
        {
            // The EPSI route accepts only the EPSI contract; any CPMG data present is rejected
            // instead of ignored.
            if (input.Spen is not { } spen || input.Cpmg is not null || input.RawCpmg is not null) missing.Add("Supply only the reviewed uniform EPSI contract for the SPEN route.");
            else if (!spen.Reviewed || string.IsNullOrWhiteSpace(spen.SequenceHash) || string.IsNullOrWhiteSpace(spen.KernelEvidence)) missing.Add("Review the EPSI pulse program, echo order, phase, spatial coordinates and kernel.");
        }
        else missing.Add("Choose spatial-cpmg-d-t2 or uniform-epsi-spen; a novel sequence needs its own reconstruction contract.");
        return missing.ToArray();
    }

    public static SequenceWorkflowResult Run(SequenceWorkflowDocument input, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Readiness and analysis both work on the same snapshot, so the checked values are the
        // analysed ones.
        input = Snapshot(input);
        var missing = CheckReadiness(input);
        if (missing.Length > 0) throw new ArgumentException(string.Join("\n", missing));
        double[][] signed, prediction, residual; double[] measuredD, axis; double[][] amplitudes; string axisUnit; double residualRatio;
        if (input.Route == "spatial-cpmg-d-t2")
        {
            var cal = input.Cpmg!; var pre = UltrafastCpmg.Preview(input.RawCpmg!, cal.Processing, ct);
            // Each position's complex value is rotated by its reviewed phase and the real part is
            // kept, so the signal stays signed. With a phase of π/2 the kept value is the negated
            // imaginary part. Rows are positions and columns follow EchoOrder.
            signed = cal.SpatialIndices.Select((index, z) => cal.EchoOrder.Select(e => pre.RealByEcho[e][index] * Math.Cos(cal.SpatialPhaseRadians[z]) - pre.ImaginaryByEcho[e][index] * Math.Sin(cal.SpatialPhaseRadians[z])).ToArray()).ToArray();
            var fit = UltrafastLaplace.Fit(new(signed, cal.EchoTimesSeconds, cal.CoilProfile, cal.DiffusionKernel, cal.MeasuredD, cal.EffectiveT2Seconds, cal.Ridge, input.RawCpmg!.SourceHash, cal.KernelEvidence, cal.CoilEvidence, cal.PhaseAndSequenceReviewed), ct);
            prediction = fit.PredictionByPosition; residual = fit.SignedResidualByPosition; amplitudes = fit.AmplitudesDByT2; measuredD = fit.MeasuredD; axis = fit.EffectiveT2Seconds; axisUnit = "T2-effective / s"; residualRatio = fit.RelativeResidual;
        }
        else
        {
            var fit = SpatialReconstruction.Reconstruct(input.Spen!, ct);
            // Residuals are measured minus predicted, element by element, so their sign is kept.
            signed = fit.SignedSpectra; prediction = fit.Prediction; residual = fit.SignedSpectra.Select((row, i) => row.Select((v, j) => v - prediction[i][j]).ToArray()).ToArray(); measuredD = input.Spen!.MeasuredD; axis = fit.Ppm; axisUnit = "ppm"; residualRatio = fit.RelativeResidual;
            // WeightsByPpm is transposed into rows per D value, which matches the D-by-axis layout
            // that Compare indexes.
            amplitudes = measuredD.Select((_, i) => fit.WeightsByPpm.Select(row => row[i]).ToArray()).ToArray();
        }
        ct.ThrowIfCancellationRequested();
        // A null control list is treated as empty.
        var comparisons = (input.Controls ?? Array.Empty<SequenceControl>()).Select(c => Compare(input, c, measuredD, axis, amplitudes)).ToArray();
        // Agreement needs at least one control, so having no controls counts as no agreement, not
        // as a pass.
        bool agreement = comparisons.Length > 0 && comparisons.All(c => c.WithinDeclaredTolerance);
        return new("pelbetor.sequence-workflow-result.v1", ScientificReliability.Hash(input), SourceHash(input), input.Route, input.Synthetic, signed, prediction, residual, residualRatio, measuredD, axis, axisUnit, amplitudes, comparisons, agreement,
            "Sequence-specific reconstruction and supplied calibration. Signed signal and residuals are retained; coil response enters the CPMG forward model.\nControls compare signal-weighted D in the declared region, without re-scaling the result to the control.\n" + (comparisons.Length == 0 ? "No conventional DOSY control supplied.\n" : agreement ? "All supplied controls meet their declared tolerances.\n" : "One or more controls disagree.\n") + "Agreement of supplied controls is not independent validation of a sequence, species or concentration. Review sample equivalence, uncertainties and independent replicates.\nCPMG gives effective T2; uniform EPSI is a separate route and is not a universal SPEN decoder.", input.Route == "spatial-cpmg-d-t2" ? new[] { "https://doi.org/10.1038/ncomms9363", "https://doi.org/10.1002/mrc.4540", "https://doi.org/10.1021/acs.analchem.0c01523" } : new[] { "https://doi.org/10.1039/C6CC09028A", "https://doi.org/10.1002/mrc.5194", "https://doi.org/10.1002/mrc.5488" });
    }

    /// <summary>
    /// Throws on any control it cannot score instead of skipping it, so a bad control stops the
    /// whole run.
    /// </summary>
    private static SequenceControlComparison Compare(SequenceWorkflowDocument input, SequenceControl c, double[] d, double[] axis, double[][] amplitudes)
    {
        static bool Positive(double x) => double.IsFinite(x) && x > 0;
        // The control must match the sample, nucleus and solvent exactly, and temperature to
        // within 0.5 K. Its relative tolerance must be above 0 and at most 0.5.
        if (!c.ConditionsAndRegionReviewed || string.IsNullOrWhiteSpace(c.Label) || string.IsNullOrWhiteSpace(c.Evidence) || !IsHash(c.ConventionalSourceHash) || c.SampleId != input.SampleId || c.Nucleus != input.Nucleus || c.Solvent != input.Solvent || !double.IsFinite(c.TemperatureK) || Math.Abs(c.TemperatureK - input.TemperatureK) > .5 || !Positive(c.ConventionalD) || !Positive(c.MinimumD) || !Positive(c.MaximumD) || c.MinimumD > c.MaximumD || !Positive(c.RelativeTolerance) || c.RelativeTolerance > .5 || (c.ConventionalStandardUncertainty is { } u && (!double.IsFinite(u) || u < 0))) throw new ArgumentException("Control requires matching sample/conditions, source SHA-256, positive D, a declared region and tolerance (0–50%), with reviewed evidence.");
        // The region's second axis is T2 for CPMG and ppm for EPSI, matching the axis the fit
        // returned.
        var min = input.Route == "spatial-cpmg-d-t2" ? c.MinimumT2 : c.MinimumPpm;
        var max = input.Route == "spatial-cpmg-d-t2" ? c.MaximumT2 : c.MaximumPpm;
        if (min is null || max is null || !double.IsFinite(min.Value) || !double.IsFinite(max.Value) || max < min) throw new ArgumentException("Select the control's T2 or ppm interval explicitly; a whole map is not a matched peak.");
        double weighted = 0, total = 0, totalWeight = amplitudes.SelectMany(r => r).Sum();
        // Both bounds are inclusive, and only cells inside both the D window and the axis window
        // count.
        for (int i = 0; i < d.Length; i++) for (int j = 0; j < axis.Length; j++) if (d[i] >= c.MinimumD && d[i] <= c.MaximumD && axis[j] >= min && axis[j] <= max) { total += amplitudes[i][j]; weighted += amplitudes[i][j] * d[i]; }
        // The negated comparisons also reject NaN sums as well as zero ones.
        if (!(total > 0) || !(totalWeight > 0)) throw new ArgumentException("The declared control region contains no fitted signal; select the corresponding band without changing its values.");
        // Observed D is the amplitude-weighted mean inside the region. For example, weight 2 at
        // 1e-9 and weight 1 at 4e-9 give 2e-9; against a conventional 2.2e-9 the ratio is about
        // -0.091, which passes a tolerance of 0.1.
        var observed = weighted / total; var ratio = (observed - c.ConventionalD) / c.ConventionalD;
        // total / totalWeight reports what share of the whole map's amplitude lies inside the
        // control region.
        return new(c.Label, observed, c.ConventionalD, ratio, c.RelativeTolerance, Math.Abs(ratio) <= c.RelativeTolerance, total / totalWeight, c.ConventionalSourceHash, c.Evidence);
    }
    /// <summary>
    /// Accepts 64 hex digits in either letter case.
    /// </summary>
    private static bool IsHash(string? s) => s is { Length: 64 } && s.All(Uri.IsHexDigit);
    /// <summary>
    /// Requires strictly rising values, and when positive is true also values above zero. Empty and
    /// single-element arrays pass.
    /// </summary>
    private static bool Increasing(double[] a, bool positive) => a.All(v => double.IsFinite(v) && (!positive || v > 0)) && a.Zip(a.Skip(1)).All(p => p.First < p.Second);
    /// <summary>
    /// Needs at least two finite values that rise strictly or fall strictly throughout.
    /// </summary>
    private static bool Monotone(double[] a) => a.Length >= 2 && a.All(double.IsFinite) && (Increasing(a, false) || a.Zip(a.Skip(1)).All(p => p.First > p.Second));
}
