/*
 * Builds HTML report sections for one archived map target from a mass-axis projection of its
 * integrated amplitudes. Columns overlapping reference bands are dropped before any signal is
 * summed. Source resolves the target and derives mass centers, cell edges and that exclusion mask;
 * GlobalSection and Fit both start from it. Fit runs the order-selecting projection fit and seals
 * the inputs and result in a hash. Section then renders that review as text, an SVG figure,
 * per-term tables, an optional hypothetical moment table and an audit appendix.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Net; using System.Text; using System.Threading; using PelbeTor.Continuum.Batch; using PelbeTor.Continuum.Contracts; using PelbeTor.Continuum.Scientific; using PelbeTor.Core;
namespace PelbeTor.Continuum.Maps;
/// <summary>Deterministic reports for a mass-axis orthogonal projection fitted in native Da.</summary>
public static class ObservedProjectionReport
{
    /// <summary>
    /// The protocol string is part of the hashed payload in Fit and is stored in the review, so
    /// changing it changes every review hash.
    /// </summary>
    public const string Protocol="continuum-full-observed-cell-projection-v1";
    /// <summary>
    /// Sample averages are searched before completed member results, and SingleOrDefault throws if
    /// either source holds the id twice. A ppm column is masked when its open interval overlaps any
    /// reference center ± half-width. For example, edges 1.00–1.10 with a reference at 1.12 ± 0.03
    /// overlap, since 1.00 &lt; 1.15 and 1.10 &gt; 1.09.
    /// </summary>
    private static (MapFrame f,double[] centers,double[] edges,bool[] reference) Source(MapRunRevision r,string target)
    { MapNumerics.ValidateMass(r.Plan.Mass,true); var f=r.SampleAverages.SingleOrDefault(a=>a.Id==target)?.Map??r.Results.SingleOrDefault(m=>m.MemberId==target&&m.Status=="completed")?.Map??throw new InvalidDataException("Unknown archived map target."); var centers=MapNumerics.ToMass(f.DiffusionAxis,r.Plan.Mass); var edges=MapNumerics.ToMass(f.CellEdges,r.Plan.Mass); var reference=Enumerable.Range(0,f.PpmAxis.Length).Select(i=>f.ReferencePpm.Where((p,k)=>f.PpmEdges[i]<p+f.ReferenceHalfWidths[k]&&f.PpmEdges[i+1]>p-f.ReferenceHalfWidths[k]).Any()).ToArray();return (f,centers,edges,reference);}
    /// <summary>
    /// Sums every unmasked ppm row into one value per mass cell before computing moments, so masked
    /// columns contribute nothing.
    /// </summary>
    internal static string GlobalSection(MapRunRevision r,string target,string language)
    { var (f,centers,_,mask)=Source(r,target);var observed=new double[centers.Length];for(int i=0;i<f.PpmAxis.Length;i++)if(!mask[i])for(int j=0;j<observed.Length;j++)observed[j]+=f.IntegratedAmplitudes[i][j];
      // Mean and SD are signal-weighted over the cell centers and are both null when the total is
      // not positive. With observed [1,3] and centers [100,200], total is 4, mean is 0.25·100 +
      // 0.75·200 = 175, and SD is √(0.25·75² + 0.75·25²) ≈ 43.3.
      var total=observed.Sum();double?mean=total>0?observed.Select((v,i)=>v/total*centers[i]).Sum():null;double?sd=mean is null?null:Math.Sqrt(observed.Select((v,i)=>v/total*Math.Pow(centers[i]-mean.Value,2)).Sum());
      // Values print with five significant digits in the Spanish or US culture, and a dash is
      // printed only for null.
      var es=language=="es";string Fmt(double?v)=>v.HasValue?v.Value.ToString("G5",CultureInfo.GetCultureInfo(es?"es-ES":"en-US")):"—";
      // The whole sentence is HTML-encoded once, and the heading text is a fixed literal.
      return "<section class='global-projection'><h3>"+(es?"Proyección global observada":"Global observed projection")+"</h3><p>"+WebUtility.HtmlEncode($"{(es?"Señal sobre el soporte guardado: media ":"Signal over the saved support: mean ")}{Fmt(mean)} Da · {(es?"σ ":"SD ")}{Fmt(sd)} Da. {(es?"Distribución observada, sin ajuste de componentes. Mn, Mw y Đ: no disponibles sin respuesta calibrada.":"Observed distribution, without component fitting. Mn, Mw and Đ: unavailable without calibrated response.")}")+"</p></section>";}
    /// <summary>
    /// Validates the run before resolving the target, so an invalid run throws before any map
    /// lookup or fit work.
    /// </summary>
    public static ObservedProjectionReview Fit(MapRunRevision r,string target,CancellationToken ct=default)
    { MapProjectCodec.ValidateRun(r);var(f,centers,edges,mask)=Source(r,target);
      var result=PelbeTor.Core.ObservedMassProjectionOrder.Fit(f.PpmAxis,centers,edges,f.IntegratedAmplitudes,mask,10,null,ct);
      // The hash covers the protocol, run identity, scientific hash, target, mass plan, exclusion
      // mask and full fit result, so any change in the mask or the fit yields a new review hash.
      var hash=BatchJson.Hash(new{Protocol,r.Id,r.ScientificHash,target,Mass=r.Plan.Mass,Mask=mask,Fit=result});
      // The excluded-column count is the number of true mask entries. The minimum and maximum come
      // from the mass cell edges, not the centers.
      return new ObservedProjectionReview(r.Id,r.ScientificHash,target,hash,r.Plan.Mass.Provenance,Protocol,mask.Count(v=>v),edges.Min(),edges.Max(),result);}
    /// <summary>
    /// Renders only from the stored review, so the same review, language, export and figure number
    /// produce the same HTML.
    /// </summary>
    public static string Section(ObservedProjectionReview review,string language,string export,int figure,CancellationToken ct=default)
    {
        // Because && binds tighter than ||, either an unknown language or an export other than
        // signal, mass or number throws.
        if(language!="en" && language!="es" || export!="signal" && export!="mass" && export!="number")throw new InvalidDataException("Invalid report option.");
        var es=language=="es";var cultureName=es?"es-ES":"en-US";var culture=CultureInfo.GetCultureInfo(cultureName);string t(string a,string b)=>es?a:b;
        // This formatter also prints a dash for NaN and infinities, which keeps divisions by empty
        // areas out of the table.
        string Fmt(double? v){if(v is null || !double.IsFinite(v.Value))return"—";return v.Value.ToString("G5",culture);}
        var f=review.Fit;var a=f.Audit;var m=f.MassDa;
        // Each basis is evaluated on log10 of the cell masses. Areas below therefore weight every
        // cell by its log10 width, not by its Da width.
        var x=m.Select(Math.Log10).ToArray();var profiles=f.Bases.Select(b=>x.Select(b.Value).ToArray()).ToArray();var dx=f.Log10Widths;
        // The fitted sum at a cell is the plain sum of every term profile at that cell.
        var fit=m.Select((_,i)=>profiles.Sum(p=>p[i])).ToArray();var observed=f.ObservedPerDecade;
        double Area(double[] y)=>y.Select((v,i)=>v*dx[i]).Sum();
        // Capped profiles share out at most the observed signal in each cell. With fit 4, observed
        // 3 and a term at 2, the term becomes 2·min(1, 3/4) = 1.5. Cells with a non-positive fit
        // get zero.
        var profiles2=profiles.Select(p=>p.Select((v,i)=>fit[i]>0?v*Math.Min(1,observed[i]/fit[i]):0).ToArray()).ToArray();
        var area=Area(observed);

        // Relative RMS shape error, √(Area((obs−fit)²)/Area(obs²)), is null when the observed
        // squared area is not positive.
        double? meanError=Area(observed.Select(v=>v*v).ToArray())is var denominator&&denominator>0?Math.Sqrt(Area(observed.Select((v,i)=>(v-fit[i])*(v-fit[i])).ToArray())/denominator):null;
        // Null when no candidate has the selected order. The predictive error then prints as a
        // dash.
        var chosen=a.Candidates.FirstOrDefault(c=>c.Order==a.SelectedOrder);
        var sb=new StringBuilder("<section class='component-review'><h3>").Append(H(t("Proyección original · términos gaussianos","Original projection · Gaussian terms"))).Append("</h3><p>").Append(H(t("Selección por bloques de 0,10 ppm, regla de un error estándar. No son réplicas independientes ni identificaciones químicas.","Selection over 0.10 ppm blocks, one-standard-error rule. Folds are not independent replicates or chemical identifications."))).Append("</p><p>").Append(H(t("Revisión de mapa: ","Map revision: ")+review.SourceRevision+" · "+review.TargetId)).Append("<br>").Append(H(t("Mapa · SHA-256: ","Map · SHA-256: ")+review.ScientificHash)).Append("<br>").Append(H(t("Análisis de proyección · SHA-256: ","Projection analysis · SHA-256: ")+review.ReviewHash)).Append("<br>").Append(H(t("Calibración aparente: ","Apparent-mass calibration: ")+review.Calibration)).Append("<br>").Append(H(t("Soporte observado, no extrapolado: ","Observed support, not extrapolated: ")+Fmt(review.MinimumMass)+"–"+Fmt(review.MaximumMass)+" Da · "+t("columnas de referencia excluidas: ","excluded reference columns: ")+review.ExcludedReferenceColumns)).Append("</p>");
        // Null errors propagate through the multiplication by 100 and print as a dash.
        sb.Append("<p>").Append(H($"K={a.SelectedOrder}/{a.EffectiveMaximum} · {a.BlockCount}"+t(" bloques, "," blocks, ")+a.FoldCount+t(" pliegues"," folds")+" · "+t("error ajuste/predicción de forma: ","fit/predictive shape error: ")+Fmt(meanError*100)+"% / "+Fmt(chosen is null?(double?)null:chosen.MeanError*100)+"% · "+a.SelectionStatus)).Append("</p>");
        if(!a.Candidates.Any())sb.Append("<p>").Append(H(t("Sin orden admisible; no se inventan términos.","No admissible order; no terms invented."))).Append("</p>");
        // Lifted comparisons with null are false, so a missing error never triggers the 3% warning
        // on its own.
        if(meanError>.03||chosen is not null&&chosen.MeanError>.03)sb.Append("<p>").Append(H(t("Revisión: el ajuste o la predicción supera el 3 %. K describe el orden elegido, no una aceptación experimental.","Review: fit or predictive shape error exceeds 3%. K is the selected model order, not experimental acceptance."))).Append("</p>");
        // The figure needs at least two cells and positive observed area. It also needs a positive
        // scale and a log span, which requires the last mass to exceed the first.
        if(m.Length>1 && area>0)
        {
            // Both curves share one vertical scale, the larger of the observed and fitted peaks,
            // so neither line is clipped.
            double scale=Math.Max(observed.Max(),fit.Max()),span=x[^1]-x[0];
            if(scale>0&&span>0)
            {
                sb.Append("<div style='max-width:960px'><svg role='img' viewBox='0 0 800 195' xmlns='http://www.w3.org/2000/svg'><title>").Append(H(t("Proyección original y perfiles ajustados","Original projection and fitted profiles"))).Append("</title><path d='M44 10V155H785' stroke='#66808e' fill='none'/>");
                // Log mass maps linearly onto x 44–784, and signal 0–scale maps onto y 155–14, so
                // larger values are drawn higher.
                double X(double v)=>44+740*(v-x[0])/span;
                double Y(double v)=>155-141*v/scale;
                void Draw(double[] v,string color,string pattern,double width){
                    sb.Append("<polyline fill='none' stroke='").Append(color).Append("' stroke-width='").Append(Hd(width)).Append("' stroke-dasharray='").Append(pattern).Append("' points='");
                    for(int i=0;i<v.Length;i++)sb.Append(Hd(X(x[i]))).Append(',').Append(Hd(Y(v[i]))).Append(' ');
                    sb.Append("'/>");
                }
                // Term colors cycle, so terms ten apart share a color.
                var colors=new[]{"#6677b7","#ae577a","#64924d","#936cb0","#bd822f","#4a9a8c","#9e6349","#5586a2","#94883f","#69747c"};
                // The figure draws the uncapped term profiles, unlike the capped ones used for
                // assigned areas.
                for(int j=0;j<profiles.Length;j++)Draw(profiles[j],colors[j%colors.Length],"2 3",1.35);
                Draw(fit,"#a64e19","7 4",2.0);
                // The observed curve is drawn last, so it sits on top of the fit and the terms.
                Draw(observed,"#126b80","none",1.7);
                for(int i=0;i<=4;i++)
                {
                    // Five ticks at quarters of the log span are labelled with the mass in Da, the
                    // first left-aligned and the last right-aligned.
                    double v=i/4.0;sb.Append("<text x='").Append(Hd(44+740*v)).Append("' y='174' font-size='12' text-anchor='").Append(i==4?"end":i==0?"start":"middle").Append("'>").Append(H(Fmt(Math.Pow(10,x[0]+span*v)))).Append("</text>");
                }
                sb.Append("<text x='414' y='192' font-size='13' text-anchor='middle'>").Append(H(t("M aparente (Da) · eje logarítmico","Apparent M (Da) · log axis"))).Append("</text></svg><p>").Append(H($"{t("Complemento de figura ","Companion to figure ")}{figure}{t(": original (azul), suma ajustada (guiones), términos G (puntos); misma escala de señal por década. Se analiza todo el soporte guardado, con independencia del zoom.",": observed (blue), fitted sum (dashes), G terms (dots); same signal-per-decade scale. The complete saved support is analysed regardless of zoom.")}")).Append("</p></div>");
            }
        }
        sb.Append("<table><thead>");
        // Every cell is HTML-encoded, and the tag defaults to a data cell.
        void Cells(IEnumerable<string> cells,string tag="td"){sb.Append("<tr>");foreach(var c in cells)sb.Append('<').Append(tag).Append('>').Append(H(c)).Append("</").Append(tag).Append('>');sb.Append("</tr>");}
        Cells(new[]{t("Ámbito","Scope"),t("Centro ajustado (Da)","Fitted center (Da)"),"σ log₁₀(M)",t("Media de señal (Da)","Signal mean (Da)"),"σ señal / signal (Da)",t("Área asignada (% señal)","Assigned area (% signal)"),"Mn / Mw / Đ",t("Lectura","Interpretation")},"th");
        // Moments here are in Da, weighted by profile × log width and normalised by the profile's
        // own area. They are null when that area is not positive.
        sb.Append("</thead><tbody>"); (double? mn,double? sd) metrics(double[] profile){double ar=Area(profile);if(ar<=0)return(null,null);double mean=profile.Select((v,i)=>v*dx[i]/ar*m[i]).Sum();return(mean,Math.Sqrt(profile.Select((v,i)=>v*dx[i]/ar*(m[i]-mean)*(m[i]-mean)).Sum()));} 
        // The assigned-area percentage is relative to the observed area. The global row, which
        // passes observed itself, shows 100%. The Mn/Mw/Đ column is always a dash in this table.
        void Row(string name,double[] profile,DosyProjectionGaussianBasis? term,string reading){var s=metrics(profile);Cells(new[]{name,Fmt(term is null?(double?)null:Math.Pow(10,term.LogCenter)),Fmt(term?.SigmaLog),Fmt(s.mn),Fmt(s.sd),Fmt(area>0?100*Area(profile)/area:(double?)null),"—",reading});}
        Row(t("Global observado","Global observed"),observed,null,t("Respuesta de masa/número no calibrada.","Mass/number response not calibrated."));
        string[] readings=new string[profiles.Length],status=new string[profiles.Length];
        // Only strict interior maxima count, so endpoints and plateaus never qualify. With five
        // cells, indices 1–3 are tested, and Math.Max keeps the range empty below three cells.
        int[] maxima=Enumerable.Range(1,Math.Max(0,m.Length-2)).Where(i=>observed[i]>observed[i-1]&&observed[i]>observed[i+1]).ToArray();
        for(int j=0;j<profiles.Length;j++)
        {
            ct.ThrowIfCancellationRequested();var b=f.Bases[j];
            // A term is clipped when its ±2σ band in log10 mass passes beyond either outer cell
            // edge.
            var clipped=b.LogCenter-2*b.SigmaLog<Math.Log10(review.MinimumMass)||b.LogCenter+2*b.SigmaLog>Math.Log10(review.MaximumMass);
            // Two terms overlap when their centers are closer than the sum of their log widths.
            bool nearby=maxima.Any(i=>Math.Abs(x[i]-b.LogCenter)<=b.SigmaLog);bool overlap=f.Bases.Where((o,k)=>k!=j).Any(o=>Math.Abs(o.LogCenter-b.LogCenter)<o.SigmaLog+b.SigmaLog);
            string reading=(clipped?t("Cortado: ±2σ excede el soporte.","Clipped: ±2σ exceeds support."):t("Dentro del soporte.","Inside support."))+" "+(nearby?t("Máximo original cercano.","Nearby original maximum."):t("Sólo ajustado; sin máximo original cercano.","Fit only; no nearby original maximum."));
            var local=maxima.Where(i=>Math.Abs(x[i]-b.LogCenter)<=b.SigmaLog).ToArray();
            // A maximum is shared when it also lies within one σ of some other term's center.
            bool shared=local.Any(i=>f.Bases.Where((o,k)=>k!=j).Any(o=>Math.Abs(o.LogCenter-x[i])<=o.SigmaLog));
            if(shared)reading+=" "+t("Máximo cercano compartido; no es un máximo independiente de este término.","Nearby maximum shared; not an independent maximum for this term.");
            if(local.Length>1)reading+=" "+t("Varios máximos en ±σ; no hay una asignación única.","Multiple maxima within ±σ; no unique assignment.");
            // A term is resolved only when it is not clipped and owns exactly one unshared maximum
            // within ±σ. Zero maxima, several maxima or a shared maximum give unresolved.
            status[j]=clipped?"cut":local.Length==1&&!shared?"resolved_on_grid":"unresolved";
            if(overlap)reading+=" "+t("Solapa otro término.","Overlaps another term.");
            // The minor-term note uses the capped profile against the observed area, as in the row
            // shown next.
            if(area>0&&Area(profiles2[j])/area<0.01)reading+=" "+t("Área asignada <1 % de la señal; término minoritario descriptivo, no evidencia de otra especie.","Assigned area <1% of signal; minor descriptive term, not evidence of another species.");
            readings[j]=reading;
            Row("G"+(j+1),profiles2[j],b,reading);
        }
        sb.Append("</tbody></table><p>").Append(H(t("Áreas de señal acotadas por la observación en cada celda; no son fracciones másicas. σ log es una anchura del término; σ en Da es una desviación ponderada por señal en la rejilla. Ninguna es incertidumbre.","Assigned areas are capped by the observed signal per cell, not mass fractions. Log σ is a term width; σ in Da is a signal-weighted standard deviation over observed cells. Neither is uncertainty."))).Append("</p>");
        // The hypothetical section appears only for the mass and number exports, and the export
        // string is passed through as the response kind.
        if(export!="signal")
        {
            bool number=export=="number";
            sb.Append("<h4>").Append(H(t("ESCENARIO HIPOTÉTICO SEPARADO · ","SEPARATE HYPOTHETICAL SCENARIO · ")+(number?t("respuesta de número","number response"):t("respuesta de masa","mass response")))).Append("</h4><p>").Append(H(t("Sólo perfiles ajustados en el soporte guardado. El área de cada término se divide por el área de la suma ajustada completa (Σ perfil × Δlog₁₀M), no por la proyección observada ni por la suma de los términos admisibles. Los momentos se normalizan por el área de su propio perfil. No se extrapolan colas ni se acepta una respuesta experimental.","Fitted profiles on the saved support only. Each term area is divided by the area of the complete fitted sum (Σ profile × Δlog₁₀M), not by the observed projection or the sum of admissible terms. Moments are normalized by that profile’s own area. No extrapolated tails or experimentally accepted response."))).Append("<br>").Append(H("continuum-finite-support-conditional-moments-v2")).Append("</p><table><thead>");
            Cells(new[]{t("Perfil ajustado","Fitted profile"),"Mn* (Da)","Mw* (Da)","Đ*",t("Área / suma ajustada (%)","Area / fitted sum (%)"),t("Soporte","Support")},"th");sb.Append("</thead><tbody>");
            // Percentages in this table divide by the area of the complete fitted sum, not by the
            // observed area.
            var fittedArea=Area(fit);
            // Unknown status codes fall through to the final text, which refuses moments.
            string Describe(string code)=>code switch{"conditional_only"=>t("Sólo escenario; no validado.","Conditional scenario only; not validated."),"cut"=>t("Bloqueado: banda cortada.","Blocked: cut band."),"unresolved"=>t("Bloqueado: sin máximo propio inequívoco en la proyección original.","Blocked: no unique original maximum for this term."),"member_blocked"=>t("Bloqueado: la suma incluye al menos un término con soporte incompleto o sin resolver.","Blocked: the sum includes a term with incomplete or unresolved support."),"open_endpoint"=>t("Extremo ≥1 % del máximo: cola no cerrada.","Endpoint ≥1% of the peak: tail not closed."),"observed_open_endpoint"=>t("Bloqueado: un extremo de la proyección observada alcanza el 1 % de su máximo; la suma ajustada sí cierra, pero no demuestra que cierre la señal completa.","Blocked: an endpoint of the observed projection reaches 1% of its peak; the fitted sum itself closes but does not establish a closed total signal."),_=>t("Soporte desconocido o sin área finita positiva; no se infieren momentos.","Unknown support or no finite positive area; moments not inferred.")};
            // When a profile's own support is open but its status does not already say so, the
            // open-endpoint note is appended, so both the blocking reason and the open tail are
            // reported.
            void Moment(string name,double[] p,string morphology,string note){var r=ConditionalProjectionMoments.Evaluate(m,dx,p,export,morphology);string d=Describe(r.Status);if(r.Status!="open_endpoint"&&ConditionalProjectionMoments.Support(p)=="open_endpoint")d+=" "+Describe("open_endpoint");Cells(new[]{name,Fmt(r.Mn),Fmt(r.Mw),Fmt(r.Dispersity),Fmt(fittedArea>0?100*Area(p)/fittedArea:(double?)null),d+" "+note});}
            // The fitted sum is member_blocked if any term is not resolved or any term profile is
            // not closed on the grid. Otherwise it takes the observed support's status. An open
            // observed endpoint with a closed fitted sum becomes observed_open_endpoint.
            var fittedMorphology=status.Any(s=>s!="resolved_on_grid")||profiles.Any(p=>ConditionalProjectionMoments.Support(p)!="closed_on_grid")?"member_blocked":ConditionalProjectionMoments.Support(observed)=="closed_on_grid"?"resolved_on_grid":ConditionalProjectionMoments.Support(observed);if(fittedMorphology=="open_endpoint"&&ConditionalProjectionMoments.Support(fit)=="closed_on_grid")fittedMorphology="observed_open_endpoint";Moment(t("Suma ajustada","Fitted sum"),fit,fittedMorphology,ConditionalProjectionMoments.Support(observed)=="open_endpoint"&&fittedMorphology!="observed_open_endpoint"?t("La proyección original también alcanza el umbral en un extremo.","The original projection also reaches the threshold at an endpoint."):"");
            // Term moments use the uncapped profiles with the status and readings computed in the
            // row loop above.
            for(int j=0;j<profiles.Length;j++)Moment("G"+(j+1),profiles[j],status[j],readings[j]);
            sb.Append("</tbody></table>");
        }
        sb.Append("<details><summary>").Append(H(t("Auditoría y curvas numéricas","Audit and numerical profiles"))).Append("</summary><table><thead>");
        Cells(new[]{"K",t("Error medio de forma (%)","Mean shape error (%)"),"SE (%)",t("Errores de cada pliegue (%)","Each fold error (%)")},"th");sb.Append("</thead><tbody>");
        // Each candidate's mean error, standard error and per-fold errors print as percentages.
        foreach(var c in a.Candidates)Cells(new[]{c.Order.ToString(),Fmt(100*c.MeanError),Fmt(100*c.StandardError),String.Join(" · ",c.FoldErrors.Select(e=>Fmt(100*e)))});
        // Zip pairs block ids with folds and stops at the shorter list.
        sb.Append("</tbody></table><p>").Append(H(t("Bloque:pliegue · ","Block:fold · ")+String.Join(", ",a.BlockIds.Zip(a.BlockFolds,(id,fold)=>id+":"+fold)))).Append("</p><table><thead>");
        // The residual column is observed minus fitted, so a positive value means the fit falls
        // short in that cell.
        Cells(new[]{"M (Da)","Δlog₁₀M",t("Original","Observed"),t("Suma","Sum"),t("Residuo firmado","Signed residual")}.Concat(Enumerable.Range(1,profiles.Length).Select(j=>"G"+j)),"th");
        sb.Append("</thead><tbody>");
        for(int i=0;i<m.Length;i++)Cells(new[]{Fmt(m[i]),Fmt(dx[i]),Fmt(observed[i]),Fmt(fit[i]),Fmt(observed[i]-fit[i])}.Concat(profiles.Select(p=>Fmt(p[i]))));
        return sb.Append("</tbody></table></details></section>").ToString();
    }
    /// <summary>
    /// H turns null into an empty string before encoding. Hd always uses invariant culture with up
    /// to three decimals, so SVG coordinates keep dot decimals in the Spanish report.
    /// </summary>
    internal static string H(string s)=>WebUtility.HtmlEncode(s??"");internal static string Hd(double v)=>v.ToString("0.###",CultureInfo.InvariantCulture);
}
