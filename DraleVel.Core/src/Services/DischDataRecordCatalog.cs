/*
 * Reads and writes the INI-style registry of assembly data records kept in the project folder.
 * Parse walks the text line by line: each bracketed header flushes the record collected so far and
 * starts a new case-insensitive property map, and TryAddRecord turns that map into an
 * AsmDataRecord with defaults for missing optional keys. Serialize writes the reverse, emitting
 * only non-null or non-default properties, so its output parses back to the same records. Load
 * makes sure the file exists, reads it and drops disabled records, while Parse keeps them.
 */
using System.Globalization;
using System.IO;
using System.Text;
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Reads and writes <see cref="Project.AsmRecordsPath"/> - the project-folder registry of
/// <see cref="AsmDataRecord"/>s. Format: <c>[Name]</c> groups with <c>Key=Value</c> properties,
/// comments starting with <c>;</c>.
/// </summary>
public static class DischDataRecordCatalog
{
    /// <summary>
    /// Passes AsmRecordsFile.WriteIfMissing a callback that serializes the default records and
    /// returns its result unchanged.
    /// </summary>
    public static bool EnsureExists(Project project) =>
        AsmRecordsFile.WriteIfMissing(project, () => Serialize(DefaultAsmDataRecords.CreateDefaults()));

    /// <summary>
    /// Unlike Parse, the returned list excludes every record whose Disabled flag is set.
    /// </summary>
    public static List<AsmDataRecord> Load(Project project)
    {
        EnsureExists(project);
        string text = File.ReadAllText(project.AsmRecordsPath);
        return Parse(text).FindAll(r => !r.Disabled);
    }

    public static List<AsmDataRecord> Parse(string text)
    {
        // Name and map stay null until the first header, so property lines above any header are
        // ignored.
        var records = new List<AsmDataRecord>();
        string? currentName = null;
        Dictionary<string, string>? currentProps = null;

        foreach (string rawLine in text.Replace("\r\n", "\n").Split('\n'))
        {
            // Only whole-line comments are recognized; a ';' after a value stays part of that
            // value.
            string line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith(';')) continue;

            // A header such as "[ Foo ]" ends the previous record and starts one named "Foo".
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                TryAddRecord(records, currentName, currentProps);
                currentName = line[1..^1].Trim();
                currentProps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }

            int equals = line.IndexOf('=');
            if (equals < 0 || currentProps is null) continue;
            // Splits at the first '=', so a value may itself contain '='; a repeated key
            // overwrites the earlier value.
            currentProps[line[..equals].Trim()] = line[(equals + 1)..].Trim();
        }

        // The last record has no following header to flush it, so it is added here; empty text
        // yields an empty list.
        TryAddRecord(records, currentName, currentProps);
        return records;
    }

    private static void TryAddRecord(List<AsmDataRecord> records, string? name, Dictionary<string, string>? fields)
    {
        if (name is null || fields is null) return;

        // Kind and File are required, and one bad record makes the whole Parse throw;
        // Enum.TryParse here is case-sensitive.
        if (!fields.TryGetValue("Kind", out string? kindText)
            || !Enum.TryParse(kindText, out AsmRecordKind kind))
            throw new InvalidOperationException($"AsmDataRecord '{name}' has a missing or unrecognized Kind.");
        if (!fields.TryGetValue("File", out string? file))
            throw new InvalidOperationException($"AsmDataRecord '{name}' has no File.");

        // These defaults, 1 and 0, match the values Serialize omits; a non-numeric value makes
        // int.Parse throw.
        int instructionOffset = fields.TryGetValue("InstructionOffset", out string? io) ? int.Parse(io) : 1;
        int? elementSize = fields.TryGetValue("ElementSize", out string? es) ? int.Parse(es) : null;
        int? elementCount = fields.TryGetValue("ElementCount", out string? ec) ? int.Parse(ec) : null;
        int byteOffset = fields.TryGetValue("ByteOffset", out string? bo) ? int.Parse(bo) : 0;
        int? dialogueRoutineOffset = fields.TryGetValue("DialogueRoutineOffset", out string? dro)
            ? ParseHexOrDecimal(dro) : null;
        // Only "true" in any letter case counts as set; any other text, or no key, means false.
        bool anchorAtFileStart = fields.TryGetValue("AnchorAtFileStart", out string? aafs)
            && string.Equals(aafs, "true", StringComparison.OrdinalIgnoreCase);
        int? toggleOnValue = fields.TryGetValue("ToggleOnValue", out string? tov) ? ParseHexOrDecimal(tov) : null;
        bool disabled = fields.TryGetValue("Disabled", out string? dis)
            && string.Equals(dis, "true", StringComparison.OrdinalIgnoreCase);

        records.Add(new AsmDataRecord
        {
            Name = name,
            RomTarget = fields.GetValueOrDefault("RomTarget"),
            Kind = kind,
            File = file,
            Symbol = fields.GetValueOrDefault("Symbol"),
            LocalSymbol = fields.GetValueOrDefault("LocalSymbol"),
            HiSymbol = fields.GetValueOrDefault("HiSymbol"),
            InstructionOffset = instructionOffset,
            ElementSize = elementSize,
            ElementCount = elementCount,
            ByteOffset = byteOffset,
            DialogueRoutine = fields.GetValueOrDefault("DialogueRoutine"),
            DialogueRoutineOffset = dialogueRoutineOffset,
            AnchorAtFileStart = anchorAtFileStart,
            ToggleOnText = fields.GetValueOrDefault("ToggleOnText"),
            ToggleOnValue = toggleOnValue,
            BaseLabel = fields.GetValueOrDefault("BaseLabel"),
            BaseAddressValue = fields.GetValueOrDefault("BaseAddressValue"),
            OffsetFormat = fields.GetValueOrDefault("OffsetFormat"),
            Disabled = disabled,
        });
    }

    /// <summary>Hex values in the records file use a <c>0x</c> prefix (e.g. <c>0xEAEA</c>); anything
    /// else is read as decimal.</summary>
    private static int ParseHexOrDecimal(string text)
    {
        // "0xEAEA" reads as 60138 and "12" as 12; a bare "EAEA" without the prefix fails to parse.
        string t = text.Trim();
        return t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? int.Parse(t[2..], NumberStyles.HexNumber)
            : int.Parse(t);
    }

    public static string Serialize(IEnumerable<AsmDataRecord> records)
    {
        var sb = new StringBuilder();
        foreach (AsmDataRecord record in records)
        {
            // Each record is a header, its properties, then one blank line that Parse skips.
            sb.Append('[').Append(record.Name).Append(']').Append('\n');
            if (record.RomTarget is not null) sb.Append("RomTarget=").Append(record.RomTarget).Append('\n');
            sb.Append("Kind=").Append(record.Kind).Append('\n');
            sb.Append("File=").Append(record.File).Append('\n');
            if (record.Symbol is not null) sb.Append("Symbol=").Append(record.Symbol).Append('\n');
            if (record.LocalSymbol is not null) sb.Append("LocalSymbol=").Append(record.LocalSymbol).Append('\n');
            if (record.HiSymbol is not null) sb.Append("HiSymbol=").Append(record.HiSymbol).Append('\n');
            if (record.InstructionOffset != 1) sb.Append("InstructionOffset=").Append(record.InstructionOffset).Append('\n');
            if (record.ElementSize is { } es) sb.Append("ElementSize=").Append(es).Append('\n');
            if (record.ElementCount is { } ec) sb.Append("ElementCount=").Append(ec).Append('\n');
            if (record.ByteOffset != 0) sb.Append("ByteOffset=").Append(record.ByteOffset).Append('\n');
            if (record.DialogueRoutine is not null) sb.Append("DialogueRoutine=").Append(record.DialogueRoutine).Append('\n');
            // Written as unpadded hex with a 0x prefix so ParseHexOrDecimal reads it back, e.g.
            // 0x1F.
            if (record.DialogueRoutineOffset is { } dro) sb.Append("DialogueRoutineOffset=0x").Append(dro.ToString("X")).Append('\n');
            if (record.AnchorAtFileStart) sb.Append("AnchorAtFileStart=true").Append('\n');
            if (record.ToggleOnText is not null) sb.Append("ToggleOnText=").Append(record.ToggleOnText).Append('\n');
            // Padded to four hex digits, e.g. OffValue becomes ToggleOnValue=0xEAEA.
            if (record.ToggleOnValue is { } tov) sb.Append("ToggleOnValue=0x").Append(tov.ToString("X4")).Append('\n');
            if (record.BaseLabel is not null) sb.Append("BaseLabel=").Append(record.BaseLabel).Append('\n');
            if (record.BaseAddressValue is not null) sb.Append("BaseAddressValue=").Append(record.BaseAddressValue).Append('\n');
            if (record.OffsetFormat is not null) sb.Append("OffsetFormat=").Append(record.OffsetFormat).Append('\n');
            if (record.Disabled) sb.Append("Disabled=true").Append('\n');
            sb.Append('\n');
        }
        return sb.ToString();
    }
}
