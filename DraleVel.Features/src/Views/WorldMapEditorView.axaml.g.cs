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
using DraleVel.Controls;
using DraleVel.Converters;
using DraleVel.ViewModels;

namespace DraleVel.Views {
    public partial class WorldMapEditorView : UserControl {
        private static Control CreateTileButton()
        {
            var button = new Button();
            button.Bind(Button.CommandProperty, new Binding("DataContext.TilePicker.SelectTileCommand") { ElementName = "Root" });
            button.Bind(Button.CommandParameterProperty, new Binding("Tile"));
            button.Focusable = false;
            button.Padding = new Thickness(0, 0, 0, 0);
            button.Margin = new Thickness(0, 0, 0, 0);
            button.MinWidth = 32;
            button.MinHeight = 32;
            button.BorderThickness = new Thickness(0, 0, 0, 0);

            var panel = new Panel();
            button.Content = panel;

            var image = new Image();
            panel.Children.Add(image);
            image.Bind(Image.SourceProperty, new Binding("Preview"));
            image.Width = 32;
            image.Height = 32;
            RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);

            var highlight = new Rectangle();
            panel.Children.Add(highlight);
            highlight.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
            highlight.BindClass("tileHighlight", new Binding("IsSelected"), null!);
            highlight.StrokeThickness = 2;

            return button;
        }

        private Control CreateSourceTilePaletteView()
        {
            var border = new Border();
            border.HorizontalAlignment = HorizontalAlignment.Left;
            border.Bind(TileGridNavigation.SelectionProperty, new Binding("SourceTilePalette"));
            TileGridNavigation.SetColumns(border, 3);
            border.Bind(FocusShortcut.GestureProperty, new Binding("Number")
            {
                Converter = KeyGestureFormatConverter.Instance,
                ConverterParameter = "Alt+D{0}",
            });
            border.Bind(FocusShortcut.DescriptionProperty, new Binding("Number") { StringFormat = "Palette {0}" });

            var itemsControl = new ItemsControl();
            border.Child = itemsControl;
            itemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("Swatches"));
            itemsControl.ItemsPanel = new FuncTemplate<Panel?>(CreateSourceTilePaletteSwatchPanel);
            itemsControl.ItemTemplate = new FuncDataTemplate<SourceTilePaletteSwatchViewModel>((_, _) => CreateSourceTilePaletteSwatch());

            return border;
        }

        private static Panel? CreateSourceTilePaletteSwatchPanel()
        {
            return new StackPanel { Orientation = Orientation.Horizontal };
        }

        private Control CreateSourceTilePaletteSwatch()
        {
            var border = new Border();
            border.Width = 24;
            border.Height = 24;
            border.Margin = new Thickness(1, 1, 1, 1);
            border.Bind(Border.BackgroundProperty, new Binding("Color"));
            border.BorderBrush = this.FindResource("FontAccentBrush") as IBrush;
            border.Bind(Border.BorderThicknessProperty, new Binding("IsSelected")
            {
                Converter = BoolToBorderThicknessConverter.Instance,
            });
            border.Bind(Control.TagProperty, new Binding("Index"));
            border.AddHandler(InputElement.PointerPressedEvent, SourceTilePaletteSwatch_OnPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            border.AddHandler(InputElement.DoubleTappedEvent, SourceTilePaletteSwatch_OnDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            return border;
        }

        private static Panel CreateTargetTilePaletteSwatchPanel()
        {
            return new UniformGrid { Columns = 8 };
        }

        private static Control CreateTargetTilePaletteSwatch()
        {
            var border = new Border();
            border.Width = 16;
            border.Height = 16;
            border.Bind(Border.BackgroundProperty, new Binding("Color"));
            return border;
        }

        private static Panel CreateTileGridPanel()
        {
            return new UniformGrid { Columns = 16 };
        }
    }
}
