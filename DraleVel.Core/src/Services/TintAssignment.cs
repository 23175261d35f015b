using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Edit helpers for the tilesets screen: assigning a tint (and the
/// tileset's tint variant) to one metatile.
/// </summary>
public static class TintAssignment
{
	/// <summary>
	/// Apply indexes without checks, so this guard must pass first.
	/// </summary>
	public static Boolean CanEdit(ProjectData data, Int32 row, Int32 tileId)
	{
		return row >= 0 && row < data.TintTiles.Count
			&& tileId >= 0 && tileId < data.TintTiles[row].Count;
	}

	public static void Apply(
		ProjectData data, Int32 row, Int32 tileId, Byte tint, Byte tintVariant
	)
	{
		data.TintTiles[row][tileId] = tint;

		// The per-tileset variant list may be shorter than the tileset
		// list; pad it with the global variant first.
		while (data.TilesetTintVariants.Count <= row)
			data.TilesetTintVariants.Add(data.TintVariant);
		// The padding keeps each variant at its tileset's row index.
		data.TilesetTintVariants[row] = tintVariant;
	}
}
