/*
 * Builds a preview of support decisions. It clones the study, runs the static reference
 * preparation on the thread pool, and keeps the external diffusion signals whose reference
 * assignment is ambiguous. A support proposal is computed only when at least two remain. The
 * outcome is stored as a receipt keyed to the study's fingerprint and identity, and then the
 * automatic support display is refreshed.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using Microsoft.Win32;

namespace PelbeTor.Prime.App;

public partial class MainWindow
{
    private async Task PreviewCalculatedSupportDecisionsAsync(CancellationToken ct)
    {
        // All later work and the receipt's fingerprint use this clone rather than Study itself.
        PrimeStudy study = PrimeJson.Clone<PrimeStudy>(Study);
        var options = ReadOptions(requireXyz: false);
        // The token given to Task.Run only stops a task that has not started yet; it is not passed
        // into PrepareStatic.
        PrimeReferencePreflightItem prepared = await Task.Run(
            () => DeterministicPrimeReference.PrepareStatic(
                study,
                options),
            ct);
        // With no diffusion proposal this falls back to an empty array, which then gives a null
        // proposal below.
        SampleDiffusionLinearSignal[] candidates =
            prepared.DiffusionProposal?.Review.Signals
                .Where(signal =>
                    signal.Direction == "external" &&
                    signal.ReferenceAssignment ==
                        SampleDiffusionReferenceAssignment.Ambiguous)
                .ToArray()
            ?? Array.Empty<SampleDiffusionLinearSignal>();
        // With zero or one candidate no proposal is computed; for example, a single ambiguous
        // external signal leaves the receipt holding null.
        SampleDiffusionSupportProposal? proposal = candidates.Length < 2
            ? null
            : await Task.Run(
                () => SampleDiffusionEvidenceAdmission.SupportProposal(candidates),
                ct);
        supportPreviewReceipt = new SupportPreviewReceipt(
            study.Fingerprint,
            SupportStudyIdentity(study),
            proposal);
        RefreshAutomaticSupportDisplay();
    }
}
