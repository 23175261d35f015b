/*
 * Shows a file picker when the view model asks to browse for a custom serializer, then reports the
 * chosen local path or a cancellation back to it. The view keeps the view model it subscribed to,
 * so the handler moves with each DataContext change.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DraleVel.ViewModels;

namespace DraleVel.Views;

public partial class NewProjectView : UserControl
{
    /// <summary>
    /// The view model whose event is currently hooked, kept so it can be unhooked later.
    /// </summary>
    private NewProjectViewModel? _subscribed;

    public NewProjectView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unhook the previous view model first, so a replaced one can no longer open pickers on
        // this view.
        if (_subscribed is not null)
        {
            _subscribed.CustomSerializerBrowseRequested -= OnCustomSerializerBrowseRequested;
        }

        _subscribed = DataContext as NewProjectViewModel;
        if (_subscribed is not null)
        {
            _subscribed.CustomSerializerBrowseRequested += OnCustomSerializerBrowseRequested;
        }
    }

    private async void OnCustomSerializerBrowseRequested()
    {
        if (DataContext is not NewProjectViewModel viewModel)
        {
            return;
        }

        var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storageProvider is null)
        {
            // Without a storage provider, such as before the view is attached, this counts as a
            // cancel, so the view model still gets an answer.
            viewModel.OnCustomSerializerBrowseCancelled();
            return;
        }

        var options = new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Select an extension bundle or DLL",
            AllowMultiple = false,
            FileTypeFilter = viewModel.ExtensionDllFileTypeFilter,
            SuggestedStartLocation = await Controls.PreferredFolderPicker.GetStartLocationAsync(
                storageProvider, Models.PreferredFolderKind.Extensions),
        };

        var picked = await storageProvider.OpenFilePickerAsync(options);
        // A picked item with no local path is treated the same as picking nothing.
        var path = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
        if (path is null)
        {
            viewModel.OnCustomSerializerBrowseCancelled();
        }
        else
        {
            viewModel.OnCustomSerializerDllChosen(path);
        }
    }
}
