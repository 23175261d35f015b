using Avalonia;

namespace DraleVel;

public static class Program
{
    // Avalonia is not ready before Main runs: nothing touches Avalonia types before AppMain.
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    // Also used by the visual designer and by the headless tests.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
