using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Types;

namespace DraleVel.ViewModels;

/// <summary>
/// Hosts a feature-supplied platform payload inside the shell's navigation
/// flow. The content is built on demand via <see cref="AttachContent"/>.
/// </summary>
public sealed partial class HostedModuleViewModel : ViewModelBase
{
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Set once by DetachContent and never cleared, so no later attach can repopulate a released
    /// host.
    /// </summary>
    private bool _released;

    /// <summary>
    /// The attached platform payload, or null when none is attached.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasContent))]
    public partial PlatformHandleDto? Content { get; set; }

    /// <summary>Whether a payload is attached.</summary>
    public bool HasContent => Content is not null;

    public string HeadingText { get; }

    /// <summary>Optional background color for this entry's viewport.</summary>
    public string? BackgroundColorHex { get; init; }

    /// <summary>
    /// Derived purely from FailureMessage, so any non-empty message counts as failed.
    /// </summary>
    public bool HasFailed => FailureMessage.Length > 0;

    public string FailureMessage { get; private set; } = "";

    public HostedModuleViewModel(ShellViewModel shell, string headingText)
    {
        _shell = shell;
        HeadingText = headingText;
    }

    /// <summary>
    /// Builds and attaches the feature-owned payload into
    /// <see cref="Content"/>, catching a synchronous init failure so one
    /// feature's bad setup can't take the shell down with it. Released hosts
    /// (<see cref="DetachContent"/>) skip attaching.
    /// </summary>
    public void AttachContent(System.Func<PlatformHandleDto> createContent)
    {
        try
        {
            var handle = createContent();
            // The payload is still built after release but is dropped rather than attached.
            if (!_released)
                Content = handle;
        }
        catch (System.Exception ex)
        {
            // Content is left as it was when creation throws.
            FailureMessage = $"\"{HeadingText}\" couldn't open: {ex.Message}";
            // FailureMessage has no generated notification, so it and the derived HasFailed are
            // raised by hand.
            OnPropertyChanged(nameof(FailureMessage));
            OnPropertyChanged(nameof(HasFailed));
        }
    }

    /// <summary>
    /// Marks this host as released and clears <see cref="Content"/>.
    /// </summary>
    public void DetachContent()
    {
        _released = true;
        Content = null;
    }

    /// <summary>Navigates the shell back to the landing page.</summary>
    public void ReturnToLanding() => _shell.NavigateToLanding();
}
