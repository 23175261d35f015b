/*
 * Builds an attenuation slope at a chosen shift from a ramp of spectra and turns it into a
 * reference measurement. MeasureSlope tracks a local maximum in each spectrum and normalizes to
 * the lowest-gradient point, then hands off to Refit. Refit runs ScientificEngine.Fit and demands
 * a negative slope, and it can be rerun on edited points. Calibrate checks the slope belongs to
 * the ramp and passes its points to ProbeReferenceCalibration.Evaluate. AttachSeriesEvidence
 * bundles extra ramps within fixed size limits.
 */
namespace PelbeTor.Core.Analysis;

using System.Text.Json;

public sealed record ProbeStudioSlope
{
    public string RampId { get; init; } = "";
    public double RequestedPpm { get; init; }
    public double WindowPpm { get; init; }
    public double NormalizationIntensity { get; init; }
    public ProbeReferencePoint[] Points { get; init; } = [];
    public PeakTrackingResult[] Tracking { get; init; } = [];
    public FitResult Fit { get; init; } = new();
}

public static class ProbeStudio
{
    /// <summary>
    /// Adds every already-parsed ramp as a reviewable study-slope row. It does
    /// not choose a winner and rejects truncating a study that would otherwise
    /// cross the research-preview point or storage budget.
    /// </summary>
    public static ProbeReferenceMeasurement AttachSeriesEvidence(ProbeReferenceMeasurement selected, IReadOnlyList<ProbeRampFitEvidence> otherRamps)
    {
        // Allows at most 32 extra ramps, none may reuse the selected acquisition key, and ramp ids
        // may not repeat under ordinal comparison. Any breach throws instead of dropping rows.
        if (otherRamps.Count > 32 ||
            otherRamps.Any(r => r.RampId == selected.AcquisitionKey) ||
            otherRamps.Select(r => r.RampId).Distinct(StringComparer.Ordinal).Count() != otherRamps.Count)
            throw new ArgumentException("El estudio requiere identidades de rampa distintas y un máximo de 32 filas adicionales; no se trunca automáticamente.");
        var candidate = selected with
        {
            SeriesEvidence = new ProbeSeriesEvidence
            {
                SelectedRampId = selected.AcquisitionKey,
                Ramps = otherRamps.ToArray()
            }
        };
        // Both limits apply to the finished candidate. Points count the selected ramp plus every
        // extra ramp. Bytes are its JSON form under ProbeProfiles.SerializerOptions, checked
        // against 192 × 1024 = 196608.
        if (selected.Points.Length + otherRamps.Sum(r => r.Points.Length) > 2000 ||
            JsonSerializer.SerializeToUtf8Bytes(candidate, ProbeProfiles.SerializerOptions).Length > 192 * 1024)
            throw new ArgumentException("El estudio supera 2000 puntos o 192 KiB. Exporta el estudio completo; no se guarda sólo una parte.");
        return candidate;
    }

    public static ProbeStudioSlope MeasureSlope(ProbeStudioInput input, double requestedPpm, double windowPpm)
    {
        if (!input.CanFit)
            throw new ArgumentException(input.Diagnostic.Length > 0
                ? input.Diagnostic
                : "Este bloque no identifica una rampa de atenuación.");
        // The window must lie in (0, 2] ppm, and NaN or infinity fails the IsFinite test.
        if (!double.IsFinite(windowPpm) || windowPpm <= 0 || windowPpm > 2)
            throw new ArgumentException("La ventana local debe ser positiva y no superior a 2 ppm.");

        var spectra = input.Spectra;
        // SpectrumIndices runs parallel to Spectra and is indexed by position below, so the
        // lengths must match.
        if (spectra.Length < 3 || input.SpectrumIndices.Length != spectra.Length)
            throw new ArgumentException("La rampa requiere al menos tres espectros y sus identidades.");

        var tracking = spectra.Select(s => LocalPeakTracker.FindMaximum(s, requestedPpm, windowPpm: windowPpm)).ToArray();
        // Each point's label joins spectrum index and name, so index 4 with name "b" gives "4:b".
        // Its intensity is the maximum tracked for that spectrum.
        var points = spectra.Select((s, i) => new ProbeReferencePoint(
                input.SpectrumIndices[i] + ":" + s.Name, s.GradientPercent, tracking[i].Intensity, s.Included)
            { Index = input.SpectrumIndices[i] }).ToArray();
        // Normalization uses the point with the smallest absolute gradient. For gradients 5, 2 and
        // -1 the -1 point wins, and a tie keeps the earliest spectrum because OrderBy is stable.
        var reference = points.OrderBy(p => Math.Abs(p.GradientPercent)).First();
        return Refit(new ProbeStudioSlope
        {
            RampId = input.RampId,
            RequestedPpm = requestedPpm,
            WindowPpm = windowPpm,
            Points = points,
            Tracking = tracking,
            NormalizationIntensity = reference.Intensity
        }, points);
    }

    public static ProbeStudioSlope Refit(ProbeStudioSlope slope, IReadOnlyList<ProbeReferencePoint> points)
    {
        if (points.Count is < 3 or > 2000) throw new ArgumentException("El ajuste requiere entre 3 y 2000 puntos de una rampa.");
        // Fit points are renumbered 0 to n-1 by position, so the fit never sees the spectrum
        // indices stored on the points.
        var fit = ScientificEngine.Fit(points.Select((p, i) => new DataPoint { Index = i, GradientPercent = p.GradientPercent, Intensity = p.Intensity, Included = p.Included }).ToArray(), slope.NormalizationIntensity);
        // A zero or positive slope means no attenuation and is rejected rather than returned.
        if (fit.Slope >= 0) throw new ArgumentException("La señal no se atenúa: la pendiente debe ser negativa.");
        // The supplied points replace the stored ones, so toggling Included and calling Refit
        // again updates points and fit together.
        return slope with { Points = points.ToArray(), Fit = fit };
    }

    public static ProbeReferenceMeasurement Calibrate(ProbeStudioInput input, ProbeStudioSlope slope, AnalysisSettings reviewedSettings, string identity, double diffusion1e9, string evidence, string solvent, string nucleus, double temperature, bool synthetic = false)
    {
        if (input.RampId != slope.RampId)
            throw new ArgumentException("La pendiente no corresponde a esta rampa.");
        if (string.IsNullOrWhiteSpace(identity) || string.IsNullOrWhiteSpace(solvent) || string.IsNullOrWhiteSpace(nucleus))
            throw new ArgumentException("Identifica especie de referencia, disolvente/composición y núcleo antes de calibrar.");
        // The measurement is keyed by ramp id and marked synthetic or experimental from the flag.
        // It takes a copy of the input metadata and reads the pulse program from PULPROG, empty
        // when absent. Evaluate then works from the slope's points and normalization intensity.
        return ProbeReferenceCalibration.Evaluate(new ProbeReferenceMeasurement
        {
            AcquisitionKey = input.RampId,
            ReferenceTraceId = "probe-studio:" + input.RampId,
            ReferenceName = identity,
            ReferencePpm = slope.RequestedPpm,
            ReferenceDiffusion1e9 = diffusion1e9,
            ReferenceDiffusionEvidence = evidence,
            Solvent = solvent,
            Nucleus = nucleus,
            TemperatureKelvin = temperature,
            SourceKind = synthetic ? "synthetic-software-qa" : "experimental",
            SourceMetadata = new Dictionary<string, string>(input.Metadata),
            PulseProgram = input.Metadata.GetValueOrDefault("PULPROG", "")
        }, slope.Points, reviewedSettings, slope.NormalizationIntensity);
    }
}
