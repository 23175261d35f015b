/*
 * Designs a sampled encoding waveform whose numerical moments reproduce a requested b and a, and
 * writes a fresh pilot folder of files marked as design only. Export lays out a 12×8 grid of b and
 * a values as a design JSON and a measured-grid template. It then calls Design once for one fixed
 * waveform, writes that waveform's samples and numerical checks, and copies an embedded README
 * last.
 */
using System.Globalization;
using System.Text.Json;
using MathNet.Numerics;

namespace PelbeTor.Core;

public static class FlowPilot
{
    public static Waveform Design(double b, double a, double duration = 0.15, int points = 2049)
    {
        // beta² equals 1.5·a²/T, so this bound keeps alpha real; with a=10000 and T=0.15, b must
        // be at least 1e9, and NaN or infinite inputs are rejected.
        if (!double.IsFinite(b) || !double.IsFinite(a) || !double.IsFinite(duration) ||
            duration <= 0d || b < 1.5 * a * a / duration || points is < 129 or > 16385)
            throw new ArgumentException("Require b >= 3a²/(2T), finite positive T and bounded sampling.");
        double beta = -a * Math.Sqrt(3d / (2d * duration)), alpha = Math.Sqrt(Math.Max(0d, b - beta * beta));
        double dt = duration / (points - 1), gamma = 2.675_221_870_8e8;
        double[] t = [.. Enumerable.Range(0, points).Select(i => i * dt)];
        // Both shapes vanish at 0 and T and have unit energy over [0,T], and only the sin² term
        // has net area, so ∫q² ≈ alpha²+beta² = b and −∫q = −beta·sqrt(2T/3) = a.
        double[] q = [.. t.Select(s => alpha * Math.Sqrt(32d / (5 * duration)) * Math.Pow(Math.Sin(Math.PI * s / duration), 2) * Math.Sin(2 * Math.PI * s / duration) +
            beta * Math.Sqrt(8d / (3 * duration)) * Math.Pow(Math.Sin(Math.PI * s / duration), 2))];
        // Central differences inside and one-sided differences at both ends; dividing by gamma
        // gives the T/m units the CSV header names.
        double[] g = [.. Enumerable.Range(0, points).Select(i =>
            i == 0 ? (q[1] - q[0]) / dt / gamma :
            i == points - 1 ? (q[^1] - q[^2]) / dt / gamma : (q[i + 1] - q[i - 1]) / (2 * dt * gamma))];
        // Trapezoid sums only approximate b and a, and they come closer as points grows.
        double zb = Enumerable.Range(1, points - 1).Sum(i => (q[i] * q[i] + q[i - 1] * q[i - 1]) * dt / 2);
        double za = -Enumerable.Range(1, points - 1).Sum(i => (q[i] + q[i - 1]) * dt / 2);
        return new(t, q, g, zb, za, g.Max(Math.Abs), Enumerable.Range(1, points - 1).Max(i => Math.Abs(g[i] - g[i - 1]) / dt));
    }

    public static async Task<String> Export(String root, CancellationToken ct = default)
    {
        // The UTC time plus a GUID keeps each call's folder distinct, even for calls within the
        // same second.
        String path = Path.Combine(root, "FlowPilot", DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        // b is later scaled by 1e10 and a by 10000; a holds 0 twice, so each b gets two a=0 cells
        // among the 96.
        double[] b = [.2, .3, .45, .6, .8, 1, 1.2, 1.4, 1.6, 1.85, 2.1, 2.4], a = [0, 0, -.4, .4, -.8, .8, -1.2, 1.2];
        var cells = b.SelectMany((bv, i) => a.Select((av, j) => new
        {
            Cell = $"b{i + 1}_a{j + 1}",
            BSecondsPerM2 = bv * 1e10,
            FirstMomentSecondsPerM = av * 10000,
            WaveformDurationSeconds = .15,
        })).ToArray();
        await File.WriteAllTextAsync(Path.Combine(path, "acquisition_design_NOT_A_PULSE_PROGRAM.json"),
            JsonSerializer.Serialize(new
            {
                State = "design_only_not_measured",
                Measured = false,
                Executable = false,
                Cells = cells,
                RequiresInstrumentReview = true,
                Ordering = "Interleave and counterbalance after instrument review; this list is not acquisition order.",
                Source = "Investigacion_KK2_50.pdf; prospective design, not reproduced raw-data results",
            }, JsonDefaults.Options), ct);
        var input = new FlowGridInput("TEMPLATE_NOT_MEASURED", "signal", "preparation", "", false, "", false, false, "", false,
            cells.Select((p, i) => new FlowGridPoint(p.Cell, p.BSecondsPerM2, p.FirstMomentSecondsPerM, 0, 0, .01, i,
                "waveform-review-required", "block-review-required")).ToArray(),
            .01, 1, 96, .15, 3);
        await File.WriteAllTextAsync(Path.Combine(path, "measured_grid_TEMPLATE.json"), JsonSerializer.Serialize(input, JsonDefaults.Options), ct);
        // These values pass the bound at T=0.15: beta² = 1e9, so alpha = sqrt(9e9) ≈ 94868.
        var wf = Design(1e10, 10000);
        String csv = "seconds,q_rad_per_m,gradient_T_per_m\n" + String.Join("\n", wf.Seconds.Select((s, i) =>
            String.Join(",", new[] { s, wf.Q[i], wf.GradientTeslaPerM[i] }.Select(v => v.ToString("G17", CultureInfo.InvariantCulture)))));
        await File.WriteAllTextAsync(Path.Combine(path, "mathematical_waveform_NOT_FOR_INSTRUMENT.csv"), csv, ct);
        await File.WriteAllTextAsync(Path.Combine(path, "waveform_checks.json"),
            JsonSerializer.Serialize(new
            {
                wf.NumericalB,
                wf.NumericalA,
                wf.MaximumGradient,
                wf.MaximumSlew,
                InstrumentValidated = false,
                HardwareLimitsVerified = false,
            }, JsonDefaults.Options), ct);
        var asm = typeof(FlowPilot).Assembly;
        // A missing resource throws only after the other files are already written in the folder.
        using var stream = asm.GetManifestResourceStream("FlowPilotProtocol.md") ?? throw new InvalidOperationException("Missing embedded pilot protocol.");
        using var reader = new StreamReader(stream);
        await File.WriteAllTextAsync(Path.Combine(path, "README.md"), await reader.ReadToEndAsync(ct), ct);
        return path;
    }
    public sealed record Waveform(double[] Seconds, double[] Q, double[] GradientTeslaPerM,
        double NumericalB, double NumericalA, double MaximumGradient, double MaximumSlew);
}
