/*
 * Supplies a fixed set of bilingual impurity-guidance topics as assistant documents. It also
 * provides a hash over both language versions and a keyword router that picks at most one topic
 * for a question. Retrieve normalizes the question and returns nothing unless an impurity-related
 * pattern matches. Otherwise it picks one topic through an ordered chain of regex tests and
 * filters the documents built for the requested language. ImpurityReleasePolicy treats any result
 * set holding these documents as documentary-only while its approval flag stays false.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelbeTor.Core;

/// <summary>Curated local guidance from the repository's original impurity explanation.
/// It is retrieval/documentary content, not generated or externally verified inference.</summary>
public static class ImpurityGuidance
{
    /// <summary>
    /// Tag stamped on every document built here; ImpurityReleasePolicy.DocumentaryOnly recognizes
    /// these documents by comparing against this exact value.
    /// </summary>
    public const string Kind = "local_impurity_guidance";

    /// <summary>
    /// Builds one document per topic with the id prefixed "IMPURITY_". Only "es" selects the
    /// Spanish title and body; any other value, including "en", gives English. Every document
    /// carries the same source string, and the array is rebuilt on each call.
    /// </summary>
    public static AssistantDocument[] Documents(string language) => Topics.Select(t => new AssistantDocument("IMPURITY_"+t.Id, language == "es" ? t.ES : t.EN, language == "es" ? t.ESB : t.ENB, "IMPURITIES_0.44.0.md · original project guidance; https://doi.org/10.1021/om100106e; https://doi.org/10.1021/jo971176v", Kind)).ToArray();
    /// <summary>
    /// Serializes the Spanish array, then the English one, with the contract's JSON options and
    /// hex-encodes the SHA-256 of that UTF-8 text. Any edit to topic text, topic order, the source
    /// string or the options changes the value. It is recomputed on every access.
    /// </summary>
    public static string Sha256 => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new[] { Documents("es"), Documents("en") }, LocalAssistantContract.JsonOptions))));

    /// <summary>
    /// Tuple fields are id, Spanish title, English title, Spanish body and English body. The ids
    /// must match the topic names chosen in Retrieve, or that topic can never be returned.
    /// </summary>
    private static readonly (string Id, string ES, string EN, string ESB, string ENB)[] Topics =
    {
        ("nucleus","No mezclar ¹H y ¹³C","Keep 1H and 13C separate","Las fotografías contienen tablas de protón y carbono. La base separa núcleo, disolvente y sitio químico. En un mapa DOSY de protón sólo se consultan regiones 1H; los valores 13C no son candidatos para sus ppm. La tabla de carbono puede consultarse en el catálogo o compararse con una adquisición 13C. Si falta el núcleo no se proponen asignaciones. Un cruce DOSY no es una correlación HSQC.","The photographs contain proton and carbon tables. The catalogue separates nucleus, solvent and chemical site. A proton DOSY map uses only 1H regions; 13C values are not candidates for its ppm. Carbon data can be browsed in the catalogue or compared with a 13C acquisition. Missing nucleus means no assignment suggestions. A DOSY cross-peak is not an HSQC correlation."),
        ("solvent","Elegir el disolvente correcto","Use the correct solvent","Una impureza tiene distintos desplazamientos según el disolvente. La búsqueda exige el disolvente de la adquisición y no compara columnas de otros disolventes. Los alias de disolventes deuterados se normalizan; un nombre ausente o ambiguo no se adivina. El margen de búsqueda es una tolerancia operativa del software, no incertidumbre del artículo ni probabilidad de identidad. Revise también temperatura, concentración y referencia de ppm.","An impurity has different shifts in different solvents. Matching requires the acquisition solvent and never pools other solvent columns. Deuterated-solvent aliases are normalized; absent or ambiguous names are not guessed. Search padding is an operational software tolerance, not paper uncertainty or an identity probability. Also review temperature, concentration and the ppm reference."),
        ("companions","Comprobar todas las señales de la candidata","Check candidate companion signals","Las propuestas son posibilidades no exclusivas. En Ralvino, Buscar regiones compara máximos del espectro; en DOSY/ZenteTix seleccione banda o cruce para consultar las hipótesis. Cada propuesta incluye fuente y señales compañeras del mismo compuesto, núcleo y disolvente. La coincidencia de varias ventanas mejora la evidencia contextual, pero no es probabilidad ni prueba de enlace. Multiplicidad e integrales publicadas no se han medido automáticamente en su muestra: compruébelas y contraste COSY/HSQC. Un máximo solapado no prueba varias especies.","Suggestions are non-exclusive possibilities. In Ralvino, Find regions compares spectral maxima; in DOSY/ZenteTix select a band or cross-peak to see hypotheses. Each suggestion includes a source and companion signals for the same compound, nucleus and solvent. Several matching windows provide context, not a probability or proof of bonding. Published multiplicities and integrals have not been automatically measured in your sample: check them and compare COSY/HSQC. An overlapping maximum does not prove several species."),
        ("exchange","Agua, OH y NH: desplazamientos variables","Water, OH and NH: variable shifts","Las señales de agua y protones OH/NH intercambiables pueden desplazarse con temperatura, concentración, disolvente y puentes de hidrógeno. Algunas no se observan en las tablas. Una celda vacía no significa cero ppm ni ausencia en su muestra. La aplicación no rellena valores ausentes ni usa una coincidencia estrecha para excluir agua. HDO y H2O pueden dar señales distintas en ciertos disolventes. Revisar intercambio y condiciones antes de identificar o integrar.","Water and exchangeable OH/NH signals can shift with temperature, concentration, solvent and hydrogen bonding. Some are not observed in the tables. An empty cell means neither zero ppm nor absence from your sample. The application never fills missing values or uses a narrow match to exclude water. HDO and H2O can have distinct signals in some solvents. Review exchange and conditions before identification or integration."),
        ("sources","Fuentes, correcciones y discrepancias","Sources, corrections and discrepancies","La base usa datos numéricos de Fulmer 2010 y su suplemento, con Gottlieb 1997 como antecedente. El suplemento corrige datos anteriores: no se promedian versiones ni se cuentan como evidencia independiente. Si la propia fuente discrepa, el registro queda documental y fuera de las sugerencias. Cada entrada conserva tabla, página, disolvente y núcleo; la importación conserva la huella de origen. Un artículo público no autoriza por sí mismo entrenar o redistribuir su texto: el entrenamiento usa explicaciones originales del flujo, no los PDF.","The catalogue uses numerical data from Fulmer 2010 and its supplement, with Gottlieb 1997 as historical provenance. The supplement corrects earlier values: versions are neither averaged nor counted as independent evidence. Source-internal conflicts remain documentary-only and outside suggestions. Each entry retains table, page, solvent and nucleus; ingestion retains the source fingerprint. Public access alone does not authorize training or redistribution of paper prose: training uses original workflow explanations, not PDFs."),
        ("reference","Impureza candidata no equivale a patrón","An impurity candidate is not a standard","Una coincidencia con disolvente residual, silicona o una señal próxima a cero no confirma TTMS, TMS, TSP ni otro patrón añadido. La base de desplazamientos no contiene radios ni coeficientes de difusión certificados para esas impurezas. No cambiar referencias, Rh, temperatura, masas o resultados por una propuesta de Ralvino. Verifique qué patrón se añadió, sus condiciones y la atenuación local; varios patrones se revisan separadamente. Confirmar una identidad requiere evidencia adicional y revisión del investigador.","A residual-solvent, silicone or near-zero match does not confirm added TTMS, TMS, TSP or another standard. The shift catalogue supplies no certified radii or diffusion coefficients for those impurities. Never change references, Rh, temperature, masses or results because of a Ralvino proposal. Verify the added standard, its conditions and local attenuation; multiple standards are reviewed separately. Identity confirmation requires additional evidence and researcher review.")
    };

    /// <summary>
    /// Returns either an empty array or the single document of the chosen topic in the requested
    /// language.
    /// </summary>
    public static AssistantDocument[] Retrieve(string question, string language)
    {
        var q = ReferenceGuidance.Normalize(question);
        // Gate for impurity questions; anything else gets no impurity guidance rather than a
        // default topic. Matching is case-sensitive and the patterns are lowercase and unaccented,
        // so they only hit text in that form after normalization. The ".*" patterns need their
        // terms in the written order, which is why both 13C/1H orders are listed.
        if (!Regex.IsMatch(q, "impurez|impurit|fulmer|gottlieb|tabla.*(ppm|desplazam|shift)|solvente residual|residual solvent|13c.*1h|1h.*13c")) return Array.Empty<AssistantDocument>();
        // The first matching test wins, so earlier topics shadow later ones. Example: "impurity
        // water in 13c" contains "13c" and goes to nucleus, not exchange. "residual solvent peaks"
        // passes the gate, misses the nucleus, exchange, reference and sources tests, and lands on
        // solvent. The \b boundaries stop "oh" or "nh" inside longer words from selecting
        // exchange. A question that matches only the gate falls back to companions.
        string id = Regex.IsMatch(q, "13c|nucleo|nucleus|carbon|proton") ? "nucleus" : Regex.IsMatch(q, "agua|water|hdo|intercamb|exchange|\\boh\\b|\\bnh\\b") ? "exchange" : Regex.IsMatch(q, "patron|standard|ttms|tsp|radio|radius|calibr") ? "reference" : Regex.IsMatch(q, "errat|correc|fuente|source|fulmer|gottlieb|version|discrep") ? "sources" : Regex.IsMatch(q, "disolven|solvent") ? "solvent" : "companions";
        return Documents(language).Where(d => d.Id == "IMPURITY_" + id).ToArray();
    }
}

/// <summary>Explicit gate: failed fine-tuned weights are not an impurity assistant.</summary>
public static class ImpurityReleasePolicy
{
    /// <summary>
    /// Constant false, so DocumentaryOnly reduces to checking for impurity documents.
    /// </summary>
    public static bool FineTunedWeightsApproved => false;
    /// <summary>
    /// False for an empty sequence; true as soon as one document has the impurity Kind.
    /// </summary>
    public static bool DocumentaryOnly(IEnumerable<AssistantDocument> documents) => !FineTunedWeightsApproved && documents.Any(d => d.Kind == ImpurityGuidance.Kind);
    /// <summary>
    /// Only "es" yields Spanish; every other value yields English.
    /// </summary>
    public static string Explanation(string language) => language == "es"
        ? "Base bibliográfica y reglas · sin inferencia LLM para impurezas. El ajuste v9 no superó la evaluación y no está activado."
        : "Bibliographic lookup and rules · no LLM inference for impurities. The v9 fine-tune failed its evaluation and is not activated.";
}
