/*
 * Runs a native analysis end to end: it builds or accepts an input manifest, checks the raw data
 * against it, computes on a worker thread with acqus hashes taken from the manifest, and exports.
 * The input is re-verified after computing and after export. A failed alpha search or support
 * preflight leaves its candidates or audit in the output folder before the exception propagates.
 */
namespace PelbeTor.Core;

public sealed partial class NativeAnalysisService
{
    /// <summary>
    /// Options for the run state that write and read NaN and infinity as named literals.
    /// </summary>
    public static System.Text.Json.JsonSerializerOptions StateOptions { get; } = new(JsonDefaults.Options)
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    public async Task RunAsync(AnalysisProject project, AnalysisJob job,
        IProgress<string>? progress, CancellationToken ct,
        DatasetManifest? inputManifest = null)
    {
        inputManifest ??= await new TraceabilityService().CreateInputManifestAsync(
            job.RawDataRoot, job.ExperimentNumbers, job.ProcessNumber, ct);
        await AnalysisRunner.VerifyInputUnchangedAsync(job, inputManifest, ct);
        // Only acqus entries are kept, keyed by case-insensitive full path, the form Compute's
        // integrity checks look up.
        var expectedAcqusHashes = inputManifest.Files
            .Where(f => Path.GetFileName(f.RelativePath).Equals("acqus", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(f => Path.GetFullPath(Path.Combine(inputManifest.RawDataRoot, f.RelativePath)),
                f => f.Sha256, StringComparer.OrdinalIgnoreCase);
        NativeRunState state;
        try
        {
            state = await Task.Run(() => Compute(project, job, progress, ct, false, expectedAcqusHashes), ct);
        }
        catch (AlphaSearchException ex)
        {
            await WriteCsv(job.OutputDirectory,
                "alpha_search_failed.csv", ex.Candidates.Select(p => NativeScience.Row(
                    ("Alpha", p.Alpha), ("ResidualNorm", p.Residual),
                    ("PenaltyNorm", p.Penalty), ("Converged", p.Converged),
                    ("Curvature", p.Curvature))).ToArray(), ct);
            throw;
        }
        catch (SupportPreflightException ex)
        {
            await TraceabilityService.WriteJsonAndHashAsync(
                Path.Combine(job.OutputDirectory, "support_preflight_failed.json"), ex.Audit, ct);
            throw;
        }
        // These checks confirm that the raw data stayed unchanged while the results were computed
        // and exported.
        await AnalysisRunner.VerifyInputUnchangedAsync(job, inputManifest, ct);
        await Task.Run(() => ExportAsync(state, job.OutputDirectory, null, null, null, ct), ct);
        await AnalysisRunner.VerifyInputUnchangedAsync(job, inputManifest, ct);
        progress?.Report("[ResinAtOnce] " + UiText.T(
            "Cálculo nativo exportado; pendiente verificar la revisión y generar el informe."));
    }
}
