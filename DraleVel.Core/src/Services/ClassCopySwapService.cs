using System;
using System.Linq;

using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// The byte-level copies behind the class editor's copy and swap actions: stats,
/// level-up bits, graphics, palettes, equipment and magic permissions, and names.
/// Names go through the in-game text engine, so a failed name write is rolled back.
/// </summary>
public static class ClassCopySwapService
{
    #region Stat Data

    /// <summary>
    /// Classes per permission word. Each item has one little-endian word, with class 0
    /// in bit 11 down to class 11 in bit 0.
    /// </summary>
    public const int PermissionBitCount = 12;

    /// <summary>
    /// Bytes of magic permission data per class.
    /// </summary>
    public const int MagicPermissionBytesPerClass = 8;

    /// <summary>
    /// First of a class record's trailing bytes (byte 11 on) that are not part of the
    /// modeled stats. Copy/swap moves them too, so the whole record travels together.
    /// </summary>
    private const int FirstUnusedRecordByte = 11;

    /// <summary>
    /// Works byte by byte, so a count of zero or less does nothing and equal offsets leave the ROM
    /// unchanged. With swap, the source range ends up holding the destination's old bytes.
    /// </summary>
    public static void CopySwapBytes(byte[] rom, bool swap, int srcOffset, int dstOffset, int count)
    {
        for (var i = 0; i < count; i++)
        {
            var srcByte = srcOffset + i;
            var dstByte = dstOffset + i;
            // The destination byte is read before it is overwritten, because the swap needs its
            // old value.
            var first = rom[dstByte];
            rom[dstByte] = rom[srcByte];
            if (swap) rom[srcByte] = first;
        }
    }

    /// <summary>
    /// Copies (or swaps) one class's starting stats, its hit-percent and magic-defense
    /// increases, and the record's trailing bytes into the destination class.
    /// </summary>
    public static void CopySwapStartupData(byte[] rom, ProjectData data, ClassRecord src, ClassRecord dst, bool swap)
    {
        // Only the model changes here. These fields reach the ROM when ClassRomWriter writes the
        // records. ClassId is not copied, so each slot keeps its own id byte.
        CopySwap(src, dst, swap,
            static r => r.StartingHp, static (r, v) => r.StartingHp = v);
        CopySwap(src, dst, swap,
            static r => r.Str, static (r, v) => r.Str = v);
        CopySwap(src, dst, swap,
            static r => r.Agi, static (r, v) => r.Agi = v);
        CopySwap(src, dst, swap,
            static r => r.Int, static (r, v) => r.Int = v);
        CopySwap(src, dst, swap,
            static r => r.Vit, static (r, v) => r.Vit = v);
        CopySwap(src, dst, swap,
            static r => r.Luck, static (r, v) => r.Luck = v);
        CopySwap(src, dst, swap,
            static r => r.Damage, static (r, v) => r.Damage = v);
        CopySwap(src, dst, swap,
            static r => r.Hit, static (r, v) => r.Hit = v);
        CopySwap(src, dst, swap,
            static r => r.Evade, static (r, v) => r.Evade = v);
        CopySwap(src, dst, swap,
            static r => r.MagDef, static (r, v) => r.MagDef = v);
        CopySwap(src, dst, swap,
            static r => r.HitPctUp, static (r, v) => r.HitPctUp = v);
        CopySwap(src, dst, swap,
            static r => r.MagDefUp, static (r, v) => r.MagDefUp = v);

        // The trailing bytes have no model fields, so they are moved in the ROM directly. With
        // 16-byte records, for example, bytes 11 to 15 of each record move.
        var recordOffset = data.RomValues.GetOffset("ClassOffset");
        var recordBytes = data.RomValues.GetCount("ClassBytes");
        // Records of 11 bytes or fewer have no trailing bytes to move.
        if (recordBytes > FirstUnusedRecordByte)
        {
            CopySwapBytes(rom, swap,
                recordOffset + src.ClassIndex * recordBytes + FirstUnusedRecordByte,
                recordOffset + dst.ClassIndex * recordBytes + FirstUnusedRecordByte,
                recordBytes - FirstUnusedRecordByte);
        }
    }

    private static void CopySwap(ClassRecord src, ClassRecord dst, bool swap,
        Func<ClassRecord, int> get, Action<ClassRecord, int> set)
    {
        // The destination's value is taken before set, so a swap can hand it to the source.
        var first = get(dst);
        set(dst, get(src));
        if (swap) set(src, first);
    }

    #endregion

    #region Level-Up Data

    /// <summary>
    /// Copies (or swaps) one class's level-up bits group-to-group, level by level: its
    /// SAIVL flags and spell flags from the source group into the destination's, with
    /// the swap also writing the destination's old flags back over the source group.
    ///
    /// Refuses when both classes share one group, since copying or swapping a group
    /// with itself has nothing to do.
    /// </summary>
    public static void CopySwapLevelData(ClassLevelUpGroup src, ClassLevelUpGroup dst, bool saivl, bool spells, bool swap)
    {
        if (ReferenceEquals(src, dst))
            throw new ArgumentException("Source and destination share one level-up group; there's nothing to copy or swap.");

        // Only levels both groups have are touched. Extra levels in the longer group keep their
        // flags.
        var levelCount = Math.Min(src.Levels.Count, dst.Levels.Count);
        for (var level = 0; level < levelCount; level++)
        {
            if (saivl)
                CopySwapFlags(src.Levels[level].SaivlFlags, dst.Levels[level].SaivlFlags, swap);
            if (spells)
                CopySwapFlags(src.Levels[level].SpellFlags, dst.Levels[level].SpellFlags, swap);
        }
    }

    private static void CopySwapFlags(bool[] src, bool[] dst, bool swap)
    {
        // Only the shorter array's length is copied, so arrays of different lengths don't throw.
        for (var i = 0; i < Math.Min(src.Length, dst.Length); i++)
        {
            var first = dst[i];
            dst[i] = src[i];
            if (swap) src[i] = first;
        }
    }

    #endregion

    #region Battle Graphics

    /// <summary>Copies (or swaps) one class's two battle palette assignments and battle tile block.</summary>
    public static void CopySwapBattleGraphics(byte[] rom, ProjectData data, int src, int dst, bool swap)
    {
        var paletteOffset = data.RomValues.GetOffset("BattlePaletteAssignment");
        var paletteOffset2 = data.RomValues.GetOffset("CharBattlePaletteAssignment2");
        // Each palette assignment table holds one byte per class.
        CopySwapBytes(rom, swap, paletteOffset + src, paletteOffset + dst, 1);
        CopySwapBytes(rom, swap, paletteOffset2 + src, paletteOffset2 + dst, 1);

        var chrOffset = data.RomValues.GetOffset("BattleChrOffset");
        // Each class has 512 bytes, so class 3's block starts at chrOffset + 1536.
        CopySwapBytes(rom, swap, chrOffset + src * 512, chrOffset + dst * 512, 512);
    }

    /// <summary>
    /// Copies (or swaps) one class's 256-byte walk-sprite graphic block. The palette
    /// is handled separately by <see cref="CopySwapMapmanPalette"/>.
    /// </summary>
    public static void CopySwapMapmanGraphics(byte[] rom, ProjectData data, int src, int dst, bool swap)
    {
        var chrOffset = data.RomValues.GetOffset("MapmanGraphicOffset");
        // Each class has 256 bytes, the same stride as ClassMapmanGraphicReader's classIndex << 8.
        CopySwapBytes(rom, swap, chrOffset + src * 256, chrOffset + dst * 256, 256);
    }

    /// <summary>Copies (or swaps) one class slot's mapman palette pair.</summary>
    public static void CopySwapMapmanPalette(byte[] rom, ProjectData data, int src, int dst, bool swap)
    {
        var paletteOffset = data.RomValues.GetOffset("MapmanPaletteOffset");
        // Each class has two bytes, and the reader places them in palette entries 2 and 6.
        CopySwapBytes(rom, swap, paletteOffset + src * 2, paletteOffset + dst * 2, 2);
    }

    #endregion

    #region Pool Assignment

    /// <summary>
    /// Copies (or swaps) one class's bit in a permission table at
    /// <paramref name="baseOffset"/>, across <paramref name="itemCount"/> words of
    /// <see cref="PermissionBitCount"/> class bits each - the shape shared by the
    /// weapon and armor tables.
    /// </summary>
    public static void CopySwapPermissionBits(byte[] rom, int baseOffset, int itemCount,
        int src, int dst, bool swap)
    {
        // Both masks are built first, so an out-of-range class throws before any word is written.
        var srcMask = PermissionMask(src);
        var dstMask = PermissionMask(dst);
        for (var item = 0; item < itemCount; item++)
        {
            // Each item has two bytes.
            var offset = baseOffset + item * 2;
            var word = RomBinary.GetLittleEndianWord(rom, offset);
            // Both bits come from the unchanged word, so the swap line still sees the
            // destination's old bit. When src equals dst, the word comes back unchanged.
            var srcAllowed = (word & srcMask) != 0;
            var dstAllowed = (word & dstMask) != 0;
            word = srcAllowed ? word | dstMask : word & ~dstMask;
            if (swap) word = dstAllowed ? word | srcMask : word & ~srcMask;
            RomBinary.SetLittleEndianWord(rom, offset, word);
        }
    }

    /// <summary>
    /// Bit <c>11 - class index</c> within a permission word, so class 0 is bit 11.
    /// </summary>
    private static int PermissionMask(int classIndex)
    {
        if (classIndex < 0 || classIndex >= PermissionBitCount)
            throw new ArgumentOutOfRangeException(nameof(classIndex), classIndex, $"Permission words hold {PermissionBitCount} classes.");
        // Class 0 gives 0x800, class 3 gives 0x100, and class 11 gives 0x001.
        return 1 << (FirstUnusedRecordByte - classIndex);
    }

    public static void CopySwapWeaponPermissions(byte[] rom, ProjectData data, int src, int dst, bool swap)
    {
        CopySwapPermissionBits(rom, data.RomValues.GetOffset("WeaponPermsOffset"),
            data.RomValues.GetCount("WeaponCount"), src, dst, swap);
    }

    public static void CopySwapArmorPermissions(byte[] rom, ProjectData data, int src, int dst, bool swap)
    {
        CopySwapPermissionBits(rom, data.RomValues.GetOffset("ArmorPermsOffset"),
            data.RomValues.GetCount("ArmorCount"), src, dst, swap);
    }

    /// <summary>Copies (or swaps) one class's 8-byte magic permission block.</summary>
    public static void CopySwapMagicPermissions(byte[] rom, ProjectData data, int src, int dst, bool swap)
    {
        var offset = data.RomValues.GetOffset("MagicPermissionsOffset");
        // Each class has eight bytes, so class 2's block starts at offset + 16.
        CopySwapBytes(rom, swap, offset + src * MagicPermissionBytesPerClass,
            offset + dst * MagicPermissionBytesPerClass, MagicPermissionBytesPerClass);
    }

    #endregion

    #region Names

    /// <summary>
    /// Copies or swaps a class's name through the in-game text engine's class-name
    /// context, restoring the ROM if the write does not succeed.
    /// </summary>
    public static InGameTextResult CopySwapNames(byte[] rom, ProjectData data, int src, int dst, bool swap)
    {
        // First throws if the definitions contain no class-name context.
        var ctx = InGameTextContextDefinition.BuildAll(data)
            .First(d => d.Context == InGameTextContext.Classes);

        // Snapshot so a failed write can be rolled back.
        var scratch = (byte[])rom.Clone();

        var result = swap
            ? SwapNames(rom, ctx, src, dst)
            : PasteName(rom, ctx, src, dst);

        if (result.Kind == InGameTextResultKind.Ok) return result;

        // Any other result restores the whole ROM, including a swap whose first write already
        // succeeded.
        Array.Copy(scratch, rom, rom.Length);

        // NeedsConfirmation is turned into a failure rather than passed back. Other failures are
        // returned unchanged.
        if (result.Kind != InGameTextResultKind.NeedsConfirmation) return result;

        return InGameTextResult.Fail("A class name lies outside the standard text block, where growing it could overwrite other data. Change it in the In-Game Text editor instead.");
    }

    /// <summary>
    /// Copies the source class's name over the destination class's name. Nothing is
    /// written when both names resolve to the same string in ROM.
    /// </summary>
    private static InGameTextResult PasteName(byte[] rom, InGameTextContextDefinition ctx, int src, int dst)
    {
        var srcOffset = InGameTextEngine.ResolveOffset(rom, ctx, src);
        var dstOffset = InGameTextEngine.ResolveOffset(rom, ctx, dst);
        // The same offset means both classes point at one stored string, so writing would change
        // both names.
        if (srcOffset == dstOffset) return InGameTextResult.Success;

        var srcBytes = ReadTerminated(rom, srcOffset);
        var dstBytes = ReadTerminated(rom, dstOffset);

        // dstBytes.Length is the old slot's size, terminator included.
        return InGameTextEngine.StoreBytesAt(rom, ctx, dstOffset, dstBytes.Length, srcBytes, false);
    }

    /// <summary>
    /// Swaps the source class's name and the destination class's name. Nothing is
    /// written when both names resolve to the same string in ROM.
    /// </summary>
    private static InGameTextResult SwapNames(byte[] rom, InGameTextContextDefinition ctx, int src, int dst)
    {
        var srcOffset = InGameTextEngine.ResolveOffset(rom, ctx, src);
        var dstOffset = InGameTextEngine.ResolveOffset(rom, ctx, dst);
        if (srcOffset == dstOffset) return InGameTextResult.Success;

        var srcBytes = ReadTerminated(rom, srcOffset);
        var dstBytes = ReadTerminated(rom, dstOffset);

        // Write the shorter name into the longer name's slot first, then the longer
        // name into the other slot.
        var (first, second, firstClass, secondClass) = srcBytes.Length < dstBytes.Length
            ? (dstBytes, srcBytes, dst, src)
            : (srcBytes, dstBytes, src, dst);

        // Each store resolves its offset again, so the second write sees any pointer change the
        // first one made. On equal lengths, the source's slot is written first.
        var result = InGameTextEngine.StoreBytesAt(rom, ctx,
            InGameTextEngine.ResolveOffset(rom, ctx, firstClass), first.Length, second, false);
        // A failed first store returns at once, and CopySwapNames then rolls back the ROM.
        if (result.Kind != InGameTextResultKind.Ok) return result;

        return InGameTextEngine.StoreBytesAt(rom, ctx,
            InGameTextEngine.ResolveOffset(rom, ctx, secondClass), second.Length, first, false);
    }

    /// <summary>A zero-terminated string's bytes, terminator included.</summary>
    private static byte[] ReadTerminated(byte[] rom, int offset)
    {
        var bytes = new System.Collections.Generic.List<byte>();
        // Reading stops at the end of the ROM, so a string with no zero before then comes back
        // without a terminator.
        for (var i = offset; i < rom.Length; i++)
        {
            bytes.Add(rom[i]);
            if (rom[i] == 0) break;
        }
        return bytes.ToArray();
    }

    #endregion
}
