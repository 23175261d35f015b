/*
 * Code-behind for the project-loading view, with three jobs: capping the recent-projects area's
 * height, picking a project file, and handling right-clicks. While the view is attached, it
 * follows the window's bounds and keeps that area's maximum height at a fixed share of the window
 * height. The handler is added on attach and removed on detach. The picker handler takes one
 * chosen file's local path and passes it to the view model. A right-click runs the view model's
 * recent-project command.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DraleVel.Controls;
using Avalonia.Input;
using DraleVel.ViewModels;
using DraleVel.Models;


namespace DraleVel.Views;

public partial class LoadProjectView : UserControl
{
    /// <summary>
    /// Share of window height; an 800-pixel-tall window caps the area at 720.
    /// </summary>
    private const double MruMaxHeightFraction = 0.9;

    private TopLevel? _topLevel;

    public LoadProjectView()
    {
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        _topLevel = TopLevel.GetTopLevel(this);
        // Not yet inside a window, so no height is set and no handler is added.
        if (_topLevel is null)
        {
            return;
        }

        MruContentBorder.MaxHeight = _topLevel.Bounds.Height * MruMaxHeightFraction;
        // Keeps the cap current as the window resizes; removed again in OnDetachedFromVisualTree.
        _topLevel.PropertyChanged += OnTopLevelPropertyChanged;
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        if (_topLevel is not null)
        {
            _topLevel.PropertyChanged -= OnTopLevelPropertyChanged;
        }

        _topLevel = null;
    }

    private void OnTopLevelPropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        // Other property changes on the window are ignored.
        if (e.Property == Avalonia.Visual.BoundsProperty && _topLevel is not null)
        {
            MruContentBorder.MaxHeight = _topLevel.Bounds.Height * MruMaxHeightFraction;
        }
    }

    private async void OnFromProjectClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LoadProjectViewModel viewModel)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        var storageProvider = topLevel?.StorageProvider;

        // Without a storage provider the click does nothing.
        if (storageProvider is null)
        {
            return;
        }

        var options = new FilePickerOpenOptions
        {
            Title = "Select a project file",
            AllowMultiple = false,
            FileTypeFilter = viewModel.ProjectFileTypeFilter,
            SuggestedStartLocation = await PreferredFolderPicker.GetStartLocationAsync(storageProvider, PreferredFolderKind.ProjectParent),
        };

        var result = await storageProvider.OpenFilePickerAsync(options);
        // A cancelled picker returns an empty list, and a non-local file gives a null path; in
        // both cases nothing is loaded.
        var path = result.Count > 0 ? result[0].TryGetLocalPath() : null;
        if (path is not null)
        {
            viewModel.LoadFromFile(path);
        }
    }

    private void Button_PointerPressed_RightClickMru(object? sender, PointerPressedEventArgs e)
    {
        // Only right-button presses are acted on; other presses reach the button unchanged.
        if (e.GetCurrentPoint(this).Properties.PointerUpdateKind ==  PointerUpdateKind.RightButtonPressed) 
        {
            if (DataContext is LoadProjectViewModel viewModel && viewModel.OpenMruCommand.CanExecute(null))
            {
                viewModel.OpenMruCommand.Execute(null);
                // Marked handled only when the command actually ran.
                e.Handled = true;
            }
        }
    }
}
