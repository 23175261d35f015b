using System;
using System.Collections.Generic;
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Writes ROM bytes back into a disch project's asm source.
/// </summary>
public static class DischProjectSaver
{
    /// <summary>
    /// The inverse direction of <see cref="DischRomSynthesizer"/>: writes this project's saved
    /// bytes for only the records whose <see cref="AsmDataRecord.RomTarget"/> or name is among
    /// the given targets back through the provider's <see cref="IAsmDataHandle.WriteBytes"/>.
    /// </summary>
    public static void SaveRomTargets(Project project, List<RomValue> romValues, byte[] rom, IEnumerable<string> targetNames, List<RamValue>? ramValues = null)
    {
        // Targets match case-insensitively, against a record's RomTarget or its Name.
        HashSet<string> targets = new(targetNames, System.StringComparer.OrdinalIgnoreCase);
        System.Collections.Generic.IReadOnlyDictionary<string, int> labelAddresses = DischProjectLoader.BuildLabelAddresses(project);
        System.Collections.Generic.IReadOnlyDictionary<string, int> ramValueAddresses = DischProjectLoader.BuildRamValueAddresses(ramValues);
        DischAsmFormatProvider provider = new(new FileSystemAsmProjectSource(project.AsmRoot), labelAddresses, ramValueAddresses, romValues);

        foreach (AsmDataRecord record in DischDataRecordCatalog.Load(project))
        {
            bool isTarget = (record.RomTarget != null && targets.Contains(record.RomTarget)) || targets.Contains(record.Name);
            if (!isTarget)
            {
                continue;
            }

            // Records with neither address form are skipped. A dialogue record whose routine is
            // unknown throws here instead.
            int? start = DischRomSynthesizer.ResolveAddress(record, romValues, labelAddresses);
            if (start == null)
            {
                continue;
            }

            IAsmDataHandle handle = provider.LocateRecord(record);
            // The length is ElementCount * ElementSize when both are set (12 elements of 2 bytes
            // write 24 bytes). Otherwise it is the current source length, so the write keeps the
            // record's size.
            int length = record.ElementCount is { } rc2 && record.ElementSize is { } rs2 ? rc2 * rs2 : handle.ReadBytes().Length;
            byte[] bytes = new byte[length];
            // There is no bounds check here, so Array.Copy throws if start + length runs past rom.
            System.Array.Copy(rom, start.Value, bytes, 0, length);
            handle.WriteBytes(bytes);
        }
    }
}
