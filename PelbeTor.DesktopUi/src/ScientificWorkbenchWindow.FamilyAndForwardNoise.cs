/*
 * Drives the family-calibration, noise-model and planner parts of the workbench window, sharing
 * state such as familyPartition, frozenFamilyRequestHash, familyProfile, reliability, signal and
 * lastResult. Family work runs in order: inputs are loaded into text fields and a sample table,
 * the split is frozen with a hash of the request, a fit runs only while that hash still matches,
 * and the fitted profile is then applied to a molecule together with a reliability review of the
 * open signal. Replacing the noise model rebuilds the signal and clears every result that came
 * from it. Joint-reconstruction helpers register language refresh actions so their labels follow
 * the current language.
 */
namespace PelbeTor.DesktopUi;

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PelbeTor.Core;

/// <summary>Compact workbench for reproducible calibration and benchmark evidence; it never auto-commits assumptions.</summary>
public sealed partial class ScientificWorkbenchWindow : Window {
    /// <summary>
    /// Copies a calibration request into the form: metadata and evidence go to text fields, numeric
    /// domain and options go to text, and samples fill the table. The request's snapshot is kept as
    /// familyDraft.
    /// </summary>
    private void ConfigureFamilyInput(FamilyCalibrationRequest request) {
        familyDraft = request.Snapshot();
        var md = familyDraft.Metadata;
        var d = familyDraft.Domain;
        var o = familyDraft.Options;
        // Each key names an entry in fields, so a key here must exist there for the assignment to
        // succeed.
        foreach (var p in new Dictionary<string, string> { ["fvFamily"] = md.Family, ["fvArchitecture"] = md.Architecture, ["fvSolvent"] = md.Solvent, ["fvSignal"] = md.Signal, ["fvInstrument"] = md.Instrument, ["fvProtocol"] = md.Protocol, ["fvDUnit"] = md.DiffusionUnit, ["fvMUnit"] = md.MassUnit, ["fvCUnit"] = md.ConcentrationUnit, ["fvMassKind"] = md.MassReferenceKind, ["fvMassMethod"] = md.MassReferenceMethod, ["fvProvenance"] = md.Provenance, ["fvOrigin"] = md.Origin, ["fvArchitectureEvidence"] = md.ArchitectureSpecificEvidence, ["fvPartitionEvidence"] = request.PartitionEvidence, ["fvCovEvidence"] = request.CovarianceEvidence, ["fvDomainEvidence"] = d.Evidence })
            fields[p.Key].Text = p.Value;
        // The "R" round-trip format with invariant culture keeps each number readable back without
        // loss and unaffected by the user's locale. For example, 0.1 is written as "0.1" and never
        // as "0,1".
        foreach (var p in new Dictionary<string, double> { ["fvDMin"] = d.MinimumD, ["fvDMax"] = d.MaximumD, ["fvMMin"] = d.MinimumMass, ["fvMMax"] = d.MaximumMass, ["fvTMin"] = d.MinimumTemperatureK, ["fvTMax"] = d.MaximumTemperatureK, ["fvCMin"] = d.MinimumConcentration, ["fvCMax"] = d.MaximumConcentration, ["fvMinSlope"] = o.MinimumSlope, ["fvMaxSlope"] = o.MaximumSlope, ["fvIterations"] = o.MaximumIterations, ["fvTolerance"] = o.RelativeTolerance })
            fields[p.Key].Text = p.Value.ToString("R", CultureInfo.InvariantCulture);
        // The table is cleared first so that loading a second request replaces the earlier rows
        // instead of appending to them.
        familySamples.Table.Clear();
        // Values are added in table column order. Missing D or mass uncertainties become DBNull,
        // so their cells stay empty instead of holding a number.
        foreach (var m in request.Samples)
            familySamples.Table.Rows.Add(m.Id, m.PreparationId, m.LotId, m.Role, m.D, m.Mass, m.DStandardUncertainty ?? (object)DBNull.Value, m.MassStandardUncertainty ?? (object)DBNull.Value, m.TemperatureK, m.Concentration, m.DEvidence, m.MassEvidence, m.Provenance);
        // A request without a covariance shows an empty box; otherwise the covariance is shown as
        // JSON in the shared serializer format.
        familyCovariance.Text = request.LogObservationCovariance is null ? "" : JsonSerializer.Serialize(request.LogObservationCovariance, JsonDefaults.Options);
        familyCovarianceReviewed.IsChecked = request.CovarianceReviewed;
        // Called after every field is filled, so any earlier fit is not treated as belonging to
        // these inputs.
        InvalidateFamilyFit();
    }
    /// <summary>
    /// Test entry point: loads the family inputs, then fills the molecule-context fields and the
    /// response basis in the same way the form would be edited.
    /// </summary>
    public void TestConfigureFamily(FamilyCalibrationRequest request, MolecularFamilyContext context, string responseBasis = "unknown", string responseEvidence = "") {
        ConfigureFamilyInput(request);
        foreach (var p in new Dictionary<string, string> { ["faFamily"] = context.Family, ["faArchitecture"] = context.Architecture, ["faSolvent"] = context.Solvent, ["faSignal"] = context.Signal, ["faInstrument"] = context.Instrument, ["faProtocol"] = context.Protocol, ["faT"] = context.TemperatureK.ToString("R", CultureInfo.InvariantCulture), ["faC"] = context.Concentration.ToString("R", CultureInfo.InvariantCulture), ["faCUnit"] = context.ConcentrationUnit, ["faMassKind"] = context.MassReferenceKind, ["faEvidence"] = context.Evidence, ["faResponseEvidence"] = responseEvidence })
            fields[p.Key].Text = p.Value;
        familyResponse.SelectedItem = responseBasis;
    }
    /// <summary>
    /// Freezes the split from the current form and records the request hash it was made from. The
    /// profile and result are cleared because they belonged to an earlier split.
    /// </summary>
    public void TestFreezeFamilyPartition() {
        var request = ReadFamilyRequest();
        familyPartition = FamilyCalibrationProfiles.FreezePartition(request);
        frozenFamilyRequestHash = ScientificReliability.Hash(request);
        familyProfile = null;
        lastResult = null;
        InvalidateFamilyApplication();
        familyCalibrationStatus.Text = L("Partición congelada · SHA-256 ", "Frozen split · SHA-256 ") + familyPartition.AssignmentHash;
    }
    public async Task TestFitFamilyCalibration() {
        var request = ReadFamilyRequest();
        // Fitting requires a frozen split; without one the call stops before any state is reset.
        var split = FamilyPartition ?? throw new System.InvalidOperationException(L("Congele primero la partición.", "Freeze the split first."));
        // Any edit to the form after freezing changes the hash, and the fit is refused until a new
        // split is frozen.
        if (frozenFamilyRequestHash != ScientificReliability.Hash(request)) throw new System.InvalidOperationException("Request changed after split reservation; freeze a new revision.");
        familyProfile = null;
        lastResult = null;
        InvalidateFamilyApplication();
        familyCalibrationStatus.Text = L("Ajustando perfil…", "Fitting profile…");
        // The fit runs on the thread pool under the cancellation token supplied by Run, and the
        // form is left responsive meanwhile.
        await Run(async token => {
            var profile = await Task.Run(() => FamilyCalibrationProfiles.Fit(request, split, token), token);
            token.ThrowIfCancellationRequested();
            // Checked again after the await, against both the captured request and the form as it
            // reads now. An edit made during fitting therefore prevents the profile from being
            // stored.
            if (frozenFamilyRequestHash != ScientificReliability.Hash(request) || ScientificReliability.Hash(ReadFamilyRequest()) != frozenFamilyRequestHash)
                throw new System.InvalidOperationException("Family input changed during fitting; result not committed.");
            familyProfile = profile.Snapshot();
            RefreshFamilyMethods();
            // A profile whose input origin is "synthetic" is passed to the review with that flag
            // set.
            SetReviewResult("family-calibration-v2", profile, profile.Input.Metadata.Origin == "synthetic");
            familyCalibrationStatus.Text = ScientificReviewReporting.FamilyProfileSummary(profile, UiText.Language);
        });
        // When the fit did not commit, familyProfile is still null from the reset above, so the
        // family status copies the general status line.
        if (familyProfile is null) familyCalibrationStatus.Text = status.Text;
    }
    private void RefreshFamilyMethods() {
        // Lists one entry per method in the current review with its convergence state, or an empty
        // list when there is no review.
        familyMethod.ItemsSource = reliability?.Methods.Select(m => $"{m.Method} · {(m.Converged ? L("convergió", "converged") : L("no convergió", "not converged"))}").ToArray() ?? [];
        // Selecting the first method gives the apply step a valid index whenever any method
        // exists.
        if (familyMethod.Items.Count > 0) familyMethod.SelectedIndex = 0;
    }
    public void TestConfigureFamilyReview(ReliabilityReview review) {
        reliability = review;
        RefreshFamilyMethods();
    }
    public async Task TestApplyFamilyMolecular() {
        // Working on a snapshot of the profile means the await below uses what existed when the
        // call started.
        var profile = familyProfile?.Snapshot() ?? throw new System.InvalidOperationException("Fit or import a profile first.");
        var review = reliability ?? throw new System.InvalidOperationException(L("Calcule primero la distribución vinculada en Fiabilidad.", "Calculate the linked distribution in Reliability first."));
        // The review must come from the signal that is open now, matched by fingerprint, or its
        // distribution would be applied to other data.
        if (signal is null || review.Input.Fingerprint != signal.Fingerprint) throw new System.InvalidOperationException("Inversion belongs to another linked signal.");
        var molecule = new MolecularFamilyContext {
            Family = FamilyText("faFamily"), Architecture = FamilyText("faArchitecture"), Solvent = FamilyText("faSolvent"),
            Signal = FamilyText("faSignal"), Instrument = FamilyText("faInstrument"), Protocol = FamilyText("faProtocol"),
            TemperatureK = Value("faT"), Concentration = Value("faC"), ConcentrationUnit = FamilyText("faCUnit"),
            MassReferenceKind = FamilyText("faMassKind"), Evidence = FamilyText("faEvidence")
        };
        // Capture the current screen state before suspension; changing tabs cannot reassign inputs mid-calculation.
        var method = familyMethod.SelectedIndex;
        // A selection that is not a string falls back to "unknown".
        var basis = familyResponse.SelectedItem as string ?? "unknown";
        var evidence = FamilyText("faResponseEvidence");
        lastResult = null;
        InvalidateFamilyApplication();
        familyMolecularStatus.Text = L("Creando revisión molecular…", "Creating molecular revision…");
        await Run(async token => {
            // The method is passed as the index captured above; it is -1 when no method is
            // selected.
            var revision = await Task.Run(() => FamilyMolecularWorkflow.Apply(profile, molecule, review, method, basis, evidence, token), token);
            token.ThrowIfCancellationRequested();
            SetReviewResult("family-molecular", revision, profile.Input.Metadata.Origin == "synthetic");
            familyMolecularStatus.Text = ScientificReviewReporting.FamilyMolecularSummary(revision, UiText.Language);
        });
        // Unless a family-molecular review is now pending, the molecular status copies the general
        // status line, which covers failure and cancellation.
        if (pendingReview?.Kind != "family-molecular") familyMolecularStatus.Text = status.Text;
    }
    /// <summary>
    /// The profile is validated before it is serialized, so export fails rather than writing a
    /// profile that fails validation.
    /// </summary>
    public string TestExportFamilyProfile() {
        var profile = familyProfile?.Snapshot() ?? throw new System.InvalidOperationException("No profile.");
        profile.Validate();
        return JsonSerializer.Serialize(profile, JsonDefaults.Options);
    }
    public void TestImportFamilyProfile(string json) {
        // The limit counts characters: 32 * 1024 * 1024 = 33,554,432.
        if (json.Length > 32 * 1024 * 1024) throw new InvalidDataException("Profile too large.");
        // A JSON document whose value is null deserializes to null and is rejected as an empty
        // profile.
        var profile = JsonSerializer.Deserialize<FamilyCalibrationProfile>(json, JsonDefaults.Options) ?? throw new InvalidDataException("Empty profile.");
        profile.Validate();
        // The form is filled first, and the frozen hash is then computed from what the form reads
        // back. A later fit is therefore compared against the screen state that the import
        // produced.
        ConfigureFamilyInput(profile.Input);
        lastResult = null;
        // The imported partition is reused as the frozen split, so the imported profile can be
        // refitted without freezing again.
        familyPartition = profile.Partition;
        frozenFamilyRequestHash = ScientificReliability.Hash(ReadFamilyRequest());
        familyProfile = profile.Snapshot();
        familyCalibrationStatus.Text = ScientificReviewReporting.FamilyProfileSummary(profile, UiText.Language);
        // Any pending review is dropped, because it was not made from the imported profile.
        InvalidatePendingReview();
    }
    public string ForwardNoiseStatus => forwardNoiseStatus.Text;
    /// <summary>
    /// Adds the noise-model section: a heading, guidance, load, template and unknown buttons, and
    /// the status line. The status is refreshed immediately.
    /// </summary>
    private void BuildForwardNoiseControls(Panel parent) {
        parent.Children.Add(Text(L("Modelo de ruido de las adquisiciones", "Acquisition noise model"), 16, true));
        parent.Children.Add(Text(L("El radio de PALMA no es una covarianza. Importe sigma individual o una covarianza en las unidades de esta señal; documente medias y normalización compartida. Un residuo pequeño no demuestra compatibilidad.", "A PALMA radius is not a covariance. Import individual sigma or a covariance in this signal's units; document means and shared normalization. A small residual does not establish compatibility."), 13, false));
        var actions = new WrapPanel();
        actions.Children.Add(Action(L("Cargar ruido documentado JSON…", "Load documented noise JSON…"), LoadForwardNoise));
        actions.Children.Add(Action(L("Guardar plantilla de ruido…", "Save noise template…"), SaveForwardNoiseTemplate));
        // Falls back to the "input-response" unit when the signal or its observation model has no
        // amplitude unit.
        actions.Children.Add(Action(L("Dejar ruido desconocido", "Keep noise unknown"), () => SetObservationNoiseModel(ForwardNoiseModel.Unknown("", signal?.ObservationModel?.AmplitudeUnit ?? "input-response"))));
        parent.Children.Add(actions);
        parent.Children.Add(forwardNoiseStatus);
        RefreshForwardNoiseStatus();
    }
    /// <summary>Changes the measurement-error model before a review; it never edits the original input signal.</summary>
    public void SetObservationNoiseModel(ForwardNoiseModel noise) {
        // Noise cannot change without an open signal or while a calculation holds a cancellation
        // source.
        if (signal is null) throw new InvalidOperationException(L("Abra una señal antes de documentar su ruido.", "Open a signal before documenting its noise."));
        if (cancellation is not null) throw new InvalidOperationException(L("Espere o cancele el cálculo antes de cambiar el ruido.", "Wait or cancel the calculation before changing noise."));
        noise = noise.Snapshot();
        // The model is checked against the number of BSi points in the signal.
        noise.Validate(signal.BSi.Length);
        // The record `with` expression builds a new signal, so the current one is not modified. A
        // missing observation model stays null.
        var updated = signal with { NoiseModel = noise, ObservationModel = signal.ObservationModel?.WithNoise(noise) };
        // The new signal is validated before it is assigned, so a failure leaves the current
        // signal and results as they were.
        updated.Validate();
        signal = updated;
        InvalidatePendingReview();
        // Results, the review, comparison, sensitivity and the summary came from the old noise
        // model, so all of them are cleared.
        lastResult = null;
        reliability = null;
        comparison.ItemsSource = null;
        sensitivity.ItemsSource = null;
        summary.Text = "";
        RefreshForwardNoiseStatus();
        status.Text = L("Modelo actualizado para una revisión nueva; los resultados guardados no cambian.", "Model updated for a new review; saved results remain unchanged.");
    }
    /// <summary>Shows whether the current review has reviewed noise or only the unknown PALMA document.</summary>
    private void RefreshForwardNoiseStatus() {
        // The signal's own noise model takes priority; otherwise the noise inside the observation
        // model is used.
        var noise = signal?.NoiseModel ?? signal?.ObservationModel?.Noise;
        forwardNoiseStatus.Text = noise is null || noise.Model == "unknown"
            ? L("Ruido desconocido: compatibilidad desconocida.", "Unknown noise: compatibility unknown.")
            : noise.Model + " · " + (noise.Reviewed ? L("covarianza documentada; diagnóstico condicional, no validación", "documented covariance; conditional diagnosis, not validation") : L("modelo sin revisión; compatibilidad desconocida", "unreviewed model; compatibility unknown")) + "\n" + noise.Evidence;
    }
    private void LoadForwardNoise() {
        var dialog = new OpenFileDialog { Filter = "Noise model JSON|*.json" };
        if (ShowFileDialog(dialog) != true) return;
        // The file size is checked in bytes before any content is read.
        if (new FileInfo(dialog.FileName).Length > 16_000_000) throw new InvalidDataException("Noise JSON exceeds 16 MB.");
        // A copy of the shared options rejects unknown JSON properties, so a misspelled field
        // fails instead of being silently ignored.
        var options = new JsonSerializerOptions(JsonDefaults.Options) { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
        var noise = JsonSerializer.Deserialize<ForwardNoiseModel>(File.ReadAllText(dialog.FileName), options) ?? throw new InvalidDataException("Empty noise JSON.");
        SetObservationNoiseModel(noise);
    }
    private void SaveForwardNoiseTemplate() {
        if (signal is null) throw new InvalidOperationException(L("Abra una señal primero.", "Open a signal first."));
        var dialog = new SaveFileDialog { Filter = "Noise model JSON|*.json", FileName = "noise-model-to-review.json" };
        if (ShowFileDialog(dialog) != true) return;
        // The template is an unknown model carrying instructions as its evidence, in the current
        // amplitude unit or "input-response" when there is none.
        var template = ForwardNoiseModel.Unknown("Replace with independent measured sigmas or a reviewed covariance in current observation units; include shared normalization covariance.", signal.ObservationModel?.AmplitudeUnit ?? "input-response");
        File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(template, JsonDefaults.Options));
    }
    public AcquisitionPlannerWindow? CurrentAdvancedAcquisitionPlanner { get; private set; }
    /// <summary>
    /// Adds the planner button with a label that changes with the language. LanguageChanged is a
    /// static event, so the handler is removed when the window closes; otherwise the event would
    /// keep the window referenced.
    /// </summary>
    private void BuildGradientDesignAccess(Panel page) {
        var button = new Button { Name = "GradientDesignPlanner", Margin = new(5), Padding = new(12, 8, 12, 8) };
        DesktopUiLocalization.SetSkip(button, true);
        button.Click += (_, _) => OpenAdvancedAcquisitionPlanner();
        page.Children.Add(button);
        void RefreshLanguage() => button.Content = L("Experimento asistido: actualizar gradientes…", "Assisted setup: update gradients…");
        void OnLanguageChanged(object? sender, System.EventArgs e) => RefreshLanguage();
        UiText.LanguageChanged += OnLanguageChanged;
        Closed += (_, _) => UiText.LanguageChanged -= OnLanguageChanged;
        RefreshLanguage();
    }
    /// <summary>Opens one non-modal planner; a later calculate is retained as experimental-design evidence.</summary>
    public AcquisitionPlannerWindow OpenAdvancedAcquisitionPlanner() {
        var existing = CurrentAdvancedAcquisitionPlanner;
        // A planner that is still visible is brought forward instead of opening a second one.
        if (existing is not null && existing.IsVisible) { existing.Activate(); return existing; }
        var planner = new AcquisitionPlannerWindow(this, retainExperimentalReview);
        CurrentAdvancedAcquisitionPlanner = planner;
        planner.Closed += (_, _) => {
            // Only the planner that is still current clears the reference, so a closed older
            // planner cannot erase a newer one.
            if (ReferenceEquals(CurrentAdvancedAcquisitionPlanner, planner)) CurrentAdvancedAcquisitionPlanner = null;
        };
        planner.Show();
        return planner;
    }
    /// <summary>
    /// A joint result counts as current only while its review is pending, not yet accepted, and has
    /// the id recorded for the joint run.
    /// </summary>
    private bool JointCurrent => jointResult is not null && pendingReview?.Kind == "joint-reconstruction-pilot"
        && !pendingReview.IsAccepted && pendingReview.Id == jointReviewId;
    /// <summary>
    /// Callers get a JSON round-trip copy, so changes they make cannot reach the stored result.
    /// </summary>
    public ScientificJointReconstructionResult? JointResult => jointResult is null ? null : CloneJoint(jointResult);
    /// <summary>
    /// Retaining needs every one of these: no running calculation, a current joint result, both
    /// callbacks set, a 64-character source hash, the review box checked, and a matching source.
    /// </summary>
    public bool JointCanRetain => cancellation is null && JointCurrent && retainExperimentalReview is not null && validateSource is not null
        && originalContentHash?.Length == 64 && jointRetainReviewed.IsChecked == true && JointSourceMatches();
    /// <summary>
    /// Deep-copies by serializing and deserializing with the shared options. A null payload throws.
    /// </summary>
    private static T CloneJoint<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, JsonDefaults.Options), JsonDefaults.Options) ?? throw new InvalidDataException("Missing joint reconstruction payload.");
    /// <summary>
    /// The refresh action is registered and also run once, so the text is correct immediately and
    /// after each language change.
    /// </summary>
    private TextBlock JointText(string es, string en, double size = 13, bool bold = false) {
        var block = Text("", size, bold);
        void Refresh() => block.Text = L(es, en);
        jointLanguageRefresh.Add(Refresh);
        Refresh();
        return block;
    }
    /// <summary>
    /// The label is set when the button is created, and the registered action updates it on later
    /// language changes.
    /// </summary>
    private Button JointButton(string name, string es, string en, System.Action action) {
        var button = Action(L(es, en), action);
        button.Name = name;
        jointLanguageRefresh.Add(() => button.Content = L(es, en));
        return button;
    }
    /// <summary>
    /// Same as JointButton, but wraps an asynchronous action.
    /// </summary>
    private Button JointAsyncButton(string name, string es, string en, System.Func<Task> action) {
        var button = AsyncAction(L(es, en), action);
        button.Name = name;
        jointLanguageRefresh.Add(() => button.Content = L(es, en));
        return button;
    }
}
