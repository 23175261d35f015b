/*
 * Holds one project in memory behind a lock and hands out only validated copies of it. A
 * generation counter rises on every change: an appended revision, a load or a selected revision.
 * AnalyzeAsync records the counter before running the engine outside the lock and appends the
 * result only if the counter is unchanged afterwards. NewFileStore writes output through a
 * temporary file in the target directory, then moves it to a path that must not yet exist.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using PelbeTor.Continuum.Contracts;
using PelbeTor.Continuum.Scientific;

namespace PelbeTor.Continuum.Application;

/// <summary>In-memory application workspace core.</summary>
public sealed class WorkspaceService
{
    private readonly object gate = new();
    private ProjectDocument project = new();
    /// <summary>
    /// Bumped inside the lock by every mutation, so AnalyzeAsync can detect that the project
    /// changed while it was calculating.
    /// </summary>
    private int generation;

    /// <summary>
    /// Each read returns a fresh validated copy, so callers cannot change the stored project.
    /// </summary>
    public ProjectDocument Project { get { lock (gate) return ProjectCodec.Clone(project); } }

    /// <summary>Runs engine outside the lock from a snapshot and appends only if no edit/load/open raced it.</summary>
    public async System.Threading.Tasks.Task<AnalysisRevision> AnalyzeAsync(AnalysisRequest request, System.Threading.CancellationToken cancellationToken = default)
    {
        // A JSON round trip detaches the request, so caller changes after this point do not reach
        // the engine.
        AnalysisRequest snapshot = JsonSerializer.Deserialize<AnalysisRequest>(JsonSerializer.Serialize(request, JsonDefaults.Options), JsonDefaults.Options) ?? throw new InvalidDataException("Missing analysis request.");
        int startedFrom;
        // The budget is checked before the costly calculation; appending would otherwise fail
        // later in Clone's validation.
        lock (gate) { if (project.Revisions.Length >= ProjectCodec.MaximumRevisions) throw new InvalidOperationException("Revision budget reached; start a separate new Continuum project."); startedFrom = generation; }
        AnalysisRevision revision = await System.Threading.Tasks.Task.Run(() => ScientificEngine.Analyze(snapshot, cancellationToken), cancellationToken);
        cancellationToken.ThrowIfCancellationRequested(); ScientificEngine.VerifyRevision(revision);
        lock (gate)
        {
            // Cancellation is checked again inside the lock, so a request cancelled during
            // verification is not appended.
            cancellationToken.ThrowIfCancellationRequested();
            if (generation != startedFrom) throw new InvalidOperationException("Workspace changed during calculation; result was not appended.");
            ProjectDocument next = project with { Revisions = [.. project.Revisions, revision], ActiveRevisionId = revision.RevisionId };
            // The stored project is a validated copy, and the caller gets a separate copy of the
            // new revision.
            project = ProjectCodec.Clone(next); revision = ProjectCodec.Clone(project).Revisions[^1]; ++generation; return revision;
        }
    }

    public void LoadProjectJson(string json)
    {
        // Parsing and validation run outside the lock; only the swap and the counter bump are
        // guarded.
        ProjectDocument loaded = ProjectCodec.Parse(json);
        lock (gate) { project = loaded; ++generation; }
    }

    public void SelectRevision(string revisionId)
    {
        lock (gate) { if (!project.Revisions.Any(r => r.RevisionId == revisionId)) throw new InvalidDataException("Unknown revision."); project = project with { ActiveRevisionId = revisionId }; ++generation; }
    }

    public string GetProjectJson() { lock (gate) return ProjectCodec.Serialize(project); }

    public string ExportHtml(string language) => FrozenReport.Render(Project, language);
}

/// <summary>Creates a new file only; existing files are never replaced.</summary>
public static class NewFileStore
{
    public static void SaveNew(string path, string contents)
    {
        // Resolves to an absolute path; the parent directory must already exist and is never
        // created.
        string full = Path.GetFullPath(path); string directory = Path.GetDirectoryName(full) ?? throw new IOException("Missing output directory.");
        if (!Directory.Exists(directory)) throw new DirectoryNotFoundException(directory);
        // Reject reparse points in the existing ancestry; the final non-overwriting move rejects a race.
        for (string? cursor = directory; cursor is not null; cursor = Path.GetDirectoryName(cursor))
            if ((File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse-point output ancestors are not supported.");
        // An early, friendly rejection; the final move with overwrite disabled still fails if the
        // path appears in the meantime.
        if (File.Exists(full) || Directory.Exists(full)) throw new IOException("Choose a new path; existing files are preserved.");
        // The temporary name is unique and lies in the same directory as the target, so the final
        // step is a rename within that directory.
        string temporary = Path.Combine(directory, ".continuum-new-" + Guid.NewGuid().ToString("N") + ".tmp");
        // CreateNew fails instead of reusing an existing temporary file; the bytes carry no BOM
        // and are flushed to disk before the move. If the move throws, finally deletes the
        // leftover temporary file.
        try { using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { var bytes = new System.Text.UTF8Encoding(false).GetBytes(contents); stream.Write(bytes); stream.Flush(flushToDisk: true); } File.Move(temporary, full, overwrite: false); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
