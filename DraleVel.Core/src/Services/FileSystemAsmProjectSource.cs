/*
 * Reads and writes whole text and binary files at paths relative to the root folder passed to the
 * constructor, each call combining that root with the given relative path.
 */
using System.IO;

namespace DraleVel.Services
{
    public sealed class FileSystemAsmProjectSource : IAsmProjectSource
    {
        private string _root;

        public FileSystemAsmProjectSource(string root) =>
            this._root = root;

        private string Resolve(string relativePath) =>
            Path.Combine(this._root, relativePath);

        public string ReadText(string relativePath) =>
            File.ReadAllText(this.Resolve(relativePath));

        /// <summary>
        /// File.WriteAllText replaces any existing file and creates a missing one, but the folder
        /// must already exist.
        /// </summary>
        public void WriteText(string relativePath, string text) =>
            File.WriteAllText(this.Resolve(relativePath), text);

        public byte[] ReadBinary(string relativePath) =>
            File.ReadAllBytes(this.Resolve(relativePath));

        public void WriteBinary(string relativePath, byte[] data) =>
            File.WriteAllBytes(this.Resolve(relativePath), data);
    }
}
