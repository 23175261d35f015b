/*
 * Builds in code the item templates and item panels for the view's palette swatches, border
 * swatches and pattern blocks. Each builder creates one control and binds it to the item's Brush,
 * IsSelected, Index, Image or IsHighlighted members. Pointer and double-tap events are routed to
 * handlers elsewhere in this partial class, which can read the item Index from Tag where it is
 * bound. Swatches are laid out in horizontal stacks, and pattern blocks in a 16-column grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using DraleVel.Converters;

namespace DraleVel.Controls
{
    public partial class BattlePatternTableEditorView : UserControl
    {
        /// <summary>
        /// Each read of these expression-bodied properties creates a new template instance instead
        /// of reusing a cached one.
        /// </summary>
        private IDataTemplate PaletteSwatchTemplate => new FuncDataTemplate<object>((_, _) => BuildPaletteSwatch());

        private ITemplate<Panel?> SwatchItemsPanel => new FuncTemplate<Panel?>(BuildSwatchPanel);

        private IDataTemplate BorderSwatchTemplate => new FuncDataTemplate<object>((_, _) => BuildBorderSwatch());

        private ITemplate<Panel?> PatternItemsPanel => new FuncTemplate<Panel?>(BuildPatternPanel);

        private IDataTemplate PatternBlockTemplate => new FuncDataTemplate<object>((_, _) => BuildPatternBlock());

        private Control BuildPaletteSwatch()
        {
            var swatch = new Border { Width = 24, Height = 24 };
            swatch.Bind(Border.BackgroundProperty, new Binding("Brush"));
            // The accent brush is applied only if the resource is found, and a resource that is
            // not a brush leaves BorderBrush null.
            if (this.TryFindResource("FontAccentBrush", out var accentBrush))
                swatch.BorderBrush = accentBrush as IBrush;
            // The converter turns the item's IsSelected flag into the border thickness.
            swatch.Bind(Border.BorderThicknessProperty, new Binding("IsSelected") { Converter = BoolToBorderThicknessConverter.Instance });
            // Tag carries the item's Index so the pointer handlers can tell which swatch was hit.
            swatch.Bind(Control.TagProperty, new Binding("Index"));
            swatch.PointerPressed += PaletteSwatch_OnPointerPressed;
            swatch.DoubleTapped += PaletteSwatch_OnDoubleTapped;
            return swatch;
        }

        private static Panel BuildSwatchPanel()
        {
            var panel = new StackPanel();
            // At Template priority, a local value set on the panel later takes precedence over
            // these defaults.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 2d, BindingPriority.Template);
            return panel;
        }

        private Control BuildBorderSwatch()
        {
            var swatch = new Border { Width = 24, Height = 24 };
            swatch.Bind(Border.BackgroundProperty, new Binding("Brush"));
            if (this.TryFindResource("FontAccentBrush", out var accentBrush))
                swatch.BorderBrush = accentBrush as IBrush;
            swatch.Bind(Border.BorderThicknessProperty, new Binding("IsSelected") { Converter = BoolToBorderThicknessConverter.Instance });
            // Unlike palette swatches, this swatch gets no Tag binding and no double-tap handler.
            swatch.PointerPressed += BorderSwatch_OnPointerPressed;
            return swatch;
        }

        private static Panel BuildPatternPanel()
        {
            var grid = new UniformGrid();
            // With 16 columns, 256 items would fill 16 rows.
            grid.SetValue(UniformGrid.ColumnsProperty, 16, BindingPriority.Template);
            return grid;
        }

        private Control BuildPatternBlock()
        {
            // The fully transparent background makes the whole 16x16 panel hit-testable, so a
            // press registers even over transparent image pixels.
            var block = new Panel
            {
                Width = 16,
                Height = 16,
                Background = new ImmutableSolidColorBrush(Color.FromArgb(0, 255, 255, 255))
            };
            block.Bind(Control.TagProperty, new Binding("Index"));
            block.PointerPressed += PatternBlock_OnPointerPressed;

            var image = new Image();
            block.Children.Add(image);
            image.Bind(Image.SourceProperty, new Binding("Image"));
            image.Width = 16;
            image.Height = 16;
            // Nearest-neighbour sampling keeps the pattern's pixels sharp instead of blurred when
            // scaled.
            RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);

            var highlight = new Rectangle();
            block.Children.Add(highlight);
            // Visibility and the tileHighlight class both follow IsHighlighted, so the rectangle
            // shows only while its class styling applies.
            highlight.Bind(Visual.IsVisibleProperty, new Binding("IsHighlighted"));
            highlight.BindClass("tileHighlight", new Binding("IsHighlighted"), null);
            highlight.StrokeThickness = 1;

            return block;
        }
    }
}
