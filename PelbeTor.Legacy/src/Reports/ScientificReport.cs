/*
 * Exports a project as a PDF report or as a CSV of decay series with a JSON sidecar that records
 * every spectrum, trace, setting and unit convention. The PDF path sets the report language for
 * its scope and hands all inputs to ProfessionalReport. The CSV path writes to a hidden temporary
 * file in the destination folder and hashes those bytes. It then writes the same bytes and the
 * metadata to their final paths and always deletes the temporary file. ReportTracking supplies the
 * per-point intensity-state text used in the sidecar, plus a rule for picking a trace's monitored
 * point.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.IO;
using PelbeTor.Core.Storage;

namespace PelbeTor.Desktop.Reports;

/// <summary>
/// Exports the reproducible local report/data package. The PDF is a thin table
/// layer over <see cref="ProfessionalReport"/>; it deliberately has no second
/// method-numbers or provenance calculation path.
/// </summary>
public static class ScientificReport
{
    public static void ExportPdf(
        string path,
        WorkspaceState project,
        TraceState trace,
        FitResult fit,
        DiffusionResult diffusion,
        HydrodynamicResult hydro,
        string language = "es")
    {
        // The scope lasts until the method returns, so both Build and SavePdf run under the
        // requested language, and it is disposed even if saving throws.
        using var _ = ReportLanguage.Use(language);
        ProfessionalReport.Build(project, trace, fit, diffusion, hydro).SavePdf(path);
    }

    /// <summary>
    /// Builds one series per trace keyed by a display name, writes the CSV, then writes a sidecar
    /// whose sha256 covers exactly the CSV bytes that are written.
    /// </summary>
    public static void ExportCsv(string path, WorkspaceState project)
    {
        ArgumentNullException.ThrowIfNull(project);

        // Keys are display names and values are the trace's own point lists; for example, trace
        // "CH3" at 1.2345 ppm becomes "CH3 [1.2345 ppm]", with " · Title (Status)" appended when
        // it has a peak assignment.
        var series = new Dictionary<string, List<DataPoint>>();
        var seriesMetadata = new List<object>();
        foreach (var trace in project.Traces)
        {
            var name = trace.Ppm is double ppm
                ? $"{trace.Name} [{ppm.ToString("G7", CultureInfo.InvariantCulture)} ppm]"
                : trace.Name;
            // The exact assignment (title/status) is part of the serie key so two
            // resonances from different molecules never collide on a name alone.
            if (trace.PeakAssignment is { } assigned)
            {
                name += $" · {assigned.MoleculeTitle} ({assigned.Status})";
            }

            // A repeated display name throws before any file is touched, because each series needs
            // a distinct key.
            if (!series.TryAdd(name, trace.Points))
            {
                throw new InvalidDataException("Dos resonancias tienen el mismo nombre; renómbralas antes de exportar.");
            }
            // These entries land in coordinates.series in the sidecar, and the inclusion column
            // name is built from the same key, so "CH3 [1.2345 ppm]" maps to "CH3 [1.2345
            // ppm]__included".
            seriesMetadata.Add(new
            {
                name,
                trace_id = trace.Id,
                // The numeric intensity column is deliberately arbitrary
                // (not an absolute counts-per-second calibration);
                // `units_mean` states that explicitly, per series, so
                // an importer never has to guess.
                unit = "intensity",
                units_mean = "arbitrary",
                inclusion_column = $"{name}__included",
                inclusion_meaning = "Explicit persisted fit selection; true or false"
            });
        }

        // Resolving to a full path first means a bare file name such as "data.csv" still yields a
        // containing directory from GetDirectoryName.
        var destination = Path.GetFullPath(path);
        var destinationDirectory = Path.GetDirectoryName(destination)!;
        // The staging file sits in the same folder as the target, and its name is the target name
        // wrapped in a leading dot, 32 hex digits and ".csv.tmp", for example ".data.csv.<32
        // hex>.csv.tmp", so concurrent exports do not clash.
        var temporaryPath = Path.Combine(destinationDirectory, "." + Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N") + ".csv.tmp");
        try
        {
            CsvImporter.ExportDecaySeries(temporaryPath, series);
            // The CSV is read back so the hash in the sidecar and the bytes written at the
            // destination come from one identical buffer.
            var bytes = File.ReadAllBytes(temporaryPath);
            // The sidecar names the CSV by file name only, so it refers to its partner in the same
            // folder. molecular_mass_current is null without a mass; otherwise it is true only
            // when some calculation's diffusion exactly equals the mass's EffectiveDiffusion.
            var metadataJson = JsonSerializer.Serialize(new
            {
                format = "PelbeTor CSV metadata",
                format_version = 2,
                generated_at = DateTimeOffset.UtcNow,
                diffusion_fit_csv = Path.GetFileName(destination),
                sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                project = project.ProjectName,
                data_kind = project.DataKind,
                notes = project.Notes,
                conventions = new
                {
                    experiment_index = "0 based in metadata; report experiment = index+1",
                    sample_index = "0 based original spectral array; report sample = index+1",
                    row_retention = "Original acquisition order; no sorting or removal"
                },
                coordinates = new
                {
                    gradient = "gradient_percent",
                    gradient_unit = "percent of calibrated maximum",
                    gradient_squared = "percent mode: (gradient_percent/100)^2; reviewed b-si mode: BValueSi/1e9 (b in s/m^2); archived Fit.CoordinateMode identifies the actual coordinate",
                    vertical = "ln(I/I0)",
                    series = seriesMetadata,
                    diffusion = "m^2/s (SI); displayed value times 1e9 in units 10^-9 m^2/s",
                    molecular_radius = "angstrom; 1 A = 1e-10 m",
                    temperature = "K",
                    viscosity = "mPa.s in settings; multiplied by 1e-3 for Pa.s",
                    gamma = "rad/s/T",
                    delta_ms = "ms in settings; multiplied by 1e-3 for s",
                    apparent_mass = "Da; apparent estimate from a stated model, not Mn, Mw or dispersity"
                },
                analysis = project.Settings,
                custom_probe_profiles = project.CustomProbeProfiles,
                probe_profile_history = project.ProbeProfileHistory,
                selected_geometry_model = project.SelectedGeometryModel,
                selected_microfriction = project.SelectedMicrofriction,
                monitoring_spectrum_index = project.MonitoringSpectrumIndex,
                provenance = project.Provenance,
                acquisition_metadata = project.AcquisitionMetadata,
                applied_catalog = project.AppliedCatalog,
                ramp_configurations = project.RampConfigurations,
                spectra = project.Spectra.Select((s, i) => new { index = i, name = s.Name, source_path = s.SourcePath, gradient_percent = s.GradientPercent, included = s.Included, points = s.Ppm.Length }),
                traces = project.Traces.Select(t => new {
                    id = t.Id,
                    name = t.Name,
                    ppm = t.Ppm,
                    normalization_intensity = t.NormalizationIntensity,
                    user_excluded_spectrum_indices = t.UserExcludedIndices,
                    tracking_half_window_samples = t.TrackingHalfWindowSamples,
                    tracking_maximum_distance_ppm = t.TrackingMaximumDistancePpm,
                    points = t.Points.Select(point => new { source_order = point.Index, included = point.Included, gradient_percent = point.GradientPercent, b_si = point.BValueSi, b_review_fingerprint = point.BReviewFingerprint, intensity = point.Intensity, intensity_state = ReportTracking.IntensityState(point), tracking = point.Tracking }),
                    noise_tail_selections = t.NoiseTailSelections,
                    tracking_history = t.TrackingHistory,
                    calculations = t.Calculations,
                    shape_recommendation = t.ShapeRecommendation,
                    peak_assignment = t.PeakAssignment,
                    molecular_assignment = t.MolecularAssignment,
                    molecular_mass_settings = t.MolecularMassSettings,
                    molecular_mass = t.MolecularMass,
                    molecular_mass_source_scope = t.MolecularMassSourceScopeKey,
                    molecular_mass_source_inputs = t.MolecularMassSourceInputSignature,
                    molecular_mass_settings_signature = t.MolecularMassSettingsSignature,
                    molecular_mass_current = t.MolecularMass is null ? (bool?)null : t.Calculations.Values.Any(c => c.Diffusion?.Diffusion == t.MolecularMass.EffectiveDiffusion)
                })
            }, JsonFileStore.SerializerOptions);
            // The CSV is written before its sidecar "<destination>.metadata.json", so if the
            // second write throws, the new CSV is already in place.
            VectorDocument.WriteAtomic(destination, bytes);
            JsonFileStore.WriteAtomicText(destination + ".metadata.json", metadataJson);
        }
        finally
        {
            // This runs on both success and failure, so the staging copy never outlives the
            // export.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}

// Explicit analysis-time view of one point's tracking. The archived point
// carries the raw spectral intensity selected by tracking when it exists;
// an edited/persisted intensity may therefore differ without pretending to be
// a raw spectrum selection. Null means the point has no tracking metadata and
// no spectral maximum available.
internal static class ReportTracking
{
    /// <summary>
    /// The comparison uses exact equality, so any edit, or a NaN on either side, reports "differs".
    /// A point without tracking gets the "no original spectral intensity" text.
    /// </summary>
    public static string IntensityState(DataPoint point) => point.Tracking is { } selection
        ? point.Intensity == selection.Intensity
            ? ReportLanguage.Text("I utilizada coincide con el máximo espectral original")
            : ReportLanguage.Text("I utilizada difiere del máximo espectral original; valor editado o guardado")
        : ReportLanguage.Text("Sin intensidad espectral original disponible");

    /// <summary>
    /// Returns the preferred monitoring point when it qualifies, otherwise the best-tracked
    /// included point, or null when no point qualifies. For example, tracked intensities 5, 9 and 9
    /// at gradients 40, -10 and 20 tie at 9, and the smaller absolute gradient picks the point at
    /// -10. With no spectra, the spectrum inclusion check is skipped.
    /// </summary>
    public static DataPoint? MonitoredPoint(WorkspaceState project, TraceState trace)
    {
        // The preferred index must be inside Spectra, that spectrum must be included, and the
        // trace must hold a tracked point with that Index; the point's own Included flag is not
        // consulted here.
        if (project.MonitoringSpectrumIndex is { } preferred &&
            preferred >= 0 && preferred < project.Spectra.Count && project.Spectra[preferred].Included &&
            trace.Points.FirstOrDefault(point => point.Index == preferred && point.Tracking is not null) is { } chosen)
        {
            return chosen;
        }
        // Otherwise pick the finite included measurement with the largest
        // spectral intensity. Excluded rows and missing trackings do not
        // qualify as a fallback.
        return trace.Points
            .Where(point => point.Tracking is { } selection
                && double.IsFinite(selection.Intensity)
                && (project.Spectra.Count == 0
                    || point.Index >= 0 && point.Index < project.Spectra.Count && project.Spectra[point.Index].Included))
            .OrderByDescending(point => point.Tracking!.Intensity)
            .ThenBy(point => double.IsFinite(point.GradientPercent) ? Math.Abs(point.GradientPercent) : double.PositiveInfinity)
            .FirstOrDefault();
    }
}
