/*
 * Enriches the assistant context with reference-standard advice, applies probe-library
 * calibrations as derived study revisions, adds already-computed ramp-map averages to the report,
 * and reports local-recovery state, all through the shared `session` and `busy` fields. Work that
 * awaits something (saving, file writing, background calculation) records the current `session` or
 * study first and checks it again with `ReferenceEquals` afterwards, refusing to commit if it
 * changed. `CaptureProjectionRealAsync` is a scripted run: it loads a project named on the command
 * line, drives projection and view rebuilds, saves screenshots, and throws at the first failed
 * check.
 */
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using Microsoft.Win32;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace PelbeTor.Prime.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns the context unchanged unless a study is loaded and `referenceAuditKey` matches
        /// the hash of the current fingerprint and calibration options, so candidates audited for
        /// another study or calibration are never offered.
        /// </summary>
        private AssistantContext AddPreparationAdvice(AssistantContext context)
        {
            if (session.Study is null || referenceAuditKey != PrimeJson.Hash(new { Study.Fingerprint, session.Options.Calibration })) return context;
            // With no selected shift every candidate is kept; otherwise the tolerance is the
            // larger of 0.025 ppm and the candidate's half-width. For example, with a selection of
            // 3.30 and a candidate at 3.33: a half-width of 0.01 excludes it (0.03 > 0.025), while
            // a half-width of 0.04 includes it.
            var candidates = referenceCandidates.Where(c => selected is null || Math.Abs(c.Ppm - selected.Value) <= Math.Max(.025, c.HalfWidth)).ToArray();
            // Only the first four candidates are written into the facts, while the catalogue
            // advice below names every distinct candidate.
            string candidateText = candidates.Length == 0 ? "" : string.Join("\n", candidates.Take(4).Select(r => $"Candidata a patrón {r.Name}: δ {r.Ppm:F4}, D local {r.MeasuredD:G6} ×10⁻⁹ m²/s; {r.State}. Identidad no confirmada."));
            string workflowAdvice = session.Options.Calibration.UseInternalReferences
                ? "Los patrones editados se aplican sólo al recalcular. Compruebe fReferencia y fTemperatura en Resultado."
                : candidates.Length != 0
                    ? "Candidatas de catálogo: " + string.Join(", ", candidates.Select(c => c.Name).Distinct()) + ". Abra Preparar DOSY / ZenteTix → Referencias internas, confirme el patrón que realmente añadió y aplique/recalcule. Puede trabajar expresamente sin referencia."
                    : "Prepare el medio, η y la temperatura antes de interpretar Rh o ZenteTix. Sin patrón interno D queda etiquetada como no referenciada.";
            string facts = context.NumericalFacts + "\n" + mediumSummary + "\n" + candidateText;
            string advice = workflowAdvice + "\n" + context.Recommendation;
            // The fingerprint is rehashed from the previous fingerprint, the added facts and the
            // workflow advice, so any change in candidates or medium summary yields a different
            // fingerprint.
            return context with { NumericalFacts=facts, Recommendation=advice, Fingerprint=PrimeJson.Hash(new { context.Fingerprint, facts, workflowAdvice }) };
        }
        void ProbeLibrary_Click(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            Safe(() =>
            {
                var original = session.Study; NumericExperimentInfo[] info = Array.Empty<NumericExperimentInfo>();
                // For a real study, each row's experiment must match exactly one discovered
                // experiment; `Single` throws on a missing or duplicated number.
                if (original is not null && !original.Synthetic) { original.VerifyOriginals(); var all = new BrukerSpectrumService().Discover(original.Root, original.SourceProcessNumber); info = original.Rows.Select(r => all.Single(a => a.Number == r.Experiment)).ToArray(); }
                // The apply callback is null when there is no study or it is synthetic, so the
                // dialog is given no way to apply a calibration in those cases.
                new ProbeLibraryWindow(this, "PelbeTor Prime", original?.ProbeLibraryCalibration is { } applied1 ? new[] { applied1.Profile } : Array.Empty<CalibrationProfile>(), info, original is null || original.Synthetic ? null : async (profile, ct) =>
                {
                    // Runs later from the dialog, so it checks again that the same study object is
                    // loaded and no calculation is running.
                    if (!ReferenceEquals(session.Study, original) || busy) throw new InvalidDataException("The study changed during library review.");
                    var derived = await Task.Run(() => ProbeLibraryCalibration.Apply(original, profile, profile.ProbeLibrary!.ReviewEvidence, ct), ct);
                    // The folder name joins a local timestamp with six hex characters of a GUID,
                    // so two applications within the same second still get separate folders.
                    var before = session; string archive=Path.Combine(resultsRoot, "probe_library_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+"_"+Guid.NewGuid().ToString("N")[..6], "before.prime.json");
                    await PrimeJson.SaveAsync(archive, before, ct); ct.ThrowIfCancellationRequested();
                    // Saving is awaited, so the session and fingerprint are compared again before
                    // anything is replaced; if they changed, the archive is left on disk and
                    // nothing is applied.
                    if (!ReferenceEquals(session, before) || session.Study.Fingerprint!=original.Fingerprint) throw new InvalidDataException("The project changed before the probe revision could be applied.");
                    // Options come from the controls and the instrument from the current session,
                    // both cloned before `SetStudy` and reassigned after it, so the derived
                    // revision keeps them.
                    var options = PrimeJson.Clone(ReadOptions(true));
                    var instrument = PrimeJson.Clone(session.Instrument);
                    // No recalculation happens here; the message tells the user to recalculate
                    // explicitly.
                    SetStudy(derived); session.Options = options; session.Instrument = instrument; SyncOptionControls(); ResultText.Text = PelbeTor.Core.UiText.Language=="es" ? "Calibración de biblioteca aplicada como revisión derivada. Recalcule explícitamente. Proyecto anterior archivado en:\n"+archive : "Library calibration applied as a derived revision. Recalculate explicitly. Previous project archived at:\n"+archive;
                }, null, null, true).ShowDialog();
            });
        }

        async Task CaptureProjectionRealAsync(string folder)
        {
            // `ok` throws at the first failed condition and otherwise counts passes; the count
            // goes into the final summary.
            int checks = 0; void ok(bool condition, string message) { if (!condition) throw new InvalidDataException(message); checks++; } 
            // The argument after `--projection-real` must be the project path; if the flag is the
            // last argument, the index is out of range.
            string[] args = Environment.GetCommandLineArgs(); string path = Path.GetFullPath(args[Array.IndexOf(args, "--projection-real") + 1]);
            // The file hash is taken before reading so the last checks can prove the project file
            // was never written.
            string hash = TraceabilityService.ComputeFileSha256(path); var saved = await PrimeJson.ReadAsync<PrimeSession>(path); saved.Validate(); saved.Study.VerifyOriginals();
            session = PrimeJson.Clone(saved); projectPath = ""; physicalInput = null;
            // Hashes of the raw inversion, field and calibration are compared at the end to show
            // that view operations left them untouched.
            string raw=PrimeJson.Hash(session.Map.Raw), field=PrimeJson.Hash(session.Map.Field), cal=PrimeJson.Hash(session.Map.Calibration);
            // The name, fixed window size and light theme keep screenshots reproducible; `Root` is
            // cleared on the clone only.
            session.Study!.Name="TP194 · ¹H / CDCl₃ · rampa experimental 10–32"; session.Study.Root=""; Width=1600; Height=1000; PrimeTheme.Apply(false);
            RefreshSession(); Plot.FitSignals(); UpdateLayout(); Status.Text="TP194 experimental · proyección histórica · originales conservados"; CaptureWindow(this, Path.Combine(folder,"prime-projection-before.png"));
            var projection = await Task.Run(() => PrimeMapAnalysis.RefreshProjection(session.Map, session.Study!)); ok(projection && session.Map.Projection.IsCurrent, "legacy projection refreshed without new inversion"); RefreshSession(); Plot.FitSignals(); UpdateLayout(); Status.Text="TP194 experimental · proyección revisada · inversión TRAIn y calibración intactas";
            ResultText.Text="Proyección v3: dos máximos respaldados; residuo conservado sin asignar. TRAIn y correcciones intactos.\n"+ResultText.Text;
            // The selector is expected to hold one more item than there are bands; index 0 is the
            // no-band entry used by the later click checks.
            ok(session.Map.Projection.Bands.Length==2 && Band.Items.Count==3, "no blanket component in real TP194 selector"); ok(CurrentContext().NumericalFacts.Contains("área no asignada"), "Ralvino receives current unresolved-signal fraction");
            // Reads the exported PNG back and requires alpha above 250 four pixels in from each
            // corner, assuming 4 bytes per pixel. For a 1000-pixel-wide image, the point (995,4)
            // reads byte (4·1000+995)·4+3 = 19983.
            CaptureWindow(this, Path.Combine(folder,"prime-projection-after.png")); Plot.ExportPng(Path.Combine(folder,"prime-projection-map.png")); using(var s=File.OpenRead(Path.Combine(folder,"prime-projection-map.png"))){var f=BitmapDecoder.Create(s,BitmapCreateOptions.None,BitmapCacheOption.OnLoad).Frames[0];var pixels=new byte[f.PixelWidth*f.PixelHeight*4];f.CopyPixels(pixels,f.PixelWidth*4,0);ok(new[]{(4,4),(f.PixelWidth-5,4),(4,f.PixelHeight-5),(f.PixelWidth-5,f.PixelHeight-5)}.All(p=>pixels[(p.Item2*f.PixelWidth+p.Item1)*4+3]>250), "export uses plot-local bounds without shifted or clipped chart");}
            // Hashing the projection before and after the range buttons shows they change only the
            // view, not bands or representation.
            var snapshot=session.Map.Projection; string projectionHash=PrimeJson.Hash(snapshot); Plot.FullRange(); Plot.FitSignals(); ok(projectionHash==PrimeJson.Hash(session.Map.Projection), "range buttons preserve bands and active representation"); Plot.FullRange(); UpdateLayout();
            // Picks the bin maximizing profile × (b mod 7 + 1), a weighted peak of component 0;
            // clicking there must select selector index 1, that is, band 0.
            int replicate=Enumerable.Range(0,snapshot.Axis.Length).MaxBy(b=>snapshot.Profiles[0][b]*(b%7+1)); Plot.SmokeProjectionClick(0,replicate); ok(Band.SelectedIndex==1 && Plot.SelectedBand==0, "click selects actual coloured curve");
            // Needs at least one bin with no covariance owner, otherwise `MaxBy` throws. Clicking
            // with -1 must clear the selection and any band text.
            int residual=Enumerable.Range(0,snapshot.Axis.Length).Where(b=>!snapshot.CovarianceOwner[b].Any()).MaxBy(b=>snapshot.ResidualFraction[b]); Plot.SmokeProjectionClick(-1,residual); ok(Band.SelectedIndex==0 && Plot.SelectedBand==-1, "unassigned residual is not selected as a component"); ok(ResultText.Text.Contains("área no asignada") && !ResultText.Text.StartsWith("BANDA GLOBAL"), "clearing selection also clears stale band statistics");
            Plot.FitSignals(); PrimeTheme.Apply(true); CaptureWindow(this, Path.Combine(folder,"prime-projection-dark.png")); PrimeTheme.Apply(false);
            // `false` rebuilds the original representation, which must find its own two bands.
            await Task.Run(() => session.Map.RebuildView(session.Study!, session.Map.Options.Mass, false)); ok(session.Map.Projection.SourceRepresentation=="original" && session.Map.Projection.Bands.Length==2, "original view recomputes its own supported bands"); RefreshSession(); CaptureWindow(this, Path.Combine(folder,"prime-projection-original.png"));
            // The model representation is requested only if the snapshot came from it; the source
            // hash must match either way.
            await Task.Run(() => session.Map.RebuildView(session.Study!, session.Map.Options.Mass, snapshot.SourceRepresentation=="model")); ok(session.Map.Projection.SourceSha256==snapshot.SourceSha256, "model view retains active source fingerprint");
            // The mass settings are cloned so the session's options stay unchanged until the
            // rebuilt map's options are copied back.
            var mass=PrimeJson.Clone(session.Map.Options.Mass); mass.Model="ps"; mass.ApplicabilityReviewed=true; mass.Evidence="QA de representación ZenteTix con curva PS, no validación de masa ni identidad de la muestra.";
            await Task.Run(() => session.Map.RebuildView(session.Study!, mass, session.Map.Representation=="model")); session.Options=PrimeJson.Clone(session.Map.Options); RefreshSession(); CaptureWindow(this, Path.Combine(folder,"prime-projection-zentetix.png")); ok(session.Map.Projection.IsCurrent && session.Map.Projection.AxisMode=="ps", "ZenteTix fits its own active projection with support checks");
            ok(raw==PrimeJson.Hash(session.Map.Raw)&&cal==PrimeJson.Hash(session.Map.Calibration), "source inversion and calibration unchanged after all view operations"); ok(field==PrimeJson.Hash(saved.Map.Field), "archived Gaussian field untouched"); ok(hash==TraceabilityService.ComputeFileSha256(path), "original project file unchanged"); saved.Study.VerifyOriginals();
            // Writes the number of passed checks and the hashes as evidence of the run.
            await PrimeJson.SaveAsync(Path.Combine(folder,"projection-ui.json"), new { checks, projectHash=hash, raw, cal, originalsChanged=false });
        }

        void InitializeRampMapAverage()
        {
            // The inserted button assumes the second child of the heading's parent is a `Panel`; a
            // different layout makes these casts throw.
            RegisterName(allRampsAverage.Name, allRampsAverage); DesktopUiLocalization.SetSkip(allRampsAverage, true);
            ((Panel)((Panel)MapHeading.Parent).Children[1]).Children.Insert(1, allRampsAverage);
            LocalizeBatchLevelOne();
            PelbeTor.Core.UiText.LanguageChanged += OnBatchLevelOneChanged;
            // The language event is static, so the handler is removed on close to stop it keeping
            // a closed window alive.
            Closed += (_, _) => PelbeTor.Core.UiText.LanguageChanged -= OnBatchLevelOneChanged;
            allRampsAverage.Click += (_, _) => Safe(OpenRampMapAverage);
        }

        void OpenRampMapAverage()
        {
            // Clones and validation happen before ownership is exposed.
            var source = PrimeJson.Clone(Study); var options = PrimeJson.Clone(ReadOptions(true));
            // Synthetic studies and missing acquisition folders are refused before any ramp is
            // discovered.
            if (source.Synthetic || !Directory.Exists(source.Root)) throw new InvalidOperationException(PelbeTor.Core.UiText.Language=="es" ? "Abra una adquisición Bruker con rampas completas. La demo no se presenta como un lote experimental." : "Open a Bruker acquisition with complete ramps. The demo is not an experimental batch.");
            // Conventional signals and original files are checked on the clone before batch
            // discovery reads the acquisition root.
            Signals.EnsureConventional(source); source.VerifyOriginals(); var items = PrimeBatch.Discover(source.Root, source.SourceProcessNumber);
            if (items.Length == 0) throw new InvalidOperationException(PelbeTor.Core.UiText.Language=="es" ? "No hay rampas completas en esta adquisición." : "No complete ramps were found in this acquisition.");
            // Each ramp is calculated by MainWindow.RampMapJobs.cs's job factory (the RampMapJob the window
            // runs: an id, a label and the calculation callbacks), on the cloned study and options.
            var jobs = items.Select(RampMapJobs(source, options, null)).ToArray();
            // Field and projection options are cloned again so the averaging window cannot change
            // the options used by the jobs.
            var window = new RampMapAverageWindow(this, "PelbeTor Prime", jobs, options.Mass.Model, PrimeJson.Clone(options.Field), PrimeJson.Clone(options.Projection), options.Solver, options.UseDiffusionInversionLibrary, (capture, progress, ct) => AddCapturedAverageToReportAsync(capture, progress, ct));
            AttachResultScope(window); window.ShowDialog();
        }

        public async Task<string> AddCapturedAverageToReportAsync(ReportMapAverageCapture capture, IProgress<string> progress, CancellationToken ct)
        {
            // Refuses while a calculation runs or when no study is loaded.
            if (busy || session.Study is null) throw new InvalidOperationException("Wait for the current calculation.");
            // `owner` and the cloned study are compared after the awaited write to detect a
            // project switch.
            var owner = session; var study = PrimeJson.Clone(Study); string key = PrimeRampMeanReport.SampleKey(study);
            // The capture must belong to this study before any folder is created.
            PrimeCapturedAverageReportBinding.Verify(capture.Average, study);
            // An unsaved project writes under `resultsRoot`; a saved one writes beside the project
            // file.
            string parent = string.IsNullOrWhiteSpace(projectPath) ? resultsRoot : Path.GetDirectoryName(Path.GetFullPath(projectPath))!;
            // A UTC millisecond timestamp plus a full GUID keeps every capture in its own folder.
            string folder = Path.Combine(parent, "captured_average_reports", DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N"));
            progress?.Report(PelbeTor.Core.UiText.Language=="es" ? "Conservando exactamente el promedio y su vista ES/EN; sin recalcular…" : "Retaining the exact average and ES/EN view; no recalculation…");
            await Task.Run(() => ReportMapCapturedAverage.CreateAsync(capture.Average, capture.View, key, study.Name, capture.PngEs, capture.PngEn, folder, ct), ct);
            ct.ThrowIfCancellationRequested();
            // On a mismatch the written folder stays on disk but is not linked to the project.
            if (busy || !ReferenceEquals(session, owner) || session.Study?.Fingerprint != study.Fingerprint) throw new InvalidOperationException("The report owner changed; the detached capture was retained but not selected.");
            var previous = session.CapturedAverageReports;
            // A new dictionary is built so `previous` stays intact for rollback; an existing entry
            // for the same sample key is replaced.
            try { session.CapturedAverageReports = new Dictionary<string,string>(previous, StringComparer.Ordinal) { [key] = folder }; MarkRecoveryDirty(); if (!await CaptureRecoveryAsync("captured-average-added-to-report")) throw new IOException("The average capture is retained, but saving its project selection failed. Previous report selection is unchanged."); }
            catch { owner.CapturedAverageReports = previous; MarkRecoveryDirty(); throw; }
            Status.Text = PelbeTor.Core.UiText.Language=="es" ? "Promedio añadido · exporte el informe con «Promedio añadido: vista exacta»." : "Average added · export the report using «Added average: exact view».";
            return folder;
        }

        /// <summary>
        /// Changes made while loading or while applying recovery are not marked; every mark
        /// increments the epoch.
        /// </summary>
        public void MarkRecoveryDirty() { if (!loading && !recoveryApplying) { recoveryDirty = true; recoveryDirtyEpoch++; } }
        static string RecoveryRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTor", "Recovery");
        string RL(string es, string en) => PelbeTor.Core.UiText.Language=="es" ? es : en;
        /// <summary>
        /// Without a recovery store, the text warns only if recovery was requested; a batch notice
        /// is appended when present.
        /// </summary>
        public string RecoveryStatusText => (recovery is null ? (recoveryRequested ? RL("Recuperación local no disponible; guarde manualmente", "Local recovery unavailable; save manually") : "") : RL("Recuperación local · ", "Local recovery · ") + (HasRecoveryChanges ? RL("cambios sin guardar", "unsaved changes") : RL("guardado", "saved"))) + (recoveryBatchNotice.Length == 0 ? "" : " · " + recoveryBatchNotice);
        /// <summary>
        /// With a store, changes exist if flagged dirty or if the current hash differs from the
        /// saved one; without one, any loaded study or batch counts once recovery was requested.
        /// </summary>
        private bool HasRecoveryChanges => recovery is not null ? (recoveryDirty || recovery.CurrentHash is { Length: > 0 } hash && hash != recoverySavedHash) : recoveryRequested && (session.Study is not null || batchDocument is not null);
        /// <summary>
        /// Hashes the batch fields that define recovery identity; entry options are reduced to
        /// their scientific hash.
        /// </summary>
        static string BatchRecoveryBinding(PrimeBatchDocument document) => PrimeJson.Hash(new { document.Id, document.Name, document.State, document.ReportState, document.ReportFolder, document.ReportDetail, Entries = document.Entries.Select(e => new { e.Id, e.Sample, e.Root, e.Experiments, e.ProcessNumber, e.BinPoints, e.Selected, e.DeltaMs, e.TemperatureK, e.Sequence, Options = PrimeZentetixReportFigures.ScientificHash(e.Options), e.State, e.Detail, e.ReportState, e.ReportDetail, e.OutputFolder, e.SourceStudyFingerprint, e.SessionSha256 }).ToArray() });
        void RememberBatchRecoveryBinding(PrimeBatchDocument? document) { batchDocumentRecoveryBinding = document is null ? "" : BatchRecoveryBinding(document); if (document is not null) recoveryBatchNotice = ""; }
        /// <summary>
        /// 64 is the length of a hex SHA-256 string; the reference holds only if both hashes are
        /// present and the document still hashes to its stored binding.
        /// </summary>
        bool HasSavedBatchRecoveryReference => batchDocument is not null && batchDocumentPath.Length > 0 && batchDocumentFileSha256.Length == 64 && batchDocumentRecoveryBinding.Length == 64 && BatchRecoveryBinding(batchDocument) == batchDocumentRecoveryBinding;
    }
}
