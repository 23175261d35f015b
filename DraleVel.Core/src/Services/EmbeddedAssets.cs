using System;
using System.IO;
using System.Reflection;

namespace DraleVel.Services
{
    /// <summary>
    /// Opens assets embedded as manifest resources in this assembly.
    /// </summary>
    internal static class EmbeddedAssets
    {
        private const string Prefix = "DraleVel.Assets.";

        public static Stream Open(string fileName)
        {
            // The resource name is the prefix plus the file name. For example, "x.json" becomes
            // "DraleVel.Assets.x.json".
            string resourceName = Prefix + fileName;
            Assembly assembly = typeof(EmbeddedAssets).Assembly;

            // A missing resource throws, so callers never receive a null stream.
            return assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException(
                    $"The embedded asset \"{resourceName}\" is missing from {assembly.GetName().Name}.");
        }

        public static string ReadAllText(string fileName)
        {
            using Stream stream = Open(fileName);
            // Disposing the reader also disposes the stream. Text is decoded as UTF-8 unless a
            // byte-order mark says otherwise.
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
