using System.Globalization;

namespace PelbeTor.Core;

public static partial class ScientificReviewReporting
{
    /// <summary>
    /// Text report of one stored review: identity, provenance and whether it belongs to the current
    /// acquisition, then the typed summary of its kind, or the generic bounded listing when the kind
    /// has no typed reader.
    /// </summary>
    public static string Describe(ScientificReviewRecord review, string currentContext, string language, string? currentOriginalContentHash = null)
    {
        ArgumentNullException.ThrowIfNull(review);
        review.Validate();
        if (language != "es" && language != "en") throw new ArgumentException("Unsupported report language.");
        bool es = language == "es";
        var culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        string L(string spanish, string english) => es ? spanish : english;
        // Same rule as ScientificWorkflowPresentation.Create: the review is current only for the
        // same acquisition and, when a content hash is given, for the same original content.
        bool current = review.AcquisitionFingerprint == currentContext &&
            (currentOriginalContentHash is null || review.OriginalContentHash is not null && string.Equals(review.OriginalContentHash, currentOriginalContentHash, StringComparison.OrdinalIgnoreCase));
        var lines = new List<string>
        {
            review.Kind + " · " + (review.Synthetic ? L("SINTÉTICA", "SYNTHETIC") : L("datos de la fuente", "source data")) + " · " + (review.IsAccepted ? L("aceptada", "accepted") : L("sin aceptar", "not accepted")),
            L("Revisión: ", "Review: ") + review.Id,
            L("Resultado SHA-256: ", "Result SHA-256: ") + review.ResultHash,
            L("Fuente exacta: ", "Exact source: ") + review.SourceFingerprint,
            L("Motor: ", "Engine: ") + review.EngineFingerprint,
            L("Creada (UTC): ", "Created (UTC): ") + review.CreatedUtc.ToString("u", CultureInfo.InvariantCulture),
            current ? L("Vinculada a la adquisición actual.", "Bound to the current acquisition.")
                : L("No pertenece a la adquisición/contenido actual: sólo lectura, no se aplica.", "Not from the current acquisition/content: read only, not applied.")
        };
        if (review.Acceptance is not null) lines.Add(L("Nota de aceptación: ", "Acceptance note: ") + review.Acceptance.ReviewerNote);
        string specific = SpecificSummary(review.Kind, review.Result, es, culture);
        lines.Add(string.IsNullOrWhiteSpace(specific) ? Summary(review.Result, es) : specific.TrimEnd());
        return string.Join("\n", lines);
    }
}
