using System.IO;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>
/// Shared settings for project and manifest files; enums are written as camel-case strings but
/// integer values are still accepted on read.
/// </summary>
public static class JsonDefaults
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true)
        }
    };
}

public sealed class ProjectStore
{
    public async Task SaveAsync(AnalysisProject project, string path, CancellationToken cancellationToken = default)
    {
        // Every check runs before anything is written, so an invalid project never replaces the
        // file on disk.
        ProbeLibraryRevision.ValidateAll(project.ProbeLibraryRevisions);
        // Validate the exact frozen revision that will be serialized, not only an axis or
        // tracking field. Missing/malformed calibration/model/backend bytes must fail
        // before project publication rather than later during reopen/apply.
        if (project.Settings.CustomCalibration?.ProbeLibrary is not null)
            project.Settings.CustomCalibration.Validate();
        ScientificReviewReporting.Validate(project.ScientificReviews);
        ScientificReviewApplications.Validate(project.ScientificReviewApplications,
            project.ScientificReviews);
        ScientificExchangeReference.ValidateCollection(project.ScientificExchanges);
        await Task.Run(() => FamilyMapCalibration.ValidateCollection(
            project.FamilyMapRevisions, cancellationToken), cancellationToken);
        var modified = DateTimeOffset.UtcNow;
        // Calibration is frozen into the settings before serialisation so the file holds exactly
        // the frozen revision that was validated.
        MolecularCalibration.Freeze(project.Settings);
        var node = System.Text.Json.JsonSerializer.SerializeToNode(project, JsonDefaults.Options)!;
        // The schema and modification time are set on the serialised node, and copied to the
        // object only after the write succeeds, so a failed save leaves the in-memory project
        // unchanged.
        node["schema"] = "resinatonce.project.v7";
        node["modifiedUtc"] = System.Text.Json.JsonSerializer.SerializeToNode(modified);
        // The project file is written atomically so that a crash or cancellation never
        // leaves a truncated project visible.
        await AtomicProjectFile.WriteAsync(path,
            node.ToJsonString(JsonDefaults.Options), cancellationToken);
        project.ModifiedUtc = modified;
        project.Schema = "resinatonce.project.v7";
        project.ProjectFilePath = path;
    }

    public async Task<AnalysisProject> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        var json = await System.IO.File.ReadAllTextAsync(path, cancellationToken);
        var project = System.Text.Json.JsonSerializer.Deserialize<AnalysisProject>(json, JsonDefaults.Options)
            ?? throw new InvalidDataException("El proyecto no contiene un JSON válido.");
        // Older schema names are accepted on read, but every load is upgraded to the v7 name and
        // is written as v7 on the next save.
        if (project.Schema is not ("resinatonce.project.v7"
            or "resinatonce.project.v6"
            or "resinatonce.project.v5"
            or "resinatonce.project.v4"
            or "resinatonce.project.v3"
            or "resinatonce.project.v2"
            or "pelbetor.project.v1"))
            throw new InvalidDataException($"Versión de proyecto no compatible: {project.Schema}");
        // Only v4 files using TRAIN with a positive alpha, a non-manual alpha mode or the api
        // engine are flagged; other versions are not re-examined here.
        if (project.Schema == "resinatonce.project.v4"
            && InversionSettings.UsesTrain(project.Settings)
            && (project.Settings.RegularizationAlpha > 0
                || project.Settings.AlphaMode != "manual"
                || project.Settings.InversionEngine == "api"))
        {
            // v4 could ask TRAIN for an internal Tikhonov lane while exposing it as an
            // explicit alpha.  Such an artifact may still be read, but it must not reuse
            // the old rendered contract or continue to look like a reviewed exact fit.
            project.Settings.LegacyTrainL2RequiresReview = true;
        }
        project.Schema = "resinatonce.project.v7";
        MolecularCalibration.Freeze(project.Settings);
        // Weights from legacy artifacts cannot be proven to match the current sample
        // series, so they are flagged for review before any recalculation.
        foreach (var configuration in project.Samples.Select(s => s.Configuration).Prepend(project.Sample))
        {
            // Only legacy preparations with a positive total mass are flagged, since a zero mass
            // has no weighings to confirm.
            if (configuration.PreparationSourceKind == "legacy"
                && configuration.TotalMassMg > 0)
            {
                configuration.PreparationRequiresReview = true;
                configuration.PreparationNote =
                    "Pesadas de un proyecto anterior: confirme que corresponden a esta rampa antes de volver a calcular.";
            }
        }
        ScientificReviewReporting.Validate(project.ScientificReviews);
        ScientificReviewApplications.Validate(project.ScientificReviewApplications,
            project.ScientificReviews);
        ScientificExchangeReference.ValidateCollection(project.ScientificExchanges);
        // Revision histories are checked off the calling thread so that a malformed or
        // large history does not block the UI thread.
        await Task.Run(() => FamilyMapCalibration.ValidateCollection(
            project.FamilyMapRevisions, cancellationToken), cancellationToken);
        project.ProjectFilePath = path;
        // The same validations as on save run after migration, so a file that opens is one that
        // could be saved again.
        ProbeLibraryRevision.ValidateAll(project.ProbeLibraryRevisions);
        if (project.Settings.CustomCalibration?.ProbeLibrary is not null)
            project.Settings.CustomCalibration.Validate();
        return project;
    }
}
