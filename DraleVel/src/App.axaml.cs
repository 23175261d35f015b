/*
 * Boots the Avalonia app by installing global keyboard and focus handlers. Then, for either a
 * desktop or a single-view lifetime, it creates one shell view model and sets it as the root's
 * data context. It hooks exception reporting to that shell, loads settings and shows the welcome
 * screen.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using DraleVel.ViewModels;
using DraleVel.Controls;
using Avalonia.Threading;
using System.Threading.Tasks;
using DraleVel;
namespace DraleVel;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Install application-wide key bindings and focus handling.
        RadioGroupNavigation.Initialize();
        EscapeKey.Initialize();
        CommitKey.Initialize();
        TabOrder.Initialize();
        ArrowKeyNavigation.Initialize();
        DataGridF2Edit.Initialize();
        ClickFocusVisual.Initialize();
        KeyboardFocusVisual.Initialize();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var shell = new ShellViewModel();
            desktop.MainWindow = new MainWindow { DataContext = shell };
            // The handlers report through this specific shell, so they can only be hooked once it
            // exists.
            InstallBackstop(shell);
            shell.LoadAppSettings();
            shell.NavigateToWelcome();
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime single)
        {
            var shell = new ShellViewModel();
            single.MainView = new MainView { DataContext = shell };
            InstallBackstop(shell);
            shell.LoadAppSettings();
            shell.NavigateToWelcome();
        }

        base.OnFrameworkInitializationCompleted();
    }

    // The backstop: unhandled exceptions are reported through the shell
    // instead of crashing the app.
    private static void InstallBackstop(ShellViewModel shell)
    {
        // Each call adds another subscription to these process-wide events, so installing twice
        // would report every error twice.
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            shell.ReportError("Something Went Wrong", e.Exception, "complete that");
            e.Handled = true; // swallow: the error has been reported - don't also crash
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // The last argument names the failed action, so UI-thread and background-task failures
            // read differently to the user.
            shell.ReportError("Something Went Wrong", e.Exception, "complete a background task");
            e.SetObserved(); // swallow: same reasoning
        };
    }
}
