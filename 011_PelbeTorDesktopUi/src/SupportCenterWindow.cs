using System.Windows;
using PelbeTor.DesktopServices;

namespace PelbeTor.FirstRun;

public sealed class SupportCenterWindow : Window
{
    public bool AuthorizedToContinue { get; private set; }
    public SupportCenterWindow(InstallationService service, string name, bool required, Func<Window, Task<bool>>? save = null) { }
    public static void RecoveryCopy(Window owner) { }
    public static void OpenWebsite(string path) { }
}
