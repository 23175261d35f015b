/*
 * Produces Spanish or English guidance text for a 1D projection decomposition: a status line for a
 * fitted model, a plot legend, and a set of topic documents for a local assistant. Review and
 * Legend pick among fixed strings using model flags. The topic table feeds TrainingDocuments,
 * which puts the DosyBandAdvice documents first. Documents passes each of those through
 * CurrentDosyGuidance.Apply, and Sha256 hashes the unapplied training set for both languages.
 * Retrieve checks a normalized question for projection keywords, picks one topic through an
 * ordered series of regex tests, and returns that topic's documents, plus band advice for every
 * topic except "interpretation". BandPresentation pairs a band's status with a localized label.
 */
using System; using System.Linq; using System.Text.RegularExpressions; using System.Security.Cryptography; using System.Text.Json; using System.Globalization;
namespace PelbeTor.Core; public static class ProjectionGuidance {
 /// <summary>
 /// Source-kind tag stamped on every projection topic document built in TrainingDocuments.
 /// </summary>
 public const string Kind="local_projection_guidance";
 /// <summary>
 /// A null model or a dictionary-marginal model yields an empty string, so callers must treat "" as
 /// "no status line". Every other model gets one line: an optional warning mark, the count phrase,
 /// an optional review flag, the raw status, the relative error against its target, and the support
 /// audit text when one exists.
 /// </summary>
 public static string Review(DosyProjectionModel? model,string language){ if(model is null || model.IsDictionaryMarginal)return "";
 // Only the exact string "es" selects Spanish; "ES", "es-ES" and anything else fall through to
 // English. Any status outside the three listed values raises the review flag.
 bool es=language=="es"; bool review=model.Status is not ("target_reached"or"discrete_only"or"no_signal_supported");
 // Chooses the culture used for the "P2" percentage format, which multiplies by 100 and keeps two
 // decimals. For example, 0.012 prints as 1.20% under en-GB, while es-ES uses a decimal comma.
 var culture=CultureInfo.GetCultureInfo(es?"es-ES":"en-GB");
 // Counts the bands whose Kind is exactly "gaussian". This count is used only when the model is
 // not a mixture-lobe model.
 int components=model.Bands.Count(b=>b.Kind=="gaussian");
 // Mixture-lobe models take their lobe and basis counts from model properties instead of the
 // counted bands, and the text says that lobes are not individual Gaussians.
 string counted=model.IsMixtureLobes ? (es?
  $"Proyección 1D: {model.ContinuousLobeCount} lóbulos descriptivos con {model.GaussianBasisCount} bases gaussianas; no gaussianas individuales":
  $"1D projection: {model.ContinuousLobeCount} descriptive lobes with {model.GaussianBasisCount} Gaussian bases; not individual Gaussians"):
  (es?$"Proyección 1D: {components} lóbulos gaussianos candidatos":"1D projection: "+components+" candidate Gaussian lobes");
 // The review flag adds both the leading warning sign and the trailing REVIEW marker. Worked
 // example: English, no review, 3 gaussian bands, status "target_reached", error 0.012, target
 // 0.02, no audit gives "1D projection: 3 candidate Gaussian lobes · target_reached · error 1.20%;
 // target 2.00%. Not chemical validation."
 return$"{(review?"⚠ ":"")}{counted}{(review?(es?" · REVISAR":" · REVIEW REQUIRED"):"")} · {model.Status} · "+
 (es?$"error {model.RelativeError.ToString("P2",culture)}; objetivo {model.Options.TargetError.ToString("P2",culture)}. No es validación química.":
 $"error {model.RelativeError.ToString("P2",culture)}; target {model.Options.TargetError.ToString("P2",culture)}. Not chemical validation.")+(model.SupportAudit is null?""
 :" "+model.SupportAudit.Describe(language)); }

 /// <summary>
 /// Selects one of four fixed legends: no fit, mixture lobes, dictionary marginals, or plain
 /// candidate lobes. When hasFit is true, mixtureLobes wins over dictionaryMarginal if both are
 /// set. When hasFit is false, both flags are ignored. Only the exact "es" gives Spanish.
 /// </summary>
 public static string Legend(bool hasFit,bool dictionaryMarginal,string language,bool mixtureLobes=false)=>
  hasFit?(mixtureLobes?(language=="es"?
   "Azul: proyección total activa. Gris discontinuo: suma modelada. Cada color muestra un lóbulo descriptivo como suma de bases gaussianas positivas; no una gaussiana individual ni una especie. Lóbulos y bases se cuentan por separado. Gris punteado: señal sin asignar. Todas las curvas comparten escala; no se normaliza cada lóbulo. El soporte visual puede ser asimétrico: no es ±2 sigma ni un intervalo de confianza. Ruido y apoyo experimental siguen sin establecerse.":
   "Blue: total active projection. Grey dashed: modelled sum. Each colour is a descriptive lobe formed by positive Gaussian basis functions, not an individual Gaussian or species. Lobes and bases are counted separately. Grey dotted: unassigned signal. All curves share one scale; lobes are not individually normalized. Visual support may be asymmetric: it is not +/-2 sigma or a confidence interval. Noise and experimental support remain unestablished."):
   dictionaryMarginal?(language=="es"?
   "Azul: proyección total activa, no una gaussiana individual. Gris discontinuo: suma modelada. Colores: marginales de átomos 2D del diagnóstico histórico, no componentes gaussianos 1D, no especies. Gris punteado: señal sin asignar. Todas las curvas comparten la escala del total; no se normaliza cada átomo. Recalcular componentes de la proyección lateral crea una revisión 1D independiente.":
   "Blue: total active projection, not one individual Gaussian. Grey dashed: modelled sum. Colours: 2D-atom marginals of the historical diagnostic, not 1D Gaussian components, not species. Grey dotted: unassigned signal. All curves share the total's scale; individual atoms are not normalized. Recalculate lateral projection components creates an independent 1D revision."):
   (language=="es"?
   "Azul: proyección total activa, no una gaussiana individual. Gris discontinuo: suma modelada. Colores: lóbulos gaussianos candidatos de la proyección lateral, no átomos 2D, no especies. Gris punteado: señal sin asignar. Todas las curvas comparten la escala del total; no se normaliza cada componente. El número describe máximos de la inversión, no se fija en tres. La estabilidad morfológica no prueba apoyo estadístico en las atenuaciones.":
   "Blue: total active projection, not one individual Gaussian. Grey dashed: modelled sum. Colours: candidate Gaussian lobes of the lateral projection, not 2D atoms, not species. Grey dotted: unassigned signal. All curves share the total's scale; individual components are not normalized. Count describes inverse-projection maxima, not fixed at three. Morphological stability does not prove statistical support in the attenuations."))
    :(language=="es"?"Azul: proyección total activa, no una gaussiana individual. Sin ajuste: la descomposición de esta representación aún no está disponible. No se muestran componentes, suma ajustada ni señal sin asignar.":
    "Blue: total active projection, not one individual Gaussian. No fit: a decomposition of this representation is not available yet. Components, fitted sum and unassigned signal are not shown.");
 /// <summary>
 /// Each entry holds a topic id, Spanish and English titles, then Spanish (Ae) and English (Ne)
 /// bodies. The id becomes the document id suffix and is also the key that Retrieve matches. Array
 /// order sets the order of the documents. No entry has the id "interpretation".
 /// </summary>
 static readonly (string Id,string Es,string En,string Ae,string Ne)[] Topics=[
 ("workflow","Seleccionar bandas y picos de cruce","Selecting bands and cross-peaks","En DOSY/ZenteTix pulse Descomponer proyección. Seleccione una gaussiana en el selector de bandas o en la proyección lateral: el mapa resalta la franja y los máximos asociados en ppm. Seleccione un cruce en el mapa o en la lista para revisar su contexto y las hipótesis documentales de Ralvino. La franja visual de ±2 sigma no es un intervalo de confianza ni una especie confirmada. El resto del mapa se atenúa visualmente, no se elimina. Esta selección no cambia los resultados finales.","In DOSY/ZenteTix click Decompose projection. Select a Gaussian in the band selector or side projection: the map highlights its strip and associated ppm maxima. Select a cross-peak on the map or in the list to review its context and Ralvino documentary hypotheses. The visual ±2 sigma strip is not a confidence interval or a confirmed species. The remaining map is visually faded, not deleted. Selection does not change final results."),
 ("fit","Qué ajusta la descomposición de la proyección","What projection decomposition fits","Se ajustan conjuntamente gaussianas no negativas a la proyección original en log10(Q), con Q igual a D o masa aparente. La proyección usa la intensidad integrada en ppm y densidad por incremento de log10(Q). El ajuste de la proyección es distinto del campo gaussiano 2D y de la inversión de las atenuaciones. El número automático de componentes se limita por las opciones; alcanzar el máximo sin cumplir el error requiere revisión. Las fracciones describen señal, no concentración molar. No se modifica TRAIn, SILT, RAI-S, DOME-S ni sus resultados.","Nonnegative Gaussians are fitted jointly to the original projection in log10(Q), where Q is D or apparent mass. The projection uses ppm-integrated intensity and density per log10(Q) increment. Projection fitting differs from the 2D Gaussian field and attenuation inversion. Automatic component count is capped by the options; reaching the cap without the error target requires review. Fractions describe signal, not molar concentration. TRAIn, SILT, RAI-S, DOME-S and their results remain unchanged."),
 ("quality","Residuos, solapamiento y componentes inestables","Residuals, overlap and unstable components","Compare proyección original, suma ajustada y residuo. El error relativo de la proyección no es el residuo de las atenuaciones ni una validación química. Gaussianas solapadas, limitadas por bordes o resolución y cambios al variar el número de componentes requieren revisión. Un error pequeño no prueba que el número de especies sea correcto. Revise también cobertura de atenuaciones, convergencia y convección del mapa original. No aumente componentes ni cambie regularización para forzar la identidad o masa esperada.","Compare the original projection, fitted sum and residual. Relative projection error is not the attenuation residual or chemical validation. Overlapping Gaussians, boundary or resolution limits, and changes with component count require review. Small error does not prove a correct species count. Also review attenuation coverage, convergence and convection in the original map. Do not increase components or change regularization to force an expected identity or mass."),
 ("hypotheses","Cómo propone Ralvino hipótesis de banda","How Ralvino proposes band hypotheses","Las propuestas se consultan en fuentes aportadas y compatibles con núcleo y disolvente de la muestra. Una coincidencia en ppm es una hipótesis no exclusiva. Revise otras regiones documentadas de la misma candidata, solapamiento, estructura y composición conocidas. Compartir una banda de difusión no demuestra identidad molecular ni enlace entre los picos; un cruce DOSY no es COSY ni HSQC. Si faltan condiciones o coincidencias, indique evidencia insuficiente: no invente una molécula. No asigne una referencia interna ni radio automáticamente. Las masas ZenteTix son aparentes y dependen de calibración.","Proposals use supplied sources compatible with sample nucleus and solvent. A ppm match is a non-exclusive hypothesis. Review other documented regions of the same candidate, overlap, known structure and composition. Sharing a diffusion band proves neither molecular identity nor bonding between peaks; a DOSY cross-peak is not COSY or HSQC. Missing conditions or matches mean insufficient evidence: do not invent a molecule. Never automatically assign an internal standard or radius. ZenteTix masses are apparent and calibration-dependent."),
 ("discrete","Bandas continuas y soporte discreto","Continuous bands and discrete support","El detector de atenuaciones distingue cobertura útil, casos discretos y bins omitidos. Muy pocos puntos o señal inicial insuficiente no permiten recuperar una distribución fiable. Los casos discretos se revisan con su método y controles específicos, por ejemplo RAI-S o DOME-S; no se convierten automáticamente en especies confirmadas. En la proyección, el soporte discreto se conserva separado y no se ensancha con una gaussiana que aparente una dispersidad física. El ajuste descriptivo no recupera información ausente.","The attenuation detector distinguishes useful coverage, discrete cases and omitted bins. Too few points or insufficient initial signal cannot recover a reliable distribution. Discrete cases need their method-specific checks, for example RAI-S or DOME-S; they do not automatically become confirmed species. Projection discrete support stays separate and is not broadened with a Gaussian suggesting physical dispersity. Descriptive fitting cannot recover missing information."),
 ("provenance","Guardar, exportar y cambiar la escala","Saving, exporting and changing scale","La revisión de la proyección guarda el vínculo al mapa y al eje mediante huella verificable. Al cambiar mapa, escala D/Mw, calibración PS/PPG o modelo de concentración, vuelva a descomponer la proyección correspondiente: no reutilice centros de un eje distinto. El zoom, ajuste automático de ejes y umbral de color sólo cambian la vista. Exportar figura y datos no aplica una corrección de convección ni sustituye los originales. La masa aparente conserva el modelo elegido y sus límites.","The projection revision records a verifiable fingerprint linking its map and axis. After changing map, D/Mw scale, PS/PPG calibration or concentration model, decompose the corresponding projection again: do not reuse centers from a different axis. Zoom, automatic axis fit and color threshold affect display only. Exporting figure and data neither applies convection correction nor replaces originals. Apparent mass retains the chosen model and its limitations.")];
 /// <summary>
 /// Band advice documents come first, then one document per topic, each carrying the same fixed
 /// source string and the Kind tag. Any language other than "es" yields the English title and body.
 /// </summary>
 public static AssistantDocument[] TrainingDocuments(string language)=>[..DosyBandAdvice.Documents(language),..Topics.Select(t=>new AssistantDocument("PROJECTION_"+t.Id,language=="es"?t.Es:t.En,language=="es"?t.Ae:t.Ne,"DOSY_PROJECTION_0.39.0.md; RALVINO_FINETUNING_0.40.0.md · original implementation guidance",Kind))];
 /// <summary>
 /// Retrieve reads these applied documents. Sha256 hashes the raw TrainingDocuments instead, so
 /// changes made by Apply do not alter the hash.
 /// </summary>
 public static AssistantDocument[] Documents(string language)=>[.. TrainingDocuments(language).Select(d=>CurrentDosyGuidance.Apply(d,language))];
 /// <summary>
 /// Serializes the Spanish and English training sets as a two-element array with the contract's
 /// JSON options, then hashes the UTF-8 bytes into uppercase hex. Any edit to topic text, source
 /// string or band advice changes the value. The hash is recomputed on every read.
 /// </summary>
 public static string Sha256=>Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
  System.Text.Json.JsonSerializer.Serialize(new[]{TrainingDocuments("es"),TrainingDocuments("en")},LocalAssistantContract.JsonOptions))));
 /// <summary>
 /// Matching runs on the output of ReferenceGuidance.Normalize, and the patterns below are written
 /// without accents, for example "proyeccion".
 /// </summary>
 public static AssistantDocument[] Retrieve(string question,string language,bool projectionContext=false){var q=ReferenceGuidance.Normalize(question);
 // Local helper: a regex test against the normalized question. No options are passed, so the test
 // is case-sensitive.
 bool M(string pattern)=>Regex.IsMatch(q,pattern);
 // Without projectionContext, a question must mention projection, cross-peaks, or a band together
 // with DOSY/ZenteTix in either order; otherwise retrieval returns an empty array rather than a
 // fallback.
 if(!projectionContext&&!M("proyeccion|projection|pico[s]? de cruce|cross.?peak|band.*(dosy|zentetix)|(dosy|zentetix).*band"))return[];
 // The tests run in a fixed order (discrete, quality, provenance, hypotheses, workflow, fit), and
 // the first hit wins. For example, "error after changing the scale" matches "error" and resolves
 // to quality, not provenance. Matches are plain substrings, so "list" also hits inside longer
 // words. A question that matches no test falls back to "interpretation".
 var id=M("discret|rai.s|dome.s|pocos puntos|too few")?"discrete":M("residu|error|solap|overlap|inestab|unstab|borde|boundary")?"quality":M("export|guard|saving|save|escala|scale|huella|fingerprint|camb.*(map|eje|famil|concen)|chang.*(map|axis|famil|concen)")?"provenance":M("hipotes|hypothes|molecul|identidad|identity|assign|asign|cosy|hsqc|enlace|bond")?"hypotheses":M("seleccion|select|puls|click|lista|list|resalt|highlight")?"workflow":M("ajust|fit|numero|count|densidad|density|area|fraccion|fraction")?"fit":"interpretation";
 // The chosen topic's document is followed by every band advice document. For "interpretation" no
 // band advice is appended, and the Topics table supplies no PROJECTION_interpretation entry.
 return[..Documents(language).Where(d=>d.Id=="PROJECTION_"+id),.. id=="interpretation"?[]:DosyBandAdvice.Documents(language)]; } }
/// <summary>
/// Display data for one band: its status, its fitted center, and optional values for the nearest
/// original maximum and for matched and total controls.
/// </summary>
public sealed record BandPresentation(string Id,ProjectionBandStatus Status,double Center,double? NearestOriginalMaximum,
 int? MatchedControls,int? TotalControls){
 /// <summary>
 /// Init-only flag set separately from Status. Label does not read it.
 /// </summary>
 public bool IsAxisCensored{get;init;}
 /// <summary>
 /// Maps five statuses to fixed text, and any other status falls through to the
 /// insufficient-evidence text. Unlike the methods above, the language check here ignores case, so
 /// "ES" also selects Spanish.
 /// </summary>
 public string Label(string language)=>
  (Status is ProjectionBandStatus.ObservedSupported?(string.Equals(language,"es",StringComparison.OrdinalIgnoreCase)?"Banda con máximo original":"Band with an original maximum"):Status is ProjectionBandStatus.FitOnly?(string.Equals(language,"es",StringComparison.OrdinalIgnoreCase)?"Sólo ajustada":"Fit only"):Status is ProjectionBandStatus.Censored?(string.Equals(language,"es",StringComparison.OrdinalIgnoreCase)?"Cortada por el eje":"Cut off by axis"):Status is ProjectionBandStatus.Sensitive?(string.Equals(language,"es",StringComparison.OrdinalIgnoreCase)?"Sensible a la representación":"Representation-sensitive"):Status is ProjectionBandStatus.Discrete?(string.Equals(language,"es",StringComparison.OrdinalIgnoreCase)?"Soporte discreto":"Discrete support"):(string.Equals(language,"es",StringComparison.OrdinalIgnoreCase)?"Sin evidencia concluyente":"Insufficient evidence"));
}
