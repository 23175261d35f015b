/*
 * Builds a self-contained bilingual HTML report from the active revision of a project, without
 * running any calculation. Render validates and deep-copies the project, finds the active
 * revision, and appends everything to one StringBuilder: a styled header with archived metadata
 * and hashes, a signal table, one figure per signal and a diagnostics list. Each figure holds two
 * inline SVG charts drawn by Plot. The first shows observed attenuation against b with the
 * archived prediction. The second shows integrated amplitudes over a log10 diffusion axis. The
 * helpers H, N and F encode text and format numbers with the invariant culture, so the output does
 * not depend on the machine's locale.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using PelbeTor.Continuum.Contracts;

namespace PelbeTor.Continuum.Application;

/// <summary>Phase-1 HTML export over exactly one immutable archived revision.</summary>
public static class FrozenReport
{
    /// <summary>
    /// Every project- or revision-derived string passes through this HTML encoder before it enters
    /// element text or an attribute value.
    /// </summary>
    private static string H(string value) => WebUtility.HtmlEncode(value);
    /// <summary>
    /// G7 keeps seven significant digits, so 1.23456789E-10 prints as 1.234568E-10.
    /// </summary>
    private static string N(double value) => value.ToString("G7", CultureInfo.InvariantCulture);
    /// <summary>
    /// A missing value, such as an unset mean or modal D, prints as an em dash instead of a number.
    /// </summary>
    private static string N(double? value) => value.HasValue ? N(value.Value) : "—";
    /// <summary>
    /// Formats SVG coordinates with at most three decimals, so 123.45678 becomes 123.457 and 70.0
    /// becomes 70.
    /// </summary>
    private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Renders es or en in a strict static document. A project without an active revision is rejected.</summary>
    public static string Render(ProjectDocument project, string language)
    {
        // Only the two exact lowercase codes are accepted; the value is later written unencoded
        // into the lang attribute.
        if (language != "es" && language != "en") throw new InvalidDataException("Language must be es or en.");
        // Clone round-trips through Serialize and Parse, so the project is fully validated and
        // rendering works on a detached copy; an invalid or over-budget project throws before any
        // HTML exists.
        project = ProjectCodec.Clone(project);
        // Validate guarantees unique revision ids, so at most one match is found; no match, as
        // with an empty project, ends here with an error.
        AnalysisRevision revision = project.Revisions.SingleOrDefault(x => x.RevisionId == project.ActiveRevisionId)
                                    ?? throw new InvalidDataException("Calculate or open a revision before exporting.");
        // Esp picks the Spanish or English half of a text pair, using the language test made once
        // here.
        bool es = language == "es"; string Esp((string a, string b) pair) => es ? pair.a : pair.b;
        // The $$ raw string makes single braces in the CSS literal, while double-brace holes are
        // interpolated; the header ends by opening Table 1's body, which the loop below fills.
        var html = new StringBuilder($$"""
<!doctype html><html lang="{{language}}"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>PelbeTor Continuum · {{H(project.ProjectName)}}</title><style>
:root{color-scheme:light;font-family:'Segoe UI',Arial,sans-serif;color:#183043;background:#eef3f8}*{box-sizing:border-box}body{margin:0}main{max-width:1120px;margin:32px auto;padding:38px;background:white;border:1px solid #dce6ed;border-radius:16px}header{border-bottom:3px solid #008a82;padding-bottom:22px;margin-bottom:24px}.brand{display:flex;align-items:center;gap:12px;color:#005f65}.mark{font-size:38px;font-weight:700}.eyebrow{letter-spacing:.13em;font-size:12px;font-weight:700;color:#617588}h1{font-size:30px;margin:8px 0}h2{font-size:19px}p{line-height:1.55}.notice{padding:14px 18px;background:#fff5dd;border-left:4px solid #b07613;border-radius:6px}.muted{color:#586f83;font-size:13px}.metadata{overflow-wrap:anywhere;line-height:1.7;font-size:13px}.table-wrap{overflow:auto}table{border-collapse:collapse;width:100%;font-variant-numeric:tabular-nums}th,td{text-align:left;border-bottom:1px solid #d9e4ec;padding:12px 10px}th{background:#edf5f8}figure{margin:28px 0 40px;break-inside:avoid}figcaption{line-height:1.5;padding-top:12px;font-size:14px}.plots{display:grid;grid-template-columns:1fr 1fr;gap:18px}.plot{border:1px solid #d8e5ed;border-radius:12px;padding:12px;min-width:0}svg{display:block;width:100%;height:auto}svg text{font:12px 'Segoe UI',Arial,sans-serif;fill:#405b70}code{font-size:12px;overflow-wrap:anywhere}footer{border-top:1px solid #d9e4ec;margin-top:30px;padding-top:15px}li{margin:8px 0;line-height:1.5}@media(max-width:760px){main{margin:0;padding:18px;border-radius:0}.plots{grid-template-columns:1fr}h1{font-size:25px} }@media print{body{background:white}main{margin:0;max-width:none;border:0;padding:10mm}header{break-after:avoid}thead{display:table-header-group}.table-wrap{overflow:visible}th,td{padding:8px 5px;font-size:11px}.plots{grid-template-columns:1fr 1fr}figure{page-break-inside:avoid} }
</style></head><body><main><header><div class="brand">{{ContinuumReportBrand.Mark()}}<div><div class="eyebrow">PELBETOR CONTINUUM</div><h1>{{Esp(("Informe de difusión", "Diffusion report"))}}</h1></div></div><p>{{H(project.ProjectName)}}</p></header>
<p class="notice">{{Esp(("Desarrollo · fase 0–1. Datos b explícitos; no es validación experimental, ni un mapa DOSY/ZenteTix 2D. La convergencia numérica no demuestra identidad, unicidad o aceptación científica.", "Development · phase 0–1. Explicit b data; not experimental validation or a 2D DOSY/ZenteTix map. Numerical convergence does not establish identity, uniqueness or scientific acceptance."))}}</p>
<h2>{{Esp(("Revisión archivada · sin recalcular", "Archived revision · no recalculation"))}}</h2><div class="metadata">
{{Esp(("Origen", "Source"))}}: {{H(revision.Request.Data.SourceLabel)}} · {{H(revision.Request.Data.SourceKind)}}<br>
{{Esp(("Revisión", "Revision"))}}: <code>{{H(revision.RevisionId)}}</code> · {{revision.CreatedUtc:O}}<br>
{{Esp(("Método", "Method"))}}: {{H(revision.Request.Plan.Method)}} · {{H(revision.AlgorithmVersion)}} · {{Esp(("Modo", "Mode"))}}: {{H(revision.Request.Plan.Mode)}}<br>
{{Esp(("Soporte aplicado", "Applied support"))}} D: {{N(revision.Request.Plan.MinimumD)}} – {{N(revision.Request.Plan.MaximumD)}} m²/s · {{revision.DiffusionAxis.Length}} {{Esp(("celdas", "cells"))}} · λ={{N(revision.Request.Plan.Lambda)}}<br>
{{Esp(("Procedencia b", "b provenance"))}}: {{H(revision.Request.Data.EncodingProvenance)}}<br>
SHA-256 {{Esp(("científico", "scientific"))}}: <code>{{H(revision.ScientificHash)}}</code><br>
SHA-256 {{Esp(("origen / plan", "source / plan"))}}: <code>{{H(revision.SourceHash)}} / {{H(revision.PlanHash)}}</code>
</div><h2>{{Esp(("Tabla 1. Resumen de las señales de esta revisión", "Table 1. Signal summary for this revision"))}}</h2><div class="table-wrap"><table><thead><tr><th>{{Esp(("Señal", "Signal"))}}</th><th>δ / ppm</th><th>{{Esp(("D medio / m² s⁻¹", "Mean D / m² s⁻¹"))}}</th><th>{{Esp(("D modal / m² s⁻¹", "Modal D / m² s⁻¹"))}}</th><th>{{Esp(("Residuo relativo", "Relative residual"))}}</th><th>{{Esp(("Estado numérico", "Numerical status"))}}</th></tr></thead><tbody>
""");
        // One row per archived signal; the relative residual is shown as a percentage, so 0.0123
        // prints as 1.23 %, and a boundary flag appends a review note to the status.
        foreach (SignalResult s in revision.Signals)
            html.Append($"<tr><td>{H(s.Id)}</td><td>{N(s.Ppm)}</td><td>{N(s.MeanD)}</td><td>{N(s.ModeD)}</td><td>{N(100 * s.RelativeResidual)} %</td><td>{H(s.StopReason)}{(s.BoundaryReview ? Esp((" · revisar borde", " · review boundary")) : "")}</td></tr>");
        // Closes Table 1 and adds a fixed note that no molar-mass values are derived.
        html.Append($"</tbody></table></div><p class=\"muted\">{Esp(("Mn, Mw y dispersidad: no calculados. Esta fase no declara una calibración D→M ni una respuesta por masa o número. Las amplitudes por celda no son fracciones de masa.", "Mn, Mw and dispersity: not calculated. This phase declares neither a D→M calibration nor a mass/number response. Per-cell amplitudes are not mass fractions."))}</p>");
        // Figures are numbered from 1 in signal order, matching the footer's "Figures 1–n" count.
        for (int i = 0; i < revision.Signals.Length; i++)
        {
            SignalResult s = revision.Signals[i];
            // Pairs the result with its source series by Id; Single throws unless exactly one
            // source series carries that Id.
            SignalSeries sourceSignal = revision.Request.Data.Signals.Single(x => x.Id == s.Id);
            // The data attributes tie each figure to its revision id and scientific hash.
            html.Append($"<figure id=\"figure-{i + 1}\" data-revision=\"{H(revision.RevisionId)}\" data-scientific-hash=\"{H(revision.ScientificHash)}\">");
            html.Append($"<div class=\"plots\"><section class=\"plot\"><h2>{Esp(("Atenuación firmada", "Signed attenuation"))} · {H(s.Id)}</h2>");
            // Linear b axis with the archived prediction as fit, so Plot draws the prediction line
            // plus circles for the signed observations.
            html.Append(Plot(revision.Request.Data.BValues, sourceSignal.Values, s.Prediction, false, "b / s m⁻²", Esp(("Señal / u.a.", "Signal / a.u.")), es, false));
            html.Append($"</section><section class=\"plot\"><h2>{Esp(("Distribución de difusión", "Diffusion distribution"))}</h2>");
            // Log10 diffusion axis with no fit, so only the amplitude line is drawn; the boundary
            // flag adds a warning label inside the chart.
            html.Append(Plot(revision.DiffusionAxis, s.IntegratedAmplitudes, null, true, "D / m² s⁻¹ · log₁₀", Esp(("Amplitud integrada / celda", "Integrated amplitude / cell")), es, s.BoundaryReview));
            html.Append($"</section></div><figcaption><strong>{Esp(("Figura", "Figure"))} {i + 1}.</strong> {H(s.Id)} · δ={N(s.Ppm)} ppm. {Esp(("Observaciones originales con su signo (círculos), predicción archivada (línea verde) y amplitud integrada por celda (azul). No se extrapolan colas ni se añaden puntos. El eje b conserva los valores individuales; la línea sólo los conecta en orden de b.", "Original signed observations (circles), archived prediction (teal line), and integrated amplitude per cell (blue). Tails are not extrapolated and points are not added. The b axis retains individual values; the line only connects them in b order."))}<br>{Esp(("Revisión", "Revision"))}: <code>{H(revision.RevisionId)}</code>{(s.BoundaryReview ? Esp((" · Señal en el límite: soporte pendiente de revisión.", " · Boundary signal: support requires review.")) : "")}</figcaption></figure>");
        }
        html.Append($"<h2>{Esp(("Diagnósticos y límites", "Diagnostics and limitations"))}</h2><ul>");
        // Diagnostics keep their archived order, and each one shows the message for the chosen
        // language.
        foreach (Diagnostic d in revision.Diagnostics) html.Append($"<li><strong>{H(d.Code)}</strong> · {H(es ? d.MessageEs : d.MessageEn)}</li>");
        // Closes the document; the footer repeats the figure count and the engine version.
        html.Append($"</ul><p>{Esp(("Ruido: modelo desconocido; el residuo es descriptivo, no una probabilidad ni incertidumbre de medida. Los modos asistido y experto usan el mismo núcleo; el informe usa sólo los valores efectivos de esta revisión, nunca el borrador del editor.", "Noise: unknown model; residuals are descriptive, not a probability or measurement uncertainty. Assisted and expert modes use the same core; this report uses only effective settings archived in this revision, never the editor draft."))}</p><footer class=\"muted\">{Esp(("Figuras 1–", "Figures 1–"))}{revision.Signals.Length} · {Esp(("Tabla 1", "Table 1"))} · {H(revision.EngineVersion)} · {Esp(("Exportación local sin llamadas de cálculo.", "Local export without calculation calls."))}</footer></main></body></html>");
        return html.ToString();
    }

    /// <summary>
    /// Draws one chart into a 500×292 SVG. It needs non-empty x and y, y and fit at least as long
    /// as x, and positive x when logX is set, because points are indexed by x positions and Min/Max
    /// run over the arrays.
    /// </summary>
    private static string Plot(double[] x, double[] y, double[]? fit, bool logX, string xLabel, string yLabel, bool es, bool boundary)
    {
        // When every x is equal, the span is forced to 1 so X never divides by zero, and the lone
        // points sit at the left edge.
        double[] tx = x.Select(v => logX ? Math.Log10(v) : v).ToArray(); double xmin = tx.Min(), xmax = tx.Max(); if (xmin == xmax) xmax = xmin + 1;
        // Observations and fit share one scale, their largest absolute value, so both land in [-1,
        // 1]; an all-zero signal uses 1 to avoid dividing by zero.
        double scale = y.Concat(fit ?? []).Max(Math.Abs); if (scale == 0) scale = 1;
        double[] ys = y.Select(v => v / scale).ToArray(); double[]? ff = fit?.Select(v => v / scale).ToArray();
        // The range always includes zero, so the baseline stays visible; the fit can widen it. For
        // example, ys in [-0.2, 1] gives ymin −0.2 and ymax 1.
        double ymin = Math.Min(0, ys.Min()), ymax = Math.Max(0, ys.Max()); if (ff is not null) { ymin = Math.Min(ymin, ff.Min()); ymax = Math.Max(ymax, ff.Max()); }
        // Adds 8% headroom below and 12% above; continuing the example, pad 1.2 gives ymin −0.296
        // and ymax 1.144.
        double pad = ymax - ymin; if (pad == 0) pad = 1; ymin -= pad * .08; ymax += pad * .12;
        // Maps transformed x linearly onto the 400-unit-wide plot area starting at 70, so xmin
        // lands at 70 and xmax at 470.
        double X(int i) => 70 + (tx[i] - xmin) / (xmax - xmin) * 400;
        // Takes raw values and normalizes them here, then maps them onto the area from 227 at ymin
        // down to 22 at ymax, since SVG y grows downward.
        double Y(double value) => 227 - (value / scale - ymin) / (ymax - ymin) * 205;
        // Turns a normalized tick value back into a raw-magnitude label by adding log10(scale).
        // For example, value 0.5 with scale 0.004 gives a log of −2.69897, exponent −3 and
        // mantissa 2, so the label is 2E-3.
        string scientific(double value)
        {
            // Zero has no logarithm, so it gets a literal label.
            if (value == 0) return "0";
            double actual = Math.Log10(Math.Abs(value)) + Math.Log10(scale); int exponent = (int)Math.Floor(actual);
            double mantissa = Math.Sign(value) * Math.Pow(10, actual - exponent);
            return mantissa.ToString("0.##", CultureInfo.InvariantCulture) + "E" + exponent.ToString(CultureInfo.InvariantCulture);
        }
        // The white rectangle is the plot area, 400 by 205 from (70, 22), which X and Y map into;
        // the y label doubles as the accessible name.
        var svg = new StringBuilder($"""<svg viewBox="0 0 500 292" role="img" aria-label="{H(yLabel)}"><rect x="70" y="22" width="400" height="205" fill="#fff" stroke="#c8d8e4"/>""");
        // Draws five evenly spaced grid lines each way, at quarters of the area. X labels run from
        // xmin at the left, and y labels from ymax at the top to ymin at the bottom.
        for (int i = 0; i <= 4; i++) { double tick = 70 + 400.0 * i / 4, row = 22 + 205.0 * i / 4; double xv = xmin + (xmax - xmin) * i / 4, yv = ymax - (ymax - ymin) * i / 4;
            // On a log axis the tick position is converted back with 10^xv, so labels show real D
            // values, such as 1.5E-10.
            svg.Append($"<path d=\"M{F(tick)} 22V{F(227)} M70 {F(row)}H{F(470)}\" stroke=\"#e5edf3\"/><text x=\"{F(tick)}\" y=\"250\" text-anchor=\"middle\">{H((logX ? Math.Pow(10, xv) : xv).ToString("0.##E+0", CultureInfo.InvariantCulture))}</text><text x=\"62\" y=\"{F(row + 4)}\" text-anchor=\"end\">{H(scientific(yv))}</text>"); }
        // Sorting indices by raw x makes the lines connect points in ascending b or D order even
        // when the input is unsorted; OrderBy is stable, so ties keep input order.
        var order = Enumerable.Range(0, x.Length).OrderBy(i => x[i]).ToArray();
        string points(double[] values) => string.Join(" ", order.Select(i => F(X(i)) + "," + F(Y(values[i]))));
        // The fit line is drawn first so the observation circles sit on top of it.
        if (ff is not null) { svg.Append($"<polyline points=\"{points(fit!)}\" fill=\"none\" stroke=\"#00867f\" stroke-width=\"2\"/>"); foreach (int i in order) svg.Append($"<circle cx=\"{F(X(i))}\" cy=\"{F(Y(y[i]))}\" r=\"3\" stroke=\"#2861b5\" fill=\"white\"/>"); }
        else svg.Append($"<polyline points=\"{points(y)}\" fill=\"none\" stroke=\"#3261d3\" stroke-width=\"2\"/>");
        // The x label is centered under the area, and the y label is rotated a quarter turn along
        // the left edge.
        svg.Append($"<text x=\"270\" y=\"275\" text-anchor=\"middle\">{H(xLabel)}</text><text transform=\"translate(16 125) rotate(-90)\" text-anchor=\"middle\">{H(yLabel)}</text>");
        // The boundary warning sits right-aligned just above the plot area's top-right corner.
        if (boundary) svg.Append($"<text x=\"470\" y=\"15\" text-anchor=\"end\" style=\"fill:#9a5d07\">{(es ? "Revisar soporte" : "Review support")}</text>");
        return svg.Append("</svg>").ToString();
    }
}
