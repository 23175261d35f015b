using System.Windows;
using System.Windows.Controls;

namespace PelbeTor.Prime.App;

// Small helpers of the main window that its pieces call and no piece defines.
public partial class MainWindow
{
    /// <summary>Locks the panels for a short operation that does not go through Work.</summary>
    void SetBusy(bool on, string label)
    {
        busy = on;
        BusyBar.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        ExplorerPanel.IsEnabled = InspectorPanel.IsEnabled = !on;
        Status.Text = UiText.TranslateDisplay(label);
    }

    void SetIdle(string message) => SetBusy(false, message);

    /// <summary>
    /// Opens the DOSY / ZenteTix preparation (page 0 calibration, 1 references, 2 mass) on the
    /// editor's options. Accepted settings replace the next calculation's options and the
    /// instrument notes; the map on display is not recalculated.
    /// </summary>
    async Task PrepareAsync(int page)
    {
        if (busy || session.Study is null) return;
        await recoveryInitialized.Task;
        var window = new PreparationWindow(this, Study, ReadOptions(false), session.Instrument, page);
        if (window.ShowDialog() != true || window.Result is null) return;
        session.Instrument = window.ResultInstrument;
        UpdateEditableOptions(window.Result, "Preparación DOSY / ZenteTix revisada.");
    }

    /// <summary>Status line for a maximum clicked on a captured figure.</summary>
    static string Message(SelectedMaximum maximum) =>
        UiText.F($"Máximo seleccionado δ {maximum.Ppm:F4} ppm · altura {maximum.Height:G4} · S/R {maximum.Snr:F1}.");

    /// <summary>The acquisition folder of the open study; a synthetic study or a missing folder has no processed originals.</summary>
    string RequireProcessed()
    {
        var study = Study;
        if (study.Synthetic || string.IsNullOrWhiteSpace(study.Root) || !Directory.Exists(study.Root))
            throw new InvalidOperationException(UiText.T("Esta revisión necesita la carpeta Bruker original del estudio."));
        return study.Root;
    }

    /// <summary>
    /// A maximum activated on the plot opens its own analysis window on the editor's options. A
    /// result is added only through the window's explicit commit, and only while the same study
    /// and working revision are still open.
    /// </summary>
    void OpenPeakAnalysis(SelectedMaximum maximum) => Safe(() =>
    {
        var study = Study;
        var revision = recoveryRevision;
        var window = new PeakAnalysisWindow(this, study, maximum, Dialogs.Number(HalfWidth.Text), ReadOptions(),
            PrimeJson.Clone(distributionSettings), (peak, distribution) =>
            {
                if (revision != recoveryRevision || !ReferenceEquals(study, session.Study))
                    throw new InvalidOperationException(UiText.T("El estudio abierto cambió; vuelva a abrir el análisis del pico."));
                if (peak is not null) { session.Peak = peak; session.Peaks.Add(peak); }
                if (distribution is not null) session.Distributions.Add(distribution);
                MarkRecoveryDirty();
                RefreshAdvice();
            }, CommitComponentRevision);
        window.Show();
    });

    /// <summary>
    /// The Prime batch document at <paramref name="path"/>, or null when the file is an ordinary
    /// project (its schema is not the batch schema). Only the top-level schema is read to decide.
    /// </summary>
    static async Task<PrimeBatchDocument?> LoadBatchWorkspaceAsync(string path, CancellationToken ct)
    {
        await using (var stream = File.OpenRead(path))
        {
            using var json = await System.Text.Json.JsonDocument.ParseAsync(stream, default, ct);
            var schema = json.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                ? json.RootElement.EnumerateObject().FirstOrDefault(p => p.Name.Equals("schema", StringComparison.OrdinalIgnoreCase)).Value
                : default;
            if (schema.ValueKind != System.Text.Json.JsonValueKind.String || schema.GetString() != new PrimeBatchDocument().Schema) return null;
        }
        return await PrimeBatchDocuments.OpenAsync(path, ct);
    }

    /// <summary>Installs an opened batch as the workspace; with <paramref name="showWholeMap"/> the plot shows the full range.</summary>
    async Task SetBatchWorkspace(PrimeBatchDocument document, string path, bool showWholeMap)
    {
        await ApplyBatchDocumentAsync(document, Path.GetFullPath(path), default);
        if (showWholeMap) Plot.FullRange();
    }

    /// <summary>
    /// Scans the open study for internal-standard candidates once per study and calibration (the
    /// audit key). Candidates and the medium summary only feed Ralvino's facts and the preparation
    /// advice; no reference is activated here.
    /// </summary>
    async Task EnsureReferenceDiscoveryAsync(CancellationToken ct, IProgress<string> progress)
    {
        if (session.Study is not PrimeStudy study) return;
        var calibration = PrimeJson.Clone(session.Options.Calibration);
        var key = PrimeJson.Hash(new { study.Fingerprint, session.Options.Calibration });
        if (key == referenceAuditKey) return;
        progress.Report(UiText.T("Buscando candidatas a patrón interno; no se activa ninguna…"));
        var found = await Task.Run(() => ReferenceDiscovery.Scan(study, calibration, ct), ct);
        ct.ThrowIfCancellationRequested();
        var medium = SolventViscosity.Detect(study);
        referenceCandidates = found;
        referenceAuditKey = key;
        mediumSummary = UiText.F($"Sonda: {session.Instrument.Probe} · disolvente {medium.Solvent} · T adquirida {study.TemperatureK:F2} K · η ") +
            (calibration.ViscosityReviewed ? UiText.F($"{calibration.ViscosityAtAcquisitionPas:G5} Pa·s revisada") : UiText.T("sin revisar"));
    }

    /// <summary>Edits the screening's minimum decay for the next calculation only (shown and typed as a percentage).</summary>
    void EditContinuousDecay()
    {
        var options = ReadOptions(false);
        var screening = options.Screening;
        var fields = Dialogs.Fields(this, UiText.T("Caída mínima para la inversión continua"),
            UiText.T("Sólo cambia el cribado del próximo cálculo. El mapa guardado no cambia."),
            ("decay", UiText.T("Caída mínima (%)"), PrimeContinuousDecayRecipe.Percent(screening.ContinuousMinimumDecay ?? .65, UiText.Language)));
        if (fields is null) return;
        screening.ContinuousMinimumDecay = Dialogs.Number(fields["decay"]) / 100;
        options.Validate();
        UpdateEditableOptions(options, "Caída mínima del cribado editada.");
        RefreshContinuousDecay();
    }

    /// <summary>
    /// Exports the summary and full reports of one frozen revision: the sources are chosen in the
    /// report dialog, the destination folder next, and the export job writes and verifies both.
    /// </summary>
    async Task ExportSameRevisionReportsAsync()
    {
        if (busy) return;
        var choice = ChooseFrozenReportSources();
        if (choice is null) return;
        var es = UiText.Language == "es";
        var destination = new Microsoft.Win32.OpenFolderDialog { Title = es ? "Carpeta de los dos informes" : "Folder for both reports" };
        if (Dialogs.Show(destination, this) != true) return;
        var job = new FrozenReportExportJob { window = this, choice = choice, language = UiText.Language, destination = destination };
        await Work(es ? "Exportando los dos informes de la misma revisión…" : "Exporting both reports of the same revision…", job.ExportAsync, false);
    }

    CancellationTokenSource? batchCts;

    /// <summary>Progress of a running batch, shown on the status line.</summary>
    void AddProcessingHeartbeat(string message) => Status.Text = UiText.TranslateDisplay(message);

    /// <summary>
    /// Runs the batch the manager asks for, one run at a time; the manager's Cancel reaches it
    /// through batchCts. Results come back only through the batch receipt.
    /// </summary>
    async Task RunBatchAsync(PrimeBatchDocument document)
    {
        if (busy || batchCts is not null) throw new InvalidOperationException(UiText.T("Hay una operación en curso. Espere o pulse Cancelar."));
        busy = true; batchCts = new CancellationTokenSource();
        RefreshBatchWorkspace();
        try { await ExecutePlannedBatchAsync(document, new Progress<string>(AddProcessingHeartbeat), batchCts.Token); }
        finally { batchCts.Dispose(); batchCts = null; busy = false; RefreshBatchWorkspace(); }
    }

    /// <summary>The earlier ramp of the same sample and processing among the open batch's sessions, if one qualifies.</summary>
    internal PreviousReferenceRampHint PreviousReferenceRamp(PrimeStudy study) =>
        PrimeReferenceDiagnosticContext.FindPrevious(study, batchDocument?.Entries.Select(e => e.Session).OfType<PrimeSession>() ?? []);

    void Warn(Exception error)
    {
        Status.Text = UiText.TranslateDisplay(error.Message);
        Dialogs.Message(this, error.Message, "Prime · revise este paso", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
