/*
 * Exposes a captioned drop-down's caption, items and selection as styled properties for the loaded
 * markup to bind.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace DraleVel.Controls;

/// <summary>A caption above a drop-down list. SelectedItem binds two-way by default.</summary>
public partial class LabeledDropdown : UserControl
{
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<LabeledDropdown, string?>(nameof(Label));

    /// <summary>
    /// The non-generic IEnumerable accepts any collection as the item source.
    /// </summary>
    public static readonly StyledProperty<IEnumerable?> ItemsProperty =
        AvaloniaProperty.Register<LabeledDropdown, IEnumerable?>(nameof(Items));

    /// <summary>
    /// Two-way by default, so a user's pick flows back to a bound source without an explicit mode.
    /// </summary>
    public static readonly StyledProperty<object?> SelectedItemProperty =
        AvaloniaProperty.Register<LabeledDropdown, object?>(nameof(SelectedItem), defaultBindingMode: BindingMode.TwoWay);

    public string? Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public IEnumerable? Items { get => GetValue(ItemsProperty); set => SetValue(ItemsProperty, value); }
    public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }

    public LabeledDropdown()
    {
        // This loads the paired axaml.
        InitializeComponent();
    }
}
