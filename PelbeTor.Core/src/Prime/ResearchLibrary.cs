using System.IO.Compression;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>One published real example shipped beside Prime: a zip archive under the Examples
/// folder, pinned by its SHA-256, with the entry that holds its readme. LocalOnly archives are
/// not redistributed and are only present where the user placed them.</summary>
public sealed record ResearchExample(string Name, string RelativeArchive, string Sha256, string ReadmeEntry, bool LocalOnly)
{
    public override string ToString() => Name + " · " + RelativeArchive + (LocalOnly ? " (local)" : "");
}

/// <summary>An example archive whose SHA-256 matched its pin.</summary>
public sealed record VerifiedResearchArchive(ResearchExample Example, string Path);

/// <summary>
/// The library of real examples: the list comes from Examples/examples.json beside the program
/// (an array of <see cref="ResearchExample"/>); without that file the library is empty. Archives are
/// read only after their SHA-256 matches the list.
/// </summary>
public static class ResearchLibrary
{
    private static readonly Lazy<ResearchExample[]> Catalogue = new(() => Load(Path.Combine(AppContext.BaseDirectory, "Examples", "examples.json")));

    public static IReadOnlyList<ResearchExample> Examples => Catalogue.Value;

    public static ResearchExample[] Load(string path)
    {
        if (!File.Exists(path)) return [];
        var examples = JsonSerializer.Deserialize<ResearchExample[]>(File.ReadAllText(path), PrimeJson.Options) ?? [];
        if (examples.Any(e => string.IsNullOrWhiteSpace(e.RelativeArchive) || Path.IsPathRooted(e.RelativeArchive) || e.RelativeArchive.Split('/', '\\').Contains("..") || e.Sha256.Length != 64))
            throw new InvalidDataException("La lista de ejemplos contiene una ruta o huella no válida: " + path);
        return examples;
    }

    /// <summary>The archive of <paramref name="example"/> under <paramref name="releaseFolder"/>,
    /// refused when it is missing or its SHA-256 differs from the pin.</summary>
    public static VerifiedResearchArchive VerifyArchive(string releaseFolder, ResearchExample example)
    {
        var path = Path.GetFullPath(Path.Combine(releaseFolder, example.RelativeArchive));
        if (!File.Exists(path)) throw new FileNotFoundException("Falta el paquete de ejemplo.", path);
        if (!string.Equals(TraceabilityService.ComputeFileSha256(path), example.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("El paquete de ejemplo no coincide con su huella publicada: " + path);
        return new VerifiedResearchArchive(example, path);
    }

    /// <summary>Names of the file entries of the archive.</summary>
    public static string[] Files(VerifiedResearchArchive archive)
    {
        using var zip = ZipFile.OpenRead(archive.Path);
        return zip.Entries.Where(e => !e.FullName.EndsWith('/')).Select(e => e.FullName).ToArray();
    }

    /// <summary>The UTF-8 text of one entry.</summary>
    public static string ReadText(VerifiedResearchArchive archive, string entry)
    {
        using var zip = ZipFile.OpenRead(archive.Path);
        var item = zip.GetEntry(entry) ?? throw new FileNotFoundException("El paquete no contiene " + entry, archive.Path);
        using var reader = new StreamReader(item.Open(), System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
