/*
 * Holds view-model rows for a probe calibration studio. Each ramp row keeps editable acquisition
 * and reference fields, a measured slope with one inclusion row per point, an optional R²
 * refinement proposal with one level of undo, and the calibration measurement built from all of
 * these. Edits cascade down the chain: the refinement proposal is dropped by bumping its revision,
 * the confirmation flags are cleared, and then the measurement is cleared. The usual order is
 * Measure, then optional point edits, Refit or refinement, then confirmation, then Calibrate;
 * FitEvidence exports the current fit without needing confirmations. Point rows raise Changed, and
 * the ramp row handles it unless SetPointMask is writing a mask.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.DesktopUi;

namespace PelbeTor.Desktop.Controls;

public sealed class ProbeStudioRampRow : INotifyPropertyChanged
{
    /// <summary>
    /// Spanish text is returned unless UiText.Language is exactly "en".
    /// </summary>
    private static string L(string es, string en) => UiText.Language == "en" ? en : es;

    public ProbeStudioInput Input { get; }
    public string Label { get; }
    /// <summary>
    /// A missing minimum shows a dash; a missing maximum reuses the minimum, so a single
    /// temperature of 298.15 reads "298.15–298.15 K".
    /// </summary>
    public string TemperatureRange => Input.TemperatureMinimumKelvin is { } a
        ? WorkspaceViewModel.F(a, "G7") + "–" + WorkspaceViewModel.F(Input.TemperatureMaximumKelvin ?? a, "G7") + " K"
        : "—";
    public ProbeStudioSlope? Slope { get; private set; }
    public ProbeReferenceMeasurement? Measurement { get; private set; }
    public CalibrationR2RefinementResult? RefinementProposal { get; private set; }
    /// <summary>
    /// Incremented by InvalidateRefinement and by ApplyRefinement; AcceptRefinementProposal rejects
    /// proposals tagged with an older revision, so a proposal computed before an edit is discarded.
    /// </summary>
    public long RefinementRevision { get; private set; }
    /// <summary>
    /// Set by callers only; no change notification is raised and nothing in this class reads it.
    /// </summary>
    public bool IsRefinementBusy { get; set; }
    public bool CanUndoRefinement => undoRefinementMask is not null;
    /// <summary>
    /// Inclusion mask captured just before the last applied refinement; InvalidateRefinement clears
    /// it, so undo lasts only until the next edit.
    /// </summary>
    private bool[]? undoRefinementMask;
    /// <summary>
    /// refinementAudit is the JSON evidence of the applied refinement, written to metadata as
    /// R2_REFINEMENT; undoRefinementAudit is the audit text to restore on undo.
    /// </summary>
    private string? refinementAudit, undoRefinementAudit;
    /// <summary>
    /// While true, point-row Changed events are ignored so that applying a mask does not count as a
    /// user edit.
    /// </summary>
    private bool applyingRefinementMask;
    public bool Saved { get; set; }
    public ObservableCollection<ProbeStudioPointRow> PointRows { get; } = [];
    public string CatalogReferenceId { get; set; } = "";
    /// <summary>
    /// Backing store for the text properties, keyed by property name; a missing key reads as an
    /// empty string.
    /// </summary>
    private readonly Dictionary<string, string> fields = new();
    private string diagnostic = "";
    /// <summary>
    /// fitDirty marks point toggles that no Refit has absorbed yet; FitEvidence refits first when
    /// it is set.
    /// </summary>
    private bool gradientModelConfirmed, conditionsConfirmed, compositionConfirmed, fitDirty;
    public bool GradientModelConfirmed { get => gradientModelConfirmed;
        // Only clearing a confirmation clears the measurement; setting it to true leaves the
        // measurement alone.
        set { if (gradientModelConfirmed == value) return; gradientModelConfirmed = value; if (!value) InvalidateCalibration(); Changed(nameof(GradientModelConfirmed)); } }
    public string GradientModelEvidence { get => Get(nameof(GradientModelEvidence)); set => Set(nameof(GradientModelEvidence), value); }
    public bool ConditionsConfirmed { get => conditionsConfirmed;
        set { if (conditionsConfirmed == value) return; conditionsConfirmed = value; if (!value) InvalidateCalibration(); Changed(nameof(ConditionsConfirmed)); } }
    public bool CompositionConfirmed { get => compositionConfirmed;
        set { if (compositionConfirmed == value) return; compositionConfirmed = value; if (!value) InvalidateCalibration(); Changed(nameof(CompositionConfirmed)); } }
    public string TemperatureText { get => Get(nameof(TemperatureText)); set => Set(nameof(TemperatureText), value); }
    public string DeltaText { get => Get(nameof(DeltaText)); set => Set(nameof(DeltaText), value); }
    public string BigDeltaText { get => Get(nameof(BigDeltaText)); set => Set(nameof(BigDeltaText), value); }
    public string GapText { get => Get(nameof(GapText)); set => Set(nameof(GapText), value); }
    public string GammaText { get => Get(nameof(GammaText)); set => Set(nameof(GammaText), value); }
    public string SolventText { get => Get(nameof(SolventText)); set => Set(nameof(SolventText), value); }
    public string NucleusText { get => Get(nameof(NucleusText)); set => Set(nameof(NucleusText), value); }
    public string TimingModel { get => Get(nameof(TimingModel)); set => Set(nameof(TimingModel), value); }
    public string ReferenceIdentity { get => Get(nameof(ReferenceIdentity)); set => Set(nameof(ReferenceIdentity), value); }
    public string DiffusionText { get => Get(nameof(DiffusionText)); set => Set(nameof(DiffusionText), value); }
    public string EvidenceText { get => Get(nameof(EvidenceText)); set => Set(nameof(EvidenceText), value); }
    public string ProbeName { get => Get(nameof(ProbeName)); set => Set(nameof(ProbeName), value); }
    /// <summary>
    /// A new sequence or shape drops the refinement, clears ConditionsConfirmed and clears the
    /// measurement, as a condition field edit does.
    /// </summary>
    public PulseSequence Sequence { get => sequence; set { if (sequence == value) return; sequence = value; InvalidateRefinement(); ConditionsConfirmed = false; InvalidateCalibration(); Changed(nameof(Sequence)); } }
    public GradientShape Shape { get => shape; set { if (shape == value) return; shape = value; InvalidateRefinement(); ConditionsConfirmed = false; InvalidateCalibration(); Changed(nameof(Shape)); } }
    public string SlopeText => Slope is null ? "—" : WorkspaceViewModel.F(Slope.Fit.Slope, "G7");
    public string QualityText => Slope is null ? "—" : WorkspaceViewModel.F(Slope.Fit.RSquared, "G6");
    public string GradientText => Measurement is null ? "—" : WorkspaceViewModel.F(Measurement.GradientTeslaPerMeter, "G8");
    /// <summary>
    /// Raises PropertyChanged even when the value is unchanged.
    /// </summary>
    public string Diagnostic { get => diagnostic; set { diagnostic = value; PropertyChanged?.Invoke(this, new(nameof(Diagnostic))); } }
    private PulseSequence sequence; private GradientShape shape;
    /// <summary>
    /// Fields are written straight into the dictionary, so no invalidation cascade runs during
    /// construction.
    /// </summary>
    public ProbeStudioRampRow(ProbeStudioInput input, int index)
    {
        Input = input;
        // A RampIndex of zero or less falls back to the supplied index, so a non-fittable input
        // with RampIndex 0 and index 3 is labelled "Bloque 3 · first–last" in Spanish.
        Label = (input.CanFit ? L("Rampa ", "Ramp ") : L("Bloque ", "Block ")) + ((input.RampIndex > 0 ? input.RampIndex : index).ToString()) + " · " + input.Spectra.FirstOrDefault()?.Name + "–" + input.Spectra.LastOrDefault()?.Name;
        fields["TemperatureText"] = F(input.Settings.TemperatureKelvin);
        fields["DeltaText"] = F(input.Settings.DeltaMilliseconds);
        fields["BigDeltaText"] = F(input.Settings.BigDeltaMilliseconds);
        fields["GapText"] = F(input.Settings.BppGapMilliseconds);
        fields["GammaText"] = F(input.Settings.Gamma);
        fields["SolventText"] = input.Solvent;
        fields["NucleusText"] = input.Nucleus;
        fields["TimingModel"] = input.Settings.SmsqTimingModel;
        fields["ReferenceIdentity"] = "H2O";
        // Falls back to "Sonda" when the family is "Unknown", and to the instrument when the
        // serial is empty, then appends today's local date.
        fields["ProbeName"] = (input.ProbeFamily == "Unknown" ? "Sonda" : input.ProbeFamily) + " " + (input.ProbeSerial.Length > 0 ? input.ProbeSerial : input.Instrument) + " · " + DateTime.Now.ToString("yyyy-MM-dd");
        sequence = input.Settings.Sequence; shape = input.Settings.Shape; diagnostic = input.Diagnostic;
    }
    /// <summary>
    /// Non-finite settings become empty text rather than "NaN" or "∞".
    /// </summary>
    private static string F(double d) => double.IsFinite(d) ? WorkspaceViewModel.F(d, "G12") : "";
    private string Get(string key) => fields.GetValueOrDefault(key, "");
    /// <summary>
    /// Commas are turned into dots before invariant parsing, so "1,5" gives 1.5; unparsable or
    /// non-finite text gives null.
    /// </summary>
    internal static double? ParseOptional(string text) => double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && double.IsFinite(value) ? value : null;
    /// <summary>
    /// ProbeName edits cascade nothing. Any other key drops refinement and measurement. Diffusion
    /// and evidence edits clear CatalogReferenceId so Calibrate skips the catalog check. Keys other
    /// than these three clear ConditionsConfirmed, and reference identity, solvent or nucleus also
    /// clear CompositionConfirmed.
    /// </summary>
    private void Set(string key, string value) { if (Get(key) == value) return; fields[key] = value; if (key != nameof(ProbeName)) { InvalidateRefinement(); InvalidateCalibration(); } if (key is nameof(DiffusionText) or nameof(EvidenceText)) CatalogReferenceId = ""; if (key is not (nameof(DiffusionText) or nameof(EvidenceText) or nameof(ProbeName))) ConditionsConfirmed = false; if (key is nameof(ReferenceIdentity) or nameof(SolventText) or nameof(NucleusText)) CompositionConfirmed = false; Changed(key); }
    private void Changed(string name) => PropertyChanged?.Invoke(this, new(name));
    /// <summary>
    /// Full reset to the pre-measurement state, including the point rows and the refinement audit.
    /// </summary>
    public void InvalidateSlope() { InvalidateRefinement(); refinementAudit = null; Slope = null; PointRows.Clear(); ConditionsConfirmed = false; InvalidateCalibration(); NotifyFit(); }
    /// <summary>
    /// Leaves the slope in place; only the derived measurement and the Saved flag are cleared.
    /// </summary>
    public void InvalidateCalibration() { Measurement = null; Saved = false; Changed(nameof(GradientText)); }
    public void Measure(double center, double window)
    {
        // The user's include and exclude choices carry over only when re-measuring with exactly
        // the same center and window; otherwise the dictionary is empty and ProbeStudio's default
        // flags stand.
        var previous = Slope is not null && Slope.RequestedPpm == center && Slope.WindowPpm == window
            ? PointRows.ToDictionary(p => p.Point.Index, p => p.Included) : [];
        InvalidateRefinement(); refinementAudit = null;
        var slope = ProbeStudio.MeasureSlope(Input, center, window);
        // Previous flags are matched by point Index; a point with no previous entry keeps its
        // freshly measured flag.
        if (previous.Count > 0) slope = ProbeStudio.Refit(slope, [.. slope.Points.Select(p => p with { Included = previous.GetValueOrDefault(p.Index, p.Included) })]);
        Slope = slope; fitDirty = false; PointRows.Clear();
        for (int i = 0; i < slope.Points.Length; i++)
        {
            // Tracking is read at the same position as Points, so the two arrays are paired by
            // index.
            var row = new ProbeStudioPointRow(slope.Points[i], slope.Tracking[i]);
            // A toggle does not refit here; it marks the fit dirty and clears audit, refinement,
            // conditions and measurement so nothing downstream uses the old selection.
            row.Changed += (_, _) => { if (applyingRefinementMask) return; fitDirty = true; refinementAudit = null; InvalidateRefinement(); ConditionsConfirmed = false; InvalidateCalibration(); Diagnostic = L("Selección editada · reajustar pendiente", "Selection edited · refit slope"); };
            PointRows.Add(row);
        }
        ConditionsConfirmed = false; InvalidateCalibration();
        // The input's own diagnostic wins; otherwise the message depends on whether a diffusion
        // value is already filled in.
        Diagnostic = Input.Diagnostic.Length > 0 ? Input.Diagnostic : (DiffusionText.Length > 0 ? L("Pendiente lista · D propuesto por revisar", "Slope ready · suggested D needs review") : L("Pendiente lista · Dref pendiente", "Slope ready · Dref pending"));
        NotifyFit();
    }
    public void Refit()
    {
        // Without a measured slope there is nothing to refit.
        if (Slope is null) return;
        // Rebuilds the fit from the current checkboxes; the measurement is cleared but the
        // confirmation flags are kept.
        Slope = ProbeStudio.Refit(Slope, [.. PointRows.Select(p => p.Point with { Included = p.Included })]);
        fitDirty = false;
        InvalidateCalibration(); Diagnostic = L("Pendiente revisada · Dref por revisar", "Slope reviewed · review Dref"); NotifyFit();
    }
    /// <summary>
    /// Builds a fresh refit from the current checkboxes without storing it, so fingerprinting and
    /// applying both see the live selection.
    /// </summary>
    public ProbeStudioSlope RefinementInput() => ProbeStudio.Refit(Slope ?? throw new InvalidOperationException(L("Calcula primero la pendiente de esta fila.", "Calculate this row's slope first.")),
        [.. PointRows.Select(p => p.Point with { Included = p.Included })]);
    /// <summary>
    /// Accepts a proposal only if it was requested at the current revision and was computed from
    /// the same points and normalization as the current selection; otherwise returns false and
    /// keeps the old proposal.
    /// </summary>
    public bool AcceptRefinementProposal(CalibrationR2RefinementResult proposal, long revision)
    {
        if (revision != RefinementRevision)
            return false;
        var source = RefinementInput();
        if (proposal.InputFingerprint != CalibrationR2Refinement.Fingerprint(source.Points, source.NormalizationIntensity))
            return false;
        RefinementProposal = proposal;
        PropertyChanged?.Invoke(this, new(nameof(RefinementProposal)));
        return true;
    }
    public void InvalidateRefinement()
    {
        // Bumping first makes any proposal still being computed for the previous state fail the
        // revision check.
        RefinementRevision++;
        RefinementProposal = null;
        undoRefinementMask = null;
        undoRefinementAudit = null;
        PropertyChanged?.Invoke(this, new(nameof(RefinementProposal)));
        PropertyChanged?.Invoke(this, new(nameof(CanUndoRefinement)));
    }
    /// <summary>
    /// Everything that can throw (missing proposal, inapplicable or no-op proposal, oversized
    /// evidence) happens before the first state change, so a rejected apply leaves the selection as
    /// it was.
    /// </summary>
    public void ApplyRefinement()
    {
        var proposal = RefinementProposal ?? throw new InvalidOperationException(L("Refina y revisa primero la propuesta.", "Refine and review a proposal first."));
        var source = RefinementInput();
        var refined = CalibrationR2Refinement.Apply(source, proposal);
        if (!proposal.Applicable || proposal.ExcludedIndices.Length + proposal.ReinstatedIndices.Length == 0)
            throw new InvalidOperationException(L("Esta propuesta no cambia una selección válida.", "This proposal does not change a valid selection."));
        // Before and after summaries record R², point count and slope for the audit JSON.
        object summary(FitResult fit) => new { r2 = fit.RSquared, n = fit.Count, slope = fit.Slope };
        object evidence = new { Method = proposal.Method, Target = proposal.TargetRSquared,
            Before = summary(source.Fit), After = summary(refined.Fit),
            IncludedBefore = source.Points.Where(p => p.Included).Select(p => p.Index),
            IncludedAfter = refined.Points.Where(p => p.Included).Select(p => p.Index),
            SearchLimited = proposal.SearchLimited };
        string serialized = JsonSerializer.Serialize(evidence);
        // Evidence is capped at 4096 UTF-8 bytes, so a JSON string of 4097 bytes is refused.
        if (System.Text.Encoding.UTF8.GetByteCount(serialized) > 4096)
            throw new InvalidOperationException(L("La evidencia del refinado supera 4096 bytes; no se ha cambiado la selección.", "Refinement evidence exceeds 4096 bytes; the selection has not changed."));
        // Snapshot of the current checkboxes, taken before the proposed mask overwrites them.
        undoRefinementMask = [.. PointRows.Select(p => p.Included)];
        undoRefinementAudit = refinementAudit;
        SetPointMask(proposal.ProposedMask);
        refinementAudit = serialized;
        Slope = refined;
        fitDirty = false;
        // The revision is bumped directly instead of calling InvalidateRefinement, which would
        // also erase the undo snapshot stored above.
        RefinementRevision++;
        RefinementProposal = null;
        ConditionsConfirmed = false;
        InvalidateCalibration();
        Diagnostic = L("Refinado aplicado · revisa condiciones antes de recalibrar", "Refinement applied · review conditions before recalibrating");
        NotifyFit();
        PropertyChanged?.Invoke(this, new(nameof(RefinementProposal)));
        PropertyChanged?.Invoke(this, new(nameof(CanUndoRefinement)));
    }
    public void UndoRefinement()
    {
        bool[] mask = undoRefinementMask ?? throw new InvalidOperationException(L("No hay un refinado anterior que deshacer.", "There is no previous refinement to undo."));
        // The refit is computed from the saved mask before the checkboxes change; mask[i] is
        // applied to rows by position.
        var slope = ProbeStudio.Refit(Slope ?? throw new InvalidOperationException(L("Sin pendiente medida.", "No measured slope.")), [.. PointRows.Select((p, i) => p.Point with { Included = mask[i] })]);
        SetPointMask(mask);
        refinementAudit = undoRefinementAudit;
        // InvalidateRefinement also clears the undo mask, so only one undo step exists.
        Slope = slope; fitDirty = false; InvalidateRefinement(); ConditionsConfirmed = false; InvalidateCalibration();
        Diagnostic = L("Selección anterior restaurada · calibración pendiente", "Previous selection restored · calibration pending");
        NotifyFit();
    }
    /// <summary>
    /// Writes inclusion flags to rows by position with the Changed handler suppressed; the finally
    /// block resets the guard even if a setter throws.
    /// </summary>
    private void SetPointMask(IReadOnlyList<bool> mask)
    {
        // A mask whose length differs from the current rows comes from another ramp state and is
        // refused.
        if (mask.Count != PointRows.Count) throw new InvalidOperationException(L("La rampa ha cambiado; vuelve a refinar.", "The ramp changed; refine it again."));
        applyingRefinementMask = true;
        try { for (int i = 0; i < mask.Count; i++) PointRows[i].Included = mask[i]; }
        finally { applyingRefinementMask = false; }
    }
    private Dictionary<string, string> FitMetadata()
    {
        // A copy is made so that adding or removing R2_REFINEMENT never touches Input.Metadata;
        // removal stops a stale audit from the source being exported.
        var metadata = new Dictionary<string, string>(Input.Metadata);
        if (refinementAudit is not null) metadata["R2_REFINEMENT"] = refinementAudit; else metadata.Remove("R2_REFINEMENT");
        return metadata;
    }
    /// <summary>
    /// Each number is parsed through WorkspaceViewModel.Number with its symbol as the field name.
    /// The waveform name comes from Shape: Smsq10_100 gives "SMSQ10.100", Sine100 gives "SINE.100",
    /// and any other shape gives "RECTANGULAR".
    /// </summary>
    public AnalysisSettings ReviewedSettings() => new()
    {
        TemperatureKelvin = WorkspaceViewModel.Number(TemperatureText, "T"), DeltaMilliseconds = WorkspaceViewModel.Number(DeltaText, "δ"),
        BigDeltaMilliseconds = WorkspaceViewModel.Number(BigDeltaText, "Δ"), BppGapMilliseconds = WorkspaceViewModel.Number(GapText, "gap"),
        Gamma = WorkspaceViewModel.Number(GammaText, "γ"), Sequence = Sequence, Shape = Shape, SmsqTimingModel = TimingModel,
        GradientWaveformName = Shape == GradientShape.Smsq10_100 ? "SMSQ10.100" : Shape == GradientShape.Sine100 ? "SINE.100" : "RECTANGULAR",
        WaveformSupported = true
    };
    public void Calibrate(bool synthetic)
    {
        // Checks run in order: slope present, both confirmations set, a documented model when the
        // waveform is not supported, then the catalog match.
        if (Slope is null) throw new InvalidOperationException("Calcula primero la pendiente de esta rampa.");
        if (!ConditionsConfirmed || !CompositionConfirmed) throw new ArgumentException("Confirma condiciones, composición e identidad de esta fila.");
        if (!Input.Settings.WaveformSupported && (!GradientModelConfirmed || GradientModelEvidence.Trim().Length == 0))
            throw new ArgumentException("La forma adquirida requiere confirmar y documentar un modelo admitido.");
        if (CatalogReferenceId is { Length: > 0 })
        {
            // Single throws if the stored id is absent from the catalog or appears more than once.
            var entry = DiffusionReferenceCatalog.References.Single(r => r.Id == CatalogReferenceId);
            var check = DiffusionReferenceCatalog.Lookup(entry.Id, WorkspaceViewModel.Number(TemperatureText, "T"), SolventText, NucleusText,
                CompositionConfirmed, CompositionConfirmed);
            // A catalog value is usable only if its identity equals the current reference identity
            // and the lookup approves it for the current temperature, solvent and nucleus.
            if (entry.Identity != ReferenceIdentity || !check.CanUse || check.Value is null)
                throw new ArgumentException("La propuesta bibliográfica no corresponde a la identidad/condiciones actuales. " + check.Diagnostic);
        }
        Refit(); // Never calibrate from a stale slope if the user reviewed checkboxes after a prior refit.
        string evidence = EvidenceText + (GradientModelEvidence.Trim().Length > 0 ? " Modelo de gradiente documentado: " + GradientModelEvidence : "");
        // Input is copied with its metadata replaced, so the refinement audit goes into the
        // calibration without changing Input.
        Measurement = ProbeStudio.Calibrate(Input with { Metadata = FitMetadata() }, Slope, ReviewedSettings(), ReferenceIdentity,
            WorkspaceViewModel.Number(DiffusionText, "Dref"), evidence, SolventText, NucleusText, WorkspaceViewModel.Number(TemperatureText, "T"), synthetic);
        Diagnostic = L("Calibración individual revisada · sin aplicar", "Individual calibration reviewed · not applied"); NotifyFit();
    }
    /// <summary>
    /// Needs no confirmations. Diffusion1e9 is filled only for a positive value with non-blank
    /// evidence, so "2,3" with evidence gives 2.3 while "0" gives null. GradientTeslaPerMeter stays
    /// null until Calibrate has run.
    /// </summary>
    public ProbeRampFitEvidence FitEvidence(bool synthetic)
    {
        if (fitDirty) Refit();
        var fit = Slope ?? throw new InvalidOperationException("Sin pendiente");
        return new ProbeRampFitEvidence { RampId = Input.RampId, ReferenceIdentity = ReferenceIdentity,
            Diffusion1e9 = ParseOptional(DiffusionText) is > 0 and var d && EvidenceText.Trim().Length > 0 ? d : null,
            ReferenceEvidence = EvidenceText, TemperatureKelvin = ParseOptional(TemperatureText), Solvent = SolventText, Nucleus = NucleusText,
            ReferencePpm = fit.RequestedPpm, NormalizationIntensity = fit.NormalizationIntensity,
            Fit = new ProbeReferenceFit { Slope = fit.Fit.Slope, Intercept = fit.Fit.Intercept, RSquared = fit.Fit.RSquared, Count = fit.Fit.Count, StandardError = fit.Fit.StandardError },
            Sequence = Sequence.ToString(), Shape = Shape.ToString(), SmsqTimingModel = TimingModel, Gamma = ParseOptional(GammaText),
            DeltaMilliseconds = ParseOptional(DeltaText), BigDeltaMilliseconds = ParseOptional(BigDeltaText), BppGapMilliseconds = ParseOptional(GapText),
            GradientTeslaPerMeter = Measurement?.GradientTeslaPerMeter, Points = fit.Points, SourceMetadata = FitMetadata(),
            SourceKind = synthetic ? "synthetic-software-qa" : "experimental" };
    }
    /// <summary>
    /// Raises change notifications for the three text properties derived from Slope and
    /// Measurement.
    /// </summary>
    private void NotifyFit() { foreach (var p in new[] { nameof(SlopeText), nameof(QualityText), nameof(GradientText) }) PropertyChanged?.Invoke(this, new(p)); }
    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Wraps one fitted point with its peak tracking; Included starts from the point's flag and is the
/// only mutable state, while Point keeps its original flag, so callers combine Point with Included.
/// </summary>
public sealed class ProbeStudioPointRow : INotifyPropertyChanged
{
    private ProbeReferencePoint point;
    private PeakTrackingResult tracking;
    private bool included;
    public event EventHandler? Changed;
    public event PropertyChangedEventHandler? PropertyChanged;
    public ProbeStudioPointRow(ProbeReferencePoint point, PeakTrackingResult tracking) { this.point = point; this.tracking = tracking; included = point.Included; }
    public ProbeReferencePoint Point => point;
    public string Label => point.SpectrumId;
    public string Gradient => WorkspaceViewModel.F(point.GradientPercent, "G6");
    public string Intensity => WorkspaceViewModel.F(point.Intensity, "G7");
    public string Ppm => WorkspaceViewModel.F(tracking.Ppm, "G8");
    /// <summary>
    /// Fires PropertyChanged and then Changed, and only on a real change; the owning ramp row
    /// listens to Changed.
    /// </summary>
    public bool Included { get => included; set { if (included == value) return; included = value; PropertyChanged?.Invoke(this, new(nameof(Included))); Changed?.Invoke(this, EventArgs.Empty); } }
}
