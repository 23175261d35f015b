/*
 * Reads, checks and writes project JSON under a 2 MiB size limit and a 20-revision limit. Parse
 * and Serialize both run Validate, which checks the schema tag, name, unique revision ids, the
 * engine's verification of each revision and the active id. Clone chains Serialize and Parse to
 * give a validated deep copy.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using PelbeTor.Continuum.Contracts;
using PelbeTor.Continuum.Scientific;

namespace PelbeTor.Continuum.Application;

/// <summary>Strict JSON, schema, resource and memory bounds for project files.</summary>
public static class ProjectCodec
{
    public const int MaximumBytes = 2 * 1024 * 1024;
    public const int MaximumRevisions = 20;

    public static ProjectDocument Parse(string json)
    {
        // Size is counted in UTF-8 bytes, not characters, and checked before deserializing so
        // oversized input is never parsed.
        if (Encoding.UTF8.GetByteCount(json) > MaximumBytes) throw new InvalidDataException("Project exceeds the 2 MiB phase-1 budget.");
        ProjectDocument project = JsonSerializer.Deserialize<ProjectDocument>(json, JsonDefaults.Options) ?? throw new InvalidDataException("Missing project.");
        Validate(project); return project;
    }

    public static void Validate(ProjectDocument project)
    {
        // The name must be non-blank and at most 240 characters; revisions must be present and
        // number at most MaximumRevisions.
        if (project.Schema != "pelbetor.continuum.project.v1" || string.IsNullOrWhiteSpace(project.ProjectName) || project.ProjectName.Length > 240 || project.Revisions is null || project.Revisions.Length > MaximumRevisions) throw new InvalidDataException("Unsupported project schema, name or revision budget.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Ids are compared ordinally, so ids differing only by case are distinct; each revision is
        // also checked by the engine.
        foreach (AnalysisRevision revision in project.Revisions) { if (revision is null || !ids.Add(revision.RevisionId)) throw new InvalidDataException("Duplicate or missing revision."); ScientificEngine.VerifyRevision(revision); }
        // An empty project may only have a null or empty active id; otherwise the active id must
        // match one of the revisions.
        if ((project.Revisions.Length == 0 && project.ActiveRevisionId is not (null or "")) || (project.Revisions.Length > 0 && (project.ActiveRevisionId is null || !ids.Contains(project.ActiveRevisionId)))) throw new InvalidDataException("Active revision does not belong to this project.");
    }

    /// <summary>Validated serialization; rejects an over-budget project.</summary>
    public static string Serialize(ProjectDocument project)
    {
        Validate(project);
        string json = JsonSerializer.Serialize(project, JsonDefaults.Options);
        // The size limit is rechecked on the output, because a valid project can still serialize
        // past 2 MiB.
        if (Encoding.UTF8.GetByteCount(json) > MaximumBytes) throw new InvalidDataException("Project exceeds the 2 MiB phase-1 budget.");
        return json;
    }

    public static ProjectDocument Clone(ProjectDocument project) => Parse(Serialize(project));
}
