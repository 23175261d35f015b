using System.Globalization;

namespace PelbeTor.Core;

/// <summary>
/// What the reference preflight found for one ramp before a calculation: the TTMS (or other
/// configured reference) window read from the original spectra, the balanced point assessment of
/// that window, and a read-only multi-signal measured-D diagnostic. Nothing here changes the study,
/// the options or any earlier result.
/// </summary>
public sealed record PrimeReferencePreflightItem
{
    public string Id { get; init; } = "";
    public string Display { get; init; } = "";
    /// <summary>True for ramps whose saved result is only inspected (never re-extracted).</summary>
    public bool ArchivedResult { get; init; }
    public PrimeStudy Study { get; init; } = new();
    public PrimeMapOptions Options { get; init; } = new();
    /// <summary>Original signed observations of the reference window; null when the original
    /// Bruker spectra or a window are unavailable.</summary>
    public ReferenceAttenuationReviewData? TtmsData { get; init; }
    /// <summary>The balanced automatic mask of <see cref="TtmsData"/>, assessed under the unchanged
    /// reference-point policy. An admissible fit does not identify the compound.</summary>
    public ReferenceManualPointSelectionEvidence? TtmsAssessment { get; init; }
    /// <summary>Expand-only measured-D support proposal from the diagnostic regions; null when
    /// fewer than one admissible decay was found.</summary>
    public SampleDiffusionSupportProposal? DiffusionProposal { get; init; }
    public double[] DiagnosticPpm { get; init; } = [];
    public string DiagnosticScope { get; init; } = "";
    public string[] Issues { get; init; } = [];

    /// <summary>Local references need an admissible reference fit; a confirmed transfer or an
    /// explicit reference-free decision stands on its own.</summary>
    public bool Ready => !Options.Calibration.UseInternalReferences
        || Options.Calibration.ReferenceFactorTransfer is not null
        || Options.Calibration.ReferenceFreeDecision is not null
        || TtmsAssessment is { Accepted: true };

    public string Status(string language)
    {
        bool es = language == "es";
        if (Options.Calibration.ReferenceFactorTransfer is not null)
            return es ? "Factor transferido confirmado" : "Confirmed transferred factor";
        if (Options.Calibration.ReferenceFreeDecision is not null)
            return es ? "Sin referencia · decisión registrada" : "Without reference · decision recorded";
        if (TtmsAssessment is { Accepted: true })
            return es ? "Referencia admisible (identidad sin confirmar)" : "Admissible reference (identity unconfirmed)";
        if (!Options.Calibration.UseInternalReferences)
            return es ? "Sin referencias locales activas" : "No active local references";
        return es ? "Requiere revisión de la referencia" : "Reference requires review";
    }
}

/// <summary>An archived TTMS source that is compatible with one preflight ramp. It is only
/// suggested: nothing is applied until the user confirms a transfer.</summary>
public sealed record PrimeReferenceSuggestion(string TargetId, ReferenceFactorTransferSource Source, string[] Differences);

public sealed record PrimeReferencePreflightReport
{
    public PrimeReferencePreflightItem[] Items { get; init; } = [];
    public PrimeReferenceSuggestion[] Suggestions { get; init; } = [];
    public string[] Notices { get; init; } = [];
    /// <summary>Every ramp must be ready and every archived source must have been readable.</summary>
    public bool CanCalculate { get; init; }

    /// <summary>One line: ramps ready out of all, admissible reference fits and suggested sources.</summary>
    public string Summary(string language)
    {
        bool es = language == "es";
        int ready = Items.Count(i => i.Ready), fits = Items.Count(i => i.TtmsAssessment is { Accepted: true });
        return es
            ? $"{ready}/{Items.Length} rampas listas · {fits} ajustes de referencia admisibles · {Suggestions.Length} fuentes archivadas sugeridas · {(CanCalculate ? "se puede calcular tras confirmar" : "requiere una decisión antes de calcular")}"
            : $"{ready}/{Items.Length} ramps ready · {fits} admissible reference fits · {Suggestions.Length} suggested archived sources · {(CanCalculate ? "can calculate after confirmation" : "needs a decision before calculating")}";
    }
}

public static class PrimeReferencePreflight
{
    /// <summary>Half width of the geometrical TTMS candidate window, ppm.</summary>
    private const double CandidateHalfWidthPpm = 0.02;

    /// <summary>
    /// Reads the reference window of one ramp and screens its other regions. The configured TTMS
    /// reference (catalogue "ttms-lab" or a name containing TTMS) is used when there is one;
    /// otherwise the tallest maximum within ±0.2 ppm is taken as an UNIDENTIFIED geometrical
    /// candidate. The study's own regions, when given, are the diagnostic signals; otherwise the
    /// automatically detected maxima outside the reference window are.
    /// </summary>
    public static PrimeReferencePreflightItem Analyze(PrimeStudy study, PrimeMapOptions options, string id, string display,
        (double Ppm, double HalfWidth)[] ownRegions, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(study); ArgumentNullException.ThrowIfNull(options);
        ct.ThrowIfCancellationRequested();
        var issues = new List<string>();
        var configured = options.Calibration.References.FirstOrDefault(r => r.Enabled &&
            (r.CatalogueId == "ttms-lab" || r.Name.Contains("TTMS", StringComparison.OrdinalIgnoreCase)));
        ReferenceExtractionSpec? spec = configured is not null
            ? configured.Extraction ?? new ReferenceExtractionSpec { CenterPpm = configured.Ppm, HalfWidthPpm = configured.HalfWidthPpm }
            : Candidate(study);
        if (spec is null) issues.Add("No hay ventana de referencia configurada ni candidata cerca de 0 ppm. / No configured reference window or candidate near 0 ppm.");
        ReferenceAttenuationReviewData? data = null; ReferenceManualPointSelectionEvidence? assessment = null;
        if (spec is not null)
        {
            try
            {
                data = RawReferenceExtraction.Inspect(study, spec, ct);
                var proposal = ReferenceManualPointSelection.Propose(data, ct);
                var used = data.Experiments.Where((_, i) => proposal.Used[i]).ToArray();
                assessment = ReferenceManualPointSelection.Assess(data, used, "Automatic balanced preflight mask (not confirmed).", ct);
                if (!assessment.Accepted) issues.Add(assessment.Describe("en").Split('\n')[0]);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) when (error is InvalidOperationException or InvalidDataException or IOException or ArgumentException)
            { issues.Add(error.Message); data = null; assessment = null; }
        }
        // Diagnostic regions: the study's own regions, else detected maxima clear of the reference window.
        var regions = ownRegions.Length > 0 ? ownRegions
            : SafeDetect(study, issues).Where(p => spec is null || Math.Abs(p.Ppm - spec.CenterPpm) > spec.HalfWidthPpm + p.FwhmPpm)
                .Select(p => (p.Ppm, Math.Max(p.FwhmPpm, 0.01))).ToArray();
        string scope = ownRegions.Length > 0
            ? "Diagnóstico D sobre las regiones propias de esta rampa. / D diagnostic over this ramp's own regions."
            : "Cribado de máximos detectados automáticamente; no son señales confirmadas. / Screening of automatically detected maxima; not confirmed signals.";
        SampleDiffusionSupportProposal? diffusion = null;
        if (regions.Length > 0 && study.BSi.Length == study.Spectra.Length && study.BSi.Distinct().Count() >= 3)
        {
            try
            {
                var signals = regions.Select(r => Signals.Extract(study, r.Item1, r.Item2)).ToArray();
                diffusion = SampleDiffusionLinearDiagnostic.Suggest(study.BSi, signals, options.Solver.MinimumD, options.Solver.MaximumD,
                    regions.Select(r => r.Item1).ToArray(), ct: ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) when (error is InvalidOperationException or InvalidDataException or ArgumentException)
            { issues.Add(error.Message); }
        }
        return new PrimeReferencePreflightItem
        {
            Id = id, Display = string.IsNullOrWhiteSpace(display) ? PrimeRampMeanReport.RampId(study) : display,
            Study = study, Options = options, TtmsData = data, TtmsAssessment = assessment, DiffusionProposal = diffusion,
            DiagnosticPpm = diffusion is null ? [] : regions.Select(r => r.Item1).ToArray(), DiagnosticScope = scope, Issues = issues.ToArray()
        };
    }

    /// <summary>
    /// Joins the ramps with the archived TTMS sources: a source is suggested for a ramp only when
    /// Core's transfer check finds the ramp's captured context compatible. Sources that could not be
    /// read are listed as notices and block calculation, as does any ramp that is not ready.
    /// </summary>
    public static PrimeReferencePreflightReport Assemble(PrimeReferencePreflightItem[] items, ReferenceFactorTransferSource[] sources,
        IReadOnlyList<string> errors, CancellationToken ct)
    {
        var suggestions = new List<PrimeReferenceSuggestion>();
        var notices = new List<string>(errors);
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            if (sources.Length == 0 || item.Study.Synthetic) continue;
            ReferenceFactorTransferContext target;
            try { target = PrimeReferenceFactorTransfers.CaptureContext(item.Study, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) when (error is InvalidOperationException or InvalidDataException or IOException or ArgumentException)
            { notices.Add(item.Display + ": " + error.Message); continue; }
            foreach (var source in sources)
            {
                var check = ReferenceFactorTransfer.CheckTarget(source, target);
                if (check.Compatible) suggestions.Add(new PrimeReferenceSuggestion(item.Id, source, check.Differences));
            }
        }
        return new PrimeReferencePreflightReport
        {
            Items = items, Suggestions = suggestions.ToArray(), Notices = notices.ToArray(),
            CanCalculate = items.Length > 0 && errors.Count == 0 && items.All(i => i.Ready)
        };
    }

    /// <summary>The tallest maximum of the least attenuated spectrum within ±0.2 ppm.</summary>
    private static ReferenceExtractionSpec? Candidate(PrimeStudy study)
    {
        if (study.Spectra.Length == 0 || study.Ppm.Length == 0) return null;
        var first = study.Spectra[0];
        int best = -1;
        for (int i = 0; i < study.Ppm.Length; i++)
            if (Math.Abs(study.Ppm[i]) <= 0.2 && (best < 0 || first[i] > first[best])) best = i;
        return best < 0 || !(first[best] > 0) ? null
            : new ReferenceExtractionSpec { CenterPpm = Math.Round(study.Ppm[best], 6), HalfWidthPpm = CandidateHalfWidthPpm };
    }

    private static DetectedPeak[] SafeDetect(PrimeStudy study, List<string> issues)
    {
        try { return Signals.Detect(study); }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException or ArgumentException)
        { issues.Add(error.Message); return []; }
    }
}
