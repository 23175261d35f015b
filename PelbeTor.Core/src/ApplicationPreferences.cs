/*
 * Persists presentation preferences as JSON, at a caller-given path or in a fixed folder under
 * local application data. Load falls back to a legacy file name only when no path was given. It
 * then validates the schema, languages, theme and report map settings and raises the schema number
 * to 2. An unknown help profile is reset to "light" on load but rejected on save. Save checks all
 * fields, then writes a temporary file that replaces or becomes the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PelbeTor.Core
{
    public sealed class ApplicationPreferences
    {
        /// <summary>
        /// Load accepts 1 or 2 and rewrites it to 2, and Save always stamps 2.
        /// </summary>
        public int SchemaVersion { get; set; } = 2;
        public string Language { get; set; } = "en";
        public string ReportLanguage { get; set; } = "en";
        public string ReportMapMode { get; set; } = "ZenteTix";
        public string ReportMapSource { get; set; } = "mean";
        public string DisplayTheme { get; set; } = "light";
        public string HelpComputeProfile { get; set; } = "light";
        public bool ProactiveHelpEnabled { get; set; } = true;
        public bool ProactivePopupsEnabled { get; set; } = true;
        public List<CalibrationProfile> CalibrationProfiles { get; set; } = new();
    }

    /// <summary>Stores only non-sensitive, versioned presentation preferences as UTF-8 JSON.</summary>
    public sealed class ApplicationPreferencesStore
    {
        /// <summary>
        /// Null selects the default location and is also the only case that allows the legacy
        /// fallback.
        /// </summary>
        private readonly string? _pathOverride;

        public ApplicationPreferencesStore(string? path = null)
        {
            _pathOverride = path;
            FilePath = _pathOverride ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ResinAtOnce", "preferences-v2.json");
        }

        public string FilePath { get; }

        public ApplicationPreferences Load()
        {
            var path = FilePath;
            // For example, if preferences-v2.json is missing but preferences.json exists in the
            // same folder, the legacy file is read instead.
            if (!File.Exists(path) && _pathOverride == null)
            {
                var legacy = Path.Combine(Path.GetDirectoryName(FilePath)!, "preferences.json");
                if (File.Exists(legacy)) path = legacy;
            }
            if (!File.Exists(path)) return new ApplicationPreferences();
            // A file holding the JSON literal null deserializes to null and is rejected here.
            var p = JsonSerializer.Deserialize<ApplicationPreferences>(
                File.ReadAllText(path), JsonDefaults.Options)
                ?? throw new InvalidDataException("Invalid application preferences.");
            if (p.SchemaVersion is not (1 or 2)
                || p.Language is not ("en" or "es")
                || p.ReportLanguage is not ("en" or "es")
                || p.CalibrationProfiles == null
                || p.CalibrationProfiles.Any(profile => profile == null))
            {
                throw new InvalidDataException("Unsupported application preferences.");
            }
            // This runs after validation, so a version-1 file loads as version 2, while the file
            // on disk stays unchanged until Save.
            p.SchemaVersion = 2;
            if (p.DisplayTheme is not ("light" or "dark"))
                throw new InvalidDataException("Unsupported display theme.");
            // The mode and source pair is checked by ReportMapOptions.Validate, not here.
            new ReportMapOptions { Mode = p.ReportMapMode, Source = p.ReportMapSource }.Validate();
            if (p.HelpComputeProfile is not ("light" or "advanced"))
                p.HelpComputeProfile = "light";
            return p;
        }

        public void Save(ApplicationPreferences preferences)
        {
            // The caller's object is changed before any check, so it holds version 2 even if a
            // later check throws.
            preferences.SchemaVersion = 2;
            if (preferences.DisplayTheme is not ("light" or "dark"))
                throw new InvalidDataException("Unsupported display theme.");
            if (preferences.HelpComputeProfile is not ("light" or "advanced"))
                throw new InvalidDataException("Unsupported help profile.");
            if (preferences.Language is not ("en" or "es")
                || preferences.ReportLanguage is not ("en" or "es"))
            {
                throw new InvalidDataException("Unsupported language.");
            }
            new ReportMapOptions { Mode = preferences.ReportMapMode, Source = preferences.ReportMapSource }.Validate();
            // GetFullPath lets a bare relative file name still yield a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            // The unique name keeps concurrent saves apart and places the temporary file in the
            // target's folder, on the same volume, which File.Replace needs.
            var tmp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // UTF8Encoding(false) writes the JSON without a byte order mark.
                File.WriteAllText(tmp, JsonSerializer.Serialize(preferences, JsonDefaults.Options),
                    new System.Text.UTF8Encoding(false));
                // File.Replace keeps the previous contents as a .bak file beside the target.
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, FilePath + ".bak");
                else File.Move(tmp, FilePath);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }
}
