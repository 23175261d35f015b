/*
 * Builds Prime studies in one of two ways. Demo synthesises stimulated-echo spectra from known D
 * values. Bruker reads each listed experiment's processed spectrum and checks that the ramp shares
 * one ppm axis. It then averages the points into columns and records one acquisition row per
 * experiment. Both paths finish with Seal on the assembled study.
 */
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
        // Units are SI: gamma is the ¹H gyromagnetic ratio in rad·s⁻¹·T⁻¹, delta and bigDelta are
        // in seconds, and gMax is in T/m.
        const int points = 2048, steps = 16; const double delta = 0.002, bigDelta = 0.100, gMax = 0.5, gamma = 267.522187e6;
        // The axis is descending from 10 to −0.5 ppm, so the step is 10.5/2047 ≈ 0.00513 ppm.
        var ppm = Enumerable.Range(0, points).Select(i => 10.0 - 10.5 * i / (points - 1)).ToArray();
        (double Ppm, double Width, double Amplitude, double D)[] signals = [(7.15, 0.004, 100, 0.55), (4.4182, 0.003, 60, 0.75), (1.30, 0.006, 140, 0.40), (0.08, 0.003, 80, 1.90)];
        // The fixed seed makes the noise identical on every run.
        var random = new Random(1729);
        // Gradient percentages run from 5 to 95 in 15 equal steps of 6 %.
        var percent = Enumerable.Range(0, steps).Select(i => 5 + 90.0 * i / (steps - 1)).ToArray();
        // Worked example at 5 %: g = 0.025 T/m and γgδ ≈ 13376, so b ≈ 1.789e8 × 0.09933 ≈ 1.78e7
        // s/m². At 95 % the gradient factor is 19 times larger, so b ≈ 6.4e9 s/m².
        var b = percent.Select(p => Math.Pow(gamma * gMax * p / 100 * delta, 2) * (bigDelta - delta / 3)).ToArray();
        // Each point sums Lorentzians attenuated by exp(−b·D·1e-9), since D is in 10⁻⁹ m²/s, and
        // adds noise within ±0.025. For D = 0.55 the attenuation ranges from about 0.99 at the
        // first step to about 0.03 at the last.
        var spectra = b.Select(bi => ppm.Select(x => signals.Sum(s => s.Amplitude * Math.Exp(-bi * s.D * 1e-9) / (1 + Math.Pow((x - s.Ppm) / s.Width, 2)))
            + 0.05 * (random.NextDouble() - 0.5)).ToArray()).ToArray();
        // LittleDelta is stored in ms, so 0.002 s becomes 2.
        return new PrimeStudy
        {
            Name = "Demostración sintética", Synthetic = true, Kind = AcquisitionKind.Conventional, Ppm = ppm, Spectra = spectra, BSi = b,
            TemperatureK = 298.15, LittleDelta = delta * 1000, SpectralBinPoints = 1,
            EncodingEvidence = "synthetic: b = (γ·g·δ)²·(Δ − δ/3), δ 2 ms, Δ 100 ms, gmax 0.5 T/m",
            Rows = percent.Select((p, i) => new AcquisitionRow { Experiment = 10 + i, TemperatureK = 298.15, Nucleus = "1H", Solvent = "CDCl3", Title = "Demostración sintética", Sequence = "ledbpgp2s", GradientPercent = p }).ToArray()
        }.Seal();
    }
}

public static partial class PrimeImport
{
    /// <summary>
    /// A Prime study from the processed 1D spectra (pdata/N/1r) of the listed Bruker experiments,
    /// binned by <paramref name="binPoints"/> on their common ppm axis, with one acquisition row per
    /// experiment. The b values are left empty: they come from a reviewed encoding
    /// (<see cref="EncodingManifest"/>), never from an assumed gradient strength.
    /// </summary>
    public static PrimeStudy Bruker(string root, string experiments, int processNumber, int binPoints, IProgress<string>? progress, CancellationToken ct)
    {
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException($"No existe la carpeta: {root}");
        if (processNumber < 1) throw new ArgumentException("El número de procesado debe ser positivo.");
        if (binPoints is < 1 or > 64) throw new ArgumentException("Agrupe entre 1 y 64 puntos por columna.");
        var numbers = ExperimentExpression.Parse(experiments);
        // Fewer than three experiments are rejected before any file is read.
        if (numbers.Length < 3) throw new InvalidOperationException("Se necesitan al menos tres experimentos de difusión.");
        var service = new BrukerSpectrumService();
        var infos = service.Discover(root, processNumber).ToDictionary(i => i.Number);
        var rows = new List<AcquisitionRow>(); var spectra = new List<SpectrumData>();
        foreach (var n in numbers)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report($"Leyendo experimento {n}…");
            // An unreadable experiment aborts the whole import; it is not skipped.
            if (!infos.TryGetValue(n, out var info)) throw new FileNotFoundException($"El experimento {n} no es una adquisición Bruker legible.", Path.Combine(root, n.ToString(CultureInfo.InvariantCulture)));
            // Every row needs a temperature because the study temperature is their average.
            if (info.TemperatureK is not double temperature) throw new InvalidDataException($"El experimento {n} no registra temperatura (TE).");
            spectra.Add(service.Load(root, n, processNumber));
            // A missing gradient percentage becomes NaN rather than a guessed value.
            rows.Add(new AcquisitionRow { Experiment = n, TemperatureK = temperature, Nucleus = info.ObservedNucleus, Solvent = info.Solvent, Title = info.Title, Sequence = info.PulseProgram, GradientPercent = info.GradientPercent ?? double.NaN });
        }
        var axis = spectra[0].Ppm;
        // The axis must yield at least two full columns, for example 8 points when binPoints is 4.
        if (axis.Length < 2 * binPoints) throw new InvalidDataException("El espectro tiene menos puntos que dos columnas.");
        double step = Math.Abs(axis[1] - axis[0]);
        // Every spectrum must match the first one's length, and its end points must lie within
        // half a point step of the first spectrum's end points.
        if (spectra.Any(s => s.Ppm.Length != axis.Length || Math.Abs(s.Ppm[0] - axis[0]) > step / 2 || Math.Abs(s.Ppm[^1] - axis[^1]) > step / 2))
            throw new InvalidDataException("Los espectros de la rampa no comparten el mismo eje ppm; revise el procesado.");
        // Chunk leaves a shorter last group when the length does not divide evenly. For example,
        // 32768 points with binPoints 3 give 10922 groups of 3 and one group of 2.
        var groups = Enumerable.Range(0, axis.Length).Chunk(binPoints).ToArray();
        var acqus = Path.Combine(root, numbers[0].ToString(CultureInfo.InvariantCulture), "acqus");
        // The pulse array is read only from the first experiment's acqus.
        var pulses = BrukerJcampReader.Read(acqus).GetDoubleArray("P");
        // Each column averages its ppm values and its intensities times ProcessedIntensityScale.
        // LittleDelta is P[30] divided by 1000, converting the Bruker pulse length from µs to ms,
        // and it is 0 when P[30] is absent.
        return new PrimeStudy
        {
            Name = $"{Path.GetFileName(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))} · {experiments}",
            Root = Path.GetFullPath(root), SourceProcessNumber = processNumber, Kind = AcquisitionKind.Conventional, Synthetic = false,
            Ppm = groups.Select(g => g.Average(i => axis[i])).ToArray(),
            Spectra = spectra.Select(s => groups.Select(g => g.Average(i => s.Intensity[i] * s.ProcessedIntensityScale)).ToArray()).ToArray(),
            BSi = [], Rows = rows.ToArray(), TemperatureK = rows.Average(r => r.TemperatureK),
            LittleDelta = pulses.Length > 30 && double.IsFinite(pulses[30]) ? pulses[30] / 1000 : 0, SpectralBinPoints = binPoints,
            EncodingEvidence = "", AcquisitionFingerprint = PrimeStudy.OriginalsHash(root, numbers, processNumber),
            Inputs = PrimeStudy.OriginalInputs(root, numbers, processNumber)
        }.Seal();
    }
}
