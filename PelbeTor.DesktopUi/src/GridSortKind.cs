namespace PelbeTor.DesktopUi;

/// <summary>
/// Automatic leaves the choice between numeric and text sorting to the caller.
/// </summary>
public enum GridSortKind { Automatic, Numeric, Text }
