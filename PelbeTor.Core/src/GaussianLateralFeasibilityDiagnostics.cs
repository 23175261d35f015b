/*
 * Computes a checked lower bound on the relative error of the continuous part of a Gaussian
 * mixture-lobe projection. Analyze checks the model's axis, signals, band profiles and per-lobe
 * basis parameters, and rebuilds every profile from its basis. On the first inconsistency it
 * returns an unavailable result with a reason code. It then sends the normalized continuous
 * signal, on an ascending log10 axis, through Bound twice: once for the bins left of the leftmost
 * lobe support, and once on a mirrored axis for the bins right of the rightmost. Bound fits a
 * weighted isotonic regression and reports its error only when its dual check closes.
 */
namespace PelbeTor.Core;

/// <summary>Lower bounds for the retained feasible continuous objectives.</summary>
public static class GaussianLateralFeasibilityDiagnostics
{
    /// <summary>
    /// Analyzes a mixture-model artifact with all required row, axis, band, and profile arrays present.
    /// Missing whole arrays fail closed. Non-mixture, unsupported, or non-retained artifacts return
    /// <c>available=false</c>. Mismatched present arrays never receive a partial bound.
    /// All left/right prefix cuts are certificate-checked, but their union is not accepted as an actual
    /// achievable optimum; lack of numerical closure returns an unavailable diagnostic instead of an optimistic value.
    /// The combined value is the exact unconstrained lower bound for the retained objective coordinates, and only a
    /// lower bound for any inverse-admitted reconstruction with that exact retained vector.
    /// </summary>
    public static GaussianLateralFeasibilityResult Analyze(DosyProjectionModel model, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(model);
        // Only the protocol string "gaussian-mixture-lobes-v1" with mixture options present is
        // analyzed; everything else is reported as unsupported rather than thrown.
        DosyProjectionMixtureOptions? o; if (!model.IsMixtureLobes || model.Options is null || model.Options.DecompositionProtocol != "gaussian-mixture-lobes-v1" || (o = model.Options.MixtureOptions) is null) return Unavailable("unsupported_or_missing_mixture_recipe");
        int maxBasis = o.MaximumBasisPerLobe; if (maxBasis is < 1 or > 4 || !double.IsFinite(model.Options.TargetError) || model.Options.TargetError <= 0d || model.SourceRepresentation is not ("model" or "original")) return Unavailable("unsupported_or_missing_mixture_recipe");
        // Observed, fitted and residual must each have exactly one value per axis bin, and the
        // source hash must be 64 hex characters.
        int n = model.Axis?.Length ?? -1; if (n < 2 || model.Bands is not { } bands || model.Profiles is not { } profiles || bands.Length != profiles.Length || model.Observed is not { } yRaw || model.Fitted is not { } fitted || model.Residual is not { } residual || yRaw.Length != n || fitted.Length != n || residual.Length != n || model.SourceSha256 is not { Length: 64 } sha || !sha.All(Uri.IsHexDigit)) return Unavailable("missing_arrays_or_source_identity");
        // order lists the original indices by ascending axis value, so x, y and id are filled in
        // ascending-axis order while the model arrays keep their own order.
        int[] order = Enumerable.Range(0, n).OrderBy(i => model.Axis![i]).ToArray(); double[] x = new double[n], y = new double[n], id = new double[n];
        // After sorting, a log value that fails to rise strictly means two bins share an axis
        // value.
        for (int k = 0; k < n; k++) { ct.ThrowIfCancellationRequested(); int i = order[k]; double z = model.Axis![i]; if (z <= 0d || !double.IsFinite(z)) return Unavailable("nonfinite_or_nonpositive_axis"); x[k] = Math.Log10(z); if (k > 0 && !(x[k] > x[k-1])) return Unavailable("duplicate_axis_bins"); if (!double.IsFinite(yRaw[i] + fitted[i] + residual[i]) || yRaw[i] < 0d) return Unavailable("nonfinite_or_negative_signal"); }
        // The original axis must also be strictly monotone in its stored order, either ascending
        // or descending, not merely distinct once sorted.
        bool ascending = model.Axis![1] > model.Axis[0]; for (int i = 1; i < n; i++) { ct.ThrowIfCancellationRequested(); if (ascending ? model.Axis[i] <= model.Axis[i-1] : model.Axis[i] >= model.Axis[i-1]) return Unavailable("nonmonotone_axis"); }
        double[] widths = DosyGaussianField.LogWidths(model.Axis!); double signalScale = 0d;
        for (int k = 0; k < n; k++)
        {
            ct.ThrowIfCancellationRequested(); int i = order[k]; id[k] = widths[i]; if (id[k] <= 0d || !double.IsFinite(id[k])) return Unavailable("nonpositive_or_nonfinite_bin_weight");
            // Discrete bands are subtracted from the observed signal, so only mixture bands form
            // the continuous part; component sums every band to check the stored fit.
            double nonCont = 0d, component = 0d; for (int l = 0; l < bands.Length; l++) { ct.ThrowIfCancellationRequested(); if (bands[l] is null || profiles[l] is null || profiles[l].Length != n) return Unavailable("missing_band_profile"); double q = profiles[l][i]; if (q < 0d || !double.IsFinite(q)) return Unavailable("nonfinite_or_negative_profile"); component += q; if (bands[l].Kind == "discrete") nonCont += q; else if (!bands[l].IsMixture) return Unavailable("unsupported_band_kind"); }
            y[k] = yRaw[i] - nonCont; if (y[k] < 0d || !double.IsFinite(y[k])) return Unavailable("invalid_continuous_signal");
            // Fitted must equal the sum of all profiles, and residual must equal observed minus
            // that sum, to within 1e-9 of the larger of observed and fitted (floored at 1e-280).
            signalScale = Math.Max(signalScale, y[k]); double accountingTolerance = Math.Max(1e-280, Math.Max(yRaw[i], fitted[i]) * 1e-9); if (Math.Abs(fitted[i] - component) > accountingTolerance || Math.Abs(residual[i] - (yRaw[i] - component)) > accountingTolerance) return Unavailable("signal_accounting_mismatch");
        }
        if (!(signalScale > 0d)) return Unavailable("no_continuous_signal");
        // The minimum sigma is 0.75 times the median log10 bin spacing, floored at 0.001. For
        // example, spacings 0.01, 0.02, 0.03 give sorted element (4-1)/2 = 1, which is 0.02, so
        // the result is 0.015.
        double minLocalSigma = Math.Max(0.001d, x.Zip(x.Skip(1), (a,b) => b - a).Order().ElementAt((n - 1) / 2) * 0.75d);
        double axisSpan = x[^1] - x[0]; double left = double.PositiveInfinity, right = double.NegativeInfinity, maxSigma = 0d; int lobes = 0;
        // The stored MinimumSigmaLog must equal the recomputed value exactly, not just
        // approximately.
        for (int b = 0; b < bands.Length; b++) { ct.ThrowIfCancellationRequested(); DosyProjectionBand band = bands[b]; if (band.Kind == "discrete") continue; lobes++; DosyProjectionLobeShape? local = band.MixtureShape; var basis = band.BasisComponents; if (local is null || basis is not { Length: > 0 } || basis.Length > o.MaximumBasisPerLobe || !double.IsFinite(local.AnchorLogCenter + local.AnchorLeftHalfLog + local.AnchorRightHalfLog + local.MinimumSigmaLog + local.MaximumSigmaLog) || local.AnchorLeftHalfLog >= local.AnchorRightHalfLog || local.AnchorLogCenter < local.AnchorLeftHalfLog || local.AnchorLogCenter > local.AnchorRightHalfLog || local.MinimumSigmaLog != minLocalSigma) return Unavailable("missing_or_inconsistent_local_shape_bounds");
            // The anchor interval is treated as a full width at half maximum (divided by
            // 2.354820045 to get sigma). Twice that sigma, capped at the axis span and floored at
            // the minimum sigma, must match MaximumSigmaLog exactly.
            double maxExpected = Math.Min(Math.Max(minLocalSigma, axisSpan), Math.Max(minLocalSigma, 2d * Math.Max(1e-12d, (local.AnchorRightHalfLog - local.AnchorLeftHalfLog) / 2.354820045))); if (local.MaximumSigmaLog != maxExpected) return Unavailable("local_width_bound_mismatch");
            // The upper sigma limit is nudged just above the stored maximum so that rounding in
            // the stored basis does not reject it.
            double sigmaHi = Math.BitIncrement(local.MaximumSigmaLog * (1.0 + 1e-12));
            foreach (DosyProjectionGaussianBasis basisVector in basis) { ct.ThrowIfCancellationRequested(); if (basisVector is null || !double.IsFinite(basisVector.Amplitude + basisVector.LogCenter + basisVector.SigmaLog) || basisVector.Amplitude <= 0d || basisVector.LogCenter < local.AnchorLeftHalfLog || basisVector.LogCenter > local.AnchorRightHalfLog || basisVector.SigmaLog < minLocalSigma * (1 - 1e-12) || basisVector.SigmaLog > sigmaHi) return Unavailable("basis_outside_positive_local_support_box"); }
            // Each profile value must be reproduced by summing its basis Gaussians at the sorted
            // log axis point, within 1e-9 of the largest continuous signal.
            for (int k = 0; k < n; k++) { ct.ThrowIfCancellationRequested(); double sum = 0d; foreach (DosyProjectionGaussianBasis basisVector in basis) sum += basisVector.Value(x[k]); if (!double.IsFinite(sum) || Math.Abs(sum - profiles[b][order[k]]) > Math.Max(1e-280, signalScale * 1e-9)) return Unavailable("basis_profile_mismatch"); }
            // The left and right limits span the union of all lobe anchor intervals, and maxSigma
            // is the widest allowed sigma across lobes.
            left = Math.Min(left, local.AnchorLeftHalfLog); right = Math.Max(right, local.AnchorRightHalfLog); maxSigma = Math.Max(maxSigma, sigmaHi);
        }
        if (lobes == 0 || !(left < right) || left < x[0] || right > x[^1] || !(maxSigma > 0d)) return Unavailable("no_valid_in_axis_local_support_box");
        // The continuous signal is scaled in place by its maximum; norm and retained are
        // bin-width-weighted sums of squares in those same units.
        double norm = 0d, retained = 0d; for (int i = 0; i < n; i++) { ct.ThrowIfCancellationRequested(); y[i] /= signalScale; norm += id[i] * y[i] * y[i]; double r = residual[order[i]] / signalScale; retained += id[i] * r * r; }
        if (!(norm > 0d) || !double.IsFinite(norm + retained)) return Unavailable("nonfinite_or_zero_continuous_norm");
        GaussianLateralFeasibilityBound? lbNeg = Bound(x, y, id, left, maxSigma, norm, ct);
        // Reversing and negating the axis turns the right edge into a left prefix, so the same
        // Bound routine handles bins beyond -right.
        GaussianLateralFeasibilityBound? ubNeg = Bound(x.Reverse().Select(v => -v).ToArray(), y.Reverse().ToArray(), id.Reverse().ToArray(), -right, maxSigma, norm, ct);
        if (lbNeg is null || ubNeg is null) return Unavailable("numerical_rescaling_or_isotonic_certificate_unavailable");
        // Prefixes that together cover more than n bins would count some bins on both sides.
        if (lbNeg.PrefixBins + ubNeg.PrefixBins > n) return Unavailable("overlapping_boundary_prefixes");
        // A summed bound above the model's own retained residual objective (plus a 1e-12 relative
        // tolerance) is rejected as inconsistent rather than reported.
        double total = lbNeg.NormalizedWeightedSseLowerBound + ubNeg.NormalizedWeightedSseLowerBound; if (!double.IsFinite(total) || total > retained + Math.Max(1e-15, norm * 1e-12)) return Unavailable("bound_exceeds_retained_feasible_objective");
        // The combined value is the square root of the bounded error over the full continuous
        // norm, that is, a relative error on the same scale as TargetError.
        double combined = Math.Sqrt(total / norm); ct.ThrowIfCancellationRequested();
        return new() { Available = true, LeftBound = lbNeg, RightBound = ubNeg, CombinedRelativeErrorLowerBound = combined, TargetError = model.Options.TargetError, TargetExceeded = combined > model.Options.TargetError, FullContinuousNormalizedSquaredNorm = norm, SourceSha256 = model.SourceSha256 };

        GaussianLateralFeasibilityResult Unavailable(string reason) => new() { Reason = reason, SourceSha256 = model.SourceSha256 ?? "" };
    }

    // weighted isotonic least squares on the Gaussian-rescaled prefix up to mu, accepted only with a closed dual certificate
    static GaussianLateralFeasibilityBound? Bound(double[] x, double[] y, double[] w, double mu, double sigma, double norm, CancellationToken ct)
    {
        // x is ascending, so the prefix is the contiguous run of bins at or left of mu.
        int prefix = 0; while (prefix < x.Length && x[prefix] <= mu) { ct.ThrowIfCancellationRequested(); prefix++; }
        // With no bins in the prefix, the side contributes zero error.
        if (prefix == 0) return new(0, mu, sigma, 0, 0, 0);
        double[] g=new double[prefix],q=new double[prefix],z=new double[prefix]; int[] s=new int[prefix],e=new int[prefix]; double[] G=new double[prefix],Q=new double[prefix];
        // Each value is divided by a Gaussian centered at mu, with its squared value moved into
        // the weight, so q·(z−g)² equals w·(b·z−y)². A Gaussian that underflows to zero gives q =
        // 0 and makes the bound unavailable. Adjacent blocks are merged while an earlier block
        // mean exceeds a later one (pool adjacent violators). For example, g = 3, 1 with unit
        // weights merges into a single block of mean 2.
        int used=0; for(int i=0;i<prefix;i++){ ct.ThrowIfCancellationRequested(); double b=Math.Exp(-0.5*Math.Pow((x[i]-mu)/sigma,2)); g[i]=y[i]/b; q[i]=w[i]*b*b; if(!(q[i]>0d&&double.IsFinite(g[i]+q[i]))) return null; s[used]=e[used]=i; G[used]=q[i]; Q[used]=q[i]*g[i]; used++; while(used>1&&Q[used-2]/G[used-2]>Q[used-1]/G[used-1]){ ct.ThrowIfCancellationRequested(); G[used-2]+=G[used-1]; Q[used-2]+=Q[used-1]; e[used-2]=e[used-1]; used--; }}
        // Every bin in a block takes that block's weighted mean, giving a nondecreasing fit z.
        for(int b=0;b<used;b++) for(int i=s[b];i<=e[b];i++){ ct.ThrowIfCancellationRequested(); z[i]=Q[b]/G[b]; }
        // The multiplier for each adjacent-order constraint is minus the running sum of weighted
        // residuals, and it is zero at the last bin. maxDual collects the worst violation of
        // multiplier sign, stationarity, monotonicity and complementary slackness.
        double sse=0,lag=0,ls=0,maxDual=0; for(int i=0;i<prefix;i++){ ct.ThrowIfCancellationRequested(); double r=z[i]-g[i],l=q[i]*r; sse+=q[i]*r*r; lag+=l; double sl=i<prefix-1?-lag:0; maxDual=Math.Max(maxDual,Math.Max(0,-sl)); maxDual=Math.Max(maxDual,Math.Abs(l+sl-ls)); if(i<prefix-1) { maxDual=Math.Max(maxDual,Math.Max(0,z[i]-z[i+1])); maxDual=Math.Max(maxDual,Math.Abs(sl*(z[i]-z[i+1])));} ls=sl; }
        // The fit is accepted only if every certificate violation is at most 1e-10. The returned
        // error is the raw weighted SSE together with its square root relative to the full norm.
        if(!double.IsFinite(sse+maxDual)||maxDual>1e-10) return null; return new(prefix,mu,sigma,sse,Math.Sqrt(sse/norm),maxDual);
    }
}
