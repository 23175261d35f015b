/*
 * Reads one embedded JSON resource into bytes, hashes those bytes and deserializes them into a
 * method corpus. Because the hash and the corpus come from the same bytes, `Sha256` identifies
 * exactly the loaded content. `Documents` turns each method into two assistant documents and
 * appends two fixed protocol documents. `Retrieve` gates on a regex test of the question, picks up
 * to two methods and returns their documents plus the fixed ones. `Warnings` checks settings
 * independently of the corpus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelbeTor.Core;

public sealed record MethodGuide(string Id,string Name,string Es,string En,string ParametersEs,string ParametersEn)
{
    /// <summary>
    /// Only an exact "es" selects Spanish and anything else gives English, the reverse default of
    /// Label in InternalReferenceStatus.
    /// </summary>
    public string Purpose(string language)=>language=="es"?Es:En;
    public string Parameters(string language)=>language=="es"?ParametersEs:ParametersEn;
}
public sealed record MethodGuideCorpus(string Version,string ImplementationCommit,string TrainingScope,
    string[] Sources,MethodGuide[] Methods);
/// <summary>Loads the exact original implementation guidance as an immutable Ralvino corpus.</summary>
public static class InversionGuidance
{
    /// <summary>
    /// Static initializers run in textual order, so Bytes is filled before Sha256 and Corpus read
    /// it.
    /// </summary>
    private static readonly byte[] Bytes = ReadBytes();
    /// <summary>
    /// Convert.ToHexString yields uppercase hex.
    /// </summary>
    public static string Sha256 { get; } = Convert.ToHexString(SHA256.HashData(Bytes));
    public static MethodGuideCorpus Corpus { get; } = JsonSerializer.Deserialize<MethodGuideCorpus>(Bytes, JsonDefaults.Options)!;
    private static byte[] ReadBytes()
    {
        // A missing resource makes the stream null, so the failure surfaces when this class is
        // first initialized.
        using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("InversionGuidance.json")!;
        using var output=new MemoryStream();stream.CopyTo(output);return output.ToArray();
    }
    /// <summary>
    /// Single throws when no method or more than one method has this Id.
    /// </summary>
    public static MethodGuide Get(string method)=>Corpus.Methods.Single(m=>m.Id==method);
    public static IEnumerable<AssistantDocument> Documents(string language)
    {
        foreach(var method in Corpus.Methods)
        {
            var source="ResinAtOnce implementation "+Corpus.ImplementationCommit+"; "+string.Join("; ",Corpus.Sources.Take(2));
            // The "METHOD_" and "PARAM_" prefixes are what Retrieve matches on.
            yield return new AssistantDocument("METHOD_"+method.Id,method.Name,method.Purpose(language),source,"original_inversion_guidance");
            yield return new AssistantDocument("PARAM_"+method.Id,method.Name+(language=="es"?" · hiperparámetros":" · hyperparameters"),method.Parameters(language),source,"original_inversion_guidance");
        }
        // Both fixed documents keep the same Ids in every language.
        yield return new AssistantDocument("METHOD_safety",language=="es"?"Revisar antes de elegir parámetros":"Review before choosing parameters",
            language=="es"?"Ralvino no conoce el óptimo sin evaluar las atenuaciones. Las cifras son semillas exploratorias, no valores calibrados. No ajuste parámetros para obtener una masa esperada. No cambie sonda, TTMS, temperatura o concentraciones por consejo del LLM. Compare residuos, convergencia, estabilidad a malla y componentes. NNLS/TRAIn y los métodos API tienen significados distintos de α."
            :"Ralvino cannot know an optimum without evaluating attenuations. Numbers are exploratory seeds, not calibrated values. Do not tune to an expected molecular weight. Do not change probe, TTMS, temperature or concentration on LLM advice. Compare residuals, convergence, grid stability and components. NNLS/TRAIn and API methods have different α semantics.","ResinAtOnce local safety protocol","original_inversion_guidance");
        yield return new AssistantDocument("METHOD_grid",language=="es"?"Malla, ruido y métodos conjuntos":"Grid, noise and joint methods",
            language=="es"?"API: 64–512 bins; comenzar exploratoriamente con 128 o 256, malla logarítmica y comprobar 64/128/256. Más bins no crean resolución experimental. Conservar límites físicos justificados y revisar acumulación en bordes. No deducir D min/max del peso deseado. Tolerancia numérica inicial 1e-8 y máximo 5000 iteraciones no sustituyen una estimación de ruido. Los métodos conjuntos usan señales de la misma rampa, no mezclan rampas ni muestras."
            :"API: 64–512 bins; exploratory start at 128 or 256, logarithmic grid, compare 64/128/256. More bins do not create experimental resolution. Retain defensible physical limits and inspect boundary accumulation. Do not infer D min/max from a desired mass. Initial numerical tolerance 1e-8 and maximum 5000 iterations do not replace noise estimation. Joint methods use signals within one ramp, not pooled ramps or samples.",
            "InversionSettings.Validate; NativeInversion.Api","original_inversion_guidance");
    }
    /// <summary>
    /// The keyword group has a leading word boundary only, so stems also match longer words, such
    /// as "invers" in "inversion" and "train" in "training". The dot in "l.curve" matches any
    /// character. Method Ids use lookarounds rather than \b, so Ids that end in non-word characters
    /// still match as whole tokens.
    /// </summary>
    public static bool IsMethodQuestion(string question)=>Regex.IsMatch(question,@"(?i)\b(method|método|metodo|algoritm|algorithm|hiperpar|hyperpar|regulariz|invers|bins|termfac|tikhonov|nnls|train|palma|omp|flint|lambda|alpha|alfa|curva l|l.curve)|[αλ]")||Corpus.Methods.Any(m=>Regex.IsMatch(question,@"(?i)(?<![\w])"+Regex.Escape(m.Id)+@"(?![\w])"));
    public static AssistantDocument[] Retrieve(string question,string language,AnalysisSettings settings)
    {
        if(!IsMethodQuestion(question))return Array.Empty<AssistantDocument>();
        // Selected Ids follow corpus order, not their order in the question.
        var selected=Corpus.Methods.Where(m=>Regex.IsMatch(question,@"(?i)(?<![\w])"+Regex.Escape(m.Id)+@"(?![\w])")).Select(m=>m.Id).ToList();
        // Falls back to "train" when UsesTrain is true, otherwise to the configured method. If
        // that Id is not in the corpus, only the two fixed documents are returned.
        if(selected.Count==0)selected.Add(InversionSettings.UsesTrain(settings)?"train":settings.InversionMethod);
        var docs=Documents(language).ToArray();
        // Returns at most six documents: two per selected method plus safety and grid.
        return selected.Take(2).SelectMany(id=>docs.Where(d=>d.Id=="METHOD_"+id||d.Id=="PARAM_"+id))
            .Concat(docs.Where(d=>d.Id is "METHOD_safety" or "METHOD_grid")).ToArray();
    }
    public static string Warnings(AnalysisSettings settings,int signals,string language)
    {
        // Returns an empty string when no check fires; warnings are separated by "\n".
        var warnings=new List<string>();
        // The grid-size limit applies only to the API engine.
        if(settings.InversionEngine=="api"&&settings.GridSize>512)warnings.Add(language=="es"?"La malla actual supera 512 bins: revísela antes de usar API.":"Current grid exceeds 512 bins: review before using API.");
        // Joint methods are flagged when fewer than two signals are active, for example one signal
        // with group_sparse.
        if(settings.InversionMethod is "group_sparse" or "lowrank_sparse" or "reweighted_lowrank_sparse"&&signals<2)warnings.Add(language=="es"?"Menos de dos señales activas: no hay ventaja conjunta demostrable.":"Fewer than two active signals: no demonstrated joint benefit.");
        if(settings.InversionMethod is "palma" or "omp")warnings.Add(language=="es"?"Confirme el radio de ruido con datos; el valor del formulario no prueba que esté estimado.":"Confirm the noise radius from data; its form value does not prove it was estimated.");
        return string.Join("\n",warnings);
    }
}
public sealed record InversionMethodInfo(string Id,string Name,string Scope,string Status,string Limitations)
{
    /// <summary>
    /// Availability uses case-sensitive membership in InversionSettings.GridMethods, and
    /// Availability picks its description from that test.
    /// </summary>
    public bool Available => Enumerable.Contains(InversionSettings.GridMethods, Id);
    public string Display => $"{Id} · {Status}";
    public string Availability => Available ? "Attenuation / DOSY grid API"
        : "Different data contract; not an attenuation-grid method";
}
