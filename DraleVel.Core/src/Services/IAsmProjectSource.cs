namespace DraleVel.Services;

/// <summary>
/// A project's ASM files, read and written as text or binary by relative path.
/// </summary>
public interface IAsmProjectSource
{
    /// <summary>
    /// Paths are relative to the project; text and binary use separate methods.
    /// </summary>
    string ReadText(string relativePath);
    void WriteText(string relativePath, string text);

    byte[] ReadBinary(string relativePath);
    void WriteBinary(string relativePath, byte[] data);
}
