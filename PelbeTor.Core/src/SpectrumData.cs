/*
 * Holds the metadata read for a numbered experiment and the ppm and intensity arrays of one
 * spectrum, with a one-line display summary and ppm bounds.
 */
namespace PelbeTor.Core;

public sealed class NumericExperimentInfo
{
    public int Number { get; init; }
    public bool HasProcessedSpectrum { get; init; }
    public string Directory { get; init; } = string.Empty;
    public string PulseProgram { get; init; } = string.Empty;
    public string ProbeHeader { get; init; } = string.Empty;
    public double? TemperatureK { get; init; }
    public string Title { get; init; } = string.Empty;
    public double? GradientPercent { get; init; }
    public string GradientShape { get; init; } = string.Empty;
    public string ObservedNucleus { get; init; } = string.Empty;
    public string Solvent { get; init; } = string.Empty;
    public double? ReceiverGain { get; init; }
    public double? ScanCount { get; init; }
    public bool RegisteredDiffusion { get; init; }
    public double BigDeltaSeconds { get; init; }
    public double PulseMicroseconds { get; init; }
    public double RecoverySeconds { get; init; }
    /// <summary>
    /// Example: Number 12, GradientPercent 47.5, BigDeltaSeconds 0.05 and no temperature give "Exp.
    /// 12 · G=47.5 % · d20=50 ms · T=— K".
    /// </summary>
    public string Display => $"Exp. {Number} · G={Format(GradientPercent)} % · d20={BigDeltaSeconds * 1000:0.###} ms · T={Format(TemperatureK)} K";
    /// <summary>
    /// Missing values print as a dash; others keep up to three decimals, with trailing zeros
    /// dropped.
    /// </summary>
    private static string Format(double? value) => value is null ? "—" : value.Value.ToString("0.###");
}

public sealed class SpectrumData
{
    public int ExperimentNumber { get; init; }
    public double[] Ppm { get; init; } = [];
    public double[] Intensity { get; init; } = [];
    public string SourcePath { get; init; } = string.Empty;
    public double ProcessedIntensityScale { get; init; } = 1.0;

    /// <summary>
    /// An empty Ppm array yields 0 for both bounds, since Min and Max would throw on an empty
    /// sequence.
    /// </summary>
    public double MinimumPpm => Ppm.Length == 0 ? 0 : Ppm.Min();
    public double MaximumPpm => Ppm.Length == 0 ? 0 : Ppm.Max();
}
