/*
 * Exposes a captioned text box's caption, text, line-break, wrapping and height settings as styled
 * properties for the loaded markup to bind. The CLR properties only wrap GetValue/SetValue.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace DraleVel.Controls;

/// <summary>A caption above a text box. Text binds two-way by default.</summary>
public partial class LabeledEdit : UserControl
{
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<LabeledEdit, string?>(nameof(Label));

    /// <summary>
    /// Two-way by default, so edits flow back to a bound source without an explicit mode.
    /// </summary>
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<LabeledEdit, string?>(nameof(Text), defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// The default false keeps the box single-line.
    /// </summary>
    public static readonly StyledProperty<bool> AcceptsReturnProperty =
        AvaloniaProperty.Register<LabeledEdit, bool>(nameof(AcceptsReturn));

    /// <summary>
    /// Unless set, long text doesn't wrap.
    /// </summary>
    public static readonly StyledProperty<TextWrapping> TextWrappingProperty =
        AvaloniaProperty.Register<LabeledEdit, TextWrapping>(nameof(TextWrapping), TextWrapping.NoWrap);

    /// <summary>The text box's height; NaN (the default) sizes it to its content.</summary>
    public static readonly StyledProperty<double> EditHeightProperty =
        AvaloniaProperty.Register<LabeledEdit, double>(nameof(EditHeight), double.NaN);

    public string? Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string? Text { get => GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public bool AcceptsReturn { get => GetValue(AcceptsReturnProperty); set => SetValue(AcceptsReturnProperty, value); }
    public TextWrapping TextWrapping { get => GetValue(TextWrappingProperty); set => SetValue(TextWrappingProperty, value); }
    /// <summary>
    /// Set a number for a fixed height, such as a taller multi-line box.
    /// </summary>
    public double EditHeight { get => GetValue(EditHeightProperty); set => SetValue(EditHeightProperty, value); }

    public LabeledEdit()
    {
        // This loads the paired axaml, whose text box reads these properties.
        InitializeComponent();
    }
}
