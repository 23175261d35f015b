/*
 * Reads a fixed-layout binary file into a DatFileData. It skips a leading block, then reads
 * fifteen label tables in a fixed order, a tint variant byte, a 9-row by 128-byte tint grid and a
 * 19-row by 9-byte tool grid. Every read advances one shared BinaryReader, so the order of calls
 * defines the layout, and resizing or reordering any table shifts every later field.
 */
using System.Text;
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class DatFileImporter
{
    /// Layout: a 1,004-byte descriptor block, a 12-byte header, fixed-count labels
    /// (size+1 bytes each, trailing NUL), the tint variant byte, the tint tile rows,
    /// then the smart-tool table.
    public static DatFileData Import(string path)
    {
        using FileStream stream = File.OpenRead(path);
        using BinaryReader reader = new(stream, LabelEncoding);

        // Nothing in these 1,016 bytes is read; the stream starts at 0 after opening, so labels
        // begin at offset 1016.
        reader.BaseStream.Seek(1004, SeekOrigin.Current);
        reader.BaseStream.Seek(12, SeekOrigin.Current);

        Labels labels = new();
        // Each table takes count*(labelSize+1) bytes; the dialogue table is 256*31 = 7,936 bytes.
        labels.DialogueText.AddRange(ReadLabels(reader, 256, 30));
        labels.WepMag.AddRange(ReadLabels(reader, 28, 20));
        labels.AI.AddRange(ReadLabels(reader, 44, 20));
        labels.Shop.AddRange(ReadLabels(reader, 70, 30));
        labels.Battle.AddRange(ReadLabels(reader, 128, 30));
        labels.BattlePatternTable.AddRange(ReadLabels(reader, 16, 40));
        labels.Backdrop.AddRange(ReadLabels(reader, 16, 10));
        labels.ONTeleport.AddRange(ReadLabels(reader, 32, 30));
        labels.NNTeleport.AddRange(ReadLabels(reader, 64, 30));
        labels.NOTeleport.AddRange(ReadLabels(reader, 16, 30));
        labels.TreasureChest.AddRange(ReadLabels(reader, 256, 20));
        labels.Map.AddRange(ReadLabels(reader, 61, 20));
        labels.Tileset.AddRange(ReadLabels(reader, 8, 10));
        labels.Sprite.AddRange(ReadLabels(reader, 208, 25));
        labels.SpriteGraphic.AddRange(ReadLabels(reader, 30, 10));

        // The fifteen tables total 32,373 bytes, so this byte sits at offset 33,389.
        byte tintVariant = reader.ReadByte();
        // This grid is 9 rows of 128 bytes, which is 1,152 bytes.
        List<List<byte>> tintTiles = ReadByteGrid(reader, 9, 128);

        List<List<byte>> smartTools = ReadSmartTools(reader);

        return new DatFileData
        {
            Labels = labels,
            TintVariant = tintVariant,
            TintTiles = tintTiles,
            SmartTools = smartTools,
        };
    }

    /// 19 rows of 9 bytes.
    private static List<List<byte>> ReadSmartTools(BinaryReader reader)
        => ReadByteGrid(reader, 19, 9);

    private static List<List<byte>> ReadByteGrid(BinaryReader reader, int rows, int columns)
    {
        List<List<byte>> grid = new(rows);
        for (int i = 0; i < rows; i++)
            grid.Add(reader.ReadBytes(columns).ToList());
        return grid;
    }

    private static List<string> ReadLabels(BinaryReader reader, int count, int labelSize)
    {
        int recordSize = labelSize + 1; // every record is labelSize chars plus a trailing NUL
        List<string> labels = new(count);

        for (int i = 0; i < count; i++)
        {
            byte[] raw = reader.ReadBytes(recordSize);
            // Text stops at the first NUL. A record with no NUL keeps every byte, and since
            // Latin-1 maps each byte to one character, a 20-character label then reads as 21
            // characters.
            int nul = Array.IndexOf<byte>(raw, 0);
            int length = nul >= 0 ? nul : raw.Length;
            labels.Add(LabelEncoding.GetString(raw, 0, length));
        }

        return labels;
    }

    /// Labels are stored as Latin-1.
    private static readonly Encoding LabelEncoding = Encoding.Latin1;
}
