/*
 * Describes one editable graphic region: where its tile data starts, how many tiles it has, how
 * they are laid out and which save targets it writes. ChrRuns splits the tile total across a
 * primary offset and extra runs, and SaveTargets gathers targets from tiles, palettes and screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraleVel.Models;

public sealed record GraphicRegion
{
    public required string Key { get; init; }
    public required string DisplayName { get; init; }
    public required string Description { get; init; }
    public required string ChrOffsetName { get; init; }
    public int ChrTileOffset { get; init; }
    public required int TileCount { get; init; }
    public IReadOnlyList<GraphicChrRun> MoreChr { get; init; } = Array.Empty<GraphicChrRun>();

    public IEnumerable<GraphicChrRun> ChrRuns
    {
        get
        {
            // The primary run gets whatever part of TileCount the extra runs leave: with TileCount
            // 40 and MoreChr runs of 10 and 6, it yields 24 tiles, then the two extra runs in
            // order.
            yield return new GraphicChrRun(
                ChrOffsetName,
                TileCount - MoreChr.Sum(r => r.TileCount)) { TileOffset = ChrTileOffset };
            foreach (var run in MoreChr)
            {
                yield return run;
            }
        }
    }

    public int? SharedHighPlaneTiles { get; init; }
    /// <summary>
    /// A tile takes 8 bytes when SharedHighPlaneTiles is set, else 16.
    /// </summary>
    public int ChrBytesPerTile => SharedHighPlaneTiles.HasValue ? 8 : 16;
    public int SheetColumns { get; init; } = 16;
    public int FirstTileIndex { get; init; }
    public bool TilesAreTextBytes { get; init; }
    public required IReadOnlyList<string> ChrSaveTargets { get; init; }
    public required IReadOnlyList<GraphicPaletteVariant> PaletteVariants { get; init; }
    public IReadOnlyList<string> WindowPreviewLines { get; init; } = Array.Empty<string>();
    public IReadOnlyList<GraphicFrame> Frames { get; init; } = Array.Empty<GraphicFrame>();
    public int? FrameColumns { get; init; }
    public string? ExportName { get; init; }
    public GraphicScreen? Screen { get; init; }

    /// <summary>
    /// Palette entries without a save target are skipped, and Distinct drops a target named more
    /// than once.
    /// </summary>
    public IEnumerable<string> SaveTargets =>
        ChrSaveTargets
            .Concat(
                PaletteVariants.SelectMany(v => v.Entries)
                    .Select(e => e.SaveTarget)
                    .OfType<string>())
            .Concat(Screen?.SaveTargets ?? Array.Empty<string>())
            .Distinct();
}
