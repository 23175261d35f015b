/*
 * Holds a source's fingerprint, input pins, issues and optional matrix report, and decides from
 * the issues whether the source can be read.
 */
using System.Collections.Generic;
using System.Linq;
namespace PelbeTor.Core.IO;
public sealed record LegacyPhysicalSourceAssessment(
 string Fingerprint,
 IReadOnlyList<Bruker2DInputPin> InputPins,
 IReadOnlyList<Bruker2DIssue> Issues,
 Bruker2DPreflightReport? MatrixReport=null)
{
 /// <summary>
 /// False when any issue is both source-scoped and an error; an empty issue list gives true.
 /// </summary>
 public bool CanRead=>!Issues.Any(i=>i.Scope==Bruker2DIssueScope.Source&&i.Severity==Bruker2DIssueSeverity.Error);
}
