/*
 * Builds two static templates in code for the local maps editor view. The first renders one map
 * object as a two-row editor: a sprite, label, object picker and X/Y fields on top, with two flag
 * checkboxes below. The second lays tiles out in a fixed-width grid. Every control in the object
 * template binds by path to its inherited data context, except the object picker's list, which
 * comes from the element named "Root".
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace DraleVel.Views;

public partial class LocalMapsEditorView : UserControl
{
    /// <summary>
    /// The item argument is never read. Each control binds by path to its inherited data context,
    /// so an item needs the properties Sprite, Label, ObjectIndex, X, Y, InRoom and StandStill.
    /// </summary>
    private static readonly IDataTemplate MapObjectTemplate = new FuncDataTemplate<object>((item, scope) =>
    {
        var root = new StackPanel
        {
            Margin = new Thickness(0, 2, 0, 2),
            Spacing = 2
        };

        var mainRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        root.Children.Add(mainRow);

        var sprite = new Image
        {
            Width = 16,
            Height = 16
        };
        sprite.Bind(Image.SourceProperty, new Binding("Sprite"));
        // Nearest-neighbour scaling keeps small pixel sprites sharp instead of blurring them.
        RenderOptions.SetBitmapInterpolationMode(sprite, BitmapInterpolationMode.None);
        mainRow.Children.Add(sprite);

        var label = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            Width = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        mainRow.Children.Add(label);

        var objectChoice = new ComboBox
        {
            Width = 124
        };
        // The names come from the data context of the element named "Root", not from the item, so
        // every row shares one list.
        objectChoice.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataContext.ObjectNames") { ElementName = "Root" });
        // Selection is by position, so ObjectIndex must line up with ObjectNames; for example, an
        // ObjectIndex of 2 selects the third name.
        objectChoice.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("ObjectIndex"));
        mainRow.Children.Add(objectChoice);

        mainRow.Children.Add(new TextBlock
        {
            Text = "X:",
            VerticalAlignment = VerticalAlignment.Center
        });

        var xBox = new TextBox
        {
            Width = 20
        };
        xBox.Bind(TextBox.TextProperty, new Binding("X"));
        mainRow.Children.Add(xBox);

        mainRow.Children.Add(new TextBlock
        {
            Text = "Y:",
            VerticalAlignment = VerticalAlignment.Center
        });

        var yBox = new TextBox
        {
            Width = 20
        };
        yBox.Bind(TextBox.TextProperty, new Binding("Y"));
        mainRow.Children.Add(yBox);

        // The 20-pixel left margin equals the 16-pixel sprite plus the main row's 4-pixel spacing,
        // so the checkboxes start under the label.
        var flagsRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(20, 0, 0, 0)
        };
        root.Children.Add(flagsRow);

        var inRoom = new CheckBox
        {
            Content = "In Room"
        };
        inRoom.Bind(ToggleButton.IsCheckedProperty, new Binding("InRoom"));
        flagsRow.Children.Add(inRoom);

        var standStill = new CheckBox
        {
            Content = "Stand Still"
        };
        standStill.Bind(ToggleButton.IsCheckedProperty, new Binding("StandStill"));
        flagsRow.Children.Add(standStill);

        return root;
    });

    /// <summary>
    /// Rows follow from the item count with 16 columns fixed; for example, 256 tiles give 16 rows.
    /// </summary>
    private static readonly ITemplate<Panel?> TileGridPanelTemplate = new FuncTemplate<Panel?>(() => new UniformGrid
    {
        Columns = 16
    });
}
