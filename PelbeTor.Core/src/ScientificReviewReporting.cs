/*
 * Turns typed scientific review objects, or their JSON envelopes, into line-oriented plain-text
 * reports in Spanish or English, while the full values stay in the JSON. SpecificSummary is the
 * hub. It dispatches on a kind string and unwraps nested "result" objects. It then either
 * deserializes into a typed model and hands it to BenchmarkSummary, ExchangeSummary, the family
 * summaries or another type's Describe, or builds lines itself from raw JSON through the
 * case-insensitive Property lookup and the Items, Field and Short helpers.
 * AdvancedUncertaintySummary handles the three advanced uncertainty kinds the same raw-JSON way.
 * Each builder localizes labels with a small chooser, formats numbers with a fixed culture and
 * significant-digit format, caps list and text lengths, and joins lines with "\n".
 */
using System.Globalization;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Language-complete textual mirror of typed scientific reviews. Full values and JSON are retained separately.</summary>
public static partial class ScientificReviewReporting
{
    /// <summary>
    /// Validates the document first, so an invalid document throws before the language is checked.
    /// It then builds a fixed header from the plan, followed by optional frozen-protocol,
    /// phase-result and run-result blocks, each added only when its source is present. Lines are
    /// joined with "\n" and there is no trailing newline. SpecificSummary returns this text
    /// unchanged for the "scientific-benchmark" kind.
    /// </summary>
    public static string BenchmarkSummary(BenchmarkReviewDocument document, string language)
    {
        document.Validate();
        // The comparison is exact and case-sensitive: "es" and "en" pass, while "ES", "es-ES" or
        // null throw ArgumentException.
        if (language != "es" && language != "en")
        {
            throw new ArgumentException("Unsupported benchmark report language.");
        }
        // The single flag drives both the label choice through L and the number culture below.
        bool es = language == "es";
        // The culture only changes number formatting inside N: 1.5 prints as "1,5" for Spanish and
        // "1.5" for English. Labels come from L, not from the culture.
        CultureInfo culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        string L(string spanish, string english) => es ? spanish : english;
        // Nullable values print with six significant digits, and null prints as the localized word
        // for unknown instead of an empty string. Example: 0.000123456789 becomes "0,000123457" in
        // Spanish, since G6 keeps fixed notation down to an exponent of -5.
        string N(double? value) => value?.ToString("G6", culture) ?? L("desconocido", "unknown");
        BenchmarkPlan plan = document.Plan;
        // The reported phase result falls back in order: the document's own PhaseResult, then the
        // run's Test phase, then the frozen protocol's Selection phase. If none exists, the whole
        // per-method block is skipped.
        BenchmarkPhaseResult? result = document.PhaseResult ?? document.RunResult?.Test ?? document.FrozenProtocol?.Selection;
        // The frozen protocol prefers the document's own copy over the one inside RunResult, so a
        // document carrying only a RunResult still reports its seal and selection hashes.
        BenchmarkFrozenProtocol? frozen = document.FrozenProtocol ?? document.RunResult?.Frozen;
        // These header lines are written for every document regardless of stage. ReferenceFactor
        // and TemperatureFactor pass through N, so a null factor prints as unknown rather than
        // zero.
        var lines = new List<string>
        {
            L("BENCHMARK SINTÉTICO · no es validación experimental ni clasificación universal.",
              "SYNTHETIC BENCHMARK · not experimental validation or universal ranking."),
            L("Etapa: ", "Stage: ") + document.Stage + L(" · plan SHA-256: ", " · plan SHA-256: ") + plan.Fingerprint,
            L("Escenarios: ", "Scenarios: ") + string.Join(", ", plan.Scenarios),
            L("Recetas: ", "Recipes: ") + string.Join(", ", plan.Recipes.Select(r => r.Id)),
            L("Partición fijada antes de generar observaciones: ", "Partition fixed before generating observations: ") + plan.PartitionProtocol,
            L("Corrección de eje: ", "Axis correction: ") + plan.CorrectionProtocol + " · fRef=" + N(plan.ReferenceFactor)
                + " × fT=" + N(plan.TemperatureFactor),
            L("Métrica de forma: ", "Shape metric: ") + plan.WassersteinCoordinate,
            L("Intervalos con receta fija: condicionados; cobertura por preparaciones independientes y Wilson 95 %, no incertidumbre total.",
              "Fixed-recipe intervals: conditional; coverage over independent preparations with 95% Wilson bounds, not total uncertainty.")
        };
        // The frozen block prints the seal and selection hashes, then the recipe ids frozen for
        // the test stage in stored order, then the protocol's own notice.
        if (frozen is not null)
        {
            lines.Add(L("Sello local SHA-256: ", "Local seal SHA-256: ") + frozen.SealHash);
            lines.Add(L("Selección SHA-256: ", "Selection SHA-256: ") + frozen.SelectionHash);
            // These ids come from the frozen protocol and can be a subset of the full recipe list
            // printed in the header.
            lines.Add(L("Recetas congeladas para TEST: ", "Recipes frozen for TEST: ") + string.Join(", ", frozen.SelectedRecipeIds));
            // Notice texts from the protocol, result and run are copied verbatim in their stored
            // language, unlike the localized labels around them.
            lines.Add(frozen.Notice);
        }
        if (result is not null)
        {
            lines.Add(L("Revisión / motor: ", "Revision / engine: ") + result.Revision + " / " + result.EngineHash);
            // Only the first 24 summaries are printed, four lines each, so this block holds at
            // most 96 summary lines. The note added below tells the reader that the rest remain in
            // JSON.
            foreach (BenchmarkMethodSummary summary in result.Summaries.Take(24))
            {
                // The Covered/Total pair and the Wilson bounds are read straight from the stored
                // BinomialCoverage; nothing is recomputed here.
                BinomialCoverage coverage = summary.CoverageAllIndependentPreparations;
                lines.Add($"{summary.RecipeId} / {summary.Scenario} · n={summary.Trials}; "
                    + L("preparaciones", "preparations") + $"={summary.Preparations}; "
                    + L("ejecutadas", "executed") + $"={summary.Executed}; "
                    + L("convergidas", "converged") + $"={summary.Converged}; "
                    + L("fallidas o no convergidas", "failed or nonconverged") + $"={summary.FailedOrNonconverged}");
                // Each metric passes through N, so a null mean prints as unknown rather than as
                // zero.
                lines.Add(L("Sesgo D relativo firmado", "Signed relative D bias") + "=" + N(summary.MeanRelativeDBias)
                    + "; " + L("error D relativo absoluto medio", "mean absolute relative D error") + "=" + N(summary.MeanAbsoluteRelativeDError)
                    + "; " + L("error reservado", "reserved error") + "=" + N(summary.MeanReservedRelativeError)
                    + "; Wasserstein=" + N(summary.MeanShapeWassersteinLogD9) + "; " + L("error amplitud total", "total amplitude error")
                    + "=" + N(summary.MeanTotalAmplitudeRelativeError) + "; " + L("error minoritaria", "minor-component error") + "=" + N(summary.MeanMinorAbsoluteError));
                // The mean time carries no label and is followed only by " s"; a null time prints
                // as "unknown s".
                lines.Add(L("Componentes falsos", "False components") + "=" + N(summary.MeanFalseComponents)
                    + "; " + L("borde", "edge") + "=" + N(summary.MeanEdgeFraction) + "; " + N(summary.MeanTimeSeconds)
                    + " s; " + L("bytes gestionados", "managed bytes") + "=" + N(summary.MeanManagedAllocatedBytes));
                // CoverageUnavailable is shown next to the coverage fraction, and PromotionStatus
                // is appended in its default string form without localization.
                lines.Add(L("Cobertura", "Coverage") + $"={coverage.Covered}/{coverage.Total}; Wilson95=[{N(coverage.WilsonLower95)}, {N(coverage.WilsonUpper95)}]; "
                    + L("no disponibles", "unavailable") + $"={summary.CoverageUnavailable}; {summary.PromotionStatus}");
            }
            // The check uses the full array length, so exactly 24 summaries print all rows without
            // the note, while 25 print 24 rows plus the note.
            if (result.Summaries.Length > 24)
            {
                lines.Add(L("Resumen acotado a 24 filas; todas las cifras y ensayos se conservan en JSON.",
                    "Summary bounded to 24 rows; all figures and trials remain in JSON."));
            }
            // Unlike the summary rows, these two lines scan every trial, not just the first 24.
            // Distinct collapses repeated values, so three trials with the same status yield one
            // entry. An empty trial list leaves only the label.
            lines.Add(L("Compatibilidad con ruido: ", "Noise compatibility: ")
                + string.Join("; ", result.Trials.Select(t => t.Solver.NoiseCompatibility).Distinct()));
            lines.Add(L("Identificabilidad: ", "Identifiability: ")
                + string.Join("; ", result.Trials.Select(t => t.Solver.Identifiability).Distinct()));
            // The result's notice follows the identifiability line, again in its stored language.
            lines.Add(result.Notice);
        }
        // Run-level availability, external comparator and experimental validation statuses are
        // added only for documents carrying a RunResult, even when the phase result above came
        // from elsewhere.
        if (document.RunResult is not null)
        {
            lines.Add(L("Disponibilidad real: ", "Actual availability: ") + document.RunResult.Availability);
            lines.Add(L("Comparador externo: ", "External comparator: ") + document.RunResult.ExternalComparatorStatus);
            lines.Add(L("Validación experimental: ", "Experimental validation: ") + document.RunResult.ExperimentalValidation);
            lines.Add(document.RunResult.Notice);
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Checks a whole collection: a null collection or a null entry throws InvalidDataException,
    /// each record validates itself, and identifiers must be unique. A record's own Validate runs
    /// before the duplicate check, so an invalid duplicate reports its own error first. Nothing is
    /// returned; success means no exception was thrown.
    /// </summary>
    public static void Validate(IEnumerable<ScientificReviewRecord> records)
    {
        if (records is null)
        {
            throw new InvalidDataException("Scientific reviews collection cannot be null.");
        }
        // Ordinal comparison means identifiers match only when every character code is equal, so
        // "A" and "a" are distinct and no culture or case folding applies.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (ScientificReviewRecord record in records)
        {
            if (record is null) throw new InvalidDataException("Empty scientific review.");
            record.Validate();
            // HashSet.Add returns false for an identifier already seen, which raises the duplicate
            // error on its second occurrence.
            if (!ids.Add(record.Id)) throw new InvalidDataException("Duplicate scientific review identifier.");
        }
    }

    /// <summary>
    /// Exposes ScientificHelpEngine.ConfigurationKey for a project's sample and settings; the form
    /// of the key is decided there.
    /// </summary>
    public static string ResinContext(AnalysisProject project) =>
        ScientificHelpEngine.ConfigurationKey(project.Sample, project.Settings);

    /// <summary>
    /// Flattens JSON into "path: value" lines. Objects recurse with dotted paths, arrays report
    /// only their length, and scalars print their text cut at 500 characters. At most 32 lines are
    /// produced, and nothing deeper than three property levels below the start. If the root object
    /// has a "result" property, found case-sensitively here, the walk starts inside it with the
    /// path prefix "result".
    /// </summary>
    private static string Summary(JsonElement result, bool es)
    {
        var lines = new List<string>();
        // count is captured by Walk's closure, so the 32-line cap covers the whole tree rather
        // than each branch separately.
        int count = 0;

        void Walk(JsonElement value, string path, int depth)
        {
            // The cap is tested on entry, so once 32 lines exist every later call returns at once,
            // even if an object still has properties left. Depth counts property nesting:
            // properties at depths 1 to 3 are read, and a property at depth 4 returns without
            // output.
            if (count >= 32 || depth > 3)
            {
                return;
            }
            if (value.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty property in value.EnumerateObject())
                {
                    // The first level gets no leading dot. Example:
                    // {"result":{"a":{"b":1},"c":[1,2]}} yields "result.a.b: 1" and "result.c: 2
                    // records (JSON)".
                    Walk(property.Value, path.Length == 0 ? property.Name : path + "." + property.Name, depth + 1);
                }
            }
            else if (value.ValueKind == JsonValueKind.Array)
            {
                // Array contents are never opened, so an array costs exactly one line whatever it
                // holds.
                lines.Add(path + ": " + value.GetArrayLength() + (es ? " registros (JSON)" : " records (JSON)"));
                count++;
            }
            else
            {
                string text = value.ToString();
                // Text longer than 500 characters keeps its first 500 and gains an ellipsis;
                // shorter scalars print exactly as JsonElement.ToString gives them.
                lines.Add(path + ": " + (text.Length > 500 ? text[..500] + "…" : text));
                count++;
            }
        }

        if (result.ValueKind == JsonValueKind.Object && result.TryGetProperty("result", out JsonElement content))
        {
            // Starting at depth 0 means the envelope's "result" level does not use up one of the
            // three property levels.
            Walk(content, "result", 0);
        }
        else
        {
            // Without a "result" property the walk starts at the root with an empty path, so
            // first-level names have no prefix.
            Walk(result, "", 0);
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Validates the evidence, then rejects any language other than exact "es" or "en". The output
    /// starts with a line chosen by whether an original extraction exists, followed by hashes,
    /// cache state and a fixed caveat. Then come the optional extraction block, both environments,
    /// one line per method review, one per diagnostic, and a closing statement. SpecificSummary
    /// appends one newline to this text.
    /// </summary>
    public static string ExchangeSummary(ScientificExchangeReplayEvidence evidence, string language)
    {
        evidence.Validate();
        if (language != "es" && language != "en")
        {
            throw new ArgumentException("Unsupported report language.");
        }
        bool es = language == "es";
        string L(string spanish, string english) => es ? spanish : english;
        var lines = new List<string>
        {
            evidence.OriginalExtraction is null
                ? L("Replay desde atenuación conservada; NO reconstrucción de FID.", "Replay from retained attenuation; NOT FID reconstruction.")
                : L("Replay v2 desde bytes originales procesados; reextracción firmada verificada; NO reconstrucción de FID.",
                    "v2 replay from original processed bytes; verified signed re-extraction; NOT FID reconstruction."),
            L("Revisión padre: ", "Parent revision: ") + evidence.ParentId + " · SHA-256 " + evidence.ParentManifestHash,
            L("Entrada: ", "Input: ") + evidence.InputHash,
            L("Receta: ", "Recipe: ") + evidence.RecipeHash,
            L("Calibración: ", "Calibration: ") + evidence.CalibrationHash,
            L("Motor original: ", "Original engine: ") + evidence.OriginalEngineHash,
            L("Motor ejecutado: ", "Executed engine: ") + evidence.ExecutedEngineHash,
            L("Recuperado de caché: ", "Recovered from cache: ") + (evidence.CacheHit ? L("sí", "yes") : L("no", "no")),
            L("Compatibilidad con ruido e identificabilidad no establecidas por un replay o un hash.",
              "Noise compatibility and identifiability are not established by replay or a hash.")
        };
        // The pattern binds the non-null extraction, so its hashes, per-acquisition bin counts and
        // maximum relative difference print in stored order.
        if (evidence.OriginalExtraction is { } extraction)
        {
            lines.Add(L("Receta de extracción SHA-256: ", "Extraction recipe SHA-256: ") + extraction.RecipeHash);
            lines.Add(L("Inventario de bytes fuente SHA-256: ", "Source byte inventory SHA-256: ") + extraction.SourceBytesHash);
            lines.Add(L("Señal reextraída SHA-256: ", "Re-extracted signal SHA-256: ") + extraction.ExtractedSignalHash);
            lines.Add(L("Bins por adquisición: ", "Bins per acquisition: ") + string.Join(", ", extraction.SelectedBinCounts));
            // This value uses the invariant culture with six significant digits, so it always has
            // a dot decimal separator, unlike the culture-specific numbers in the other report
            // builders.
            lines.Add(L("Diferencia máxima relativa: ", "Maximum relative difference: ") + extraction.MaximumRelativeDifference.ToString("G6", CultureInfo.InvariantCulture));
            lines.Add(L("b y filas del kernel conservados; correcciones en extracción = 0. fRef y fT se aplican una vez al eje completo del resultado.",
                "Preserved b and kernel rows; corrections in extraction = 0. fRef and fT are applied once to the full result axis."));
            lines.Add(L("No FFT, fase, línea base, alineamiento ni normalización por señal implícitos. La coincidencia no valida el procesado ni el experimento.",
                "No implicit FFT, phase, baseline, alignment or signal normalization. Agreement does not validate processing or the experiment."));
        }
        // The two-element tuple array gives both environments one formatting path. A null
        // environment prints the localized unknown text instead of any fields, so a missing
        // original environment shows as absent rather than being filled from the executed one.
        foreach ((string prefix, ScientificExchangeNumericalEnvironment? environment) in new[]
        {
            (L("Entorno original: ", "Original environment: "), evidence.OriginalEnvironment),
            (L("Entorno ejecutado: ", "Executed environment: "), evidence.ExecutedEnvironment)
        })
        {
            lines.Add(prefix + (environment is null
                ? L("desconocido, no inferido retrospectivamente", "unknown, not retrospectively inferred")
                : environment.NumericalProvider + " · " + environment.FrameworkDescription + " · " + environment.ProcessArchitecture
                    + " · " + L("hilos ", "threads ") + environment.MaxDegreeOfParallelism + " · SHA-256 " + environment.Fingerprint));
        }
        // One line per method in stored order; Converged and Status print in their default string
        // form without localization.
        foreach (MethodReview method in evidence.Review.Methods)
        {
            lines.Add(method.Method + " · " + L("convergió: ", "converged: ") + method.Converged + " · " + method.Status);
        }
        // Diagnostics print as "code · severity: message" in stored order, with no filtering by
        // severity.
        lines.AddRange(evidence.Diagnostics.Select(d => d.Code + " · " + d.Severity + ": " + d.Message));
        // The closing line is added for every replay, with or without an extraction.
        lines.Add(L("Nueva revisión separada. No sustituye originales, calibraciones históricas ni resultados aceptados; no aporta validación experimental.",
            "Separate new revision. Does not replace originals, historical calibrations or accepted results; does not provide experimental validation."));
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Validates the profile and renders it without a language check: any language value other than
    /// exactly "es", including null, produces English. Numbers use nine significant digits in the
    /// chosen culture, and a null number prints as unknown. The header block is followed by one
    /// line per validation cohort and per validation point, then missing items, limitations,
    /// references and a closing statement.
    /// </summary>
    public static string FamilyProfileSummary(FamilyCalibrationProfile profile, string language = "es")
    {
        // Validation runs before any formatting, so an invalid profile throws instead of producing
        // a partial report.
        profile.Validate();
        bool es = language == "es";
        CultureInfo culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        string L(string spanish, string english) => es ? spanish : english;
        // Example: 1.23456789012e-9 prints as "1,23456789E-09" in Spanish, because G9 keeps nine
        // digits and switches to exponent notation below 1e-5.
        string N(double? value) => value?.ToString("G9", culture) ?? L("desconocida", "unknown");
        // Metadata and declared domain come from the profile's input, while the usable-support
        // line further down comes from the profile's own D9 and Da bounds, so the two ranges can
        // differ.
        FamilyCalibrationMetadata metadata = profile.Input.Metadata;
        FamilyCalibrationDomain domain = profile.Input.Domain;
        var lines = new List<string>
        {
            L("PERFIL POR FAMILIA · revisión ", "FAMILY PROFILE · revision ") + profile.Revision
                + " · SHA-256 " + profile.IntegrityHash,
            L("Ecuación literal: ", "Literal equation: ") + profile.Equation,
            L("Ecuación canónica: ", "Canonical equation: ") + profile.CanonicalEquation,
            L("Familia / arquitectura: ", "Family / architecture: ") + metadata.Family + " / " + metadata.Architecture,
            L("Disolvente / señal / instrumento / protocolo: ", "Solvent / signal / instrument / protocol: ")
                + metadata.Solvent + " / " + metadata.Signal + " / " + metadata.Instrument + " / " + metadata.Protocol,
            L("Referencia M: ", "M reference: ") + metadata.MassReferenceKind + " · " + metadata.MassReferenceMethod + " · " + metadata.MassUnit,
            L("Dominio declarado: D ", "Declared domain: D ") + $"[{N(domain.MinimumD)}, {N(domain.MaximumD)}] "
                + metadata.DiffusionUnit + "; M [" + N(domain.MinimumMass) + ", " + N(domain.MaximumMass) + "] " + metadata.MassUnit
                + "; T [" + N(domain.MinimumTemperatureK) + ", " + N(domain.MaximumTemperatureK) + "] K; C ["
                + N(domain.MinimumConcentration) + ", " + N(domain.MaximumConcentration) + "] " + metadata.ConcentrationUnit,
            L("Soporte utilizable (intersección con entrenamiento): D ", "Usable support (training intersection): D ") + $"[{N(profile.MinimumD9)}, {N(profile.MaximumD9)}] ×10⁻⁹ m²/s; M ["
                + N(profile.MinimumMassDa) + ", " + N(profile.MaximumMassDa) + "] Da",
            L("Origen de dominio: ", "Domain evidence: ") + domain.Evidence,
            L("Partición previa por preparación / lote: ", "Prior preparation / lot split: ") + profile.Partition.AssignmentHash
                + " · " + profile.Partition.CreatedUtc + " · " + profile.Partition.Evidence,
            L("Ajuste con errores en D y M; modelo: ", "Errors-in-D-and-M fit; model: ") + profile.Input.MeasurementModel
                + " · " + profile.Engine,
            L("Covarianza condicional de parámetros [pendiente, intercepto D9]: ", "Conditional parameter covariance [slope, D9 intercept]: ")
                + (profile.ParameterCovariance is { } parameterCovariance ? string.Join(" / ", parameterCovariance.Select(row => "[" + string.Join(", ", row.Select(v => N(v))) + "]")) : L("desconocida", "unknown"))
                + " · " + profile.ParameterCovarianceStatus,
            L("Covarianzas de medidas: ", "Measurement covariance: ") + profile.Input.CovarianceEvidence,
            $"execution={profile.ExecutionStatus}; convergence={profile.ConvergenceStatus}; noise={profile.NoiseCompatibility}; identifiability={profile.Identifiability}; experimental-validation={profile.ExperimentalValidation}; requires_review={profile.RequiresReview}",
            $"objective={N(profile.Objective)}; df={profile.DegreesOfFreedom}; p={N(profile.CompatibilityPValue)}; iterations={profile.Iterations}",
            L("Procedencia: ", "Provenance: ") + metadata.Origin + " · " + metadata.Provenance,
            L("Arquitectura: ", "Architecture: ") + (string.IsNullOrWhiteSpace(metadata.ArchitectureSpecificEvidence)
                ? L("sin evidencia específica: masa aparente, incluidas estrellas y cepillos", "no specific evidence: apparent mass, including stars and brushes")
                : metadata.ArchitectureSpecificEvidence)
        };
        // Cohort lines use fixed English field names in both languages; only the numeric values
        // follow the culture.
        foreach (FamilyCalibrationValidation cohort in profile.Validation)
        {
            lines.Add($"{cohort.Role}: n={cohort.Total}; in-domain={cohort.InDomain}; outside-domain={cohort.OutsideDomain}; " +
                $"RMSE log10(M)={N(cohort.RmseLog10Mass)}; bias={N(cohort.MeanErrorLog10Mass)}; max |relative error|={N(cohort.MaximumAbsoluteRelativeError)}; {cohort.Status}");
        }
        // One line per validation point, in stored order and with no cap, reporting reference and
        // estimated masses and both error measures.
        foreach (FamilyCalibrationValidationPoint point in profile.ValidationPoints)
        {
            lines.Add($"{point.Id} · {point.Role}: {point.State}; Mref={N(point.ReferenceMassDa)} Da; M={N(point.EstimatedMassDa)} Da; " +
                $"error log10(M)={N(point.ErrorLog10Mass)}; relative error={N(point.RelativeMassError)}; shared-training-errors={point.SharesTrainingErrors}");
        }
        // Each missing item gets a localized "unknown" prefix; limitations are added verbatim, and
        // references get a localized prefix.
        lines.AddRange(profile.Missing.Select(v => L("Desconocido: ", "Unknown: ") + v));
        lines.AddRange(profile.Limitations);
        lines.AddRange(metadata.References.Select(v => L("Referencia: ", "Reference: ") + v));
        // The closing statement always comes last, after the references.
        lines.Add(L("El RMSE reservado no es incertidumbre individual ni validación absoluta. Perfil íntegro, medidas, incertidumbres y covarianzas completas conservados en JSON. Los perfiles históricos no se migran automáticamente.",
            "Reserved RMSE is not individual uncertainty or absolute validation. Complete profile, measurements, uncertainties and covariances are retained in JSON. Historical profiles are not automatically migrated."));
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Validates the revision, prints the full family profile report for its embedded profile, then
    /// appends the molecular block after a blank line. The profile is validated again inside
    /// FamilyProfileSummary. As there, only "es" gives Spanish and every other value gives English.
    /// </summary>
    public static string FamilyMolecularSummary(FamilyMolecularRevision revision, string language = "es")
    {
        revision.Validate();
        bool es = language == "es";
        CultureInfo culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        string L(string spanish, string english) => es ? spanish : english;
        // Uses the same nine-significant-digit formatting as the profile report, so numbers in
        // both halves read alike.
        string N(double? v) => v?.ToString("G9", culture) ?? L("desconocido", "unknown");
        // A null CoefficientContribution prints as unavailable; otherwise only its output count is
        // shown, so 40 outputs print "40 bins, full covariance in JSON". Molecular.Describe
        // receives the raw language string.
        return FamilyProfileSummary(revision.Profile, language) + "\n\n"
            + L("NUEVA REVISIÓN MOLECULAR · ", "NEW MOLECULAR REVISION · ") + revision.Revision + "\n"
            + $"D: fReference={N(revision.Source.ReferenceFactor)} × fTemperature={N(revision.Source.TemperatureFactor)} "
            + L("ya aplicados UNA vez al eje completo", "already applied ONCE to the full axis") + "\n"
            + "M(mean D)=" + N(revision.CentralDiffusionMass.MassDa) + " Da · "
            + L("estimador central aparente, NO Mn/Mw", "apparent central estimator, NOT Mn/Mw") + "\n"
            + revision.Molecular.Describe(language) + "\n"
            + L("Ponderación y fuente: ", "Weighting and evidence: ") + revision.Molecular.ResponseBasis + " · " + revision.ResponseEvidence + "\n"
            + L("Contribución conjunta de coeficientes (condicionada; no incertidumbre total): ", "Joint coefficient contribution (conditional; not total uncertainty): ")
            + (revision.CoefficientContribution is null ? L("no disponible", "unavailable") : revision.CoefficientContribution.Outputs.Length + L(" bins, covarianza completa en JSON", " bins, full covariance in JSON")) + "\n"
            + $"execution={revision.ExecutionStatus}; convergence={revision.ConvergenceStatus}; noise={revision.NoiseCompatibility}; identifiability={revision.Identifiability}; experimental-validation={revision.ExperimentalValidation}; requires_review={revision.RequiresReview}\n"
            + revision.Notice;
    }

    /// <summary>
    /// Any kind other than "family-calibration-v2" deserializes as a molecular revision;
    /// SpecificSummary routes only that kind and "family-molecular" here. A JSON null root makes
    /// Deserialize return null, which becomes InvalidDataException. Both branches end with a blank
    /// line.
    /// </summary>
    private static string FamilySummary(string kind, JsonElement result, string language) =>
        kind == "family-calibration-v2"
            ? FamilyProfileSummary(JsonSerializer.Deserialize<FamilyCalibrationProfile>(result, JsonDefaults.Options)
                ?? throw new InvalidDataException("Empty family profile."), language) + "\n\n"
            : FamilyMolecularSummary(JsonSerializer.Deserialize<FamilyMolecularRevision>(result, JsonDefaults.Options)
                ?? throw new InvalidDataException("Empty molecular family revision."), language) + "\n\n";

    /// <summary>
    /// Renders one review envelope by kind. Exchange replays read the whole envelope, and every
    /// other kind first unwraps up to three nested "result" objects. Typed kinds deserialize and
    /// return their describer's text directly, while raw-JSON kinds collect lines that end with a
    /// blank line. An unrecognized kind returns an empty string.
    /// </summary>
    private static string SpecificSummary(string kind, JsonElement envelope, bool es, CultureInfo culture)
    {
        if (kind == "exchange-replay")
        {
            // The whole envelope is deserialized for replays, so replay fields are read from the
            // envelope root, not from under "result".
            ScientificExchangeReplayEvidence evidence = JsonSerializer.Deserialize<ScientificExchangeReplayEvidence>(envelope, JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing replay evidence.");
            return ExchangeSummary(evidence, es ? "es" : "en") + "\n";
        }
        JsonElement result = envelope;
        // The loop stops at the first level whose "result" is missing or not an object, so an
        // array or scalar "result" stays in place. Example: {"result":{"result":{"x":1}}} unwraps
        // twice to {"x":1}, while a fourth nested level would be left wrapped.
        for (int i = 0; i < 3 && Property(result, "result", out JsonElement inner) && inner.ValueKind == JsonValueKind.Object; i++)
        {
            result = inner;
        }
        // lines is shared by the Notice and Uncertainty helpers, which append to it in call order.
        var lines = new List<string>();
        // Text is shortened before translation, so the limit applies to the stored text, not to
        // the translated output.
        string Translate(JsonElement v, int limit = 300) => UiText.TranslateDisplay(Short(v.ToString(), limit), es ? "es" : "en");
        string Localized(string spanish, string english) => es ? spanish : english;
        // This local Items always reads from the unwrapped result, not from an element passed in.
        // Elements beyond the limit are ignored, and a missing or non-array property yields
        // nothing.
        IEnumerable<JsonElement> Items(string name, int limit) => Property(result, name, out JsonElement values) && values.ValueKind == JsonValueKind.Array
            ? values.EnumerateArray().Take(limit)
            : Array.Empty<JsonElement>();
        // Only finite JSON numbers print. A number stored as a string such as "3", a null or a
        // missing property prints "—". The default is seven significant digits in the report
        // culture.
        string Number(JsonElement value, string name, string format = "G7")
            => Property(value, name, out JsonElement number) && number.ValueKind == JsonValueKind.Number && number.TryGetDouble(out double n) && double.IsFinite(n)
                ? n.ToString(format, culture) : "—";
        // This local Field translates through UiText after shortening, unlike the static Field
        // used by AdvancedUncertaintySummary, which only shortens.
        string Field(JsonElement value, string name, int limit = 300)
            => Property(value, name, out JsonElement field) ? Translate(field, limit) : "—";
        // Only JSON true or false count; the string "true" or the numbers 0 and 1 print "—".
        string Bool(JsonElement value, string name)
            => Property(value, name, out JsonElement field) && (field.ValueKind is JsonValueKind.True or JsonValueKind.False)
                ? (field.GetBoolean() ? Localized("sí", "yes") : Localized("no", "no")) : "—";
        // The notice is translated from at most 1800 stored characters, and a missing notice adds
        // nothing.
        void Notice(JsonElement value)
        {
            if (Property(value, "notice", out JsonElement notice))
            {
                lines.Add(Translate(notice, 1800));
            }
        }
        // Input rows are read from the unwrapped result through the local Items, while the missing
        // and correlation lists come from the argument; the callers here pass the result itself.
        // At most eight inputs and twelve missing names are shown, each name cut at 100
        // characters.
        void Uncertainty(JsonElement value)
        {
            foreach (JsonElement input in Items("inputs", 8))
            {
                lines.Add(Field(input, "name", 80) + ": " + Number(input, "value") + "; u(k=1)=" + Number(input, "standardUncertainty")
                    + "; " + Localized("fuente", "source") + "=" + Field(input, "evidence", 180));
            }
            if (Property(value, "missing", out JsonElement missing) && missing.ValueKind == JsonValueKind.Array && missing.GetArrayLength() > 0)
            {
                lines.Add(Localized("Fuentes desconocidas (no se sustituyen por cero): ", "Unknown inputs (not converted to zero): ")
                    + string.Join("; ", missing.EnumerateArray().Take(12).Select(v => Short(v.ToString(), 100))));
            }
            // Correlations print only for 1 to 8 rows, and only when every row is an array whose
            // length equals the row count, that is, a square matrix. Example: [[1,0.5],[0.5,1]]
            // prints "[1, 0,5] / [0,5, 1]" in Spanish, while a 3×2 matrix or nine rows print
            // nothing.
            if (Property(value, "correlations", out JsonElement correlations)
                && correlations.ValueKind == JsonValueKind.Array && correlations.GetArrayLength() is > 0 and <= 8)
            {
                JsonElement[] rows = correlations.EnumerateArray().ToArray();
                if (rows.All(r => r.ValueKind == JsonValueKind.Array && r.GetArrayLength() == rows.Length))
                {
                    lines.Add(Localized("Correlaciones declaradas: ", "Declared correlations: ")
                        + string.Join(" / ", rows.Select(r => "[" + string.Join(", ", r.EnumerateArray().Select(v =>
                            v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double n) && double.IsFinite(n) ? n.ToString("G4", culture) : "—")) + "]")));
                }
            }
        }
        // These typed kinds deserialize from the unwrapped result and return the describer's text
        // as is, without the trailing blank line added to raw-JSON reports.
        if (kind == "gradient-design-simulation")
        {
            GradientDesignResult simulation = JsonSerializer.Deserialize<GradientDesignResult>(result, JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing gradient simulation.");
            return GradientDesign.Describe(simulation, es ? "es" : "en");
        }
        if (kind == "joint-reconstruction-pilot")
        {
            ScientificJointReconstructionResult pilot = JsonSerializer.Deserialize<ScientificJointReconstructionResult>(result, JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing experimental joint-pilot evidence.");
            return ScientificJointReconstruction.Describe(pilot, es ? "es" : "en");
        }
        if (kind == "rprop-pilot")
        {
            RpropPilotResult pilot = JsonSerializer.Deserialize<RpropPilotResult>(result, JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing rPROP pilot.");
            return RpropPilot.Describe(pilot, es ? "es" : "en");
        }
        if (kind == "spectral-mn-model")
        {
            SpectralMnModel model = JsonSerializer.Deserialize<SpectralMnModel>(result, JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing spectral Mn model.");
            return SpectralMn.Describe(model, es ? "es" : "en");
        }
        if (kind == "spectral-mn-prediction")
        {
            SpectralMnPrediction prediction = JsonSerializer.Deserialize<SpectralMnPrediction>(result, JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing spectral Mn prediction.");
            return SpectralMn.Describe(prediction, es ? "es" : "en");
        }
        if (kind == "spectral-mn-disagreement")
        {
            SpectralMnDisagreement disagreement = JsonSerializer.Deserialize<SpectralMnDisagreement>(result, JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing spectral Mn comparison.");
            return SpectralMn.Describe(disagreement, es ? "es" : "en");
        }
        if (kind == "scientific-benchmark")
        {
            BenchmarkReviewDocument document = JsonSerializer.Deserialize<BenchmarkReviewDocument>(result, JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing typed benchmark review.");
            return BenchmarkSummary(document, es ? "es" : "en");
        }
        // Both family kinds share FamilySummary, which picks the model type by kind.
        if (kind == "family-calibration-v2" || kind == "family-molecular")
        {
            return FamilySummary(kind, result, es ? "es" : "en");
        }
        // The three advanced uncertainty kinds go to AdvancedUncertaintySummary, which reads raw
        // JSON instead of typed models.
        if (kind is "uncertainty-joint" or "uncertainty-procedure" or "uncertainty-coverage")
        {
            return AdvancedUncertaintySummary(kind, result, es, culture);
        }
        // Prints up to 20 summaries, each with settings hash, ratios, SNR, counts and Wilson
        // bounds. The counts are also read as numbers, so they pass through the G7 format.
        if (kind == "resolution-benchmark")
        {
            // The fixed caveat is added first so that it leads the block.
            lines.Add(Localized("Ensayo SINTÉTICO de recuperación: no es validación experimental ni probabilidad de identidad.",
                "SYNTHETIC recovery benchmark: not experimental validation or identity probability."));
            foreach (JsonElement summary in Items("summaries", 20))
            {
                lines.Add(Field(summary, "method", 60) + " · SHA-256=" + Field(summary, "settingsHash", 64)
                    + "; D ratio=" + Number(summary, "diffusionRatio") + "; "
                    + Localized("razón de amplitudes", "amplitude ratio") + "=" + Number(summary, "amplitudeRatio")
                    + "; SNR=" + Number(summary, "snr") + "; "
                    + Localized("recuperaciones/ensayos", "recoveries/trials") + "="
                    + Number(summary, "recoveries") + "/" + Number(summary, "trials") + "; "
                    + Localized("frecuencia de recuperación", "recovery frequency") + "=" + Number(summary, "recoveryFraction")
                    + "; Wilson 95 %=[" + Number(summary, "wilsonLower95") + ", " + Number(summary, "wilsonUpper95") + "]");
            }
            Notice(result);
        }
        else if (kind == "sample-comparison-v2")
        {
            SampleComparisonResult comparison = JsonSerializer.Deserialize<SampleComparisonResult>(result, JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing sample comparison.");
            return SampleStudies.Describe(comparison, es ? "es" : "en");
        }
        else if (kind == "sample-kinetics-v2")
        {
            SampleKineticResult kinetics = JsonSerializer.Deserialize<SampleKineticResult>(result, JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing sample kinetics.");
            return SampleKinetics.Describe(kinetics, es ? "es" : "en");
        }
        else if (kind == "resin-lots")
        {
            // The preparation count is read from the result root. Up to 20 feature rows then
            // compare observed values against the control mean and SD, with a z score and a
            // localized review flag.
            lines.Add(Localized("Preparaciones control independientes", "Independent control preparations") + "=" + Number(result, "independentPreparations"));
            foreach (JsonElement feature in Items("features", 20))
            {
                lines.Add(Field(feature, "feature", 80) + ": " + Localized("observado", "observed") + "=" + Number(feature, "observed")
                    + "; " + Localized("media control", "control mean") + "=" + Number(feature, "referenceMean")
                    + "; SD=" + Number(feature, "referenceSd") + "; z=" + Number(feature, "zScore")
                    + "; " + Localized("revisar", "review") + "=" + Bool(feature, "requiresReview"));
            }
            Notice(result);
        }
        else if (kind == "overlap")
        {
            lines.Add(Localized("Residuo relativo", "Relative residual") + "=" + Number(result, "relativeResidual")
                + "; " + Localized("condición del kernel", "kernel condition") + "=" + Number(result, "kernelCondition"));
            // Each area list is capped at 12 entries before the lists are paired.
            JsonElement[] observed = Items("observedAreas", 12).ToArray();
            JsonElement[] predicted = Items("predictedAreas", 12).ToArray();
            JsonElement[] unassigned = Items("unassignedAreas", 12).ToArray();
            // Amount formats array elements directly, since these lists hold bare numbers rather
            // than objects with named fields.
            string Amount(JsonElement v)
                => v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double n) && double.IsFinite(n)
                    ? n.ToString("G7", culture) : "—";
            // Rows are printed only for indices present in all three lists. Example: 12 observed,
            // 10 predicted and 12 unassigned areas give 10 rows numbered from 1, and the extra
            // values are omitted.
            for (int b = 0; b < Math.Min(observed.Length, Math.Min(predicted.Length, unassigned.Length)); b++)
            {
                lines.Add(Localized("Adquisición", "Acquisition") + " " + (b + 1) + ": " + Localized("área observada", "observed area") + "=" + Amount(observed[b])
                    + "; " + Localized("predicha", "predicted") + "=" + Amount(predicted[b])
                    + "; " + Localized("residuo firmado no asignado", "unassigned signed residual") + "=" + Amount(unassigned[b]));
            }
            // Component areas at b=0 share one line; non-numeric entries print "—", and a missing
            // list leaves only the label.
            lines.Add(Localized("Área extrapolada de componentes a b=0 (señal, no concentración): ", "Extrapolated component b=0 areas (signal, not concentration): ")
                + string.Join("; ", Items("componentAreasAtZeroB", 12).Select(Amount)));
            Notice(result);
        }
        else if (kind == "reliability")
        {
            // The units for D and Rh are stated once in this header rather than on each method
            // line.
            lines.Add(Localized("Comparación de la misma atenuación · D ×10⁻⁹ m²/s; Rh Å. No se selecciona un ganador ni se identifica una especie.",
                "Same-attenuation comparison · D ×10⁻⁹ m²/s; Rh Å. No winner selection or species identification."));
            // Up to eight methods, each producing identity, fit metrics and component counts, then
            // optional distribution, forward-diagnostic and holdout lines.
            foreach (JsonElement method in Items("methods", 8))
            {
                lines.Add(Field(method, "method", 60) + " · " + Localized("configuración SHA-256", "settings SHA-256") + "=" + Field(method, "settingsHash", 64));
                lines.Add(Localized("Converge", "Converged") + "=" + Bool(method, "converged")
                    + "; D " + Localized("media", "mean") + "=" + Number(method, "meanD")
                    + "; D " + Localized("pico", "peak") + "=" + Number(method, "peakD")
                    + "; Rh=" + Number(method, "meanRhAngstrom")
                    + "; " + Localized("residuo relativo", "relative residual") + "=" + Number(method, "relativeResidual")
                    + "; CV=" + Number(method, "heldOutError")
                    + "; " + Localized("fracción de borde", "edge fraction") + "=" + Number(method, "edgeFraction"));
                lines.Add(Localized("Componentes descriptivos", "Descriptive components") + "=" + Number(method, "components") + "; "
                    + Localized("no resueltos", "unresolved") + "=" + Number(method, "unresolved") + "; " + Field(method, "status", 300));
                if (Property(method, "distributionContract", out JsonElement contract))
                {
                    // The distribution contract is round-tripped through its raw text into
                    // DistributionMeasure. A JSON null deserializes to null and adds no line.
                    var distribution = JsonSerializer.Deserialize<DistributionMeasure>(contract.GetRawText(), JsonDefaults.Options);
                    if (distribution is not null)
                    {
                        lines.Add(distribution.Describe(es ? "es" : "en"));
                    }
                }
                // Forward diagnostics are read only when the property is an object, then rendered
                // by ResidualSupportReview's own Describe.
                if (Property(method, "forwardDiagnostics", out JsonElement forward)
                    && forward.ValueKind == JsonValueKind.Object)
                {
                    var forwardDiagnostics = JsonSerializer.Deserialize<ResidualSupportReview>(forward.GetRawText(), JsonDefaults.Options);
                    if (forwardDiagnostics is not null)
                    {
                        lines.Add(forwardDiagnostics.Describe(es ? "es" : "en"));
                    }
                }
                // Only the number of reserved partitions is shown, followed by a fixed caveat; the
                // reservations themselves stay in JSON.
                if (Property(method, "holdoutReservations", out JsonElement reservations)
                    && reservations.ValueKind == JsonValueKind.Array)
                {
                    lines.Add(Localized("Particiones reservadas antes de escalas/ajustes de esta revisión",
                        "Partitions reserved before scales/fits of this review") + "=" + reservations.GetArrayLength()
                        + ". " + Localized("La selección externa previa queda condicionada; CV no demuestra compatibilidad con ruido ni identificabilidad.",
                        "Prior external selection remains conditional; CV does not establish noise compatibility or identifiability."));
                }
                foreach (JsonElement warning in Items("warnings", 5))
                {
                    lines.Add(Translate(warning, 350));
                }
            }
            // Stability entries without a review object are skipped silently. The D range is
            // labelled as a sensitivity range, not as an interval.
            foreach (JsonElement stability in Items("methodStabilities", 8))
            {
                if (Property(stability, "review", out JsonElement review))
                {
                    lines.Add(Localized("Estabilidad", "Stability") + " " + Field(stability, "method", 60) + " · SHA-256=" + Field(stability, "settingsHash", 64)
                        + "; " + Localized("fracción con el mismo recuento", "same-count fraction") + "=" + Number(review, "sameCountFraction")
                        + "; " + Localized("rango de sensibilidad D", "D sensitivity range") + "=[" + Number(review, "minimumMeanD") + ", " + Number(review, "maximumMeanD")
                        + "] · " + Localized("NO es intervalo de confianza", "NOT a confidence interval"));
                    // The conclusion is translated from at most 450 stored characters.
                    lines.Add(Field(review, "conclusion", 450));
                }
            }
            // The baseline fit prints only when both linearAllPoints and its baseline exist; names
            // match case-insensitively, as in every other lookup here.
            if (Property(result, "linearAllPoints", out JsonElement linear) && Property(linear, "baseline", out JsonElement baseline))
            {
                lines.Add(Localized("Ajuste logarítmico a todos los puntos positivos", "Log fit to all positive points") + ": D " + Localized("medida", "measured")
                    + "=" + Number(baseline, "measuredD") + "; R²=" + Number(baseline, "r2") + "; n=" + Number(baseline, "count")
                    + ". " + Localized("No elimina puntos para mejorar R².", "No removal to improve R²."));
            }
            Notice(result);
        }
        else if (kind == "uncertainty")
        {
            // First-order uncertainty prints one value line, then the shared input, missing and
            // correlation lines, then the notice.
            lines.Add(Field(result, "quantity", 300) + "=" + Number(result, "value") + "; "
                + Localized("incertidumbre estándar k=1", "standard uncertainty k=1") + "=" + Number(result, "standardUncertainty") + ". "
                + Localized("Propagación de primer orden, no intervalo automático del 95 %.", "First-order propagation, not an automatic 95% interval."));
            Uncertainty(result);
            Notice(result);
        }
        else if (kind == "uncertainty-monte-carlo")
        {
            // Monte Carlo output adds the nominal value and mean, the 95 % bounds, and sample
            // accounting with the seed and the complete flag, before the same input lines and
            // notice.
            lines.Add(Field(result, "quantity", 300) + " · " + Field(result, "model", 300)
                + "; " + Localized("nominal", "nominal") + "=" + Number(result, "nominalValue") + "; "
                + Localized("media MC", "MC mean") + "=" + Number(result, "mean") + "; u(k=1)=" + Number(result, "standardUncertainty"));
            lines.Add(Localized("Intervalo central de cobertura 95 % condicionado al modelo", "Model-conditional central 95% coverage interval")
                + "=[" + Number(result, "lower95") + ", " + Number(result, "upper95") + "]. "
                + Localized("No demuestra resolución, identidad ni cobertura de sesgos desconocidos.",
                    "Not proof of resolution, identity or unknown-bias coverage."));
            // Seed and counts go through Number with seven significant digits, so a seed of
            // 123456789 appears as "1.234568E+08" in English.
            lines.Add(Localized("Ensayos solicitados/aceptados/rechazados", "Requested/accepted/rejected trials") + "="
                + Number(result, "requestedSamples") + "/" + Number(result, "acceptedSamples") + "/"
                + Number(result, "rejectedSamples") + "; " + Localized("semilla", "seed") + "=" + Number(result, "seed")
                + "; " + Localized("presupuesto completo", "complete budget") + "=" + Bool(result, "complete"));
            Uncertainty(result);
            Notice(result);
        }
        else if (kind == "uncertainty-compatible-moments")
        {
            // Compatible moments are typed, so the result is deserialized and described without
            // the line list.
            return ScientificUncertainty.DescribeCompatibleMoments(
                JsonSerializer.Deserialize<CompatibleMomentResult>(result, JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing compatible-moment result."),
                es ? "es" : "en");
        }
        else if (kind == "qnmr")
        {
            // qnmr prints amount and concentration with fixed units and no uncertainty, then the
            // notice.
            lines.Add(Localized("Cantidad de sustancia", "Amount of substance") + "=" + Number(result, "amountMol") + " mol; "
                + Localized("concentración", "concentration") + "=" + Number(result, "concentrationMolPerLiter") + " mol/L. "
                + Localized("No se estima incertidumbre si no se declaró su presupuesto.",
                    "No uncertainty is inferred without a declared budget."));
            Notice(result);
        }

        // Only raw-JSON branches or an unknown kind reach this point; an unknown kind leaves the
        // list empty and returns "".
        if (lines.Count == 0)
        {
            return "";
        }
        // Raw-JSON reports end with a blank line after the last entry.
        return string.Join("\n", lines) + "\n\n";
    }

    /// <summary>
    /// Looks up a property case-insensitively with ordinal comparison, and the first matching name
    /// wins, so "Notice" and "notice" both satisfy a request for "notice". A non-object value
    /// returns false with a default element. Each call scans the properties linearly.
    /// </summary>
    private static bool Property(JsonElement value, string name, out JsonElement result)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in value.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    result = property.Value;
                    return true;
                }
            }
        }
        result = default;
        return false;
    }

    /// <summary>
    /// Cuts to limit UTF-16 units and adds a one-character ellipsis, so the result can be limit + 1
    /// long. Example: Short("abcdef", 3) gives "abc…", and a string of exactly limit characters
    /// comes back unchanged.
    /// </summary>
    private static string Short(string value, int limit) => value.Length <= limit ? value : value[..limit] + "…";

    /// <summary>
    /// Renders uncertainty-joint, uncertainty-procedure and, in the final branch, the remaining
    /// kind routed from SpecificSummary, uncertainty-coverage. Every report starts with a fixed
    /// caveat and the revision and input hash, adds kind-specific lines, then ends with the notice.
    /// English gets the stored notice up to 10000 characters, Spanish a fixed text per kind. Field
    /// here is the static one, which shortens but does not translate.
    /// </summary>
    private static string AdvancedUncertaintySummary(string kind, JsonElement result, bool es, CultureInfo culture)
    {
        var lines = new List<string>();
        string L(string spanish, string english) => es ? spanish : english;
        // Prints eight significant digits; only finite JSON numbers print, and anything else
        // prints "—".
        string N(JsonElement value, string name)
            => Property(value, name, out JsonElement n) && n.ValueKind == JsonValueKind.Number
               && n.TryGetDouble(out double d) && double.IsFinite(d) ? d.ToString("G8", culture) : "—";
        // Entries are translated through the exact-match table before being cut to 1000
        // characters; an empty or missing list adds no line at all.
        void List(JsonElement value, string name, string label, int limit = 32)
        {
            string[] values = Items(value, name, limit)
                .Select(v => Short(TranslateUncertaintyStatement(v.ToString(), es), 1000)).ToArray();
            if (values.Length > 0)
            {
                lines.Add(label + ": " + string.Join("; ", values));
            }
        }
        // Prints a matrix in one of four forms. An absent or non-array matrix prints unknown, one
        // with more than 16 rows prints its size only, an empty or non-square one prints
        // unavailable, and otherwise every entry prints with five significant digits. The size
        // test comes first, so a 20-row array is labelled "20×20" from its row count alone.
        void NestedMatrix(JsonElement value, string name, string label)
        {
            if (!Property(value, name, out JsonElement matrix) || matrix.ValueKind != JsonValueKind.Array)
            {
                lines.Add(label + "=" + L("desconocida", "unknown"));
                return;
            }
            JsonElement[] rows = matrix.EnumerateArray().ToArray();
            if (rows.Length > 16)
            {
                lines.Add(label + ": " + rows.Length + "×" + rows.Length + "; " + L("matriz completa en el JSON", "full matrix in JSON"));
                return;
            }
            if (rows.Length == 0 || rows.Any(r => r.ValueKind != JsonValueKind.Array || r.GetArrayLength() != rows.Length))
            {
                lines.Add(label + "=" + L("no disponible", "unavailable"));
                return;
            }
            // Non-numeric cells print "—" but keep their position, so rows stay aligned. Example:
            // [[4,1],[1,9]] prints "[4, 1] / [1, 9]".
            string Row(JsonElement r) => "[" + string.Join(", ", r.EnumerateArray().Select(v =>
                v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double n) && double.IsFinite(n)
                    ? n.ToString("G5", culture) : "—")) + "]";
            lines.Add(label + "=" + string.Join(" / ", rows.Select(Row)));
        }
        // The caveat and the revision line lead every advanced report; revision and hash are cut
        // at 64 characters.
        lines.Add(L("Revisión separada y condicional: presupuesto declarado ≠ incertidumbre total; cobertura numérica ≠ validación experimental.",
            "Separate conditional review: declared budget ≠ total uncertainty; numerical coverage ≠ experimental validation."));
        lines.Add(L("Revisión", "Revision") + "=" + Field(result, "revision", 64) + "; " + L("entrada SHA-256", "input SHA-256") + "=" + Field(result, "inputHash", 64));
        if (kind == "uncertainty-joint")
        {
            lines.Add(L("Fuentes compartidas y covarianza conjunta; los errores comunes no disminuyen al añadir señales o patrones.",
                "Shared sources and joint covariance; common errors do not shrink when signals or standards are added."));
            // The budget block is written only when a budget object exists; without it the report
            // goes straight to the outputs.
            if (Property(result, "budget", out JsonElement budget))
            {
                lines.Add(L("Sesgo del modelo", "Model bias") + "=" + Field(budget, "modelBiasStatus", 600)
                    + "; " + L("evidencia", "evidence") + "=" + Field(budget, "modelBiasEvidence", 600));
                // Sources are read twice with the same cap of 128. The first pass writes one full
                // line per source. The second adds a provenance line only for sources with
                // non-blank valueEvidence, so those lines follow all source lines rather than
                // sitting beside their source.
                foreach (JsonElement source in Items(budget, "sources", 128))
                {
                    lines.Add(Field(source, "id", 160) + " · " + L("tipo/efecto", "kind/effect") + "=" + Field(source, "kind", 80) + "/" + Field(source, "effect", 80)
                        + "; " + N(source, "value") + " [" + Field(source, "unit", 120) + "]; u(k=1)=" + N(source, "standardUncertainty")
                        + "; " + L("distribución", "distribution") + "=" + Field(source, "distribution", 80)
                        + "; " + L("grupo", "group") + "=" + Field(source, "sharedGroup", 500)
                        + "; " + L("fuente", "source") + "=" + Field(source, "evidence", 1200)
                        + "; SHA-256=" + Field(source, "sourceHash", 64));
                }
                foreach (JsonElement source in Items(budget, "sources", 128))
                {
                    // The provenance text is tested for blankness, so a whitespace-only string
                    // adds nothing.
                    if (Property(source, "valueEvidence", out JsonElement valueEvidence) && !string.IsNullOrWhiteSpace(valueEvidence.ToString()))
                    {
                        lines.Add(Field(source, "id", 160) + "; " + L("procedencia del nominal (no evidencia de u)", "nominal provenance (not evidence for u)") + "=" + Short(valueEvidence.ToString(), 1200));
                    }
                }
                lines.Add(L("Correlaciones revisadas", "Reviewed correlations") + "=" + Field(budget, "correlationsReviewed", 20)
                    + "; " + Field(budget, "correlationEvidence", 1200));
                // The source correlation prints after the source list and the reviewed flag, under
                // the same NestedMatrix rules.
                NestedMatrix(budget, "correlations", L("Correlación de fuentes", "Source correlation"));
                List(budget, "limitations", L("Límites del presupuesto", "Budget limitations"));
            }
            // The presence of requestedSamples, even with a null value, marks a Monte Carlo
            // result. It switches each output line to nominalValue, mean and 95 % bounds, and
            // replaces the first-order component matrices with sample accounting.
            bool complete = Property(result, "requestedSamples", out _);
            foreach (JsonElement output in Items(result, "outputs", 256))
            {
                lines.Add(Field(output, "quantity", 500) + " [" + Field(output, "unit", 120) + "]; "
                    + L("nominal", "nominal") + "=" + N(output, complete ? "nominalValue" : "value")
                    + "; u(k=1)=" + N(output, "standardUncertainty")
                    + (complete
                        ? "; " + L("media MC", "MC mean") + "=" + N(output, "mean") + "; "
                          + L("intervalo central 95 % condicionado", "conditional central 95% interval")
                          + "=[" + N(output, "lower95") + ", " + N(output, "upper95") + "]"
                        : ""));
            }
            // The output covariance prints in both modes, subject to the 16-row limit in
            // NestedMatrix.
            NestedMatrix(result, "covariance", L("Covarianza de resultados (unidad fila × unidad columna)", "Output covariance (row unit × column unit)"));
            // First-order results print the shape status and four separate covariance
            // contributions, each with its own unknown or unavailable fallback.
            if (!complete)
            {
                lines.Add(L("Forma", "Shape") + "=" + Field(result, "shapeStatus", 600)
                    + "; " + L("Primer orden k=1, NO intervalo automático del 95 %.", "First order k=1, NOT an automatic 95% interval."));
                NestedMatrix(result, "scaleCovariance", L("Contribución de escala", "Scale contribution"));
                NestedMatrix(result, "shapeCovariance", L("Contribución de forma declarada", "Declared shape contribution"));
                NestedMatrix(result, "modelBiasCovariance", L("Discrepancia/sesgo declarado", "Declared discrepancy/bias"));
                NestedMatrix(result, "crossEffectCovariance", L("Efectos cruzados: no sumar como independientes", "Cross effects: do not sum as independent"));
            }
            else
            {
                // Sample counts and seed use N with eight digits; the evaluation evidence is cut
                // at 2000 characters.
                lines.Add(L("Solicitados/aceptados/rechazados", "Requested/accepted/rejected")
                    + "=" + N(result, "requestedSamples") + "/" + N(result, "acceptedSamples") + "/" + N(result, "rejectedSamples")
                    + "; " + L("semilla", "seed") + "=" + N(result, "seed") + "; "
                    + Field(result, "evaluationEvidence", 2000));
            }
            // Missing sources are listed translated, and an empty list prints nothing.
            List(result, "missing", L("Fuentes desconocidas: no cero", "Unknown sources: not zero"));
            // The complete flag prints as its raw JSON text, for example true, without
            // localization.
            lines.Add(L("Presupuesto declarado completo", "Declared budget complete") + "=" + Field(result, "complete", 20));
        }
        else if (kind == "uncertainty-procedure")
        {
            // Procedure reports print mode, scope and statuses verbatim, then fixed caveats,
            // frozen decisions, noise review, intervals, sample accounting, selection counts, up
            // to 12 trials and the covariance matrix.
            lines.Add(L("Modo", "Mode") + "=" + Field(result, "mode", 600) + "; " + L("alcance", "scope") + "=" + Field(result, "scope", 600));
            lines.Add(L("Ejecución numérica", "Numerical execution") + "=" + Field(result, "completionMeaning", 1000)
                + "; " + L("compatibilidad con ruido", "noise compatibility") + "=" + Field(result, "noiseCompatibility", 160)
                + "; " + L("identificabilidad", "identifiability") + "=" + Field(result, "identifiability", 160));
            lines.Add(L("Ensayos no realizados", "Unperformed trials") + "=" + N(result, "notPerformedSamples")
                + "; " + L("evidencia del procedimiento", "procedure evidence") + "=" + Field(result, "evidence", 2000));
            lines.Add(L("Se repite inversión/selección declarada, NO adquisición ni preprocesado crudo. Forma y escala común son resultados distintos; no se presume independencia para combinarlos.",
                "Declared inversion/selection is repeated, NOT acquisition or raw preprocessing. Shape and common scale are distinct results; independence is not assumed to combine them."));
            List(result, "frozenDecisions", L("Decisiones congeladas", "Frozen decisions"));
            // The noise line appears only when a noise object exists, and it combines model, unit,
            // review flag, evidence and normalization provenance.
            if (Property(result, "noise", out JsonElement noise))
            {
                lines.Add(L("Ruido", "Noise") + "=" + Field(noise, "model", 600) + "; " + L("unidad", "unit") + "=" + Field(noise, "unit", 600)
                    + "; " + L("revisado", "reviewed") + "=" + Field(noise, "reviewed", 20) + "; "
                    + Field(noise, "evidence", 1800) + "; " + Field(noise, "normalizationProvenance", 1200));
            }
            // Up to 256 intervals are listed, each with nominal value, mean, standard deviation,
            // 95 % bounds and scope.
            foreach (JsonElement interval in Items(result, "intervals", 256))
            {
                lines.Add(Field(interval, "quantity", 500) + " [" + Field(interval, "unit", 120) + "]; " + L("nominal", "nominal") + "=" + N(interval, "nominal")
                    + "; " + L("media", "mean") + "=" + N(interval, "mean") + "; u=" + N(interval, "standardDeviation")
                    + "; " + L("intervalo puntual 95 % condicionado", "conditional pointwise 95% interval")
                    + "=[" + N(interval, "lower95") + ", " + N(interval, "upper95") + "] · " + Field(interval, "scope", 600));
            }
            lines.Add(L("Solicitados/aceptados/rechazados", "Requested/accepted/rejected") + "=" + N(result, "requestedSamples") + "/"
                + N(result, "acceptedSamples") + "/" + N(result, "rejectedSamples") + "; " + L("semilla", "seed") + "=" + N(result, "seed"));
            // Selection counts print as raw JSON text in input order, so each element appears
            // exactly as stored.
            if (Property(result, "selectionCounts", out JsonElement counts) && counts.ValueKind == JsonValueKind.Array)
            {
                lines.Add(L("Selecciones por receta declarada (orden de entrada)", "Selections per declared recipe (input order)") + "=["
                    + string.Join(", ", counts.EnumerateArray().Select(v => v.ToString())) + "]");
            }
            // Only the first 12 trials are listed; the line that follows states that all trials
            // remain in the JSON.
            foreach (JsonElement trial in Items(result, "trials", 12))
            {
                lines.Add(L("Ensayo", "Trial") + " " + N(trial, "index") + "; " + L("receta seleccionada", "selected recipe") + "=" + N(trial, "selectedCandidate")
                    + "; SHA-256=" + Field(trial, "settingsHash", 64)
                    + "; " + L("regularización seleccionada", "selected regularization") + "=" + N(trial, "selectedRegularizationAlpha")
                    + "; " + Field(trial, "selectedRegularizationParameter", 120)
                    + "; CV=" + N(trial, "heldOutError")
                    + "; " + Field(trial, "status", 600));
            }
            lines.Add(L("Las búsquedas de regularización, reservas y todos los ensayos completos se conservan en el JSON de la revisión; este resumen no sustituye su procedencia.",
                "Regularization searches, reservations and all full trials are retained in the review JSON; this summary does not replace their provenance."));
            List(result, "limitations", L("Límites", "Limitations"));
            // The integrated-weight covariance follows the same four-form NestedMatrix rules.
            NestedMatrix(result, "integratedBinCovariance", L("Covarianza de pesos integrados", "Integrated-weight covariance"));
            lines.Add(L("Unidad de covarianza", "Covariance unit") + "=" + Field(result, "covarianceUnit", 600)
                + "; " + L("completo", "complete") + "=" + Field(result, "complete", 20));
        }
        else
        {
            // Coverage reports print each quantity's synthetic truth and errors, then up to two
            // coverage rates: one counting missing intervals as not covered, and one over
            // available intervals only.
            lines.Add(L("Ensayo de cobertura SINTÉTICO, no validación experimental.",
                "SYNTHETIC coverage study, not experimental validation."));
            // Replicate counts and both seeds use N with eight digits.
            lines.Add(L("Réplicas solicitadas/completas/incompletas", "Requested/complete/incomplete replicates") + "="
                + N(result, "requestedReplicates") + "/" + N(result, "completedReplicates") + "/"
                + N(result, "incompleteReplicates") + "; " + L("semilla de datos/remuestreo", "data/refit seed") + "="
                + N(result, "dataSeed") + "/" + N(result, "resamplingSeed"));
            foreach (JsonElement quantity in Items(result, "quantities", 256))
            {
                lines.Add(Field(quantity, "quantity", 500) + " [" + Field(quantity, "unit", 120) + "]; "
                    + L("verdad sintética", "synthetic truth") + "=" + N(quantity, "truth")
                    + "; " + L("intervalos no disponibles", "unavailable intervals") + "=" + N(quantity, "unavailableIntervals")
                    + "; " + L("sesgo observado de estimación", "observed estimation bias") + "=" + N(quantity, "meanEstimationError")
                    + "; RMSE=" + N(quantity, "rmse"));
                // A rate whose property is missing is skipped; the fixed array keeps the
                // all-experiments line before the conditional one.
                foreach (string name in new[] { "allExperiments", "availableIntervalsOnly" })
                {
                    if (Property(quantity, name, out JsonElement rate))
                    {
                        string label = name == "allExperiments"
                            ? L("Cobertura TODOS los experimentos (sin intervalo cuenta como no cubierto)", "Coverage ALL experiments (no interval counts as noncoverage)")
                            : L("Cobertura condicionada SÓLO a intervalos disponibles", "Coverage conditioned ONLY on available intervals");
                        lines.Add(label + ": " + N(rate, "covered") + "/" + N(rate, "total")
                            + "; " + L("fracción", "fraction") + "=" + N(rate, "fraction")
                            + "; " + L("error estándar de muestreo plug-in", "plug-in sampling standard error") + "=" + N(rate, "samplingStandardError")
                            + "; Wilson 95 %=[" + N(rate, "wilsonLower95") + ", " + N(rate, "wilsonUpper95") + "]");
                    }
                }
            }
            lines.Add(L("La frecuencia de cobertura de esta simulación, su sesgo y RMSE no se extrapolan a las muestras reales. Un error estándar plug-in cero en 0/n o n/n no elimina la incertidumbre binomial: lea el intervalo Wilson.",
                "This simulation's coverage frequency, bias and RMSE are not extrapolated to real samples. A zero plug-in standard error at 0/n or n/n does not remove binomial uncertainty: read the Wilson interval."));
            lines.Add(L("Evidencia", "Evidence") + "=" + Field(result, "evidence", 2000));
            List(result, "limitations", L("Límites", "Limitations"));
        }
        // Without a stored notice nothing is added, even in Spanish. With one, English gets the
        // stored text, while Spanish gets a fixed paragraph chosen by kind, so the Spanish report
        // never reproduces the stored notice.
        if (Property(result, "notice", out JsonElement notice))
        {
            if (!es)
            {
                lines.Add(Short(notice.ToString(), 10000));
            }
            else if (kind == "uncertainty-joint")
            {
                // This fixed Spanish text replaces the stored notice for joint results, and the
                // stored notice's content has no effect on it.
                lines.Add("Propagación condicionada al presupuesto y al modelo declarados. Una extracción conjunta de cada fuente se comparte entre resultados; no se divide el error común por el número de señales o patrones. Primer orden significa J C J′, k=1; Monte Carlo de entradas gaussianas da percentiles centrales del 95 %, no cobertura experimental demostrada. Más de un 1 % de ensayos fuera del dominio impide publicar el intervalo; esa guarda numérica no es una validación. La forma no declarada y el sesgo desconocido no se convierten en cero. Aviso original íntegro, modelo y fuentes en el JSON de la revisión.");
            }
            else if (kind == "uncertainty-procedure")
            {
                lines.Add("Remuestreo gaussiano paramétrico con la covarianza completa en unidades observadas, no remuestreo iid de residuos ni sustitución de errores compartidos por sigma/√n. Se repite la inversión y la selección declarada; las decisiones experimentales anteriores permanecen congeladas. Los fallos y ajustes sin convergencia se conservan. Los intervalos puntuales y covarianzas publicados se condicionan a ensayos válidos: menos de 32 ensayos válidos o más del 5 % de fallos impide publicarlos. Esta guarda numérica no demuestra compatibilidad, identificabilidad ni validación. No se suma incertidumbre de escala o sesgo sin su modelo conjunto documentado. Aviso original íntegro en JSON. Referencia registrada: JCGM 101:2008, https://doi.org/10.59161/JCGM101-2008.");
            }
            else
            {
                // This branch covers every kind other than the two above, which from
                // SpecificSummary means uncertainty-coverage.
                lines.Add("La cobertura se evalúa con datos sintéticos externos y remuestreos internos de semillas separadas. La verdad sintética no se usa para seleccionar ni ajustar recetas. Se cuentan los intervalos ausentes como no cobertura en el denominador total y se informa por separado la selección por éxito. Wilson y el error estándar de muestreo describen sólo la incertidumbre finita de simulación. Aviso original íntegro en JSON; no son validación experimental. Referencia registrada: https://www.itl.nist.gov/div898/handbook/prc/section2/prc241.htm.");
            }
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Returns English statements unchanged. For Spanish, only exact matches of these English
    /// sentences get the fixed Spanish text; any other wording, even one differing by a single
    /// character, falls through to UiText.TranslateDisplay.
    /// </summary>
    private static string TranslateUncertaintyStatement(string statement, bool es)
    {
        if (!es)
        {
            return statement;
        }
        // The switch compares strings by ordinal equality, so a match must agree in case, spacing
        // and punctuation.
        return statement switch
        {
            "Acquired sample, spectral extraction region and phase/processing decisions"
                => "Muestra adquirida, región de extracción y decisiones de fase/procesado",
            "Measured b/source rows, grouping A and any observed normalization operator"
                => "b y filas medidas, agrupación A y operador de normalización observado",
            "Declared current-observation Gaussian covariance and reservation rule"
                => "Covarianza gaussiana declarada en observaciones actuales y regla de reserva",
            "Reference/temperature factors, viscosity, molecular calibration and bias model"
                => "Factores de patrón y temperatura, viscosidad, calibración molecular y modelo de sesgo",
            "Unmodelled bias and chemical identity remain unknown. This is a declared-source conditional budget, not experimental validation."
                => "El sesgo no modelado y la identidad química permanecen desconocidos. Presupuesto condicionado a fuentes declaradas, no validación experimental.",
            "Shape/fit variation only. Calibration scale and unknown model bias are not converted to zero and are not combined without their documented joint model."
                => "Sólo variación de forma/ajuste. Escala de calibración y sesgo desconocido no se sustituyen por cero ni se combinan sin un modelo conjunto documentado.",
            "Pointwise percentile intervals; not simultaneous confidence bands, proof of identifiability or experimental validation."
                => "Intervalos percentiles puntuales; no bandas de confianza simultáneas, prueba de identificabilidad ni validación experimental.",
            "This repeats inversion (and, when requested, solver/regularization selection), not raw spectral processing or acquisition. All intervals are conditional on the frozen experimental operator and supplied Gaussian noise law."
                => "Se repite la inversión y, si se pide, la selección de solver/regularización; no la adquisición ni el procesado crudo. Intervalos condicionados al operador experimental congelado y al ruido gaussiano suministrado.",
            "Frozen processing/operator assumptions have not been reviewed with evidence; no refit interval is published."
                => "Los supuestos del operador/procesado congelado no se han revisado con evidencia; no se publica intervalo de reajuste.",
            "Noise is unknown or unreviewed: no numerical refit interval, covariance or coverage claim is generated."
                => "Ruido desconocido o sin revisar: no se genera intervalo de reajuste, covarianza numérica ni afirmación de cobertura.",
            "Observed normalization/response-dependent preprocessing is frozen. Resampling a reviewed delta covariance is only first-order conditional propagation; original denominators are not regenerated."
                => "La normalización y el preprocesado dependiente de la respuesta se congelan. Remuestrear una covarianza delta revisada sólo propaga de forma condicionada y en primer orden; no regenera los denominadores originales.",
            "Candidate grids differ: no invented bin alignment or cross-bin covariance is exported; scalar descriptors remain comparable under the stated support."
                => "Las mallas candidatas difieren: no se inventa alineamiento de bins ni covarianza entre ellos; los descriptores escalares se comparan sólo bajo el soporte declarado.",
            "Fewer than 32 valid refits or more than 5% failures: no percentile interval or bin covariance is published. This numerical publication guard is not a universal validation criterion."
                => "Menos de 32 reajustes válidos o más del 5 % de fallos: no se publica intervalo percentil ni covarianza de bins. Guarda numérica, no criterio universal de validación.",
            _ => UiText.TranslateDisplay(statement, "es")
        };
    }

    /// <summary>
    /// Returns up to limit elements of the named array, found case-insensitively; a missing or
    /// non-array property gives an empty sequence instead of throwing.
    /// </summary>
    internal static IEnumerable<JsonElement> Items(JsonElement value, string name, int limit)
        => Property(value, name, out JsonElement array) && array.ValueKind == JsonValueKind.Array
            ? array.EnumerateArray().Take(limit)
            : Array.Empty<JsonElement>();

    /// <summary>
    /// Returns the property's text cut to limit, 600 by default, or "—" when the property is
    /// absent; no translation is applied.
    /// </summary>
    internal static string Field(JsonElement value, string name, int limit = 600)
        => Property(value, name, out JsonElement field) ? Short(field.ToString(), limit) : "—";

    /// <summary>
    /// Returns the named array's first limit elements, found case-insensitively, or an empty
    /// sequence when the property is absent or not an array.
    /// </summary>
    internal static IEnumerable<JsonElement> NestedItems(JsonElement value, string name, int limit)
        => Property(value, name, out JsonElement array) && array.ValueKind == JsonValueKind.Array
            ? array.EnumerateArray().Take(limit)
            : Array.Empty<JsonElement>();
}
