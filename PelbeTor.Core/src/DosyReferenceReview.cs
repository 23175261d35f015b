/*
 * Builds review-only material for DOSY reference signals. Regions finds each catalogued reference
 * shift on the least attenuated spectrum and grows a column window around it. Separate relabels
 * report columns inside those windows, and ExportAsync writes the regions plus per-column
 * discordance checks as hashed JSON. Radius converts a diffusion value to a radius from
 * calibration metadata, and every numeric entry goes through Read.
 */
namespace PelbeTor.Core;

public static class DosyReferenceReview
{
    private static double? Read(Dictionary<string, string> row, string key)
    {
        // Invariant-culture parsing reads "1.5" the same under any locale; a missing key, bad
        // text, NaN or infinity all give null.
        if (!row.TryGetValue(key, out var text)
            || !double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
            || !double.IsFinite(value)) return null;
        return value;
    }

    // The original acquisition must be distinguished from the virtual sample temperature.
    public static double? Radius(DosyMapResult map, double d, bool corrected)
    {
        if (!(d > 0) || !double.IsFinite(d)) return null;
        // Corrected radii use the output temperature; uncorrected ones use the acquisition
        // temperature, trying AcquisitionTemperatureK before AcqTemperatureK.
        var t = corrected ? map.OutputTemperatureK : Read(map.Calibration, "AcquisitionTemperatureK") ?? Read(map.Calibration, "AcqTemperatureK");
        var etaT = Read(map.Calibration, "ViscosityPaS");
        var etaRef = Read(map.Calibration, "ViscosityTemperatureK");
        // Stokes–Einstein is applied only when the viscosity belongs to the same temperature
        // within 0.5 K; with d in 1e-9 m²/s and viscosity in Pa·s, the 1e19 factor (1e9 for d,
        // 1e10 metres to ångström) yields ångström.
        if (t is > 0 && etaT is > 0 && etaRef is > 0 && Math.Abs(t.Value - etaRef.Value) < 0.5)
            return (1.380649e-23 * t) / (6 * Math.PI * etaT * d) * 1e19;
        // Without a matching viscosity, only CDCl3 at 293 ± 0.5 K falls back to
        // NativeScience.Radius; anything else returns null.
        if (t is > 0 && Math.Abs(t.Value - 293) < 0.5
            && InternalReferenceCatalogue.NormalizeSolvent(map.Calibration.GetValueOrDefault("Solvent", "")) == "CDCl3")
            return NativeScience.Radius(d, t.Value);
        return null;
    }

    // Review-only regions, walked outward on the first-gradient envelope while skipping user-masked columns.
    public static DosyReferenceRegion[] Regions(DosyMapResult map)
    {
        if (map.Ppm.Length < 2 || map.Spectra.Length == 0) return Array.Empty<DosyReferenceRegion>();
        // The smallest b value gives the least attenuated spectrum, used as the intensity
        // envelope; ties take the earlier index.
        var firstGradient = Enumerable.Range(0, map.BValuesSi.Length).MinBy(i => map.BValuesSi[i])!;
        var envelope = map.Spectra[firstGradient];
        var regions = new List<DosyReferenceRegion>();
        foreach (var row in map.ReferenceDiagnostics)
        {
            if (Read(row, "ChemicalShiftPpm") is not { } ppm) continue;
            // The bounds read Ppm as descending, index 0 highest, each extended by half its bin
            // width; shifts outside are skipped.
            if (ppm < map.Ppm[^1] - map.WidthPpm[^1] / 2 || ppm > map.Ppm[0] + map.WidthPpm[0] / 2) continue;
            var center = Enumerable.Range(0, map.Ppm.Length).MinBy(j => Math.Abs(map.Ppm[j] - ppm));
            if (DosyAttenuationScreen.UserMasked(map, center)) continue;
            // Without a noise estimate sigma is 0 and the threshold is 1% of the peak.
            double peak = Math.Max(0, envelope[center]), sigma = map.Attenuation?.NoiseSigma ?? 0;
            double threshold = Math.Max(5 * sigma, 0.01 * peak);
            bool truncated = false;
            // Stops normally at a masked column or once the envelope reaches the threshold; the
            // array edge, a column beyond 0.08 ppm, or a rise above max(5σ, 5% peak) once two
            // columns out marks truncation. A nonpositive peak returns the center.
            int Walk(int direction)
            {
                int last = center;
                while (peak > 0)
                {
                    int next = last + direction;
                    if (next < 0 || next >= map.Ppm.Length) { truncated = true; break; }
                    if (Math.Abs(map.Ppm[next] - ppm) > 0.08) { truncated = true; break; }
                    if (DosyAttenuationScreen.UserMasked(map, next) || envelope[next] <= threshold) break;
                    if (Math.Abs(last - center) > 1 && envelope[next] > envelope[last] + Math.Max(5 * sigma, 0.05 * peak))
                    {
                        truncated = true;
                        break;
                    }
                    last = next;
                }
                return last;
            }
            // truncated is shared by both walks, so a cut on either side flags the region; with
            // descending Ppm, start lies on the high-ppm side and gives the upper edge.
            int start = Walk(-1), end = Walk(1);
            double? measured = Read(row, "MeasuredDiffusion_1e9m2s");
            // A nonpositive measured diffusion is stored as missing.
            if (measured is <= 0) measured = null;
            regions.Add(new DosyReferenceRegion(row.GetValueOrDefault("StandardLabel", "Reference"), ppm, center, start, end,
                map.Ppm[end] - map.WidthPpm[end] / 2, map.Ppm[start] + map.WidthPpm[start] / 2, measured,
                row.GetValueOrDefault("Reliable") == "1", Read(row, "KnownRadiusAngstrom"), truncated));
        }
        return regions.ToArray();
    }

    // Mutates only the reviewable route labels.
    public static void Separate(DosyMapResult map, DosyAttenuationReport report)
    {
        if (!map.Options.SeparateReferenceRegions) return;
        foreach (var region in Regions(map))
            for (int j = region.FirstColumn; j <= region.LastColumn; j++)
            {
                var column = report.Columns[j];
                // Skipping columns already routed to reference keeps the first saved route and
                // reason when regions overlap, and masked columns stay masked.
                if (column.Route is "masked" or "reference") continue;
                column.BeforeReferenceRoute = column.Route;
                column.BeforeReferenceReason = column.Reason;
                column.Route = "reference";
                column.Reason = "reference_separate";
            }
    }

    public static async Task ExportAsync(DosyMapResult map, string folder,
        CancellationToken ct = default)
    {
        // Each region carries the local review computed at its center column.
        var regions = Regions(map).Select(r => new
        {
            region = r,
            review = DosyLocalReview.Calculate(map, r.CenterColumn)
        }).ToArray();
        var rows = new List<DosyLocalReview>();
        for (int j = 0; j < map.Ppm.Length; j++)
        {
            ct.ThrowIfCancellationRequested();
            // Excluded columns are skipped, and only discordant local reviews are kept.
            if (map.Excluded[j]) continue;
            var local = DosyLocalReview.Calculate(map, j);
            if (local.Discordant) rows.Add(local);
        }
        // The parameters string is descriptive text only; no value in it is read back by this
        // code.
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder, "local_signal_review.json"),
            new
            {
                schema = "resinatonce.dosy-local-review.v1",
                referenceRegionsSeparated = map.Options.SeparateReferenceRegions,
                map.InputManifestSha256,
                referenceFactor = map.ReferenceFactor,
                temperatureFactor = map.TemperatureFactor,
                outputTemperatureK = map.OutputTemperatureK,
                diffusionFingerprint = DosyGaussianField.Fingerprint(map, map.MeasuredD),
                scale = "measured 1e-9 m2/s; apply fRef*fT once for calibrated display",
                parameters = "Original signed observations, repeated b averaged. Mono comparison is diagnostic only. Local discrepancy: map residual > 1.5*mono, excess SSE > 9*n*sigma^2 and residual increase > 0.005. Noise is a proxy, no p value. Reference regions: first-gradient envelope to max(1% peak,5sigma), valley/border/0.08ppm cap. No change to calibration or archived weights.",
                regions,
                localSignals = rows
            }, ct);
    }
}
