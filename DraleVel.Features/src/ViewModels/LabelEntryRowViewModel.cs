using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DraleVel.ViewModels
{
    /// <summary>
    /// Row in the Labels Editor's label list, exposing the original text, a localized
    /// display index, and a two-step inline delete affordance.
    /// </summary>
    public partial class LabelEntryRowViewModel : ObservableObject
    {
        /// <summary>Zero-based index within the current category.</summary>
        public int Index { get; }

        /// <summary>One-based index, for display only.</summary>
        public string DisplayIndex => (Index + 1).ToString();

        /// <summary>Label text as edited in the UI; written back to the model on commit.</summary>
        [ObservableProperty]
        private string _text;

        /// <summary>True between the first and second delete-icon clicks.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DeleteIconCss))]
        private bool _isPendingDelete;

        /// <summary>SVG-model CSS targeting the delete icon path; turns it red while a deletion is pending.</summary>
        public string DeleteIconCss => IsPendingDelete ? "path { fill: red; }" : "";

        /// <summary>
        /// Callbacks report a position, not a row. Index is fixed at construction, so every row
        /// after a removed label must be rebuilt to keep its index valid.
        /// </summary>
        private readonly Action<int, string> _onTextChanged;
        private readonly Action<int> _onDeleteRequested;
        private readonly Action<LabelEntryRowViewModel> _onArmed;
        /// <summary>
        /// Stays empty until BeginEdit runs, so CancelEdit without a prior BeginEdit clears the
        /// text to "".
        /// </summary>
        private string _textBeforeEdit = "";

        /// <summary>Creates a new instance bound to a display row of the labels list.</summary>
        [SuppressMessage("Style", "IDE0290:Use primary constructor", Justification = "Partial class can't initialize [ObservableProperty]")]
        public LabelEntryRowViewModel(int index, string text, Action<int, string> onTextChanged, Action<int> onDeleteRequested, Action<LabelEntryRowViewModel> onArmed)
        {
            Index = index;
            _text = text;
            _onTextChanged = onTextChanged;
            _onDeleteRequested = onDeleteRequested;
            _onArmed = onArmed;
        }

        /// <summary>
        /// Invoked by the view when the user enters the text editor control.
        /// Captures the current text so a pending edit can be reverted if discarded.
        /// </summary>
        public void BeginEdit()
        {
            _textBeforeEdit = Text;
        }

        /// <summary>
        /// Invoked by the view when the user leaves the text editor control.
        /// Immediately applies the edited text to the backing label list.
        /// </summary>
        public void CommitEdit()
        {
            // Sends the text even when unchanged. The owner ignores an index outside the selected
            // category.
            _onTextChanged(Index, Text);
        }

        /// <summary>
        /// Reverts any unconfirmed edit back to the text captured by the last <see cref="BeginEdit"/>.
        /// </summary>
        public void CancelEdit()
        {
            // Only the row's text reverts. The model is not touched, so text already sent by
            // CommitEdit stays in the model.
            Text = _textBeforeEdit;
        }

        /// <summary>
        /// First click of the two-step delete: arms the row (turns the icon red).
        /// Second click: requests actual deletion for this row.
        /// </summary>
        [RelayCommand]
        private void Delete()
        {
            if(IsPendingDelete)
            {
                // Sends the index captured at creation, and the row stays armed until the owner
                // rebuilds or disarms it.
                _onDeleteRequested(Index);
                return;
            }

            // The owner disarms any previously armed row before this one turns red.
            _onArmed(this);
            IsPendingDelete = true;
        }
    }
}
