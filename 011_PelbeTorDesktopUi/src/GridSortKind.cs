namespace PelbeTor.DesktopUi;

/// <summary>
/// Auto leaves the choice between numeric and text sorting to the caller.
/// </summary>
public enum GridSortKind { Auto, Numeric, Text }
