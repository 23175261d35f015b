using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Grows a project's Assembly Data Records file with the built-in records it lacks. Each missing
/// record is checked against the project's source: one that reads cleanly is added enabled, one
/// that doesn't is added with Disabled=true and its reason. Records are matched by name, so a
/// record the user deleted is added back, while one set to Disabled stays as it is.
/// </summary>
public static class AsmRecordsBackfill
{
    public static AsmRecordsBackfillReport Run<T>(
        Project project,
        IReadOnlyList<T> existing,
        IReadOnlyList<T> defaults,
        Func<T, string> nameOf,
        Func<T, string?> check,
        Action<T> disable,
        Func<IEnumerable<T>, string> serialize)
    {
        var known = new HashSet<string>(existing.Select(nameOf), StringComparer.Ordinal);
        var added = new List<string>();
        var addedDisabled = new List<DisabledAsmRecord>();
        var appended = new List<T>();

        foreach (T record in defaults)
        {
            string name = nameOf(record);
            if (!known.Add(name))
                continue;
            string? reason = check(record);
            if (reason is null)
            {
                added.Add(name);
            }
            else
            {
                disable(record);
                addedDisabled.Add(new DisabledAsmRecord(name, reason));
            }
            appended.Add(record);
        }

        if (appended.Count == 0)
            return AsmRecordsBackfillReport.None;

        string? writeError = AsmRecordsFile.TryAppend(project, serialize(appended));
        return new AsmRecordsBackfillReport(added, addedDisabled, writeError);
    }

    /// <summary>
    /// Whether an exception from reading a record says the record doesn't match the project's
    /// source (a label, line, file or value that isn't there or isn't in the expected form), as
    /// opposed to a fault of the program.
    /// </summary>
    public static bool IsSourceMismatch(Exception exception) =>
        exception is InvalidOperationException or FormatException or ArgumentException or KeyNotFoundException
            or FileNotFoundException or DirectoryNotFoundException or NotSupportedException or OverflowException;

    /// <summary>
    /// Runs the serializer's backfill when it offers one. A failure is handed back in
    /// <paramref name="error"/> with an empty report, so the caller can report it and go on.
    /// </summary>
    public static AsmRecordsBackfillReport TryBackfill(ISerializationExtension serializer, Project project, ProjectData data, out Exception? error)
    {
        error = null;
        if (serializer is not IAsmRecordsBackfill backfill)
            return AsmRecordsBackfillReport.None;
        try
        {
            return backfill.BackfillAsmRecords(project, data);
        }
        catch (Exception ex)
        {
            error = ex;
            return AsmRecordsBackfillReport.None;
        }
    }
}
