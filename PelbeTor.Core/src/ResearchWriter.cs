/*
 * Declares two immutable records: citation details for one research source, and a four-part
 * written answer.
 */
namespace PelbeTor.Core;

public sealed record ResearchSource(string Id, string Title, int? Year, string Doi, string Url,
    string LocalPath, string Kind, string Access, string Locator, string Rights, string EvidenceNote);

public sealed record ResearchText(string Answer, string Conditions, string Limitations, string NextStep);
