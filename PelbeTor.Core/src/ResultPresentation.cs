/*
 * Maps stable result keys to display labels and turns raw string values into display text, without
 * changing the keys. Label looks a key up in the bilingual InversionLabels table first, then in
 * the Spanish-only Labels table, and otherwise builds a label by splitting the key itself. Format
 * tests the key against a fixed series of checks, and the first match decides the result. Some
 * keys go to ResinScope, ScientificResultPolicy or ResinSummary, flag keys become Sí/No, and text
 * keys pass through unchanged. Every other value is parsed with invariant-culture rules and
 * printed with a number of decimals chosen from the key. Both methods read the shared UiText
 * language and culture at call time.
 */
using System.Globalization;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PelbeTor.Core;

/// <summary>
/// Capa de presentación pura: traduce claves estables y formatea solo los valores que
/// el usuario ve. Las claves originales no se modifican.
/// </summary>
public static class ResultPresentation
{
    /// <summary>
    /// Spanish-only labels, compared with OrdinalIgnoreCase, so "peakcount" finds the "PeakCount"
    /// entry. Different keys may share one text, as InternalStandardFactor and
    /// InternalStandardCorrectionFactor do, which gives them the same header. The initializer uses
    /// indexer syntax, so a repeated key replaces the earlier text instead of throwing at type
    /// initialization. An entry whose key is also in InversionLabels, such as
    /// GlobalMonoexponentialMWDa, is never reached, because Label checks InversionLabels first.
    /// </summary>
    private static readonly Dictionary<string, string> Labels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["TimingModel"] = "Modelo temporal",
        ["SequenceFamily"] = "Familia de secuencia",
        ["WaveformModel"] = "Modelo de forma de gradiente",
        ["BigDeltaMultiplier"] = "Δ / d20",
        ["PulseMultiplier"] = "δ / p30",
        ["SecondRecoveryMs"] = "τ₂ (ms)",
        ["OneShotAlpha"] = "α (one-shot)",
        ["OneShotM"] = "m (one-shot)",
        ["EncodingInputMode"] = "Entrada de codificación",
        ["EncodingInputUnit"] = "Unidad de entrada",
        ["EncodingSource"] = "Fuente de codificación",
        ["EncodingConfirmedUtc"] = "Revisión de codificación (UTC)",
        ["EncodingNormalizationB_s_m2"] = "b de normalización (s/m²)",
        ["KernelAbscissa"] = "Abscisa normalizada del kernel",
        ["EncodingInputValue"] = "Valor original de codificación",
        ["Gradient_T_m"] = "Gradiente (T/m)",
        ["B_s_m2"] = "b (s/m²)",
        ["B_s_mm2"] = "b (s/mm²)",
        ["MolecularCalibration"] = "Curva de masa aparente",
        ["ConcentrationCorrectionEnabled"] = "Corrección de concentración",
        ["ConcentrationLaw"] = "Ley de concentración",
        ["ConcentrationNu"] = "Exponente ν",
        ["ConcentrationK"] = "Coeficiente k",
        ["MolecularCalibrationTemperatureK"] = "T de la curva molecular (K)",
        ["MolecularTemperatureCompatible"] = "Compatibilidad térmica molecular",
        ["SoluteToSolventMassRatio"] = "Masa soluto / masa disolvente",
        ["ViscosityPaS"] = "Viscosidad usada (Pa s)",
        ["ProbeScaleCancelsWithInternalReference"] = "Escala de sonda cancelada por referencia",
        ["MolecularValidity"] = "Validez del modelo molecular",
        ["ComponentMolecularCoverage"] = "Fracción de componente cubierta por la curva molecular",
        ["OutputTemperatureK"] = "T usada para Rh (K)",
        ["TemperatureCorrectionEnabled"] = "Normalización térmica de D",
        ["TemperatureSource"] = "Origen de temperatura",
        ["IncludedInResinSummary"] = "En resumen de la resina",
        ["ResinSummaryExclusionReason"] = "Motivo de separación",
        ["IncludedSignalCount"] = "Señales incluidas",
        ["IndependentSignalCount"] = "Señales independientes",
        ["SelectedComponentNumber"] = "Componente utilizada",
        ["SelectedComponentSignalFraction"] = "Fracción utilizada",
        ["ComponentSelectionPolicy"] = "Criterio de componente",
        ["GlobalMonoexponentialD_1e9m2s"] = "D global monoexponencial (10⁻⁹ m²/s)",
        ["GlobalMonoexponentialMWDa"] = "MW global monoexponencial (Da)",
        ["GlobalMonoexponentialR2"] = "R² global monoexponencial",
        ["DetectedModeCount"] = "Máximos interiores detectados",
        ["IsPrincipalComponent"] = "Mayor área de señal",
        ["IsBoundaryComponent"] = "Señal de borde no resuelta",
        ["ComponentEligibleForSummary"] = "Componente utilizable",
        ["BoundarySignalFraction"] = "Fracción de borde no resuelta",
        ["BoundaryComponentCount"] = "Regiones de borde",
        ["ComponentAssignmentVersion"] = "Versión de asignación",
        ["ComponentAssignmentMethod"] = "Método de asignación",
        ["MeasuredDiffusion_1e9m2s"] = "D instrumental (10⁻⁹ m²/s)",
        ["AttenuationDecayRate"] = "Pendiente de atenuación |m|",
        ["ReferenceCorrectedD_1e9m2s"] = "D tras referencia (10⁻⁹ m²/s)",
        ["ComponentNumber"] = "Componente",
        ["ComponentSignalFraction"] = "Fracción de señal",
        ["ComponentAverageD_1e9m2s"] = "D componente (10⁻⁹ m²/s)",
        ["ComponentRhAngstrom"] = "Rh componente (Å)",
        ["GaussianRelativeError"] = "Error relativo gaussiano",
        ["ComponentStatus"] = "Estado del modelo",
        ["GaussianComponentCount"] = "N.º componentes gaussianos",
        ["CalibrationMethod"] = "Método de calibración",
        ["CalibrationScenario"] = "Escenario de calibración",
        ["CalibrationProfileId"] = "ID del perfil",
        ["CalibrationProfileName"] = "Perfil de calibración",
        ["ExperimentalRecoveryMs"] = "τ experimental (ms)",
        ["RecoveryFromAcquisition"] = "τ leído de d16",
        ["GradientAt100Percent_T_m"] = "G al 100 % (T/m)",
        ["BAt100Percent_s_m2"] = "b al 100 % (s/m²)",
        ["GyromagneticRatio_rad_s_T"] = "γ (rad/s/T)",
        ["ObservedNucleus"] = "Núcleo observado",

        ["Sample"] = "Resina",
        ["PeakNumber"] = "N.º señal",
        ["PeakLabel"] = "Señal",
        ["ChemicalShiftPpm"] = "δ (ppm)",
        ["PeakCount"] = "N.º señales",
        ["ProbeType"] = "Sonda",
        ["ProbeHeader"] = "Identificación de sonda",
        ["PulseProgram"] = "Secuencia",
        ["ProbeSelectionSource"] = "Origen de sonda",
        ["ExperimentalBigDeltaMs"] = "Δ experimental (ms)",
        ["ExperimentalSmallDeltaMs"] = "δ experimental (ms)",
        ["BaseDiffusionCoefficient"] = "Coeficiente de difusión base",
        ["FinalDiffusionCoefficient"] = "Coeficiente de difusión final",
        ["AcquisitionTemperatureK"] = "T adquisición (K)",
        ["MinimumTemperatureK"] = "T mínima (K)",
        ["MaximumTemperatureK"] = "T máxima (K)",
        ["TemperatureRangeK"] = "Rango térmico (K)",
        ["ReferenceTemperatureK"] = "T referencia (K)",
        ["InternalStandardCorrectionFactor"] = "Factor de referencia",
        ["InternalStandardFactor"] = "Factor de referencia",
        ["InternalStandardFactorCI95"] = "IC 95 % del factor de referencia",
        ["TemperatureCorrectionFactor"] = "Factor térmico",
        ["TemperatureFactor"] = "Factor térmico",
        ["TotalCorrectionFactor"] = "Factor total",
        ["DiffusionCorrectionFactor"] = "Factor total",
        ["CorrectionFactorCI95"] = "IC 95 % del factor total",
        ["Dav_1e9m2s"] = "D medio (10⁻⁹ m²/s)",
        ["DavCI95_1e9m2s"] = "D ± IC 95 % (10⁻⁹ m²/s)",
        ["DavStandardDeviation_1e9m2s"] = "DE de D (10⁻⁹ m²/s)",
        ["DavMinimum_1e9m2s"] = "D mínimo (10⁻⁹ m²/s)",
        ["DavMaximum_1e9m2s"] = "D máximo (10⁻⁹ m²/s)",
        ["RhAngstrom"] = "Rh medio (Å)",
        ["RhLowerAngstrom"] = "Rh límite inferior (Å)",
        ["RhUpperAngstrom"] = "Rh límite superior (Å)",
        ["RhStandardDeviationAngstrom"] = "DE de Rh (Å)",
        ["RhMinimumAngstrom"] = "Rh mínimo (Å)",
        ["RhMaximumAngstrom"] = "Rh máximo (Å)",
        ["MWavDa"] = "MWav medio (Da)",
        ["MWavLowerDa"] = "MWav límite inferior (Da)",
        ["MWavUpperDa"] = "MWav límite superior (Da)",
        ["MWavStandardDeviationDa"] = "DE de MWav (Da)",
        ["MWavMinimumDa"] = "MWav mínimo (Da)",
        ["MWavMaximumDa"] = "MWav máximo (Da)",
        ["PDI"] = "Dispersidad Đ",
        ["PDIStandardDeviation"] = "DE de Đ",
        ["MonoexponentialR2"] = "R² del ajuste",
        ["MeanMonoexponentialR2"] = "R² medio",
        ["SigmaLogDa"] = "σ sin umbral (Da)",
        ["SigmaLogDaStd"] = "DE de σ sin umbral (Da)",
        ["SigmaLogRelative"] = "σ relativa sin umbral",
        ["SigmaLogRelativeStd"] = "DE de σ relativa sin umbral",
        ["SigmaLogFilteredDa"] = "σ principal (Da)",
        ["SigmaLogFilteredDaStd"] = "DE de σ principal (Da)",
        ["SigmaLogFilteredDaCount"] = "N.º señales con σ principal",
        ["SigmaLogFilteredRelative"] = "σ relativa principal",
        ["SigmaLogFilteredRelativeStd"] = "DE de σ relativa principal",
        ["SigmaLogFilteredRelativeCount"] = "N.º señales con σ relativa principal",
        ["MatlabLogFilteredMwnDa"] = "Mwn1 con umbral (Da)",
        ["MatlabLogFilteredMwmDa"] = "Mwm1 con umbral (Da)",
        ["MatlabLogFilteredPDI"] = "PDI1 con umbral",
        ["MatlabLogFilteredPDIStd"] = "DE de PDI1 con umbral",
        ["MatlabLogFilteredPDICount"] = "N.º señales con PDI1 filtrado",
        ["SigmaLogRelativeThreshold"] = "Umbral relativo de σ",
        ["SigmaLogFilteredSignalFraction"] = "Fracción retenida en σ",
        ["SigmaLogFilteredSignalFractionStd"] = "DE de fracción retenida",
        ["SigmaLogFilteredSignalFractionCount"] = "N.º fracciones válidas",
        ["SigmaLogFilteredStatus"] = "Estado de σ principal",
        ["SigmaLogFilteredPointCount"] = "Puntos retenidos en σ",
        ["SigmaNumberDa"] = "σ convencional (Da)",
        ["SigmaNumberRelative"] = "σ relativa convencional",
        ["SigmaNumberDaStd"] = "DE de σ convencional (Da)",
        ["SigmaNumberRelativeStd"] = "DE de σ relativa convencional",
        ["MatlabLogMwnDa"] = "Mwn1 método log10 (Da)",
        ["MatlabLogMwmDa"] = "Mwm1 método log10 (Da)",
        ["MatlabLogPDI"] = "PDI1 método log10",
        ["MatlabLogPDIStd"] = "DE de PDI1 log10",
        ["SigmaLogStatus"] = "Estado de σ MATLAB",
        ["SigmaLogValidPointCount"] = "Puntos válidos de σ",
        ["PrimaryPeakStdMolecularWeightDa"] = "DE de MWpico (Da)",
        ["SigmaLogDaCount"] = "N.º señales con σ MATLAB",
        ["SigmaLogRelativeCount"] = "N.º señales con σ relativa MATLAB",
        ["SigmaNumberDaCount"] = "N.º señales con σ convencional",
        ["SigmaNumberRelativeCount"] = "N.º señales con σ relativa convencional",
        ["MatlabLogPDICount"] = "N.º señales con PDI1 log10",
        ["AverageObservedDiffusion_1e9m2s"] = "D medio corregido (10⁻⁹ m²/s)",
        ["AverageObservedDiffusionCI95_1e9m2s"] = "D ± IC 95 % (10⁻⁹ m²/s)",
        ["AverageInfiniteDilutionDiffusion_1e9m2s"] = "D a dilución infinita (10⁻⁹ m²/s)",
        ["AverageHydrodynamicRadiusAngstrom"] = "Rh (Å)",
        ["AverageHydrodynamicRadiusLowerAngstrom"] = "Rh inferior (Å)",
        ["AverageHydrodynamicRadiusUpperAngstrom"] = "Rh superior (Å)",
        ["AverageMolecularWeightDa"] = "MWav (Da)",
        ["AverageMolecularWeightLowerDa"] = "MWav inferior (Da)",
        ["AverageMolecularWeightUpperDa"] = "MWav superior (Da)",
        ["PrimaryMolecularWeightDa"] = "MW del máximo (Da)",
        ["PrimaryObservedDiffusion_1e9m2s"] = "D del máximo (10⁻⁹ m²/s)",
        ["PrimaryPeakMeanDiffusion_1e9m2s"] = "D medio de máximos (10⁻⁹ m²/s)",
        ["PrimaryPeakMeanRhAngstrom"] = "Rh medio de máximos (Å)",
        ["PrimaryPeakMeanMolecularWeightDa"] = "MW medio de máximos (Da)",
        ["NumberAverageMolecularWeightDa"] = "Mn (Da)",
        ["WeightAverageMolecularWeightDa"] = "Mw (Da)",
    };

    /// <summary>
    /// Spanish/English label pairs, chosen by UiText.Language in Label. This dictionary uses the
    /// default case-sensitive comparer, unlike Labels, so "alpha" does not match "Alpha" here. Some
    /// keys are themselves Spanish phrases such as "Señales descriptivas", so callers can pass
    /// display text as a key and still get a translated label.
    /// </summary>
    private static readonly Dictionary<string, (string Spanish, string English)> InversionLabels = new()
    {
        ["ReferenceFactorTransferDecisionSha256"] = ("SHA256 del permiso de transferencia", "Transfer permission SHA256"),
        ["ReferenceFactorTransferSourceRevisionId"] = ("Revisión fuente del factor transferido", "Transferred-factor source revision"),
        ["ReferenceFactorTransferSourceExperiments"] = ("Experimentos de la fuente TTMS", "TTMS source experiments"),
        ["ReferenceFactorTransferSourceSample"] = ("Muestra fuente del factor TTMS", "TTMS-factor source sample"),
        ["ReferenceFactorTransferSourceTemperatureK"] = ("Temperatura de la fuente TTMS (K)", "TTMS source temperature (K)"),
        ["ReferenceFactorTransferSourceConditionalCI95"] = ("IC 95 % condicional fuente, no de transferencia", "Conditional source CI95, not transfer uncertainty"),
        ["ReferenceFactorTransferReason"] = ("Motivo del permiso de transferencia", "Transfer permission reason"),
        ["ReferenceFactorTransferUncertaintyScope"] = ("Alcance de incertidumbre de transferencia", "Transfer uncertainty scope"),
        ["ResinSignalRole"] = ("Papel en la formulación", "Role in formulation"),
        ["ScientificResultState"] = ("Estado científico", "Scientific status"),
        ["SignalResponseBasis"] = ("Respuesta molecular", "Molecular response"),
        ["MassEstimator"] = ("Estimador de masa", "Mass estimator"),
        ["BlockedSignalCount"] = ("Señales bloqueadas", "Blocked signals"),
        ["Señales descriptivas"] = ("Señales descriptivas elegibles", "Eligible descriptive signals"),
        ["Señales D válidas"] = ("Señales con D descriptiva finita", "Signals with finite descriptive D"),
        ["Señales Rh válidas"] = ("Señales con Rh descriptivo finito", "Signals with finite descriptive Rh"),
        ["Señales sin respuesta molecular"] = ("Señales con respuesta molecular desconocida", "Signals with unknown molecular response"),
        ["Señales bloqueadas por calidad"] = ("Señales bloqueadas por calidad", "Quality-blocked signals"),
        ["GlobalMonoexponentialMWDa"] = ("M(D monoexponencial central), no Mn/Mw (Da)", "M(central mono-exponential D), not Mn/Mw (Da)"),
        ["MomentRelativeThreshold"] = ("Umbral histórico de momentos", "Historical moment threshold"),
        ["MomentSignalFraction"] = ("Fracción de señal retenida", "Retained signal fraction"),
        ["DistributionRepresentation"] = ("Representación de la distribución", "Distribution representation"),
        ["DistributionResponseBasis"] = ("Ponderación declarada", "Declared weighting"),
        ["InversionEngine"] = ("Motor de inversión", "Inversion engine"),
        ["InversionMethod"] = ("Algoritmo", "Algorithm"),
        ["Method"] = ("Método", "Method"),
        ["Alpha"] = ("α TRAIn / λ método", "TRAIn α / method λ"),
        ["RegularizationAlpha"] = ("α TRAIn / λ método", "TRAIn α / method λ"),
        ["Iterations"] = ("Iteraciones", "Iterations"),
        ["ParameterName"] = ("Significado del parámetro", "Parameter meaning"),
        ["NnlsTolerance"] = ("Tolerancia NNLS", "NNLS tolerance"),
        ["NnlsIterations"] = ("Iteraciones NNLS", "NNLS iterations"),
        ["Converged"] = ("Convergencia", "Converged"),
        ["InversionConverged"] = ("Inversión convergente", "Inversion converged"),
        ["ExitReason"] = ("Motivo de parada", "Stopping reason"),
        ["InversionExitReason"] = ("Parada inversor", "Inversion stop"),
        ["ResidualNorm"] = ("Norma del residuo", "Residual norm"),
        ["PenaltyNorm"] = ("Norma penalización L2", "L2 penalty norm"),
        ["NoiseLevel"] = ("Residuo NNLS", "NNLS residual"),
        ["Curvature"] = ("Curvatura L", "L-curve curvature"),
        ["Selected"] = ("Elegido", "Selected"),
        ["GridSize"] = ("Bins", "Bins"),
        ["GridSpacing"] = ("Malla", "Grid spacing"),
        ["AxisConvention"] = ("Convención del eje", "Axis convention"),
        ["AlphaMode"] = ("Selección del parámetro", "Parameter selection"),
        ["TrainTerminationFactor"] = ("α TRAIn = termFac", "TRAIn α = termFac"),
    };

    /// <summary>
    /// Lookup order is InversionLabels, then Labels, then a generated label. Only a Language value
    /// of exactly "en" picks the English text, and any other value gives Spanish. The generated
    /// label replaces underscores with spaces, then inserts a space wherever a lowercase letter is
    /// followed by an uppercase one: "RawSignal_Ppm" becomes "Raw Signal Ppm". Runs of capitals are
    /// not split, so "PDIValue" stays as it is. A null key throws from TryGetValue.
    /// </summary>
    public static string Label(string key)
        => InversionLabels.TryGetValue(key, out var inversion)
            ? UiText.Language == "en" ? inversion.English : inversion.Spanish
            : Labels.TryGetValue(key, out var label) ? label
            : Regex.Replace(key.Replace('_', ' '), "(?<=[a-z])(?=[A-Z])", " ");

    /// <summary>
    /// The checks run in a fixed order and the first match returns, so moving a check changes
    /// results for keys that match more than one test. The two delegated keys fall back to
    /// UiText.Culture when culture is null, but every numeric branch falls back to es-ES. Numbers
    /// therefore use a decimal comma when no culture is passed, even if the interface is in
    /// English.
    /// </summary>
    public static string Format(string key, string raw, CultureInfo? culture = null)
    {
        // Only the two-letter ISO language code of the chosen culture is passed on, for example
        // "es" or "en", not the full culture name.
        if (key == "ResinSignalRole")
            return ResinScope.Label(
                raw,
                (culture ?? UiText.Culture).TwoLetterISOLanguageName);
        // Same pattern as the role key: the raw value and the two-letter language code go to
        // ScientificResultPolicy.Describe, and its result is returned unchanged.
        if (key == "ScientificResultState")
            return ScientificResultPolicy.Describe(
                raw,
                (culture ?? UiText.Culture).TwoLetterISOLanguageName);
        // The value is trimmed and lowercased with invariant rules, so " TRUE " and "1" both give
        // "Sí", and "False" or "0" give "No". Any other text, such as "yes" or an empty string, is
        // returned untouched. The words are always Spanish, whatever UiText.Language holds.
        if (key is "ConcentrationCorrectionEnabled" or "MolecularTemperatureCompatible"
            or "ProbeScaleCancelsWithInternalReference" or "Converged" or "InversionConverged" or "Selected")
            return raw.Trim().ToLowerInvariant() switch
            {
                "1" or "true" => "Sí",
                "0" or "false" => "No",
                _ => raw,
            };
        // A mass ratio that parses gets a fixed eight decimals, so 0.0025 prints as "0,00250000"
        // under es-ES. If the value does not parse, this check fails and control moves on to the
        // later checks. The generic parse below then fails the same way and the raw text is
        // returned.
        if (key == "SoluteToSolventMassRatio"
            && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var massRatio))
            return massRatio.ToString("F8", culture ?? CultureInfo.GetCultureInfo("es-ES"));
        // Turns the inclusion flag into "Incluida" or "Independiente", using the same test that
        // ResinSummary applies.
        if (key == "IncludedInResinSummary")
        {
            // IsIncluded takes a whole row dictionary, so the single value is wrapped in a
            // one-entry row under the same key. Any value for which IsIncluded returns false shows
            // as "Independiente".
            return ResinSummary.IsIncluded(new Dictionary<string, string> { [key] = raw })
                ? "Incluida" : "Independiente";
        }
        // These count keys, labelled in Spanish, are returned verbatim before the numeric path is
        // reached, so a value such as "12" is not turned into "12,000" by the default
        // three-decimal rule.
        if (key is "Señales independientes" or "Señales descriptivas" or "Señales D válidas" or "Señales Rh válidas"
            or "Señales sin respuesta molecular" or "Señales bloqueadas por calidad" or "Señales bloqueadas")
            return raw;
        // Identifier and free-text columns, plus every column listed in
        // ResinSummary.DisplayColumns, skip numeric formatting. Without this check, a sample named
        // "0012" would parse as 12, fall to the default three decimals and show as "12,000".
        if (key is "Sample" or "Proyecto" or "Experimentos" or "PeakLabel" or "StandardLabel"
            || ResinSummary.DisplayColumns.Contains(key))
            return raw;
        // NumberStyles.Float with the invariant culture accepts a sign, a '.' decimal point, an
        // exponent and surrounding whitespace, but no thousands separators. So "1e-3" parses,
        // while "1,5" or "1.234,5" fail and are returned exactly as received.
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return raw;
        // Values that parse but are not finite, such as raw "NaN" or "Infinity", are shown as an
        // em dash instead of a number.
        if (!double.IsFinite(value)) return "—";
        // Solver parameters use G6, which keeps six significant digits and switches to exponent
        // form for very small or large values: 1e-8 gives "1E-08" and 1234567 gives "1,23457E+06"
        // under es-ES.
        if (key is "Alpha" or "RegularizationAlpha" or "ResidualNorm" or "PenaltyNorm" or "NoiseLevel" or "Curvature" or "NnlsTolerance" or "TrainTerminationFactor")
            return value.ToString("G6", culture ?? CultureInfo.GetCultureInfo("es-ES"));
        // Iteration and bin counts are printed with no decimals, so a raw "200.0" shows as "200".
        if (key is "Iterations" or "GridSize") return value.ToString("F0", culture ?? CultureInfo.GetCultureInfo("es-ES"));
        // The first test that matches sets the decimals. Keys ending in Da, DaStd or Count get 0,
        // and this takes priority over later substring tests: "MatlabLogPDICount" gets 0 rather
        // than the PDI value of 2. "InternalStandardFactorCI95" contains Factor and gets 5,
        // "ChemicalShiftPpm" gets 4, and "RhAngstrom" gets 2. A key that matches nothing, such as
        // "Dav_1e9m2s", gets 3. The EndsWith tests are explicitly ordinal, and string.Contains is
        // ordinal too, so all matching is case-sensitive.
        var decimals = key == "ViscosityPaS" ? 9
            : key.EndsWith("Da", StringComparison.Ordinal) || key.EndsWith("DaStd", StringComparison.Ordinal) || key.EndsWith("Count", StringComparison.Ordinal) ? 0
            : key.Contains("R2") || key.Contains("Factor") || key.Contains("Coefficient") ? 5
            : key.Contains("Ppm") ? 4
            : key.Contains("Angstrom") || key.Contains("PDI") ? 2
            : key is "PeakCount" or "PeakNumber" or "ComponentNumber" or "Señales" or "σ válidas" ? 0 : 3;
        // F formatting adds no group separators, so 12345.6 under a Da key prints as "12346".
        // Under the default es-ES culture, "1.23456" for Dav_1e9m2s prints as "1,235".
        return value.ToString($"F{decimals}", culture ?? CultureInfo.GetCultureInfo("es-ES"));
    }
}
