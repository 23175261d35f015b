/*
 * Averages each observation's spectrum over a fixed ppm window to one signed value, measures
 * window noise across all observations and hands the values to a selection and fit step. Evaluate
 * returns the window column indices, the signed values and that fit.
 * ReferencePointSelectionException reports a reference selection that needs review, keeping its
 * evidence on Selection.
 */
namespace PelbeTor.Core;

/// <summary>
/// The message states the status and how many distinct useful b levels were selected out of those
/// eligible, plus any detail.
/// </summary>
public sealed class ReferencePointSelectionException(
    ReferencePointSelectionEvidence selection, string? detail = null) : InvalidOperationException(
    $"Balanced reference requires review: {selection.Status}; " +
    $"{selection.SelectedDistinctB}/{selection.EligibleDistinctB} distinct useful b levels. " +
    "No fallback to a better R² subset." + (detail is null ? "" : " " + detail))
{ public ReferencePointSelectionEvidence Selection { get; } = selection; }
public sealed record SignedWindowAttenuation(
    int[] Columns, double[] Signed, LogFitResult Fit)
{
    public static SignedWindowAttenuation Evaluate(double[] ppm, double[][] spectra,
        double[] b, int[] ids, double center, double half, double minimumSnr,
        IReadOnlySet<int>? manualDrops = null)
    {
        // Requires at least two finite ppm values, a finite center, a positive finite half-width,
        // one b and one id per spectrum, and rows the length of ppm.
        if (ppm.Length < 2 || ppm.Any(v => !double.IsFinite(v)) || !double.IsFinite(center) || !double.IsFinite(half) ||
            half <= 0 || b.Length != spectra.Length || b.Length != ids.Length ||
            spectra.Any(r => r is null || r.Length != ppm.Length))
            throw new InvalidDataException("Invalid spectral region or observation dimensions.");
        // Inclusive window: center 3.5 with half 0.1 keeps cells from 3.4 to 3.6.
        var columns = Enumerable.Range(0, ppm.Length).Where(i => Math.Abs(ppm[i] - center) <= half).ToArray();
        if (columns.Length < 2) throw new InvalidDataException(
            "The fixed window must contain at least two recorded spectral cells.");
        // Manual drops index observations (rows), not spectral columns.
        if (manualDrops is not null && manualDrops.Any(i => i < 0 || i >= b.Length))
            throw new ArgumentException("Unknown observation.");
        // Plain mean of the window cells; the sign is kept, so negative responses lower the value.
        var signed = spectra.Select(row => columns.Average(i => row[i])).ToArray();
        // Noise and incidence are evaluated over all observations before any
        // descriptive manual drop. Manual removal never changes the selection.
        var selection = SpectralWindowLogNoise.Measure(ppm, spectra, center, half, signed, minimumSnr);
        return new(columns, signed, SpectralWindowLogNoise.Select(b, signed, ids, selection, manualDrops));
    }
}
