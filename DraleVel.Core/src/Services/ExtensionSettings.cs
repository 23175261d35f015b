using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// An editor session's view of a project's two extension-settings files: reading values,
/// staging writes, and flushing them to disk.
/// </summary>
public sealed class ExtensionSettings : IExtensionSettings
{
    /// <summary>Each file's whole-file ceiling.</summary>
    public const int MaxFileBytes = 256 * 1024;

    /// <summary>The ceiling on all writes staged for one file.</summary>
    public const int MaxSectionBytes = 64 * 1024;

    /// <summary>
    /// Writes go only to this instance's own slot in either file, but shared-file reads can target
    /// any slot.
    /// </summary>
    public const string SharedFileName = "sharedextensionsettings.json";
    public const string PrivateFileName = "privateextensionsettings.json";

    /// <summary>
    /// A live file that is unusable is copied aside under this suffix on every flush attempt. The
    /// file itself is left in place.
    /// </summary>
    public const string CorruptSuffix = ".bad";

    private readonly Project _project;
    /// <summary>
    /// Stamped as the section `id` of this instance's slot each time a flush writes to that
    /// section.
    /// </summary>
    private readonly Guid _writerId;
    private readonly ExtensionSettingsDocument _shared;
    private readonly ExtensionSettingsDocument _private;

    // A null value here is a removal.
    private readonly Dictionary<string, JsonNode?> _stagedShared = new();
    /// <summary>
    /// Keyed by setting key alone, because staged writes always target OwnSlot.
    /// </summary>
    private readonly Dictionary<string, JsonNode?> _stagedPrivate = new();

    /// The value options <c>TryGet</c> / <c>Stage</c> use (case-insensitive member names).
    private static readonly JsonSerializerOptions ValueOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Both files are read once here. These snapshots serve reads and decide CanWrite, while a
    /// flush re-reads each file from disk.
    /// </summary>
    public ExtensionSettings(Project project, SlotRef ownSlot, Guid writerId)
    {
        _project = project;
        _writerId = writerId;
        OwnSlot = ownSlot;
        _shared = ExtensionSettingsDocument.Load(PathFor(project, SharedFileName));
        _private = ExtensionSettingsDocument.Load(PathFor(project, PrivateFileName));
    }

    public SlotRef OwnSlot { get; }

    /// Writes of either kind need both files to be usable.
    public bool CanWrite => _shared.IsUsable && _private.IsUsable;

    /// The most specific reason writes aren't allowed right now, already worded for a user.
    public string? CannotWriteReason => !_shared.IsUsable ? _shared.StateReason : _private.StateReason;

    public bool HasStagedWrites => _stagedShared.Count > 0 || _stagedPrivate.Count > 0;

    // ---- File locations ------------------------------------------------------------------

    public static string PathFor(Project project, string fileName)
        => Path.Combine(project.ProjectFolder, fileName);

    // ---- The shared document -------------------------------------------------------------

    public bool TryGetSharedSetting<T>(SlotRef slot, string key, out T? value)
        => TryGet(_shared, _stagedShared, slot, key, out value);

    public bool SetSharedSetting<T>(string key, T? value) => Stage(_stagedShared, key, value);
    public bool RemoveSharedSetting(string key) => StageRemoval(_stagedShared, key);

    // ---- My own private document ---------------------------------------------------------

    public bool TryGetSetting<T>(string key, out T? value)
        => TryGet(_private, _stagedPrivate, OwnSlot, key, out value);

    public bool SetSetting<T>(string key, T? value) => Stage(_stagedPrivate, key, value);
    public bool RemoveSetting(string key) => StageRemoval(_stagedPrivate, key);

    // ---- Paths, expanded/contracted centrally against this open project ------------------

    public bool TryGetSharedPathSetting(SlotRef slot, string key, out string? path)
        => TryExpand(TryGetSharedSetting<string>(slot, key, out var stored), stored, out path);

    public bool SetSharedPathSetting(string key, string? path) => SetSharedSetting(key, Contract(path));

    public bool TryGetPathSetting(string key, out string? path)
        => TryExpand(TryGetSetting<string>(key, out var stored), stored, out path);

    public bool SetPathSetting(string key, string? path) => SetSetting(key, Contract(path));

    // ---- Flush ----------------------------------------------------------------------------

    /// <summary>
    /// For each file with staged writes: if the live file is unusable, copy it aside and
    /// refuse to save; otherwise re-read the live file, merge the staged writes in, and
    /// atomically replace it.
    /// </summary>
    public bool TryFlush(out string? message)
    {
        message = "";
        if (!HasStagedWrites)
            return true;

        // The shared file is flushed first. If it fails, the private file is not attempted and its
        // staged writes stay. If only the private file fails, the shared file has already been
        // saved.
        return TryFlushOne(SharedFileName, _stagedShared, out message)
            && TryFlushOne(PrivateFileName, _stagedPrivate, out message);
    }

    private bool TryFlushOne(string fileName, Dictionary<string, JsonNode?> staged, out string? message)
    {
        message = "";
        if (staged.Count == 0)
            return true;

        var path = PathFor(_project, fileName);
        // Re-read rather than reusing the constructor snapshot, so changes other writers made
        // since open are kept. Only this slot's staged keys are overwritten.
        var live = ExtensionSettingsDocument.Load(path);

        if (!live.IsUsable)
        {
            if (!AtomicFile.TryCopyAside(path, CorruptSuffix, out var e))
            {
                message = e;
                return false;
            }
            message = live.StateReason;
            return false;
        }

        foreach (var (key, value) in staged)
            live.SetValue(OwnSlot, key, value?.DeepClone(), _writerId);

        var json = live.ToJson();
        // Measured in characters of the indented JSON text, with a limit of 256 × 1024 = 262,144.
        if (json.Length > MaxFileBytes)
        {
            message = $"\"{fileName}\" would exceed the {MaxFileBytes / 1024} KB settings limit, so it wasn't saved.";
            return false;
        }

        if (!AtomicFile.TryWriteAllText(path, json, out var writeError))
        {
            message = writeError;
            return false;
        }

        // Cleared only after a successful write, so a failed flush keeps everything staged for a
        // later retry.
        staged.Clear();
        return true;
    }

    private bool TryGet<T>(
        ExtensionSettingsDocument document,
        Dictionary<string, JsonNode?> staged,
        SlotRef slot,
        string key,
        out T? value)
    {
        value = default;
        if (!IsUsableKey(key))
            return false;

        // Staged writes are only visible when reading this instance's own slot.
        JsonNode? raw = slot == OwnSlot && staged.TryGetValue(key, out var stagedValue)
            ? stagedValue
            : document.GetValue(slot, key);

        // Null means the key is missing, the stored value is JSON null, or a removal is staged. A
        // staged removal hides the file's value.
        if (raw is null)
            return false;

        try
        {
            value = raw.Deserialize<T>(ValueOptions);
        }
        catch (Exception)
        {
            // The stored value doesn't fit T, so to this caller the key holds no usable value.
            return false;
        }

        // A value that deserializes to null counts as absent. A value-type default such as 0 still
        // returns true.
        return value is not null;
    }

    private bool Stage<T>(Dictionary<string, JsonNode?> staged, string key, T? value)
    {
        // CanWrite reflects the files as loaded by the constructor, not their current state on
        // disk.
        if (!CanWrite || !IsUsableKey(key))
            return false;

        JsonNode? node;
        try
        {
            node = JsonSerializer.SerializeToNode(value, ValueOptions);
        }
        catch (Exception)
        {
            // The value can't be serialized.
            return false;
        }

        // SerializeToNode gives null for a null value, so setting null stages a removal.
        if (node is null)
            return StageRemoval(staged, key);

        staged[key] = node;

        // All writes staged for one file together stay within MaxSectionBytes.
        if (StagedBytes(staged) > MaxSectionBytes)
        {
            // The rollback removes the key outright, so a value staged earlier under the same key
            // is dropped too.
            staged.Remove(key);
            return false;
        }

        return true;
    }

    private bool StageRemoval(Dictionary<string, JsonNode?> staged, string key)
    {
        if (!CanWrite || !IsUsableKey(key))
            return false;

        // Staged even when the key doesn't exist. Flushing it still restamps the section's `id`.
        staged[key] = null;
        return true;
    }

    private static int StagedBytes(Dictionary<string, JsonNode?> staged)
    {
        // Counts key characters plus compact JSON characters, and a removal counts only its key.
        // For example, key "zoom" with value 2 gives 4 + 1 = 5.
        return staged.Sum(entry => entry.Key.Length + (entry.Value?.ToJsonString().Length ?? 0));
    }

    // Keys must be non-empty and free of control characters.
    private static bool IsUsableKey(string key)
        => !string.IsNullOrEmpty(key) && !key.Any(char.IsControl);

    // ---- Paths ----------------------------------------------------------------------------

    private bool TryExpand(bool found, string? stored, out string? path)
    {
        path = null;
        // An empty stored string, which Contract writes for a blank path, reads as no path.
        return found
            && !string.IsNullOrEmpty(stored)
            && RootTokenPath.TryResolve(stored, _project.ProjectFolder, out path, out _);
    }

    /// <summary>
    /// A blank path is stored as "" rather than removed, so the key exists but path reads return
    /// false.
    /// </summary>
    private string Contract(string? path)
        => string.IsNullOrWhiteSpace(path) ? "" : RootTokenPath.Format(path, _project.ProjectFolder);
}
