/*
 * Pairs a native nint handle with its descriptor string.
 */
namespace DraleVel.Types;

public readonly record struct PlatformHandleDto(nint Handle, string HandleDescriptor);
