/*
 * Code-behind for the landing screen. Once loaded, it moves keyboard focus to the tool or editor
 * entry matching the view model's last launch key. It marks scroll frames whose content overflows,
 * and runs a save dialog that exports the project as an .hff1zip archive. Focus restore and export
 * both need a LandingViewModel as DataContext and do nothing otherwise.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using DraleVel.Controls;
using DraleVel.Models;
using DraleVel.ViewModels;

namespace DraleVel.Views;

public partial class LandingView : UserControl
{
    public LandingView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LandingViewModel viewModel ||
            viewModel.LastLaunchKey is not { } key)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        // Focus is left alone while any modal focus scope is open on this top level.
        if (topLevel is null || ModalFocusScope.GetTopmostScope(topLevel) is not null)
        {
            return;
        }

        // Only visible buttons in a non-empty arrow-key navigation group, bound to a tool or
        // editor item with this LaunchKey, qualify. The first in visual-tree order wins.
        var navEntry = this.GetVisualDescendants()
            .OfType<Button>()
            .FirstOrDefault(b =>
                b.IsEffectivelyVisible &&
                ArrowKeyNavigation.GetGroup(b) is { Length: > 0 } &&
                b.DataContext switch
                {
                    ToolItemViewModel t   => t.LaunchKey == key,
                    EditorItemViewModel e => e.LaunchKey == key,
                    _                     => false
                });
        if (navEntry is null)
        {
            return;
        }

        navEntry.Focus(NavigationMethod.Tab);
        navEntry.BringIntoView();
    }

    private void ScrollFrame_OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is ScrollViewer sv && sv.Parent is Border border)
        {
            // The 0.5 tolerance absorbs layout rounding: an extent of 300.4 over a 300 viewport is
            // not overflowing, but 300.6 is.
            border.Classes.Set("overflowing", sv.Extent.Height > sv.Viewport.Height + 0.5);
        }
    }

    private async void ExportProjectZipButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LandingViewModel viewModel)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider is not { } storageProvider)
        {
            return;
        }

        var options = new FilePickerSaveOptions
        {
            Title = "Export Project as HFF1 Archive",
            SuggestedFileName = $"{viewModel.ProjectNameDisplay}.hff1zip",
            FileTypeChoices =
            [
                new FilePickerFileType("HFF1 archive (*.hff1zip)")
                {
                    Patterns = ["*.hff1zip"]
                }
            ]
        };
        // The dialog opens in the folder preferred for archives.
        options.SuggestedStartLocation =
            await PreferredFolderPicker.GetStartLocationAsync(storageProvider, PreferredFolderKind.Archive);

        var result = await storageProvider.SaveFilePickerAsync(options);

        // A cancelled dialog gives a null result, and a file with no local path also yields null,
        // so neither case exports.
        var localPath = result?.TryGetLocalPath();
        if (localPath is not null)
        {
            viewModel.ExportProjectZip(localPath);
        }
    }
}
