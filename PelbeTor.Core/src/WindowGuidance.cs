/*
 * Holds eight bilingual help topics as fixed text and turns them into AssistantDocument records
 * for a chosen language. Documents builds the records, and Sha256 fingerprints both language
 * versions together. Retrieve matches a normalized question against keyword patterns to pick
 * topics. It can reach only five topics directly and appends the scope topic to any non-empty
 * result. The convection and components topics are available only through Documents.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelbeTor.Core;

/// <summary>Local documentation for window-specific actions, provenance and user safeguards.</summary>
public static class WindowGuidance
{
    /// <summary>
    /// Kind is stored on every document this class builds.
    /// </summary>
    public const string Kind = "ralvino_window_guidance";
    /// <summary>
    /// Each tuple holds, in order, the topic key, Spanish title, English title, Spanish body and
    /// English body. The key becomes part of the document Id and is what Retrieve refers to, so
    /// renaming a key means updating the matching Retrieve branch.
    /// </summary>
    static readonly (string, string, string, string, string)[] Topics =
    [
        ("laboratory", "Laboratorio científico compartido", "Shared scientific workbench",
         "Abra Laboratorio desde una señal local para mantener exactamente su atenuación, rejilla y factores. Compare convergencia, error en b reservados, residuo, borde y estabilidad de componentes. La sensibilidad a rejilla/regularización y remuestreos NO es un intervalo de confianza. El presupuesto de incertidumbre necesita fuentes y correlaciones; desconocido no significa cero. El laboratorio guarda revisiones independientes y no sustituye el mapa ni aplica asignaciones.",
         "Open Laboratory from a local signal to preserve its attenuation, grid and calibration factors. Review convergence, held-out b prediction, residuals, boundaries and component stability. Grid/regularization sensitivity and resampling are NOT confidence intervals. An uncertainty budget requires sources and correlations; unknown does not mean zero. Reviews do not replace maps or apply assignments."),
        ("quantification", "Cuantificación y evidencia molecular", "Quantification and molecular evidence",
         "El ajuste de solapamientos usa anclas D documentadas y conserva el residuo firmado: área observada = suma de componentes predichos + área no asignada. Ni amplitud TRAIn ni banda gaussiana son concentración. qNMR requiere integrales, número de protones, cantidad/pureza del patrón y adquisición cuantitativa revisada. COSY/HSQC/HMBC sólo apoyan hipótesis si corresponden a la misma preparación y tienen fuentes. En resinas, compare lotes independientes de la misma familia y protocolo; una cinética aparente no demuestra mecanismo ni grado de curado.",
         "Anchored overlap fitting retains the signed residual: observed area equals predicted component areas plus unassigned area. TRAIn amplitude and Gaussian bands are not concentrations. qNMR requires integrals, proton counts, standard amount/purity and reviewed quantitative acquisition. COSY/HSQC/HMBC support hypotheses only with sources and the same preparation. Resin QC requires independent lots and matching family/protocol; apparent kinetics do not establish a mechanism or curing degree."),
        ("ultrafast", "Ultrafast: diferenciar CPMG y EPSI", "Ultrafast: distinguish CPMG and EPSI",
         "El lector 2D_DOSY_CPMG.om conserva registros SER complejos. Sólo transforma la dimensión espacial; el eje CPMG es tiempo de eco, no ppm. Procesar cuaderno / D–T₂ ofrece TRAIn2D C# adaptado del código aportado (η², región de confianza, term_fac × residuo NNLS) y FISTA 2D propio inspirado en ITAMeD (λ, parada KKT). Son métodos separados; TRAIn no usa λ y no cambia a FISTA al fallar. El recorte histórico de pesos es opcional, desactivado por defecto. Retirar GRPDLY y recortar posiciones son opciones explícitas; b es aproximado y el perfil de bobina se supone uniforme. Magnitud tiene suelo de ruido: ni la parada TRAIn ni KKT validan D o concentraciones. Para cuantificar hacen falta perfil, kernel y fase revisados; T₂ es efectivo. EPSI con dos FFT es otra secuencia. Véanse TRAIN2D_0.12.2.md y ULTRAFAST_NOTEBOOK_20260930.md.",
         "The 2D_DOSY_CPMG.om reader preserves complex SER records. Only the spatial dimension is transformed; CPMG echoes are time, not ppm. Process notebook / D–T2 offers native C# TRAIn2D adapted from the supplied code (eta squared, trust region, term_fac times NNLS residual) and our ITAMeD-inspired FISTA 2D (lambda, KKT stopping). They are separate methods; TRAIn does not use lambda or switch to FISTA on failure. Historical weight pruning is optional and off by default. Filter removal and spatial cropping are explicit, b is approximate and a uniform coil profile is assumed. Magnitude has a noise floor; neither TRAIn stopping nor KKT validates D or concentrations. Quantification needs reviewed profile, kernel and phase; T2 is effective. Two-FFT EPSI is another sequence. See TRAIN2D_0.12.2.md and ULTRAFAST_NOTEBOOK_20260930.md."),
        ("autofit", "Ajuste automático de ppm y D/Mw", "Automatic ppm and D/Mw fit",
         "Ajustar a señales adapta ambos ejes a las bandas visibles, con margen y eje vertical logarítmico. Usa el umbral visual, omite zonas excluidas y no cambia amplitudes, calibración, D, masas ni la rejilla de inversión. Si no hay bandas visibles conserva el rango completo. El zoom manual suspende el seguimiento; Ajustar a señales lo recupera. Rango completo permite revisar señales débiles y bordes.",
         "Fit to signals adapts both axes to visible bands with padding and a logarithmic vertical axis. It uses the display threshold, excludes masked regions and changes neither amplitudes, calibration, D, masses nor inversion grid. No visible bands means full range. Manual zoom suspends tracking; Fit to signals resumes it. Full range lets you inspect weak features and boundaries."),
        ("notifications", "Avisos emergentes de Ralvino", "Ralvino floating recommendations",
         "Los avisos aparecen en la ventana científica activa tras estabilizarse la selección. No roban el foco ni bloquean controles. Se suspenden al calcular, escribir, cambiar de ventana o pausar; no repiten el mismo contexto y limitan su frecuencia. Ocultar descarta ese consejo; Ver consejo permite recuperarlo manualmente. Compruebe Activar ayuda y Avisos emergentes si no aparecen. Los hechos calculados no son generados por el LLM.",
         "Recommendations appear in the active scientific window after its selection settles. They do not steal focus or block controls. Calculation, typing, window changes and pause suppress them; the same context is not repeated and frequency is limited. Dismiss hides that advice; Show advice restores it manually. Check Enable help and Floating recommendations if absent. Computed facts are not LLM generated."),
        ("convection", "Siguiente paso en convección", "Next step for convection",
         "Ralvino explica la señal y pestaña de convección seleccionadas, no la muestra oculta en la ventana principal. Detectar convección no aprueba corregir D ni una distribución. Revise los requisitos concretos, ruido, codificación y estabilidad; una corrección calculada y comprobada puede activarse explícitamente conservando originales. D de medida control procede de otra adquisición y debe indicarse así, no presentarse como corrección autónoma.",
         "Ralvino explains the selected convection signal and tab, not the hidden main-window sample. Detecting convection does not approve correcting D or a distribution. Review actual gates, noise, encoding and stability. A computed checked correction can be explicitly activated while retaining originals. Control-measurement D comes from another acquisition and must not be labelled an autonomous correction."),
        ("components", "Recomendaciones en distribuciones", "Distribution recommendations",
         "En Distribuciones seleccione señal y rampa, compare el original y componentes y revise los avisos de ajuste. La selección del componente es un borrador hasta Aplicar; no desplaza D ni demuestra moléculas. La inclusión en el resumen se decide por señal. Ralvino debe distinguir una acción pendiente de una revisión guardada y nunca interpretar las rampas como réplicas independientes sin justificación.",
         "In Distributions select signal and ramp, compare original and components, and inspect fit warnings. Component choice is a draft until Apply; it neither shifts D nor establishes molecules. Summary membership is per signal. Ralvino must distinguish pending actions from saved revisions and must not treat ramps as independent replicates without justification."),
        ("scope", "Contexto, espera y fuentes de Ralvino", "Ralvino context, waiting and sources",
         "La recomendación pertenece a la ventana, señal, modelo y revisión visibles. Si cambia el contexto, descarte la respuesta anterior, incluso si el LLM termina después. Durante el cálculo no interprete resultados parciales. El LLM local sólo selecciona documentación aportada; si falla, la ayuda por reglas sigue disponible y se identifica como tal. La consulta manual tiene prioridad sobre el trabajo de fondo. Ninguna sugerencia aplica cambios científicos sola.",
         "Advice belongs to the visible window, signal, model and revision. A changed context invalidates the old answer even if the LLM finishes later. Do not interpret partial results during calculation. The local LLM only selects supplied documentation; on failure, rule-based help remains available and is labelled. Manual questions take priority over background work. Suggestions never apply scientific changes on their own.")
    ];

    /// <summary>
    /// One record is built per tuple, in the order of Topics, and the array is rebuilt on every
    /// call.
    /// </summary>
    public static AssistantDocument[] Documents(string lang) => Topics.Select(t =>
    {
        string id = "WINDOW_" + t.Item1;
        // Only the exact string "es" selects Spanish; any other value, including "ES", yields
        // English.
        string title = lang == "es" ? t.Item2 : t.Item3;
        string body = lang == "es" ? t.Item4 : t.Item5;
        // The first three keys get the workbench reference as their source label and every other
        // topic gets the viewport reference, both followed by the same suffix.
        return new AssistantDocument(id, title, body,
            (t.Item1 is "laboratory" or "quantification" or "ultrafast" ? "SCIENTIFIC_WORKBENCH_20260930.md" : "RALVINO_VIEWPORT_0.38.0.md") + " · implementation guidance", Kind);
    }).ToArray();
    /// <summary>
    /// Serializes the Spanish and English arrays together with the shared JSON options, hashes the
    /// UTF-8 bytes and returns uppercase hex. It is recomputed on each access, and editing any key,
    /// title, body or source label changes it.
    /// </summary>
    public static string Sha256 => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new[] { Documents("es"), Documents("en") }, LocalAssistantContract.JsonOptions))));
    public static AssistantDocument[] Retrieve(string question, string lang)
    {
        // The patterns below are lowercase and unaccented, such as "senales" and "concentracion",
        // so they match only if Normalize yields that form.
        string c = ReferenceGuidance.Normalize(question);
        var ids = new List<string>();
        // A question can match several branches. The ids keep this fixed order regardless of word
        // order in the question, and each branch adds at most one id, so there are no duplicates.
        // In the patterns "." matches any single character and ".*" any gap, so "pop.up" matches
        // both "pop-up" and "pop up".
        if (Regex.IsMatch(c, "auto.*(eje|axis)|escala.*(ancha|amplia)|fit to signals|ajust.*senales|rango completo|full range|map.*(small|wide)|mapa.*pequen")) ids.Add("autofit");
        if (Regex.IsMatch(c, "emergent|popup|pop.up|notification|floating|no.*(aviso|sugerencia)|no.*recommendation")) ids.Add("notifications");
        if (Regex.IsMatch(c, "laboratorio|laboratory|workbench|incertidumbre|uncertainty|estabilidad|stability|compar.*metodo|compar.*method")) ids.Add("laboratory");
        if (Regex.IsMatch(c, "qnmr|solapamiento|overlap|concentracion.*(area|integral)|hsqc|hmbc|cosy|cinetica|kinetic|lotes|lot comparison")) ids.Add("quantification");
        // For example, "cpmg train2d" matches only here, and scope is then appended, giving two
        // documents. "d.t2" accepts "d-t2" or "d t2".
        if (Regex.IsMatch(c, "ultrafast|cpmg|epsi|spen|d.t2|train2d|term.fac")) ids.Add("ultrafast");
        // With no match the result is empty, so scope is added only alongside at least one other
        // topic.
        if (ids.Count == 0) return [];
        ids.Add("scope");
        // Single throws if an id is missing or appears twice in Topics; every id added above
        // appears exactly once. Documents is rebuilt for each id, so the titles and bodies follow
        // the same language rule.
        return ids.Select(id => Documents(lang).Single(d => d.Id == "WINDOW_" + id)).ToArray();
    }
}
