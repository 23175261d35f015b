using System.Text.RegularExpressions;
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Builds an Anomiex project's ROM byte array from its disassembly — every bank's <see cref="AnomiexBankInfo.Size"/>
/// bytes, stacked at its mapper-address-derived ROM offset (see <see cref="AnomiexBankMap"/>), then the
/// <see cref="AnomiexDataRecord"/> directives layered on top.
/// </summary>
public static class AnomiexProjectLoader
{
    private static readonly Regex BankFileNamePattern = new("^b[0-9]+\\.txt$", RegexOptions.Compiled);

    /// <summary>Synthesizes a fresh ROM. <paramref name="romValues"/>' <c>RomSize</c> determines the total ROM
    /// size and <c>BankSize</c> the bank size; any <c>bXX.txt</c> present is a bank.</summary>
    /// <exception cref="InvalidOperationException">Thrown if any bank file's mapper address is out of range, or if
    /// the records match no source record or more than one.</exception>
    public static Project SynthesizeRom(Project project, List<RomValue> romValues)
    {
        var source = new FileSystemAsmProjectSource(project.AsmRoot);
        AnomiexBankMap bankMap = BuildBankMap(project, romValues);
        var provider = new AnomiexAsmFormatProvider(source, bankMap, RomValueOffsetsOf(romValues));
        // Load creates the catalog if needed and returns only enabled records.
        List<AnomiexDataRecord> records = AnomiexDataRecordCatalog.Load(project);
        // RomSize sets the length of the ROM buffer. Banks and records must fit inside it.
        int romSize = romValues.GetCount("RomSize");
        byte[] rom = AnomiexRomSynthesizer.Synthesize(romSize, records, romValues, provider, bankMap);

        // Returns a new Project with the metadata copied over. Only RomSize and Rom come from
        // synthesis, and any property not listed here takes its default.
        return new Project
        {
            Name = project.Name,
            ParentFolder = project.ParentFolder,
            ProjectFolder = project.ProjectFolder,
            Type = project.Type,
            SerializerId = project.SerializerId,
            SerializerName = project.SerializerName,
            SerializerPath = project.SerializerPath,
            SerializerDisplayName = project.SerializerDisplayName,
            RomSize = romSize,
            Rom = rom,
            Description = project.Description,
            Author = project.Author,
            CreatedDate = project.CreatedDate,
            LastEditedDate = project.LastEditedDate,
            Link = project.Link
        };
    }

    /// <summary>Reconciles the project's data-record catalog against the current disassembly/values — see
    /// <see cref="AsmRecordsBackfill"/>. Called by <see cref="AnomiexSerializationExtension.BackfillAsmRecords"/>.</summary>
    public static AsmRecordsBackfillReport BackfillCatalog(Project project, List<RomValue> romValues, IReadOnlyList<AnomiexDataRecord>? defaults = null)
    {
        AnomiexDataRecordCatalog.EnsureExists(project);
        // Uses Parse rather than Load so disabled records also take part in the reconciliation.
        List<AnomiexDataRecord> catalog = AnomiexDataRecordCatalog.Parse(File.ReadAllText(project.AsmRecordsPath));

        AnomiexBankMap bankMap = BuildBankMap(project, romValues);
        var provider = new AnomiexAsmFormatProvider(new FileSystemAsmProjectSource(project.AsmRoot), bankMap, RomValueOffsetsOf(romValues));
        int romSize = romValues.GetCount("RomSize");

        // The built-in defaults apply when the caller passes none. Records are keyed by name, and
        // the disable callback sets Disabled rather than removing the record.
        return AsmRecordsBackfill.Run(project, catalog, defaults ?? DefaultAnomiexDataRecords.CreateDefaults(),
            record => record.Name,
            record => AnomiexRomSynthesizer.Check(record, romSize, romValues, provider),
            record => record.Disabled = true,
            AnomiexDataRecordCatalog.Serialize);
    }

    internal static AnomiexBankMap BuildBankMap(Project project, List<RomValue> romValues)
    {
        int bankSize = romValues.GetCount("BankSize");
        // The "b*.txt" glob is broader than the regex, which narrows it: "b0.txt" is kept and
        // "bank.txt" is dropped. File text is read lazily, when AnomiexBankMap.Build enumerates.
        IEnumerable<(string FileName, string Text)> bankFiles = Directory
            .GetFiles(project.AsmRoot, "b*.txt")
            .Select(Path.GetFileName)
            .Where(name => name is not null && BankFileNamePattern.IsMatch(name))
            .Select(name => (FileName: name!, Text: File.ReadAllText(Path.Combine(project.AsmRoot, name!))));
        return AnomiexBankMap.Build(bankFiles, bankSize);
    }

    /// <summary>
    /// Only Offset-kind values reach the provider. ToDictionary throws if two values share a name.
    /// </summary>
    private static IReadOnlyDictionary<string, int> RomValueOffsetsOf(List<RomValue> romValues) =>
        romValues.Where(value => value.Kind == RomValueKind.Offset).ToDictionary(value => value.Name, value => value.Value);
}
