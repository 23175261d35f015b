using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Types;

namespace DraleVel.ViewModels
{
    /// <summary>
    /// Row in the Labels Editor's category list, exposing the localized display name,
    /// the number of labels it holds, and a two-step inline delete affordance.
    /// </summary>
    public partial class LabelCategoryRowViewModel : ObservableObject
    {
        /// <summary>Raw category key as stored in the labels file.</summary>
        public string Key { get; }

        /// <summary>True when the key is not a default ROM category and can be renamed/deleted.</summary>
        public bool IsUserAdded => !Labels.BuiltInKeys.Contains(Key);

        /// <summary>Display name shown for this category.</summary>
        [ObservableProperty]
        private string _displayName;

        /// <summary>Number of labels currently in this category.</summary>
        [ObservableProperty]
        private int _count;

        /// <summary>True between the first and second delete-icon clicks.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DeleteIconCss))]
        private bool _isPendingDelete;

        /// <summary>SVG-model CSS targeting the delete icon path; turns it red while a deletion is pending.</summary>
        public string DeleteIconCss => IsPendingDelete ? "path { fill: red; }" : "";

        /// <summary>
        /// Supplied by the owning editor. The row never removes itself or rejects the request; the
        /// owner decides.
        /// </summary>
        private readonly Action<LabelCategoryRowViewModel> _onDeleteRequested;
        private readonly Action<LabelCategoryRowViewModel> _onArmed;
        /// <summary>Creates a new instance bound to a display row of the labels list.</summary>
        [SuppressMessage("Style", "IDE0290:Use primary constructor", Justification = "Partial class can't initialize [ObservableProperty]")]
        public LabelCategoryRowViewModel(string key, string displayName, int count, Action<LabelCategoryRowViewModel> onDeleteRequested, Action<LabelCategoryRowViewModel> onArmed)
        {
            // Key is fixed for the row's lifetime, and IsUserAdded is re-checked against the
            // built-in keys on each read.
            Key = key;
            _displayName = displayName;
            _count = count;
            _onDeleteRequested = onDeleteRequested;
            _onArmed = onArmed;
        }

        /// <summary>
        /// First click of the two-step delete: arms the row (turns the icon red).
        /// Second click: requests actual deletion for this row.
        /// </summary>
        [RelayCommand]
        private void Delete()
        {
            // On the second click the row stays armed. Only the owner clears it, through its own
            // disarm logic.
            if(IsPendingDelete)
            {
                _onDeleteRequested(this);
                return;
            }

            // The owner first disarms any other armed row and records this one, so at most one
            // delete icon is red at a time.
            _onArmed(this);
            IsPendingDelete = true;
        }
    }
}
