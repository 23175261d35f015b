using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Built-in write-out serialization extensions shipped with the host. Each one is a separate class
/// implementing ISerializationExtension so extensions discovered as external plugins stack
/// additively without host edits.
/// </summary>
public static class BuiltinSerializationExtensions
{
    /// <summary>
    /// Each access builds new extension instances, so repeated reads never share objects.
    /// </summary>
    public static IReadOnlyList<ISerializationExtension> All =>
    [
        new RomSerializationExtension(),
        new DischSerializationExtension(),
        new AnomiexSerializationExtension(),
    ];
}
