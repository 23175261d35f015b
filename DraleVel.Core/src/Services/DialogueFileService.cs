using DraleVel.Models;

namespace DraleVel.Services;

/// <summary>
/// Loads and saves dialogue.ini: every [Talk NNN] section's ordered elem0..N entries.
/// Each entry is marker|routine-offset-hex|param-index|comment. Anything else in the
/// file is preserved untouched on save.
/// </summary>
public static class DialogueFileService
{
    private const string EmbeddedTemplateAsset = "dialogue.template";

    /// Writes the embedded dialogue template to a missing dialogue.ini.
    /// Never overwrites an existing file.
    public static void EnsureFileExists(string dialoguePath)
    {
        // An existing file is kept even if it differs from the template.
        if (File.Exists(dialoguePath))
        {
            return;
        }

        // A bare file name has no directory part, so creation is skipped for it.
        string? directory = Path.GetDirectoryName(dialoguePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using Stream source = EmbeddedAssets.Open(EmbeddedTemplateAsset);
        using FileStream destination = File.Create(dialoguePath);
        source.CopyTo(destination);
    }

    /// Loads every [Talk NNN] routine with its script sequence. Entries with fewer than four
    /// fields and marker ids missing from the registry are skipped.
    public static List<DialogueRoutine> LoadRoutines(string dialoguePath)
    {
        List<DialogueRoutine> routines = [];
        if (!File.Exists(dialoguePath))
        {
            return routines;
        }

        DialogueIniDocument document = DialogueIniDocument.Parse(File.ReadAllText(dialoguePath));
        foreach (string section in document.SectionNames)
        {
            // Any section whose name begins with "Talk", in any case, is treated as a routine.
            if (!section.StartsWith("Talk", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string description = document.GetValue(section, "desc") ?? section;
            // A missing or unparsable bankaddr becomes 0.
            int bankAddr = ParseHex(document.GetValue(section, "bankaddr"));
            List<DialogueElement> elements = [];
            // Keys are read from elem0 upward and the first missing index stops the scan.
            // Malformed entries are skipped without stopping it.
            for (int i = 0; ; i++)
            {
                string? raw = document.GetValue(section, $"elem{i}");
                if (raw == null)
                {
                    break;
                }

                string[]? parts = LoadableFields(raw);
                if (parts == null)
                {
                    continue;
                }

                string marker = parts[0].Trim();

                elements.Add(new DialogueElement
                {
                    Marker = marker,
                    RoutineOffset = ParseHex(parts[1]),
                    ParamIndex = ParseDecimal(parts[2]),
                    Comment = parts[3],
                });
            }

            routines.Add(new DialogueRoutine
            {
                Name = section,
                Description = description,
                BankAddr = bankAddr,
                Elements = elements,
            });
        }

        return routines;
    }

    /// Writes every element back, preserving every other line of the file. Does
    /// nothing when the file is missing.
    public static void SaveComments(string dialoguePath, IReadOnlyList<DialogueRoutine> routines)
    {
        // Saving never creates the file; EnsureFileExists has to run first.
        if (!File.Exists(dialoguePath))
        {
            return;
        }

        // Re-reads the file from disk so that lines not written below survive the save.
        DialogueIniDocument document = DialogueIniDocument.Parse(File.ReadAllText(dialoguePath));
        foreach (DialogueRoutine routine in routines)
        {
            int key = 0;
            for (int i = 0; i < routine.Elements.Count; i++)
            {
                DialogueElement element = routine.Elements[i];
                key = NextLoadableKey(document, routine.Name, key);
                // Same four-field layout LoadRoutines reads. The offset is written as 0x-prefixed
                // uppercase hex, e.g. 0x1A2B, which ParseHex accepts.
                string raw = $"{element.Marker}|{FormatHex(element.RoutineOffset)}|{element.ParamIndex}|{element.Comment}";
                document.SetValue(routine.Name, $"elem{key}", raw);
                key++;
            }
        }

        File.WriteAllText(dialoguePath, document.Serialize());
    }

    /// <summary>
    /// Empty, whitespace or unparsable text gives 0; the 0x prefix is optional.
    /// </summary>
    private static int ParseHex(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        string normalized = text.Trim();
        if (normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[2..];
        }

        return int.TryParse(normalized, System.Globalization.NumberStyles.HexNumber,
                   System.Globalization.CultureInfo.InvariantCulture, out int value)
            ? value
            : 0;
    }

    /// <summary>
    /// -1 marks a param index that did not parse.
    /// </summary>
    private static int ParseDecimal(string text)
        => int.TryParse(text.Trim(), out int value) ? value : -1;

    private static string FormatHex(int value) => $"0x{value:X}";

    /// <summary>
    /// The four fields of an entry LoadRoutines keeps, or null for one it skips. A comment
    /// containing '|' stays whole in the fourth field.
    /// </summary>
    private static string[]? LoadableFields(string raw)
    {
        string[] parts = raw.Split('|', 4);
        return parts.Length == 4 && DialogueMarkerRegistry.Markers.ContainsKey(parts[0].Trim()) ? parts : null;
    }

    /// <summary>
    /// The first key from <paramref name="key"/> on that holds an entry LoadRoutines keeps, or the
    /// first missing key.
    /// </summary>
    private static int NextLoadableKey(DialogueIniDocument document, string section, int key)
    {
        while (document.GetValue(section, $"elem{key}") is { } raw && LoadableFields(raw) == null)
        {
            key++;
        }

        return key;
    }
}
