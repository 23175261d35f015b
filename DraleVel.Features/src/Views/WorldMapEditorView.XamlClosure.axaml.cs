/*
 * Builds the controls a world map editor uses as panels and item templates: a canvas, a bound map
 * image, uniform grids, and palette buttons for tools and tiles. Each static method creates a new
 * control tree on every call and returns it as object, ignoring its serviceProvider. Bindings
 * resolve against the DataContext each control receives later. The palette buttons reach their
 * commands through the element named "Root" rather than their own item.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;

namespace DraleVel.Views;

public partial class WorldMapEditorView : UserControl
{
	private partial class XamlClosure_41
	{
		public static object Build_13(IServiceProvider serviceProvider)
		{
			// Returns an empty Canvas; its children are added elsewhere.
			return new Canvas();
		}

		public static object Build_14(IServiceProvider serviceProvider)
		{
			var image = new Image();
			image.Bind(Image.SourceProperty, new Binding("Image"));
			// Width and Height both bind to Size, so the image is always square, and Stretch.Fill
			// scales the bitmap to fill that square.
			image.Bind(Image.WidthProperty, new Binding("Size"));
			image.Bind(Image.HeightProperty, new Binding("Size"));
			image.Stretch = Stretch.Fill;
			// Turning off interpolation keeps enlarged pixels hard-edged instead of blurred.
			RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);
			image.Bind(ToolTip.TipProperty, new Binding("Description"));
			return image;
		}

		public static object Build_15(IServiceProvider serviceProvider)
		{
			var grid = new UniformGrid();
			// The three columns are set at Template priority, so a local value set later outranks
			// them.
			grid.SetValue(UniformGrid.ColumnsProperty, 3, BindingPriority.Template);
			return grid;
		}

		public static object Build_16(IServiceProvider serviceProvider)
		{
			var button = new Button();
			// The command comes from Root's DataContext because this button's own DataContext is
			// the tool item, whose Tool becomes the command parameter.
			button.Bind(Button.CommandProperty, new Binding("DataContext.Palette.SelectToolCommand") { ElementName = "Root" });
			button.Bind(Button.CommandParameterProperty, new Binding("Tool"));
			button.Padding = new Thickness(0.0, 0.0, 0.0, 0.0);
			button.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);
			button.MinWidth = 16.0;
			button.MinHeight = 16.0;
			button.BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0);
			// This colour has zero alpha, so the one-pixel border takes up space but draws
			// nothing.
			button.BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);

			var panel = new Panel();
			button.Content = panel;

			var icon = new Image();
			panel.Children.Add(icon);
			icon.Bind(Image.SourceProperty, new Binding("Icon"));
			icon.Width = 16.0;
			icon.Height = 16.0;
			RenderOptions.SetBitmapInterpolationMode(icon, BitmapInterpolationMode.None);

			// Added after the icon in the same Panel, the rectangle draws over it and is visible,
			// with class tileHighlight, only while IsSelected is true.
			var highlight = new Rectangle();
			panel.Children.Add(highlight);
			highlight.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
			highlight.BindClass("tileHighlight", new Binding("IsSelected"), null);
			highlight.StrokeThickness = 2.0;

			return button;
		}

		public static object Build_17(IServiceProvider serviceProvider)
		{
			var grid = new UniformGrid();
			grid.SetValue(UniformGrid.ColumnsProperty, 16, BindingPriority.Template);
			return grid;
		}

		public static object Build_18(IServiceProvider serviceProvider)
		{
			var button = new Button();
			// Works like the tool button but passes TileId to SelectTileCommand, and has no
			// selection overlay.
			button.Bind(Button.CommandProperty, new Binding("DataContext.Palette.SelectTileCommand") { ElementName = "Root" });
			button.Bind(Button.CommandParameterProperty, new Binding("TileId"));
			button.Padding = new Thickness(0.0, 0.0, 0.0, 0.0);
			button.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);
			button.MinWidth = 16.0;
			button.MinHeight = 16.0;
			button.BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0);
			button.BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);

			var image = new Image();
			button.Content = image;
			image.Bind(Image.SourceProperty, new Binding("Image"));
			image.Width = 16.0;
			image.Height = 16.0;
			RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);

			return button;
		}

		public static object Build_19(IServiceProvider serviceProvider)
		{
			var grid = new UniformGrid();
			grid.SetValue(UniformGrid.ColumnsProperty, 8, BindingPriority.Template);
			return grid;
		}
	}
}
