namespace DraleVel.Controls;

/// <summary>
/// Detects a right-button double-click: reports the second press of a fast
/// double-press at about the same point.
/// </summary>
public sealed class RightDoubleClickTracker
{
    private static readonly TimeSpan MaxInterval = TimeSpan.FromMilliseconds(500);
    private const double MaxDistance = 4;
    /// <summary>
    /// MinValue ensures the very first press never counts as a double.
    /// </summary>
    private DateTime _lastPressTime = DateTime.MinValue;
    private Avalonia.Point _lastPressPosition;

    public bool RegisterPress(Avalonia.Point position)
    {
        var now = DateTime.UtcNow;
        var delta = position - _lastPressPosition;
        bool isDouble =
            now - _lastPressTime <= MaxInterval &&
            Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y) <= MaxDistance;
        if (isDouble)
        {
            // Resetting the time makes a third quick press start a new pair rather than pair up
            // with the second press.
            _lastPressTime = DateTime.MinValue;
        }
        else
        {
            _lastPressTime = now;
            _lastPressPosition = position;
        }
        return isDouble;
    }
}
