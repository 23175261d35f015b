/*
 * Turns raw ultrafast CPMG echoes into a grid of echo magnitudes, one row per spatial position and
 * one column per echo, for exploratory diffusion analysis. Prepare validates the acquisition and
 * recipe and can strip the digital filter through RemoveNotebookFilter. It then builds a frequency
 * axis, picks the chirp window on it and gives each position a b value. Each echo is Fourier
 * transformed and sampled at the kept positions, and the grid is returned with its axes, indices,
 * a hash and an assumptions notice.
 */
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace PelbeTor.Core;

public static class UltrafastNotebook
{
    public const string Protocol = "uf-notebook-csharp-v1";

    /// <summary>
    /// Any rejected input throws ArgumentException before work starts; cancellation is checked once
    /// per echo.
    /// </summary>
    public static UfNotebookProfiles Prepare(UltrafastCpmgRaw raw, UfNotebookRecipe recipe, CancellationToken ct = default)
    {
        bool Positive(double v) => double.IsFinite(v) && v > 0;
        // Width comes from the first echo row; with no rows n is 0, which the n < 8 test rejects.
        int n = raw.Real.Length == 0 ? 0 : raw.Real[0].Length;
        // Total points are capped at 4,194,304, and at least four echoes must remain after
        // discarding, so later arrays are never empty.
        if (!recipe.ExploratoryAssumptionsAccepted || !raw.Nucleus.Equals("1H", StringComparison.OrdinalIgnoreCase)
            || !Positive(recipe.GmaxTeslaPerMeter) || recipe.GmaxTeslaPerMeter > 100
            || !Positive(recipe.ChirpSweepHz)
            || !Positive(raw.SpectralWidthHz) || !Positive(raw.EchoSpacingSeconds) || !Positive(raw.ChirpDurationSeconds)
            || !Positive(raw.DiffusionDelaySeconds) || !Positive(raw.ReadGradientPercent) || raw.ReadGradientPercent > 100
            || !Positive(raw.EncodingGradientPercent) || raw.EncodingGradientPercent > 100
            || !double.IsFinite(recipe.SpatialCenterHz)
            || n < 8 || raw.Real.Length < 4 || raw.Real.Length * (long)n > 4_194_304 || raw.Imaginary.Length != raw.Real.Length
            || raw.Real.Any(r => r.Length != n || r.Any(v => !double.IsFinite(v))) || raw.Imaginary.Any(r => r.Length != n || r.Any(v => !double.IsFinite(v)))
            || recipe.DiscardFirstEchoes < 0 || raw.Real.Length - recipe.DiscardFirstEchoes < 4 || recipe.CropEachEdge < 0 || recipe.CropEachEdge > n / 2 || string.IsNullOrWhiteSpace(raw.SourceHash))
            throw new ArgumentException("Procesado UF: confirme los supuestos exploratorios; se requieren ¹H, gradientes positivos, tiempos finitos, al menos cuatro ecos y recortes válidos.");
        if (recipe.RemoveDigitalFilter)
        {
            // The notebook defaults this value to 70 when absent. In scientific mode we require the
            // value to be explicit so another FID family is never filtered with a guessed GRPDLY table.
            if (!double.IsFinite(raw.DigitalFilterDelay) || raw.DigitalFilterDelay < 0)
                throw new ArgumentException("Falta GRPDLY: no se adivina la tabla de un filtro antiguo.");
        }
        // Each echo loses floor(GRPDLY) + 2 points, e.g. a delay of 67.9 removes 69; the checked
        // cast throws rather than wrapping.
        int removed = recipe.RemoveDigitalFilter ? checked((int)Math.Floor(raw.DigitalFilterDelay) + 2) : 0;
        if (removed < 0 || n - removed < 8)
            throw new ArgumentException("La eliminación del filtro deja menos de ocho puntos complejos. Revise el contrato de adquisición.");
        int size = n - removed;
        // With size 8 and an 8000 Hz width, the default axis is (j − 4)·1000, from −4000 to 3000
        // Hz, while the legacy axis is −4000 + j·8000/7 and reaches +4000.
        double Hz(int j) => recipe.LegacyEndpoints ? -raw.SpectralWidthHz / 2 + j * raw.SpectralWidthHz / (size - 1) : (j - size / 2) * raw.SpectralWidthHz / size;
        var hz = Enumerable.Range(0, size).Select(Hz).ToArray();
        int Nearest(double value) => Enumerable.Range(0, size).MinBy(j => Math.Abs(hz[j] - value));
        // The span scales the sweep by read over encoding gradient, e.g. 10000 Hz × 20/40 = 5000
        // Hz, and must fit around the centre inside the spectral width.
        double span = recipe.ChirpSweepHz * raw.ReadGradientPercent / raw.EncodingGradientPercent;
        if (!Positive(span) || span > raw.SpectralWidthHz || Math.Abs(recipe.SpatialCenterHz) + span / 2 > raw.SpectralWidthHz / 2)
            throw new ArgumentException("La ventana del chirp no cabe en el campo de visión de lectura; no se reconstruye una región no adquirida.");
        int[] window;
        // The legacy window starts at the bin nearest the lower edge and stops before the bin
        // nearest the upper edge.
        if (recipe.LegacyEndpoints) window = Enumerable.Range(Nearest(recipe.SpatialCenterHz - span / 2), Math.Max(0, Nearest(recipe.SpatialCenterHz + span / 2) - Nearest(recipe.SpatialCenterHz - span / 2))).ToArray();
        else window = Enumerable.Range(0, size).Where(j => Math.Abs(hz[j] - recipe.SpatialCenterHz) <= span / 2).ToArray();
        // Cropping takes CropEachEdge from both ends, so the window needs at least 2·CropEachEdge
        // + 4 entries.
        if (window.Length - 2 * recipe.CropEachEdge < 4) throw new ArgumentException("Los recortes dejan menos de cuatro posiciones espaciales; reduzca el recorte explícitamente o revise la adquisición.");
        double gamma = 267_522_187.441_05;
        double g = recipe.GmaxTeslaPerMeter * raw.EncodingGradientPercent / 100;
        double[] position = window.Select((j, k) =>
        {
            // c is the fractional position across the window, from 0 to 1; the default puts the
            // centre frequency at 0.5.
            double c = recipe.LegacyEndpoints ? (double)k / (window.Length - 1) : (hz[j] - recipe.SpatialCenterHz) / span + .5;
            if (recipe.ReverseEncoding) c = 1 - c;
            // b = (γ·G·2·δ·c)²·Δ, so at c = 0.5 the effective duration equals the chirp duration,
            // and b grows with c squared.
            return Math.Pow(gamma * g * 2 * raw.ChirpDurationSeconds * c, 2) * raw.DiffusionDelaySeconds;
        }).ToArray();
        // Positions cover the whole window; the returned slice uses position[k + CropEachEdge] to
        // line up with kept.
        int[] kept = window.Skip(recipe.CropEachEdge).Take(window.Length - 2 * recipe.CropEachEdge).ToArray();
        int[] echoes = Enumerable.Range(recipe.DiscardFirstEchoes, raw.Real.Length - recipe.DiscardFirstEchoes).ToArray();
        if (position.Any(v => !double.IsFinite(v) || v < 0) || echoes.Any(e => !double.IsFinite((e + 1) * raw.EchoSpacingSeconds)))
            throw new ArgumentException("Desbordamiento en b o tiempos de eco: revise unidades y parámetros.");
        var amp = kept.Select(_ => new double[echoes.Length]).ToArray();
        for (int e = 0; e < echoes.Length; e++)
        {
            ct.ThrowIfCancellationRequested();
            var z = Enumerable.Range(0, n).Select(j => new Complex(raw.Real[echoes[e]][j], raw.Imaginary[echoes[e]][j])).ToArray();
            if (recipe.RemoveDigitalFilter) z = RemoveNotebookFilter(z, raw.DigitalFilterDelay);
            Fourier.Forward(z, FourierOptions.Matlab);
            // After the MATLAB-order FFT, bin 0 is zero frequency; adding (size + 1)/2 maps a
            // centred axis index to its bin, e.g. size 8, index 4 (0 Hz) → bin 0.
            for (int k = 0; k < kept.Length; k++) amp[k][e] = z[(kept[k] + (size + 1) / 2) % size].Magnitude;
        }
        if (amp.SelectMany(r => r).Any(v => !double.IsFinite(v))) throw new ArithmeticException("Desbordamiento en la transformación espacial.");
        // Any change to Protocol or to a recipe field gives a different hash.
        string hash = ScientificReliability.Hash(new { raw.SourceHash, recipe, Protocol });
        return new(hash, raw.SourceHash, recipe, n, size, kept, echoes, kept.Select(j => hz[j]).ToArray(),
            kept.Select((_, k) => position[k + recipe.CropEachEdge]).ToArray(), echoes.Select(e => (e + 1) * raw.EchoSpacingSeconds).ToArray(), amp,
            "EXPLORATORIO · magnitud, perfil de bobina supuesto uniforme, sin referencia interna ni normalización térmica. "
            + "b=(γ G δef)² Δ es la aproximación del cuaderno, no un kernel validado de esta secuencia. "
            + "Gmax/sweep/orientación requieren comprobación. "
            + (recipe.LegacyEndpoints ? "Ejes y recortes compatibles con el cuaderno: linspace inclusivo y δef reasignado tras seleccionar ventana. " : "VARIANTE PROPIA: centros FFT reales y δef ligado a frecuencia física antes del recorte, no idéntica al cuaderno. ")
            + $"Filtro {(recipe.RemoveDigitalFilter ? "nmrglue compatible, GRPDLY entero" : "no retirado")}; {n}→{size} complejos; {kept.Length} posiciones × {echoes.Length} ecos. "
            + "Los índices excluidos quedan trazados. La magnitud tiene suelo de ruido: no tratar las áreas como concentración ni T₂ como intrínseco.");
    }

    // nmrglue-compatible digital filter correction. GRPDLY is required from the origin file
    // instead of being defaulted, because a missing table must stop scientific processing
    // rather than silently applying the wrong calibration.
    private static Complex[] RemoveNotebookFilter(Complex[] data, double groupDelay)
    {
        int n = data.Length;
        int realDelay = (int)Math.Floor(groupDelay);
        int residualDelay = realDelay + 2;
        // The first residualDelay − 6 corrected points, e.g. 63 for a delay of 67, get the wrapped
        // samples from the end added back.
        int ringLength = Math.Max(residualDelay - 6, 0);

        // MATLAB-style FFT(fftshift(data)); the radian phase below multiplies by
        // exp(2πi D k/N) in MATLAB's signed frequency order.
        var shifted = Enumerable.Range(0, n).Select(j => data[(j + n / 2) % n]).ToArray();
        Fourier.Forward(shifted, FourierOptions.Matlab);
        // This linear phase shifts the rotated signal circularly by realDelay samples.
        for (int k = 0; k < n; k++) shifted[k] *= Complex.FromPolarCoordinates(1, 2 * Math.PI * realDelay * k / n);
        Fourier.Inverse(shifted, FourierOptions.Matlab);

        // Rotating by (n + 1)/2 undoes the n/2 rotation above for odd and even n, since the two
        // add up to n.
        var shiftedBack = Enumerable.Range(0, n).Select(j => shifted[(j + (n + 1) / 2) % n]).ToArray();
        // Dropping the last residualDelay points leaves n − residualDelay, which matches size in
        // Prepare.
        var corrected = Enumerable.Range(0, n - residualDelay).Select(j => shiftedBack[j]).ToArray();
        for (int j = 0; j < Math.Min(ringLength, corrected.Length); j++)
            corrected[j] += shiftedBack[n - 1 - j];
        return corrected;
    }
}
