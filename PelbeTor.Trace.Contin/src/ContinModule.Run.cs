using System.Text;
using Wasmtime;

namespace PelbeTor.Trace.Contin;

internal static partial class ContinModule
{
    /// <summary>
    /// Runs the embedded CONTIN module once: the card deck goes in on standard input and the
    /// printed output comes back. A new store per run, since WASI stdio paths are per store.
    /// </summary>
    public static string Run(string cards)
    {
        var (engine, module) = Runtime.Value;
        // GetTempFileName creates each file empty, so WASI opens existing paths for stdin, stdout
        // and stderr.
        var stdinPath = Path.GetTempFileName();
        var stdoutPath = Path.GetTempFileName();
        var stderrPath = Path.GetTempFileName();
        try
        {
            // Encoding.ASCII writes any non-ASCII character in the deck as '?'.
            File.WriteAllText(stdinPath, cards, Encoding.ASCII);
            int exitCode;
            using (var linker = new Linker(engine))
            using (var store = new Store(engine))
            {
                store.SetWasiConfiguration(new WasiConfiguration()
                    .WithArgs("contin")
                    .WithStandardInput(stdinPath)
                    .WithStandardOutput(stdoutPath)
                    .WithStandardError(stderrPath));
                linker.DefineWasi();
                var start = linker.Instantiate(store, module).GetFunction("_start")
                    ?? throw new InvalidDataException("El módulo CONTIN no exporta _start.");
                // A _start that returns normally counts as exit code 0; a WASI exit arrives as a
                // WasmtimeException carrying its code.
                try
                {
                    start.Invoke();
                    exitCode = 0;
                }
                catch (WasmtimeException ex) when (ex.ExitCode is { } code)
                {
                    exitCode = code;
                }
            }
            if (exitCode != 0)
                throw new InvalidOperationException($"CONTIN terminó con código {exitCode}. {File.ReadAllText(stderrPath).Trim()}");
            return File.ReadAllText(stdoutPath, Encoding.ASCII);
        }
        finally
        {
            // Delete failures are swallowed so they cannot replace the result or an exception
            // already in flight.
            foreach (var path in new[] { stdinPath, stdoutPath, stderrPath })
                try { File.Delete(path); } catch (IOException) { }
        }
    }
}
