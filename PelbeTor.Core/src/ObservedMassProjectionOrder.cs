/*
 * Turns per-spectrum integrals over observed mass cells into a log-mass density profile and passes
 * it to the projection fitter. Fit validates the grid, sorts cells by mass centre and divides each
 * integral by its cell's log10 width. It then sums the non-excluded, nonzero spectra into both a
 * total profile and 0.1 ppm bands. The bands and total go to
 * DosyProjectionPpmSelection.FitOccupied, or an unsupported result is returned when no band exists
 * or there are fewer than six mass cells.
 */
namespace PelbeTor.Core;

public static class ObservedMassProjectionOrder
{
    /// <summary>
    /// MassDa, Log10Widths and ObservedPerDecade are all in ascending mass order, not in the
    /// caller's cell order.
    /// </summary>
    public sealed record Result(
        double[] MassDa,
        double[] Log10Widths,
        double[] ObservedPerDecade,
        DosyProjectionGaussianBasis[] Bases,
        DosyPpmSelectionAudit Audit);

    public static Result Fit(
        double[] ppm,
        double[] massCentersDa,
        double[] massEdgesDa,
        double[][] observedIntegrals,
        bool[] excluded,
        int maximumComponents = 10,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        GaussianComponentPolicy.Validate(maximumComponents);
        var n = ppm.Length;
        var m = massCentersDa.Length;
        if (n != observedIntegrals.Length || n != excluded.Length || m < 1 ||
            massEdgesDa.Length != m + 1 ||
            ppm.Any(p => !double.IsFinite(p) || Math.Abs(p) > 100000) ||
            massEdgesDa.Any(d => !double.IsFinite(d) || d <= 0) ||
            massCentersDa.Any(d => !double.IsFinite(d) || d <= 0) ||
            observedIntegrals.Any(row => row is null || row.Length != m || row.Any(a => !double.IsFinite(a) || a < 0)))
        {
            throw new InvalidDataException("Invalid observed mass-cell supports, masks or nonnegative integrals.");
        }

        // The first pair of edges sets the direction, and every later edge must continue it
        // strictly, so edges may run high to low as long as they do so throughout.
        var ascending = massEdgesDa[1] > massEdgesDa[0];
        var order = Enumerable.Range(0, m).OrderBy(i => massCentersDa[i]).ToArray();
        for (var i = 0; i < m; i++)
        {
            if ((ascending ? massEdgesDa[i] >= massEdgesDa[i + 1] : massEdgesDa[i] <= massEdgesDa[i + 1]) ||
                !(Math.Min(massEdgesDa[i], massEdgesDa[i + 1]) < massCentersDa[i]) ||
                !(massCentersDa[i] < Math.Max(massEdgesDa[i], massEdgesDa[i + 1])))
            {
                throw new InvalidDataException("Mass coordinate must lie strictly in its ordered observed cell.");
            }
        }

        var masses = order.Select(i => massCentersDa[i]).ToArray();
        var log = masses.Select(Math.Log10).ToArray();
        // Edges of 100 and 1000 Da give a width of 1 decade; widths follow the mass-sorted order.
        var widths = order.Select(i => Math.Abs(Math.Log10(massEdgesDa[i + 1]) - Math.Log10(massEdgesDa[i])))
            .ToArray();
        if (widths.Any(w => !double.IsFinite(w) || w <= 0))
        {
            throw new InvalidDataException("Invalid log10-mass cell width.");
        }

        var observed = new double[m];
        var continuous = new SortedDictionary<int, double[]>();
        // Visiting spectra from high to low ppm fixes the order in which the floating-point totals
        // are summed.
        foreach (var spectrum in Enumerable.Range(0, n).OrderByDescending(j => ppm[j]))
        {
            ct.ThrowIfCancellationRequested();
            if (excluded[spectrum])
            {
                continue;
            }

            if (!observedIntegrals[spectrum].Any(v => v > 0))
            {
                continue;
            }

            // Each band is floor(ppm/0.1): 3.27 ppm falls in band 32 and -0.05 ppm in band -1, and
            // spectra in one band are summed. The 100000 ppm bound keeps the band within int
            // range.
            var tenthPpm = checked((int)Math.Floor(ppm[spectrum] / 0.1));
            if (!continuous.TryGetValue(tenthPpm, out var row))
            {
                continuous[tenthPpm] = row = new double[m];
            }

            for (var j = 0; j < m; j++)
            {
                // An integral of 5 in a cell 0.5 decade wide contributes 10 per decade.
                var value = observedIntegrals[spectrum][order[j]] / widths[j];
                row[j] += value;
                observed[j] += value;
            }
        }

        // Each input is finite, but sums of many large values can still overflow to infinity.
        if (observed.Any(v => !double.IsFinite(v)))
        {
            throw new InvalidDataException("Observed projection exceeds finite support.");
        }

        // The empty-band case is checked first, so a grid with fewer than six cells and no signal
        // reports no_continuous_signal.
        var (components, audit) = continuous.Count == 0
            ? DosyProjectionPpmSelection.Unsupported("no_continuous_signal")
            : m >= 6
                ? DosyProjectionPpmSelection.FitOccupied(
                    log, widths, observed, continuous, maximumComponents, progress, ct)
                : DosyProjectionPpmSelection.Unsupported("insufficient_mass_bins");
        return new Result(masses, widths, observed, components, audit);
    }
}
