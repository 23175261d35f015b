/*
 * Finds a peak in a ppm window of a set of spectra, then follows it in single spectra. Snap
 * searches every included spectrum around a requested position, keeps the tallest strict local
 * maximum and walks out to the nearest valleys on each side to build a PhysicalPeakWindow. Track
 * reuses that window's anchor and limits to choose one sample per spectrum. Both rely on FindApex,
 * which validates the axis and intensities and scans plateaus. Ties are settled by Nearer: the
 * closer sample wins, then the lower ppm.
 */
namespace PelbeTor.Core;

// PhysicalPeakWindow is declared once, in PhysicalPeakWindow.cs (the fuller copy).
public static class PhysicalPeakTracker
{
    /// <summary>
    /// Default half-width on each side of the requested position, so the default search window
    /// spans 0.04 ppm.
    /// </summary>
    public const double ManualSearchRadiusPpm = .02;
    public static PhysicalPeakWindow Snap(IEnumerable<Spectrum> spectra, double requestedPpm, double radiusPpm = ManualSearchRadiusPpm)
    {
        ArgumentNullException.ThrowIfNull(spectra);
        if (!double.IsFinite(requestedPpm) || !double.IsFinite(radiusPpm) || radiusPpm <= 0) throw new ArgumentException("La posición y la semianchura en ppm deben ser finitas y la semianchura, positiva.");
        var low = requestedPpm - radiusPpm; var high = requestedPpm + radiusPpm; var found = new List<(Spectrum Spectrum, int Apex)>();
        // A spectrum with no strict local maximum inside the window is skipped, not treated as an
        // error.
        foreach (var spectrum in spectra.Where(x => x.Included)) { var local = FindApex(spectrum, requestedPpm, low, high); if (local.strict >= 0) found.Add((spectrum, local.strict)); }
        // Equal heights fall to the apex closest to the request, then to the lower ppm, then to
        // ordinal path and name, so the choice does not depend on input order.
        var selected = found.OrderByDescending(x => x.Spectrum.Intensity[x.Apex]).ThenBy(x => Math.Abs(x.Spectrum.Ppm[x.Apex] - requestedPpm)).ThenBy(x => x.Spectrum.Ppm[x.Apex]).ThenBy(x => x.Spectrum.SourcePath, StringComparer.Ordinal).ThenBy(x => x.Spectrum.Name, StringComparer.Ordinal).FirstOrDefault();
        if (selected.Spectrum is null) throw new ArgumentException("No hay una cima local en esta ventana. Acerca la selección al pico.");
        // Bounds are walked in index order; on a decreasing axis, step -1 moves to higher ppm,
        // hence the Min/Max below.
        var down = BasinBound(selected.Spectrum, selected.Apex, -1, low, high); var up = BasinBound(selected.Spectrum, selected.Apex, 1, low, high);
        return new(selected.Spectrum.Ppm[selected.Apex], Math.Min(down, up), Math.Max(down, up), low, high, selected.Spectrum.Name, selected.Spectrum.SourcePath, selected.Apex);
    }
    public static PeakTrackingResult? Track(Spectrum spectrum, PhysicalPeakWindow window)
    {
        var local = FindApex(spectrum, window.AnchorPpm, window.MinimumPpm, window.MaximumPpm);
        // Reached when no sample lies in the window, the anchor lies outside the axis, or the
        // spectrum has fewer than three points.
        if (local.apex < 0) return null;
        // Falls back to the sample nearest the anchor when the window holds no strict maximum;
        // IsLocalMaximum records which case applied.
        var selected = local.strict >= 0 ? local.strict : local.apex;
        return new()
        {
            SpectrumName = spectrum.Name,
            SpectrumSourcePath = spectrum.SourcePath,
            RequestedPpm = window.AnchorPpm,
            CenterSampleIndex = local.apex,
            SampleIndex = selected,
            Ppm = spectrum.Ppm[selected],
            Intensity = spectrum.Intensity[selected],
            WindowStartSampleIndex = local.first,
            WindowEndSampleIndex = local.last,
            WindowMinimumPpm = window.MinimumPpm,
            WindowMaximumPpm = window.MaximumPpm,
            CandidateSampleCount = local.last - local.first + 1,
            IsLocalMaximum = local.strict >= 0,
        };
    }
    private static (int strict, int apex, int first, int last) FindApex(Spectrum spectrum, double anchor, double low, double high)
    {
        if (!double.IsFinite(low) || !double.IsFinite(high) || !double.IsFinite(anchor) || low >= high || anchor < low || anchor > high) throw new ArgumentException("Ventana física de seguimiento no válida.");
        var ppm = spectrum.Ppm; var y = spectrum.Intensity;
        if (ppm.Length == 0 || ppm.Length != y.Length) throw new ArgumentException($"El espectro {spectrum.Name} no tiene ejes e intensidades compatibles.");
        // With fewer than three samples, no point can have a neighbour on both sides.
        if (ppm.Length < 3) return (-1, -1, -1, -1);
        var increasing = ppm[0] < ppm[1]; int first = -1, last = -1, apex = -1;
        for (var index = 0; index < ppm.Length; index++)
        {
            // The whole axis is checked, including samples outside the window, before the window
            // filter skips them.
            if (!double.IsFinite(ppm[index]) || (index > 0 && !(increasing ? ppm[index] > ppm[index - 1] : ppm[index] < ppm[index - 1]))) throw new ArgumentException($"El eje ppm de {spectrum.Name} debe ser finito y estrictamente monótono.");
            if (ppm[index] < low || ppm[index] > high) continue;
            if (first < 0) first = index;
            last = index;
            // apex ends as the in-window sample closest to the anchor, with ties going to the
            // lower ppm.
            if (Nearer(ppm, index, apex, anchor)) apex = index;
        }
        if (first < 0 || anchor < Math.Min(ppm[0], ppm[^1]) || anchor > Math.Max(ppm[0], ppm[^1])) return (-1, -1, -1, -1);
        // The window plus one neighbour on each side is checked, because the local-maximum test
        // below reads those neighbours.
        for (var index = Math.Max(0, first - 1); index <= Math.Min(y.Length - 1, last + 1); index++)
            if (!double.IsFinite(y[index])) throw new ArgumentException($"Hay intensidades no finitas en la ventana o sus vecinos del espectro {spectrum.Name}.");

        var strict = -1;
        for (var start = first; start <= last;)
        {
            var value = y[start];
            // A run of equal values is grown across the whole array, so a plateau may reach beyond
            // the window.
            var left = start; while (left > 0 && y[left - 1] == value) left--;
            var right = start; while (right < y.Length - 1 && y[right + 1] == value) right++;
            if ((left > 0 && !double.IsFinite(y[left - 1])) || (right < y.Length - 1 && !double.IsFinite(y[right + 1]))) throw new ArgumentException($"Hay intensidades no finitas junto a una meseta del espectro {spectrum.Name}.");
            // A plateau that touches either end of the array never counts as a maximum.
            if (left > 0 && right < y.Length - 1 && y[left - 1] < value && y[right + 1] < value)
            {
                var candidate = NearestInPlateau(ppm, left, right);
                // The plateau's representative must itself lie in the window; a higher value
                // replaces the current choice, and an equal value replaces it only if it is closer
                // to the anchor.
                if (candidate >= first && candidate <= last && (strict < 0 || value > y[strict] || (value == y[strict] && Nearer(ppm, candidate, strict, anchor)))) strict = candidate;
            }
            // Jumping past the run visits each plateau once.
            start = right + 1;
        }
        return (strict, apex, first, last);
    }
    private static double BasinBound(Spectrum spectrum, int apex, int step, double low, double high)
    {
        var ppm = spectrum.Ppm; var y = spectrum.Intensity; int valley = apex, start = apex; var falling = false;
        // The walk continues only while it stays inside the window. falling turns on at the first
        // drop; a flat stretch after a drop widens the valley, and the first rise ends it. For
        // example, intensities 10, 6, 4, 4, 7 walked from the apex return the ppm of the middle of
        // the two 4s.
        for (var i = apex + step; i >= 0 && i < ppm.Length && ppm[i] >= low && ppm[i] <= high; i += step)
        { var previous = y[i - step]; if (y[i] < previous) { falling = true; valley = start = i; } else if (y[i] == previous && falling) start = i; else if (y[i] > previous && falling) return ppm[NearestInPlateau(ppm, Math.Min(valley, start), Math.Max(valley, start))]; }
        // With no rising edge inside the window, the bound is the window edge in the direction
        // walked.
        return ppm[Math.Clamp(apex + step, 0, ppm.Length - 1)] < ppm[apex] ? low : high;
    }
    private static int NearestInPlateau(double[] ppm, int first, int last)
    {
        // Picks the sample nearest the plateau's ppm midpoint; with two middle samples equally
        // close, the lower ppm wins.
        var center = (ppm[first] + ppm[last]) / 2; var best = first; for (var i = first + 1; i <= last; i++) if (Nearer(ppm, i, best, center)) best = i; return best;
    }
    private static bool Nearer(double[] ppm, int next, int best, double center)
    {
        // A negative best means nothing is chosen yet, so any index wins.
        if (best < 0) return true;
        var nd = Math.Abs(ppm[next] - center); var bd = Math.Abs(ppm[best] - center);
        return nd < bd || (nd == bd && ppm[next] < ppm[best]);
    }
}
