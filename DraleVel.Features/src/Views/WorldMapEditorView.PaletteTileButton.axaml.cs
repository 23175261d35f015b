/*
 * Creates a palette tile control: a flat, unfocusable button at least 16 pixels square whose panel
 * stacks a tile image, a highlight rectangle and a cursor rectangle, each bound to the tile item's
 * Bitmap, IsHighlighted and IsSelected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace DraleVel.Views;

public partial class WorldMapEditorView : Avalonia.Controls.UserControl
{
    public WorldMapEditorView()
    {
        InitializeComponent();
    }

    /// <summary>Builds one tile button of the palette grid.</summary>
    private static Control BuildTileButton()
    {
        var button = new Button();
        // The command binds through the element named Root to the view's DataContext, because the
        // button's own DataContext is the tile item; TileIndex goes along as the parameter.
        button.Bind(Button.CommandProperty, new Binding("DataContext.Palette.SelectTileCommand") { ElementName = "Root" });
        button.Bind(Button.CommandParameterProperty, new Binding("TileIndex"));
        button.Focusable = false;
        button.Padding = new Thickness(0);
        button.Margin = new Thickness(0);
        button.MinWidth = 16;
        button.MinHeight = 16;
        button.BorderThickness = new Thickness(0);

        var panel = new Panel();
        button.Content = panel;

        var image = new Image();
        panel.Children.Add(image);
        image.Bind(Image.SourceProperty, new Binding("Bitmap"));
        image.Width = 16;
        image.Height = 16;
        // No interpolation keeps the pixels of scaled tile art sharp instead of blurred.
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);

        var highlight = new Rectangle();
        panel.Children.Add(highlight);
        highlight.Bind(Visual.IsVisibleProperty, new Binding("IsHighlighted"));
        // The tileHighlight class is on only while IsHighlighted is true.
        highlight.BindClass("tileHighlight", new Binding("IsHighlighted"), null);
        highlight.StrokeThickness = 2;

        var cursor = new Rectangle();
        panel.Children.Add(cursor);
        cursor.Classes.Add("gridCursor");
        // The current class follows IsSelected.
        cursor.BindClass("current", new Binding("IsSelected"), null);

        return button;
    }
}
