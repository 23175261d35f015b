/*
 * Keeps one batch project document and a map of raw Bruker ramps keyed by member id, both guarded
 * by one lock. Each edit builds a new document, seals and validates it, stores it and bumps a
 * generation counter; public reads return clones. Raw ramps come from CreateFromImport or
 * AttachImport. LoadProjectJson clears them, so anything that reaches GetRaw fails until a
 * matching copy is reattached. CalculateAsync snapshots the project under the lock, analyses it on
 * a worker thread outside the lock, and appends the result only if no edit happened meanwhile.
 */
using System.Linq;
using PelbeTor.Continuum.Bruker;
using PelbeTor.Continuum.Contracts;
using PelbeTor.Continuum.Scientific;
namespace PelbeTor.Continuum.Batch;

public sealed class BatchWorkspaceService
{
    /// <summary>
    /// Guards project, imported and generation; every public member reaches them under this lock,
    /// and the private helpers Find, GetRaw and Update assume the caller already holds it.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Null until CreateFromImport or LoadProjectJson runs; RequireProject throws while it is null.
    /// </summary>
    private BatchProjectDocument? project;
    /// <summary>
    /// Raw ramps keyed by ramp Id with ordinal comparison; an empty map means only archived results
    /// are usable.
    /// </summary>
    private Dictionary<string, BrukerRamp> imported = new(StringComparer.Ordinal);
    /// <summary>
    /// Incremented on every replacement of project (AttachImport does not change it), so
    /// CalculateAsync can tell whether anything was edited while it ran.
    /// </summary>
    private int generation;
    /// <summary>
    /// Hands out a BatchJson.Clone of the stored document rather than the stored instance.
    /// </summary>
    public BatchProjectDocument Project { get { lock (gate) return BatchJson.Clone(RequireProject()); } }
    public bool HasRawImport { get { lock (gate) return imported.Count > 0; } }
    /// <summary>
    /// Find only checks that the member exists, and GetRaw demands a live import. Every array is
    /// copied so callers cannot alter the stored ramp. Rows that shared one ppm array in the stored
    /// ramp still share one new array in the snapshot.
    /// </summary>
    public BrukerRamp GetRawRampSnapshot(string memberId)
    {
        lock (gate)
        {
            _ = Find(memberId);
            var r = GetRaw(memberId);
            // Keys are compared by reference, not content: two distinct arrays holding equal
            // values each get their own copy.
            Dictionary<double[], double[]> ppmCopies = new(ReferenceEqualityComparer.Instance);
            return r with
            {
                ExperimentNumbers = r.ExperimentNumbers.ToArray(),
                BValues = r.BValues.ToArray(),
                TemperaturesK = r.TemperaturesK.ToArray(),
                GradientPercent = r.GradientPercent.ToArray(),
                Diagnostics = r.Diagnostics.Select(d => d with { }).ToArray(),
                Rows = r.Rows.Select(row => row with
                {
                    Ppm = SharedCopy(ppmCopies, row.Ppm),
                    Intensity = [.. row.Intensity],
                    Metadata = new(row.Metadata)
                }).ToArray()
            };
        }
    }
    private BatchProjectDocument RequireProject() => project ?? throw new InvalidOperationException("Import a copy or open a Continuum batch first.");
    public void AttachImport(BrukerImportDocument document)
    {
        // The document is verified before the lock is taken, so a malformed document never blocks
        // other callers.
        ArgumentNullException.ThrowIfNull(document); BrukerImportService.VerifyDocument(document);
        lock (gate)
        {
            var p = RequireProject();
            // Requires the same import hash, the same ramp count, and every ramp's id and hash to
            // match some member. For example, three members and three ramps with one differing
            // hash throw, and imported stays as it was.
            if (document.SourceHash != p.ImportHash || document.Ramps.Length != p.Members.Length || document.Ramps.Any(r => !p.Members.Any(m => m.Id == r.Id && m.SourceHash == r.SourceHash)))
                throw new InvalidDataException("Reattached Bruker copy must match the archived import and every ramp source hash exactly.");
            Dictionary<double[], double[]> ppmCopies = new(ReferenceEqualityComparer.Instance);
            // If ramp ids repeat, ToDictionary throws before the assignment, leaving the old map
            // in place. Only Rows are copied here; the ramp's other arrays keep the document's
            // references.
            imported = document.Ramps.ToDictionary(r => r.Id, r => r with
            {
                Rows = r.Rows.Select(row => row with
                {
                    Ppm = SharedCopy(ppmCopies, row.Ppm),
                    Intensity = [.. row.Intensity],
                    Metadata = new(row.Metadata)
                }).ToArray()
            }, StringComparer.Ordinal);
        }
    }
    /// <summary>
    /// Builds and validates the whole new project outside the lock, then swaps project, raw ramps
    /// and generation in a single locked step.
    /// </summary>
    public void CreateFromImport(BrukerImportDocument document, string projectName)
    {
        ArgumentNullException.ThrowIfNull(document); BrukerImportService.VerifyDocument(document);
        // Requires the exact schema string, between 1 and 64 ramps, and a 64-character source
        // hash.
        if (document.Schema != "pelbetor.continuum.bruker-import.v1" || document.Ramps.Length is < 1 or > 64 || document.SourceHash.Length != 64) throw new InvalidDataException("Invalid Bruker import document.");
        // One member per ramp, with SampleId taken from DatasetId. If any row lacks usable b or
        // temperature, the coordinate arrays stay empty, CanAnalyze becomes false and an error
        // diagnostic is appended. Otherwise, for a DataKind starting with "2rr", experiments are
        // numbered by position (5 rows give 1..5); for other kinds each row's ExperimentNumber is
        // used.
        var members = document.Ramps.Select(r => new BatchMember
        {
            Id = r.Id, SampleId = r.DatasetId, DatasetId = r.DatasetId, SampleName = r.SampleName,
            ProcessNumber = r.ProcessNumber, SourceHash = r.SourceHash, EncodingProtocol = r.EncodingProtocol,
            CalibrationId = r.CalibrationId, Solvent = r.Solvent, Probe = r.Probe, DataKind = r.DataKind,
            AcquisitionExperiments = r.ExperimentNumbers.ToArray(),
            RowLabels = r.Rows.Select(x => x.RowLabel).ToArray(),
            Experiments = ImportedRowCoordinatesMissing(r) ? [] : r.DataKind.StartsWith("2rr", StringComparison.Ordinal) ? Enumerable.Range(1, r.Rows.Length).ToArray() : r.Rows.Select(row => row.ExperimentNumber).ToArray(),
            BValues = ImportedRowCoordinatesMissing(r) ? [] : r.Rows.Select(row => row.BValue).ToArray(),
            TemperaturesK = ImportedRowCoordinatesMissing(r) ? [] : r.Rows.Select(row => row.TemperatureK).ToArray(),
            CanAnalyze = r.CanAnalyze && !ImportedRowCoordinatesMissing(r),
            ImportDiagnostics = ImportedRowCoordinatesMissing(r)
                ? [.. r.Diagnostics, new("batch.unavailable-row-coordinates", "error", "No se archiva ninguna coordenada b/TE inventada: falta una correspondencia física finita; los archivos originales y su hash se conservan.", "No invented b/TE coordinate is archived: finite physical row mapping is missing; original files and hashes are retained.")]
                : [.. r.Diagnostics.Select(d => d with { })]
        }).ToArray();
        // The ProjectId is a fresh GUID in "N" form, 32 hex digits without hyphens.
        var p = BatchProjectCodec.Seal(new BatchProjectDocument
        {
            ProjectId = Guid.NewGuid().ToString("N"), ProjectName = projectName, ImportId = document.ImportId,
            ImportHash = document.SourceHash, ImportReaderVersion = document.ReaderVersion,
            CalibrationSha256 = document.CalibrationSha256,
            SourceFiles = document.Sources.Select(s => s with { }).ToArray(), Members = members
        });
        BatchProjectCodec.Validate(p);
        // Raw rows are copied the same way as in AttachImport, so the caller's document can change
        // later without affecting the workspace.
        Dictionary<double[], double[]> ppmCopies = new(ReferenceEqualityComparer.Instance);
        var raw = document.Ramps.ToDictionary(r => r.Id, r => r with
        {
            Rows = r.Rows.Select(row => row with
            {
                Ppm = SharedCopy(ppmCopies, row.Ppm),
                Intensity = [.. row.Intensity],
                Metadata = new(row.Metadata)
            }).ToArray()
        }, StringComparer.Ordinal);
        // Replacing all three fields together means readers never see a project paired with
        // another import's ramps.
        lock (gate) { project = p; imported = raw; generation++; }
    }
    public void SetSignalWindows(string memberId, SignalWindow[] windows, bool reviewed)
    {
        // Requires 1 to 16 non-null windows whose ids are distinct under ordinal comparison; each
        // is also validated before the lock is taken.
        if (windows is null || windows.Length is < 1 or > 16 || windows.Any(w => w is null) || windows.Select(w => w.Id).Distinct(StringComparer.Ordinal).Count() != windows.Length) throw new InvalidDataException("One to sixteen distinct explicitly reviewed ppm windows required.");
        foreach (var w in windows) BatchProjectCodec.ValidateWindow(w);
        lock (gate)
        {
            // Needs the raw import, because signal values are extracted again from the original
            // spectra.
            var member = Find(memberId); var raw = GetRaw(memberId);
            // Each window becomes a series named by its id, placed at its centre ppm, with the
            // mean intensity inside centre ± half-width per row.
            var signals = windows.Select(w => new SignalSeries { Id = w.Id, Ppm = w.CenterPpm, Values = BrukerImportService.ExtractMeanWindow(raw, w.CenterPpm, w.HalfWidthPpm) }).ToArray();
            // Stores copies of the windows and the caller's reviewed flag; Execute refuses members
            // whose flag is false.
            Update(member with { SignalWindows = windows.Select(w => w with { }).ToArray(), Signals = signals, SignalWindowsReviewed = reviewed });
        }
    }
    public TtmsProposal ProposeTtms(string memberId, double centerPpm, double halfWidthPpm, int[]? selectedExperiments = null)
    {
        // The window is checked under the fixed id "TTMS" before any locking.
        BatchProjectCodec.ValidateWindow(new SignalWindow("TTMS", centerPpm, halfWidthPpm));
        lock (gate)
        {
            var member = Find(memberId); var raw = GetRaw(memberId);
            // Blocked raw encoding stops the proposal before any fitting.
            if (!raw.CanAnalyze) throw new InvalidDataException("Physical Bruker encoding is blocked; a TTMS fit cannot override it.");
            var signal = BrukerImportService.ExtractMeanWindow(raw, centerPpm, halfWidthPpm);
            var proposal = TtmsReferenceService.Assess(member, centerPpm, halfWidthPpm, signal, raw.Rows.Select(row =>
            {
                // Counts the ppm points inside the window; the noise estimate is then divided by
                // the square root of that count, using at least 1.
                var count = row.Ppm.Count(p => Math.Abs(p - centerPpm) <= halfWidthPpm);
                // Sorted absolute differences between neighbouring intensities across the whole
                // row, not only the window.
                var diffs = row.Intensity.Zip(row.Intensity.Skip(1), (a, b) => Math.Abs(a - b)).Order().ToArray();
                // Takes diffs[Length/2], the upper middle for even lengths, and floors the result
                // at 1e-15. For intensities [0,2,1,4], diffs sort to [1,2,3]; 2 / 0.9538725524 ≈
                // 2.097, and with 4 points in the window the row noise is ≈ 1.048. A row with
                // fewer than two intensities gives 0.
                var mad = diffs.Length == 0 ? 0 : Math.Max(1e-15, diffs[diffs.Length / 2] / 0.9538725524);
                return mad / Math.Sqrt(Math.Max(1, count));
            }).ToArray(), selectedExperiments);
            // The proposal is stored whether or not it was accepted, replacing any earlier one;
            // ConfirmLocalTtms later reads it back.
            Update(member with { TtmsProposal = proposal });
            return BatchJson.Clone(proposal);
        }
    }
    public AcceptedTtmsReference ConfirmLocalTtms(string memberId, bool identityConfirmed, string identityEvidence, string actor, double radiusAngstrom = 3.65, double viscosityPaS = BatchProjectCodec.YmazPaS)
    {
        // The evidence must be at least 10 characters after trimming and at most 4000 before
        // trimming.
        if (!identityConfirmed || string.IsNullOrWhiteSpace(actor) || string.IsNullOrWhiteSpace(identityEvidence) || identityEvidence.Trim().Length < 10 || identityEvidence.Length > 4000)
            throw new InvalidDataException("Explicit identity/Rh confirmation, actor and documentary evidence required.");
        lock (gate)
        {
            // The raw import is required even though only the stored proposal is used.
            var member = Find(memberId); _ = GetRaw(memberId);
            var proposal = member.TtmsProposal ?? throw new InvalidDataException("Propose and inspect the local TTMS fit first.");
            TtmsReferenceService.ValidateProposal(proposal, member);
            if (!proposal.Accepted) throw new InvalidDataException("TTMS proposal does not meet the unchanged operational guards.");
            if (member.TemperaturesK.Any(t => !TtmsReferenceService.Positive(t)) || member.TemperaturesK.Length == 0) throw new InvalidDataException("Local reference requires acquisition TE.");
            // Uses the mean acquisition temperature; for example, [298, 300] gives 299 K.
            var te = member.TemperaturesK.Average();
            var expected = TtmsReferenceService.ExpectedD(te, radiusAngstrom, viscosityPaS);
            // The factor rescales measured values toward the expected one: an expected D of 2e-9
            // against a measured 2.5e-9 gives 0.8.
            AcceptedTtmsReference archive = new() { Id = Guid.NewGuid().ToString("N"), RampId = member.Id, SampleId = member.SampleId, DatasetId = member.DatasetId, ProcessNumber = member.ProcessNumber, Solvent = member.Solvent, Probe = member.Probe, CalibrationId = member.CalibrationId, SourceHash = member.SourceHash, EncodingProtocol = member.EncodingProtocol, DataKind = member.DataKind, TemperatureK = te, RadiusAngstrom = radiusAngstrom, ViscosityPaS = viscosityPaS, ExpectedD = expected, ReferenceFactor = expected / proposal.SelectedFit!.MeasuredD!.Value, IdentityConfirmed = true, IdentityEvidence = identityEvidence.Trim(), Actor = actor.Trim(), ConfirmedUtc = DateTimeOffset.UtcNow, Proposal = BatchJson.Clone(proposal) };
            // The hash is taken over the archive with an empty ArchiveHash, then written into it.
            archive = archive with { ArchiveHash = BatchJson.Hash(archive with { ArchiveHash = "" }) };
            TtmsReferenceService.ValidateArchive(archive);
            var p0 = RequireProject();
            var updated = member with { ReferenceDecision = Decision("local", archive.Id, null, $"Explicitly confirmed local TTMS identity/Rh and accepted fit. {identityEvidence}", actor, true) };
            // The archive and the member's decision go into a single new document, so the project
            // changes once and generation rises once.
            var projectWithArchive = p0 with { ReferenceArchives = [.. p0.ReferenceArchives, archive], Members = p0.Members.Select(m => m.Id == member.Id ? updated : m).ToArray() };
            var sealed0 = BatchProjectCodec.Seal(projectWithArchive);
            BatchProjectCodec.Validate(sealed0);
            project = sealed0; generation++;
            return BatchJson.Clone(archive);
        }
    }
    public void SetTransferredReference(string[] targetMemberIds, string sourceReferenceId, string reason, string actor, bool acknowledged)
    {
        // Acknowledgement is checked before anything else, including whether a project exists.
        if (!acknowledged) throw new InvalidDataException("Factor transfer requires explicit acknowledgement of source and targets.");
        lock (gate)
        {
            // Only ids in ReferenceArchives are accepted, which rules out proposals and factors
            // recorded only as decisions.
            var source = RequireProject().ReferenceArchives.SingleOrDefault(r => r.Id == sourceReferenceId) ?? throw new InvalidDataException("Only an accepted archived local source can be transferred, not a proposal or transferred factor.");
            if (targetMemberIds is null || targetMemberIds.Length == 0 || targetMemberIds.Distinct().Count() != targetMemberIds.Length) throw new InvalidDataException("Select distinct transfer targets.");
            var targets = targetMemberIds.Select(Find).ToArray();
            // Every target is checked before any update, so one incompatible target or the source
            // ramp itself leaves all members unchanged.
            foreach (var m in targets) { TtmsReferenceService.ValidateCompatibility(source, m); if (m.Id == source.RampId) throw new InvalidDataException("Do not transfer to the source ramp itself."); }
            var decision = Decision("transferred", source.Id, null, reason, actor, true);
            // Each target is updated and resealed in turn, and each gets its own copy of the same
            // decision and hash.
            foreach (var m in targets) Update(m with { ReferenceDecision = decision with { } });
        }
    }
    public void SetManualReference(string memberId, double factor, string reason, string actor, bool confirmed)
    {
        // The factor must pass TtmsReferenceService.Positive and be at most 100.
        if (!TtmsReferenceService.Positive(factor) || factor > 100) throw new InvalidDataException("Manual reference factor must be finite in (0,100].");
        lock (gate) { var m = Find(memberId); Update(m with { ReferenceDecision = Decision("manual", null, factor, reason, actor, confirmed) }); }
    }
    /// <summary>
    /// Records an explicit choice to run without a reference; Decision still demands confirmation,
    /// an actor and a reason.
    /// </summary>
    public void SetWithoutReference(string memberId, string reason, string actor, bool confirmed)
    {
        lock (gate) { var m = Find(memberId); Update(m with { ReferenceDecision = Decision("none", null, null, reason, actor, confirmed) }); }
    }
    /// <summary>
    /// The project is read and written in two separate locked sections; analysis runs between them
    /// with no lock held.
    /// </summary>
    public async Task<BatchRunRevision> CalculateAsync(AnalysisPlan plan, string[] selectedMemberIds, IProgress<BatchProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        BatchProjectDocument snapshot; int snapshotGeneration;
        lock (gate)
        {
            snapshot = BatchJson.Clone(RequireProject()); snapshotGeneration = generation;
            // At most 20 revisions are kept: with 20 already stored, the run is refused before any
            // work starts.
            if (snapshot.Revisions.Length >= 20) throw new InvalidOperationException("Batch revision budget reached; preserve this archive and start a separate new project.");
        }
        // Ids are checked against the snapshot, outside the lock.
        if (selectedMemberIds is null || selectedMemberIds.Length == 0 || selectedMemberIds.Distinct(StringComparer.Ordinal).Count() != selectedMemberIds.Length || selectedMemberIds.Any(id => !snapshot.Members.Any(m => m.Id == id))) throw new InvalidDataException("Select existing distinct batch members.");
        // Cloning the plan keeps later changes by the caller out of the run.
        var effectivePlan = BatchJson.Clone(plan); var selected = selectedMemberIds.ToArray();
        var revision = await Task.Run(() => Execute(snapshot, effectivePlan, selected, progress, cancellationToken));
        lock (gate)
        {
            // Any edit, revision selection or other calculation that finished in the meantime
            // discards this result.
            if (snapshotGeneration != generation) throw new InvalidOperationException("Batch editor changed during calculation; no result appended to a different project.");
            var p = snapshot with { Revisions = [.. snapshot.Revisions, revision], ActiveRevisionId = revision.Id };
            var sealed0 = BatchProjectCodec.Seal(p); BatchProjectCodec.Validate(sealed0);
            project = sealed0; generation++; return BatchJson.Clone(revision);
        }
    }
    /// <summary>
    /// Members are processed one after another. Once cancellation is seen, the remaining members
    /// are marked "cancelled" without analysis, but each still gets a result and a progress report.
    /// </summary>
    private static BatchRunRevision Execute(BatchProjectDocument document, AnalysisPlan plan, string[] selected, IProgress<BatchProgress>? progress, CancellationToken ct)
    {
        // Cancellation before the first member throws instead of producing a revision.
        ct.ThrowIfCancellationRequested(); List<BatchMemberResult> results = []; bool cancelled = false;
        foreach (var id in selected)
        {
            var member = document.Members.Single(m => m.Id == id); var diagnostics = member.ImportDiagnostics.ToList();
            // The default status "blocked" stays for any InvalidDataException, including one
            // raised by the analysis itself; exception types not caught below propagate.
            string status = "blocked"; AnalysisRevision? revision = null; CorrectionReceipt? correction = null;
            if (cancelled || ct.IsCancellationRequested) { cancelled = true; status = "cancelled"; }
            else try
            {
                // An error-severity import diagnostic blocks the member even when CanAnalyze is
                // true.
                if (!member.CanAnalyze || diagnostics.Any(d => d.Severity == "error")) throw new InvalidDataException("Bruker physical encoding is blocked; review this member's original findings.");
                if (!member.SignalWindowsReviewed || member.Signals.Length == 0) throw new InvalidDataException("Explicit ppm signal windows are absent or not reviewed for this sample.");
                correction = TtmsReferenceService.ResolveCorrection(member, document.ReferenceArchives);
                // The source label uses acquisition experiments when any exist, otherwise the row
                // experiments; b values and signal arrays are copied.
                revision = ScientificEngine.Analyze(new AnalysisRequest { Plan = plan, Data = new()
                    { SourceKind = "explicit-b", SourceLabel = $"{member.SampleName} · {string.Join(',', member.AcquisitionExperiments.Length > 0 ? member.AcquisitionExperiments : member.Experiments)} · pdata/{member.ProcessNumber}", EncodingReviewed = true, EncodingProvenance = $"Bruker copy {member.SourceHash}; {member.EncodingProtocol}; calibration {member.CalibrationId}; signed fixed-window uniform means; explicit reviewed windows {BatchJson.Hash(member.SignalWindows)}", BValues = member.BValues.ToArray(), Signals = member.Signals.Select(s => s with { Values = s.Values.ToArray() }).ToArray(), BUnit = "s/m2", SignalUnit = "a.u." } }, ct);
                status = "completed";
            }
            catch (OperationCanceledException) { cancelled = true; status = "cancelled"; revision = null; correction = null; }
            catch (InvalidDataException ex) { diagnostics.Add(new("batch.preflight-blocked", "error", ex.Message, ex.Message)); revision = null; correction = null; }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or ArithmeticException) { status = "failed"; diagnostics.Add(new("batch.calculation-failed", "error", ex.Message, ex.Message)); revision = null; correction = null; }
            // Corrected axis and edges are the measured values times TotalFactor; 1e-9 with a
            // factor of 0.8 gives 8e-10. They stay empty when no revision was produced.
            results.Add(new() { MemberId = id, Member = member, Status = status, Diagnostics = diagnostics.ToArray(), MeasuredRevision = revision, Correction = correction, CorrectedDiffusionAxis = revision is null ? [] : revision.DiffusionAxis.Select(v => v * correction!.TotalFactor).ToArray(), CorrectedCellEdges = revision is null ? [] : revision.CellEdges.Select(v => v * correction!.TotalFactor).ToArray(), Signals = revision is null ? [] : CorrectedDescriptors(revision, correction!) });
            // Reports how many members are done out of the selected total.
            progress?.Report(new(results.Count, selected.Length, id, status));
        }
        BatchRunRevision raw = new() { Id = Guid.NewGuid().ToString("N"), CreatedUtc = DateTimeOffset.UtcNow, Plan = plan, SelectedMemberIds = selected, Results = results.ToArray(), ReferenceArchives = document.ReferenceArchives };
        // The hash is computed while ScientificHash still holds its default and is then set.
        return raw with { ScientificHash = BatchProjectCodec.ScientificHash(raw) };
    }
    /// <summary>
    /// Mean and mode are scaled by TotalFactor, with nulls kept. The last value exists only for a
    /// positive mean: it applies Stokes–Einstein with Boltzmann's constant, the
    /// BatchProjectCodec.YmazTemperatureK and YmazPaS constants and the corrected D, and the 1e10
    /// factor turns metres into ångström.
    /// </summary>
    public static CorrectedSignalDescriptor[] CorrectedDescriptors(AnalysisRevision raw, CorrectionReceipt correction)
        => raw.Signals.Select(s => new CorrectedSignalDescriptor(s.Id, s.MeanD, s.MeanD is { } m ? m * correction.TotalFactor : null, s.ModeD, s.ModeD is { } mode ? mode * correction.TotalFactor : null, s.MeanD is > 0 and var dm ? 1.380649e-23 * BatchProjectCodec.YmazTemperatureK / (6 * Math.PI * BatchProjectCodec.YmazPaS * (dm * correction.TotalFactor)) * 1e10 : null)).ToArray();
    public void SelectRevision(string id)
    {
        lock (gate)
        {
            // Only an existing revision can become active.
            var p = RequireProject(); if (!p.Revisions.Any(r => r.Id == id)) throw new InvalidDataException("Unknown batch revision.");
            // Bumping generation makes any calculation running now discard its result.
            project = BatchProjectCodec.Seal(p with { ActiveRevisionId = id }); generation++;
        }
    }
    public string GetProjectJson() { lock (gate) return BatchProjectCodec.Serialize(RequireProject()); }
    /// <summary>
    /// Parsing happens outside the lock; raw ramps are cleared because they belong to another
    /// import. Saved revisions and reports still work, but extraction and TTMS steps need
    /// AttachImport.
    /// </summary>
    public void LoadProjectJson(string json)
    {
        var p = BatchProjectCodec.Parse(json);
        lock (gate) { project = p; imported = new(StringComparer.Ordinal); generation++; }
    }
    /// <summary>
    /// Renders from a cloned project, so the lock is held only while cloning.
    /// </summary>
    public string ExportHtml(string language) => BatchFrozenReport.Render(Project, language);
    /// <summary>
    /// The caller holds the lock; a duplicated member id makes SingleOrDefault throw.
    /// </summary>
    private BatchMember Find(string id) => RequireProject().Members.SingleOrDefault(m => m.Id == id) ?? throw new InvalidDataException("Unknown batch member.");
    private BrukerRamp GetRaw(string id)
    {
        // Throws InvalidOperationException, not InvalidDataException, so Execute never sees it and
        // callers can tell a missing import from bad data.
        if (!imported.TryGetValue(id, out var r)) throw new InvalidOperationException("New extraction/acceptance requires importing the original copy again. Saved batch calculations and reports remain available without raw files.");
        return r;
    }
    private void Update(BatchMember member)
    {
        // The member with the same id is replaced; sealing and validation finish before
        // assignment, so a failure leaves the stored project unchanged.
        var p = RequireProject(); var next = p with { Members = p.Members.Select(m => m.Id == member.Id ? member : m).ToArray() };
        var sealed0 = BatchProjectCodec.Seal(next); BatchProjectCodec.Validate(sealed0);
        project = sealed0; generation++;
    }
    private static ReferenceDecision Decision(string mode, string? sourceId, double? manual, string reason, string actor, bool confirmed)
    {
        // The reason must be at least 10 characters after trimming and at most 4000 before
        // trimming; unconfirmed decisions are refused, so Confirmed is stored as true.
        if (!confirmed || string.IsNullOrWhiteSpace(actor) || string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 10 || reason.Length > 4000) throw new InvalidDataException("Explicit confirmation, actor and reason of at least ten characters required.");
        ReferenceDecision d = new() { Mode = mode, SourceReferenceId = sourceId, ManualFactor = manual, Confirmed = true, Actor = actor.Trim(), Reason = reason.Trim(), ConfirmedUtc = DateTimeOffset.UtcNow };
        // As with archives, the hash covers the record with an empty DecisionHash.
        return d with { DecisionHash = BatchJson.Hash(d with { DecisionHash = "" }) };
    }
    internal static bool ImportedRowCoordinatesMissing(BrukerRamp r)
        => r.Rows.Any(row => !double.IsFinite(row.BValue) || row.BValue < 0 || !double.IsFinite(row.TemperatureK) || row.TemperatureK <= 0);
    private static double[] SharedCopy(Dictionary<double[], double[]> copies, double[] axis)
    {
        // Copies each source array once per dictionary, so rows that shared an axis share its
        // copy.
        if (!copies.TryGetValue(axis, out var copy)) { copy = axis.ToArray(); copies.Add(axis, copy); }
        return copy;
    }
}
