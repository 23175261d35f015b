/*
 * Builds, in code, the items panels and item templates for the world map editor's source tile grid
 * and palette swatches. Each template ignores its arguments and builds a fresh control. That
 * control's properties bind to item fields such as Label, TileIndex, Image, IsSelected, Brush or
 * Hex, so the item set as data context supplies the values. Tile buttons reach the select command
 * on the data context of the element named "Root" and send double taps and presses to handlers on
 * this view. Swatches send presses the same way.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;

namespace DraleVel.Views
{
    public partial class WorldMapEditorView : UserControl
    {
        /// <summary>
        /// Items fill rows of 16 equal cells, so the seventeenth item starts the second row.
        /// </summary>
        private static FuncTemplate<Panel?> CreateSourceTilesItemsPanel() =>
            new(() => new UniformGrid { Columns = 16 });

        private static FuncTemplate<Panel?> CreateHorizontalItemsPanel() =>
            new(() => new StackPanel { Orientation = Orientation.Horizontal });

        private FuncDataTemplate<object> CreateSourceTileTemplate() =>
            new((_, _) => BuildSourceTileButton());

        private FuncDataTemplate<object> CreatePaletteSwatchTemplate() =>
            new((_, _) => BuildPaletteSwatch());

        private static FuncDataTemplate<object> CreateLabelTemplate() =>
            new((_, _) =>
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Label"));
                return text;
            });

        private Button BuildSourceTileButton()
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
                BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu)
            };

            // Each button's DataContext is its tile item, so the command is looked up on Root's
            // DataContext instead, with Root found through this view's name scope, held by a weak
            // reference.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectSourceTileCommand")
            {
                ElementName = "Root",
                NameScope = new WeakReference<INameScope?>(Avalonia.Controls.NameScope.GetNameScope(this))
            });
            // The item's TileIndex is what the select command receives as its argument.
            button.Bind(Button.CommandParameterProperty, new Binding("TileIndex"));

            button.AddHandler(InputElement.DoubleTappedEvent, SourceTileButton_OnDoubleTapped,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
            button.AddHandler(InputElement.PointerPressedEvent, SourceTileButton_OnPointerPressed,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var image = new Image { Width = 16, Height = 16 };
            image.Bind(Image.SourceProperty, new Binding("Image"));
            // Nearest-neighbour sampling keeps small tile pixels sharp when scaled rather than
            // blurred.
            RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);

            // The 14-pixel outline sits centred over the 16-pixel image inside the same panel.
            var highlight = new Rectangle { Width = 14, Height = 14, StrokeThickness = 2 };
            highlight.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
            // The tileHighlight class follows the same flag as visibility, so styles for that
            // class apply only while the outline shows.
            highlight.BindClass("tileHighlight", new Binding("IsSelected"), null);

            var content = new Panel();
            content.Children.Add(image);
            content.Children.Add(highlight);
            button.Content = content;

            return button;
        }

        private Border BuildPaletteSwatch()
        {
            var swatch = new Border
            {
                Width = 16,
                Height = 16,
                Margin = new Thickness(1),
                Cursor = new Cursor(StandardCursorType.Hand)
            };

            swatch.Classes.Add("paletteSwatch");
            swatch.BindClass("selected", new Binding("IsSelected"), null);
            swatch.Bind(Border.BackgroundProperty, new Binding("Brush"));
            // Tag carries the colour's hex string, so it can be read back from the pressed
            // element.
            swatch.Bind(Control.TagProperty, new Binding("Hex"));
            swatch.AddHandler(InputElement.PointerPressedEvent, OverworldPaletteSwatch_OnPointerPressed,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);

            return swatch;
        }
    }
}
