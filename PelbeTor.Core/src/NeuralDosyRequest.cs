/*
 * Builds and checks an immutable request holding a signed b-by-ppm intensity matrix for a neural
 * DOSY estimator. Two factories copy data from a saved map or a workbench signal, hash that source
 * into SourceHash and validate in unprepared mode. Prepare crops the ppm axis, averages contiguous
 * column groups, drops groups failing a positive mask on the minimum-b row, and returns a `with`
 * copy validated in prepared mode. Validate is the shared gate: unprepared allows up to 100,000
 * ppm columns, while prepared caps them at 300 and requires reviewed grouping metadata.
 */
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>Signed spectral matrix and its explicit preparation for neural DOSY estimators.</summary>
public sealed record NeuralDosyRequest
{
    /// <summary>
    /// Recomputed from the whole current record on every read and kept out of JSON output.
    /// </summary>
    [JsonIgnore] public string Fingerprint => ScientificReliability.Hash(this);
    public string Schema { get; init; } = "pelbetor.neural-dosy.request.v1";
    public string Method { get; init; } = "DREAM";
    public double[] BSi { get; init; } = [];
    public double[] Ppm { get; init; } = [];
    public double[] WidthPpm { get; init; } = [];
    public double[][] SignedSpectra { get; init; } = [];
    public string SourceHash { get; init; } = "";
    public string SourceLabel { get; init; } = "";
    public string PreparationEvidence { get; init; } = "";
    public int OriginalPpmCount { get; init; }
    /// <summary>
    /// One group per prepared column, each listing indices into the original ppm axis (0 to
    /// OriginalPpmCount-1); empty until Prepare fills it.
    /// </summary>
    public int[][] ColumnGroups { get; init; } = [];
    /// <summary>
    /// Groups that Prepare formed but dropped because they failed the first-b positive mask.
    /// </summary>
    public int[][] ExcludedColumnGroups { get; init; } = [];
    public double ReferenceFactor { get; init; } = 1;
    public double TemperatureFactor { get; init; } = 1;
    public bool PreparationReviewed { get; init; }
    public bool Synthetic { get; init; }

    public static NeuralDosyRequest FromMap(DosyMapResult map, string sourceLabel)
    {
        ArgumentNullException.ThrowIfNull(map);
        // A null ForwardModel does not match this pattern, so only an explicit mixed-kernel model
        // is rejected.
        if (map.ForwardModel is { UsesSingleBKernel: false })
            throw new ArgumentException("IA requiere coordenadas b originales, no medias de operadores distintos. / AI requires original b coordinates, not means of different operators.");
        // ToArray gives the request its own arrays, so later changes to the map's arrays do not
        // reach it. SourceHash covers the manifest hash, matrix, b values and factors, but not
        // WidthPpm or the label.
        var request = new NeuralDosyRequest
        {
            BSi = map.BValuesSi.ToArray(), Ppm = map.Ppm.ToArray(), WidthPpm = map.WidthPpm.ToArray(),
            SignedSpectra = map.Spectra.Select(static r => r.ToArray()).ToArray(),
            SourceLabel = sourceLabel,
            ReferenceFactor = map.ReferenceFactor,
            TemperatureFactor = map.TemperatureFactor,
            OriginalPpmCount = map.Ppm.Length,
            SourceHash = ScientificReliability.Hash(new
            {
                map.InputManifestSha256, map.Ppm, map.Spectra, map.BValuesSi, map.ReferenceFactor, map.TemperatureFactor,
            }),
            PreparationEvidence = $"Saved map input matrix; source spectral grouping={map.SourceSpectralBinPoints ?? map.Options.SpectralBinPoints}. No inversion rerun.",
        };
        request.Validate(prepared: false);
        return request;
    }

    public static NeuralDosyRequest FromSignal(WorkbenchSignal signal)
    {
        signal.Validate(); var region = signal.SpectralRegion ?? throw new ArgumentException("Se requiere una región espectral, no sólo un pico. / A spectral region is required, not one isolated peak.");
        if (signal.ObservationModel is { UsesSingleBKernel: false })
            throw new ArgumentException("Neural DOSY does not accept mixed-b observation rows.");
        // Each width is the gap to the previous point, and the first point reuses the gap between
        // points 0 and 1. For example, ppm [3.0, 2.9, 2.7] gives widths [0.1, 0.1, 0.2].
        var request = new NeuralDosyRequest
        {
            BSi = signal.BSi.ToArray(), Ppm = region.Ppm.ToArray(), WidthPpm = Enumerable.Range(0, region.Ppm.Length).Select(i => Math.Abs(region.Ppm[i == 0 ? 1 : i] - region.Ppm[i == 0 ? 0 : i - 1])).ToArray(),
            SignedSpectra = region.Spectra.Select(static r => r.ToArray()).ToArray(),
            SourceHash = ScientificReliability.Hash(new { signal.BSi, region.Ppm, region.Spectra, signal.ReferenceFactor, signal.TemperatureFactor }),
            SourceLabel = signal.Provenance, ReferenceFactor = signal.ReferenceFactor, TemperatureFactor = signal.TemperatureFactor,
            OriginalPpmCount = region.Ppm.Length, PreparationEvidence = region.Evidence,
        };
        request.Validate(prepared: false);
        return request;
    }

    /// <summary>Validates the signed spectral matrix and, when prepared, its reviewed preparation.</summary>
    public void Validate(bool prepared = true)
    {
        // Cell cap example: 512 b values × 300 ppm is 153,600 cells, well under 8,000,000.
        // Unprepared data can reach the cap sooner because it allows up to 100,000 ppm columns.
        const int maxBValues = 512, maxPpm = 300, maxCells = 8_000_000;
        // Ppm may run ascending or descending but must be strictly monotone. Each b needs one
        // finite spectrum row spanning the full ppm axis. SourceHash must be exactly 64 hex
        // characters.
        bool invalid = Schema != "pelbetor.neural-dosy.request.v1" || Method is not ("DRECT" or "DREAM") ||
            BSi is null || Ppm is null || WidthPpm is null || SignedSpectra is null || ColumnGroups is null ||
            ExcludedColumnGroups is null || ColumnGroups.Any(g => g is null) || ExcludedColumnGroups.Any(g => g is null) ||
            BSi.Length is < 6 or > maxBValues || BSi.Any(b => !double.IsFinite(b) || b < 0) ||
            BSi.Distinct().Count() != BSi.Length || Ppm.Length < 2 || Ppm.Length > (prepared ? maxPpm : 100_000) ||
            Ppm.Any(v => !double.IsFinite(v)) || WidthPpm.Length != Ppm.Length || WidthPpm.Any(v => !double.IsFinite(v) || v <= 0) ||
            !(Ppm.Zip(Ppm.Skip(1)).All(p => p.First > p.Second) ||
              Ppm.Zip(Ppm.Skip(1)).All(p => p.First < p.Second)) ||
            (long)Ppm.Length * BSi.Length > maxCells || SignedSpectra.Length != BSi.Length ||
            SignedSpectra.Any(r => r is null || r.Length != Ppm.Length || r.Any(v => !double.IsFinite(v))) ||
            !double.IsFinite(ReferenceFactor) || ReferenceFactor <= 0 || !double.IsFinite(TemperatureFactor) ||
            TemperatureFactor <= 0 || !double.IsFinite(ReferenceFactor * TemperatureFactor) ||
            ReferenceFactor * TemperatureFactor <= 0 || SourceHash is null ||
            !System.Text.RegularExpressions.Regex.IsMatch(SourceHash, @"\A[0-9A-Fa-f]{64}\z") || string.IsNullOrWhiteSpace(SourceLabel);
        if (invalid)
            throw new ArgumentException("IA: revise la matriz firmada, ≥6 b distintos, ppm, factores y procedencia. Las réplicas no se agregan automáticamente. / AI: review signed matrix, ≥6 distinct b, ppm, factors and provenance; replicas are not automatically pooled.");
        // Both factors are positive, so with span 1e9 and factors 1 the D support is 1.12e-8,
        // which is accepted. Overflow or underflow to zero throws.
        double span = BSi.Max() - BSi.Min();
        if (span <= 0 || !double.IsFinite(span) || !double.IsFinite(11.2 / span * ReferenceFactor * TemperatureFactor) ||
            11.2 / span * ReferenceFactor * TemperatureFactor <= 0)
            throw new ArgumentException("Unrepresentable neural D support.");
        // Group indices must be unique across groups, so no original column feeds two prepared
        // columns. The minimum-b row is located by value, not assumed to be row 0.
        if (prepared && (!PreparationReviewed || ColumnGroups.Length != Ppm.Length || string.IsNullOrWhiteSpace(PreparationEvidence) ||
            ColumnGroups.Any(g => g.Length == 0 || g.Any(i => i < 0 || i >= OriginalPpmCount)) ||
            ColumnGroups.SelectMany(g => g).Distinct().Count() != ColumnGroups.Sum(g => g.Length) ||
            // Every prepared group must be positive at the first (minimum-b) measurement.
            SignedSpectra[Array.IndexOf(BSi, BSi.Min())].Any(v => v <= 0)))
            throw new ArgumentException("Confirme la preparación explícita y sus límites antes de ejecutar IA. / Confirm explicit preparation and its limitations before running AI.");
    }

    /// <summary>Explicitly reviewed contiguous crop/group preparation. Arithmetic mean, no PCA or outlier removal.</summary>
    public NeuralDosyRequest Prepare(string method, double minPpm, double maxPpm, int maxColumns, double baselineFraction, bool reviewed)
    {
        // Runs the unprepared checks first, so the index arithmetic below can rely on equal-length
        // rows and at least two ppm points.
        Validate(prepared: false);
        if (!double.IsFinite(minPpm) || !double.IsFinite(maxPpm) || minPpm >= maxPpm || maxColumns is < 2 or > 300 ||
            !double.IsFinite(baselineFraction) || baselineFraction is < 0 or >= 1)
            throw new ArgumentException("Invalid neural crop/grouping/first-level mask.");
        // Inclusive value crop that keeps the original axis order, whichever direction it runs.
        var cropped = Enumerable.Range(0, Ppm.Length).Where(i => Ppm[i] >= minPpm && Ppm[i] <= maxPpm).ToArray();
        if (cropped.Length < 2) throw new ArgumentException("Seleccione al menos dos puntos ppm. / Select at least two ppm points.");
        // Chunk size is ceil(n / maxColumns). With 10 cropped points and maxColumns 4 the size is
        // 3, giving groups of 3, 3, 3 and 1; only the last group can be shorter.
        int[][] groups = cropped.Chunk((int)Math.Ceiling(cropped.Length / (double)maxColumns)).ToArray();
        int first = Array.IndexOf(BSi, BSi.Min());
        // Mean signed amplitude of each group on the minimum-b row, the same row that prepared
        // validation requires to be positive.
        var amplitudes = groups.Select(g => g.Average(i => SignedSpectra[first][i])).ToArray();
        double maximum = amplitudes.Max();
        // With amplitudes [5, 2, -1, 0.4] and fraction 0.1 the threshold is 0.5, so groups 0 and 1
        // are kept. If the maximum is not positive, no group qualifies and the next line throws.
        int[] used = Enumerable.Range(0, groups.Length).Where(i => amplitudes[i] > 0 && amplitudes[i] >= maximum * baselineFraction).ToArray();
        if (used.Length < 2) throw new ArgumentException("Menos de dos grupos positivos con la máscara declarada. Revise región, fase y umbral. / Fewer than two positive groups meet the declared mask; review region, phase and threshold.");
        // The `with` copy keeps SourceHash, OriginalPpmCount and the factors. Each kept column
        // gets the mean ppm and summed width of its group, and every row is averaged over the same
        // groups.
        var prepared = this with
        {
            Method = method,
            Ppm = used.Select(i => groups[i].Average(j => Ppm[j])).ToArray(),
            WidthPpm = used.Select(i => groups[i].Sum(j => WidthPpm[j])).ToArray(),
            SignedSpectra = SignedSpectra.Select(r => used.Select(i => groups[i].Average(j => r[j])).ToArray()).ToArray(),
            ColumnGroups = used.Select(i => groups[i]).ToArray(),
            ExcludedColumnGroups = groups.Where((_, i) => !used.Contains(i)).ToArray(),
            PreparationReviewed = reviewed,
            PreparationEvidence = PreparationEvidence +
                FormattableString.Invariant($"; explicit ppm crop [{minPpm:R},{maxPpm:R}]; contiguous uniform signed group means; max columns={maxColumns}; first-b positive mask fraction={baselineFraction:R}; kept groups={used.Length}/{groups.Length}. ") +
                "b shifted by bmin, linear interpolation within measured support to 30 nodes, NO extrapolation. Neural normalization is I(bmin), NOT I(0). " +
                "New adapter, not upstream notebook preprocessing; no Mn/Mw/PDI. Prepared signed group means retained here; original matrix linked by SourceHash, not embedded. No negative decay point clipped.",
        };
        // Passing reviewed=false, or a method other than DRECT or DREAM, makes this validation
        // throw, so no unreviewed prepared request is returned.
        prepared.Validate(prepared: true);
        return prepared;
    }
}
