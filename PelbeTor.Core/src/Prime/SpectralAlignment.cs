/*
 * Proposes and applies small chemical-shift corrections to a gradient series. Defaults builds
 * merged ppm windows around detected signals and picks a reference row; Analyze slices every
 * spectrum to each window and calls Estimate, which searches integer lags by correlation and
 * accepts a shift only after signal, size, search-limit and shape checks. Apply takes an audit
 * whose fingerprint matches the study and copies the accepted shifted slices into a cloned study.
 * AddAdvice and Alignment.Audit reuse the same summary and default options.
 */
namespace PelbeTor.Core;

/// <summary>
/// Review of small chemical-shift drift along a gradient series. Around each detected signal every
/// spectrum is compared with the reference experiment by normalized cross-correlation over whole
/// points; a displacement is only proposed when it is above the minimum, inside the maximum, the
/// signal is clear and the shifted line keeps its shape and area. Applying it makes a new, refingerprinted
/// study; the original is never changed.
/// </summary>
public static class SpectralAlignment
{
    /// <summary>
    /// Stored in each audit as its Version, next to the source fingerprint.
    /// </summary>
    public const string Version = "pelbetor.prime.alignment.v1";

    public static AlignmentOptions Defaults(PrimeStudy study)
    {
        // The reference is the row with the smallest b, but only when b covers every spectrum;
        // otherwise the first spectrum is used.
        int reference = study.BSi.Length == study.Spectra.Length && study.BSi.Length > 0 ? Array.IndexOf(study.BSi, study.BSi.Min()) : 0;
        var intervals = new List<AlignmentInterval>();
        foreach (var p in Signals.Detect(study).OrderBy(p => p.Ppm))
        {
            // Half-width is three line widths, kept between 0.02 and 0.1 ppm: a 0.004 ppm FWHM
            // gives 0.012, raised to 0.02.
            double half = Math.Clamp(3 * p.FwhmPpm, 0.02, 0.1);
            var next = new AlignmentInterval(p.Ppm - half, p.Ppm + half);
            // Peaks arrive sorted by ppm, so an interval that starts inside the previous one only
            // has to extend that one's upper bound.
            if (intervals.Count > 0 && next.MinimumPpm <= intervals[^1].MaximumPpm)
                intervals[^1] = intervals[^1] with { MaximumPpm = Math.Max(intervals[^1].MaximumPpm, next.MaximumPpm) };
            else intervals.Add(next);
        }
        // Without a row for the reference index, the experiment number falls back to index + 1,
        // matching the lookup in Analyze. The minimum shift is 1.5 axis steps but never below
        // 0.0005 ppm: a 0.0002 ppm step gives 0.0003, raised to 0.0005.
        return new AlignmentOptions
        {
            ReferenceExperiment = reference < study.Rows.Length ? study.Rows[reference].Experiment : reference + 1,
            Intervals = intervals.ToArray(), MinimumShiftPpm = Math.Max(0.0005, 1.5 * Step(study)), MaximumShiftPpm = 0.02
        };
    }

    /// <summary>
    /// Returns 0 for an axis with fewer than two points, which Analyze refuses.
    /// </summary>
    static double Step(PrimeStudy study) => study.Ppm.Length > 1 ? Math.Abs(study.Ppm[1] - study.Ppm[0]) : 0;

    /// <summary>The spectrum moved by <paramref name="offset"/> points (result[j] = y[j + offset]); points
    /// that come from outside the slice repeat its edge value.</summary>
    public static double[] Shift(double[] y, int offset) =>
        Enumerable.Range(0, y.Length).Select(j => y[Math.Clamp(j + offset, 0, y.Length - 1)]).ToArray();

    /// <summary>
    /// Options are validated first. Cancellation is checked once per interval, and any exception
    /// thrown leaves no partial audit.
    /// </summary>
    public static AlignmentAudit Analyze(PrimeStudy study, AlignmentOptions options, IProgress<string>? progress, CancellationToken ct)
    {
        options.Validate();
        if (study.Spectra.Length < 2) throw new ArgumentException("La serie necesita al menos dos espectros para revisar el desalineamiento.");
        // When rows match spectra, the reference is found by experiment id; otherwise the
        // experiment number is read as a 1-based row index.
        int reference = study.Rows.Length == study.Spectra.Length ? Array.FindIndex(study.Rows, r => r.Experiment == options.ReferenceExperiment) : options.ReferenceExperiment - 1;
        if (reference < 0 || reference >= study.Spectra.Length) throw new ArgumentException($"El experimento de referencia {options.ReferenceExperiment} no está en la serie.");
        double step = Step(study);
        if (!(step > 0)) throw new ArgumentException("El eje ppm no tiene paso.");
        // Search range in whole points, at least 1: 0.02 ppm over a 0.0003 ppm step gives
        // ceil(66.7) = 67.
        int maxLag = Math.Max(1, (int)Math.Ceiling(options.MaximumShiftPpm / step));
        var regions = new List<AlignmentRegion>();
        foreach (var interval in options.Intervals)
        {
            ct.ThrowIfCancellationRequested();
            var index = Enumerable.Range(0, study.Ppm.Length).Where(i => study.Ppm[i] >= interval.MinimumPpm && study.Ppm[i] <= interval.MaximumPpm).ToArray();
            // Correlation skips maxLag points at each end, so this length leaves at least three
            // compared points; shorter windows are dropped silently.
            if (index.Length < 2 * maxLag + 3) continue;
            int first = index.Min(), last = index.Max();
            progress?.Report($"Región {interval.MinimumPpm:G5}–{interval.MaximumPpm:G5} ppm…");
            // An array range yields a copy, so later shifts cannot alter the study's spectra.
            var r = study.Spectra[reference][first..(last + 1)];
            // Noise comes from the whole spectrum, not from the window slice.
            var estimates = study.Spectra.Select((spectrum, row) => Estimate(study, row, row == reference, spectrum[first..(last + 1)], r, maxLag, step, options, Signals.Noise(spectrum))).ToArray();
            regions.Add(new AlignmentRegion(regions.Count + 1, interval.MinimumPpm, interval.MaximumPpm, first, last, estimates));
        }
        // Only reached when every interval was too narrow or there were no intervals.
        if (regions.Count == 0) throw new ArgumentException("Ninguna región tiene puntos suficientes para revisar el desalineamiento.");
        int proposed = regions.Sum(r => r.Estimates.Count(e => e.CanApply));
        // Largest magnitude among applicable shifts; DefaultIfEmpty gives 0 when none is proposed.
        double largest = regions.SelectMany(r => r.Estimates).Where(e => e.CanApply).Select(e => Math.Abs(e.DisplacementPpm ?? 0)).DefaultIfEmpty(0).Max();
        return new AlignmentAudit
        {
            Version = Version, SourceFingerprint = study.Fingerprint, Options = options, StepPpm = step, Regions = regions.ToArray(), Proposed = proposed,
            Summary = proposed == 0 ? $"Desalineamiento: ninguno por encima de {options.MinimumShiftPpm:G3} ppm en {regions.Count} región(es)."
                : $"Desalineamiento: {proposed} desplazamiento(s) propuestos en {regions.Count} región(es); máximo {largest:G3} ppm.",
            Recommendation = proposed == 0 ? "No hace falta alinear." : "Revise cada región y alinee sólo las que muestran el mismo desplazamiento de la línea completa."
        };
    }

    /// <summary>
    /// Returns the reference row as trivially aligned before any search. Other rows get the lag
    /// that best matches the reference, then a state chosen by the first failing check.
    /// </summary>
    static AlignmentEstimate Estimate(PrimeStudy study, int row, bool isReference, double[] y, double[] r, int maxLag, double step, AlignmentOptions options, double noise)
    {
        int experiment = row < study.Rows.Length ? study.Rows[row].Experiment : row + 1;
        // A zero or negative noise gives infinite SNR, so the low-signal check never rejects that
        // row.
        double snr = noise > 0 ? y.Max() / noise : double.PositiveInfinity;
        if (isReference) return new AlignmentEstimate { Experiment = experiment, State = "reference", Snr = snr, BeforeCorrelation = 1, AfterCorrelation = 1, Reason = "Experimento de referencia." };
        // Only interior points are compared, so y[j + lag] stays inside the slice for every lag up
        // to maxLag in either direction.
        double Correlation(int lag)
        {
            double sxy = 0, sxx = 0, syy = 0;
            for (int j = maxLag; j < y.Length - maxLag; j++) { double a = y[j + lag], b = r[j]; sxy += a * b; sxx += a * a; syy += b * b; }
            return sxx > 0 && syy > 0 ? sxy / Math.Sqrt(sxx * syy) : 0;
        }
        // The search starts from lag 0 and a lag replaces the best only by improving it by more
        // than 1e-12. Zero therefore wins ties, and among other tied lags the most negative one
        // wins.
        int best = 0; double bestC = Correlation(0), before = bestC;
        for (int lag = -maxLag; lag <= maxLag; lag++) { double c = Correlation(lag); if (c > bestC + 1e-12) { bestC = c; best = lag; } }
        // Shift reads y[j + best], the same indexing that Correlation matched against r[j].
        var shifted = Shift(y, best);
        double area = y.Sum(), areaAfter = shifted.Sum();
        // Least-squares scale of the reference onto the shifted line; the 1e-300 floor avoids
        // dividing by zero on an empty reference.
        double amplitude = shifted.Zip(r).Sum(p => p.First * p.Second) / Math.Max(1e-300, r.Sum(v => v * v));
        // RMS misfit after scaling, relative to the shifted line's own energy.
        double residual = Math.Sqrt(shifted.Zip(r).Sum(p => Math.Pow(p.First - amplitude * p.Second, 2)) / Math.Max(1e-300, shifted.Sum(v => v * v)));
        // Fraction of area pushed out of the slice. A positive lag drops the first best points, a
        // negative lag the last |best| points.
        double lost = best == 0 ? 0 : Math.Abs((best > 0 ? y[..best] : y[(y.Length + best)..]).Sum()) / Math.Max(1e-300, Math.Abs(area));
        // Area added by repeating the edge value into the |best| vacated points, as a fraction of
        // the original area.
        double filled = best == 0 ? 0 : Math.Abs(best) * Math.Abs(best > 0 ? y[^1] : y[0]) / Math.Max(1e-300, Math.Abs(area));
        var shape = new AlignmentShape(residual, 0.2, lost, filled);
        // Checks run in order and the first match decides: SNR below 10, shift below the minimum,
        // best lag at the search edge, then residual above 0.2 or more than 2% of area lost or
        // filled.
        double displacement = best * step;
        (string state, bool apply, string reason) = snr < 10 ? ("low-snr", false, "Señal insuficiente para medir un desplazamiento.")
            : Math.Abs(displacement) < options.MinimumShiftPpm ? ("aligned", false, "Desplazamiento por debajo del mínimo.")
            : Math.Abs(best) >= maxLag ? ("limit", false, "El máximo de correlación está en el límite de búsqueda.")
            : residual > shape.AllowedResidual || lost > 0.02 || filled > 0.02 ? ("shape", false, "La línea desplazada no conserva forma o área.")
            : ("shift", true, "Desplazamiento coherente de la línea completa.");
        // AreaChange is relative and falls back to 0 when the original area is exactly zero.
        return new AlignmentEstimate
        {
            Experiment = experiment, State = state, CanApply = apply, DisplacementPpm = displacement, SourceOffsetPoints = best,
            BeforeCorrelation = before, AfterCorrelation = bestC, AreaChange = area != 0 ? (areaAfter - area) / area : 0, Snr = snr, Shape = shape, Reason = reason
        };
    }

    /// <summary>A new study with the proposed shifts of the selected regions applied, the audit
    /// (with the review note) attached and a new fingerprint.</summary>
    public static PrimeStudy Apply(PrimeStudy study, AlignmentAudit audit, int[] regions, bool reviewed, string note, CancellationToken ct)
    {
        // Refuses an audit made from a different study or from an earlier state of this one.
        if (audit.SourceFingerprint != study.Fingerprint) throw new InvalidOperationException("La revisión de alineamiento pertenece a otro estudio.");
        if (!reviewed || string.IsNullOrWhiteSpace(note)) throw new InvalidOperationException("Confirme la revisión y escriba una nota antes de alinear.");
        var selected = audit.Regions.Where(r => regions.Contains(r.Id)).ToArray();
        // Region ids not present in the audit are ignored; at least one selected region must hold
        // an applicable shift.
        if (selected.Length == 0 || selected.All(r => r.Estimates.All(e => !e.CanApply))) throw new InvalidOperationException("Ninguna región seleccionada tiene desplazamientos aplicables.");
        // All edits go to a clone, leaving the passed study untouched.
        var aligned = PrimeJson.Clone(study);
        // For each row, keeps the signed displacement with the largest magnitude across the
        // selected regions; rows with nothing applied stay 0.
        var shifts = new double[study.Spectra.Length];
        foreach (var region in selected)
            for (int row = 0; row < region.Estimates.Length && row < aligned.Spectra.Length; row++)
            {
                ct.ThrowIfCancellationRequested();
                var e = region.Estimates[row];
                if (!e.CanApply) continue;
                // Each region is sliced from the clone's current spectra, which already include
                // any regions shifted earlier in this loop.
                var slice = SpectralAlignment.Shift(aligned.Spectra[row][region.First..(region.Last + 1)], e.SourceOffsetPoints!.Value);
                Array.Copy(slice, 0, aligned.Spectra[row], region.First, slice.Length);
                if (Math.Abs(e.DisplacementPpm!.Value) > Math.Abs(shifts[row])) shifts[row] = e.DisplacementPpm.Value;
            }
        aligned.AlignmentShiftsPpm = shifts;
        // The review is recorded as a UTC timestamp, the requested region ids and the trimmed
        // note.
        aligned.Alignment = audit with { Admissions = [.. audit.Admissions, $"{DateTimeOffset.UtcNow:O} · regiones {string.Join(",", regions)} · {note.Trim()}"] };
        aligned.Name = study.Name + " (alineado)";
        return aligned.Seal();
    }

    /// <summary>Adds the alignment state of the study to the assistant context.</summary>
    public static AssistantContext AddAdvice(AssistantContext context, PrimeStudy? study, AlignmentAudit? audit)
    {
        // A matching audit takes precedence. Otherwise an applied alignment's summary is reported,
        // or the review is marked pending.
        if (study is null) return context;
        string text = audit is null || audit.SourceFingerprint != study.Fingerprint
            ? (study.Alignment is { } applied ? "Desalineamiento: copia alineada; " + applied.Summary : "Desalineamiento pendiente de revisión.")
            : audit.Summary;
        // The new fingerprint hashes the previous one together with the added text, so a different
        // alignment state changes it.
        return context with
        {
            NumericalFacts = context.NumericalFacts + "\n" + text,
            Fingerprint = PrimeJson.Hash(new { context.Fingerprint, alignment = text })
        };
    }
}

/// <summary>The alignment review with the study's default options.</summary>
public static class Alignment
{
    /// <summary>
    /// Uses default options with no progress reporting and no cancellation.
    /// </summary>
    public static AlignmentAudit Audit(PrimeStudy study) => SpectralAlignment.Analyze(study, SpectralAlignment.Defaults(study), null, CancellationToken.None);
}
