/*
 * Builds peak-identification suggestions for the selected resonance, switches Bruker 2rr data
 * between the gradient-and-timing encoding and an explicit reviewed SI b-value encoding, and
 * manages the cloud probe library and probe reference calibration. Suggestions are rebuilt only
 * when a composite cache key changes, and each suggestion's action checks again that the trace and
 * ppm it was built for are still selected. Applying or leaving the b SI review runs inside
 * BeginScientificEdit, rewrites Settings, adds a history entry, re-attaches point coordinates,
 * then invalidates and refreshes the presentation. Cloud state loads lazily on first read of
 * ProbeCloudIdentity, and synchronization is serialized by a semaphore.
 */
using System.IO;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.IO;
using PelbeTor.Desktop.Infrastructure;
using PelbeTor.DesktopUi;
namespace PelbeTor.Desktop;
public sealed partial class WorkspaceViewModel
{
    /// <summary>
    /// Rebuilds the suggestion list only when the key differs from the cached one, but the
    /// dependent property notifications at the end are raised on every call.
    /// </summary>
    private void RefreshPeakSuggestions()
    {
        // The key joins language, trace id, monitored ppm, nucleus, solvent, context flag, scope
        // and observed positions. It uses round-trip "R" formatting, so ppm values that differ
        // only in the last digits still give different keys.
        var key = $"{UiText.Language}|{SelectedResonance?.Model.Id}|{MonitoredPpm:R}|{PeakReferenceNucleus}|{PeakReferenceSolvent}|{HasPeakContext}|{DisplayedScopeKey()}|{string.Join(",", ObservedPeakPositions.Select(x => x.ToString("R", Invariant)))}";
        if (key != peakSuggestionKey)
        {
            // The trace id and ppm are captured here, so each suggestion's lambdas check against
            // the values it was built for rather than whatever is selected later.
            peakSuggestionKey = key; var traceId = SelectedResonance?.Model.Id; var ppm = MonitoredPpm;
            // The list is empty when the selected resonance has no ppm. Each suggestion can
            // execute only while not Busy and while the same trace and exactly the same
            // MonitoredPpm are still selected.
            PeakSuggestions = SelectedResonance?.Model.Ppm is null ? [] : MatchesAt(ppm).Select(match => new PeakSuggestion(match, () => Guard(() => LabelPeakSuggestion(match.Region.Id, traceId!, ppm)), () => !Busy && SelectedResonance?.Model.Id == traceId && MonitoredPpm == ppm)).ToArray();
            Notify(nameof(PeakSuggestions));
        }
        foreach (var name in new[] { nameof(PeakSuggestionPosition), nameof(PeakSuggestionContext), nameof(PeakSuggestionHint), nameof(PeakReferenceNucleus), nameof(PeakReferenceSolvent), nameof(PeakNucleusOptions), nameof(PeakSolventOptions), nameof(CanEditPeakNucleus), nameof(CanEditPeakSolvent), nameof(NeedsPeakContext), nameof(HasEditablePeakContext) }) Notify(name);
    }

    public void RefreshPeakSuggestionLanguage() => RefreshPeakIdentification();

    /// <summary>
    /// Throws if the trace changed or the monitored ppm moved more than 1e-9 from observedPpm. It
    /// then re-runs MatchesAt so a region that no longer matches the current context is rejected.
    /// The assignment stores SelectedPpm as ObservedPpm and the passed ppm as
    /// MonitoredPpmAtAssignment, and takes its tolerance from the region's SearchPaddingPpm.
    /// </summary>
    public void LabelPeakSuggestion(string regionId, string traceId, double observedPpm)
    {
        if (SelectedResonance?.Model.Id != traceId || Math.Abs(MonitoredPpm - observedPpm) > 1e-9) throw new ArgumentException("La cima seleccionada ha cambiado; revisa las sugerencias actuales.");
        var match = MatchesAt(observedPpm).FirstOrDefault(m => m.Region.Id == regionId) ?? throw new ArgumentException("La referencia ya no coincide con la cima y el contexto activos.");
        AssignPeak(new PeakAssignment { RegionId = regionId, Nucleus = PeakReferenceNucleus, Solvent = PeakReferenceSolvent, ObservedPpm = SelectedPpm, MonitoredPpmAtAssignment = observedPpm, SearchTolerancePpm = match.Region.SearchPaddingPpm });
    }
    /// <summary>
    /// Uses the monitor point's tracked ppm, then the trace ppm, then NaN. It lists at most three
    /// region titles in the current language; with five matches it shows three titles followed by "
    /// (+2)", and with none it returns an empty string.
    /// </summary>
    private string AnnotationPeakCandidates(TraceState trace)
    {
        var matches = MatchesAt(MonitorPoint(trace)?.Tracking?.Ppm ?? trace.Ppm ?? double.NaN);
        return matches.Count == 0 ? "" : UiText.T("Candidatas: ") + string.Join(" · ", matches.Take(3).Select(m => UiText.Language == "en" ? m.Region.TitleEn : m.Region.TitleEs)) + (matches.Count > 3 ? $" (+{matches.Count - 3})" : "");
    }
    public System.Windows.Input.ICommand ReviewPhysicalEncodingCommand { get; private set; } = null!;
    public Action ShowPhysicalEncodingReview { get; set; } = () => { };
    /// <summary>
    /// Explicit mode is on only for this exact string; ReturnToGradientEncoding clears it to empty.
    /// </summary>
    public bool UsesExplicitPhysicalB => Settings.BrukerEncodingMode == "explicit-b-si";
    public string AttenuationAxisLabel => UsesExplicitPhysicalB ? "b / 10⁹ s·m⁻²" : "Gradiente normalizado al cuadrado · (g/100)²";
    /// <summary>
    /// The detailed summary needs both explicit mode and a stored review; otherwise the
    /// gradient-route text is shown.
    /// </summary>
    public string PhysicalEncodingSummary => UsesExplicitPhysicalB && Settings.BrukerExplicitBReview is { } review ? "b SI revisados · " + review.BValuesSi.Length + " filas · " + review.Model + " · " + review.Reviewer : "Gradientes y tiempos · 2rr requiere revisión física de fuente antes de calcular / 2rr requires a source-bound physical review.";
    /// <summary>
    /// Spectra of the displayed acquisition group when there is one, otherwise every loaded
    /// spectrum.
    /// </summary>
    public IReadOnlyList<Spectrum> PhysicalReviewSpectra => DisplayedAcquisition is { } group ? GroupSpectra(group) : Spectra.Select(s => s.Model).ToArray();

    private void InitializePhysicalReview()
    {
        // The command is enabled only when not Busy and at least one review spectrum has a
        // SourceKind starting with "bruker-". Its action invokes the ShowPhysicalEncodingReview
        // delegate, which does nothing by default.
        ReviewPhysicalEncodingCommand = new RelayCommand(() => Guard(() => ShowPhysicalEncodingReview?.Invoke()), () => !Busy && PhysicalReviewSpectra.Any(s => s.Acquisition?.SourceKind.StartsWith("bruker-", StringComparison.Ordinal) == true));
    }

    /// <summary>
    /// Returns false unless explicit mode is on and a review is stored. After dropping
    /// "processing-padding" rows, the row count must equal the number of b values, and every row
    /// must be bruker-2rr with the review's source fingerprint. An InvalidDataException from the
    /// integrity check becomes false; any other exception propagates.
    /// </summary>
    private bool PhysicalReviewAllowsAcquisition(AcquisitionGroup group)
    {
        if (!UsesExplicitPhysicalB || Settings.BrukerExplicitBReview is not { } review) return false;
        var actual = GroupSpectra(group).Where(s => s.Acquisition?.RowRole != "processing-padding").ToArray();
        if (actual.Length != review.BValuesSi.Length || actual.Any(s => s.Acquisition?.SourceKind != "bruker-2rr" || s.Acquisition.PhysicalSourceFingerprint != review.SourceFingerprint)) return false;
        try
        {
            LegacyBrukerPhysicalReview.ValidateReviewIntegrity(review);
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Validation runs before the edit scope opens, so an invalid review throws before any setting
    /// is changed.
    /// </summary>
    public void ApplyPhysicalEncodingReview(BrukerPhysicalBReview review)
    {
        LegacyBrukerPhysicalReview.Validate(PhysicalReviewSpectra, review);
        using var request = BeginScientificEdit("Revisión física b SI ligada a fuentes");
        // Captures the current gradient calibration before it is cleared, so the history entry
        // records what was retired.
        var retired = $"{Settings.GradientCalibrationId} · {Settings.GradientCalibrationEvidence} · {Settings.GradientCalibrationProfileSha256} · G={Settings.GradientCalibrationAppliedGmax}";
        Settings.BrukerExplicitBReview = Clone(review);
        Settings.BrukerEncodingMode = "explicit-b-si";
        // Reference use and the probe profile are turned off because
        // ValidatePhysicalReviewForCalculation rejects b SI combined with either one.
        Settings.UseReference = false;
        Settings.AppliedProbeProfile = null;
        Settings.GradientCalibrationId = "";
        Settings.GradientCalibrationEvidence = "";
        Settings.GradientCalibrationProfileSha256 = "";
        Settings.GradientCalibrationAppliedGmax = null;
        Settings.ScientificParameterHistory.Add($"{DateTimeOffset.UtcNow:O} · Ruta b SI elegida explícitamente: {review.Model}; {review.Reviewer}; revisión {review.SourceReviewSha256}; firma {review.Fingerprint}. No usa calibración externa ni G/tiempos supuestos. Calibración anterior retirada de esta ruta: {retired}");
        // The mode is already explicit, so point preparation attaches b values from the review.
        // The ramp configuration for the current scope is then remembered and results are
        // invalidated; no calculation runs here.
        PreparePhysicalPointCoordinates(); RememberRampConfiguration(DisplayedScopeKey()); Invalidate();
        RefreshPhysicalEncodingPresentation();
        Status = "Revisión b SI aplicada a esta matriz. Se conservan los gradientes originales; pulsa Calcular para obtener una revisión nueva.";
    }

    /// <summary>
    /// Clears only the mode. The stored b review stays archived, and the gradient calibration
    /// cleared when the review was applied is not restored.
    /// </summary>
    public void ReturnToGradientEncoding()
    {
        using var request = BeginScientificEdit("Volver a gradientes y tiempos");
        Settings.BrukerEncodingMode = "";
        // The mode is cleared first so this call takes the conventional branch and wipes the b
        // values from the points.
        PreparePhysicalPointCoordinates();
        Settings.ScientificParameterHistory.Add($"{DateTimeOffset.UtcNow:O} · Ruta convencional restaurada; revisión b archivada conservada, sin recalcular.");
        RememberRampConfiguration(DisplayedScopeKey()); Invalidate();
        RefreshPhysicalEncodingPresentation();
        Status = "Ruta de gradientes restaurada. Revisa tiempos, unidades y calibración; no se ha ejecutado ningún cálculo.";
    }

    private void RefreshPhysicalEncodingPresentation()
    {
        foreach (var property in new[] { nameof(UsesExplicitPhysicalB), nameof(AttenuationAxisLabel), nameof(PhysicalEncodingSummary), nameof(UseReference), nameof(ReferenceSummary) }) Notify(property);
        NotifyAcquisitionPresentation(); RefreshCalibrationPresentation();
    }
    /// <summary>
    /// In explicit mode this requires a stored review that validates against the current spectra,
    /// with no reference or probe profile. Otherwise it applies the conventional checks.
    /// </summary>
    public void ValidatePhysicalReviewForCalculation()
    {
        if (UsesExplicitPhysicalB)
        {
            var review = Settings.BrukerExplicitBReview ?? throw new InvalidDataException("Falta la revisión b SI de esta matriz.");
            LegacyBrukerPhysicalReview.Validate(PhysicalReviewSpectra, review);
            if (Settings.UseReference || Settings.AppliedProbeProfile is not null) throw new InvalidDataException("b SI absolutos no se combinan con una segunda calibración externa de gradiente.");
        }
        else LegacyBrukerPhysicalReview.ValidateConventional(PhysicalReviewSpectra);
    }
    /// <summary>
    /// In explicit mode it attaches b values only to traces that have a ppm and exactly one point
    /// per loaded spectrum; other traces are left unchanged. In conventional mode it clears the b
    /// value and fingerprint of every point.
    /// </summary>
    public void PreparePhysicalPointCoordinates()
    {
        if (UsesExplicitPhysicalB)
        {
            var review = Settings.BrukerExplicitBReview ?? throw new InvalidDataException("Falta la revisión b SI.");
            var all = Spectra.Select(s => s.Model).ToArray();
            foreach (var trace in Resonances.Where(r => r.Model.Ppm is not null && r.Model.Points.Count == all.Length)) LegacyBrukerPhysicalReview.AttachImportedPoints(trace.Model.Points, all, PhysicalReviewSpectra, review);
        }
        else foreach (var point in Resonances.SelectMany(r => r.Model.Points)) { point.BValueSi = null; point.BReviewFingerprint = ""; }
    }
    /// <summary>
    /// Conventional mode gives (g/100)² for finite |g| ≤ 100, so 50% gives 0.25. Explicit mode
    /// gives b/1e9, so 2.5e9 s·m⁻² gives 2.5. Out-of-range or missing values give NaN, which
    /// matches the axis label units.
    /// </summary>
    public double AttenuationCoordinate(DataPoint point) => !UsesExplicitPhysicalB
        ? (double.IsFinite(point.GradientPercent) && Math.Abs(point.GradientPercent) <= 100 ? Math.Pow(point.GradientPercent / 100, 2) : double.NaN)
        : (point.BValueSi is { } b && double.IsFinite(b) && b >= 0 ? b / 1e9 : double.NaN);
    /// <summary>
    /// The listed I/O, access, data, argument and overflow errors become an "UNVERIFIED:" signature
    /// carrying the error type and message; any other exception propagates.
    /// </summary>
    public string PhysicalReviewSourceSignature()
    {
        try { return LegacyBrukerPhysicalReview.ImportedSourceSignature(PhysicalReviewSpectra); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or OverflowException) { return "UNVERIFIED:" + error.GetType().Name + ":" + error.Message; }
    }
    /// <summary>
    /// Reading ProbeCloudIdentity forces the lazy load, so the cache is filled before its profiles
    /// are returned.
    /// </summary>
    private IReadOnlyList<ProbeCloudEnvelope> CachedCloudProfiles
    {
        get { _ = ProbeCloudIdentity; return ProbeCloudCache.Profiles; }
    }
    /// <summary>
    /// The loaded flag is set before the attempt, so a failed load is not retried. The error
    /// message goes to the diagnostic and the identity stays null. The cache loads only when an
    /// identity exists.
    /// </summary>
    public ProbeCloudIdentity? ProbeCloudIdentity
    {
        get
        {
            if (!probeCloudLoaded)
            {
                probeCloudLoaded = true;
                try { probeCloudIdentity = probeCloudStore.LoadIdentity(); if (probeCloudIdentity is not null) ProbeCloudCache = probeCloudStore.Load(probeCloudIdentity.User.Id); }
                catch (Exception error) { ProbeCloudDiagnostic = error.Message; }
            }
            return probeCloudIdentity;
        }
    }
    public string ProbeReferenceActionText => ReviewText("Añadir sonda · calibrar referencia…", "Add probe · reference calibration…");
    public string ProbeCloudActionText => ReviewText("Biblioteca de sondas en la nube…", "Cloud probe library…");
    public string ProbeCloudSummary => ProbeCloudIdentity is not { } identity
        ? ReviewText("Biblioteca en la nube: asocia tu cuenta de laboratorio. Las sondas locales se conservan.", "Cloud library: pair your laboratory account. Local probes are retained.")
        : $"{identity.User.Email} · {ProbeCloudCache.Profiles.Count} {ReviewText("sondas · última sincronización:", "probes · last synchronized:")} {ProbeCloudCache.LastSyncUtc?.ToLocalTime().ToString("g") ?? ReviewText("pendiente", "pending")}";
    /// <summary>
    /// First matches by cloud id with the "cloud-" prefix or by content hash. If neither matches,
    /// it falls back to an owned envelope whose SourceProfileId equals the local profile id.
    /// </summary>
    public ProbeCloudEnvelope? ProbeCloudEnvelopeFor(ProbeProfile profile) => ProbeCloudCache.Profiles.FirstOrDefault(p => "cloud-" + p.CloudId == profile.Id || p.ProfileSha256 == ProbeProfiles.ProfileHash(profile)) ?? ProbeCloudCache.Profiles.FirstOrDefault(p => p.Access == "owned" && p.SourceProfileId == profile.Id);
    /// <summary>
    /// Returns a message only when a matching cloud envelope exists and its hash differs from the
    /// local profile's hash; nothing is replaced.
    /// </summary>
    public string ProbeCloudRevisionReview(ProbeProfile profile)
    {
        var cloud = ProbeCloudEnvelopeFor(profile);
        return cloud is not null && cloud.ProfileSha256 != ProbeProfiles.ProfileHash(profile)
            ? ReviewText($"Revisión local r{profile.Revision}; en la nube r{cloud.Profile.Revision} (biblioteca r{cloud.Revision}). Revisa la revisión disponible desde Biblioteca en la nube; no se ha reemplazado esta calibración.", $"Local revision r{profile.Revision}; cloud revision r{cloud.Profile.Revision} (library r{cloud.Revision}). Review the available revision in Cloud library; this calibration has not been replaced.")
            : "";
    }
    /// <summary>
    /// Uses the cloud envelope's measurement, and falls back to the local store when there is no
    /// envelope or it has no measurement.
    /// </summary>
    public ProbeReferenceMeasurement? ProbeMeasurementFor(ProbeProfile profile) => ProbeCloudEnvelopeFor(profile)?.ReferenceMeasurement ?? probeCloudStore.LoadMeasurement(profile);
    public void AssociateProbeCloud(ProbeCloudIdentity identity)
    {
        // Marks the cloud state as loaded so the lazy getter does not reload and override the
        // identity just saved.
        probeCloudStore.SaveIdentity(identity); probeCloudIdentity = identity; probeCloudLoaded = true;
        ProbeCloudCache = probeCloudStore.Load(identity.User.Id);
        ProbeCloudDiagnostic = "Cuenta asociada. Sincroniza para comprobar permisos y revisiones actuales.";
        NotifyCloud();
    }
    public void ForgetProbeCloud()
    {
        // Loaded stays true so the getter does not read the forgotten identity back from the
        // store.
        probeCloudStore.ForgetIdentity(); probeCloudIdentity = null; probeCloudLoaded = true;
        ProbeCloudCache = new();
        ProbeCloudDiagnostic = "Cuenta desvinculada. Las sondas locales y las copias aplicadas en proyectos se conservan.";
        NotifyCloud();
    }
    /// <summary>
    /// The semaphore lets only one sync run at a time, and the identity is read after the gate is
    /// acquired. After the network call, the user id and access token are compared with the current
    /// identity; on a mismatch it throws instead of writing another account's library into the
    /// cache.
    /// </summary>
    public async Task SynchronizeProbeCloudAsync()
    {
        await probeCloudSyncGate.WaitAsync();
        var requestedIdentity = ProbeCloudIdentity;
        try
        {
            // This throw is inside the try, so the catch still records the diagnostic and the
            // finally releases the gate.
            if (requestedIdentity is null) throw new InvalidOperationException("Asocia una cuenta antes de sincronizar.");
            using var client = new ProbeCloudClient();
            var library = await client.Library(requestedIdentity);
            if (ProbeCloudIdentity?.User.Id != requestedIdentity.User.Id || ProbeCloudIdentity.AccessToken != requestedIdentity.AccessToken)
                throw new OperationCanceledException("La cuenta cambió durante la sincronización; no se mezclan bibliotecas.");
            ProbeCloudCache = probeCloudStore.Synchronize(library.User, library.Profiles, DateTimeOffset.UtcNow);
            ProbeCloudDiagnostic = "Biblioteca sincronizada sin duplicados. Las calibraciones aplicadas no han cambiado.";
        }
        catch (Exception error)
        {
            // The diagnostic is written only when the account is unchanged, so a failure for an
            // old account does not overwrite the new account's message. The error is always
            // rethrown.
            if (requestedIdentity is null || ProbeCloudIdentity?.AccessToken == requestedIdentity.AccessToken)
                ProbeCloudDiagnostic = "Sin sincronizar: " + error.Message + " Se conserva la caché de esta cuenta; los permisos no se han vuelto a comprobar.";
            throw;
        }
        finally { probeCloudSyncGate.Release(); NotifyCloud(); }
    }
    /// <summary>
    /// Skips when no account is paired and swallows every sync failure; the sync's own catch has
    /// already set the diagnostic where it applies.
    /// </summary>
    public async Task RefreshPairedProbeCloudOnStartupAsync()
    {
        if (ProbeCloudIdentity is null) return;
        try { await SynchronizeProbeCloudAsync(); }
        catch { }
    }
    private void NotifyCloud()
    {
        Notify(nameof(ProbeCloudSummary)); Notify(nameof(ProbeCloudDiagnostic));
        NotifyProfiles();
    }
    public void RefreshProbeCloudLanguage()
    {
        Notify(nameof(ProbeReferenceActionText)); Notify(nameof(ProbeCloudActionText)); Notify(nameof(ProbeCloudSummary)); Notify(nameof(ProbeStudioNavigationText));
    }
    /// <summary>
    /// Calibration needs a selected resonance and at least three points.
    /// </summary>
    public bool CanCalibrateProbeReference => !Busy && CanApplyProbeProfile && SelectedResonance is not null && Points.Count >= 3;
    /// <summary>
    /// Works on a cloned copy of the settings with δ, Δ, gap and γ parsed from the text fields.
    /// Solvent and nucleus come from the acquisition parameters and fall back to the peak reference
    /// values.
    /// </summary>
    public (ProbeReferenceMeasurement Measurement, AnalysisSettings Settings, ProbeReferencePoint[] Points, double? OriginalIntensity) ProbeReferenceInput()
    {
        ValidateAcquisitionSelection();
        if (!CanCalibrateProbeReference) throw new InvalidOperationException("Selecciona una rampa compatible y la resonancia del disolvente de referencia.");
        var key = DisplayedScopeKey() ?? throw new InvalidOperationException("La adquisición no está definida.");
        var trace = SelectedResonance!.Model;
        var parameters = ParametersFor(DisplayedAcquisition!);
        var settings = Clone(Settings);
        settings.DeltaMilliseconds = Number(DeltaText, "δ del lóbulo");
        settings.BigDeltaMilliseconds = Number(BigDeltaText, "Δ");
        settings.BppGapMilliseconds = Number(GapText, "gap");
        settings.Gamma = Number(GammaText, "γ");
        // This is null when no acquisition is displayed, and then every point of the trace is
        // kept.
        var names = DisplayedAcquisition?.SpectrumNames.ToHashSet(StringComparer.Ordinal);
        // Keeps points whose index is in range and whose spectrum belongs to the displayed
        // acquisition. A point is labelled "index:name", or "point-index" when its index is out of
        // range.
        var points = trace.Points
            .Where(point => names is null || (point.Index >= 0 && point.Index < Spectra.Count && names.Contains(Spectra[point.Index].Name)))
            .Select(point => new ProbeReferencePoint(point.Index >= 0 && point.Index < Spectra.Count ? $"{point.Index}:{Spectra[point.Index].Name}" : "point-" + point.Index, point.GradientPercent, point.Intensity, point.Included) { Index = point.Index })
            .ToArray();
        // SourceMetadata copies only the seven listed parameter keys.
        return (new ProbeReferenceMeasurement
        {
            AcquisitionKey = key, ReferenceTraceId = trace.Id, ReferenceName = trace.Name,
            ReferencePpm = MonitoredPpm,
            Solvent = parameters.Text("SOLVENT") ?? PeakReferenceSolvent, Nucleus = parameters.Text("NUC1") ?? PeakReferenceNucleus,
            TemperatureKelvin = Number(TemperatureText, "T real del patrón"),
            PulseProgram = parameters.Text("PULPROG") ?? "", WaveformName = settings.GradientWaveformName,
            SourceMetadata = parameters.Values.Where(x => new[] { "PROBHD", "INSTRUM", "PULPROG", "NUC1", "SOLVENT", "TE", "TEG" }.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value)
        }, settings, points, trace.NormalizationIntensity);
    }
    /// <summary>
    /// The sequence is the first case-insensitive token of the form letter, digits, underscore,
    /// digits that is not joined to other letters or digits, such as "Z12_345"; it is empty when
    /// none is found.
    /// </summary>
    public (string Family, string Sequence, string Instrument) ProbeReferenceIdentity()
    {
        var parameters = ParametersFor(DisplayedAcquisition!);
        var probeHead = parameters.Text("PROBHD") ?? "";
        var hardwareSequence = System.Text.RegularExpressions.Regex.Match(probeHead, @"(?<![A-Z0-9])[A-Z]\d+_\d+(?![A-Z0-9])", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Value;
        return (ProbeProfiles.DetectFamily(probeHead), hardwareSequence, parameters.Text("INSTRUM") ?? "");
    }
    /// <summary>
    /// Saves the profile and its measurement locally only; applying it to a ramp or uploading it is
    /// left to other actions.
    /// </summary>
    public void SaveProbeReferenceCalibration(ProbeProfile profile, ProbeReferenceMeasurement measurement)
    {
        SaveCustomProbeProfile(profile); probeCloudStore.SaveMeasurement(profile, measurement);
        Status = "Sonda calibrada y guardada localmente. Se conserva el ajuste de referencia; aplicar a una rampa o guardar en la nube son acciones explícitas.";
    }
    public string ProbeRegistryPath => profileStore.Path;
}
