using System.Text;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// The Anomiex extension's record catalog: an <see cref="AsmRecordsFile"/> holding the project's
/// <see cref="AnomiexDataRecord"/> entries. <see cref="Load"/> is consumed by
/// <see cref="AnomiexProjectLoader.SynthesizeRom"/> and <see cref="AnomiexProjectSaver.SaveRomTargets"/>.
/// </summary>
public static class AnomiexDataRecordCatalog
{
    /// <summary>Creates the catalog file with every default data record if it doesn't exist yet — an existing
    /// file, even empty, wins. Returns <c>true</c> when this call wrote the file.</summary>
    public static bool EnsureExists(Project project) =>
        AsmRecordsFile.WriteIfMissing(project, () => Serialize(DefaultAnomiexDataRecords.CreateDefaults()));

    /// <summary>The project's enabled data records, parsed from the catalog file.</summary>
    public static List<AnomiexDataRecord> Load(Project project)
    {
        // EnsureExists runs first, so a project with no catalog file gets the defaults instead of
        // a missing-file error. An existing file is left untouched.
        EnsureExists(project);
        // Disabled records are dropped here, so synthesis and saving never see them. Parse itself
        // keeps them for backfill.
        return Parse(File.ReadAllText(project.AsmRecordsPath)).FindAll(record => !record.Disabled);
    }

    /// <summary>Every record in the catalog, enabled or not.</summary>
    /// <exception cref="InvalidOperationException">Thrown if a record has no RomTarget.</exception>
    public static List<AnomiexDataRecord> Parse(string text)
    {
        var records = new List<AnomiexDataRecord>();
        string? name = null;
        Dictionary<string, string>? fields = null;
        // CRLF is folded to LF before splitting, so files with either line ending parse the same
        // way.
        foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(';'))
                continue;
            // A header closes the previous section before opening the next. A repeated section
            // name adds a second record rather than merging into the first.
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                TryAddRecord(records, name, fields);
                name = line[1..^1].Trim();
                // Keys are case-insensitive. When a key repeats within one section, its last value
                // wins.
                fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }
            int equals = line.IndexOf('=');
            // Lines before the first header are ignored because fields is still null, and so are
            // lines without '='. The split is at the first '=', so a value may itself contain '='.
            if (equals >= 0 && fields is not null)
                fields[line[..equals].Trim()] = line[(equals + 1)..].Trim();
        }
        // Flushes the final section, which no later header closes.
        TryAddRecord(records, name, fields);
        return records;
    }

    private static void TryAddRecord(List<AnomiexDataRecord> records, string? name, Dictionary<string, string>? fields)
    {
        if (name is null || fields is null)
            return;
        // A missing RomTarget throws. ElementSize and ElementCount default to 1, and int.Parse
        // throws FormatException on non-numeric text. Disabled is true only for the value "true",
        // in any case.
        if (!fields.TryGetValue("RomTarget", out string? romTarget))
            throw new InvalidOperationException($"AnomiexDataRecord '{name}' has no RomTarget.");
        records.Add(new AnomiexDataRecord
        {
            Name = name,
            RomTarget = romTarget,
            ElementSize = fields.TryGetValue("ElementSize", out string? elementSize) ? int.Parse(elementSize) : 1,
            ElementCount = fields.TryGetValue("ElementCount", out string? elementCount) ? int.Parse(elementCount) : 1,
            Disabled = fields.TryGetValue("Disabled", out string? disabled) && string.Equals(disabled, "true", StringComparison.OrdinalIgnoreCase)
        });
    }

    /// <summary>Formats records in catalog form. <c>Parse(Serialize(x))</c> round-trips.</summary>
    public static string Serialize(IEnumerable<AnomiexDataRecord> records)
    {
        var sb = new StringBuilder();
        foreach (AnomiexDataRecord record in records)
        {
            sb.Append('[').Append(record.Name).Append(']').Append('\n');
            sb.Append("RomTarget=").Append(record.RomTarget).Append('\n');
            // Values equal to Parse's defaults (1, 1, false) are omitted, so a round trip still
            // restores them.
            if (record.ElementSize != 1)
                sb.Append("ElementSize=").Append(record.ElementSize).Append('\n');
            if (record.ElementCount != 1)
                sb.Append("ElementCount=").Append(record.ElementCount).Append('\n');
            if (record.Disabled)
                sb.Append("Disabled=true").Append('\n');
            sb.Append('\n');
        }
        return sb.ToString();
    }
}
