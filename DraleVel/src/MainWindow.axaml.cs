using Avalonia.Controls;
using DraleVel.ViewModels;

namespace DraleVel;

/// <summary>The desktop window: hosts <see cref="MainView"/> and closes when the shell asks to exit.</summary>
public partial class MainWindow : Window
{
    private ShellViewModel? _shell;

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (_shell != null)
                _shell.ExitRequested -= Close;
            _shell = DataContext as ShellViewModel;
            if (_shell != null)
                _shell.ExitRequested += Close;
        };
    }
}
