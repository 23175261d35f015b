/*
 * Bindable state for the workspace, on a view model that raises change notifications through Set
 * and Notify. Results (Fit, Diffusion, Hydro) are shown as formatted text. Numeric parameters
 * round-trip as raw text through the input dictionary. Scientific setters run inside a
 * BeginScientificEdit scope and clear any detected calibration before changing a setting. They
 * then call Invalidate and RefreshCalibrationPresentation. The viscosity helpers fill sample and
 * target viscosity from the acquired solvent and temperature, but leave a documented manual value
 * alone.
 */
using System.Windows.Input;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.IO;
using PelbeTor.Core.Storage;
using PelbeTor.Desktop.Infrastructure;
using Microsoft.Win32;
namespace PelbeTor.Desktop;
public sealed partial class WorkspaceViewModel : ObservableObject {
    public CatalogDocument Library { get; private set; }
    public Func<List<LegacyStoredProject>, LegacyStoredProject?> SelectLegacyProject { get; set; }
    public Func<IReadOnlyList<AcquisitionGroup>, AcquisitionGroup?> ChooseAcquisitionGroup { get; set; }
    /// <summary>
    /// Presentation notifications run only when the value actually changes, but command requery is
    /// invalidated on every assignment.
    /// </summary>
    public AcquisitionGroup? SelectedAcquisitionGroup { get => selectedAcquisitionGroup; set { if (Set(ref selectedAcquisitionGroup, value)) { NotifyAcquisitionPresentation(); } CommandManager.InvalidateRequerySuggested(); } }
    /// <summary>
    /// With a group selected, shows that group's status; otherwise several groups prompt a choice
    /// after the ramp summary, and a single group shows the displayed acquisition's status.
    /// </summary>
    public string AcquisitionHint => SelectedAcquisitionGroup is { } selected ? AcquisitionStatus(selected) : AcquisitionGroups.Count > 1 ? $"{RampSummary}. Elige una adquisición para explorar o revisar sus parámetros." : AcquisitionStatus(DisplayedAcquisition);
    /// <summary>
    /// Counts CurrentAnalysisGroups rather than AcquisitionGroups, so the button text below
    /// switches to "Elegir serie…" only when more than one group is eligible for analysis.
    /// </summary>
    public bool NeedsAcquisitionSelection => CurrentAnalysisGroups().Count > 1;
    public string CalculationActionText => NeedsAcquisitionSelection ? "Elegir serie…" : "Calcular D";
    public FitResult? Fit { get; private set; }
    public DiffusionResult? Diffusion { get; private set; }
    public HydrodynamicResult? Hydro { get; private set; }
    public bool IsDirty { get; private set; }
    public bool Busy { get; private set; }
    public bool IsIdle => !Busy;
    /// <summary>
    /// MarkDirty runs even when Set reports no change, so reassigning the same name still flags the
    /// project as modified.
    /// </summary>
    public string ProjectName { get => projectName; set { Set(ref projectName, value); MarkDirty(); } }
    public string Notes { get => notes; set { Set(ref notes, value); MarkDirty(); } }
    public string DataKind { get => dataKind; private set => Set(ref dataKind, value); }
    public string Diagnostics { get => diagnostics; private set => Set(ref diagnostics, value); }
    public string SourceSummary { get => sourceSummary; private set => Set(ref sourceSummary, value); }
    public string ProjectPath { get => projectPath; private set => Set(ref projectPath, value); }
    public string Status { get => status; set => Set(ref status, value); }
    public int Section {
        get => section;
        set {
            // Only a real change into section 1 rebuilds the fit plot; assigning the current
            // section does nothing.
            if (Set(ref section, value)) {
                if (value == 1) {
                    UpdateFitPlot();
                }

            }

        }

    }

    public string ManualPpm { get => manualPpm; set => Set(ref manualPpm, value); }
    public ResonanceRow? SelectedResonance {
        get => selected;
        set {
            // Returning early on an unchanged selection avoids rebuilding Points and marking the
            // project dirty.
            if (!Set(ref selected, value)) {
                return;
            }

            Points.Clear();
            if (value is not null) {
                foreach (var point in value.Model.Points) {
                    // The callback captures this resonance's model, so edits to a row always reach
                    // the resonance that built it. A spectrum name is attached only when the
                    // resonance has a ppm and point.Index falls within Spectra; otherwise the
                    // label is null.
                    Points.Add(new PointRow(point, (changed, included) => PointChanged(value.Model, changed, included), value.Model.Ppm is { } ppm && point.Index >= 0 && point.Index < Spectra.Count ? Spectra[point.Index].Name : null));
                }

            }

            // Runs after Points is rebuilt; any selection change, including clearing it, marks the
            // project dirty.
            RefreshSelectedCalculation();
            MarkDirty();
            Notify(nameof(ResonanceHint));
            Notify(nameof(SelectedPpm));
            Notify(nameof(ActiveAnnotationId));
        }

    }

    public string ResonanceHint => SelectedResonance is null ? "Selecciona una resonancia para continuar." : "Siguiendo " + SelectedResonance.Display;
    /// <summary>
    /// Diffusion is scaled by 1e9 before formatting, so 2.3e-9 displays as "2.3000".
    /// ReferenceDiffusionText uses the same factor.
    /// </summary>
    public string DiffusionText => Diffusion is null ? "—" : F(Diffusion.Diffusion * 1e9, "F4");
    public string FitQuality => Fit is null ? "—" : F(Fit.RSquared, "F5");
    public string RadiusText => Hydro is null ? "—" : F(Hydro.SphereRadiusAngstrom, "F2");
    /// <summary>
    /// Counts included points over all points, e.g. 7 of 10 included gives "7 / 10".
    /// </summary>
    public string SelectionText => $"{Points.Count(p => p.Included)} / {Points.Count}";
    public string FrictionText => Hydro is null ? "—" : F(Hydro.Friction, "E3");
    public string EquationText => Fit is null ? "Calcula el ajuste para ver la pendiente y los residuales." : $"y = {F(Fit.Slope, "G6")} x + {F(Fit.Intercept, "G5")}  ·  r = {F(Fit.Correlation, "F5")}  ·  SE(pendiente) = {F(Fit.StandardError, "G4")}";
    public string SphereDetails => Hydro is null ? "rₕ = — Å" : "rₕ = " + F(Hydro.SphereRadiusAngstrom, "F3") + " Å";
    public string CylinderDetails => Hydro is null ? "a = — Å · b = — Å" : $"a = {F(Hydro.CylinderAAngstrom, "F3")} Å\nb = {F(Hydro.CylinderBAngstrom, "F3")} Å\nr equivalente = {F(Hydro.CylinderRadiusAngstrom, "F3")} Å";
    public string EllipsoidDetails => Hydro is null ? "a = — Å · b = — Å" : $"a = {F(Hydro.EllipsoidAAngstrom, "F3")} Å\nb = {F(Hydro.EllipsoidBAngstrom, "F3")} Å\nr equivalente = {F(Hydro.EllipsoidRadiusAngstrom, "F3")} Å";
    /// <summary>
    /// Builds six lines, one per shape and correction pair. A converged result shows its radius to
    /// three decimals; otherwise its diagnostic text is shown. The iteration count is appended
    /// either way.
    /// </summary>
    public string CorrectionDetails => Hydro is null ? "Calcula D para explorar las correcciones." : string.Join("\n", new[] { ("Esfera", Hydro.Wirtz), ("Esfera", Hydro.Chen), ("Cilindro", Hydro.CylinderWirtz), ("Cilindro", Hydro.CylinderChen), ("Elipsoide", Hydro.EllipsoidWirtz), ("Elipsoide", Hydro.EllipsoidChen) }.Select(pair => $"{pair.Item1} · {pair.Item2.Model}: {(pair.Item2.Converged ? F(pair.Item2.RadiusAngstrom, "F3") + " Å" : pair.Item2.Diagnostic)} · {pair.Item2.Iterations} iteraciones"));
    public string ModelNote => "P = a/b para el cilindro; Q = b/a para el elipsoide. El radio del disolvente controla la microfricción. Revisa la validez de cada modelo para tu muestra.";
    /// <summary>
    /// Uses the applied "Standard" catalog entry's name when present, otherwise labels the
    /// reference as manual entry.
    /// </summary>
    public string ReferenceSummary => $"Patrón: {(AppliedCatalog.TryGetValue("Standard", out var standard) ? standard.Name : "entrada manual")} · {Settings.ReferenceSequence} · {Settings.ReferenceShape}\nγ = {F(Settings.ReferenceGamma, "G8")} · δ = {F(Settings.ReferenceDeltaMilliseconds, "G6")} ms · Δ = {F(Settings.ReferenceBigDeltaMilliseconds, "G6")} ms\nT = {F(Settings.ReferenceTemperatureKelvin, "G6")} K. Misma escala de gradiente que la muestra.";
    /// <summary>
    /// NaN signals unparsable text rather than throwing.
    /// </summary>
    public double AspectP { get => TryNumber(AspectPText, out var value) ? value : double.NaN; }
    /// <summary>
    /// A resonance's suggested Q takes precedence over the typed AspectQText. The result is NaN
    /// only when neither is available.
    /// </summary>
    public double AspectQ { get => SelectedResonance?.Model.ShapeRecommendation?.SuggestedAspectQ is { } recommended ? recommended : TryNumber(AspectQText, out var value) ? value : double.NaN; }
    public Array Sequences => Enum.GetValues<PulseSequence>();
    public Array Shapes => Enum.GetValues<GradientShape>();
    public PulseSequence Sequence {
        get => Settings.Sequence;
        // The return sits inside the using block, so the edit scope is still disposed on an
        // unchanged value. Calibration is cleared before the new sequence is stored.
        set { using (BeginScientificEdit("Secuencia de adquisición")) { if (Settings.Sequence == value) { return; } ClearDetectedCalibration("Cambio manual de secuencia"); Settings.Sequence = value; Notify(nameof(Sequence)); Invalidate(); RefreshCalibrationPresentation(); } }
    }
    public GradientShape Shape {
        get => Settings.Shape;
        set {
            using (BeginScientificEdit("Forma del gradiente"))
            {
                if (Settings.Shape == value) return;
                ClearDetectedCalibration("Cambio manual de forma");
                Settings.Shape = value;
                // A manual choice marks the waveform as supported and picks the model name from
                // the shape. Any shape other than trapezoidal or sine-bell gets "RECTANGULAR".
                Settings.WaveformSupported = true;
                Settings.GradientWaveformName = value == GradientShape.Trapezoidal ? "SMSQ10.100" : value == GradientShape.SineBell ? "SINE.100" : "RECTANGULAR";
                // The history entry uses a round-trip UTC timestamp, so the manual choice stays
                // traceable next to the detected parameters.
                Settings.ScientificParameterHistory.Add($"{DateTimeOffset.UtcNow:O} · Modelo de forma elegido manualmente: {Settings.GradientWaveformName}; requiere correspondencia con la forma adquirida.");
                Notify(nameof(Shape)); Invalidate(); RefreshCalibrationPresentation();
            }
        }
    }
    public bool UseReference {
        get => Settings.UseReference;
        // Calibration is cleared only when switching from off to on. Turning the reference on
        // turns the internal standard off; turning it off leaves the internal standard untouched.
        set { using (BeginScientificEdit("Referencia de difusión")) { if (Settings.UseReference != value && value) ClearDetectedCalibration("Cambio al patrón histórico"); Settings.UseReference = value; if (value) Settings.UseInternalStandard = false; Notify(nameof(UseReference)); Notify(nameof(UseInternalStandard)); Invalidate(); } }
    }
    /// <summary>
    /// Sample viscosity is filled from the acquired temperature when it is consistent across the
    /// group; otherwise it is estimated at NaN. A missing estimate stores 0 with an empty model id,
    /// and the temperature notice is prefixed to the evidence. Target viscosity always uses the
    /// target temperature. A missing SOLVENT text becomes an empty string.
    /// </summary>
    void ApplyScientificAcquisitionSuggestions(AcquisitionGroup group, AnalysisSettings settings, JcampParameters parameters) {
        var calibrationAssessment = ProbeCalibration.Assess(GroupSpectra(group));
        settings.WaveformSupported = calibrationAssessment.WaveformSupported;
        TryApplyNewRampProfile(group, settings);
        if (!DocumentedManualViscosity(settings.ViscosityModelId, settings.ViscosityMilliPascalSeconds, settings.ViscosityEvidence)) {
            var temperatureAvailable = TryAcquiredViscosityTemperature(group, out var acquiredT, out var acquiredTNotice);
            var acquiredViscosity = SolventViscosity.Estimate(parameters.Text("SOLVENT") ?? "", temperatureAvailable ? acquiredT : double.NaN);
            settings.ViscosityMilliPascalSeconds = acquiredViscosity.MilliPascalSeconds ?? 0d;
            settings.ViscosityModelId = acquiredViscosity.MilliPascalSeconds.HasValue ? acquiredViscosity.ModelId : "";
            settings.ViscosityEvidence = (temperatureAvailable ? "" : acquiredTNotice + " ") + acquiredViscosity.Evidence;
        }

        if (!DocumentedManualViscosity(settings.TargetViscosityModelId, settings.TargetViscosityMilliPascalSeconds, settings.TargetViscosityEvidence)) {
            var suggestion = SolventViscosity.Estimate(parameters.Text("SOLVENT") ?? "", settings.TargetTemperatureKelvin);
            settings.TargetViscosityMilliPascalSeconds = suggestion.MilliPascalSeconds ?? 0d;
            settings.TargetViscosityModelId = suggestion.MilliPascalSeconds.HasValue ? suggestion.ModelId : "";
            settings.TargetViscosityEvidence = suggestion.Evidence;
        }
    }

    /// <summary>
    /// A value counts as a documented manual entry only with no model id, a finite positive value
    /// and non-blank evidence. For example ("", 0.89, "medida") qualifies, while a non-empty model
    /// id or a value of 0 does not.
    /// </summary>
    static bool DocumentedManualViscosity(string model, double viscosity, string evidence) => model.Length == 0 && double.IsFinite(viscosity) && viscosity > 0 && !string.IsNullOrWhiteSpace(evidence);
    /// <summary>
    /// Every spectrum in the group must carry a positive finite TE parameter. A missing
    /// acquisition, a missing TE, or an empty group returns false with the default notice.
    /// </summary>
    bool TryAcquiredViscosityTemperature(AcquisitionGroup group, out double temperature, out string notice) {
        temperature = double.NaN;
        notice = "Temperatura adquirida ausente o inválida en una o más filas: η permanece pendiente. El valor inicial de la interfaz no es una medida.";
        var spectra = GroupSpectra(group);
        if (spectra.Count == 0) return false;
        var temperatures = spectra.Select(s => s.Acquisition is { } source ? JcampParameters.FromValues(source.Parameters).Scalar("TE") : null).ToArray();
        if (temperatures.Any(t => t is null || !double.IsFinite(t.Value) || t.Value <= 0)) return false;
        var values = temperatures.Select(t => t!.Value).ToArray();
        // The 1e-10 slack keeps a spread exactly equal to the tolerance from failing on rounding.
        // E.g. 298.1 and 298.4 K with a 0.5 K tolerance pass and return 298.1.
        if (values.Max() - values.Min() > group.TemperatureToleranceKelvin + 1e-10) {
            notice = $"La temperatura adquirida varía de {F(values.Min(), "G6")} a {F(values.Max(), "G6")} K, por encima de la tolerancia de {F(group.TemperatureToleranceKelvin, "G6")} K de esta rampa. No se asigna una sola η automáticamente; documenta las condiciones o introduce η medida.";
            return false;
        }

        temperature = values[0];
        notice = "";
        return true;
    }
    void ResolveSelectedViscosity() {
        // Model-driven viscosity is re-estimated at the current temperature unless a catalog entry
        // overrides it. If the estimate now comes from a different model, the value drops to 0,
        // meaning pending. The input cache is overwritten so ViscosityText shows the new value.
        if (Settings.ViscosityModelId.Length > 0 && !AppliedCatalog.ContainsKey("Viscosity")) {
            var automatic = SolventViscosity.Estimate(ParametersFor(DisplayedAcquisition).Text("SOLVENT") ?? DeclaredPeakSolvent, Settings.TemperatureKelvin);
            Settings.ViscosityMilliPascalSeconds = automatic.ModelId == Settings.ViscosityModelId ? automatic.MilliPascalSeconds ?? 0 : 0;
            Settings.ViscosityEvidence = automatic.Evidence;
            input["ViscosityText"] = F(Settings.ViscosityMilliPascalSeconds, "G12");
            Notify(nameof(ViscosityText));
        }

        // Zero is accepted as "pending"; only negative or non-finite values are rejected.
        if (!double.IsFinite(Settings.ViscosityMilliPascalSeconds) || Settings.ViscosityMilliPascalSeconds < 0)
            throw new ArgumentException("La viscosidad debe ser positiva, o cero si está pendiente; no se presupone la viscosidad del agua.");
        if (Settings.UseTemperatureCorrection && Settings.CorrectTemperatureViscosity && Settings.TargetViscosityModelId.Length > 0) {
            var targetFromSelectedAcquisition = SolventViscosity.Estimate(ParametersFor(DisplayedAcquisition).Text("SOLVENT") ?? DeclaredPeakSolvent, Settings.TargetTemperatureKelvin);
            // The target value is refreshed at the target temperature. A model mismatch or an
            // estimate without a value aborts with the estimator's evidence.
            if (targetFromSelectedAcquisition.ModelId != Settings.TargetViscosityModelId || targetFromSelectedAcquisition.MilliPascalSeconds is not { } target)
                throw new ArgumentException("La curva de viscosidad objetivo no corresponde a las condiciones. " + targetFromSelectedAcquisition.Evidence);
            Settings.TargetViscosityMilliPascalSeconds = target;
            Settings.TargetViscosityEvidence = targetFromSelectedAcquisition.Evidence;
            input["TargetViscosityText"] = F(target, "G12");
            Notify(nameof(TargetViscosityText));
        }
        RefreshCalibrationPresentation();
    }
    void RefreshCalibrationPresentation() {
        var acquisition = GroupSpectra(DisplayedAcquisition);
        calibrationAssessment = ProbeCalibration.Assess(acquisition);
        // The cache key joins scope, standards version, nucleus, solvent, included spectra as
        // name:gradient, and resonances as id:ppm. The costlier standard search reruns only when
        // one of these changes; the calibration assessment above is recomputed every time.
        string key = DisplayedScopeKey() + "|" + InternalStandards.Version + "|" + DeclaredPeakNucleus + "|" + DeclaredPeakSolvent + "|" + string.Join(';', Spectra.Where(S => S.Included).Select(s => s.Name + ":" + s.GradientPercent)) + "|" + string.Join(';', Resonances.Select(R => R.Model.Id + ":" + R.Model.Ppm));
        if (key != suggestionCacheKey) {
            suggestionCacheKey = key;
            // && binds tighter than ||, so this reads as (a displayed group that disallows
            // attenuation) or (no scope key).
            if (DisplayedAcquisition is { } shown && !GroupAllowsAttenuation(shown) || DisplayedScopeKey() is null) {
                standardSuggestionSummary = "Elige una rampa compatible para sugerir patrones de esa adquisición.";
            } else {
                // At most three candidates are listed in the summary.
                var candidates = SuggestInternalStandards().Take(3).ToArray();
                standardSuggestionSummary = candidates.Length == 0 ? "No se detectó un máximo local compatible con los patrones de este núcleo/disolvente. La ausencia de propuesta no demuestra ausencia del compuesto." : "Candidatos automáticos (identidad sin confirmar): " + string.Join(" · ", candidates.Select(c => $"{c.Definition.Name} a {F(c.Peak.Ppm, "F3")} ppm")) + ". Pulsa Sugerir patrón para revisar identidad, condiciones y D/Rh operativo.";
            }
        }

        // These notifications fire on every call, even when the cached suggestion text was reused.
        foreach (string notification in new[] { nameof(ProbeCalibrationSummary), nameof(WaveformSummary), nameof(InternalStandardSuggestionSummary), nameof(ViscositySuggestionSummary), nameof(CanApplyDetectedCalibration), nameof(ProbeProfileSummary), nameof(CanApplyProbeProfile) }) Notify(notification);
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Typed text wins. An untouched field shows the stored setting formatted with G12.
    /// </summary>
    string Read(string key, double initial) => input.TryGetValue(key, out var value) ? value : F(initial, "G12");
    /// <summary>
    /// The raw text is stored even if it does not parse. AspectP and AspectQ are re-notified
    /// because they are derived from this text.
    /// </summary>
    void Write(string key, string value) { input[key] = value; Notify(key); if (key == nameof(AspectPText)) Notify(nameof(AspectP)); if (key == nameof(AspectQText)) Notify(nameof(AspectQ)); Invalidate(); }
    /// <summary>
    /// A detected calibration or probe profile is cleared only when the new γ text is unparsable or
    /// moves more than 0.001 from Settings.Gamma. E.g. 267.5222 versus 267.5224 keeps it; 267.6
    /// clears it.
    /// </summary>
    public string GammaText { get => Read(nameof(GammaText), Settings.Gamma); set { using (BeginScientificEdit("Razón giromagnética")) { if ((Settings.GradientCalibrationId.Length > 0 || Settings.AppliedProbeProfile is not null) && (!TryNumber(value, out var numeric) || Math.Abs(numeric - Settings.Gamma) > 0.001)) ClearDetectedCalibration("Cambio manual de γ"); Write(nameof(GammaText), value); } } }
    public string DeltaText { get => Read(nameof(DeltaText), Settings.DeltaMilliseconds); set => Write(nameof(DeltaText), value); }
    public string BigDeltaText { get => Read(nameof(BigDeltaText), Settings.BigDeltaMilliseconds); set => Write(nameof(BigDeltaText), value); }
    /// <summary>
    /// Only an applied probe profile is cleared here, and only for unparsable text or a change
    /// beyond 1e-10 ms.
    /// </summary>
    public string GapText { get => Read(nameof(GapText), Settings.BppGapMilliseconds); set { using (BeginScientificEdit("Separación BPP")) { if (Settings.AppliedProbeProfile is not null && (!TryNumber(value, out var numeric) || Math.Abs(numeric - Settings.BppGapMilliseconds) > 0.0000000001)) ClearDetectedCalibration("Cambio manual de separación BPP"); Write(nameof(GapText), value); } } }
    /// <summary>
    /// Compares against the gradient calibration's applied maximum first, then the probe profile's.
    /// With neither applied, nothing is cleared.
    /// </summary>
    public string GradientText { get => Read(nameof(GradientText), Settings.GradientTeslaPerMeter); set { using (BeginScientificEdit("Calibración de gradiente")) { var applied = Settings.GradientCalibrationAppliedGmax ?? Settings.AppliedProbeProfile?.AppliedGmaxTeslaPerMeter; if (applied is { } ag && (!TryNumber(value, out var numeric) || Math.Abs(numeric - ag) > 0.0000000001)) ClearDetectedCalibration("Cambio manual de G máximo"); Write(nameof(GradientText), value); RefreshCalibrationPresentation(); } } }
    public string TemperatureText { get => Read(nameof(TemperatureText), Settings.TemperatureKelvin); set { Write(nameof(TemperatureText), value); RefreshCalibrationPresentation(); } }
    /// <summary>
    /// Any manual edit drops the catalog viscosity and the model id and records operator evidence.
    /// Once the settings hold a positive value, DocumentedManualViscosity treats it as manual, and
    /// acquisition suggestions no longer overwrite it.
    /// </summary>
    public string ViscosityText { get => Read(nameof(ViscosityText), Settings.ViscosityMilliPascalSeconds); set { using (BeginScientificEdit("Viscosidad de la muestra")) { AppliedCatalog.Remove("Viscosity"); Settings.ViscosityModelId = ""; Settings.ViscosityEvidence = "Viscosidad introducida/revisada manualmente por el operador."; Write(nameof(ViscosityText), value); RefreshCalibrationPresentation(); } } }
    public string AspectPText { get => Read(nameof(AspectPText), Settings.AspectP); set => Write(nameof(AspectPText), value); }
    /// <summary>
    /// Shows the resonance's recommended Q when one exists. Typing clears that recommendation so
    /// the entered value takes effect.
    /// </summary>
    public string AspectQText { get => SelectedResonance?.Model.ShapeRecommendation?.SuggestedAspectQ is { } recommended ? F(recommended, "G12") : Read(nameof(AspectQText), Settings.AspectQ); set { using (BeginScientificEdit("Forma de la resonancia")) { if (SelectedResonance is not null) SelectedResonance.Model.ShapeRecommendation = null; Notify(nameof(ShapeEvidenceSummary)); Write(nameof(AspectQText), value); } } }
    public string SolventRadiusText { get => Read(nameof(SolventRadiusText), Settings.SolventRadiusAngstrom); set => Write(nameof(SolventRadiusText), value); }
    public string ReferenceDiffusionText { get => Read(nameof(ReferenceDiffusionText), Settings.ReferenceDiffusion * 1e9); set => Write(nameof(ReferenceDiffusionText), value); }
    public string ReferenceSlopeText { get => Read(nameof(ReferenceSlopeText), Settings.ReferenceSlope); set => Write(nameof(ReferenceSlopeText), value); }
    public string[] CatalogKinds => new[] { "Núcleos", "Patrones", "Viscosidades", "Secuencias" };
    /// <summary>
    /// The catalog list is refreshed on every assignment, not only on change.
    /// </summary>
    public string CatalogKind { get => catalogKind; set { Set(ref catalogKind, value); RefreshCatalog(); } }
    public CatalogRow? SelectedCatalog { get; set; }
    /// <summary>
    /// Maps the display label to the storage kind. "Núcleos" and any unrecognized label fall
    /// through to Nucleus.
    /// </summary>
    PelbeTor.Core.Storage.CatalogKind Kind => catalogKind switch { "Patrones" => PelbeTor.Core.Storage.CatalogKind.Standard, "Viscosidades" => PelbeTor.Core.Storage.CatalogKind.Viscosity, "Secuencias" => PelbeTor.Core.Storage.CatalogKind.Sequence, _ => PelbeTor.Core.Storage.CatalogKind.Nucleus };
    /// <summary>
    /// Get-only command properties, so each must be assigned during construction.
    /// </summary>
    public System.Windows.Input.ICommand ImportBrukerCommand { get; }
    public System.Windows.Input.ICommand ImportCsvCommand { get; }
    public System.Windows.Input.ICommand OpenCommand { get; }
    public System.Windows.Input.ICommand SaveCommand { get; }
    public System.Windows.Input.ICommand ReportCommand { get; }
    public System.Windows.Input.ICommand ExcelCommand { get; }
    public System.Windows.Input.ICommand ExportCsvCommand { get; }
    public System.Windows.Input.ICommand DemoCommand { get; }
    public System.Windows.Input.ICommand CalculateCommand { get; }
    public System.Windows.Input.ICommand FitOnlyCommand { get; }
    public System.Windows.Input.ICommand ImportLegacyCommand { get; }
    public System.Windows.Input.ICommand AddResonanceCommand { get; }
    public System.Windows.Input.ICommand ApplyAcquisitionGroupCommand { get; }
    public System.Windows.Input.ICommand RemoveResonanceCommand { get; }
    public System.Windows.Input.ICommand CaptureReferenceCommand { get; }
    public System.Windows.Input.ICommand AddCatalogCommand { get; }
    public System.Windows.Input.ICommand RemoveCatalogCommand { get; }
    public System.Windows.Input.ICommand SaveCatalogCommand { get; }
    public System.Windows.Input.ICommand ApplyCatalogCommand { get; }
    public System.Windows.Input.ICommand ImportCatalogCommand { get; }
    public System.Windows.Input.ICommand ExportCatalogCommand { get; }
}
