using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DraleVel.Types;

// Describes what a project's Assembly Data Records file gained when it lacked records present in this version of DraleVel.
// Plain data relayed between the two components, so it belongs here rather than in either one.
public sealed record AsmRecordsBackfillReport(
    IReadOnlyList<string> Added,
    IReadOnlyList<DisabledAsmRecord> AddedDisabled,
    string? WriteError)
{
    // No changes.
    public static readonly AsmRecordsBackfillReport None = new(Array.Empty<string>(), Array.Empty<DisabledAsmRecord>(), null);

    // How many records are listed by name. A large game would otherwise put hundreds of lines in front of the user.
    public const int MaxListed = 20;

    /// <summary>
    /// Only the two record lists count here, so a report with a WriteError but no records still
    /// reads as empty.
    /// </summary>
    public bool IsEmpty => Added.Count == 0 && AddedDisabled.Count == 0;

    // The message shown to the user. `catalogFileName` is the display name of the catalog - "ff1-chr.asmrec" - which sits in the PC Section rather
    // than the project, so naming it is what stops the user looking for it in the wrong place.
    public string Describe(string catalogFileName)
    {
        StringBuilder sb = new();

        // Nothing could be written: the records still can't be saved, and the report's records have to take that place.
        if (WriteError is not null)
        {
            // Enabled names come first, then disabled ones by name only; their reasons aren't
            // shown on this path.
            List<string> all = Added.Concat(AddedDisabled.Select(d => d.Name)).ToList();
            sb.Append($"This version of DraleVel has {all.Count} Assembly Data Record(s) that this project's {catalogFileName} ");
            sb.Append($"doesn't, but the file couldn't be updated ({WriteError}). Until it can, the data they cover can't be read or saved:\n");
            AppendNames(sb, all);
            return sb.ToString();
        }

        // Added and ticked for saving - these can be edited straight away.
        if (Added.Count > 0)
            sb.Append($"{Added.Count} record(s) this version of DraleVel can edit were added to {catalogFileName}:\n");
        // AppendNames writes nothing for an empty list, so this needs no count check.
        AppendNames(sb, Added);

        // Added but switched off, so a disassembly that doesn't match this project's source is never written over. Each one says why, because the next move depends
        // on which it was: fix the source and they come off, or remove Disabled=true to write their bytes over the file as it stands.
        if (AddedDisabled.Count > 0)
        {
            // The blank line separates this block from the enabled list only when something was
            // written before it.
            sb.Append(sb.Length > 0 ? "\n" : "");
            sb.Append($"{AddedDisabled.Count} record(s) were added switched off (Disabled=true), because they don't match this project's source. ");
            sb.Append("Once the record or the source is fixed, remove its Disabled=true line:\n");
            foreach (DisabledAsmRecord d in AddedDisabled.Take(MaxListed))
                sb.Append($"  {d.Name}: {d.Reason}\n");
            // For example, 25 disabled records list the first 20, then "...and 5 more".
            if (AddedDisabled.Count > MaxListed)
                sb.Append($"  ...and {AddedDisabled.Count - MaxListed} more\n");
        }

        // This runs on every path except the write-error one, even when both lists are empty, in
        // which case the text starts with a newline.
        sb.Append("\nTo stop DraleVel reading or saving a record, set Disabled=true on it rather than deleting it - a deleted record is ");
        sb.Append("added back.");
        return sb.ToString();
    }

    /// <summary>
    /// Writes one indented, comma-joined line capped at MaxListed. For example, 23 names give 20
    /// names and then ", ...and 3 more".
    /// </summary>
    static void AppendNames(StringBuilder sb, IReadOnlyList<string> names)
    {
        if (names.Count == 0)
            return;
        sb.Append("  ").Append(string.Join(", ", names.Take(MaxListed)));
        if (names.Count > MaxListed)
            sb.Append($", ...and {names.Count - MaxListed} more");
        sb.Append('\n');
    }
}
