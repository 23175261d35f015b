using System.Globalization;

namespace PelbeTor.Core;

/// <summary>Makes Prime studies: from Bruker experiments, or the synthetic demonstration.</summary>
public static partial class PrimeImport
{
    /// <summary>
    /// A synthetic conventional DOSY series: four Lorentzian signals of known D (7.15 ppm 0.55,
    /// 4.4182 ppm 0.75, 1.30 ppm 0.40 and 0.08 ppm 1.90 × 10⁻⁹ m²/s) over 16 gradient steps of a
    /// stimulated-echo experiment (δ 2 ms, Δ 100 ms, 5–95 % of 0.5 T/m) at 298.15 K, with a small
    /// deterministic noise. Marked synthetic: it corresponds to no real sample.
    /// </summary>
    public static PrimeStudy Demo()
    {
        const int points = 2048, steps = 16; const double delta = 0.002, bigDelta = 0.100, gMax = 0.5, gamma = 267.522187e6;
        var ppm = Enumerable.Range(0, points).Select(i => 10.0 - 10.5 * i / (points - 1)).ToArray();
        (double Ppm, double Width, double Amplitude, double D)[] signals = [(7.15, 0.004, 100, 0.55), (4.4182, 0.003, 60, 0.75), (1.30, 0.006, 140, 0.40), (0.08, 0.003, 80, 1.90)];
        var random = new Random(1729);
        var percent = Enumerable.Range(0, steps).Select(i => 5 + 90.0 * i / (steps - 1)).ToArray();
        var b = percent.Select(p => Math.Pow(gamma * gMax * p / 100 * delta, 2) * (bigDelta - delta / 3)).ToArray();
        var spectra = b.Select(bi => ppm.Select(x => signals.Sum(s => s.Amplitude * Math.Exp(-bi * s.D * 1e-9) / (1 + Math.Pow((x - s.Ppm) / s.Width, 2)))
            + 0.05 * (random.NextDouble() - 0.5)).ToArray()).ToArray();
        return new PrimeStudy
        {
            Name = "Demostración sintética", Synthetic = true, Kind = AcquisitionKind.Conventional, Ppm = ppm, Spectra = spectra, BSi = b,
            TemperatureK = 298.15, LittleDelta = delta * 1000, SpectralBinPoints = 1,
            EncodingEvidence = "synthetic: b = (γ·g·δ)²·(Δ − δ/3), δ 2 ms, Δ 100 ms, gmax 0.5 T/m",
            Rows = percent.Select((p, i) => new AcquisitionRow { Experiment = 10 + i, TemperatureK = 298.15, Nucleus = "1H", Solvent = "CDCl3", Title = "Demostración sintética", Sequence = "ledbpgp2s", GradientPercent = p }).ToArray()
        }.Seal();
    }
}
