using PelbeTor.Core.Analysis;
using PelbeTor.Core.Storage;

namespace PelbeTor.Desktop.Infrastructure;

/// <summary>
/// The local probe-profile registry: one JSON document (ProbeProfileRegistryDocument) at Path,
/// by default %LOCALAPPDATA%/PelbeTor-Legacy/probe-profiles.json. Profile ids compare
/// case-insensitively; built-in profiles are never stored.
/// </summary>
public sealed class ProbeProfileStore(string? path = null)
{
    public string Path { get; } = System.IO.Path.GetFullPath(path ?? System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTor-Legacy", "probe-profiles.json"));

    /// <summary>An absent registry is empty; an unreadable one throws and is left untouched.</summary>
    public ProbeProfileRegistryDocument Load() => File.Exists(Path)
        ? JsonFileStore.Load<ProbeProfileRegistryDocument>(Path)
        : new ProbeProfileRegistryDocument();

    /// <summary>Adds the profile or replaces the stored one with the same id.</summary>
    public ProbeProfileRegistryDocument Save(ProbeProfile profile)
    {
        ProbeProfiles.Validate(profile);
        if (ProbeProfiles.IsBuiltIn(profile.Id)) throw new ArgumentException("Los perfiles incluidos no se sobrescriben; duplica el perfil con otro identificador.");
        var document = Load();
        document.Profiles.RemoveAll(p => p.Id.Equals(profile.Id, StringComparison.OrdinalIgnoreCase));
        document.Profiles.Add(profile);
        Write(document);
        return document;
    }

    public ProbeProfileRegistryDocument Delete(string id)
    {
        var document = Load();
        if (document.Profiles.RemoveAll(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) > 0) Write(document);
        return document;
    }

    /// <summary>
    /// Merges the profiles of another registry file: each is validated first, and an imported
    /// profile replaces a stored one with the same id only when its revision is higher.
    /// </summary>
    public ProbeProfileRegistryDocument Import(string path)
    {
        var imported = JsonFileStore.Load<ProbeProfileRegistryDocument>(path);
        foreach (var profile in imported.Profiles) ProbeProfiles.Validate(profile);
        var document = Load();
        foreach (var profile in imported.Profiles.Where(p => !ProbeProfiles.IsBuiltIn(p.Id)))
        {
            var existing = document.Profiles.FirstOrDefault(p => p.Id.Equals(profile.Id, StringComparison.OrdinalIgnoreCase));
            if (existing is not null && existing.Revision >= profile.Revision) continue;
            if (existing is not null) document.Profiles.Remove(existing);
            document.Profiles.Add(profile);
        }
        Write(document);
        return document;
    }

    public static void Export(string path, IEnumerable<ProbeProfile> profiles) =>
        JsonFileStore.Save(path, new ProbeProfileRegistryDocument { Profiles = profiles.ToList() });

    private void Write(ProbeProfileRegistryDocument document)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        JsonFileStore.Save(Path, document, keepBackups: 1);
    }
}
