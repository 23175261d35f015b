/*
 * Builds a read-only scientific review of the selected resonance for the displayed acquisition
 * scope, and opens the dialog that shows it. For every included spectrum in the scope, tracked
 * maxima are collected into peak observations. The primary observation is matched against the peak
 * library, and the selected fit is run through result diagnostics. Every saved calculation of
 * every resonance becomes a comparison row, checked against the displayed result's declared
 * conditions. The helpers resolve nucleus and solvent per scope and choose Spanish or English
 * text.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.IO;
using PelbeTor.Core.Storage;
using PelbeTor.Desktop.Dialogs;
using PelbeTor.Desktop.Infrastructure;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace PelbeTor.Desktop;

public sealed partial class WorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Point indices are de-duplicated and sorted before out-of-range ones are dropped, so points
    /// [3, 1, 3, -1] with four spectra give [1, 3]. Provenance and acquisition entries are sorted
    /// ordinally, so the object's content does not depend on collection order.
    /// </summary>
    private object CalculationSourceContext(TraceState trace, string scopeKey) => new { Points = ScopePoints(trace, scopeKey).Select(p => p.Index).Distinct().Order().ToArray().Where(i => i >= 0 && i < Spectra.Count).Select(i => new { i, Spectra[i].Model.Name, Spectra[i].Model.SourcePath, Spectra[i].Model.Acquisition, Samples=Spectra[i].Model.Ppm.Length, Values=Spectra[i].Model.Intensity.Length }).ToArray(), Provenance=Provenance.OrderBy(p=>p.Path, StringComparer.Ordinal).Select(p=>new { p.Path, p.Sha256, p.Length }).ToArray(), Acquisition=AcquisitionMetadata.OrderBy(p=>p.Key, StringComparer.Ordinal).ToArray() };
    /// <summary>
    /// Points without tracking are skipped, so a scope with no tracked points gives true. Any
    /// tracked point whose spectrum or sample index is out of range, or whose stored ppm or
    /// intensity differs from the current arrays, gives false.
    /// </summary>
    private bool OriginalTrackedSamplesMatch(TraceState trace, string scopeKey) { foreach (var point in ScopePoints(trace, scopeKey)) { var tracking = point.Tracking; if (tracking is null) continue; if (point.Index < 0 || point.Index >= Spectra.Count) return false; var spectrum = Spectra[point.Index].Model; if (tracking.SampleIndex < 0 || tracking.SampleIndex >= spectrum.Ppm.Length || tracking.SampleIndex >= spectrum.Intensity.Length || spectrum.Ppm[tracking.SampleIndex] != tracking.Ppm || spectrum.Intensity[tracking.SampleIndex] != tracking.Intensity) return false; } return true; }
    /// <summary>
    /// Spanish is the default; English is used only when the language is exactly "en".
    /// </summary>
    private static string ReviewText(string es, string en) => PelbeTor.Core.UiText.Language == "en" ? en : es;
    /// <summary>
    /// A null calculation gives an empty string; otherwise the result is the uppercase hex SHA-256
    /// of the input signature, mass settings signature, diffusion, radius and mass, serialized with
    /// the shared store options.
    /// </summary>
    private static string ReviewResultSignature(ResonanceCalculation? calculation) => calculation is null ? "" : Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { calculation.InputSignature, calculation.MolecularMassSettingsSignature, Diffusion=(double?)calculation.Diffusion?.Diffusion, Radius=(double?)calculation.Hydro?.SphereRadiusAngstrom, MassDa=(double?)calculation.MolecularMass?.MassDa }, JsonFileStore.SerializerOptions)));
    public void OpenScientificReview()
    {
        var dialog = new ScientificReviewDialog(this);
        var owner = System.Windows.Application.Current?.MainWindow;
        // Owner is set only when an application main window exists, and never to the dialog
        // itself, since a window cannot own itself.
        if (owner is not null && !ReferenceEquals(owner, dialog)) dialog.Owner = owner;
        dialog.ShowDialog();
    }
    public ScientificReviewSnapshot BuildScientificReview()
    {
        var trace = SelectedResonance?.Model;
        // An empty scope means no single ramp is displayed; later steps test its length to choose
        // the status text and disable evidence editing.
        var scope = DisplayedScopeKey() ?? "";
        var selectedResult = trace?.Calculations.GetValueOrDefault(scope);
        // A stored result counts as current only when ValidCalculation also accepts the trace for
        // this scope.
        bool current = trace is not null && selectedResult is not null && ValidCalculation(trace, scope) is not null;
        var observations = scope.Length > 0 ? ReviewPeakObservations(scope) : Array.Empty<PeakObservation>();
        var primary = observations.FirstOrDefault(o => o.Id == trace?.Id);
        // Library matching runs only when the primary observation has a tracked maximum and a peak
        // context exists; the tracked ppm of all observations are passed as the other observed
        // peaks.
        var candidateMatches = primary?.Tracking is not null && HasPeakContext
            ? PeakMatching.Find(PeakLibrary, primary.Tracking.Ppm,
                PeakReferenceNucleus,
                PeakReferenceSolvent,
                observations.Where(o => o.Tracking is not null).Select(o => o.Tracking!.Ppm).ToArray())
            : Array.Empty<PeakMatch>();
        // A non-current result still gets fit diagnostics, but its diffusion and hydrodynamic
        // values are withheld so stale numbers are not inspected.
        var diagnostics = selectedResult?.Fit is null || trace is null ? null
            : ResultDiagnostics.Inspect(
                trace.Points,
                selectedResult.Fit,
                current ? selectedResult.Diffusion : null,
                current ? selectedResult.Hydro : null,
                trace.NormalizationIntensity);
        var comparisonRows = new List<SavedRampReviewRow>();
        foreach (var row in Resonances)
        {
            var t = row.Model;
            // Without a result for the displayed scope, the resonance falls back to its first
            // calculation that has a diffusion value, taken in dictionary order, as the comparison
            // reference.
            var displayedCalculation = t.Calculations.GetValueOrDefault(scope)
                ?? t.Calculations.Values.FirstOrDefault(c => c.Diffusion is not null);
            // Saved calculations are ordered ordinally by scope label so rows keep a stable order.
            foreach (var saved in t.Calculations.Values.OrderBy(c => c.ScopeLabel, StringComparer.Ordinal))
            {
                // Validity is checked only against the displayed scope, so rows for any other
                // scope are always marked unverified.
                bool isCurrent = saved.ScopeKey == scope && ValidCalculation(t, scope) is not null;
                var comparison = displayedCalculation is null ? null
                    : ResultDiagnostics.CompareContexts(
                        displayedCalculation.Settings, saved.Settings,
                        ReviewContext(displayedCalculation.ScopeKey, true),
                        ReviewContext(displayedCalculation.ScopeKey, false),
                        ReviewContext(saved.ScopeKey, true),
                        ReviewContext(saved.ScopeKey, false));
                // Differences come first, then unknowns with a trailing " ?": differences ["T"]
                // and unknowns ["solvent"] give "Review: T, solvent ?".
                string context = comparison is null ? ReviewText("Sin referencia de comparación", "No comparison reference") : comparison.Compatible ? ReviewText("Condiciones declaradas compatibles", "Declared conditions compatible") : ReviewText("Revisar: ", "Review: ") + string.Join(", ", comparison.Differences.Concat(comparison.Unknowns.Select(x => x + " ?")));
                // The mass note is appended only when both calculations have a mass result and
                // their mass settings signatures differ.
                if (displayedCalculation?.MolecularMass is not null && saved.MolecularMass is not null && displayedCalculation.MolecularMassSettingsSignature != saved.MolecularMassSettingsSignature) context += " · " + ReviewText("Masa: modelo o parámetros distintos", "Mass: model or parameters differ");
                var s = saved.Settings;
                var mass = saved.MolecularMass;
                // MassDa is read with ! because the estimate is treated as present whenever
                // IsEstimateAvailable is true.
                string massText = mass is null || !mass.IsEstimateAvailable ? "—" : $"{F(mass.MassDa!.Value, "G5")} Da · {mass.Method} / {mass.Curve}";
                // Diffusion is scaled by 1e9 to match the ×10⁻⁹ suffix, so 2.1e-10 shows as 0.21.
                // The gradient shown is the applied probe Gmax when a probe profile exists,
                // otherwise the settings gradient.
                comparisonRows.Add(new()
                {
                    Resonance = t.Name, TraceId = t.Id, Scope = saved.ScopeLabel,
                    Ppm = t.Ppm is { } ppm ? F(ppm, "F5") : "—",
                    D = saved.Diffusion is { } D ? $"{F(D.Diffusion * 1e9, "G6")} ×10⁻⁹" : "—",
                    Rh = saved.Hydro is { } Hd ? $"{F(Hd.SphereRadiusAngstrom, "G6")} Å" : "—",
                    Mass = massText,
                    Conditions = $"{ReviewContext(saved.ScopeKey, true)} / {ReviewContext(saved.ScopeKey, false)} · {F(s.TemperatureKelvin,"G6")} K · {F(s.ViscosityMilliPascalSeconds,"G6")} mPa·s · {s.Sequence}/{s.Shape} · δ={F(s.DeltaMilliseconds,"G6")} ms · Δ={F(s.BigDeltaMilliseconds,"G6")} ms\n{saved.Diffusion?.Method} · sonda {s.AppliedProbeProfile?.Profile.Name ?? "—"} · G={F(s.AppliedProbeProfile?.AppliedGmaxTeslaPerMeter ?? s.GradientTeslaPerMeter,"G6")} T/m · {saved.CalculatedAtUtc:u}",
                    Fit = saved.Fit is { } fit ? $"n={fit.Count}; R²={F(fit.RSquared,"G6")}; SE pendiente={F(fit.StandardError,"G6")}" : "—",
                    Status = isCurrent ? ReviewText("Firma actual verificada", "Current signature verified") : ReviewText("Guardado · vigencia no verificada", "Saved · validity unverified"),
                    Context = context, Error = saved.Error, Calculation = saved
                });
            }
        }
        // The status checks no scope first, then no saved result, then current versus unverified.
        // Budget and multiplicity come through Clone, or as new empty objects when the scope has
        // no entry. The sample number is shown one-based.
        return new()
        {
            TraceId = trace?.Id ?? "",
            ScopeKey = scope,
            Heading = trace is null ? ReviewText("Revisión científica", "Scientific review") : $"{trace.Name} · {(trace.Ppm is { } tracePpm ? F(tracePpm, "F5") + " ppm" : ReviewText("sin ppm", "no ppm"))}",
            Status = scope.Length == 0 ? ReviewText("Elige una única rampa para revisar su ajuste y evidencias.", "Choose one ramp to inspect its fit and evidence.") : selectedResult is null ? ReviewText("Sin cálculo guardado para esta resonancia y rampa. La comparación muestra los resultados existentes.", "No saved calculation for this resonance and ramp. The comparison shows existing results.") : current ? ReviewText("Cálculo de la selección actual; revisión sin recalcular.", "Current selection calculation; inspection without recalculation.") : ReviewText("Resultado guardado: la firma actual no está verificada. Revisa la selección antes de usar su incertidumbre.", "Saved result: the current signature is unverified. Review the selection before using its uncertainty."),
            ResultInputSignature = ReviewResultSignature(selectedResult),
            SelectedCalculation = selectedResult,
            Diagnostics = diagnostics,
            ComparisonRows = comparisonRows,
            Candidates = primary is null ? [] : candidateMatches.Select(match => ResultDiagnostics.EvaluateCandidate(match, primary, observations)).ToArray(),
            Budget = trace is not null && trace.ReviewEvidence.Budgets.TryGetValue(scope, out var b) ? Clone(b) : new OutputUncertaintyBudget(),
            Multiplicity = trace is not null && trace.ReviewEvidence.MultiplicityByScope.TryGetValue(scope, out var m) ? Clone(m) : new ObservedMultiplicityEvidence(),
            CandidateContext = PeakReferenceNucleus + " / " + PeakReferenceSolvent + " · " + (primary?.Tracking is { } p ? ReviewText("máximo original ", "original maximum ") + F(p.Ppm,"F5") + " ppm · " + p.SpectrumName + " · " + ReviewText("muestra ", "sample ") + (p.SampleIndex + 1) : ReviewText("sin máximo original disponible", "no original maximum available")),
            CanEditEvidence = trace is not null && scope.Length > 0
        };
    }
    /// <summary>
    /// Lookup order is the scope's stored NUC1 or SOLVENT parameter after normalization, then the
    /// per-scope reference context, then the current reference only for the displayed scope. Any
    /// other scope gives an empty string.
    /// </summary>
    private string ReviewContext(string scope, bool nucleus)
    {
        string key = nucleus ? "NUC1" : "SOLVENT";
        var stored = AcquisitionGroups.FirstOrDefault(g => g.Key == scope)?.Parameters.GetValueOrDefault(key) ?? "";
        string normalized = nucleus ? PeakMatching.NormalizeNucleus(stored) : PeakMatching.NormalizeSolvent(stored);
        if (normalized.Length > 0) return normalized;
        if (PeakReferenceContexts.TryGetValue(scope, out var context)) return nucleus ? context.Nucleus : context.Solvent;
        return scope == DisplayedScopeKey() ? nucleus ? PeakReferenceNucleus : PeakReferenceSolvent : "";
    }
    private IReadOnlyList<PeakObservation> ReviewPeakObservations(string scope)
    {
        var group = AcquisitionGroups.FirstOrDefault(g => g.Key == scope);
        // When the scope has no acquisition group, names stays null and every included spectrum is
        // used.
        var names = group?.SpectrumNames.ToHashSet(StringComparer.Ordinal);
        var spectra = Spectra.Select((row, index) => (row, index)).Where(s => s.row.Included && (names == null || names.Contains(s.row.Name))).ToArray();
        var observations = new List<PeakObservation>();
        foreach (var resonance in Resonances)
        {
            var trace = resonance.Model;
            // Resonances without a ppm produce no observation at all.
            if (trace.Ppm is not { } targetPpm) continue;
            var candidates = new List<(PeakTrackingResult tracking, int spectrumIndex)>();
            foreach (var spectrum in spectra)
            {
                var model = spectrum.row.Model;
                var tracking = trace.Points.FirstOrDefault(p => p.Index == spectrum.index)?.Tracking;
                // A stored tracking result is reused only while its sample still matches the
                // spectrum's current ppm and intensity. Otherwise the maximum is searched again
                // near the target ppm, and a spectrum whose search throws ArgumentException is
                // left out.
                if (tracking is null || tracking.SampleIndex < 0 || tracking.SampleIndex >= model.Ppm.Length || tracking.SampleIndex >= model.Intensity.Length || model.Ppm[tracking.SampleIndex] != tracking.Ppm || model.Intensity[tracking.SampleIndex] != tracking.Intensity)
                {
                    try { tracking = LocalPeakTracker.FindMaximum(model, targetPpm, trace.TrackingHalfWindowSamples, trace.TrackingMaximumDistancePpm); }
                    catch (ArgumentException) { continue; }
                }
                candidates.Add((tracking, spectrum.index));
            }
            // The preferred monitoring spectrum wins when it has a candidate. Otherwise the
            // highest intensity wins, with the lower spectrum index breaking ties. With no
            // candidates the default tuple yields null tracking.
            int? preferred = preferredMonitoringSpectrumIndex;
            var primary = (preferred is { } index ? candidates.FirstOrDefault(p => p.spectrumIndex == index).tracking : null)
                ?? candidates.OrderByDescending(p => p.tracking.Intensity).ThenBy(p => p.spectrumIndex).FirstOrDefault().tracking;
            // Calculations that fail validation are dropped, so observations carry settings,
            // diffusion and fit only from current results.
            var calculation = ValidCalculation(trace, scope) is { } validCalculation ? validCalculation : null;
            var multiplicity = trace.ReviewEvidence.MultiplicityByScope.GetValueOrDefault(scope);
            // Multiplicity evidence joins the non-blank method and evidence with " · "; a missing
            // scope entry gives an empty multiplicity.
            observations.Add(new PeakObservation
            {
                Id = trace.Id, Label = trace.Name, ScopeKey = scope, Tracking = primary, ObservedMultiplicity = multiplicity?.Multiplicity ?? "",
                MultiplicityEvidence = string.Join(" · ", new[]{multiplicity?.Method, multiplicity?.Evidence}.Where(s=>!string.IsNullOrWhiteSpace(s))),
                Settings = calculation?.Settings, Diffusion = calculation?.Diffusion, Fit = calculation?.Fit,
                Nucleus = ReviewContext(scope, true), Solvent = ReviewContext(scope, false), CalculationCurrent = calculation?.Diffusion is not null
            });
        }
        // Observations follow the order of Resonances, one for each resonance that has a ppm.
        return observations;
    }
}
