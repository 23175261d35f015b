/*
 * Reads and writes little-endian 16-bit words and converts between bool arrays and either a byte
 * or the low 12 bits of an int, with index i standing for bit i.
 */
namespace DraleVel.Services;

public static class RomBinary
{
    /// <summary>
    /// For example, bytes 0x34, 0x12 read as 0x1234.
    /// </summary>
    public static int GetLittleEndianWord(byte[] data, int offset) => data[offset] | (data[offset + 1] << 8);

    public static void SetLittleEndianWord(byte[] data, int offset, int value)
    {
        // Only the low 16 bits are stored, so larger values lose their high bits.
        data[offset] = (byte)(value & 0xFF);
        data[offset + 1] = (byte)((value >> 8) & 0xFF);
    }

    public static bool[] GetByteFlags(byte value)
    {
        var flags = new bool[8];
        for (int i = 0; i < 8; i++) flags[i] = ((value >> i) & 1) != 0;
        return flags;
    }

    /// <summary>
    /// The array needs at least 8 entries, and entries past index 7 are ignored.
    /// </summary>
    public static byte SetByteFlags(bool[] flags)
    {
        byte value = 0;
        for (int i = 0; i < 8; i++)
            if (flags[i]) value |= (byte)(1 << i);
        return value;
    }

    public static bool[] GetLower12BitFlags(int value)
    {
        int masked = value & 0xFFF;
        var flags = new bool[12];
        for (int i = 0; i < 12; i++) flags[i] = (masked & (1 << i)) != 0;
        return flags;
    }

    public static int SetLower12BitFlags(bool[] flags)
    {
        int value = 0;
        for (int i = 0; i < 12; i++)
            if (flags[i]) value |= 1 << i;
        return value;
    }

    /// <summary>
    /// The order is reversed and every flag inverted, so index 0 stands for bit 11 and a clear bit
    /// means true. For example, 0x000 gives twelve true values, and 0x800 gives false at index 0.
    /// </summary>
    public static bool[] ValueToPermissionFlags(int value)
    {
        bool[] flags = GetLower12BitFlags(value);
        Array.Reverse(flags);
        for (int i = 0; i < flags.Length; i++) flags[i] = !flags[i];
        return flags;
    }

    /// <summary>
    /// This is the inverse of ValueToPermissionFlags and expects the same 12 entries.
    /// </summary>
    public static int PermissionFlagsToValue(bool[] canEquip)
    {
        var flags = new bool[canEquip.Length];
        for (int i = 0; i < canEquip.Length; i++) flags[i] = !canEquip[i];
        Array.Reverse(flags);
        return SetLower12BitFlags(flags);
    }
}
