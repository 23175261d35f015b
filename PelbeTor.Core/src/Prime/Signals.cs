using System.Globalization;

namespace PelbeTor.Core;

/// <summary>The position of one tracked signal in one spectrum of a study; ShiftPpm is null when the
/// signal was not found clearly enough to measure a shift.</summary>
public sealed record SignalTrackPoint(int Row, int Experiment, double? Ppm, double? ShiftPpm, double Snr);

/// <summary>
/// Signal-level jobs on a Prime study: window extraction, noise, maxima, peak detection, tracking
/// and the mono-exponential diffusion fit of one window through Core's native fitter
/// (<see cref="NativeScience.Fit"/>), corrected by <see cref="Calibration.Apply(PrimeStudy, CalibrationSettings)"/>.
/// </summary>
public static class Signals
{
    /// <summary>Mean intensity inside ppm ± halfWidth of every spectrum, in row order.</summary>
    public static double[] Extract(PrimeStudy study, double ppm, double halfWidth)
    {
        if (!(halfWidth > 0)) throw new ArgumentOutOfRangeException(nameof(halfWidth), "La semianchura debe ser positiva.");
        var index = Enumerable.Range(0, study.Ppm.Length).Where(i => Math.Abs(study.Ppm[i] - ppm) <= halfWidth).ToArray();
        if (index.Length == 0) throw new InvalidOperationException($"La ventana {ppm:G6} ± {halfWidth:G3} ppm no contiene puntos del espectro.");
        return study.Spectra.Select(s => index.Average(i => s[i])).ToArray();
    }

    /// <summary>Robust noise sigma of a spectrum: scaled median absolute deviation of point-to-point
    /// differences (insensitive to the signals themselves).</summary>
    public static double Noise(double[] spectrum)
    {
        if (spectrum.Length < 3) return 0;
        var diff = new double[spectrum.Length - 1];
        for (int i = 1; i < spectrum.Length; i++) diff[i - 1] = spectrum[i] - spectrum[i - 1];
        double median = Median(diff);
        return 1.4826 * Median(diff.Select(d => Math.Abs(d - median)).ToArray()) / Math.Sqrt(2);
    }

    /// <summary>The row measured with the smallest b value (the least attenuated spectrum).</summary>
    static int Reference(PrimeStudy study) => study.BSi.Length == study.Spectra.Length && study.BSi.Length > 0
        ? Array.IndexOf(study.BSi, study.BSi.Min()) : 0;

    public static SelectedMaximum LocalMaximum(PrimeStudy study, double ppm, double radius)
    {
        var spectrum = study.Spectra[Reference(study)];
        int best = -1;
        for (int i = 0; i < study.Ppm.Length; i++)
            if (Math.Abs(study.Ppm[i] - ppm) <= radius && (best < 0 || spectrum[i] > spectrum[best])) best = i;
        if (best < 0) throw new InvalidOperationException($"No hay puntos del espectro a {radius:G3} ppm de {ppm:G6} ppm.");
        double noise = Noise(spectrum);
        return new SelectedMaximum(study.Ppm[best], spectrum[best], best, noise > 0 ? spectrum[best] / noise : double.PositiveInfinity, study.Fingerprint);
    }

    public static DetectedPeak[] Detect(PrimeStudy study) => Detect(study, 8, 0.08);

    /// <summary>Up to <paramref name="maximum"/> local maxima of the least attenuated spectrum with
    /// S/N ≥ 5, tallest first and at least <paramref name="separationPpm"/> apart, returned in ppm
    /// order. Width is the full width at half height; wide lines are marked "broad".</summary>
    public static DetectedPeak[] Detect(PrimeStudy study, int maximum, double separationPpm)
    {
        var s = study.Spectra[Reference(study)]; var ppm = study.Ppm; double noise = Noise(s);
        var candidates = Enumerable.Range(1, Math.Max(0, s.Length - 2)).Where(i => s[i] >= s[i - 1] && s[i] > s[i + 1] && (noise <= 0 || s[i] >= 5 * noise))
            .OrderByDescending(i => s[i]).ToArray();
        var chosen = new List<int>();
        foreach (var i in candidates)
        {
            if (chosen.Count >= maximum) break;
            if (chosen.All(j => Math.Abs(ppm[i] - ppm[j]) >= separationPpm)) chosen.Add(i);
        }
        return chosen.Select(i =>
        {
            double half = s[i] / 2; int left = i, right = i;
            while (left > 0 && s[left] > half) left--;
            while (right < s.Length - 1 && s[right] > half) right++;
            double fwhm = Math.Abs(ppm[right] - ppm[left]);
            return new DetectedPeak(ppm[i], fwhm, noise > 0 ? s[i] / noise : double.PositiveInfinity, s[i], fwhm > 0.1 ? "broad" : "narrow");
        }).OrderBy(p => p.Ppm).ToArray();
    }

    /// <summary>The detected peak whose half-height width covers <paramref name="ppm"/> (the nearest
    /// one when several do); null when none does.</summary>
    public static DetectedPeak? PeakAt(DetectedPeak[] peaks, double ppm) => peaks
        .Where(p => Math.Abs(p.Ppm - ppm) <= Math.Max(p.FwhmPpm, 0.02))
        .OrderBy(p => Math.Abs(p.Ppm - ppm)).FirstOrDefault();

    /// <summary>Refuses studies that are not conventional DOSY series (one b value per spectrum).</summary>
    public static void EnsureConventional(PrimeStudy study)
    {
        if (study.Kind != AcquisitionKind.Conventional)
            throw new InvalidOperationException($"Esta operación necesita una serie DOSY convencional; el estudio es {study.Kind}.");
        if (study.BSi.Length == 0)
            throw new InvalidOperationException("La serie aún no tiene valores b revisados: aplique una codificación revisada antes de calcular.");
        if (study.BSi.Length != study.Spectra.Length || study.BSi.Distinct().Count() < 3)
            throw new InvalidOperationException("La serie necesita un valor b por espectro y al menos tres valores b distintos.");
    }

    /// <summary>Follows the maximum near <paramref name="ppm"/> through every spectrum; the shift is
    /// relative to the least attenuated spectrum and is null where the signal is below S/N 5.</summary>
    public static SignalTrackPoint[] Track(PrimeStudy study, double ppm, double radius, double halfWidth)
    {
        var reference = LocalMaximum(study, ppm, radius);
        return study.Spectra.Select((s, row) =>
        {
            int best = -1;
            for (int i = 0; i < study.Ppm.Length; i++)
                if (Math.Abs(study.Ppm[i] - reference.Ppm) <= halfWidth && (best < 0 || s[i] > s[best])) best = i;
            double noise = Noise(s), snr = best < 0 ? 0 : noise > 0 ? s[best] / noise : double.PositiveInfinity;
            int experiment = row < study.Rows.Length ? study.Rows[row].Experiment : row + 1;
            return best < 0 || snr < 5 ? new SignalTrackPoint(row, experiment, null, null, snr)
                : new SignalTrackPoint(row, experiment, study.Ppm[best], study.Ppm[best] - reference.Ppm, snr);
        }).ToArray();
    }

    /// <summary>A copy of the study with each spectrum moved back by its tracked shift (linear
    /// interpolation on the common axis), the shifts recorded and the fingerprint renewed.</summary>
    public static PrimeStudy Align(PrimeStudy study, SignalTrackPoint[] track)
    {
        if (track.Length != study.Spectra.Length || track.Any(t => t.ShiftPpm is null))
            throw new InvalidOperationException("Cada espectro necesita un desplazamiento medido para alinear.");
        var aligned = PrimeJson.Clone(study);
        aligned.Spectra = study.Spectra.Select((s, row) => Shift(study.Ppm, s, track[row].ShiftPpm!.Value)).ToArray();
        aligned.AlignmentShiftsPpm = track.Select(t => t.ShiftPpm!.Value).ToArray();
        return aligned.Seal();
    }

    static double[] Shift(double[] axis, double[] spectrum, double shift)
    {
        var result = new double[spectrum.Length];
        bool ascending = axis[^1] > axis[0];
        for (int i = 0; i < axis.Length; i++)
        {
            double target = axis[i] + shift;
            int hi = ascending ? Array.BinarySearch(axis, target) : -1;
            if (!ascending) { hi = 0; while (hi < axis.Length && axis[hi] > target) hi++; }
            else if (hi < 0) hi = ~hi;
            if (hi <= 0 || hi >= axis.Length) { result[i] = spectrum[Math.Clamp(hi, 0, axis.Length - 1)]; continue; }
            int lo = hi - 1; double t = (target - axis[lo]) / (axis[hi] - axis[lo]);
            result[i] = spectrum[lo] + t * (spectrum[hi] - spectrum[lo]);
        }
        return result;
    }

    /// <summary>Fits I(b) = A·exp(−b·D) to the window ppm ± halfWidth (Core's native nonlinear
    /// mono-exponential fit, D in 10⁻⁹ m²/s) and applies the calibration.</summary>
    public static PeakResult Fit(PrimeStudy study, double ppm, double halfWidth, CalibrationSettings calibration)
    {
        EnsureConventional(study);
        var y = Extract(study, ppm, halfWidth);
        var fit = NativeScience.Fit(study.BSi.Select(b => b * 1e-9).ToArray(), y, true);
        if (!double.IsFinite(fit.Decay) || fit.Decay <= 0)
            throw new InvalidOperationException($"La ventana {ppm:G6} ppm no muestra una atenuación medible.");
        var result = Calibration.Apply(study, calibration);
        return new PeakResult
        {
            StudyFingerprint = study.Fingerprint, CenterPpm = ppm, HalfWidthPpm = halfWidth, Signal = y,
            Prediction = fit.Prediction, MeasuredD = fit.Decay, FinalD = fit.Decay * result.TotalFactor,
            FinalStandardError = fit.DecaySE * result.TotalFactor, R2 = fit.R2, Calibration = result,
            Note = result.References.Length == 0 ? "Sin patrón interno: D sin escalar por referencia." : $"Escalado por {result.References.Length} patrón(es)."
        };
    }

    static double Median(double[] values)
    {
        if (values.Length == 0) return 0;
        var sorted = values.Order().ToArray(); int n = sorted.Length;
        return n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2;
    }
}

/// <summary>Reference and temperature corrections of a study's D values.</summary>
public static class Calibration
{
    /// <summary>Stokes–Einstein D (10⁻⁹ m²/s) of a sphere of radius <paramref name="radiusAngstrom"/> (Å)
    /// at <paramref name="temperatureK"/> in a medium of viscosity <paramref name="viscosityPas"/> (Pa·s).</summary>
    public static double ExpectedDiffusion(double radiusAngstrom, double temperatureK, double viscosityPas)
    {
        if (!(radiusAngstrom > 0) || !(temperatureK > 0) || !(viscosityPas > 0))
            throw new ArgumentOutOfRangeException(nameof(radiusAngstrom), "Radio, temperatura y viscosidad deben ser positivos.");
        return 1.380649e-23 * temperatureK / (6 * Math.PI * viscosityPas * radiusAngstrom * 1e-10) * 1e9;
    }

    public static CalibrationResult Apply(PrimeStudy study, CalibrationSettings settings) => Apply(study, settings, CancellationToken.None);

    /// <summary>
    /// Fits every enabled reference region (when internal references are used): the reference
    /// factor is the mean of expected/measured D. With temperature correction the Stokes–Einstein
    /// factor T_out·η_acq/(T_acq·η_out) moves D to the target temperature.
    /// </summary>
    public static CalibrationResult Apply(PrimeStudy study, CalibrationSettings settings, CancellationToken ct)
    {
        var references = new List<CalibrationReference>();
        if (settings.UseInternalReferences)
            foreach (var r in settings.References.Where(r => r.Enabled))
            {
                ct.ThrowIfCancellationRequested();
                if (!(r.ExpectedDAtAcquisition > 0)) throw new InvalidOperationException($"El patrón {r.Name} no tiene un D esperado positivo.");
                var y = Signals.Extract(study, r.Extraction?.CenterPpm ?? r.Ppm, r.Extraction?.HalfWidthPpm ?? r.HalfWidthPpm);
                var fit = NativeScience.Fit(study.BSi.Select(b => b * 1e-9).ToArray(), y, true);
                if (!double.IsFinite(fit.Decay) || fit.Decay <= 0) throw new InvalidOperationException($"El patrón {r.Name} no muestra una atenuación medible.");
                references.Add(new CalibrationReference(r.Name, r.Ppm, r.HalfWidthPpm, r.ExpectedDAtAcquisition, fit.Decay, fit.DecaySE) { CatalogueId = r.CatalogueId, R2 = fit.R2 });
            }
        if (settings.UseInternalReferences && references.Count == 0)
            throw new InvalidOperationException("Se pidieron patrones internos, pero ninguno está activo.");
        double referenceFactor = references.Count == 0 ? 1 : references.Average(r => r.ExpectedD / r.MeasuredD);
        // A confirmed transfer supplies the factor measured on another acquisition, after Core checks
        // that it still fits this study's raw inputs, encoding and calibration.
        if (settings.ReferenceFactorTransfer is { } transfer)
        {
            if (references.Count != 0) throw new InvalidOperationException("Un factor transferido no se combina con patrones locales.");
            referenceFactor = ReferenceFactorTransfer.Resolve(transfer, PrimeReferenceFactorTransfers.CaptureContext(study, ct), ct).Factor;
        }
        double temperatureFactor = 1, outputT = study.TemperatureK; double? outputEta = settings.ViscosityAtAcquisitionPas > 0 ? settings.ViscosityAtAcquisitionPas : null;
        if (settings.CorrectTemperature && settings.TemperatureLaw == "empirical-T-ratio")
        {
            if (!(settings.TargetTemperatureK > 0)) throw new InvalidOperationException("La temperatura de salida debe ser positiva.");
            temperatureFactor = settings.TargetTemperatureK / study.TemperatureK;
            outputT = settings.TargetTemperatureK; outputEta = settings.ViscosityAtTargetPas > 0 ? settings.ViscosityAtTargetPas : null;
        }
        else if (settings.CorrectTemperature)
        {
            if (!(settings.ViscosityAtAcquisitionPas > 0 && settings.ViscosityAtTargetPas > 0 && settings.TargetTemperatureK > 0))
                throw new InvalidOperationException("La corrección de temperatura necesita viscosidades y temperatura de salida positivas.");
            temperatureFactor = settings.TargetTemperatureK / study.TemperatureK * settings.ViscosityAtAcquisitionPas / settings.ViscosityAtTargetPas;
            outputT = settings.TargetTemperatureK; outputEta = settings.ViscosityAtTargetPas;
        }
        return new CalibrationResult
        {
            References = references.ToArray(), ReferenceFactor = referenceFactor, TemperatureFactor = temperatureFactor,
            AcquisitionTemperatureK = study.TemperatureK, OutputTemperatureK = outputT, OutputViscosityPas = outputEta,
            ReferenceStatus = settings.ReferenceFactorTransfer is not null ? "factor transferido" : references.Count == 0 ? "sin patrón" : $"{references.Count} patrón(es)",
            TemperatureStatus = !settings.CorrectTemperature ? "sin corrección de temperatura"
                : settings.TemperatureLaw == "empirical-T-ratio" ? $"T {study.TemperatureK:G6} → {outputT:G6} K (cociente de T)"
                : $"T {study.TemperatureK:G6} → {outputT:G6} K (Stokes–Einstein con viscosidad)",
            ReferenceFactorTransfer = settings.ReferenceFactorTransfer
        };
    }
}
