/*
 * Builds Word chart content for archived component distributions in two stages. Create and Resin
 * emit WordprocessingML paragraphs: inline drawings that point to a chart relationship id and
 * carry a temporary payload element with axis, weights, title, language and censoring flags, plus
 * range notes and explanatory text in Spanish or English. Materialize later walks a document
 * holding those payloads and renders each one through Chart into a DrawingML chart part inside the
 * package. It also registers the relationship and content type, renumbers drawing ids and strips
 * the payload. The chart id is a hash of the drawing's content, so identical charts share one
 * part.
 */
namespace PelbeTor.Core;
using System.Globalization; using System.IO.Compression; using System.Security.Cryptography; using System.Text; using System.Xml.Linq;
public static class ArchivedComponentCharts
{
 static readonly XNamespace W="http://schemas.openxmlformats.org/wordprocessingml/2006/main";
 static readonly XNamespace Wp="http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
 static readonly XNamespace A="http://schemas.openxmlformats.org/drawingml/2006/main";
 static readonly XNamespace C="http://schemas.openxmlformats.org/drawingml/2006/chart";
 static readonly XNamespace R="http://schemas.openxmlformats.org/officeDocument/2006/relationships";
 /// <summary>
 /// Namespace of the temporary payload element that Drawing embeds and Materialize removes once the
 /// chart part is written.
 /// </summary>
 static readonly XNamespace P="urn:pelbetor:temporary-component-chart:v1";
 public const string Version="archived-assigned-component-charts-v2-labelled";
 /// <summary>
 /// N uses round-trip formatting with the invariant culture, so the hashed id, the payload text and
 /// the values parsed back by Array agree exactly. V builds a chart element whose only content is a
 /// val attribute.
 /// </summary>
 static string N(double v)=>v.ToString("R",CultureInfo.InvariantCulture); static XElement V(string name,object value)=>new(C+name,new XAttribute("val",value));
 static XElement Paragraph(string text)=>new(W+"p",new XElement(W+"pPr",new XElement(W+"pStyle",new XAttribute(W+"val","Normal"))),new XElement(W+"r",new XElement(W+"t",text)));
 /// <summary>
 /// Returns the elements for one component: a D-axis drawing and its range note, then either a mass
 /// drawing with its note or a paragraph saying the molecular figure is unavailable, and finally
 /// the support description with a legend note. A support status of "no-signal" instead yields a
 /// single paragraph.
 /// </summary>
 public static XElement[] Create(string identity,double[] measuredD,double[] correctedD,double[] assigned,DistributionMeasure molecular,string language)
 {
  if(language is not("es"or"en")) throw new ArgumentException("An explicit chart language is required.");
  // Every corrected D must be finite and positive because it is drawn on a log axis; unlike the
  // mass axis, no gaps are tolerated here.
  if(correctedD.Length!=assigned.Length||correctedD.Any(v=>!double.IsFinite(v)||v<=0))throw new InvalidDataException("A component chart requires its complete archived positive D axis.");
  // Null molecular centers become NaN so the review sees one value per bin; the same mapping is
  // reused for the mass axis below.
  var support=DistributionSupportReviewService.Evaluate(measuredD,assigned,molecular?.Centers.Select(v=>v!??double.NaN).ToArray());
  if(support.Status=="no-signal")return[Paragraph(identity+(language=="es"?": figura no disponible; la componente guardada no contiene amplitud positiva.":": figure unavailable; the stored component has no positive amplitude."))];
  // The molecular integrated weights must equal the assigned amplitudes bin by bin within
  // max(1e-25, 1e-10 × largest amplitude); a peak of 2.0 allows 2e-10 per bin. A mass drawing is
  // made only if some positive-amplitude bin has a finite positive mass. The partial-domain
  // qualifier appears when the review reports more than 1e-10 of the amplitude as unmapped. Both
  // drawings take their censoring flags from the same review.
  var list=new List<XElement>();var desc=identity+(language=="es"?" · distribución D asignada conservada; amplitud por bin, no densidad":" · retained assigned D distribution; amplitude per bin, not density");list.Add(Drawing(desc,correctedD,assigned,language=="es"?"D corregida (10⁻⁹ m²/s) · eje logarítmico":"Corrected D (10⁻⁹ m²/s) · logarithmic axis",support.LowerCensored,support.UpperCensored,language));list.Add(RangeNote(correctedD,assigned,"10⁻⁹ m²/s",language));if(molecular!=null){molecular.Validate();var weights=molecular.GetIntegratedWeights();if(weights.Length!=assigned.Length||weights.Where((v,i)=>Math.Abs(v-assigned[i])>Math.Max(1e-25,assigned.Max()*1e-10)).Any())throw new InvalidDataException("The molecular chart does not preserve its archived assigned amplitudes.");var mass=molecular.Centers.Select(v=>v!??double.NaN).ToArray();if(mass.Where((m,i)=>assigned[i]>0&&double.IsFinite(m)&&m>0).Any()){var qualifier=support.UnmappedAmplitudeFraction is>1e-10?(language=="es"?"; dominio parcial, huecos conservados":"; partial domain, gaps retained"):"";desc=identity+(language=="es"?" · masa aparente asignada conservada; amplitud por bin, no densidad":" · retained assigned apparent mass; amplitude per bin, not density")+qualifier;list.Add(Drawing(desc,mass,assigned,language=="es"?"M aparente (Da) · eje logarítmico":"Apparent M (Da) · logarithmic axis",support.LowerCensored,support.UpperCensored,language));list.Add(RangeNote(mass,assigned,"Da",language));}else list.Add(Paragraph(identity+(language=="es"?": figura molecular no disponible; no hay masa admitida para esta señal.":": molecular figure unavailable; no supported mass for this signal.")));}else list.Add(Paragraph(identity+(language=="es"?": figura molecular no disponible; no se transforma una referencia o un dominio sin contrato molecular guardado.":": molecular figure unavailable; no reference or unsupported domain is transformed without a retained molecular contract.")));list.Add(Paragraph(support.Describe(language)+(language=="es"?" Los círculos abiertos naranjas señalan extremos con amplitud no cerrada. Las curvas usan sólo los bins conservados; no se completan colas ni se identifican especies.":" Orange open circles mark endpoints with unclosed amplitude. Curves use retained bins only; exterior tails are not completed and species are not identified.")));return list.ToArray();
 }
 /// <summary>
 /// Uses only bins with positive amplitude and a finite positive axis value, reporting their
 /// smallest and largest axis values and the axis value of the largest amplitude, each to six
 /// significant digits in the language's culture. Example: axis 1, 2, 5 with weights 0, 3, 1 gives
 /// "2–5" with the maximum at 2.
 /// </summary>
 static XElement RangeNote(double[] axis,double[] weights,string unit,string language){var valid=Enumerable.Range(0,weights.Length).Where(i=>weights[i]>0&&double.IsFinite(axis[i])&&axis[i]>0).ToArray();var culture=CultureInfo.GetCultureInfo(language=="es"?"es-ES":"en-GB");string N(double value)=>value.ToString("G6",culture);var maxIndex=valid.MaxBy(i=>weights[i]);return Paragraph((language=="es"?"Rango de bins con amplitud positiva conservada: ":"Retained positive-amplitude bin range: ")+N(valid.Min(i=>axis[i]))+"–"+N(valid.Max(i=>axis[i]))+" "+unit+(language=="es"?" · máximo de amplitud en ":" · amplitude maximum at ")+N(axis[maxIndex])+" "+unit+(language=="es"?". Escala logarítmica; no se ha extrapolado señal.":". Logarithmic scale; no signal was extrapolated."));}
 /// <summary>
 /// For each entry with results and a contract archive, charts every embedded-resin contract whose
 /// "Assigned_{Suffix}_C{ComponentNumber}" column exists; other contracts are skipped without
 /// notice. The contract's diffusion centers go in as the corrected D axis and, divided by the
 /// archive's TotalFactor, as the measured D passed to the support review.
 /// </summary>
 public static XElement[] Resin(IReadOnlyList<BatchReportEntry> entries,string language){var list=new List<XElement>();foreach(var entry in entries.Where(e=>e.Results!=null)){var bundle=entry.Results!;var archive=bundle.DistributionContracts;if(archive is null)continue;foreach(var contract in archive.Entries.Where(e=>e.Basis==DistributionContractEntry.EmbeddedResinBasis)){var assignedColumn="Assigned_"+contract.Suffix+"_C"+contract.ComponentNumber;if(!bundle.ComponentDistributions.Columns.Contains(assignedColumn))continue;var assigned=bundle.ComponentDistributions.GetNumericColumn(assignedColumn);var measured=contract.Diffusion.Centers.Select(v=>v!?? double.NaN).ToArray();var original=measured.Select(d=>d/archive.TotalFactor).ToArray();var label=entry.Project.SampleName+" · "+entry.Project.Sample.ExperimentExpression+" · #"+contract.SourcePeakNumber+" "+contract.Signal+" / C"+contract.ComponentNumber;list.AddRange(Create(label,original,measured,assigned,contract.Mass,language));}}return list.ToArray();}
 /// <summary>
 /// Returns a paragraph holding one inline chart drawing followed by the payload element, which
 /// stays there until Materialize replaces it with a chart part.
 /// </summary>
 static XElement Drawing(string description,double[] axis,double[] weights,string axisTitle,bool lower,bool upper,string language)
 {
  // The id is "assignedChart_" plus 24 hex characters of a SHA-256 over description, axis and
  // weights, 38 characters in total, which is the exact shape Materialize checks. Equal inputs
  // give equal ids.
  var hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(description+"|"+string.Join(";",axis.Select(N))+"|"+string.Join(";",weights.Select(N))))); var id="assignedChart_"+hash[..24];
  var payload=new XElement(P+"chart",new XAttribute("id",id),new XAttribute("title",axisTitle),new XAttribute("language",language),new XAttribute("lowerCensored",lower),new XAttribute("upperCensored",upper),new XElement(P+"axis",string.Join(" ",axis.Select(N))),new XElement(P+"weights",string.Join(" ",weights.Select(N))));
  // The extent is in EMU at 914400 per inch, giving 7 by 2.3 inches. docPr id 1 is a placeholder
  // that Materialize renumbers, and the chart's r:id reuses the chart id as its relationship id.
  return new XElement(W+"p",new XElement(W+"r",new XElement(W+"drawing",new XElement(Wp+"inline",new XAttribute("distT",0),new XAttribute("distB",0),new XAttribute("distL",0),new XAttribute("distR",0),new XElement(Wp+"extent",new XAttribute("cx",6400800),new XAttribute("cy",2103120)),new XElement(Wp+"effectExtent",new XAttribute("l",0),new XAttribute("t",0),new XAttribute("r",0),new XAttribute("b",0)),new XElement(Wp+"docPr",new XAttribute("id",1),new XAttribute("name",id),new XAttribute("descr",description)),new XElement(Wp+"cNvGraphicFramePr",new XElement(A+"graphicFrameLocks",new XAttribute("noChangeAspect",1))),new XElement(A+"graphic",new XElement(A+"graphicData",new XAttribute("uri",C.NamespaceName),new XElement(C+"chart",new XAttribute(R+"id",id)))))),payload));
 }
 /// <summary>
 /// Updates the three XML documents in memory and writes chart parts into the archive. Returns the
 /// number of payloads processed, counting repeats of the same id.
 /// </summary>
 public static int Materialize(XDocument document,ZipArchive archive,XDocument contentTypes,XDocument documentRelationships)
 {
  // A zip in Create mode cannot list its entries, so the duplicate check then starts empty and
  // tracks only parts written in this call.
  var types=contentTypes.Root!.Name.Namespace;var rels=documentRelationships.Root!.Name.Namespace;var existing=archive.Mode==ZipArchiveMode.Create?new HashSet<string>(StringComparer.Ordinal):archive.Entries.Select(e=>e.FullName).ToHashSet(StringComparer.Ordinal);int count=0;
  // New drawing ids start above the largest existing docPr id, so existing ids 1, 1, 4 give 5, 6
  // and onwards to the placeholders.
  var nextDocPr=document.Descendants(Wp+"docPr").Select(e=>(long?)e.Attribute("id")??0).DefaultIfEmpty(0).Max()+1;
  // ToArray snapshots the payloads because each one is removed inside the loop.
  foreach(var payload in document.Descendants(P+"chart").ToArray())
  {
   var id=(string?)payload.Attribute("id") ?? throw new InvalidDataException("Component chart identity missing."); if(!id.StartsWith("assignedChart_",StringComparison.Ordinal)||id.Length!=38)throw new InvalidDataException("Unexpected component chart identity.");
   // Renumbers every docPr in the payload's paragraph, which is the drawing built alongside it.
   if(payload.Parent!=null)foreach(var docPr in payload.Parent.Descendants(Wp+"docPr"))docPr.SetAttributeValue("id",nextDocPr++);
   var chart=Chart(Array(payload,"axis"),Array(payload,"weights"),(string?)payload.Attribute("title"),bool.Parse((string?)payload.Attribute("lowerCensored")!),bool.Parse((string?)payload.Attribute("upperCensored")!),(string?)payload.Attribute("language")!);var relative="charts/"+id+".xml";var part="word/"+relative;
   // Equal ids mean equal content, so a part already in the archive is not written again.
   if(existing.Add(part))using(var stream=archive.CreateEntry(part).Open())chart.Save(stream);
   // Relationship and content-type override are added once per id, so repeated charts point at the
   // one shared part.
   if(!documentRelationships.Root.Elements().Any(e=>(string?)e.Attribute("Id")==id))documentRelationships.Root.Add(new XElement(rels+"Relationship",new XAttribute("Id",id),new XAttribute("Type",R.NamespaceName+"/chart"),new XAttribute("Target",relative)));
   if(!contentTypes.Root.Elements().Any(e=>(string?)e.Attribute("PartName")=="/"+part))contentTypes.Root.Add(new XElement(types+"Override",new XAttribute("PartName","/"+part),new XAttribute("ContentType","application/vnd.openxmlformats-officedocument.drawingml.chart+xml")));payload.Remove();count++;
  }
  return count;
 }
 /// <summary>
 /// Reads a payload child as space-separated invariant doubles, the format Drawing wrote with N.
 /// </summary>
 static double[] Array(XElement a,string field)=>a.Element(P+field)!.Value.Split(' ',StringSplitOptions.RemoveEmptyEntries).Select(v=>double.Parse(v,CultureInfo.InvariantCulture)).ToArray();
 /// <summary>
 /// Builds a standalone scatter chart with a log10 x axis and a linear amplitude y axis from zero.
 /// Throws unless the arrays have equal length of at least two, weights are finite, non-negative
 /// and not all zero, and at least one positive weight sits on a finite positive coordinate.
 /// </summary>
 public static XDocument Chart(double[] axis,double[] weights,string? axisTitle,bool lowerCensored,bool upperCensored,string language)
 {
  if(axis.Length!=weights.Length||weights.Length<2||weights.Any(v=>!double.IsFinite(v)||v<0)||weights.Max()<=0)throw new InvalidDataException("Component chart arrays are not finite original amplitudes.");
  // Bins with a finite positive coordinate are split into contiguous runs at every unusable
  // coordinate, and each run becomes its own series, so the line shows a gap instead of bridging
  // it. Zero-amplitude bins stay in their runs. Example: axis 1, NaN, 3, 4 gives runs {0} and
  // {2,3}.
  var es=language=="es";var runs=new List<int[]>();var run=new List<int>();for(int i=0;i<axis.Length;i++){if(double.IsFinite(axis[i])&&axis[i]>0)run.Add(i);else if(run.Count>0){runs.Add(run.ToArray());run.Clear();}}if(run.Count>0)runs.Add(run.ToArray());if(runs.Count==0)throw new InvalidDataException("A component chart has no supported coordinate; no mass is inferred.");
  // At most three bins get value labels: the lowest coordinate, the largest amplitude and the
  // highest coordinate among supported bins; Distinct merges coinciding ones.
  var supported=Enumerable.Range(0,weights.Length).Where(i=>weights[i]>0&&double.IsFinite(axis[i])&&axis[i]>0).ToArray();if(supported.Length==0)throw new InvalidDataException("No positive assigned amplitude has a supported chart coordinate; no visible data is invented.");var labelled=new[]{supported.MinBy(i=>axis[i]),supported.MaxBy(i=>weights[i]),supported.MaxBy(i=>axis[i])}.Distinct().ToHashSet();
  var chart=new XElement(C+"scatterChart",V("scatterStyle","line"),V("varyColors",0));int series=0;
  // Each call takes the next series index. A run series is a blue line, with a small dot when a
  // single point cannot form a line, and its label idx is the position within the run, not the bin
  // index. A marker series is an orange open circle with no line.
  XElement Series(int[] indices,bool marker)
  {int s=series++;return new XElement(C+"ser",V("idx",s),V("order",s),new XElement(C+"tx",new XElement(C+"v",marker?(es?"Extremo abierto":"Open endpoint"):(es?"Amplitud asignada original":"Original assigned amplitude"))),new XElement(C+"spPr",new XElement(A+"ln",new XAttribute("w",marker?19050:22860),marker?new XElement(A+"noFill"):new XElement(A+"solidFill",new XElement(A+"srgbClr",new XAttribute("val","156C9C"))))),marker?new XElement(C+"marker",V("symbol","circle"),V("size",7),new XElement(C+"spPr",new XElement(A+"noFill"),new XElement(A+"ln",new XAttribute("w",19050),new XElement(A+"solidFill",new XElement(A+"srgbClr",new XAttribute("val","D97706")))))):indices.Length==1?new XElement(C+"marker",V("symbol","circle"),V("size",3),new XElement(C+"spPr",new XElement(A+"solidFill",new XElement(A+"srgbClr",new XAttribute("val","156C9C"))),new XElement(A+"ln",new XElement(A+"noFill")))):new XElement(C+"marker",V("symbol","none")),marker?null:new XElement(C+"dLbls",indices.Select((index,local)=>new{index,local}).Where(p=>labelled.Contains(p.index)).Select(p=>new XElement(C+"dLbl",V("idx",p.local),new XElement(C+"tx",new XElement(C+"rich",new XElement(A+"bodyPr"),new XElement(A+"lstStyle"),new XElement(A+"p",new XElement(A+"r",new XElement(A+"rPr",new XAttribute("sz",900)),new XElement(A+"t",axis[p.index].ToString("G4",CultureInfo.GetCultureInfo(es?"es-ES":"en-GB"))))))),V("dLblPos","t"),V("showLegendKey",0),V("showVal",0),V("showCatName",0),V("showSerName",0))),V("showLegendKey",0),V("showVal",0),V("showCatName",0),V("showSerName",0)),Val("xVal",indices.Select(i=>axis[i])),Val("yVal",indices.Select(i=>weights[i])),V("smooth",0));
  }
  var min=Enumerable.Range(0,weights.Length).Where(i=>weights[i]>0&&double.IsFinite(axis[i])&&axis[i]>0).Select(i=>axis[i]).Min();
  var max=Enumerable.Range(0,weights.Length).Where(i=>weights[i]>0&&double.IsFinite(axis[i])&&axis[i]>0).Select(i=>axis[i]).Max();
  // The log axis is widened by 4% of the decade span on each side, with a 0.08-decade floor when
  // all points share one value. Example: min 1, max 100 gives pad 2 and limits 10^-0.08 ≈ 0.83 and
  // 10^2.08 ≈ 120.
  var pad=Math.Max(Math.Log10(max/min),0.08);var lo=Math.Pow(10,Math.Log10(min)-pad*0.04);var hi=Math.Pow(10,Math.Log10(max)+pad*0.04);
  XElement Rich(string text)=>new(C+"rich",new XElement(A+"bodyPr"),new XElement(A+"lstStyle"),new XElement(A+"p",new XElement(A+"pPr",new XElement(A+"defRPr",new XAttribute("sz",1050))),new XElement(A+"r",new XElement(A+"rPr",new XAttribute("lang",es?"es-ES":"en-GB")),new XElement(A+"t",text))));
  // The x axis uses the padded log limits; the y axis runs from 0 to 108% of the largest weight.
  // crossAx links each axis to the other by id.
  XElement Axis(int id,int cross,string position,string title,bool log)=>new(C+"valAx",V("axId",id),new XElement(C+"scaling",log?V("logBase",10):null,V("orientation","minMax"),V("max",log?hi:weights.Max()*1.08),V("min",log?lo:0.0)),V("delete",0),V("axPos",position),new XElement(C+"majorGridlines",new XElement(C+"spPr",new XElement(A+"ln",new XElement(A+"solidFill",new XElement(A+"srgbClr",new XAttribute("val","DCE5EB")))))),new XElement(C+"title",new XElement(C+"tx",Rich(title)),new XElement(C+"overlay",new XAttribute("val",0))),new XElement(C+"numFmt",new XAttribute("formatCode",log?"0.0E+00":"0.00E+00"),new XAttribute("sourceLinked",0)),V("majorTickMark","out"),V("minorTickMark","none"),V("tickLblPos","nextTo"),new XElement(C+"spPr",new XElement(A+"ln",new XElement(A+"solidFill",new XElement(A+"srgbClr",new XAttribute("val","8396A5"))))),new XElement(C+"txPr",new XElement(A+"bodyPr"),new XElement(A+"lstStyle"),new XElement(A+"p",new XElement(A+"pPr",new XElement(A+"defRPr",new XAttribute("sz",950))),new XElement(A+"endParaRPr",new XAttribute("lang",es?"es-ES":"en-GB")))),V("crossAx",cross),V("crosses","min"),V("crossBetween","midCat"));
  // Open-endpoint markers appear only when that side is flagged censored and its end coordinate is
  // plottable. The two axId values must match the ids given to Axis below.
  foreach(var indices in runs)chart.Add(Series(indices,false));if(lowerCensored&&double.IsFinite(axis[0])&&axis[0]>0)chart.Add(Series(new int[]{0},true));if(upperCensored&&double.IsFinite(axis[^1])&&axis[^1]>0)chart.Add(Series(new[]{axis.Length-1},true));chart.Add(V("axId",48650112),V("axId",48672768));
  var plotArea=new XElement(C+"plotArea",new XElement(C+"layout"),chart,Axis(48650112,48672768,"b",axisTitle!,true),Axis(48672768,48650112,"l",es?"Amplitud asignada / bin":"Assigned amplitude / bin",false));
  // dispBlanksAs gap keeps the chart consistent with the run splitting above.
  return new XDocument(new XDeclaration("1.0","UTF-8","yes"),new XElement(C+"chartSpace",new XAttribute(XNamespace.Xmlns+"c",C),new XAttribute(XNamespace.Xmlns+"a",A),new XAttribute(XNamespace.Xmlns+"r",R),V("date1904",0),V("lang",es?"es-ES":"en-GB"),V("roundedCorners",0),new XElement(C+"chart",V("autoTitleDeleted",1),plotArea,V("plotVisOnly",1),V("dispBlanksAs","gap"),V("showDLblsOverMax",0)),new XElement(C+"spPr",new XElement(A+"solidFill",new XElement(A+"srgbClr",new XAttribute("val","FFFFFF"))),new XElement(A+"ln",new XElement(A+"noFill")))));
 }
 /// <summary>
 /// Writes values as a numLit literal cache, so the chart needs no embedded workbook; each pt idx
 /// is the value's position in its series.
 /// </summary>
 internal static XElement Val(string field,IEnumerable<double> values){var a=values.ToArray();return new XElement(C+field,new XElement(C+"numLit",new XElement(C+"formatCode","General"),V("ptCount",a.Length),a.Select((value,i)=>new XElement(C+"pt",new XAttribute("idx",i),new XElement(C+"v",N(value))))));}
}
