/*
 * Turns diffusion-audit results into chart descriptions, renders them as SVG and exports a report
 * folder. Trend and Echoes each build a FlowFigure of labelled series: Trend plots apparent D
 * against diffusion time for each diagnosis, and Echoes plots one diagnosis's per-ramp signal with
 * an optional fitted model. Svg draws any FlowFigure on a fixed 920-wide canvas. ExportAsync
 * builds four figures and writes them as SVG files, an HTML report and JSON data into a new
 * folder. Last, it writes a manifest holding SHA-256 hashes of the files written before it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelbeTor.Core;

/// <summary>
/// Immutable chart description. Svg draws it, and ExportAsync serializes an array of these to
/// figure_data.json.
/// </summary>
public sealed record FlowFigure(
    string Title,
    string XTitle,
    string YTitle,
    string Note,
    FlowFigureSeries[] Series);

public static class FlowFigures
{
    /// <summary>
    /// The palette is indexed modulo its length, so the eighth series reuses the first colour.
    /// </summary>
    private static readonly string[] Colors =
    {
        "#1677B8", "#CE5E0B", "#238744", "#A448AD",
        "#BE3855", "#586AC4", "#64777D"
    };

    /// <summary>
    /// Any language other than "es" gives English text. Colours come from the index after the
    /// reference filter, so the same diagnosis can get a different colour in the figures with and
    /// without references.
    /// </summary>
    public static FlowFigure Trend(FlowAudit audit, bool includeReferences, string language)
    {
        var es = language == "es";
        var series = audit.Diagnoses
            .Where(d => includeReferences || !d.Input.IsReference)
            .Select((d, i) =>
            {
                // Ramps are sorted by DeltaMs before non-finite or non-positive DReal values are
                // dropped, so the remaining points are joined in order of diffusion time.
                var ramps = d.Ramps
                    .OrderBy(r => r.DeltaMs)
                    .Where(r => double.IsFinite(r.DReal) && r.DReal > 0)
                    .ToArray();

                // Ppm is formatted with the invariant culture and at most three decimals. For
                // example, label "A" with Ppm 0.12345 gives "A · 0.123 ppm", using a decimal point
                // in any locale.
                return new FlowFigureSeries(
                    d.Input.Label + " · "
                    + d.Input.Ppm.ToString("0.###", CultureInfo.InvariantCulture)
                    + " ppm" + (d.Input.IsReference
                        ? es ? " · referencia" : " · standard"
                        : ""),
                    Colors[i % Colors.Length],
                    ramps.Select(r => r.DeltaMs).ToArray(),
                    ramps.Select(r => r.DReal).ToArray(),
                    true,
                    true,
                    false);
            })
            .ToArray();

        return new FlowFigure(
            es ? "D aparente frente al tiempo de difusión" : "Apparent D versus diffusion time",
            "d20 (ms)",
            "Dapp real (10⁻⁹ m²/s)",
            es
                ? "D monoexponencial sobre señal real; no corregida. Unimos sólo medidas, sin extrapolar a d20 = 0. No equivale a la D molecular corregida; polidispersidad, flujo y otros efectos pueden alterar Dapp."
                : "Monoexponential D from real signal; uncorrected. Only measured values are connected, without extrapolation to d20 = 0. This is not corrected molecular D; polydispersity, flow and other effects can affect Dapp.",
            series);
    }

    /// <summary>
    /// Builds one data series per ramp, a fit series for each ramp whose prediction matches its
    /// length, and a final zero line spanning the x range of those series. When tail is true, each
    /// ramp may be cut to its weak-signal region.
    /// </summary>
    public static FlowFigure Echoes(
        FlowDiagnosis d,
        FlowModelFit? model,
        bool tail,
        string language)
    {
        var es = language == "es";
        var series = new List<FlowFigureSeries>();
        // The two flags pick the x quantity for all ramps at once, so every ramp shares one axis.
        // If ramps are mixed (some moment-verified, some not), both flags are false and BScaled is
        // used.
        var g = d.Input.Ramps.All(t => !t.MomentVerified);
        var momentVerified = d.Input.Ramps.All(t => t.MomentVerified);
        // Scaling needs one finite amplitude above 1e-12 per ramp. Otherwise every ramp uses scale
        // 1, and the y title switches to the unscaled label.
        var hasScale = model is not null
                       && model.Amplitudes.Length == d.Input.Ramps.Length
                       && model.Amplitudes.All(a => double.IsFinite(a) && a > 1e-12);
        var droppedAny = false;

        for(var r = 0; r < d.Input.Ramps.Length; r++)
        {
            var ramp = d.Input.Ramps[r];
            var scale = hasScale
                ? model!.Amplitudes[r]
                : 1.0;
            // comparableX is indexed with positions from ramp.Real, so both arrays are read as the
            // same length.
            var comparableX = g || momentVerified
                ? ramp.U
                : ramp.BScaled;
            // Indices are sorted by x, so data and fit lines are drawn from left to right. The fit
            // later reuses this order to stay aligned with the data points.
            var order = Enumerable.Range(0, ramp.Real.Length)
                .OrderBy(i => comparableX[i])
                .ToArray();

            if(tail)
            {
                // Finds the first point, in x order, whose scaled real signal drops below 0.08.
                // The cut then starts one point earlier. For example, with 10 points and first =
                // 4, three points are skipped and seven remain. The cut is made only if at least
                // three points would remain.
                var first = Array.FindIndex(order, i => ramp.Real[i] / scale < 0.08);

                if(first >= 0 && order.Length - Math.Max(0, first - 1) >= 3)
                {
                    order = order.Skip(Math.Max(0, first - 1)).ToArray();
                    // This flag is shared across ramps, so a single trimmed ramp switches the note
                    // to the "detail" wording.
                    droppedAny = true;
                }
            }

            var x = order.Select(i => comparableX[i]).ToArray();
            var color = Colors[r % Colors.Length];

            series.Add(new FlowFigureSeries(
                ramp.Id + (es ? " · datos" : " · data"),
                color,
                x,
                order.Select(i => ramp.Real[i] / scale).ToArray(),
                true,
                false,
                false));

            // A fit is drawn only when the model has a prediction for this ramp and its length
            // equals the data length. Otherwise the ramp shows data alone.
            if(model is not null
               && r < model.Prediction.Length
               && model.Prediction[r].Length == ramp.Real.Length)
            {
                series.Add(new FlowFigureSeries(
                    ramp.Id + (es ? " · ajuste" : " · fit"),
                    color,
                    x,
                    order.Select(i => model.Prediction[r][i] / scale).ToArray(),
                    false,
                    true,
                    false));
            }
        }

        // Collects every x added so far, data and fit alike, so the zero line covers the full
        // plotted span.
        var allDomain = series.SelectMany(s => s.X).ToArray();

        if(allDomain.Length > 0)
        {
            series.Add(new FlowFigureSeries(
                es ? "Cero" : "Zero",
                "#858585",
                [allDomain.Min(), allDomain.Max()],
                [0, 0],
                false,
                true,
                true));
        }

        // Uses the same flags as comparableX, so the axis title always names the quantity actually
        // plotted.
        var xTitle = g
            ? es
                ? "Fracción de gradiente × d20 (s) · proxy"
                : "Gradient fraction × d20 (s) · proxy"
            : momentVerified
                ? es
                    ? "Primer momento reescalado (0,1 M1 / max |M1|)"
                    : "Rescaled first moment (0.1 M1 / max |M1|)"
            : "b (10⁹ s/m²)";
        // The note is built from independent sentences: model presence, the proxy warning and the
        // tail outcome each add their text only when they apply.
        var note = (es
            ? "Puntos: señal real con signo. "
            : "Points: signed real signal. ")
            + (model is null
                ? es
                    ? "Sin modelo físico seleccionado: no se dibuja un ajuste. "
                    : "No physical model selected: no fit is drawn. "
                : es
                    ? "Líneas: ajuste condicional seleccionado, no corrección aprobada. "
                    : "Lines: selected conditional fit, not an approved correction. ")
            + (g
                ? es
                    ? "g × d20 no es el primer momento físico. "
                    : "g × d20 is not the physical first moment. "
                : "")
            + (tail
                ? droppedAny
                    ? es
                        ? "Detalle desde la caída por debajo de 0,08, con un punto previo; figura completa disponible. "
                        : "Detail from the fall below 0.08, with one preceding point; full figure available. "
                    : es
                        ? "Sin tramo débil suficiente: se conserva la curva completa. "
                        : "Insufficient weak-signal tail: full curve retained. "
                : "")
            + (es
                ? "Los lóbulos negativos no identifican por sí solos convección; revise fase, ruido y residuos."
                : "Negative lobes alone do not identify convection; review phase, noise and residuals.");

        return new FlowFigure(
            (tail
                ? es ? "Detalle de señal débil y lóbulos" : "Weak signal and lobe detail"
                : es ? "Atenuaciones reales · todas las rampas" : "Real attenuations · all ramps")
            + " · " + d.Input.Label
            + (model is null ? "" : " · " + FlowLabels.Model(model.Model, language)),
            xTitle,
            hasScale
                ? "Re(I) / A fit"
                : "Re(I) / max |I|",
            note,
            series.ToArray());
    }

    /// <summary>
    /// Every series shares one scale taken from all finite points. With no finite points, the range
    /// falls back to 0..1.
    /// </summary>
    public static string Svg(FlowFigure figure)
    {
        static string E(string s) => WebUtility.HtmlEncode(s);

        var points = figure.Series
            .SelectMany(s => s.X.Zip(s.Y, (x, y) => (x, y)))
            .Where(p => double.IsFinite(p.x) && double.IsFinite(p.y))
            .ToArray();

        var xmin = points.Length == 0 ? 0 : points.Min(p => p.x);
        var xmax = points.Length == 0 ? 1 : points.Max(p => p.x);
        var ymin = points.Length == 0 ? 0 : points.Min(p => p.y);
        var ymax = points.Length == 0 ? 1 : points.Max(p => p.y);
        // A floor of 1e-9 keeps the mapping defined when all values are equal, for example a flat
        // zero line alone.
        var xs = Math.Max(1e-9, xmax - xmin);
        var ys = Math.Max(1e-9, ymax - ymin);

        // Padding of 3% on x and 8% on y keeps markers off the frame. For example, x data from 0
        // to 10 becomes -0.3 to 10.3, and x = 0 then maps to 90 + 780·0.3/10.6 ≈ 112.075.
        xmin -= xs * 0.03;
        xmax += xs * 0.03;
        ymin -= ys * 0.08;
        ymax += ys * 0.08;

        double Sx(double x) => 90 + 780 * (x - xmin) / (xmax - xmin);
        // SVG y grows downward, so the value is subtracted from 345. ymin then lands on the bottom
        // edge at 345 and ymax on the top edge at 60.
        double Sy(double y) => 345 - 285 * (y - ymin) / (ymax - ymin);

        // Canvas height grows by 22 per series to make room for the legend lines drawn at y = 432
        // + 22i.
        var svg = new StringBuilder($@"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 920 {440 + figure.Series.Length * 22}"" role=""img""><title>{E(figure.Title)}</title><rect width=""100%"" height=""100%"" fill=""white""/><g font-family=""Segoe UI,Arial,sans-serif"" fill=""#153e5c"" font-size=""13""><text x=""30"" y=""27"" font-size=""16"">{E(figure.Title)}</text>");

        // Draws six evenly spaced grid lines per axis, i from 0 to 5, with tick labels formatted
        // to four significant digits.
        for(var i = 0; i <= 5; i++)
        {
            var xv = xmin + (xmax - xmin) * i / 5;
            var yv = ymin + (ymax - ymin) * i / 5;
            svg.Append(
                $@"<path d=""M {N(Sx(xv))} 60 V 345 M 90 {N(Sy(yv))} H 870"" fill=""none"" stroke=""#e3eaf0""/><text x=""{N(Sx(xv))}"" y=""368"" text-anchor=""middle"">{E(xv.ToString("G4", CultureInfo.InvariantCulture))}</text><text x=""80"" y=""{N(Sy(yv) + 4)}"" text-anchor=""end"">{E(yv.ToString("G4", CultureInfo.InvariantCulture))}</text>");
        }

        foreach(var s in figure.Series)
        {
            // Zip stops at the shorter of X and Y, and non-finite pairs are dropped per series, so
            // a gap does not break the rest of the line.
            var p = s.X
                .Zip(s.Y, (x, y) => (x, y))
                .Where(v => double.IsFinite(v.x) && double.IsFinite(v.y))
                .ToArray();

            if(s.Line)
            {
                svg.Append(
                    $@"<polyline points=""{string.Join(" ", p.Select(v => N(Sx(v.x)) + "," + N(Sy(v.y))))}"" fill=""none"" stroke=""{s.Color}"" stroke-width=""2"" {(s.Dashed ? @"stroke-dasharray=""5 4""" : "")}/>");
            }

            if(s.Points)
            {
                foreach(var v in p)
                    svg.Append(
                        $@"<circle cx=""{N(Sx(v.x))}"" cy=""{N(Sy(v.y))}"" r=""3"" fill=""{s.Color}""/>");
            }
        }

        svg.Append($@"<text x=""470"" y=""398"" text-anchor=""middle"">{E(figure.XTitle)}</text><text transform=""translate(20 205) rotate(-90)"" text-anchor=""middle"">{E(figure.YTitle)}</text>");

        // The legend lists every series in order, including the zero line and fit series.
        for(var i = 0; i < figure.Series.Length; i++)
        {
            svg.Append(
                $@"<text x=""90"" y=""{432 + i * 22}"" fill=""{figure.Series[i].Color}"">● {E(figure.Series[i].Label)}</text>");
        }

        return svg.Append("</g></svg>").ToString();
    }

    /// <summary>
    /// Returns the path of report.html inside a new folder. The folder name joins a UTC timestamp
    /// and a GUID, so repeated exports create separate folders.
    /// </summary>
    public static async Task<string> ExportAsync(
        FlowAudit audit,
        FlowDiagnosis selected,
        FlowModelFit? model,
        string root,
        string language,
        CancellationToken ct = default)
    {
        ConvectionDataService.VerifyFiles(audit.Study.Files);

        var es = language == "es";
        var dir = Path.Combine(
            root,
            "ConvectionDiagnostics",
            DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N"));

        Directory.CreateDirectory(dir);

        // Array order fixes the file names: figure-1 is the trend without references, figure-2 the
        // trend with them, figure-3 the full echoes and figure-4 the tail detail.
        var figures = new[]
        {
            Trend(audit, false, language),
            Trend(audit, true, language),
            Echoes(selected, model, false, language),
            Echoes(selected, model, true, language)
        };

        var html = new StringBuilder(
            "<!doctype html><html lang=\""
            + (es ? "es" : "en")
            + "\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\"><title>ResinAtOnce · "
            + (es ? "Diagnóstico" : "Diagnosis")
            + "</title><style>body{font:16px/1.5 system-ui;color:#153e5c;max-width:1100px;margin:32px auto;padding:16px}figure{margin:28px 0}svg{width:100%;height:auto}aside{padding:16px;background:#fff5df}pre{white-space:pre-wrap}a{color:#07598b}</style>");

        html.Append(
            $"<h1>ResinAtOnce · {(es ? "Informe diagnóstico, sin corrección aplicada" : "Diagnostic report, no correction applied")}</h1><aside>{(es ? "No es una distribución corregida ni una masa validada. El informe puede exportarse aunque la inversión esté bloqueada." : "Not a corrected distribution or validated mass. This report can be exported even when inversion is blocked.")}</aside><p>{H(audit.Study.Request.DataRoot)} · {H(audit.CreatedUtc.ToString("O"))}</p><p>{H(FlowConclusion.Overview(audit.Diagnoses.Select(FlowConclusion.From), language))}</p>");

        foreach(var d in audit.Diagnoses)
        {
            var c = FlowConclusion.From(d);
            html.Append(
                $"<h2>{H(d.Input.Label)}</h2><strong>{H(c.Title(language))}</strong><p>{H(c.Recommendation(language))}</p><p>{H(c.Evidence(language))}</p><pre>{H(d.ComplexReview is null ? "" : FlowResearchText.Summary(d.ComplexReview, language))}</pre>");
        }

        for(var i = 0; i < figures.Length; i++)
        {
            // The same SVG string is written to its own file and inlined into the HTML, so both
            // copies match.
            var svg = Svg(figures[i]);
            await File.WriteAllTextAsync(Path.Combine(dir, $"figure-{i + 1}.svg"), svg, ct);
            html.Append($"<figure>{svg}<figcaption>{H(figures[i].Note)}</figcaption></figure>");
        }

        html.Append(
            $"<h2>{(es ? "Fuentes y límites" : "Sources and limits")}</h2><pre>{H(string.Join("\n\n", ConvectionGuidance.Documents(language).Select(d => d.Title + "\n" + d.Text + "\n" + d.Source)))}</pre></html>");

        await File.WriteAllTextAsync(Path.Combine(dir, "report.html"), html.ToString(), ct);
        await File.WriteAllTextAsync(
            Path.Combine(dir, "convection_audit.json"),
            JsonSerializer.Serialize(audit, NativeAnalysisService.StateOptions),
            ct);
        await File.WriteAllTextAsync(
            Path.Combine(dir, "figure_data.json"),
            JsonSerializer.Serialize(figures, NativeAnalysisService.StateOptions),
            ct);

        // The study files pass through VerifyFiles again after the report and data files are
        // written, and before the hashes and manifest are produced.
        ConvectionDataService.VerifyFiles(audit.Study.Files);

        // The hashes cover the files present at this point, keyed by file name: the four SVGs,
        // report.html and the two JSON files. The manifest is written afterwards, so it does not
        // list itself.
        var hashes = Directory.GetFiles(dir)
            .ToDictionary(
                f => Path.GetFileName(f),
                TraceabilityService.ComputeFileSha256);

        await File.WriteAllTextAsync(
            Path.Combine(dir, "DIAGNOSTIC_ONLY.json"),
            JsonSerializer.Serialize(
                new
                {
                    diagnosticOnly = true,
                    correctionApproved = false,
                    appVersion = "0.51.71",
                    appAssemblySha256 = TraceabilityService.ComputeFileSha256(
                        typeof(FlowFigures).Assembly.Location),
                    schema = audit.Schema,
                    configuration = audit.Study.ConfigurationKey,
                    selectedRamp = selected.Input.Label,
                    selectedModel = model?.Model,
                    fileHashes = hashes
                },
                JsonDefaults.Options),
            ct);

        return Path.Combine(dir, "report.html");
    }

    /// <summary>
    /// Invariant formatting with at most three decimals keeps SVG coordinates written with a
    /// decimal point whatever the current culture.
    /// </summary>
    internal static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    internal static string H(string s) => WebUtility.HtmlEncode(s);
}
