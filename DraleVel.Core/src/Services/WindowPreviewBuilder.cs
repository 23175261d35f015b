using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Translates a window's content lines into a tile-indexed grid for
/// rendering in the game's active font, framed by the border tiles.
/// Character lookup goes through the active encoding, so patched
/// mappings preview correctly; anything without a glyph draws as the
/// blank body tile.
/// </summary>
public static class WindowPreviewBuilder
{
	/// <summary>Border frame and blank glyphs in the std table.</summary>
	public const Byte TopLeft = 0b11110111, // top-left corner
		Top = 0b11111000,                   // top edge
		TopRight = 0b11111001,              // top-right corner
		Left = 0b11111010,                  // left edge
		Right = 0b11111011,                 // right edge
		BottomLeft = 0b11111100,            // bottom-left corner
		Bottom = 0b11111101,                // bottom edge
		BottomRight = 0b11111110,           // bottom-right corner
		Body = 0b11111111;                  // body / blank

	/// <summary>Returns the grid dimensions and its row-major tile
	/// indices (border included).</summary>
	public static (Int32 Width, Int32 Height, Byte[] Tiles) Build(
		TextTables tables, IReadOnlyList<String> lines
	)
	{
		// The text sits inside the border with a one-tile blank
		// margin, so it starts at tile (2, 2) and the grid is four
		// tiles wider and taller than the text.
		var width = 0;
		foreach (var line in lines)
			width = Math.Max(width, line.Length);

		// Lines "HP" and "MAGIC" give width 5, a 9x6 grid and 54 tiles; no lines give a 4x4 frame
		// of border and margin.
		var gridWidth = width + 4;
		var gridHeight = lines.Count + 4;
		var tiles = new Byte[gridWidth * gridHeight];
		Array.Fill(tiles, WindowPreviewBuilder.Body);

		// The edge loops skip the corner cells, which are set below.
		for (var x = 1; x < gridWidth - 1; x++)
		{
			tiles[x] = WindowPreviewBuilder.Top;
			tiles[(gridHeight - 1) * gridWidth + x] = WindowPreviewBuilder.Bottom;
		}

		for (var y = 1; y < gridHeight - 1; y++)
		{
			tiles[y * gridWidth] = WindowPreviewBuilder.Left;
			tiles[y * gridWidth + gridWidth - 1] = WindowPreviewBuilder.Right;
		}

		tiles[0] = WindowPreviewBuilder.TopLeft;
		tiles[gridWidth - 1] = WindowPreviewBuilder.TopRight;
		tiles[(gridHeight - 1) * gridWidth] = WindowPreviewBuilder.BottomLeft;
		tiles[gridHeight * gridWidth - 1] = WindowPreviewBuilder.BottomRight;

		for (var row = 0; row < lines.Count; row++)
		{
			for (var column = 0; column < lines[row].Length; column++)
			{
				tiles[(row + 2) * gridWidth + column + 2] =
					WindowPreviewBuilder.Encode(tables, lines[row][column]);
			}
		}

		return (gridWidth, gridHeight, tiles);
	}

	/// <summary>The font-indexed tile for one character under the
	/// active encoding, or the body tile when the font has no glyph
	/// for it.</summary>
	public static Byte Encode(TextTables tables, Char c)
	{
		var character = c.ToString();
		// Only 0x80-0xFF is searched, capped at the table's size; the first matching index wins.
		for (var index = 0x80; index < Math.Min(0x100, tables.StdTable.Count); index++)
		{
			// Entries longer than one character never match a single char.
			if (tables.StdTable[index] == character)
				return (Byte)index;
		}

		return WindowPreviewBuilder.Body;
	}
}
