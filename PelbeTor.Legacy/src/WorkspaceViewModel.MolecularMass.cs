/*
 * Backs the molecular-mass panel: it exposes the selected resonance's mass settings as option
 * strings and editable text, turns a ramp's diffusion calculation into a mass estimate through
 * MolecularMassEngine, and decides which stored estimates are still current. Edits go through the
 * option setters or MassWrite into MassEdited, which drops the selected result, marks the
 * workspace dirty and refreshes. EstimateMolecularMass and TryEstimateStoredMass parse the raw
 * text into settings, evaluate them, and stamp the calculation with a SHA-256 settings signature.
 * RefreshMolecularMass then shows a stored result only while that signature and the diffusion
 * value still match, and re-notifies every bound property.
 */
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.Storage;
using PelbeTor.Desktop.Infrastructure;
using System.Text.Json;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;

namespace PelbeTor.Desktop;

public sealed partial class WorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Rejects a missing ppm and a tracking window that is zero, negative, NaN or infinite. A null
    /// window is accepted and passed through unchanged to ExtractTrace and to the stored resonance.
    /// </summary>
    private void CreateInternalStandardTrace(InternalStandardChoice choice)
    {
        if (choice.Ppm is not { } ppm)
            throw new ArgumentException("Selecciona un pico con posición ppm.");
        if (choice.TrackingMaximumDistancePpm is { } tracking
            && (!double.IsFinite(tracking) || tracking <= 0))
            throw new ArgumentException("La ventana local del pico debe ser positiva y finita.");
        var points = ScientificEngine.ExtractTrace(
            Spectra.Select(s => s.Model).ToList(),
            new Resonance { Ppm = ppm },
            26,
            choice.TrackingMaximumDistancePpm);
        CommitResonance(ppm, points);
        // The null-forgiving access assumes a resonance is selected once CommitResonance returns;
        // the window is written onto that selected resonance.
        SelectedResonance!.Model.TrackingMaximumDistancePpm = choice.TrackingMaximumDistancePpm;
    }
    public ICommand EstimateMolecularMassCommand { get; private set; } = null!;
    public ICommand OpenMolecularMassCommand { get; private set; } = null!;
    /// <summary>
    /// Each array's order must match its enum's ordinals, because the getters index by the cast
    /// enum value and the setters cast the found index back. Each read builds a new array.
    /// </summary>
    public string[] MassMethods => ["Sin estimación", "Alta dilución", "A concentración"];
    public string[] MassCurves => ["Seleccionar curva…", "Poliestireno (PS)", "Polipropilenglicol (PPG)"];
    public string[] MassConcentrationLaws => ["k(M) original · PS", "k constante documentado"];
    /// <summary>
    /// With nothing selected this returns a fresh default object, so the getters show defaults. The
    /// setters return early in that case because their writes would land on a throwaway instance.
    /// </summary>
    private MolecularMassSettings MassSettings =>
        SelectedResonance?.Model.MolecularMassSettings ?? new MolecularMassSettings();
    public string MassMethod { get => MassMethods[(int)MassSettings.Method]; set
    {
        if (SelectedResonance is null) return;
        var index = Array.IndexOf(MassMethods, value);
        // A value not found in the list is ignored, so the stored method stays unchanged.
        if (index < 0) return;
        MassSettings.Method = (MolecularMassMethod)index;
        MassEdited();
    } }
    public string MassCurve { get => MassCurves[(int)MassSettings.Curve]; set
    {
        if (SelectedResonance is null) return;
        var index = Array.IndexOf(MassCurves, value);
        if (index < 0) return;
        MassSettings.Curve = (MolecularMassCurve)index;
        MassEdited();
    } }
    public bool MassUsesCurve => MassSettings.Method == MolecularMassMethod.HighDilution;
    public bool MassUsesConcentration => MassSettings.Method == MolecularMassMethod.Concentration;
    /// <summary>
    /// True only for the concentration method with the FixedK law. A trace that keeps FixedK but
    /// uses high dilution still gives false.
    /// </summary>
    public bool MassUsesConstant => MassUsesConcentration && MassSettings.ConcentrationLaw == MolecularMassConcentrationLaw.FixedK;
    public string MassConcentrationLaw { get => MassConcentrationLaws[(int)MassSettings.ConcentrationLaw]; set
    {
        if (SelectedResonance is null) return;
        var index = Array.IndexOf(MassConcentrationLaws, value);
        if (index < 0) return;
        MassSettings.ConcentrationLaw = (MolecularMassConcentrationLaw)index;
        MassEdited();
    } }
    /// <summary>
    /// Raw text the user typed takes priority over the numeric setting, so partial or unparsable
    /// input survives a refresh. Otherwise a finite number is shown in G12 form and anything else
    /// shows as empty. For example, no entry with SoluteMassMg 12.5 gives "12.5", while null or NaN
    /// gives "".
    /// </summary>
    private string MassRead(string key, double? value) =>
        SelectedResonance?.Model.MolecularMassInputText.TryGetValue(key, out var raw) is true
            ? raw
            : value is { } v && double.IsFinite(v)
                ? F(v, "G12") : "";
    /// <summary>
    /// Only text is stored here. Parsing happens in ParseMassSettings, which reads the same nameof
    /// keys, so the keys must stay in step.
    /// </summary>
    private void MassWrite(string key, string value)
    {
        if (SelectedResonance is null) return;
        SelectedResonance.Model.MolecularMassInputText[key] = value;
        MassEdited();
    }
    public string MassSoluteText { get => MassRead(nameof(MassSoluteText), MassSettings.SoluteMassMg); set => MassWrite(nameof(MassSoluteText), value); }
    public string MassSolventText { get => MassRead(nameof(MassSolventText), MassSettings.SolventMassMg); set => MassWrite(nameof(MassSolventText), value); }
    public string MassExponentText { get => MassRead(nameof(MassExponentText), MassSettings.ConcentrationExponent); set => MassWrite(nameof(MassExponentText), value); }
    public string MassConstantText { get => MassRead(nameof(MassConstantText), MassSettings.ConstantK); set => MassWrite(nameof(MassConstantText), value); }
    public string MassSolventName { get => MassSettings.DeclaredSolvent; set
    {
        if (SelectedResonance is null) return;
        MassSettings.DeclaredSolvent = value;
        MassEdited();
    } }
    public string MassParameterSource { get => MassSettings.ParameterSource; set
    {
        if (SelectedResonance is null) return;
        MassSettings.ParameterSource = value;
        MassEdited();
    } }
    public MolecularMassResult? MolecularMass => SelectedResonance?.Model.MolecularMass;
    /// <summary>
    /// Shows "—" unless a result exists and reports an available estimate.
    /// </summary>
    public string MolecularMassText => MolecularMass?.IsEstimateAvailable == true
        ? F(MolecularMass.MassDa!.Value, "G6") : "—";
    public string MassModelLabel => !MassUsesConcentration
        ? MassUsesCurve ? "Alta dilución · " + MassCurve : "Selecciona un método"
        : "A concentración · modelo original";
    /// <summary>
    /// D is multiplied by 1e9 so it reads in 10⁻⁹ m²/s, matching MassConditions and the D₉ of the
    /// equations. Temperature and viscosity fall back to the workspace settings when the diffusion
    /// result has no effective values.
    /// </summary>
    public string MassDiffusionValue => Diffusion is null ? "—" : F(Diffusion.Diffusion * 1e9, "G5");
    public string MassTemperatureValue => Diffusion is null ? "—"
        : F(Diffusion.EffectiveTemperatureKelvin ?? Settings.TemperatureKelvin, "F2");
    public string MassViscosityValue => Diffusion is null ? "—"
        : F(Diffusion.EffectiveViscosityMilliPascalSeconds ?? Settings.ViscosityMilliPascalSeconds, "G5");
    public MassSignalSummary[] MassSignalSummaries
    {
        get
        {
            // The largest available mass defaults to 1 when no signal has one, and each bar is a
            // percentage of it. For example, masses 2000 and 500 give 100 and 25, and rows without
            // an estimate get 0.
            var largest = Resonances.Select(row => row.Model.MolecularMass)
                .Where(mass => mass?.IsEstimateAvailable == true)
                .Select(mass => mass!.MassDa!.Value).DefaultIfEmpty(1).Max();
            return [.. Resonances.Select(row => new MassSignalSummary(
                row.Display,
                row.Model.MolecularMass?.IsEstimateAvailable == true
                    ? F(row.Model.MolecularMass.MassDa!.Value, "G6") + " g/mol" : "Sin estimar",
                row.Model.MolecularMass?.IsEstimateAvailable == true
                    ? row.Model.MolecularMass.Method == MolecularMassMethod.HighDilution
                        ? "Alta dilución" : "A concentración"
                    : "Revisa el método de esta señal",
                row == SelectedResonance,
                row.Model.MolecularMass?.IsEstimateAvailable == true
                    ? 100 * row.Model.MolecularMass.MassDa!.Value / largest : 0))];
        }
    }
    public string MassConditions => Diffusion is null
        ? "Calcula D en una rampa para disponer de sus condiciones efectivas."
        : $"D = {F(Diffusion.Diffusion * 1e9, "G6")} ×10⁻⁹ m²/s · T = {F(Diffusion.EffectiveTemperatureKelvin ?? Settings.TemperatureKelvin, "G6")} K · η = {F(Diffusion.EffectiveViscosityMilliPascalSeconds ?? Settings.ViscosityMilliPascalSeconds, "G6")} mPa·s";
    /// <summary>
    /// Both texts must parse, the solute must be ≥ 0 and the solvent &gt; 0 so the ratio is
    /// defined. For example, 5 mg and 200 mg give C = 0.025 mg/mg and 2.5 %.
    /// </summary>
    public string MassConcentrationText =>
        TryNumber(MassSoluteText, out var soluteMg) && TryNumber(MassSolventText, out var solventMg)
        && soluteMg >= 0 && solventMg > 0
        ? $"C = {F(soluteMg / solventMg, "G6")} mg/mg · {F(100 * soluteMg / solventMg, "G5")} % masa soluto / masa disolvente"
        : "C = masa de soluto / masa de disolvente · ambas en mg";
    public string MassDiagnostic => massDiagnostic;
    /// <summary>
    /// Any status not listed falls to the generic label.
    /// </summary>
    private static string MassStatusLabel(MolecularMassStatus status) => status switch
    {
        MolecularMassStatus.Disabled => "estimación desactivada",
        MolecularMassStatus.Available => "estimación disponible",
        MolecularMassStatus.OutsideCalibrationDomain => "fuera del soporte numérico",
        MolecularMassStatus.ConcentrationModelGap => "hueco del modelo a concentración",
        _ => "estado no disponible",
    };
    /// <summary>
    /// The stored result's own equation wins; otherwise a template for high dilution or
    /// concentration is shown, chosen by the current method.
    /// </summary>
    public string MassEquation => MolecularMass?.Equation ?? (!MassUsesConcentration
        ? "log₁₀(D₉·η) = a·log₁₀(M) + b; D₉ en 10⁻⁹ m²/s, η en Pa·s, M en Da"
        : "ln(D₉·η∞) = −1,2606·log₁₀(M) − 4,3142; D₉·ηC = D₉·η∞·exp[k(M)·C^ν]");
    public string MassSteps => MolecularMass is null
        ? "La conversión utiliza D corregido y la viscosidad efectiva. Los factores de patrón y temperatura se aplican una sola vez en Difusión."
        : string.Join('\n', MolecularMass!.CalculationSteps);
    public string MassWarnings => MolecularMass is null
        ? "Una única D proporciona una masa aparente condicionada por la calibración; no proporciona Mn, Mw ni dispersidad. Las curvas de polímeros requieren revisar familia, disolvente y condiciones."
        : string.Join('\n', MolecularMass!.Warnings);
    public string MassUncertainty
    {
        get
        {
            // Each missing bound is shown as "—" on its own, so a one-sided interval still prints.
            var uncertainty = MolecularMass?.PartialUncertainty;
            return uncertainty is null
                ? "Incertidumbre completa no disponible. La propagación del ajuste, cuando existe, mantiene fijos calibración, correcciones y preparación."
                : $"1 SE parcial del ajuste: {(uncertainty.LowerMassDa is { } lower ? F(lower, "G5") : "—")} – {(uncertainty.UpperMassDa is { } upper ? F(upper, "G5") : "—")} Da. {uncertainty.Basis}";
        }
    }
    /// <summary>
    /// Each source becomes one block, with a blank line between blocks.
    /// </summary>
    public string MassSources => MolecularMass is null
        ? "Las fuentes y los coeficientes se conservarán con cada estimación calculada."
        : string.Join("\n\n", MolecularMass!.Sources.Select(s =>
            $"{s.Title}\n{s.Conditions}\n{s.Locator}\n{s.Url}\nSHA-256: {s.Sha256}"));
    private void InitializeMolecularMass()
    {
        // CanExecute needs not busy, a selection, a current Diffusion and a method other than
        // Disabled. RefreshMolecularMass re-triggers this check through
        // InvalidateRequerySuggested, and the action runs through Guard.
        EstimateMolecularMassCommand = new RelayCommand(() => Guard(EstimateMolecularMass),
            () => !Busy && SelectedResonance is not null && Diffusion is not null
                && MassSettings.Method != MolecularMassMethod.Disabled);
        OpenMolecularMassCommand = new RelayCommand(() => Section = 5);
    }
    /// <summary>
    /// The selected trace loses its result at once. The calculation still holds its old result, but
    /// refresh rejects it because the recomputed signature no longer matches.
    /// </summary>
    private void MassEdited()
    {
        if (SelectedResonance is not null) SelectedResonance.Model.MolecularMass = null;
        massDiagnostic = "Parámetros de masa editados. Pulsa Estimar masa molecular para actualizar.";
        MarkDirty();
        RefreshMolecularMass();
        RefreshAnnotations();
    }
    /// <summary>
    /// Hashes the editable settings and the raw input text, but not temperature or viscosity, which
    /// come from the calculation. The inputs are sorted ordinally so dictionary enumeration order
    /// cannot change the hash, and the shared serializer options keep the bytes consistent between
    /// stamping and checking.
    /// </summary>
    private static string MassSignature(TraceState trace) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
    {
        trace.MolecularMassSettings.Method, trace.MolecularMassSettings.Curve,
        trace.MolecularMassSettings.SoluteMassMg, trace.MolecularMassSettings.SolventMassMg,
        trace.MolecularMassSettings.ConcentrationExponent, trace.MolecularMassSettings.ConcentrationLaw,
        trace.MolecularMassSettings.ConstantK, trace.MolecularMassSettings.ParameterSource,
        trace.MolecularMassSettings.DeclaredSolvent,
        Inputs = trace.MolecularMassInputText.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray()
    }, JsonFileStore.SerializerOptions)));
    private MolecularMassSettings ParseMassSettings(TraceState trace, ResonanceCalculation calculation)
    {
        // Mirrors MassRead, but reads the given trace instead of the selected one.
        string ReadValue(string key, double? value) => trace.MolecularMassInputText.TryGetValue(key, out var raw)
            ? raw : value is { } number && double.IsFinite(number)
                ? F(number, "G12") : "";
        // The caller assigns the parsed copy back to the trace only after evaluation succeeds, so
        // a parse failure partway through leaves the trace's settings as they were.
        var settings = Clone(trace.MolecularMassSettings);
        // Temperature and viscosity come from the diffusion result's effective values, or else
        // from the calculation's settings.
        settings.TemperatureKelvin = calculation.Diffusion?.EffectiveTemperatureKelvin
            ?? calculation.Settings.TemperatureKelvin;
        settings.ViscosityMilliPascalSeconds = calculation.Diffusion?.EffectiveViscosityMilliPascalSeconds
            ?? calculation.Settings.ViscosityMilliPascalSeconds;
        // Numeric text is parsed only for the concentration method; high dilution uses just the
        // curve. The constant k is parsed only under FixedK, so bad k text is ignored under the
        // other law.
        if (settings.Method == MolecularMassMethod.Concentration)
        {
            settings.SoluteMassMg = Number(ReadValue(nameof(MassSoluteText), settings.SoluteMassMg), "masa del soluto (mg)");
            settings.SolventMassMg = Number(ReadValue(nameof(MassSolventText), settings.SolventMassMg), "masa del disolvente (mg)");
            settings.ConcentrationExponent = Number(ReadValue(nameof(MassExponentText), settings.ConcentrationExponent), "exponente de concentración ν");
            if (settings.ConcentrationLaw == MolecularMassConcentrationLaw.FixedK)
                settings.ConstantK = Number(ReadValue(nameof(MassConstantText), settings.ConstantK), "k constante documentado");
        }
        return settings;
    }
    /// <summary>
    /// Non-throwing variant of EstimateMolecularMass for stored traces. It skips disabled traces
    /// and calculations without D, and an ArgumentException clears the result and becomes the
    /// diagnostic. It neither marks the workspace dirty nor refreshes, and its diagnostic appends
    /// the result's warnings.
    /// </summary>
    private void TryEstimateStoredMass(TraceState trace, ResonanceCalculation calculation)
    {
        if (trace.MolecularMassSettings.Method == MolecularMassMethod.Disabled || calculation.Diffusion is null) return;
        try
        {
            var settings = ParseMassSettings(trace, calculation);
            var result = MolecularMassEngine.Evaluate(calculation.Diffusion, settings, calculation.Fit);
            // The trace gets the parsed settings before MassSignature runs, so the hash covers the
            // same values that RefreshMolecularMass later recomputes from the trace.
            trace.MolecularMassSettings = settings;
            calculation.MolecularMassSettings = Clone(settings);
            calculation.MolecularMass = result;
            calculation.MolecularMassSettingsSignature = MassSignature(trace);
            massDiagnostic = result.IsEstimateAvailable
                ? "Estimación calculada. Comprueba la curva y las condiciones documentadas."
                : "Sin estimación numérica: " + MassStatusLabel(result.Status) + ". " + string.Join(" ", result.Warnings);
        }
        catch (ArgumentException ex)
        {
            calculation.MolecularMass = null;
            massDiagnostic = ex.Message;
        }
    }
    public void EstimateMolecularMass()
    {
        // Each unmet precondition throws an ArgumentException carrying a user-facing message.
        if (SelectedResonance?.Model is not { } trace)
            throw new ArgumentException("Selecciona una resonancia.");
        if (ScopeForTrace(trace) is not { } scope)
            throw new ArgumentException("Selecciona una única rampa.");
        if (ValidCalculation(trace, scope.Key) is not { } calculation)
            throw new ArgumentException("Calcula D con los parámetros y puntos actuales.");
        if (calculation.Diffusion is null)
            throw new ArgumentException("La rampa no tiene un D vigente.");
        var settings = ParseMassSettings(trace, calculation);
        var result = MolecularMassEngine.Evaluate(calculation.Diffusion, settings, calculation.Fit);
        trace.MolecularMassSettings = settings;
        calculation.MolecularMassSettings = Clone(settings);
        calculation.MolecularMass = result;
        calculation.MolecularMassSettingsSignature = MassSignature(trace);
        massDiagnostic = result.IsEstimateAvailable
            ? "Estimación calculada. Comprueba la curva y las condiciones documentadas."
            : $"Sin estimación numérica: {MassStatusLabel(result.Status)}.";
        // After stamping, the refresh accepts this result as current, because its signature and D
        // match the calculation.
        MarkDirty();
        RefreshMolecularMass();
        RefreshAnnotations();
        Status = massDiagnostic;
    }
    private void RefreshMolecularMass()
    {
        foreach (var row in Resonances)
        {
            var trace = row.Model;
            // Fills in null members on loaded traces so MassSignature and MassRead do not
            // dereference null.
            trace.MolecularMassSettings ??= new MolecularMassSettings();
            trace.MolecularMassInputText ??= [];
            var scope = ScopeForTrace(trace);
            var calculation = scope is { } key ? ValidCalculation(trace, key.Key) : null;
            var stored = calculation?.MolecularMass;
            // A stored result counts only if its D equals the calculation's D exactly and the
            // settings signature is unchanged. Otherwise the trace's mass is cleared and its
            // source keys are set to empty, so even a last-digit change in a recomputed D hides
            // the estimate.
            var current = stored is not null && calculation!.Diffusion is not null
                && stored.EffectiveDiffusion == calculation.Diffusion.Diffusion
                && calculation.MolecularMassSettingsSignature == MassSignature(trace);
            trace.MolecularMass = current ? calculation!.MolecularMass : null;
            trace.MolecularMassSourceScopeKey = current ? calculation!.ScopeKey : "";
            trace.MolecularMassSourceInputSignature = current ? calculation!.InputSignature : "";
            trace.MolecularMassSettingsSignature = current ? calculation!.MolecularMassSettingsSignature : "";
        }
        // Without a current Diffusion the selected trace shows no mass, whatever its scope lookup
        // found.
        if (Diffusion is null && SelectedResonance is not null) SelectedResonance.Model.MolecularMass = null;
        BuildMassPlots();
        // Every bound mass property is re-notified, since one edit or estimate can change any of
        // them.
        foreach (var property in new[] {
            nameof(MassMethod), nameof(MassCurve), nameof(MassUsesCurve), nameof(MassUsesConcentration),
            nameof(MassConcentrationLaw), nameof(MassUsesConstant), nameof(MassSoluteText),
            nameof(MassSolventText), nameof(MassExponentText), nameof(MassConstantText),
            nameof(MassSolventName), nameof(MassParameterSource), nameof(MolecularMass),
            nameof(MolecularMassText), nameof(MassConditions), nameof(MassModelLabel), nameof(MassDiffusionValue),
            nameof(MassTemperatureValue), nameof(MassViscosityValue), nameof(MassSignalSummaries),
            nameof(MassConcentrationText), nameof(MassDiagnostic), nameof(MassEquation), nameof(MassSteps),
            nameof(MassWarnings), nameof(MassUncertainty), nameof(MassSources), nameof(MassCalibrationSeries),
            nameof(MassSensitivitySeries), nameof(MassComparisonText) })
            Notify(property);
        // Makes WPF re-query CanExecute, so the estimate command's availability tracks the new
        // state.
        CommandManager.InvalidateRequerySuggested();
    }
}
