using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using DraleVel.ViewModels;

namespace DraleVel.Controls;

/// <summary>
/// Modal overlay prompting the tester to pick which peer instances should
/// receive a clipboard paste. Renders a checklist of peers with a
/// "Check all" toggle; peers that are not eligible are rendered but
/// disabled, with an explanatory line shown beneath the row.
/// Keyboard: Enter runs the commit-flagged button
/// (<see cref="CommitKey.IsCommit"/>), Escape runs the cancel-flagged
/// button (<see cref="EscapeKey.IsCancel"/>). ModalFocusScope keeps
/// keyboard focus within the overlay while it is shown.
/// </summary>
/// <remarks>
/// A full-bleed semitransparent scrim with a centered bordered card on
/// top hosting the body and the Commit/Cancel command row.
/// </remarks>
public partial class PasteTargetsPromptView : UserControl
{
    /// <summary>
    /// Set DataContext to a PasteTargetsPromptViewModel, since the markup compiles its bindings
    /// against that type; IsOpen drives visibility.
    /// </summary>
    public PasteTargetsPromptView()
    {
        // Loads the paired markup; without it the overlay has no content or bindings.
        InitializeComponent();
    }
}
