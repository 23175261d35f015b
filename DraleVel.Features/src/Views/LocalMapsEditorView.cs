/*
 * Builds the controls that the view's XAML templates create on demand: a clickable palette swatch,
 * a per-row palette toolbar, a bare canvas, a bordered map preview and a three-column grid. Each
 * builder takes the service provider from the template loader and returns a new control. That
 * control's bindings resolve against whatever data context it later receives. Only the swatch
 * reaches back into the view, wiring its pointer presses to the view's handler.
 */
namespace DraleVel.Views;

public partial class LocalMapsEditorView : global::Avalonia.Controls.UserControl
{
    private partial class XamlClosure_33
    {
        public static object Build_11(global::System.IServiceProvider A_0)
        {
            global::Avalonia.Markup.Xaml.IRootObjectProvider rootProvider = (global::Avalonia.Markup.Xaml.IRootObjectProvider)A_0.GetService(typeof(global::Avalonia.Markup.Xaml.IRootObjectProvider))!;
            // The cast needs the template's root object to be this LocalMapsEditorView, since the
            // swatch's handler is an instance method on that view.
            global::DraleVel.Views.LocalMapsEditorView view = (global::DraleVel.Views.LocalMapsEditorView)rootProvider.RootObject;

            global::Avalonia.Controls.Border swatch = new global::Avalonia.Controls.Border();
            swatch.Classes.Add("paletteSwatch");
            // Adds the "selected" style class while the item's IsSelected is true and removes it
            // when false, so styling, not code, marks the current swatch.
            swatch.BindClass("selected", new global::Avalonia.Data.Binding("IsSelected"), null!);
            swatch.Width = 14D;
            swatch.Height = 14D;
            swatch.Margin = new global::Avalonia.Thickness(1D, 1D, 1D, 1D);
            swatch.Bind(global::Avalonia.Controls.Border.BackgroundProperty, new global::Avalonia.Data.Binding("Brush"));
            swatch.Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand);
            // Puts the item's PaletteIndex on the control itself, where a handler that receives
            // only the sender can still reach a per-swatch value.
            swatch.Bind(global::Avalonia.Controls.Control.TagProperty, new global::Avalonia.Data.Binding("PaletteIndex"));
            // Listens on Direct and Bubble routes with handledEventsToo false, so a press already
            // marked handled before reaching the swatch is not delivered.
            swatch.AddHandler(
                global::Avalonia.Input.InputElement.PointerPressedEvent,
                new global::System.EventHandler<global::Avalonia.Input.PointerPressedEventArgs>(view.ControlPaletteSwatch_OnPointerPressed),
                global::Avalonia.Interactivity.RoutingStrategies.Direct | global::Avalonia.Interactivity.RoutingStrategies.Bubble,
                false);
            return swatch;
        }

        public static object Build_12(global::System.IServiceProvider A_0)
        {
            // May be null when no name scope is registered, in which case the ElementName binding
            // below gets no scope reference.
            global::Avalonia.Controls.INameScope? nameScope = A_0.GetService(typeof(global::Avalonia.Controls.INameScope)) as global::Avalonia.Controls.INameScope;

            global::Avalonia.Controls.StackPanel row = new global::Avalonia.Controls.StackPanel();
            row.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
            row.Spacing = 4D;
            row.Margin = new global::Avalonia.Thickness(0D, 2D, 0D, 2D);

            global::Avalonia.Controls.TextBlock rowText = new global::Avalonia.Controls.TextBlock();
            row.Children.Add(rowText);
            rowText.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Data.Binding("RowText"));
            rowText.Width = 16D;
            rowText.FontWeight = global::Avalonia.Media.FontWeight.Bold;
            rowText.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;

            global::Avalonia.Controls.ComboBox paletteCombo = new global::Avalonia.Controls.ComboBox();
            row.Children.Add(paletteCombo);
            // The list of palettes comes from the data context of the element named Root, not from
            // the row item, so every row offers the same shared list.
            paletteCombo.Bind(global::Avalonia.Controls.ItemsControl.ItemsSourceProperty, new global::Avalonia.Data.Binding("DataContext.AvailablePalettes")
            {
                ElementName = "Root",
                NameScope = nameScope is null ? null : new global::System.WeakReference<global::Avalonia.Controls.INameScope?>(nameScope)
            });
            // The chosen index refers to a position in AvailablePalettes but is stored on the row
            // item, so each row keeps its own choice.
            paletteCombo.Bind(global::Avalonia.Controls.Primitives.SelectingItemsControl.SelectedIndexProperty, new global::Avalonia.Data.Binding("SelectedPaletteIndex"));
            paletteCombo.Width = 150D;

            global::Avalonia.Controls.CheckBox f2Check = new global::Avalonia.Controls.CheckBox();
            row.Children.Add(f2Check);
            f2Check.Content = "F-2";
            f2Check.Bind(global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, new global::Avalonia.Data.Binding("IsF2SelectMode"));

            global::Avalonia.Controls.TextBox pageBox = new global::Avalonia.Controls.TextBox();
            row.Children.Add(pageBox);
            // Bound to a string property, so the page number is typed as text rather than picked
            // from a list.
            pageBox.Bind(global::Avalonia.Controls.TextBox.TextProperty, new global::Avalonia.Data.Binding("ActivePageText"));
            pageBox.Width = 36D;
            pageBox.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;

            global::Avalonia.Controls.TextBlock pageCount = new global::Avalonia.Controls.TextBlock();
            row.Children.Add(pageCount);
            // A fixed label that is never bound, so it reads "/ 64" whatever page value is
            // entered.
            pageCount.Text = "/ 64";
            pageCount.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;

            return row;
        }

        public static object Build_13(global::System.IServiceProvider A_0)
        {
            // An empty Canvas with nothing set; children placed in it are positioned by Canvas
            // attached properties rather than by flow layout.
            return new global::Avalonia.Controls.Canvas();
        }

        public static object Build_14(global::System.IServiceProvider A_0)
        {
            global::Avalonia.Controls.Border frame = new global::Avalonia.Controls.Border();
            frame.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("IsMapAreaVisible"));
            // Width and height share PreviewPixelSize, so the frame is square: a value of 256
            // gives 256 by 256, leaving 254 by 254 for the image inside the 1-pixel border.
            frame.Bind(global::Avalonia.Layout.Layoutable.WidthProperty, new global::Avalonia.Data.Binding("PreviewPixelSize"));
            frame.Bind(global::Avalonia.Layout.Layoutable.HeightProperty, new global::Avalonia.Data.Binding("PreviewPixelSize"));
            // ARGB value: fully opaque, red and green at full, blue at zero, which is yellow.
            frame.BorderBrush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFFFFF00u);
            frame.BorderThickness = new global::Avalonia.Thickness(1D, 1D, 1D, 1D);
            frame.Bind(global::Avalonia.Controls.ToolTip.TipProperty, new global::Avalonia.Data.Binding("ActivePageName"));

            global::Avalonia.Controls.Image preview = new global::Avalonia.Controls.Image();
            frame.Child = preview;
            preview.Bind(global::Avalonia.Controls.Image.SourceProperty, new global::Avalonia.Data.Binding("PreviewImage"));
            // Fill stretches the bitmap to the square frame, ignoring its aspect ratio. No
            // interpolation keeps each source pixel as a hard-edged block when enlarged.
            preview.Stretch = global::Avalonia.Media.Stretch.Fill;
            global::Avalonia.Media.RenderOptions.SetBitmapInterpolationMode(preview, global::Avalonia.Media.Imaging.BitmapInterpolationMode.None);

            return frame;
        }

        public static object Build_15(global::System.IServiceProvider A_0)
        {
            global::Avalonia.Controls.Primitives.UniformGrid grid = new global::Avalonia.Controls.Primitives.UniformGrid();
            // Set at Template priority, so a local value on the grid outranks it. Children fill
            // rows left to right, so seven children take three rows.
            grid.SetValue(global::Avalonia.Controls.Primitives.UniformGrid.ColumnsProperty, 3, global::Avalonia.Data.BindingPriority.Template);
            return grid;
        }
    }
}
