/*
 * Holds a fixed table of bilingual guidance topics and returns them as `AssistantDocument`
 * records. It also yields a content hash over both languages and a keyword retrieval that returns
 * at most three topics for a question. `TrainingDocuments` builds records straight from the table.
 * `Documents` and `Retrieve` then pass each record through `CurrentDosyGuidance.Apply`, so
 * retrieved text can differ from the text that `Sha256` covers. Nothing here keeps state between
 * calls; each call rebuilds its records from the static table.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelbeTor.Core;

public static class DosyGuidance{
 /// <summary>
 /// This tag is stamped on every document built here, in both languages.
 /// </summary>
 public const string Kind="ralvino_dosy_guidance";
 /// <summary>
 /// Each tuple holds a topic id, a Spanish and an English title, and a Spanish and an English
 /// answer. `Retrieve` builds "DOSY_"+id and selects with `Single`, so each id must appear exactly
 /// once, and every id that `Retrieve` can add must exist in this table.
 /// </summary>
 static readonly (string id,string es,string en,string esA,string enA)[] Topics={
  ("engine","Motor C# y referencia","C# and reference engine","Seleccione C# nativo para calcular sin MATLAB ni Python. Referencia usa MATLAB para SILT/TRAIn-MF y Python para RAI-S/DOME-S. Son implementaciones diferentes: compare objetivos, residuos, parada y sensibilidad; no se promete identidad bit a bit. El motor y su versión se guardan. No hay sustitución silenciosa de método.","Select native C# to calculate without MATLAB or Python. Reference uses MATLAB for SILT/TRAIn-MF and Python for RAI-S/DOME-S. Implementations differ: compare objectives, residuals, stopping and sensitivity, not bitwise equality. Engine/version are saved. No silent algorithm substitution."),
  ("silt","SILT original e Improved","Original and Improved SILT","SILT estima un mapa no negativo con penalización low-rank/sparse reponderada. El original procede de Algoritmo_nuevo_2/ADSpLRU.m: λ1=0,05, λ2=0, μ=1, 1000 iteraciones y tolerancia 1e-5 son valores iniciales, no óptimos universales. Improved es una variante distinta. μ y λ no son termFac. Parada histórica no certifica óptimo global ni anchuras. Escala global restaurada, sin normalizar picos individualmente.","SILT fits a nonnegative map with reweighted low-rank/sparse penalties. Original is Algoritmo_nuevo_2/ADSpLRU.m: lambda1=0.05, lambda2=0, mu=1, 1000 iterations and 1e-5 tolerance are starting settings, not universal optima. Improved is separate. Mu/lambda are not termFac. Historical stopping certifies neither global optimality nor widths. One restored global scale, no per-peak normalization."),
  ("mf","TRAIn-MF y factores","TRAIn-MF and factors","MF-NNLS256 ajusta factores compartidos no negativos, perfiles de masa unitaria y amplitudes NNLS; r no es número de moléculas demostrado. λS regula curvatura y λA amplitudes. La variante histórica resta mínimos y usa termFac 1,02–1,05 en el núcleo TRAIn; es exploratoria. Compare residuos contra datos originales. Presupuesto agotado o KKT alto requiere revisión.","MF-NNLS256 fits shared nonnegative factors, unit-mass profiles and NNLS amplitudes; r is not a proven molecule count. LambdaS penalizes curvature and lambdaA amplitudes. Historical variant subtracts minima and uses termFac 1.02–1.05 in TRAIn, so remains exploratory. Compare residuals against original data. Iteration limit or high KKT requires review."),
  ("discrete","RAI-S y DOME-S","RAI-S and DOME-S","Modelos discretos con 0–4 tasas compartidas, selección por gradientes reservados y soporte espectral. RAI explora inicios y nacimientos; DOME divide componentes mediante momentos/contraste e intercambia pares. Necesitan ≥12 b distintos, σ revisada y dominio 0,1–15 ×10⁻⁹ m²/s. Exija predicción, precisión, residuos y ausencia de bordes. No son una distribución polimérica continua ni identificación química.","Discrete models with 0–4 shared rates, reserved-gradient selection and spectral support. RAI explores starts/births; DOME splits components using moments/contrast and exchanges pairs. Require ≥12 distinct b, reviewed sigma and 0.1–15 ×10⁻⁹ m²/s domain. Check prediction, precision, residuals and boundary hits. Not continuous polymer distributions or chemical identification."),
  ("attenuation","Detector de atenuaciones","Attenuation screening","Antes de invertir, menos de 4 puntos útiles o 3 puntos de transición implica omisión. Para intentar distribución se requieren 8 útiles, 5 en transición, caída ≥65% y primer eco ≥50% del S0 estimado. Son umbrales operativos, no resolución certificada. Cobertura limitada puede intentar DOME-S/RAI-S, si pasa sus controles. No elimine puntos a conveniencia ni cambie umbrales para forzar un resultado. Sigma automático es proxy, no ruido verificado.","Before inversion, fewer than 4 useful points or 3 transition points means omission. Continuous candidates require 8 useful, 5 transition, ≥65% decay and first echo ≥50% estimated S0. Operational thresholds, not certified resolution. Limited curves may try DOME-S/RAI-S only if their gates pass. Never cherry-pick points or thresholds to force a result. Automatic sigma is a proxy, not verified noise."),
  ("molecular","PS, PPG y concentración","PS, PPG and concentration","Familia PS/PPG y sistema molecular son decisiones separadas. En dilución infinita log10(Dη)=−0,5682 log10(M)−1,775 para PS; −0,546 log10(M)−1,8882 para PPG. Concentración usa Dn(c)=Dn∞ exp(k(M) C^ν), C=m_soluto/m_disolvente, con su propia línea base DALTAIL; no mezcle log10 y exp ni combine dos correcciones. Se muestran masas aparentes; calibración lineal no valida resinas ramificadas.","PS/PPG family and molecular system are separate choices. Infinite dilution: log10(Deta)=-0.5682 log10(M)-1.775 for PS; -0.546 log10(M)-1.8882 for PPG. Concentration uses Dn(c)=Dn∞ exp(k(M) C^nu), C=solute/solvent mass ratio, with its own DALTAIL baseline. Do not mix log10/exp or double-correct. Masses are apparent; linear-polymer calibration does not validate branched resins."),
  ("field","Campo gaussiano descriptivo","Descriptive Gaussian field","El campo es una suma no negativa en ppm y log10(D o M), no un nuevo experimento. Se ajusta tras el detector, sólo en regiones continuas. Tasas discretas no se ensanchan. Compare Original, Modelo y Residuos; revise error, área y componentes limitados por bordes. No sustituye Mw, dispersidad, concentraciones ni valida distribución. Cambiar familia/eje invalida el modelo visual.","The field is a nonnegative sum in ppm and log10(D or M), not a new experiment. Fit after screening, only in continuous regions; do not broaden discrete rates. Compare Original, Model and Residuals; review error, area and boundary-limited components. Never replaces Mw, dispersity, concentration or validates a distribution. Axis/family changes invalidate the visual fit."),
  ("workflow","Mapa grande y paneles","Large map and panels","El área central muestra el mapa; el panel lateral contiene cálculo, parámetros, modelo y diagnóstico. Puede plegarlo para ampliar la figura. Enfocar bandas y restablecer sólo cambian vista. Cambiar motor/método requiere calcular un nuevo mapa. Abrir conserva parámetros; exportar conserva trazabilidad y originales. Ralvino ofrece ayuda documental y no modifica resultados por sí misma.","The centre shows the map; the side panel holds calculation, parameters, modelling and diagnostics. Collapse it to enlarge the plot. Focus/reset are view-only. Engine/method changes require a new calculation. Loading retains parameters; export retains provenance/originals. Ralvino provides documentary assistance, never autonomous scientific mutations."),
  ("safety","Límites científicos","Scientific boundaries","No ajustar λ para ocultar convección, desplazar gaussianas a masas deseadas ni inventar ruido o calibraciones. Detección de movimiento, estimabilidad de D y distribución son tres decisiones. D de control es otra adquisición, no señal convectiva corregida. Ralvino selecciona fuentes aportadas: no genera medidas ni autoriza una corrección bloqueada. Fine-tuning lingüístico no equivale a validación química.","Never tune lambda to hide convection, shift Gaussians to desired masses or invent noise/calibration. Motion detection, D estimability and distribution are separate decisions. Control D comes from another acquisition, not corrected convective signal. Ralvino selects supplied sources: no invented measurements or approval of blocked corrections. Language fine-tuning is not chemical validation.")};
 /// <summary>
 /// Only the exact string "es" selects Spanish; any other value, "ES" included, gives English. The
 /// source label and `Kind` are the same for every topic.
 /// </summary>
 public static AssistantDocument[] TrainingDocuments(string lang)=>Topics.Select(t=>new AssistantDocument("DOSY_"+t.id,lang=="es"?t.es:t.en,lang=="es"?t.esA:t.enA,"RALVINO_NATIVE_DOSY_0.37.0.md · local implementation guidance",Kind)).ToArray();
 /// <summary>
 /// `Apply` runs on every call, after the table text is built, so any changes it makes never reach
 /// the training form or the hash.
 /// </summary>
 public static AssistantDocument[] Documents(string lang)=>TrainingDocuments(lang).Select(d=>CurrentDosyGuidance.Apply(d,lang)).ToArray();
 /// <summary>
 /// The hash is recomputed on each access. It covers the JSON of the Spanish array followed by the
 /// English array, serialized with `LocalAssistantContract.JsonOptions`, and is returned as
 /// uppercase hex. Editing any table text, the source label, `Kind` or those serializer options
 /// changes it.
 /// </summary>
 public static string Sha256=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new[]{TrainingDocuments("es"),TrainingDocuments("en")},LocalAssistantContract.JsonOptions))));
 /// <summary>
 /// Matching is plain substring search on the lowercased question, so "attenua" matches
 /// "attenuation" and "attenuated" alike.
 /// </summary>
 public static AssistantDocument[] Retrieve(string question,string lang){
  string q=question.ToLowerInvariant(); var ids=new List<string>();
  // The `dosy` flag only widens the `mf` rule below. The keyword "silt" adds its topic with no
  // further context.
  bool dosy=q.Contains("dosy")||q.Contains("zentetix")||q.Contains("train por bin")||q.Contains("train per bin"); if(q.Contains("silt"))ids.Add("silt");
  // Explicit method names always select `mf`. Broader words such as "train" or "compar" select it
  // only with DOSY context. Example: "compare DOSY runs" sets `dosy`, then "compar" adds `mf`.
  // "train per bin" alone also works, since it sets `dosy` and contains "train".
  if(q.Contains("train-mf")||q.Contains("nnls256")||(dosy&&(q.Contains("train")||q.Contains("coincid")||q.Contains("discrep")||q.Contains("compar")||q.Contains("fref")||q.Contains("temperature")||q.Contains("temperatura"))))ids.Add("mf");
  if(q.Contains("rai-s")||q.Contains("dome-s"))ids.Add("discrete");
  // The remaining topics are considered only when the question has the DOSY keywords or already
  // matched a method topic. Inside that gate, `workflow` is the fallback when nothing else
  // matched, and `safety` is always appended last. Example: "what is dosy" returns [workflow,
  // safety]. A question outside the gate returns an empty array.
  if(q.Contains("dosy")||q.Contains("zentetix")||ids.Count>0){if(q.Contains("c#")||q.Contains("motor")||q.Contains("engine")||q.Contains("matlab"))ids.Add("engine");if(q.Contains("atenua")||q.Contains("attenua")||q.Contains("detector"))ids.Add("attenuation");if(q.Contains("gauss")||q.Contains("campo")||q.Contains("field"))ids.Add("field");if(q.Contains("ppg")||q.Contains("concen")||q.Contains("diluci")||q.Contains("dilut"))ids.Add("molecular");if(ids.Count==0)ids.Add("workflow");ids.Add("safety");}
  // Topics keep the order in which they were added, and `Take(3)` cuts the rest. Example: "silt vs
  // train-mf engine in dosy" collects silt, mf, engine, safety, and `safety` is dropped.
  // `Documents(lang)` is rebuilt once for each selected id.
  return ids.Distinct().Take(3).Select(id=>Documents(lang).Single(d=>d.Id=="DOSY_"+id)).ToArray();
 }
}
