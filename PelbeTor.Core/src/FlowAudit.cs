/*
 * Holds an audited flow study with its diagnoses and warnings, and builds a plain-text summary
 * from them.
 */
using System;
using System.Linq;
namespace PelbeTor.Core;
public sealed record FlowAudit(
 string Schema,
 DateTimeOffset CreatedUtc,
 FlowStudy Study,
 FlowDiagnosis[] Diagnoses,
 string[] Warnings
){
 /// <summary>
 /// Only enabled references of the first sample are listed; with no samples the null-conditional
 /// falls back to an empty list, leaving an empty reference list in the text. Each diagnosis
 /// summary follows on its own line.
 /// </summary>
 public string AssistantSummary=>"Reference policy: "+Study.Request.Settings.ReferenceCombinationMode+"; selected references: "+string.Join("; ",Study.Request.Samples.FirstOrDefault()?.References.Where(r=>r.Enabled).Select(r=>r.Label+(r.IsPrimary?" (primary)":" (control / consensus)"))??Array.Empty<string>())+". No reference is mandatory; check conditions, factor agreement and temperature once.\n"+string.Join("\n",Diagnoses.Select(d=>d.Summary));
}
