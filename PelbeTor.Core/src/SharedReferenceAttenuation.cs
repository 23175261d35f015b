/*
 * Turns a ramp of raw Bruker spectra into one reference decay coefficient, carried in a record
 * bound to several hashes. CaptureRawInputs hashes each experiment's acqus, procs and 1r files,
 * and VerifyInputs later recomputes those hashes to detect changes. CaptureFootprint fixes which
 * original ppm points form the reference window. Inspect and Fit both reuse that footprint: they
 * average each frame over the window, multiply by its processed-intensity scale, normalize by the
 * largest absolute value and estimate noise from point-to-point differences. Fit then takes one of
 * three paths (a bound manual mask, a policy-driven point selection, or a plain fit over all
 * points) and seals the result with input, footprint and evidence hashes.
 */
using System.Globalization;
using System.Text.Json;
using System.Security.Cryptography;
namespace PelbeTor.Core;

public static class SharedReferenceAttenuation
{
    /// <summary>
    /// The notice strings are copied into the evidence record and fed into EvidenceHash, so any
    /// edit to their wording changes every newly computed evidence hash.
    /// </summary>
    public const string Notice = "Fixed raw Bruker ppm-window uniform mean; NC_PROC amplitudes; all-row maxabs normalization; signed nonlinear mono-exponential fit against b SI. Sigma is an operational spectral-noise proxy using an independence approximation, not a covariance/noise model. Fit SE is not total uncertainty. Noise compatibility, identity, absence of convection and experimental validation are not established.";
    public const string BalancedNotice = Notice + " Versioned balanced point selection: preserve all observations, censor only the predeclared low-signal tail and remove bounded independently flagged isolated outliers. Prefer maximum admissible distinct b coverage, not maximum R2. The selected SE is conditional on selection, not full-procedure uncertainty.";
    public const string ManualNotice = Notice + " Explicit manual mask of the original signed raw-window observations. No automatic R2-maximizing subset search. Full and selected fits and every original observation are retained; replicate b groups move together. Acceptance requires at least six useful distinct b levels, unchanged positive-signal/SNR/floor, count, coverage, transition, information, R2, precision and residual controls. A rejected mask is diagnostic only and cannot supply a calibration factor. Confirmation is local to the exact input hashes and is separate from chemical identity/Rh review. Selected-fit SE is conditional, not full-procedure uncertainty; noise compatibility and experimental validation remain unknown.";

    public static ReferenceInputHash[] CaptureRawInputs(string root, int[] experiments, int process, CancellationToken ct = default)
    {
        // At least six distinct experiment numbers are needed, matching the six-distinct-b minimum
        // enforced later by CaptureFootprint and Fit.
        if (process <= 0 || experiments.Length < 6 || experiments.Distinct().Count() != experiments.Length)
            throw new InvalidDataException("A single complete acquired ramp and valid process number are required.");
        var result = new List<ReferenceInputHash>();
        // Each experiment contributes three entries in a fixed order: acqus,
        // pdata/<process>/procs, then pdata/<process>/1r. Six experiments therefore yield 18
        // hashes. Paths are made absolute so InputHash later sees a canonical form.
        foreach (int name in experiments)
        foreach (string file in new[] { "acqus", Path.Combine("pdata", process.ToString(CultureInfo.InvariantCulture), "procs"), Path.Combine("pdata", process.ToString(CultureInfo.InvariantCulture), "1r") })
        {
            ct.ThrowIfCancellationRequested();
            string path = Path.GetFullPath(Path.Combine(root, name.ToString(CultureInfo.InvariantCulture), file));
            result.Add(new ReferenceInputHash(path, TraceabilityService.ComputeFileSha256(path)));
        }
        return result.ToArray();
    }

    public static void VerifyInputs(IEnumerable<ReferenceInputHash> inputs, CancellationToken ct = default)
    {
        // Hashes are recomputed one file at a time, and the method throws on the first missing or
        // changed file. Cancellation is checked before each hash, because hashing large 1r files
        // can be slow.
        foreach (var input in inputs)
        {
            ct.ThrowIfCancellationRequested();
            if (!File.Exists(input.Path) || TraceabilityService.ComputeFileSha256(input.Path) != input.Sha256)
                throw new IOException("Raw reference input changed or is missing: " + input.Path);
        }
    }

    /// <summary>Capture exactly the same fixed original-point reference footprint as Fit.</summary>
    public static ReferenceExtractionFootprint CaptureFootprint(ReferenceExtractionSpec spec, IReadOnlyList<SpectrumData> frames,
        double[] bSi, IReadOnlyList<ReferenceInputHash> inputs)
    {
        spec.Validate();
        // The b values must be finite, non-negative and include at least six distinct levels.
        // Replicates are allowed as long as six distinct values remain.
        if (frames.Count < 6 || bSi.Length != frames.Count || bSi.Any(b => !double.IsFinite(b) || b < 0)
            || bSi.Distinct().Count() < 6 || inputs.Count == 0) throw new InvalidDataException("Incomplete common reference footprint acquisition.");
        double[] ppm = frames[0].Ppm;
        // The axis must have at least 8 finite points and be strictly descending, so ppm[0] is the
        // upper edge and ppm[^1] the lower edge. Every frame must share this exact axis.
        if (ppm.Length < 8 || ppm.Any(v => !double.IsFinite(v)) || ppm.Zip(ppm.Skip(1)).Any(v => v.First <= v.Second)
            || frames.Any(f => !f.Ppm.SequenceEqual(ppm)) || frames.Select(f => f.ExperimentNumber).Distinct().Count() != frames.Count)
            throw new InvalidDataException("Common reference footprint needs identical descending raw ppm axes and distinct experiments.");
        // The tolerance is 32 units in the last place at the larger of 1 and the axis end
        // magnitudes. For axis ends near 12 ppm, one unit is 2^-49 ≈ 1.78e-15, giving a tolerance
        // of about 5.7e-14. This absorbs rounding only; it does not clip a real overshoot.
        double edgeTol = 32*(Math.BitIncrement(Math.Max(1d, Math.Max(Math.Abs(ppm[0]), Math.Abs(ppm[^1])))) - Math.Max(1d, Math.Max(Math.Abs(ppm[0]), Math.Abs(ppm[^1]))));
        if (spec.CenterPpm - spec.HalfWidthPpm < ppm[^1] - edgeTol || spec.CenterPpm + spec.HalfWidthPpm > ppm[0] + edgeTol)
            throw new InvalidDataException("La ventana fija de referencia queda fuera del soporte ppm adquirido; revise explícitamente centro/anchura. No se recorta ni se cambia automáticamente. / The fixed reference window extends outside acquired ppm support; explicitly review its centre/width. It is not clipped or changed automatically.");
        // Original points are selected with an inclusive distance test and are never interpolated.
        // For example, with centre 1.00, half-width 0.05 and 0.01 spacing, about 11 points fall in
        // the window.
        int[] ids = Enumerable.Range(0, ppm.Length).Where(i => Math.Abs(ppm[i] - spec.CenterPpm) <= spec.HalfWidthPpm).ToArray();
        if (ids.Length < 2) throw new InvalidDataException("Common reference footprint contains fewer than two original points.");
        // Each point gets the uniform weight 1/n, so the window signal is a plain mean. The spec
        // and input records are copied with `with {}` so the footprint does not share mutable
        // instances with the caller.
        var evidence = new ReferenceExtractionEvidence { Spec = spec with { }, IndicesZeroBased = ids,
            Ppm = ids.Select(i => ppm[i]).ToArray(), Weights = ids.Select(_ => 1.0 / ids.Length).ToArray(),
            Experiments = frames.Select(f => f.ExperimentNumber).ToArray(), BSi = bSi.ToArray(),
            InputHashes = inputs.Select(i => i with { }).ToArray() };
        // The footprint hash covers only the spec, indices, ppm, weights and experiments, not b
        // values or intensities. The same window on different data therefore hashes identically,
        // and the input hash separately binds the data.
        return new ReferenceExtractionFootprint(evidence.Spec, evidence.IndicesZeroBased, evidence.Ppm, evidence.Weights,
            evidence.Experiments, evidence.BSi, evidence.InputHashes, InputHash(evidence.InputHashes), FootprintHash(evidence));
    }

    /// <summary>Integrate the exact original signed raw Bruker ppm window exposed to manual rows. Manual rows are masks over these observations; no statistical decay fit is run.</summary>
    public static ReferenceAttenuationReviewData Inspect(ReferenceExtractionSpec spec, IReadOnlyList<SpectrumData> frames,
        double[] bSi, IReadOnlyList<ReferenceInputHash> inputs, CancellationToken ct = default)
    {
        spec.Validate(); ct.ThrowIfCancellationRequested();
        // Both selection fields are stripped, so the review data and its footprint hash do not
        // depend on any mask or policy being reviewed.
        ReferenceExtractionSpec manualSpec = spec with { PointSelection = null, ManualSelection = null };
        ReferenceExtractionFootprint footprint = CaptureFootprint(manualSpec, frames, bSi, inputs);
        if (frames.Any(f => f.Intensity.Length != frames[0].Ppm.Length || f.Intensity.Any(v => !double.IsFinite(v))
            || !double.IsFinite(f.ProcessedIntensityScale) || f.ProcessedIntensityScale <= 0)) throw new InvalidDataException("Manual reference inspection requires original finite NC_PROC amplitudes.");
        int[] ids = footprint.IndicesZeroBased;
        // The signal is the signed window mean times the frame's scale, and its sign is kept. For
        // signals -200, -100 and -50, the scale is 200 and the normalized values are -1, -0.5 and
        // -0.25.
        double[] signal = frames.Select(f => ids.Average(i => f.Intensity[i]) * f.ProcessedIntensityScale).ToArray();
        double scale = signal.Max(Math.Abs);
        if (!double.IsFinite(scale) || scale <= 0) throw new InvalidDataException("Reference window has no finite nonzero signed amplitude.");
        // Per-row noise is divided by sqrt(window size), treating points as independent, and then
        // by scale so it is in normalized units. For example, noise 4, scale factor 1, 16 points
        // and scale 200 give 4/4/200 = 0.005.
        double[] rowNoise = frames.Select(f => Noise(f.Intensity) * f.ProcessedIntensityScale / Math.Sqrt(ids.Length) / scale).ToArray();
        // The policy comes from the manual selection's evidence if present, otherwise from the
        // spec's point-selection policy, otherwise from a default instance.
        var review = new ReferenceAttenuationReviewData{Spec=manualSpec,Policy=(spec.ManualSelection?.Evidence.Policy??spec.PointSelection??new()) with{},
            IndicesZeroBased=ids.ToArray(),Ppm=footprint.Ppm.ToArray(),Weights=footprint.Weights.ToArray(),
            Experiments=footprint.Experiments.ToArray(),BSi=bSi.ToArray(),Signal=signal,NormalizedSignal=signal.Select(v=>v/scale).ToArray(),
            RowSigmaProxy=rowNoise,NormalizationScale=scale,
            SigmaProxy=frames.Average(f=>Noise(f.Intensity)*f.ProcessedIntensityScale)/Math.Sqrt(ids.Length)/scale,
            InputHashes=inputs.Select(i=>i with{}).ToArray(),InputSetSha256=footprint.InputSetSha256,FootprintSha256=footprint.FootprintSha256};
        if(review.RowSigmaProxy.Any(v=>!double.IsFinite(v)) || !double.IsFinite(review.SigmaProxy)) throw new InvalidDataException("Reference noise proxies are not representable; no review input hash or calibration was produced.");
        // InputSha256 is assigned last so that it is computed from the otherwise completed review
        // record, and only then is the record validated.
        review = review with { InputSha256=ReferenceManualPointSelection.InputHash(review) };review.Validate();ct.ThrowIfCancellationRequested();return review;
    }
    internal static ReferenceAttenuationReviewData ReviewData(ReferenceExtractionEvidence evidence)
    {
        // Selections are stripped before hashing so the footprint hash matches the one Inspect
        // produces for the same window from live spectra.
        var spec=evidence.Spec with{PointSelection=null,ManualSelection=null};
        var data=new ReferenceAttenuationReviewData{Spec=spec,Policy=(evidence.ManualSelection?.Evidence.Policy??evidence.PointSelection?.Policy??new()) with{},
            IndicesZeroBased=evidence.IndicesZeroBased,Ppm=evidence.Ppm,Weights=evidence.Weights,Experiments=evidence.Experiments,BSi=evidence.BSi,
            Signal=evidence.Signal,NormalizedSignal=evidence.NormalizedSignal,RowSigmaProxy=evidence.RowSigmaProxy??Array.Empty<double>(),
            NormalizationScale=evidence.NormalizationScale,SigmaProxy=evidence.SigmaProxy,InputHashes=evidence.InputHashes,InputSetSha256=evidence.InputSetSha256,
            FootprintSha256=FootprintHash(evidence with{Spec=spec,ManualSelection=null,PointSelection=null})};
        // Archived row sigmas may be absent, in which case they become an empty array. Any value
        // present must be finite and non-negative.
        data.Policy.Validate(); if(data.RowSigmaProxy.Any(v=>!double.IsFinite(v)||v<0)) throw new InvalidDataException("Archived manual row-noise proxies are nonfinite or invalid.");
        return data with{InputSha256=ReferenceManualPointSelection.InputHash(data)};
    }

    public static ReferenceExtractionEvidence Fit(ReferenceExtractionSpec spec, IReadOnlyList<SpectrumData> frames,
        double[] bSi, IReadOnlyList<ReferenceInputHash> inputs, CancellationToken ct = default)
    {
        spec.Validate(); ct.ThrowIfCancellationRequested();
        if (spec.ManualSelection is { } manual)
        {
            // The manual path does no fitting here. It rebuilds review data from the current
            // spectra, checks the mask's binding against it, and then takes the decay, SE and R²
            // from the mask's selected fit. The `.Value` accesses throw if that fit lacks any of
            // them.
            var review=Inspect(spec,frames,bSi,inputs,ct); manual.ValidateBinding(review,ct,true);
            var m=manual.Evidence.SelectedFit; var manualEvidence=new ReferenceExtractionEvidence{Schema="pelbetor.reference-extraction-evidence.v3",Notice=ManualNotice,
                Spec=spec with{},IndicesZeroBased=review.IndicesZeroBased,Ppm=review.Ppm,Weights=review.Weights,Experiments=review.Experiments,BSi=review.BSi,
                Signal=review.Signal,NormalizedSignal=review.NormalizedSignal,NormalizationScale=review.NormalizationScale,
                Prediction=m.Prediction,MeasuredD=m.MeasuredD!.Value,DStandardError=m.DStandardError!.Value,R2=m.R2!.Value,SigmaProxy=review.SigmaProxy,
                RowSigmaProxy=review.RowSigmaProxy,ManualSelection=manual,InputHashes=review.InputHashes,InputSetSha256=review.InputSetSha256};
            // This footprint hash covers the full spec, including the manual selection, so it
            // differs from the review's stripped footprint hash. It must be set before
            // EvidenceHash, which includes FootprintSha256.
            manualEvidence = manualEvidence with { FootprintSha256 = FootprintHash(manualEvidence) };
            manualEvidence = manualEvidence with { EvidenceSha256 = EvidenceHash(manualEvidence) };
            manualEvidence.Validate(); return manualEvidence;
        }
        ReferenceExtractionFootprint footprint = CaptureFootprint(spec, frames, bSi, inputs);
        // These checks repeat CaptureFootprint's b and axis rules and add the intensity and scale
        // checks, which the footprint alone does not perform.
        if (frames.Count < 6 || bSi.Length != frames.Count || bSi.Any(b => !double.IsFinite(b) || b < 0)
            || bSi.Distinct().Count() < 6 || inputs.Count == 0) throw new InvalidDataException("Shared reference needs at least six measured b values and documented raw inputs.");
        double[] ppm = frames[0].Ppm;
        if (ppm.Length < 8 || ppm.Any(v => !double.IsFinite(v)) || ppm.Zip(ppm.Skip(1)).Any(v => v.First <= v.Second))
            throw new InvalidDataException("Raw reference requires a finite descending ppm axis.");
        if (frames.Select(f => f.ExperimentNumber).Distinct().Count() != frames.Count
            || frames.Any(f => !f.Ppm.SequenceEqual(ppm) || f.Intensity.Length != ppm.Length || f.Intensity.Any(v => !double.IsFinite(v))
                || !double.IsFinite(f.ProcessedIntensityScale) || f.ProcessedIntensityScale <= 0))
            throw new InvalidDataException("Shared reference frames need identical measured ppm support and finite NC_PROC amplitudes.");
        int[] indices = footprint.IndicesZeroBased;
        if (indices.Length < 2) throw new InvalidDataException("Shared reference window contains fewer than two original sampled spectral points.");
        // Reduce the scientifically fixed raw Bruker amplitudes. Do not column-normalize across decay; only the global sign/scale are normalized for inversion.
        double[] signal = frames.Select(f => indices.Average(i => f.Intensity[i]) * f.ProcessedIntensityScale).ToArray();
        double scale = signal.Max(Math.Abs);
        if (!double.IsFinite(scale) || scale <= 0) throw new InvalidDataException("Shared reference has no finite nonzero amplitude.");
        double[] y = signal.Select(v => v / scale).ToArray();
        double sigma = frames.Average(f=>Noise(f.Intensity) * f.ProcessedIntensityScale) / Math.Sqrt(indices.Length) / scale;
        int[] ids = frames.Select(f => f.ExperimentNumber).ToArray();
        ReferencePointSelectionEvidence? selection=null; double[]? rowSigma=null;
        MonoFit fit;
        ct.ThrowIfCancellationRequested();
        if (spec.PointSelection is ReferencePointSelectionPolicy selectionPolicy)
        {
            // Per-row sigmas are needed only for point selection, so they remain null on the plain
            // path and are omitted from that path's evidence hash.
            rowSigma=frames.Select(f=>Noise(f.Intensity)*f.ProcessedIntensityScale/Math.Sqrt(indices.Length)/scale).ToArray();
            selection=ReferencePointSelection.Assess(bSi,y,rowSigma,ids,selectionPolicy,ct);
            // A rejected assessment or a selected fit missing D, SE or R² throws with the
            // selection attached, so a caller can still inspect the diagnostics.
            if(!selection.Accepted || selection.SelectedFit is not {MeasuredD:double d,DStandardError:double se,R2:double r})
                throw new ReferencePointSelectionException(selection,null);
            fit=new MonoFit(d,se,r,selection.SelectedFit.Prediction);
            // Guards see only the points the selection marked as used, while sigma stays the
            // all-frame value. A guard failure is rewrapped with the selection attached.
            try{CheckGuards(y.Where((_,i)=>selection.Used[i]).ToArray(),sigma,fit.Decay,fit.DecaySE,fit.R2);}
            catch(InvalidOperationException ex){throw new ReferencePointSelectionException(selection,ex.Message);}
        }else { fit=NativeScience.Fit(bSi.Select(b=>b*1e-9).ToArray(), y, true); CheckGuards(y, sigma, fit.Decay, fit.DecaySE, fit.R2); }
        ct.ThrowIfCancellationRequested();
        // Schema v1 marks the plain fit and v2 the point-selected fit; v3 is used only by the
        // manual branch above.
        var evidence = new ReferenceExtractionEvidence{Schema=selection is null?"pelbetor.reference-extraction-evidence.v1":"pelbetor.reference-extraction-evidence.v2",Notice=selection is null?Notice:BalancedNotice,
            Spec = spec with {},
            IndicesZeroBased = indices, Ppm = indices.Select(i => ppm[i]).ToArray(), Weights = indices.Select(_ => 1.0 / indices.Length).ToArray(),
            Experiments = ids, BSi = bSi.ToArray(), Signal = signal, NormalizedSignal = y, NormalizationScale = scale,
            Prediction=fit.Prediction, MeasuredD=fit.Decay,DStandardError=fit.DecaySE,R2=fit.R2,SigmaProxy=sigma,RowSigmaProxy=rowSigma,PointSelection=selection,
            InputHashes = inputs.Select(i => i with { }).ToArray() };
        // The input and footprint hashes are set before the evidence hash, because EvidenceHash
        // includes both.
        evidence = evidence with { InputSetSha256 = InputHash(evidence.InputHashes), FootprintSha256 = FootprintHash(evidence) };
        evidence = evidence with { EvidenceSha256 = EvidenceHash(evidence) };
        evidence.Validate();
        return evidence;
    }

    internal static void CheckGuards(double[] signal, double sigma, double d, double se, double r2)
    {
        // For example, D = 2.0 with SE = 0.5 gives a relative SE of 0.25, which exceeds 0.20 and
        // is rejected even when R² is at or above 0.98.
        if(!double.IsFinite(d)||d<=0||!double.IsFinite(se)||se<0||!double.IsFinite(r2)||r2<0.98||se/d>0.2) throw new InvalidOperationException("Shared reference requires finite positive D, R²≥0.98 and relative fit SE≤0.20; no legacy fallback.");
        // Counts use signed values, so a decay normalized to negative values cannot pass. For a
        // flat series with max 1, min 0.97 and σ = 0.005, the range 0.03 is below max(0.05, 0.05)
        // and is rejected.
        if(signal.Count(v=>v>3*sigma)<4 || signal.Max()<10*sigma || signal.Max()-signal.Min()<Math.Max(10*sigma,.05*signal.Max())) throw new InvalidOperationException("Shared reference has insufficient attenuation/SNR: require ≥4 points above3σ, peak≥10σ and a nonflat decay; no legacy fallback.");
    }

    static double Noise(double[] values)
    {
        // Absolute first differences suppress smooth baseline and peak shape. The median of n-1
        // differences is taken at index (n-1)/2, and the 1e-15 floor keeps sigma from reaching
        // zero.
        double[] mad = values.Zip(values.Skip(1)).Select(v => Math.Abs(v.First - v.Second)).Order().ToArray();
        // Exact MAD/0.6745/sqrt(2), documented as a global point-noise proxy.
        return Math.Max(1e-15, mad[mad.Length / 2] / 0.9538725524);
    }

    public static string InputHash(IEnumerable<ReferenceInputHash> inputs)
    {
        // Paths are sorted case-insensitively and then upper-cased, so neither input order nor
        // path casing changes the hash. For the same reason, two paths differing only in case
        // count as duplicates and are rejected.
        var ordered = inputs.OrderBy(i => i.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        // Each digest must be exactly 64 hexadecimal characters; digest casing is normalized
        // before hashing.
        if (ordered.Any(i => string.IsNullOrWhiteSpace(i.Path) || i.Sha256.Length != 64 || !i.Sha256.All(Uri.IsHexDigit))
            || ordered.Select(i => i.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != ordered.Length)
            throw new InvalidDataException("Shared reference raw-input hashes are invalid or duplicated.");
        return ScientificReliability.Hash(ordered.Select(i => new { Path = Path.GetFullPath(i.Path).ToUpperInvariant(), Sha256 = i.Sha256.ToUpperInvariant() }).ToArray());
    }

    public static string FootprintHash(ReferenceExtractionEvidence e) => ScientificReliability.Hash(new { e.Spec, e.IndicesZeroBased, e.Ppm, e.Weights, e.Experiments });

    public static string EvidenceHash(ReferenceExtractionEvidence e)
    {
        // The manual branch is tested first, and it and the point-selection branch additionally
        // hash RowSigmaProxy and their selection record. The plain branch omits these fields,
        // which are null there.
        if(e.ManualSelection is not null)
            return ScientificReliability.Hash(new{e.Schema,e.Spec,e.IndicesZeroBased,e.Ppm,e.Weights,e.Experiments,e.BSi,e.Signal,e.NormalizedSignal,
                e.NormalizationScale,e.Prediction,e.MeasuredD,e.DStandardError,e.R2,e.SigmaProxy,e.RowSigmaProxy,e.ManualSelection,e.InputSetSha256,e.FootprintSha256,e.NoiseCompatibility,e.Notice});
        if(e.PointSelection is not null)
            return ScientificReliability.Hash(new{e.Schema,e.Spec,e.IndicesZeroBased,e.Ppm,e.Weights,e.Experiments,e.BSi,e.Signal,e.NormalizedSignal,
                e.NormalizationScale,e.Prediction,e.MeasuredD,e.DStandardError,e.R2,e.SigmaProxy,e.RowSigmaProxy,e.PointSelection,e.InputSetSha256,e.FootprintSha256,e.NoiseCompatibility,e.Notice});
        return ScientificReliability.Hash(new { e.Schema, e.Spec, e.IndicesZeroBased, e.Ppm, e.Weights, e.Experiments, e.BSi, e.Signal, e.NormalizedSignal, e.NormalizationScale, e.Prediction, e.MeasuredD, e.DStandardError, e.R2, e.SigmaProxy, e.InputSetSha256, e.FootprintSha256, e.NoiseCompatibility, e.Notice });
    }
}
