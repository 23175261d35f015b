/*
 * Builds deep copies of values by JSON round trip, a SHA-256 key for a sample configuration plus
 * its analysis settings, and help articles whose title and text are picked by language and, for
 * some ids, extended with other knowledge entries.
 */
using System; using System.Globalization; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions;
namespace PelbeTor.Core;
public static partial class ScientificHelpEngine
{
public const string Version="resinatonce.help-rules.v1";
/// <summary>
/// Named float literals let NaN and Infinity serialize instead of throwing.
/// </summary>
public static System.Text.Json.JsonSerializerOptions SnapshotOptions { get; } = new(JsonDefaults.Options){ NumberHandling=System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };
public static T Snapshot<T>(T value)=>System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(value,SnapshotOptions),SnapshotOptions)!;
public static string ConfigurationKey(SampleConfiguration s,AnalysisSettings settings)
{
// Disabled peaks and references are left out, so editing them never changes the key.
var d=new{s.DataRoot,s.ExperimentExpression,s.ProcessNumber,s.SoluteMassMg,s.SolventMassMg,s.GradientInput,Peaks=s.Peaks.Where(p=>p.Enabled).Select(p=>new{p.Label,p.Ppm,p.SpectrumIndex,p.IncludedInResinSummary,p.ResponseBasis,p.ResinRole}),References=s.References.Where(r=>r.Enabled).Select(r=>new{r.Label,r.Ppm,r.SpectrumIndex,r.KnownRadiusAngstrom,r.IsPrimary,r.Review}),settings};
// Yields 64 uppercase hex characters.
return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(d,SnapshotOptions))));
}
}
public sealed record HelpArticle(string Id,string TitleEs,string TitleEn,string Tags,string TextEs,string TextEn,string Source)
{ public string Title(string language)=>language=="es"?TitleEs:TitleEn;
 /// <summary>
 /// Any language other than "es" falls back to English; "dosy-zentetix" gains two method updates
 /// and three appended articles.
 /// </summary>
 public string Text(string language)=>(language=="es"?TextEs:TextEn)+(Id=="dosy-zentetix"?ScientificHelpKnowledge.DosyMethodUpdate(language)+ScientificHelpKnowledge.SiltOriginalUpdate(language):"")+(Id is "dosy-zentetix" or "mass" or "preparation"?"\n"+ScientificHelpKnowledge.Get("molecular-systems").Text(language):"")+(Id=="dosy-zentetix"?"\n"+ScientificHelpKnowledge.Get("dosy-gaussian-field").Text(language)+"\n"+ScientificHelpKnowledge.Get("dosy-attenuation").Text(language):""); }
