/*
 * Turns per-standard correction factors into one factor and checks reference selections before
 * use. Combine either takes the single primary estimate or, in consensus mode, the geometric mean
 * of all estimates, and it rejects unreliable, out-of-interval or mutually disagreeing factors.
 * ValidateMatrix checks one sample's enabled references for unique labels, distinct spectrum
 * points, separate windows, positive radii, reviewed evidence and a matching solvent.
 * ValidateAcrossRamps runs ValidateMatrix on every sample and then requires the same enabled
 * labels, radii and, in primary mode, roles in each.
 */
namespace PelbeTor.Core;

public sealed record ReferenceEstimate(string Label, bool Primary, double Factor, double CI95, bool Reliable);
public sealed record ReferenceCombinationResult(double Factor, double CI95, string Mode,
    string Contributors, double MaximumDisagreement);

public static class ReferenceCombination
{
    public static ReferenceCombinationResult Combine(IEnumerable<ReferenceEstimate> input, string mode, string overrideReason = "")
    {
        if (mode is not ("primary" or "consensus")) throw new InvalidDataException("Unknown internal-standard combination mode.");
        var all = input.ToArray();
        // With no input, the result is factor 1 with mode "none", so nothing is corrected and no
        // error is raised.
        if (all.Length == 0) return new(1, 0, "none", "", 0);
        // Labels are trimmed and upper-cased before comparison, so " tms" and "TMS" count as
        // duplicates.
        if (all.Select(r => r.Label.Trim().ToUpperInvariant()).Distinct().Count() != all.Length)
            throw new InvalidDataException("Internal standards need unique labels.");
        var usable = mode == "consensus" ? all : all.Where(r => r.Primary).ToArray();
        // Primary mode needs exactly one estimate flagged Primary. Consensus uses every estimate,
        // so a single unreliable one makes the next check throw.
        if (usable.Length == 0 || mode == "primary" && usable.Length != 1)
            throw new InvalidDataException("Select one primary standard, or explicitly choose consensus.");
        if (usable.Any(r => !r.Reliable || !double.IsFinite(r.Factor) || r.Factor <= 0))
            throw new InvalidDataException("Unreliable internal standard: " + string.Join(", ", usable.Where(r => !r.Reliable || !double.IsFinite(r.Factor) || r.Factor <= 0).Select(r => r.Label)));
        // A factor outside [0.5, 2] passes only if the override reason has at least 12 characters
        // after trimming.
        if (usable.Any(r => r.Factor < .5 || r.Factor > 2) && overrideReason.Trim().Length < 12)
            throw new InvalidDataException("Internal-standard factor outside review interval [0.5,2]. Review identity, conditions and calibration.");
        // Worked example for consensus: factors 0.9 and 1.1 give exp((ln 0.9 + ln 1.1) / 2) =
        // sqrt(0.99), about 0.995.
        double factor = mode == "primary" ? usable[0].Factor : Math.Exp(usable.Average(r => Math.Log(r.Factor)));
        // Disagreement covers every reliable estimate, including non-primary ones in primary mode.
        // For example, primary 1.0 and another at 1.08 give 0.08.
        double maxDisagreement = all.Where(r => r.Reliable && double.IsFinite(r.Factor) && r.Factor > 0)
            .Select(r => Math.Abs(r.Factor / factor - 1)).DefaultIfEmpty(0).Max();
        var factors = all.Where(r => r.Reliable && double.IsFinite(r.Factor) && r.Factor > 0).ToArray();
        // A largest-to-smallest ratio above 1.1 throws even in primary mode. For example, 1.0 and
        // 1.12 give 1.12 and fail.
        if (factors.Length > 1 && factors.Max(r=>r.Factor)/factors.Min(r=>r.Factor) > 1.1)
            throw new InvalidDataException("Internal-standard factors disagree by more than 10% (pairwise): " +
                string.Join(", ", factors.Select(r => $"{r.Label}={r.Factor:G6}")) +
                ". Review or explicitly disable an unsuitable control; no factor was applied.");
        // CI95 becomes NaN in consensus mode or when the primary's interval is not finite.
        // Otherwise the primary's own CI95 is passed through.
        return new(factor, mode == "consensus" || usable.Any(r => !double.IsFinite(r.CI95)) ? double.NaN : usable[0].CI95,
            mode, string.Join("; ", usable.Select(r => r.Label)), maxDisagreement);
    }

    public static void ValidateMatrix(IEnumerable<ReferenceSelection> references, string solvent, bool requireEvidence = true)
    {
        var enabled = references.Where(r => r.Enabled).ToArray();
        if (enabled.Any(r => string.IsNullOrWhiteSpace(r.Label)) ||
            enabled.Select(r => r.Label.Trim().ToUpperInvariant()).Distinct().Count() != enabled.Length)
            throw new InvalidDataException("Cada referencia interna debe tener una etiqueta única / Internal standards require unique labels.");
        // Only positive spectrum indices are compared, so zero or negative indices may repeat.
        if (enabled.Where(r=>r.SpectrumIndex>0).GroupBy(r=>r.SpectrumIndex).Any(g=>g.Count()>1))
            throw new InvalidDataException("Dos referencias usan el mismo punto espectral. Seleccione señales independientes; no duplique un patrón / Duplicate reference spectrum index.");
        // Each pair is tested once. If a has a window, a and b overlap when their centres are
        // closer than the summed half-widths, using b's Ppm and a zero half-width when b has none.
        // If b has a window, a's Ppm must also fall outside it. Two references without windows
        // never overlap.
        if (enabled.Where((a,i)=>enabled.Skip(i+1).Any(b=>{
                var w=a.Extraction; var o=b.Extraction;
                return (w!=null && Math.Abs(w.CenterPpm-(o?.CenterPpm??b.Ppm))<w.HalfWidthPpm+(o?.HalfWidthPpm??0)) ||
                   (o!=null && Math.Abs(o.CenterPpm-a.Ppm)<o.HalfWidthPpm);})).Any())
            throw new InvalidDataException("Reference windows overlap; the same raw signal cannot be counted twice.");
        foreach (var r in enabled)
        {
            r.Extraction?.Validate();
            if (!double.IsFinite(r.KnownRadiusAngstrom) || r.KnownRadiusAngstrom <= 0)
                throw new InvalidDataException("A documented positive Rh is required for " + r.Label + "; chemical-shift referencing alone is not diffusion calibration.");
            // Review evidence is only enforced when requireEvidence is true. The confirmation text
            // needs at least 15 characters after trimming.
            if (requireEvidence && (r.Review is null || r.Review.RequiresReview ||
                r.Review.ConfirmedIdentityAndConditions.Trim().Length < 15 ||
                string.IsNullOrWhiteSpace(r.Review.RadiusEvidence) || string.IsNullOrWhiteSpace(r.Review.Solvent)))
                throw new InvalidDataException(ReferenceText.Pick("Referencia sin evidencia revisada: ","Reference evidence needs review: ") + r.Label + ReferenceText.Pick(". Seleccione la referencia y pulse Revisar evidencia; documente fuente, identidad y condiciones de Rh.",". Select the standard and choose Review evidence; document source, identity and Rh conditions."));
            // This solvent check still runs when requireEvidence is false, whenever the review
            // names a solvent.
            if (r.Review != null && !string.IsNullOrWhiteSpace(r.Review.Solvent) &&
                InternalReferenceCatalogue.NormalizeSolvent(r.Review.Solvent) != InternalReferenceCatalogue.NormalizeSolvent(solvent))
                throw new InvalidDataException("Internal-standard conditions do not match the solvent: " + r.Label);
        }
    }

    public static void ValidateAcrossRamps(SampleConfiguration[] samples, string solvent, string mode = "primary", bool requireEvidence = true)
    {
        if (samples.Length == 0) throw new InvalidOperationException("No ramps selected for reference review.");
        // The first sample's enabled references, sorted ordinally by label, are the template, so
        // list order does not matter.
        var first = samples[0].References.Where(r=>r.Enabled).OrderBy(r=>r.Label,StringComparer.Ordinal).ToArray();
        foreach (var sample in samples)
        {
            ValidateMatrix(sample.References, solvent, requireEvidence);
            var current = sample.References.Where(r=>r.Enabled).OrderBy(r=>r.Label,StringComparer.Ordinal).ToArray();
            // Labels must match exactly and radii within 1e-9. The primary flag is compared only
            // in primary mode.
            if (current.Length != first.Length ||
                current.Where((r,i)=>r.Label!=first[i].Label || (mode=="primary" && r.IsPrimary!=first[i].IsPrimary) ||
                    Math.Abs(r.KnownRadiusAngstrom-first[i].KnownRadiusAngstrom)>1e-9).Any())
                throw new InvalidDataException("Internal-standard identities, radii and roles must agree across the joint ramps. Review selections; references were not silently propagated.");
        }
    }
}
