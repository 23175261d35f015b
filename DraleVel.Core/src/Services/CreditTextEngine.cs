using System.Text;
using DraleVel.Models;

namespace DraleVel.Services;

/// <summary>
/// The in-game credits text. A credits page is a stream of records:
///
///   [PPU address lo] [PPU address hi] [tile indices ... terminator]
///
/// A terminator of 01 means another record follows; 00 ends the whole stream.
/// This type reads and rewrites exactly that region.
/// </summary>
public static class CreditTextEngine
{
    /// Name-table base PPU address and the table's size in tiles.
    public const int NameTableBase = 8192;
    public const int NameTableWidth = 32;
    public const int NameTableHeight = 30;

    /// Number of bytes summed by ComputeNasirCrc.
    private const int NasirCrcByteCount = 38;

    /// Credits font tile index → display text: uppercase letters at $20, digits at $80,
    /// lowercase a-y at $A4. $FF is a padding space; $C2 is a hyphen.
    private static readonly string[] CharTable = BuildCharTable();

    private static string[] BuildCharTable()
    {
        string[] table = new string[256];
        // Entries left null, such as 'z' or any tile not set here, read back as {XX} placeholders.
        for (int i = 0; i < 26; i++)
            table[0x20 + i] = ((char)('A' + i)).ToString();
        table[0xFF] = " ";
        table[0xC2] = "-";
        for (int i = 0; i < 10; i++)
            table[0x80 + i] = ((char)('0' + i)).ToString();
        for (int i = 0; i < 25; i++)
            table[0xA4 + i] = ((char)('a' + i)).ToString();
        return table;
    }

    /// One name-table write: its PPU address and the text drawn there.
    public readonly record struct CreditRun(int PpuAddress, string Text);

    /// Splits a name-table write address into column/row, clamped to the 32x30 table.
    public static (int X, int Y) SplitPpuAddress(int ppuAddress)
    {
        // Offsets outside the table clamp to its first or last cell. Example: 8192+69 gives X=5,
        // Y=2.
        int clamped = Math.Clamp(ppuAddress - NameTableBase, 0, NameTableWidth * NameTableHeight - 1);
        return (clamped % NameTableWidth, clamped / NameTableWidth);
    }

    /// <summary>
    /// Inverse of SplitPpuAddress. Clamping x and y keeps the result inside the name table, e.g.
    /// (5,2) gives 8261.
    /// </summary>
    public static int CombinePpuAddress(int x, int y)
        => NameTableBase + Math.Clamp(y, 0, NameTableHeight - 1) * NameTableWidth + Math.Clamp(x, 0, NameTableWidth - 1);

    /// Offset of a credits page's first record, read from the context's pointer table.
    public static int PageOffset(byte[] rom, InGameTextContextDefinition ctx, int pageIndex)
        => InGameTextEngine.ReadPointerOffset(rom, ctx.PtrOffset, ctx.PtrAdd, pageIndex);

    /// Decodes a credits page into its PPU-address/text runs, up to the record whose
    /// terminator ends the stream. Unknown tiles come back as {XX} placeholders.
    public static IReadOnlyList<CreditRun> ReadPage(byte[] rom, InGameTextContextDefinition ctx, int pageIndex)
    {
        int offset = PageOffset(rom, ctx, pageIndex);
        List<CreditRun> result = [];
        byte terminator;
        do
        {
            // Address is stored low byte first, the order WritePage writes it in.
            int ppuAddress = RomBinary.GetLittleEndianWord(rom, offset);
            offset += 2;
            StringBuilder sb = new();
            // Bytes 0 and 1 are terminators, so only bytes above 1 are read as tiles.
            while (rom[offset] > 1)
            {
                string tile = CharTable[rom[offset]];
                // A tile with no table entry becomes its hex value in braces, e.g. byte 0x5A reads
                // as "{5A}".
                sb.Append(string.IsNullOrEmpty(tile) ? $"{{{rom[offset]:X2}}}" : tile);
                offset++;
            }

            terminator = rom[offset];
            offset++;
            result.Add(new CreditRun(ppuAddress, sb.ToString()));
        }
        while (terminator != 0);

        return result;
    }

    /// Encodes run text to tile indices; {XX} places a raw byte, unknown characters
    /// are dropped. Matches ReadPage's `{XX}` placeholder handling.
    private static List<byte> EncodeText(string text)
    {
        List<byte> data = new();
        int cursor = 0;
        while (cursor < text.Length)
        {
            if (text[cursor] == '{')
            {
                // An unclosed brace consumes the rest of the text. Empty or non-byte hex such as
                // "{}" or "{123}" adds nothing.
                int close = text.IndexOf('}', cursor);
                int end = close == -1 ? text.Length : close;
                string hex = text[(cursor + 1)..end];
                if (hex.Length > 0 && byte.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out byte raw))
                    data.Add(raw);
                cursor = close == -1 ? text.Length : close + 1;
            }
            else
            {
                string ch = text[cursor].ToString();
                // Each display string appears once in CharTable, so the first match is the only
                // match.
                int index = Array.IndexOf(CharTable, ch);
                if (index != -1)
                    data.Add((byte)index);
                cursor++;
            }
        }

        return data;
    }

    /// Writes runs back over the page's whole record stream, each record ended by 01
    /// and the last one by 00.
    public static InGameTextResult WritePage(byte[] rom, InGameTextContextDefinition ctx,
        int pageIndex, IReadOnlyList<CreditRun> runs, bool force = false)
    {
        int offset = PageOffset(rom, ctx, pageIndex);

        // Find the end of the page's existing record stream to get its original length.
        int bodyEnd = offset;
        byte terminator;
        do
        {
            bodyEnd += 2;
            while (rom[bodyEnd] > 1)
                bodyEnd++;
            terminator = rom[bodyEnd];
            bodyEnd++;
        }
        while (terminator != 0);
        int originalLength = bodyEnd - offset;

        List<byte> data = [];
        for (int i = 0; i < runs.Count; i++)
        {
            CreditRun run = runs[i];
            data.Add((byte)(run.PpuAddress & 0xFF));
            data.Add((byte)(run.PpuAddress >> 8));
            data.AddRange(EncodeText(run.Text));
            // Only the last run gets 00; every earlier run gets 01 so the reader continues.
            data.Add(i == runs.Count - 1 ? (byte)0 : (byte)1);
        }

        return InGameTextEngine.StoreBytesAt(
            rom,
            ctx,
            offset,
            originalLength,
            [.. data],
            force);
    }

    /// Byte sum of NasirCrcByteCount bytes from sumStart, folded until it fits
    /// back into one byte.
    public static byte ComputeNasirCrc(byte[] rom, int sumStart)
    {
        int sum = 0;
        for (int i = 0; i < NasirCrcByteCount; i++)
            sum += rom[sumStart + i];
        // A single fold can still exceed 0xFF, hence the loop. The largest sum, 38*255 = 0x25DA,
        // folds to 0xDA+0x25 = 0xFF. A sum of 0x1FF folds to 0x100, then to 0x01.
        while (sum > 0xFF)
            sum = (sum & 0xFF) + (sum >> 8);
        return (byte)sum;
    }
}
