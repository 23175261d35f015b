using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Builds an Anomiex project's ROM byte array from its disassembly — every bank's <see cref="AnomiexBankInfo.Size"/>
/// bytes, stacked at its mapper-address-derived ROM offset (see <see cref="AnomiexBankMap"/>), over the
/// 16-byte iNES header, then the <see cref="AnomiexDataRecord"/> directives layered on top.
/// </summary>
public static class AnomiexRomSynthesizer
{
    /// <summary>The 16-byte iNES header written at the start of the ROM.</summary>
    private static readonly byte[] NesHeader =
        [0x4E, 0x45, 0x53, 0x1A, 0x10, 0x00, 0x12, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00];

    /// <summary>Synthesizes <paramref name="romSize"/> bytes.</summary>
    /// <exception cref="InvalidOperationException">Thrown if a bank's bytes can't be read, or if a record's
    /// provider locator fails or would write outside the ROM.</exception>
    public static byte[] Synthesize(int romSize, IReadOnlyList<AnomiexDataRecord> records, List<RomValue> romValues,
        AnomiexAsmFormatProvider provider, AnomiexBankMap bankMap)
    {
        var rom = new byte[romSize];
        // The header is written before the banks, so a bank whose RomBaseOffset is 0 overwrites
        // it.
        NesHeader.CopyTo(rom, 0);

        foreach (AnomiexBankInfo bank in bankMap.Banks)
        {
            byte[] bytes;
            try
            {
                bytes = provider.GetDocument(bank.FileName).GetRawBytes(bank.Size);
            }
            catch (InvalidOperationException exception)
            {
                // Prefixes the bank file name and keeps the original exception as the inner
                // exception.
                throw new InvalidOperationException($"'{bank.FileName}': {exception.Message}", exception);
            }
            // Banks are copied in Banks order, so where ranges overlap the later bank wins.
            Array.Copy(bytes, 0, rom, bank.RomBaseOffset, bank.Size);
        }

        // Records go in last, overriding bank bytes at their offsets. On overlap, a later record
        // wins over an earlier one.
        foreach (AnomiexDataRecord record in records)
        {
            (int offset, byte[] bytes) = ReadRecord(record, romSize, romValues, provider);
            Array.Copy(bytes, 0, rom, offset, bytes.Length);
        }
        return rom;
    }

    /// <summary>Whether <paramref name="record"/> resolves against the current source through
    /// <paramref name="provider"/>: <c>null</c> if it does, otherwise the source-mismatch message. Bounds are checked
    /// exactly as <see cref="Synthesize"/> checks them, so "resolves" can never promise a write that would
    /// throw.</summary>
    public static string? Check(AnomiexDataRecord record, int romSize, List<RomValue> romValues, AnomiexAsmFormatProvider provider)
    {
        try
        {
            // Uses the same ReadRecord as Synthesize, so Check and synthesis apply identical
            // bounds.
            ReadRecord(record, romSize, romValues, provider);
            return null;
        }
        catch (Exception exception) when (AsmRecordsBackfill.IsSourceMismatch(exception))
        {
            // Only exceptions classed as source mismatches become messages. All others propagate.
            return exception.Message;
        }
    }

    private static (int Offset, byte[] Bytes) ReadRecord(AnomiexDataRecord record, int romSize, List<RomValue> romValues,
        AnomiexAsmFormatProvider provider)
    {
        int offset = romValues.GetOffset(record.RomTarget);
        byte[] bytes = provider.Locate(record).ReadBytes();
        // The end may equal romSize. With romSize 0x10, offset 0xC and 4 bytes pass, while offset
        // 0x10 and 4 bytes throw.
        if (offset < 0 || offset + bytes.Length > romSize)
        {
            throw new InvalidOperationException(
                $"AnomiexDataRecord '{record.Name}' would write outside ROM[] bounds (address 0x{offset:X}, {bytes.Length} byte(s), ROM size 0x{romSize:X}).");
        }
        return (offset, bytes);
    }
}
