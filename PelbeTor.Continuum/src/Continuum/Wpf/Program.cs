/*
 * Starts the WPF app, then creates and shows the main window.
 */
using System.Windows;

namespace PelbeTor.Continuum.Wpf;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
