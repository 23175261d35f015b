using System.Drawing;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Extensions;
using DraleVel.Models;
using DraleVel.Services;

namespace DraleVel.ViewModels;

/// <summary>
/// Project settings page: name, type (fixed), tint variant, description,
/// author, link, created/last-edited timestamps.
/// </summary>
public partial class ProjectSettingsViewModel : EditorPageViewModelBase
{
    public override string DisplayName => "Project Settings";
    /// <summary>
    /// Alpha 64 of 255 gives a tint of about 25% opacity.
    /// </summary>
    public override string BackgroundColorHex => Color.FromArgb(64, Color.DarkSlateGray).ToHex();

    /// <summary>The session's type display name followed by " project: ".</summary>
    public string ProjectTypeDisplay =>
        Shell.CurrentSession is { } session
            ? $"{session.Serialization.TypeDisplayName} project: "
            : string.Empty;

    /// <summary>Fixed at creation; displayed as uneditable text.</summary>
    public string ProjectName => Shell.CurrentSession?.Project.Name ?? string.Empty;

    /// <summary>Uneditable timestamps; the 'T' separator is shown as a space.</summary>
    public string CreatedDate =>
        FormatTimestamp(Shell.CurrentSession?.Project.CreatedDate);

    public string LastEditedDate =>
        FormatTimestamp(Shell.CurrentSession?.Project.LastEditedDate);

    /// <summary>
    /// A null stamp gives an empty string; otherwise only the 'T' separator changes, so "12T30"
    /// would read "12 30".
    /// </summary>
    private static string FormatTimestamp(string? stamp) =>
        stamp?.Replace('T', ' ') ?? string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private string _author = string.Empty;

    [ObservableProperty]
    private string _link = string.Empty;

    // Nullable to match NumericUpDown's binding contract; null until a session exists.
    [ObservableProperty]
    private decimal? _tintVariant;

    // Snapshots taken at load, restored on Cancel.
    private readonly string _descriptionSnapshot;
    private readonly string _authorSnapshot;
    private readonly string _linkSnapshot;

    public ProjectSettingsViewModel(ShellViewModel shell) : base(shell)
    {
        if (Shell.CurrentSession is { } session)
        {
            _description = session.Project.Description;
            _author = session.Project.Author;
            _link = session.Project.Link;
            _tintVariant = session.Data.TintVariant;
        }

        // Snapshots are taken after loading, so with no session they hold the empty defaults.
        _descriptionSnapshot = _description;
        _authorSnapshot = _author;
        _linkSnapshot = _link;
    }

    protected override void OnCommit()
    {
        if (Shell.CurrentSession is { } session)
        {
            session.Project.Description = Description;
            session.Project.Author = Author;
            session.Project.Link = Link;

            if (TintVariant is { } tint)
            {
                // NumericUpDown can hand back any decimal, so it is clamped before the byte cast:
                // 300 becomes 255, -5 becomes 0, and 12.7 truncates to 12.
                session.Data.TintVariant = (byte)Math.Clamp(tint, 0, 255);
                ProjectFileService.SaveData(session.Project, session.Data);
            }

            MarkSessionSaved();
        }

        base.OnCommit();
    }

    protected override void OnCancel()
    {
        if (Shell.CurrentSession is { } session)
        {
            // Restores only description, author and link; the tint variant has no snapshot.
            session.Project.Description = _descriptionSnapshot;
            session.Project.Author = _authorSnapshot;
            session.Project.Link = _linkSnapshot;
        }

        base.OnCancel();
    }
}
