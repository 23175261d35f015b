/*
 * Copies text to the Windows clipboard with retries and reports the outcome as a
 * ClipboardCopyResult whose message follows the current UI language. CopyTextAsync lets only one
 * copy run at a time in the process, then CopyWithRetriesAsync makes up to six attempts. It waits
 * 80 ms between attempts only on the CannotOpenClipboard error and gives up at once on other
 * clipboard errors. Default writes run on a fresh STA thread. GuardManualCopy routes a TextBox's
 * Copy command through the same path and passes each result to a report callback.
 */
using PelbeTor.Core;
using System.Runtime.InteropServices;
using PelbeTor.DesktopServices;

namespace PelbeTor.DesktopUi;

/// <summary>
/// MessageSource holds the Spanish source text; Message translates it on each read.
/// </summary>
public sealed record ClipboardCopyResult(bool Success, string MessageSource, int Attempts)
{
    public string Message => UiText.T(MessageSource);
}

public static class DesktopClipboard
{
    /// <summary>
    /// unchecked because the hex value exceeds int.MaxValue and wraps to a negative HRESULT.
    /// </summary>
    private const int CannotOpenClipboard = unchecked((int)0x800401D0);
    private const int MaxAttempts = 6;
    private const string Copied = "Texto copiado al portapapeles.";
    private const string Busy = "El portapapeles está ocupado. No se ha confirmado la copia. Seleccione el texto de copia manual y vuelva a intentarlo.";
    private const string Unavailable = "No se pudo confirmar la copia al portapapeles. Seleccione el texto de copia manual y vuelva a intentarlo.";
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(80);
    /// <summary>
    /// Process-wide gate, so the retries of concurrent copies never interleave.
    /// </summary>
    private static readonly SemaphoreSlim CopyGate = new(1, 1);

    /// <summary>
    /// write and delay replace the clipboard call and the pause. Cancellation surfaces as
    /// OperationCanceledException, not as a result.
    /// </summary>
    public static async Task<ClipboardCopyResult> CopyTextAsync(
        string text,
        Action<string>? write = null,
        Func<TimeSpan, Task>? delay = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(text);
        await CopyGate.WaitAsync(cancellationToken);
        try { return await CopyWithRetriesAsync(text, write, delay, cancellationToken); }
        finally { CopyGate.Release(); }
    }

    private static async Task<ClipboardCopyResult> CopyWithRetriesAsync(
        string text,
        Action<string>? write,
        Func<TimeSpan, Task>? delay,
        CancellationToken cancellationToken)
    {
        // If the clipboard stays busy, there are five 80 ms waits and then Busy with Attempts 6;
        // success on the third try returns Attempts 3.
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (write is null) await RunStaWriteAsync(text, value => System.Windows.Clipboard.SetText(value));
                else write(text);
                // Checked after a successful write, so a cancelled caller gets the exception even
                // though the text was copied.
                cancellationToken.ThrowIfCancellationRequested();
                return new ClipboardCopyResult(true, Copied, attempt);
            }
            catch (ExternalException error) when (error.ErrorCode == CannotOpenClipboard)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (attempt == MaxAttempts) return new ClipboardCopyResult(false, Busy, attempt);
            }
            catch (Exception error) when (error is ExternalException or InvalidOperationException or System.Threading.ThreadStateException)
            {
                // Other clipboard failures are reported without retrying.
                cancellationToken.ThrowIfCancellationRequested();
                return new ClipboardCopyResult(false, Unavailable, attempt);
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (delay is null) await Task.Delay(RetryDelay, cancellationToken);
            else await delay(RetryDelay);
            cancellationToken.ThrowIfCancellationRequested();
        }
        // Every attempt returns, throws or loops, and the last attempt always returns, so this
        // line only gives the method a terminal statement.
        throw new InvalidOperationException("Unreachable clipboard retry state.");
    }

    /// <summary>Executes the WPF Clipboard API on a dedicated STA thread.</summary>
    internal static Task RunStaWriteAsync(string text, Action<string> write)
    {
        // Continuations run asynchronously so awaiting code does not resume on the short-lived STA
        // thread.
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                write(text);
                completed.SetResult();
            }
            catch (Exception error)
            {
                completed.SetException(error);
            }
        })
        {
            // Background, so an unfinished write cannot keep the process alive.
            IsBackground = true,
            Name = "PelbeTor clipboard STA",
        };
        // The WPF Clipboard needs an STA thread, and the apartment must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completed.Task;
    }

    public static void GuardManualCopy(
        System.Windows.Controls.TextBox box,
        Action<ClipboardCopyResult> report,
        Func<string, Task<ClipboardCopyResult>>? copyText = null,
        CancellationToken cancellationToken = default)
    {
        // Shared by the execute and can-execute handlers; it blocks overlapping copies from the
        // same box.
        var copying = false;
        box.CommandBindings.Add(new System.Windows.Input.CommandBinding(
            System.Windows.Input.ApplicationCommands.Copy,
            async (_, e) =>
            {
                // Marked handled before any early return, so the TextBox's built-in copy never
                // runs.
                e.Handled = true;
                if (copying || cancellationToken.IsCancellationRequested) return;
                var selection = box.SelectedText;
                // An empty selection copies nothing and reports nothing.
                if (selection.Length == 0) return;
                copying = true;
                try
                {
                    var result = copyText is null
                        ? await CopyTextAsync(selection, cancellationToken: cancellationToken)
                        : await copyText(selection);
                    // A result that arrives after cancellation is dropped.
                    if (!cancellationToken.IsCancellationRequested) report(result);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
                finally
                {
                    copying = false;
                    // Makes WPF re-ask CanExecute now that the flag is cleared.
                    System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                }
            },
            (_, e) => { e.CanExecute = !copying && !cancellationToken.IsCancellationRequested && box.SelectionLength > 0; e.Handled = true; }));
    }
}
