using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System;
using DraleVel.Services;

namespace DraleVel.ViewModels;

/// <summary>
/// The import/export half of the Raw Graphics editor. Anything that replaces the
/// tiles or palettes wholesale goes through here.
/// <param name="export">Copies one graphic's raw ROM bytes.</param>
/// <param name="analyze">
/// Decodes a file against one graphic. Says why a file won't import, or - when it
/// will - hands back the apply as a closure that already carries the decoded bytes,
/// so the image is decoded exactly once whoever's asking.
/// </param>
/// </summary>
public sealed class RawGraphicTransfer(
    Func<string> suggestedName,
    IReadOnlyList<RawGraphicKind> kinds,
    Func<RawGraphicKind, byte[]> export,
    Func<RawGraphicKind, byte[], RawImportResult> analyze)
{
    /// <summary>The kinds the Export/Import menus offer - already the ones this page edits.</summary>
    public IReadOnlyList<RawGraphicKind> Kinds { get; } = kinds;

    /// <summary>A filename that tells you what a set of exported files belongs to.</summary>
    public string SuggestedName => suggestedName();

    public byte[] Export(RawGraphicKind kind)
    { return export(kind); }

    /// <summary>What importing this file would do, without doing it.</summary>
    public RawImportResult Analyze(RawGraphicKind kind, byte[] file)
    { return analyze(kind, file); }

    /// <summary>Makes a result's changes real. A no-op for anything that wouldn't apply.</summary>
    public void Apply(RawImportResult result)
    {
        // A failed result is never applied, even if it carries an ApplyChanges.
        if (result.Error == null) result.ApplyChanges?.Invoke();
    }

    /// <summary>
    /// CHR analysis is shared by the editor page and the map-sprite dialog, so the
    /// decisions the user confirms are identical in both.
    /// </summary>
    public static RawImportResult AnalyzeChr(
        byte[] file, byte[] current,
        string displayName, Action<byte[]> apply,
        // Bytes the file and the displayed graphic disagree about that this set isn't
        // answerable for. The title screen's GFX 00/09 logo rows live in the same pool
        // as the map sprites and would otherwise be silently overwritten on import.
        byte[]? lockedTiles = null, string lockedNoun = "", string lockedHint = "")
    {
        // An empty file would pass the modulo test, so it is rejected by name. Each CHR tile is 16
        // bytes in the file.
        if (file.Length == 0 || file.Length % 16 != 0)
            return RawImportResult.Failed(
                "That isn't a CHR file - its size isn't a whole number of 16-byte tiles.");

        // The displayed graphic holds 64 bytes per tile against the file's 16. For example, a
        // 4096-byte current is 64 tiles, so the file needs at least 1024 bytes.
        int count = current.Length / 64;
        int fileTiles = file.Length / 16;
        // A file longer than the set is accepted and reported below. A shorter one is refused
        // outright.
        if (fileTiles < count)
            return RawImportResult.Failed(
                $"The file holds {Plural(fileTiles, "tile")}; {displayName} has {count}.");

        var bitmap = RawGraphicFile.DecodeChr(file, count);
        lockedTiles ??= [];
        // Only tiles with a present counterpart in the file can be compared.
        int lockedCount = Math.Min(fileTiles - count, lockedTiles.Length / 64);
        var fileLocked = RawGraphicFile.DecodeChr(file[(count * 16)..], lockedCount);
        int lockedMismatch = Enumerable.Range(0, lockedCount).Count(t =>
            !fileLocked.AsSpan(t * 64, 64).SequenceEqual(lockedTiles.AsSpan(t * 64, 64)));
        // File tiles accounted for: the set plus the locked tiles compared. Anything past this is
        // reported as unused.
        int lost = count + lockedCount;

        var problems = new List<string>();
        if (lockedMismatch > 0)
            problems.Add($"{Plural(lockedMismatch, lockedNoun)} {Differ(lockedMismatch)} from the file " +
                         $"and will be left as they are - {lockedHint}.");
        if (fileTiles > lost)
            problems.Add($"The file holds {fileTiles} tiles; only the first {lost} are used.");

        // Only the set's own tiles are compared, because locked tiles are never written. A file
        // that differs only in locked rows is therefore no change.
        if (bitmap.AsSpan().SequenceEqual(current))
            return RawImportResult.NoChange(lockedMismatch > 0
                ? $"Only {lockedNoun}s differ from the file - nothing changed."
                : $"The file matches the current tiles - nothing changed.");

        return new RawImportResult
        {
            Problems = problems,
            ApplyChanges = () => { apply(bitmap); }
        };
    }

    /// <summary>1 tile, 2 tiles - not "1 tiles", ever.</summary>
    internal static string Plural(int count, string noun)
        => count == 1 ? "1 " + noun : $"{count} {noun}s";

    internal static string Differ(int count) => count == 1 ? "differs" : "differ";

    public static readonly IReadOnlyList<RawGraphicKind> AllKinds =
    [RawGraphicKind.Chr, RawGraphicKind.Palette, RawGraphicKind.Nametable];

    public static readonly IReadOnlyList<RawGraphicKind> TilesAndPalettes =
    [RawGraphicKind.Chr, RawGraphicKind.Palette];

    public static readonly IReadOnlyList<RawGraphicKind> TilesOnly = [RawGraphicKind.Chr];

    /// <summary>
    /// Every kind other than Chr and Palette falls through to the nametable extension.
    /// </summary>
    public static string Extension(RawGraphicKind kind) => kind switch
    {
        RawGraphicKind.Chr => "chr",
        RawGraphicKind.Palette => "pal",
        _ => "nam",
    };

    public static string Noun(RawGraphicKind kind) => kind switch
    {
        RawGraphicKind.Chr => "Tiles",
        RawGraphicKind.Palette => "Palettes",
        _ => "Nametable",
    };
}
