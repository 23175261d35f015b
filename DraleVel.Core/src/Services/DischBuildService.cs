using System.IO.Compression;
using System.Reflection;
using DraleVel.Types;
using Wasmtime;
using Module = Wasmtime.Module;

namespace DraleVel.Services;

/// <summary>
/// Assembles <see cref="Project.AsmRoot"/>'s bank sources into a playable ROM
/// (<see cref="Project.WorkingRomPath"/>) by running ca65/ld65, compiled to WebAssembly and embedded
/// as assets, fully in-process with no external .exe needed. Only banks 01, 09, 0B-0F are assembled;
/// every other bank is copied through from its <c>.dat</c> file unchanged.
/// </summary>
public static class DischBuildService
{
    /// <summary>Bank suffixes assembled from source - everything else passes through verbatim.</summary>
    private static readonly string[] AsmBankSuffixes = ["01", "09", "0B", "0C", "0D", "0E", "0F"];

    /// <summary>Every bank, in ROM-file order.</summary>
    private static readonly string[] AllBankSuffixes =
        ["00", "01", "02", "03", "04", "05", "06", "07", "08", "09", "0A", "0B", "0C", "0D", "0E", "0F"];

    /// <summary>
    /// One engine shared by every module, linker and store. Wasmtime only lets a module be
    /// instantiated in a store built on the engine that compiled it.
    /// </summary>
    private static readonly Engine WasmEngine = new();
    /// <summary>
    /// Lazy, so each tool's wasm is compiled once, on the first build that needs it, and reused by
    /// later builds.
    /// </summary>
    private static readonly Lazy<Module> Ca65Module = new(() => LoadModule("ca65.wasm", "ca65"));
    private static readonly Lazy<Module> Ld65Module = new(() => LoadModule("ld65.wasm", "ld65"));

    /// <summary>
    /// Copies <paramref name="project"/>'s asm/ tree to a temp dir, assembles every bank from
    /// <see cref="AsmBankSuffixes"/>, links them, then writes <see cref="Project.WorkingRomPath"/> as
    /// the iNES header followed by every bank in order - the linked <c>.bin</c> for assembled banks,
    /// the verbatim <c>.dat</c> for all others.
    /// </summary>
    public static bool TryBuild(Project project, out string message)
    {
        // Stays null if creating the staging copy throws, so finally only deletes a directory this
        // call has taken ownership of.
        string? staging = null;
        try
        {
            staging = CreateStagingCopy(project.AsmRoot);

            // Banks are assembled one at a time. The first failure stops the build before linking,
            // and the message names the failing bank.
            foreach (string suffix in AsmBankSuffixes)
            {
                if (!RunWasmTool(Ca65Module.Value, "ca65", [$"bank_{suffix}.asm"], staging, out string ca65Error))
                {
                    message = $"ca65 failed on bank_{suffix}.asm: {ca65Error}";
                    return false;
                }
            }

            // The tool only sees the staging directory, so nes.cfg must live in the copied asm
            // tree. Object files are passed in AsmBankSuffixes order.
            string[] linkArgs = ["-C", "nes.cfg", ..AsmBankSuffixes.Select(s => $"bank_{s}.o")];
            if (!RunWasmTool(Ld65Module.Value, "ld65", linkArgs, staging, out string ld65Error))
            {
                message = $"ld65 failed: {ld65Error}";
                return false;
            }

            // Only reached after every assemble and the link succeed, so the ROM file is not
            // created or truncated by a build that fails before this point.
            Directory.CreateDirectory(Path.GetDirectoryName(project.WorkingRomPath)!);
            using var rom = File.Create(project.WorkingRomPath);
            // Header first, then all sixteen banks. A missing fragment throws and is reported
            // through the catch below.
            AppendFile(rom, Path.Combine(staging, "nesheader.bin"));
            foreach (string suffix in AllBankSuffixes)
            {
                // An assembled bank is read from the linker's bank_XX.bin output, so the link
                // config must emit exactly those names.
                bool assembled = Array.IndexOf(AsmBankSuffixes, suffix) >= 0;
                string fragment = Path.Combine(staging, assembled ? $"bank_{suffix}.bin" : $"bank_{suffix}.dat");
                AppendFile(rom, fragment);
            }

            message = $"Built {project.WorkingRomPath}";
            return true;
        }
        catch (Exception ex)
        {
            message = $"Build failed: {ex.Message}";
            return false;
        }
        finally
        {
            if (staging is not null) TryDeleteDirectory(staging);
        }
    }

    private static string CreateStagingCopy(string asmRoot)
    {
        // Each build gets a fresh, uniquely named directory. Tool outputs land there, never in the
        // project's own asm tree.
        string staging = Directory.CreateTempSubdirectory("DraleVelBuild_").FullName;
        CopyDirectory(asmRoot, staging);
        return staging;
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: true);
        foreach (string child in Directory.EnumerateDirectories(source))
            CopyDirectory(child, Path.Combine(destination, Path.GetFileName(child)));
    }

    /// <summary>Instantiates a ca65/ld65 tool's .wasm with WASI, then runs <c>_start</c> under
    /// <paramref name="arguments"/> with <paramref name="workingDirectory"/> preopened at ".". A
    /// non-zero exit surfaces as a <see cref="WasmtimeException"/> carrying the exit code, so it is
    /// caught and turned into a failed result with the tool's stderr (or stdout) as the message.</summary>
    private static bool RunWasmTool(Module module, string toolName, string[] arguments, string workingDirectory,
        out string error)
    {
        // WASI output redirection takes file paths, so stdout and stderr go to temp files that are
        // read back after the run.
        var stdoutPath = Path.GetTempFileName();
        var stderrPath = Path.GetTempFileName();
        try
        {
            int exitCode;
            // New linker and store per run, because args, preopened directory and output paths are
            // per-store WASI state.
            using (var linker = new Linker(WasmEngine))
            using (var store = new Store(WasmEngine))
            {
                var wasi = new WasiConfiguration()
                    .WithArgs([toolName, .. arguments])
                    .WithPreopenedDirectory(workingDirectory, ".", mutable: true)
                    .WithStandardOutput(stdoutPath)
                    .WithStandardError(stderrPath);

                // Must be set before instantiation so the WASI imports see this run's args and
                // directory.
                store.SetWasiConfiguration(wasi);
                linker.DefineWasi();
                var instance = linker.Instantiate(store, module);
                var start = instance.GetFunction("_start")
                    ?? throw new InvalidOperationException($"{toolName}.wasm has no _start export.");

                // A WASI exit surfaces as an exception carrying ExitCode. A trap without one is
                // not caught here and propagates to TryBuild's catch.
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

            // Read only after the using block has disposed the store.
            string stdout = File.ReadAllText(stdoutPath);
            string stderr = File.ReadAllText(stderrPath);
            // Prefers stderr, falling back to stdout when stderr is blank, so a failure still
            // carries whatever diagnostics the tool printed.
            error = exitCode == 0 ? "" : (string.IsNullOrWhiteSpace(stderr) ? stdout : stderr).Trim();
            return exitCode == 0;
        }
        finally
        {
            TryDelete(stdoutPath);
            TryDelete(stderrPath);
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { /* best-effort */ }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { Directory.Delete(path, recursive: true); } catch { /* best-effort */ }
    }

    private static Module LoadModule(string assetFileName, string moduleName)
    {
        using var assetStream = EmbeddedAssets.Open(assetFileName);
        using var ms = new MemoryStream();
        assetStream.CopyTo(ms);
        // Compiled with the shared engine so later stores can instantiate it.
        return Module.FromBytes(WasmEngine, moduleName, ms.ToArray());
    }

    private static void AppendFile(Stream destination, string sourcePath)
    {
        using var source = File.OpenRead(sourcePath);
        source.CopyTo(destination);
    }
}
