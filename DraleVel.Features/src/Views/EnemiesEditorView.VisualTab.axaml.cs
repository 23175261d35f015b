/*
 * Builds the Visual tab of the enemies editor on demand: a panel of toggle chips, one per named
 * attribute bit, for the enemy selected in EnemyList. Attach events, list selection changes and
 * two messenger messages all go through EnsureVisualUpToDate, which decides whether to rebuild,
 * clear or keep the current panel. That decision uses the shared cache fields (_visualTab,
 * _visualGame, _visualSelectedId), and _isBuilding blocks re-entry while BuildVisualTab runs.
 * Leaving the tab sets the root's child to null, so the panel is rebuilt when the tab is shown
 * again.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using DraleVel.Messages;
using DraleVel.ViewModels;
using System;
using DraleVel.Types;

namespace DraleVel.Views;

public partial class EnemiesEditorView : UserControl
{
    /// <summary>
    /// Set only while BuildVisualTab runs, so that events raised during construction do not start a
    /// nested build.
    /// </summary>
    private bool _isBuilding;
    private TabItem? _visualTab;
    /// <summary>
    /// The game the list's ItemsSource was last set for; null makes the next update re-bind the
    /// list.
    /// </summary>
    private EnemyTypes.GameType? _visualGame;
    /// <summary>
    /// The enemy id the current panel was built for; null means the next update must rebuild.
    /// </summary>
    private int? _visualSelectedId;

    public EnemiesEditorView()
    {
        InitializeComponent();

        // Both the view and the tab root trigger an update on attach, so the panel is built
        // whichever becomes visible last.
        AttachedToVisualTree += (_, _) => EnsureVisualUpToDate(forceRebuild: false);
        VisualTabRoot.AttachedToVisualTree += (_, _) => EnsureVisualUpToDate(forceRebuild: false);

        WeakReferenceMessenger.Default.Register<EnemiesEditorView, VisualStudioTabChangedMessage>(
            this,
            static (r, m) => r.OnVisualTabChanged(m.Value as TabItem));

        WeakReferenceMessenger.Default.Register<EnemiesEditorView, MapConfigTestRunChangedMessage>(
            this,
            static (r, m) =>
            {
                // Enemy packs can change as a result of applying test-run changes.
                r._visualGame = null;
                // Clearing both caches with forceRebuild true makes the list re-bind and the panel
                // rebuild even when the tab is not shown.
                r._visualSelectedId = null;
                r.EnsureVisualUpToDate(forceRebuild: true);
            });

        EnemyList.SelectionChanged += (_, _) => EnsureVisualUpToDate(forceRebuild: false);
    }

    // Items panel used by the flag chip lists.
    private static ITemplate<Panel?> CreateFlagChipItemsPanel()
    {
        return new FuncTemplate<Panel?>(() => new Avalonia.Controls.WrapPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal
        });
    }

    // Item template used by the flag chip lists.
    private static IDataTemplate CreateFlagChipItemTemplate()
    {
        return new FuncDataTemplate<object>((_, _) => new ToggleButton
        {
            Classes = { "flagChip" },
            [!ContentControl.ContentProperty] = new Avalonia.Data.Binding("Name"),
            [!ToggleButton.IsCheckedProperty] = new Avalonia.Data.Binding("IsChecked"),
            [!Avalonia.Controls.ToolTip.TipProperty] = new Avalonia.Data.Binding("ToolTip"),
            Margin = new Avalonia.Thickness(1),
            Padding = new Avalonia.Thickness(4, 2)
        });
    }

    // Items panel stacking the flag sections.
    private static ITemplate<Panel?> CreateFlagSectionsItemsPanel()
    {
        return new FuncTemplate<Panel?>(() => new Avalonia.Controls.StackPanel
        {
            Spacing = 2
        });
    }

    private void OnVisualTabChanged(TabItem? selectedTab)
    {
        _visualTab = selectedTab;

        // Leaving Visual tab: drop cached controls to save memory.
        if (!IsFlagsTabSelected())
        {
            VisualTabRoot.Child = null;
            _visualGame = null;
            _visualSelectedId = null;
            return;
        }

        EnsureVisualUpToDate(forceRebuild: false);
    }

    private bool IsFlagsTabSelected()
    {
        // Only a stored tab that is visible counts as selected; a null tab makes this false.
        return _visualTab is { IsVisible: true };
    }

    private int? GetSelectedEnemyId()
    {
        // An int item is used directly; any other item, including a negative int, falls through to
        // parsing its text.
        if (EnemyList.SelectedItem is int id && id >= 0)
        {
            return id;
        }

        var text = EnemyList.SelectedItem?.ToString();
        if (TryParseEnemyId(text, out var parsedId) && parsedId >= 0)
        {
            return parsedId;
        }

        return null;
    }

    /// <summary>
    /// Returns the leading decimal run of the text, e.g. "  012 Slime" skips two spaces and yields
    /// 12; text with no leading digits defers to TryGetEnemyIndexByRomOrder.
    /// </summary>
    private static bool TryParseEnemyId(string? text, out int id)
    {
        // Preset so that a blank-text return leaves id at -1.
        id = -1;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Prefer the legacy ROM row format: "000 Enemy Name (w/ XP 0003...)".
        int i = 0;
        while (i < text.Length && char.IsWhiteSpace(text[i]))
        {
            i++;
        }

        int digitStart = i;
        while (i < text.Length && char.IsAsciiDigit(text[i]))
        {
            i++;
        }

        // A leading '-' is not an ASCII digit, so signed text never takes this branch.
        if (i > digitStart
            && int.TryParse(text.AsSpan(digitStart, i - digitStart), out id)
            && id >= 0)
        {
            return true;
        }

        // Fall back to ROM order for modified/Romhak6 rows that do not match the
        // stock XP pattern, but still have 24 data bytes.
        return TryGetEnemyIndexByRomOrder(text, out id);
    }

    private void EnsureVisualUpToDate(bool forceRebuild)
    {
        // Stops re-entry from events raised while BuildVisualTab is running.
        if (_isBuilding)
        {
            return;
        }

        if (DataContext is not EnemiesEditorViewModel vm)
        {
            return;
        }

        // When the tab is hidden, the panel is dropped unless a rebuild is forced.
        if (!IsFlagsTabSelected() && !forceRebuild)
        {
            VisualTabRoot.Child = null;
            _visualSelectedId = null;
            return;
        }

        var selectedId = GetSelectedEnemyId();
        // With no valid selection the existing panel is kept; only the cache is cleared, so the
        // next valid id rebuilds it.
        if (selectedId is null)
        {
            _visualSelectedId = null;
            return;
        }

        // If the game changed (ROM loaded / switched), refresh the enemy list view.
        if (_visualGame != vm.Game)
        {
            _visualGame = vm.Game;
            // Clearing the cached id here makes the check below fall through, so a game switch
            // always rebuilds.
            _visualSelectedId = null;
            EnemyList.ItemsSource = vm.EnemyListView;
        }

        // Avoid rebuilding UI every frame when nothing relevant changed.
        if (!forceRebuild && _visualSelectedId == selectedId)
        {
            // Unforced updates for the same id return here, so repeated selection or attach events
            // cost nothing.
            return;
        }

        _visualSelectedId = selectedId;
        BuildVisualTab();
    }

    private void BuildVisualTab()
    {
        // The flag is reset in finally, so every early return below clears it too.
        _isBuilding = true;
        try
        {
            var id = GetSelectedEnemyId();
            if (id is null)
            {
                VisualTabRoot.Child = new Avalonia.Controls.TextBlock { Text = "Select an enemy to edit flags." };
                return;
            }

            if (DataContext is not EnemiesEditorViewModel vm)
            {
                VisualTabRoot.Child = new Avalonia.Controls.TextBlock { Text = "No ROM loaded." };
                return;
            }

            // The id from the list must match the view model's SelectedEnemy; otherwise a
            // placeholder is shown instead of binding chips to a different enemy.
            if (vm.SelectedEnemy is null || vm.SelectedEnemy.EnemyId != id.Value)
            {
                // Selection may be invalid for the currently loaded ROM (e.g. stale typed id).
                VisualTabRoot.Child = new Avalonia.Controls.TextBlock { Text = "Select an enemy to edit flags." };
                return;
            }

            var enemy = vm.SelectedEnemy;
            // Attribute1 and Attribute2 get separate chip groups, each built from its own bit list
            // in the attribute table.
            var attr1Control = BuildFlagChipGrid(vm.AttributeTable.Attribute1Bits, enemy, nameof(EnemySpec.Attribute1), writeIsAttack: false);
            var attr2Control = BuildFlagChipGrid(vm.AttributeTable.Attribute2Bits, enemy, nameof(EnemySpec.Attribute2), writeIsAttack: true);


            VisualTabRoot.Child = new Avalonia.Controls.StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new Avalonia.Controls.TextBlock { Text = "Weak vs (Attribute 1 / element)" },
                    attr1Control,

                    new Avalonia.Controls.Border { Height = 1, Margin = new Avalonia.Thickness(0, 4, 0, 4), Opacity = 0.25 },

                    new Avalonia.Controls.TextBlock { Text = "Immune to (Attribute 2 / status)" },
                    attr2Control,
                }
            };
        }
        finally
        {
            _isBuilding = false;
        }
    }

    /// <summary>
    /// Returns a horizontal wrap of toggles, one per usable bit, each bound two-way to the named
    /// byte property through HasFlagConverter.
    /// </summary>
    private Avalonia.Controls.Panel BuildFlagChipGrid(
        System.Collections.Generic.IReadOnlyList<DraleVel.Types.EnemyAttributeTable.Bit> bits,
        EnemySpec enemy,
        string propertyName,
        bool writeIsAttack)
    {
        var wrap = new Avalonia.Controls.WrapPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal
        };

        foreach (var bit in bits)
        {
            // Null entries and bits named blank or "-" get no chip, so the wrap can hold fewer
            // toggles than the list has bits.
            if (bit is null || string.IsNullOrWhiteSpace(bit.Name) || bit.Name == "-")
            {
                continue;
            }

            // The binding path has no explicit source, so it resolves against the DataContext the
            // toggle inherits once added to the tree.
            var toggle = new ToggleButton
            {
                Content = bit.Name,
                [!ToggleButton.IsCheckedProperty] = new Avalonia.Data.Binding(propertyName)
                {
                    Mode = Avalonia.Data.BindingMode.TwoWay,
                    Converter = new DraleVel.Converters.HasFlagConverter(),
                    ConverterParameter = (byte)bit.Bit
                },
                Classes = { "flagChip" },
                Margin = new Avalonia.Thickness(1),
                Padding = new Avalonia.Thickness(4, 2)
            };

            // Order of chips follows the order of the bit list.
            wrap.Children.Add(toggle);
        }

        return wrap;
    }

}
