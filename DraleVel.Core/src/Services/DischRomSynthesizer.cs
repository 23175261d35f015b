using System;
using System.Collections.Generic;
using DraleVel.Extensions;
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Synthesizes ROM[] from a disch 1.0 disassembly project's asm source, this project's
/// <see cref="AsmDataRecord"/> catalog and existing <see cref="RomValue"/>s, through a single
/// <see cref="IAsmFormatProvider"/>. <see cref="Check"/> uses the same read path.
/// </summary>
public static class DischRomSynthesizer
{
    /// <summary>
    /// <paramref name="labelAddresses"/> is consulted only by records' own
    /// <see cref="AsmDataRecord.DialogueRoutine"/> form; plain <see cref="AsmDataRecord.RomTarget"/>
    /// records work without it.
    /// </summary>
    public static byte[] Synthesize(int romSize, IReadOnlyList<AsmDataRecord> records, List<RomValue> romValues, IAsmFormatProvider provider, IReadOnlyDictionary<string, int>? labelAddresses = null)
    {
        // Bytes covered by no record stay zero. Where records overlap, the later one in the list
        // wins.
        byte[] rom = new byte[romSize];
        foreach (AsmDataRecord record in records)
        {
            (int Start, byte[] Data)? value = ReadRecord(record, romSize, romValues, provider, labelAddresses);
            // A null result means the record has no address form, so it contributes nothing.
            if (value is (int start, byte[] data))
            {
                Array.Copy(data, 0, rom, start, data.Length);
            }
        }
        return rom;
    }

    /// <summary>
    /// Whether <paramref name="record"/> reads cleanly against its source ASM: null on success,
    /// otherwise the source-mismatch message - the very same read <see cref="Synthesize"/> does.
    /// </summary>
    public static string? Check(AsmDataRecord record, int romSize, List<RomValue> romValues, IAsmFormatProvider provider, IReadOnlyDictionary<string, int> labelAddresses)
    {
        // Only exceptions that IsSourceMismatch accepts become a message; any other exception
        // still propagates.
        try
        {
            ReadRecord(record, romSize, romValues, provider, labelAddresses);
            return null;
        }
        catch (Exception ex) when (AsmRecordsBackfill.IsSourceMismatch(ex))
        {
            return ex.Message;
        }
    }

    // Shared by Synthesize/Check - the one place a record's resolved start offset and read
    // bytes (plus the ROM[] bounds check) gets computed.
    private static (int Start, byte[] Data)? ReadRecord(AsmDataRecord record, int romSize, List<RomValue> romValues, IAsmFormatProvider provider, IReadOnlyDictionary<string, int>? labelAddresses)
    {
        int? start = ResolveAddress(record, romValues, labelAddresses);
        if (start == null)
        {
            return null;
        }
        // The source is read before the bounds check, so read failures surface before range
        // failures.
        byte[] data = provider.LocateRecord(record).ReadBytes();
        // With a ROM size of 0x40010, a 32-byte record at 0x40000 ends at 0x40020 and is rejected.
        if (start < 0 || start + data.Length > romSize)
        {
            throw new InvalidOperationException($"AsmDataRecord '{record.Name}' would write outside ROM[] bounds (address 0x{start:X}, {data.Length} byte(s), ROM size 0x{romSize:X}).");
        }
        return (start.Value, data);
    }

    /// <summary>
    /// Resolves a catalog record's destination file offset: its own
    /// <see cref="AsmDataRecord.RomTarget"/> is a direct <see cref="RomValue"/> lookup; otherwise
    /// <c>TalkRoutinePtrTablePtrAdd</c> + the named dialogue routine's bank address (from
    /// <paramref name="labelAddresses"/>) + the record's own offset. Returns null when the record
    /// has neither form.
    /// </summary>
    internal static int? ResolveAddress(AsmDataRecord record, List<RomValue> romValues, IReadOnlyDictionary<string, int>? labelAddresses)
    {
        if (record.RomTarget != null)
        {
            // RomTarget takes precedence even when dialogue fields are also set.
            return romValues.GetOffset(record.RomTarget);
        }
        // Both the routine name and the offset are required; a record with only one of them
        // resolves to null.
        if (record.DialogueRoutine is not { } routine || record.DialogueRoutineOffset is not { } offset)
        {
            return null;
        }
        if (labelAddresses == null || !labelAddresses.TryGetValue(routine, out int routineBankAddress))
        {
            throw new InvalidOperationException($"AsmDataRecord '{record.Name}': no known bank address for routine '{routine}' - add/fix its bankaddr= in Name.dialogue.");
        }
        // With TalkRoutinePtrTablePtrAdd at 0x10, a bank address of 0x200 and an offset of 3, the
        // result is 0x213.
        return romValues.GetOffset("TalkRoutinePtrTablePtrAdd") + routineBankAddress + offset;
    }
}
