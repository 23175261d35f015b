/*
 * Provides a path field whose text is bound two-way to the caller, plus a browse button that opens
 * the platform file or folder picker and writes the chosen local path back into Text. Mode decides
 * which picker runs. DialogTitle, FileTypeFilter and PreferredFolder shape the dialog, and
 * PreferredFolderPicker resolves its start location. Cancelling, having no storage provider, or
 * picking an item without a local path leaves Text unchanged.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DraleVel.Models;

namespace DraleVel.Controls;

public partial class BrowseEdit : UserControl
{
    /// <summary>
    /// Defaults to TwoWay so a picked path flows back to a bound view-model property without the
    /// binding having to request it.
    /// </summary>
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<BrowseEdit, string?>(
            nameof(Text), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<string?> WatermarkProperty =
        AvaloniaProperty.Register<BrowseEdit, string?>(nameof(Watermark));

    public static readonly StyledProperty<BrowseMode> ModeProperty =
        AvaloniaProperty.Register<BrowseEdit, BrowseMode>(nameof(Mode), BrowseMode.Files);

    public static readonly StyledProperty<string?> DialogTitleProperty =
        AvaloniaProperty.Register<BrowseEdit, string?>(nameof(DialogTitle));

    /// <summary>
    /// Only the file picker receives this, so it has no effect when Mode is Folders.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<FilePickerFileType>?> FileTypeFilterProperty =
        AvaloniaProperty.Register<BrowseEdit, IReadOnlyList<FilePickerFileType>?>(nameof(FileTypeFilter));

    /// <summary>
    /// Passed, even when null, to PreferredFolderPicker, which turns it into the dialog's suggested
    /// start location.
    /// </summary>
    public static readonly StyledProperty<PreferredFolderKind?> PreferredFolderProperty =
        AvaloniaProperty.Register<BrowseEdit, PreferredFolderKind?>(nameof(PreferredFolder));

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string? Watermark
    {
        get => GetValue(WatermarkProperty);
        set => SetValue(WatermarkProperty, value);
    }

    public BrowseMode Mode
    {
        get => GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public string? DialogTitle
    {
        get => GetValue(DialogTitleProperty);
        set => SetValue(DialogTitleProperty, value);
    }

    public IReadOnlyList<FilePickerFileType>? FileTypeFilter
    {
        get => GetValue(FileTypeFilterProperty);
        set => SetValue(FileTypeFilterProperty, value);
    }

    public PreferredFolderKind? PreferredFolder
    {
        get => GetValue(PreferredFolderProperty);
        set => SetValue(PreferredFolderProperty, value);
    }

    public BrowseEdit()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Returns early when the control is not attached to a TopLevel, because there is then no
    /// storage provider to open a picker with.
    /// </summary>
    private async void OnBrowseClick(object? sender, RoutedEventArgs e)
    {
        IStorageProvider? storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storageProvider is null) return;

        string? picked = Mode == BrowseMode.Folders
            ? await BrowseFolderAsync(storageProvider)
            : await BrowseFileAsync(storageProvider);

        // Null means the dialog was cancelled or the item has no local path, so the existing Text
        // is kept rather than cleared.
        if (picked is not null) Text = picked;
    }

    private async Task<string?> BrowseFileAsync(IStorageProvider storageProvider)
    {
        var options = new FilePickerOpenOptions
        {
            Title = DialogTitle ?? "Select a file",
            AllowMultiple = false,
            FileTypeFilter = FileTypeFilter,
            SuggestedStartLocation = await PreferredFolderPicker.GetStartLocationAsync(
                storageProvider, PreferredFolder),
        };

        var files = await storageProvider.OpenFilePickerAsync(options);
        // With AllowMultiple false only the first entry matters, and an empty list means the user
        // cancelled.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    private async Task<string?> BrowseFolderAsync(IStorageProvider storageProvider)
    {
        var options = new FolderPickerOpenOptions
        {
            Title = DialogTitle ?? "Select a folder",
            AllowMultiple = false,
            SuggestedStartLocation = await PreferredFolderPicker.GetStartLocationAsync(
                storageProvider, PreferredFolder),
        };

        var folders = await storageProvider.OpenFolderPickerAsync(options);
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }
}
