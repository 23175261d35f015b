using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.IO;
using PelbeTor.Core.Storage;
using Microsoft.Win32;
using PelbeTor.Desktop.Controls;
using PelbeTor.Desktop.Infrastructure;

namespace PelbeTor.Desktop;

public sealed class RampConfiguration
{
    public AnalysisSettings Settings { get; set; } = new();
    public Dictionary<string, string> InputText { get; set; } = new();
    public Dictionary<string, CatalogEntry> AppliedCatalog { get; set; } = new();
}

public sealed class ResonanceCalculation
{
    public FitResult? Fit { get; set; }
    public DiffusionResult? Diffusion { get; set; }
    public HydrodynamicResult? Hydro { get; set; }
    public DateTimeOffset CalculatedAtUtc { get; set; }
    public string EngineVersion { get; set; } = "unknown-legacy";
    public string ScopeKey { get; set; } = "";
    public string ScopeLabel { get; set; } = "";
    public string InputSignature { get; set; } = "";
    public string FitInputSignature { get; set; } = "";
    public AnalysisSettings Settings { get; set; } = new();
    public string Error { get; set; } = "";
    public MolecularMassResult? MolecularMass { get; set; }
    public MolecularMassSettings? MolecularMassSettings { get; set; }
    public string MolecularMassSettingsSignature { get; set; } = "";
}

// Compiler-generated closure classes (decompiled lambdas of WorkspaceViewModel), kept out of the build:
// the real methods they came from are the members of the other pieces. LEGACY_CLOSURE_CLASSES is never defined.
#if LEGACY_CLOSURE_CLASSES
public sealed partial class WorkspaceViewModel : ObservableObject
{
    private sealed partial class ec
    {
        internal PlotAnnotation bpt(ResonanceRow row, int i)
        {
            var trace = row.Model;
            var result = key == null ? null : bpr.ValidCalculation(trace, key);
            var values = new List<string>();
            var geometryModel = trace.ShapeRecommendation?.SelectedGeometryModel ?? bpr.selectedGeometryModel;
            // A status override only applies when exactly one group is displayed and that group
            // does not allow attenuation; with several displayed groups the status falls back to
            // the result-based messages below.
            var status = displayed.Length == 1 && !bpr.GroupAllowsAttenuation(displayed[0])
                ? bpr.AcquisitionStatus(displayed[0])
                : null;
            // All three parts are required for the full card; a result with D and fit but no Hydro
            // falls through to the partial branch.
            if (result?.Diffusion is { } diffusion && result.Hydro is { } hydro && result.Fit is { } fit)
            {
                // D is stored in m²/s and multiplied by 1e9 for display, e.g. 2.5e-10 becomes
                // 0.2500 ×10⁻⁹ m²/s.
                values.Add($"D = {F(diffusion.Diffusion * 1e9, "F4")} ×10⁻⁹ m²/s");
                values.Add($"Rh = {F(hydro.SphereRadiusAngstrom, "F3")} Å · Stokes–Einstein");
                if (trace.MolecularMass is { IsEstimateAvailable: true } mass
                    && mass.EffectiveDiffusion == diffusion.Diffusion)
                {
                    values.Add($"M aparente = {F(mass.MassDa!.Value, "G5")} Da · " +
                               $"{(mass.Method == MolecularMassMethod.Concentration ? "concentración" :
                                   (mass.Curve == MolecularMassCurve.PsHighDilution ? "PS alta dilución" : "PPG alta dilución"))}");
                }
                values.Add($"R² = {F(fit.RSquared, "F5")} · {fit.Count} puntos incluidos");
                if (geometryModel == "Cilindro")
                {
                    values.Add($"Cilindro · P = {F(result.Settings.AspectP, "G6")}");
                    values.Add($"a = {F(hydro.CylinderAAngstrom, "F3")} Å · b = {F(hydro.CylinderBAngstrom, "F3")} Å");
                    values.Add($"Radio equivalente = {F(hydro.CylinderRadiusAngstrom, "F3")} Å");
                }
                else if (geometryModel == "Elipsoide")
                {
                    values.Add($"Elipsoide · Q = {F(result.Settings.AspectQ, "G6")}");
                    values.Add($"a = {F(hydro.EllipsoidAAngstrom, "F3")} Å · b = {F(hydro.EllipsoidBAngstrom, "F3")} Å");
                    values.Add($"Radio equivalente = {F(hydro.EllipsoidRadiusAngstrom, "F3")} Å");
                }
                else values.Add("Forma: esfera");
                if (bpr.SelectedMicrofriction != "Sin corrección")
                {
                    // Pattern order matters: the geometry-specific pairs must precede the
                    // catch-all "Wirtz" arm, and any other microfriction name falls to Chen.
                    var correction = (geometryModel, bpr.SelectedMicrofriction) switch
                    {
                        ("Cilindro", "Wirtz") => hydro.CylinderWirtz,
                        ("Cilindro", "Chen") => hydro.CylinderChen,
                        ("Elipsoide", "Wirtz") => hydro.EllipsoidWirtz,
                        ("Elipsoide", "Chen") => hydro.EllipsoidChen,
                        (_, "Wirtz") => hydro.Wirtz,
                        _ => hydro.Chen,
                    };
                    values.Add($"Microfricción · {bpr.SelectedMicrofriction}");
                    // An unconverged correction shows its diagnostic instead of a radius, so no
                    // value from a failed iteration reaches the card.
                    if (correction.Converged)
                    {
                        values.Add($"Radio corregido = {F(correction.RadiusAngstrom, "F3")} Å");
                        values.Add($"Factor = {F(correction.FrictionFactor, "F4")} · {correction.Iterations} iteraciones");
                    }
                    else
                        values.Add(correction.Diagnostic);
                }
                else values.Add("Microfricción: sin corrección");
                var group = bpr.AcquisitionGroups.FirstOrDefault(g => g.Key == result.ScopeKey);
                if (group != null)
                    values.Add($"{(group.RampIndex > 0 ? $"Rampa {group.RampIndex}" : "Bloque de adquisición")} · {group.SpectrumNames.Count} espectros");
            }
            else if (result?.Diffusion is { } partial && result.Fit is { } partialFit)
            {
                // Full D can already be documented while hydrodynamic conversion
                // remains blocked by viscosity. Keep that partial scientific
                // result visible instead of collapsing the card to the generic
                // “calculation pending” state.
                values.Add($"D = {F(partial.Diffusion * 1e9, "F4")} ×10⁻⁹ m²/s");
                values.Add($"R² = {F(partialFit.RSquared, "F5")} · {partialFit.Count} puntos incluidos");
                values.Add("Rh, forma y masa pendientes: falta viscosidad documentada. No se adopta la del agua.");
            }
            if (result?.Diffusion != null && result.Settings.AppliedProbeProfile is { } appliedProbe)
            {
                // The hash is shortened to its first 12 characters, so ProfileSha256 must hold at
                // least 12 characters or the range throws.
                values.Add($"Sonda: {appliedProbe.Profile.Name} · r{appliedProbe.Profile.Revision} · {(appliedProbe.Mode == "reference" ? "referencia literal" : "G absoluto")} · SHA {appliedProbe.ProfileSha256[..12]}… (informe)");
            }
            var peak = bpr.AnnotationPeakLabel(trace);
            // Inserted at index 2 so the peak label sits after D and Rh; Math.Min keeps the index
            // valid when fewer than two lines exist, e.g. a card with no result inserts at 0.
            if (peak.Length > 0) values.Insert(Math.Min(2, values.Count), peak);
            var candidates = bpr.AnnotationPeakCandidates(trace);
            if (candidates.Length > 0) values.Add(candidates);
            var tracking = bpr.MonitorPoint(trace)?.Tracking;
            var zone = bpr.AnnotationZoneLabel(trace);
            if (zone.Length > 0) values.Add(zone);
            // X uses Ppm! so a trace reaching this method must have a ppm value.
            return new PlotAnnotation
            {
                Id = trace.Id,
                X = trace.Ppm!.Value,
                MonitorX = tracking?.Ppm,
                MonitorY = tracking?.Intensity,
                MonitorSpectrumName = tracking?.SpectrumName ?? "",
                MonitorInfo = tracking is null
                    ? ""
                    : $"Máximo original dentro de ±{tracking.HalfWindowSamples} muestras del centro {F(trace.Ppm!.Value, "F5")} ppm; muestra {tracking.SampleIndex + 1}.",
                Title = $"{trace.Name} · {F(trace.Ppm!.Value, "F3")} ppm",
                Color = colors[i % colors.Length],
                HasResult = result?.Diffusion != null,
                Lines = values,
                Status = status ?? (result?.Error.Length > 0 ? result.Error
                    : key == null ? "Elige una rampa antes de calcular."
                    : bpr.ScopeForTrace(trace) == null ? "Incluye puntos de rampas distintas. Revisa la selección de esta resonancia."
                    : result?.Diffusion == null ? "Pendiente de cálculo para esta selección."
                    : result.Hydro == null ? "D calculado · Rh pendiente de viscosidad."
                    : "Estimaciones según los parámetros indicados.")
            };
        }
    }
    private sealed class ed
    {
        public ResonanceCalculation result;

        internal bool bpu(AcquisitionGroup g)
        {
            return g.Key == result.ScopeKey;
        }
    }
    private sealed class et
    {
        public TraceState trace;
        public PeakObservation primary;
        public IReadOnlyList<PeakObservation> observations;

        internal bool bqn(PeakObservation o)
        {
            return o.Id == trace?.Id;
        }

        internal MultiPeakCandidateEvidence bqo(PeakMatch match)
        {
            return ResultDiagnostics.EvaluateCandidate(match, primary, observations, null);
        }
    }
    private sealed class eu
    {
        public string scope;

        internal bool bqp(AcquisitionGroup g)
        {
            return g.Key == scope;
        }
    }
    private sealed class ev
    {
        public string scope;
        public HashSet<string> names;

        internal bool bqq(AcquisitionGroup g)
        {
            return g.Key == scope;
        }

        internal bool bqr((SpectrumRow Spectrum, int Index) s)
        {
            return s.Spectrum.Included && (names == null || names.Contains(s.Spectrum.Name));
        }
    }
    private sealed class ew
    {
        public int preferred;

        internal bool bqs((PeakTrackingResult Result, int Index) p)
        {
            return p.Index == preferred;
        }
    }
    private sealed class ey
    {
        public (SpectrumRow Spectrum, int Index) spectrum;

        internal bool bqt(DataPoint p)
        {
            return p.Index == spectrum.Index;
        }
    }
    private sealed class fw
    {
        public AttenuationInspectionSnapshot inspection;

        internal AttenuationComponentRow bss(OverlapComponent component, int index)
        {
            return new()
            {
                Component = ReviewText("Componente ", "Component ") + (index + 1),
                Slope = F(-component.Rate * inspection.PlotToAnalysisScale, "G6"),
                Fraction = F(component.Fraction * 100, "G5") + " %",
                FractionError = component.FractionStandardError is { } f ? F(f * 100, "G5") + " pp" : "—",
                Diffusion = inspection.Result.AxisKind == OverlapAxisKind.Logarithmic
                    ? Optional(component.Diffusion) : ReviewText("Pendiente de b", "Awaiting b"),
                RateError = component.RateStandardError is { } r
                    ? Optional(r * inspection.PlotToAnalysisScale) : "—"
            };
        }
    }
    private sealed class fx
    {
        public WorkspaceViewModel bst;
        public string scope;

        internal AttenuationResonanceRow bsu(ResonanceRow row)
        {
            var trace = row.Model;
            Core.DataPoint[] points = [.. bst.ScopePoints(trace, scope)];
            var request = bst.TryAttenuationInspectionRequest(trace);
            var result = request is null ? null : bst.CurrentInspectionFor(request)?.Result;
            var key = request is null ? null : request.Key + "|" + request.Signature;
            var pending = key is not null && bst.pendingAttenuationInspections.ContainsKey(key);
            // These counters are incremented as a side effect of building each row, so they must
            // be reset before the rows are rebuilt or the totals accumulate.
            if (result is not null) bst.currentAttenuationReviews++;
            if (pending) bst.activeAttenuationReviews++;
            // State precedence: a current result wins over a running job, and a cached entry under
            // the same key but another signature means the inputs changed.
            var state = result is not null ? ReviewText("Vigente", "Current")
                : pending ? ReviewText("En curso", "Running")
                : request is null ? ReviewText("No disponible", "Unavailable")
                : bst.failedAttenuationInspections.ContainsKey(key!) ? ReviewText("Error · reintentar", "Error · retry")
                : bst.attenuationInspectionCache.ContainsKey(request.Key) ? ReviewText("Selección modificada", "Inputs changed")
                : ReviewText("Pendiente", "Pending");
            return new()
            {
                TraceId = trace.Id,
                Resonance = row.Display,
                State = state,
                Proposal = result is null ? "—" : CompactInspectionStatus(result),
                Fractions = result?.ResolvedComponentCount > 0
                    ? string.Join(" / ", result.Components.Select(c => F(c.Fraction * 100, "G4") + " %")) : "—",
                Curvature = result is null ? "—"
                    : Optional(result.Curvature.ObservedQuadraticCurvature) + " · SE " + Optional(result.Curvature.ObservedQuadraticStandardError),
                Selection = $"{points.Count(p => p.Included)} / {points.Length}"
            };
        }
    }
    private sealed class fy
    {
        public AttenuationInspectionSnapshot inspection;
        public List<PlotSeries> overlay;
        public Func<OverlapObservation, double> bsv;
        public Func<OverlapObservation, double> bsw;
        public Func<double, double> bsx;

        internal double bsy(OverlapObservation p)
        {
            return p.X / inspection.PlotToAnalysisScale;
        }

        internal double bsz(OverlapObservation p)
        {
            return Math.Log(p.Intensity / inspection.NormalizationIntensity);
        }
        internal void bta(OverlapFitDiagnostics fit, string name, Color color, ref fz state)
        {
            if (fit == null) return;

            // Observations and predictions are matched by index; points past the prediction array,
            // non-finite X and non-positive predictions are dropped because the log needs a
            // positive argument.
            var rows = state.observations
                .Select((point, index) => (point, index))
                .Where(row => double.IsFinite(row.point.X) &&
                              row.index < fit.PredictedIntensities.Length &&
                              fit.PredictedIntensities[row.index] is > 0)
                .OrderBy(row => row.point.X)
                .ToArray();
            // With no plottable point, no series is added rather than an empty one.
            if (rows.Length == 0) return;

            overlay.Add(new PlotSeries
            {
                Name = name,
                X = rows.Select(row => row.point.X / inspection.PlotToAnalysisScale).ToArray(),
                Y = rows.Select(row => Math.Log(
                    fit.PredictedIntensities[row.index]!.Value / inspection.NormalizationIntensity)).ToArray(),
                Color = color,
                StrokeWidth = 1.7
            });
        }

        internal double btc(double value)
        {
            return value / inspection.PlotToAnalysisScale;
        }
    }
    private sealed class gc
    {
        public OverlapComponent component;
        public double reference;
        public WorkspaceViewModel.fy bth;

        internal double bti(double value)
        {
            // The component line in log space: ln(A/I0) minus rate times the distance from the
            // reference X.
            return Math.Log(component.Amplitude / bth.inspection.NormalizationIntensity) - component.Rate * (value - reference);
        }
    }
    private sealed class gg
    {
        public HashSet<string> names;
        public WorkspaceViewModel bts;
        public HashSet<string> affectedNames;
        public Func<PelbeTor.Core.IO.AcquisitionGroup, bool> btt;
        public Func<DataPoint, bool> btu;

        internal bool btv(PelbeTor.Core.IO.AcquisitionGroup g)
        {
            return g.SpectrumNames.Any(names.Contains);
        }

        internal bool btw(PelbeTor.Core.IO.AcquisitionGroup g)
        {
            return !bts.RampConfigurations.ContainsKey(g.Key);
        }

        internal bool btx(DataPoint p)
        {
            // The index is bounds-checked before looking up the spectrum name, so out-of-range
            // points are never treated as affected.
            return p.Index >= 0 && p.Index < bts.Spectra.Count && affectedNames.Contains(bts.Spectra[p.Index].Name);
        }
    }
    private sealed class gh
    {
        public AcquisitionGroup group;
    }
    private struct fz
    {
        public IReadOnlyList<OverlapObservation> observations;
    }
}
#endif
public sealed class AcquisitionHeaderHeightConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A missing or non-finite height falls back to 96, which the clamp keeps at the minimum.
        double measured = value is double d && double.IsFinite(d) ? d : 96d;
        // 450 is reserved for the rest of the layout, e.g. a measured 600 gives 150, and the
        // result stays within 96–270.
        return Math.Clamp(measured - 450d, 96d, 270d);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public static class AcquisitionPresentation
{
    public static string Classification(string value) => value switch
    {
        "diffusion-series-candidate" => "Serie de difusión candidata",
        "diffusion-map" => "Mapa D · sólo exploración",
        "spectral-2d" => "2D espectroscópico · sólo exploración",
        "unclassified-2rr" => "Eje indirecto sin confirmar",
        "processing-padding" => "Relleno del procesado",
        "one-dimensional-series" => "Espectros 1D asociados",
        _ => "Adquisición por revisar"
    };

    public static string Summary(AcquisitionGroup group)
    {
        // Only the "bruker-" prefix is stripped; an empty remainder is shown as "Serie".
        var source = group.SourceKind.Replace("bruker-", "");
        if (string.IsNullOrWhiteSpace(source)) source = "Serie";
        string axis = group.AcquisitionPaths.Count > 0
            ? Path.GetFileName(group.AcquisitionPaths[0])
            : group.SpectrumNames.FirstOrDefault() ?? "Sin espectros";
        // With several acquisition paths the label shows a first–last range.
        if (group.AcquisitionPaths.Count > 1)
            axis = axis + "–" + Path.GetFileName(group.AcquisitionPaths[^1]);
        // Row numbers are taken from the last " / " segment of the first and last spectrum names,
        // only for 2rr sources.
        string rows = group.SourceKind == "bruker-2rr" && group.SpectrumNames.Count > 0
            ? " · filas " + group.SpectrumNames[0].Split(" / ")[^1] + "–" +
              group.SpectrumNames[^1].Split(" / ")[^1]
            : "";
        return $"{source} · pdata {group.ProcessingNumber?.ToString() ?? "—"} · {axis}{rows} · {group.SpectrumNames.Count} espectros";
    }

    public static string Unit(GradientListUnit? value) => value switch
    {
        GradientListUnit.Percent => "%",
        GradientListUnit.Fraction => "Fracción (1 = 100 %)",
        GradientListUnit.GaussPerCentimeter => "G/cm",
        GradientListUnit.TeslaPerMeter => "T/m",
        _ => "Sin declarar"
    };
}
public sealed class AcquisitionGroupLabelConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is AcquisitionGroup group ? AcquisitionPresentation.Summary(group) : "";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
