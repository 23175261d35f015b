/*
 * Reads raw reference observations for one bound study in the background and reports them to a
 * diagnostic panel. Each Refresh cancels the previous request, advances the generation counter and
 * shows a pending message. It then waits out a short debounce and runs
 * RawReferenceExtraction.Inspect on the thread pool. The result is applied only if the request is
 * still the latest, the loader is not disposed and the study fingerprint is unchanged. Clear and
 * Dispose also advance the generation, so any in-flight load discards its result.
 */
using PelbeTor.Core;

namespace PelbeTor.Prime.App;

/// <summary>
/// Debounced read-only loader. It uses one bound study and one monotonic
/// request token, so spec/language callbacks cannot mix old observations.
/// </summary>
internal sealed class PrimeReferenceDiagnosticLoader : IDisposable
{
    private readonly PrimeStudy study;
    private readonly PelbeTor.DesktopUi.ReferenceDiagnosticPanel panel;
    /// <summary>
    /// The source for the most recent request. The load that owns it clears this field and disposes
    /// the source when it finishes.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Advanced by Refresh, Clear and Dispose. A load applies results only while its request number
    /// still equals this value.
    /// </summary>
    private long generation;
    private bool disposed;
    public Task PendingTask { get; private set; } = Task.CompletedTask;

    public PrimeReferenceDiagnosticLoader(
        PrimeStudy study, PelbeTor.DesktopUi.ReferenceDiagnosticPanel panel)
    { this.study = study; this.panel = panel; }

    private static string L(string es, string en)
        => UiText.Language == "es" ? es : en;

    public Task Refresh(ReferenceExtractionSpec spec, string selected,
        string suggested, string previous, string? notice)
    {
        if (disposed) return Task.CompletedTask;
        // Only cancels the old source here, because the old LoadAsync disposes its own source in
        // its finally block.
        cancellation?.Cancel();
        var current = new CancellationTokenSource();
        cancellation = current;
        var request = ++generation;
        // Captured before reading so a change to the acquisition during the read can be detected
        // afterwards.
        string fingerprint = study.Fingerprint;
        panel.SetPending(selected, suggested, L(
            "Leyendo todas las observaciones originales firmadas; no se ajusta ni aplica un factor…",
            "Reading every original signed observation; no fit or factor is applied…"),
            previous);
        PendingTask = LoadAsync(spec, selected, suggested, previous, notice,
            current, request, fingerprint);
        return PendingTask;
    }

    private async Task LoadAsync(ReferenceExtractionSpec spec, string selected,
        string suggested, string previous, string? notice,
        CancellationTokenSource current, long request, string fingerprint)
    {
        var ct = current.Token;
        try
        {
            // Debounce: a newer Refresh within 180 ms cancels this wait, so only the last of a
            // burst reaches Inspect. Example: calls at 0 and 100 ms cancel the first, and the
            // second starts reading around 280 ms.
            await Task.Delay(180, ct);
            var data = await Task.Run(
                () => RawReferenceExtraction.Inspect(study, spec, ct), ct);
            ct.ThrowIfCancellationRequested();
            // Stale or disposed requests are dropped silently, because a newer request or Clear
            // owns the panel.
            if (disposed || request != generation) return;
            // If the fingerprint changed, the panel shows a message instead of data read from the
            // altered acquisition.
            if (study.Fingerprint != fingerprint)
            {
                panel.SetPending(selected, suggested, L(
                    "La adquisición cambió durante la lectura; vuelva a seleccionar la región. No se reutilizan datos anteriores.",
                    "The acquisition changed during reading; select the region again. Previous observations are not reused."),
                    previous);
                return;
            }
            panel.SetData(PelbeTor.DesktopUi.ReferenceDiagnosticSnapshot
                .FromWindow(data), selected, suggested, previous, notice);
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // Errors are shown only for the current request, so a failing stale load cannot
            // overwrite newer panel state.
            if (!disposed && request == generation)
                panel.SetPending(selected, suggested, L(
                    "Diagnóstico original no disponible: ",
                    "Original-observation diagnostic unavailable: ") + error.Message,
                    previous);
        }
        finally
        {
            // A newer Refresh may already have replaced the field, so it is nulled only if it
            // still holds this request's source.
            if (ReferenceEquals(cancellation, current)) cancellation = null;
            current.Dispose();
        }
    }

    public void Clear(string selected, string suggested,
        string message, string previous)
    {
        if (disposed) return;
        // The generation bump matters even if cancellation comes too late. A load whose Inspect
        // already finished then fails the generation check and leaves this message in place.
        generation++;
        cancellation?.Cancel();
        panel.SetPending(selected, suggested, message, previous);
    }

    public void Dispose()
    {
        if (disposed) return;
        // Disposal only invalidates and cancels pending work. It neither awaits PendingTask nor
        // touches the panel.
        disposed = true;
        generation++;
        cancellation?.Cancel();
    }
}
