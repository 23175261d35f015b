/*
 * Builds, in code, level-picker combo boxes and a tightly spaced stack panel; each picker lists
 * the data context's Levels and tracks its SelectedLevelIndex, so every picker follows the same
 * selection.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;

namespace DraleVel.Views;

public partial class EnemiesEditorView : UserControl
{
    private static ComboBox CreateLevelComboBox()
    {
        var comboBox = new ComboBox();
        // Binding paths resolve against the DataContext inherited once the box sits in the view
        // tree.
        comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Levels"));
        comboBox.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedLevelIndex"));
        comboBox.MinWidth = 160.0;
        return comboBox;
    }

    private static StackPanel CreateCompactStackPanel()
    {
        var panel = new StackPanel();
        // Template priority lets a locally set Spacing override this value of 2.
        panel.SetValue(StackPanel.SpacingProperty, 2.0, BindingPriority.Template);
        return panel;
    }

    private static ComboBox CreateAlternateLevelComboBox()
    {
        var comboBox = new ComboBox();
        comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Levels"));
        comboBox.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedLevelIndex"));
        comboBox.MinWidth = 160.0;
        return comboBox;
    }
}
