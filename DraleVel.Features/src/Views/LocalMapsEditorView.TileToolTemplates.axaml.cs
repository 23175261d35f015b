/*
 * Builds, in code, the item and panel templates for the map editor's tile and tool palettes. Each
 * item becomes a button whose command comes from the editor on the DataContext of the control
 * named "Root", with the item's Index or Tool as parameter, while its image binds to the item
 * itself. Tiles lay out in a 16-column grid and tools in a 2-column grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using DraleVel.ViewModels;
using System;

namespace DraleVel.Views;

public partial class LocalMapsEditorView : UserControl
{
    public LocalMapsEditorView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Inside a template the DataContext is the item, so this reaches the editor through the Root
    /// control instead; Find runs each time a binding is built.
    /// </summary>
    private Binding CreateRootBinding(string path) =>
        new Binding($"DataContext.{path}") { Source = this.Find<Control>("Root") };

    private IDataTemplate CreateTileButtonTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            // The 1-pixel border is fully transparent white, so it takes up space without being
            // drawn.
            var button = new Button
            {
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                MinWidth = 16,
                MinHeight = 16,
                BorderThickness = new Thickness(1),
                BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu),
            };
            button.Bind(Button.CommandProperty, CreateRootBinding("Editor.SelectTileCommand"));
            button.Bind(Button.CommandParameterProperty, new Binding("Index"));

            var panel = new Panel();
            button.Content = panel;

            var image = new Image
            {
                Width = 16,
                Height = 16,
            };
            image.Bind(Image.SourceProperty, new Binding("Image"));
            // Nearest-neighbour scaling keeps the 16-pixel art sharp rather than blurred when
            // resized.
            RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);
            panel.Children.Add(image);

            var highlight = new Rectangle
            {
                StrokeThickness = 2,
            };
            // No stroke is set here, so the highlight relies on a style matching the tileHighlight
            // class, added only while IsSelected is true.
            highlight.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
            highlight.BindClass("tileHighlight", new Binding("IsSelected"), null);
            panel.Children.Add(highlight);

            return button;
        });

    private static ITemplate<Panel?> CreateTilePanelTemplate() =>
        new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 16 });

    private IDataTemplate CreateToolButtonTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button
            {
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                MinWidth = 16,
                MinHeight = 16,
                BorderThickness = new Thickness(1),
                BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu),
            };
            button.Bind(Button.CommandProperty, CreateRootBinding("Editor.SelectToolCommand"));
            button.Bind(Button.CommandParameterProperty, new Binding("Tool"));

            var image = new Image
            {
                Width = 16,
                Height = 16,
            };
            image.Bind(Image.SourceProperty, new Binding("Icon"));
            RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);
            // Unlike tiles, tool buttons hold just the icon, with no selection highlight.
            button.Content = image;

            return button;
        });

    private static ITemplate<Panel?> CreateToolPanelTemplate() =>
        new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 2 });
}
