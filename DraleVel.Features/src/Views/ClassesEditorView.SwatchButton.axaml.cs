/*
 * Builds, in code, the item controls and item panels for the classes editor's lists: palette
 * swatches, sprite and battle picture tiles, and colour chips. Each item binds to properties of
 * its data context, such as Brush, Bitmap, Index, IsSelected and IsHighlighted. Clickable items
 * keep Index in Tag and get pointer handlers, and each panel factory sets the grid or strip
 * layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DraleVel.Converters;

namespace DraleVel.Views;

public partial class ClassesEditorView : UserControl
{
    public ClassesEditorView()
    {
        InitializeComponent();
    }

    // Palette swatch: a 24x24 colour cell, outlined while selected.
    private Control CreateMapmanSwatch()
    {
        var swatch = new Border
        {
            Width = 24,
            Height = 24,
        };
        swatch.Bind(Border.BackgroundProperty, new Binding("Brush"));
        // Tag carries the item's Index, giving each cell its palette position.
        swatch.Bind(TagProperty, new Binding("Index"));
        // The as cast leaves BorderBrush null if the resource is missing or not a brush.
        swatch.BorderBrush = this.FindResource("FontAccentBrush") as IBrush;
        // The converter turns the IsSelected flag into a thickness, so the outline shows only on
        // the selected cell.
        swatch.Bind(Border.BorderThicknessProperty, new Binding("IsSelected")
        {
            Converter = BoolToBorderThicknessConverter.Instance,
        });
        swatch.PointerPressed += MapmanSwatch_OnPointerPressed;
        swatch.DoubleTapped += MapmanBottomSwatch_OnDoubleTapped;
        return swatch;
    }

    private static Panel CreateSwatchGridPanel()
    {
        // UniformGrid fills row by row, so 16 swatches form two rows of 8.
        return new UniformGrid { Columns = 8 };
    }

    // Sprite tile: 16x16 image with a highlight rectangle on top.
    private Control CreateMapmanBlock()
    {
        var block = CreateTile();
        block.PointerPressed += MapmanBlock_OnPointerPressed;
        return block;
    }

    private static Panel CreateMapmanBlockGridPanel()
    {
        return new UniformGrid { Columns = 13 };
    }

    // Battle picture tile: same look as a sprite tile, own click handler.
    private Control CreateBattlePicBlock()
    {
        var block = CreateTile();
        block.PointerPressed += BattlePicBlock_OnPointerPressed;
        return block;
    }

    private static Panel CreateBattlePicBlockGridPanel()
    {
        return new UniformGrid { Columns = 8 };
    }

    private static Panel CreateTile()
    {
        // A transparent background makes the whole 16x16 cell hit-testable, not just the image's
        // drawn pixels.
        var tile = new Panel
        {
            Width = 16,
            Height = 16,
            Background = Brushes.Transparent,
        };
        tile.Bind(TagProperty, new Binding("Index"));

        var image = new Image
        {
            Width = 16,
            Height = 16,
        };
        image.Bind(Image.SourceProperty, new Binding("Bitmap"));
        // Nearest-neighbour sampling keeps the pixel art sharp instead of blurred when scaled.
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);
        tile.Children.Add(image);

        var highlight = new Rectangle
        {
            StrokeThickness = 1,
        };
        highlight.Bind(IsVisibleProperty, new Binding("IsHighlighted"));
        // The tileHighlight class is applied only while IsHighlighted is true, letting a style
        // give the rectangle its stroke.
        highlight.BindClass("tileHighlight", new Binding("IsHighlighted"), null);
        tile.Children.Add(highlight);

        return tile;
    }

    // Colour chip: a plain 16x16 filled cell.
    private static Control CreateColorChip()
    {
        var chip = new Border
        {
            Width = 16,
            Height = 16,
        };
        chip.Bind(Border.BackgroundProperty, new Binding("Brush"));
        return chip;
    }

    private static Panel CreateColorChipStrip()
    {
        // Chips sit in one horizontal row, 2 pixels apart.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
        };
    }
}
