/*
 * Compares NMR assignment hypotheses with the detected 1D peaks and observed 2D cross-peaks of one
 * preparation, and returns one evidence card for each hypothesis whose nucleus and solvent match
 * the input. Evaluate first validates the whole input. For each hypothesis it then splits the
 * required shifts into compatible and missing, flags incompatible shifts that are present, and
 * checks each expected correlation against the observed ones. Cards are sorted by
 * compatible-signal count, then by Id. The report carries the input's ContextHash and a hash of
 * the input from ScientificReliability.Hash.
 */
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PelbeTor.Core;

public sealed record AssignmentEvidenceInput(
    string PreparationId, string Nucleus, string Solvent,
    double[] DetectedPpm, ObservedCorrelation[] Correlations,
    AssignmentHypothesis[] Hypotheses, string ContextHash)
{
    /// <summary>
    /// Left out of JSON when null; when set, Evaluate accepts only exactly 64 hexadecimal
    /// characters.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OriginalInputHash { get; init; }
}
public sealed record AssignmentEvidenceCard(
    string Id, string Name, double[] CompatibleSignals, double[] MissingSignals,
    double[] ContradictorySignals, string[] CompatibleCorrelations,
    string[] UncheckedCorrelations, string Source, string Status, string NextStep);
public sealed record AssignmentEvidenceReport(
    string ContextHash, string EvidenceHash, AssignmentEvidenceCard[] Cards, string Notice);

public static class AssignmentEvidence
{
    public static AssignmentEvidenceReport Evaluate(AssignmentEvidenceInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // \A and \z anchor the whole string, so a trailing newline is rejected, which $ would
        // allow.
        if (input.OriginalInputHash is not null &&
            !Regex.IsMatch(input.OriginalInputHash, "\\A[0-9A-Fa-f]{64}\\z"))
            throw new ArgumentException("Invalid original input fingerprint.");
        // Size caps, blank identifiers, non-finite shifts and foreign or unsourced correlations
        // all reject the whole input, so no partial report is produced; every observed correlation
        // must carry this input's PreparationId.
        if (input.DetectedPpm is null || input.Correlations is null || input.Hypotheses is null ||
            input.DetectedPpm.Length > 100_000 || input.Correlations.Length > 10_000 ||
            input.Hypotheses.Length > 1_000 ||
            (new[] { input.PreparationId, input.Nucleus, input.Solvent, input.ContextHash })
                .Any(string.IsNullOrWhiteSpace) ||
            input.DetectedPpm.Any(v => !double.IsFinite(v)) ||
            input.Correlations.Any(p => p is null || p.PreparationId != input.PreparationId ||
                                        string.IsNullOrWhiteSpace(p.SourceHash) ||
                                        !double.IsFinite(p.X) || !double.IsFinite(p.Y) ||
                                        p.Experiment is not ("COSY" or "HSQC" or "HMBC")))
            throw new ArgumentException(
                "La evidencia 1D/2D debe proceder de la misma preparación y contexto; fuentes y ejes finitos obligatorios.");
        // Ids are compared ordinally, so "a" and "A" count as distinct; a single null Id passes
        // here but fails the blank check inside the loop.
        if (input.Hypotheses.Any(h => h is null) ||
            input.Hypotheses.Select(h => h.Id).Distinct(StringComparer.Ordinal).Count() != input.Hypotheses.Length)
            throw new ArgumentException("Hypothesis identifiers must be present and unique; duplicated identifiers cannot share evidence.");
        List<AssignmentEvidenceCard> cards = [];
        foreach (var h in input.Hypotheses)
        {
            // Runs before the nucleus and solvent filter, so even a hypothesis that would be
            // skipped must be valid; one bad hypothesis throws and discards cards already built.
            // Distinct on doubles uses exact equality.
            if (h.RequiredPpm is null || h.IncompatiblePpm is null || h.Correlations is null ||
                h.RequiredPpm.Length > 1_000 || h.IncompatiblePpm.Length > 1_000 || h.Correlations.Length > 1_000 ||
                (new[] { h.Id, h.Name, h.Source, h.Nucleus, h.Solvent })
                    .Any(string.IsNullOrWhiteSpace) ||
                !double.IsFinite(h.Tolerance) || h.Tolerance <= 0 || h.RequiredPpm.Length == 0 ||
                h.RequiredPpm.Distinct().Count() != h.RequiredPpm.Length ||
                h.IncompatiblePpm.Distinct().Count() != h.IncompatiblePpm.Length ||
                h.RequiredPpm.Concat(h.IncompatiblePpm).Any(v => !double.IsFinite(v)) ||
                h.Correlations.Any(c => c is null || !double.IsFinite(c.X) || !double.IsFinite(c.Y) ||
                    !double.IsFinite(c.XTolerance) || !double.IsFinite(c.YTolerance) ||
                    c.XTolerance <= 0 || c.YTolerance <= 0 ||
                    string.IsNullOrWhiteSpace(c.Source) ||
                    c.Experiment is not ("COSY" or "HSQC" or "HMBC")))
                throw new ArgumentException(
                    "Hipótesis sin fuente o ventanas documentadas válidas.");
            // Nucleus must match exactly, while solvents are compared through SolventKey; a
            // skipped hypothesis produces no card at all.
            if (h.Nucleus != input.Nucleus || StructuralRegions.SolventKey(h.Solvent) != StructuralRegions.SolventKey(input.Solvent))
                continue;
            // Tolerance is inclusive: required 2.5 with tolerance 0.25 and a detected 2.75 gives
            // 0.25 ≤ 0.25, so it counts as compatible; missing is the exact complement, so each
            // required shift lands in one list.
            double[] compatible = [.. h.RequiredPpm.Where(p => input.DetectedPpm.Any(v => Math.Abs(v - p) <= h.Tolerance))];
            double[] missing = [.. h.RequiredPpm.Where(p => !input.DetectedPpm.Any(v => Math.Abs(v - p) <= h.Tolerance))];
            double[] conflictive = [.. h.IncompatiblePpm.Where(p => input.DetectedPpm.Any(v => Math.Abs(v - p) <= h.Tolerance))];
            List<string> checkedCorrelations = [], uncheckedCorrelations = [];
            foreach (var expected in h.Correlations)
            {
                // Windows come from the expected correlation; for COSY an expected (3.5, 1.25)
                // also matches an observed (1.25, 3.5), but for HSQC or HMBC it does not.
                bool present = input.Correlations.Any(actual =>
                    actual.Experiment == expected.Experiment &&
                    ((Math.Abs(actual.X - expected.X) <= expected.XTolerance &&
                      Math.Abs(actual.Y - expected.Y) <= expected.YTolerance) ||
                     // COSY is symmetric in the experiment; HSQC/HMBC remain
                     // ordered dimensions and are compared without assuming symmetry.
                     ((expected.Experiment == "COSY") &&
                      Math.Abs(actual.Y - expected.X) <= expected.XTolerance &&
                      Math.Abs(actual.X - expected.Y) <= expected.YTolerance)));
                // The same text goes into either list; G6 rounds coordinates, so nearby
                // correlations can print identically.
                string text = $"{expected.Experiment}: {expected.X:G6} ↔ {expected.Y:G6} ppm · {expected.Source}";
                if (present) checkedCorrelations.Add(text);
                else uncheckedCorrelations.Add(text);
            }
            // Any conflicting shift outranks compatibility in the status; missing shifts and
            // unchecked correlations do not affect the status.
            cards.Add(new(h.Id, h.Name, compatible, missing, conflictive,
                checkedCorrelations.ToArray(), uncheckedCorrelations.ToArray(), h.Source,
                conflictive.Length > 0 ? "Evidencia conflictiva / posible mezcla"
                : compatible.Length == 0 ? "Sin apoyo en esta selección" : "Hipótesis compatible, no identificada",
                "Comprobar señales acompañantes, integrales, resolución y conectividad. Ausencia de un cruce no refuta identidad sin conocer sensibilidad y secuencia. No se asignan probabilidades químicas a coincidencias ppm."));
        }
        // Ties in compatible count are ordered by Id ordinally, so the card order is deterministic
        // for a given input.
        return new(input.ContextHash, ScientificReliability.Hash(input),
            cards.OrderByDescending(c => c.CompatibleSignals.Length)
                .ThenBy(c => c.Id, StringComparer.Ordinal).ToArray(),
            "Ralvino · evidencia revisable. Reutilizar este mismo informe y ContextHash en todos los paneles; nunca mezclar una consulta histórica con un pico nuevo. Los catálogos son hipótesis y no ejecutan instrucciones. Sin confirmación automática de especie.");
    }
}
