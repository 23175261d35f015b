/*
 * Builds, in code, the items panels and item templates for three item lists in this editor view:
 * layout cells shown as icons, tile pixels shown as coloured squares, and palette swatches with a
 * selection outline. Each panel factory pairs with the item template that follows it. Cell and
 * swatch templates put the item's Index in Tag and attach this class's pointer handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DraleVel.Converters;

namespace DraleVel.Controls;

public partial class BattlePatternTableEditorView : UserControl
{
    private ITemplate<Panel?> CreateLayoutItemsPanel()
    {
        return new FuncTemplate<Panel?>(() =>
        {
            var grid = new UniformGrid();
            // ElementName makes the column count come from the DataContext of the element named
            // Root rather than from the panel's own context.
            grid.Bind(UniformGrid.ColumnsProperty, new Binding("DataContext.LayoutColumns") { ElementName = "Root" });
            return grid;
        });
    }

    private IDataTemplate CreateLayoutCellTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var image = new Image
            {
                Width = 16,
                Height = 16
            };
            image.Bind(Image.SourceProperty, new Binding("Icon"));
            // Nearest-neighbour sampling keeps icon pixel edges hard instead of blurred when
            // scaled.
            RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);
            // Tag carries the item's Index so it can be read from the sender in the handler
            // attached next.
            image.Bind(Control.TagProperty, new Binding("Index"));
            image.PointerPressed += LayoutCell_OnPointerPressed;
            return image;
        });
    }

    private ITemplate<Panel?> CreateTilePixelsPanel()
    {
        // Fixed at eight columns, so 64 pixel items fill an 8 by 8 grid.
        return new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 8 });
    }

    private IDataTemplate CreateTilePixelTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var border = new Border
            {
                Width = 16,
                Height = 16
            };
            border.Bind(Border.BackgroundProperty, new Binding("Brush"));
            return border;
        });
    }

    private ITemplate<Panel?> CreateSwatchRowPanel()
    {
        return new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2
        });
    }

    private IDataTemplate CreatePaletteSwatchTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var border = new Border
            {
                Width = 24,
                Height = 24
            };
            border.Bind(Border.BackgroundProperty, new Binding("Brush"));
            // Looked up once per created item; if the resource is missing or not a brush,
            // BorderBrush is null.
            border.BorderBrush = this.FindResource("FontAccentBrush") as IBrush;
            // Outline width follows IsSelected through the converter.
            border.Bind(Border.BorderThicknessProperty, new Binding("IsSelected")
            {
                Converter = BoolToBorderThicknessConverter.Instance
            });
            border.Bind(Control.TagProperty, new Binding("Index"));
            border.PointerPressed += PaletteSwatch_OnPointerPressed;
            border.DoubleTapped += PaletteSwatch_OnDoubleTapped;
            return border;
        });
    }
}
