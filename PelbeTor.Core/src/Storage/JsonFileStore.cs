using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core.Storage;

/// <summary>
/// JSON files of the desktop workspace (projects, recovery copies, catalogues, exports). Every
/// write goes to a temporary file in the same folder first and then replaces the target, so a
/// failed write never leaves a half-written document.
/// </summary>
public static class JsonFileStore
{
    /// <summary>
    /// Indented, case-insensitive on read, enums as names. NaN and infinities are written as named
    /// literals because excluded points keep a NaN residual.
    /// </summary>
    public static JsonSerializerOptions SerializerOptions { get; } = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() }
    };

    public static T Load<T>(string path)
        => JsonSerializer.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8), SerializerOptions)
           ?? throw new InvalidDataException($"{Path.GetFileName(path)} está vacío.");

    /// <summary>
    /// Writes the document atomically. With keepBackups above zero the previous file becomes
    /// path.bak, older copies shift to path.bak.1, path.bak.2 and so on, and the copy beyond the
    /// count is dropped; readers try path, path.bak, path.bak.1 … in that order.
    /// </summary>
    public static void Save<T>(string path, T value, int keepBackups = 0)
    {
        var json = JsonSerializer.Serialize(value, SerializerOptions);
        if (keepBackups > 0 && File.Exists(path))
        {
            string Backup(int i) => i == 0 ? path + ".bak" : $"{path}.bak.{i}";
            if (File.Exists(Backup(keepBackups - 1))) File.Delete(Backup(keepBackups - 1));
            for (var i = keepBackups - 2; i >= 0; i--)
                if (File.Exists(Backup(i))) File.Move(Backup(i), Backup(i + 1));
            File.Copy(path, Backup(0));
        }
        WriteAtomicText(path, json);
    }

    public static void WriteAtomicText(string path, string text)
    {
        var full = Path.GetFullPath(path);
        var folder = Path.GetDirectoryName(full)!;
        Directory.CreateDirectory(folder);
        var temporary = Path.Combine(folder, "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(text);
                writer.Flush();
                stream.Flush(true);
            }
            File.Move(temporary, full, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
