using DraleVel.Types;
using DraleVel.Models;
using System.Text;
using System.Globalization;

namespace DraleVel.Services;

/// <summary>
/// Outcome of an in-game-text operation (StoreText / StoreBytesAt / ChangePointer / DeleteSlot).
/// A caller that owns a dialog asks the user on NeedsConfirmation; headless callers pass
/// force:true and treat Failed as an error.
/// </summary>
public readonly record struct InGameTextResult(InGameTextResultKind Kind, string? Message = null)
{
    /// <summary>
    /// Ok carries no message, so one shared instance serves every success.
    /// </summary>
    public static readonly InGameTextResult Success = new(InGameTextResultKind.Ok);
    public static InGameTextResult Fail(string message) => new(InGameTextResultKind.Failed, message);
    public static InGameTextResult Confirm(string message) => new(InGameTextResultKind.NeedsConfirmation, message);
}

/// <summary>
/// Graphics-free core of the in-game-text editor. Walks a context's text block (resolving the 16-bit
/// pointer table when present) and performs the read / convert / store / delete / pointer operations.
/// The operations take a byte[] ROM, the context and the loaded TextTables and return plain values,
/// so they run headlessly; dialogs, file saving and edit flags stay with the caller.
/// </summary>
public static class InGameTextEngine
{
    /// <summary>Resolve the offset of text entry <paramref name="index"/> via the 16-bit pointer table.</summary>
    public static int ReadPointerOffset(byte[] rom, int ptrTableBase, int ptrAdd, int index)
        => RomBinary.GetLittleEndianWord(rom, ptrTableBase + (index << 1)) + ptrAdd;

    /// <summary>
    /// Offset of text entry <paramref name="index"/>. Contexts with no pointer table are a single
    /// blob, so the only entry is the context's start offset.
    /// </summary>
    public static int ResolveOffset(byte[] rom, InGameTextContextDefinition ctx, int index)
        => ctx.HasPointerTable ? ReadPointerOffset(rom, ctx.PtrOffset, ctx.PtrAdd, index) : ctx.TextStart;

    /// <summary>
    /// Raw text at <paramref name="offset"/> with NO newline expansion (so it can be rewritten and
    /// <see cref="ConvertToBytes"/>-ed back losslessly), decoded through the active character table;
    /// an entry byte with no table entry renders as its hex escape.
    /// </summary>
    public static string ReadRawText(byte[] rom, int offset, TextTables textTables, bool viewDte)
    {
        // The table is indexed by byte value. The NUL ends the text and is not emitted. At most
        // 4001 bytes are read.
        var table = viewDte ? textTables.DteTable : textTables.StdTable;
        var sb = new StringBuilder();
        var i = 0;
        do
        {
            var b = rom[offset + i];
            if (b == 0) break;
            var entry = table[b];
            // The two-digit uppercase {XX} form is what ConvertToBytes parses back into the same
            // byte.
            sb.Append(string.IsNullOrEmpty(entry) ? $"{{{b:X2}}}" : entry);
            i++;
        }
        while (i <= 4000); // safety bound
        return sb.ToString();
    }

    /// <summary>Expand the DB's escape sequences to the in-editor form (<c>\n</c> -> line break, <c>\2</c> -> blank line).</summary>
    public static string ExpandNewlines(string raw) => raw.Replace("\\n", "\r\n").Replace("\\2", "\r\n\r\n");

    /// <summary>
    /// CRLF becomes LF first, then paired LFs become \2 before single ones. In the other order
    /// every blank line would become two \n. Example: "a\r\n\r\nb" becomes "a\2b".
    /// </summary>
    private static string CollapseNewlines(string text) => text.Replace("\r\n", "\n").Replace("\n\n", "\\2").Replace("\n", "\\n");

    /// <summary>
    /// Convert editor text to FF1 text bytes (NUL terminator included), using the Std or DTE table.
    /// <c>{XX}</c> escapes become the raw byte; characters with no table entry encode nothing.
    /// </summary>
    public static byte[] ConvertToBytes(string text, TextTables textTables, bool viewDte)
    {
        var bytes = ConvertToBytesNoTerminator(text, textTables, viewDte);
        var result = new byte[bytes.Count + 1];
        bytes.CopyTo(result);
        result[^1] = 0;
        return result;
    }

    /// <summary>Same conversion as <see cref="ConvertToBytes"/> WITHOUT the terminating NUL.</summary>
    public static List<byte> ConvertToBytesNoTerminator(string text, TextTables textTables, bool viewDte)
    {
        // The collapsed \n and \2 are two characters each, so they encode through the pair lookup
        // below like any two-character entry.
        text = CollapseNewlines(text);

        var table = viewDte ? textTables.DteTable : textTables.StdTable;
        var bytes = new List<byte>();
        var i = 0;
        while (i < text.Length)
        {
            // "{1F}" adds byte 0x1F. Content that is not a hex byte, such as "{zz}" or "{1FF}", is
            // dropped along with its braces. An unclosed brace swallows the rest of the text.
            if (text[i] == '{')
            {
                var close = text.IndexOf('}', i);
                var end = close == -1 ? text.Length : close;
                if (byte.TryParse(text[(i + 1)..end], NumberStyles.HexNumber, null, out var escaped))
                    bytes.Add(escaped);
                i = close == -1 ? text.Length : close + 1;
                continue;
            }

            // Lookup is greedy: a two-character entry wins over two singles. IndexOf returns the
            // first match, so duplicated entries encode to the lowest byte.
            if (i + 1 < text.Length)
            {
                var pair = text.Substring(i, 2);
                var pairIndex = table.IndexOf(pair);
                if (pairIndex != -1)
                {
                    bytes.Add((byte)pairIndex);
                    i += 2;
                    continue;
                }
            }

            // A character with no single entry is skipped and encodes nothing.
            var single = text.Substring(i, 1);
            var singleIndex = table.IndexOf(single);
            if (singleIndex != -1)
                bytes.Add((byte)singleIndex);
            i++;
        }
        return bytes;
    }

    /// <summary>Free space (bytes) before the next pointer-target / end-of-block / text-end marker.</summary>
    public static int FindKab(byte[] rom, InGameTextContextDefinition ctx)
    {
        // With a pointer table, the highest target inside the block marks the last stored entry.
        // Everything after its NUL up to TextEnd is free. Example: TextEnd 0x1000 and that NUL at
        // 0xFF0 give 15 bytes.
        int cursor;
        if (!ctx.HasPointerTable)
        {
            cursor = ctx.TextStart;
            while (cursor < ctx.TextEnd && rom[cursor] != 0) cursor++;
        }
        else
        {
            var start = ctx.TextStart;
            var entries = ctx.PtrTableStart + (ctx.PtrTableCount << 1);
            for (var offset = ctx.PtrTableStart; offset < entries; offset += 2)
            {
                var pointer = RomBinary.GetLittleEndianWord(rom, offset) + ctx.PtrAdd;
                // Targets at or beyond TextEnd, or not above the current start, are ignored. With
                // no such targets the scan starts at TextStart.
                if (pointer < ctx.TextEnd && pointer > start) start = pointer;
            }
            cursor = start;
            while (rom[cursor] != 0) cursor++;
        }
        return ctx.TextEnd - cursor - 1;
    }

    /// <summary>
    /// Write an entry's DISPLAY text (escapes/blank-lines expanded) at its slot, growing/shrinking
    /// the block (and shifting later entries + repairing the pointer table) as needed. Returns
    /// <see cref="InGameTextResultKind.NeedsConfirmation"/> when a resize falls outside the standard
    /// text block (the caller shows the overwrite warning), <see cref="InGameTextResultKind.Failed"/>
    /// when there is no room. <paramref name="force"/> bypasses the out-of-block confirmation.
    /// </summary>
    public static InGameTextResult StoreText(byte[] rom, InGameTextContextDefinition ctx, int index, string displayText, TextTables textTables, bool viewDte, bool force = false)
    {
        var offset = ResolveOffset(rom, ctx, index);
        var end = offset;
        while (rom[end] != 0) end++;
        // The count includes the NUL, matching ConvertToBytes, which appends one.
        var oldLength = end - offset + 1;
        return StoreBytesAt(rom, ctx, offset, oldLength, ConvertToBytes(displayText, textTables, viewDte), force);
    }

    /// <summary>
    /// Write <paramref name="newBytes"/> (which already include the terminating NUL) over
    /// <paramref name="oldLength"/> existing bytes at <paramref name="offset"/>, growing/shrinking
    /// the block and repairing the pointer table as needed.
    /// </summary>
    public static InGameTextResult StoreBytesAt(byte[] rom, InGameTextContextDefinition ctx, int offset, int oldLength, byte[] newBytes, bool force = false)
    {
        // A positive change grows the entry. Outside the block, shrinking needs no confirmation
        // because it writes fewer bytes than it replaces.
        int newLength = newBytes.Length, change = newLength - oldLength;
        bool inTextBlock = offset >= ctx.TextStart && offset < ctx.TextEnd;

        if (inTextBlock)
        {
            var freeSpace = FindKab(rom, ctx);
            if (freeSpace - change < 0)
                return InGameTextResult.Fail($"Not enough free space in ROM ({freeSpace} byte(s) free, {change} needed).");
        }
        else if (change > 0 && !force)
        {
            return InGameTextResult.Confirm("This text is outside of the standard text block.\nIncreasing its size may write over other information.\nAre you sure you want to continue?");
        }

        // Without a pointer table the entry is the whole blob, so growth simply writes into the
        // free bytes after it.
        if (inTextBlock && ctx.HasPointerTable && change != 0)
        {
            if (change > 0)
            {
                // The copy runs backwards so each byte is read before it is overwritten. Bytes
                // pushed past TextEnd are lost; the free-space check keeps them within the unused
                // tail.
                for (var bdx = ctx.TextEnd - 1; bdx > offset; bdx--)
                    rom[bdx] = rom[bdx - change];
            }
            else
            {
                // Shrinking copies forward and zero-fills the vacated tail.
                for (var bdx = offset; bdx < ctx.TextEnd; bdx++)
                    rom[bdx] = bdx - change < ctx.TextEnd ? rom[bdx - change] : (byte)0;
            }

            var ptrCount = ctx.PtrTableStart + (ctx.PtrTableCount << 1);
            for (var ptr = ctx.PtrTableStart; ptr < ptrCount; ptr += 2)
            {
                var target = RomBinary.GetLittleEndianWord(rom, ptr) + ctx.PtrAdd;
                // Only targets strictly after offset move, so this entry's own pointer stays put.
                // Example: change +3 moves 0x8123 to 0x8126.
                if (target < ctx.TextEnd && target > offset)
                    RomBinary.SetLittleEndianWord(rom, ptr, target + change - ctx.PtrAdd);
            }
        }

        // The new bytes are copied last so the shift above cannot move them.
        Array.Copy(newBytes, 0, rom, offset, newLength);
        return InGameTextResult.Success;
    }

    /// <summary>
    /// Edit one slot's low pointer word (pointer = word + PtrAdd), validated against the 64 KiB
    /// bank window. <see cref="InGameTextResultKind.Ok"/> on success; <see cref="InGameTextResultKind.Failed"/>
    /// (Message = the warning to show) when out of range / no pointer table.
    /// </summary>
    public static InGameTextResult ChangePointer(byte[] rom, InGameTextContextDefinition ctx, int index, int newOffset)
    {
        if (!ctx.HasPointerTable)
            return InGameTextResult.Fail("This context has no pointer table.");
        // The stored word is 16 bits, so valid offsets run from PtrAdd to PtrAdd + 0xFFFF.
        // Example: PtrAdd 0x10000 allows 0x10000-0x1FFFF.
        if (newOffset < ctx.PtrAdd || newOffset > ctx.PtrAdd + 0xFFFF)
            return InGameTextResult.Fail($"Pointer is out of range.\nMust be between {ctx.PtrAdd:X} - {ctx.PtrAdd + 0xFFFF:X}.");

        var pointerTableBase = ctx.PtrOffset + (index << 1);
        RomBinary.SetLittleEndianWord(rom, pointerTableBase, newOffset - ctx.PtrAdd);
        return InGameTextResult.Success;
    }

    /// <summary>
    /// Delete one slot's block (erase its text, repoint every later slot to the shifted spot, shrink
    /// the block). <see cref="InGameTextResultKind.Ok"/> on success; <see cref="InGameTextResultKind.Failed"/>
    /// (Message, with a caller-side <c>Warning</c> title) when the slot is outside the standard block
    /// or is the last slot in it.
    /// </summary>
    public static InGameTextResult DeleteSlot(byte[] rom, InGameTextContextDefinition ctx, int index)
    {
        if (!ctx.HasPointerTable)
            return InGameTextResult.Fail("This context has no pointer table.");

        var deleteFrom = ResolveOffset(rom, ctx, index);

        // Inside the standard text block?
        if (deleteFrom < ctx.TextStart || deleteFrom > ctx.TextEnd)
            return InGameTextResult.Fail("The slot is not in the standard text boundaries.\nCannot remove slot.");

        // As in FindKab, the highest target inside the block is the last stored entry, and
        // deleting it is refused.
        var startOfTextBlock = ctx.TextStart;
        var count = ctx.PtrTableStart + (ctx.PtrTableCount << 1);
        for (var dofs = ctx.PtrTableStart; dofs < count; dofs += 2)
        {
            var dofs2 = RomBinary.GetLittleEndianWord(rom, dofs) + ctx.PtrAdd;
            if (dofs2 > startOfTextBlock && dofs2 < ctx.TextEnd)
                startOfTextBlock = dofs2;
        }
        // Last slot?
        if (startOfTextBlock == deleteFrom)
            return InGameTextResult.Fail("This is the last slot.\nCannot delete the last slot.");

        var oldLength = 0;
        while (rom[deleteFrom + oldLength] != 0) oldLength++;
        // Counts the terminator, so the whole entry including its NUL is removed.
        oldLength++;

        // Later pointers move back by the deleted length; with 6 bytes removed, 0x8140 becomes
        // 0x813A. The deleted slot's own pointer is unchanged, so it now resolves to the text that
        // followed.
        for (var dpt = ctx.PtrTableStart; dpt < count; dpt += 2)
        {
            var dpt2 = RomBinary.GetLittleEndianWord(rom, dpt) + ctx.PtrAdd;
            if (dpt2 > deleteFrom && dpt2 < ctx.TextEnd)
            {
                dpt2 -= oldLength;
                dpt2 -= ctx.PtrAdd;
                RomBinary.SetLittleEndianWord(rom, dpt, dpt2);
            }
        }

        // Shift the text up by the same amount so the pointers still resolve.
        for (var idx = deleteFrom; idx < ctx.TextEnd; idx++)
            rom[idx] = idx + oldLength < ctx.TextEnd ? rom[idx + oldLength] : (byte)0;
        return InGameTextResult.Success;
    }
}
