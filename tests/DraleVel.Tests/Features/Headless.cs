using Avalonia;
using Avalonia.Headless;
using DraleVel.Tests.Features;

// The test assembly's one headless Avalonia platform: the program's own App (Views/ViewTests.cs), drawn with Skia so
// the view models can build their bitmaps.
[assembly: AvaloniaTestApplication(typeof(DraleVel.Tests.Views.ProgramTestApp))]

namespace DraleVel.Tests.Features;

/// <summary>
/// Runs test bodies on the headless UI thread, with the user's folders (application data, documents) pointed at a
/// folder of the test run, so app settings, locks and published files never touch the real home folder.
/// </summary>
internal static class Ui
{
    public static readonly string Home = Directory.CreateTempSubdirectory("DraleVelFeaturesHome_").FullName;

    static Ui()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Path.Combine(Home, "Documents"));
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Home, recursive: true); } catch (IOException) { }
        };
    }

    public static void Run(Action body)
        => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(Ui).Assembly)
            .Dispatch(body, CancellationToken.None).GetAwaiter().GetResult();
}
