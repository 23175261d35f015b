using System.Text.Json;
using System.Text.Json.Nodes;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// One of the two per-project files (<c>sharedextensionsettings.json</c> /
/// <c>privateextensionsettings.json</c>), held as raw JSON.
/// <para>
/// Apart from <see cref="Load"/>, this type is pure data manipulation against an
/// already-loaded <see cref="JsonObject"/>. <see cref="ExtensionSettings"/> composes it
/// with <see cref="AtomicFile"/> to load, merge, and save.
/// </para>
/// </summary>
public sealed class ExtensionSettingsDocument
{
    /// <summary>The highest file version this release reads and writes.</summary>
    public const int SupportedVersion = 1;

    private const string VersionProperty = "version";
    private const string SlotsProperty = "slots";
    private const string IdProperty = "id";
    private const string PropsProperty = "props";

    private readonly JsonObject _root;

    private ExtensionSettingsDocument(JsonObject root, ExtensionSettingsFileState state, string? stateReason)
    {
        _root = root;
        State = state;
        StateReason = stateReason;
    }

    public ExtensionSettingsFileState State { get; }

    public string? StateReason { get; }

    public bool IsUsable => State == ExtensionSettingsFileState.Usable;

    public static ExtensionSettingsDocument Load(string path)
    {
        // A missing file is usable and empty. It is created on disk only by the first flush that
        // writes to it.
        if (!File.Exists(path))
            return new ExtensionSettingsDocument(NewRoot(), ExtensionSettingsFileState.Usable, "");

        JsonObject? root;
        try
        {
            // A top-level array or scalar becomes null here and is treated as Corrupt. Empty or
            // malformed text throws and is reported as Corrupt by the catch.
            root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            if (root is null)
                return Unusable(ExtensionSettingsFileState.Corrupt,
                    $"\"{Path.GetFileName(path)}\" isn't a settings file the app can read.");

            // A missing `version` reads as version 1; only a version *greater* than this
            // release is "too new".
            int version = root[VersionProperty]?.GetValue<int>() ?? SupportedVersion;
            if (version > SupportedVersion)
                return Unusable(ExtensionSettingsFileState.TooNew,
                    $"\"{Path.GetFileName(path)}\" was written by a newer version of DraleVel, so settings are read-only.");

            // Normalized in memory, so any file saved from this document carries the supported
            // version.
            root[VersionProperty] = SupportedVersion;
            // Only a missing or null `slots` is replaced here. A non-object value stays: Slots()
            // then returns null and reads find nothing until EnsureSlot replaces it.
            root[SlotsProperty] ??= new JsonObject();
        }
        catch (Exception ex)
        {
            return Unusable(ExtensionSettingsFileState.Corrupt,
                $"\"{Path.GetFileName(path)}\" couldn't be read: {ex.Message}");
        }

        return new ExtensionSettingsDocument(root, ExtensionSettingsFileState.Usable, "");
    }

    public JsonNode? GetValue(SlotRef slot, string key)
    {
        var props = FindSlot(slot)?[PropsProperty] as JsonObject;
        return props?[key];
    }

    public Guid GetSectionId(SlotRef slot)
    {
        // A missing or unparsable `id` yields Guid.Empty.
        return Guid.TryParse(FindSlot(slot)?[IdProperty]?.GetValue<string>(), out var guid)
            ? guid
            : Guid.Empty;
    }

    public bool HasSection(SlotRef slot) => FindSlot(slot) is not null;

    public void SetValue(SlotRef slot, string key, JsonNode? value, Guid writerId)
    {
        var section = EnsureSlot(slot);
        // The section's `id` is updated on every write.
        section[IdProperty] = writerId.ToString();

        var props = section[PropsProperty] as JsonObject;
        if (props is null)
        {
            props = new JsonObject();
            section[PropsProperty] = props;
        }

        // Removing an absent key is a no-op.
        props.Remove(key);
        if (value is not null)
            props[key] = value;
    }

    public bool RemoveSection(SlotRef slot)
    {
        if (Slots() is not { } slots || slots[slot.Kind] is not JsonObject kindObject)
            return false;
        if (!kindObject.ContainsKey(slot.Name))
            return false;

        kindObject.Remove(slot.Name);
        // An emptied kind object is removed along with its last section.
        if (kindObject.Count == 0)
            Slots()?.Remove(slot.Kind);

        return true;
    }

    /// <summary>
    /// Replaces <paramref name="slot"/>'s whole <c>{id, props}</c> pair with a fresh empty
    /// one owned by <paramref name="newOwnerId"/> — used by
    /// <see cref="ExtensionSettingsIdentity"/> when a section was written by a different
    /// module than the one now occupying its slot.
    /// </summary>
    public void ResetSection(SlotRef slot, Guid newOwnerId)
    {
        var section = EnsureSlot(slot);
        section[IdProperty] = newOwnerId.ToString();
        // Every existing prop in the section is discarded, not just mismatched ones.
        section[PropsProperty] = new JsonObject();
    }

    /// <summary>
    /// Indented output. This is the text that the MaxFileBytes check measures.
    /// </summary>
    public string ToJson() => _root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

    /// <summary>
    /// An unusable document carries a fresh empty root, so reads return nothing. The file's
    /// contents are never loaded into it.
    /// </summary>
    private static ExtensionSettingsDocument Unusable(ExtensionSettingsFileState state, string reason)
        => new(NewRoot(), state, reason);

    private static JsonObject NewRoot() => new()
    {
        [VersionProperty] = SupportedVersion,
        [SlotsProperty] = new JsonObject(),
    };

    private JsonObject? Slots() => _root[SlotsProperty] as JsonObject;

    private JsonObject? FindSlot(SlotRef slot)
    {
        var kindObject = Slots()?[slot.Kind] as JsonObject;
        return kindObject?[slot.Name] as JsonObject;
    }

    private JsonObject EnsureSlot(SlotRef slot)
    {
        var slots = Slots();
        if (slots is null)
        {
            slots = new JsonObject();
            _root[SlotsProperty] = slots;
        }

        var kindObject = slots[slot.Kind] as JsonObject;
        if (kindObject is null)
        {
            kindObject = new JsonObject();
            slots[slot.Kind] = kindObject;
        }

        var section = kindObject[slot.Name] as JsonObject;
        if (section is null)
        {
            section = new JsonObject();
            kindObject[slot.Name] = section;
        }

        return section;
    }
}
