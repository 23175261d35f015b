namespace PelbeTor.Core.Analysis;

/// <summary>
/// Finds the highest sampled intensity near a requested ppm in one spectrum, without
/// interpolating. The window is ±halfWindowSamples around the sample nearest the request,
/// narrowed to ±maximumDistancePpm when given; with windowPpm the window is every sample within
/// that ppm distance instead.
/// </summary>
public static class LocalPeakTracker
{
    public const int DefaultHalfWindowSamples = 26;

    public static PeakTrackingResult FindMaximum(Spectrum spectrum, double requestedPpm, int halfWindowSamples = DefaultHalfWindowSamples,
        double? maximumDistancePpm = null, double? windowPpm = null)
    {
        ArgumentNullException.ThrowIfNull(spectrum);
        var ppm = spectrum.Ppm;
        var y = spectrum.Intensity;
        if (ppm.Length == 0 || ppm.Length != y.Length) throw new ArgumentException($"El espectro {spectrum.Name} no tiene ejes e intensidades compatibles.");
        if (!double.IsFinite(requestedPpm)) throw new ArgumentException("La posición solicitada debe ser finita.");
        if (halfWindowSamples < 0) throw new ArgumentException("La ventana local no puede ser negativa.");
        var limit = windowPpm ?? maximumDistancePpm;
        if (limit is { } l && (!double.IsFinite(l) || l <= 0)) throw new ArgumentException("La ventana local del pico debe ser positiva y finita.");
        if (requestedPpm < Math.Min(ppm[0], ppm[^1]) || requestedPpm > Math.Max(ppm[0], ppm[^1]))
            throw new ArgumentException($"{requestedPpm:F4} ppm está fuera del eje del espectro {spectrum.Name}.");

        var center = 0;
        for (var i = 1; i < ppm.Length; i++)
            if (Math.Abs(ppm[i] - requestedPpm) < Math.Abs(ppm[center] - requestedPpm)) center = i;
        int start, end;
        if (windowPpm is not null)
        {
            start = end = center;
            while (start > 0 && Math.Abs(ppm[start - 1] - requestedPpm) <= windowPpm) start--;
            while (end < ppm.Length - 1 && Math.Abs(ppm[end + 1] - requestedPpm) <= windowPpm) end++;
        }
        else
        {
            start = Math.Max(0, center - halfWindowSamples);
            end = Math.Min(ppm.Length - 1, center + halfWindowSamples);
            // The ppm limit narrows the sample window but never removes the centre sample.
            while (start < center && maximumDistancePpm is { } d && Math.Abs(ppm[start] - requestedPpm) > d) start++;
            while (end > center && maximumDistancePpm is { } d2 && Math.Abs(ppm[end] - requestedPpm) > d2) end--;
        }

        var best = -1;
        for (var i = start; i <= end; i++)
            if (double.IsFinite(y[i]) && (best < 0 || y[i] > y[best])) best = i;
        if (best < 0) throw new ArgumentException($"No hay intensidades finitas en la ventana del espectro {spectrum.Name}.");
        return new PeakTrackingResult
        {
            SpectrumName = spectrum.Name,
            SpectrumSourcePath = spectrum.SourcePath,
            RequestedPpm = requestedPpm,
            Ppm = ppm[best],
            Intensity = y[best],
            SampleIndex = best,
            CenterSampleIndex = center,
            HalfWindowSamples = windowPpm is null ? halfWindowSamples : Math.Max(center - start, end - center),
            WindowStartSampleIndex = start,
            WindowEndSampleIndex = end,
            WindowMinimumPpm = Math.Min(ppm[start], ppm[end]),
            WindowMaximumPpm = Math.Max(ppm[start], ppm[end]),
            CandidateSampleCount = end - start + 1,
            // A maximum on the window edge may belong to a neighbouring peak; it is local only when
            // both spectral neighbours are strictly lower.
            IsLocalMaximum = best > 0 && best < y.Length - 1 && y[best - 1] < y[best] && y[best + 1] < y[best],
            MaximumDistancePpm = limit ?? Math.Max(Math.Abs(ppm[start] - requestedPpm), Math.Abs(ppm[end] - requestedPpm))
        };
    }
}
