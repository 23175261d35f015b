/*
 * Builds, in code, the palette colour buttons and tile buttons of the local maps editor, plus the
 * eight-column grid that lays out tiles. Each button binds to its own item (Index, Brush,
 * IsSelected, Image, IsHighlighted). Its click command comes from the DataContext of the element
 * named Root, reached through BindToRoot.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DraleVel.Converters;
using DraleVel.ViewModels;
using DraleVel.Core.Utils;
using System;

namespace DraleVel.Views;

public partial class LocalMapsEditorView : UserControl
{
    /// <summary>
    /// Inside an item the DataContext is the item itself, so the command is looked up on the Root
    /// element, found through this control's name scope.
    /// </summary>
    private Binding BindToRoot(string path)
    {
        return new Binding(path)
        {
            ElementName = "Root",
            NameScope = new WeakReference<INameScope?>(Avalonia.Controls.NameScope.GetNameScope(this))
        };
    }

    private Control BuildPaletteColorButton()
    {
        var button = new Button();
        button.Bind(Button.CommandProperty, BindToRoot("DataContext.SelectPaletteColorCommand"));
        // The command receives the item's Index to identify which colour was picked.
        button.Bind(Button.CommandParameterProperty, new Binding("Index"));
        button.Focusable = false;
        button.Padding = new Thickness(0, 0, 0, 0);
        button.Margin = new Thickness(0, 0, 0, 0);
        button.Width = 24;
        button.Height = 24;
        if (this.TryFindResource("FontAccentBrush", out var accentBrush))
        {
            button.BorderBrush = accentBrush as IBrush;
        }
        // The border is drawn only as thick as the converter makes it from IsSelected, so the
        // accent border marks the selected colour.
        button.Bind(TemplatedControl.BorderThicknessProperty, new Binding("IsSelected")
        {
            Converter = BoolToBorderThicknessConverter.Instance
        });
        button.Bind(TemplatedControl.BackgroundProperty, new Binding("Brush"));
        return button;
    }

    private static Panel BuildTileGridPanel()
    {
        // Tile buttons fill rows of eight, left to right.
        return new UniformGrid { Columns = 8 };
    }

    private Control BuildTileButton()
    {
        var button = new Button();
        // The command receives the tile's Index, the same way palette buttons do.
        button.Bind(Button.CommandProperty, BindToRoot("DataContext.TileEditor.SelectTileCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding("Index"));
        button.Focusable = false;
        button.Padding = new Thickness(0, 0, 0, 0);
        button.Margin = new Thickness(0, 0, 0, 0);
        button.MinWidth = 16;
        button.MinHeight = 16;
        button.BorderThickness = new Thickness(0, 0, 0, 0);

        var panel = new Panel();
        button.Content = panel;

        var image = new Image();
        panel.Children.Add(image);
        image.Bind(Image.SourceProperty, new Binding("Image"));
        image.Width = 16;
        image.Height = 16;
        // Nearest-neighbour sampling keeps tile pixels sharp instead of blurred when the bitmap is
        // scaled.
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);

        // Added after the image so it draws on top; it is visible and carries the tileHighlight
        // class only while IsHighlighted is true.
        var highlight = new Rectangle();
        panel.Children.Add(highlight);
        highlight.Bind(Visual.IsVisibleProperty, new Binding("IsHighlighted"));
        highlight.BindClass("tileHighlight", new Binding("IsHighlighted"), null);
        highlight.StrokeThickness = 2;

        return button;
    }
}
