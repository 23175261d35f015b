/*
 * Holds paired Spanish and English interface strings under stable text keys and returns the one
 * for a requested language. The table is filled once, when the class is first used, and the shown
 * code only reads it afterwards. Get looks up the key and then picks a language: exactly "en"
 * gives English, and any other language value gives Spanish. An unknown key comes back unchanged,
 * so a missing entry shows as its raw key in the interface instead of raising an error.
 */
using System.Collections.Generic;

namespace PelbeTor.Continuum.Wpf;

/// <summary>
/// Static lookup point with no instances. Callers pass both the key and the current language code
/// on every call, so switching language needs no state here; the next Get simply returns the other
/// tuple element.
/// </summary>
internal static class UiText
{
    /// <summary>
    /// Each entry is a (Spanish, English) tuple in that order, so swapping the two positions would
    /// swap the displayed languages. Keys use the default string comparer, which is ordinal and
    /// case-sensitive: "Save" would not find "save". The initializer uses indexer assignment, so a
    /// repeated key would overwrite the earlier value silently instead of throwing at startup.
    /// Several values carry numbered prefixes such as "01  " with two spaces, and these numbers are
    /// part of the displayed text. Pairs like "converged"/"not-converged" and
    /// "file-saved"/"not-file-saved" are separate keys, so callers choose which state text to show.
    /// </summary>
    private static readonly Dictionary<string, (string Spanish, string English)> Values = new()
    {
        ["product"] = ("Distribuciones de difusión · núcleo compartido", "Diffusion distributions · shared core"),
        ["small-molecules"] = ("Moléculas · difusión y bibliotecas", "Molecules · diffusion and libraries"),
        ["nav-workspace"] = ("01  Espacio de trabajo", "01  Workspace"),
        ["nav-plan"] = ("02  Plan y soporte D", "02  Plan and D support"),
        ["nav-results"] = ("03  Distribuciones", "03  Distributions"),
        ["nav-trace"] = ("04  Trazabilidad y límites", "04  Traceability and limits"),
        ["local"] = ("LOCAL · SIN CONEXIÓN", "LOCAL · OFFLINE"),
        ["phase"] = ("DESARROLLO · VISTA INDIVIDUAL DE REFERENCIA", "DEVELOPMENT · SINGLE-SIGNAL REFERENCE VIEW"),
        ["phase-detail"] = (
            "Esta vista conserva el flujo individual de referencia. Los mapas DOSY/ZenteTix 2D están en Bruker · lote → Mapas DOSY / ZenteTix 2D. Desarrollo local, no validación experimental ni versión de producción.",
            "This view preserves the individual reference workflow. DOSY/ZenteTix 2D maps are in Bruker · batch → DOSY / ZenteTix 2D maps. Local development, not experimental qualification or a production release."),
        ["workspace"] = ("Un espacio continuo para la difusión", "A continuous workspace for diffusion"),
        ["subtitle"] = ("Observaciones con signo, decisiones explícitas y revisiones conservadas. El mismo cálculo en web y Windows.",
            "Signed observations, explicit decisions and preserved revisions. The same calculation on web and Windows."),
        ["language"] = ("Idioma", "Language"), ["mode"] = ("Modo", "Mode"), ["assisted"] = ("Asistido", "Assisted"), ["expert"] = ("Experto", "Expert"),
        ["mode-help"] = ("Ambos modos usan las mismas ecuaciones y controles. Experto habilita la edición; cambiar de modo no cambia números ni resultados.",
            "Both modes use the same equations and checks. Expert enables editing; changing mode does not change numbers or results."),
        ["demo"] = ("Cargar ejemplo sintético", "Load synthetic example"), ["import"] = ("Importar entrada JSON…", "Import input JSON…"), ["open"] = ("Abrir proyecto…", "Open project…"),
        ["bruker-batch"] = ("Bruker 1r/2rr · lote…", "Bruker 1r/2rr · batch…"), ["save"] = ("Guardar copia nueva…", "Save new copy…"), ["export"] = ("Informe congelado HTML…", "Frozen HTML report…"),
        ["draft"] = ("01 · BORRADOR DEL EDITOR", "01 · EDITOR DRAFT"), ["applied"] = ("02 · PRÓXIMO CÁLCULO", "02 · NEXT CALCULATION"), ["stored"] = ("03 · REVISIÓN VISIBLE", "03 · VISIBLE REVISION"),
        ["not-applied"] = ("Todavía no aplicado", "Not applied yet"), ["not-stored"] = ("Todavía no calculado", "Not calculated yet"),
        ["draft-differs"] = ("Cambios pendientes de aplicar", "Changes waiting to be applied"), ["draft-matches"] = ("El borrador coincide con el plan aplicado", "Draft matches the applied plan"),
        ["draft-invalid"] = ("Borrador no válido: revise los números", "Invalid draft: check the numbers"),
        ["plan-title"] = ("Plan explícito · el soporte no es un zoom", "Explicit plan · support is not zoom"), ["method"] = ("Método", "Method"),
        ["method-tikhonov"] = ("Tikhonov · referencia v1", "Tikhonov · reference v1"), ["method-nnls"] = ("NNLS · referencia v1", "NNLS · reference v1"),
        ["min-d"] = ("D mínimo · m²/s", "Minimum D · m²/s"), ["max-d"] = ("D máximo · m²/s", "Maximum D · m²/s"), ["grid"] = ("Celdas logarítmicas", "Logarithmic cells"),
        ["lambda"] = ("λ · regularización", "λ · regularization"), ["order"] = ("Orden · 0, 1 o 2", "Order · 0, 1 or 2"),
        ["plan-help"] = ("λ multiplica ½‖Lq‖², con q = amplitud por unidad de ln D. No es termFac de TRAIn. Los límites aplicados sólo afectan a una revisión nueva.",
            "λ multiplies ½‖Lq‖², where q = amplitude per unit ln D. It is not TRAIn termFac. Applied limits only affect a new revision."),
        ["apply"] = ("Aplicar plan", "Apply plan"), ["calculate"] = ("Calcular revisión nueva", "Calculate new revision"), ["cancel"] = ("Cancelar cálculo", "Cancel calculation"),
        ["data"] = ("Datos de entrada", "Input data"), ["no-data"] = ("No se ha cargado ningún dato. Cargue el ejemplo o importe una entrada revisada.", "No data loaded. Load the example or import a reviewed input."),
        ["source"] = ("Origen", "Source"), ["provenance"] = ("Procedencia de b", "b provenance"),
        ["observations"] = ("Observaciones originales · tabla numérica", "Original observations · numeric table"),
        ["input-help"] = ("Se conservan orden, réplicas, ceros y negativos. No se toma valor absoluto ni se interpolan b. Esta vista usa JSON de máximo 2 MiB. Para lectores 1r/2rr, referencias y lotes, abra Bruker · lote.",
            "Order, replicates, zeros and negatives are preserved. No absolute value or b interpolation. This view uses JSON up to 2 MiB. For 1r/2rr readers, references and batches, open Bruker · batch."),
        ["result-title"] = ("Resultado visible · revisión inmutable", "Visible result · immutable revision"),
        ["revision"] = ("Revisión", "Revision"), ["signal"] = ("Señal", "Signal"),
        ["attenuation"] = ("01  Atenuación con signo y reconstrucción", "01  Signed attenuation and reconstruction"), ["distribution"] = ("02  Distribución de difusión", "02  Diffusion distribution"), ["residual"] = ("03  Residuos firmados", "03  Signed residuals"),
        ["observed"] = ("Medido", "Observed"), ["predicted"] = ("Reconstrucción", "Reconstruction"),
        ["amplitude"] = ("Amplitud integrada por celda · u.a.", "Integrated amplitude per cell · a.u."), ["signed-signal"] = ("Señal firmada · u.a.", "Signed signal · a.u."),
        ["signed-residual"] = ("Medido − reconstrucción · u.a.", "Observed − reconstruction · a.u."), ["log-axis"] = ("D · m²/s · eje logarítmico (D₀ = 1 m²/s)", "D · m²/s · logarithmic axis (D₀ = 1 m²/s)"),
        ["empty-result"] = ("Sin revisión calculada; no se dibuja una solución inventada.", "No calculated revision; no invented solution is drawn."),
        ["empty-residual"] = ("Los residuos aparecerán al completar el cálculo.", "Residuals appear after calculation completes."),
        ["empty-input"] = ("Las observaciones con signo aparecerán aquí.", "Signed observations appear here."),
        ["diagnostics"] = ("Controles y diagnósticos · estados independientes", "Checks and diagnostics · independent states"),
        ["trace"] = ("Procedencia reproducible · hashes completos", "Reproducible provenance · full hashes"),
        ["pending-title"] = ("Capacidades disponibles y pendientes · sin sustituciones silenciosas", "Available and pending capabilities · no silent substitution"),
        ["pending"] = (
            "Esta vista conserva el flujo individual con b explícitos. Abra Bruker · lote para lectura 1r/2rr, batch y TTMS/temperatura; desde allí, Mapas DOSY / ZenteTix 2D ofrece propuestas automáticas de soporte D por rampa, mapas y promedios en un archivo separado, con masa aparente PS/PPG sólo bajo revisión explícita. Siguen pendientes TRAIn portable, análisis de componentes, DRECT/DREAM y TabPFN. NNLS/Tikhonov son métodos de referencia, no sustitutos con otro nombre. No se calculan Mn/Mw/dispersidad con respuesta desconocida ni se validan masas absolutas de resinas ramificadas.",
            "This view preserves the individual explicit-b workflow. Open Bruker · batch for 1r/2rr reading, batch and TTMS/temperature; from there, DOSY / ZenteTix 2D maps provides automatic per-ramp D support proposals, maps and averages in a separate archive, with apparent PS/PPG mass only under explicit review. Portable TRAIn, component analysis, DRECT/DREAM and TabPFN remain pending. NNLS/Tikhonov are reference methods, not renamed substitutes. Mn/Mw/dispersity are not calculated with unknown response, and absolute masses of branched resins are not validated."),
        ["ready"] = ("Preparado · ningún proyecto se abre automáticamente", "Ready · no project is opened automatically"),
        ["loaded-demo"] = ("Ejemplo sintético cargado; revise y aplique el plan", "Synthetic example loaded; review and apply the plan"),
        ["loaded-input"] = ("Entrada importada; revise y aplique el plan", "Input imported; review and apply the plan"),
        ["opened"] = ("Proyecto reabierto y verificado sin recalcular", "Project reopened and verified without recalculation"),
        ["applied-ok"] = ("Plan aplicado al próximo cálculo; la revisión visible no ha cambiado", "Plan applied to the next calculation; the visible revision has not changed"),
        ["working"] = ("Calculando · ejecución real, sin porcentaje estimado", "Calculating · real execution, no invented percentage"),
        ["cancelling"] = ("Cancelación solicitada; esperando al núcleo", "Cancellation requested; waiting for the core"),
        ["cancelled"] = ("Cálculo cancelado; revisiones anteriores conservadas", "Calculation cancelled; previous revisions preserved"),
        ["completed"] = ("Nueva revisión calculada; revise convergencia, soporte y limitaciones", "New revision calculated; review convergence, support and limitations"),
        ["saved"] = ("Copia nueva guardada; los borradores no calculados no se archivan", "New copy saved; uncalculated drafts are not archived"),
        ["exported"] = ("Informe de la revisión visible exportado sin recalcular", "Visible revision report exported without recalculation"),
        ["selected-revision"] = ("Revisión visible cambiada sin recalcular; el editor se conserva", "Visible revision changed without recalculation; editor preserved"),
        ["error"] = ("No se ha completado la operación; el estado anterior se conserva", "Operation not completed; previous state preserved"),
        ["warning"] = ("Revisión necesaria", "Review required"),
        ["need-data"] = ("Cargue datos antes de aplicar un plan.", "Load data before applying a plan."),
        ["need-apply"] = ("Aplique primero el borrador válido. No se calculará con ajustes pendientes.", "Apply the valid draft first. Pending settings will not be used."),
        ["replace"] = ("Hay revisiones nuevas sin guardar. ¿Desea sustituir el espacio de trabajo? No se cambiará ningún archivo existente.", "There are unsaved new revisions. Replace the workspace? No existing file will be changed."),
        ["close-dirty"] = ("Hay revisiones nuevas sin guardar. ¿Cerrar sin guardarlas? Los archivos existentes no cambian.", "There are unsaved new revisions. Close without saving them? Existing files remain unchanged."),
        ["close-busy"] = ("Hay un cálculo en curso. ¿Solicitar su cancelación y cerrar cuando termine? No se guardará una revisión parcial.", "A calculation is running. Request cancellation and close when it stops? No partial revision will be saved."),
        ["read-limit"] = ("El archivo supera 2 MiB o está vacío. La importación se ha bloqueado.", "The file exceeds 2 MiB or is empty. Import blocked."),
        ["new-path"] = ("El archivo ya existe. Elija otro nombre: no se sobrescribe.", "The file already exists. Choose another name: overwriting is not allowed."),
        ["open-project"] = ("Abrir proyecto Continuum · sin recalcular", "Open Continuum project · no recalculation"),
        ["import-input"] = ("Importar AnalysisRequest JSON · b explícitos revisados", "Import AnalysisRequest JSON · reviewed explicit b"),
        ["save-project"] = ("Guardar proyecto en un archivo nuevo", "Save project to a new file"),
        ["export-report"] = ("Exportar informe congelado a un archivo nuevo", "Export frozen report to a new file"),
        ["no-signal"] = ("Señal nula · sin momentos inventados", "No signal · no invented moments"),
        ["converged"] = ("Convergencia numérica: sí", "Numerical convergence: yes"), ["not-converged"] = ("Convergencia numérica: no", "Numerical convergence: no"),
        ["noise"] = ("Compatibilidad con ruido: desconocida", "Noise compatibility: unknown"),
        ["boundary-review"] = ("Soporte: revisar extremos", "Support: review boundaries"), ["boundary-clear"] = ("Soporte: sin aviso de borde bajo este control", "Support: no boundary warning under this check"),
        ["not-validated"] = ("Identidad, incertidumbre y validación experimental: no evaluadas", "Identity, uncertainty and experimental validation: not assessed"),
        ["residual-norm"] = ("Residuo relativo", "Relative residual"), ["mean-d"] = ("D medio ponderado por señal", "Signal-weighted mean D"),
        ["support-saved"] = ("Soporte de la revisión visible", "Visible revision support"),
        ["not-file-saved"] = ("En memoria · pendiente de guardar copia", "In memory · save a copy to archive"), ["file-saved"] = ("Coincide con la última copia guardada/abierta", "Matches the last saved/opened copy"),
        ["scientific-caveat"] = ("Las amplitudes son señal integrada, no fracciones másicas o numéricas. Un bajo residuo no demuestra especies ni resolución.", "Amplitudes are integrated signal, not mass or number fractions. A low residual does not establish species or resolution."),
        ["row"] = ("Fila original", "Original row"), ["residual-col"] = ("Residuo", "Residual"), ["synthetic-data"] = ("DATOS SINTÉTICOS · no son un experimento KK2", "SYNTHETIC DATA · not a KK2 experiment"),
        ["explicit-data"] = ("b EXPLÍCITOS REVISADOS · validez física declarada por el importador", "REVIEWED EXPLICIT b · physical validity declared by the importer"),
        ["error-numbers"] = ("Use números finitos; se acepta coma o punto decimal sin separadores de miles.", "Use finite numbers; decimal comma or point accepted without grouping separators."),
        ["signal-count"] = ("señales", "signals"), ["row-count"] = ("observaciones por señal", "observations per signal")
    };

    /// <summary>
    /// A failed lookup returns the key itself, before the language is checked. The nested
    /// conditional reads as TryGetValue ? (language == "en" ? English : Spanish) : key. The
    /// language test is an exact ordinal match, so "en" selects English, while "EN", "en-US", "es"
    /// and null all select Spanish. For example, Get("save", "en") gives "Save new copy…",
    /// Get("save", "fr") gives "Guardar copia nueva…", and Get("unknown", "en") gives "unknown". A
    /// null key makes Dictionary.TryGetValue throw ArgumentNullException.
    /// </summary>
    public static string Get(string key, string language) => Values.TryGetValue(key, out var pair) ? language == "en" ? pair.English : pair.Spanish : key;
}
