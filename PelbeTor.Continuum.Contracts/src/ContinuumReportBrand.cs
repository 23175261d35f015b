/*
 * Builds an HTML img tag that embeds the Continuum report mark as a base64 PNG data URI, read from
 * an assembly manifest resource.
 */
using System.IO;

namespace PelbeTor.Continuum.Contracts;

public static class ContinuumReportBrand
{
    /// <summary>
    /// The resource is read on the first Mark call and cached. If it is missing, Image.Value throws
    /// InvalidOperationException, and Lazy rethrows that error on later calls as well.
    /// </summary>
    private static readonly Lazy<string> Image = new(() =>
    {
        using var stream = typeof(ContinuumReportBrand).Assembly.GetManifestResourceStream(
            "PelbeTor.Continuum.Branding.Continuum.png")
            ?? throw new InvalidOperationException("Continuum report mark resource is missing.");
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return Convert.ToBase64String(bytes.ToArray());
    });

    public static string Mark()
        => "<img src=\"data:image/png;base64," + Image.Value
           + "\" width=\"38\" height=\"38\" style=\"flex:none;vertical-align:middle;margin-right:10px\" alt=\"\">";
}
