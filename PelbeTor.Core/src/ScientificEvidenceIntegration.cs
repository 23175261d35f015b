/*
 * Finds the newest accepted 2D assignment-evidence study for an acquisition context, re-evaluates
 * it to confirm its stored hash, filters its cards by a chosen ppm, and renders cards as English
 * or Spanish text. Select relies on LatestStudy, which returns freshly recomputed cards rather
 * than the stored ones.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace PelbeTor.Core;

public sealed record AssignmentEvidenceStudy(AssignmentEvidenceInput Input, AssignmentEvidenceReport Report);

public static class ScientificEvidenceIntegration
{
    public static AssignmentEvidenceCard[] Select(IEnumerable<ScientificReviewRecord> reviews, string contextHash, double? ppm)
    {
        // A null ppm skips filtering. NaN or infinity is rejected up front because no tolerance
        // comparison could ever match it.
        if (ppm is { } value && !double.IsFinite(value)) throw new ArgumentException("The selected ppm must be finite.");
        var study = LatestStudy(reviews, contextHash);
        if (study == null) return [];
        // Example: a selected ppm of 3.42 keeps a hypothesis requiring 3.40 with tolerance 0.05,
        // since |3.40 − 3.42| = 0.02 ≤ 0.05.
        var ids = study.Input.Hypotheses.Where(h => ppm == null || h.RequiredPpm.Any(p => Math.Abs(p - ppm.Value) <= h.Tolerance))
            .Select(h => h.Id).ToHashSet(StringComparer.Ordinal);
        // Cards keep report order, and cards whose Id matches no kept hypothesis are dropped.
        return study.Report.Cards.Where(c => ids.Contains(c.Id)).ToArray();
    }
    public static AssignmentEvidenceStudy? LatestStudy(IEnumerable<ScientificReviewRecord> reviews, string contextHash)
    {
        // Records are tried newest first, and the first one that passes every check wins.
        foreach (var record in reviews.Where(r => r.IsAccepted && r.Kind == "evidence-2d" && r.AcquisitionFingerprint == contextHash).OrderByDescending(r => r.CreatedUtc))
        {
            // Records without an "input" property are skipped rather than treated as errors.
            record.Validate(); if (!record.Result.TryGetProperty("input", out _)) continue;
            var study = JsonSerializer.Deserialize<AssignmentEvidenceStudy>(record.Result, JsonDefaults.Options) ?? throw new InvalidDataException("Empty assignment evidence.");
            if (study.Input.ContextHash != contextHash || study.Report.ContextHash != contextHash) continue;
            var recomputed = AssignmentEvidence.Evaluate(study.Input);
            // A hash mismatch throws instead of falling back to an older record.
            if (recomputed.EvidenceHash != study.Report.EvidenceHash) throw new InvalidDataException("Assignment evidence integrity mismatch.");
            return new(study.Input, recomputed);
        }
        return null;
    }
    public static string Describe(IEnumerable<AssignmentEvidenceCard> cards, string language)
    {
        if (language is not ("en" or "es")) throw new ArgumentException("Unsupported language.");
        // The culture sets number formatting, so the same value prints 3.42 in English and 3,42 in
        // Spanish.
        bool es = language == "es"; var culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        return string.Join("\n\n", cards.Select(c =>
        {
            string Values(IEnumerable<double> values) => string.Join("; ", values.Select(p => p.ToString("G6", culture)));
            // The first unchecked correlation is suggested as the next check, or generic advice is
            // used when there is none.
            return $"{c.Name} · {UiText.TranslateDisplay(c.Status, language)}\n{(es ? "Señales compatibles: " : "Compatible signals: ")}{Values(c.CompatibleSignals)}\n{(es ? "Pendientes/no detectadas: " : "Pending/not detected: ")}{Values(c.MissingSignals)}\n{(es ? "Conflictivas: " : "Conflicting: ")}{Values(c.ContradictorySignals)}\n{(es ? "Cruces compatibles: " : "Compatible cross-peaks: ")}{string.Join("; ", c.CompatibleCorrelations)}\n{(es ? "Siguiente comprobación: " : "Next check: ")}{c.UncheckedCorrelations.FirstOrDefault() ?? (es ? "Integrales, multiplicidad y otras hipótesis de mezcla." : "Integrals, multiplicity and alternative mixture hypotheses.")}\n{(es ? "Fuente: " : "Source: ")}{c.Source}\n{(es ? "La ausencia de un cruce no refuta identidad sin revisar sensibilidad y secuencia. Hipótesis, no identificación." : "An absent cross-peak does not refute identity without sensitivity and sequence review. Hypothesis, not identification.")}";
        }));
    }
}
