/*
 * Saves automatic convection assessments as an archive file inside a result folder, and checks
 * that the archive still matches that folder's saved molecular result files. The converter reads
 * and writes an assessment as a body plus its evidence hash, and validates it in both directions.
 * SaveAsync checks that the assessment matches the project's sample and frozen settings, re-checks
 * its sources, refuses to overwrite, hashes seven required result files and writes the archive. It
 * then reloads the archive through Load, which repeats every check against the files on disk.
 * VerifyForExport and PreserveForDerivedAsync both rely on Load, and the derived copy links back
 * to its source through a parent hash.
 */
using DiffusionInversion;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed class AutomaticConvectionAssessmentJsonConverter : JsonConverter<AutomaticConvectionAssessment>
{
    /// <summary>
    /// The evidence hash travels beside the payload body rather than inside it.
    /// </summary>
    private sealed record Wire(AutomaticConvectionAssessmentService.Payload Body, string EvidenceSha256);
    public override AutomaticConvectionAssessment Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Both directions use the service's EvidenceOptions and ignore the caller's options, so
        // the stored form stays the same whatever serializer settings the caller has; a JSON null
        // fails here.
        var wire = JsonSerializer.Deserialize<Wire>(ref reader, AutomaticConvectionAssessmentService.EvidenceOptions)
            ?? throw new JsonException("Missing automatic convection assessment.");
        var b = wire.Body ?? throw new JsonException("Missing automatic convection body.");
        var value = new AutomaticConvectionAssessment(b.Schema, b.Id, b.CreatedUtc, b.ConfigurationKey, b.Input, b.Sources,
            b.Signals, b.Study, b.Diagnoses, b.Warnings, wire.EvidenceSha256);
        // Validation runs on the rebuilt object, so malformed stored evidence fails while reading
        // instead of later.
        value.Validate();
        return value;
    }
    public override void Write(Utf8JsonWriter writer, AutomaticConvectionAssessment value, JsonSerializerOptions options)
    {
        // Invalid assessments are never serialized.
        value.Validate();
        JsonSerializer.Serialize(writer, new Wire(AutomaticConvectionAssessmentService.Body(value), value.EvidenceSha256),
            AutomaticConvectionAssessmentService.EvidenceOptions);
    }
}

/// <summary>Attaches accepted convection evidence to the exact molecular revision already saved.</summary>
public sealed record AutomaticConvectionResultArchive(
    string Schema, Guid RunId, string SampleKey, string AssessmentSha256,
    AutomaticConvectionAssessment Assessment, FlowFile[] ResultFiles,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ParentArchiveSha256 = null)
{
    public const string CurrentSchema = "pelbetor.automatic-convection-result.v1";
    public const string FileName = "automatic_convection.json";
    /// <summary>
    /// Load demands exactly this set of names, in any order, so an archive written with a different
    /// list fails to load.
    /// </summary>
    private static readonly string[] RequiredFiles =
    [
        "job.json", "input_manifest.json", "project_snapshot.resinatonce.json",
        "resumen_picos.csv", "calibracion_difusion.csv", "atenuaciones.csv", "distribuciones.csv"
    ];

    /// <summary>
    /// Passes when any sample in the assessment's input, hashed with the assessment's own settings,
    /// gives the same key as the project's sample and settings.
    /// </summary>
    public static void ValidateContext(AutomaticConvectionAssessment assessment, AnalysisProject project)
    {
        assessment.Validate();
        var expected = ContextKey(project.Sample, project.Settings);
        if (!assessment.Input.Samples.Any(s => ContextKey(s, assessment.Input.Settings) == expected))
        {
            throw new InvalidDataException("Automatic convection evidence does not identify this exact calculated ramp and settings.");
        }
    }

    /// <summary>
    /// Molecular calibration is frozen on the result of AnalysisRunner.Clone before hashing, and
    /// the sample and frozen settings are hashed together as one object.
    /// </summary>
    private static string ContextKey(SampleConfiguration sample, AnalysisSettings settings)
    {
        var c = AnalysisRunner.Clone(settings);
        MolecularCalibration.Freeze(c);
        return ScientificReliability.Hash(new { sample, settings = c });
    }

    public static async Task SaveAsync(AutomaticConvectionAssessment assessment, AnalysisProject project,
        AnalysisJob job, string folder, CancellationToken ct = default, string? parentArchiveSha256 = null)
    {
        ct.ThrowIfCancellationRequested();
        ValidateContext(assessment, project);
        // Re-verify the sources immediately before the seal is written.
        assessment.VerifySources();
        var attachment = Path.Combine(folder, FileName);
        // A leftover .sha256 file alone is enough to block writing, so an attachment is never
        // partly replaced.
        if (File.Exists(attachment) || File.Exists(attachment + ".sha256"))
        {
            throw new InvalidDataException(
                "An automatic convection attachment already exists; create a new result revision instead of replacing it.");
        }
        // Each required file is hashed as it is at save time, and Load recomputes and compares
        // these hashes.
        var files = RequiredFiles.Select(name => new FlowFile(name,
            TraceabilityService.ComputeFileSha256(Path.Combine(folder, name)))).ToArray();
        // SampleKey comes from the project, and AssessmentSha256 covers the whole assessment; Load
        // recomputes both.
        var archive = new AutomaticConvectionResultArchive(CurrentSchema, job.RunId,
            ContextKey(project.Sample, project.Settings), ScientificReliability.Hash(assessment), assessment, files, parentArchiveSha256);
        await TraceabilityService.WriteJsonAndHashAsync(attachment, archive, ct);
        ct.ThrowIfCancellationRequested();
        // Reloading from disk runs all of Load's checks on what was actually written; the return
        // value is discarded, so only a thrown exception matters.
        Load(folder);
    }

    public static AutomaticConvectionResultArchive? Load(string folder)
    {
        var path = Path.Combine(folder, FileName);
        // A missing attachment means no evidence and returns null, not an error.
        if (!File.Exists(path)) return null;
        var item = JsonSerializer.Deserialize<AutomaticConvectionResultArchive>(File.ReadAllText(path), NativeAnalysisService.StateOptions)
            ?? throw new InvalidDataException("Empty automatic convection attachment.");
        // A parent hash, when present, must be 64 hex characters; file names are compared as
        // sorted ordinal sets, and the assessment hash is recomputed from the loaded assessment.
        if (item.Schema != CurrentSchema || item.RunId == Guid.Empty || item.Assessment is null ||
            item.ParentArchiveSha256 is not null && (item.ParentArchiveSha256.Length != 64 || item.ParentArchiveSha256.Any(c => !Uri.IsHexDigit(c))) ||
            item.ResultFiles is null || item.ResultFiles.Length != RequiredFiles.Length ||
            !item.ResultFiles.Select(f => f.Path).Order(StringComparer.Ordinal).SequenceEqual(RequiredFiles.Order(StringComparer.Ordinal)) ||
            item.AssessmentSha256 != ScientificReliability.Hash(item.Assessment))
        {
            throw new InvalidDataException("Invalid automatic convection attachment or changed diagnostic evidence.");
        }
        item.Assessment.Validate();
        foreach (var f in item.ResultFiles)
        {
            // Hash text is compared ignoring case, so upper- and lower-case hex both match.
            if (!string.Equals(f.Sha256, TraceabilityService.ComputeFileSha256(Path.Combine(folder, f.Path)), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Automatic convection evidence is not bound to these saved molecular results: {f.Path}");
            }
        }

        // The optional evidence binds not only the bytes of the molecular bundle but
        // the exact logical ramp that was accepted. A valid archive copied into a new
        // molecular revision or selected beside another saved table must not become
        // the scientific basis of that new bundle.
        var job = JsonSerializer.Deserialize<AnalysisJob>(File.ReadAllText(Path.Combine(folder, "job.json")), JsonDefaults.Options)
            ?? throw new InvalidDataException("Missing automatic convection source job.");
        var project = JsonSerializer.Deserialize<AnalysisProject>(
            File.ReadAllText(Path.Combine(folder, "project_snapshot.resinatonce.json")), JsonDefaults.Options)
            ?? throw new InvalidDataException("Missing automatic convection source snapshot.");
        // The job must share the archive's RunId, and the snapshot must give the same sample key,
        // data root and parsed experiment numbers in the same order.
        if (job.RunId != item.RunId || item.SampleKey != ContextKey(project.Sample, project.Settings) ||
            job.RawDataRoot != project.Sample.DataRoot ||
            !job.ExperimentNumbers.AsSpan().SequenceEqual(ExperimentExpression.Parse(project.Sample.ExperimentExpression)))
        {
            throw new InvalidDataException("Automatic convection attachment belongs to a different saved ramp.");
        }
        // Runs the context check against the saved snapshot, not against any project in memory.
        ValidateContext(item.Assessment, project);
        return item;
    }

    /// <summary>Ensures a presented result still uses the exact evidence and molecular files verified at import.</summary>
    public void VerifyForExport(string folder)
    {
        var loaded = Load(folder) ?? throw new InvalidDataException("The saved automatic convection attachment is missing.");
        // Hashes of the whole archives are compared, so a difference in any field, including the
        // parent hash, fails.
        if (!string.Equals(ScientificReliability.Hash(loaded), ScientificReliability.Hash(this), StringComparison.Ordinal))
        {
            throw new InvalidDataException("Displayed automatic convection evidence differs from the saved molecular revision.");
        }
        // Attachment hashes bind the saved result files, but the presented diagnosis also
        // depends on its registered sources. Re-check those sources at every export.
        Assessment.VerifySources();
    }

    /// <summary>Copies only accepted evidence to an already calculated new molecular revision.</summary>
    public static async Task PreserveForDerivedAsync(string source, string destination, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Paths are compared ignoring case after full-path normalization, so two spellings of one
        // folder are rejected.
        if (Path.GetFullPath(source).Equals(Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("A diagnostic can only be carried into a separate new revision.");
        }
        var original = ResultLoader.LoadExact(source);
        var automatic = original.AutomaticConvection;
        // A source without evidence leaves the destination untouched.
        if (automatic is null) return;
        var revised = ResultLoader.LoadExact(destination);
        // Tables must have the same columns in the same order, the same row count, and equal cells
        // row by row for every column; one changed cell in row 3 is enough to fail.
        static void RequireSame(CsvTable a, CsvTable b, string label)
        {
            if (!a.Columns.SequenceEqual(b.Columns) || a.Rows.Count != b.Rows.Count ||
                a.Rows.Where((row, i) => a.Columns.Any(k => row.GetValueOrDefault(k) != b.Rows[i].GetValueOrDefault(k))).Any())
            {
                throw new InvalidDataException($"Convection diagnostic not carried forward: saved {label} changed.");
            }
        }
        RequireSame(original.Distributions, revised.Distributions, "distribution");
        RequireSame(original.Calibration, revised.Calibration, "calibration factors");
        RequireSame(original.Attenuations, revised.Attenuations, "whole-signal attenuation");
        // The summary is checked only on these three identity columns, so other summary values may
        // differ between revisions.
        var identities = new[] { "PeakNumber", "PeakLabel", "ChemicalShiftPpm" };
        if (original.Summary.Rows.Count != revised.Summary.Rows.Count ||
            original.Summary.Rows.Where((row, i) => identities.Any(k => row.GetValueOrDefault(k) != revised.Summary.Rows[i].GetValueOrDefault(k))).Any())
        {
            throw new InvalidDataException("Selected point identities changed; the previous convection diagnostic cannot be carried forward.");
        }
        // Confirms that the source archive still matches its own folder and sources before its
        // assessment is reused.
        automatic.VerifyForExport(source);
        var project = JsonSerializer.Deserialize<AnalysisProject>(
          await File.ReadAllTextAsync(Path.Combine(destination, "project_snapshot.resinatonce.json"), ct),
          JsonDefaults.Options) ?? throw new InvalidDataException("Missing derived convection source project.");
        var job = JsonSerializer.Deserialize<AnalysisJob>(
            await File.ReadAllTextAsync(Path.Combine(destination, "job.json"), ct), JsonDefaults.Options)
            ?? throw new InvalidDataException("Missing derived convection source job.");
        // The parent hash is the hash of the source archive file, and SaveAsync validates the
        // assessment again against the destination's own project and job.
        await SaveAsync(automatic.Assessment, project, job, destination, ct, TraceabilityService.ComputeFileSha256(Path.Combine(source, FileName)));
    }
}
