/*
 * Builds proactive advice for the local assistant from the current scientific-help context.
 * ContextKey hashes everything the advice depends on into one key. Findings filters and ranks the
 * engine's findings and may add a dispersity warning. Build picks a prompt by page and state, then
 * assembles the assistant input from the findings and supporting documents. AdviceCadence decides
 * when a run may start: callers pass the current key to Observe, call TryStart before running,
 * then report Complete or Failure, so a key is not advised twice and starts are spaced and capped.
 */
using System.Globalization;
using System.IO;

namespace PelbeTor.Core;

public static class ProactiveAdvice
{
    public const string Version = "resinatonce.proactive.v3";

    /// <summary>
    /// Serialises a snapshot of the context with the engine's snapshot options, UTF-8 encodes it
    /// and returns the SHA-256 hash as 64 uppercase hex characters. A change in identity, page,
    /// selected row, either revision, language, configuration, sample review flags or any
    /// acquisition field gives a new key, which AdviceCadence treats as a new context. The row is
    /// included only when results match the configuration. The cursor is included only on pages 1
    /// and 2, so moving it elsewhere leaves the key unchanged.
    /// </summary>
    public static string ContextKey(
        ScientificHelpContext c,
        string language,
        long spectrumRevision,
        long resultRevision) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            System.Text.Json.JsonSerializer.Serialize(new
            {
                c.Identity,
                c.HasSpectrum,
                c.SpectrumExperiment,
                c.CurrentPageIndex,
                c.ResultIdentity,
                c.ConvectionSummary,
                c.ResultMatchesConfiguration,
                c.SelectedResultIndex,
                row = c.ResultMatchesConfiguration && c.Results != null ? c.Results.Summary.Rows.ElementAtOrDefault(c.SelectedResultIndex) : null,
                spectrumRevision,
                resultRevision,
                language,
                cursor = c.CurrentPageIndex is 1 or 2 ? c.CursorPpm : null,
                configuration = ScientificHelpEngine.ConfigurationKey(c.Sample, c.Settings),
                referenceErrors = c.Sample.ReferenceAssignmentErrors,
                selectionMappingError = c.Sample.SelectionMappingError,
                preparationRequiresReview = c.Sample.PreparationRequiresReview,
                acquisitions = c.Acquisitions.Select(a => new { a.Number, a.Directory, a.TemperatureK, a.ObservedNucleus, a.Solvent })
            }, ScientificHelpEngine.SnapshotOptions))));

    public static HelpFinding[] Findings(ScientificHelpContext c, string language)
    {
        // While busy or with no data root this returns no findings, so every Build result carries
        // an empty list in that state.
        if (c.Busy || string.IsNullOrWhiteSpace(c.Sample.DataRoot)) return [];
        // Findings with the ids scope, section and acquisition are left out of proactive advice.
        static bool page(HelpFinding f) => f.Id is not ("scope" or "section" or "acquisition");
        var findings = ScientificHelpEngine.Evaluate(c, language).Where(page).ToList();
        // Starts from the user's selected row, but only when results match the current
        // configuration; ElementAtOrDefault gives null for an out-of-range index.
        var selected = c.ResultMatchesConfiguration ? c.Results?.Summary.Rows.ElementAtOrDefault(c.SelectedResultIndex) : null;
        if (c.ResultMatchesConfiguration && c.Results != null)
        {
            // Among rows in the resin summary (a missing flag counts as included), finds the
            // largest finite PDI that is at least 3, and that row replaces the user's selection.
            // For example, with PDIs 2.1, 3.4 and 5.0, the 5.0 row is chosen even if 2.1 was
            // selected. A PDI that does not parse becomes NaN and is skipped.
            var selectedPdi = c.Results.Summary.Rows
                .Where(r => r.GetValueOrDefault("IncludedInResinSummary", "1") != "0")
                .Select(r => new { Row = r, Pdi = double.TryParse(r.GetValueOrDefault("PDI"), NumberStyles.Float, CultureInfo.InvariantCulture,
                    out var value) ? value : double.NaN })
                .Where(x => double.IsFinite(x.Pdi) && x.Pdi >= 3d)
                .OrderByDescending(x => x.Pdi)
                .FirstOrDefault();
            if (selectedPdi != null) selected = selectedPdi.Row;
        }
        // At most one dispersity warning is added, for the chosen row. The invariant culture makes
        // a stored "3.25" parse the same under any locale.
        if (selected != null && double.TryParse(selected.GetValueOrDefault("PDI"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var pdi) && double.IsFinite(pdi) && pdi >= 3d)
        {
            // The evidence line joins the peak label and Đ with at most three decimals, e.g. label
            // P2 and 3.25 give "P2 · Đ = 3.25".
            findings.Add(new HelpFinding("pdi-attention", HelpSeverity.Warning,
                language == "es" ? "Dispersidad elevada: revise su origen" : "High dispersity: inspect its origin",
                selected.GetValueOrDefault("PeakLabel", "") + " · Đ = " + pdi.ToString("0.###", CultureInfo.InvariantCulture),
                language == "es"
                    ? "Đ ≥ 3 activa una revisión orientativa, no implica un resultado imposible. Puede ser una distribución amplia, mezcla o contribución de colas/bordes."
                    : "Đ ≥ 3 is a review trigger, not an impossible result. A broad distribution, mixture or tail/boundary contribution may explain it.",
                language == "es" ? "Revise la componente guardada, la separación y la sensibilidad de los momentos. No recorte Đ para hacerlo coincidir con lo esperado." : "Inspect the saved component, separation and moment sensitivity. Do not clip dispersity to match an expectation.",
                "components", 4));
        }
        // Sorts by ascending severity value, then current-page findings first, then the four
        // priority ids, then id in ordinal order, so the order of equal findings is the same on
        // every call.
        return findings.OrderBy(f => f.Severity).ThenByDescending(f => f.Page == c.CurrentPageIndex)
            .ThenByDescending(f => f.Id is "pdi-attention" or "result-stale" or "cursor" or "result-values")
            .ThenBy(f => f.Id, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Returns the assistant input, the findings and the cursor that was used. Two early branches
    /// handle a convection summary shown without a cursor, and page 3 with the api inversion
    /// engine; neither passes a scan, cursor or references.
    /// </summary>
    public static ProactiveAdvicePlan Build(
        ScientificHelpContext c,
        RegionScan scan,
        string language,
        ReferenceScan? references = null)
    {
        // A convection summary takes over unless the user is on page 1 or 2 with a cursor set.
        if (c.ConvectionSummary is not null && (c.CurrentPageIndex is not (1 or 2) || c.CursorPpm is null))
        {
            var prompt = language == "es"
                ? "Explica el diagnóstico de convección, identificabilidad, ruido, residuos y referencias realmente seleccionadas; no exijas TTMS ni apliques correcciones."
                : "Explain convection diagnosis, identifiability, noise, residuals and actually selected standards; do not require TTMS or apply corrections.";
            return new(LocalAssistantContract.Build(prompt, language, c, null, null, null), Findings(c, language), null);
        }
        // On page 3 with the api engine, the prompt names the configured inversion method, and a
        // literature card may be added.
        if (c.CurrentPageIndex == 3 && c.Settings.InversionEngine == "api")
        {
            var prompt = language == "es"
                ? "Explica para qué sirve el método " + c.Settings.InversionMethod + " y sus hiperparámetros. Propón sólo puntos de partida revisables, no un óptimo sin datos."
                : "Explain what method " + c.Settings.InversionMethod + " is for and its hyperparameters. Propose only reviewable starting points, not an optimum without data.";
            return new(WithLiterature(LocalAssistantContract.Build(prompt, language, c, null, null, null), c, language),
                Findings(c, language), null);
        }
        // The cursor counts only on pages 1 and 2, as in ContextKey; the region scan is passed
        // only when a cursor exists.
        var cursor = c.CurrentPageIndex is 1 or 2 ? c.CursorPpm : null;
        var prompt2 = cursor.HasValue
            ? language == "es"
                ? "¿Qué posibles moléculas o grupos corresponden a esta región seleccionada y qué debo revisar antes de asignar el pico?"
                : "Which molecules or groups are candidates in this selected region and what should I review before assigning the peak?"
            : language == "es"
                ? "Revisa los hallazgos actuales y propone la comprobación más útil para estos resultados o configuración. No cambies los cálculos."
                : "Review the current findings and propose the most useful check for these results or settings. Do not change calculations.";
        var findings = Findings(c, language);
        // Page 2 replaces both the cursor and the non-cursor prompt with the reference/solvent
        // prompt.
        if (c.CurrentPageIndex == 2)
        {
            prompt2 = language == "es"
                ? "Sugiere posibles referencias internas o disolventes observados y las comprobaciones necesarias. No confirmes identidad."
                : "Suggest possible observed internal standards or solvents and necessary checks. Do not confirm identity.";
        }
        var input = LocalAssistantContract.Build(prompt2, language, c, cursor.HasValue ? scan : null, cursor, references);
        // When the contract already produced original reference guidance, its evidence is kept
        // through WithLiterature instead of being replaced by help documents.
        if (input.Evidence.Any(d => d.Kind == "original_reference_guidance"))
            return new(WithLiterature(input, c, language), findings, cursor);

        // Groups findings by article in ranked order and keeps the first three articles with up to
        // two findings each. Each group becomes one help document whose text joins title,
        // evidence, interpretation and next step.
        var helpDocuments = findings.GroupBy(f => f.ArticleId).Take(3).Select(group =>
        {
            var article = ScientificHelpKnowledge.Get(group.Key);
            var evidence = string.Join("\n", group.Take(2).Select(f => $"{f.Title}\n{f.Evidence}\n{f.Interpretation}\n{f.NextStep}"));
            return new AssistantDocument("HELP_" + group.Key, article.Title(language), evidence,
                article.Source, "evaluated_local_findings");
        }).ToArray();
        // A matching research card goes after the help documents as a DOC_ document.
        var card = ResearchKnowledgeRules.ContextualCard(c, findings, language);
        if (card is not null)
        {
            var text = card.Text(language);
            helpDocuments = helpDocuments.Append(new AssistantDocument("DOC_" + card.Id, card.Title(language),
                text.Answer + "\n" + text.Conditions + "\n" + text.Limitations + "\n" + text.NextStep,
                ResearchKnowledge.SourceCitation(card, false), card.ClaimType)).ToArray();
        }
        // Only the first acquisition's nucleus and solvent go into the context; with no
        // acquisitions both serialise as null.
        var acquisition = c.Acquisitions.FirstOrDefault();
        var proactiveContext = System.Text.Json.JsonSerializer.Serialize(new
        {
            stage = c.CurrentPageIndex,
            cursorPpm = cursor,
            selectedResult = c.ResultMatchesConfiguration,
            observedNucleus = acquisition?.ObservedNucleus,
            solvent = acquisition?.Solvent
        }, LocalAssistantContract.JsonOptions);
        // Replaces the contract context with the compact JSON above. Of the contract's own
        // evidence, only reviewed experimental evidence is kept, followed by the help and card
        // documents; other kinds are dropped.
        return new(input with
        {
            Context = proactiveContext,
            Evidence = input.Evidence.Where(d => d.Kind == "reviewed_experimental_evidence")
                .Concat(helpDocuments).ToArray()
        }, findings, cursor);
    }

    /// <summary>
    /// Recomputes findings to choose a research card. Input is returned unchanged if no card
    /// applies or one with the same DOC_ id is already present. Otherwise the evidence is cut to
    /// its first five items before the card is appended, so the result holds at most six.
    /// </summary>
    private static AssistantInput WithLiterature(
        AssistantInput input, ScientificHelpContext context, string language)
    {
        var card = ResearchKnowledgeRules.ContextualCard(context, Findings(context, language), language);
        if (card is null || input.Evidence.Any(d => d.Id == "DOC_" + card.Id)) return input;
        var text = card.Text(language);
        return input with
        {
            Evidence = input.Evidence.Take(5).Append(new AssistantDocument("DOC_" + card.Id,
                card.Title(language), text.Answer + "\n" + text.Conditions + "\n" + text.Limitations + "\n" + text.NextStep,
                ResearchKnowledge.SourceCitation(card, false), card.ClaimType)).ToArray()
        };
    }
}

/// <summary>Stable-context and rate limiting for advice; no cancellation semantics here.</summary>
public sealed class AdviceCadence
{
    /// <summary>
    /// How long the key must stay unchanged before a start is allowed.
    /// </summary>
    public TimeSpan StableDelay { get; init; } = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Minimum gap between two starts.
    /// </summary>
    public TimeSpan MinimumInterval { get; init; } = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Cap on starts within any sliding ten-minute window.
    /// </summary>
    public int MaximumStartsPerTenMinutes { get; init; } = 12;
    private string _key = "";
    /// <summary>
    /// _lastStart and _retryAfter begin at MinValue, so the first start is held back by neither
    /// spacing nor backoff.
    /// </summary>
    private DateTimeOffset _changed, _lastStart = DateTimeOffset.MinValue, _retryAfter = DateTimeOffset.MinValue;
    private readonly Queue<DateTimeOffset> _starts = new();
    /// <summary>
    /// Keys already advised, kept to the 128 most recent; _completionOrder records the order in
    /// which they were added.
    /// </summary>
    private readonly HashSet<string> _completed = new();
    private readonly Queue<string> _completionOrder = new();

    /// <summary>
    /// Repeating the current key keeps its original time, so the stable delay runs from the first
    /// change.
    /// </summary>
    public void Observe(string key, DateTimeOffset now)
    {
        if (_key == key) return;
        _key = key; _changed = now;
    }
    /// <summary>
    /// Restarts the stable delay without changing the key.
    /// </summary>
    public void Touch(DateTimeOffset now) => _changed = now;

    /// <summary>
    /// First drops start times ten or more minutes old, which makes the count below a sliding
    /// window. A start is allowed only for the non-empty current key that is not yet completed, at
    /// least StableDelay after the last change and MinimumInterval after the last start, past any
    /// backoff, and under the cap. With the defaults, a key observed at t=0 is allowed from 3 s;
    /// after a start at 3 s, the next is allowed at 23 s.
    /// </summary>
    public bool CanStart(string key, DateTimeOffset now)
    {
        while (_starts.TryPeek(out var old) && now - old >= TimeSpan.FromMinutes(10)) _starts.Dequeue();
        return key.Length > 0 && key == _key && !_completed.Contains(key)
            && now - _changed >= StableDelay && now - _lastStart >= MinimumInterval && now >= _retryAfter
            && _starts.Count < MaximumStartsPerTenMinutes;
    }

    /// <summary>
    /// Repeats the full check, then records the time for both spacing and the window count.
    /// </summary>
    public bool TryStart(string key, DateTimeOffset now)
    {
        if (!CanStart(key, now)) return false;
        _lastStart = now;
        _starts.Enqueue(now);
        return true;
    }

    public void Complete(string key)
    {
        // A repeated completion is ignored, so each key sits in the queue once; the 129th distinct
        // key evicts the oldest, which may then be advised again.
        if (!_completed.Add(key)) return;
        _completionOrder.Enqueue(key);
        while (_completionOrder.Count > 128) _completed.Remove(_completionOrder.Dequeue());
    }
    /// <summary>
    /// Blocks all starts, whatever the key, for two minutes from now; it does not mark any key
    /// completed.
    /// </summary>
    public void Failure(DateTimeOffset now) => _retryAfter = now + TimeSpan.FromMinutes(2);

    /// <summary>
    /// Rebuilds the order queue without the key, so the queue stays in step with the set and the
    /// 128 bound still holds.
    /// </summary>
    public void ReviewAgain(string key)
    {
        _completed.Remove(key);
        var queued = _completionOrder.Where(k => k != key).ToArray();
        _completionOrder.Clear();
        foreach (var item in queued) _completionOrder.Enqueue(item);
    }
}
