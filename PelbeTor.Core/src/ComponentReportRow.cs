/*
 * Turns one component's stored moment values and reason codes into localized report text. Three
 * finiteness checks drive the choices: complete moments, where Mn, Mw and Pdi are all finite, win
 * over conditional moments, where any one of the three is finite, and either wins over neither.
 * The reason codes then decide which phrases MissingMomentsReason, DiagnosticAdvice and StatusText
 * add, each in the order of its own checks. A language of exactly "es" gives Spanish; any other
 * value, including null, gives English.
 */
namespace PelbeTor.Core;

/// <summary>
/// Every text method reads ReasonCodes without a null check, so it must be non-null. An empty array
/// is valid and means no recorded reasons.
/// </summary>
public sealed record ComponentReportRow(
 string Sample,string Ramp,string Signal,string Component,
 double?SignalFraction,double?ModeD,double?MeanD,
 double?Mn,double?Mw,double?Pdi,
 double?ConditionalMn,double?ConditionalMw,double?ConditionalPdi,
 double?DomainFraction,double?MomentThreshold,
 string ResponseBasis,string[] ReasonCodes)
{
 public int? SourcePeakNumber{get;init;}
 /// <summary>
 /// Changes only the text from State, which adds a saved-exclusion suffix when this is set.
 /// </summary>
 public bool ExcludedFromGlobalSummary{get;init;}
 /// <summary>
 /// All three must be finite, so a null, NaN or infinite value in any one of them makes this false.
 /// </summary>
 public bool HasCompleteMoments=>Finite(Mn)&&Finite(Mw)&&Finite(Pdi);
 /// <summary>
 /// One finite value is enough. For example, ConditionalMn = 5000 with the other two null gives
 /// true.
 /// </summary>
 public bool HasConditionalMoments=>Finite(ConditionalMn)||Finite(ConditionalMw)||Finite(ConditionalPdi);
 /// <summary>
 /// Complete moments are checked first, so a row that has both kinds reports only complete
 /// availability.
 /// </summary>
 public string Availability(string language)=>
  HasCompleteMoments?(language=="es"?"Momentos completos disponibles · aparentes":"Complete moments available · apparent"):
  HasConditionalMoments?(language=="es"?"Sólo descriptores condicionados · no momentos completos":
   "Conditional descriptors only · not complete moments"):
  (language=="es"?"Mn/Mw/Đ no disponibles · revisar límites":
   "Mn/Mw/Đ unavailable · review limitations");
 /// <summary>
 /// When complete moments exist, this returns at once and ignores the codes. Otherwise it builds
 /// one phrase per recognized code in a fixed order, not the order of ReasonCodes, and joins them
 /// with "; ". A closing sentence then depends on whether conditional moments exist.
 /// </summary>
 public string MissingMomentsReason(string language)
 {
  bool es=language=="es";
  if(HasCompleteMoments)
   return es?"Sin bloqueo de momentos completos; interpretación aparente":
    "No complete-moment block; apparent interpretation";
  // The match is ordinal and case-sensitive, so "Boundary" would not match "boundary".
  bool Has(string code)=>ReasonCodes.Contains(code,StringComparer.Ordinal);
  var p=new List<string>();
  if(Has("source-unverified"))p.Add(es?"fuente no verificable":"source unverified");
  if(Has("nonconverged"))p.Add(es?"inversión sin convergencia":"inversion not converged");
  if(Has("support-unavailable"))p.Add(es?"soporte guardado no verificable":"saved support unverified");
  if(Has("lower-censored"))p.Add(es?"distribución sin cerrar en D mínima":"distribution open at minimum D");
  if(Has("upper-censored"))p.Add(es?"distribución sin cerrar en D máxima":"distribution open at maximum D");
  // The general boundary phrase is added only when neither censored side is listed, so a
  // side-specific phrase is not repeated in vaguer words.
  if(Has("boundary")&&!Has("lower-censored")&&!Has("upper-censored"))
   p.Add(es?"componente de borde censurada":"censored boundary component");
  if(Has("unresolved"))p.Add(es?"separación de componentes no resuelta":"component separation unresolved");
  if(Has("molecular-domain-incomplete"))p.Add(es?
   "parte de la amplitud queda fuera del dominio molecular":
   "some amplitude lies outside the molecular domain");
  if(Has("response-unknown"))p.Add(es?"respuesta molecular no documentada":"molecular response undocumented");
  if(Has("molecular-contract-unavailable"))p.Add(es?"contrato molecular no disponible":"molecular contract unavailable");
  if(Has("role-molecular-domain-unavailable"))p.Add(es?"calibración no declarada para este papel de señal":"calibration not declared for this signal role");
  // Used only when no recognized code matched, so the text always gives at least one reason.
  if(p.Count==0)p.Add(Has("component-ineligible")?
   (es?"componente no admisible según los controles guardados":
    "component ineligible under saved controls"):
   (es?"el archivo no contiene momentos completos admisibles":
    "archive contains no admissible complete moments"));
  return string.Join("; ",p)+(HasConditionalMoments?
   (es?". Los valores condicionados se muestran aparte y no completan la distribución.":
    ". Conditional values are listed separately and do not complete the distribution."):
   (es?". Tampoco hay momentos condicionados admisibles; — significa no disponible, no cero.":
    ". No admissible conditional moments either; — means unavailable, not zero."));
 }
 public string DomainCoverageText(string language)
 {
  bool es=language=="es";
  // The culture sets the decimal separator: es-ES writes 99,5 where en-GB writes 99.5.
  var c=System.Globalization.CultureInfo.GetCultureInfo(es?"es-ES":"en-GB");
  if(!Finite(DomainFraction))
   return es?"Cobertura del dominio molecular no disponible.":
    "Molecular-domain coverage unavailable.";
  // G6 rounds to six significant digits. For example, f = 0.9999996 gives 99.99996, which is
  // written as "100".
  var f=DomainFraction!.Value;var percent=(f*100).ToString("G6",c);
  var label=es?"Amplitud dentro del dominio molecular: ":"Amplitude within the molecular domain: ";
  // The "<100 %" form needs all three conditions together. With f = 0.9999996 and the code
  // present, it shows "<100 %" plus an outside share of about 0.00004 %. Without the code, the
  // same f shows "100 %".
  return percent=="100"&&f<1&&ReasonCodes.Contains("molecular-domain-incomplete",StringComparer.Ordinal)
   ?label+"<100 %; "+(es?"fuera del dominio: ":"outside the domain: ")+
    ((1-f)*100).ToString("G6",c)+" %."
   :label+percent+" %.";
 }
 /// <summary>
 /// Complete moments return a single retention note. Otherwise this collects one advice sentence
 /// per matching check, joins them with spaces and always ends with a note that nothing is
 /// recalculated.
 /// </summary>
 public string DiagnosticAdvice(string language)
 {
  bool es=language=="es";
  bool Has(string code)=>ReasonCodes.Contains(code,StringComparer.Ordinal);
  if(HasCompleteMoments)
   return es?"Conservar la revisión y comprobar la respuesta y calibración declaradas; soporte cerrado no prueba identidad ni validación experimental.":
    "Retain the revision and review the declared response and calibration; closed support does not prove identity or experimental validation.";
  var a=new List<string>();
  // Any of these three codes adds the same single sentence, and it is added once even when all
  // three are present.
  if(Has("source-unverified")||Has("support-unavailable")||Has("molecular-contract-unavailable"))
   a.Add(es?"Revisar el vínculo con los archivos y contratos originales; no sustituir datos ausentes por otro resultado.":
    "Review the binding to original files and contracts; do not replace missing data with another result.");
  if(Has("nonconverged"))
   a.Add(es?"Revisar el registro de convergencia antes de interpretar momentos.":
    "Review the convergence log before interpreting moments.");
  if(Has("upper-censored"))
   a.Add(es?"Revisar la cola rápida y la cobertura de b; valorar un D máximo mayor sólo en una revisión nueva y si los datos lo permiten.":
    "Review the fast tail and b coverage; consider a larger maximum D only in a new revision and if supported by the data.");
  if(Has("lower-censored"))
   a.Add(es?"Revisar la atenuación, el fondo y la sensibilidad a D mínima. Si D mínima ya es cercana a cero, ampliar la malla no demuestra que la cola lenta esté resuelta; pueden hacer falta datos o controles adicionales.":
    "Review attenuation, baseline and sensitivity to minimum D. If minimum D is already near zero, extending the grid does not establish a resolved slow tail; additional data or controls may be needed.");
  if(Has("unresolved"))
   a.Add(es?"Comparar las componentes con la distribución original y sus residuos; no imponer un número de especies ni emparejar Cn entre rampas.":
    "Compare components with the original distribution and residuals; do not impose a species count or match Cn across ramps.");
  if(Has("molecular-domain-incomplete"))
   a.Add(es?"Revisar el dominio de la calibración; no extrapolar masas ni completar la amplitud no transformable.":
    "Review the calibration domain; do not extrapolate masses or fill unmappable amplitude.");
  if(Has("response-unknown")||Has("role-molecular-domain-unavailable"))
   a.Add(es?"Documentar la respuesta y una calibración aplicable antes de interpretar Mn/Mw/Đ.":
    "Document the response and an applicable calibration before interpreting Mn/Mw/Đ.");
  // Used when no check above matched, for example for a row whose only code is
  // "component-ineligible" or unrecognized.
  if(a.Count==0)
   a.Add(es?"Revisar los controles archivados de la componente; no forzar su inclusión ni rebajar criterios.":
    "Review the component's archived controls; do not force inclusion or relax criteria.");
  return string.Join(" ",a)+(es?
   " Esta revisión de pantalla/informe no recalcula ni cambia referencias o resultados guardados.":
   " This screen/report review neither recalculates nor changes references or saved results.");
 }
 /// <summary>
 /// Null, NaN, positive infinity and negative infinity all count as not finite.
 /// </summary>
 static bool Finite(double?value)=>value.HasValue&&double.IsFinite(value.Value);
 /// <summary>
 /// The exclusion suffix is added after the status text whether or not that text lists any codes.
 /// </summary>
 public string State(string language)=>StatusText(language)+
  (ExcludedFromGlobalSummary?
   (language=="es"?"; fuera del resumen global por decisión guardada":
    "; outside the global summary by saved decision"):"");
 /// <summary>
 /// Each code maps to a phrase in the order stored, so duplicate codes repeat their phrase and
 /// unknown codes appear verbatim. The "molecular-domain-incomplete" phrase also depends on
 /// HasConditionalMoments. An empty array gives the "Apparent" text even when no moments are
 /// available.
 /// </summary>
 string StatusText(string language)=>
  ReasonCodes.Length!=0?string.Join("; ",ReasonCodes.Select(c=>c switch{
  "source-unverified"=>language=="es"?"Fuente no vinculada":"Source binding unverified",
  "nonconverged"=>language=="es"?"Inversión sin convergencia":"Inversion not converged",
  "boundary"=>language=="es"?"Componente de borde; censurada":"Boundary component; censored",
  "unresolved"=>language=="es"?"Separación no resuelta":"Separation unresolved",
  "component-ineligible"=>language=="es"?"Componente no admisible para momentos completos":"Component ineligible for complete moments",
  "support-unavailable"=>language=="es"?"Soporte guardado no verificable":"Saved support cannot be verified",
  "lower-censored"=>language=="es"?"Censura en D mínima":"Censored at minimum D",
  "upper-censored"=>language=="es"?"Censura en D máxima":"Censored at maximum D",
  "molecular-domain-incomplete"=>language=="es"?
   "Dominio molecular incompleto; "+(HasConditionalMoments?
    "descriptores condicionados disponibles aparte":
    "momentos completos y condicionados no disponibles"):
   "Incomplete molecular domain; "+(HasConditionalMoments?
    "conditional descriptors available separately":
    "complete and conditional moments unavailable"),
  "response-unknown"=>language=="es"?"Respuesta no documentada; Mn/Mw/Đ no disponibles":
   "Undocumented response; Mn/Mw/Đ unavailable",
  "molecular-contract-unavailable"=>language=="es"?"Contrato molecular no disponible":"Molecular contract unavailable",
  "role-molecular-domain-unavailable"=>language=="es"?"Calibración de polímero no declarada para este papel de señal":
   "Polymer calibration not declared for this signal role",
  _=>c}))
  :language=="es"?"Aparente; soporte cerrado, no validación experimental":
   "Apparent; closed support, not experimental validation";
}
