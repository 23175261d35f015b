/*
 * Backs a rename dialog: Open sets the title, starting text and length limit, keeps the callback
 * and shows the dialog; Commit hands the edited text to that callback, and Commit and Cancel both
 * hide it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.CodeDom.Compiler;

namespace DraleVel.ViewModels;

public partial class RenamePromptViewModel : ObservableObject
{
    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private string _title = "Rename";
    [ObservableProperty] private string _text = "";
    [ObservableProperty] private int _maxLength = 30;

    private Action<string>? _onCommit;

    public void Open(string title, string currentValue, int maxLength, Action<string> onCommit)
    {
        Title = title;
        Text = currentValue;
        MaxLength = maxLength;
        _onCommit = onCommit;
        IsVisible = true;
    }

    [RelayCommand]
    private void Commit()
    {
        _onCommit?.Invoke(Text);
        Close();
    }

    [RelayCommand]
    private void Cancel() => Close();

    private void Close()
    {
        IsVisible = false;
        // Cleared so a Commit after closing calls nothing until Open supplies a new callback.
        _onCommit = null;
    }
}
