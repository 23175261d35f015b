using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using PelbeTor.Shared;

namespace PelbeTor.Desktop.Infrastructure;

internal static class PackagedNativeLibraries
{
    private const uint SearchDllLoadDirectory = 0x00000100;
    private const uint SearchDefaultDirectories = 0x00001000;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadLibraryEx(string path, nint file = 0, uint flags = 0);

    /// <summary>
    /// Runs once before any other code in this assembly, so the modules are already loaded when WPF
    /// or SQLite first reaches for them.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        var application = AppContext.BaseDirectory;
        // Only apply the workaround for installation paths that reach the classic path length limit.
        if (Path.Combine(application, "PresentationNative_cor3.dll").Length < 260) return;
        // Preload the app/WPF payload in dependency order through an extended-length path
        // so the default P/Invoke loader sees an already loaded module.
        string[] payload = ["wpfgfx_cor3.dll", "PresentationNative_cor3.dll", "PenImc_cor3.dll", "e_sqlite3.dll"];
        foreach (var name in payload)
        {
            var path = Path.Combine(application, name);
            // Missing payload files are skipped. A failed load throws with the Win32 error code
            // and the file name.
            if (!File.Exists(path)) continue;
            // These flags let each DLL's dependencies resolve from its own folder, then from the
            // default search directories.
            if (LoadLibraryEx(SqliteLibraryPath.ExtendedPath(path), flags: SearchDllLoadDirectory | SearchDefaultDirectories) == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error(), name);
        }
    }
}
