/*
 * Re-measures a narrow chemical-shift window on a ramp's native rows, then reports and plots the
 * resulting log-intensity regressions. Inspect first checks that the attached raw import matches
 * the archived run and that the target member has a map. It then passes the raw ramp snapshot to
 * Analyze, which validates rows and axis, averages the window's cells per row, measures noise and
 * delegates selection to SpectralWindowLogNoise. Present combines Describe's text with an SVG
 * chart. PreviewScale and Scale separately turn archived Y-axis options into display bounds
 * through AcquiredSpectrumScale.Resolve.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PelbeTor.Continuum.Batch;
using PelbeTor.Continuum.Contracts;
using PelbeTor.Core;
using PelbeTor.Prime.App;

namespace PelbeTor.Continuum.Maps;

/// <summary>Re-measures the chosen uncompressed rows on the native rectangular grid, selects S/N, and recomputes D.</summary>
public static class SignedRegionDiagnostic
{
    /// <summary>Resolves the archived run's Y-axis policy, mode, and primary bounds against the acquired rows.</summary>
    /// <param name="axis">The common acquired ppm axis.</param>
    /// <param name="row">The common acquired intensities.</param>
    /// <param name="v">The archived per-source Y-axis policy and primary bounds.</param>
    /// <returns>The resolved low/high bounds, automatic-detail flag, and clipping report for the map's preview surface.</returns>
    public static YView PreviewScale(double[] axis, double[] row, MapViewOptions v)
    {
        // The single row is wrapped in a one-element array so the multi-row resolver also serves
        // the preview; its clipping lists go to HighPpm and LowPpm in that order.
        AcquiredScaleView view = Scale(axis, new[] { row }, v);
        return new YView(
            view.Bounds.Low,
            view.Bounds.High,
            view.AutomaticDetail,
            view.ClippedHighPpm,
            view.ClippedLowPpm);
    }

    /// <summary>Resolves the archived Y-axis policy, mode, and bounds for an arbitrary set of acquired rows.</summary>
    internal static AcquiredScaleView Scale(double[] axis, double[][] rows, MapViewOptions v)
    {
        double[] preciseAxis = axis;
        double[][] rawRows = rows;
        // These experiment numbers are axis positions 0 through axis.Length - 1, one per axis
        // point.
        int[] experiments = Enumerable.Range(0, axis.Length).ToArray();
        // The match is exact and case-sensitive, so any other string, including null or "Auto",
        // throws.
        AcquiredYMode mode = v.SpectrumScale switch
        {
            "auto" => AcquiredYMode.Auto,
            "full" => AcquiredYMode.Full,
            "manual" => AcquiredYMode.Manual,
            _ => throw new InvalidDataException("Y: auto / full / manual.")
        };
        // Unset manual bounds reach the resolver as NaN rather than as a default number.
        return AcquiredSpectrumScale.Resolve(
            preciseAxis,
            rawRows,
            experiments,
            mode,
            new AcquiredYBounds(
                v.SpectrumLow ?? double.NaN,
                v.SpectrumHigh ?? double.NaN));
    }

    /// <summary>Re-measures the chosen narrow window on natively sampled rows, selects S/N, and recomputes D without changing the map.</summary>
    public static LogFitResult Analyze(
        BrukerRamp r,
        double ppm,
        double half,
        double snr)
    {
        // The ramp is refused when it is not marked analyzable or when any diagnostic has severity
        // exactly "error".
        if (!r.CanAnalyze || r.Diagnostics.Any(d => d.Severity == "error"))
            throw new InvalidDataException("Codificación no validada / Encoding not validated.");
        // Half-width must lie in (0, 0.5] ppm, there must be at least one row, and there must be
        // one b-value per row.
        if (r.Rows.Length < 1
            || r.Rows.Length != r.BValues.Length
            || !double.IsFinite(ppm)
            || !double.IsFinite(half)
            || half <= 0
            || half > 0.5)
            throw new InvalidDataException("Región o rampa no disponible / Region or ramp unavailable.");
        double[] axis = r.Rows[0].Ppm;
        // The axis needs at least two finite points that strictly rise or strictly fall, since
        // equal neighbours fail both tests. Every row must carry the identical ppm values, finite
        // intensities of the same length, and a finite, non-negative b equal to the ramp's b-value
        // at the same index.
        if (axis.Length < 2
            || axis.Any(v => !double.IsFinite(v))
            || (!axis.Zip(axis.Skip(1), static (a, b) => a > b).All(static v => v)
                && !axis.Zip(axis.Skip(1), static (a, b) => a < b).All(static v => v))
            || r.Rows.Any(x =>
                !x.Ppm.SequenceEqual(axis)
                || x.Intensity.Length != axis.Length
                || x.Intensity.Any(v => !double.IsFinite(v)))
            || r.Rows.Where((x, i) =>
                x.BValue != r.BValues[i]
                || !double.IsFinite(x.BValue)
                || x.BValue < 0).Any())
            throw new InvalidDataException("Ejes/filas nativas incompatibles / Incompatible original rows or axes.");
        // Cells within half of the centre are kept, with both edges inclusive. For example, with a
        // 0.01 ppm step, ppm 3.00 and half 0.02 give cells near 2.98, 2.99, 3.00, 3.01 and 3.02,
        // subject to floating-point rounding at the edges.
        int[] bins = Enumerable.Range(0, axis.Length)
            .Where(i => Math.Abs(axis[i] - ppm) <= half)
            .ToArray();
        // Both window edges must fall inside the acquired axis range, so a window cannot be
        // silently truncated at the spectrum's end.
        if (ppm - half < axis.Min() || ppm + half > axis.Max())
            throw new InvalidDataException("Región fuera del soporte / Region outside acquired support.");
        // A window covering only one native cell is rejected.
        if (bins.Length < 2)
            throw new InvalidDataException("La región necesita dos celdas originales o más / The region needs at least two native cells.");
        double[][] native = r.Rows.Select(static x => x.Intensity).ToArray();
        // Each row becomes one signed value, the plain mean of its window cells, so negative
        // intensities survive into the selection.
        double[] nativeRow = native.Select(y => bins.Average(i => y[i])).ToArray();
        LogNoiseSelection noise = SpectralWindowLogNoise.Measure(
            axis,
            native,
            ppm,
            half,
            nativeRow,
            snr);
        // B-values, row means and experiment numbers are passed in row order and must stay aligned
        // for Select.
        return SpectralWindowLogNoise.Select(
            r.BValues,
            nativeRow,
            r.Rows.Select(x => x.ExperimentNumber).ToArray(),
            noise);
    }

    /// <summary>Inspects the archived integer-coefficient map against a fresh native-grid fit of the same window.</summary>
    public static Display Inspect(
        BatchWorkspaceService batch,
        MapRunRevision run,
        string target,
        string lang,
        double ppm,
        double half,
        double snr)
    {
        // Spanish is used only when lang is exactly "es"; any other value gives English.
        bool es = lang == "es";
        string T(string a, string b) => es ? a : b;
        var project = batch.Project;
        // The archived run stores no native noise, so the attached raw import must have the same
        // project id and import hash.
        if (!batch.HasRawImport
            || project.ProjectId != run.SourceBatchProjectId
            || project.ImportHash != run.SourceImportHash)
            throw new InvalidDataException(T(
                "Vuelva a adjuntar la misma copia Bruker. El mapa guardado no contiene el ruido espectral nativo.",
                "Reattach the same Bruker copy. The archived map does not contain native spectral noise."));
        // The target must match a result whose Map is non-null.
        if (!run.Results.Any(r => r.MemberId == target && r.Map is not null))
            throw new InvalidDataException(T(
                "Seleccione una rampa individual, no el promedio.",
                "Select an individual ramp, not the average."));
        return Present(Analyze(batch.GetRawRampSnapshot(target), ppm, half, snr), lang, ppm, half);
    }

    /// <summary>Renders the all-positive and noise-selected regressions with axes, SNR reasons, and row audits.</summary>
    public static Display Present(LogFitResult f, string lang, double ppm, double half)
    {
        bool es = lang == "es";
        // Only points with both a log ratio and an x value are plotted.
        var pts = f.Points.Where(p => p.LogRatio is not null && p.X is not null).ToArray();
        string text = Describe(f, lang, ppm, half);
        // Fewer than two points, or a zero x span, would make X divide by zero, so only the text
        // is returned with an empty SVG.
        if (pts.Length < 2 || pts.Max(p => p.X!.Value) <= pts.Min(static p => p.X!.Value))
            return new(text, "");

        double x0 = pts.Min(static p => p.X!.Value), x1 = pts.Max(static p => p.X!.Value);
        List<double> ys = pts.Select(static p => p.LogRatio!.Value).ToList();
        List<(double A, double B, double C, double D, string Ink)> segments = [];
        // Fit endpoints are added to ys before y0 and y1 are taken, so the drawn lines stay inside
        // the plot. The baseline spans all plotted points and the selected fit spans only included
        // ones.
        Add(f.Baseline, pts, "#966c36");
        Add(f.Selected, pts.Where(static r => r.Included).ToArray(), "#007e71");
        double y0 = ys.Min(), y1 = ys.Max();
        // A flat range is widened by ±0.5 so Y does not divide by zero.
        if (y0 == y1) { y0 -= 0.5; y1 += 0.5; }

        StringBuilder s = new StringBuilder("<svg xmlns='http://www.w3.org/2000/svg' width='800' height='248' viewBox='0 0 800 248' role='img'><rect width='800' height='248' fill='#ffffff'/>");
        // X maps x0..x1 onto pixels 90..740, with the midpoint at 415. Y maps y0..y1 onto 195..60,
        // upward because SVG y grows downward.
        double X(double x) => 90 + 650 * (x - x0) / (x1 - x0);
        double Y(double y) => 195 - 135 * (y - y0) / (y1 - y0);
        // Coordinates use invariant culture so SVG attributes always carry a dot decimal
        // separator, while N labels follow the chosen language's culture.
        static string C(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);
        string N(double d) => d.ToString("G3", CultureInfo.GetCultureInfo(es ? "es-ES" : "en-US"));
        void Text(double x, double y, string label, string ink) => s.Append($"<text x='{C(x)}' y='{C(y)}' font-size='13' fill='{ink}'>{label}</text>");
        void Segment(double a, double b, double c, double d, string ink) => s.Append($"<line x1='{C(a)}' y1='{C(b)}' x2='{C(c)}' y2='{C(d)}' stroke='{ink}' stroke-width='2'/>");
        Text(15, 21, "ln(I/I₀)", "#19384b");
        Text(120, 22, es ? "Todos los positivos" : "All positives", "#966c36");
        Text(310, 22, es ? "Seleccionados por S/R" : "S/N selection", "#007e71");
        Text(550, 22, es ? "○ Positivos excluidos" : "○ Excluded positive points", "#536b7d");

        // Four grid lines per axis sit at 0, 1/3, 2/3 and all of each range, each with a label.
        for (int i = 0; i < 4; i++)
        {
            double gx = x0 + (x1 - x0) * i / 3, gy = y0 + (y1 - y0) * i / 3;
            s.Append($"<line x1='{C(X(gx))}' y1='57' x2='{C(X(gx))}' y2='195' stroke='#e0e8ed' stroke-width='1'/>");
            s.Append($"<line x1='90' y1='{C(Y(gy))}' x2='740' y2='{C(Y(gy))}' stroke='#e0e8ed' stroke-width='1'/>");
            Text(X(gx) - 4, 214, N(gx), "#476175");
            Text(18, Y(gy) + 4, N(gy), "#476175");
        }
        foreach (var g in segments)
            Segment(X(g.A), Y(g.B), X(g.C), Y(g.D), g.Ink);
        // Included points are drawn filled, and excluded points are drawn hollow with a grey
        // outline.
        foreach (var p in pts)
            s.Append($"<circle cx='{C(X(p.X!.Value))}' cy='{C(Y(p.LogRatio!.Value))}' r='3' fill='{(p.Included ? "#007e71" : "#ffffff")}' stroke='{(p.Included ? "#007e71" : "#536b7d")}' stroke-width='1.5'/>");
        Text(335, 238, "(b − b₀) / 10⁹ s m⁻²", "#19384b");
        return new(text, s.Append("</svg>").ToString());

        // Each fit line runs from the smallest to the largest x of the given points. It is skipped
        // for a null fit, an empty set or non-finite endpoints.
        void Add(LogFitStatistics? fit, LogFitPoint[] pts, string ink)
        {
            if (fit is null || pts.Length == 0)
                return;
            double first = pts.Min(static p => p.X!.Value);
            double last = pts.Max(static p => p.X!.Value);
            double firstY = fit.Intercept + first * fit.Slope;
            double lastY = fit.Intercept + last * fit.Slope;
            if (!double.IsFinite(firstY) || !double.IsFinite(lastY))
                return;
            ys.Add(firstY);
            ys.Add(lastY);
            segments.Add((first, firstY, last, lastY, ink));
        }
    }

    /// <summary>Summarizes the all-positive and noise-selected fits plus the per-row SNR and inclusion audit.</summary>
    public static string Describe(LogFitResult fit, string lang, double ppm, double half)
    {
        bool es = lang == "es";
        string T(string a, string b) => es ? a : b;
        CultureInfo culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-US");
        // Missing statistics print as an em dash.
        string Stat(double? d) => d is { } value ? value.ToString("G6", culture) : "—";
        string Line(LogFitStatistics? s) => s is null
            ? T("sin ajuste admisible", "no admissible fit")
            : $"n={s.Count} · D={Stat(s.MeasuredD)} ×10⁻⁹ m²/s · R²={Stat(s.R2)}";
        var text = new StringBuilder()
            .Append("δ ").Append(Stat(ppm)).Append(" ± ").Append(Stat(half))
            .Append(" ppm · ").AppendLine(T("D medida, sin factores; el mapa no cambia.", "Measured D without factors; map unchanged."))
            .AppendLine(T("Todos los positivos: ", "All positive: ") + Line(fit.Baseline))
            .AppendLine("S/N ≥ " + Stat(fit.NoiseSelection.MinimumSnr) + ": " + Line(fit.Selected))
            .AppendLine(T("MAD de medias de ventanas independientes del ajuste. Se exigen ancla, ≥5 niveles b y pendiente negativa. No identifica una especie.", "MAD of window means independent of the fit. Requires anchor, ≥5 b levels and a negative slope. Not species identification."))
            .AppendLine(T("Fila / exp. · b (s/m²) · I firmada · S/R · estado", "Row / exp. · b (s/m²) · signed I · S/N · status"));
        // Every point gets an audit line, excluded ones included.
        foreach (var p in fit.Points)
        {
            // Unrecognized reasons print as "nonpositive I" when the intensity is at most zero,
            // and otherwise as the raw reason code.
            string state = p.Included
                ? T("incluido", "included")
                : p.Reason switch
                {
                    "below-snr" => T("por debajo de S/R", "below S/N"),
                    "noise-unavailable" => T("ruido no estimable", "noise unavailable"),
                    _ => p.Intensity <= 0 ? T("I no positiva", "nonpositive I") : p.Reason
                };
            // The row number is shown 1-based. SNR is looked up by p.Index in the noise
            // observations, so indices must line up with that list.
            text.AppendLine($"{p.Index + 1}/{p.Experiment} · {Stat(p.BSi)} · {Stat(p.Intensity)} · {Stat(fit.NoiseSelection.Observations[p.Index].Snr)} · {state}");
        }
        // The trailing line break left by the last AppendLine is removed.
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// Detail carries the resolver's automatic-detail flag, and HighPpm and LowPpm carry the
    /// clipped positions.
    /// </summary>
    public sealed record YView(
        double Low,
        double High,
        bool Detail,
        double[] HighPpm,
        double[] LowPpm);

    /// <summary>
    /// Svg is an empty string when there is too little data to plot.
    /// </summary>
    public sealed record Display(string Summary, string Svg);
}
