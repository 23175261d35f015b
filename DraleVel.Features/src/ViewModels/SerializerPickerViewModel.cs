using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Services;

namespace DraleVel.ViewModels
{
    /// <summary>
    /// One candidate row: the <see cref="SerializerCandidate"/> itself plus the
    /// name/source text the list shows, so the view stays a plain binding set.
    /// </summary>
    public sealed record SerializerPickerRow(SerializerCandidate Candidate)
    {
        public string Name => Candidate.Name;
        public string DisplayName => Candidate.DisplayName;
        public string Source => SerializerReference.Describe(Candidate.SourcePath);
    }

    /// <summary>
    /// The serializer picker, where a user chooses which codec to use. It lists the
    /// candidate rows but owns no persistence: <see cref="Open"/> hands the selected
    /// candidate back through <c>onSelected</c> on OK (disabled until a row is
    /// selected) or calls <c>onCancel</c> on Cancel, so each caller decides for
    /// itself what a selection means.
    /// </summary>
    public partial class SerializerPickerViewModel : ObservableObject
    {
        public ObservableCollection<SerializerPickerRow> Rows { get; } = new();

        [ObservableProperty] private bool _isVisible;
        [ObservableProperty] private string _subtitle = "";
        /// <summary>
        /// Reruns CanSelect whenever the selection changes, so OK enables and disables with it.
        /// </summary>
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SelectCommand))] private SerializerPickerRow? _selectedRow;

        private Action<SerializerCandidate>? _onSelected;
        private Action? _onCancel;

        public void Open(string subtitle, IEnumerable<SerializerCandidate> candidates, Action<SerializerCandidate> onSelected, Action? onCancel = null)
        {
            Subtitle = subtitle;
            _onSelected = onSelected;
            _onCancel = onCancel;
            Rows.Clear();

            foreach (var candidate in candidates)
                Rows.Add(new SerializerPickerRow(candidate));

            // The first row is preselected so OK works at once. With no candidates this is null
            // and OK stays disabled.
            SelectedRow = Rows.FirstOrDefault();
            IsVisible = true;
        }

        private bool CanSelect() => SelectedRow != null;

        [RelayCommand(CanExecute = nameof(CanSelect))]
        private void Select()
        {
            // Both are captured before Close, because Close clears them. The callback runs with
            // the picker already hidden and reset, so it may call Open again.
            var selected = SelectedRow?.Candidate;
            var onSelected = _onSelected;
            Close();

            if (selected != null && onSelected != null)
                onSelected(selected);
        }

        [RelayCommand]
        private void Cancel()
        {
            // Captured before Close clears it. The callback runs after the picker has closed.
            var onCancel = _onCancel;
            Close();

            onCancel?.Invoke();
        }

        private void Close()
        {
            IsVisible = false;
            Rows.Clear();
            SelectedRow = null;
            _onSelected = null;
            _onCancel = null;
        }
    }
}
