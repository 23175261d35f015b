/*
 * Splits a one-dimensional diffusion or mass projection of a DOSY map into nonnegative Gaussian
 * bands in log10 of the axis, plus discrete bands built from runs of discrete signal, and returns
 * a validated DosyProjectionModel. The model holds band profiles, assigned and unassigned signal,
 * residuals, a status, and cross peaks for each band. Fit hands the mixture and dictionary
 * protocols to other fitters and the ppm-block protocol to DosyProjectionPpmSelection. Otherwise
 * it seeds Gaussians, refines them with the damped least-squares routine Optimize, and drops any
 * Gaussian that bridges detected modes before refitting. Value, Optimize and the pruning loop
 * share one packed layout: for each Gaussian, the natural log of its height, its center in log10
 * units, and the natural log of its width.
 */
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;
public static class DosyProjectionFitter
{
    /// <summary>
    /// Written to model.Schema only in the ppm-block branch.
    /// </summary>
    public const string FreeOrderSchema = "pelbetor.dosy-projection.ppm-selection.v1";
    public const string LegacySupportedAlgorithm = "mode-supported-projection-v3";
    public const string LocalSupportAlgorithm = "mode-local-support-projection-v4";
    /// <summary>
    /// Fit stores Algorithm for the audited lateral-mode protocol and LocalSupportAlgorithm
    /// otherwise; the ppm-block branch overwrites both with the protocol name.
    /// </summary>
    public const string Algorithm = "mode-audited-projection-v5";
    public const string MixtureAlgorithm = "mode-audited-mixture-lobes-v1";

    /// <summary>
    /// Throws on invalid options or grid, or on an axis whose length differs from map.MeasuredD. It
    /// also throws on ppm-block selection with DOSY mode or a view other than original or model, on
    /// fewer than six usable bins outside ppm-block mode, and on more components than the bins
    /// allow. Outside ppm-block mode it throws when no positive signal exists, except in the signed
    /// rank-zero case.
    /// </summary>
    public static DosyProjectionModel Fit(DosyMapResult map, double[] axis, string mode, DosyProjectionOptions options, IProgress<string>? progress = null, CancellationToken ct = default, DosyGaussianField? field = null, string representation = "original")
    {
        options.Validate(); DosyGaussianField.ValidateFitGrid(map); if (axis.Length != map.MeasuredD.Length) throw new ArgumentException("Axis length mismatch.");
        bool freeOrder = options.DecompositionProtocol == "ppm-block-gaussian-1se-v1";
        if (freeOrder && (mode == "DOSY" || (representation != "original" && representation != "model"))) throw new ArgumentException("Ppm-block selection requires a molecular mass axis and an observed or modeled map view.");
        // A ppm-block request for the model view is accepted, but the source is then built from
        // the original representation.
        if (freeOrder) representation = "original";
        if (options.DecompositionProtocol is "gaussian-mixture-lobes-v1" or "gaussian-mixture-lobes-observed-support-v2")
            return DosyProjectionMixtureFitter.Fit(map, axis, mode, options, progress, ct, field, representation);
        // The two lateral-mode protocols skip the dictionary shortcut and use the Gaussian fitter
        // below.
        if (representation == "model" && field?.IsDictionary == true && options.DecompositionProtocol is not ("lateral-modes-v1" or "lateral-modes-v2-audited"))
            return DosyDictionaryProjection.Fit(map, axis, mode, options, progress, ct, field);
        // LogWidths supplies per-bin widths that act as quadrature weights in every area sum
        // below.
        var sw = System.Diagnostics.Stopwatch.StartNew(); int n = axis.Length; var widths = DosyGaussianField.LogWidths(axis);
        // Usable bins are sorted by ascending axis value, so x below increases and x[0] and x[^1]
        // bound the fitted range.
        int[] validIndices = Enumerable.Range(0, n).Where(i => widths[i] > 0 && double.IsFinite(axis[i]) && axis[i] > 0).OrderBy(i => axis[i]).ToArray();
        if (validIndices.Length < 6 && !freeOrder) throw new InvalidOperationException("Not enough valid diffusion/mass bins for projection fitting.");
        var source=new DosyProjectionSource(map,axis,mode,field,representation);ct.ThrowIfCancellationRequested();var continuous=source.Continuous; var discrete=source.Discrete; bool audited=options.DecompositionProtocol == "lateral-modes-v2-audited";
        var model = new DosyProjectionModel { Algorithm = audited ? Algorithm : LocalSupportAlgorithm, InputSha256 = DosyGaussianField.Fingerprint(map, axis), SourceRepresentation=representation,SourceSha256=source.Sha256, AxisMode = mode, Axis = axis.ToArray(), Options = AnalysisRunner.Clone(options), Observed = continuous.Zip(discrete, (a, b) => a + b).ToArray() };
        // totalArea is the denominator of every area fraction; writing the test as !(totalArea >
        // 0) also catches NaN.
        var bands = new List<DosyProjectionBand>(); var profiles = new List<double[]>(); double totalArea = validIndices.Sum(i => model.Observed[i] * widths[i]);
        // A signed fit of rank zero yields a zero-filled model with no bands instead of the
        // exception on the next line.
        if (!freeOrder && !(totalArea > 0) && map.Options.IsSignedV22Mf) { if (map.SignedV22Fit?.Rank==0) { model.Fitted = new double[n]; model.Residual = new double[n]; model.Unassigned = new double[n]; model.Status = "no_signal_supported"; model.Notice = "Null inverse model: no supported signal to decompose, no bands or chemical species, and no defined moments. Original signed observations are retained."; if (audited) model.SupportAudit = DosyProjectionSupportAudit.Create(model, map, ct, "pelbetor.projection-morphology-audit.v2"); model.Validate(map, axis, mode, field, representation); ct.ThrowIfCancellationRequested(); return model; } }
        if(!freeOrder&&!(totalArea>0)) throw new InvalidOperationException("No unmasked positive signal to decompose.");
        // The continuous maximum normalizes y to a peak of 1, and fitted heights are scaled back
        // by it.
        double maximum=continuous.Max();
        if (freeOrder)
        {
            model.Schema = FreeOrderSchema; model.Algorithm = "ppm-block-gaussian-1se-v1";
            // Bands in this branch carry an area fraction of 0 until it is recomputed from the
            // assigned profiles further down.
            var (fits,audit)=DosyProjectionPpmSelection.Fit(map,axis,source,options.MaximumComponents,progress,ct);model.PpmSelectionAudit=audit;
            foreach(var term in fits.OrderBy(b=>b.LogCenter))
            {
                var values=axis.Select((q,i)=>widths[i]>0?term.Value(Math.Log10(q)):0d).ToArray();
                // A term is censored when either of its ±2σ points lies outside the log10 range of
                // the usable bins.
                bool censored=term.LogCenter-2*term.SigmaLog<Math.Log10(axis[validIndices[0]])||term.LogCenter+2*term.SigmaLog>Math.Log10(axis[validIndices[^1]]);
                // Two terms overlap when their centers are closer than 1.5 times their combined
                // width; for σ = 0.1 and 0.1 the threshold is about 0.212.
                bool overlap=fits.Any(other=>!ReferenceEquals(other,term)&&Math.Abs(other.LogCenter-term.LogCenter)<1.5*Math.Sqrt(term.SigmaLog*term.SigmaLog+other.SigmaLog*other.SigmaLog));
                bands.Add(new DosyProjectionBand("G"+(bands.Count+1),"gaussian",term.Amplitude,term.LogCenter,term.SigmaLog,0,censored,overlap,[]));profiles.Add(values);
            }
        }
        else if (maximum > 0)
        {
            // x holds log10 of the usable bins, y the continuous signal divided by its maximum,
            // and widthOf their quadrature weights.
            double[] x = validIndices.Select(i => Math.Log10(axis[i])).ToArray(), y = validIndices.Select(i => continuous[i] / maximum).ToArray(), widthOf = validIndices.Select(i => widths[i]).ToArray();
            // The width floor is 0.75 times the middle sorted neighbour spacing, with a minimum of
            // 0.001. Spacings 0.05, 0.05, 0.06 and 0.1 pick 0.06, giving 0.045.
            double distinctSpacing = Math.Max(0.001, x.Zip(x.Skip(1), (a, b) => b - a).Order().ElementAt((x.Length - 1) / 2) * 0.75);
            // The data allow about one Gaussian per three bins; 10 usable bins permit 3.
            double axisRange = x[^1] - x[0]; int maximumByData = Math.Max(1, (validIndices.Length - 1) / 3); if (options.Components > maximumByData) throw new ArgumentException("Too few axis bins for the requested component count.");
            // DetectedModes counts every candidate, including unselected ones, and later feeds
            // UnresolvedModes.
            var candidates = DosyProjectionSupport.Find(x, y, options, 1); model.DetectedModes = candidates.Length;
            // The most prominent candidates are reordered by center, so Gaussian block k/3 matches
            // selected[k/3] during seeding, optimization and pruning.
            bool automatic = options.Components == 0; var selected = candidates.OrderByDescending(m => m.Prominence).Take(Math.Min(maximumByData, options.MaximumComponents)).OrderBy(m => m.Center).ToArray();
            double[]? best = null; double bestLoss = double.PositiveInfinity;
            int maximumComponents = automatic ? selected.Length : options.Components;
            var rejected=new List<DosyProjectionRejected>();DosyProjectionSupport.Mode[]? selectedModes=automatic?selected:null;
            // In automatic mode the loop runs once, with count equal to the number of selected
            // modes; when none are selected it does not run and no Gaussians result. With a fixed
            // count it runs 1..Components, so each count can seed the next.
            for (int count = automatic ? Math.Max(1, maximumComponents) : 1; count <= maximumComponents; count++)
            {
                ct.ThrowIfCancellationRequested(); progress?.Report($"Proyección / projection: {count}/{maximumComponents} gaussianas"); double[]? local = null; double localLoss = double.PositiveInfinity;
                // Three starts are tried for each count, and the lowest loss among them is kept.
                for (int seed = 0; seed < 3; seed++)
                {
                    var p = new double[3 * count]; double area = y.Zip(widthOf, (v, wi) => v * wi).Sum();
                    // Automatic seeds sit on mode anchors, with width estimates scaled by 1, 1.7
                    // or 0.6. Manual seeds sit at cumulative-area quantiles: for count 2 and seed
                    // 0, the fractions are 0.175 and 0.675, and later seeds shift them by 0.15 per
                    // seed.
                    for (int c = 0; c < count; c++) if (automatic) { var anchor = selected[c]; p[3*c]=Math.Log(Math.Max(.01,y[anchor.Index]));p[3*c+1]=anchor.Center;p[3*c+2]=Math.Log(Math.Clamp(anchor.SigmaEstimate*(seed==1?1.7:seed==0?1:0.6),distinctSpacing,Math.Min(Math.Max(distinctSpacing,axisRange),anchor.MaximumSigma(distinctSpacing)))); }
                    else { double fraction = (c + .35 + .15*seed) / count; double cumulative = 0; int peak = x.Length - 1; for (int i = 0; i < x.Length; i++) { cumulative += y[i] * widthOf[i]; if (cumulative >= area * fraction) { peak = i; break; } } p[3*c]=Math.Log(Math.Max(.01,y[peak])); p[3*c+1]=x[peak]; p[3*c+2]=Math.Log(Math.Max(distinctSpacing, Math.Min(axisRange/2, axisRange/(3*count)))); }
                    // The third start reuses the previous count's fit and adds one Gaussian at the
                    // bin with the largest shortfall. This only happens with a fixed count,
                    // because best is still null during the single automatic pass.
                    if (seed == 2 && best?.Length == 3 * (count - 1)) { Array.Copy(best, p, best.Length); int missing = Enumerable.Range(0, x.Length).MaxBy(i => y[i] - Value(best, x[i])); p[^3]=Math.Log(Math.Max(.01,y[missing]-Value(best,x[missing])));p[^2]=x[missing];p[^1]=Math.Log(Math.Max(distinctSpacing,axisRange/(5*count))); }
                    // Passing the anchors confines each center to its mode's half bounds and caps
                    // its width.
                    var (q, loss) = Optimize(x, y, widthOf, p, distinctSpacing, axisRange, ct, automatic ? selected : null); if (loss < localLoss) { local = q; localLoss = loss; }
                }
                // With a fixed count the requested count's fit always wins, even when its loss is
                // higher.
                if (localLoss < bestLoss || options.Components > 0) { best = local; bestLoss = localLoss; }
            }
            // The loop repeats because a refit can move survivors into bridging positions. It ends
            // when a pass drops nothing or no Gaussians remain.
            while (best is { Length: > 0 })
            {
                // Rejected heights are rescaled by maximum into observed units.
                var kept=new List<double>();var drop=new List<DosyProjectionRejected>();var keptModes=new List<DosyProjectionSupport.Mode>();for(int k=0;k<best.Length;k+=3){double center=best[k+1],sigma=Math.Exp(best[k+2]);if(candidates.Length==0||DosyProjectionSupport.BridgesModes(center,sigma,candidates))drop.Add(new DosyProjectionRejected(center,sigma,Math.Exp(best[k])*maximum,candidates.Length==0?"no_resolved_mode":"unsupported_bridge_between_modes"));else{kept.AddRange(best[k..(k+3)]);if(selectedModes!=null)keptModes.Add(selectedModes[k/3]);}}
                // Removing anchors for dropped blocks keeps selectedModes aligned with the
                // remaining parameter blocks for the refit.
                if(kept.Count==best.Length)break;rejected.AddRange(drop);best=kept.ToArray();if(selectedModes!=null)selectedModes=keptModes.ToArray();if(best.Length>0)(best,bestLoss)=Optimize(x,y,widthOf,best,distinctSpacing,axisRange,ct,selectedModes);
            }
            model.Rejected=rejected.ToArray();
            best ??= Array.Empty<double>();
            // The field named area holds the rescaled peak height, not an integral.
            var parsed = Enumerable.Range(0, best.Length / 3).Select(k => (area: Math.Exp(best[3 * k]) * maximum, center: best[3 * k + 1], sigma: Math.Exp(best[3 * k + 2]))).OrderBy(p => p.center).ToArray();
            foreach (var gaussian in parsed)
            {
                // Profiles cover every finite positive axis value, including bins excluded from
                // the area sums.
                var values = axis.Select(q => double.IsFinite(q) && q > 0 ? gaussian.area * Math.Exp(-.5 * Math.Pow((Math.Log10(q)-gaussian.center)/gaussian.sigma,2)) : 0).ToArray();
                double area = validIndices.Sum(i => values[i] * widths[i]) / totalArea;
                // In automatic mode, Gaussians below 1e-6 of the total area are discarded; a NaN
                // fraction is kept because the comparison is false.
                if (options.Components != 0 || !(area < 1e-6))
                {
                    bool overlap = parsed.Any(o => o != gaussian && Math.Abs(o.center-gaussian.center) < 1.5*Math.Sqrt(o.sigma*o.sigma+gaussian.sigma*gaussian.sigma));
                    // The censored flag is also set when the width is within 5% of the floor,
                    // meaning it is limited by grid resolution.
                    bands.Add(new DosyProjectionBand("G"+(bands.Count+1), "gaussian", gaussian.area, gaussian.center, gaussian.sigma, area, gaussian.center-2*gaussian.sigma < x[0] || gaussian.center+2*gaussian.sigma > x[^1] || gaussian.sigma<=distinctSpacing*1.05, overlap, [])); profiles.Add(values);
                }
            }
        }
        else { model.Status = "discrete_only"; }
        // Runs group usable bins with positive discrete signal whose raw indices are consecutive,
        // taken in ascending axis order.
        var selectedDiscrete = validIndices.Where(i => discrete[i] > 0).ToArray();
        var runs = new List<List<int>>();
        foreach (int i in selectedDiscrete)
        {
            if (runs.Count == 0 || Math.Abs(i - runs[^1][^1]) > 1) runs.Add([]);
            runs[^1].Add(i);
        }
        foreach (var run in runs)
        {
            double area = run.Sum(i => discrete[i] * widths[i]);
            var values = new double[n];
            foreach (var i in run) values[i] = discrete[i];
            // eta is the weighted mean of log10 axis over the run, with discrete value times bin
            // width as the weight.
            double eta = run.Sum(i => Math.Log10(axis[i]) * discrete[i] * widths[i]) / area;
            // Names continue from the profile count, so after two Gaussians the first discrete
            // band is S3. A run touching the first or last usable bin is flagged as censored, and
            // the next flag is set for runs longer than two bins.
            bands.Add(new DosyProjectionBand("S"+(profiles.Count+1),"discrete",values.Max(),eta,0,area / totalArea,run.Contains(validIndices[0])||run.Contains(validIndices[^1]),run.Count>2,[]));profiles.Add(values);
        }
        // RelativeAreaError is the fitted area over the total, minus 1; for example, 0.98 of the
        // total gives -0.02.
        model.Bands = bands.ToArray(); model.Profiles = profiles.ToArray(); model.Fitted = Enumerable.Range(0,n).Select(i=>profiles.Sum(p=>p[i])).ToArray(); model.Residual=model.Observed.Zip(model.Fitted,(a,b)=>a-b).ToArray();model.RelativeAreaError=totalArea>0?validIndices.Sum(i=>model.Fitted[i]*widths[i])/totalArea-1:0;model.UnresolvedModes=Math.Max(0,model.DetectedModes-bands.Count(b=>b.Kind=="gaussian"));model.AssignedProfiles=profiles.Select(_=>new double[n]).ToArray();model.Unassigned=new double[n];
        // Gaussian profiles are scaled down so they never exceed the continuous signal in a bin,
        // and the excess signal becomes Unassigned. With continuous 0.8 and a Gaussian sum of 1.0,
        // the scale is 0.8 and nothing is unassigned; with 1.2 and 1.0, the scale is 1 and 0.2 is
        // unassigned. Area fractions are then recomputed from these assigned profiles.
        for(int i=0;i<n;i++){double gaussian=profiles.Where((_,k)=>bands[k].Kind=="gaussian").Sum(p=>p[i]);double scale=gaussian>0?Math.Min(1,continuous[i]/gaussian):0;for(int k=0;k<bands.Count;k++)model.AssignedProfiles[k][i]=profiles[k][i]*(bands[k].Kind=="gaussian"?scale:1);model.Unassigned[i]=Math.Max(0,continuous[i]-gaussian);}model.UnassignedAreaFraction=totalArea>0?validIndices.Sum(i=>model.Unassigned[i]*widths[i])/totalArea:0;for(int k=0;k<bands.Count;k++)model.Bands[k]=model.Bands[k]with{AreaFraction=validIndices.Sum(i=>model.AssignedProfiles[k][i]*widths[i])/totalArea};
        // RelativeError is sqrt(Σw·r² / Σw·c²) over usable bins, with c the continuous signal. An
        // empty band set, and then a requested count above the detected modes, override the status
        // in that order.
        if (maximum > 0) { double weightAtArea=validIndices.Sum(i=>continuous[i]*continuous[i]*widths[i]); model.RelativeError = Math.Sqrt(validIndices.Sum(i => model.Residual[i]*model.Residual[i]*widths[i]) / weightAtArea); model.Status = model.RelativeError <= options.TargetError && model.UnresolvedModes==0 && model.Rejected.Length==0 ? "target_reached" : "review_residuals"; if(model.Bands.Length==0)model.Status="unresolved_projection";else if(options.Components>model.DetectedModes)model.Status="manual_overlap_review"; }
        // Peaks runs only after profiles and assigned signal are in place, because it reads
        // model.Share for each band.
        for (int k = 0; k < bands.Count; k++) { ct.ThrowIfCancellationRequested(); model.Bands[k] = model.Bands[k] with { Peaks = Peaks(map, model, k, ct, source) }; }
        // Only the audited protocol can downgrade target_reached to review_morphology.
        if(audited){model.SupportAudit=DosyProjectionSupportAudit.Create(model,map,ct,"pelbetor.projection-morphology-audit.v2");if(model.Status=="target_reached"&&model.SupportAudit.RequiresReview)model.Status="review_morphology";}
        if (audited) model.Notice = "Descriptive nonnegative Gaussian fit in log10(Q), audited against original inverse-projection morphology and deterministic smoothing/subsampling controls. Reaching the residual target is separate from stability, tail censoring and grid resolution. Neither the active projection nor the original inverse projection is independent measurement evidence. Statistical support in attenuations is unknown. Candidate lobes are not species. Assigned signal and unassigned residual conserve each bin; original inversion, corrections and calibrations unchanged.";
        // In ppm-block mode the audit's selection status replaces any status set earlier.
        if(freeOrder){model.Status=model.PpmSelectionAudit.SelectionStatus;model.Notice= "Nonnegative symmetric Gaussians in log10 apparent molecular mass. The smallest order within one standard error of the best prediction of withheld ppm blocks is retained. Blocks share one inverse map and acquisition. Areas quantify NMR signal. Original inversion, concentration calibration and discrete deposits are retained.";}
        model.Seconds = sw.Elapsed.TotalSeconds; model.Validate(map, axis, mode, field, representation); ct.ThrowIfCancellationRequested(); return model;
    }

    /// <summary>
    /// Sums exp(logHeight − z²/2) with z = (x − center)/exp(logWidth). For p = [0, 1, ln 0.1] at x
    /// = 1.1, z = 1 and the result is about 0.607.
    /// </summary>
    static double Value(double[] p, double x) { double y = 0; for (int k = 0; k < p.Length; k += 3) y += Math.Exp(p[k] - .5*Math.Pow((x - p[k+1])/Math.Exp(p[k+2]),2)); return y; }
    /// <summary>
    /// Runs a damped Gauss–Newton fit for up to 160 iterations and returns the last accepted
    /// parameters with their weighted loss.
    /// </summary>
    static (double[],double) Optimize(double[] x, double[] y, double[] w, double[] p, double floor, double span, CancellationToken ct, DosyProjectionSupport.Mode[]? anchors=null)
    {
        double Loss(double[] v)=>Enumerable.Range(0,x.Length).Sum(i=>w[i]*Math.Pow(Value(v,x[i])-y[i],2));int n=p.Length;double current=Loss(p),lambda=1e-3;
        for(int iteration=0;iteration<160;iteration++)
        {
            ct.ThrowIfCancellationRequested();var h=Matrix<double>.Build.Dense(n,n);var g=Vector<double>.Build.Dense(n);var basis=new double[n];
            // The derivatives are r with respect to log height, r·z/σ with respect to center, and
            // r·z² with respect to log width; only the lower triangle of JᵀWJ is accumulated here.
            for(int i=0;i<x.Length;i++){double model=0;for(int k=0;k<n;k+=3){double sigma=Math.Exp(p[k+2]),z=(x[i]-p[k+1])/sigma,r=Math.Exp(p[k]-.5*z*z);model+=r;basis[k]=r;basis[k+1]=r*z/sigma;basis[k+2]=r*z*z;}for(int a=0;a<n;a++){g[a]+=w[i]*basis[a]*(model-y[i]);for(int b=0;b<=a;b++)h[a,b]+=w[i]*basis[a]*basis[b];}}
            // Mirrors the triangle and scales the diagonal by lambda. The 1e-12 floor keeps
            // columns with vanishing derivatives from leaving a zero diagonal.
            for(int i=0;i<n;i++){for(int j=0;j<i;j++)h[j,i]=h[i,j];h[i,i]+= lambda*Math.Max(h[i,i],1e-12);}
            // An SVD solve still yields a step when the normal matrix is rank-deficient.
            var delta=h.Svd(true).Solve(-g);var q=p.ToArray();
            // Log height is clamped to [-25, 3]. Each center stays in its anchor's half bounds or
            // in the x range. Log width stays between the floor and the anchor's maximum width, or
            // the axis span when there are no anchors.
            for(int k=0;k<n;k+=3){q[k]=Math.Clamp(p[k]+delta[k],-25,3);q[k+1]=Math.Clamp(p[k+1]+delta[k+1],anchors is null?x[0]:anchors[k/3].LeftHalf,anchors is null?x[^1]:anchors[k/3].RightHalf);double safeSigma=Math.Min(Math.Max(floor,span),anchors is null?Math.Max(floor,span):anchors[k/3].MaximumSigma(floor));q[k+2]=Math.Clamp(p[k+2]+delta[k+2],Math.Log(floor),Math.Log(safeSigma));}
            double candidate=Loss(q);
            // An accepted step divides lambda by 3 (down to 1e-9) and stops once the relative gain
            // falls below 1e-10. A rejected step multiplies lambda by 5 and gives up past 1e12.
            if(double.IsFinite(candidate)&&candidate<current){double improvement=current-candidate;p=q;current=candidate;lambda=Math.Max(1e-9,lambda/3);if(improvement<1e-10*Math.Max(current,1e-10))break;} else {lambda*=5;if(lambda>1e12)break;}
        }
        return (p,current);
    }

    /// <summary>
    /// Projects band k onto the ppm rows and picks up to 80 separated local maxima as cross peaks.
    /// </summary>
    internal static DosyCrossPeak[] Peaks(DosyMapResult map, DosyProjectionModel model, int k, CancellationToken ct,DosyProjectionSource source)
    {
        // Marginal PPM picks collapse broad overlapped clusters into a visually even "line–spacing–line" set. Row-level local maxima
        // retain signal placement while Gaussian-area references identify curve participation in each mode.
        int n=model.Axis.Length;var signal=new double[map.Ppm.Length];var diffusion=new double[signal.Length];var share=new double[signal.Length];var share0=Enumerable.Range(0,n).Select(i=>model.Share(k,i)).ToArray();var row=new double[n];
        // Without descriptive discrete weights, rows whose discrete status differs from the band
        // kind are skipped. Each row's signal is weighted by the band's share of each axis bin,
        // and the axis value with the largest weighted contribution is recorded.
        for(int i=0;i<signal.Length;i++){ct.ThrowIfCancellationRequested();if(DosyGaussianField.Excluded(map,i)||(map.DescriptiveDiscreteWeights is null&&map.IsDiscrete(i)!=(model.Bands[k].Kind=="discrete")))continue;double total=0,best=0;source.Row(i,row,model.Bands[k].Kind=="discrete");for(int j=0;j<n;j++) if(double.IsFinite(model.Axis[j])&&model.Axis[j] > 0) { double m=row[j],v=m*share0[j]; total+=m; signal[i]+=v; if(v>best){best=v;diffusion[i]=model.Axis[j];} }
            // share is the band's fraction of the row's total projected signal.
            share[i]=total>0?signal[i]/total:0;}
        double top=signal.Max();if(top<=0)return [];var selected=new List<DosyCrossPeak>();
        // A peak must be strictly above its left neighbour, at least its right neighbour, and at
        // least 1% of the top. Candidates are taken strongest first, skipping any within
        // max(0.015, 1.5 × the row's ppm width) of an already chosen peak.
        foreach(int j in Enumerable.Range(0,signal.Length).Where(j=>signal[j]>=top*.01&&(j==0||signal[j]>signal[j-1])&&(j==signal.Length-1||signal[j]>=signal[j+1])).OrderByDescending(j=>signal[j]))
            if(!selected.Any(p=>Math.Abs(p.Ppm-map.Ppm[j])<Math.Max(.015,map.WidthPpm[j]*1.5))){selected.Add(new DosyCrossPeak(j,map.Ppm[j],diffusion[j],signal[j],share[j]));if(selected.Count==80)break;}
        // Peaks are returned in descending ppm order.
        return selected.OrderByDescending(p=>p.Ppm).ToArray();
    }
}
