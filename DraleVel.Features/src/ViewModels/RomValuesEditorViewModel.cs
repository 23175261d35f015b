using System.Collections.ObjectModel;
using System.Drawing;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Extensions;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels
{
    public partial class RomValuesEditorViewModel : EditorPageViewModelBase
    {
        /// <summary>
        /// The roster's last entry, shown under this name. LoadValues finds it by position, not by
        /// name.
        /// </summary>
        public const string AllGroupName = "All";

        public override string DisplayName => "ROM Values";

        public override string BackgroundColorHex => Color.FromArgb(64, Color.DarkSlateGray).ToHex();

        public const string SettingsName = "romvalues";
        public const string ExactMatchSettingKey = "SearchExactMatch";

        public bool HasError { get; }
        public bool HasReservedGroupConflict { get; }
        public string ErrorMessage { get; } = string.Empty;
        public ObservableCollection<RomValueGroupRowViewModel> Groups { get; } = new();
        public ObservableCollection<RomValueRowViewModel> Values { get; } = new();
        public string ReservedGroupConflictMessage { get; } = string.Empty;

        private readonly List<RomValueRowViewModel> _allValues = new();
        [ObservableProperty] private int _selectedGroupIndex;
        [ObservableProperty] private string _searchText = string.Empty;
        [ObservableProperty] private int _valueCount;

        /// <summary>
        /// Whether the search looks for the query exactly rather than as a substring.
        /// Stored in the project's editor settings.
        /// </summary>
        public bool IsExactMatch
        {
            // Read from the settings on every get. It is false when no project is loaded.
            get => Shell.CurrentSession is { } session
                && session.Data.EditorSettings.GetBool(SettingsName, ExactMatchSettingKey, false);
            set
            {
                // With no session or no change, nothing is written and no change is raised.
                if (Shell.CurrentSession is not { } session || IsExactMatch == value)
                    return;

                session.Data.EditorSettings.SetBool(SettingsName, ExactMatchSettingKey, value);
                OnPropertyChanged(nameof(IsExactMatch));
            }
        }

        public RomValuesEditorViewModel(ShellViewModel shell)
            : base(shell)
        {
            if (Shell.CurrentSession is not { } session)
            {
                HasError = true;
                ErrorMessage = "No project is currently loaded.";
                return;
            }

            var data = session.Data;

            // A value that uses the reserved group name can't have its own roster
            // entry, so it's excluded here -- never by quietly rewriting the
            // project file. The conflict is displayed prominently instead.
            var conflictingValues = data.RomValues.Where(v => IsReservedGroupName(v.Group)).ToList();
            if (conflictingValues.Count > 0)
            {
                HasReservedGroupConflict = true;

                string affected = conflictingValues.Count == 1
                    ? $"1 value in the project file uses it as a Group and is not shown: {NameList(conflictingValues)}"
                    : $"{conflictingValues.Count} values in the project file use it as a Group and are not shown: {NameList(conflictingValues)}";

                ReservedGroupConflictMessage = $"\"{AllGroupName}\" is reserved for the roster entry that shows every value, " +
                    $"so {affected}. Rename the Group to something other than \"{AllGroupName}\" to display " +
                    $"{(conflictingValues.Count == 1 ? "it" : "them")}.";
            }

            // Ordering by Group then Name fixes the roster order below and the row order in every
            // view.
            var rows = data.RomValues
                .Where(v => !IsReservedGroupName(v.Group))
                .OrderBy(v => v.Group)
                .ThenBy(v => v.Name);

            foreach (var value in rows)
                _allValues.Add(new RomValueRowViewModel(value));

            // The rows are already ordered by group, so the roster follows that
            // order; the "All" entry, which shows every value, goes last.
            foreach (var group in _allValues
                .GroupBy(row => row.GroupDisplay))
            {
                Groups.Add(new RomValueGroupRowViewModel(group.Key, group.Count()));
            }

            // Always added last, even with zero values. LoadValues treats index Groups.Count - 1
            // as this entry, so anything added after it would break that.
            Groups.Add(new RomValueGroupRowViewModel(AllGroupName, _allValues.Count));

            // SelectedGroupIndex starts at 0, so the first group is shown. With no values that is
            // the "All" entry.
            LoadValues();
        }

        // ----------------------------------------------------------------------
        // Find bar search
        // ----------------------------------------------------------------------

        /// <summary>
        /// Finds the next (or previous) value row in <paramref name="rows"/> that matches
        /// SearchText, wrapping around the visible rows. Returns null when none match.
        /// </summary>
        public RomValueRowViewModel? FindMatch(IReadOnlyList<RomValueRowViewModel> rows, RomValueRowViewModel? current, bool forward)
        {
            int count = rows.Count;

            if (count == 0)
                return null;

            int step = forward ? 1 : -1;

            // Start just past (or just before) the current row; fall back to the
            // edge when nothing is selected or the selection isn't in this list.
            int currentIndex = current is null ? -1 : IndexOf(rows, current);
            // Example: with 5 rows, going forward from index 4 gives start 5, which wraps to index
            // 0. Going backward from index 0 gives start -1, which wraps to index 4.
            int start = currentIndex >= 0
                ? currentIndex + step
                : (forward ? 0 : count - 1);

            // Each row is tried once. The current row is tried last, so it is returned only when
            // it is the sole match.
            for (int i = 0; i < count; i++)
            {
                // C#'s % keeps the sign of the left side (-1 % 5 is -1). Adding count and taking %
                // again gives 4.
                var row = rows[(((start + step * i) % count) + count) % count];

                if (RowMatches(row))
                    return row;
            }

            return null;
        }

        /// <summary>
        /// Collects every value row that matches SearchText.
        /// </summary>
        public List<RomValueRowViewModel> FindAllMatches(IEnumerable<RomValueRowViewModel> rows)
            => rows.Where(RowMatches).ToList();

        /// <summary>
        /// A row matches when any cell beginning at the Group column and ending at the
        /// Description column contains the query, case-insensitively. With exact match on,
        /// a cell must equal the query exactly rather than merely contain it.
        /// </summary>
        public bool RowMatches(RomValueRowViewModel row)
        {
            // A blank or whitespace-only query matches no row, including in exact mode.
            string term = SearchText.Trim();

            if (term.Length == 0)
                return false;

            bool exact = IsExactMatch;

            // A null cell never matches. In exact mode only the cell is trimmed, and the query
            // already is.
            return new[] { row.GroupDisplay, row.Name, row.DisplayNameText, row.KindDisplay, row.ValueText, row.DescriptionText }
                .Any(cell => exact
                    ? string.Equals(cell?.Trim(), term, StringComparison.OrdinalIgnoreCase)
                    : cell?.Contains(term, StringComparison.OrdinalIgnoreCase) == true);
        }

        private static int IndexOf(IReadOnlyList<RomValueRowViewModel> rows, RomValueRowViewModel row)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                // Uses identity, so two rows with equal text are not mistaken for each other.
                if (ReferenceEquals(rows[i], row))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Whether a name is reserved for the UI. "All" names the roster entry that
        /// shows every value, so a value's group can't use it. Matching ignores
        /// case and surrounding whitespace.
        /// </summary>
        public static bool IsReservedGroupName(string? group)
            => string.Equals(group?.Trim(), AllGroupName, StringComparison.OrdinalIgnoreCase);

        private static string NameList(IReadOnlyList<RomValue> values)
        {
            const int MaxShown = 5;

            string list = string.Join(", ", values.Take(MaxShown).Select(v => v.Name));

            // Example: 7 values give the first 5 names followed by ", and 2 more".
            return values.Count <= MaxShown ? list : $"{list}, and {values.Count - MaxShown} more";
        }

        /// <summary>
        /// Saves every value back to the project file, or refuses -- with the reason
        /// shown -- while any row holds an edit with errors.
        /// </summary>
        protected override void OnCommit()
        {
            // HasError is set only when no project was loaded at construction, so there is nothing
            // to save.
            if (HasError)
                base.OnCommit();

            // A blocked save says why instead of saving.
            else if (_allValues.Any(row => row.HasErrors))
                Shell.ShowToast("Fix the highlighted field(s) before saving.");
            else
            {
                // HasError is false only when a session existed at construction. If SaveData
                // throws, the session is not marked saved and the page stays open.
                ProjectFileService.SaveData(Shell.CurrentSession!.Project, Shell.CurrentSession.Data);
                MarkSessionSaved();
                base.OnCommit();
            }
        }

        private void LoadValues()
        {
            Values.Clear();

            // An out-of-range selection, such as -1 when the selection is cleared, shows no rows.
            if (SelectedGroupIndex < 0 || SelectedGroupIndex >= Groups.Count)
            {
                ValueCount = 0;
                return;
            }

            string group = Groups[SelectedGroupIndex].Name;
            bool isAll = SelectedGroupIndex == Groups.Count - 1;

            foreach (var row in isAll ? _allValues : _allValues.Where(r => r.GroupDisplay == group))
                Values.Add(row);

            ValueCount = Values.Count;
        }

        /// <summary>
        /// Generated hook. Each selection change rebuilds Values from _allValues.
        /// </summary>
        partial void OnSelectedGroupIndexChanged(int value) => LoadValues();
    }
}
