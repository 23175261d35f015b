/*
 * Decides which exceptions count as file errors and turns an exception, plus the action the user
 * attempted, into a sentence to show them. Describe checks its arms in order, so the specific
 * IOException subtypes (missing file, missing folder, path too long) are matched before the
 * general IOException arm that would otherwise catch them. Any exception that no arm matches gets
 * a message calling it an unexpected internal error, followed by the exception's type name and
 * message.
 */
using System.Text.Json;

namespace DraleVel.Services;

// IsFileError names the exception types treated as file errors; Describe words them for a user.
public static class FileErrorReport
{
    /// <summary>
    /// Subclasses are covered through their base type: a FileNotFoundException,
    /// DirectoryNotFoundException or PathTooLongException returns true because each is an
    /// IOException.
    /// </summary>
    public static bool IsFileError(Exception exception) => exception is
        IOException or
        UnauthorizedAccessException or
        NotSupportedException or
        System.Security.SecurityException or
        JsonException;

    // Every message names the action the user performed, so each is a complete sentence.
    public static string Describe(Exception exception, string operation) => exception switch
    {
        FileNotFoundException missing =>
            $"Couldn't {operation}: {Describe(missing.FileName)} no longer exists. It may have been moved, renamed, or deleted.",
        DirectoryNotFoundException =>
            $"Couldn't {operation}: the folder it lives in no longer exists. It may have been moved, renamed, or deleted.",
        PathTooLongException =>
            $"Couldn't {operation}: the full path is too long for this system. Try a project folder closer to the root of the drive.",
        UnauthorizedAccessException =>
            $"Couldn't {operation}: access was denied. The file may be read-only, or you may not have permission to write to that folder.",
        System.Security.SecurityException =>
            $"Couldn't {operation}: access was denied.",
        IOException io =>
            $"Couldn't {operation}: {io.Message} The file may be open in another program, the drive may be full, or it may have been disconnected.",
        JsonException json =>
            $"Couldn't {operation}: the file is damaged or isn't a valid DraleVel file.\n{json.Message}",
        InvalidDataException data =>
            $"Couldn't {operation}: {data.Message}",
        NotSupportedException =>
            $"Couldn't {operation}: that path isn't in a form this system supports.",
        _ =>
            $"Couldn't {operation}. This is an unexpected error in DraleVel, not a problem with your file:{Environment.NewLine}{Environment.NewLine}{exception.GetType().Name}: {exception.Message}",
    };

    // FileNotFoundException.FileName is allowed to be null or empty.
    private static string Describe(string? fileName) => string.IsNullOrWhiteSpace(fileName)
        ? "the file"
        : $"\"{Path.GetFileName(fileName)}\"";
}
