using Avalonia;
using Avalonia.Controls;

using DraleVel.ViewModels;

namespace DraleVel.Controls;

/// <summary>
/// Settings prompt shown as a modal overlay via <see cref="ModalFocusScope"/>.
/// Fields are driven entirely by the bound <see cref="EditorSettingsPromptViewModel"/>.
/// </summary>
public partial class EditorSettingsPromptView : UserControl {
	private const double MaxHeightFraction = 0.9;

	public EditorSettingsPromptView() {
		InitializeComponent();

		AttachedToVisualTree += (_, _) => TrackTopLevelHeight();
	}

	private void TrackTopLevelHeight() {
		if (TopLevel.GetTopLevel(this) is not { } topLevel) {
			return;
		}

		// Caps the fixed 640 height at 90% of the window, so a 600-pixel window gives 540 and the
		// rows scroll.
		ContentBorder.MaxHeight = topLevel.Bounds.Height * MaxHeightFraction;
		// Re-applied on every resize.
		topLevel.PropertyChanged += (_, args) => {
			if (args.Property == Visual.BoundsProperty) {
				ContentBorder.MaxHeight = topLevel.Bounds.Height * MaxHeightFraction;
			}
		};
	}
}
