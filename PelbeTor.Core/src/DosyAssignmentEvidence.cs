/*
 * Links reviewed 1D/2D evidence cards to a DOSY map selection, but only when the map's stored
 * binding still matches the map. Context works out the context hash, and an empty result means no
 * link. Select uses that hash to keep the valid peaks in the band and to gather accepted
 * "evidence-2d" reviews for the same context. It then checks the latest study against the map's
 * original hash, nucleus and solvent, and keeps cards whose hypotheses match the selected ppm.
 * Describe joins the resulting notice with a text rendering of any cards.
 */
using System.Text.RegularExpressions;
namespace PelbeTor.Core;
/// <summary>Direct matching from the observed selection state, not shared global state.</summary>
public sealed record DosyEvidenceBinding(string SourceContextHash, string MapContextHash,
    string InputManifestSha256, [property: System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? OriginalContentHash=null);
/// <summary>
/// An empty Cards array with the observed-reason notice means evidence could not be linked; an
/// empty array with an empty notice means the requested peak was not a valid selection.
/// </summary>
public sealed record DosyEvidenceSelection(string ContextHash, AssignmentEvidenceCard[] Cards, string Notice);
public static class DosyAssignmentEvidence{
    public static string Context(DosyMapResult map){var expected=ScientificReviewReporting.ResinContext(map.Project);
        // With no binding, the project's own context is used. With a binding, any context or
        // manifest mismatch, or any hash that is not well-formed, yields "". An absent
        // OriginalContentHash is allowed.
        var binding=map.AssignmentEvidenceBinding;return binding==null?expected:binding.MapContextHash!=expected||binding.InputManifestSha256!=map.InputManifestSha256||!IsHash(binding.SourceContextHash)||!IsHash(binding.InputManifestSha256)||(binding.OriginalContentHash!=null&&!IsHash(binding.OriginalContentHash))?"":binding.SourceContextHash;}
    /// <summary>
    /// The \A and \z anchors require the whole string to be exactly 64 hex digits, so a trailing
    /// newline fails where "$" would match.
    /// </summary>
    static bool IsHash(string? value)=>value!=null&&Regex.IsMatch(value,@"\A[0-9A-Fa-f]{64}\z");
    /// <summary>
    /// Any language other than "en" or "es" throws before any work is done.
    /// </summary>
    public static DosyEvidenceSelection Select(DosyMapResult map,DosyProjectionBand band,DosyCrossPeak? peak,IEnumerable<ScientificReviewRecord>? currentReviews=null,string currentContext="",IEnumerable<int>? referenceColumns=null,string language="es"){if(language!="en"&&language!="es") throw new ArgumentException("Unsupported language.");var spanish=language=="es";var context=Context(map);var observedReason=spanish?"No se ha podido vincular evidencia 1D/2D revisada a la configuración exacta de este mapa; no se reutiliza la del editor actual.":"Reviewed 1D/2D evidence could not be linked to this map's exact configuration; current-editor evidence is not reused.";if(context.Length==0) return new(context,Array.Empty<AssignmentEvidenceCard>(),observedReason);
    var references=(referenceColumns??Array.Empty<int>()).ToHashSet();
    // A peak is kept only if its column is in range of both Ppm and Excluded, is not masked, is
    // not a reference column, and its ppm is finite and exactly equal to the map's ppm at that
    // column. A requested peak outside this set returns no cards and an empty notice.
    var peaks=band.Peaks.Where(p=>p.Column>=0&&p.Column<map.Ppm.Length&&p.Column<map.Excluded.Length&&!map.Excluded[p.Column]&&!references.Contains(p.Column)&&double.IsFinite(p.Ppm)&&p.Ppm==map.Ppm[p.Column]).ToArray();if(peak!=null&&!peaks.Contains(peak))return new(context,Array.Empty<AssignmentEvidenceCard>(),"");
    // Reviews from the current editor are added only when the caller's context equals the map's
    // context; otherwise only reviews saved in the project count.
    var reviews=(map.Project.ScientificReviews??[]).Concat(currentContext==context?currentReviews??Array.Empty<ScientificReviewRecord>():Array.Empty<ScientificReviewRecord>()).Where(r=>r!=null&&r.IsAccepted&&r.Kind=="evidence-2d"&&r.AcquisitionFingerprint==context).ToArray();
    if(reviews.Length==0)return new(context,Array.Empty<AssignmentEvidenceCard>(),observedReason);
    // If one review Id carries two different ResultHash values (ordinal comparison), the evidence
    // is treated as conflicting and nothing is shown.
    if(reviews.GroupBy(r=>r.Id).Any(g=>g.Select(r=>r.ResultHash).Distinct(StringComparer.Ordinal).Skip(1).Any()))return new(context,Array.Empty<AssignmentEvidenceCard>(),observedReason);
    // A study that records an original input hash must match the binding's hash, and a missing
    // binding counts as a mismatch. Missing calibration keys compare as "".
    var study=ScientificEvidenceIntegration.LatestStudy(reviews,context);if(study==null||(study.Input.OriginalInputHash!=null&&study.Input.OriginalInputHash!=map.AssignmentEvidenceBinding?.OriginalContentHash)||StructuralRegions.NucleusKey(study.Input.Nucleus)!=StructuralRegions.NucleusKey(map.Calibration.GetValueOrDefault("ObservedNucleus",""))||StructuralRegions.SolventKey(study.Input.Solvent)!=StructuralRegions.SolventKey(map.Calibration.GetValueOrDefault("Solvent","")))return new(context,Array.Empty<AssignmentEvidenceCard>(),observedReason);
    // A hypothesis matches if any required ppm lies within its own tolerance of any selected ppm.
    // For example, required 3.50 with tolerance 0.05 and a peak at 3.53 gives 0.03, which is at
    // most 0.05, so it is kept.
    var ppm=(peak==null?peaks:[peak]).Select(p=>p.Ppm).ToArray();var ids=study.Input.Hypotheses.Where(h=>h.RequiredPpm.Any(p=>ppm.Any(value=>Math.Abs(p-value)<=h.Tolerance))).Select(h=>h.Id).ToHashSet(StringComparer.Ordinal);
    var cards=study.Report.Cards.Where(c=>ids.Contains(c.Id)).ToArray();return new(context,cards,spanish?"Evidencia 1D/2D revisada de la misma configuración · datos auxiliares observados, sin identificación automática. Se filtra por los ppm de esta selección; los cruces COSY/HSQC/HMBC no se inventan a partir de la banda DOSY. Co-difusión no prueba identidad.":"Reviewed 1D/2D evidence from the same configuration · observed auxiliary data, no automatic identification. Filtered by this selection's ppm; COSY/HSQC/HMBC cross-peaks are not inferred from the DOSY band. Co-diffusion does not prove identity.");}
    /// <summary>
    /// The newline and card text are appended only when there is at least one card.
    /// </summary>
    public static string Describe(DosyEvidenceSelection selection,string language)=>selection.Notice+(selection.Cards.Length==0?"":"\n"+ScientificEvidenceIntegration.Describe(selection.Cards,language));
}
