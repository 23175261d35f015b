/*
 * Defines settings access for an extension: its own slot's settings, shared settings read from any
 * slot given as a SlotRef, and path variants of both, with each write reporting success as a bool
 * beside CanWrite and CannotWriteReason.
 */
namespace DraleVel.Types;

public interface IExtensionSettings
{
    SlotRef OwnSlot { get; }
    bool CanWrite { get; }
    string CannotWriteReason { get; }

    bool TryGetSharedSetting<T>(SlotRef slot, string key, out T value);
    bool SetSharedSetting<T>(string key, T value);
    bool RemoveSharedSetting(string key);

    bool TryGetSetting<T>(string key, out T value);
    bool SetSetting<T>(string key, T value);
    bool RemoveSetting(string key);

    bool TryGetSharedPathSetting(SlotRef slot, string key, out string path);
    bool SetSharedPathSetting(string key, string path);
    bool TryGetPathSetting(string key, out string path);
    bool SetPathSetting(string key, string path);
}
