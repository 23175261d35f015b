/*
 * Derives a diffusion coefficient D from a separate control acquisition and stores it as checkable
 * evidence. Calculate checks that the source and control audits are distinct, unchanged and
 * compatible, then picks one signal in each. It calls Fit repeatedly on the control's ramps to get
 * D, D scaled to a reference temperature, and several stability measures. SaveAsync recomputes the
 * result from the audits before writing JSON, CSV and HTML, and writes a hash manifest last. Load
 * checks that manifest and recomputes again, so a stored coefficient is accepted only if it
 * reproduces exactly.
 */
using System.Net;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelbeTor.Core;

public static class ControlDiffusionService
{
    /// <summary>
    /// Two inputs match when their settings keys agree after the path-only settings are blanked.
    /// Moving the project or output folder, or changing the executable path, therefore does not
    /// count as a different analysis.
    /// </summary>
    public static bool ContextMatches(FlowInput current, FlowInput saved) => ConvectionDataService.Key(ScientificContext(current)) == ConvectionDataService.Key(ScientificContext(saved));
    static FlowInput ScientificContext(FlowInput input) { var settings = ScientificHelpEngine.Snapshot(input.Settings); settings.ProjectRoot = ""; settings.OutputRoot = ""; settings.MatlabExecutable = ""; return input with { Settings = settings }; }
    /// <summary>
    /// Builds the control's input from the source input. Each sample keeps exactly one peak: the
    /// enabled one within 0.03 ppm of sourcePpm, moved to controlPpm and pointed at the control
    /// root. For example, enabled peaks at 1.21 and 1.23 with sourcePpm 1.22 both fall inside the
    /// window, so the call throws as ambiguous.
    /// </summary>
    public static FlowInput ControlInput(FlowInput source, string root, double sourcePpm, double controlPpm)
    {
        if (!double.IsFinite(controlPpm)) throw new InvalidDataException("Invalid control ppm.");
        if (SameRoot(root, source.DataRoot)) throw new InvalidDataException("Select a distinct measured control acquisition.");
        var input = ScientificHelpEngine.Snapshot(source);
        foreach (var sample in input.Samples)
        {
            var enabled = sample.Peaks.Where(p => p.Enabled && Math.Abs(p.Ppm - sourcePpm) < .03).ToArray();
            if (enabled.Length != 1) throw new InvalidDataException("Missing or ambiguous sample signal in a ramp.");
            var peak = ScientificHelpEngine.Snapshot(enabled[0]); peak.Ppm = controlPpm;
            // References and their assignment errors are cleared, so none of the source's
            // reference state is carried into the control.
            sample.DataRoot = Path.GetFullPath(root); sample.Peaks = [peak]; sample.References = []; sample.ReferenceAssignmentErrors.Clear(); sample.SelectionMappingError = "";
        }
        return input with { DataRoot = Path.GetFullPath(root), Encoding = null, Controls = [] };
    }
    /// <summary>
    /// Compares absolute paths case-insensitively after removing trailing platform separators, so
    /// "data/run1/" and "data/run1" count as one root. This is the test used to reject a control
    /// that is the source acquisition itself.
    /// </summary>
    public static bool SameRoot(string a, string b) => string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Fits one D shared by all ramps, with each ramp getting its own complex amplitude. With
    /// referenceK set, each ramp decays with D·T/Tref, so the returned D is the value at Tref;
    /// without it, D is the measured value. The second value returned is the root of the mean
    /// squared complex residual at the optimum.
    /// </summary>
    public static (double D, double Error) Fit(FlowRamp[] ramps, double? referenceK = null, CancellationToken ct = default)
    {
        ConvectionDiagnostics.Validate(new FlowSignal("control", 0, false, ramps));
        if (referenceK is { } tr && (!double.IsFinite(tr) || tr is < 200 or > 400)) throw new InvalidDataException("Reference temperature outside 200–400 K.");
        if (ramps.Any(r => r.Imaginary is null)) throw new InvalidDataException("Complex control attenuation is required.");
        // The search runs over ln D from ln 1e-5 to ln 100. The 121 points give 120 steps of
        // ln(1e7)/120 ≈ 0.134, which is a factor of about 1.14 in D per step.
        var lo = Math.Log(1e-5); var hi = Math.Log(100);
        double[] logs = Enumerable.Range(0, 121).Select(i => lo + (hi - lo) * i / 120.0).ToArray(); double[] vals = logs.Select(x => FitError(x)).ToArray(); int b = Array.IndexOf(vals, vals.Min());
        // A minimum at either end of the grid means the optimum may lie outside the searched
        // range, so no value is returned.
        if (b == 0 || b == 120) throw new InvalidDataException("D is at the search-support boundary; review the control.");
        // Golden-section refinement runs inside the bracket formed by the best grid point's
        // neighbours. Here g ≈ 0.618, and x and y are the two interior probes.
        double a = logs[b - 1], d = logs[b + 1], g = (Math.Sqrt(5) - 1) / 2, x = d - g * (d - a), y = a + g * (d - a); double vx = FitError(x), vy = FitError(y);
        // Each step keeps the side holding the lower probe and reuses one probe, so it makes only
        // one new FitError call. The bracket shrinks by g per step, so 0.268·0.618^90 ≈ 4e-20 in
        // ln D, which is below double resolution.
        for (int i = 0; i < 90; i++) if (vx < vy) { d = y; y = x; vy = vx; x = d - g * (d - a); vx = FitError(x); } else { a = x; x = y; vx = vy; y = a + g * (d - a); vy = FitError(y); }
        double mid = (a + d) / 2; return (Math.Exp(mid), Math.Sqrt(FitError(mid)));
        // For a trial D, each point's model is g = exp(−b·D·T/Tref). The best complex amplitude is
        // Σg·S/Σg², and the ramp error is the mean of |S − amp·g|². Ramps are averaged with equal
        // weight whatever their point count. A model that has decayed to almost nothing returns
        // MaxValue, so it is never chosen.
        double FitError(double logD) { ct.ThrowIfCancellationRequested(); double D = Math.Exp(logD), sum = 0; foreach (var ramp in ramps) { double tf = referenceK is { } T ? ramp.TemperatureK / T : 1; var g = ramp.BScaled.Select(b => Math.Exp(-b * D * tf)).ToArray(); double n = g.Sum(v => v * v); if (n < 1e-280) return double.MaxValue; Complex amp = default; for (int i = 0; i < g.Length; i++) amp += g[i] * new Complex(ramp.Real[i], ramp.Imaginary![i]); amp /= n; double e = 0; for (int i = 0; i < g.Length; i++) { var res = new Complex(ramp.Real[i], ramp.Imaginary![i]) - amp * g[i]; e += res.Magnitude * res.Magnitude; } sum += e / g.Length; } return sum / ramps.Length; }
    }
    public static ControlDiffusionResult Calculate(FlowAudit source, FlowAudit control, double sourcePpm, double controlPpm, bool samePreparationConfirmed, string note, CancellationToken ct = default)
    {
        if (!samePreparationConfirmed || string.IsNullOrWhiteSpace(note) || note.Trim().Length < 15) throw new InvalidDataException("Confirm the same preparation and document the control/region correspondence.");
        if (source.Schema != "resinatonce.flow.v6" || control.Schema != "resinatonce.flow.v6") throw new InvalidDataException("Reanalyze historical diagnoses first.");
        // Each audit's stored key must equal the key recomputed from its own request, which
        // catches settings edited after saving.
        if (source.Study.ConfigurationKey != ConvectionDataService.Key(source.Study.Request) || control.Study.ConfigurationKey != ConvectionDataService.Key(control.Study.Request)) throw new InvalidDataException("Audit settings do not match their saved key.");
        if (SameRoot(source.Study.Request.DataRoot, control.Study.Request.DataRoot)) throw new InvalidDataException("Source and control must be different acquisitions.");
        ConvectionDataService.VerifyFiles(source.Study.Files); ConvectionDataService.VerifyFiles(control.Study.Files);
        // FIDs are compared by SHA-256 (hex compared case-insensitively). A control fid that is
        // byte-identical to any source fid is rejected even if it sits in another folder.
        var sourceFids = source.Study.Files.Where(f => Path.GetFileName(f.Path) == "fid").Select(f => f.Sha256).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var controlFids = control.Study.Files.Where(f => Path.GetFileName(f.Path) == "fid").ToArray();
        if (sourceFids.Count == 0 || controlFids.Length == 0 || controlFids.Any(f => sourceFids.Contains(f.Sha256))) throw new InvalidDataException("Missing or overlapping original FIDs; a copied acquisition is not an independent control.");
        // Selects the non-reference diagnosis at the given ppm within 1e-6, which is much tighter
        // than ControlInput's 0.03 window.
        FlowDiagnosis Match(FlowAudit audit, double ppm) { var d = audit.Diagnoses.Where(n => !n.Input.IsReference && Math.Abs(n.Input.Ppm - ppm) < 1e-6).ToArray(); if (d.Length != 1) throw new InvalidDataException("Select exactly one sample signal in each acquisition."); return d[0]; }
        if (source.Study.Nucleus != control.Study.Nucleus || source.Study.Solvent != control.Study.Solvent) throw new InvalidDataException("Control nucleus/solvent differs.");
        var sr = Match(source, sourcePpm); var cr = Match(control, controlPpm); var ramps = cr.Input.Ramps;
        // A null detection result also fails here, because only an explicit true passes.
        if (cr.Detection?.NoCorrectionIndicated != true) throw new InvalidDataException("The selected control is not classified as no detectable convection. Review it before adopting its coefficient.");
        // For example, ramps with Δ of 50, 50 and 100 ms fail, because only two values are
        // distinct.
        if (ramps.Length < 3 || ramps.Select(r => r.DeltaSeconds).Distinct().Count() < 3) throw new InvalidDataException("At least three distinct diffusion times are required for the control stability check.");
        double tr = control.Study.Request.Settings.ReferenceTemperatureK;
        // D is the fit as measured. Dref and its residual use the control's reference temperature,
        // and that residual is the one tested against 0.03.
        var (D, _) = Fit(ramps, null, ct); var (Dref, normResidual) = Fit(ramps, tr, ct);
        // Rows store Δ in milliseconds and single-ramp fits with and without Tref scaling. The
        // spread of their DAtReference values is the first stability test.
        var rows = ramps.Select(r => new ControlDiffusionRow(r.Id, r.DeltaSeconds * 1000, r.TemperatureK, Fit([r], null, ct).D, Fit([r], tr, ct).D)).ToArray();
        // Leave-one-out: each entry is the Tref fit with one ramp removed.
        var loo = Enumerable.Range(0, ramps.Length).Select(i => Fit(ramps.Where((_, j) => i != j).ToArray(), tr, ct).D).ToArray();
        // Compares the Tref fit on narrow-window real data with the fit on regular real data, both
        // with imaginary parts zeroed. For example, D values of 1.05 and 1.00 give 0.05, within
        // the 0.10 limit.
        double split = Math.Abs((Fit(ramps.Select(r => Side(r, true)).ToArray(), tr, ct).D / Fit(ramps.Select(r => Side(r, false)).ToArray(), tr, ct).D) - 1);
        if (ConvectionDiagnostics.RelativeSpread(rows.Select(r => r.DAtReference)) > .10 || ConvectionDiagnostics.RelativeSpread(loo) > .10 || split > .10 || normResidual > .03) throw new InvalidDataException("Control D is unstable or has important residuals (operational limits: 10% sensitivity, 0.03 normalized RMSE). No coefficient adopted.");
        return new ControlDiffusionResult("resinatonce.control-d.v1", DateTimeOffset.UtcNow, source.Study.ConfigurationKey, source.Study.Request.DataRoot, control.Study.Request.DataRoot, sr.Input.Label, sourcePpm, controlPpm, note.Trim(), control.Study.Request.HalfWidthPpm, tr, D, Dref, normResidual, loo.Min(), loo.Max(), split, rows, new[]
        {
            "Uncertainty not quantified / Incertidumbre no cuantificada: calibration, extraction, phase and noise remain subject to review.",
            "Control stability limits are operational, not validated detection limits or confidence intervals / Los límites son operativos, no IC ni límites de detección validados.",
            "Tref/T ignores viscosity temperature dependence / Tref/T no incluye la dependencia térmica de la viscosidad.",
        });
        // Zeros of matching length satisfy Fit's need for imaginary data, while only the real
        // parts contribute to the fit.
        FlowRamp Side(FlowRamp r, bool narrow) => r with { Real = narrow ? r.NarrowReal : r.Real, Imaginary = new double[r.Real.Length] };
    }
    /// <summary>
    /// The given result is recomputed from the audits using its own note and timestamp. It must
    /// agree with the recomputed one in DAtReference to within 1e-10, and in source key, before
    /// anything is written.
    /// </summary>
    public static async Task<ControlDiffusionLink> SaveAsync(ControlDiffusionResult result, FlowAudit source, FlowAudit control, string output, CancellationToken ct = default)
    {
        var recalculated = Calculate(source, control, result.SourcePpm, result.ControlPpm, true, result.Confirmation, ct) with { CreatedUtc = result.CreatedUtc };
        if (Math.Abs(recalculated.DAtReference - result.DAtReference) > 1e-10 || recalculated.SourceKey != result.SourceKey) throw new InvalidDataException("Coefficient does not match its measured evidence.");
        result = recalculated;
        // A timestamp plus a GUID gives each save its own folder, so two saves in the same second
        // do not collide.
        string folder = Path.Combine(output, "ControlDiffusion", DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
        await File.WriteAllTextAsync(Path.Combine(folder, "control_diffusion.json"), JsonSerializer.Serialize(new ControlDiffusionRevision(result, source, control), NativeAnalysisService.StateOptions), ct);
        await File.WriteAllTextAsync(Path.Combine(folder, "control_D.csv"), "Ramp,Delta_ms,Temperature_K,D_measured_1e9,D_Tref_1e9\n" + string.Join("\n", result.Ramps.Select(r => FormattableString.Invariant($"{r.Ramp},{r.DeltaMs},{r.TemperatureK},{r.DMeasured},{r.DAtReference}"))), ct);
        await File.WriteAllTextAsync(Path.Combine(folder, "control_D.html"), "<!doctype html><html lang='es'><meta charset='utf-8'><title>ResinAtOnce · Control D</title><style>body{font:17px system-ui;max-width:1000px;margin:40px auto;color:#153e5c;padding:20px}pre{white-space:pre-wrap;line-height:1.6;background:#eef6fa;padding:22px}h1{font-size:28px}</style><h1>ResinAtOnce · D basado en medida control / Control-based D</h1><pre>" + H(result.Text("es")) + "</pre><pre>" + H(result.Text("en")) + "</pre><h2>Correspondencia confirmada / Confirmed correspondence</h2><p>" + H(result.Confirmation) + "</p><p>Sᵣ(b) = Aᵣ exp[−b D(Tref) Tᵣ/Tref]. Equal ramp weights / Igual peso por rampa.</p><p>No se escala la distribución original. No original distribution scaling.</p></html>", ct);
        // Hashes the three outputs present at this point. The manifest is written after them, so
        // its presence marks a finished save, and it does not list itself.
        var files = Directory.GetFiles(folder).Select(p => new FlowFile(Path.GetFileName(p), TraceabilityService.ComputeFileSha256(p))).ToArray();
        await File.WriteAllTextAsync(Path.Combine(folder, "COMPLETED.json"), JsonSerializer.Serialize(files, JsonDefaults.Options), ct);
        return new ControlDiffusionLink(folder, result);
    }
    public static ControlDiffusionLink Load(string folder)
    {
        var man = JsonSerializer.Deserialize<FlowFile[]>(File.ReadAllText(Path.Combine(folder, "COMPLETED.json")), JsonDefaults.Options) ?? throw new InvalidDataException("Missing control manifest.");
        if (!man.Any(f => f.Path == "control_diffusion.json")) throw new InvalidDataException("Missing coefficient evidence.");
        // Each entry must be a bare file name inside this folder, and its hash must match the file
        // on disk.
        foreach (var f in man) { var p = Path.Combine(folder, f.Path); if (Path.GetFileName(f.Path) != f.Path || TraceabilityService.ComputeFileSha256(p) != f.Sha256) throw new InvalidDataException("Changed control result: " + f.Path); }
        var revision = JsonSerializer.Deserialize<ControlDiffusionRevision>(File.ReadAllText(Path.Combine(folder, "control_diffusion.json")), NativeAnalysisService.StateOptions) ?? throw new InvalidDataException("Empty control result.");
        if (revision.Result.Schema != "resinatonce.control-d.v1") throw new InvalidDataException("Unsupported control result schema.");
        // Recomputes the result from the embedded audits, carrying over only CreatedUtc, and
        // requires identical serialization. Any change to values or caveat texts is therefore
        // rejected.
        if (JsonSerializer.Serialize(Calculate(revision.Source, revision.Control, revision.Result.SourcePpm, revision.Result.ControlPpm, true, revision.Result.Confirmation) with { CreatedUtc = revision.Result.CreatedUtc }, JsonDefaults.Options) != JsonSerializer.Serialize(revision.Result, JsonDefaults.Options)) throw new InvalidDataException("Control result mismatch.");
        return new(folder, revision.Result);
    }
    /// <summary>
    /// Keeps results whose source root is the project's sample root, takes the newest per signal
    /// label and source ppm, and joins their texts with blank lines.
    /// </summary>
    public static string ProjectText(AnalysisProject p, string language) => string.Join("\n\n", p.ControlDiffusionResults.Where(l => SameRoot(l.Result.SourceRoot, p.Sample.DataRoot)).GroupBy(l => (l.Result.Signal, l.Result.SourcePpm)).Select(g => g.OrderByDescending(l => l.Result.CreatedUtc).First().Result.Text(language)));
    static string H(string s) => WebUtility.HtmlEncode(s);
}
