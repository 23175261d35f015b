/*
 * Builds a standalone bilingual HTML report, or a single SVG figure, from a stored map revision.
 * Render checks the project and view options, selects the revision whose Id equals
 * ActiveRevisionId, and writes notes, a per-ramp correction table and one numbered figure per
 * target. Targets turns sample averages and completed ramp results into drawable frames, and Svg
 * draws each one: spectra panels, the density map on a logarithmic D or mass axis, a colour bar
 * and a side projection. RenderSvg reuses the same validation, target lookup and Svg for one
 * figure. Viewport zoom changes only drawing coordinates; colour scaling and side sums always come
 * from the full map.
 */
using System.Text;
using System.Net;
using System.Collections.Immutable;
using System.Globalization;
using PelbeTor.Continuum.Contracts;
using PelbeTor.Continuum.Scientific;
using PelbeTor.Prime.App;

namespace PelbeTor.Continuum.Maps;

public static class MapFrozenReport
{
    /// <summary>
    /// Produces the complete HTML document as a string. Text is Spanish when language is "es" and
    /// English otherwise; ValidateView allows only those two values. Cancellation is checked once
    /// per figure and also passed to the projection fitting.
    /// </summary>
    public static string Render(
        MapProjectDocument project, string language, MapViewOptions? options = null,
        CancellationToken ct = default)
    {
        // Null options become a default instance before validation, so every later read of options
        // is safe to dereference.
        MapProjectCodec.Validate(project); ValidateView(language, options ??= new()); var es = language == "es";
        // SingleOrDefault also throws if two revisions share the active id, so revision ids must
        // be unique.
        var run = project.Revisions.SingleOrDefault(r => r.Id == project.ActiveRevisionId)
            ?? throw new InvalidDataException("No completed map revision is selected.");
        // Mass parameters are checked only when the view converts D to apparent mass.
        if (options.Axis == "zentetix") MapNumerics.ValidateMass(run.Plan.Mass, true);
        // Only the four export values are accepted, and any export other than "global" needs the
        // ZenteTix axis. So a "signal", "mass" or "number" export on a DOSY view is refused before
        // any HTML is built.
        if (options.ProjectionExport is not "global" and not "signal" and not "mass" and not "number" ||
            options.ProjectionExport != "global" && options.Axis != "zentetix") throw new InvalidDataException("Los componentes moleculares necesitan un mapa ZenteTix y una calibración revisada / Molecular components require a reviewed ZenteTix calibration.");
        // Picks the Spanish or English text for each bilingual label in this method.
        string ms(string a, string b) => es ? a : b;
        // ValidateView has already limited language to "es" or "en" at this point. The print media
        // rule starts every figure on a new page.
        var html = new StringBuilder("<!doctype html><html lang=\"" + language + "\"><head><meta charset=\"utf-8\">" +
            "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
            "<title>Continuum · DOSY/ZenteTix</title><style>" +
            "body{font:16px/1.55 'Segoe UI',Arial,sans-serif;color:#163247;max-width:1480px;" +
            "margin:32px auto;padding:0 24px}h1{color:#087c7a}table{border-collapse:collapse;width:100%;" +
            "font-size:14px}th,td{border-bottom:1px solid #dbe5eb;padding:10px;text-align:left}th{" +
            "background:#edf5f8}figure{margin:35px 0;break-inside:avoid}svg{display:block;width:100%;" +
            "height:auto}code{overflow-wrap:anywhere;font-size:13px}.note{padding:14px;border-left:4px solid " +
            "#ba832e;background:#fff8e7}.table{overflow:auto}figcaption{padding:10px;background:#f0f6f8}" +
            "@media print{body{padding:0;margin:0}figure{break-before:page}table{font-size:10px}}" +
            "</style></head><body>");
        // Only the project name is passed through E here. The other values are appended as they
        // are stored.
        html.Append("<header style=\"display:flex;align-items:center\">").Append(ContinuumReportBrand.Mark()).Append("<h1>PelbeTor Continuum · ").Append(options.Axis == "dosy" ? "DOSY" : "ZenteTix").Append("</h1></header><h2>").Append(E(project.ProjectName)).Append("</h2>" +
            "<p>" + ms("Revisión visible", "Visible revision") + ": <code>" + run.Id + "</code><br>SHA-256: <code>" +
            run.ScientificHash + "</code><br>" + ms("Lote origen", "Source batch") +
            ": <code>" + run.SourceBatchProjectId + "</code> · <code>" +
            run.SourceBatchDocumentHash + "</code></p>" +
            "<p class=\"note\">" + ms(
                "Desarrollo local. Inversión independiente por celdas ppm, no identificación de especies. Se conservan signo, orden b, residuos y avisos. TTMS y temperatura se aplican una sola vez al eje completo; no son una corrección de convección. No se calculan Mn/Mw/PDI ni fracciones másicas sin respuesta calibrada.",
                "Local development. Independent ppm-cell inversion, not species identification. Signed data, b order, residuals and findings are preserved. TTMS and own temperature are applied once to the complete axis; this is not a convection correction. No Mn/Mw/PDI or mass fractions without a calibrated response.") + "</p>");
        // When the plan carries automatic support, an extra note appears and two extra table
        // columns are added per row.
        bool support = run.Plan.AutomaticSupport is not null;
        // The null-forgiving operator relies on the support check just above.
        if (support) html.Append("<p class=\"note\">" + ms(
            "SOPORTE D MEDIDA POR RAMPA APLICADO EXPLÍCITAMENTE. Los límites efectivos figuran por rampa y se conservan en cada chunk; la receta manual del editor no sustituye esos ejes guardados. La propuesta usa los b y atenuaciones firmadas, antes de TTMS/temperatura. Las heurísticas de contraste 5 % y supervivencia 1 % no son límites físicos de detección ni pruebas de cola cerrada. Pendientes diagnósticas, celdas rápidas sin resolver y señal persistente siguen documentadas. No cambia fase, baseline, criterios 3 %/1 %, ni aceptación experimental; compatibilidad con ruido desconocida.",
            "EXPLICITLY APPLIED PER-RAMP MEASURED-D SUPPORT. Effective bounds are shown per ramp and retained in every chunk; the manual editor recipe does not replace these saved axes. The proposal uses b and signed attenuations before TTMS/temperature. The 5% contrast and 1% survival heuristics are not physical detection limits or evidence of a closed tail. Diagnostic slopes, unresolved fast cells and persistent signal remain documented. No phase, baseline, 3%/1% criteria or experimental acceptance is changed; noise compatibility remains unknown.") + "<br>" + ms("Propuesta SHA-256: ", "Proposal SHA-256: ") + "<code>" + E(run.Plan.AutomaticSupport!.ProposalHash) + "</code></p>");
        // The processing-comparison note appears only when the plan records preprocessing.
        if (run.Plan.Preprocessing is { } preprocessing)
            html.Append("<p class=\"note\">" + ms(
                "COMPARACIÓN DE PROCESADO, NO ADOPCIÓN AUTOMÁTICA: ",
                "PROCESSING COMPARISON, NOT AUTOMATIC ADOPTION: ") + E(preprocessing.Method) + ". " + ms(
                "Baseline espacial estimada sólo en los anclajes declarados [-2,2;−1,0] y [8,8;10,2] ppm; la revisión documental no demuestra que estén libres de señal. Fase intacta: PHC0/PHC1 no se vuelven a aplicar. Las observaciones originales y las entradas derivadas se conservan por separado. Los controles reservados adversos y todos los residuos/bordes siguen visibles. No sustituye un procesado aceptado.",
                "Spatial baseline estimated only in declared anchors [-2.2,−1.0] and [8.8,10.2] ppm; documentary review does not establish that they are signal-free. Phase unchanged: PHC0/PHC1 are not reapplied. Original observations and derived inverse inputs are retained separately. Adverse reserved controls and all residual/edge findings remain visible. Does not replace an accepted processing.") + "<br>" + E(preprocessing.Provenance) + "</p>");

        // The mass-model note appears only on the ZenteTix axis, which is the same condition that
        // triggers the mass validation at the start.
        if (options.Axis == "zentetix")
            html.Append("<p>" + ms("Masa aparente", "Apparent mass") + ": " + E(run.Plan.Mass.Model) +
                " · η=" + F(run.Plan.Mass.ViscosityPaS) + " Pa·s · " + E(run.Plan.Mass.Provenance) +
                ". " + ms("La calibración lineal diluida no valida masas absolutas de resinas ramificadas. Las columnas que solapan TTMS se muestran fuera de la conversión a masa, no se borran de la revisión.", "A dilute linear-polymer calibration does not validate absolute masses of branched resins. Columns overlapping TTMS are marked outside mass conversion, not deleted from the revision.") + "</p>");

        // The header cells here must match the cells appended per row below. The two support
        // columns are added by the next line under the same condition as the row cells.
        html.Append("<h2>" + ms("Tabla 1. Rampas y correcciones conservadas", "Table 1. Preserved ramps and corrections") + "</h2>" +
            "<div class=\"table\"><table><thead><tr><th>" + ms("Muestra / rampa", "Sample / ramp") + "</th><th>" + ms("Estado", "Status") + "</th>" +
            "<th>TE / K</th><th>fTTMS</th><th>293/TE</th><th>" + ms("Factor total", "Total factor") + "</th><th>" + ms("Observaciones", "Findings") + "</th>");
        if (support) html.Append("<th>" + ms("D medida efectiva / m² s⁻¹", "Effective measured D / m² s⁻¹") + "</th><th>" + ms("Propuesta y límites sin resolver", "Proposal and unresolved limits") + "</th>");
        html.Append("</tr></thead><tbody>");
        // Every result gets a row, whatever its status. Figures, by contrast, are drawn only for
        // completed results.
        foreach (var result in run.Results)
        {
            // A result without a correction shows an em dash in all four correction cells.
            // Diagnostics are joined in the report language.
            html.Append("<tr><td>").Append(E(result.SampleName)).Append(" · ").Append(E(Experiments(result)))
                .Append("<br><code>").Append(E(result.MemberId)).Append("</code></td><td>").Append(E(result.Status))
                .Append("</td><td>").Append(result.Correction is null ? "—" : F(result.Correction.TemperatureK))
                .Append("</td><td>").Append(result.Correction is null ? "—" : F(result.Correction.ReferenceFactor))
                .Append("</td><td>").Append(result.Correction is null ? "—" : F(result.Correction.TemperatureFactor))
                .Append("</td><td>").Append(result.Correction is null ? "—" : F(result.Correction.TotalFactor))
                .Append("</td><td>").Append(E(string.Join(" · ", result.Diagnostics.Select(d => es ? d.MessageEs : d.MessageEn))))
                .Append("</td>");
            if (support)
            {
                // Single requires exactly one support range per result member. A missing or
                // duplicated range throws.
                var range = run.Plan.AutomaticSupport!.Ranges.Single(r => r.MemberId == result.MemberId);
                // Bounds are read from the first measured chunk's request plan. A result with no
                // chunks shows a dash instead of bounds.
                var plan = result.MeasuredChunks.FirstOrDefault()?.Request.Plan;
                html.Append("<td>").Append(plan is null ? "—" : F(plan.MinimumD) + "–" + F(plan.MaximumD) + " · " + plan.GridSize)
                    .Append("</td><td>").Append(E(SupportStatus(range, es))).Append("<br>")
                    .Append(E(ms("Rápidas sin resolver: ", "Unresolved fast: ") + range.FastUnresolvedColumns + ms("; persistentes: ", "; persistent: ") + range.PersistentColumns))
                    .Append("<br><code>").Append(E(range.BoundHash)).Append("</code></td>");
            }
            html.Append("</tr>");
        }
        html.Append("</tbody></table></div>");
        // An empty TargetId selects every target. Otherwise only targets with that exact id are
        // kept.
        var targets = Targets(run, language).Where(t => options.TargetId.Length == 0 || t.Id == options.TargetId).ToArray();
        // A non-empty TargetId that matches nothing is an error, not an empty report.
        if (options.TargetId.Length != 0 && targets.Length == 0) throw new InvalidDataException("The selected map/average is not in this frozen revision.");
        // Figure numbers start at 1 and follow the order Targets yields: averages first, then
        // completed ramps.
        var index = 0;
        foreach (var target in targets)
        {
            // Allows a long multi-figure render to stop between figures.
            ct.ThrowIfCancellationRequested();
            html.Append("<p>").Append(ms("La figura ", "Figure ")).Append(++index).Append(ms(" muestra ", " shows "))
                .Append(E(target.Title)).Append(ms(" de la revisión ", " from revision "))
                .Append("<code>").Append(run.Id).Append("</code>.</p><figure>");
            // The caption repeats the same index used in the introductory paragraph, so text and
            // figure numbers agree.
            html.Append(Svg(run, target, language, options)); html.Append("<figcaption>")
                .Append(ms("Figura ", "Figure ")).Append(index).Append(". ").Append(E(target.Title))
                .Append(" · ").Append(options.Axis == "dosy" ? "DOSY" : "ZenteTix").Append(". ").Append(E(target.Notice))
                .Append("</figcaption></figure>");
            // Non-global exports add a fitted projection section per figure. A global export adds
            // a section only on the ZenteTix axis, and DOSY figures get none.
            if (options.ProjectionExport != "global") html.Append(ObservedProjectionReport.Section(ObservedProjectionReport.Fit(run, target.Id, ct), language, options.ProjectionExport, index, ct));
            else if (options.Axis == "zentetix") html.Append(ObservedProjectionReport.GlobalSection(run, target.Id, language));
        }

        // Closes the document opened by the initial StringBuilder.
        return html.Append("</body></html>").ToString();
    }

    /// <summary>
    /// Renders a single figure from a run without a surrounding project. The id must match exactly
    /// one target; an id shared by an average and a completed result makes SingleOrDefault throw.
    /// </summary>
    public static string RenderSvg(MapRunRevision run, string targetId, string language, MapViewOptions? options = null)
    {
        MapProjectCodec.ValidateRun(run);
        ValidateView(language, options ??= new());
        var target = Targets(run, language).SingleOrDefault(t => t.Id == targetId)
            ?? throw new InvalidDataException("Select a completed ramp map or stored sample average in this revision.");
        return Svg(run, target, language, options);
    }

    /// <summary>
    /// One drawable figure: its id for selection, caption title and notice, and the map frame whose
    /// arrays are plotted.
    /// </summary>
    private sealed record Target(string Id, string Title, string Notice, MapFrame Frame);

    /// <summary>
    /// Yields sample averages first, then completed ramp results. This order fixes figure numbering
    /// in Render. The text is Spanish only for "es".
    /// </summary>
    private static IEnumerable<Target> Targets(MapRunRevision run, string language)
    {
        var es = language == "es";
        foreach (var average in run.SampleAverages)
        {
            // Censored fractions are shown as percentages with up to three decimals. For example,
            // 0.0125 becomes "1.25%".
            var retained = string.Join(", ",
                average.CensoredFractions.Select(f => (100d * f).ToString("0.###", CultureInfo.InvariantCulture) + "%"));
            yield return new Target(average.Id, es
                    ? average.SampleName + " · promedio de " + average.MemberIds.Length + " rampas · pesos iguales"
                    : average.SampleName + " · average of " + average.MemberIds.Length + " ramps · equal weights",
                es ? "Soporte corregido común; sin extrapolar. Rampas seleccionadas excluidas: " + average.ExcludedMemberIds.Length + ". Señal censurada: " + retained + ". El panel conserva los espectros individuales de origen; no combina atenuaciones ni valores b."
                   : "Common corrected support; no extrapolation. Excluded selected ramps: " + average.ExcludedMemberIds.Length + ". Censored signal: " + retained + ". The panel retains individual source spectra, not pooled attenuation or b values.", average.Map);
        }
        // Only results with status "completed" become figures. The notice gathers just the
        // diagnostics with code "map.review".
        foreach (var result in run.Results.Where(r => r.Status == "completed"))
            yield return new Target(result.MemberId, result.SampleName + " · " + Experiments(result),
                string.Join(" · ", result.Diagnostics.Where(d => d.Code == "map.review")
                    .Select(d => es ? d.MessageEs : d.MessageEn)), result.Map);
    }

    /// <summary>
    /// Draws one figure into a fixed 1480-pixel-wide SVG. Its height grows by 110 when automatic
    /// support is present and by 150 when retained original inputs exist. All vertical positions
    /// below add these shifts, so the panels never overlap.
    /// </summary>
    private static string Svg(MapRunRevision run, Target target, string language, MapViewOptions view)
    {
        var es = language == "es"; bool mass = view.Axis == "zentetix"; var f = target.Frame;
        var average = run.SampleAverages.SingleOrDefault(a => a.Id == target.Id);
        // An average is drawn from the maps of its member results. Single throws if a member id
        // has no result.
        var panelFrames = average is null ? [f] : average.MemberIds.Select(id => run.Results.Single(r => r.MemberId == id).Map).ToArray();
        // Retained input means at least one panel frame kept its original acquired spectra
        // alongside derived inputs. That choice enables the extra 01b panel.
        bool retainedInput = panelFrames.Any(frame => frame.InputProcessing is not null);
        // Each entry is one spectrum along the ppm axis. Originals are used where a frame stored
        // them, and the frame's acquired spectra otherwise.
        var retainedPpm = retainedInput ? [.. panelFrames.SelectMany(frame => frame.InputProcessing?.OriginalAcquired ?? frame.Acquired)] : f.Acquired;
        string ms(string a, string b) => es ? a : b;
        int supportShift = run.Plan.AutomaticSupport is not null ? 110 : 0;
        double inputPanelShift = (retainedInput ? 150 : 0) + supportShift;
        // Vertical edges used for density widths become apparent masses on the ZenteTix axis.
        // Drawing positions still use the D edges.
        var verticalEdges = mass ? MapNumerics.ToMass(f.CellEdges, run.Plan.Mass) : f.CellEdges;
        // The full D range comes from the outermost cell edges. Its log ratio scales the vertical
        // axis.
        double lowerD = f.CellEdges[0], upperD = f.CellEdges[^1];
        double lnRange = Math.Log(upperD / lowerD);
        var viewport = view.Viewport ?? MapViewport.Full; viewport.Validate();
        // The ppm axis is drawn with higher ppm on the left. Viewport Left and Right are fractions
        // measured from the high edge. For example, edges 0 and 10 with Left 0.2 and Right 0.6
        // give ppmHi 8 and ppmLo 4.
        var (edgeHigh, edgeLow) = (f.PpmEdges[^1], f.PpmEdges[0]);
        var span = edgeHigh - edgeLow;
        var ppmHi = edgeHigh - viewport.Left * span;
        // When Right is exactly 1, the stored low edge is used directly instead of a recomputed
        // value.
        var ppmLo = viewport.Right == 1 ? edgeLow : edgeHigh - viewport.Right * span;
        var full = upperD;
        // Top and Bottom are fractions of the full log range, both measured down from the full
        // upper D. For example, D spanning 1e-11 to 1e-9 with Top 0.5 gives an upperD of 1e-10.
        if (viewport.Top != 0) upperD = Math.Exp(Math.Log(full) - viewport.Top * lnRange);
        if (viewport.Bottom != 1) lowerD = Math.Exp(Math.Log(full) - viewport.Bottom * lnRange);
        // The log span is recomputed for the zoomed range, because Py and the axis ticks use it.
        lnRange = Math.Log(upperD / lowerD);
        double top = 350 + inputPanelShift, bottom = 812 + inputPanelShift;
        // The mask is only ever true on the mass axis. There, a ppm column is masked when its cell
        // overlaps any reference interval of centre ± half-width, so TTMS-overlapping columns stay
        // out of the colour maximum and side sum.
        bool[] referenceMask = [.. f.PpmAxis.Select((_, x) => mass && f.ReferencePpm.Where((p, i) =>
            f.PpmEdges[x] < p + f.ReferenceHalfWidths[i] && f.PpmEdges[x + 1] > p - f.ReferenceHalfWidths[i]).Any())];
        // Density is the integrated amplitude divided by the ppm width and by the absolute log
        // width of the vertical cell. For example, amplitude 2 in a 0.5 ppm cell one e-fold tall
        // gives 4. Indexing is [ppm column][vertical cell].
        var amplitudes = f.IntegratedAmplitudes.Select((column, x) => column.Select((a, y) =>
            a / (f.PpmEdges[x + 1] - f.PpmEdges[x]) /
            Math.Abs(Math.Log(verticalEdges[y + 1] / verticalEdges[y]))).ToArray()).ToArray();
        // The colour maximum ignores masked columns and falls back to 0 when there are no values,
        // in which case no cell is drawn.
        double maximum = amplitudes.SelectMany((column, x) => referenceMask[x] ? [] : column).DefaultIfEmpty(0).Max();
        // The side projection sums unmasked columns for each vertical cell and divides by that
        // cell's log width only, not by ppm width.
        double[] side = [.. Enumerable.Range(0, f.DiffusionAxis.Length).Select(y =>
            f.IntegratedAmplitudes.Select((column, x) => referenceMask[x] ? 0 : column[y]).Sum() /
            Math.Abs(Math.Log(verticalEdges[y + 1] / verticalEdges[y])))];
        double sideMaximum = side.DefaultIfEmpty(0).Max();
        // A non-finite density cannot become a valid plot. Retain the already computed arrays
        // untouched and refuse the derived geometry before it can be serialized as NaN/Infinity.
        if (!double.IsFinite(maximum) || !double.IsFinite(sideMaximum))
            throw new InvalidDataException("Map density is outside finite rendering support; the scientific arrays were not rescaled or changed.");
        // Complete-grid integrals for the reference-overlap share.
        double signalIntegral = f.IntegratedAmplitudes.Sum(c => c.Sum());
        double overlaIntegral = f.IntegratedAmplitudes.Where((_, x) => referenceMask[x]).Sum(c => c.Sum());

        // The data-plot attribute records the pixel rectangle of the map plot: left, top, right
        // and bottom.
        var s = new StringBuilder("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"1480\" height=\"" + (980 + inputPanelShift) +
            "\" viewBox=\"0 0 1480 " + (980 + inputPanelShift) + "\" data-plot=\"115 " + N(top) + " 1190 " + N(bottom) +
            "\" role=\"img\" aria-label=\"" + E(target.Title) + "\">");
        // Negative widths or heights are clamped to zero, so reversed coordinates draw nothing
        // instead of producing invalid SVG.
        void Rect(double x, double y, double w, double h, string fill, string stroke = "none") => s.Append("<rect x=\"" + N(x) + "\" y=\"" + N(y) + "\" width=\"" + N(Math.Max(0, w)) + "\" height=\"" + N(Math.Max(0, h)) + "\" fill=\"" + fill + "\" stroke=\"" + stroke + "\"/>");
        void Line(double x1, double y1, double x2, double y2, string stroke, double width = 1) => s.Append("<line x1=\"" + N(x1) + "\" y1=\"" + N(y1) + "\" x2=\"" + N(x2) + "\" y2=\"" + N(y2) + "\" stroke=\"" + stroke + "\" stroke-width=\"" + N(width) + "\"/>");
        void Text(double x, double y, string t, double size = 15, string color = "#19384b", string anchor = "start") => s.Append("<text x=\"" + N(x) + "\" y=\"" + N(y) + "\" font-family=\"Segoe UI,Arial,sans-serif\" font-size=\"" + N(size) + "\" fill=\"" + color + "\" text-anchor=\"" + anchor + "\">" + E(t) + "</text>");
        void Polyline(IEnumerable<(double X, double Y)> points, string color, double width = 1) => s.Append("<polyline points=\"" + string.Join(" ", points.Select(p => p.X.ToString("0.###", CultureInfo.InvariantCulture) + "," + p.Y.ToString("0.###", CultureInfo.InvariantCulture))) + "\" fill=\"none\" stroke=\"" + color + "\" stroke-width=\"" + N(width) + "\"/>");

        Rect(0, 0, 1480, 980 + inputPanelShift, "#ffffff"); Rect(22, 18, 1436, 88, "#eef6f8"); Rect(22, 18, 5, 88, "#07827e");
        Text(43, 49, (mass ? "ZenteTix" : "DOSY") + " · " + target.Title, 23, "#19384b");
        Text(43, 74, ms("Revisión: ", "Revision: ") + run.Id + " · " + run.Plan.Analysis.Method +
            " · " + run.Plan.Columns + " ppm × " + run.Plan.Analysis.GridSize + " D", 14);
        // For an average, the banner lists each member's censored percentage with up to two
        // decimals, plus the count of excluded ramps.
        var supportText = average is null
            ? ms("Soporte completo guardado · no se extrapolan colas", "Full saved support · no tail extrapolation")
            : ms("Soporte D corregido común · señal censurada por rampa (%): ", "Common corrected D support · censored signal per ramp (%): ")
              + string.Join(" / ", average.CensoredFractions.Select(value => (100d * value).ToString("0.##", CultureInfo.InvariantCulture)))
              + ms(" · rampas excluidas: ", " · excluded ramps: ") + average.ExcludedMemberIds.Length;
        // Under any zoom, the banner text is replaced by the zoom notice.
        if (viewport != MapViewport.Full) supportText = ms(
            "ZOOM VISUAL · δ/proyección superior y eje log/proyección lateral sincronizados. Colores y suma lateral del mapa completo; sin reinvertir.",
            "DISPLAY ZOOM · δ/top spectrum and log axis/side projection linked. Colour scale and side sum from full map; no inversion.");
        Text(43, 95, supportText, 13, "#526f80");
        var automatic = run.Plan.AutomaticSupport;
        // The support band is drawn only when the plan carries automatic support. It fills the 110
        // pixels reserved by supportShift.
        if (automatic is not null)
        {
            var members = average is null ? [target.Id] : average.MemberIds;
            var results = members.Select(id => run.Results.Single(r => r.MemberId == id)).ToArray();
            var ranges = members.Select(id => automatic.Ranges.Single(r => r.MemberId == id)).ToArray();
            // Each member result must have at least one measured chunk here. The table instead
            // shows a dash when there are none.
            var plans = results.Select(r => r.MeasuredChunks[0].Request.Plan).ToArray();
            // The displayed range spans the smallest minimum and the largest maximum across
            // members, so for an average it is an envelope, not a common range.
            var dosyRange = F(plans.Min(p => p.MinimumD)) + "–" + F(plans.Max(p => p.MaximumD)) + " m²/s";
            Rect(22, 113, 1436, 101, "#fff8e7", "#ead6ad");
            Text(43, 136, (average is null
                    ? ms("D MEDIDA EFECTIVA DE ESTA RAMPA: ", "THIS RAMP'S EFFECTIVE MEASURED D: ")
                    : ms("UNIÓN DE SOPORTES MEDIDOS DE LAS RAMPAS: ", "UNION OF MEMBER MEASURED-D SUPPORTS: ")) + dosyRange, 14, "#785115");
            Text(43, 159, average is null ? SupportStatus(ranges[0], es)
                : ms("Cada rampa conserva su eje; la tabla identifica sus límites. El mapa usa sólo el soporte corregido común.",
                    "Each ramp retains its own axis; the table identifies its bounds. The map uses only common corrected support."), 13);
            // Counts are totalled across all members of an average, or are the single ramp's own
            // counts.
            Text(43, 182, ms("Ajustes diagnósticos de rango, no componentes: ", "Range-diagnostic fits, not components: ") + ranges.Sum(r => r.QualifiedFits)
                + ms(" · rápidas sin resolver: ", " · unresolved fast: ") + ranges.Sum(r => r.FastUnresolvedColumns)
                + ms(" · persistentes: ", " · persistent: ") + ranges.Sum(r => r.PersistentColumns), 13);
            Text(43, 205, ms("Heurística b, no cola cerrada ni aceptación: residuos 3 % y bordes 1 % sin cambios; ruido desconocido.",
                "b heuristic, not tail closure or acceptance: unchanged 3% residual and 1% endpoint rules; noise unknown."), 13);
        }
        Rect(100, 127 + supportShift, 1105, 172, "#f2f7fb", "#cfdee8");
        Text(115, 151 + supportShift, (retainedInput
                ? ms("01  ESPECTROS ORIGINALES CONSERVADOS · ", "01  RETAINED ORIGINAL SPECTRA · ")
                : ms("01  ESPECTROS ADQUIRIDOS · ", "01  ACQUIRED SPECTRA · "))
            + retainedPpm.Length + ms(" observaciones firmadas", " signed observations"), 16);
        // When retained originals exist, the scale is computed from originals and derived inputs
        // together, so both spectrum panels share one vertical range.
        var ys = SignedRegionDiagnostic.Scale(f.PpmAxis, retainedInput ? [.. retainedPpm, .. f.Acquired] : retainedPpm, view);
        // Maps a value into a 95-pixel band whose bottom sits at 270 plus the support shift. The
        // lowest bound lands on that bottom.
        double Coordinate(double a) => 270 + supportShift - Normalise(a) * 95;
        // Draws one spectrum as one or more polylines. Points are clipped horizontally to the
        // plot's 115–1190 pixel band and vertically to the scale bounds, and a new polyline starts
        // wherever the trace leaves the range.
        void Trace(double[] values, Func<double, double> coordinate, string colour)
        {
            var segment = new List<(double X, double Y)>();
            double low = ys.Bounds.Low, high = ys.Bounds.High;
            void Segment()
            {
                if (segment.Count > 1) Polyline(segment, colour, 0.8);
                segment.Clear();
            }
            // Each step handles the segment between samples k-1 and k, so at least two values are
            // needed to draw anything.
            for (int k = 1; k < values.Length; k++)
            {
                double a = values[k - 1], b = values[k];
                double x0 = Px(f.PpmAxis[k - 1]), x1 = Px(f.PpmAxis[k]);
                // A segment entirely left or right of the plot ends the current polyline.
                if (Math.Max(x0, x1) < 115 || Math.Min(x0, x1) > 1190) { Segment(); continue; }
                // Px puts higher ppm further left. For an ascending PpmAxis, the start can lie
                // past the right edge and the end past the left edge. The value at each crossing
                // is found by linear interpolation on the unclipped segment.
                if (x0 > 1190 || x1 < 115)
                {
                    double originX = x0, originY = a;
                    if (x0 > 1190) { a = Interpolate(1190, originX, originY, x1, b); x0 = 1190; }
                    if (x1 < 115) { b = Interpolate(115, originX, originY, x1, b); x1 = 115; }
                }
                // A segment wholly above or wholly below the scale breaks the trace instead of
                // drawing along the bound.
                if (a < low && b < low || a > high && b > high) { Segment(); continue; }
                double clampedA = Math.Clamp(a, low, high), clampedB = Math.Clamp(b, low, high);
                // A new polyline starts where the segment enters the bounds. BoundedX finds that
                // crossing.
                if (segment.Count == 0) segment.Add((BoundedX(clampedA, a, b, x0, x1), coordinate(clampedA)));
                segment.Add((a == b ? x1 : BoundedX(clampedB, a, b, x0, x1), coordinate(clampedB)));
                // If the end was clamped, the trace left the bounds here, so the polyline is
                // closed and the next one restarts at the next entry.
                if (clampedB != b) Segment();
            }
            Segment();
        }
        // Marks ppm positions whose values fall off scale with a small chevron, but only inside
        // the visible ppm range. A direction of +1 draws an upward caret at the top edge; -1 draws
        // a downward caret at the bottom edge.
        void ClipOutlier(double y, double direction, double[] ppms)
        {
            foreach (var ppm in ppms.Where(p => p >= ppmLo && p <= ppmHi))
            {
                double x = Px(ppm);
                Line(x - 3, y + direction * 4, x, y, "#b24300", 2);
                Line(x, y, x + 3, y + direction * 4, "#b24300", 2);
            }
        }
        // The zero line is drawn only when zero lies within the scale bounds.
        if (ys.Bounds.Low <= 0 && ys.Bounds.High >= 0) Line(115, Coordinate(0), 1190, Coordinate(0), "#b5cbd6");
        for (int i = 0; i < retainedPpm.Length; i++) {
            // Colours cycle every three spectra.
            string colour = i % 3 == 0 ? "#4268df" : i % 3 == 1 ? "#008f92" : "#e48a21";
            Trace(retainedPpm[i], Coordinate, colour);
        }
        // A manual scale pinned to the shared bounds makes clip markers refer to the same range
        // the traces were drawn with.
        var boundedViewport = new MapViewOptions
        {
            SpectrumScale = "manual",
            SpectrumLow = ys.Bounds.Low,
            SpectrumHigh = ys.Bounds.High
        };
        // Without retained input, ys was already computed from these spectra, so it is reused.
        var panelScale = retainedInput ? SignedRegionDiagnostic.Scale(f.PpmAxis, retainedPpm, boundedViewport) : ys;
        ClipOutlier(175 + supportShift, 1, panelScale.ClippedHighPpm);
        ClipOutlier(270 + supportShift, -1, panelScale.ClippedLowPpm);
        // Values outside the bounds are clamped to 0 or 1 before the band mapping.
        double Normalise(double value) => (Math.Clamp(value, ys.Bounds.Low, ys.Bounds.High) - ys.Bounds.Low) / (ys.Bounds.High - ys.Bounds.Low);
        var scaleName = view.SpectrumScale switch
        {
            "manual" => ms("manual", "manual"), "full" => ms("completa", "full"),
            _ => ys.AutomaticDetail ? ms("automática · detalle fuera de ±0,10 ppm", "auto · detail outside ±0.10 ppm") : ms("automática · completa", "auto · full")
        };
        Text(115, 290 + supportShift, "Y: " + scaleName + " [" + F(ys.Bounds.Low) + ", " + F(ys.Bounds.High) + "] · "
            + ms("marcas = fuera de escala; datos intactos", "markers = off scale; data unchanged"), 12, "#526f80");
        // The derived-input panel uses a 73-pixel band ending at 422 plus the support shift, with
        // the same bounds as the originals.
        if (retainedInput)
        {
            Rect(100, 307 + supportShift, 1105, 138, "#f0f8f6", "#bfdbd7");
            Text(115, 329 + supportShift, ms("01b  ENTRADAS DERIVADAS PARA LA INVERSIÓN · baseline comparativa; fase intacta",
                "01b  DERIVED INVERSE INPUTS · comparative baseline; phase unchanged"), 15, "#086c68");
            if (ys.Bounds.Low <= 0 && ys.Bounds.High >= 0) Line(115, 422 + supportShift - Normalise(0) * 73, 1190, 422 + supportShift - Normalise(0) * 73, "#b5cbd6");
            double Coordinate2(double value) => 422 + supportShift - Normalise(value) * 73;
            foreach (var column in f.Acquired)
                Trace(column, Coordinate2, "#008f92");
            var derivedScale = SignedRegionDiagnostic.Scale(f.PpmAxis, f.Acquired, boundedViewport);
            ClipOutlier(349 + supportShift, 1, derivedScale.ClippedHighPpm);
            ClipOutlier(422 + supportShift, -1, derivedScale.ClippedLowPpm);
            Text(115, 439 + supportShift, ms("Misma escala que originales; signo conservado. No es una corrección de fase ni aceptación experimental.",
                "Same scale as originals; signed values retained. Not phase correction or experimental acceptance."), 12, "#526f80");
        }
        Text(1230, 150 + supportShift, mass ? "I / (Δppm Δln M)" : "I / (Δppm Δln D)", 13, "#526f80");
        // The colour bar uses 40 swatches with the same square-root mapping as the cells. Swatch 0
        // is #DDF5F5 and swatch 39 is #2259C3.
        for (int i = 0; i < 40; i++)
        {
            var q = Math.Sqrt(i / 39d);
            int rr = (int)Math.Round(221 - 187 * q), gg = (int)Math.Round(245 - 156 * q), bb = (int)Math.Round(245 - 50 * q);
            Rect(1230 + i * 190d / 40, 164 + supportShift, 4.85, 12, $"#{rr:X2}{gg:X2}{bb:X2}", "none");
        }
        Text(1230, 195 + supportShift, ms("0–100 % del máximo", "0–100% of maximum"), 12, "#526f80");
        Text(1230, 216 + supportShift, ms("Color ∝ √densidad", "Colour ∝ √density"), 12, "#526f80");
        Text(115, 330 + inputPanelShift, ms("02  MAPA ", "02  MAP ") + (mass ? "ZenteTix · " + ms("masa aparente / Da", "apparent mass / Da") : "DOSY · D / m² s⁻¹"), 18, "#19384b");
        Text(1230, 330 + inputPanelShift, mass ? "Σ I / Δln M" : "Σ I / Δln D", 15);

        Rect(115, top, 1075, bottom - top, "#ffffff", "#9db4c2");
        // ppmHi maps to pixel 115 and ppmLo to pixel 1190.
        double Px(double ppm) => 115 + (ppmHi - ppm) / (ppmHi - ppmLo) * 1075;
        // The vertical axis is logarithmic in D, with upperD at the top and lowerD at the bottom.
        double Py(double d) => top + Math.Log(upperD / d) / lnRange * (bottom - top);
        // Here y walks ppm columns and x walks vertical cells, the reverse of their screen axes.
        for (int y = 0; y < f.PpmAxis.Length; y++)
        {
            for (int x = 0; x < f.DiffusionAxis.Length; x++)
            {
                // A cell is skipped when its column is masked, when there is no positive maximum,
                // when it is below the visual threshold, or when it lies outside the viewport. For
                // example, with a threshold of 5, a density at 4 % of the maximum is not drawn.
                if (referenceMask[y] || maximum <= 0 || amplitudes[y][x] / maximum * 100 < view.ThresholdPercent ||
                    f.PpmEdges[y] >= ppmHi || f.PpmEdges[y + 1] <= ppmLo || f.CellEdges[x] >= upperD || f.CellEdges[x + 1] <= lowerD) continue;
                // Colour intensity follows the square root of the density share of the maximum,
                // which lifts weak cells.
                var unit = Math.Sqrt(Math.Clamp(amplitudes[y][x] / maximum, 0, 1));
                int rr = (int)Math.Round(221 - 187 * unit), gg = (int)Math.Round(245 - 156 * unit), bb = (int)Math.Round(245 - 50 * unit);
                // Cells cut by the viewport are clipped to it before conversion, so rectangles
                // never extend past the plot.
                var px0 = Px(Math.Min(ppmHi, f.PpmEdges[y + 1]));
                var px1 = Px(Math.Max(ppmLo, f.PpmEdges[y]));
                var pyTop = Py(Math.Min(upperD, f.CellEdges[x + 1]));
                var pyBottom = Py(Math.Max(lowerD, f.CellEdges[x]));
                Rect(px0, pyTop, px1 - px0, pyBottom - pyTop, $"#{rr:X2}{gg:X2}{bb:X2}");
            }
        }
        // Six gridlines split the visible log range evenly. On the mass axis, labels convert each
        // D through the mass model.
        for (int i = 0; i <= 5; i++)
        {
            double d = Math.Exp(Math.Log(upperD) - lnRange * i / 5), y = top + (bottom - top) * i / 5;
            Line(115, y, 1190, y, "#d9e5ed");
            double axisValue = mass ? MapNumerics.ToMass([d], run.Plan.Mass)[0] : d;
            Text(103, y + 5, axisValue.ToString("0.###E+0", CultureInfo.InvariantCulture), 13, "#19384b", "end");
        }
        // Seven ppm ticks run from ppmHi to ppmLo.
        for (int i = 0; i <= 6; i++)
        {
            double ppm = ppmHi - (ppmHi - ppmLo) * i / 6, x = Px(ppm);
            Line(x, top, x, bottom, "#d9e5ed");
            Text(x, 837 + inputPanelShift, ppm.ToString("0.###", CultureInfo.InvariantCulture), 13, "#19384b", "middle");
        }
        Text(652.5, 864 + inputPanelShift, "δ / ppm", 17, "#19384b", "middle");
        Line(1230, top, 1230, bottom, "#9db4c2");
        foreach (var fraction in new[] { 0d, .5, 1d })
        {
            var xTick = 1230 + fraction * 190;
            Line(xTick, top, xTick, bottom, "#e6edf1");
            Text(xTick, 837 + inputPanelShift, (100 * fraction).ToString("0", CultureInfo.InvariantCulture), 12, "#526f80", "middle");
        }
        // The side projection is drawn as steps: each visible cell gives two points at the same x
        // across its clipped height. It is scaled to the full-map side maximum even when zoomed.
        // maximumSafe is a local function declared further down.
        Polyline(Enumerable.Range(0, f.DiffusionAxis.Length).Where(y => f.CellEdges[y] < upperD && f.CellEdges[y + 1] > lowerD)
            .SelectMany(y => { var x = 1230 + (maximumSafe() > 0 ? side[y] / maximumSafe() : 0) * 190; return new[] { (x, Py(Math.Max(lowerD, f.CellEdges[y]))), (x, Py(Math.Min(upperD, f.CellEdges[y + 1]))) }; }),
            "#4268df", 2);
        Text(1230, 861 + inputPanelShift, ms("% máximo común", "% common maximum"), 12, "#526f80");
        // An endpoint is flagged when the first or last vertical cell holds at least 1 % of the
        // side maximum. For example, with a maximum of 200 and a first cell of 3, 3 ≥ 2, so it is
        // flagged.
        var sideLow = side[0]; var sideHigh = side[^1];
        if (sideMaximum > 0 && (sideLow >= .01 * sideMaximum || sideHigh >= .01 * sideMaximum))
            Text(115, 890 + inputPanelShift, ms("REVISAR BORDE: queda señal en un extremo; no se inventa la cola ni se considera cerrada.",
                "EDGE REVIEW: signal remains at an endpoint; no tail is invented or considered closed."), 14, "#a36916");
        // A marker circle is drawn at an endpoint only when that end is not zoomed away: Bottom
        // must be 1 for the lowest cell and Top must be 0 for the highest.
        foreach (var end in new[] { 0, side.Length - 1 })
            if ((end == 0 ? viewport.Bottom == 1 : viewport.Top == 0) && sideMaximum > 0 && side[end] >= .01 * sideMaximum)
                s.Append("<circle cx=\"" + N(1230 + (side[end] / sideMaximum) * 190) + "\" cy=\"" + N(end == 0 ? bottom : top) + "\" r=\"4\" fill=\"#d49b36\" stroke=\"#a36916\"/>");
        double maximumSafe() => sideMaximum;
        // On the mass axis, masked columns within view are covered with a hatched band instead of
        // coloured cells.
        if (mass) for (int x = 0; x < referenceMask.Length; x++) if (referenceMask[x] && f.PpmEdges[x] < ppmHi && f.PpmEdges[x + 1] > ppmLo)
        {
            var x0 = Px(Math.Min(ppmHi, f.PpmEdges[x + 1]));
            var x1 = Px(Math.Max(ppmLo, f.PpmEdges[x]));
            Rect(x0, top, x1 - x0, bottom - top, "#e8f2f0");
            for (double y = top; y < bottom; y += 20) Line(x0, y, x1, Math.Min(bottom, y + 12), "#c2d8d3");
        }
        // Each reference gets a line in the spectrum panel and a label above the map. Off-plot
        // references are skipped.
        for (int i = 0; i < f.ReferencePpm.Length; i++)
        {
            var x = Px(f.ReferencePpm[i]);
            if (x < 115 || x > 1190) continue;
            Line(x, 165 + supportShift, x, 275 + supportShift, "#078b83");
            var rawLabel = f.ReferenceLabels[i];
            // Two known English label forms are translated for Spanish; any other label is shown
            // as stored.
            var label = rawLabel.StartsWith("TTMS · source factor", StringComparison.Ordinal) ? ms("TTMS · factor de origen; D local no disponible", "TTMS · source factor; local D unavailable")
                : rawLabel.EndsWith(" ramps", StringComparison.Ordinal) ? ms(rawLabel.Replace(" ramps", " rampas", StringComparison.Ordinal), rawLabel) : rawLabel;
            Text(Math.Clamp(x, 235, 970), 317 + inputPanelShift, mass ? ms("TTMS · fuera de conversión a masa", "TTMS · outside mass conversion") : label, 12, "#078b83", "start");
            // A corrected reference D is circled only on the DOSY axis and only when it lies
            // inside the visible D range.
            if (!mass && f.ReferenceCorrectedD[i] is { } d && d >= lowerD && d <= upperD)
                s.Append("<circle cx=\"" + N(x) + "\" cy=\"" + N(Py(d)) + "\" r=\"6\" fill=\"#ffffff\" stroke=\"#078b83\" stroke-width=\"2\"/>");
        }
        Text(115, 914 + inputPanelShift, ms("Umbral sólo visual: ", "Visibility-only threshold: ") + F(view.ThresholdPercent) + ms(" % · proyección = suma exacta de celdas; ruido desconocido",
            "% · projection = exact cell sum; noise compatibility unknown"), 13, "#526f80");
        // The overlap share is the masked integral over the full integral. For example, 20 of 400
        // gives 5. It is 0 when there is no positive signal.
        Text(115, 936 + inputPanelShift, mass
            ? ms("Columnas que solapan la referencia, no convertidas: ", "Reference-overlap columns, not mass-converted: ") + N(signalIntegral > 0 ? 100 * overlaIntegral / signalIntegral : 0) + ms(" % de señal integrada; posible mezcla no asignada.", "% of integrated signal; possible mixture remains unassigned.")
            : ms("Azul = señal integrada por volumen ppm × ln D. TTMS transferido: no se inventa D local.",
                "Blue = integrated signal per ppm × ln D volume. Transferred TTMS: local D is not invented."), 13, "#526f80");
        Text(115, 962 + inputPanelShift, "SHA-256 " + run.ScientificHash, 11, "#526f80");
        return s.Append("</svg>").ToString();
    }

    /// <summary>
    /// Accepts only "es" or "en", the dosy or zentetix axis, a finite threshold from 0 to 100 and a
    /// non-null TargetId. Every failure raises the same exception.
    /// </summary>
    private static void ValidateView(string language, MapViewOptions? view)
    {
        bool invalid = language is not ("es" or "en") || view is null || view.Axis is not ("dosy" or "zentetix") ||
                       !double.IsFinite(view.ThresholdPercent) || view.ThresholdPercent is < 0 or > 100 || view.TargetId is null;
        if (invalid) throw new InvalidDataException("Unsupported map language, axis, target or visual threshold.");
    }

    /// <summary>
    /// Shows the span of acquisition experiment numbers from lowest to highest, or a fixed row
    /// label when none are listed.
    /// </summary>
    private static string Experiments(MapMemberResult result) => result.Member.AcquisitionExperiments.Length == 0
        ? "2rr rows / filas" : "exp. " + result.Member.AcquisitionExperiments.Min() + "–" + result.Member.AcquisitionExperiments.Max();

    /// <summary>
    /// A blocked status wins. Otherwise, the text depends on whether any multi-point fit qualified.
    /// </summary>
    private static string SupportStatus(MapSupportRange range, bool es) => range.Status switch
    {
        "blocked" => es ? "Propuesta bloqueada; sin soporte inventado" : "Blocked proposal; no invented support",
        _ when range.QualifiedFits != 0 => es ? "Propuesta operativa contrastada con pendientes multipunto; no aceptación de componentes" : "Operational proposal checked against multi-point slopes; not component acceptance",
        _ => es ? "Propuesta sólo operativa de b: ninguna pendiente multipunto admisible; requiere revisión"
                 : "Operator-only b proposal: no qualifying multi-point slope; review required"
    };

    /// <summary>
    /// Used for every text node and attribute built from stored strings in SVG text and captions.
    /// </summary>
    private static string E(string value) => WebUtility.HtmlEncode(value);
    /// <summary>
    /// Invariant culture keeps decimal points stable regardless of the machine's locale.
    /// </summary>
    private static string F(double value) => value.ToString("G8", CultureInfo.InvariantCulture);
    /// <summary>
    /// Coordinates are rounded to at most three decimals. For example, 12.34567 becomes "12.346".
    /// </summary>
    private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Linear interpolation of y at x along the line from (x0, y0) to (x1, y1).
    /// </summary>
    private static double Interpolate(double x, double x0, double y0, double x1, double y1)
    {
        double t = (x - x0) / (x1 - x0);
        return (1 - t) * y0 + t * y1;
    }

    /// <summary>
    /// Returns the x at which the segment from (x0, a) to (x1, b) reaches value, clamped to the
    /// segment. Dividing by the larger magnitude keeps very large values from overflowing. For
    /// example, a 0, b 4, value 1 and x from 100 to 200 gives t 0.25 and x 125.
    /// </summary>
    private static double BoundedX(double value, double a, double b, double x0, double x1)
    {
        // Exact endpoints return directly. This also covers a equal to b, where t would otherwise
        // divide by zero.
        if (value == a) return x0;
        if (value == b) return x1;
        double scale = Math.Max(Math.Abs(a), Math.Abs(b));
        double t = (value / scale - a / scale) / (b / scale - a / scale);
        return x0 + (x1 - x0) * Math.Clamp(t, 0, 1);
    }
}
