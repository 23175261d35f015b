/*
 * Works out a probe name and a native diffusion coefficient from analysis settings and experiment
 * metadata, and declares the records that hold separation results. A custom calibration is used
 * when set. Otherwise a built-in probe is taken from settings or matched from the experiment's
 * probe header, and its reference values come from the catalogue, or from an embedded JSON
 * resource for TBO. The reference diffusion is then scaled by the ratio of reference to
 * experimental timing and divided by the reference slope.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public static class NativeCalibration
{
    public static (string ProbeName, double NativeCoefficient) Resolve(
        AnalysisSettings settings,
        NumericExperimentInfo experiment
    )
    {
        // A custom calibration skips probe detection, the catalogue lookup and the TBO checks
        // entirely.
        if (settings.CustomCalibration is { } custom)
            return (custom.ProbeName, custom.Coefficient(experiment));

        var probe = settings.ProbeType.ToUpperInvariant();
        if (probe == "AUTO")
        {
            var header = experiment.ProbeHeader.ToUpperInvariant();
            // Checks run in order, so "TBO" wins first, "TBI" plus "LF" gives TBI_LF, and BBFO or
            // BBO both map to BBFO; e.g. header "tbi lf" becomes TBI_LF.
            probe = header.Contains("TBO") ? "TBO" : header.Contains("TBI") ? header.Contains("LF") ? "TBI_LF" : "TBI" :
                header.Contains("BBFO") || header.Contains("BBO") ? "BBFO" : "unknown";
        }

        // SingleOrDefault also throws if two entries share the name.
        var catalogue = ProbeCalibrationCatalogue.Create().SingleOrDefault((item) => item.ProbeName == probe)
            ?? throw new InvalidOperationException("Unknown built-in probe: " + probe);
        var reference = catalogue.ReferenceDiffusion;
        var referenceSlope = catalogue.ReferenceSlope;
        var referenceSmallDeltaMilliseconds = catalogue.ReferenceSmallDeltaMs;
        var referenceBigDeltaMilliseconds = catalogue.ReferenceBigDeltaMs;
        var referenceRecoveryMilliseconds = catalogue.ReferenceRecoveryMs;
        // Experimental timing uses 1 ms recovery unless the probe is TBO.
        var recoveryMilliseconds = 1.0;
        if (probe == "TBO")
        {
            if (experiment.PulseProgram != "stebpgp1s1d" || experiment.GradientShape != "SMSQ10.100" || experiment.ObservedNucleus != "1H")
                throw new InvalidOperationException("Protected TBO calibration requires stebpgp1s1d / SMSQ10.100 / 1H.");
            using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("TboCalibration.json")!;
            using var document = JsonDocument.Parse(resource);
            var root = document.RootElement;
            reference = root.GetProperty("Dref_1e9").GetDouble();
            referenceSlope = root.GetProperty("slope_abs").GetDouble();
            referenceSmallDeltaMilliseconds = root.GetProperty("delta_ms").GetDouble();
            referenceBigDeltaMilliseconds = root.GetProperty("Delta_ms").GetDouble();
            referenceRecoveryMilliseconds = root.GetProperty("recovery_ms").GetDouble();
            recoveryMilliseconds = experiment.RecoverySeconds * 1000.0;
        }
        var catalogueTiming = CalibrationProfile.Timing(referenceBigDeltaMilliseconds, referenceSmallDeltaMilliseconds, referenceRecoveryMilliseconds, catalogue.ReferenceShapeSquared,
            catalogue.ReferenceDeltaFactor, catalogue.ReferenceRecoveryFactor);
        // Small delta in ms is twice the pulse length; e.g. 1500 µs gives 3 ms.
        var experimentTiming = CalibrationProfile.Timing(experiment.BigDeltaSeconds * 1000.0, experiment.PulseMicroseconds * 2.0 / 1000.0, recoveryMilliseconds, shapeSquared: 0.81,
            deltaFactor: 0.32525, recoveryFactor: 0.5);
        // Rejects zero, negative, NaN or infinite timing before it becomes a divisor.
        if (experimentTiming <= 0 || !double.IsFinite(experimentTiming))
            throw new InvalidOperationException("Invalid experimental diffusion timing.");
        // E.g. timings 100 and 50, reference 2, slope 0.5 give 100/50*2/0.5 = 8.
        var nativeCoefficient = catalogueTiming / experimentTiming * reference / referenceSlope;
        return (probe, nativeCoefficient);
    }
}

public sealed record NativeComponent(
    double[] Assigned,
    double[] Gaussian,
    bool Boundary,
    bool Eligible,
    int Lower,
    int Upper,
    double Center,
    double Width
);
public sealed record NativeSeparation(
    NativeComponent[] Components,
    int Detected,
    int Unresolved,
    double Error
)
{
    /// <summary>
    /// Protocol is left out of serialized JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Protocol { get; init; }
}
