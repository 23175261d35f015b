using System.Windows.Input;

namespace PelbeTor.Desktop.Infrastructure;

/// <summary>
/// Command over an action and an optional condition (null means always enabled). CanExecuteChanged
/// follows CommandManager.RequerySuggested, so CommandManager.InvalidateRequerySuggested() re-reads
/// every condition (the view model does this when Busy changes). CommunityToolkit.Mvvm's
/// RelayCommand does not serve here: it rejects a null condition and does not follow RequerySuggested.
/// </summary>
public sealed class RelayCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    private readonly Action execute = execute ?? throw new ArgumentNullException(nameof(execute));

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter)) execute();
    }
}
