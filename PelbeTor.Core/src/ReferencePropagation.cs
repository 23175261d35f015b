/*
 * Reuses a reviewed reference selection from a source dataset in a destination dataset, then
 * writes the result into a sample. Resolve first checks the source review. A source with a manual
 * mask is returned as is, but only for the same ramp. Otherwise the destination's candidates must
 * yield exactly one match near the source ppm. For "manual-evidence-v1" reviews, those candidates
 * are first rebuilt from peaks in the destination spectrum. The match is confirmed through
 * ReferenceReview.Confirm, review metadata is copied over and a propagation origin is recorded.
 * Apply then stores such a selection in a target sample, keeping one reference per label, a peak
 * free of other labels and a single primary.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PelbeTor.Core;

/// <summary>Machine-auditable origin retained when a user explicitly copies a purity reference.</summary>
public sealed record ReferencePropagationOrigin(string DataRoot, string Experiments,
    double Ppm, DateTimeOffset ConfirmedUtc, string Scope, double SearchRadiusPpm)
{
    /// <summary>
    /// Resolve replaces this default with "same-sample-confirmed-peak-limited-attenuation" when the
    /// chosen candidate matched without a clear decay.
    /// </summary>
    public string MatchingMethod { get; init; } = "ppm-and-attenuation";
}

/// <summary>Conservative, explicit reuse of one reviewed reference across datasets.</summary>
public static class ReferencePropagation
{
    /// <summary>Resolves one destination rank without changing configuration nor inferring hidden identity.</summary>
    public static ReferenceSelection Resolve(ReferenceScan destination, ReferenceSelection source,
                                             double radiusPpm, string scope, SampleConfiguration? sourceSample = null)
    {
        ReferenceReview review = source.Review ??
            throw new InvalidOperationException("A reviewed source reference is required.");
        // A review still flagged for review, or one with blank confirmation text, cannot be
        // propagated.
        if (review.RequiresReview || string.IsNullOrWhiteSpace(review.ConfirmedIdentityAndConditions))
            throw new InvalidOperationException("Confirm the source reference before propagating.");
        // When no source sample is given, validation runs against a configuration rebuilt from the
        // review's own root, experiments and process number.
        review.Validate(sourceSample ?? new SampleConfiguration
        {
            DataRoot = review.DataRoot, ExperimentExpression = review.Experiments, ProcessNumber = review.ProcessNumber,
        }, source, true);
        if (source.Extraction?.ManualSelection is not null)
        {
            // Paths are made absolute, stripped of trailing separators and compared
            // case-insensitively, with an empty root read as the current directory. So "C:\data\"
            // and "c:\Data" match. Process numbers must be equal, and the parsed experiment lists
            // must match element by element in order.
            bool sameRamp =
                Path.GetFullPath(destination.Sample.DataRoot.Length == 0 ? "." : destination.Sample.DataRoot).TrimEnd('\\', '/')
                    .Equals(Path.GetFullPath(review.DataRoot).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase) &&
                destination.Sample.ProcessNumber == review.ProcessNumber &&
                ExperimentExpression.Parse(destination.Sample.ExperimentExpression)
                    .SequenceEqual(ExperimentExpression.Parse(review.Experiments));
            if (!sameRamp)
                throw new InvalidOperationException(ReferenceText.Pick(
                    "La máscara manual pertenece sólo a su rampa original. Revise y confirme los puntos de esta rampa de destino; no se copia la máscara ni su factor.",
                    "The manual mask belongs only to its original ramp. Review and confirm this destination ramp's points; neither the mask nor its factor is copied."));
            // The source selection object itself is returned, not a copy, and no candidate search
            // runs.
            return source;
        }
        if (!double.IsFinite(radiusPpm) || radiusPpm <= 0.0)
            throw new InvalidOperationException("Invalid search radius.");
        // Propagation is limited to proton scans where both sides report the solvent "CDCl3".
        if (!destination.IsProton || destination.Solvent != review.Solvent || destination.Solvent != "CDCl3")
            throw new InvalidOperationException(ReferenceText.Pick(
                "Núcleo o disolvente incompatible; requiere revisión individual.",
                "Incompatible nucleus or solvent; individual review required."));
        if (review.AlgorithmVersion == "manual-evidence-v1")
        {
            // A single frame without a temperature makes the average NaN, which fails the
            // finiteness check below. An empty frame array makes Average throw.
            double temperature = destination.Frames.Average(f =>
                f.Acquisition.TemperatureK ?? double.NaN);
            // The tolerance is 1 K. A review at 298.15 K accepts a destination at 299.0 K but
            // rejects 299.3 K.
            if (review.ReviewedTemperatureK is not double reviewedK || !double.IsFinite(temperature) ||
                Math.Abs(temperature - reviewedK) > 1.0)
                throw new InvalidOperationException(
                    "Reference temperature conditions changed; review this destination individually.");
            // This synthetic definition carries the id "manual-reviewed", which the id filter
            // below matches for this review version.
            var definition = new InternalReferenceDefinition("manual-reviewed",
                source.Label, review.CatalogueIdentity, new[] { review.Solvent }, new[] { source.Ppm },
                radiusPpm, source.KnownRadiusAngstrom, review.RadiusEvidence,
                review.RadiusEvidence, review.ConfirmedIdentityAndConditions,
                review.ConfirmedIdentityAndConditions, review.Sources, true);
            // The candidate's SpectrumIndex is one-based (p.Index + 1). A candidate overlaps an
            // analyte when an enabled analyte peak lies within max(0.01, half width) ppm of it.
            ReferenceCandidate[] manualCandidates =
                InternalReferenceRecognition.FindPeaks(destination.Spectrum)
                    .Where(p => Math.Abs(destination.Spectrum.Ppm[p.Index] - source.Ppm) <= radiusPpm)
                    .Select(p => new ReferenceCandidate
                    {
                        Definition = definition,
                        SpectrumIndex = p.Index + 1,
                        Ppm = destination.Spectrum.Ppm[p.Index],
                        SignalToNoise = p.Snr,
                        WidthPpm = p.Width,
                        SolventMatches = true,
                        OverlapsAnalyte = destination.Sample.Peaks.Any(q => q.Enabled &&
                                Math.Abs(q.Ppm - destination.Spectrum.Ppm[p.Index]) <=
                                    Math.Max(0.01, p.Width / 2.0)),
                        Attenuation = InternalReferenceRecognition.Fit(destination.Frames,
                            destination.Spectrum.Ppm[p.Index]),
                    }).ToArray();
            // Every field is carried over except Candidates, which is replaced by the rebuilt
            // list.
            destination = new ReferenceScan
            {
                Sample = destination.Sample, Spectrum = destination.Spectrum, Frames = destination.Frames,
                Inputs = destination.Inputs, Solvent = destination.Solvent,
                DeclaredSolvent = destination.DeclaredSolvent, IsProton = destination.IsProton,
                Candidates = manualCandidates,
            };
        }
        // These are kept before the stricter filters so that the error message can list everything
        // found near the source ppm.
        ReferenceCandidate[] eligibleBeforeWindow =
            destination.Candidates.Where(c => c.Definition.Id ==
                    (review.AlgorithmVersion == "manual-evidence-v1"
                        ? "manual-reviewed" : review.CatalogueId) &&
                                              Math.Abs(c.Ppm - source.Ppm) <= radiusPpm).ToArray();
        // Unlike sameRamp, this check compares only the data root.
        bool sameSample = Path.GetFullPath(destination.Sample.DataRoot.Length == 0 ? "." :
            destination.Sample.DataRoot).TrimEnd('\\', '/').Equals(Path.GetFullPath(review.DataRoot)
            .TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        // This is a relaxed route for peaks without a clear decay. It needs the same data root, at
        // least 4 frames, and SNR of at least 50 on both the review and the candidate. Both widths
        // must lie in (0, 0.04] ppm, attenuation must be limited with at least one point, and the
        // offset must be within min(radius, 0.01) ppm.
        bool sameSamplePeakMatch(ReferenceCandidate c) => sameSample &&
            destination.Frames.Length >= 4 && review.SignalToNoise >= 50.0 && review.WidthPpm > 0.0 &&
            review.WidthPpm <= 0.04 && c.HasLimitedAttenuation && c.Attenuation.Points >= 1 &&
            c.SignalToNoise >= 50.0 && c.WidthPpm > 0.0 && c.WidthPpm <= 0.04 &&
            Math.Abs(c.Ppm - source.Ppm) <= Math.Min(radiusPpm, 0.01);
        // A candidate whose slope ratio to the analytes falls between 0.67 and 1.50 is excluded.
        ReferenceCandidate[] candidates = eligibleBeforeWindow.Where(c =>
            c.SolventMatches && !c.OverlapsAnalyte && c.WidthPpm <= 0.04 &&
            c.SlopeRatioToAnalytes is not (>= 0.67 and <= 1.50) &&
            (c.ClearDecay || sameSamplePeakMatch(c))).ToArray();
        // Zero matches and several matches are both refused; only a single match is confirmed
        // automatically.
        if (candidates.Length != 1)
            throw new InvalidOperationException($"{candidates.Length} " +
                ReferenceText.Pick($"candidatas válidas en ±{radiusPpm:0.###} ppm: abra el asistente en esta rampa.",
                    $"eligible candidates within ±{radiusPpm:0.###} ppm: open the assistant in this ramp.") +
                " " + string.Join("; ", eligibleBeforeWindow.Select(c => $"{c.PpmDisplay} ppm: {c.ReviewDisplay}; n={c.Attenuation.Points}; {c.Attenuation.Status}")));
        ReferenceCandidate selected = candidates[0];
        // If the source had extraction settings, they are re-centred on the selected peak's ppm.
        ReferenceSelection confirmed = ReferenceReview.Confirm(destination, selected,
            source.KnownRadiusAngstrom, "Scoped assignment authorized by user. Source confirmation: " +
            review.ConfirmedIdentityAndConditions, true,
            source.Extraction is null ? null : source.Extraction with { CenterPpm = selected.Ppm });
        // These assignments overwrite the label, primary flag and review metadata that Confirm
        // produced, so the result matches the source review.
        confirmed.Label = source.Label;
        confirmed.IsPrimary = source.IsPrimary;
        confirmed.Review.ConfirmationMethod = "scoped-propagation-checkbox";
        confirmed.Review.UserNote = review.UserNote;
        confirmed.Review.RequestedPrimary = source.IsPrimary;
        confirmed.Review.SuggestionVersion = review.SuggestionVersion;
        confirmed.Review.RadiusEvidence = review.RadiusEvidence;
        confirmed.Review.Sources = review.Sources;
        if (review.AlgorithmVersion == "manual-evidence-v1")
        {
            confirmed.Review.AlgorithmVersion = review.AlgorithmVersion;
            confirmed.Review.ReviewedTemperatureK = review.ReviewedTemperatureK;
        }
        // The origin records the source root, experiments, ppm, confirmation time, scope and
        // radius.
        confirmed.Review.PropagationOrigin = new ReferencePropagationOrigin(
            review.DataRoot, review.Experiments, source.Ppm, review.ConfirmedUtc, scope, radiusPpm)
        { MatchingMethod = selected.ClearDecay ? "ppm-and-attenuation" : "same-sample-confirmed-peak-limited-attenuation" };
        return confirmed;
    }

    /// <summary>Applies a confirmed selection to a dependent sample's own snapshot and locks it.</summary>
    public static void Apply(SampleConfiguration target, ReferenceSelection reference)
    {
        // Validation runs against the target sample before anything is changed.
        reference.Review.Validate(target, reference, true);
        // A peak index held by a different label (compared case-insensitively) is refused. The
        // same label may keep its index, since it is replaced below.
        if (target.References.Any(r => !r.Label.Equals(reference.Label, StringComparison.OrdinalIgnoreCase)
            && r.SpectrumIndex == reference.SpectrumIndex))
            throw new InvalidOperationException(ReferenceText.Pick(
                "El pico ya está asignado a otra referencia.", "Peak already assigned to another reference."));
        // The flag is saved first because the reference may already be in target.References, and
        // the loop would then clear it.
        bool wasPrimary = reference.IsPrimary;
        if (wasPrimary)
            foreach (ReferenceSelection existing in target.References)
                existing.IsPrimary = false;
        reference.IsPrimary = wasPrimary;
        // Any entry with the same label is removed before adding, so each label appears once.
        target.References.RemoveAll(r => r.Label.Equals(reference.Label, StringComparison.OrdinalIgnoreCase));
        target.References.Add(reference);
        // The matching keys are copied with ToArray so the dictionary is not changed while it is
        // being enumerated.
        foreach (string key in target.ReferenceAssignmentErrors.Keys.Where(k => k.Equals(
            reference.Label, StringComparison.OrdinalIgnoreCase)).ToArray())
            target.ReferenceAssignmentErrors.Remove(key);
    }
}
