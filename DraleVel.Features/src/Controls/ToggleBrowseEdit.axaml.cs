/*
 * Declares the styled properties of a user control that pairs a checkbox toggle with a
 * browse-and-edit path field. Each public property is a thin wrapper over GetValue and SetValue on
 * its registered property, so styles, bindings and direct assignment all share one value store.
 * The constructor only loads the XAML markup.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using DraleVel.Models;

namespace DraleVel.Controls;

/// <summary>
/// Composite "[CheckBox label]" over "[BrowseEdit]" pattern. Holds a
/// two-way toggle for the bound target plus an editable BrowseEdit that
/// writes through to <see cref="Text"/> directly. The BrowseEdit is only
/// enabled while the toggle is checked.
/// </summary>
public partial class ToggleBrowseEdit : UserControl
{
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<ToggleBrowseEdit, string?>(nameof(Label));

    /// <summary>
    /// Registered with a TwoWay default, so a plain binding writes user toggles back to the source
    /// without naming a mode. The default value is false, so the toggle starts unchecked.
    /// </summary>
    public static readonly StyledProperty<bool> IsCheckedProperty =
        AvaloniaProperty.Register<ToggleBrowseEdit, bool>(nameof(IsChecked), defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Also TwoWay by default, so edits in the inner field flow back to the bound source. The
    /// default is null.
    /// </summary>
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<ToggleBrowseEdit, string?>(nameof(Text), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<string?> WatermarkProperty =
        AvaloniaProperty.Register<ToggleBrowseEdit, string?>(nameof(Watermark));

    /// <summary>
    /// The second generic argument sets the default, so the control browses in Files mode unless
    /// Mode is set.
    /// </summary>
    public static readonly StyledProperty<BrowseMode> ModeProperty =
        AvaloniaProperty.Register<ToggleBrowseEdit, BrowseMode>(nameof(Mode), BrowseMode.Files);

    public static readonly StyledProperty<string?> DialogTitleProperty =
        AvaloniaProperty.Register<ToggleBrowseEdit, string?>(nameof(DialogTitle));

    /// <summary>
    /// The default is null when no filter list is supplied.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<FilePickerFileType>?> FileTypeFilterProperty =
        AvaloniaProperty.Register<ToggleBrowseEdit, IReadOnlyList<FilePickerFileType>?>(nameof(FileTypeFilter));

    /// <summary>
    /// Optional well-known source directory the BrowseEdit's Browse button
    /// should default to on each open. Forwarded straight through to the
    /// inner BrowseEdit.
    /// </summary>
    public static readonly StyledProperty<PreferredFolderKind?> PreferredFolderProperty =
        AvaloniaProperty.Register<ToggleBrowseEdit, PreferredFolderKind?>(nameof(PreferredFolder));

    /// <summary>
    /// Each wrapper like this one stores nothing itself. Assigning through it sets a local value,
    /// which outranks styled values.
    /// </summary>
    public string? Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public bool IsChecked
    {
        get => GetValue(IsCheckedProperty);
        set => SetValue(IsCheckedProperty, value);
    }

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

    public ToggleBrowseEdit()
    {
        // Loads this control's XAML markup. It must run before any child elements declared there
        // exist.
        InitializeComponent();
    }
}
