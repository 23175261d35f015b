/*
 * Exposes the product name and version as compile-time string constants.
 */
namespace PelbeTor.Core;

public static class AppInfo
{
    public const string Product = "ResinAtOnce";
    public const string Version = "0.51.71";
}
