/*
 * Ties a saved captured average and the batch report entries to the same sample and the same
 * acquired data. A sample key hashes the normalised data root, sample name, process number,
 * protocol, solute and solvent masses and control folder. Lookups try the key for the current
 * protocol first, then one built with the "shared-signed-maxabs-v3" train implementation.
 * Verification picks the report entries whose current or previous key equals the figure's stored
 * key, checks their label, status and run ids, and matches their acquired ramps and input hashes
 * one-to-one against the average's source snapshots.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>Binds the one replayed JEOL file per sample to the blind average used by the report.</summary>
public static class CapturedAverageReportBinding
{
    public static string ResinSampleKey(AnalysisProject project)
        => ResinSampleKey(project, MolecularCalibration.ProtocolKey(project));

    /// <summary>
    /// Upper-casing and trimming the full data root make paths that differ only in letter case or a
    /// trailing separator give the same key; a project with no control origin contributes a null
    /// control folder.
    /// </summary>
    private static string ResinSampleKey(AnalysisProject project, string protocol)
    {
        var sample = project.Sample;
        return ZentetixReportFigures.Hash(new
        {
            DataRoot = Path.GetFullPath(sample.DataRoot).TrimEnd('\\', '/').ToUpperInvariant(),
            project.SampleName,
            sample.ProcessNumber,
            Protocol = protocol,
            sample.SoluteMassMg,
            sample.SolventMassMg,
            project.ControlMolecularOrigin?.ControlFolder
        });
    }

    /// <summary>
    /// Same fields as the current key, so a capture stored before the protocol key changed still
    /// resolves.
    /// </summary>
    private static string PreviousResinSampleKey(AnalysisProject project)
        => ResinSampleKey(project, MolecularCalibration.ProtocolKeyForTrainImplementation(project, "shared-signed-maxabs-v3"));

    /// <summary>
    /// The current key wins; a blank stored path counts as missing, and null comes back when
    /// neither key has a path.
    /// </summary>
    public static string? SelectedResinCapturePath(AnalysisProject project)
    {
        if (project.CapturedAverageReports.TryGetValue(ResinSampleKey(project), out string? current)
            && !string.IsNullOrWhiteSpace(current)) return current;
        return project.CapturedAverageReports.TryGetValue(PreviousResinSampleKey(project), out string? previous)
            && !string.IsNullOrWhiteSpace(previous) ? previous : null;
    }

    public static BatchReportEntry[] VerifyAndSelectResinCapture(
        ReportMapFigure figure, IReadOnlyList<BatchReportEntry> entries,
        CancellationToken ct = default)
    {
        // An unsealed figure is rejected before the average is read.
        if (figure.Metadata.CapturedAverageSha256 is null)
            throw new InvalidDataException("A sealed captured average is required.");
        Average2D average = ReportMapCapturedAverage.VerifyAndReadAverage(figure, ct);
        string storedKey = figure.Metadata.SampleKey;
        BatchReportEntry[] selected = entries.Where(e =>
            ResinSampleKey(e.Project) == storedKey || PreviousResinSampleKey(e.Project) == storedKey).ToArray();
        // Every selected entry must carry the figure's label, share one current key, be completed
        // with results, and have a distinct run id.
        if (selected.Length == 0 || selected.Any(e => e.Project.SampleName != figure.Metadata.SampleLabel)
            || selected.Select(e => ResinSampleKey(e.Project)).Distinct(StringComparer.Ordinal).Count() != 1
            || selected.Any(e => e.Results is null || e.Run.Status != "Completado")
            || selected.Select(e => e.Run.RunId).Distinct().Count() != selected.Length)
            throw new InvalidDataException("The captured report figure belongs to another sample, preparation or ambiguous protocol.");
        // Ramp and input-hash checks run before the revision check below, which relies on their
        // one-to-one match.
        VerifyResin(average, selected);
        // True only when some entry matched through the previous key, that is, after the protocol
        // changed.
        if (selected.Any(e => ResinSampleKey(e.Project) != storedKey))
        {
            // A constrained recalculation intentionally creates a new output revision. Use the
            // exact ramp material that produced this already-reviewed capture, not a later one.
            if (!average.SourceSnapshots.Select(s => s.Id).ToHashSet(StringComparer.Ordinal)
                .SetEquals(selected.Select(e => e.Run.RunId.ToString("N"))))
                throw new InvalidDataException("The archived capture and report refer to different calculated-ramp revisions.");
            foreach (BatchReportEntry entry in selected)
            {
                ct.ThrowIfCancellationRequested();
                // Single cannot fail here because VerifyResin has already matched each entry to
                // exactly one snapshot.
                DosyMapResult map = average.SourceSnapshots.Single(s => Acquisitions(s.Map.Project.Sample) == Acquisitions(entry.Project.Sample)).Map;
                ZentetixReportFigures.ValidateBinding(entry, map);
            }
        }
        return selected;
    }

    /// <summary>
    /// Identity of the acquired ramp: normalised data root, process number and the comma-joined
    /// parsed experiments, separated by "|".
    /// </summary>
    public static string Acquisitions(SampleConfiguration sample)
        => Path.GetFullPath(sample.DataRoot).TrimEnd('\\', '/').ToUpperInvariant()
        + "|" + sample.ProcessNumber + "|" + string.Join(',', ExperimentExpression.Parse(sample.ExperimentExpression));

    /// <summary>
    /// Throws InvalidDataException on any mismatch; returns nothing on success.
    /// </summary>
    public static void VerifyResin(Average2D average, IReadOnlyList<BatchReportEntry> entries)
    {
        string[] report = entries.Select(e => Acquisitions(e.Project.Sample)).ToArray();
        string[] captured = average.SourceSnapshots.Select(s => Acquisitions(s.Map.Project.Sample)).ToArray();
        // Equal lengths, distinct report values and equal sets together mean the two lists pair
        // one-to-one, so duplicates on either side are rejected.
        if (report.Length != captured.Length || report.Distinct(StringComparer.Ordinal).Count() != report.Length
            || !report.ToHashSet(StringComparer.Ordinal).SetEquals(captured))
            throw new InvalidDataException("The captured average and report contain different acquired ramps / El promedio capturado y el informe contienen rampas adquiridas distintas.");
        foreach (BatchReportEntry entry in entries)
        {
            DosyMapResult map = average.SourceSnapshots.Single(s => Acquisitions(s.Map.Project.Sample) == Acquisitions(entry.Project.Sample)).Map;
            // A recalculated archive may store another run GUID. Compare the acquired data hash,
            // never the output revision identifier.
            if (!ScientificReviewProvenance.TryRunContentHash(entry.Run, out string reportIdentity))
                throw new InvalidDataException("The report ramp's acquired-input manifest cannot be verified.");
            string mapIdentity;
            // A map carrying an automatic report calibration is compared by its original content
            // hash instead of recomputing one from its folder.
            if (map.AutomaticReportCalibration is { } calibration)
                mapIdentity = calibration.OriginalContentHash;
            // Validate the displayed ramp's private snapshot rather than reading whatever
            // report directory is current, which a later recalculation may have replaced.
            else if (!ScientificReviewProvenance.TryRunContentHash(new RunRecord
                {
                    OutputDirectory = map.Folder,
                    InputManifestSha256 = map.InputManifestSha256
                }, out mapIdentity))
                throw new InvalidDataException("The captured map's acquired-input manifest cannot be verified.");
            // Hashes are compared without regard to case, so upper- and lower-case hex of the same
            // digest match.
            if (!string.Equals(reportIdentity, mapIdentity, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The captured average and report use different acquired-input revisions / El promedio capturado y el informe usan revisiones diferentes de las entradas adquiridas.");
        }
    }
}
