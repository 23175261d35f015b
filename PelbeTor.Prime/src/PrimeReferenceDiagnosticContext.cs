/*
 * Decides which earlier ramp, if any, to suggest for reference comparison, as a bilingual hint
 * record. ForOwner walks up the window owner chain and defers to a matching PreparationWindow's
 * stored hint or to MainWindow's lookup. Otherwise it calls FindPrevious with no sessions, which
 * yields the unavailable hint. FindPrevious keeps sessions with the same process number, kind,
 * synthetic flag and root whose experiments all precede the current ones, then takes the latest
 * run and refuses when that is ambiguous. Roots are compared as full paths with trailing
 * separators trimmed, ignoring case.
 */
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using System.IO;
using System.Windows.Threading;

namespace PelbeTor.Prime.App;

/// <summary>Explicit, immutable comparison evidence from an earlier ramp.</summary>
internal sealed record PreviousReferenceRampHint(
    bool Available, string Spanish, string English)
{
    /// <summary>
    /// The language is chosen on each read, so one record follows later language changes.
    /// </summary>
    public string Text => UiText.Language == "es" ? Spanish : English;
}

/// <summary>
/// Finds only another trusted ramp of the exact sample and processing from
/// the already-open local reference batch. It is strictly earlier and the
/// most recent one qualifies; remote acquisition or session files are never
/// opened by this comparison.
/// </summary>
internal static class PrimeReferenceDiagnosticContext
{
    public static PreviousReferenceRampHint ForOwner(
        System.Windows.Window owner, PrimeStudy study)
    {
        // The first PreparationWindow or MainWindow found while climbing the owner chain decides
        // the result.
        for (var candidate = owner; candidate is not null; candidate = candidate.Owner)
        {
            // A preparation window bound to a different study has a hint that does not apply, so
            // the empty fallback is used.
            if (candidate is PreparationWindow prep)
                return prep.MatchesDiagnosticStudy(study)
                    ? prep.PreviousRampHint
                    : FindPrevious(study, []);
            if (candidate is MainWindow main)
                return main.PreviousReferenceRamp(study);
        }
        return FindPrevious(study, []);
    }

    /// <summary>Disk-only fallback for a loader abandoned before constructing a window.</summary>
    public static PreviousReferenceRampHint FindPrevious(
        PrimeStudy current, IEnumerable<PrimeSession> available)
    {
        var none = new PreviousReferenceRampHint(
            false,
            "No hay una rampa anterior inequívoca de esta misma muestra y procesado disponible en el lote abierto. No se sustituye por otra muestra ni por una rampa posterior.",
            "No unambiguous previous ramp from this same sample and processing is available in the open batch. Another sample or a later ramp is not substituted.");
        // No rows, any non-positive experiment number or a blank root means no comparison. This
        // guard also keeps the Min call below from running on an empty sequence.
        if (current.Rows.Length == 0
            || current.Rows.Any(row => row.Experiment <= 0)
            || string.IsNullOrWhiteSpace(current.Root))
            return none;
        string root;
        try
        {
            // The current root is normalized once so every candidate is compared against the same
            // form. An ArgumentException from an invalid path yields the unavailable hint.
            root = Path.GetFullPath(current.Root).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (ArgumentException) { return none; }
        int first = current.Rows.Min(row => row.Experiment);
        PrimeStudy[] older = available
            .Select(session => session.Study)
            .Where(study => study is not null)
            .Cast<PrimeStudy>()
            .Where(study => study.Rows.Length > 0
                && study.Rows.All(row => row.Experiment > 0)
                && study.SourceProcessNumber == current.SourceProcessNumber
                && study.Kind == current.Kind
                && study.Synthetic == current.Synthetic
                && SameRoot(study.Root, root))
            .Where(study => study.Rows.Max(row => row.Experiment) < first)
            .ToArray();
        if (older.Length == 0) return none;
        // last is the highest experiment among the earlier candidates. Only studies ending exactly
        // there stay in the running.
        int last = older.Max(study => study.Rows.Max(row => row.Experiment));
        var latest = older.Where(study => study.Rows.Max(row => row.Experiment) == last)
            .ToArray();
        // Studies are grouped by their sorted, comma-joined experiment numbers, so duplicates of
        // the same run count once. Example: candidates ending at 11 with sets "9,10,11" and "11"
        // form two groups, so the hint is unavailable rather than a guess.
        var runs = latest
            .GroupBy(study => string.Join(',', study.Rows.Select(row => row.Experiment).Order()))
            .ToArray();
        if (runs.Length != 1) return none;
        var study = runs[0].First();
        string spanish = PrimeRampMeanReport.RampDisplayLabel(study, "es");
        string english = PrimeRampMeanReport.RampDisplayLabel(study, "en");
        return new PreviousReferenceRampHint(true,
            "Rampa anterior disponible de esta muestra: " + spanish
            + ". Si necesita comparar la referencia, abra esa rampa y revise allí sus puntos y ajuste. Esta sugerencia es documental: no copia ni aplica su máscara, ajuste o factor.",
            "Previous ramp available for this sample: " + english
            + ". To compare the reference, open that ramp and review its own observations and fit there. This is documentary guidance: its mask, fit or factor is neither copied nor applied.");
    }

    /// <summary>
    /// Two blank roots count as the same and one blank root does not. Otherwise both paths are
    /// normalized, and an invalid second path gives false.
    /// </summary>
    internal static bool SameStudyRoot(string? first, string? second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            return string.IsNullOrWhiteSpace(first) && string.IsNullOrWhiteSpace(second);
        try
        {
            return SameRoot(first, Path.GetFullPath(second).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// root must already be normalized by the caller, and only the candidate is normalized here.
    /// OrdinalIgnoreCase makes "C:\Data\" and "c:\data" equal.
    /// </summary>
    private static bool SameRoot(string? candidate, string root)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return false;
        try
        {
            return Path.GetFullPath(candidate).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Equals(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { return false; }
    }
}
