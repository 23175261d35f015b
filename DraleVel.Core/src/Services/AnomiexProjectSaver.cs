using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Writes ROM bytes back into <c>asm/</c> in place, through the <see cref="AnomiexAsmFormatProvider"/> locator of
/// each selected data record.
/// </summary>
public static class AnomiexProjectSaver
{
    /// <summary>Writes the ROM bytes of each enabled <see cref="AnomiexDataRecord"/> whose
    /// <see cref="AnomiexDataRecord.RomTarget"/> or name is in <paramref name="targetNames"/> (compared
    /// case-insensitively) back into its source location.</summary>
    public static void SaveRomTargets(Project project, List<RomValue> romValues, byte[] rom, IEnumerable<string> targetNames)
    {
        // A record is selected when either its RomTarget or its name is listed, compared
        // case-insensitively.
        var targets = new HashSet<string>(targetNames, StringComparer.OrdinalIgnoreCase);
        var source = new FileSystemAsmProjectSource(project.AsmRoot);
        AnomiexBankMap bankMap = AnomiexProjectLoader.BuildBankMap(project, romValues);
        // Only Offset-kind values are passed on. ToDictionary throws if two share a name.
        var romValueOffsets = romValues.Where(value => value.Kind == RomValueKind.Offset).ToDictionary(value => value.Name, value => value.Value);
        var provider = new AnomiexAsmFormatProvider(source, bankMap, romValueOffsets);
        // Load returns enabled records only, so a disabled record is never written even if named.
        List<AnomiexDataRecord> catalog = AnomiexDataRecordCatalog.Load(project);

        foreach (AnomiexDataRecord record in catalog)
        {
            if (!targets.Contains(record.RomTarget) && !targets.Contains(record.Name))
                continue;
            int offset = romValues.GetOffset(record.RomTarget);
            // For example, 4 elements of 2 bytes each copy 8 bytes from rom, starting at the
            // RomTarget offset.
            int size = record.ElementCount * record.ElementSize;
            var bytes = new byte[size];
            Array.Copy(rom, offset, bytes, 0, size);
            provider.Locate(record).WriteBytes(bytes);
        }
    }
}
