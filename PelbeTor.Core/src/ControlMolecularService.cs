/*
 * Rebuilds a molecular results table by fully re-analyzing an independent control acquisition
 * whose review evidence sits in a folder's control_diffusion.json. Prepare loads that evidence and
 * checks that the template's settings still match the reviewed source request. For each source
 * sample it then clones the matching control sample, moves its peaks to the control ppm and
 * re-resolves the enabled internal standards, yielding one validated project per sample that all
 * share one provenance record. CalculateAsync inverts those projects in order and stops at the
 * first ineligible result. It then re-checks provenance with Verify before writing reports,
 * exports and a completion marker.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
namespace PelbeTor.Core;

/// <summary>
/// Snapshot of the evidence a batch was prepared from; Verify compares every field against the
/// current evidence file.
/// </summary>
public sealed record ControlMolecularOrigin(
    string ControlFolder,
    string EvidenceSha256,
    string SourceRoot,
    string ControlRoot,
    string Signal,
    double SourcePpm,
    double ControlPpm,
    FlowConclusion[] SourceConclusions,
    FlowConclusion[] ControlConclusions);
public sealed record ControlMolecularBatch(string Folder, IReadOnlyList<BatchReportEntry> Entries);
/// <summary>Counterfactual molecular table from the unchanged independent cube.</summary>
public static class ControlMolecularService
{
    /// <summary>
    /// Calls ControlDiffusionService.Load on the folder first, but returns only the revision
    /// deserialized from control_diffusion.json; Load's return value is not used.
    /// </summary>
    public static ControlDiffusionRevision Evidence(string folder)
    {
        ControlDiffusionService.Load(folder);
        var r = JsonSerializer.Deserialize<ControlDiffusionRevision>(File.ReadAllText(Path.Combine(folder, "control_diffusion.json")), NativeAnalysisService.StateOptions)!;
        return r;
    }
    public static void Verify(ControlMolecularOrigin origin)
    {
        var e = Evidence(origin.ControlFolder);
        // All conditions must hold. The ppm values pass within an absolute 1e-8, so 4.7000000001
        // against 4.7 matches. Conclusions are compared as serialized JSON, so element order and
        // every serialized field count.
        bool same = TraceabilityService.ComputeFileSha256(Path.Combine(origin.ControlFolder, "control_diffusion.json")) == origin.EvidenceSha256 &&
            ControlDiffusionService.SameRoot(origin.SourceRoot, e.Result.SourceRoot) &&
            ControlDiffusionService.SameRoot(origin.ControlRoot, e.Result.ControlRoot) &&
            Math.Abs(origin.SourcePpm - e.Result.SourcePpm) <= 1e-8 &&
            Math.Abs(origin.ControlPpm - e.Result.ControlPpm) <= 1e-8 &&
            origin.Signal == e.Result.Signal &&
            JsonSerializer.Serialize(origin.SourceConclusions) == JsonSerializer.Serialize(e.Source.Diagnoses.Select(FlowConclusion.From).ToArray()) &&
            JsonSerializer.Serialize(origin.ControlConclusions) == JsonSerializer.Serialize(e.Control.Diagnoses.Select(FlowConclusion.From).ToArray());
        if (!same) throw new InvalidDataException("Control molecular provenance does not match the measured evidence.");
    }
    public static AnalysisProject[] Prepare(AnalysisProject template, string folder, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var evidence = Evidence(folder);
        var sourceRequest = evidence.Source.Study.Request;
        var result = evidence.Result;
        var settings = AnalysisRunner.Clone(template.Settings);
        // Substitutes the cloned template settings into the reviewed source request and asks
        // ContextMatches whether it still matches; a mismatch stops preparation before any project
        // exists.
        if (!ControlDiffusionService.ContextMatches(sourceRequest with { Settings = settings }, sourceRequest))
            throw new InvalidOperationException("Scientific settings changed since control review. Analyze again before recalculating the molecular table.");
        // Built once, so every prepared project carries the same provenance instance.
        var origin = new ControlMolecularOrigin(folder,
            TraceabilityService.ComputeFileSha256(Path.Combine(folder, "control_diffusion.json")),
            result.SourceRoot, result.ControlRoot, result.Signal, result.SourcePpm, result.ControlPpm,
            evidence.Source.Diagnoses.Select(FlowConclusion.From).ToArray(),
            evidence.Control.Diagnoses.Select(FlowConclusion.From).ToArray());
        var projects = new List<AnalysisProject>();
        var reader = new BrukerSpectrumService();
        // Keyed by standard label and radius. The first sample's resolved selection becomes the
        // source for the same standard in later samples.
        var standards = new Dictionary<string, (SampleConfiguration Source, ReferenceSelection Selection)>();
        foreach (var original in sourceRequest.Samples)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report("Control: checking ppm, standards and calibration · " + original.ExperimentExpression);
            // Single throws unless exactly one control sample has the same experiment expression.
            var s = AnalysisRunner.Clone(evidence.Control.Study.Request.Samples.Single(x => x.ExperimentExpression == original.ExperimentExpression));
            if (s.GradientInput != null)
                throw new InvalidOperationException("Review explicit gradient inputs for the independent control before molecular analysis; they cannot be transferred automatically.");
            IEnumerable<CalibrationProfile>? calibrations = settings.CustomCalibration == null ? null : [settings.CustomCalibration];
            var infos = RampDetector.ValidateRange(s, reader.Discover(s.DataRoot, s.ProcessNumber, calibrations));
            // Peaks are located on the lowest-gradient experiment; First throws if ValidateRange
            // returns no experiments.
            var spectrum = reader.Load(s.DataRoot, infos.OrderBy(a => a.GradientPercent).First().Number, s.ProcessNumber);
            foreach (var peak in s.Peaks)
            {
                // The selected global concentration peak can shift for other gradients.
                int i = PeakFinder.FindMaximum(spectrum.Ppm, spectrum.Intensity, result.ControlPpm, Math.Min(settings.PeakSearchRadiusPpm, result.HalfWidthPpm));
                // The search center and radius do not depend on the peak, so every peak in the
                // sample lands on the same maximum. The radius is the smaller of the setting and
                // the half-width, e.g. 0.05 and 0.03 gives 0.03. The stored index is one-based: i
                // = 0 gives 1.
                peak.SpectrumIndex = i + 1;
                peak.Ppm = spectrum.Ppm[i];
            }
            // Cleared so the control carries only standards re-resolved below, never copies of the
            // source's references.
            s.References = new();
            var selected = original.References.Where(r => r.Enabled).ToArray();
            if (selected.Length > 0)
            {
                IEnumerable<CalibrationProfile>? scanCalibrations = settings.CustomCalibration == null ? null : [settings.CustomCalibration];
                var scan = InternalReferenceRecognition.Scan(s, scanCalibrations, settings.CustomCalibration);
                foreach (var selection in selected)
                {
                    ct.ThrowIfCancellationRequested();
                    selection.Review?.Validate(original, selection);
                    // The round-trip "R" format with invariant culture keeps the key text
                    // identical across locales, e.g. label "X" with radius 5.2 gives "X|5.2".
                    var key = selection.Label + "|" + selection.KnownRadiusAngstrom.ToString("R", CultureInfo.InvariantCulture);
                    // On the first occurrence this falls back to the original source sample and
                    // its selection.
                    var source = standards.GetValueOrDefault(key, (Source: original, Selection: selection));
                    try
                    {
                        var explicitSelection = ReferencePropagation.Resolve(scan, source.Selection, settings.PeakSearchRadiusPpm,
                            "Explicit full analysis from confirmed same-preparation control", source.Source);
                        // The primary flag comes from this sample's own selection, not from the
                        // stored source.
                        explicitSelection.IsPrimary = selection.IsPrimary;
                        ReferencePropagation.Apply(s, explicitSelection);
                        // Only the first successful resolution is kept as the source for later
                        // samples.
                        if (!standards.ContainsKey(key)) standards[key] = (s, explicitSelection);
                    }
                    catch (Exception ex)
                    {
                        // Any failure is rethrown with the control expression and standard label,
                        // keeping the original as the inner exception.
                        throw new InvalidOperationException($"Control {s.ExperimentExpression} · {selection.Label}: review this internal standard in the control acquisition. {ex.Message}", ex);
                    }
                }
            }
            // Run history, batch state and earlier control results are reset so that each project
            // describes only this control sample.
            var project = AnalysisRunner.Clone(template);
            project.Sample = s;
            project.Settings = AnalysisRunner.Clone(settings);
            project.Runs = new();
            project.Samples = new();
            project.LastBatchDirectory = "";
            project.ActiveControlMolecularRunId = null;
            project.ConvectionReviews = new();
            project.ControlDiffusionResults = new();
            project.ControlMolecularOrigin = origin;
            AnalysisRunner.Validate(project, false);
            projects.Add(project);
        }
        return projects.ToArray();
    }
    public static async Task<ControlMolecularBatch> CalculateAsync(AnalysisProject template, string controlFolder, IProgress<string>? progress, CancellationToken ct)
    {
        // Prepare runs on the thread pool; its exceptions surface here before any output folder is
        // created.
        var projects = await Task.Run(() => Prepare(template, controlFolder, progress, ct), ct);
        // A UTC timestamp plus a GUID keeps folders distinct even when two batches start in the
        // same second.
        var folder = Path.Combine(template.Settings.OutputRoot, "ControlMolecular", DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var batchId = Guid.NewGuid();
        var entries = new List<BatchReportEntry>();
        for (int i=0;i<projects.Length;i++)
        {
            // Each gradient inverts independently before any molecular export exists.
            ct.ThrowIfCancellationRequested(); var p = projects[i];
            progress?.Report($"Control: full inversion and molecular moments · {i+1}/{projects.Length} · {p.Sample.ExperimentExpression}");
            // Output goes to R1, R2, … in preparation order inside the batch folder.
            var run = new RunRecord { RunId = Guid.NewGuid(), BatchId = batchId, ProjectName = p.Name, SampleName = p.SampleName, StartedUtc = DateTimeOffset.UtcNow, Status = "En ejecución", OutputDirectory = Path.Combine(folder, "R" + (i+1)) };
            var bundle = await new AnalysisRunner().RunAsync(p, run, progress, ct);
            // One ineligible row aborts the whole batch; run folders already written stay on disk,
            // and no reports or exports are produced.
            if (bundle.Summary.Rows.Any(r => !ScientificResultPolicy.Eligible(r)))
                throw new InvalidOperationException("Control inversion has results requiring scientific review; no final table activated. Files retained: " + run.OutputDirectory);
            entries.Add(new BatchReportEntry(p, run, bundle));
        }
        // Checked after every inversion and before any report, so evidence that changed during
        // long runs blocks all output.
        Verify(projects[0].ControlMolecularOrigin!);
        var report = new DocxReportService("es");
        report.GenerateResinSummary(template.Name, entries, Path.Combine(folder, "Resumen_ResinAtOnce_resinas.docx"));
        report.GenerateBatch(template.Name, entries, Path.Combine(folder, "Informe_ResinAtOnce_lote.docx"));
        await BatchExport.WriteAsync(folder, entries);
        // Written last, so this file exists only if the reports and exports were written first.
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder, "control_molecular_completed.json"), new
        {
            Method = "Re-inversion of measured independent control; not a flow correction kernel",
            Origin = projects[0].ControlMolecularOrigin,
            Runs = entries.Select(e => e.Run.RunId),
            Complete = true
        });
        return new ControlMolecularBatch(folder, entries);
    }
}
