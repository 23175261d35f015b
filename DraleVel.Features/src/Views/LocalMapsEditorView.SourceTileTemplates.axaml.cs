using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace DraleVel.Views;

public partial class LocalMapsEditorView : UserControl
{
    /// <summary>
    /// Tunnel is left out, so the template handlers run only once, as the event reaches or bubbles
    /// up through the control, not on the way down.
    /// </summary>
    private const RoutingStrategies TemplateHandlerRoutes = RoutingStrategies.Direct | RoutingStrategies.Bubble;

    /// <summary>
    /// Item template for a source tile: a flat button showing the tile's image, with a highlight
    /// frame drawn over it while the tile is selected. Clicking runs the view model's tile command
    /// with the tile's parameter; double-clicking goes to SourceTileButton_OnDoubleTapped.
    /// </summary>
    private IDataTemplate CreateSourceTileTemplate()
        => new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button
            {
                Focusable = false,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                MinWidth = 16,
                MinHeight = 16,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                BorderThickness = new Thickness(0),
                BorderBrush = Brushes.Transparent,
            };
            // The item's DataContext is the tile, so the command is looked up on the view's own
            // DataContext by binding from the view itself.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectSourceTileCommand") { Source = this });
            button.Bind(Button.CommandParameterProperty, new Binding("TileIndex"));
            button.AddHandler(InputElement.DoubleTappedEvent, SourceTileButton_OnDoubleTapped, TemplateHandlerRoutes);

            var image = new Image
            {
                Width = 16,
                Height = 16,
            };
            image.Bind(Image.SourceProperty, new Binding("Bitmap"));
            // Keeps the 16-pixel tile hard-edged instead of blurred when the image is scaled.
            RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);

            var highlight = new Rectangle
            {
                Width = 14,
                Height = 14,
                StrokeThickness = 2,
            };
            highlight.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
            // No Stroke is set here, so the frame's look comes from whatever applies to the class,
            // which is present only while the tile is selected.
            highlight.BindClass("tileHighlight", new Binding("IsSelected"), null!);

            // A Panel stacks its children in the same cell, and the later child draws on top, so
            // the highlight covers the image.
            button.Content = new Panel
            {
                Children = { image, highlight },
            };
            return button;
        });

    /// <summary>
    /// Items panel laying the tiles or swatches out in a single horizontal row.
    /// </summary>
    private static ITemplate<Panel?> CreateHorizontalItemsPanel()
        => new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// Item template for a background palette colour swatch.
    /// </summary>
    private IDataTemplate CreateBackgroundPaletteSwatchTemplate()
        => CreatePaletteSwatchTemplate(BackgroundPaletteSwatch_OnPointerPressed);

    /// <summary>
    /// Item template for a sprite palette colour swatch.
    /// </summary>
    private IDataTemplate CreateSpritePaletteSwatchTemplate()
        => CreatePaletteSwatchTemplate(SpritePaletteSwatch_OnPointerPressed);

    /// <summary>
    /// Small clickable square filled with the colour's brush, tagged with its palette offset and
    /// marked with the "selected" class while the colour is the current one.
    /// </summary>
    private static IDataTemplate CreatePaletteSwatchTemplate(EventHandler<PointerPressedEventArgs> onPressed)
        => new FuncDataTemplate<object>((_, _) =>
        {
            var swatch = new Border
            {
                Width = 14,
                Height = 14,
                Margin = new Thickness(1),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            swatch.Classes.Add("paletteSwatch");
            swatch.BindClass("selected", new Binding("IsSelected"), null!);
            swatch.Bind(Border.BackgroundProperty, new Binding("Brush"));
            // Puts the palette offset on the control itself, where a handler holding only the
            // sender can reach it.
            swatch.Bind(Control.TagProperty, new Binding("Offset"));
            swatch.AddHandler(InputElement.PointerPressedEvent, onPressed, TemplateHandlerRoutes);
            return swatch;
        });
}
