/*
 * Builds a paginated vector report for one trace's diffusion result. Build first runs Validate so
 * the trace, the fit, the diffusion result and the hydrodynamic result agree. It then resolves the
 * saved calculation and checks whether the stored molecular mass still matches it. The report is
 * written through one ReportLayout in a fixed page order: summary, attenuation and noise
 * selection, diffusion conditions, shape and mass, identification and provenance, then a data
 * annex. Monitoring, Assignments, Mass and SelectionOrigin each fill their part from the trace
 * state. Report text goes through ReportLanguage.Text and numbers through N, and the document is
 * finished and validated before it is returned.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Generic;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.IO;
using PelbeTor.Core.Storage;

namespace PelbeTor.Desktop.Reports;

/// <summary>
/// Static and without fields. Each call to Build creates its own ReportLayout, and the private
/// helpers write only into the layout they are given.
/// </summary>
internal static class ProfessionalReport
{
    /// <summary>
    /// NaN and ±Infinity become the translated "not available" text, so no report cell ever shows
    /// "NaN" or "∞". Finite values use the invariant culture, so the decimal separator is a dot
    /// whatever the machine locale. Example: N(2.5e-9*1e9,"G6") gives "2.5". The default G7 keeps
    /// seven significant digits.
    /// </summary>
    internal static string N(double value, string format = "G7") => !double.IsFinite(value) ? ReportLanguage.Text("no disponible") : value.ToString(format, CultureInfo.InvariantCulture);
    /// <summary>
    /// Guards Build. A null argument throws ArgumentNullException, and inconsistent or stale data
    /// throws InvalidDataException. It runs before anything is laid out, so no partial report is
    /// built from mismatched results.
    /// </summary>
    internal static void Validate(WorkspaceState p, TraceState trace, FitResult fit, DiffusionResult d, HydrodynamicResult h)
    {
        ArgumentNullException.ThrowIfNull(p); ArgumentNullException.ThrowIfNull(trace); ArgumentNullException.ThrowIfNull(fit); ArgumentNullException.ThrowIfNull(d); ArgumentNullException.ThrowIfNull(h);
        // The shared trace and fit check runs before the report-specific checks below, so its
        // exception wins when both would fail.
        ReportInputValidation.ValidateTraceFit(trace,fit);
        // Requires at least three points and three fitted points, and exactly one residual per
        // trace point, because the annex reads fit.Residuals by point position. The slope must be
        // finite and strictly negative, since D is derived from −slope; a flat fit with slope 0 is
        // rejected. D and the sphere radius must be finite and positive.
        if(trace.Points.Count<3 || fit.Count<3 || fit.Residuals.Length!=trace.Points.Count || !double.IsFinite(fit.Slope) || fit.Slope>=0 || !double.IsFinite(fit.Intercept) || !double.IsFinite(fit.RSquared) || !double.IsFinite(d.Diffusion) || d.Diffusion<=0 || !double.IsFinite(h.SphereRadiusAngstrom) || h.SphereRadiusAngstrom<=0) throw new InvalidDataException("El informe requiere un ajuste y resultados de difusión e hidrodinámica válidos de la misma resonancia.");
        // I0 falls back to the first point's intensity when no explicit normalization is stored.
        // It must be finite and positive because y = ln(I/I0) has no value otherwise.
        double normalization=trace.NormalizationIntensity ?? trace.Points[0].Intensity; if(!double.IsFinite(normalization)||normalization<=0) throw new InvalidDataException("No hay normalización I0 positiva y finita.");
        // Only the number of included points is compared with fit.Count. Including or excluding a
        // point after the fit changes that count and blocks export until the fit is recalculated.
        if(trace.Points.Count(point=>point.Included)!=fit.Count) throw new InvalidDataException("La selección de puntos ha cambiado desde el ajuste; calcula de nuevo antes de exportar.");
        // The coordinate check depends on the fit mode. In "b-si" mode each included point needs a
        // finite, non-negative b value and a non-empty review fingerprint. In gradient mode the
        // percent must be finite and within −100 to 100. Both modes require a finite, positive
        // intensity for the logarithm.
        foreach(DataPoint point in trace.Points.Where(pt=>pt.Included)) if((fit.CoordinateMode=="b-si"?(point.BValueSi is not { } brep || !double.IsFinite(brep) || brep<0 || point.BReviewFingerprint.Length==0):(!double.IsFinite(point.GradientPercent)||Math.Abs(point.GradientPercent)>100))||!double.IsFinite(point.Intensity)||point.Intensity<=0) throw new InvalidDataException("Los puntos incluidos requieren coordenada revisada e intensidad válidas.");
    }
    /// <summary>
    /// Null means no saved calculation matches this trace and result. Build then uses the workspace
    /// settings and labels the results as supplied rather than calculated.
    /// </summary>
    internal static ResonanceCalculation? Calculation(TraceState t, DiffusionResult d) => ReportInputValidation.ResolveCalculation(t,d);
    /// <summary>
    /// Returns the stored mass only while it still describes the current diffusion result. Null
    /// makes the mass section print "not calculated" instead of a stale value.
    /// </summary>
    internal static MolecularMassResult? CurrentMass(TraceState trace, DiffusionResult d)
    {
        MolecularMassResult? mass = trace.MolecularMass;
        // All comparisons here are exact, including the doubles, so any change to D, the method,
        // the curve, or the effective temperature or viscosity invalidates the stored mass. The
        // Common method is only accepted with the Generic curve. Temperature and viscosity are
        // only compared when the diffusion result carries effective values.
        if (mass is null
            || mass.EffectiveDiffusion != d.Diffusion
            || mass.Method != trace.MolecularMassSettings.Method
            || (mass.Method == MolecularMassMethod.HighDilution && mass.Curve != trace.MolecularMassSettings.Curve)
            || (mass.Method == MolecularMassMethod.Common && mass.Curve != MolecularMassCurve.Generic)
            || d.EffectiveTemperatureKelvin is double temperature && mass.EffectiveTemperatureKelvin != temperature
            || d.EffectiveViscosityMilliPascalSeconds is double viscosity && mass.EffectiveViscosityMilliPascalSeconds != viscosity)
            return null;
        ResonanceCalculation? calculation = Calculation(trace, d);
        // The signature is the hex SHA-256 of the mass settings serialized as JSON. The input
        // texts are sorted by key with ordinal comparison, so dictionary enumeration order cannot
        // change the hash. Renaming, reordering or adding members of this anonymous object, or
        // changing the serializer options, changes the hash, and every stored signature would then
        // compare unequal.
        string settingsSignature = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            trace.MolecularMassSettings.Method,
            trace.MolecularMassSettings.Curve,
            trace.MolecularMassSettings.SoluteMassMg,
            trace.MolecularMassSettings.SolventMassMg,
            trace.MolecularMassSettings.ConcentrationExponent,
            trace.MolecularMassSettings.ConcentrationLaw,
            trace.MolecularMassSettings.ConstantK,
            trace.MolecularMassSettings.ParameterSource,
            trace.MolecularMassSettings.DeclaredSolvent,
            InputText=trace.MolecularMassInputText.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray()
        }, JsonFileStore.SerializerOptions)));
        // With a saved calculation, the mass must belong to the same scope and input signature.
        // Both the trace and the calculation must hold the current settings signature, and the
        // calculation's own mass must use the same D.
        if (calculation is not null)
        {
            if (trace.MolecularMassSourceScopeKey != calculation.ScopeKey
                || trace.MolecularMassSourceInputSignature != calculation.InputSignature
                || trace.MolecularMassSettingsSignature != settingsSignature
                || calculation.MolecularMassSettingsSignature != settingsSignature
                || calculation.MolecularMass?.EffectiveDiffusion != d.Diffusion)
                return null;
        }
        else if (trace.MolecularMassSourceScopeKey.Length > 0)
        {
            // Without a saved calculation, a mass recorded against a scope key can no longer be
            // matched to its source. Only a mass with an empty scope key passes.
            return null;
        }
        return mass;
    }
    /// <summary>
    /// Assembles the full report. Validate must stay first: later lines index trace.Points[0] and
    /// fit.Residuals by position and rely on the checks it performs.
    /// </summary>
    internal static VectorDocument Build(WorkspaceState p, TraceState trace, FitResult fit, DiffusionResult d, HydrodynamicResult h)
    {
        Validate(p,trace,fit,d,h);
        var calculation=Calculation(trace,d);
        // Settings stored with the calculation take precedence over the current workspace
        // settings, so the report shows the parameters in force when D was computed.
        var settings=calculation?.Settings ?? p.Settings;
        var mass=CurrentMass(trace,d);
        // The ramp configuration stored under the calculation's scope key. It is null whenever
        // there is no saved calculation.
        var adjustment=calculation is not null && p.RampConfigurations.TryGetValue(calculation.ScopeKey,out var activeRamp)?activeRamp.Settings:null;
        // Effective values carried by the diffusion result win; the settings values are used only
        // when the result has none.
        double resultTemp=d.EffectiveTemperatureKelvin ?? settings.TemperatureKelvin, resultViscosity=d.EffectiveViscosityMilliPascalSeconds ?? settings.ViscosityMilliPascalSeconds;
        // The acquisition temperature comes from the ramp configuration when one exists. Otherwise
        // it is reconstructed as result temperature ÷ temperature factor; for example, 298.15 K ÷
        // 1.02 ≈ 292.30 K. A non-finite or non-positive factor gives NaN, which N prints as "not
        // available".
        double acquisitionTemperature=adjustment?.TemperatureKelvin ?? (double.IsFinite(d.TemperatureFactor) && d.TemperatureFactor>0 ? resultTemp/d.TemperatureFactor : double.NaN);
        // Viscosity is multiplied rather than divided, because the correction table treats the
        // factor as η acquisition ÷ η result. Example: 0.89 mPa·s × 1.1 = 0.979 mPa·s acquisition
        // viscosity.
        double acquisitionViscosity=adjustment?.ViscosityMilliPascalSeconds ?? (double.IsFinite(d.ViscosityFactor) && d.ViscosityFactor>0 ? resultViscosity*d.ViscosityFactor : double.NaN);
        var layout=new ReportLayout(p.ProjectName,trace.Name); layout.Document.Title="PelbeTor Legacy - "+p.ProjectName+" - "+trace.Name;
        layout.Page(ReportLanguage.Text("Informe de difusión"));
        layout.Paragraph(ReportLanguage.Text("PELBETOR  /  LABORATORIO DE DIFUSIÓN"),8,true,ReportColor.Accent); layout.Paragraph(ReportLanguage.Text("De la resonancia al tamaño molecular"),25,true); layout.Paragraph(p.ProjectName,15,true);
        layout.Paragraph(trace.Name+(trace.Ppm is {} ppm?ReportLanguage.Text(" · centro ")+N(ppm,"F5")+" ppm":""),11); layout.Paragraph(p.DataKind,9,true,ReportColor.Accent);
        // The issue time is printed in local time with its offset. The calculation time is printed
        // as UTC and labelled as such.
        layout.Paragraph(ReportLanguage.Text("Emitido: ")+layout.Document.GeneratedAt.ToString("yyyy-MM-dd HH:mm zzz")+". "+(calculation is not null?ReportLanguage.Text("Cálculo guardado: ")+calculation.CalculatedAtUtc.ToString("yyyy-MM-dd HH:mm")+" UTC · "+calculation.ScopeLabel+".":ReportLanguage.Text("Resultados suministrados; no hay cálculo guardado asociado.")),8);
        // D is multiplied by 1e9 so the headline number is in units of 10^-9 m²/s; for example,
        // 2.3e-9 m²/s shows as "2.3". The quality line shows included points over total points.
        layout.Metrics((ReportLanguage.Text("D corregido"),N(d.Diffusion*1e9,"G6"),"× 10^-9 m²/s"),(ReportLanguage.Text("Radio hidrodinámico"),N(h.SphereRadiusAngstrom,"F3"),ReportLanguage.Text("Å · esfera Stokes-Einstein")),(ReportLanguage.Text("Calidad de ajuste"),N(fit.RSquared,"F5"),$"R² · {fit.Count}/{trace.Points.Count}{ReportLanguage.Text(" puntos")}"));
        layout.Section(ReportLanguage.Text("Lectura del resultado")); layout.Paragraph(ReportLanguage.Text("Los nombres, notas, diagnósticos guardados y fuentes se conservan en su idioma original; sólo se traducen los textos propios del informe."),8,false,ReportColor.Muted);
        layout.Paragraph(d.Method+ReportLanguage.Text(". La difusión mide el movimiento traslacional; el radio y los modelos de forma son estimaciones equivalentes bajo las condiciones y supuestos documentados."));
        layout.Flow(d,h,mass); layout.Paragraph(ReportLanguage.Text("La cadena usa D en SI. Los factores de patrón interno, temperatura y viscosidad se aplican una sola vez; la exportación conserva los valores calculados."),8,false,ReportColor.Muted);
        layout.Section(ReportLanguage.Text("Punto monitorizado y búsqueda local")); Monitoring(layout,p,trace);
        // The spectrum figure is drawn only if at least one included spectrum has more than one
        // ppm sample and equal-length ppm and intensity arrays. Keep(190) is requested before the
        // 130-high chart and its caption.
        if(p.Spectra.Any(sp=>sp.Included&&sp.Ppm.Length>1&&sp.Ppm.Length==sp.Intensity.Length)) { layout.Keep(190); layout.Spectrum(p,trace,130); layout.Paragraph(ReportLanguage.Text("Espectros originales incluidos y máximo monitorizado de referencia; la escala ppm decrece hacia la derecha. La simplificación del trazado conserva extremos locales y no modifica datos."),7.5,false,ReportColor.Muted); }
        // The fit equation is printed with the raw slope and intercept from the fit, unscaled.
        layout.Page(ReportLanguage.Text("Atenuación y control del ajuste")); layout.Section(ReportLanguage.Text("Atenuación y residuales")); layout.Paragraph(ReportLanguage.Text("Regresión OLS sin ponderar: y = ")+N(fit.Slope)+" x + "+N(fit.Intercept)+". R² = "+N(fit.RSquared)+"; r = "+N(fit.Correlation)+ReportLanguage.Text("; SE de la pendiente = ")+N(fit.StandardError)+".");
        // Excluded points are drawn in both charts, but the caption states that their stored
        // residuals stay undefined.
        layout.Attenuation(trace,fit,210); layout.Residuals(trace,fit,130); layout.Paragraph(ReportLanguage.Text("Los excluidos permanecen visibles, pero no intervienen en OLS. En el gráfico residual se muestran frente a la recta como control visual; el residual guardado del ajuste sigue siendo no definido para esos puntos."),8,false,ReportColor.Muted);
        // The noise-tail decision is looked up by the calculation's scope key, so it is null when
        // no calculation was resolved.
        var tail = calculation is not null && trace.NoiseTailSelections.TryGetValue(calculation.ScopeKey,out var tailDecision)?tailDecision:null;
        // UserExcludedIndices may be null and then counts as zero. Automatic exclusions count as
        // zero when there is no tail decision.
        layout.Section(ReportLanguage.Text("Selección y corte de ruido")); layout.Paragraph(ReportLanguage.Text("Incluidos: ")+fit.Count+ReportLanguage.Text(". Excluidos manuales registrados: ")+(trace.UserExcludedIndices?.Count??0)+ReportLanguage.Text(". Exclusiones automáticas registradas en esta rampa: ")+(tail?.ExcludedIndices.Count??0)+ReportLanguage.Text(". Restauración global del corte por usuario: ")+(tail?.SuppressedByUser==true?ReportLanguage.Text("sí"):"no")+".");
        if(tail is not null)
        {
            // The detection reason and the cutoff print only when the decision holds a detection.
            // The cutoff is given in the (g/100)² fit coordinate.
            layout.Paragraph(tail.NoiseEvidence,8); if(tail.Detection is not null) { layout.Paragraph(tail.Detection.Reason,8); if(tail.Detection.CutoffX is {} cutoff) layout.Paragraph(ReportLanguage.Text("Inicio del corte operativo: (g/100)² = ")+N(cutoff)+ReportLanguage.Text("; no se fija una rampa ni un gradiente universal."),8); }
            // Stored indices are zero-based; they are sorted and printed one-based. Example: {4,
            // 2} prints as "3, 5".
            layout.Paragraph(ReportLanguage.Text("Índices automáticos (base 1): ")+string.Join(", ",tail.ExcludedIndices.Order().Select(i=>i+1))+ReportLanguage.Text(". Puntos conservados manualmente: ")+string.Join(", ",tail.ManualKeepIndices.Order().Select(i=>i+1))+".",8);
        }
        else layout.Paragraph(ReportLanguage.Text("No hay decisión automática de cola asociada a este cálculo. El informe no infiere una exclusión a partir de la gráfica."),8);

        layout.Page(ReportLanguage.Text("Cálculo de difusión y condiciones"));
        // "b-si" fits use reviewed b values as x = b/10^9 and skip the acquisition timing table.
        // Every other mode documents the gradient acquisition parameters and equations.
        if(fit.CoordinateMode=="b-si")
        {
            layout.Section(ReportLanguage.Text("Codificación física revisada"));
            layout.Equation(ReportLanguage.Text("x = b / 10^9; y = ln(I/I0); D base = -pendiente / 10^9 m²/s"));
            layout.Paragraph(ReportLanguage.Text("b procede de una revisión explícita ligada a las filas originales, en s/m². No se infiere a partir del orden ni se sustituye por un porcentaje de gradiente. Los tiempos y perfiles convencionales no se reaplican al exportar."),8);
            // The column widths 175 + 133 + 199 sum to 507, the same total used by every table in
            // this report. Keep that sum when changing widths.
            layout.Table([ReportLanguage.Text("Magnitud / parámetro"),ReportLanguage.Text("Valor utilizado"),ReportLanguage.Text("Unidad / interpretación")],[[(ReportLanguage.Text("Eje del ajuste")),"b / 10^9",ReportLanguage.Text("b: s/m²; pendiente: por unidad de b/10^9")],[(ReportLanguage.Text("Temperatura resultado")),N(resultTemp),("K")],[(ReportLanguage.Text("Viscosidad resultado")),N(resultViscosity),("mPa·s")],[("I0"),N(trace.NormalizationIntensity ?? trace.Points[0].Intensity),(ReportLanguage.Text("Intensidad en unidades arbitrarias"))]],[175,133,199]);
            // The reviewed-b fingerprint, model, reviewer and sources print only when the settings
            // carry that review.
            if(settings.BrukerExplicitBReview is {} physicalBReview) { layout.Paragraph(ReportLanguage.Text("Revisión b SHA-256: ")+physicalBReview.Fingerprint,8); layout.Paragraph(physicalBReview.Model+" / "+physicalBReview.Reviewer+" / "+physicalBReview.Evidence,8); layout.Paragraph(ReportLanguage.Text("Fuentes revisadas SHA-256: ")+physicalBReview.SourceFingerprint,8); }
        }
        else
        {
            layout.Section(ReportLanguage.Text("Adquisición y unidades"));
            // The context column for acquisition temperature and viscosity says where the value
            // came from: the ramp configuration, a reconstruction when the factor differs from
            // exactly 1, or no translation when the factor is exactly 1.
            layout.Table([ReportLanguage.Text("Magnitud / parámetro"),ReportLanguage.Text("Valor utilizado"),ReportLanguage.Text("Unidad / interpretación")],[[(ReportLanguage.Text("Secuencia / gradiente")),$"{settings.Sequence} / {settings.Shape}",(ReportLanguage.Text("Modelo temporal del motor"))],["γ",N(settings.Gamma),"rad s^-1 T^-1"],[(ReportLanguage.Text("δ por lóbulo")),N(settings.DeltaMilliseconds),(ReportLanguage.Text("ms; se convierte a s"))],["Δ",N(settings.BigDeltaMilliseconds),(ReportLanguage.Text("ms; se convierte a s"))],[(ReportLanguage.Text("Separación BPP")),N(settings.BppGapMilliseconds),(ReportLanguage.Text("ms; se convierte a s"))],[(ReportLanguage.Text("Gradiente máximo")),N(settings.GradientTeslaPerMeter),(ReportLanguage.Text("T/m; requiere calibración"))],[(ReportLanguage.Text("Temperatura adquisición")),N(acquisitionTemperature),adjustment is not null?(ReportLanguage.Text("K · configuración original de la rampa")):d.TemperatureFactor!=1?(ReportLanguage.Text("K · reconstruida de condiciones/factor guardados")):(ReportLanguage.Text("K · sin traslación térmica"))],[(ReportLanguage.Text("Temperatura resultado")),N(resultTemp),("K")],[(ReportLanguage.Text("Viscosidad adquisición")),N(acquisitionViscosity),adjustment is not null?(ReportLanguage.Text("mPa·s · configuración original de la rampa")):d.ViscosityFactor!=1?(ReportLanguage.Text("mPa·s · reconstruida de condiciones/factor guardados")):(ReportLanguage.Text("mPa·s · sin traslación de viscosidad"))],[(ReportLanguage.Text("Viscosidad resultado")),N(resultViscosity),(ReportLanguage.Text("mPa·s; SI = valor × 10^-3 Pa·s"))],[("I0"),N(trace.NormalizationIntensity ?? trace.Points[0].Intensity),(ReportLanguage.Text("Intensidad en unidades arbitrarias"))]],[175,133,199]);
            // δef converts δ from ms to s and doubles it for DoubleEcho; for example, 2 ms gives
            // 0.004 s. τ is recovered by dividing the engine's TimingFactor by γ²δef²H, so the
            // printed τ is consistent with the engine rather than recomputed from a separate
            // formula.
            layout.Section(ReportLanguage.Text("Ecuaciones y factores trazables")); double delta=settings.DeltaMilliseconds/1000*(settings.Sequence==PulseSequence.DoubleEcho?2:1); double help=settings.Shape==GradientShape.Sine?0.4052847345693511:settings.Shape==GradientShape.SmsqOff?0.81:1d; double timing=ScientificEngine.TimingFactor(settings.Gamma,settings.DeltaMilliseconds,settings.BigDeltaMilliseconds,settings.BppGapMilliseconds,settings.Sequence,settings.Shape,settings.SmsqTimingModel); double tau=timing/(settings.Gamma*settings.Gamma*delta*delta*help);
            // The unit shown for the stored attenuation factor depends on UseReference, matching
            // the two ways D is derived.
            layout.Equation(ReportLanguage.Text("x = (g/100)²     y = ln(I/I0)     y = intercepto + pendiente × x")); layout.Equation(ReportLanguage.Text("K = γ² δef² H τ     D absoluto = -pendiente / (K Gmax²)")); layout.Paragraph($"δef = {N(delta)} s ({(settings.Sequence==PulseSequence.DoubleEcho?ReportLanguage.Text("dos lóbulos"):ReportLanguage.Text("un lóbulo"))}); H = {N(help)}; τ = {N(tau)}{ReportLanguage.Text(" s; factor de atenuación guardado = ")}{N(d.AttenuationFactor)} {(settings.UseReference ? "s/T² (K; radianes adimensionales)" : "s/m² (K Gmax²)")}.",8);
            // SmsqOff shapes get the equation text for their sequence and timing model from
            // ProbeCalibration. All other shapes get the fixed text listing the rectangular and
            // sine cases.
            layout.Paragraph(settings.Shape==GradientShape.SmsqOff?ProbeCalibration.SmsqEquation(settings.Sequence,settings.SmsqTimingModel):ReportLanguage.Text("τ: PGSE rectangular Δ-δef/3; PGSE seno Δ-δef/4; STE-BPP rectangular Δ-δef/3-gap/2; STE-BPP seno Δ-5δef/16-gap/2. H=1 rectangular y 4/π² seno."),8);
            // The probe is assessed only from spectra of included points whose Index is within
            // p.Spectra, so out-of-range indices are skipped silently. The paragraph appears only
            // when a probe header was found.
            var probeAssessment=ProbeCalibration.Assess(trace.Points.Where(pt=>pt.Included&&pt.Index>=0&&pt.Index<p.Spectra.Count).Select(pt=>p.Spectra[pt.Index]).ToArray()); if(probeAssessment.ProbeHeader.Length>0) layout.Paragraph($"{ReportLanguage.Text("Sonda adquirida: ")}{probeAssessment.ProbeHeader}{ReportLanguage.Text("; instrumento ")}{probeAssessment.Instrument}{ReportLanguage.Text("; fuente ")}{probeAssessment.ProbeSource}{ReportLanguage.Text(". Forma guardada: ")}{probeAssessment.GradientWaveformName}.",8);
            // The first source that exists is reported: an applied probe profile, then a bare
            // calibration id, then a statement that no probe profile was applied.
            if(settings.AppliedProbeProfile is {} appliedProbe) { layout.Paragraph($"{ReportLanguage.Text("Perfil aplicado: ")}{appliedProbe.Profile.Name}{ReportLanguage.Text(" · revisión ")}{appliedProbe.Profile.Revision}{ReportLanguage.Text(" · modo ")}{appliedProbe.Mode}; SHA-256 {appliedProbe.ProfileSha256}",8,true); layout.Paragraph(appliedProbe.Profile.Source+" "+appliedProbe.Profile.Evidence,8); layout.Paragraph(appliedProbe.GradientEvidence,8); }
            else if(settings.GradientCalibrationId.Length>0) { layout.Paragraph(ReportLanguage.Text("Perfil aplicado: ")+settings.GradientCalibrationId+"; SHA-256 "+settings.GradientCalibrationProfileSha256,8,true); layout.Paragraph(settings.GradientCalibrationEvidence,8); }
            else layout.Paragraph(ReportLanguage.Text("Sin perfil experimental de sonda aplicado en este resultado. La identificación de la sonda no certifica por sí sola el gradiente máximo introducido."),8);
            // Measured-viscosity evidence prints only when its text is not empty.
            if(settings.ViscosityEvidence.Length>0) layout.Paragraph(ReportLanguage.Text("Viscosidad de medida / modelo ")+settings.ViscosityModelId+": "+settings.ViscosityEvidence,8);
            // Target-viscosity evidence needs three things: temperature correction on, viscosity
            // correction on, and non-empty evidence text.
            if(settings.UseTemperatureCorrection&&settings.CorrectTemperatureViscosity&&settings.TargetViscosityEvidence.Length>0) layout.Paragraph(ReportLanguage.Text("Viscosidad objetivo / modelo ")+settings.TargetViscosityModelId+": "+settings.TargetViscosityEvidence,8);
            if(settings.UseReference&&settings.ReferenceShape==GradientShape.SmsqOff) layout.Paragraph(ReportLanguage.Text("Modelo temporal de referencia: ")+ProbeCalibration.SmsqEquation(settings.ReferenceSequence,settings.ReferenceSmsqTimingModel),8);
            // The reference calibration block prints the standard's parameters together with the
            // stored Kpatrón/Kmuestra ratio taken from the diffusion result.
            if(settings.UseReference) { layout.Equation(ReportLanguage.Text("D calibrado = Dpatrón × (pendiente / pendiente patrón) × (Kpatrón / Kmuestra)")); layout.Paragraph($"{ReportLanguage.Text("D patrón = ")}{N(settings.ReferenceDiffusion*1e9)}{ReportLanguage.Text(" × 10^-9 m²/s; pendiente = ")}{N(settings.ReferenceSlope)}; γ={N(settings.ReferenceGamma)} rad s^-1 T^-1; δ={N(settings.ReferenceDeltaMilliseconds)} ms; Δ={N(settings.ReferenceBigDeltaMilliseconds)} ms; BPP={N(settings.ReferenceBppGapMilliseconds)} ms; {settings.ReferenceSequence}/{settings.ReferenceShape}; T={N(settings.ReferenceTemperatureKelvin)}{ReportLanguage.Text(" K. Kpatrón/Kmuestra = ")}{N(d.CorrectionFactor)}.",8); layout.Paragraph(ReportLanguage.Text("La calibración presupone la misma escala máxima de gradiente para muestra y patrón. Los metadatos de adquisición no sustituyen esa calibración."),8); }
        }
        // When MeasuredDiffusion is null, the measured row shows the corrected D, so both rows are
        // equal in that case. The context column reflects whether each correction was enabled in
        // the settings.
        layout.Equation(ReportLanguage.Text("D corregido = D medido × fpatrón interno × fT × fviscosidad")); layout.Table([ReportLanguage.Text("Etapa"),ReportLanguage.Text("Valor"),ReportLanguage.Text("Contexto")],[[(ReportLanguage.Text("D medido")),N((d.MeasuredDiffusion ?? d.Diffusion)*1e9),("× 10^-9 m²/s")],[(ReportLanguage.Text("f patrón interno")),N(d.InternalStandardFactor),(settings.UseInternalStandard?ReportLanguage.Text("Patrón confirmado"):ReportLanguage.Text("Sin corrección de patrón interno"))],[(ReportLanguage.Text("f temperatura")),N(d.TemperatureFactor),(settings.UseTemperatureCorrection?ReportLanguage.Text("T resultado / T adquisición"):ReportLanguage.Text("Sin corrección térmica"))],[(ReportLanguage.Text("f viscosidad")),N(d.ViscosityFactor),(settings.CorrectTemperatureViscosity?ReportLanguage.Text("η adquisición / η resultado"):ReportLanguage.Text("Sin corrección por viscosidad"))],[(ReportLanguage.Text("D corregido")),N(d.Diffusion*1e9),("× 10^-9 m²/s")]],[175,133,199]);
        // The internal-standard summary and evidence print only when their text is not empty.
        // Every note stored on the diffusion result prints in stored order.
        if(d.InternalStandardSummary.Length>0) layout.Paragraph(d.InternalStandardSummary,8); if(settings.InternalStandardEvidence.Length>0) layout.Paragraph(ReportLanguage.Text("Evidencia del patrón interno: ")+settings.InternalStandardEvidence,8); foreach(var note in d.Notes) layout.Paragraph(note,8);

        layout.Page(ReportLanguage.Text("Forma, tamaño y masa aparente")); layout.Section(ReportLanguage.Text("Modelos hidrodinámicos equivalentes")); layout.Equation("f = kB T / D     Rh = f / (6 π η)     kB = 1.380649 × 10^-23 J/K");
        // The known model names are mapped to translated labels, and any other name is printed
        // unchanged. Microfriction is translated only for the "Sin corrección" value.
        layout.Paragraph(ReportLanguage.Text("Fricción: ")+N(h.Friction)+ReportLanguage.Text(" kg/s. η se usa en Pa·s y Rh se convierte de metros a Å mediante × 10^10. Modelo de los paneles: ")+(p.SelectedGeometryModel switch { "Esfera"=>ReportLanguage.Text("Esfera"), "Cilindro"=>ReportLanguage.Text("Cilindro"), "Elipsoide"=>ReportLanguage.Text("Elipsoide"), _=>p.SelectedGeometryModel })+ReportLanguage.Text("; microfricción: ")+(p.SelectedMicrofriction=="Sin corrección"?ReportLanguage.Text("Sin corrección"):p.SelectedMicrofriction)+".",8);
        // Widths 100 + 140 + 267 also sum to 507.
        layout.Table([ReportLanguage.Text("Modelo"),ReportLanguage.Text("Parámetros"),ReportLanguage.Text("Dimensiones equivalentes (Å)")],[[(ReportLanguage.Text("Esfera")),"a=b=c","Rh="+N(h.SphereRadiusAngstrom,"F4")],[(ReportLanguage.Text("Cilindro")),"P=a/b="+N(settings.AspectP),$"a={N(h.CylinderAAngstrom,"F4")}; b={N(h.CylinderBAngstrom,"F4")}; Req={N(h.CylinderRadiusAngstrom,"F4")}"],[(ReportLanguage.Text("Elipsoide")),"Q=b/a="+N(settings.AspectQ),$"a={N(h.EllipsoidAAngstrom,"F4")}; b={N(h.EllipsoidBAngstrom,"F4")}; Req={N(h.EllipsoidRadiusAngstrom,"F4")}"]],[100,140,267]);
        layout.Paragraph(ReportLanguage.Text("Q<1: elipsoide prolato; Q>1: oblato; Q=1: límite esférico. Las dimensiones son equivalentes para el modelo; D escalar no determina por sí solo la forma ni el volumen molecular."),8);
        // This section appears only when the trace holds a shape recommendation.
        if(trace.ShapeRecommendation is {} shape) { layout.Section(ReportLanguage.Text("Asignación racional de forma")); layout.Paragraph($"{shape.Classification}{ReportLanguage.Text(". Método: ")}{shape.Evidence.Kind}{ReportLanguage.Text("; fuente: ")}{shape.Evidence.Source}.",9,true);
            layout.Paragraph($"Entradas: {N(shape.Evidence.First)}, {N(shape.Evidence.Second)}, {N(shape.Evidence.Third)} {shape.Evidence.Units}{ReportLanguage.Text(". Anisotropía relativa: ")}{N(shape.RelativeAnisotropy)}. {shape.Diagnostic}",8);
            // The review time uses the round-trip "O" format, so it keeps its full precision and
            // offset.
            layout.Paragraph($"{ReportLanguage.Text("Criterio casi esférico <= ")}{N(shape.Evidence.NearSphereRatio)}; tolerancia axial {N(shape.Evidence.AxialSymmetryTolerancePercent)}{ReportLanguage.Text(" %; deformación pareada ")}{N(shape.PairedAxisDeformationPercent)} %. Flexible: {shape.Evidence.IsFlexibleMolecule}{ReportLanguage.Text("; sólido equivalente aceptado: ")}{shape.Evidence.AcceptEquivalentSolid}{ReportLanguage.Text("; aproximación triaxial: ")}{shape.Evidence.TriaxialApproximation}{ReportLanguage.Text(". Revisión UTC ")}{shape.ReviewedAtUtc:O}.",8);
        }
        // The six rows pair each geometry with the Wirtz and Chen microfriction results, in fixed
        // order.
        layout.Section(ReportLanguage.Text("Microfricción: resultados y convergencia")); layout.Paragraph(ReportLanguage.Text("Radio equivalente del disolvente: ")+N(settings.SolventRadiusAngstrom)+ReportLanguage.Text(" Å. Wirtz y Chen siguen los modelos del programa original; su convergencia numérica no demuestra aplicabilidad molecular."),8); var rows=new[] { (ReportLanguage.Text("Esfera / Wirtz"),h.Wirtz),(ReportLanguage.Text("Esfera / Chen"),h.Chen),(ReportLanguage.Text("Cilindro / Wirtz"),h.CylinderWirtz),(ReportLanguage.Text("Cilindro / Chen"),h.CylinderChen),(ReportLanguage.Text("Elipsoide / Wirtz"),h.EllipsoidWirtz),(ReportLanguage.Text("Elipsoide / Chen"),h.EllipsoidChen)};
        // A model that did not converge shows no radius and prints its diagnostic in the state
        // column instead.
        layout.Table([ReportLanguage.Text("Modelo"),ReportLanguage.Text("Radio (Å) / factor"),ReportLanguage.Text("Estado")],rows.Select(pair=>new[]{pair.Item1,pair.Item2.Converged?N(pair.Item2.RadiusAngstrom,"F4")+" / "+N(pair.Item2.FrictionFactor,"G5"):ReportLanguage.Text("No se presenta un radio"),pair.Item2.Converged?$"{ReportLanguage.Text("Convergió · ")}{pair.Item2.Iterations}{ReportLanguage.Text(" iteraciones")}":ReportLanguage.Text("SIN CONVERGENCIA · ")+pair.Item2.Diagnostic}),[135,155,217]);
        Mass(layout,trace,mass);
        // Starts the identification page; provenance, method sources and limits follow on the same
        // page.
        layout.Page(ReportLanguage.Text("Identificación y procedencia molecular")); Assignments(layout,trace);
        layout.Section(ReportLanguage.Text("Anotaciones del proyecto")); layout.Paragraph(string.IsNullOrWhiteSpace(p.Notes)?ReportLanguage.Text("Sin anotaciones."):p.Notes);
        layout.Section(ReportLanguage.Text("Procedencia de los datos"));
        // An empty provenance list is reported as generated or manual data, not as an acquisition.
        if(p.Provenance.Count==0) layout.Paragraph(ReportLanguage.Text("Sin archivos de origen: ejemplo generado o datos introducidos manualmente. El tipo de datos indicado por el proyecto se conserva y no se presenta como una adquisición experimental."),8);
        // Each source file gets its own block, with Keep(75) requested before its path, hash, size
        // and import time.
        foreach(var source in p.Provenance) { layout.Keep(75); layout.Paragraph(source.Path,8,true); layout.Paragraph("SHA-256: "+source.Sha256,8,false,ReportColor.Muted); layout.Paragraph($"Bytes: {source.Length}{ReportLanguage.Text("; importación UTC: ")}{source.ImportedAtUtc:O}.",8); }
        foreach(var item in p.AppliedCatalog) { layout.Paragraph(ReportLanguage.Text("Catálogo aplicado (")+item.Key+"): "+item.Value.Name,9,true); layout.Paragraph(item.Value.Notes,8); }
        // The parameter history prints only when at least one entry exists.
        if(settings.ScientificParameterHistory.Count>0) { layout.Section(ReportLanguage.Text("Historial de parámetros científicos")); foreach(var entry in settings.ScientificParameterHistory) layout.Paragraph(entry,8); }
        // The input signature and scope key print only for results tied to a saved calculation.
        if(calculation is not null) { layout.Paragraph(ReportLanguage.Text("Firma de entrada del cálculo: ")+calculation.InputSignature,8); layout.Paragraph(ReportLanguage.Text("Rampa / ámbito: ")+calculation.ScopeKey,8); }
        layout.Paragraph(ReportLanguage.Text("Los hashes corresponden a los archivos leídos al importar. Los valores y decisiones editados permanecen en el JSON del proyecto; el informe no los sobrescribe."),8);

        // Fixed method references and a statement of the method's limits; these are not derived
        // from the project data.
        layout.Section(ReportLanguage.Text("Fuentes del método y límites")); layout.Paragraph("Stejskal EO, Tanner JE. Spin Diffusion Measurements: Spin Echoes in the Presence of a Time-Dependent Field Gradient. J Chem Phys 42, 288-292 (1965). DOI: 10.1063/1.1695690.",8); layout.Paragraph("Einstein A. Über die von der molekularkinetischen Theorie der Wärme geforderte Bewegung von in ruhenden Flüssigkeiten suspendierten kleinen Teilchen. Ann Phys 17, 549-560 (1905). DOI: 10.1002/andp.19053220806.",8); layout.Paragraph(ReportLanguage.Text("Implementación y paridad: src/PelbeTor.Core/ScientificEngine.cs y docs/SCIENTIFIC_PARITY.md. Las correcciones de microfricción y forma conservan su procedencia del programa original; no se añade una atribución bibliográfica no verificada."),8); layout.Paragraph(ReportLanguage.Text("El ajuste no sustituye la calibración instrumental ni la validación experimental. Una familia molecular o ventana química es una hipótesis documental; una buena R² no prueba identidad, pureza, monodispersidad ni forma. Las masas de difusión son aparentes bajo el modelo seleccionado."),8);
        // The annex keeps acquisition order and lists every row, including excluded ones.
        layout.Page(ReportLanguage.Text("Anexo: selección y datos del ajuste")); layout.Section(ReportLanguage.Text("Puntos, exclusiones y residuales")); layout.Paragraph(ReportLanguage.Text("Exp. usa el índice original +1. El orden de adquisición se conserva. El estado distingue exclusión manual, automática por ruido y adquisición; no se elimina ninguna fila."),8);
        // The residual is read by the point's position i in trace.Points, not by pt.Index, which
        // is why Validate requires equal lengths. A non-finite residual prints as "excluido". In
        // "b-si" mode a missing b value becomes NaN and prints as "not available".
        layout.Table(["Exp.",fit.CoordinateMode=="b-si"?"b (s/m²)":"g (%)",ReportLanguage.Text("I utilizada"),ReportLanguage.Text("Estado / origen"),"Residual"],trace.Points.Select((pt,i)=>new[]{(pt.Index+1).ToString(CultureInfo.InvariantCulture),N(fit.CoordinateMode=="b-si"?pt.BValueSi??double.NaN:pt.GradientPercent,"G6"),N(pt.Intensity,"G8"),SelectionOrigin(p,trace,pt,tail),double.IsFinite(fit.Residuals[i])?N(fit.Residuals[i],"G6"):ReportLanguage.Text("excluido")}),[36,55,100,216,100]);
        // The tracking table appears only if at least one point has tracking data. Points without
        // tracking get dashes. "original" versus "editada" is decided by exact equality of the
        // used and spectral intensities.
        if(trace.Points.Any(pt=>pt.Tracking is not null)) { layout.Section(ReportLanguage.Text("Máximos originales seguidos en cada espectro")); layout.Paragraph(ReportLanguage.Text("Muestra se presenta en base 1; los índices de array persistidos usan base 0. I espectral es el máximo original y puede diferir de I utilizada. El centro solicitado y la ventana se conservan en el proyecto."),8); layout.Table(["Exp.",ReportLanguage.Text("Muestra"),ReportLanguage.Text("ppm máximo"),ReportLanguage.Text("I espectral"),ReportLanguage.Text("I usada / estado")],trace.Points.Select(pt=>pt.Tracking is {} track?new[]{(pt.Index+1).ToString(CultureInfo.InvariantCulture),(track.SampleIndex+1).ToString(CultureInfo.InvariantCulture),N(track.Ppm,"F6"),N(track.Intensity,"G8"),N(pt.Intensity,"G8")+(pt.Intensity==track.Intensity?" / original":ReportLanguage.Text(" / editada"))}:new[]{(pt.Index+1).ToString(CultureInfo.InvariantCulture),"-",ReportLanguage.Text("Sin posición"),"-",N(pt.Intensity,"G8")}),[36,54,100,125,192]); }
        // Finish runs before Document.Validate, so validation sees the completed document.
        layout.Finish();
        layout.Document.Validate();
        return layout.Document;
    }
    /// <summary>
    /// Labels one annex row. Included points are marked as restored when the tail decision lists
    /// them as kept manually. Excluded points join every reason that applies; for example, a manual
    /// exclusion on a disabled spectrum reads "excluido / manual + adquisición desactivada". With
    /// no reason found, the label falls back to the saved selection.
    /// </summary>
    internal static string SelectionOrigin(WorkspaceState p, TraceState trace, DataPoint point, NoiseTailSelection? tail)
    {
        if(point.Included) return tail?.ManualKeepIndices.Contains(point.Index)==true?ReportLanguage.Text("incluido / restaurado manualmente"):ReportLanguage.Text("incluido");
        // The tail reason counts only while the user has not suppressed the cutoff. The
        // disabled-acquisition reason needs a valid spectrum index.
        var reasons=new List<string>(); if(trace.UserExcludedIndices?.Contains(point.Index)??false) reasons.Add(ReportLanguage.Text("manual")); if(tail is not null&&!tail.SuppressedByUser&&tail.ExcludedIndices.Contains(point.Index)) reasons.Add(ReportLanguage.Text("automático: cola")); if(point.Index>=0&&point.Index<p.Spectra.Count&&!p.Spectra[point.Index].Included) reasons.Add(ReportLanguage.Text("adquisición desactivada"));
        return ReportLanguage.Text("excluido / ")+(reasons.Count>0?string.Join(" + ",reasons):ReportLanguage.Text("selección guardada"));
    }
    /// <summary>
    /// Writes the monitored-peak section: the requested search settings, the reference maximum from
    /// ReportTracking, and tracking counts over all points.
    /// </summary>
    private static void Monitoring(ReportLayout layout,WorkspaceState p,TraceState trace)
    {
        // A missing center or ppm limit is printed as text rather than as a number.
        layout.Paragraph($"{ReportLanguage.Text("Centro solicitado: ")}{(trace.Ppm is {} center?N(center)+" ppm":ReportLanguage.Text("no disponible"))}{ReportLanguage.Text("; búsqueda ±")}{trace.TrackingHalfWindowSamples}{ReportLanguage.Text(" muestras; límite adicional en ppm: ")}{(trace.TrackingMaximumDistancePpm is {} distance?N(distance):ReportLanguage.Text("no aplicado"))}.",8);
        var point=ReportTracking.MonitoredPoint(p,trace);
        // Details print only when the monitored point has tracking data; otherwise a single
        // paragraph says that no maximum is invented.
        if(point?.Tracking is {} marked)
        {
            // The sample is shown one-based and the persisted array index zero-based, side by
            // side.
            layout.Paragraph($"{ReportLanguage.Text("Espectro de referencia: ")}{marked.SpectrumName}{ReportLanguage.Text("; máximo ")}{N(marked.Ppm,"F6")}{ReportLanguage.Text(" ppm; muestra original ")}{marked.SampleIndex+1}{ReportLanguage.Text(" (índice de array ")}{marked.SampleIndex}).",9,true);
            layout.Paragraph($"{ReportLanguage.Text("I espectral original = ")}{N(marked.Intensity)}{ReportLanguage.Text("; I utilizada = ")}{N(point.Intensity)}. {ReportTracking.IntensityState(point)}.",8); layout.Paragraph($"{ReportLanguage.Text("Ventana ")}{N(marked.WindowMinimumPpm,"F6")}-{N(marked.WindowMaximumPpm,"F6")} ppm; {marked.CandidateSampleCount}{ReportLanguage.Text(" candidatos. Archivo: ")}{marked.SpectrumSourcePath}",8);
            // A maximum on either window edge may lie outside the searched window, so the warning
            // is printed in red.
            if(marked.SampleIndex==marked.WindowStartSampleIndex||marked.SampleIndex==marked.WindowEndSampleIndex) layout.Paragraph(ReportLanguage.Text("Máximo en el borde de la ventana: conviene revisar el entorno antes de ampliar o repetir la extracción."),8,true,ReportColor.Red);
        }
        else layout.Paragraph(ReportLanguage.Text("Sin posición espectral original disponible; no se inventa ni interpola un máximo."),8);
        // The counts cover all points, whether included or excluded.
        layout.Paragraph($"{ReportLanguage.Text("Máximos originales disponibles: ")}{trace.Points.Count(pt=>pt.Tracking is not null)}/{trace.Points.Count}{ReportLanguage.Text("; historial de nuevas extracciones: ")}{trace.TrackingHistory.Count}.",8);
    }
    /// <summary>
    /// Writes two independent blocks, the molecular family and the documented peak identity, each
    /// with a fallback sentence when it is absent.
    /// </summary>
    private static void Assignments(ReportLayout layout,TraceState trace)
    {
        layout.Section(ReportLanguage.Text("Zonas moleculares y tipo de molécula")); if(trace.MolecularAssignment is {} family)
        {
            layout.Paragraph(family.FamilyLabel+" · "+family.Status,12,true); layout.Paragraph($"{ReportLanguage.Text("Familia candidata; núcleo ")}{family.Nucleus}{ReportLanguage.Text("; disolvente ")}{family.Solvent}{ReportLanguage.Text("; máximo al etiquetar ")}{N(family.ObservedPpm,"F6")} ppm; zonas {string.Join(", ",family.ZoneIds)}.",8); layout.Paragraph(family.Interpretation,9); layout.Paragraph(family.ShapeGuidance,8); layout.Paragraph(ReportLanguage.Text("Fuentes: ")+string.Join(", ",family.SourceIds)+". "+family.SourceEvidence,8); layout.Paragraph(ReportLanguage.Text("Catálogo molecular SHA-256: ")+family.CatalogSha256,8); layout.Paragraph($"{ReportLanguage.Text("Etiqueta guardada UTC: ")}{family.AssignedAtUtc:O}.",8);
        }
        else layout.Paragraph(ReportLanguage.Text("Sin familia molecular asignada. La zona química no identifica de forma única una molécula."),8);
        layout.Section(ReportLanguage.Text("Identificación del pico · etiqueta documental")); if(trace.PeakAssignment is {} assignment)
        {
            // One hash line is printed for each catalog entry in the assignment.
            layout.Paragraph(assignment.MoleculeTitle+" · "+assignment.Status,11,true); layout.Paragraph($"{ReportLanguage.Text("Núcleo ")}{assignment.Nucleus}{ReportLanguage.Text("; disolvente ")}{assignment.Solvent}{ReportLanguage.Text("; región ")}{assignment.RegionId}: {N(assignment.PublishedMinPpm)}-{N(assignment.PublishedMaxPpm)}{ReportLanguage.Text(" ppm; tolerancia de búsqueda ")}{N(assignment.SearchTolerancePpm)} ppm.",8); layout.Paragraph($"{ReportLanguage.Text("Sitio: ")}{(assignment.PublishedSite.Length>0?assignment.PublishedSite:ReportLanguage.Text("no publicado"))}{ReportLanguage.Text("; multiplicidad: ")}{(assignment.PublishedMultiplicity.Length>0?assignment.PublishedMultiplicity:ReportLanguage.Text("no publicada"))}{ReportLanguage.Text("; compañeras seguidas ")}{assignment.MatchedCompanionCount}/{assignment.ExpectedCompanionCount}.",8); layout.Paragraph($"{ReportLanguage.Text("Fuente: ")}{assignment.SourceTitle}; DOI: {assignment.SourceDoi}; {assignment.SourceLocator}.",8);layout.Paragraph(assignment.SourceConditions,8);layout.Paragraph(assignment.Checks,8); foreach(var pair in assignment.CatalogSha256) layout.Paragraph(ReportLanguage.Text("Catálogo ")+pair.Key+"; SHA-256: "+pair.Value,8);
        }
        else layout.Paragraph(ReportLanguage.Text("Sin identidad documental asignada."),8);
    }
    /// <summary>
    /// Writes the mass section from the result chosen by CurrentMass. A null mass prints the
    /// not-calculated notice and returns early.
    /// </summary>
    private static void Mass(ReportLayout layout,TraceState trace,MolecularMassResult? mass)
    { layout.Section(ReportLanguage.Text("Masa molecular aparente estimada")); if(mass is null){layout.Paragraph(ReportLanguage.Text("No calculada para este resultado. Selecciona y revisa un modelo explícito antes de convertir difusión en masa."),9); return;}
        // HighDilution with the Ps curve is labelled PS; any other HighDilution curve is labelled
        // PPG. Every other method gets the common-model label.
        string method=mass.Method==MolecularMassMethod.HighDilution?ReportLanguage.Text("Alta dilución · ")+(mass.Curve==MolecularMassCurve.Ps?ReportLanguage.Text("PS (poliestireno)"):ReportLanguage.Text("PPG (polipropilenglicol)")):ReportLanguage.Text("A concentración · modelo común original (origen PS)");
        // The Da value is shown only when an estimate is available, and that branch unwraps
        // MassDa. Otherwise the status text is shown in red; unlisted statuses read "result not
        // available".
        var status=mass.Status switch{MolecularMassStatus.DiscontinuityGap=>ReportLanguage.Text("hueco de la ley discontinua"),MolecularMassStatus.OutsideNumericalSupport=>ReportLanguage.Text("fuera del soporte numérico"),MolecularMassStatus.Disabled=>ReportLanguage.Text("estimación desactivada"),_=>ReportLanguage.Text("resultado no disponible")}; layout.Paragraph(mass.IsEstimateAvailable?N(mass.MassDa!.Value,"G7")+" Da · "+method:$"{ReportLanguage.Text("Sin estimación publicable: ")}{status}. {method}.",12,true,mass.IsEstimateAvailable?ReportColor.Accent:ReportColor.Red); layout.Paragraph(ReportLanguage.Text("Masa aparente inferida de una difusión escalar: no equivale a Mn, Mw ni determina dispersidad. No es una medida directa de masa molecular."),8,true);
        // Optional declared masses and K print "no indicado" or the family-model text when null.
        layout.Equation(mass.Equation); layout.Paragraph($"{ReportLanguage.Text("D efectivo=")}{N(mass.EffectiveDiffusion*1e9)} × 10^-9 m²/s; T={N(mass.EffectiveTemperatureKelvin)} K; η={N(mass.EffectiveViscosityMilliPascalSeconds)} mPa·s. Producto calibrado D[10^-9 m²/s] × η[Pa·s] = {N(mass.DiffusionTimesViscosity)}{ReportLanguage.Text(". Razón másica soluto/disolvente=")}{N(mass.ConcentrationRatio)}.",8); if(trace.MolecularMassSettings is {} massSettings) layout.Paragraph($"{ReportLanguage.Text("Parámetros declarados: disolvente ")}{massSettings.DeclaredSolvent}{ReportLanguage.Text("; soluto ")}{massSettings.SoluteMassMg?.ToString("G7",CultureInfo.InvariantCulture)??ReportLanguage.Text("no indicado")}{ReportLanguage.Text(" mg; disolvente ")}{massSettings.SolventMassMg?.ToString("G7",CultureInfo.InvariantCulture)??ReportLanguage.Text("no indicado")}{ReportLanguage.Text(" mg; ley ")}{massSettings.ConcentrationLaw}{ReportLanguage.Text("; exponente ")}{N(massSettings.ConcentrationExponent)}; K={massSettings.ConstantK?.ToString("G7",CultureInfo.InvariantCulture)??ReportLanguage.Text("modelo de familia")}{ReportLanguage.Text(". Fuente de parámetros: ")}{massSettings.ParameterSource}.",8);
        // The infinite-dilution line appears only when that value exists; a null κ prints as not
        // available.
        if(mass.InfiniteDilutionDiffusion is {} infinite) layout.Paragraph($"{ReportLanguage.Text("D a dilución infinita estimado=")}{N(infinite*1e9)} × 10^-9 m²/s; κ={mass.ConcentrationKappa?.ToString("G7",CultureInfo.InvariantCulture)??ReportLanguage.Text("no disponible")}.",8);
        layout.Paragraph($"{ReportLanguage.Text("Pendiente log10: ")}{N(mass.Log10Slope)}{ReportLanguage.Text("; intercepto: ")}{N(mass.Log10Intercept)}{ReportLanguage.Text(". Soporte numérico: ")}{N(mass.NumericalMinimumMassDa)}-{N(mass.NumericalMaximumMassDa)}{ReportLanguage.Text(" Da; no representa un intervalo de validación química.")}",8);
        // Warnings print in red. Null uncertainty bounds print as "-".
        foreach(string step in mass.CalculationSteps) layout.Paragraph(step,8); foreach(string warning in mass.Warnings) layout.Paragraph(warning,8,true,ReportColor.Red); if(mass.PartialUncertainty is {} uncertainty) layout.Paragraph($"{ReportLanguage.Text("Incertidumbre parcial: SE relativo D=")}{N(uncertainty.RelativeDiffusionStandardError)}{ReportLanguage.Text("; SE masa=")}{uncertainty.MassStandardErrorDa?.ToString("G7",CultureInfo.InvariantCulture)??ReportLanguage.Text("no disponible")}{ReportLanguage.Text(" Da; límites ")}{uncertainty.LowerMassDa?.ToString("G7",CultureInfo.InvariantCulture)??"-"}{ReportLanguage.Text(" a ")}{uncertainty.UpperMassDa?.ToString("G7",CultureInfo.InvariantCulture)??"-"} Da. {uncertainty.Basis}{ReportLanguage.Text(" Calibración incluida: ")}{uncertainty.IncludesCalibrationUncertainty}.",8);
        // The mass curve is drawn only when the estimate is available and its log10 slope and
        // intercept exactly equal the built-in profile for the same method and curve, so custom
        // coefficients never get the chart.
        if(mass.IsEstimateAvailable&&trace.MolecularMassSettings is {} massCurveSettings&&mass.Log10Slope==MolecularMassCatalog.BuiltIn.Profile(mass.Method,mass.Curve).Log10Slope&&mass.Log10Intercept==MolecularMassCatalog.BuiltIn.Profile(mass.Method,mass.Curve).Log10Intercept) layout.MassCurve(mass,massCurveSettings);
        layout.Paragraph(ReportLanguage.Text("Revisión de aplicabilidad requerida: ")+mass.RequiresApplicabilityReview+ReportLanguage.Text(". Evaluado UTC: ")+mass.EvaluatedAtUtc.ToString("O"),8);
        layout.Paragraph(ReportLanguage.Text("Catálogo de masa SHA-256: ")+mass.SourceCatalogSha256,8);
        // Each source prints three paragraphs: citation, conditions with verification, then local
        // path with hash.
        foreach(var source in mass.Sources)
        {
            layout.Paragraph($"{source.Id}: {source.Title}; {source.Locator}; DOI {source.Doi}; {source.Url}",8);
            layout.Paragraph(source.Conditions+" "+source.Verification,8);
            layout.Paragraph(ReportLanguage.Text("Fuente local: ")+source.LocalPath+"; SHA-256: "+source.Sha256,8);
        }
    }
}
