namespace DraleVel.Controls;

/// <summary>What a browse button picks.</summary>
public enum BrowseMode
{
    /// <summary>A file.</summary>
    Files,
    /// <summary>A folder.</summary>
    Folders,
}
