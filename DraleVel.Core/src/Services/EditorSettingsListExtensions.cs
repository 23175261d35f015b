/*
 * Reads go through TryGetRaw, which finds an editor's entry by exact EditorName, then the first
 * setting with an exact Key, and hands back its raw text only when that setting's Kind equals the
 * kind the caller asked for. GetBool and GetInt then parse that text, and GetString returns it
 * unchanged. SetBool finds the entry through the same FindEntry, so a value it stores is the one
 * GetBool later reads.
 */
using System.Linq;

namespace DraleVel.Services
{
    /// <summary>
    /// Keyed reads over a Project's EditorSettings list, looked up by EditorName: typed and
    /// never throwing - anything missing, unparsable, or of the wrong Kind falls back to the
    /// caller's own default. <see cref="SetBool"/> creates the editor's entry and the
    /// setting when they don't exist yet.
    /// </summary>
    public static class EditorSettingsListExtensions
    {
        public static bool GetBool(this System.Collections.Generic.List<Types.EditorSettingsEntry> entries,
            string editorName, string key, bool defaultValue = false)
        {
            // A Bool setting whose text bool.TryParse rejects, such as "yes", also yields
            // defaultValue.
            if (TryGetRaw(entries, editorName, key, DraleVel.Types.EditorSettingKind.Bool, out string value)
                && bool.TryParse(value, out bool result))
            {
                return result;
            }

            return defaultValue;
        }

        public static int GetInt(this System.Collections.Generic.List<Types.EditorSettingsEntry> entries,
            string editorName, string key, int defaultValue = 0)
        {
            if (TryGetRaw(entries, editorName, key, DraleVel.Types.EditorSettingKind.Int, out string value)
                && int.TryParse(value, out int result))
            {
                return result;
            }

            return defaultValue;
        }

        public static string GetString(this System.Collections.Generic.List<Types.EditorSettingsEntry> entries,
            string editorName, string key, string defaultValue = "")
        {
            // There is no parsing here, so a String setting with empty text returns that empty
            // text rather than defaultValue.
            return TryGetRaw(entries, editorName, key, DraleVel.Types.EditorSettingKind.String, out string value) ? value : defaultValue;
        }

        /// <summary>
        /// True when editorName's entry exists at all and carries at least one setting.
        /// </summary>
        public static bool HasSettings(this System.Collections.Generic.List<Types.EditorSettingsEntry> entries, string editorName)
        {
            Types.EditorSettingsEntry? entry = FindEntry(entries, editorName);
            // A null Settings list counts as no settings instead of throwing.
            return entry != null && entry.Settings?.Count > 0;
        }

        public static void SetBool(this System.Collections.Generic.List<Types.EditorSettingsEntry> entries,
            string editorName, string key, bool value)
        {
            Types.EditorSettingsEntry? entry = FindEntry(entries, editorName);
            if (entry == null)
            {
                entry = new DraleVel.Types.EditorSettingsEntry { EditorName = editorName };
                entries.Add(entry);
            }

            // An existing setting keeps its stored Kind; only its Value changes.
            Types.EditorSetting? setting = entry.Settings.FirstOrDefault(s => s.Key == key);
            if (setting == null)
            {
                // Values are written as lowercase "true" or "false", which bool.TryParse reads
                // back in GetBool.
                entry.Settings.Add(new DraleVel.Types.EditorSetting { Key = key, Kind = DraleVel.Types.EditorSettingKind.Bool, Value = value ? "true" : "false" });
            }
            else
            {
                setting.Value = value ? "true" : "false";
            }
        }

        private static bool TryGetRaw(System.Collections.Generic.List<Types.EditorSettingsEntry> entries,
            string editorName, string key, DraleVel.Types.EditorSettingKind expectedKind, out string value)
        {
            // value is empty on every false return, so the out parameter is always assigned.
            value = string.Empty;
            Types.EditorSettingsEntry? entry = FindEntry(entries, editorName);
            Types.EditorSetting? setting = entry?.Settings.FirstOrDefault(s => s.Key == key);
            if (setting == null || setting.Kind != expectedKind)
            {
                return false;
            }
            value = setting.Value;
            return true;
        }

        private static Types.EditorSettingsEntry? FindEntry(System.Collections.Generic.List<Types.EditorSettingsEntry> entries, string editorName)
        {
            // When one EditorName has several entries, only the first is ever read or updated.
            return entries.FirstOrDefault(e => e.EditorName == editorName);
        }
    }
}
