/*
 * Exposes the settings of a captioned browse field as styled properties that the loaded markup and
 * callers can bind. These are the caption, text, watermark, file or folder mode, dialog title,
 * file filters and preferred folder. Each CLR property only wraps GetValue/SetValue, so bindings
 * and styles go through the property system.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Platform.Storage;
using DraleVel.Models;

namespace DraleVel.Controls;

/// <summary>A caption above a <see cref="BrowseEdit"/>. Text binds two-way by default.</summary>
public partial class LabeledBrowseEdit : UserControl
{
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<LabeledBrowseEdit, string?>(nameof(Label));

    /// <summary>
    /// Two-way by default, so a binding without an explicit mode writes a typed or browsed path
    /// back to its source.
    /// </summary>
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<LabeledBrowseEdit, string?>(nameof(Text), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<string?> WatermarkProperty =
        AvaloniaProperty.Register<LabeledBrowseEdit, string?>(nameof(Watermark));

    /// <summary>
    /// Unless set, the field picks a file.
    /// </summary>
    public static readonly StyledProperty<BrowseMode> ModeProperty =
        AvaloniaProperty.Register<LabeledBrowseEdit, BrowseMode>(nameof(Mode), BrowseMode.Files);

    public static readonly StyledProperty<string?> DialogTitleProperty =
        AvaloniaProperty.Register<LabeledBrowseEdit, string?>(nameof(DialogTitle));

    /// <summary>
    /// Unset, this is null.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<FilePickerFileType>?> FileTypeFilterProperty =
        AvaloniaProperty.Register<LabeledBrowseEdit, IReadOnlyList<FilePickerFileType>?>(nameof(FileTypeFilter));

    /// <summary>
    /// Nullable, so leaving it unset gives null rather than the enum's first member.
    /// </summary>
    public static readonly StyledProperty<PreferredFolderKind?> PreferredFolderProperty =
        AvaloniaProperty.Register<LabeledBrowseEdit, PreferredFolderKind?>(nameof(PreferredFolder));

    public string? Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string? Text { get => GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public string? Watermark { get => GetValue(WatermarkProperty); set => SetValue(WatermarkProperty, value); }
    public BrowseMode Mode { get => GetValue(ModeProperty); set => SetValue(ModeProperty, value); }
    public string? DialogTitle { get => GetValue(DialogTitleProperty); set => SetValue(DialogTitleProperty, value); }
    /// <summary>
    /// The setter stores whatever list is given; later edits to that list raise no property change.
    /// </summary>
    public IReadOnlyList<FilePickerFileType>? FileTypeFilter { get => GetValue(FileTypeFilterProperty); set => SetValue(FileTypeFilterProperty, value); }
    public PreferredFolderKind? PreferredFolder { get => GetValue(PreferredFolderProperty); set => SetValue(PreferredFolderProperty, value); }

    public LabeledBrowseEdit()
    {
        // This loads the paired axaml, whose bindings read the properties above.
        InitializeComponent();
    }
}
