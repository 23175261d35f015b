/*
 * Decodes bytes by trying strict UTF-8 first and falling back to a legacy code page, and splits a
 * byte stream into decoded, cleaned lines. The static constructor registers the code-pages
 * provider so that Encoding.GetEncoding can supply 1252 and OEM pages.
 */
using System.Text;
using System.Globalization;

namespace PelbeTor.Core;

public static class TextEncoding
{
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    static TextEncoding() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static string Decode(byte[] bytes, bool console = false)
    {
        try
        {
            // The strict decoder throws on invalid bytes, which triggers the fallback; a leading
            // byte order mark is removed.
            return StrictUtf8.GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            // Console output uses the current culture's OEM code page; any other input uses
            // Windows-1252.
            int codePage = console
                ? CultureInfo.CurrentCulture.TextInfo.OEMCodePage
                : 1252;

            return Encoding.GetEncoding(codePage).GetString(bytes);
        }
    }

    public static async Task ReadLinesAsync(
        Stream stream,
        Action<string> capture,
        bool console = false)
    {
        byte[] buffer = new byte[4096];
        using var line = new MemoryStream();
        int count;

        // Bytes are collected per line before decoding, so a multibyte UTF-8 character split
        // across two reads stays intact; because each line is decoded separately, the chosen
        // encoding can differ from line to line.
        while ((count = await stream.ReadAsync(buffer)) > 0)
        {
            for (int index = 0; index < count; index++)
            {
                if (buffer[index] == (byte)'\n')
                {
                    capture(
                        Clean(Decode(line.ToArray(), console)
                            .TrimEnd('\r')));
                    line.SetLength(0);
                    continue;
                }

                line.WriteByte(buffer[index]);
            }
        }

        // A final line without a newline is still delivered, but an empty trailing line is not.
        if (line.Length > 0)
        {
            capture(
                Clean(Decode(line.ToArray(), console)
                    .TrimEnd('\r')));
        }
    }

    /// <summary>
    /// Removes backspace characters, together with a '[' or ']' directly before them.
    /// </summary>
    private static string Clean(string line) =>
        line.Replace("[\b", "")
            .Replace("]\b", "")
            .Replace("\b", "");
}
