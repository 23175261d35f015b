/*
 * Works out the corrections, internal-standard choices and attenuation-inspection state that the
 * workspace uses for diffusion results. SuggestInternalStandards matches catalog shifts against
 * known resonances and against local maxima in the least-attenuated spectrum.
 * ApplyInternalStandard validates a user choice and writes it into the shared Settings.
 * ApplyDiffusionCorrections reads those Settings later, when a diffusion value is being computed:
 * it refits the standard on the same ramp and passes everything to DiffusionCorrection.Calculate.
 * The inspection properties read and write option objects stored per trace and displayed ramp, and
 * each setter redraws the fit plot.
 */
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.IO;
using PelbeTor.Desktop.Infrastructure;
using Microsoft.Win32;
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Input;
namespace PelbeTor.Desktop;

public sealed partial class WorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Returns a robust noise level, or null when the spectrum has fewer than 256 points,
    /// mismatched ppm and intensity lengths, or fewer than 8 usable windows. It slides 128-point
    /// windows and excludes points near known peaks. For each window it takes the median absolute
    /// deviation scaled by 1.4826, the usual Gaussian-consistent factor. The result is the median
    /// of the quietest quarter of those window values, so windows holding unlisted signals do not
    /// inflate the noise level.
    /// </summary>
    private double? EstimateSpectrumNoise(Spectrum spectrum)
    {
        // Any point within 0.08 ppm of one of these positions is left out of every window.
        var observedPeaks = ObservedPeakPositions;
        var estimates = new List<double>();
        int windowSize = 128, count = spectrum.Intensity.Length;
        if (count < windowSize * 2 || spectrum.Ppm.Length != count) return null;
        // With 8192 points the step is max(128, 128) = 128, giving back-to-back windows. With
        // 32768 points it is 512, which samples about 64 spaced windows. At the 256-point minimum
        // only windows at 0 and 128 fit, so 8 windows first become possible at 1024 points.
        int step = Math.Max(windowSize, count / 64);
        for (int start = 0; start + windowSize <= count; start += step)
        {
            var indices = new List<double>(windowSize);
            for (int i = start; i < start + windowSize; i++)
                if (double.IsFinite(spectrum.Intensity[i]) && !observedPeaks.Any(ppm => Math.Abs(spectrum.Ppm[i] - ppm) < 0.08))
                    indices.Add(spectrum.Intensity[i]);
            // A window must keep at least 96 of its 128 points (128 * 3 / 4) after peak exclusion
            // and non-finite removal; otherwise it is skipped as dominated by signals.
            if (indices.Count < windowSize * 3 / 4) continue;
            var center = Median(indices);
            var mad = 1.4826 * Median(indices.Select(value => Math.Abs(value - center)));
            // A flat window gives a MAD of zero and contributes nothing.
            if (double.IsFinite(mad) && mad > 0) estimates.Add(mad);
        }
        if (estimates.Count < 8) return null;
        // With 20 window estimates, Max(4, 20 / 4) = 5 of the smallest are kept and their median,
        // the third smallest, is returned. The estimate-count floor of 8 guarantees at least 4
        // values here.
        return Median(estimates.OrderBy(value => value).Take(Math.Max(4, estimates.Count / 4)));
    }
    /// <summary>
    /// Sorts the values and averages the two middle ones for an even count. An empty input would
    /// index -1 and throw, which is why both callers above guarantee non-empty input.
    /// </summary>
    private static double Median(IEnumerable<double> values)
    {
        var ordered = values.Order().ToArray();
        return ordered.Length % 2 == 0 ? (ordered[(ordered.Length / 2) - 1] + ordered[ordered.Length / 2]) / 2 : ordered[ordered.Length / 2];
    }

    /// <summary>
    /// Returns null when the internal standard is off. Returns an object holding only the
    /// configured trace id when that trace is not among Resonances. Otherwise it returns the
    /// trace's id, shift, normalization intensity, the per-point index, gradient, intensity and
    /// inclusion flag for the scope, and its reference automation signature.
    /// </summary>
    private object? InternalReferenceSignature(string scope)
    {
        if (!Settings.UseInternalStandard) return null;
        var trace = Resonances.FirstOrDefault(row => row.Model.Id == Settings.InternalStandardTraceId)?.Model;
        if (trace is not null)
            return new
            {
                trace.Id,
                trace.Ppm,
                trace.NormalizationIntensity,
                Points = ScopePoints(trace, scope).Select(point => new { point.Index, point.GradientPercent, point.Intensity, point.Included }).ToArray(),
                Noise = ReferenceAutomationSignature(trace, scope)
            };
        return new { Missing = Settings.InternalStandardTraceId };
    }

    /// <summary>
    /// Starts from Clone(Settings) and replaces temperature and viscosity with the result's
    /// effective values. When either effective value is null, the Settings value is kept.
    /// </summary>
    private AnalysisSettings HydrodynamicSettings(DiffusionResult diffusion)
    {
        var settings = Clone(Settings);
        settings.TemperatureKelvin = diffusion.EffectiveTemperatureKelvin ?? Settings.TemperatureKelvin;
        settings.ViscosityMilliPascalSeconds = diffusion.EffectiveViscosityMilliPascalSeconds ?? Settings.ViscosityMilliPascalSeconds;
        return settings;
    }

    /// <summary>
    /// Returns the measured result untouched when both temperature correction and internal standard
    /// are off. Otherwise every failed precondition throws ArgumentException with a localized
    /// message. The internal-standard path runs in a fixed order: find the trace, check its ramp,
    /// check the catalog definition, check solvent and nucleus, prepare and validate the reference,
    /// select noise, fit, apply quality gates and compute the standard's diffusion.
    /// </summary>
    private DiffusionResult ApplyDiffusionCorrections(DiffusionResult measured, TraceState trace)
    {
        if (!Settings.UseTemperatureCorrection && !Settings.UseInternalStandard)
            return measured;

        // Both kinds of correction need the trace to belong to a single ramp.
        var scope = ScopeForTrace(trace) ?? throw new ArgumentException(L.Get("ChooseRampForCorrections"));
        TraceState? internalStandard = null;
        FitResult? internalResult = null;
        DiffusionResult? internalMeasured = null;
        if (Settings.UseInternalStandard)
        {
            internalStandard = Resonances.FirstOrDefault(row => row.Model.Id == Settings.InternalStandardTraceId)?.Model
                ?? throw new ArgumentException(L.Get("ChooseInternalStandard"));
            // The standard must come from the same acquisition scope as the measured trace, or the
            // ratio between their diffusion values would mix ramps.
            if (ScopeForTrace(internalStandard)?.Key != scope.Key)
                throw new ArgumentException(L.Get("InternalStandardScopeChanged"));
            var definition = InternalStandards.Definitions.FirstOrDefault(d => d.Id == Settings.InternalStandardDefinitionId)
                ?? throw new ArgumentException(L.Get("InternalStandardUnknown"));
            if (!definition.Solvents.Contains(InternalStandardCatalog.NormalizeSolvent(DeclaredPeakSolvent))
                || definition.Nucleus != DeclaredPeakNucleus)
                throw new ArgumentException(L.Get("InternalStandardIncompatible"));
            // The reference is prepared and validated before the noise selection and the fit, so
            // the fit uses the prepared points.
            PrepareInternalReference(internalStandard, saveProject: false);
            ValidatePreparedInternalReference(internalStandard);
            PrepareNoiseSelection(internalStandard, saveProject: false);
            var standardResult = ScientificEngine.Fit(internalStandard.Points, internalStandard.NormalizationIntensity);
            // Counting distinct attenuation coordinates stops repeated gradient levels from
            // passing the point count. For example, six included points at three gradient levels
            // give 3 and are rejected.
            if (standardResult.Count < 4 || standardResult.RSquared < 0.98
                || standardResult.Points.Where(point => point.Included).Select(ScientificEngine.AttenuationCoordinate).Distinct().Count() < 4)
                throw new ArgumentException(L.Format("InternalStandardInsufficientData", standardResult.Count, F(standardResult.RSquared, "F4")));
            internalResult = standardResult;
            // The standard's own diffusion is computed with UseReference turned off on the cloned
            // settings, so only the clone changes.
            var standardSettings = Clone(Settings);
            standardSettings.UseReference = false;
            internalMeasured = ScientificEngine.CalculateDiffusion(standardResult, standardSettings);
        }

        // The temperature mode is None when temperature correction is off, TemperatureAndViscosity
        // when viscosity correction is also on, and TemperatureOnly otherwise. Without a standard,
        // its measured diffusion is sent as 0 and its acquisition id as an empty string.
        var correction = PelbeTor.Core.Analysis.DiffusionCorrection.Calculate(new()
        {
            MeasuredDiffusion = measured.Diffusion,
            TemperatureMode = !Settings.UseTemperatureCorrection ? TemperatureCorrectionMode.None
                : Settings.CorrectTemperatureViscosity ? TemperatureCorrectionMode.TemperatureAndViscosity
                : TemperatureCorrectionMode.TemperatureOnly,
            MeasurementTemperatureKelvin = Settings.TemperatureKelvin,
            TargetTemperatureKelvin = Settings.TargetTemperatureKelvin,
            MeasurementViscosityMilliPascalSeconds = Settings.ViscosityMilliPascalSeconds,
            TargetViscosityMilliPascalSeconds = Settings.TargetViscosityMilliPascalSeconds,
            UseInternalStandard = Settings.UseInternalStandard,
            MeasuredStandardDiffusion = internalMeasured?.Diffusion ?? 0,
            StandardRadiusAngstrom = Settings.InternalStandardRadiusAngstrom,
            StandardExpectedDiffusion = Settings.InternalStandardExpectedDiffusion,
            StandardExpectedTemperatureKelvin = Settings.InternalStandardExpectedTemperatureKelvin,
            StandardIdentityConfirmed = Settings.InternalStandardIdentityConfirmed,
            StandardDefinitionId = Settings.InternalStandardDefinitionId,
            MeasurementAcquisitionId = scope.Key,
            StandardAcquisitionId = internalStandard is null ? "" : ScopeForTrace(internalStandard)?.Key ?? "",
            MeasurementNucleus = DeclaredPeakNucleus,
            StandardNucleus = DeclaredPeakNucleus,
            MeasurementSolvent = DeclaredPeakSolvent,
            StandardSolvent = DeclaredPeakSolvent
        });
        // The definition lookup here cannot miss when a standard is present, because the same id
        // passed the FirstOrDefault check above. The standard's D is shown multiplied by 1e9 with
        // G6 formatting.
        var internalSummary = internalStandard is null
            ? ""
            : FormattableString.Invariant($"{InternalStandards.Definitions.First(d => d.Id == Settings.InternalStandardDefinitionId).Name}; {L.Get("InternalStandardShiftLabel")} {F(internalStandard.Ppm.GetValueOrDefault(), "F3")} ppm{L.Get("InternalStandardDForStandard")} {F((internalMeasured?.Diffusion ?? 0) * 1e9, "G6")} ×10⁻⁹{L.Get("InternalStandardDForStandardSuffix")}; {internalResult?.Count} {L.Get("InternalStandardPointsSuffix")}; {L.Get("InternalStandardSameRampPrefix")} {scope.Label}. {Settings.InternalStandardEvidence}\n{InternalReferenceAutomationSummary}");
        // With an internal standard, the measured result's notes are replaced by a single standard
        // note. Otherwise they are kept. The correction's own notes are appended in both cases.
        var notes = Settings.UseInternalStandard
            ? new[] { L.Get("InternalStandardNote") }
            : measured.Notes;
        // Diffusion carries the corrected value while MeasuredDiffusion keeps the raw value, so
        // both stay available downstream.
        return new DiffusionResult
        {
            Diffusion = correction.CorrectedDiffusion,
            MeasuredDiffusion = measured.Diffusion,
            AttenuationFactor = measured.AttenuationFactor,
            CorrectionFactor = measured.CorrectionFactor,
            Method = Settings.UseInternalStandard ? L.Get("InternalStandardMethod") : measured.Method + L.Get("TemperatureSuffix"),
            TemperatureFactor = correction.TemperatureFactor,
            ViscosityFactor = correction.ViscosityFactor,
            InternalStandardFactor = correction.InternalStandardFactor,
            EffectiveTemperatureKelvin = correction.ResultTemperatureKelvin,
            EffectiveViscosityMilliPascalSeconds = correction.ResultViscosityMilliPascalSeconds,
            InternalStandardSummary = internalSummary,
            Notes = notes.Concat(correction.Notes).ToArray()
        };
    }

    /// <summary>
    /// Builds candidate peaks from resonances with a shift and, for 1H only, from catalog-driven
    /// peak picking in a spectrum. It then asks InternalStandardSuggestion.Find for matches and
    /// removes duplicates.
    /// </summary>
    public IReadOnlyList<InternalStandardCandidate> SuggestInternalStandards()
    {
        // When no single ramp is displayed, an empty key is used and ValidCalculation is queried
        // with it.
        var scopeKey = DisplayedScopeKey() ?? "";
        // The index comes from Select after Where, so it counts only resonances that have a shift,
        // not positions in Resonances itself. The diffusion shown prefers MeasuredDiffusion and
        // falls back to Diffusion.
        var observedPeaks = Resonances
            .Where(row => row.Model.Ppm.HasValue)
            .Select((row, index) => new InternalStandardObservedPeak(
                index,
                row.Model.Ppm!.Value,
                row.Model.PeakAssignment?.MoleculeTitle ?? row.Model.Name,
                ValidCalculation(row.Model, scopeKey)?.Diffusion?.MeasuredDiffusion ?? ValidCalculation(row.Model, scopeKey)?.Diffusion?.Diffusion,
                ValidCalculation(row.Model, scopeKey)?.Fit?.RSquared,
                row.Model.Points.Count(point => point.Included),
                scopeKey))
            .ToList();
        // Among included spectra with a finite gradient, picks the one with the smallest absolute
        // gradient.
        var available = Spectra
            .Where(row => row.Included && double.IsFinite(row.GradientPercent))
            .OrderBy(row => Math.Abs(row.GradientPercent))
            .FirstOrDefault()?.Model;
        if (available is not null && DeclaredPeakNucleus == "1H")
        {
            var spectrumNoise = EstimateSpectrumNoise(available);
            foreach (var definition in InternalStandards.Definitions)
            {
                // Catalog definitions whose solvents do not include the declared solvent are
                // skipped.
                if (!definition.Solvents.Contains(InternalStandardCatalog.NormalizeSolvent(DeclaredPeakSolvent))) continue;
                foreach (var shift in definition.ShiftsPpm)
                {
                    // The range covers only interior indices, so i - 1 and i + 1 are always valid,
                    // and spectra shorter than 3 points yield none. The strict left test and
                    // non-strict right test count a flat top once, at its left edge: for [1, 5, 5,
                    // 2] only index 1 qualifies.
                    var localMaxima = Enumerable.Range(1, Math.Max(0, available.Ppm.Length - 2))
                        .Where(i => Math.Abs(available.Ppm[i] - shift) <= definition.SearchRadiusPpm
                                    && double.IsFinite(available.Intensity[i])
                                    && available.Intensity[i] > available.Intensity[i - 1]
                                    && available.Intensity[i] >= available.Intensity[i + 1])
                        .ToArray();
                    if (localMaxima.Length == 0) continue;
                    var maximumIndex = localMaxima.MaxBy(i => available.Intensity[i]);
                    var ppm = available.Ppm[maximumIndex];
                    // With a noise estimate of 2, a maximum needs intensity of at least 10. When
                    // no noise can be estimated, only the positivity test applies. A maximum
                    // within 0.01 ppm of an existing peak is skipped.
                    if (available.Intensity[maximumIndex] <= 0
                        || (spectrumNoise is { } noise && available.Intensity[maximumIndex] < 5 * noise)
                        || observedPeaks.Any(peak => Math.Abs(peak.Ppm - ppm) < .01)) continue;
                    // Spectrum-detected peaks get index -1 and no diffusion or fit. Because they
                    // join observedPeaks, they also block later catalog shifts within 0.01 ppm.
                    observedPeaks.Add(new InternalStandardObservedPeak(-1, ppm, "Detectado en espectro · revisar", null, null, 0, scopeKey));
                }
            }
        }
        // Candidates with the same definition id and a shift equal when rounded to 3 decimals
        // collapse to the first one.
        return InternalStandardSuggestion.Find(InternalStandards, DeclaredPeakNucleus, DeclaredPeakSolvent, observedPeaks)
            .DistinctBy(candidate => (candidate.Definition.Id, Math.Round(candidate.Peak.Ppm, 3)))
            .ToArray();
    }

    /// <summary>
    /// A choice that does not activate correction is only stored as pending. An activating choice
    /// passes every check below before any setting is written, so a rejected choice leaves the
    /// standard Settings unchanged.
    /// </summary>
    public void ApplyInternalStandard(InternalStandardChoice choice)
    {
        if (!choice.ActivateCorrection)
        {
            SavePendingInternalStandard(choice);
            return;
        }
        // An empty acquisition id skips the ramp check.
        if (choice.AcquisitionId.Length > 0 && choice.AcquisitionId != DisplayedScopeKey())
            throw new ArgumentException("La rampa cambió. Vuelve a elegir la referencia de esta adquisición.");
        if (!choice.IdentityConfirmed) throw new ArgumentException("Confirma la identidad del patrón y sus condiciones antes de aplicarlo.");
        if (string.IsNullOrWhiteSpace(choice.ConfirmedIdentityText)) throw new ArgumentException("Indica la identidad química o CAS confirmado del patrón.");
        var definition = InternalStandards.Definitions.FirstOrDefault(d => d.Id == choice.DefinitionId)
            ?? throw new ArgumentException("Patrón desconocido.");
        // The 1e-12 slack keeps a shift lying exactly on the window edge from failing through
        // floating-point rounding.
        if (choice.Ppm is not { } chosenPpm || !double.IsFinite(chosenPpm)
            || !definition.ShiftsPpm.Any(shift => Math.Abs(shift - chosenPpm) <= definition.SearchRadiusPpm + 1e-12))
            throw new ArgumentException("El pico elegido queda fuera de la ventana de este patrón. Revisa su identidad y posición.");
        if (definition.Nucleus != DeclaredPeakNucleus || !definition.Solvents.Contains(InternalStandardCatalog.NormalizeSolvent(DeclaredPeakSolvent)))
            throw new ArgumentException("El patrón pertenece a otro núcleo o disolvente.");
        // Exactly one of radius or expected diffusion must be given. Both or neither throws.
        if ((choice.RadiusAngstrom.HasValue ? 1 : 0) + (choice.ExpectedDiffusion.HasValue ? 1 : 0) != 1)
            throw new ArgumentException("Indica Rh operativo o D esperado a la temperatura actual.");
        if ((choice.RadiusAngstrom is { } radius && (!double.IsFinite(radius) || radius <= 0))
            || (choice.ExpectedDiffusion is { } expected
                && (!double.IsFinite(expected) || expected <= 0)))
            throw new ArgumentException("El valor del patrón debe ser positivo y finito.");
        // A radius counts as manual when the catalog has none or it differs from the catalog value
        // by more than 1e-9.
        var manualRadius = choice.RadiusAngstrom is { } chosenRadius
            && (definition.RadiusAngstrom is not { } catalogRadius || Math.Abs(chosenRadius - catalogRadius) > 1e-9);
        // An expected D counts as manual when the catalog lacks a reference D or temperature. It
        // also counts as manual when the catalog temperature is more than 0.01 K from the current
        // temperature text, or when the value differs from the catalog D by more than a relative
        // 1e-9.
        var manualExpectedDiffusion = choice.ExpectedDiffusion.HasValue
            && (definition.ReferenceDiffusion is not { } referenceDiffusion
                || definition.ReferenceTemperatureKelvin is not { } referenceTemperature
                || Math.Abs(referenceTemperature - Number(TemperatureText, "temperatura")) > .01
                || Math.Abs(choice.ExpectedDiffusion!.Value - referenceDiffusion) > Math.Abs(referenceDiffusion) * 1e-9);
        if ((manualRadius || manualExpectedDiffusion) && string.IsNullOrWhiteSpace(choice.CalibrationSource))
            throw new ArgumentException("El valor manual necesita una fuente o identificación de la calibración a la temperatura de trabajo.");
        ValidateAcquisitionSelection();
        var previous = SelectedResonance;
        var selected = Resonances.FirstOrDefault(r => r.Model.Id == choice.TraceId) ?? FindInternalStandardTrace(choice);
        // An existing trace must sit within 0.01 ppm of the chosen peak.
        if (selected is not null && (selected.Model.Ppm is not { } selectedPpm || Math.Abs(selectedPpm - chosenPpm) > .01))
            throw new ArgumentException("La resonancia elegida no corresponde al pico del patrón.");
        if (selected is null)
        {
            // When no trace matches, one is created. The code then reads SelectedResonance as the
            // new trace and renames it after the definition.
            CreateInternalStandardTrace(choice);
            selected = SelectedResonance!;
            selected.Model.Name = "Patrón interno · " + definition.Name;
            selected.RefreshLabel();
        }
        Settings.InternalStandardTraceId = selected.Model.Id;
        Settings.InternalStandardDefinitionId = definition.Id;
        Settings.InternalStandardRadiusAngstrom = choice.RadiusAngstrom;
        Settings.InternalStandardExpectedDiffusion = choice.ExpectedDiffusion;
        Settings.InternalStandardIdentityConfirmed = true;
        Settings.InternalStandardIdentityText = choice.ConfirmedIdentityText.Trim();
        // A temperature is stored only alongside an expected D, because a radius needs no
        // temperature.
        Settings.InternalStandardExpectedTemperatureKelvin = choice.ExpectedDiffusion.HasValue
            ? Number(TemperatureText, "temperatura")
            : null;
        // Records the confirmed identity, calibration source, catalog evidence and conditions,
        // catalog version and hash. For each source id it records the known title, URL, local path
        // and hash, or the bare id when the id is unknown.
        Settings.InternalStandardEvidence =
            $"Identidad confirmada por usuario: {Settings.InternalStandardIdentityText}; calibración manual: {choice.CalibrationSource}; {definition.Evidence}; {definition.Conditions}; catálogo {InternalStandards.Version} SHA-256 {InternalStandards.CatalogSha256}; fuentes: "
            + string.Join(" | ", definition.SourceIds.Select(id => InternalStandards.Sources.TryGetValue(id, out var source)
                ? $"{source.Title}; {source.Url}; {source.LocalPath}; {source.Sha256}" : id));
        PrepareInternalReference(selected.Model, saveProject: false);
        // Restores the selection that creating or preparing the standard's trace may have changed.
        if (previous is not null) SelectedResonance = previous;
        UseInternalStandard = true;
        Status = "Patrón interno elegido. Revisa temperatura y viscosidad; pulsa Calcular para obtener el resultado corregido. " + InternalReferenceAutomationSummary;
    }
    public AttenuationInspectionSnapshot? CurrentAttenuationInspection { get; private set; }
    public ICommand ReviewAttenuationCommand { get; private set; } = null!;
    public ICommand ReviewAllAttenuationsCommand { get; private set; } = null!;
    public ICommand OpenAttenuationInspectionCommand { get; private set; } = null!;
    public ICommand ExportAttenuationInspectionCommand { get; private set; } = null!;
    public string? AttenuationSelectedTraceId => SelectedResonance?.Model.Id;
    public string AttenuationInspectionResonance => SelectedResonance?.Display ?? "";
    public string AttenuationInspectionRamp => DisplayedAcquisition?.Label ?? ReviewText("Atenuación CSV", "CSV attenuation");
    /// <summary>
    /// Reports how many resonance diagnostics are current, plus running reviews and whether a
    /// whole-ramp review is in progress.
    /// </summary>
    public string AttenuationInspectionProgress =>
        DisplayedScopeKey() is null ? ReviewText("Elige una rampa para comparar sus resonancias.", "Choose one ramp to compare its resonances.") :
        ReviewText($"{currentAttenuationReviews} de {AttenuationResonanceRows.Count} diagnósticos vigentes", $"{currentAttenuationReviews} of {AttenuationResonanceRows.Count} current diagnostics")
        + (activeAttenuationReviews > 0 ? ReviewText($" · {activeAttenuationReviews} en curso", $" · {activeAttenuationReviews} running") : "")
        + (attenuationBatchRunning ? ReviewText(" · revisión de la rampa en curso", " · ramp review in progress") : "");

    /// <summary>
    /// The key is trace id and displayed scope joined by "|". It is null without a trace or without
    /// a single displayed ramp.
    /// </summary>
    private string? AttenuationInspectionKey(TraceState? trace = null)
    {
        var candidate = trace ?? SelectedResonance?.Model;
        var scope = DisplayedScopeKey();
        return candidate is null || scope is null ? null : candidate.Id + "|" + scope;
    }

    /// <summary>
    /// Options are created on first use for each trace and ramp key, so each pair keeps its own
    /// settings. Without a key, the shared emptyAttenuationInspectionOptions instance is returned.
    /// </summary>
    private AttenuationInspectionOptions InspectionOptions(TraceState? trace = null)
    {
        var key = AttenuationInspectionKey(trace);
        if (key is null) return emptyAttenuationInspectionOptions;
        if (!attenuationInspectionOptions.TryGetValue(key, out var options))
            attenuationInspectionOptions[key] = options = new AttenuationInspectionOptions();
        return options;
    }

    /// <summary>
    /// Each setter stores the value, raises change notification, and refreshes the summary text
    /// where it depends on the option. It then redraws the fit plot.
    /// </summary>
    public bool AutomaticAttenuationInspection
    {
        get => InspectionOptions().Automatic;
        set
        {
            InspectionOptions().Automatic = value;
            Notify(nameof(AutomaticAttenuationInspection));
            RefreshAttenuationInspectionPresentation();
            UpdateFitPlot();
        }
    }

    public bool ShowAttenuationInspectionCurves
    {
        get => InspectionOptions().ShowCurves;
        // Showing curves changes only the plot, so the summary is not refreshed.
        set
        {
            InspectionOptions().ShowCurves = value;
            Notify(nameof(ShowAttenuationInspectionCurves));
            UpdateFitPlot();
        }
    }

    public int MaximumAttenuationComponents
    {
        get => InspectionOptions().MaximumComponents;
        set
        {
            // Values outside 1 to 3 are ignored without any notification.
            if (value is < 1 or > 3) return;
            InspectionOptions().MaximumComponents = value;
            Notify(nameof(MaximumAttenuationComponents));
            RefreshAttenuationInspectionPresentation();
            UpdateFitPlot();
        }
    }

    public string AttenuationNoiseStandardDeviationText
    {
        get => InspectionOptions().NoiseText;
        set
        {
            InspectionOptions().NoiseText = value;
            Notify(nameof(AttenuationNoiseStandardDeviationText));
            RefreshAttenuationInspectionPresentation();
            UpdateFitPlot();
        }
    }

    public string AttenuationInspectionSummary
    {
        // Priority order: a recorded issue, then the current snapshot's status, then missing
        // resonance, then missing single ramp, then pending or running state.
        get
        {
            if (attenuationInspectionIssue.Length > 0) return attenuationInspectionIssue;
            if (CurrentAttenuationInspection is { } snapshot) return InspectionStatus(snapshot.Result);
            if (SelectedResonance is null) return ReviewText("Selecciona una resonancia para revisar su atenuación.", "Select a resonance to inspect its attenuation.");
            if (DisplayedScopeKey() is null) return ReviewText("Elige una única rampa para revisar curvatura y componentes.", "Choose one ramp to inspect curvature and components.");
            return IsCurrentAttenuationInspectionPending ? ReviewText("Revisando curvatura y componentes…", "Inspecting curvature and components…") : ReviewText("Revisión pendiente · usa Revisar selección.", "Inspection pending · use Inspect selection.");
        }
    }
}
