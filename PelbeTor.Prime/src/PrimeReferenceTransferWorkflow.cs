/*
 * Walks the user through applying an archived TTMS reference factor to the current ramp or to
 * entries of a saved batch. Sources come from the caller or from a file dialog. Each target's
 * acquisition context and thermal factor are computed off the UI thread and turned into choice
 * rows for ReferenceFactorTransferWindow. Each confirmed draft target then becomes a decision,
 * which yields either prepared calibration settings or a forked batch document. Any dismissed
 * dialog makes the public methods return null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using Microsoft.Win32;

namespace PelbeTor.Prime.App;

internal static class PrimeReferenceTransferWorkflow
{
    /// <summary>
    /// Spanish is chosen only when UiText.Language is exactly "es"; every other value gets English.
    /// </summary>
    private static string L(string es, string en) => UiText.Language == "es" ? es : en;

    /// <summary>
    /// Returns null unless the dialog is confirmed, and callers treat that null as the user
    /// cancelling.
    /// </summary>
    private static string[] SelectArchives(Window owner)
    {
        var dialog = new OpenFileDialog { Multiselect = true, Filter = "Prime scientific session|*.prime.json;session.prime.json;*.json", Title = L("Elegir revisión TTMS local aceptada y archivada · no un factor transferido", "Choose an accepted archived local TTMS revision · not a transferred factor") };
        return Dialogs.Show(dialog, owner) == true ? dialog.FileNames : null;
    }

    static async Task<ReferenceFactorTransferSource[]> ReadSourcesAsync(Window owner, CancellationToken ct)
    {
        var paths = SelectArchives(owner);
        if (paths is null)
            return null;
        // One archive path can yield several sources, so SelectMany flattens them all into one
        // array. The read runs on the thread pool with the current Windows user name and the
        // token.
        return await Task.Run(() => paths.SelectMany(path => PrimeReferenceFactorTransfers.ReadArchivedSources(path, Environment.UserName, ct)).ToArray(), ct);
    }

    /// <summary>
    /// Computes the fT multiplier for a ramp, or throws InvalidDataException when it cannot be
    /// trusted. It returns 1 when temperature correction is off, and otherwise the
    /// target/acquisition temperature ratio, optionally scaled by viscosity.
    /// </summary>
    internal static double PreviewThermalFactor(PrimeStudy study, CalibrationSettings original)
    {
        var settings = SolventViscosity.Resolve(study, original);
        // These checks run before the CorrectTemperature test, so even uncorrected ramps need a
        // valid target and at most 1 K spread across rows. An empty Rows makes Max throw
        // InvalidOperationException instead.
        if (!double.IsFinite(settings.TargetTemperatureK) || settings.TargetTemperatureK <= 0 || study.Rows.Max(r => r.TemperatureK) - study.Rows.Min(r => r.TemperatureK) > 1)
            throw new InvalidDataException(L("Revise la temperatura objetivo y la variación térmica de esta rampa.", "Review target temperature and within-ramp temperature variation."));
        if (!settings.CorrectTemperature)
            return 1;
        // Example: target 298.15 K over a study at 303.15 K gives 0.98351.
        var factor = settings.TargetTemperatureK / study.TemperatureK;
        if (settings.TemperatureLaw == "stokes-einstein-viscosity")
        {
            // Adding the two viscosities lets one IsFinite call reject NaN or infinity in either
            // value. The evidence text must keep at least 10 characters after trimming.
            if (!settings.ViscosityReviewed || settings.ViscosityEvidence.Trim().Length < 10 || !double.IsFinite(settings.ViscosityAtAcquisitionPas + settings.ViscosityAtTargetPas) || settings.ViscosityAtAcquisitionPas <= 0 || settings.ViscosityAtTargetPas <= 0)
                throw new InvalidDataException(L("La ley térmica física necesita viscosidades propias revisadas y positivas; no se presupone un disolvente.", "The physical thermal law requires reviewed positive target-local viscosities; no solvent is presumed."));
            // Example: 0.98351 × (0.8 mPa·s / 0.9 mPa·s) ≈ 0.87423.
            factor *= settings.ViscosityAtAcquisitionPas / settings.ViscosityAtTargetPas;
        }
        else if (settings.TemperatureLaw != "empirical-T-ratio")
        {
            throw new InvalidDataException(L("Ley térmica desconocida; no se adivina fT.", "Unknown thermal law; fT is not guessed."));
        }
        if (!double.IsFinite(factor) || factor <= 0)
            throw new InvalidDataException("The target's thermal factor is nonfinite or nonpositive.");
        return factor;
    }

    /// <summary>
    /// Builds one source row holding one target choice per target. A target without a Context is
    /// shown as unverified and skips the compatibility check. Its blockers are its own, followed by
    /// those from CheckTarget.
    /// </summary>
    static ReferenceFactorTransferSourceChoice Choice(ReferenceFactorTransferSource source, IReadOnlyList<(ReferenceFactorTransferContext Context, string Title, string[] Blockers, double? ThermalFactor)> targets, bool batch)
    {
        var choices = targets.Select(target =>
        {
            var compatibility = target.Context is null ? null : ReferenceFactorTransfer.CheckTarget(source, target.Context);
            var blockers = target.Blockers.Concat(compatibility?.Blockers ?? Array.Empty<string>()).ToArray();
            // When fT is known, the combined factor is shown, e.g. fTTMS 1.02 × fT 0.98 = 0.9996.
            // Otherwise the row says fT is still pending.
            var detail = target.Context is null
                ? L("No se ha podido verificar la adquisición original.", "The original acquisition could not be verified.")
                : $"T={target.Context.MeanTemperatureK:G8} K · " + (target.ThermalFactor is double th ? $"fT={th:G9} · fTTMS×fT={source.ReferenceFactor * th:G9}\n" : L("fT pendiente de verificar con la receta propia\n", "fT pending verification against the target's own recipe\n")) + string.Join("; ", compatibility?.Differences ?? Array.Empty<string>());
            // Batch rows add a note that only the new pending revision switches to transfer mode.
            if (batch)
                detail += "\n" + L("Sólo la NUEVA revisión pendiente utilizará transferencia en vez del modo local. El resultado y las definiciones anteriores se conservan en el lote de origen.", "Only the NEW pending revision will use transfer instead of local-reference mode. The preceding result and definitions remain in the source batch.");
            return new ReferenceFactorTransferTargetChoice(target.Context, target.Title, detail, blockers) { ThermalFactor = target.ThermalFactor };
        }).ToArray();
        // The ± value is labelled as source precision only, not as uncertainty of the transfer.
        var sourceDetail = $"{source.Context.SampleIdentity} · {source.Context.ExperimentExpression} · fTTMS={source.ReferenceFactor:G9}; " +
            $"D={source.Evidence.MeasuredD:G9} ×10⁻⁹ m²/s; R²={source.Evidence.R2:G9}; n={ReferenceFactorTransfer.SelectedRows(source.Evidence)}/{source.Evidence.Experiments.Length}; T={source.Context.MeanTemperatureK:G8} K\n" +
            L("Precisión condicional fuente (NO incertidumbre de transferencia): ±", "Conditional source precision (NOT transfer uncertainty): ±") +
            $"{source.ReferenceCI95:G6}\n" +
            L("Identificador de revisión: ", "Revision identity: ") +
            $"{source.SourceRevisionId} · {source.SourceRevisionKind}\n{source.SourceArtifact.Path}\nSHA-256 {source.SourceArtifact.Sha256}\n" + source.IdentityEvidence;
        // The title rounds fRef to 7 significant digits, while the detail text shows 9.
        return new(source, $"TTMS · {source.Context.ExperimentExpression} · fRef={source.ReferenceFactor:G7}", sourceDetail, choices);
    }

    /// <summary>
    /// Handles the single current ramp and returns settings from PrepareTarget, or null if the user
    /// cancels.
    /// </summary>
    internal static async Task<CalibrationSettings> PrepareCurrentAsync(Window owner, PrimeStudy study, CalibrationSettings original, CancellationToken ct, ReferenceFactorTransferSource[] suggestedSources = null)
    {
        // Local-reference mode must be turned off by the user first; this method never changes it.
        if (original.UseInternalReferences)
            throw new InvalidOperationException(L("Desmarque expresamente «Aplicar los patrones confirmados» antes de elegir una transferencia; no se cambia el modo local automáticamente.", "Explicitly uncheck local confirmed references before choosing transfer; local mode is not changed automatically."));
        var sources = suggestedSources ?? await ReadSourcesAsync(owner, ct);
        if (sources is null) return null;
        // Context capture and thermal preview run before the window opens. A failure here
        // propagates to the caller, unlike the batch path, where failures become blockers.
        var target = await Task.Run(() => PrimeReferenceFactorTransfers.CaptureContext(study, ct), ct);
        var thermal = await Task.Run(() => PreviewThermalFactor(study, original), ct);
        var choices = sources.Select(source =>
        {
            var choice = Choice(source, new[] { (target, PrimeRampMeanReport.RampDisplayLabel(study, UiText.Language), Array.Empty<string>(), (double?)thermal) }, false);
            // ExistingTransfer flags the row when the original settings already carry a transfer.
            return choice with { Targets = choice.Targets.Select(row => row with { ExistingTransfer = original.ReferenceFactorTransfer is not null }).ToArray() };
        }).ToArray();
        var window = new ReferenceFactorTransferWindow(owner, choices);
        if (window.ShowDialog() != true || window.Draft is not { } draft)
            return null;
        // The draft must contain exactly one target whose context hash matches the context
        // captured above.
        if (draft.Targets.Length != 1 || draft.Targets[0].ContextSha256 != target.ContextSha256)
            throw new InvalidDataException("Only this explicitly selected current ramp may be prepared here.");
        var decision = await Task.Run(() => ReferenceFactorTransfer.Confirm(draft.Source, target, draft.Reason, Environment.UserName, draft.Acknowledged, ct), ct);
        return PrimeReferenceFactorTransfers.PrepareTarget(original, decision);
    }

    /// <summary>
    /// Builds per-entry targets for a saved batch, confirms the chosen ones and forks a new batch
    /// from the file at parentPath.
    /// </summary>
    internal static async Task<PrimeBatchDocument> PrepareBatchAsync(Window owner, PrimeBatchDocument original, string parentPath, CancellationToken ct, ReferenceFactorTransferSource[] suggestedSources = null)
    {
        // The parent must exist on disk because Fork receives parentPath, and the earlier batch is
        // kept.
        if (string.IsNullOrWhiteSpace(parentPath) || !File.Exists(parentPath))
            throw new InvalidOperationException(L("Guarde primero el lote actual. La transferencia creará una revisión nueva y requerirá Guardar como; no sustituirá el lote anterior.", "Save the current batch first. Transfer creates a new revision requiring Save As and never replaces the preceding batch."));
        var sources = suggestedSources ?? await ReadSourcesAsync(owner, ct);
        if (sources is null) return null;
        var targets = new List<(ReferenceFactorTransferContext Context, string Title, string[] Blockers, double? ThermalFactor)>();
        foreach (var entry in original.Entries)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // A loaded session's study is reused; otherwise the entry is imported again from
                // its Bruker data.
                var study = entry.Session?.Study ?? await Task.Run(() => PrimeImport.Bruker(entry.Root, entry.Experiments, entry.ProcessNumber, entry.BinPoints, null, ct), ct);
                var context = await Task.Run(() => PrimeReferenceFactorTransfers.CaptureContext(study, ct), ct);
                var thermal = await Task.Run(() => PreviewThermalFactor(study, entry.Options.Calibration), ct);
                targets.Add((context, entry.Sample + " · " + entry.Experiments, Array.Empty<string>(), thermal));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any other failure becomes a row with no context and the exception message as its
                // blocker, so one bad entry does not stop the others from being listed.
                targets.Add((null, entry.Sample + " · " + entry.Experiments, new[] { ex.Message }, null));
            }
        }
        var choices = sources.Select(source =>
        {
            var choice = Choice(source, targets, true);
            // A row counts as already transferred when some entry with a transfer matches its
            // process number, its experiment sequence and its root, compared as a full path with
            // trailing slashes trimmed, ignoring case.
            return choice with { Targets = choice.Targets.Select(row => row with { ExistingTransfer = row.Context is not null && original.Entries.Any(entry => entry.Options.Calibration.ReferenceFactorTransfer is not null && entry.ProcessNumber == row.Context.ProcessNumber && Path.GetFullPath(entry.Root).TrimEnd('\\', '/').Equals(row.Context.DataRoot, StringComparison.OrdinalIgnoreCase) && PrimeBatchDocuments.ParseExperiments(entry.Experiments).SequenceEqual(row.Context.ExperimentNumbers)) }).ToArray() };
        }).ToArray();
        var window = new ReferenceFactorTransferWindow(owner, choices);
        if (window.ShowDialog() != true || window.Draft is not { } draft)
            return null;
        // Keyed by entry Id; two draft targets resolving to the same entry would make Add throw.
        var selected = new Dictionary<string, ReferenceFactorTransferDecision>();
        foreach (var target in draft.Targets)
        {
            // Uses the same matching as above; Single throws unless exactly one entry fits.
            var entry = original.Entries.Single(e => Path.GetFullPath(e.Root).TrimEnd('\\', '/').Equals(target.DataRoot, StringComparison.OrdinalIgnoreCase) && e.ProcessNumber == target.ProcessNumber && PrimeBatchDocuments.ParseExperiments(e.Experiments).SequenceEqual(target.ExperimentNumbers));
            selected.Add(entry.Id, await Task.Run(() => ReferenceFactorTransfer.Confirm(draft.Source, target, draft.Reason, Environment.UserName, draft.Acknowledged, ct), ct));
        }
        // Fork receives only the confirmed decisions, keyed by entry Id.
        return await Task.Run(() => PrimeReferenceTransferBatch.Fork(original, parentPath, selected, ct), ct);
    }
}
