/*
 * Keeps the workspace's registry of probe profiles and applies a chosen profile to the active
 * ramp's settings. The selectable list merges built-in, local-store, project and cached cloud
 * profiles, and keeps one entry per Id. Saving, deleting and importing change `localProfiles`
 * through `profileStore`, then raise notifications and mark the project dirty. Applying a profile
 * works on a clone of `Settings`. The clone gets the parsed timing fields, `ProbeProfiles.Apply`
 * rewrites its calibration, and the clone replaces `Settings` only if no imported spectrum was
 * converted with a different G100. `InitializeProbeProfiles` creates the stores the other members
 * read.
 */
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.IO;
using PelbeTor.Desktop.Infrastructure;

namespace PelbeTor.Desktop;

public sealed partial class WorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Recomputed on every read: the sources pass through `ProbeCloudStore.Available`, then entries
    /// are grouped by Id ignoring case and the highest Revision is kept. For example, "Probe-A" r2
    /// and "probe-a" r3 collapse to the r3 entry. On equal revisions, the stable sort keeps
    /// whichever comes first in the sequence.
    /// </summary>
    public IReadOnlyList<ProbeProfile> AvailableProbeProfiles => ProbeCloudStore.Available(ProbeProfiles.BuiltIns.Concat(localProfiles.Profiles).Concat(projectProbeProfiles), CachedCloudProfiles)
        .GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase).Select(group => group.OrderByDescending(p => p.Revision).First()).ToArray();
    /// <summary>
    /// Gathers profile history, the current applied copy and every ramp configuration's applied
    /// copy. `ProfileHash` collapses identical copies, keeping the first occurrence.
    /// </summary>
    public IReadOnlyList<ProbeProfile> SavedProbeProfileSnapshots => ProbeProfileHistory.Select(p => p.Profile)
        .Concat(Settings.AppliedProbeProfile is null ? [] : [Settings.AppliedProbeProfile.Profile])
        .Concat(RampConfigurations.Values.Where(c => c.Settings.AppliedProbeProfile is not null).Select(c => c.Settings.AppliedProbeProfile!.Profile))
        .DistinctBy(ProbeProfiles.ProfileHash).ToArray();
    /// <summary>
    /// With an acquisition group displayed, that group must allow attenuation. Without one, any
    /// spectrum or point is enough.
    /// </summary>
    public bool CanApplyProbeProfile => !Busy && DisplayedScopeKey(null) is not null && (DisplayedAcquisition is { } group ? GroupAllowsAttenuation(group) : Spectra.Count > 0 || Points.Count > 0);
    public string ProbeProfileSummary
    {
        get
        {
            var applied = Settings.AppliedProbeProfile;
            // An applied copy takes priority over automatic matching. Any mode other than
            // "reference" is described as an absolute gradient.
            if (applied is not null)
                return $"Perfil aplicado: {applied.Profile.Name} · revisión {applied.Profile.Revision} · {(applied.Mode == "reference" ? "referencia literal" : "gradiente absoluto")}\nG100 equivalente = {F(applied.AppliedGmaxTeslaPerMeter, "G12")} T/m · sin normalización térmica implícita.\nCopia conservada en el proyecto; las ediciones del registro no la sustituyen.";
            var match = ProbeProfiles.Match(GroupSpectra(DisplayedAcquisition), AvailableProbeProfiles);
            // Status codes without a translation are shown as they are.
            var status = match.Status switch { "unmatched" => "sin coincidencia", "mixed-acquisition" => "identidades mezcladas", "ambiguous" => "coincidencia ambigua", "matched-literal-profile" => "perfil literal compatible", "review-required" => "revisión necesaria", _ => match.Status };
            return "Perfiles de sonda: " + status + ". " + string.Join(" ", match.Evidence.Concat(match.Warnings)) + "\nLos proyectos guardados conservan su calibración hasta aplicar un perfil explícitamente.";
        }
    }
    private void InitializeProbeProfiles(string? path)
    {
        // The cloud store is created only when a path is given, in a "probe-cloud" folder beside
        // the profile store's file.
        profileStore = new(path); if (path is not null) probeCloudStore = new(Path.Combine(Path.GetDirectoryName(profileStore.Path)!, "probe-cloud"));
        // `CanCalibrateProbeReference` depends on these properties and on `Points`, so it is
        // re-raised whenever any of them changes.
        PropertyChanged += (_, change) => { if (change.PropertyName is nameof(SelectedResonance) or nameof(Busy) or nameof(SelectedAcquisitionGroup) or nameof(CanCalculateAcquisition) or nameof(ProbeProfileSummary)) Notify(nameof(CanCalibrateProbeReference)); };
        Points.CollectionChanged += (_, _) => Notify(nameof(CanCalibrateProbeReference));
        // If loading fails, `localProfiles` keeps its previous value and only the diagnostic
        // records the failure.
        try { localProfiles = profileStore.Load(); } catch (Exception ex) { ProbeRegistryDiagnostic = "Registro conservado sin modificar: " + ex.Message; }
    }
    public void SaveCustomProbeProfile(ProbeProfile profile)
    {
        // Shared cloud profiles cannot be overwritten; only a duplicate with a new Id can be
        // saved.
        if (ProbeCloudEnvelopeFor(profile)?.Access == "shared") throw new ArgumentException("Una sonda heredada es de sólo lectura. Duplica el perfil para crear una calibración propia con otra identidad.");
        // Names must be unique across different Ids, ignoring case. Resaving the same Id under its
        // own name is allowed.
        if (AvailableProbeProfiles.Any(p => !p.Id.Equals(profile.Id, StringComparison.OrdinalIgnoreCase) && p.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Ya existe un perfil con ese nombre; usa uno distinguible.");
        // The stored local copy supersedes any project-embedded profile with the same Id.
        localProfiles = profileStore.Save(profile); projectProbeProfiles.RemoveAll(p => p.Id.Equals(profile.Id, StringComparison.OrdinalIgnoreCase));
        ProbeRegistryDiagnostic = "Perfil guardado; los ajustes y cálculos existentes no han cambiado."; NotifyProfiles(); MarkDirty();
    }
    public void DeleteCustomProbeProfile(string id)
    {
        // Cloud profiles are matched either by their exact Id or by "cloud-" plus CloudId.
        if (ProbeCloudCache.Profiles.Any(p => p.Profile.Id == id || "cloud-" + p.CloudId == id)) throw new ArgumentException("Las sondas de la nube se gestionan en Biblioteca en la nube. Los permisos heredados pueden retirarse allí.");
        if (ProbeProfiles.IsBuiltIn(id)) throw new ArgumentException("Los perfiles originales están protegidos.");
        // The store is touched only if the Id exists locally. Project copies are removed in either
        // case, while applied copies in settings stay.
        if (localProfiles.Profiles.Any(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase))) localProfiles = profileStore.Delete(id);
        projectProbeProfiles.RemoveAll(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        ProbeRegistryDiagnostic = "Perfil retirado del selector. Se conservan el historial local y las copias aplicadas a proyectos."; NotifyProfiles(); MarkDirty();
    }
    public void ImportProbeProfiles(string path) { localProfiles = profileStore.Import(path); ProbeRegistryDiagnostic = "Perfiles importados; no se ha aplicado ninguno a la muestra."; NotifyProfiles(); MarkDirty(); }
    /// <summary>
    /// Exports every non-built-in entry of the merged list, including project and cloud entries.
    /// </summary>
    public void ExportProbeProfiles(string path) => ProbeProfileStore.Export(path, AvailableProbeProfiles.Where(p => !ProbeProfiles.IsBuiltIn(p.Id)));
    private void NotifyProfiles() { Notify(nameof(AvailableProbeProfiles)); Notify(nameof(ProbeRegistryDiagnostic)); Notify(nameof(ProbeProfileSummary)); }
    public void ApplyProbeProfile(ProbeProfile profile, string? mode = null, double? absoluteGmax = null, string absoluteEvidence = "")
    {
        if (!CanApplyProbeProfile) throw new InvalidOperationException("Selecciona una única rampa compatible antes de aplicar el perfil.");
        ValidateAcquisitionSelection();
        // Working on a clone means a parse or apply failure leaves `Settings` unchanged.
        var next = Clone(Settings); next.DeltaMilliseconds = Number(DeltaText, "δ de un lóbulo"); next.BigDeltaMilliseconds = Number(BigDeltaText, "Δ del experimento");
        next.Gamma = Number(GammaText, "γ"); next.BppGapMilliseconds = Number(GapText, "separación BPP");
        ProbeProfiles.Apply(next, profile, mode, absoluteGmax, absoluteEvidence);
        // The tolerance is relative: 1e-10 × max(1, |G|). A historical G100 of 0.5 T/m allows
        // 1e-10; one of 2 T/m allows 2e-10. The throw happens before `Settings` is replaced.
        foreach (var spectrum in GroupSpectra(DisplayedAcquisition)) if (AcquisitionGrouping.ImportedGradientScale(spectrum) is double historicalGmax && Math.Abs(historicalGmax - next.GradientTeslaPerMeter) > 1e-10 * Math.Max(1, Math.Abs(historicalGmax))) throw new InvalidOperationException("Esta lista física se convirtió con otro G100. Reconvierte la lista desde los valores originales antes de aplicar el perfil; no se han cambiado los datos.");
        // The entries `Apply` added are those beyond the original count. They are captured before
        // `ClearDetectedCalibration` can change the live history, then appended to it.
        var preservedHistory = Settings.ScientificParameterHistory.Count; var profileHistory = next.ScientificParameterHistory.Skip(preservedHistory).ToArray();
        ClearDetectedCalibration("Aplicación explícita de perfil de sonda");
        next.ScientificParameterHistory = [.. Settings.ScientificParameterHistory, .. profileHistory]; Settings = next;
        // Removing these cached inputs lets the text fields reflect the new settings.
        foreach (var key in new[] { nameof(GammaText), nameof(GradientText), nameof(GapText) }) input.Remove(key);
        foreach (var name in new[] { nameof(GammaText), nameof(GradientText), nameof(GapText), nameof(Sequence), nameof(Shape), nameof(UseReference) }) Notify(name);
        // The configuration is stored under the active scope key, so other ramps keep their own
        // settings.
        Invalidate(); RememberRampConfiguration(DisplayedScopeKey(null)); RefreshCalibrationPresentation(); NotifyProfiles(); Status = "Perfil " + profile.Name + " aplicado sólo a la rampa activa. Se conservan espectros, exclusiones y demás rampas. Recalcula sus resonancias.";
    }
    private void ClearAppliedProbeProfile(string reason)
    {
        // Does nothing when no profile is applied.
        var applied = Settings.AppliedProbeProfile; if (applied is null) return;
        // The archived copy later appears in `SavedProbeProfileSnapshots`.
        ProbeProfileHistory.Add(Clone(applied));
        Settings.ScientificParameterHistory.Add($"{DateTimeOffset.UtcNow:O} · {reason}. Perfil previo {applied.Profile.Id} r{applied.Profile.Revision}; SHA-256 {applied.ProfileSha256}; modo {applied.Mode}; G100={F(applied.AppliedGmaxTeslaPerMeter, "G17")} T/m. {applied.GradientEvidence} · {ProbeProfiles.Equation(applied.Profile)}");
        // Without a profile, the timing model falls back to the analytic model.
        Settings.AppliedProbeProfile = null; Settings.SmsqTimingModel = "analytic-sinnaeve-2012"; Notify(nameof(ProbeProfileSummary));
    }
    public string DescribeProbeProfile(ProbeProfile profile)
    {
        ProbeProfiles.Validate(profile); var text = ProbeProfiles.Equation(profile) + "\n";
        if (profile.Reference is not null) text += $"Fstd = {F(ProbeProfiles.ReferenceFactor(profile), "G12")} ms; G100 equivalente al patrón = {F(ProbeProfiles.DeriveGradient(profile), "G12")} T/m.\n";
        // Absolute mode requires `AbsoluteGradientTeslaPerMeter` to have a value.
        if (profile.Mode == "absolute") text += $"G100 absoluto = {F(profile.AbsoluteGradientTeslaPerMeter!.Value, "G12")} T/m. {profile.AbsoluteGradientEvidence}\n";
        try
        {
            var next = Clone(Settings); next.DeltaMilliseconds = Number(DeltaText, "δ"); next.BigDeltaMilliseconds = Number(BigDeltaText, "Δ"); next.Gamma = Number(GammaText, "γ"); next.BppGapMilliseconds = Number(GapText, "gap");
            // A synthetic fit with slope -1 makes Diffusion equal the conversion factor per unit
            // slope, which is scaled by 1e9 for display. Parse failures end up in the "pending"
            // note instead.
            ProbeProfiles.Apply(next, profile); var preview = ProbeProfiles.Calculate(new FitResult { Slope = -1, Count = 3 }, next);
            text += $"Con δ del lóbulo = {F(next.DeltaMilliseconds, "G6")} ms y Δ = {F(next.BigDeltaMilliseconds, "G6")} ms: D (×10⁻⁹ m²/s) = |m| × {F(preview.Diffusion * 1_000_000_000, "G12")}.\n";
        }
        catch (ArgumentException ex) { text += "Coeficiente de la muestra pendiente: " + ex.Message + "\n"; }
        return text + "Vista previa de la receta; no calcula una resonancia ni aplica correcciones de temperatura o patrón interno. " + (Settings.UseTemperatureCorrection || Settings.UseInternalStandard ? "La rampa tiene correcciones explícitas adicionales; se conservan y se informan por separado." : "");
    }
    public string ProbeProfileReview(ProbeProfile profile)
    {
        // An empty result means no confirmation is needed, because automatic matching picks this
        // same Id.
        var match = ProbeProfiles.Match(GroupSpectra(DisplayedAcquisition), AvailableProbeProfiles); if (match.CanApplyAutomatically && match.Selected?.Id == profile.Id) return "";
        return string.Join("\n", match.Evidence.Concat(match.Warnings)) + "\nPerfil elegido: " + profile.Name + ". Confirma que su núcleo, modelo y calibración corresponden a esta adquisición. Se conservará una copia con su procedencia; sólo se invalidan los resultados de la rampa activa.";
    }
    private void TryApplyNewRampProfile(AcquisitionGroup group, AnalysisSettings settings)
    {
        if (!allowNewAcquisitionProfileDefaults) return;
        // Cloud profiles are never applied as automatic defaults.
        var match = ProbeProfiles.Match(GroupSpectra(group), AvailableProbeProfiles.Where(p => ProbeCloudEnvelopeFor(p) is null));
        if (match.CanApplyAutomatically && match.Selected is { } profile)
        {
            // The profile is first tried on a clone. If any spectrum's historical G100 disagrees,
            // the method returns silently and the passed settings stay unchanged.
            var next = Clone(settings);
            ProbeProfiles.Apply(next, profile);
            if (GroupSpectra(group).Any(s => AcquisitionGrouping.ImportedGradientScale(s) is { } historicalGmax && Math.Abs(historicalGmax - next.GradientTeslaPerMeter) > 1e-10 * Math.Max(1, Math.Abs(historicalGmax)))) return;
            // Only now is the caller's settings object changed in place.
            ProbeProfiles.Apply(settings, profile);
        }
    }
    public Action? ShowProbeStudio { get; set; }
    public string ProbeStudioNavigationText => ReviewText("⊙   Sondas", "⊙   Probes");
}
