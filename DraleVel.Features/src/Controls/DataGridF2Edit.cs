/*
 * Class handlers attached to every DataGrid make cell editing keyboard-driven. While a cell edit
 * is in progress, F2 commits it, Enter commits editors that hold toggle buttons or combo boxes,
 * Escape cancels it, and Left or Right steps between radio buttons. When an edit starts, its
 * CellEdit is stored on the grid in an attached property, and inspection of the editor is posted
 * to run after layout. That inspection records restore actions for the editor's starting values
 * and, for F2-started edits, moves focus into the editor. CellEditEnding replays the restore
 * actions on cancel, and CellEditEnded clears the property, so the key handler acts only while an
 * edit is current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;


namespace DraleVel.Controls {

    public static class DataGridF2Edit {

        /// <summary>
        /// Holds the edit in progress for each grid, or null when no cell is being edited; the key
        /// handler treats null as "do nothing".
        /// </summary>
        private static readonly AttachedProperty<CellEdit> CurrentEditProperty =
            AvaloniaProperty.RegisterAttached<DataGrid, CellEdit>(
                "CurrentEdit",
                typeof(DataGridF2Edit),
                null);

        static DataGridF2Edit() {
            Control.LoadedEvent.AddClassHandler<DataGrid>((grid, _) => Track(grid, true));
            Control.UnloadedEvent.AddClassHandler<DataGrid>((grid, _) => Track(grid, false));
            // Tunnel routing lets the grid see keys before the focused editor inside it can handle
            // them.
            InputElement.KeyDownEvent.AddClassHandler<DataGrid>(OnGridKeyDown, RoutingStrategies.Tunnel);
        }

        /// <summary>
        /// Calling this forces the static constructor to run, which registers the class handlers;
        /// the method itself does nothing.
        /// </summary>
        public static void Initialize() {
        }

        /// <summary>
        /// Handlers are always removed before being added, so a grid loaded more than once is never
        /// subscribed twice, and any stale edit is dropped on both load and unload.
        /// </summary>
        private static void Track(DataGrid grid, bool track) {
            grid.PreparingCellForEdit -= OnPreparingCellForEdit;
            grid.CellEditEnding -= OnCellEditEnding;
            grid.CellEditEnded -= OnCellEditEnded;
            grid.SetValue(CurrentEditProperty, null);
            if (!track) {
                return;
            }
            grid.PreparingCellForEdit += OnPreparingCellForEdit;
            grid.CellEditEnding += OnCellEditEnding;
            grid.CellEditEnded += OnCellEditEnded;
        }

        private static void OnPreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e) {
            if (sender is not DataGrid grid) {
                return;
            }
            var editor = e.EditingElement;
            var edit = new CellEdit(editor);
            grid.SetValue(CurrentEditProperty, edit);
            // Only an edit started by the F2 key gets focus placed into the editor; edits started
            // by mouse or typing are left alone.
            var byF2 = e.EditingEventArgs is KeyEventArgs key && key.Key == Key.F2;
            // The editor's template children may not exist yet, so inspection waits until Loaded
            // priority and is skipped if another edit replaced this one or the editor has left the
            // visual tree.
            Dispatcher.UIThread.Post(
                () => {
                    if (grid.GetValue(CurrentEditProperty) == edit && editor.IsAttachedToVisualTree()) {
                        Prepare(editor, edit, byF2);
                    }
                },
                DispatcherPriority.Loaded);
        }

        private static void Prepare(Control editor, CellEdit edit, bool byF2) {
            // Includes the editor itself when it is focusable, visible and enabled.
            var descendants = editor.GetSelfAndVisualDescendants()
                .OfType<InputElement>()
                .Where(i => i.Focusable && i.IsEffectivelyVisible && i.IsEffectivelyEnabled)
                .ToList();
            foreach (var textBox in descendants.OfType<TextBox>()) {
                var value = textBox.Text;
                // Each closure captures the value read now, so a cancel writes back the value from
                // before the edit.
                edit.Restore.Add(() => textBox.SetCurrentValue(TextBox.TextProperty, value));
            }
            // Marks editors with toggle buttons or combo boxes so Enter commits them, while Enter
            // in a plain text editor keeps its default handling.
            edit.IsSelectionEdit =
                descendants.Any(
                    i =>
                        i is ToggleButton
                            || i is ComboBox);
            foreach (var toggle in descendants.OfType<ToggleButton>()) {
                var isChecked = toggle.IsChecked;
                edit.Restore.Add(() => toggle.SetCurrentValue(ToggleButton.IsCheckedProperty, isChecked));
            }
            foreach (var combo in descendants.OfType<ComboBox>()) {
                var index = combo.SelectedIndex;
                edit.Restore.Add(() => combo.SetCurrentValue(SelectingItemsControl.SelectedIndexProperty, index));
            }
            // Focus preference: first text box with its text selected, else first combo box with
            // its dropdown opened, else the first element with an arrow-navigation group, else a
            // radio button, preferring a checked one.
            if (!byF2) return;
            var textBox2 = descendants.OfType<TextBox>().FirstOrDefault();
            if (textBox2 is not null) {
                textBox2.Focus(NavigationMethod.Tab);
                textBox2.SelectAll();
            } else {
                var comboBox = descendants.OfType<ComboBox>().FirstOrDefault();
                if (comboBox is not null) {
                    comboBox.Focus(NavigationMethod.Tab);
                    comboBox.IsDropDownOpen = true;
                } else {
                    var arrow = descendants.FirstOrDefault(i => !string.IsNullOrEmpty(ArrowKeyNavigation.GetGroup(i)));
                    if (arrow is not null) {
                        arrow.Focus(NavigationMethod.Tab);
                    } else {
                        var radioButton = descendants.OfType<RadioButton>().OrderByDescending(r => r.IsChecked ?? false).FirstOrDefault();
                        radioButton?.Focus(NavigationMethod.Tab);
                    }
                }
            }
        }

        /// <summary>
        /// Moves the check to the next or previous radio button among those sharing the current
        /// one's visual parent, wrapping at the ends; returns false to let other handling run.
        /// </summary>
        private static bool StepRadio(CellEdit edit, KeyEventArgs e) {
            if (e.Key != Key.Left && e.Key != Key.Right) return false;
            if (e.Source is not RadioButton current || !edit.Editor.IsVisualAncestorOf(current)) return false;
            if (current.GetVisualParent() is not { } panel) return false;
            var siblings = panel.GetVisualChildren()
                .OfType<RadioButton>()
                .Where(r => r.Focusable && r.IsEffectivelyVisible && r.IsEffectivelyEnabled)
                .ToList();
            var index = siblings.IndexOf(current);
            if (index < 0 || siblings.Count < 2) return false;
            // Adding Count keeps the index non-negative: with 3 siblings and the first focused,
            // Left gives (0 - 1 + 3) % 3 = 2, the last one.
            var old = siblings[(index + (e.Key == Key.Right ? 1 : -1) + siblings.Count) % siblings.Count];
            old.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
            old.Focus(NavigationMethod.Directional);
            return true;
        }

        private static void OnCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e) {
            // Restore actions run only on cancel, in the order recorded: text boxes, then toggles,
            // then combo boxes.
            if (e.EditAction == DataGridEditAction.Cancel &&
                sender is DataGrid grid &&
                grid.GetValue(CurrentEditProperty) is { } edit1) {
                edit1.Restore.ForEach(restore => restore());
            }
        }

        /// <summary>
        /// Clearing the edit stops the key handler from acting once editing has ended.
        /// </summary>
        private static void OnCellEditEnded(object? sender, DataGridCellEditEndedEventArgs e) {
            (sender as DataGrid)?.SetValue(CurrentEditProperty, null);
        }

        private static void OnGridKeyDown(DataGrid grid, KeyEventArgs e) {
            if (e.KeyModifiers != KeyModifiers.None ||
                grid.GetValue(CurrentEditProperty) is not { } edit) {
                return;
            }
            if (StepRadio(edit, e)) {
                e.Handled = true;
                return;
            }
            // F2 always commits, Enter commits only selection editors, and Escape cancels; other
            // keys pass through.
            var commit =
                e.Key == Key.F2
                    || (e.Key == Key.Enter && edit.IsSelectionEdit);
            var close = e.Key == Key.Escape;
            if (!commit && !close) {
                return;
            }
            var openCombo =
                grid.GetVisualDescendants()
                    .OfType<ComboBox>()
                    .FirstOrDefault(c => c.IsDropDownOpen);
            // When an item inside an open dropdown has focus during a commit, that item is
            // selected before the dropdown closes; on Escape the dropdown just closes and the
            // cancel restores the old index.
            if (openCombo is not null) {
                if (commit) {
                    if (e.Source is ComboBoxItem item) {
                        var index = openCombo.IndexFromContainer(item);
                        if (index >= 0) {
                            openCombo.SetCurrentValue(SelectingItemsControl.SelectedIndexProperty, index);
                        }
                    }
                }
                openCombo.IsDropDownOpen = false;
            }
            // Focus moves back to the grid before the edit ends, so it rests on the grid rather
            // than on the editor.
            grid.Focus(NavigationMethod.Tab);
            if (commit) {
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
            } else {
                grid.CancelEdit(DataGridEditingUnit.Cell);
            }
            // Marking the key handled keeps the editor and the grid from also acting on it.
            e.Handled = true;
        }

        /// <summary>
        /// Per-edit state: the editing element, the actions that undo changes on cancel, and
        /// whether Enter should commit.
        /// </summary>
        private sealed class CellEdit {

            public CellEdit(Control editor) {
                Editor = editor;
                Restore = new();
            }

            public Control Editor { get; }

            public List<Action> Restore { get; }

            public bool IsSelectionEdit { get; set; }

        }

    }

}
