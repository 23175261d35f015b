/*
 * Reduces one spectral column's decay to a mono fit and compares it with the map's fitted
 * distribution at that column. Calculate first merges samples that share a b value and rejects
 * curves with too few points or too little attenuation, which leaves every fit field null. When
 * the curve passes, the mono fit is always scored, and the map is scored only for columns not
 * excluded from it. Describe turns the stored record into bilingual report text and can apply the
 * map's correction factors when asked.
 */
namespace PelbeTor.Core;

/// <summary>
/// Compares one local measured decay from its original column with a mono fit and with the
/// DOSY map's local distribution. A valid curve requires enough points above the noise level and
/// scientifically meaningful attenuation. Samples at the same b are averaged first. Local D is
/// description, not an independent population sample. The original column always uses the mono
/// model regardless of map options.
/// </summary>
public sealed record DosyLocalReview(
    int Column, double Ppm, double? MonoMeasuredD, double? MonoResidual, double? MapResidual,
    double? MapMeanMeasuredD, bool MapIncluded, bool Discordant, string Warning) {

    public static DosyLocalReview Calculate(DosyMapResult map, int column) {
        // Groups sample indices by exact b value, so repeated acquisitions at one b count as a
        // single point, and sorts the groups by ascending b.
        var blocks = Enumerable.Range(0, map.BValuesSi.Length).GroupBy(i => map.BValuesSi[i]).OrderBy(g => g.Key).ToArray();
        // Scales b by 1e-9 so that D comes out in units of 1e-9 m²/s, which is the unit Describe
        // prints.
        var b = blocks.Select(g => g.Key * 1e-9).ToArray();
        var y = blocks.Select(g => g.Average(i => map.Spectra[i][column])).ToArray();
        // The sum of squared intensities normalises both residuals, so each residual is a relative
        // root error.
        double t0 = y.Sum(v => v * v);
        // Without an attenuation estimate the noise level is zero, so only the 3% floor and the
        // zero-noise terms below apply.
        double sigma = map.Attenuation?.NoiseSigma ?? 0;
        bool mapPartition = !map.Excluded[column];
        // For example, y[0]=100 with y[^1]=95 drops by only 5, which is less than 10, so the curve
        // is rejected. At least 4 points must also exceed both 3σ and 3% of the first point.
        if (b.Length < 4 || t0 <= 0 || y[0] <= 0
            || y.Count(v => v > Math.Max(3 * sigma, 0.03 * y[0])) < 4
            || y[0] - y[^1] < 0.10 * y[0])
            return new(column, map.Ppm[column], null, null, null, null, mapPartition, false,
                "insufficient_local_attenuation");

        var monoFit = NativeScience.Fit(b, y, true);
        double monoSse = monoFit.Prediction.Zip(y).Sum(p => Math.Pow(p.First - p.Second, 2));
        double monoResidual = Math.Sqrt(monoSse / t0);
        double wSum = 0, wb = 0, mapSse = 0;
        if (mapPartition)
            for (int i = 0; i < map.MeasuredD.Length; i++) {
                double w = map.Weights[column * map.MeasuredD.Length + i];
                wSum += w;
                wb += w * map.MeasuredD[i];
            }
        if (mapPartition)
            for (int i = 0; i < b.Length; i++) {
                double value = 0;
                for (int j = 0; j < map.MeasuredD.Length; j++)
                    value += map.Weights[column * map.MeasuredD.Length + j]
                        * Math.Exp(-b[i] * map.MeasuredD[j]);
                mapSse += Math.Pow(value - y[i], 2);
            }
        double? mapResidual = mapPartition && wSum > 0 ? Math.Sqrt(mapSse / t0) : null;
        // All three tests must hold. With mono 0.010 and map 0.020 the map residual is 2× the mono
        // residual and 0.010 higher, so the result also depends on the excess error exceeding
        // (3σ)² per point.
        bool discordant = mapResidual is { } mr && mr > 1.5 * monoResidual
            && mapSse - monoSse > 9 * b.Length * sigma * sigma && mr - monoResidual > 0.005;
        // A tail below −5σ takes priority over the residual check, but only when a noise estimate
        // exists.
        string warning = y.Any(v => v < -5 * sigma) && sigma > 0
            ? "signed_tail_requires_review"
            : monoResidual > .03 ? "structured_or_large_local_residual" : "local_fit_diagnostic_only";
        return new(column, map.Ppm[column],
            double.IsFinite(monoFit.Decay) && monoFit.Decay > 0 ? monoFit.Decay : null,
            monoResidual, mapResidual, wSum > 0 ? wb / wSum : null,
            mapPartition, discordant, warning);
    }

    public string Describe(DosyMapResult map, bool corrected, string language) {
        bool es = language == "es";
        // The correction applies the product of the reference and temperature factors. Residuals
        // are unaffected.
        double factor = corrected ? map.ReferenceFactor * map.TemperatureFactor : 1;
        string text = (es ? "SEÑAL LOCAL ORIGINAL" : "ORIGINAL LOCAL SIGNAL")
            + $" · δ {Ppm:F4} ppm\n";
        if (MonoMeasuredD is not { } measured)
            return text + (es ? "Atenuación insuficiente para comparar D local."
                              : "Insufficient attenuation for a local D comparison.");
        text += $"D mono ({(es ? "diagnóstico" : "diagnostic")}): {measured * factor:G5} ×10⁻⁹ m²/s";
        if (DosyReferenceReview.Radius(map, measured * factor, corrected) is { } rh)
            text += $" · Rh {rh:G4} Å";
        text += $"\n{(es ? "Residuo local mono" : "Local mono residual")}: {MonoResidual:P2}";
        if (MapResidual is { } mr) text += $" · {(es ? "mapa" : "map")}: {mr:P2}";
        else text += es ? " · sin distribución local incluida" : " · no included local distribution";
        if (Discordant)
            text += "\n" + (es ? "ADVERTENCIA: el mapa representa peor esta atenuación; no atribuya su banda global a esta señal."
                : "WARNING: the map fits this attenuation worse; do not assign its global band to this signal.");
        // Only the signed-tail warning has its own text. The other two warning codes share the
        // generic diagnostic line.
        text += "\n" + (Warning == "signed_tail_requires_review"
            ? es ? "Cola negativa: revisar fase/línea base; D local provisional."
                 : "Negative tail: review phase/baseline; provisional local D."
            : es ? "Ajuste local orientativo, no validación de especie ni distribución."
                 : "Diagnostic local fit, not species or distribution validation.");
        return text;
    }
}
