using System.Globalization;

namespace PelbeTor.Core;

/// <summary>
/// Convection review of a Prime study through Core's flow diagnostics: the selected signal is
/// followed across every complete ramp of the same data folder (different Δ), read from the
/// original files and compared against diffusion-only and flow models.
/// </summary>
public static class PrimeConvection
{
    public static FlowInput Prepare(PrimeStudy study, double ppm, double halfWidthPpm)
    {
        if (study.Synthetic || string.IsNullOrWhiteSpace(study.Root) || !Directory.Exists(study.Root))
            throw new InvalidOperationException("La convección se revisa sobre los originales Bruker; este estudio no los tiene.");
        if (!(halfWidthPpm > 0)) throw new InvalidOperationException("La semianchura debe ser positiva.");
        var ramps = PrimeBatch.Discover(study.Root, study.SourceProcessNumber);
        if (ramps.Select(r => Math.Round(r.DeltaMs, 6)).Distinct().Count() < 2)
            throw new InvalidOperationException("La convección necesita rampas completas con al menos dos Δ distintos en la misma carpeta.");
        var label = "δ " + ppm.ToString("0.####", CultureInfo.InvariantCulture) + " ppm";
        var samples = ramps.Select(r =>
        {
            var sample = new SampleConfiguration { DataRoot = r.Root, ExperimentExpression = r.Experiments, ProcessNumber = r.ProcessNumber, PreviewExperiment = ExperimentExpression.Parse(r.Experiments)[0], D20Milliseconds = r.DeltaMs };
            sample.Peaks.Add(new PeakSelection { Label = label, Ppm = ppm, Enabled = true });
            return sample;
        }).ToArray();
        return new FlowInput(study.Root, DistributionAnalysis.Defaults(), samples, halfWidthPpm);
    }

    public static FlowAudit Analyze(FlowInput input, IProgress<string>? progress, CancellationToken ct) =>
        ConvectionDataService.Analyze(ConvectionDataService.Read(input, progress, ct), true, progress, ct);

    public static string Explain(FlowDiagnosis diagnosis) => Explain(diagnosis, false);

    /// <summary>Plain text of one signal's diagnosis; <paramref name="final"/> marks the signal whose
    /// conditional correction is the active result.</summary>
    public static string Explain(FlowDiagnosis diagnosis, bool final)
    {
        var text = $"{diagnosis.Input.Label}{(diagnosis.Input.IsReference ? " (referencia)" : "")}: movimiento {diagnosis.MotionState} · D {diagnosis.DState} · distribución {diagnosis.DistributionState} · modelo preferido {diagnosis.PreferredModel}";
        if (diagnosis.Reasons.Length > 0) text += "\n" + string.Join("\n", diagnosis.Reasons.Select(r => "· " + r));
        if (final) text += "\nResultado final condicional activo para esta señal.";
        return text;
    }
}

/// <summary>
/// Peak fits and region distributions with the automatic convection assessment of the same
/// signal attached (Core's <see cref="AutomaticConvectionAssessmentService"/> on the study's
/// original ramps). Studies without original ramps get their result without an assessment.
/// </summary>
public static class PrimeAutomaticConvection
{
    public static PeakResult CalculatePeak(PrimeStudy study, double ppm, double halfWidth, CalibrationSettings calibration, IProgress<string>? progress, CancellationToken ct)
    {
        var peak = Signals.Fit(study, ppm, halfWidth, calibration);
        return peak with { ConvectionAssessment = Assess(study, ppm, halfWidth, progress, ct) };
    }

    public static RegionDistribution CalculateDistribution(PrimeStudy study, double ppm, double halfWidth, AnalysisSettings settings, CalibrationSettings calibration,
        MassSettings mass, IProgress<string>? progress, CancellationToken ct)
    {
        var distribution = DistributionAnalysis.Calculate(study, ppm, halfWidth, settings, calibration, mass);
        ct.ThrowIfCancellationRequested();
        distribution.ConvectionAssessment = Assess(study, ppm, halfWidth, progress, ct);
        return distribution;
    }

    static AutomaticConvectionAssessment? Assess(PrimeStudy study, double ppm, double halfWidth, IProgress<string>? progress, CancellationToken ct)
    {
        if (study.Synthetic || string.IsNullOrWhiteSpace(study.Root) || !Directory.Exists(study.Root)) return null;
        FlowInput input;
        try { input = PrimeConvection.Prepare(study, ppm, halfWidth); }
        catch (InvalidOperationException) { return null; }
        progress?.Report("Evaluando convección con las rampas originales…");
        return AutomaticConvectionAssessmentService.Analyze(input, progress, ct);
    }
}

/// <summary>
/// The conditional, flow-corrected result of one signal: the mean D of the distribution that
/// Core's convection inversion exported to its revision folder (weighted by the exported total
/// distribution on its final D axis). It stays conditional on the reviewed flow model.
/// </summary>
public sealed record ConditionalDiffusionResult(string StudyFingerprint, string Signal, string Model, double MeanD, string Directory)
{
    public static ConditionalDiffusionResult FromRevision(PrimeStudy study, FlowAudit flow, FlowInversionRequest request, string directory)
    {
        if (!flow.Diagnoses.Any(d => d.Input.Label == request.Signal))
            throw new InvalidOperationException("La revisión de convección no contiene la señal " + request.Signal + ".");
        var table = ResultLoader.LoadExact(directory).Distributions;
        double weighted = 0, total = 0;
        foreach (var row in table.Rows)
        {
            if (!row.TryGetValue("ObservedDiffusion_1e9m2s", out var d) || !row.TryGetValue("TotalDistribution", out var w)) continue;
            double axis = double.Parse(d, CultureInfo.InvariantCulture), weight = double.Parse(w, CultureInfo.InvariantCulture);
            if (!double.IsFinite(axis) || !double.IsFinite(weight)) continue;
            weighted += weight * axis; total += weight;
        }
        if (!(total > 0)) throw new InvalidDataException("La revisión de convección no exporta una distribución con peso positivo: " + directory);
        return new ConditionalDiffusionResult(study.Fingerprint, request.Signal, request.Model, weighted / total, directory);
    }
}

/// <summary>A receiver-noise inspection of one experiment: the tail of its unapodized FID, the
/// file it was read from and what the tail checks found. It does not approve a correction.</summary>
public sealed record ReceiverNoiseAudit(int Experiment, double StartFraction, double Sigma, bool Verified, string Review, ReferenceInputHash Fid, DateTimeOffset CreatedUtc);

public static class ReceiverNoiseDiagnostics
{
    /// <summary>Reads experiment <paramref name="experiment"/>'s FID under <paramref name="root"/> and
    /// estimates the receiver noise from its tail, starting at <paramref name="startFraction"/> of its length.</summary>
    public static ReceiverNoiseAudit Compute(string root, int experiment, double startFraction)
    {
        var folder = Path.Combine(root, experiment.ToString(CultureInfo.InvariantCulture));
        var file = Path.GetFullPath(Path.Combine(folder, "fid"));
        var sha = File.Exists(file) ? TraceabilityService.ComputeFileSha256(file) : throw new FileNotFoundException("El experimento no tiene FID.", file);
        var fid = FlowNoiseInspection.ReadReceiverFid(folder);
        var (sigma, verified, review) = FlowNoise.Estimate(fid, startFraction, 1);
        if (TraceabilityService.ComputeFileSha256(file) != sha) throw new IOException("El FID cambió durante la lectura: " + file);
        return new ReceiverNoiseAudit(experiment, startFraction, sigma, verified, review, new ReferenceInputHash(file, sha), DateTimeOffset.UtcNow);
    }
}
