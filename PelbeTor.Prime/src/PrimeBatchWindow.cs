/*
 * Shows the batch document's entries in a read-only grid and sends most buttons through Request,
 * which runs one operation at a time, owns its cancellation source and refreshes the grid when it
 * ends. Running, opening an entry's result, reference review and saving or opening a batch file
 * are passed to the owner through the events. Adding a folder and removing an entry change the
 * shared document directly. Opening a batch file hands the opened document to the handler and then
 * closes this window. Trying to close the window while an operation runs does not close it; it
 * cancels the operation instead.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace PelbeTor.Prime.App;

/// <summary>
/// Batch manager: edits its own copy of a Prime batch document (ramps found in Bruker folders),
/// saves/opens batch files and asks the main window to run the batch, cancel it or open an entry.
/// The main window applies results only through these requests.
/// </summary>
internal sealed class PrimeBatchWindow : PrimeWindow
{
    /// <summary>
    /// Held by reference: entries added or removed here change this same object, and it is the
    /// object passed to RunRequested and to DocumentSavedOrOpenedAsync after a save.
    /// </summary>
    readonly PrimeBatchDocument document;
    /// <summary>
    /// Recipe copied onto each entry added from a folder, and used for the reference review of an
    /// entry that has no Options of its own.
    /// </summary>
    readonly PrimeMapOptions options;
    readonly DataGrid grid = new() { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, MinHeight = 240 };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    readonly Button run, cancel;
    /// <summary>
    /// Set only while a Request is running and disposed and nulled in its finally block; open, save
    /// and re-import take its token, or the default token when no request is running.
    /// </summary>
    CancellationTokenSource? operation;

    public event Action? CancelRequested;
    public event Func<PrimeBatchEntry, Task>? OpenEntryRequestedAsync;
    public event Func<PrimeReferencePreflightItem, Task>? OpenReferenceReviewRequested;
    public event Func<PrimeBatchDocument, string, Task>? DocumentSavedOrOpenedAsync;
    /// <summary>Runs the selected entries of the document.</summary>
    public event Func<PrimeBatchDocument, Task>? RunRequested;

    /// <summary>
    /// Set only by Request; while it is true, new requests and Remove do nothing, and a close
    /// attempt becomes a cancellation.
    /// </summary>
    public bool IsBusy { get; private set; }

    /// <summary>Display form of an entry's experiment list ("exp. 10-25").</summary>
    public static string Experiments(string experiments)
    {
        // Parsing and then formatting gives the list in its formatted form; text that fails to
        // parse is still shown after "exp. " as it was written.
        try { return "exp. " + PrimeBatchDocuments.FormatExperiments(PrimeBatchDocuments.ParseExperiments(experiments)); }
        catch (FormatException) { return "exp. " + experiments; }
    }

    public PrimeBatchWindow(MainWindow owner, PrimeBatchDocument document, PrimeMapOptions options)
    {
        Owner = owner; this.document = document; this.options = options;
        Title = UiText.T("Prime · rampas / lote") + " · " + document.Name;
        Width = 1000; Height = 680; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Columns bind by property name; Detail gets 3 star units and the other five get 1, so
        // Detail takes 3/8 of the grid width.
        foreach (var (header, path) in new[] { ("Muestra", "Sample"), ("Experimentos", "Experiments"), ("Δ ms", "DeltaMs"), ("T / K", "TemperatureK"), ("Estado", "State"), ("Detalle", "Detail") })
            grid.Columns.Add(new DataGridTextColumn { Header = UiText.T(header), Binding = new System.Windows.Data.Binding(path), Width = new DataGridLength(path == "Detail" ? 3 : 1, DataGridLengthUnitType.Star) });
        var actions = new WrapPanel();
        actions.Children.Add(StudioUi.Action("Añadir rampas de una carpeta…", AddFolder));
        actions.Children.Add(StudioUi.Action("Quitar entrada", Remove));
        // The entry is read when the button is clicked, before Request starts; with no row
        // selected, Selected throws at this point and the request is never started.
        actions.Children.Add(StudioUi.Action("Abrir resultado de la entrada", () => { var entry = Selected()!; Request(() => OpenEntryRequestedAsync?.Invoke(entry) ?? Task.CompletedTask); }));
        actions.Children.Add(StudioUi.Action("Revisar referencia de la entrada…", () => { var entry = Selected()!; Request(() => OpenReferenceReviewAsync(entry)); }));
        actions.Children.Add(StudioUi.Action("Abrir lote…", () => Request(OpenDocumentAsync)));
        actions.Children.Add(StudioUi.Action("Guardar lote…", () => Request(SaveDocumentAsync)));
        // Only the run request is cancellable, so it is the only request that enables the Cancel
        // button.
        run = StudioUi.Action("Calcular lote", () => Request(() => RunRequested?.Invoke(document) ?? Task.CompletedTask, cancellable: true), primary: true);
        cancel = StudioUi.Action("Cancelar", CancelOperation);
        cancel.IsEnabled = false;
        actions.Children.Add(run); actions.Children.Add(cancel);
        actions.Children.Add(StudioUi.Action("Cerrar", Close));
        DockPanel.SetDock(actions, Dock.Bottom); DockPanel.SetDock(status, Dock.Bottom);
        Content = new DockPanel { Margin = new Thickness(18), Children = { actions, status, grid } };
        // A close attempt during an operation is refused and turned into a cancellation; the user
        // closes again once Request has cleared IsBusy.
        Closing += (_, e) => { if (IsBusy) { e.Cancel = true; CancelOperation(); } };
        Refresh();
    }

    /// <summary>
    /// Never returns null: an empty selection, or a selected row that is not an entry, throws with
    /// a translated message.
    /// </summary>
    PrimeBatchEntry? Selected() => grid.SelectedItem as PrimeBatchEntry
        ?? throw new InvalidOperationException(UiText.T("Seleccione una entrada del lote."));

    void Refresh()
    {
        // Clearing ItemsSource first makes the grid re-read Entries; assigning the same collection
        // again on its own would not rebuild the rows.
        grid.ItemsSource = null; grid.ItemsSource = document.Entries;
        // For example, 5 entries with 3 selected and 2 in state "completed" give "5 entradas · 3
        // seleccionadas · 2 completadas".
        status.Text = UiText.F($"{document.Entries.Count} entradas · {document.Entries.Count(e => e.Selected)} seleccionadas · {document.Entries.Count(e => e.State == "completed")} completadas");
    }

    void AddFolder()
    {
        var folder = new OpenFolderDialog { Title = UiText.T("Carpeta Bruker con rampas (carpetas numéricas)") };
        if (Dialogs.Show(folder, this) != true) return;
        var found = PrimeBatch.Discover(folder.FolderName, 1);
        // Finding no ramps is reported as an error instead of adding nothing without a word.
        if (found.Length == 0) throw new InvalidOperationException(UiText.T("No se encontraron rampas completas en esa carpeta."));
        foreach (var item in found)
            document.Entries.Add(new PrimeBatchEntry
            {
                Sample = item.Sample, Root = item.Root, Experiments = item.Experiments, ProcessNumber = item.ProcessNumber,
                BinPoints = item.BinPoints, DeltaMs = item.DeltaMs, TemperatureK = item.TemperatureK, Sequence = item.Sequence, Selected = item.Selected,
                // New entries carry the recipe the manager was opened with.
                Options = PrimeJson.Clone(options),
            });
        Refresh();
    }

    void Remove()
    {
        // Entries cannot be removed while a request is working on the document.
        if (IsBusy) return;
        if (Selected() is { } entry) document.Entries.Remove(entry);
        // Clears the document's selected-entry id when it no longer matches any entry, for example
        // after that entry was removed.
        if (document.SelectedEntryId is { } id && document.Entries.All(e => e.Id != id)) document.SelectedEntryId = null;
        Refresh();
    }

    /// <summary>Hands the entry's saved study, or its originals read again, with its own recipe to the reference review.</summary>
    async Task OpenReferenceReviewAsync(PrimeBatchEntry entry)
    {
        var ct = operation?.Token ?? default;
        // Uses the study in the entry's saved session if there is one; otherwise it reads the
        // originals again from the entry's Bruker root on a worker thread, under the request's
        // token.
        var study = entry.Session?.Study ?? await Task.Run(() => PrimeImport.Bruker(entry.Root, entry.Experiments, entry.ProcessNumber, entry.BinPoints, null, ct), ct);
        if (OpenReferenceReviewRequested is { } handler)
            await handler(new PrimeReferencePreflightItem { Id = entry.Id, Display = entry.Sample + " · " + Experiments(entry.Experiments), Study = study, Options = entry.Options ?? options });
    }

    async Task OpenDocumentAsync()
    {
        var dialog = new OpenFileDialog { Filter = $"{UiText.T("Lote Prime")}|*.prime-batch.json" };
        if (Dialogs.Show(dialog, this) != true) return;
        // If opening fails, Request shows the error, the handler is not called and the window
        // stays open.
        var opened = await PrimeBatchDocuments.OpenAsync(dialog.FileName, operation?.Token ?? default);
        if (DocumentSavedOrOpenedAsync is { } handler) await handler(opened, dialog.FileName);
        // The window closes only after the handler has finished with the opened document.
        Close();
    }

    async Task SaveDocumentAsync()
    {
        var dialog = new SaveFileDialog { Filter = $"{UiText.T("Lote Prime")}|*.prime-batch.json", FileName = "lote.prime-batch.json" };
        if (Dialogs.Show(dialog, this) != true) return;
        // The status line changes only after both the save and the handler have succeeded.
        await PrimeBatchDocuments.SaveAsync(dialog.FileName, document, operation?.Token ?? default);
        if (DocumentSavedOrOpenedAsync is { } handler) await handler(document, dialog.FileName);
        status.Text = UiText.T("Lote guardado.");
    }

    /// <summary>One request at a time; its failure is shown here and leaves the document as it was.</summary>
    async void Request(Func<Task> work, bool cancellable = false)
    {
        if (IsBusy) return;
        IsBusy = true; operation = new CancellationTokenSource(); run.IsEnabled = false; cancel.IsEnabled = cancellable;
        try { await work(); }
        catch (OperationCanceledException) { status.Text = UiText.T("Operación cancelada."); }
        catch (Exception error) { Dialogs.Message(this, error.Message, "Prime · lote"); }
        finally { operation.Dispose(); operation = null; IsBusy = false; run.IsEnabled = true; cancel.IsEnabled = false; Refresh(); }
    }

    public void CancelOperation()
    {
        // CancelRequested is raised even when no local request is running, so the owner is always
        // told.
        operation?.Cancel();
        CancelRequested?.Invoke();
    }
}
