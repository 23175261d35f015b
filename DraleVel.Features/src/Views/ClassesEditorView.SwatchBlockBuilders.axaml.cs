/*
 * Builds a small square color swatch button whose fill, selection border and click command come
 * from bindings, some to the item's data context and one to the element named Root.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using DraleVel.Converters;
using DraleVel.ViewModels;

namespace DraleVel.Views;

public partial class ClassesEditorView : UserControl
{
    public ClassesEditorView()
    {
        InitializeComponent();
    }

    private Button CreateSwatchButton()
    {
        var button = new Button();

        // The command is looked up on the DataContext of the element named Root rather than on the
        // swatch's own item, while Index below identifies which swatch was clicked.
        button.Bind(Button.CommandProperty,
            new Binding("DataContext.SelectColorCommand") { ElementName = "Root" });
        button.Bind(Button.CommandParameterProperty, new Binding("Index"));

        button.Focusable = false;
        button.Padding = new Thickness(0, 0, 0, 0);
        button.Margin = new Thickness(0, 0, 0, 0);
        button.Width = 24;
        button.Height = 24;
        button.BorderBrush = this.FindResource("FontAccentBrush") as IBrush;

        // The border shows selection: IsSelected passes through BoolToBorderThicknessConverter,
        // and the brush comes from FontAccentBrush.
        button.Bind(Button.BorderThicknessProperty,
            new Binding("IsSelected") { Converter = BoolToBorderThicknessConverter.Instance });
        button.Bind(Button.BackgroundProperty, new Binding("Brush"));

        return button;
    }
}
