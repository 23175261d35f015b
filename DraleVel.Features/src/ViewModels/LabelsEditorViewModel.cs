using System.Collections;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Extensions;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels
{
    /// <summary>
    /// View model for the Labels Editor page. Owns the category list and the label
    /// list for the currently selected category, plus the category/label add-remove
    /// operations and the inline delete flow.
    /// </summary>
    public partial class LabelsEditorViewModel : EditorPageViewModelBase
    {
        /// <summary>
        /// Stays unset when no session is loaded. HasError then marks the editor as unusable.
        /// </summary>
        private Labels _labels;
        private Dictionary<string, string> _labelTitles;
        /// <summary>Tab header in the shell's tab strip.</summary>
        public override string DisplayName => "Labels";
        /// <summary>Optional tint applied to the tab header.</summary>
        public override string BackgroundColorHex => System.Drawing.Color.FromArgb(64, System.Drawing.Color.DarkSlateGray).ToHex();

        /// <summary>True when this editor could not be opened (no project, invalid state).</summary>
        public bool HasError { get; }
        /// <summary>Short message surfaced by the view when <see cref="HasError"/> is true.</summary>
        public string ErrorMessage { get; } = string.Empty;

        /// <summary>Left-hand category list (built-ins followed by user-added categories).</summary>
        public ObservableCollection<LabelCategoryRowViewModel> Categories { get; } = new();

        /// <summary>Right-hand label list for the currently selected category.</summary>
        public ObservableCollection<LabelEntryRowViewModel> Entries { get; } = new();

        /// <summary>Single-line rename/create prompt shown when adding a new category.</summary>
        public RenamePromptViewModel RenamePrompt { get; } = new();

        /// <summary>Confirmation prompt shown before deleting a category that contains labels.</summary>
        public ConfirmPromptViewModel ConfirmPrompt { get; } = new();

        /// <summary>Currently selected category index; -1 when the project has no categories.</summary>
        [ObservableProperty]
        private int _selectedCategoryIndex;

        /// <summary>Number of labels in the currently selected category, for display.</summary>
        [ObservableProperty]
        private int _labelCount;

        /// <summary>The delete-icon row currently holding its single permitted armed state, or <see langword="null"/> if none.</summary>
        public object ArmedDeleteRow { get; private set; }

        /// <summary>Creates a new instance for the provided shell.</summary>
        [SuppressMessage("Style", "IDE0290:Use primary constructor", Justification = "Mixing syntax doesn't look like base class is being called.")]
        public LabelsEditorViewModel(ShellViewModel shell) : base(shell)
        {
            // Returning early leaves both lists empty and skips all model access.
            if (Shell.CurrentSession == null)
            {
                HasError = true;
                ErrorMessage = "No project is currently loaded.";
                return;
            }

            _labels = Shell.CurrentSession.Data.Labels;
            _labelTitles = Shell.CurrentSession.Data.LabelTitles;

            // Row order follows the dictionary's enumeration order. A row's position is the value
            // SelectedCategoryIndex refers to.
            foreach (var key in _labels.Categories.Keys)
            {
                AddCategoryRow(key);
            }

            // SelectedCategoryIndex starts at 0, so the first category is shown. With no
            // categories, LoadEntries finds 0 out of range and shows nothing.
            LoadEntries();
        }

        private string TitleFor(string key)
        {
            // Falls back to the raw key when no title is stored.
            return _labelTitles.GetValueOrDefault(key, key);
        }

        private void AddCategoryRow(string key)
        {
            var row = new LabelCategoryRowViewModel(key,
                                                    TitleFor(key),
                                                    _labels[key].Count,
                                                    RequestDeleteCategory,
                                                    ArmCategoryDelete);
            Categories.Add(row);
        }

        /// <summary>
        /// Rebuilds <see cref="Entries"/> from the model for the currently selected category,
        /// or clears it when nothing is selected.
        /// </summary>
        private void LoadEntries()
        {
            // Disarm before clearing so that ArmedDeleteRow never points at an entry row that has
            // been thrown away.
            CancelArmedDelete();
            Entries.Clear();

            if (SelectedCategoryIndex < 0 || SelectedCategoryIndex >= Categories.Count)
            {
                LabelCount = 0;
                return;
            }

            var category = _labels[Categories[SelectedCategoryIndex].Key];

            for (int i = 0; i < category.Count; i++)
            {
                // Row indexes match list positions 0..Count-1, which the index-based callbacks
                // depend on.
                Entries.Add(new LabelEntryRowViewModel(i, category[i], UpdateEntryText, RequestDeleteEntry, ArmEntryDelete));
            }
            LabelCount = category.Count;
        }

        /// <summary>
        /// Called by a category row when its delete icon becomes armed, so that
        /// arming one row clears any currently armed delete icon elsewhere.
        /// </summary>
        private void ArmCategoryDelete(LabelCategoryRowViewModel row)
        {
            CancelArmedDelete();
            ArmedDeleteRow = row;
        }

        /// <summary>
        /// Called by an entry row when its delete icon becomes armed, so that
        /// arming one row clears any currently armed delete icon elsewhere.
        /// </summary>
        private void ArmEntryDelete(LabelEntryRowViewModel row)
        {
            CancelArmedDelete();
            ArmedDeleteRow = row;
        }

        /// <summary>Disarms whichever category or entry delete icon is currently armed, if any.</summary>
        public void CancelArmedDelete()
        {
            // Category and entry rows share no common type, so each is matched and disarmed
            // separately.
            switch(ArmedDeleteRow)
            {
                case LabelCategoryRowViewModel category:
                    category.IsPendingDelete = false;
                    break;
                case LabelEntryRowViewModel entry:
                    entry.IsPendingDelete = false;
                    break;
            }
            ArmedDeleteRow = null;
        }

        /// <summary>Applies an edited label's new text back to the model.</summary>
        private void UpdateEntryText(int index, string text)
        {
            // A row can commit after its category has changed or shrunk. Out-of-range targets are
            // dropped silently.
            if (SelectedCategoryIndex < 0 || SelectedCategoryIndex >= Categories.Count)
            {
                return;
            }

            var category = _labels[Categories[SelectedCategoryIndex].Key];
            if (index < 0 || index >= category.Count)
            {
                return;
            }

            category[index] = text;
        }

        /// <summary>Opens the rename prompt to name a new category, then creates it.</summary>
        [RelayCommand]
        private void AddCategoryPrompt()
        {
            RenamePrompt.Open("New Category", "", int.MaxValue, name =>
            {
                // Blank or whitespace-only names create nothing.
                if (string.IsNullOrWhiteSpace(name))
                {
                    return;
                }

                // The typed name is also the key. If "Foo" exists, the key becomes "Foo2" while
                // the title stays "Foo".
                var key = GenerateCategoryKey(name);
                _labels[key] = new List<string>();
                _labelTitles[key] = name;
                AddCategoryRow(key);
                // The new row is appended but not selected, so the label list is unchanged.
                CancelArmedDelete();
            });
        }

        /// <summary>
        /// Returns a key for a user-added category that does not collide with any
        /// existing built-in or user-added key (e.g. "MyCategory", "MyCategory2", ...).
        /// </summary>
        private string GenerateCategoryKey(string name)
        {
            // Uses the dictionary's key comparison. With "Items" and "Items2" present, the result
            // is "Items3".
            if (_labels.Categories.ContainsKey(name))
            {
                int suffix = 2;
                while (_labels.Categories.ContainsKey($"{name}{suffix}"))
                {
                    suffix++;
                }
                return $"{name}{suffix}";
            }

            return name;
        }

        /// <summary>
        /// Starts removing a user-added category: built-in categories are refused,
        /// and user-added categories are confirmed before deletion.
        /// </summary>
        private void RequestDeleteCategory(LabelCategoryRowViewModel row)
        {
            // This index is captured now and removed later in the confirm callback. The category
            // list must therefore stay unchanged while the prompt is open.
            var index = Categories.IndexOf(row);
            if (index < 0)
            {
                return;
            }

            // Built-ins are refused here even if the view lets their delete icon be clicked.
            if (Labels.BuiltInKeys.Contains(row.Key))
            {
                CancelArmedDelete();
                Shell.ShowToast($"\"{row.DisplayName}\" is a built-in category and can't be removed - delete its labels instead.");
                return;
            }

            ConfirmPrompt.Open($"Remove Category", $"Remove category \"{row.DisplayName}\" and its {row.Count} label(s)?", () =>
            {
                // Cleared first so that a later CancelArmedDelete does not touch the removed row.
                ArmedDeleteRow = null; //Already triggered its deletion from the confirm prompt, remove reference
                _labels.Categories.Remove(row.Key);
                _labelTitles.Remove(row.Key);
                Categories.RemoveAt(index);

                // -1 means no selection. LoadEntries then empties the list and sets the count to
                // 0.
                if (Categories.Count == 0)
                {
                    SelectedCategoryIndex = -1;
                    LoadEntries();
                }
                else
                {
                    // The selection is clamped to the new end. For example, with 5 rows, removing
                    // index 4 selects 3. If the clamped value equals the current selection, the
                    // setter raises no change, so the entries are reloaded explicitly. For
                    // example, with 2 selected, removing index 2 leaves 2 but now points at a
                    // different category.
                    int newIndex = Math.Min(index, Categories.Count - 1);
                    if (newIndex == SelectedCategoryIndex)
                    {
                        LoadEntries();
                    }
                    else
                    {
                        SelectedCategoryIndex = newIndex;
                    }
                }
            }, false);
        }

        /// <summary>Appends a new empty label to the end of the selected category.</summary>
        [RelayCommand]
        void AddEntry()
        {
            if (SelectedCategoryIndex < 0 || SelectedCategoryIndex >= Categories.Count)
            {
                return;
            }

            CancelArmedDelete();

            var row = Categories[SelectedCategoryIndex];
            var labels = _labels[row.Key];
            // The new label starts empty. The row count and LabelCount are synced by hand because
            // no rebuild happens.
            labels.Add("");
            row.Count = labels.Count;
            // The new row's index, Count-1, matches its position, so the existing rows stay valid
            // without a reload.
            Entries.Add(new LabelEntryRowViewModel(labels.Count - 1, "", UpdateEntryText, RequestDeleteEntry, ArmEntryDelete));
            LabelCount = labels.Count;
        }

        /// <summary>Immediately removes the single label at the given index from the selected category.</summary>
        private void RequestDeleteEntry(int index)
        {
            if (SelectedCategoryIndex < 0 || SelectedCategoryIndex >= Categories.Count)
            {
                return;
            }

            var row = Categories[SelectedCategoryIndex];
            var labels = _labels[row.Key];
            if (index < 0 || index >= labels.Count)
            {
                return;
            }

            // Cleared so that LoadEntries finds nothing to disarm on the row being removed.
            ArmedDeleteRow = null; //Already triggered its deletion from the label directly, remove reference
            labels.RemoveAt(index);
            row.Count = labels.Count;
            // A full rebuild is needed because every label after the removed one shifted down by
            // one position.
            LoadEntries();
        }

        /// <summary>
        /// Deletes every label in the selected category whose row index is present in
        /// <paramref name="selectedEntries"/> (the view's multi-selection), after confirmation.
        /// </summary>
        [RelayCommand]
        void DeleteSelectedEntries(IList selectedEntries)
        {
            if (SelectedCategoryIndex < 0 || SelectedCategoryIndex >= Categories.Count)
            {
                return;
            }

            // A null selection or items that are not entry rows give an empty list, so no prompt
            // appears.
            var selectedIndexes = selectedEntries?.OfType<LabelEntryRowViewModel>().Select(e => e.Index).ToList() ?? [];
            if (selectedIndexes.Count == 0)
            {
                return;
            }

            ConfirmPrompt.Open("Remove Labels", $"Remove {selectedIndexes.Count} selected label(s)?", () =>
            {
                // Reads the category selected at confirmation time, not the one selected when the
                // command ran.
                var row = Categories[SelectedCategoryIndex];
                var labels = _labels[row.Key];

                // Removing from the highest index down keeps the lower indexes valid. For {1,3},
                // removing 3 then 1 hits the chosen labels, whereas removing 1 first would move
                // the old 3 to 2.
                foreach (var index in selectedIndexes.OrderByDescending(i => i))
                {
                    labels.RemoveAt(index);
                }

                row.Count = labels.Count;
                LoadEntries();
            }, false);
        }

        /// <summary>Saves the project data after a successful commit from the shell.</summary>
        protected override void OnCommit()
        {
            if (!HasError)
            {
                // Saves only when a session was loaded. base.OnCommit runs in either case.
                ProjectFileService.SaveData(Shell.CurrentSession.Project, Shell.CurrentSession.Data);
                MarkSessionSaved();
            }
            base.OnCommit();
        }

        /// <summary>Reloads the label list whenever the selected category changes.</summary>
        partial void OnSelectedCategoryIndexChanged(int value)
        {
            // Runs only when the value actually changes, which is why other paths call LoadEntries
            // directly when the index stays the same.
            LoadEntries();
        }
    }
}
