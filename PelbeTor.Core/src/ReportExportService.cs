/*
 * Builds a Word report from a set of calculated ramps and publishes it with a JSON provenance
 * manifest through a staged export transaction. ExportAsync first checks that the scope fits the
 * entries and validates each project's review, exchange, control and family-map records. It then
 * replaces every entry with a report-time project snapshot and gathers figures along one of three
 * paths: explicitly selected per-ramp figures, per-sample report maps checked by
 * ValidateMapPreparations, or legacy per-ramp figures. Generation, hashing and the receipt all
 * write into the transaction's stage folder, and Commit comes last.
 */
namespace PelbeTor.Core;

public sealed class ReportExportService
{
    /// <summary>
    /// Optional figure source. If it also implements IReportMapFigureProvider, the per-sample map
    /// path is taken even when no map options are passed. Otherwise it prepares one figure per
    /// ramp.
    /// </summary>
    private IZentetixReportFigureProvider? _zentetixProvider;
    public ReportExportService(IZentetixReportFigureProvider? zentetixProvider = null) => _zentetixProvider = zentetixProvider;

    /// <summary>
    /// Checks a provider's map preparations against the selected entries. Every entry's run id must
    /// be claimed by exactly one preparation, and every preparation must carry either a figure that
    /// matches it or a diagnostic. The first mismatch throws InvalidDataException.
    /// </summary>
    public static void ValidateMapPreparations(
        IReadOnlyList<BatchReportEntry> entries, ReportMapOptions options,
        IReadOnlyList<ReportMapPreparation>? preparations)
    {
        // Validating first means Mode and Source are known to be acceptable before they are
        // compared below.
        options.Validate();
        // A null list means the provider returned no contract at all. This differs from an empty
        // list, which is the only valid answer for mode "none".
        if (preparations is null)
            throw new InvalidDataException("The report-map provider returned no preparation contract.");
        if (options.Mode == "none")
        {
            if (preparations.Count != 0) throw new InvalidDataException("Report map figures were returned although no figure was requested.");
            return;
        }
        // Run ids are compared as Guid "N" strings, which are 32 hex digits without hyphens. This
        // is the same form the preparations use in SourceIds.
        var calculated = entries.Select(e => e.Run.RunId.ToString("N")).ToHashSet(StringComparer.Ordinal);
        var covered = new HashSet<string>(StringComparer.Ordinal);
        // Repeated run ids collapse in the set. For example, three entries where two share a run
        // id give a set of 2, which differs from 3.
        if (calculated.Count != entries.Count) throw new InvalidDataException("The report repeats a calculated ramp.");
        foreach (var preparation in preparations)
        {
            // Each preparation needs a sample key, a label and at least one source id before its
            // coverage can be counted.
            if (preparation is null || string.IsNullOrWhiteSpace(preparation.SampleKey) ||
                string.IsNullOrWhiteSpace(preparation.SampleLabel) || preparation.SourceIds is null ||
                preparation.SourceIds.Length == 0)
                throw new InvalidDataException("Report-map preparation has no sample identity or ramp coverage.");
            // A source must be one of the selected runs and must not already be claimed. If
            // preparation A covers {a,b} and B covers {b}, the second Add of b returns false and
            // the method throws.
            foreach (var source in preparation.SourceIds)
                if (!calculated.Contains(source) || !covered.Add(source))
                    throw new InvalidDataException("Report-map preparations omit or duplicate a selected ramp identity.");
            // A preparation with a figure must agree with it on mode, sample key and label. It
            // must also have no unavailable reason, so a figure and a diagnostic never come
            // together.
            if (preparation.Figure is { } figure)
            {
                // The SourceIds order check is skipped for frozen-average figures. Those are
                // checked below against the captured average instead.
                if (figure.Metadata.Mode != options.Mode ||
                    figure.Metadata.SampleKey != preparation.SampleKey ||
                    figure.Metadata.SampleLabel != preparation.SampleLabel ||
                    (options.Source != "frozen-average" &&
                     !figure.Metadata.SourceIds.SequenceEqual(preparation.SourceIds, StringComparer.Ordinal)) ||
                    preparation.UnavailableReason is not null)
                    throw new InvalidDataException("Report-map preparation disagrees with its figure identity or requested mode.");
                if (options.Source == "frozen-average")
                {
                    // The captured average is read asynchronously on the thread pool, and this
                    // synchronous method blocks until the read ends.
                    var average = Task.Run(() =>
                        ReportMapCapturedAverage.ReadAverageAsync(figure.Folder)).GetAwaiter().GetResult();
                    // Only the entries this preparation claims are passed, so each captured
                    // average is checked against its own ramps.
                    CapturedAverageReportBinding.VerifyResin(
                        average,
                        entries.Where(e => preparation.SourceIds.Contains(e.Run.RunId.ToString("N"), StringComparer.Ordinal)).ToArray());
                }
            }
            else if (string.IsNullOrWhiteSpace(preparation.UnavailableReason))
                throw new InvalidDataException("An unavailable requested map has no diagnostic.");
        }
        // Every covered id was already checked to be in calculated, so this catches only selected
        // runs that no preparation claimed.
        if (!covered.SetEquals(calculated))
            throw new InvalidDataException("The requested report maps do not account for all selected ramps; no incomplete report is published.");
    }

    /// <summary>
    /// Returns the final .docx path inside the committed export folder, not the staged copy.
    /// Cancellation is checked between the main phases. The validation calls made with
    /// CancellationToken.None do not observe ct.
    /// </summary>
    public async Task<string> ExportAsync(string projectName,
        IReadOnlyList<BatchReportEntry> entries, ReportScope scope, string language, string outputRoot,
        CancellationToken ct = default, IProgress<string>? progress = null,
        ReportMapOptions? reportMapOptions = null)
    {
        ct.ThrowIfCancellationRequested();
        // && binds tighter than ||. An empty list is always rejected, and SingleRamp also needs
        // exactly one entry.
        if (entries.Count == 0 || scope == ReportScope.SingleRamp && entries.Count != 1)
            throw new InvalidOperationException("Report scope does not match the supplied result snapshot.");
        // Saved projection components are only allowed with the "selected" or "frozen-average"
        // sources. This is checked before any map or fit work begins.
        if (reportMapOptions?.IncludeSavedProjectionComponents == true &&
            reportMapOptions.Source is not ("selected" or "frozen-average"))
            throw new InvalidOperationException(language == "es"
                ? "Para incluir las componentes guardadas, seleccione «Figuras añadidas por rampa» o «Promedio añadido · vista exacta». No se ha calculado ningún mapa o ajuste."
                : "To include saved components, choose «Added ramp figures» or «Added average · exact view». No map or fit was calculated.");
        // With null options both report settings stay at their defaults: false and null.
        var report = new DocxReportService(language)
        {
            IncludeSavedProjectionComponents = reportMapOptions?.IncludeSavedProjectionComponents == true,
            IllustrativeProjectionResponse = reportMapOptions?.IllustrativeProjectionResponse
        };
        // Each project's reviews, exchanges and review applications are checked before any output
        // is produced. Applications are checked against the reviews of the same project.
        foreach (var e in entries)
        {
            ScientificReviewReporting.Validate(e.Project.ScientificReviews);
            ScientificExchangeReference.ValidateCollection(e.Project.ScientificExchanges);
            ScientificReviewApplications.Validate(e.Project.ScientificReviewApplications,
                e.Project.ScientificReviews);
        }
        // Null origins are dropped, and Distinct uses the origin type's equality, so a shared
        // origin is verified once.
        foreach (var origin in entries.Select(e => e.Project.ControlMolecularOrigin).Where(o => o is not null).Distinct())
            ControlMolecularService.Verify(origin!);
        foreach (var entry in entries)
            FamilyMapCalibration.ValidateCollection(
                entry.Project.FamilyMapRevisions, CancellationToken.None);
        // Flow reviews are deduplicated by (Root, CreatedUtc) and verified. The same array is
        // written later as ConvectionFlowAssessments.
        FlowReviewRecord[] reviews = entries.Select(e => ConvectionReporting.Review(e.Project))
            .Where(r => r is not null).Cast<FlowReviewRecord>()
            .DistinctBy(r => (r.Root, r.CreatedUtc)).ToArray();
        foreach (var review in reviews) ConvectionReporting.Verify(review);
        // Control-diffusion output reports are self-contained. Supplying the mutable
        // source-project link to the report layout would create a second result provenance channel.
        entries = entries.Select(entry =>
        {
            // Results may come from an earlier saved/deserialized snapshot. Current project-level
            // controlled convection-flow screenings are report evidence too; snapshot clearly, then
            // restore the report-time copy rather than relying on Core/GUI instance reuse.
            var projectWithoutOutput = ScientificHelpEngine.Snapshot(entry.Project);
            // The snapshot's FlowScreening is set from the live project, so the report uses the
            // screening list as it is at report time.
            projectWithoutOutput.FlowScreening = entry.Project.FlowScreening;
            // Only control-diffusion results whose source root matches this sample's data root are
            // kept. Each one is reloaded from its folder rather than taken from the in-memory
            // list.
            projectWithoutOutput.ControlDiffusionResults = entry.Project.ControlDiffusionResults
                .Where(l => ControlDiffusionService.SameRoot(l.Result.SourceRoot, entry.Project.Sample.DataRoot))
                .Select(l => ControlDiffusionService.Load(l.Folder)).ToList();
            // Run and Results carry over unchanged. All later steps and the report layout see only
            // the snapshot project.
            return new BatchReportEntry(projectWithoutOutput, entry.Run, entry.Results);
        }).ToArray();
        // Only entries whose results keep an in-plane projection are checked.
        // HasRetainedProjection is what guards the Results! access.
        foreach (var entry in entries.Where(e => ConvectionInversionService.HasRetainedProjection(e.Results)))
        {
            // Project assessments are also traceability evidence. Never generate a report from a
            // flow model whose retained in-plane projection has been renamed, emptied or swapped.
            ConvectionInversionService.VerifyRevision(
                ComponentRevisionService.OriginalDirectory(entry.Results!.OutputDirectory));
        }
        // Per-run maps keyed by RunId. Dictionary.Add throws if one run id ends up in the same map
        // twice.
        var figures = new Dictionary<Guid, ZentetixReportFigure>();
        var unavailable = new Dictionary<Guid, string>();
        // Stays null unless the per-sample map path runs. The manifest uses null to tell the
        // legacy path apart from an empty map set.
        ReportMapPreparation[]? reportMaps = null;
        // The "selected" source never calls a provider. It only loads figures that were explicitly
        // added earlier.
        bool selectedFigures = reportMapOptions?.Source == "selected";
        if (selectedFigures)
        {
            // Options are known to be non-null here because Source matched "selected".
            reportMapOptions!.Validate();
            foreach (var entry in entries)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // When no figure was added, a localized diagnostic is recorded and no other
                    // figure is substituted.
                    var selected = ZentetixReportFigures.LoadLatestSelected(entry, language);
                    if (selected is not null) figures.Add(entry.Run.RunId, selected);
                    else unavailable.Add(entry.Run.RunId, language == "es"
                        ? "No se ha añadido una figura para esta rampa. No se calcula otra ni se sustituye por el promedio. Abra su mapa y pulse «Añadir ZenteTix al informe», o elija explícitamente el promedio por muestra."
                        : "No figure has been added for this ramp. Another map is not calculated and an average is not substituted. Open its map and choose «Add ZenteTix to report», or explicitly select the sample mean.");
                }
                catch (Exception ex) when (ex is InvalidDataException or IOException or
                    UnauthorizedAccessException or System.Text.Json.JsonException)
                {
                    // Only these four exception types become a per-ramp diagnostic with the
                    // exception message appended. Any other exception ends the export.
                    unavailable.Add(entry.Run.RunId, (language == "es"
                        ? "La figura seleccionada no se puede verificar; no se sustituye: "
                        : "The selected figure cannot be verified and is not replaced: ") + ex.Message);
                }
            }
        }
        else if (reportMapOptions is not null || _zentetixProvider is IReportMapFigureProvider)
        {
            // Default options are used when only the provider signals map support. The same
            // default is rebuilt at the mapOptions step so the manifest records it.
            var options = reportMapOptions ?? new ReportMapOptions();
            options.Validate();
            // Mode "none" gives an empty list. A map provider prepares maps into a uniquely named
            // folder. Without one, entries are grouped by data root, ignoring case, and each group
            // gets a bilingual placeholder that covers all of its run ids. For example, roots
            // "D:\S1" and "d:\s1" form one group.
            reportMaps = options.Mode == "none" ? Array.Empty<ReportMapPreparation>()
                : _zentetixProvider is IReportMapFigureProvider mapProvider
                    ? await mapProvider.PrepareReportMapsAsync(entries, options, language, Path.Combine(outputRoot, "report_map_figures",
                        DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N")), progress, ct)
                    : entries.GroupBy(e => e.Project.Sample.DataRoot, StringComparer.OrdinalIgnoreCase).Select(g =>
                        new ReportMapPreparation(null, "A compatible averaged-map provider is not available / No está disponible el proveedor de mapas promediados.",
                            g.Key, g.First().Project.SampleName, g.Select(e => e.Run.RunId.ToString("N")).ToArray())).ToArray();
            // Placeholders pass this check because each has a reason and together they cover every
            // run.
            ValidateMapPreparations(entries, options, reportMaps);
        }
        else if (scope != ReportScope.SummaryTable)
        foreach (var entry in entries.Where(e => e.Results is not null))
        {
            // The legacy per-ramp path runs for every scope except SummaryTable, and only for
            // entries that have results.
            ct.ThrowIfCancellationRequested();
            // The per-ramp provider gives either a figure or a reason. continue skips loading a
            // saved figure for that ramp.
            if (_zentetixProvider is not null)
            {
                var prepared = await _zentetixProvider.PrepareAsync(entry, language, progress, ct);
                if (prepared.Figure is { } preparedFigure) figures.Add(entry.Run.RunId, preparedFigure);
                else unavailable.Add(entry.Run.RunId, prepared.UnavailableReason ??
                    "ZenteTix figure unavailable / Figura ZenteTix no disponible.");
                continue;
            }
            // Without a provider, a saved figure is used only if its presentation revision equals
            // this exact string. Other revisions get a diagnostic, and a ramp with no saved figure
            // appears in neither map.
            var existing = ZentetixReportFigures.LoadLatest(entry, language);
            if (existing is not null)
            {
                if (existing.Metadata.View.PresentationRevision == "reference-coordinates-v4-20261015")
                    figures.Add(entry.Run.RunId, existing);
                else unavailable.Add(entry.Run.RunId, language == "es"
                    ? "La figura guardada utiliza una presentación anterior. Genere el informe desde la aplicación actual para renovar la imagen a partir del mapa conservado. Los resultados y el informe anterior permanecen intactos."
                    : "The saved figure uses an earlier presentation. Generate the report from the current application to refresh the image from the retained map. Results and the previous report remain unchanged.");
            }
        }
        ct.ThrowIfCancellationRequested();
        // The UTC timestamp plus a new Guid makes each export folder name unique, even for exports
        // within the same millisecond.
        var folder = Path.Combine(outputRoot, "report_exports", DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N"));
        using var transaction = new ScientificExportTransaction(folder);
        // path is where the document lives after commit. stagedDocx is where it is actually
        // written first.
        var path = Path.Combine(folder, $"ResinAtOnce_{scope}_{language}.docx");
        var stagedDocx = Path.Combine(transaction.StageFolder, Path.GetFileName(path));
            // Provenance for each ramp: included and excluded summary row counts, a SHA-256 of
            // every CSV in the results folder, and a run content hash. That hash is null when
            // TryRunContentHash fails. An entry without results gets zero counts and an empty hash
            // map.
            var sampleCalculations = entries.Select(entry => new
            {
                entry.Run.RunId, entry.Run.Status,
                entry.Project.Name, entry.Project.SampleName,
                entry.Project.Sample.ExperimentExpression,
                OutputDirectory = entry.Run.OutputDirectory,
                ResultOutputDirectory = entry.Results?.OutputDirectory,
                ConfigurationSha256 = entry.Run.ConfigurationSha256,
                ResinRunSha256 = ScientificReviewProvenance.TryRunContentHash(entry.Run, out var runHash)
                     ? runHash : null,
                AccumulatedRows = entry.Results?.Summary.Rows.Count(ResinSummary.IsIncluded) ?? 0,
                ExcludedRowsRetained = entry.Results?.Summary.Rows.Count(r => !ResinSummary.IsIncluded(r)) ?? 0,
                StatusFileHashes = entry.Results is null ? new Dictionary<string, string>()
                     : Directory.GetFiles(entry.Results.OutputDirectory, "*.csv")
                         .ToDictionary(p => Path.GetFileName(p), TraceabilityService.ComputeFileSha256)
            })
            .ToArray();
        // SingleRamp throws if its one entry lacks results. SummaryTable gets per-run figures only
        // on the selected path. Map preparations are always split into figures and diagnostics.
        if (scope == ReportScope.SingleRamp)
            report.Generate(entries[0].Project, entries[0].Run,
                entries[0].Results ?? throw new InvalidOperationException("This ramp has no results."), stagedDocx,
                figures.GetValueOrDefault(entries[0].Run.RunId),
                unavailable.GetValueOrDefault(entries[0].Run.RunId),
                reportMaps?.Where(p => p.Figure is not null).Select(p => p.Figure!).ToArray(),
                reportMaps?.Where(p => p.Figure is null).ToArray(),
                selectedFigures);
        else if (scope == ReportScope.SummaryTable)
            report.GenerateResinSummary(projectName, entries, stagedDocx,
                reportMaps?.Where(p => p.Figure is not null).Select(p => p.Figure!).ToArray(),
                reportMaps?.Where(p => p.Figure is null).ToArray(),
                selectedFigures ? figures : null, selectedFigures ? unavailable : null);
        else report.GenerateBatch(projectName, entries, stagedDocx, figures, unavailable,
            reportMaps?.Where(p => p.Figure is not null).Select(p => p.Figure!).ToArray(),
            reportMaps?.Where(p => p.Figure is null).ToArray(), selectedFigures);
        ct.ThrowIfCancellationRequested();
        // Despite the csv name, this is the JSON manifest, written into the stage folder together
        // with its hash.
        var csv = Path.Combine(transaction.StageFolder, "report_export.json");
        // These fixed values are recorded as-is in the manifest under the names used below.
        var cutoff = 3;
        var weighting = 21;
        var foundation = "0.51.71";
        var createdUtc = DateTimeOffset.UtcNow;
        var scopeName = scope.ToString();
        var interfaceLanguage = language;
        var outputPath = path;
        // The hash is taken from the staged document after generation and before commit.
        var outputHash = TraceabilityService.ComputeFileSha256(stagedDocx);
        var samples = sampleCalculations;
        var embedded = figures.Values.Select(f => new
        {
            Language = f.Language, Folder = f.Folder, Metadata = f.Metadata
        }).ToArray();
        var unavailableSamples = unavailable;
        var mapOptions = reportMapOptions;
        // This repeats the defaulting done on the per-sample map path, so the manifest shows the
        // options that were actually applied.
        if (mapOptions is null && _zentetixProvider is IReportMapFigureProvider) mapOptions = new ReportMapOptions();
        // Each preparation is flattened into sample identity, covered run ids, reason and optional
        // figure location and metadata. The result stays null when no map path ran.
        var embeddedMaps = reportMaps is null ? null : reportMaps.Select(p =>
            { var sourceIdentities = p.SampleKey; var sourceLabels = p.SampleLabel; var eligibleSources = p.SourceIds; var unavailableReason = p.UnavailableReason; var model = p.Figure; return new
            {
                SourceSampleKey = sourceIdentities, SourceSampleLabel = sourceLabels,
                EligibleCalculationIds = eligibleSources, UnavailableReason = unavailableReason,
                Figure = model is not null ? new { Folder = model.Folder, Metadata = model.Metadata } : null
            }; }).ToArray();
        // The placement and provenance texts below are chosen by the same branches as figure
        // gathering: frozen-average, then selected, then per-sample maps or legacy figures.
        await TraceabilityService.WriteJsonAndHashAsync(csv, new
        {
            TableCutoffSliceIndex = cutoff,
            CalibrationWeightingDegree = weighting,
            OutputFoundationVersion = foundation,
            CreatedUtc = createdUtc,
            ReportScope = scopeName,
            Language = interfaceLanguage,
            OutputDocumentPath = outputPath,
            OutputDocumentSha256 = outputHash,
            SampleCalculations = samples,
            ReportFigures = embedded,
            UnavailableFigures = unavailableSamples,
            ReportMapOptions = mapOptions,
            ReportMaps = embeddedMaps,
            ReportMapPlacement = reportMapOptions?.Source == "frozen-average"
                ? "Exact explicitly captured average view after the first table; retained bilingual PNG bytes, model, viewport and threshold. No inversion, averaging, fitting or rendering is repeated. Missing/stale selected captures remain diagnostic."
                : selectedFigures
                    ? "Exact explicitly added ramp figures, after the first table; no new inversion, averaging, visual-threshold or molecular-calibration substitution. Missing/stale selected figures remain diagnostic."
                    : "Optional complete compatible-ramp arithmetic mean per sample, after the first summary table. Single-ramp scopes are explicitly labelled. Separate samples/conditions are never pooled and a missing ramp never becomes a partial mean.",
            ReportMapProvenance = reportMapOptions?.Source == "frozen-average"
                ? "Explicit retained average attachments; exact bilingual PNG bytes and captured mean, field, projection, view and source hashes. Original per-ramp calculations are not replaced."
                : selectedFigures
                    ? "Explicit current-ramp attachments; exact bilingual PNG bytes and captured map, view and source hashes. Not a ramp average."
                    : reportMaps is null
                        ? "Legacy source-bound global-map attachments per ramp; per-signal results remain unchanged."
                        : "Explicit optional DOSY/ZenteTix source-bound snapshots per sample after the first summary table, including SummaryTable when selected. Compatible included ramps are averaged; missing figures retain diagnostics. Per-signal results remain unchanged.",
            ControlResultReferences = entries.SelectMany(e => e.Project.ControlDiffusionResults)
                .DistinctBy(l => l.Folder).ToArray(),
            ControlMolecularOrigins = entries.Select(e => e.Project.ControlMolecularOrigin)
                .Where(o => o is not null).Cast<ControlMolecularOrigin>().DistinctBy(o => o.ControlFolder).ToArray(),
            ConvectionFlowAssessments = reviews,
            AcceptedIndependentFlowAssessments = entries.SelectMany(
                e => e.Project.ScientificReviews).Where(r => r.IsAccepted).DistinctBy(r => r.Id).ToArray(),
            IndependentDesignSimulations = entries.SelectMany(e => e.Project.ScientificReviews)
                .Where(r => r.IsIndependentDesignSimulation).DistinctBy(r => r.Id).ToArray(),
            IndependentDesignSimulationsStatus = "Standalone synthetic proposal/simulation history; not acquired or bound to calculated ramps; no acceptance, scientific correction or instrument permission.",
            IndependentSampleStudies = entries.SelectMany(
                e => e.Project.ScientificReviews).Where(
                r => r.IsIndependentSampleStudy).DistinctBy(r => r.Id).ToArray(),
            FamilyMapRevisions = entries.SelectMany(
                e => e.Project.FamilyMapRevisions ?? []).DistinctBy(r => r.Revision).ToArray(),
            FamilyMapRevisionStatus = "Multi-acquisition study with its own original input and origin; retained separately from accepted calculated results. Residual dependence is a model-review warning, not a molecular-growth or aggregation identification.",
            ScientificReviewApplications = entries.Select(entry => new
            {
                entry.Run.RunId,
                SchemaVersion = "pelbetor.scientific-review-application.v1",
                Applications = entry.Project.ScientificReviewApplications,
                Status = "Explicit local/contextual supplements; no replacement of global maps or accepted experimental results."
            }).ToArray(),
            ScientificExchanges = entries.SelectMany(e => e.Project.ScientificExchanges)
                .DistinctBy(r => r.RevisionId).ToArray(),
            ScientificExchangesStatus = "Standalone retained archives; not assigned to this ramp, accepted calculation or experimental validation. Availability and hashes must be verified on opening.",
            RunScopedAcceptedFlowProvenance = entries.SelectMany(e => e.Project.ScientificReviews.Where(r => r.IsAccepted)
                .Select(r => { bool ok = ScientificReviewProvenance.MatchesRun(r, e.Project, e.Run);
                    // MatchesRun decides per run whether an accepted review applies to the
                    // embedded run content. Its result picks one of two status strings.
                    return new { e.Run.RunId, ReviewId = r.Id, r.OriginalContentHash,
                        AppliesToEmbeddedRunContent = ok,
                        Status = ok ? "current-calculated-originals" : "historical-or-unverified-do-not-apply" }; })).ToArray(),
            ControlledConvectionFlowConclusions = ConvectionReporting.Screen(entries)
                .Concat(entries.SelectMany(e => e.Project.FlowScreening)).Distinct().ToArray()
        }, ct);
        // The receipt goes into the stage folder before Commit, which is given the same receipt
        // name.
        await transaction.WriteReceiptAsync("COMPLETED.json", "resinatonce.report-export.v3", ct);
        transaction.Commit("COMPLETED.json", ct);
        // The returned path points into the committed folder, not into the stage folder.
        return path;
    }
}
