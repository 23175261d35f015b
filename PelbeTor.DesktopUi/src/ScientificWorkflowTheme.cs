/*
 * Builds a light or dark look for a WPF window at run time. Set loads a XAML dictionary of control
 * templates if the window lacks it, writes frozen palette brushes into the window's resources, and
 * points system colour keys at them. It then installs implicit styles whose setters use dynamic
 * references to those keys, and walks the visual tree to repaint. Selector returns a toggle button
 * that reads the current mode back through IsDark and calls Set. Its label follows the UI
 * language, and the button unsubscribes from the language event when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelbeTor.DesktopUi;

/// <summary>Scientific-desktop light/dark theme helper.</summary>
public static class ScientificWorkflowTheme
{
    /// <summary>
    /// Each entry is a resource key, its light hex colour and its dark hex colour; AccentBrush is
    /// the same in both modes.
    /// </summary>
    private static readonly (string Key, string L, string D)[] Palette =
    {
        ("CanvasBrush", "#F4F7FA", "#101827"), ("PanelBrush", "#FFFFFF", "#182235"),
        ("InkBrush", "#172A3A", "#E8EEF9"), ("MutedBrush", "#536477", "#B8C5D9"),
        ("LineBrush", "#CCD7E3", "#53647D"), ("SoftBrush", "#EAF0F8", "#243349"),
        ("FieldBrush", "#FFFFFF", "#1D293C"), ("SelectionBrush", "#D8E9F9", "#354B68"),
        ("DisabledBrush", "#E4E9F0", "#222D40"), ("DisabledInkBrush", "#657183", "#8797AE"),
        ("AccentBrush", "#087F78", "#087F78"), ("HoverBrush", "#D5EEE9", "#36516A"),
        ("PressedBrush", "#AACFC8", "#456580")
    };

    /// <summary>
    /// Control types that get an implicit themed style; Button, TabItem and DataGridColumnHeader
    /// use SoftBrush as background, the rest use FieldBrush.
    /// </summary>
    private static readonly Type[] Styled =
    {
        typeof(TextBox), typeof(ComboBox), typeof(ComboBoxItem), typeof(ListBox), typeof(ListBoxItem),
        typeof(DataGrid), typeof(DataGridRow), typeof(DataGridCell), typeof(System.Windows.Controls.Primitives.DataGridColumnHeader),
        typeof(Button), typeof(ScrollViewer), typeof(TabControl), typeof(TabItem)
    };

    /// <summary>
    /// Infers the mode from the canvas brush's channel sum, e.g. dark #101827 gives 16+24+39=79
    /// (dark) and light #F4F7FA gives 244+247+250=741 (light); a missing or non-solid brush reads
    /// as light.
    /// </summary>
    public static bool IsDark(Window window) =>
        window.TryFindResource("CanvasBrush") is SolidColorBrush brush &&
        brush.Color.R + brush.Color.G + brush.Color.B < 250;

    /// <summary>
    /// A dynamic reference rather than a brush value lets later palette swaps in Set restyle
    /// controls without rebuilding the style.
    /// </summary>
    private static void BrushSetter(Style style, DependencyProperty property, string resource) =>
        style.Setters.Add(new Setter(property, new DynamicResourceExtension(resource)));

    private static Style StyleFor(Window window, Type type, string background = "FieldBrush")
    {
        // Uses the owner window's or the application's implicit style as the base, so the theme
        // layers over existing styling instead of replacing it.
        var baseStyle = (window.Owner?.TryFindResource(type) as Style) ??
                        (Application.Current.TryFindResource(type) as Style);
        var style = new Style(type, baseStyle); BrushSetter(style, Control.BackgroundProperty, background);
        BrushSetter(style, Control.ForegroundProperty, "InkBrush"); BrushSetter(style, Control.BorderBrushProperty, "LineBrush");
        // Disabled controls switch to the disabled brushes at full opacity, so those colours are
        // shown as given.
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("DisabledBrush")));
        disabled.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("DisabledInkBrush")));
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 1.0)); style.Triggers.Add(disabled);
        var templateKey = type == typeof(Button) ? "ScientificWorkflowButton" : type == typeof(ComboBox) ? "ScientificWorkflowComboBox" :
            type == typeof(ComboBoxItem) ? "ScientificWorkflowComboBoxItem" : type == typeof(ListBoxItem) ? "ScientificWorkflowListBoxItem" : type == typeof(TabItem) ? "ScientificWorkflowTabItem" : null;
        // FindResource throws when the key is absent, so the template dictionary must already be
        // merged, which Set does before calling this.
        if (templateKey != null) style.Setters.Add(new Setter(Control.TemplateProperty, window.FindResource(templateKey)));
        if (type == typeof(TabItem)) style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 7, 10, 7)));
        if (type == typeof(ComboBoxItem) || type == typeof(ListBoxItem))
        {
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 6, 8, 6)));
            var selected = new Trigger { Property = type == typeof(ComboBoxItem) ? ListBoxItem.IsSelectedProperty : ListBoxItem.IsSelectedProperty, Value = true };
            selected.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("SelectionBrush"))); style.Triggers.Add(selected);
        }
        if (type == typeof(DataGridRow) || type == typeof(DataGridCell))
        {
            // Selected rows and cells keep InkBrush text on SelectionBrush; cells also recolour
            // the border so it blends with the selection fill.
            var selected = new Trigger { Property = type == typeof(DataGridRow) ? DataGridRow.IsSelectedProperty : DataGridCell.IsSelectedProperty, Value = true };
            selected.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("SelectionBrush")));
            selected.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("InkBrush")));
            if (type == typeof(DataGridCell)) selected.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("SelectionBrush")));
            style.Triggers.Add(selected); }
        return style;
    }

    /// <summary>
    /// Can be called repeatedly; each call replaces the brushes and styles in the window's
    /// resources.
    /// </summary>
    public static void Set(Window window, bool dark)
    {
        // Recursive visual-tree walk that relabels the theme toggle, found by its Tag, and forces
        // each element to redraw.
        void Refresh(DependencyObject node)
        {
            if (node is Button { Tag: "ScientificWorkflowTheme" } button) button.Content = Core.UiText.Language == "es" ? "Tema · " + (dark ? "oscuro" : "claro") : "Theme · " + (dark ? "dark" : "light");
            if (node is UIElement element) element.InvalidateVisual();
            if (node is System.Windows.Media.Visual)
                for (var child = 0; child < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); child++)
                    Refresh(System.Windows.Media.VisualTreeHelper.GetChild(node, child));
        }

        // The button template key serves as a marker that the template dictionary has already been
        // merged, so it is added only once per window.
        if (window.TryFindResource("ScientificWorkflowButton") == null)
            window.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/PelbeTor.DesktopUi;component/ScientificWorkflowTheme.xaml", UriKind.Absolute)
            });
        foreach (var (key, l, d) in Palette)
        {
            // Frozen brushes cannot be changed afterwards; switching mode stores new brush objects
            // under the same keys.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? d : l));
            brush.Freeze(); window.Resources[key] = brush;
        }
        // Routes system colour keys to the palette so default templates that use system brushes
        // follow the theme too.
        foreach (ResourceKey key in new[] { SystemColors.WindowBrushKey, SystemColors.ControlBrushKey }) window.Resources[key] = window.Resources["FieldBrush"];
        foreach (ResourceKey key in new[] { SystemColors.WindowTextBrushKey, SystemColors.ControlTextBrushKey, SystemColors.MenuTextBrushKey }) window.Resources[key] = window.Resources["InkBrush"];
        window.Resources[SystemColors.HighlightBrushKey] = window.Resources["SelectionBrush"];
        window.Resources[SystemColors.HighlightTextBrushKey] = window.Resources["InkBrush"];
        // Resource references on the window itself track later brush replacements.
        window.SetResourceReference(Control.BackgroundProperty, "CanvasBrush"); window.SetResourceReference(Control.ForegroundProperty, "InkBrush");
        foreach (var type in Styled)
        {
            var style = StyleFor(window, type, type == typeof(System.Windows.Controls.Primitives.DataGridColumnHeader) || type == typeof(Button) || type == typeof(TabItem) ? "SoftBrush" : "FieldBrush");
            if (type == typeof(DataGrid)) { BrushSetter(style, DataGrid.RowBackgroundProperty, "FieldBrush"); BrushSetter(style, DataGrid.AlternatingRowBackgroundProperty, "PanelBrush"); BrushSetter(style, DataGrid.HorizontalGridLinesBrushProperty, "LineBrush"); }
            window.Resources[type] = style;
        }
        Refresh(window);
    }

    /// <summary>
    /// The Tag lets Set's tree walk find this button and update its label.
    /// </summary>
    public static Button Selector(Window window)
    {
        var button = new Button { Margin = new Thickness(4), Padding = new Thickness(12, 6, 12, 6), Tag = "ScientificWorkflowTheme" };
        DesktopUiLocalization.SetSkip(button, true);
        // Reads the mode from the window's current canvas brush, so the label stays right however
        // the theme was changed.
        void Refresh() => button.Content = Core.UiText.Language == "es" ? "Tema · " + (IsDark(window) ? "oscuro" : "claro") : "Theme · " + (IsDark(window) ? "dark" : "light");
        Refresh();
        button.Click += (_, _) => { Set(window, !IsDark(window)); Refresh(); };
        window.Loaded += (_, _) => Refresh();
        // The language event may be raised off the UI thread, so the update is marshalled to the
        // window's dispatcher when needed.
        void OnLanguageChanged(object? sender, EventArgs args)
        {
            if (window.Dispatcher.CheckAccess())
                Refresh();
            else
                window.Dispatcher.BeginInvoke(new Action(Refresh));
        }
        Core.UiText.LanguageChanged += OnLanguageChanged;
        // Detaching on close stops the static event from keeping the closed window and button
        // reachable.
        window.Closed += (_, _) => Core.UiText.LanguageChanged -= OnLanguageChanged;
        return button;
    }
}
