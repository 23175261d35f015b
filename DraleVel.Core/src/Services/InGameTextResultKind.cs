namespace DraleVel.Services;

/// <summary>
/// Only NeedsConfirmation waits on the user; Failed covers find, read and write failures alike.
/// </summary>
public enum InGameTextResultKind
{
    /// <summary>Applied, or a read succeeded.</summary>
    Ok,

    /// <summary>The region couldn't be found, read or written.</summary>
    Failed,

    /// <summary>The change needs the user's confirmation.</summary>
    NeedsConfirmation,
}
