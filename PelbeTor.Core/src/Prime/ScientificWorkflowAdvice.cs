namespace PelbeTor.Core;

/// <summary>
/// Which retained scientific reviews speak to the open Prime study: the workflow facts of reviews
/// with an active application in this context (for the assistant and the status line) and the
/// local supplements applied to a map column. A supplement never changes the map itself.
/// </summary>
public static class ScientificWorkflowAdvice
{
    /// <summary>Facts of the accepted reviews of this acquisition that have an active application,
    /// limited to the signal at <paramref name="ppm"/> when one is selected.</summary>
    public static ScientificWorkflowFacts[] Select(IEnumerable<ScientificReviewRecord> reviews, IEnumerable<ScientificReviewApplication> applications,
        string context, string language, double? ppm, string? originalContentHash)
    {
        var catalogue = reviews.ToArray(); var history = applications.ToArray();
        if (catalogue.Length == 0) return [];
        ScientificReviewApplications.Validate(history, catalogue);
        return catalogue.Where(r => r.AcquisitionFingerprint == context && history.Any(a => a.ReviewId == r.Id))
            .Where(r => ppm is null || r.SignalSnapshot?.Ppm is { } value && Math.Abs(value - ppm.Value) <= 1e-8)
            .Select(r => ScientificWorkflowPresentation.Create(r, history, context, language, Hash(originalContentHash)))
            .Where(f => f.ApplicationIds.Length > 0).ToArray();
    }

    public static string Describe(IEnumerable<ScientificWorkflowFacts> facts, string language)
    {
        bool es = language == "es";
        var lines = facts.Select(f => $"{f.Kind} · {f.ReviewState}" +
            (f.Ppm is { } ppm ? $" · δ={ppm:G8} ppm" : "") +
            (f.TotalFactor is { } total ? (es ? $" · factor total {total:G6}" : $" · total factor {total:G6}") : "") +
            (f.RequiresReview ? (es ? " · requiere revisión" : " · requires review") : "") +
            " · " + (es ? "aplicaciones " : "applications ") + string.Join(", ", f.ApplicationIds)).ToArray();
        return lines.Length == 0 ? "" : (es ? "Suplementos científicos activos (no cambian el mapa):\n" : "Active scientific supplements (the map is unchanged):\n") + string.Join("\n", lines);
    }

    /// <summary>The active "map-local" applications of this context whose review was made on the
    /// signal of map column <paramref name="column"/> (same ppm).</summary>
    public static IEnumerable<ScientificReviewApplication> ExactMapSupplements(IEnumerable<ScientificReviewRecord> reviews, IEnumerable<ScientificReviewApplication> applications,
        string context, string? originalContentHash, DosyMapResult map, int column)
    {
        if (column < 0 || column >= map.Ppm.Length) throw new ArgumentOutOfRangeException(nameof(column));
        return MapSupplements(reviews, applications, context, originalContentHash).Where(x => Math.Abs(x.Ppm - map.Ppm[column]) <= 1e-8).Select(x => x.Application);
    }

    /// <summary>How many active "map-local" applications of this context fall on a column of the map.</summary>
    public static int ExactMapSupplementCount(IEnumerable<ScientificReviewRecord> reviews, IEnumerable<ScientificReviewApplication> applications,
        string context, string? originalContentHash, DosyMapResult map) =>
        MapSupplements(reviews, applications, context, originalContentHash).Count(x => map.Ppm.Any(p => Math.Abs(p - x.Ppm) <= 1e-8));

    private static IEnumerable<(ScientificReviewApplication Application, double Ppm)> MapSupplements(IEnumerable<ScientificReviewRecord> reviews,
        IEnumerable<ScientificReviewApplication> applications, string context, string? originalContentHash)
    {
        var catalogue = reviews.ToArray(); var history = applications.ToArray();
        if (catalogue.Length == 0 || history.Length == 0) return [];
        var byId = catalogue.ToDictionary(r => r.Id, StringComparer.Ordinal);
        return ScientificReviewApplications.Active(history, catalogue, context, Hash(originalContentHash), "map-local")
            .Where(a => byId[a.ReviewId].SignalSnapshot?.Ppm is not null)
            .Select(a => (a, byId[a.ReviewId].SignalSnapshot!.Ppm!.Value)).ToArray();
    }

    /// <summary>An original-content hash only counts when it is a SHA-256; otherwise no content filter applies.</summary>
    private static string? Hash(string? value) => value is { Length: 64 } ? value : null;
}
