/*
 * Keeps three pieces of workspace state. The first is a text report of the last Bruker folder
 * import, built from an ImportResult or from an abort reason. The second is a JSON exchange
 * archive whose requiresReview flag blocks calculation until the user confirms it. The third is a
 * spectrum-click workflow for choosing an internal-standard peak. In that workflow,
 * BeginInternalStandardPeakSelection enters pick mode, SelectInternalStandardPeak leaves it, and
 * OpenInternalStandardSelector then offers candidates. These steps share pickingInternalStandard,
 * internalStandardPickScope and the saved interaction mode. A pick is rejected if the displayed
 * scope changes between entering pick mode and clicking.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.IO;
using PelbeTor.Desktop.Controls;
using PelbeTor.Desktop.Infrastructure;
using PelbeTor.Desktop.Interchange;
using Microsoft.Win32;

namespace PelbeTor.Desktop;

public sealed partial class WorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Replaces each character listed by Path.GetInvalidFileNameChars with an underscore and keeps
    /// the length; on Windows, "a/b" becomes "a_b".
    /// </summary>
    private static string SafeName(string name)
        => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    /// Path and brief, on-screen summary of the last Bruker data group imported;
    /// empty until one has been read.
    public string LastBrukerImportSource { get => lastBrukerImportSource; private set => Set(ref lastBrukerImportSource, value); }
    public string LastBrukerImportSummary { get => lastBrukerImportSummary; private set => Set(ref lastBrukerImportSummary, value); }

    /// The complete, newline-separated plain-language diagnostic log of the last
    /// Bruker data group imported.
    public string LastBrukerImportDetails { get => lastBrukerImportDetails; private set => Set(ref lastBrukerImportDetails, value); }

    /// True once a Bruker data group has been imported, so the report can be shown.
    public bool HasBrukerImportReport => LastBrukerImportSource.Length > 0;

    /// <summary>
    /// Sets the source first, which makes HasBrukerImportReport true. The summary is a placeholder
    /// until CompleteBrukerImportReport or FinishBrukerImportWithoutCommit overwrites it.
    /// </summary>
    private void BeginBrukerImportReport(string source)
    {
        LastBrukerImportSource = source;
        LastBrukerImportSummary = "Leyendo la carpeta seleccionada…";
        LastBrukerImportDetails = $"Carpeta seleccionada: {source}";
        // HasBrukerImportReport is computed and has no setter, so its change is announced by name
        // here.
        Notify(nameof(HasBrukerImportReport));
    }

    private void ClearBrukerImportReport()
    {
        // The chained assignment sets all three strings to empty, and an empty source makes
        // HasBrukerImportReport false.
        LastBrukerImportSource = LastBrukerImportSummary = LastBrukerImportDetails = "";
        Notify(nameof(HasBrukerImportReport));
    }

    /// <summary>
    /// Builds one line per diagnostic as "Code: path: message", leaving out the path part when
    /// SourcePath is empty. A diagnostic with code E, no path and message m gives "E: m".
    /// </summary>
    private static string BrukerDiagnosticText(ImportResult result)
        => string.Join("\n", result.Diagnostics.Select(d => $"{d.Code}: {(d.SourcePath.Length > 0 ? d.SourcePath + ": " : "")}{d.Message}"));

    private void CompleteBrukerImportReport(ImportResult result)
    {
        // Only acquisitions whose Status is exactly the lowercase string "error" count as not
        // imported.
        var missing = result.Acquisitions.Where(a => a.Status == "error").ToArray();

        // With 12 spectra and 2 failed acquisitions, the summary reads "12 espectros importados ·
        // 2 fuentes no importadas".
        LastBrukerImportSummary = $"{result.Spectra.Count} espectros importados · {missing.Length} fuentes no importadas";
        // Reuses LastBrukerImportSource from BeginBrukerImportReport. It then adds either a single
        // all-read line or one "ProcessingPath: Error" line per failed acquisition.
        LastBrukerImportDetails = $"Carpeta seleccionada: {LastBrukerImportSource}\n{LastBrukerImportSummary}." +
            (missing.Length == 0
                ? "\nTodos los procesados encontrados se han leído."
                : "\n" + string.Join("\n", missing.Select(a => $"{a.ProcessingPath}: {a.Error}")));
    }

    /// <summary>
    /// Leaves LastBrukerImportSource unchanged, so HasBrukerImportReport stays true and the abort
    /// explanation remains visible. The text names the kept project and says its diagnostics do not
    /// belong to the new folder.
    /// </summary>
    private void FinishBrukerImportWithoutCommit(string outcome, string previousProject, string reason)
    {
        // Keep the current project untouched. A no-spectra or aborted scan must
        // not present the old analysis results as if they came from the new folder.
        LastBrukerImportSummary = $"{outcome} · proyecto anterior conservado";
        LastBrukerImportDetails = $"{outcome}: {LastBrukerImportSource}\n{reason}\nSe conserva el proyecto anterior «{previousProject}», con sus datos y su diagnóstico. Ese diagnóstico no pertenece a esta nueva carpeta.";
    }

    public JsonElement? ExchangeArchive
    {
        get => exchangeArchive; // null for projects created by the Windows application itself
        set
        {
            // Clone gives an element that stays valid after the caller's JsonDocument is disposed.
            // A null value stores null.
            exchangeArchive = value?.Clone();
            Notify(nameof(ExchangeArchive));
            // Both derived properties read ExchangeArchive, so they are announced together with
            // it.
            Notify(nameof(ExchangeRequiresReview));
            Notify(nameof(ExchangeReviewSummary));
        }
    }

    /// <summary>
    /// True only when the archive has a requiresReview property holding the JSON literal true. A
    /// missing property, false, the string "true" or a null archive all yield false.
    /// </summary>
    public bool ExchangeRequiresReview
        => ExchangeArchive is { } a && a.TryGetProperty("requiresReview", out var value)
           && value.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Gives three states: review pending, no archive at all, or an archive whose review flag is
    /// not pending.
    /// </summary>
    public string ExchangeReviewSummary
        => ExchangeRequiresReview ? "Intercambio entre motores pendiente de revisión · resultados originales archivados"
            : ExchangeArchive == null ? "Proyecto del motor Windows" : "Intercambio revisado · resultados originales conservados como evidencia";

    public ICommand ImportExchangeCommand { get; private set; } = null!;
    public ICommand ExportExchangeCommand { get; private set; } = null!;
    public ICommand ReviewExchangeCommand { get; private set; } = null!;

    /// <summary>
    /// The three command properties are declared null! and stay null until this runs. Every command
    /// is disabled while Busy, and the review command also needs a pending review.
    /// </summary>
    private void InitializeInterchange()
    {
        ImportExchangeCommand = new RelayCommand(async () => await GuardAsync(async () =>
        {
            var dialog = new OpenFileDialog { Title = "Importar intercambio Windows / Legacy Online", Filter = "Intercambio PelbeTor|*.exchange.json;*.pelbetor.exchange.json|JSON|*.json" };
            // The && short-circuits, so ConfirmReplace is asked only after a file was actually
            // chosen.
            if (dialog.ShowDialog() == true && ConfirmReplace()) await ImportExchangeFileAsync(dialog.FileName);
        }), () => !Busy);
        ExportExchangeCommand = new RelayCommand(async () => await GuardAsync(async () =>
        {
            var dialog = new SaveFileDialog
            {
                Title = "Exportar intercambio Windows / Legacy Online",
                Filter = "Intercambio PelbeTor|*.exchange.json",
                FileName = SafeName(ProjectName) + ".exchange.json"
            };
            if (dialog.ShowDialog() == true) await ExportExchangeFileAsync(dialog.FileName);
        }), () => !Busy);
        ReviewExchangeCommand = new RelayCommand(() => Guard(() =>
        {
            // The ! relies on the can-execute condition: ExchangeRequiresReview is true only when
            // an archive exists. A warnings array is joined with blank lines; otherwise the
            // summary is shown. GetString throws for elements that are neither strings nor null.
            string warnings = ExchangeArchive!.Value.TryGetProperty("warnings", out var values) && values.ValueKind == JsonValueKind.Array
                ? string.Join("\n\n", values.EnumerateArray().Select(m => m.GetString()))
                : ExchangeReviewSummary;
            // Only Yes acknowledges the review; No or closing the box leaves the flag pending.
            if (MessageBox.Show($"{warnings}\n\nLos resultados de origen permanecen como instantáneas. Revisa los tiempos, las unidades, la calibración y los puntos antes de calcular. ¿Confirmas que has revisado el intercambio?",
                "Revisión científica del intercambio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                AcknowledgeExchangeReview();
        }), () => !Busy && ExchangeRequiresReview);
    }

    /// <summary>
    /// Lets a calculation path stop with InvalidDataException while the exchange review is pending;
    /// the message points to the menu action that clears it.
    /// </summary>
    public void EnsureExchangeReviewed()
    {
        if (ExchangeRequiresReview)
            throw new InvalidDataException("Revisa el intercambio Windows / Legacy Online antes de calcular. Los datos y resultados de origen se conservan; usa Proyecto → Revisar intercambio.");
    }

    /// <summary>
    /// Does nothing without an archive. JsonElement is read-only, so the archive is copied into a
    /// mutable JsonNode, edited, and serialized back.
    /// </summary>
    public void AcknowledgeExchangeReview()
    {
        if (ExchangeArchive is not { } archive)
            return;
        // AsObject throws if the archive root is not a JSON object. All other properties,
        // including warnings, are carried over unchanged.
        var node = System.Text.Json.Nodes.JsonNode.Parse(archive.GetRawText())!.AsObject();
        node["requiresReview"] = false;
        // The "O" format writes an ISO 8601 round-trip UTC timestamp.
        node["reviewedAtUtc"] = DateTimeOffset.UtcNow.ToString("O");
        // Assigning through the property runs its setter, so the clone and the three notifications
        // happen and ExchangeRequiresReview becomes false.
        ExchangeArchive = JsonSerializer.SerializeToElement(node);
        MarkDirty();
        Status = "Intercambio revisado. Comprueba la configuración de cada rampa; los resultados originales siguen archivados y recalcular es una acción explícita.";
    }

    public async Task<ExchangeImportResult> ImportExchangeFileAsync(string path)
    {
        // A second call while busy throws instead of waiting.
        if (Busy) throw new InvalidOperationException("Espera a que termine la operación actual.");
        SetBusy(true);
        Status = "Comprobando el intercambio y la procedencia de sus datos…";
        try
        {
            // Both reading and parsing run on the thread pool. LoadState runs after the await,
            // back on the calling context.
            var result = await Task.Run(() => ProjectExchange.Import(ProjectExchange.Load(path)));
            LoadState(result.State);
            // The text replaces any earlier path, so the imported project has no file path until
            // it is saved.
            ProjectPath = "Proyecto intercambiado todavía sin guardar";
            MarkDirty();
            // When review is needed, the status lists the import warnings, one per line.
            Status = result.RequiresReview
                ? string.Join("\n", result.Warnings)
                : "Intercambio Windows restaurado con sus datos, decisiones y resultados originales; no se ha recalculado.";
            return result;
        }
        finally { SetBusy(false); }
    }

    public async Task ExportExchangeFileAsync(string path)
    {
        if (Busy) throw new InvalidOperationException("Espera a que termine la operación actual.");
        SetBusy(true);
        Status = "Exportando los datos completos y las instantáneas originales para intercambio…";
        try
        {
            // The snapshot is taken on the calling thread before Task.Run, so the background save
            // works on state captured at that moment instead of reading the view model.
            var state = Snapshot();
            string version = ApplicationVersion;
            // The same ApplicationVersion value fills both version arguments of Export.
            await Task.Run(() => ProjectExchange.Save(path, ProjectExchange.Export(state, version, version)));
            Status = "Intercambio exportado: datos, decisiones, rampas, procedencia e instantáneas originales. El proyecto de trabajo conserva su estado.";
        }
        finally { SetBusy(false); }
    }

    // ------ Internal-standard peak selection on the displayed observed spectrum ------

    public bool IsPickingInternalStandard => pickingInternalStandard;

    /// Ppm seeded into the standard selector by a spectrum click.
    public double? InternalStandardSelectionPpm { get; private set; }

    /// The analysis scope in which a spectrum pick began, so a pick cannot
    /// silently assign a reference from a spectrum of another run.
    public string InternalStandardSelectionScope => DisplayedScopeKey() ?? "";

    public ICommand PickInternalStandardCommand { get; private set; } = null!;
    public ICommand CancelInternalStandardPickCommand { get; private set; } = null!;

    /// <summary>
    /// True only if the catalogue definition whose Id matches the setting has the declared nucleus
    /// and lists the normalized declared solvent. An unknown definition id gives false.
    /// </summary>
    private bool InternalStandardContextCompatible
        => InternalStandards.Definitions.Any(definition => definition.Id == Settings.InternalStandardDefinitionId
            && definition.Nucleus == DeclaredPeakNucleus
            && definition.Solvents.Contains(InternalStandardCatalog.NormalizeSolvent(DeclaredPeakSolvent)));

    /// True only when an existing trace, a compatible catalogued standard,
    /// confirmed identity and a validated expectation are all present. An
    /// expectation for another calculation temperature does not activate the
    /// correction.
    public bool CanEnableInternalStandardCorrection
    {
        // Identity confirmation, an existing trace and a compatible context are required first.
        // After that, a finite positive radius alone is enough, regardless of temperature.
        get
        {
            if (!Settings.InternalStandardIdentityConfirmed
                || !Resonances.Any(r => r.Model.Id == Settings.InternalStandardTraceId)
                || !InternalStandardContextCompatible)
                return false;
            if (Settings.InternalStandardRadiusAngstrom is { } radius && double.IsFinite(radius) && radius > 0)
                return true;
            // Without a radius, a finite positive expected D is needed, and TemperatureText must
            // parse within 0.01 K of the stored temperature. With 298.15 K stored and 298.2 K
            // entered, the 0.05 K gap gives false.
            return Settings.InternalStandardExpectedDiffusion is { } d && double.IsFinite(d) && d > 0
                && TryNumber(TemperatureText, out double temperature)
                && Settings.InternalStandardExpectedTemperatureKelvin is { } reference
                && Math.Abs(temperature - reference) <= 0.01;
        }
    }

    /// The assisted anchor controls are editable only after an explicit
    /// decision: already active correction, or a selected local peak plus a
    /// validated reference.
    public bool CanEditInternalStandardCorrection
        => UseInternalStandard || CanEnableInternalStandardCorrection;

    public string InternalStandardSelectionLabel
    {
        get
        {
            // Looks up the trace by the stored id; a deleted trace falls back to the hint text.
            var trace = Resonances.FirstOrDefault(r => r.Model.Id == Settings.InternalStandardTraceId);
            if (trace == null) return "Elige una resonancia añadida o selecciona un pico del espectro.";
            // An unknown definition id shows the generic name "Señal de referencia" before the
            // trace display.
            return (InternalStandards.Definitions.FirstOrDefault(d => d.Id == Settings.InternalStandardDefinitionId)?.Name ?? "Señal de referencia") + " · " + trace.Display;
        }
    }

    /// <summary>
    /// Precedence is: pick mode first, then whether the stored trace exists, then whether the
    /// correction can be enabled, each combined with UseInternalStandard.
    /// </summary>
    public string InternalStandardSelectionState
        => pickingInternalStandard ? "Pulsa la cima del patrón en el espectro · Esc para cancelar"
            : Resonances.Any(r => r.Model.Id == Settings.InternalStandardTraceId)
                ? CanEnableInternalStandardCorrection
                    ? UseInternalStandard ? "Patrón confirmado · corrección activada · recalcula para aplicar" : "Patrón confirmado · corrección desactivada"
                    : UseInternalStandard ? "Referencia requiere revisión · comprueba núcleo, disolvente, identidad, D/Rh y temperatura antes de calcular"
                        : "Señal elegida · revisión pendiente · corrección desactivada"
                : "Sin referencia elegida";

    /// <summary>
    /// Checks in order: identity, context, temperature, a direct D, then radius conversion. A
    /// direct D wins over a radius here, even though CanEnableInternalStandardCorrection tests the
    /// radius first.
    /// </summary>
    public string InternalStandardExpectedDiffusionPreview
    {
        get
        {
            if (!Settings.InternalStandardIdentityConfirmed)
                return "D esperado: pendiente de identidad y valor operativo.";
            if (!InternalStandardContextCompatible)
                return "D esperado: la referencia pertenece a otro núcleo o disolvente. Revisa la identidad y las condiciones de esta rampa.";
            if (!TryNumber(TemperatureText, out double temperature) || !double.IsFinite(temperature) || temperature <= 0)
                return "D esperado: revisa la temperatura de esta rampa.";
            // A D stored at another temperature returns a warning and does not fall through to the
            // radius conversion. Values are multiplied by 1e9 for display, so 2.3e-9 m²/s shows as
            // 2.3.
            if (Settings.InternalStandardExpectedDiffusion is { } direct && double.IsFinite(direct) && direct > 0)
                return Settings.InternalStandardExpectedTemperatureKelvin is { } t && Math.Abs(t - temperature) <= .01
                    ? $"D esperado = {F(direct * 1e9, "G6")} ×10⁻⁹ m²/s · {F(temperature, "G6")} K"
                    : "D esperado: valor guardado a otra temperatura. Revisa la referencia antes de corregir.";
            // A radius is converted only when ViscosityText parses to a finite positive number;
            // the temperature has already been checked above.
            if (Settings.InternalStandardRadiusAngstrom is { } radius && double.IsFinite(radius) && radius > 0
                && TryNumber(ViscosityText, out double viscosity)
                && double.IsFinite(viscosity) && viscosity > 0)
                return $"D esperado desde Rh operativo = {F(DiffusionCorrection.FromHydrodynamicRadius(radius, temperature, viscosity) * 1e9, "G6")} ×10⁻⁹ m²/s · {F(temperature, "G6")} K · η {F(viscosity, "G6")} mPa·s";
            return "D esperado: pendiente de D operativo o de viscosidad para convertir Rh.";
        }
    }

    private void InitializeInternalStandardSelection()
    {
        // Picking needs at least one spectrum and no running operation; Guard wraps the call.
        PickInternalStandardCommand = new RelayCommand(() => Guard(BeginInternalStandardPeakSelection),
            () => !Busy && Spectra.Count > 0);
        // Cancelling is offered only while pick mode is active.
        CancelInternalStandardPickCommand = new RelayCommand(CancelInternalStandardPeakSelection,
            () => IsPickingInternalStandard);
        InitializeReferenceAutomation();
    }

    private void RefreshInternalStandardSelection()
    {
        // Each of these properties is computed from the pick flag, the settings or the trace list,
        // so all six are announced after any change to them.
        foreach (string property in new[] { nameof(IsPickingInternalStandard), nameof(InternalStandardSelectionState), nameof(InternalStandardSelectionLabel),
            nameof(InternalStandardExpectedDiffusionPreview), nameof(CanEnableInternalStandardCorrection), nameof(CanEditInternalStandardCorrection) })
            Notify(property);
        RefreshReferenceAutomation();
        // Makes WPF query CanExecute again, so command enablement follows the pick flag right
        // away.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// Enters spectrum-click selection mode; the next peak click opens the
    /// internal-standard selector at that position.
    public void BeginInternalStandardPeakSelection()
    {
        // Throws with no spectra. A false result from the acquisition check means the user
        // cancelled, and the method returns quietly.
        if (Spectra.Count == 0) throw new ArgumentException("Importa espectros antes de seleccionar la referencia.");
        if (!EnsureInternalStandardAcquisition()) return;   // cancelled acquisition selection is not a failure
        // Saves the mode only on first entry; otherwise a repeated Begin while already picking
        // would store SelectResonance as the mode to restore.
        if (!pickingInternalStandard)
            previousInternalStandardInteractionMode = SpectrumInteractionMode;
        // Captured after EnsureInternalStandardAcquisition, because that call may switch the
        // operated acquisition group.
        internalStandardPickScope = DisplayedScopeKey();
        pickingInternalStandard = true;
        Section = 0; // the spectrum is section 0
        SpectrumInteractionMode = PlotInteractionMode.SelectResonance;
        RefreshInternalStandardSelection();
        Status = "Selecciona el pico de referencia en el espectro. Se localizará su máximo local; después podrás guardar la señal pendiente o confirmar el patrón. Esc cancela.";
    }

    /// Exits internal-standard pick mode without choosing.
    public void CancelInternalStandardPeakSelection()
    {
        // Does nothing outside pick mode, so it is harmless to call again.
        if (!pickingInternalStandard) return;
        pickingInternalStandard = false;
        internalStandardPickScope = null;
        // Restores the interaction mode saved when pick mode was entered.
        SpectrumInteractionMode = previousInternalStandardInteractionMode;
        RefreshInternalStandardSelection();
        Status = "Selección del patrón cancelada. La referencia anterior y sus resultados se conservan.";
    }

    /// Convenience entry point used by a spectrum click while in pick mode:
    /// shows the candidate selector for the clicked ppm.
    public void SelectInternalStandardPeak(double ppm, double? maximumDistancePpm = null)
    {
        // Clicks outside pick mode or while busy are ignored.
        if (!pickingInternalStandard || Busy) return;
        if (internalStandardPickScope != DisplayedScopeKey())
        {
            // Cancelling before throwing restores the interaction mode, so the error does not
            // leave the plot stuck in pick mode.
            CancelInternalStandardPeakSelection();
            throw new ArgumentException("La rampa cambió durante la selección. Selecciona el patrón de la rampa actual.");
        }
        // A non-finite ppm throws while pick mode is still active, so the user can click again.
        if (!double.IsFinite(ppm)) throw new ArgumentException("Selecciona un máximo local válido.");
        // Pick mode ends before the selector opens. IsPickingInternalStandard is then false, which
        // lets the selector's no-change status message appear.
        pickingInternalStandard = false;
        internalStandardPickScope = null;
        SpectrumInteractionMode = previousInternalStandardInteractionMode;
        RefreshInternalStandardSelection();
        OpenInternalStandardSelector(ppm, maximumDistancePpm);
    }

    /// <summary>
    /// A clicked ppm becomes a single observed peak with index -1, tagged with the displayed scope,
    /// for InternalStandardSuggestion.Find. Without a ppm, SuggestInternalStandards supplies the
    /// candidates.
    /// </summary>
    public void OpenInternalStandardSelector(double? selectedPpm = null, double? maximumDistancePpm = null)
    {
        if (!EnsureInternalStandardAcquisition()) return;
        InternalStandardSelectionPpm = selectedPpm;
        // A click determines a position; it never selects a different, pre-existing peak.
        InternalStandardSelectionTraceId = selectedPpm.HasValue ? "" : Settings.InternalStandardTraceId;
        IReadOnlyList<Core.Analysis.InternalStandardCandidate> suggestions;
        try
        {
            suggestions = selectedPpm is { } pick
                ? Core.Analysis.InternalStandardSuggestion.Find(InternalStandards, DeclaredPeakNucleus, DeclaredPeakSolvent,
                    [new Core.Analysis.InternalStandardObservedPeak(-1, pick, "Pico elegido en espectro", AcquisitionId: DisplayedScopeKey() ?? "")])
                : SuggestInternalStandards();
            // A missing ChooseInternalStandard delegate counts the same as the user choosing
            // nothing.
            var chosen = ChooseInternalStandard?.Invoke(suggestions);
            // Only a new-trace candidate (empty TraceId) at exactly the clicked ppm receives the
            // tracking distance. The doubles are compared for exact equality.
            if (chosen is not null && selectedPpm is not null && string.IsNullOrEmpty(chosen.TraceId) && chosen.Ppm == selectedPpm)
                chosen.TrackingMaximumDistancePpm = maximumDistancePpm;
            if (chosen is not null)
                ApplyInternalStandard(chosen);
            else if (!IsPickingInternalStandard)
                Status = "Selección cerrada sin cambios. La referencia anterior se conserva.";
        }
        finally
        {
            // The finally block clears the temporary selection state even if the suggestion search
            // or ApplyInternalStandard throws.
            InternalStandardSelectionPpm = null;
            InternalStandardSelectionTraceId = "";
            RefreshInternalStandardSelection();
        }
    }

    /// Makes sure one compatible acquisition is operated before a reference is
    /// chosen; false when the user cancels the acquisition selection.
    private bool EnsureInternalStandardAcquisition()
    {
        // Without acquisition groups there is nothing to choose, and only
        // ValidateAcquisitionSelection runs.
        if (AcquisitionGroups.Count > 0)
        {
            if (DisplayedScopeKey() == null || NeedsAcquisitionSelection)
            {
                // A missing ChooseAcquisitionGroup delegate gives null and is treated as a cancel.
                AcquisitionGroup? chosen = ChooseAcquisitionGroup?.Invoke([.. AcquisitionGroups]);
                if (chosen == null)
                {
                    Status = "Selección del patrón cancelada: elige una rampa para revisar su referencia. La referencia anterior se conserva.";
                    return false;
                }
                // Matches by Key so the live instance from AcquisitionGroups is selected, not the
                // object the dialog returned.
                var match = AcquisitionGroups.FirstOrDefault(g => g.Key == chosen.Key);
                // A group that is not found, or that fails GroupAllowsAttenuation, throws instead
                // of returning false.
                if (match == null || !GroupAllowsAttenuation(match))
                    throw new ArgumentException("Elige una rampa compatible para seleccionar su patrón interno.");
                SelectedAcquisitionGroup = match;
                ApplyAcquisitionGroup();
            }
        }
        ValidateAcquisitionSelection();
        return true;
    }

    /// Saves the user's chosen observed peak as a pending, untrusted reference
    /// without changing spectra.
    private void SavePendingInternalStandard(InternalStandardChoice choice)
    {
        // The AcquisitionId check is skipped when the choice carries an empty id.
        ValidateAcquisitionSelection();   // Only the operated group is modified.
        // Saving an already-open pick must not be accepted against a different one
        // after switching the operated acquisition.
        if (choice.AcquisitionId.Length > 0 && choice.AcquisitionId != DisplayedScopeKey())
            throw new ArgumentException("La rampa cambió. Vuelve a elegir la referencia de esta adquisición.");
        var previous = SelectedResonance;
        var trace = Resonances.FirstOrDefault(r => r.Model.Id == choice.TraceId);
        // A ppm, when given, must be finite.
        if (choice.Ppm is { } ppm && !double.IsFinite(ppm))
            throw new ArgumentException("La señal de referencia necesita una posición ppm válida.");
        // A choice with no ppm cannot point to a trace that has a position.
        if (choice.Ppm == null && trace?.Model.Ppm is not null)
            throw new ArgumentException("La resonancia elegida no corresponde a ese pico.");
        // With both a ppm and a trace, the two must agree within 0.01 ppm. A request of 3.30
        // accepts a trace at 3.305 but rejects one at 3.32.
        if (choice.Ppm is { } requested && trace != null && (trace.Model.Ppm is not { } current || Math.Abs(current - requested) > .01))
            throw new ArgumentException("La resonancia elegida no corresponde a ese pico.");
        // When no trace matched by id, it falls back to a trace already sitting at the chosen
        // position.
        trace ??= FindInternalStandardTrace(choice);
        if (trace == null && choice.Ppm == null) throw new ArgumentException("Selecciona una traza existente o un pico válido.");

        // The disposable is released at the end of the method, so the trace creation and every
        // settings change fall inside one named edit.
        using var _ = BeginScientificEdit("Elegir señal de referencia pendiente");
        if (trace == null)
        {
            CreateInternalStandardTrace(choice);
            // The code reads the newly created trace back from SelectedResonance.
            trace = SelectedResonance!;
        }
        Settings.InternalStandardTraceId = trace.Model.Id;
        Settings.InternalStandardDefinitionId = choice.DefinitionId;
        // Any earlier radius, D, temperature and identity are cleared, so a pending signal can
        // never inherit a previous reference's validation.
        Settings.InternalStandardRadiusAngstrom = null;
        Settings.InternalStandardExpectedDiffusion = null;
        Settings.InternalStandardExpectedTemperatureKelvin = null;
        Settings.InternalStandardIdentityConfirmed = false;
        Settings.InternalStandardIdentityText = "";
        Settings.InternalStandardEvidence = "Señal elegida por el usuario; identidad, D/Rh y condiciones pendientes de revisión. No activa corrección.";
        PrepareInternalReference(trace.Model);
        UseInternalStandard = false;
        // Restores the selection that was active before the new trace was created.
        if (previous is not null) SelectedResonance = previous;
        // Stores the configuration under the displayed scope key.
        RememberRampConfiguration(DisplayedScopeKey());

        RefreshAssistance();
        MarkDirty();
        Status = "Señal de referencia guardada para esta rampa. Identidad y D/Rh pendientes; la corrección permanece desactivada. " + InternalReferenceAutomationSummary;
    }

    private ResonanceRow? FindInternalStandardTrace(InternalStandardChoice choice)
    {
        // A choice without a ppm never matches by position.
        if (choice.Ppm is not { } ppm) return null;
        // Returns the first trace in list order within the tolerance. A choice carrying a tracking
        // distance needs an essentially exact match (1e-9 ppm); otherwise 0.01 ppm is allowed.
        return Resonances.FirstOrDefault(r => r.Model.Ppm is { } p && Math.Abs(p - ppm) <
            (choice.TrackingMaximumDistancePpm.HasValue ? 1e-9 : .01));
    }

}
