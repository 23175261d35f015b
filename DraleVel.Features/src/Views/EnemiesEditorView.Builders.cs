using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using DraleVel.Controls;

namespace DraleVel.Views;

/// <summary>
/// The panels and item controls the enemies view (EnemiesEditorView.CodeLayout.axaml.cs) asks for by name:
/// each flag set is a wrapping row of chips that toggle one flag, and each AI slot list is a column
/// of drop-downs, one per slot.
/// </summary>
public partial class EnemiesEditorView
{
    private static Panel BuildAttackElementPanel() => new WrapPanel();
    private static Control BuildAttackElementChip() => FlagChip("AttackElementChips");

    private static Panel BuildAilmentPanel() => new WrapPanel();
    private static Control BuildAilmentChip() => FlagChip("AilmentChips");

    private static Panel BuildHurtCategoryPanel() => new WrapPanel();
    private static Control BuildHurtCategoryChip() => FlagChip("HurtCategoryChips");

    private static Panel BuildWeaknessPanel() => new WrapPanel();
    private static Control BuildWeaknessChip() => FlagChip("WeaknessChips");

    private static Panel BuildResistancePanel() => new WrapPanel();
    private static Control BuildResistanceChip() => FlagChip("ResistanceChips");

    private static Panel BuildMagicSlotsPanel() => new StackPanel { Spacing = 2 };
    private static Control BuildMagicSlot() => AiSlot();

    private static Panel BuildSpecialAttackSlotsPanel() => new StackPanel { Spacing = 2 };
    private static Control BuildSpecialAttackSlot() => AiSlot();

    /// <summary>A toggle for one FlagChipViewModel; the chips of one set share an arrow-key group.</summary>
    private static ToggleButton FlagChip(string group)
    {
        var chip = new ToggleButton { Margin = new Thickness(1), Padding = new Thickness(4, 2) };
        chip.Classes.Add("flagChip");
        chip.Bind(ContentControl.ContentProperty, new Binding("DisplayLabel"));
        chip.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSet"));
        chip.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
        ArrowKeyNavigation.SetGroup(chip, group);
        return chip;
    }

    /// <summary>A drop-down for one AiSlotViewModel: its options and the chosen one.</summary>
    private static ComboBox AiSlot()
    {
        var slot = new ComboBox { MinWidth = 160, HorizontalAlignment = HorizontalAlignment.Left };
        slot.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        slot.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedIndex"));
        return slot;
    }
}
