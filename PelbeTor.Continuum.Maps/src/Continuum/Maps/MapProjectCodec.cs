/*
 * Reads, writes and checks map-project archives in JSON, and rejects any document that no longer
 * matches its stored hashes. Parse and Serialize both run Validate. Validate checks the project
 * envelope, then each revision through ValidateRun, which uses ValidatePlan and ValidateFrame.
 * ValidateRun rebuilds derived values (correction, chunk scaling, ppm cells, reference
 * annotations, sample averages) from archived inputs and requires exact equality. Seal must run
 * after any edit so the DocumentHash check in Validate passes. ScientificHash must be set on a
 * revision before it is checked.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using PelbeTor.Continuum.Batch;
using PelbeTor.Continuum.Contracts;
using PelbeTor.Continuum.Scientific;
namespace PelbeTor.Continuum.Maps;

public static class MapProjectCodec
{
    /// <summary>
    /// Size limit in UTF-8 bytes, applied to both incoming and outgoing JSON.
    /// </summary>
    public const int MaximumBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Upper bound on revisions per project; Validate rejects more.
    /// </summary>
    public const int MaximumRevisions = 8;

    public static MapProjectDocument Parse(string json)
    {
        // Size is checked before deserializing, so an oversized input is never parsed.
        if (Encoding.UTF8.GetByteCount(json) > MaximumBytes) throw new InvalidDataException("Map project exceeds 64 MiB.");
        var document = JsonSerializer.Deserialize<MapProjectDocument>(json, BatchJson.Options) ?? throw new InvalidDataException("Missing map project.");
        Validate(document); return document;
    }
    /// <summary>
    /// Validates first and then measures the JSON, so a valid project can still fail here if its
    /// text exceeds MaximumBytes.
    /// </summary>
    public static string Serialize(MapProjectDocument project)
    {
        Validate(project);
        var json = JsonSerializer.Serialize(project, BatchJson.Options);
        if (Encoding.UTF8.GetByteCount(json) > MaximumBytes) throw new InvalidDataException("Map project exceeds 64 MiB; preserve this project and start a new one.");
        return json;
    }

    /// <summary>
    /// The hash is taken over a copy whose DocumentHash is empty, which is the same form Validate
    /// rebuilds for comparison. Sealing an already sealed value therefore gives the same hash.
    /// </summary>
    public static MapProjectDocument Seal(MapProjectDocument value) => value with { DocumentHash = BatchJson.Hash(value with { DocumentHash = "" }) };

    /// <summary>
    /// Covers only the listed fields, so revision Id, Schema, CreatedUtc and ScientificHash itself
    /// do not affect it. Reference archives count only by ArchiveHash, and measured chunks only by
    /// their own ScientificHash.
    /// </summary>
    public static string ScientificHash(MapRunRevision run) => BatchJson.Hash(new
    {
        run.Algorithm, run.SourceBatchProjectId, run.SourceBatchDocumentHash, run.SourceImportHash, run.Plan,
        run.SelectedMemberIds,
        Archives = run.ReferenceArchives.Select(r => r.ArchiveHash).ToArray(),
        Members = run.Results.Select(r => new { r.MemberId, r.SampleId, r.SampleName, r.Status, r.SourceHash, r.Member, r.Correction, Chunks = r.MeasuredChunks.Select(c => c.ScientificHash).ToArray(), r.Map, r.Diagnostics }).ToArray(),
        run.SampleAverages
    });

    public static void ValidatePlan(MapPlan plan)
    {
        // The ppm interval must be finite, increasing and at most 100 wide. Columns must be 16–256
        // and grid size at most 128; for example 0–120 ppm fails on width.
        if (plan?.Analysis is null || !double.IsFinite(plan.MinimumPpm) || !double.IsFinite(plan.MaximumPpm) || plan.MinimumPpm >= plan.MaximumPpm || (plan.MaximumPpm - plan.MinimumPpm) > 100 || plan.Columns is < 16 or > 256 || plan.Analysis.GridSize > 128)
            throw new InvalidDataException("Map plan requires 16–256 ppm cells, 16–128 D cells and a finite explicit ppm interval.");
        MapNumerics.ValidateMass(plan.Mass);
        MapInputProcessing.ValidatePlan(plan.Preprocessing);
        MapDSupportAdvisor.ValidatePlan(plan);
        var automatic = plan.AutomaticSupport;
        // With automatic support, one analysis is built for each range marked "proposed", using
        // that range's D bounds. Other ranges are skipped, and if none is proposed the loop below
        // checks nothing.
        var analyses = automatic is null ? [plan.Analysis] : automatic.Ranges.Where(r => r.Status == "proposed").Select(r => plan.Analysis with { MinimumD = r.MinimumD!.Value, MaximumD = r.MaximumD!.Value }).ToArray();
        foreach (var effective in analyses)
        {
            // A fixed four-point synthetic decay is used only so the engine can judge the plan.
            // Warnings are ignored, and only error-severity diagnostics reject it.
            var diagnostics = ScientificEngine.Validate(new AnalysisRequest { Plan = effective, Data = new ObservationSet { SourceKind = "synthetic", SourceLabel = "map plan validation", EncodingProvenance = "software validation only", EncodingReviewed = true, BValues = [0, 1e8, 2e8, 3e8], Signals = [new SignalSeries { Id = "probe", Values = [1, .9, .8, .7] }] } });
            if (diagnostics.Any(d => d.Severity == "error")) throw new InvalidDataException("Invalid underlying effective measured-D map analysis plan.");
        }
    }

    public static void Validate(MapProjectDocument? project)
    {
        // The final clause recomputes the seal, so any edit made after Seal fails here. Revision
        // ids must be unique and no entry may be null.
        if (project is null || project.Schema != "pelbetor.continuum.map-project.v1" || !Guid.TryParseExact(project.ProjectId, "N", out _) || string.IsNullOrWhiteSpace(project.ProjectName) || project.ProjectName.Length > 300 || string.IsNullOrWhiteSpace(project.SourceBatchProjectId) || !Hash(project.SourceImportHash) || project.Revisions is null || project.Revisions.Length > MaximumRevisions || project.Revisions.Any(r => r is null) || project.Revisions.Select(r => r.Id).Distinct().Count() != project.Revisions.Length || project.DocumentHash != BatchJson.Hash(project with { DocumentHash = "" })) throw new InvalidDataException("Invalid or changed map-project archive.");
        // Every revision must come from the project's own source batch and import before its
        // contents are checked.
        foreach (var run in project.Revisions) { if (run.SourceBatchProjectId != project.SourceBatchProjectId || run.SourceImportHash != project.SourceImportHash) throw new InvalidDataException("Map revision belongs to another source batch."); ValidateRun(run); }
        // An empty project must have no active revision; otherwise the active id must name an
        // existing revision.
        if (project.Revisions.Length == 0 ? project.ActiveRevisionId is not null : project.Revisions.All(r => r.Id != project.ActiveRevisionId)) throw new InvalidDataException("Invalid visible map revision.");
    }
    public static void ValidateRun(MapRunRevision? run)
    {
        // Results hold 1–16 members, and SelectedMemberIds must list the result member ids in the
        // same order without duplicates. That ordering lets later checks pair lists by index.
        if (run is null || run.Schema != "pelbetor.continuum.map-run.v1" || run.Algorithm != "continuum-ppm-fv-independent-ilt-v1" || !Guid.TryParseExact(run.Id, "N", out _) || run.CreatedUtc == default || !Hash(run.SourceImportHash) || !Hash(run.SourceBatchDocumentHash) || run.Plan is null || run.Results is null || run.Results.Length is < 1 or > 16 || run.Results.Any(r => r is null) || run.ReferenceArchives is null || run.ReferenceArchives.Any(r => r is null) || run.SampleAverages is null || run.SelectedMemberIds is null || !run.SelectedMemberIds.SequenceEqual(run.Results.Select(r => r.MemberId)) || run.SelectedMemberIds.Distinct().Count() != run.SelectedMemberIds.Length || run.ScientificHash != ScientificHash(run))
            throw new InvalidDataException("Invalid or changed map revision.");
        ValidatePlan(run.Plan);
        // Automatic D ranges are paired with results by position, which relies on the order
        // already matched against SelectedMemberIds.
        if (run.Plan.AutomaticSupport is { } automatic && (automatic.SourceBatchProjectId != run.SourceBatchProjectId || automatic.SourceBatchDocumentHash != run.SourceBatchDocumentHash || automatic.SourceImportHash != run.SourceImportHash || !automatic.Ranges.Select(range => range.MemberId).SequenceEqual(run.SelectedMemberIds) || automatic.Ranges.Where((range, i) => range.SourceHash != run.Results[i].SourceHash || range.SampleName != run.Results[i].SampleName).Any())) throw new InvalidDataException("Archived automatic D proposal belongs to another batch revision, source member or selected ramp order.");
        foreach (var archive in run.ReferenceArchives) TtmsReferenceService.ValidateArchive(archive);
        foreach (var result in run.Results)
        {
            BatchProjectCodec.ValidateMember(result.Member);
            if (result.MemberId != result.Member.Id || result.SampleId != result.Member.SampleId || result.SampleName != result.Member.SampleName || result.SourceHash != result.Member.SourceHash || result.Status is not ("completed" or "blocked" or "failed") || result.Diagnostics is null || result.MeasuredChunks is null) throw new InvalidDataException("Map result identity differs from its archived member.");
            // A blocked or failed member passes only if it has no map, no chunks and no
            // correction, and carries at least one error diagnostic.
            if (result.Status != "completed") { if (result.Map is null && result.MeasuredChunks.Length == 0 && result.Correction is null && result.Diagnostics.Any(d => d.Severity == "error")) continue; else throw new InvalidDataException("A blocked member cannot contain a completed map."); }
            if (!result.Member.CanAnalyze || result.Member.ImportDiagnostics.Any(d => d.Severity == "error") || result.Map is null || result.Correction is null) throw new InvalidDataException("A completed map cannot bypass source encoding or correction review.");
            // The correction is rebuilt from the member and reference archives and compared by
            // hash, so stored and recomputed forms must serialize identically.
            if (BatchJson.Hash(TtmsReferenceService.ResolveCorrection(result.Member, run.ReferenceArchives)) != BatchJson.Hash(result.Correction)) throw new InvalidDataException("Map correction no longer reproduces its own TTMS/temperature evidence.");
            var coordinates = result.Map; ValidateFrame(coordinates); MapInputProcessing.Validate(coordinates, run.Plan.Preprocessing, result.SourceHash);
            var effectiveAnalysis = MapDSupportAdvisor.Effective(run.Plan, result.Member, coordinates);
            // Chunks hold 16 columns each, so their count is Columns divided by 16, rounded up;
            // for example 100 columns need (100+15)/16 = 7 chunks.
            if (coordinates.PpmAxis.Length != run.Plan.Columns || coordinates.DiffusionAxis.Length != effectiveAnalysis.GridSize || coordinates.PpmEdges[0] != run.Plan.MinimumPpm || coordinates.PpmEdges[^1] != run.Plan.MaximumPpm || !coordinates.BValues.SequenceEqual(result.Member.BValues) || !coordinates.TemperaturesK.SequenceEqual(result.Member.TemperaturesK) || !coordinates.RowLabels.SequenceEqual(result.Member.RowLabels) || result.MeasuredChunks.Length != (run.Plan.Columns + 16 - 1) / 16) throw new InvalidDataException("Map coordinates do not match the applied per-ramp plan or acquired row order.");
            double ppmCell = (run.Plan.MaximumPpm - run.Plan.MinimumPpm) / run.Plan.Columns;
            // Comparison is exact, so edges must be computed as Minimum + cell·i. For example,
            // 0–10 ppm over 16 columns gives a cell of 0.625 and edge 3 = 1.875. The last edge
            // must equal Maximum exactly rather than the accumulated sum.
            for (int i = 0; i < coordinates.PpmEdges.Length; i++) { double expected = i == 0 ? run.Plan.MinimumPpm : i == coordinates.PpmEdges.Length - 1 ? run.Plan.MaximumPpm : run.Plan.MinimumPpm + ppmCell * i; if (coordinates.PpmEdges[i] != expected) throw new InvalidDataException("Archived ppm cells are not the uniform finite volumes explicitly applied in the map plan."); }
            // Centers are required to be exact midpoints of adjacent edges.
            for (int i = 0; i < coordinates.PpmAxis.Length; i++) if (coordinates.PpmAxis[i] != (coordinates.PpmEdges[i] + coordinates.PpmEdges[i + 1]) / 2d) throw new InvalidDataException("Archived ppm centers are not the midpoints of their applied cells.");
            // Global column index, carried across chunks so each chunk continues where the
            // previous one ended.
            int c = 0;
            foreach (var chunk in result.MeasuredChunks)
            {
                ScientificEngine.VerifyRevision(chunk);
                // Every chunk but the last has 16 signals; the last has the remainder. For 100
                // columns, the chunk starting at c = 96 holds 4.
                if (BatchJson.Hash(chunk.Request.Plan) != BatchJson.Hash(effectiveAnalysis) || !chunk.Request.Data.BValues.SequenceEqual(coordinates.BValues) || chunk.Signals.Length != Math.Min(16, run.Plan.Columns - c)) throw new InvalidDataException("Stored map chunk belongs to another effective per-ramp plan or encoding.");
                // The stored D axis must equal the chunk's uncorrected axis times TotalFactor, so
                // scaling twice or not at all is detected.
                for (int j = 0; j < chunk.DiffusionAxis.Length; j++) if (coordinates.DiffusionAxis[j] != chunk.DiffusionAxis[j] * result.Correction.TotalFactor) throw new InvalidDataException("D correction was not applied exactly once to every map cell.");
                for (int j = 0; j < chunk.CellEdges.Length; j++) if (coordinates.CellEdges[j] != chunk.CellEdges[j] * result.Correction.TotalFactor) throw new InvalidDataException("D correction was not applied exactly once to every map edge.");
                for (int j = 0; j < chunk.Signals.Length; j++, c++)
                {
                    var signal = chunk.Signals[j]; var source = chunk.Request.Data.Signals[j];
                    // Each inverse input must be column c of the acquired rows, taken in row order
                    // and labeled "ppm-c".
                    if (signal.Id != $"ppm-{c}" || signal.Ppm != coordinates.PpmAxis[c] || source.Id != signal.Id || source.Ppm != signal.Ppm || !source.Values.SequenceEqual(coordinates.Acquired.Select(row => row[c]))) throw new InvalidDataException("Stored signed spectral cells differ from the inverse input.");
                    // Map amplitudes are per-ppm chunk amplitudes multiplied by the cell width,
                    // giving an integrated measure per cell.
                    double cellWidth = coordinates.PpmEdges[c + 1] - coordinates.PpmEdges[c]; for (int k = 0; k < signal.IntegratedAmplitudes.Length; k++) if (coordinates.IntegratedAmplitudes[c][k] != signal.IntegratedAmplitudes[k] * cellWidth) throw new InvalidDataException("Map amplitude does not conserve the integrated ppm × D measure.");
                }
            }
            // SingleOrDefault throws if two archives share the referenced id; when there is no
            // match, all reference arrays must be empty.
            var reference = run.ReferenceArchives.SingleOrDefault(r => r.Id == result.Member.ReferenceDecision.SourceReferenceId);
            double[] referencePpm = reference is null ? [] : [reference.Proposal.CenterPpm];
            double[] referenceWidths = reference is null ? [] : [reference.Proposal.HalfWidthPpm];
            // A corrected D is expected only when the reference was measured on this same ramp; a
            // transferred reference keeps a null D entry.
            double?[] referenceD = reference is null ? [] : [reference.RampId == result.MemberId ? reference.Proposal.SelectedFit.MeasuredD!.Value * result.Correction.TotalFactor : null];
            if (!coordinates.ReferencePpm.SequenceEqual(referencePpm) || !coordinates.ReferenceHalfWidths.SequenceEqual(referenceWidths) || !coordinates.ReferenceCorrectedD.SequenceEqual(referenceD)) throw new InvalidDataException("Reference annotation differs from the confirmed local/transfer source; no polymer mass is assigned.");
        }
        // Averages are recomputed from all results, including blocked ones, and compared by hash.
        if (BatchJson.Hash(MapNumerics.Averages(run.Results)) != BatchJson.Hash(run.SampleAverages)) throw new InvalidDataException("Sample average no longer conserves the archived common-support maps.");
    }
    internal static void ValidateFrame(MapFrame? f)
    {
        // Every array must be present before any lengths are compared.
        if (f is null || f.PpmAxis is null || f.PpmEdges is null || f.DiffusionAxis is null || f.CellEdges is null || f.IntegratedAmplitudes is null || f.Acquired is null || f.BValues is null || f.TemperaturesK is null || f.RowLabels is null || f.ReferencePpm is null || f.ReferenceHalfWidths is null || f.ReferenceCorrectedD is null || f.ReferenceLabels is null) throw new InvalidDataException("Missing map array.");
        int x = f.PpmAxis.Length, y = f.DiffusionAxis.Length;
        // Columns are 16–256 and D cells 16–128. Rows are 4–8192, and each row and per-row array
        // must match those counts. Amplitudes must be finite and non-negative, while acquired
        // values only need to be finite. The four reference arrays must have equal lengths.
        if (x is < 16 or > 256 || y is < 16 or > 128 || f.PpmEdges.Length != x + 1 || f.CellEdges.Length != y + 1 || f.IntegratedAmplitudes.Length != x || f.IntegratedAmplitudes.Any(c => c is null || c.Length != y || c.Any(v => !double.IsFinite(v) || v < 0)) || f.Acquired.Length is < 4 or > 8192 || f.Acquired.Any(r => r is null || r.Length != x || r.Any(v => !double.IsFinite(v))) || f.BValues.Length != f.Acquired.Length || f.TemperaturesK.Length != f.Acquired.Length || f.RowLabels.Length != f.Acquired.Length || f.BValues.Any(v => !double.IsFinite(v) || v < 0) || f.TemperaturesK.Any(v => !double.IsFinite(v) || v <= 0) || f.ReferencePpm.Length != f.ReferenceHalfWidths.Length || f.ReferencePpm.Length != f.ReferenceCorrectedD.Length || f.ReferencePpm.Length != f.ReferenceLabels.Length || f.ReferencePpm.Any(v => !double.IsFinite(v)) || f.ReferenceHalfWidths.Any(v => !double.IsFinite(v) || v <= 0) || f.ReferenceCorrectedD.Any(v => v is { } value && (!double.IsFinite(value) || value <= 0)))
            throw new InvalidDataException("Invalid map shape, signed observations or finite positive coordinates.");
        // Edges and centers must strictly increase. The first D edge must be positive, which keeps
        // every D coordinate positive. Each center must lie strictly between its two edges.
        bool Asc(double[] k) => k.All(double.IsFinite) && k.Zip(k.Skip(1), (v, w) => w > v).All(v => v); if (!Asc(f.PpmEdges) || !Asc(f.PpmAxis) || !Asc(f.CellEdges) || !Asc(f.DiffusionAxis) || f.CellEdges[0] <= 0 || f.PpmAxis.Where((v, i) => v <= f.PpmEdges[i] || v >= f.PpmEdges[i + 1]).Any() || f.DiffusionAxis.Where((v, i) => v <= f.CellEdges[i] || v >= f.CellEdges[i + 1]).Any())
            throw new InvalidDataException("Map centers must lie inside their strictly increasing finite-volume edges.");
    }
    /// <summary>
    /// Accepts exactly 64 hexadecimal characters, in either upper or lower case.
    /// </summary>
    private static bool Hash(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
}
