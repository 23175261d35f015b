/*
 * Picks a reference window around a fixed ppm anchor, then reports for every spectrum the tallest
 * local maximum inside it, with a noise-based accept or exclude recommendation. Analyze first
 * validates each spectrum and estimates its noise scale and baseline. It then walks the included
 * spectra from lowest absolute gradient percent and keeps the valley-to-valley basin of the apex
 * nearest the anchor when its height and prominence both exceed five noise sigmas. Up to three
 * such basins, merged and clamped to anchor ± radius, become the window that the second pass
 * tracks in every spectrum.
 */
namespace PelbeTor.Core.Analysis;

/// <summary>
/// Recommends a reference window around a fixed anchor from the basins of the
/// strong peaks nearest the anchor in the most central included spectra, then
/// tracks the highest apex inside that window in every spectrum.
/// </summary>
public static class InternalReferenceAutoAnalyzer
{
    /// <summary>
    /// Multiplier on noise sigma: height above baseline and prominence must both exceed it for a
    /// peak to count as strong, in basin selection, the separated-peak count and the weak-signal
    /// test.
    /// </summary>
    private const double SigmaThreshold = 5;

    /// <summary>
    /// Analyzes each spectrum on its own axis without combining spectra. At most
    /// three strong basins define the shared window, clamped to the search radius.
    /// </summary>
    public static InternalReferenceAutoResult Analyze(
        IReadOnlyList<Spectrum> spectra,
        double anchorPpm,
        double searchRadiusPpm = 0.03)
    {
        ArgumentNullException.ThrowIfNull(spectra);
        if (!double.IsFinite(anchorPpm) || !double.IsFinite(searchRadiusPpm) || searchRadiusPpm <= 0)
        {
            throw new ArgumentException("El ancla y el radio de búsqueda deben ser finitos; el radio debe ser positivo.");
        }

        // Working window anchor ± radius, e.g. anchor 0 and radius 0.03 give [-0.03, 0.03]; it
        // stays the reported window when no strong basin is found.
        var low = anchorPpm - searchRadiusPpm;
        var high = anchorPpm + searchRadiusPpm;
        var result = new InternalReferenceAutoResult { AnchorPpm = anchorPpm, SearchRadiusPpm = searchRadiusPpm, WindowMinimumPpm = low, WindowMaximumPpm = high };
        // Noise is estimated once per input index and shared by both passes; null means too few
        // usable chunks or zero sigma.
        var noiseBySpectrum = new Noise?[spectra.Count];
        for (var i = 0; i < spectra.Count; i++)
        {
            // Every spectrum, included or not, is validated, so one bad input throws before any
            // observation is built.
            Validate(spectra[i], anchorPpm);
            noiseBySpectrum[i] = EstimateNoise(spectra[i], anchorPpm);
        }
        // Prefer the central valid reference family (lowest |%g|). Ties are ordered by path,
        // not by an arbitrary Dictionary/HashSet enumeration.
        var strongBasins = new List<(double Minimum, double Maximum, string SourcePath)>();
        // Non-finite gradients sort last; excluded spectra never shape the window but still get
        // observations below.
        foreach (var index in Enumerable.Range(0, spectra.Count)
            .Where(i => spectra[i].Included)
            .OrderBy(i => double.IsFinite(spectra[i].GradientPercent) ? Math.Abs(spectra[i].GradientPercent) : double.PositiveInfinity)
            .ThenBy(i => spectra[i].SourcePath, StringComparer.Ordinal)
            .ThenBy(i => spectra[i].Name, StringComparer.Ordinal))
        {
            var s = spectra[index];
            var noise = noiseBySpectrum[index];
            if (noise is null)
            {
                continue;
            }
            // Apex nearest the anchor within the working window, preferring higher intensity then
            // lower ppm on ties; -1 means no apex in range.
            var peak = Peaks(s, low, high).OrderBy(i => Math.Abs(s.Ppm[i] - anchorPpm)).ThenByDescending(i => s.Intensity[i]).ThenBy(i => s.Ppm[i]).DefaultIfEmpty(-1).First();
            if (peak < 0)
            {
                continue;
            }
            var basin = FindBasin(s, peak, low, high);
            var prominence = Prominence(s, peak, basin);
            // Strong means positive, above baseline by more than 5σ, and prominent by more than
            // 5σ; e.g. sigma 2 and baseline 1 need intensity above 11 and prominence above 10.
            if (s.Intensity[peak] <= 0 || s.Intensity[peak] - noise.Baseline <= SigmaThreshold * noise.Sigma || prominence <= SigmaThreshold * noise.Sigma)
            {
                continue;
            }
            // The axis may ascend or descend, so the basin ends are reordered into min and max
            // ppm.
            var left = s.Ppm[basin.First];
            var right = s.Ppm[basin.Last];
            strongBasins.Add((Math.Min(left, right), Math.Max(left, right), s.SourcePath));
            if (strongBasins.Count == 3)
            {
                break;
            }
        }

        var hasStable = strongBasins.Count > 0;
        if (hasStable)
        {
            // Union of the kept basins, clamped to the search range; e.g. basins [0.005, 0.02] and
            // [-0.01, 0.015] around anchor 0 give [-0.01, 0.02].
            result.WindowMinimumPpm = Math.Max(low, strongBasins.Min(b => b.Minimum));
            result.WindowMaximumPpm = Math.Min(high, strongBasins.Max(b => b.Maximum));
            result.WindowSourcePaths = strongBasins.Select(b => b.SourcePath).ToList();
        }

        // The visualized window is exactly the window whose tracking and
        // recommendation are emitted. Re-evaluate them below rather than retaining
        // the initial working window.
        low = result.WindowMinimumPpm;
        high = result.WindowMaximumPpm;
        // Basins can all lie on one side of the anchor or merge to a single point, so such a
        // window is rejected rather than reported.
        if (low >= high || anchorPpm < low || anchorPpm > high)
        {
            throw new ArgumentException("La cuenca de referencia no contiene el ancla fija; revise la selección.");
        }

        // One observation per input, in input order, including excluded spectra.
        for (var index = 0; index < spectra.Count; index++)
        {
            var s = spectra[index];
            var noise = noiseBySpectrum[index];
            // Scanning the whole axis works for either axis direction; the first and last entries
            // are the window's lowest and highest sample indices.
            var windowIndices = Enumerable.Range(0, s.Ppm.Length).Where(i => s.Ppm[i] >= low && s.Ppm[i] <= high).ToArray();
            if (windowIndices.Length == 0)
            {
                throw new ArgumentException("La ventana de referencia no contiene muestras en " + s.Name + ".");
            }
            var centerIndex = windowIndices.OrderBy(i => Math.Abs(s.Ppm[i] - anchorPpm)).ThenBy(i => s.Ppm[i]).First();
            var peaks = Peaks(s, low, high).ToArray();
            // Unlike basin selection, tracking takes the tallest apex, breaking ties by closeness
            // to the anchor, then lower ppm.
            var peak = peaks.OrderByDescending(i => s.Intensity[i]).ThenBy(i => Math.Abs(s.Ppm[i] - anchorPpm)).ThenBy(i => s.Ppm[i]).DefaultIfEmpty(-1).First();
            var isLocalMaximum = peak >= 0;
            var selectedIndex = isLocalMaximum ? peak : centerIndex;
            // Prominence uses a basin bounded by the final window, so it can differ from the
            // first-pass value.
            var prominence = isLocalMaximum ? (double?)Prominence(s, selectedIndex, FindBasin(s, selectedIndex, low, high)) : null;
            // S/N is the smaller of height over baseline and prominence, each divided by sigma;
            // e.g. intensity 21, baseline 1, prominence 12, sigma 2 give min(10, 6) = 6.
            var signalToNoise = noise is not null && isLocalMaximum && noise.Sigma > 0
                ? (double?)Math.Min((s.Intensity[selectedIndex] - noise.Baseline) / noise.Sigma, prominence!.Value / noise.Sigma)
                : null;
            // Apexes that each pass the strong test on their own; more than one marks the spectrum
            // ambiguous.
            var separatedPeakCount = noise is null ? 0 : peaks.Count(i => s.Intensity[i] > 0 && s.Intensity[i] - noise.Baseline > SigmaThreshold * noise.Sigma && Prominence(s, i, FindBasin(s, i, low, high)) > SigmaThreshold * noise.Sigma);
            // The first failing condition wins, so without a strong basin every observation is
            // excluded regardless of its own signal.
            var reason = !hasStable ? "no-strong-anchor"
                : !isLocalMaximum ? "no-local-apex"
                : s.Intensity[selectedIndex] <= 0 ? "nonpositive"
                : noise is null ? "noise-unavailable"
                : separatedPeakCount > 1 ? "ambiguous-peaks"
                : s.Intensity[selectedIndex] - noise.Baseline <= SigmaThreshold * noise.Sigma || prominence!.Value <= SigmaThreshold * noise.Sigma ? "weak-signal"
                : "accepted";
            var tracking = new PeakTrackingResult
            {
                SpectrumName = s.Name,
                SpectrumSourcePath = s.SourcePath,
                RequestedPpm = anchorPpm,
                CenterSampleIndex = centerIndex,
                SampleIndex = selectedIndex,
                Ppm = s.Ppm[selectedIndex],
                Intensity = s.Intensity[selectedIndex],
                HalfWindowSamples = Math.Max(centerIndex - windowIndices[0], windowIndices[^1] - centerIndex),
                MaximumDistancePpm = Math.Max(anchorPpm - low, high - anchorPpm),
                WindowStartSampleIndex = windowIndices[0],
                WindowEndSampleIndex = windowIndices[^1],
                WindowMinimumPpm = low,
                WindowMaximumPpm = high,
                CandidateSampleCount = windowIndices.Length,
                IsLocalMaximum = isLocalMaximum,
                NoiseSigma = noise?.Sigma,
                Prominence = prominence
            };
            result.Observations.Add(new InternalReferenceAutoObservation
            {
                InputIndex = index,
                SpectrumName = s.Name,
                SourcePath = s.SourcePath,
                SampleIndex = selectedIndex,
                Ppm = s.Ppm[selectedIndex],
                Intensity = s.Intensity[selectedIndex],
                NoiseSigma = noise?.Sigma,
                Baseline = noise?.Baseline,
                SignalToNoise = signalToNoise,
                Prominence = prominence,
                IsLocalMaximum = isLocalMaximum,
                RecommendedExcluded = reason != "accepted",
                ReasonCode = reason,
                Tracking = tracking
            });
        }

        // Readiness counts only included spectra; excluded inputs are reported but ignored here.
        var acceptedObservations = result.Observations.Where(o => !o.RecommendedExcluded && spectra[o.InputIndex].Included).ToArray();
        var observationsAreComplete = result.Observations.Where(o => spectra[o.InputIndex].Included).All(o => o.NoiseSigma.HasValue);
        result.Status = hasStable && observationsAreComplete && acceptedObservations.Length >= 4 ? "ready" : "review-required";
        // Messages follow the same precedence as the status: missing basin, then missing noise,
        // then fewer than four accepted points; the exclusion count spans all observations.
        result.Reason = hasStable
            ? observationsAreComplete
                ? acceptedObservations.Length >= 4
                    ? "Cuenca fija por rampa; " + acceptedObservations.Length + " puntos fuertes y " + result.Observations.Count(o => o.RecommendedExcluded) + " exclusiones propuestas. Criterio operativo >5σ de altura y prominencia; no optimiza R²."
                    : "Quedan menos de cuatro puntos fuertes; revise la referencia y el eje de atenuación."
                : "No se puede estimar ruido independiente en todos los espectros; revise la referencia."
            : "No hay una cima fuerte para fijar la cuenca de referencia.";
        return result;
    }

    /// <summary>
    /// Requires equal-length finite arrays of at least three samples, a strictly monotonic axis
    /// (equal neighbours or a direction change throw) and an anchor inside the axis range.
    /// </summary>
    private static void Validate(Spectrum s, double anchor)
    {
        ArgumentNullException.ThrowIfNull(s);
        if (s.Ppm is null || s.Intensity is null || s.Ppm.Length != s.Intensity.Length || s.Ppm.Length < 3)
        {
            throw new ArgumentException("La referencia requiere ejes originales compatibles y al menos tres muestras.");
        }
        var direction = Math.Sign(s.Ppm[1] - s.Ppm[0]);
        for (var i = 0; i < s.Ppm.Length; i++)
        {
            if (!double.IsFinite(s.Ppm[i]) || !double.IsFinite(s.Intensity[i]) || direction == 0 || (i > 0 && Math.Sign(s.Ppm[i] - s.Ppm[i - 1]) != direction))
            {
                throw new ArgumentException("El espectro " + s.Name + " necesita un eje monótono y muestras finitas.");
            }
        }
        if (anchor < Math.Min(s.Ppm[0], s.Ppm[^1]) || anchor > Math.Max(s.Ppm[0], s.Ppm[^1]))
        {
            throw new ArgumentException("El ancla de referencia está fuera de " + s.Name + ".");
        }
    }

    private sealed record Noise(double Sigma, double Baseline);
    private sealed record Basin(int First, int Last);

    /// <summary>
    /// Takes 128-sample chunks starting every max(128, n/64) samples, drops samples within 0.08 ppm
    /// of the anchor and skips chunks left with fewer than 96. Each chunk gives a median baseline
    /// and sigma = 1.4826 × median absolute deviation.
    /// </summary>
    private static Noise? EstimateNoise(Spectrum s, double anchor)
    {
        var estimates = new List<Noise>();
        var chunk = Math.Max(128, s.Intensity.Length / 64);
        for (var first = 0; first + 128 <= s.Intensity.Length; first += chunk)
        {
            var values = Enumerable.Range(first, 128).Where(i => Math.Abs(s.Ppm[i] - anchor) >= 0.08).Select(i => s.Intensity[i]).ToArray();
            if (values.Length < 96)
            {
                continue;
            }
            var median = Median(values);
            var chunkSigma = 1.4826 * Median(values.Select(v => Math.Abs(v - median)));
            estimates.Add(new Noise(chunkSigma, median));
        }
        // Fewer than four chunks give no estimate; e.g. a 256-sample spectrum has only two.
        if (estimates.Count < 4)
        {
            return null;
        }
        // Keeps the lowest-sigma quarter but at least two chunks; e.g. 10 chunks keep 2, 20 keep
        // 5.
        var quietest = estimates.OrderBy(b => b.Sigma).Take(Math.Max(2, estimates.Count / 4)).ToArray();
        // The noise scale and baseline are the medians over the quietest chunks.
        var sigma = Median(quietest.Select(b => b.Sigma));
        // Zero sigma would make every 5σ test pass trivially and S/N undefined, so noise is
        // reported as unavailable.
        if (sigma <= 0)
        {
            return null;
        }
        return new Noise(sigma, Median(quietest.Select(b => b.Baseline)));
    }

    /// <summary>
    /// Yields local maxima, treating a run of equal intensities as one plateau that must be
    /// strictly above both neighbours; the sample nearest the plateau's ppm midpoint represents it,
    /// and only representatives inside [low, high] are yielded.
    /// </summary>
    private static IEnumerable<int> Peaks(Spectrum s, double low, double high)
    {
        for (var i = 1; i < s.Ppm.Length - 1; i++)
        {
            var first = i;
            var last = i;
            var value = s.Intensity[i];
            while (first > 0 && s.Intensity[first - 1] == value)
            {
                first--;
            }
            while (last < s.Ppm.Length - 1 && s.Intensity[last + 1] == value)
            {
                last++;
            }
            if (first > 0 && last < s.Ppm.Length - 1 && s.Intensity[first - 1] < value && s.Intensity[last + 1] < value)
            {
                var midpoint = (s.Ppm[first] + s.Ppm[last]) / 2;
                var center = Enumerable.Range(first, last - first + 1).OrderBy(j => Math.Abs(s.Ppm[j] - midpoint)).ThenBy(j => s.Ppm[j]).First();
                if (s.Ppm[center] >= low && s.Ppm[center] <= high)
                {
                    yield return center;
                }
            }
            // Skips the rest of the plateau so it is reported once.
            i = last;
        }
    }

    private static Basin FindBasin(Spectrum s, int peak, double low, double high) =>
        new(Valley(s, peak, -1, low, high), Valley(s, peak, 1, low, high));

    /// <summary>
    /// Walks from the peak in the step direction while inside the array and [low, high]; rises
    /// before any drop are walked through. After a drop, the first rise returns the floor (the
    /// middle of a flat floor). With no rise, the last visited sample is returned: the range edge,
    /// or the peak itself.
    /// </summary>
    private static int Valley(Spectrum s, int peak, int step, double low, double high)
    {
        var last = peak;
        var left = peak;
        var right = peak;
        var sawLower = false;
        for (var i = peak + step; i >= 0 && i < s.Ppm.Length && s.Ppm[i] >= low && s.Ppm[i] <= high; i += step)
        {
            if (s.Intensity[i] < s.Intensity[last])
            {
                sawLower = true;
                left = right = i;
            }
            else if (s.Intensity[i] == s.Intensity[last] && sawLower)
            {
                right = i;
            }
            else if (s.Intensity[i] > s.Intensity[last] && sawLower)
            {
                var midpoint = (s.Ppm[left] + s.Ppm[right]) / 2;
                return Enumerable.Range(Math.Min(left, right), Math.Abs(right - left) + 1).OrderBy(j => Math.Abs(s.Ppm[j] - midpoint)).ThenBy(j => s.Ppm[j]).First();
            }
            last = i;
        }
        return last;
    }

    /// <summary>
    /// Peak height over the higher valley, floored at zero; e.g. peak 20 with valleys 4 and 7 gives
    /// 13.
    /// </summary>
    private static double Prominence(Spectrum s, int peak, Basin basin) =>
        Math.Max(0, s.Intensity[peak] - Math.Max(s.Intensity[basin.First], s.Intensity[basin.Last]));

    /// <summary>
    /// Sorted median; even counts average the middle pair, e.g. [1, 3, 4, 8] gives 3.5. Callers
    /// pass at least two values.
    /// </summary>
    private static double Median(IEnumerable<double> input)
    {
        var values = input.Order().ToArray();
        return values.Length % 2 == 1 ? values[values.Length / 2] : (values[values.Length / 2 - 1] + values[values.Length / 2]) / 2;
    }
}
