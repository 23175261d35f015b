/*
 * Helpers for a window's layout audit, settings hashing and the station dialog. Audit checks throw
 * on the first failure and record passes; off-screen windows are tracked in the audit before
 * showing. Batch workspace changes refresh on the UI thread, and the station dialog reaches this
 * window only through the delegates on its host.
 */
using System;

namespace PelbeTor.Prime.App;

public partial class MainWindow {
    /// <summary>
    /// Throws on the first false check, so audit.checks holds only passed checks.
    /// </summary>
    private static void AssertUiCheck(bool value, string text, ref LayoutAudit audit) { if (!value) throw new InvalidOperationException("English/Advanced: " + text); audit.checks.Add(text); }
    /// <summary>
    /// At -10000 the window renders out of view; UpdateLayout forces layout before checks read it.
    /// </summary>
    private static void ShowOffscreen(System.Windows.Window window, ref LayoutAudit audit) { window.ShowInTaskbar = false; window.ShowActivated = false; window.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual; window.Left = -10000; window.Top = -10000; audit.windows.Add(window); window.Show(); window.UpdateLayout(); }
    /// <summary>
    /// Only the listed fields feed the hash, so other settings leave it unchanged.
    /// </summary>
    internal static string PhysicalSettingsHash(PelbeTor.Core.AnalysisSettings s) => PrimeJson.Hash(new { s.CustomCalibration, s.ProbeType, s.CorrectTemperature, s.ReferenceTemperatureK, s.ManualTemperatureK, s.UseAcquisitionTemperature, s.ApplyConcentrationCorrection, s.MolecularCalibration, s.MolecularCalibrationOrigin, s.ConcentrationLaw, s.ConcentrationK, s.ConcentrationNu, s.ConcentrationParameterSource, s.MinimumReferenceRSquared, s.ReferenceFitMethod, s.ReferenceCombinationMode, s.ReferenceFactorOverrideReason, s.PeakExtractionMode, s.PeakHalfWindowPoints, s.PeakSearchRadiusPpm, s.ProjectRoot, s.OutputRoot, s.MatlabExecutable });
    private bool IsSelectedAlgorithm(PelbeTor.Core.DiffusionAlgorithmDescriptor x) => x.Id == (Method.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;
    /// <summary>
    /// BeginInvoke queues the refresh without waiting, for events raised off the UI thread.
    /// </summary>
    private void BatchWorkspace_Changed(object sender, EventArgs args) { if (Dispatcher.CheckAccess()) RefreshBatchWorkspace(); else Dispatcher.BeginInvoke(new Action(RefreshBatchWorkspace)); }
    /// <summary>
    /// One orchestrator serves both preparation and execution for this dialog; ShowDialog blocks
    /// until it closes.
    /// </summary>
    private void OpenRalvinoStation() { var orchestrator = new RalvinoPrimeStationOrchestrator(); var host = new PelbeTor.SharedUI.RalvinoStationUiHost { IsBusy = IsRalvinoBusy, ScientificContext = RalvinoReactiveContext, ContextSha256 = RalvinoStationLocalAIContextHash, Spectrum = RalvinoReactiveGeneration, PrepareAsync = (text, token) => PrepareStationPlanAsync(orchestrator, text, token), ExecuteAsync = (plan, progress, token) => ExecuteStationPlanAsync(orchestrator, plan, progress, token) }; new PelbeTor.SharedUI.RalvinoStationWindow(this, host, PelbeTor.Core.UiText.Language, null).ShowDialog(); }
    private bool IsRalvinoBusy() => busy;
}
