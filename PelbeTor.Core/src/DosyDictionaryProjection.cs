/*
 * Turns a validated spatial Gaussian-dictionary field into a one-dimensional marginal along the
 * diffusion axis. Each active atom is integrated over the chemical-shift rows it covers to give
 * one Gaussian profile, and each contiguous run of retained discrete measure becomes its own
 * discrete profile. The summed profiles are compared with the observed marginal from a
 * model-representation projection source, which yields residuals, area fractions, an error, a mode
 * count and a status. Cross peaks are attached last: AtomPeaks handles each atom, and
 * DosyProjectionFitter.Peaks handles discrete bands once the model is filled.
 */
namespace PelbeTor.Core;

using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

/// <summary>Dictionary-aligned conservative inversion-row marginal that consumes the already displayed spatial Gaussian field.</summary>
public static class DosyDictionaryProjection
{
    public const string Algorithm = "dictionary-field-marginal-v1";

    public static DosyProjectionModel Fit(DosyMapResult map, double[] axis, string mode, DosyProjectionOptions options, IProgress<string>? progress, CancellationToken ct, DosyGaussianField field)
    {
        ct.ThrowIfCancellationRequested(); field.Validate();
        // The field must be a dictionary field fitted to exactly this map, axis and mode; any
        // mismatch throws before any profile is built.
        if (!field.IsDictionary || !field.Matches(map, axis, mode, null)) throw new System.IO.InvalidDataException("Dictionary projection requires its matching spatial field.");
        // Widths are the log-axis bin widths; a bin with zero or negative width is skipped by
        // every profile and integral below.
        var timer = Stopwatch.StartNew(); int n = axis.Length; var widths = DosyGaussianField.LogWidths(axis);
        var source = new DosyProjectionSource(map, axis, mode, field, "model");
        // Observed is the model representation's marginal, continuous plus discrete per diffusion
        // bin, and is the target the summed profiles are measured against.
        var model = new DosyProjectionModel { Algorithm = Algorithm, Axis = axis.ToArray(), AxisMode = mode, InputSha256 = DosyGaussianField.Fingerprint(map, axis), SourceRepresentation = "model", SourceSha256 = source.Sha256, Options = AnalysisRunner.Clone(options), Observed = source.Continuous.Zip(source.Discrete, (a, b) => a + b).ToArray(), Notice = "Exact sampled marginal of all active spatial Gaussian-dictionary atoms, without a separate projection fit or fixed component count. Integrated bin measures and masks are identical to the displayed field. Positive original-minus-model residual is retained and is not a Gaussian band. Atoms are descriptive, not chemical species; original inversion and quantitative moments unchanged." };
        var profiles = new System.Collections.Generic.List<double[]>(); var bands = new System.Collections.Generic.List<DosyProjectionBand>();
        // Every area fraction below is divided by this width-weighted observed area, and is
        // reported as 0 when the area is not positive.
        double observedArea = Enumerable.Range(0, n).Sum(i => model.Observed[i] * widths[i]);
        // Gaussian bands are appended in component order before any discrete band, so band index k
        // equals field.Components index k for the Gaussian part; the peak assignment at the end
        // relies on this.
        foreach (var (component, componentIndex) in field.Components.Select((c, k) => (c, k)))
        {
            ct.ThrowIfCancellationRequested(); if (progress != null) progress.Report($"Marginal del diccionario / dictionary marginal: {componentIndex + 1}/{field.Components.Length}");
            var profile = new double[n]; double signed = 0;
            for (int k = 0; k < map.Ppm.Length; k++)
            {
                if (DosyGaussianField.SkipFit(map, k)) continue;
                // Rows outside the atom's ppm limits or more than eight ppm-sigmas from its centre
                // add nothing; with sigma 0.01 ppm the cut-off is 0.08 ppm.
                double z = (map.Ppm[k] - component.Ppm) / component.SigmaPpm; if (map.Ppm[k] < component.MinimumPpm || map.Ppm[k] > component.MaximumPpm || Math.Abs(z) > 8) continue;
                // w is the atom's ppm-integrated weight for this row; signed sums it into the band
                // amplitude, while the profile spreads w over the axis with the atom's log10
                // Gaussian.
                double w = component.Amplitude * Math.Exp(-.5 * z * z) * map.WidthPpm[k]; signed += w;
                for (int d = 0; d < n; d++) if (widths[d] > 0) profile[d] += w * Math.Exp(-.5 * Math.Pow((Math.Log10(axis[d]) - component.Log10Q) / component.SigmaLog10Q, 2));
            }
            double measure = Enumerable.Range(0, n).Sum(i => profile[i] * widths[i]);
            bands.Add(new DosyProjectionBand("G" + (componentIndex + 1), "gaussian", signed, component.Log10Q, component.SigmaLog10Q, observedArea > 0 ? measure / observedArea : 0, component.BoundaryLimited, false, Array.Empty<DosyCrossPeak>()));
            profiles.Add(profile);
        }
        // The model-completed retained discrete measure is part of the conservative decomposition.
        var discreteIndices = Enumerable.Range(0, n).Where(i => source.Discrete[i] > 0).ToArray();
        // Discrete bins are split into runs of consecutive indices; indices 3, 4 and 7 give the
        // groups {3,4} and {7}.
        var groups = new System.Collections.Generic.List<System.Collections.Generic.List<int>>(); foreach (int i in discreteIndices) { if (groups.Count == 0 || i != groups[^1][^1] + 1) groups.Add(new()); groups[^1].Add(i); }
        foreach (var group in groups)
        {
            ct.ThrowIfCancellationRequested(); var profile = new double[n]; foreach (int i in group) profile[i] = source.Discrete[i];
            // The centre is the width-weighted mean log10 axis position of the run; discrete bands
            // get width 0.
            double measure = group.Sum(i => profile[i] * widths[i]), centre = group.Sum(i => Math.Log10(axis[i]) * profile[i] * widths[i]) / measure;
            // A run touching the first or last axis bin is flagged as boundary limited.
            bands.Add(new DosyProjectionBand("S" + (groups.IndexOf(group) + 1), "discrete", profile.Max(), centre, 0, observedArea > 0 ? measure / observedArea : 0, group.Contains(0) || group.Contains(n - 1), false, Array.Empty<DosyCrossPeak>())); profiles.Add(profile);
        }
        // Fitted sums all Gaussian and discrete profiles bin by bin; AssignedProfiles receives
        // separate copies of the same arrays.
        model.Bands = bands.ToArray(); model.Profiles = profiles.ToArray(); model.Fitted = Enumerable.Range(0, n).Select(i => profiles.Sum(p => p[i])).ToArray();
        model.Residual = model.Observed.Zip(model.Fitted, (a, b) => a - b).ToArray(); model.AssignedProfiles = profiles.Select(p => p.ToArray()).ToArray();
        // Only positive residual counts as unassigned; bins where the profiles exceed the observed
        // value contribute zero.
        model.Unassigned = model.Residual.Select(v => Math.Max(0, v)).ToArray();
        model.UnassignedAreaFraction = observedArea > 0 ? Enumerable.Range(0, n).Sum(i => model.Unassigned[i] * widths[i]) / observedArea : 0;
        // Fitted area over observed area minus one: 0 means equal areas, 0.05 means 5 % too much.
        model.RelativeAreaError = observedArea > 0 ? Enumerable.Range(0, n).Sum(i => model.Fitted[i] * widths[i]) / observedArea - 1 : 0;
        { // relative to each retained primitive's conservative displayed profile
            // Only Gaussian profiles are compared, and only with the continuous part; both are
            // scaled by the continuous peak and width-integrated, giving sqrt(Σ error²·w / Σ
            // continuous²·w).
            double weightedError = 0, observedAreaSquared = 0, contentPeak = source.Continuous.Max(); for (int i = 0; i < n; i++) if (contentPeak > 0) { double error = (source.Continuous[i] - profiles.Where((_, k) => bands[k].Kind == "gaussian").Sum(p => p[i])) / contentPeak; weightedError += error * error * widths[i]; observedAreaSquared += Math.Pow(source.Continuous[i] / contentPeak, 2) * widths[i]; }
            model.RelativeError = observedAreaSquared > 0 ? Math.Sqrt(weightedError / observedAreaSquared) : 0;
        }
        var xRel = Enumerable.Range(0, n).Where(i => widths[i] > 0).OrderBy(i => axis[i]).ToArray();
        // Modes are counted on positive-width bins sorted by axis, in log10 position with the
        // continuous marginal normalised to peak 1.
        double peak = source.Continuous.Max(); model.DetectedModes = peak > 0 ? DosyProjectionSupport.Find(xRel.Select(i => Math.Log10(axis[i])).ToArray(), xRel.Select(i => source.Continuous[i] / peak).ToArray(), options, 1).Length : 0; model.UnresolvedModes = 0;
        // Checks run in order: unsupported signal, then a purely discrete marginal, then an empty
        // dictionary; completion needs both the field's target_reached status and RelativeError at
        // or below options.TargetError.
        model.Status = field.Status is "no_signal_supported" ? "no_signal_supported" : source.Continuous.All(v => v == 0) && source.Discrete.Any(v => v > 0) ? "discrete_only" : field.Components.Length == 0 ? "unresolved_projection" : field.Status == "target_reached" && model.RelativeError <= options.TargetError ? "dictionary_marginal_complete" : "dictionary_marginal_requires_review";
        // Discrete bands receive the finished model so the peak search can use the band at that
        // index.
        for (int index = 0; index < model.Bands.Length; index++) model.Bands[index] = model.Bands[index] with { Peaks = model.Bands[index].Kind == "gaussian" ? AtomPeaks(map, axis, widths, field.Components[index], ct, source) : DosyProjectionFitter.Peaks(map, model, index, ct, source) };
        model.Seconds = timer.Elapsed.TotalSeconds; ct.ThrowIfCancellationRequested(); model.Validate(map, axis, mode, field, "model");
        return model;
    }

    /// <summary>
    /// Finds up to 80 chemical-shift cross peaks for one atom, all reported at the axis value where
    /// its width-weighted log10 Gaussian is largest.
    /// </summary>
    static DosyCrossPeak[] AtomPeaks(DosyMapResult map, double[] axis, double[] widths, DosyFieldComponent atom, CancellationToken ct, DosyProjectionSource source)
    {
        var vertical = new double[axis.Length];
        // vertical is the atom's log-axis Gaussian times each bin width; its sum scales every
        // row's signal.
        for (int i = 0; i < axis.Length; i++) if (widths[i] > 0 && double.IsFinite(axis[i]) && axis[i] > 0) vertical[i] = Math.Exp(-.5 * Math.Pow((Math.Log10(axis[i]) - atom.Log10Q) / atom.SigmaLog10Q, 2)) * widths[i];
        double measure = vertical.Sum(); if (measure <= 0 || atom.Amplitude <= 0) return Array.Empty<DosyCrossPeak>();
        double reported = axis[Enumerable.Range(0, axis.Length).MaxBy(i => vertical[i])];
        var signal = new double[map.Ppm.Length]; var shape = new double[map.Ppm.Length]; var row = new double[axis.Length];
        // shape is the row's atom signal over the plain sum of the source row on positive-width
        // bins, clamped to [0,1], and 0 when that sum is not positive.
        for (int i = 0; i < map.Ppm.Length; i++) { ct.ThrowIfCancellationRequested(); if (DosyGaussianField.SkipFit(map, i)) continue; double z = (map.Ppm[i] - atom.Ppm) / atom.SigmaPpm; if (map.Ppm[i] < atom.MinimumPpm || map.Ppm[i] > atom.MaximumPpm || Math.Abs(z) > 8) continue; signal[i] = atom.Amplitude * Math.Exp(-.5 * z * z) * measure; source.Row(i, row); double total = 0; for (int d = 0; d < axis.Length; d++) if (widths[d] > 0) total += row[d]; shape[i] = total > 0 ? Math.Clamp(signal[i] / total, 0, 1) : 0; }
        double top = signal.Max(); if (top <= 0) return Array.Empty<DosyCrossPeak>(); var peaks = new System.Collections.Generic.List<DosyCrossPeak>();
        // A row qualifies at 1 % of the top or more (2 for a top of 200) and as a local maximum,
        // strict on the left and non-strict on the right so a flat top counts once; strongest
        // candidates come first and are dropped within max(0.015 ppm, 1.5 row widths) of an
        // accepted peak.
        foreach (int j in Enumerable.Range(0, signal.Length).Where(j => signal[j] >= top * .01 && (j == 0 || signal[j] > signal[j - 1]) && (j == signal.Length - 1 || signal[j] >= signal[j + 1])).OrderByDescending(j => signal[j])) { ct.ThrowIfCancellationRequested(); if (!peaks.Any(p => Math.Abs(p.Ppm - map.Ppm[j]) < Math.Max(.015, map.WidthPpm[j] * 1.5))) { peaks.Add(new(j, map.Ppm[j], reported, signal[j], shape[j])); if (peaks.Count == 80) break; } }
        // The result runs from highest to lowest ppm.
        return peaks.OrderByDescending(p => p.Ppm).ToArray();
    }
}
