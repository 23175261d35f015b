/*
 * Builds and checks the audit record for an internal NMR reference peak used to correct a
 * diffusion ramp. ReferenceSuggestions.Create filters a scan's candidates down to at most one TTMS
 * primary and one CDCl3 control. Confirm and ConfirmCatalogueProtocol turn a chosen candidate into
 * a ReferenceSelection whose Review snapshots the candidate metrics, the sample location, the
 * gradient-input fingerprint and SHA-256 hashes of the input files. Manual builds a review without
 * a scan: it discovers, loads and hashes the Bruker data itself. Before the reference is used,
 * Validate compares the stored review with the current sample and selection and rehashes the files
 * through VerifyInputs.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>Suggested TTMS primary and solvent control for one acquisition ramp, pending user review.</summary>
public sealed record ReferenceSuggestions(ReferenceCandidate? Primary, ReferenceCandidate? Control, bool AmbiguousTtms)
{
    public const string Version = "reference-suggestions.v1";
    /// <summary>
    /// Three outcomes: no primary with several TTMS candidates, no primary with none passing, or a
    /// primary shown with its ppm and Rh. Pick receives a Spanish and an English variant of each
    /// text.
    /// </summary>
    public string Summary => Primary == null
        ? (AmbiguousTtms ? ReferenceText.Pick("Hay varias candidatas TTMS plausibles: no se propone una principal única.", "Several TTMS candidates are plausible: no single primary is proposed.")
            : ReferenceText.Pick("No hay una candidata TTMS que supere las comprobaciones de esta rampa.", "No TTMS candidate passes the checks for this ramp."))
        : ReferenceText.Pick($"Propuesta para revisar: TTMS a {Primary.PpmDisplay} ppm · Rh {Primary.RadiusDisplay} Å.", $"Suggested for review: TTMS at {Primary.PpmDisplay} ppm · Rh {Primary.RadiusDisplay} Å.");
    public string Explanation => ReferenceText.Pick(
        "Prioridad del protocolo: TTMS para la corrección; disolvente como control. Se comprueban matriz, solapamiento, anchura, atenuación y comparación con la resina. Confirme la identidad antes de aplicar.",
        "Protocol priority: TTMS for correction; solvent as a control. Checks use matrix, overlap, width, attenuation and comparison with the resin. Confirm identity before applying.");

    /// <summary>
    /// Gives empty suggestions, not ambiguous, unless the scan is proton and the solvent string is
    /// exactly "CDCl3".
    /// </summary>
    public static ReferenceSuggestions Create(ReferenceScan scan)
    {
        if (!scan.IsProton || scan.Solvent != "CDCl3") return new(null, null, false);
        // A candidate must match the solvent, stay clear of analytes, have a positive catalogue
        // radius, decay cleanly and be at most 0.04 ppm wide. Its slope ratio must fall outside
        // 0.67–1.5, so a ratio of 1.0 is rejected while 0.5 or 2.0 pass. A null ratio also passes,
        // because the pattern does not match null.
        var eligible = scan.Candidates.Where(c => c.SolventMatches && !c.OverlapsAnalyte
            && c.Definition.RadiusAngstrom is > 0 && c.ClearDecay && c.WidthPpm <= 0.04
            && c.SlopeRatioToAnalytes is not (>= .67 and <= 1.5)).ToArray();
        var ttms = eligible.Where(c => c.Definition.Id == "ttms-lab").ToArray();
        var control = eligible.Where(c => c.Definition.Id == "cdcl3").ToArray();
        // Exactly one eligible match is required per role. Two eligible TTMS give a null primary
        // and AmbiguousTtms true. Two eligible CDCl3 give a null control with no flag.
        return new(ttms.Length == 1 ? ttms[0] : null, control.Length == 1 ? control[0] : null, ttms.Length > 1);
    }
}

/// <summary>
/// Persisted record of a confirmed reference. It is serialised with System.Text.Json attributes and
/// later replayed by Validate against the current sample.
/// </summary>
public sealed class ReferenceReview
{
    /// <summary>
    /// Default version tags. Manual overrides AlgorithmVersion, while Confirm copies both tags from
    /// the scan.
    /// </summary>
    public string CatalogueVersion { get; set; } = "references-2026-09-17.v1";
    public string AlgorithmVersion { get; set; } = "reference-recognition.v1";
    /// <summary>
    /// When left empty, Validate skips the gradient-fingerprint comparison.
    /// </summary>
    public string EncodingInputFingerprint { get; set; } = "";
    public string DiagnosticXAxisTitle { get; set; } = "(G / 100)²";
    public string CatalogueId { get; set; } = "";
    public string CatalogueIdentity { get; set; } = "";
    public string ConfirmedIdentityAndConditions { get; set; } = "";
    /// <summary>
    /// ConfirmCatalogueProtocol and Manual overwrite this default with their own method tags.
    /// </summary>
    public string ConfirmationMethod { get; set; } = "manual-note";
    public string UserNote { get; set; } = "";
    public string SuggestionVersion { get; set; } = "";
    public string RadiusEvidence { get; set; } = "";
    public string[] Sources { get; set; } = [];
    public string Solvent { get; set; } = "";
    public string DataRoot { get; set; } = "";
    public string Experiments { get; set; } = "";
    public double? ReviewedTemperatureK { get; set; }
    public int ProcessNumber { get; set; }
    public int PreviewExperiment { get; set; }
    public int SpectrumIndex { get; set; }
    public double Ppm { get; set; }
    public double RadiusAngstrom { get; set; }
    public double? CatalogueRadiusAngstrom { get; set; }
    public double SignalToNoise { get; set; }
    public double WidthPpm { get; set; }
    public double? SlopeRatioToAnalytes { get; set; }
    public ReferenceAttenuation? DiagnosticAttenuation { get; set; }
    /// <summary>Separate manually reviewed source-candidate territory. This does not replace the confirmed signed-window fit.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferenceExtractionSpec? Extraction { get; set; }
    /// <summary>
    /// Computed on every read and left out of the JSON. Without a manual selection it depends only
    /// on the diagnostic status string, and a null DiagnosticAttenuation then gives false. With a
    /// selection it is true when the evidence was not accepted or has too few distinct b values,
    /// for example 3 against a policy minimum of 4.
    /// </summary>
    [JsonIgnore]
    public bool HasLimitedAttenuation
    {
        get
        {
            var selection = Extraction?.ManualSelection;
            return selection is null
                ? DiagnosticAttenuation?.Status == "fewer-than-four-above-floor"
                : !selection.Evidence.Accepted || selection.Evidence.SelectedDistinctB < selection.Evidence.Policy.MinimumDistinctB;
        }
    }

    /// <summary>
    /// Returns "" when there is no manual selection. Any language other than "en" gets Spanish. R²
    /// is formatted to five decimals in the matching culture, so 0.998765 shows as 0.99877 or
    /// 0,99877, and a missing R² shows as a dash.
    /// </summary>
    public string ManualCalibrationStatus(string language)
    {
        var selection = Extraction?.ManualSelection;
        if (selection is null) return "";
        bool en = language == "en";
        var evidence = selection.Evidence;
        string r2 = evidence.SelectedFit?.R2?.ToString("0.00000", CultureInfo.GetCultureInfo(en ? "en-GB" : "es-ES")) ?? "—";
        return $"{(en ? "Confirmed manual mask" : "Máscara manual confirmada")} · n={evidence.SelectedRows}/{evidence.Used.Length}; b={evidence.SelectedDistinctB}; R²={r2}";
    }

    /// <summary>
    /// Rewrites the evidence description's pending-confirmation phrase into a recorded one. The
    /// ordinal Replace only acts on an exact match, so other wording passes through unchanged. The
    /// confirmation time is appended in round-trip ISO 8601 form, and the single-point diagnostic
    /// count is added only when one was stored.
    /// </summary>
    public string ManualCalibrationWarning(string language)
    {
        var selection = Extraction?.ManualSelection;
        if (selection is null) return "";
        bool en = language == "en";
        string message = selection.Evidence.Describe(language)
            .Replace(en ? "operational checks passed, confirmation still required" : "controles operativos superados; falta confirmar",
                en ? "operational mask confirmation recorded" : "confirmación operativa de máscara guardada", StringComparison.Ordinal);
        message += "\n" + (en ? "Mask confirmation UTC: " : "Confirmación de máscara UTC: ")
             + selection.ConfirmedUtc.ToString("O", CultureInfo.InvariantCulture) + ". "
             + (en ? "Identity/Rh confirmation and actual application to a new calculation remain separate." : "La confirmación de identidad/Rh y la aplicación real en un cálculo nuevo son independientes.");
        if (DiagnosticAttenuation is { } separate)
            message += "\n" + (en
                ? $"Separate original single-point diagnostic: n={separate.Points}; {separate.Status}. This is NOT the observation count of the confirmed signed-window fit."
                : $"Diagnóstico puntual original independiente: n={separate.Points}; {separate.Status}. NO es el número de observaciones del ajuste firmado de ventana confirmado.");
        return message;
    }
    /// <summary>
    /// The wording states the floor and the need for four points, but only the point count is taken
    /// from the caller.
    /// </summary>
    public static string LimitedAttenuationWarning(int points, string language) => language == "en"
        ? $"Peak assigned, calibration uncertain: only {points} points remain above the diagnostic floor (2% of the initial signal and S/N ≥ 8); four are required for the log fit. Assignment does not validate D or the correction factor, even with high nonlinear-fit R². Review the attenuation before interpreting corrected masses."
        : $"Pico asignado, calibración incierta: solo quedan {points} puntos sobre el umbral diagnóstico (2 % de señal inicial y S/R ≥ 8); el ajuste logarítmico exige cuatro. La asignación no valida D ni el factor corrector, aunque el ajuste no lineal tenga R² alto. Revise la atenuación antes de interpretar las masas corregidas.";
    public bool? RequestedPrimary { get; set; }
    public DateTimeOffset ConfirmedUtc { get; set; }
    public bool RequiresReview { get; set; }
    /// <summary>
    /// Never forces the property into the JSON even at its default value, overriding any
    /// serializer-wide default-skipping setting.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public ReferencePropagationOrigin PropagationOrigin { get; set; }
    /// <summary>
    /// Path and hash pairs that VerifyInputs rechecks. A review is tied to the exact bytes present
    /// at confirmation.
    /// </summary>
    public ReferenceInputHash[] Inputs { get; set; } = [];
    public string ConfirmedBy { get; set; } = "";
    public string Warnings { get; set; } = "";
    /// <summary>Catalogue radius may be copied. Any other radius needs a source or protocol note.</summary>
    public static bool UsesCatalogueRadius(ReferenceCandidate candidate, double radius)
        => candidate.Definition.RadiusAngstrom is { } value && double.IsFinite(radius) && radius > 0
           && Math.Abs(value - radius) < 1e-12;

    /// <summary>
    /// Requires acceptance, a trimmed source of at least 5 characters and trimmed conditions of at
    /// least 15. It discovers and range-checks the experiments, then records the acqus, procs and
    /// 1r paths of each experiment so they can be hashed.
    /// </summary>
    public static ReferenceReview Manual(SampleConfiguration sample, ReferenceSelection reference, string source, string conditions, bool accepted)
    {
        if (!accepted || source.Trim().Length < 5 || conditions.Trim().Length < 15)
            throw new InvalidOperationException(ReferenceText.Pick("Indique fuente/protocolo y condiciones de Rh y confirme la revisión.", "Provide the Rh source/protocol and conditions and confirm the review."));
        var infos = RampDetector.ValidateRange(sample, new BrukerSpectrumService().Discover(sample.DataRoot, sample.ProcessNumber));
        MolecularDomain.Validate(infos);
        var inputs = infos.SelectMany(a => new[]
        {
            Path.Combine(a.Directory, "acqus"),
            Path.Combine(a.Directory, "pdata", sample.ProcessNumber.ToString(), "procs"),
            Path.Combine(a.Directory, "pdata", sample.ProcessNumber.ToString(), "1r")
        });
        // A missing temperature becomes NaN, which makes the average NaN, and that is rejected
        // below. An empty list would make Average throw.
        double temperature = infos.Average(a => a.TemperatureK ?? double.NaN);
        // The whole object, including hashing every input file, is built before the temperature
        // check. An invalid temperature therefore still costs the hashing before the throw.
        var review = new ReferenceReview
        {
            AlgorithmVersion = "manual-evidence-v1",
            ConfirmationMethod = "manual-source-and-conditions",
            CatalogueIdentity = reference.Label,
            ConfirmedIdentityAndConditions = conditions.Trim(),
            UserNote = conditions.Trim(),
            RadiusEvidence = source.Trim(),
            Sources = [source.Trim()],
            Solvent = "CDCl3",
            ReviewedTemperatureK = temperature,
            DataRoot = sample.DataRoot,
            Experiments = sample.ExperimentExpression,
            ProcessNumber = sample.ProcessNumber,
            SpectrumIndex = reference.SpectrumIndex,
            Ppm = reference.Ppm,
            RadiusAngstrom = reference.KnownRadiusAngstrom,
            EncodingInputFingerprint = GradientInput.Fingerprint(sample.GradientInput),
            ConfirmedUtc = DateTimeOffset.UtcNow,
            ConfirmedBy = Environment.UserName,
            Inputs = inputs.Select(p => new ReferenceInputHash(p, TraceabilityService.ComputeFileSha256(p))).ToArray(),
            Warnings = "User-reviewed identity and Rh applicability; fit and calibration still require validation.",
            Extraction = reference.Extraction is null ? null : reference.Extraction with { }
        };
        if (!double.IsFinite(temperature) || temperature <= 0)
            throw new InvalidDataException("Valid acquisition TE required to document reference conditions.");
        // The preview is the experiment with the lowest gradient percent, normally the strongest
        // signal. First throws if no experiments remain.
        var preview = infos.OrderBy(a => a.GradientPercent).First();
        // SpectrumIndex is one-based against the zero-based peak Index, so a peak at Index 41
        // matches SpectrumIndex 42.
        var detected = InternalReferenceRecognition.FindPeaks(new BrukerSpectrumService().Load(sample.DataRoot, preview.Number, sample.ProcessNumber))
            .FirstOrDefault(p => p.Index + 1 == reference.SpectrumIndex);
        // An unmatched peak leaves S/N and width at 0. Validate's overlap tolerance then falls
        // back to its 0.01 ppm minimum.
        review.SignalToNoise = detected?.Snr ?? 0;
        review.WidthPpm = detected?.Width ?? 0;
        review.PreviewExperiment = preview.Number;
        // Runs the full replay, including rehashing the files just hashed. Extraction was copied
        // from the same selection, so it compares equal.
        review.Validate(sample, reference);
        return review;
    }

    public static ReferenceSelection ConfirmCatalogueProtocol(ReferenceScan scan, ReferenceCandidate candidate, double radius, string userNote, bool acknowledged)
        => ConfirmCatalogueProtocol(scan, candidate, radius, userNote, acknowledged, null);

    /// <summary>
    /// Accepts only the exact catalogue radius, within 1e-12, so no source note is needed. The
    /// generated conditions text always exceeds 15 characters, which lets Confirm's note check pass
    /// even when userNote is empty, though acknowledged must still be true. Invariant formatting
    /// renders ppm 0.2 as 0.2000 and the radius with up to 12 significant digits.
    /// </summary>
    public static ReferenceSelection ConfirmCatalogueProtocol(ReferenceScan scan, ReferenceCandidate candidate, double radius, string userNote, bool acknowledged, ReferenceExtractionSpec? extraction)
    {
        if (!UsesCatalogueRadius(candidate, radius))
            throw new InvalidOperationException("A changed or undocumented radius requires a source note.");
        string conditions = $"User accepted catalogue protocol {candidate.Definition.Id}; " +
            $"candidate at {candidate.Ppm.ToString("F4", CultureInfo.InvariantCulture)} ppm; " +
            $"Rh={radius.ToString("G12", CultureInfo.InvariantCulture)} A in {scan.Solvent}. " +
            "No additional bottle/CAS identity supplied by the software.";
        var selection = Confirm(scan, candidate, radius, conditions, acknowledged, extraction);
        // The method tag and user note are overwritten after Confirm, so the stored conditions
        // keep the generated text plus any non-blank user note.
        selection.Review.ConfirmationMethod = "catalogue-protocol-checkbox";
        selection.Review.UserNote = userNote.Trim();
        if (!string.IsNullOrWhiteSpace(userNote))
            selection.Review.ConfirmedIdentityAndConditions += " User note: " + userNote.Trim();
        return selection;
    }

    public static ReferenceSelection Confirm(ReferenceScan scan, ReferenceCandidate candidate, double radius, string note, bool acknowledged)
        => Confirm(scan, candidate, radius, note, acknowledged, null);

    /// <summary>
    /// The checks run before anything is built: membership in the scan, acknowledgement with a note
    /// of at least 15 characters, CDCl3 and solvent match, no analyte overlap, and a finite
    /// positive radius. Then the extraction spec is validated and the scan's input files are
    /// rehashed. Any failure throws, and no selection is returned.
    /// </summary>
    public static ReferenceSelection Confirm(ReferenceScan scan, ReferenceCandidate candidate, double radius, string note, bool acknowledged, ReferenceExtractionSpec? extraction)
    {
        if (!scan.Candidates.Contains(candidate)) throw new InvalidOperationException("Candidate is not from this scan.");
        if (!acknowledged || note.Trim().Length < 15)
            throw new InvalidOperationException(ReferenceText.Pick("Confirme identidad, frasco y condiciones con una nota de al menos 15 caracteres.", "Confirm identity, bottle and conditions in a note of at least 15 characters."));
        if (scan.Solvent != "CDCl3" || !candidate.SolventMatches)
            throw new InvalidOperationException(ReferenceText.Pick("Solo consulta: no se ha validado el modelo de masas/viscosidad para esta matriz.", "Browse only: the mass/viscosity model has not been validated for this matrix."));
        if (candidate.OverlapsAnalyte)
            throw new InvalidOperationException(ReferenceText.Pick("La candidata se solapa con una señal analizada. Revise las selecciones.", "The candidate overlaps an analyte signal. Review selections."));
        if (!double.IsFinite(radius) || radius <= 0) throw new InvalidOperationException("Rh must be finite and positive.");
        extraction?.Validate();
        VerifyInputs(scan.Inputs);
        return new ReferenceSelection
        {
            Label = candidate.Definition.Id == "ttms-lab" ? "TTMS" : candidate.Definition.Id == "cdcl3" ? "CDCl3" : candidate.Definition.Name,
            SpectrumIndex = candidate.SpectrumIndex,
            Ppm = candidate.Ppm,
            KnownRadiusAngstrom = radius,
            Extraction = extraction is null ? null : extraction with { },
            Review = new()
            {
                CatalogueVersion = scan.CatalogueVersion,
                AlgorithmVersion = scan.AlgorithmVersion,
                EncodingInputFingerprint = GradientInput.Fingerprint(scan.Sample.GradientInput),
                DiagnosticXAxisTitle = scan.EncodingXAxisTitle,
                CatalogueId = candidate.Definition.Id,
                CatalogueIdentity = candidate.Definition.Identity,
                ConfirmedIdentityAndConditions = note.Trim(),
                UserNote = note.Trim(),
                RadiusEvidence = candidate.Definition.Evidence + ": " + candidate.Definition.Conditions,
                Sources = candidate.Definition.Sources,
                Solvent = scan.Solvent,
                DataRoot = scan.Sample.DataRoot,
                Experiments = scan.Sample.ExperimentExpression,
                ProcessNumber = scan.Sample.ProcessNumber,
                PreviewExperiment = scan.Spectrum.ExperimentNumber,
                SpectrumIndex = candidate.SpectrumIndex,
                Ppm = candidate.Ppm,
                RadiusAngstrom = radius,
                CatalogueRadiusAngstrom = candidate.Definition.RadiusAngstrom,
                SignalToNoise = candidate.SignalToNoise,
                WidthPpm = candidate.WidthPpm,
                SlopeRatioToAnalytes = candidate.SlopeRatioToAnalytes,
                DiagnosticAttenuation = candidate.Attenuation,
                Warnings = candidate.Diagnostic,
                ConfirmedUtc = DateTimeOffset.UtcNow,
                ConfirmedBy = Environment.UserName,
                Inputs = scan.Inputs,
                Extraction = extraction is null ? null : extraction with { }
            }
        };
    }

    /// <summary>
    /// The checks run from cheapest to costliest, and file hashing comes last and is optional.
    /// Extraction specs must be equal, or both carry manual selections with equal
    /// ScientificReliability hashes. With a window centred at 0.00 ppm and half-width 0.05, an
    /// enabled analyte at 0.03 ppm is rejected.
    /// </summary>
    public void Validate(SampleConfiguration sample, ReferenceSelection reference, bool checkFiles = true)
    {
        Extraction?.Validate();
        reference.Extraction?.Validate();
        if (!Equals(Extraction, reference.Extraction)
            && !(Extraction?.ManualSelection is not null && reference.Extraction?.ManualSelection is not null
                 && ScientificReliability.Hash(Extraction) == ScientificReliability.Hash(reference.Extraction)))
            throw new InvalidOperationException("Reference extraction changed after review. Confirm the fixed raw ppm window again.");
        if (reference.Extraction is { } window && sample.Peaks.Any(p => p.Enabled && Math.Abs(p.Ppm - window.CenterPpm) <= window.HalfWidthPpm))
            throw new InvalidOperationException("The shared raw-reference window overlaps a selected analyte; review its fixed ppm limits.");
        // An empty stored fingerprint, as in reviews that never set one, skips this check.
        if (EncodingInputFingerprint.Length > 0 && EncodingInputFingerprint != GradientInput.Fingerprint(sample.GradientInput))
            throw new InvalidOperationException("Encoding input changed after reference recognition. Rescan and confirm the reference for this ramp.");
        // Data roots are compared as full paths with trailing separators trimmed and case ignored.
        // Experiments are compared as parsed sequences rather than text, while ppm and radius must
        // match exactly. A set RequiresReview flag alone forces reconfirmation.
        if (RequiresReview || Solvent != "CDCl3" || !Path.GetFullPath(DataRoot).TrimEnd('\\', '/').Equals(Path.GetFullPath(sample.DataRoot).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
            || !ExperimentExpression.Parse(Experiments).SequenceEqual(ExperimentExpression.Parse(sample.ExperimentExpression))
            || ProcessNumber != sample.ProcessNumber || SpectrumIndex != reference.SpectrumIndex
            || Ppm != reference.Ppm || RadiusAngstrom != reference.KnownRadiusAngstrom)
            throw new InvalidOperationException(ReferenceText.Pick("Referencia asistida pendiente de revisión en esta rampa. Abra Sugerir referencias y confirme de nuevo.", "Assisted reference needs review in this ramp. Open Suggest references and confirm again."));
        // The overlap tolerance is half the stored width with a 0.01 ppm floor: width 0.03 gives
        // 0.015 and width 0.01 gives 0.01.
        if (sample.Peaks.Any(p => p.Enabled && Math.Abs(p.Ppm - reference.Ppm) <= Math.Max(.01, WidthPpm / 2)))
            throw new InvalidOperationException("Assisted reference overlaps a selected analyte; rescan.");
        if (checkFiles) VerifyInputs(Inputs);
    }

    /// <summary>
    /// Throws IOException on the first missing file or hash mismatch. An empty set of inputs
    /// passes.
    /// </summary>
    public static void VerifyInputs(IEnumerable<ReferenceInputHash> inputs)
    {
        foreach (var input in inputs)
            if (!File.Exists(input.Path) || TraceabilityService.ComputeFileSha256(input.Path) != input.Sha256)
                throw new IOException(ReferenceText.Pick("Los datos cambiaron tras la sugerencia. Vuelva a reconocer el espectro.", "Data changed after recognition. Rescan the spectrum."));
    }
}
