using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Markup.Xaml;
using DraleVel.Controls;
using DraleVel.ViewModels;
using System;
using DraleVel;
namespace DraleVel;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();

        // Wire the toast channel to the notification manager declared in the XAML.
        DataContextChanged += (_, _) =>
        {
            // Every toast is shown as an error that closes after five seconds.
            if (DataContext is ShellViewModel shell)
                shell.ToastRequested += message =>
                    NotificationManager.Show(new Notification(
                        title: null,
                        message: message,
                        type: NotificationType.Error,
                        expiration: TimeSpan.FromSeconds(5)));
        };

        // Esc falls back to the shell, which decides whether it handles it.
        AttachedToVisualTree += (_, _) =>
        {
            // The callback reads DataContext on each Esc press, so a later change of shell is
            // used.
            if (TopLevel.GetTopLevel(this) is { } topLevel)
                EscapeKey.SetFallback(topLevel, () => DataContext is ShellViewModel shell && shell.HandleEscape());
        };
    }
}
