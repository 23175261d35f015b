/*
 * Builds a single HTML page with inline CSS and SVG charts from a batch project's active revision,
 * in Spanish or English. Render checks the language and round-trips the project through
 * BatchProjectCodec. It then appends, in a fixed order: a header with hashes and the inversion
 * plan, three tables, numbered figures for each measured signal and each reference archive,
 * per-ramp diagnostics and a closing notice. Label builds the ramp identity text that tables,
 * figures and sections share. Plot and Scaled turn arrays into SVG line charts, and H HTML-encodes
 * text taken from the project before it enters the markup.
 */
namespace PelbeTor.Continuum.Batch;
using System.Globalization;using System.Net;using System.Text;using PelbeTor.Continuum.Contracts;
/// <summary>Escaped bounded non-2D distribution pages. Inversion recipe records its
/// own measured-D output axis; corrected figures draw Bruker's measured D support x fRef x fT.
/// They preserve observations, signs, residuals, signal identity and available receipts.</summary>
public static class BatchFrozenReport{private static string H(string s)=>WebUtility.HtmlEncode(s);
 /// <summary>
 /// Formats an optional number with seven significant digits in the invariant culture, or as an em
 /// dash when it is null, so a missing value never shows as zero.
 /// </summary>
 private static string N(double?x)=>x==null?"—":x.Value.ToString("G7",CultureInfo.InvariantCulture);
 /// <summary>
 /// Formats SVG coordinates with at most three decimals and a dot separator in every culture,
 /// keeping attribute values valid and the output short.
 /// </summary>
 private static string F(double x)=>x.ToString("0.###",CultureInfo.InvariantCulture);
 public static string Render(BatchProjectDocument project,string language)
 {
  // Only the two languages the T helper can choose between are accepted; any other code, including
  // null or a different casing, stops the export before output is built.
  if(language!="es"&&language!="en")throw new InvalidDataException("Language must be es or en.");
  // Renders from the object the codec parses back from its own serialization rather than from the
  // caller's instance, so the page shows the project as the codec reads it.
  project=BatchProjectCodec.Parse(BatchProjectCodec.Serialize(project));
  // SingleOrDefault gives null when no revision carries the active id, which becomes a data error
  // here; if two revisions share that id, SingleOrDefault throws instead.
  var rev=project.Revisions.SingleOrDefault(r=>r.Id==project.ActiveRevisionId)??throw new InvalidDataException("No visible archived batch revision to export.");
  // T returns its first argument for Spanish and its second for English, so each bilingual text
  // appears as a Spanish/English pair.
  var es=language=="es"; string T(string a,string b)=>es?a:b;
  var sb=new StringBuilder(
    $"<!doctype html><html lang=\"{language}\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>Continuum · {H(project.ProjectName)}</title>");
  sb.Append("<style>body{font:15px/1.55 'Segoe UI',Arial,sans-serif;color:#173247;background:#eff4f8;margin:0}main{max-width:1180px;background:white;margin:28px auto;padding:36px;border:1px solid #d9e5ed;border-radius:14px}header{border-bottom:3px solid #00867c;margin-bottom:22px;padding-bottom:18px}h1{font-size:30px;margin:6px 0;color:#006b70}h2{font-size:20px;margin-top:30px}small,.muted{color:#5c7488}.notice{border-left:4px solid #b27b13;background:#fff4da;padding:14px 18px}code{font-size:12px;overflow-wrap:anywhere}.table{overflow:auto}table{border-collapse:collapse;width:100%;font-variant-numeric:tabular-nums}th,td{text-align:left;padding:10px 8px;border-bottom:1px solid #dbe5ed}th{background:#edf5f8}figure{margin:28px 0;break-inside:avoid}.plots{display:grid;grid-template-columns:1fr 1fr;gap:18px}.plot{border:1px solid #d8e5ed;border-radius:10px;padding:12px;min-width:0}svg{width:100%;height:auto;display:block}svg text{font:12px 'Segoe UI',Arial;fill:#426075}figcaption{font-size:13px;line-height:1.5;padding-top:10px}.blocked{color:#9a5d08}.meta{overflow-wrap:anywhere;font-size:13px;line-height:1.7}@media(max-width:760px){main{margin:0;padding:17px;border:0;border-radius:0}.plots{grid-template-columns:1fr}}@media print{body{background:white}main{padding:8mm;border:0;margin:0;max-width:none}.table{overflow:visible}thead{display:table-header-group}td,th{font-size:10px;padding:7px 4px}.plots{grid-template-columns:1fr 1fr}figure{page-break-inside:avoid}}</style></head><body><main>");
  sb.Append($"<header><div style=\"display:flex;align-items:center\">{ContinuumReportBrand.Mark()}<small>PELBETOR CONTINUUM · PHASE 2 DEVELOPMENT</small></div><h1>{T("Informe de lote · difusión y corrección TTMS/temperatura","Batch report · diffusion and TTMS/temperature correction")}</h1><p>{H(project.ProjectName)}</p></header><p class=\"notice\">{T("Desarrollo local: lectura Bruker y distribuciones por señal. No son mapas DOSY/ZenteTix 2D ni validación experimental. No se calculan Mn, Mw ni dispersidad: no hay respuesta por masa/número ni calibración D→M declarada en esta fase.","Local development: Bruker reading and per-signal distributions. Not 2D DOSY/ZenteTix maps or experimental validation. Mn, Mw and dispersity are not calculated: no mass/number response or D→M calibration is declared in this phase.")}</p>");
  // CreatedUtc uses the "O" round-trip format, so the timestamp keeps full precision and its
  // offset.
  sb.Append($"<div class=\"meta\">{T("Revisión visible","Visible revision")}: <code>{H(rev.Id)}</code> · {rev.CreatedUtc:O}<br>{T("Importación","Import")}: <code>{H(project.ImportHash)}</code><br>SHA-256 {T("científico","scientific")}: <code>{H(rev.ScientificHash)}</code><br>{T("Receta efectiva · D medido antes de correcciones","Effective recipe · measured D before corrections")}: {H(rev.Plan.Method)}, D {N(rev.Plan.MinimumD)}–{N(rev.Plan.MaximumD)} m²/s, {rev.Plan.GridSize} {T("celdas","cells")}, λ={N(rev.Plan.Lambda)}, L{rev.Plan.RegularizationOrder}.</div>");
  sb.Append($"<h2>{T("Tabla 1. Resumen global por muestra","Table 1. Global summary by sample")}</h2><div class=\"table\"><table><thead><tr><th>{T("Muestra","Sample")}</th><th>{T("Rampas completadas / seleccionadas","Completed / selected ramps")}</th><th>{T("Señales con D","Signals with D")}</th><th>{T("Media D corregida ± DE entre señales / m² s⁻¹","Mean corrected D ± between-signal SD / m² s⁻¹")}</th></tr></thead><tbody>");
  // Results are grouped by SampleId, but each row shows the first member's SampleName, so a sample
  // appears once even when several ramps carry it.
  foreach(var group in rev.Results.GroupBy(r=>r.Member.SampleId))
  {
   // Pools corrected D over every signal of every ramp in the sample and skips signals without a
   // corrected value, so blocked ramps add nothing to the mean or the count.
   var valuesD=group.SelectMany(r=>r.Signals).Where(s=>s.CorrectedMeanD!=null).Select(s=>s.CorrectedMeanD!.Value).ToArray();
   double? mean=valuesD.Length==0?null:valuesD.Average();
   // Sample standard deviation with an n−1 divisor, shown only for two or more values. For
   // example, 1e-10 and 3e-10 give a mean of 2e-10 and an SD of √(2e-20/1) ≈ 1.414e-10. One value
   // prints the mean with a dash for the SD.
   double? spread=valuesD.Length>1?Math.Sqrt(valuesD.Sum(x=>Math.Pow(x-mean!.Value,2))/(valuesD.Length-1)):null;
   // The first count includes only results whose status is exactly "completed"; the second counts
   // every result in the group.
   sb.Append($"<tr><td>{H(group.First().Member.SampleName)}</td><td>{group.Count(r=>r.Status=="completed")} / {group.Count()}</td><td>{valuesD.Length}</td><td>{N(mean)} ± {N(spread)}</td></tr>");
  }
  sb.Append($"</tbody></table></div><p class=\"muted\">{T("Peso igual por señal incluida. DE es dispersión descriptiva entre señales, no incertidumbre de medida ni intervalo de confianza. El resumen no sustituye el detalle de cada rampa.","Equal weight per included signal. SD is descriptive between-signal spread, not measurement uncertainty or a confidence interval. The summary does not replace each ramp's detail.")}</p>");
  sb.Append($"<h2>{T("Tabla 2. Todas las rampas y correcciones efectivas","Table 2. Every ramp and effective correction")}</h2><div class=\"table\"><table><thead><tr><th>{T("Muestra / rampa","Sample / ramp")}</th><th>{T("Observaciones","Observations")}</th><th>{T("Estado","Status")}</th><th>T / K</th><th>fRef</th><th>fT=293/T</th><th>fTotal</th><th>{T("Referencia","Reference")}</th></tr></thead><tbody>");
  // Correction may be null, so each factor cell falls back to a dash. The reference column then
  // falls back to the mode of the member's own reference decision.
  foreach(var r in rev.Results){var c=r.Correction;sb.Append($"<tr><td>{H(r.Member.SampleName)} · {H(Label(r.Member))}</td><td>{r.Member.BValues.Length}</td><td>{H(r.Status)}</td><td>{N(c?.TemperatureK)}</td><td>{N(c?.ReferenceFactor)}</td><td>{N(c?.TemperatureFactor)}</td><td>{N(c?.TotalFactor)}</td><td>{H(c?.ReferenceMode??r.Member.ReferenceDecision.Mode)}</td></tr>");}
  sb.Append($"</tbody></table></div><p class=\"muted\">{T("fRef es fTTMS para un patrón local o transferido, el factor declarado para el modo manual y 1 para el modo explícito sin patrón. El factor TTMS aceptado es D esperado(T de origen)/D medido de origen. Cada destino conserva sus propios b y TE; sólo fTTMS se transfiere con permiso. Tref/T y viscosidad constante son el protocolo empírico explícito KK2, no corrección universal de disolvente o convección.","fRef is fTTMS for a local or transferred standard, the declared factor in manual mode, and 1 for explicit without-reference mode. The accepted TTMS factor is expected D(source T)/measured source D. Each target retains its own b and TE; only fTTMS is transferred with permission. Tref/T and constant viscosity are the explicit empirical KK2 protocol, not universal solvent or convection correction.")}</p>");
  sb.Append($"<h2>{T("Tabla 3. Resultados individuales archivados","Table 3. Archived individual results")}</h2><div class=\"table\"><table><thead><tr><th>{T("Muestra / rampa / señal","Sample / ramp / signal")}</th><th>δ / ppm</th><th>{T("D medido / m² s⁻¹","Measured D / m² s⁻¹")}</th><th>{T("D corregido / m² s⁻¹","Corrected D / m² s⁻¹")}</th><th>Rh / Å</th><th>{T("Residuo relativo","Relative residual")}</th></tr></thead><tbody>");
  // Each archived signal is matched by Id to its entry in the measured revision, which supplies
  // the chemical shift and the residual; the match must be unique.
  foreach(var r in rev.Results)
   foreach(var s in r.Signals)
   {var measured=r.MeasuredRevision!.Signals.Single(v=>v.Id==s.Id);
    // The relative residual is stored as a fraction and multiplied by 100 here, so 0.012 prints as
    // 1.2 %.
    sb.Append($"<tr><td>{H(r.Member.SampleName)} · {H(Label(r.Member))} · {H(s.Id)}</td><td>{N(measured.Ppm)}</td><td>{N(s.MeasuredMeanD)}</td><td>{N(s.CorrectedMeanD)}</td><td>{N(s.CorrectedRhAngstrom)}</td><td>{N(100*measured.RelativeResidual)} %</td></tr>");} 
  sb.Append($"</tbody></table></div><p class=\"muted\">Rh: T=293 K, η={N(0.000584794653074285)} Pa·s; {T("supuesto histórico de viscosidad fija y forma hidrodinámica esférica; masa no inferida.","historical fixed-viscosity and spherical hydrodynamic-shape assumption; mass is not inferred.")}</p>");
  // One counter numbers the signal figures and then continues through the reference figures, so
  // figure ids are unique across the page and the footer range covers both kinds.
  int fig=0;
  foreach(var r in rev.Results.Where(r=>r.MeasuredRevision!=null))foreach(var s in r.MeasuredRevision!.Signals)
  {
   fig++;
   // The plotted observations come from the original request data, not the processed signal, so
   // signs and excluded points are kept; the archived prediction is drawn against them.
   var original=r.MeasuredRevision.Request.Data.Signals.Single(x=>x.Id==s.Id);
   // The left chart plots b against the signed observations with the prediction as the line. The
   // right chart plots the corrected D axis on a log scale, with its domain taken from the
   // corrected cell edges, so the full stored support is shown even where amplitudes vanish.
   sb.Append($"<figure id=\"figure-{fig}\" data-revision=\"{H(rev.Id)}\" data-member=\"{H(r.MemberId)}\"><div class=\"plots\"><section class=\"plot\"><strong>{T("Atenuación medida","Measured attenuation")} · {H(s.Id)}</strong>{Plot(r.Member.BValues,original.Values,s.Prediction,false,"b / s m⁻²",T("Señal firmada","Signed signal"))}</section><section class=\"plot\"><strong>{T("Distribución corregida","Corrected distribution")}</strong>{Plot(r.CorrectedDiffusionAxis,s.IntegratedAmplitudes,null,true,"D / m² s⁻¹ · log₁₀",T("Amplitud integrada / celda","Integrated amplitude / cell"),r.CorrectedCellEdges)}</section></div><figcaption><strong>{T("Figura","Figure")} {fig}.</strong> {H(r.Member.SampleName)} · {H(Label(r.Member))} · {H(s.Id)} (δ={N(s.Ppm)} ppm). {T("Azul: observaciones originales firmadas; verde: predicción archivada contra los b medidos. Receta de inversión: D medido antes de correcciones. La distribución usa el eje D medido y sus límites de celda multiplicados por fRef·fT una sola vez; las amplitudes integradas no se reescalan. Se muestra el soporte completo guardado, sin cerrar ni extrapolar ninguna cola.","Blue: original signed observations; teal: archived prediction against measured b. Inversion recipe: measured D before corrections. Distribution uses the measured D axis and its cell edges multiplied by fRef·fT exactly once; integrated amplitudes are not rescaled. The complete stored support is shown without closing or extrapolating any tail.")} {(s.BoundaryReview?T("Aviso: revisar soporte en el borde.","Warning: review boundary support."):"")}<br>{T("Revisión de cálculo","Calculation revision")}: <code>{H(r.MeasuredRevision.RevisionId)}</code> · SHA <code>{H(r.MeasuredRevision.ScientificHash)}</code></figcaption></figure>");
  }
  // Export accepted local reference archives in the same deterministic order as the project.
  sb.Append($"<h2>{T("Referencias locales aceptadas y decisiones","Accepted local references and decisions")}</h2>");
  // Reference archives are shown in stored order, continuing the figure numbering.
  foreach(var archive in rev.ReferenceArchives){var x=archive.Proposal;fig++;
   // When no fit is selected, the prediction is null, so Plot draws the observations themselves as
   // the blue line and R², D and SE/D show as dashes. The used mask lists an experiment only where
   // the Used flag at the same index is true.
   sb.Append($"<figure id=\"figure-{fig}\"><div class=\"plot\"><strong>TTMS · {H(archive.SampleId)} · {H(String.Join(',',x.Experiments))}</strong>{Plot(x.BValues,x.Signal,x.SelectedFit?.Prediction,false,"b / s m⁻²",T("TTMS firmado","Signed TTMS"))}</div><figcaption><strong>{T("Figura","Figure")} {fig}.</strong> {T("Se conservan todas las observaciones firmadas, incluidas las excluidas; máscara usada","All signed observations are retained, including excluded ones; used mask")}: {H(String.Join(',',x.Experiments.Where((_,i)=>x.Used[i])))}. R²={N(x.SelectedFit?.R2)}, D={N(x.SelectedFit?.MeasuredD)} m²/s; SE/D={N(x.SelectedFit?.RelativeStandardError)}. {T("Identidad/Rh confirmados por","Identity/Rh confirmed by")} {H(archive.Actor)} · {archive.ConfirmedUtc:O}. {H(archive.IdentityEvidence)}<br>SHA <code>{H(archive.ArchiveHash)}</code></figcaption></figure>");
  }
  sb.Append($"<h2>{T("Bloqueos, avisos y procedencia por rampa","Blocks, warnings and provenance by ramp")}</h2>");
  // Diagnostics from the ramp and from its measured revision are listed together, with an empty
  // sequence standing in when there is no revision; error severity gets the "blocked" colour
  // class.
  foreach(var r in rev.Results){sb.Append($"<section><h3>{H(r.Member.SampleName)} · {H(Label(r.Member))} · {H(r.Status)}</h3><div class=\"meta\">{T("Fuente","Source")}: <code>{H(r.Member.SourceHash)}</code> · {H(r.Member.EncodingProtocol)} · pdata/{ r.Member.ProcessNumber}<br>{T("Decisión","Decision")}: {H(r.Member.ReferenceDecision.Mode)} · {H(r.Member.ReferenceDecision.Reason)} · <code>{H(r.Member.ReferenceDecision.DecisionHash)}</code></div><ul>");foreach(var d in r.Diagnostics.Concat(r.MeasuredRevision?.Diagnostics??Array.Empty<Diagnostic>()))sb.Append($"<li class=\"{(d.Severity=="error"?"blocked":"")}\">{H(d.Code)} · {H(es?d.MessageEs:d.MessageEn)}</li>");sb.Append("</ul></section>");
  }
  // The protocol notice is a fixed English text in both languages and is encoded like project
  // text; the footer's figure range comes from the final counter value.
  sb.Append($"<p class=\"notice\">{H("Signed fixed-window original observations; balanced reference-points-balanced-v1: at least six distinct b levels, first failed 2%/SNR8 level censors its tail, retain maximum admissible support, R²>=0.98, relative conditional fit SE<=0.20, >=80% useful b span and <=20% isolated omissions. Spectral sigma is an operational independence proxy, not a validated noise/covariance model. Identity, convection and experimental validation remain unknown. Source fTTMS is constant across explicitly approved targets; each target uses its own mean acquisition TE and empirical 293/T exactly once. The fixed viscosity is an explicit historical assumption, not universal solvent thermodynamics.")}</p><footer class=\"muted\">{T("Exportación congelada sin ajustes ni inversión. Un residuo bajo no demuestra identidad, ausencia de convección ni validez experimental. Las revisiones anteriores permanecen en el proyecto.","Frozen export without fitting or inversion. Low residual does not prove identity, absence of convection or experimental validity. Previous revisions remain in the project.")} · {T("Figuras","Figures")} 1–{fig} · {T("Tablas","Tables")} 1–3.</footer></main></body></html>");
  return sb.ToString();
 }
 /// <summary>
 /// For data kinds starting with "2rr", lists the distinct acquisition experiments and the row
 /// count taken from the b values. Otherwise it gives the first and last acquisition experiment
 /// with used/acquired counts; for example, acquisitions 10–13 with experiments 10, 12 and 13 give
 /// "exp 10–13 (3/4)". With no acquisitions it returns a dash.
 /// </summary>
 static string Label(BatchMember m)=>m.DataKind.StartsWith("2rr",StringComparison.Ordinal)?$"2rr · acq {String.Join(',',m.AcquisitionExperiments.Distinct())} · rows1–{m.BValues.Length}":m.AcquisitionExperiments.Length==0?"—":$"exp {m.AcquisitionExperiments[0]}–{m.AcquisitionExperiments[^1]} ({m.Experiments.Length}/{m.AcquisitionExperiments.Length})";
 /// <summary>
 /// Draws y against x in a 395×200 frame whose top-left corner is at (70,25). y is divided by the
 /// largest absolute value of y and fit, and x uses log10 when log is set. The x domain comes from
 /// edges when given, otherwise from x. Empty or mismatched arrays produce a dash paragraph instead
 /// of a chart.
 /// </summary>
 static string Plot(double[]x,double[]y,double[]? fit,bool log,string xlabel,string ylabel,
  double[]? edges=null)
 { if(x.Length==0||x.Length!=y.Length||(fit!=null&&fit.Length!=x.Length))return"<p>—</p>";
  // An all-zero signal would make every normalized value 0/0, so the scale falls back to 1.
  double scale=y.Concat(fit??[]).Select(Math.Abs).Max();if(scale==0)scale=1;
  var tx=x.Select(v=>log?Math.Log10(v):v).ToArray();double[] b=edges??x;
  // A single-point or constant domain would divide by zero when mapping x, so it is widened by one
  // unit.
  double min=b.Min(v=>log?Math.Log10(v):v),max=b.Max(v=>log?Math.Log10(v):v);if(max==min)max=min+1;
  // The y range always includes zero and gets 8 % padding below and 12 % above. For example,
  // normalized values from −0.2 to 1 give a span of 1.2 and limits of −0.296 and 1.144.
  double ymin=Math.Min(0,y.Concat(fit??[]).Min()/scale),ymax=Math.Max(0,y.Concat(fit??[]).Max()/scale);var pad=ymax-ymin;if(pad==0)pad=1;ymin-=pad*0.08;ymax+=pad*0.12;
  // The data-domain attributes record the untransformed domain with round-trip formatting, so its
  // exact bounds can be read back from the markup.
  StringBuilder sb=new($"<svg viewBox=\"0 0 500 285\" role=\"img\" data-domain-min=\"{b.Min().ToString("R",CultureInfo.InvariantCulture)}\" data-domain-max=\"{b.Max().ToString("R",CultureInfo.InvariantCulture)}\"><rect x=\"70\" y=\"25\" width=\"395\" height=\"200\" fill=\"white\" stroke=\"#c6d8e5\"/>");
  // Five grid lines and ticks run at quarters of each range. The x labels undo the log by taking
  // 10^tick, and the y labels are converted back to raw units by Scaled.
  for(int i=0;i<=4;i++){double gx=70+395*i/4d,gy=25+200*i/4d,tick=min+(max-min)*i/4;string label=Scaled(ymax-(ymax-ymin)*i/4,scale);
   sb.Append($"<path d=\"M{F(gx)} 25V225 M70 {F(gy)}H465\" stroke=\"#e4edf4\"/><text x=\"{F(gx)}\" y=\"247\" text-anchor=\"middle\">{H((log?Math.Pow(10,tick):tick).ToString("0.##E+0",CultureInfo.InvariantCulture))}</text><text x=\"62\" y=\"{F(gy+4)}\" text-anchor=\"end\">{H(label)}</text>");}
  // Points are drawn in ascending x order so the polyline does not zigzag. The mapping is px = 70
  // + (tx − min)/(max − min)·395 and py = 225 − (v/scale − ymin)/(ymax − ymin)·200, so the domain
  // minimum lands at x = 70 and ymax at y = 25.
  var order=Enumerable.Range(0,x.Length).OrderBy(i=>x[i]).ToArray();string P(double[] v)=>String.Join(" ",order.Select(i=>$"{F(70+(tx[i]-min)/(max-min)*395)},{F(225-(v[i]/scale-ymin)/(ymax-ymin)*200)}"));
  sb.Append($"<polyline points=\"{P(fit??y)}\" fill=\"none\" stroke=\"{(fit==null?"#4265d4":"#00857c")}\" stroke-width=\"2\"/>");
  // When a fit is drawn as the teal line, the observations are added as hollow circles at the same
  // mapping, so both stay visible.
  if(fit!=null)foreach(int i in order)sb.Append($"<circle cx=\"{F(70+(tx[i]-min)/(max-min)*395)}\" cy=\"{F(225-(y[i]/scale-ymin)/(ymax-ymin)*200)}\" r=\"2.8\" fill=\"white\" stroke=\"#3261b3\"/>");
  sb.Append($"<text x=\"267\" y=\"273\" text-anchor=\"middle\">{H(xlabel)}</text><text transform=\"translate(15 125) rotate(-90)\" text-anchor=\"middle\">{H(ylabel)}</text></svg>");return sb.ToString();}
 /// <summary>
 /// Turns a normalized axis value back into raw units in scientific notation by adding log10(scale)
 /// to its exponent. For example, n = 0.5 with scale 2e-3 gives log10(1e-3) = −3 and prints "1E-3";
 /// n = −0.25 with scale 400 prints "-1E2". Zero returns "0" because its logarithm is undefined.
 /// </summary>
 static string Scaled(double n,double scale){if(n==0)return"0";double e=Math.Log10(Math.Abs(n))+Math.Log10(scale),p=Math.Floor(e);return (Math.Sign(n)*Math.Pow(10,e-p)).ToString("0.##",CultureInfo.InvariantCulture)+"E"+p.ToString(CultureInfo.InvariantCulture);}
}
