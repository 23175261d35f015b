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

    /// <summary>The earlier ramp of the same sample and processing among the open batch's sessions, if one qualifies.</summary>
    internal PreviousReferenceRampHint PreviousReferenceRamp(PrimeStudy study) =>
        PrimeReferenceDiagnosticContext.FindPrevious(study, batchDocument?.Entries.Select(e => e.Session).OfType<PrimeSession>() ?? []);

    void Warn(Exception error)
    {
        Status.Text = UiText.TranslateDisplay(error.Message);
        Dialogs.Message(this, error.Message, "Prime · revise este paso", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
