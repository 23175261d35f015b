/*
 * Drives project creation, saving and reloading for the disassembly formats through
 * TestGame.Create, with source archives built in the test's temp folder. EditSaveAndReload is the
 * shared path. It raises class 0's strength to 17 and saves through the project's own serializer
 * and data file. It then loads metadata, data and ROM again from disk, so each format test can
 * look at the source files written. Further tests cover backfilling missing records, cloning,
 * archive export and import, dialogue comments, and refused inputs.
 */
using System.IO.Compression;
using System.Text;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.Tests.Core;

/// <summary>
/// Projects created from a made game in the disassembly save formats (the ROM format is the one the
/// Features tests create through the new-project page), edited, saved and reloaded; cloned and archived.
/// </summary>
public class ProjectFormatTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, deleted in
    /// Dispose.
    /// </summary>
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void DischFormat()
    {
        string zip = _temp.File("disch.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            Add(archive, "Final Fantasy Disassembly/nesheader.bin", TestGame.Header);
            Add(archive, "Final Fantasy Disassembly/nes.cfg", Encoding.ASCII.GetBytes("MEMORY {}\n"));
            // Each .dat bank is filled with its own number, so a byte read from the built ROM
            // shows which bank it came from.
            foreach (string bank in new[] { "00", "02", "03", "04", "05", "06", "07", "08", "0A" })
                Add(archive, $"Final Fantasy Disassembly/bank_{bank}.dat", Filled(TestGame.BankSize, Convert.ToByte(bank, 16)));
            foreach (string bank in new[] { "01", "09", "0B", "0C", "0D", "0E", "0F" })
                Add(archive, $"Final Fantasy Disassembly/bank_{bank}.asm", Encoding.ASCII.GetBytes($"; bank {bank}\n"));
            Add(archive, "Final Fantasy Disassembly/ca65.exe", [0x4D, 0x5A]);
        }

        var (project, data) = TestGame.Create(new DischSerializationExtension(), zip, _temp.Path);
        Assert.Equal(ProjectType.Asm, project.Type);
        // The executable in the archive is not copied into the project's asm folder.
        Assert.False(File.Exists(Path.Combine(project.AsmRoot, "ca65.exe")));
        Assert.Equal(0x05, project.Rom![data.RomValues.GetOffset("Bank05BaseOffset")]);

        EditSaveAndReload(project, data);
        // bank_00.dat starts at ROM offset 16, after the iNES header, so ClassOffset - 16 + 2 is
        // class 0's strength byte in that file.
        Assert.Equal(17, File.ReadAllBytes(Path.Combine(project.AsmRoot, "bank_00.dat"))[data.RomValues.GetOffset("ClassOffset") - 16 + 2]);
    }

    [Fact]
    public void AnomiexFormat()
    {
        var (project, data) = TestGame.Create(new AnomiexSerializationExtension(), AnomiexZip(), _temp.Path);
        Assert.Equal(TestGame.Header, project.Rom![..16]);
        // Offset 100 into the last bank reads 0x0F, so b15.txt, listed at $C000, lands as bank 15.
        Assert.Equal(0x0F, project.Rom[16 + 15 * TestGame.BankSize + 100]);

        EditSaveAndReload(project, data);
        // The saved byte went back into its listing line, which keeps its form.
        int classOffset = data.RomValues.GetOffset("ClassOffset") + 2 - 16;
        // classOffset is the strength byte's position within bank 0. The listing's first line is
        // the bank comment and each later line holds 16 bytes, hence 1 + classOffset / 16. For
        // example, a position of 0x123 lands on line index 19, whose address is $8120.
        string line = File.ReadAllLines(Path.Combine(project.AsmRoot, "b0.txt"))[1 + classOffset / 16];
        Assert.StartsWith($"${0x8000 + classOffset / 16 * 16:X4}: ", line);
        // 17 written as two hex digits between spaces.
        Assert.Contains(" 11 ", line);
        Assert.EndsWith("; data", line);
    }

    [Fact]
    public void AsmRecordsBackfilledOnLoad()
    {
        var (project, data) = TestGame.Create(new AnomiexSerializationExtension(), AnomiexZip(), _temp.Path);
        // The project's catalog lacks three built-in records, and its source lacks bank 8.
        var catalog = AnomiexDataRecordCatalog.Parse(File.ReadAllText(project.AsmRecordsPath));
        // Removing these three records from the catalog file and deleting b8.txt leaves one record
        // that can be placed again and two that point into no bank file.
        catalog.RemoveAll(record => record.Name is "BattlePatternTableData" or "Bank08" or "ChaosDrawTable");
        File.WriteAllText(project.AsmRecordsPath, AnomiexDataRecordCatalog.Serialize(catalog));
        File.Delete(Path.Combine(project.AsmRoot, "b8.txt"));

        var report = AsmRecordsBackfill.TryBackfill(SerializationExtensionFactory.Create(project), project, data, out var error);

        Assert.Null(error);
        // Only BattlePatternTableData comes back enabled. Bank08 and ChaosDrawTable are added
        // disabled, both with a reason naming the missing bank file.
        Assert.Equal(["BattlePatternTableData"], report.Added);
        Assert.Equal(["Bank08", "ChaosDrawTable"], report.AddedDisabled.Select(disabled => disabled.Name));
        Assert.All(report.AddedDisabled, disabled => Assert.Contains("lies in no bank file", disabled.Reason));
        var after = AnomiexDataRecordCatalog.Parse(File.ReadAllText(project.AsmRecordsPath));
        // The disabled flag is written back to the catalog file, not only reported.
        Assert.True(after.Single(record => record.Name == "Bank08").Disabled);
        // Loading again finds nothing to add, and the disabled record is not read.
        Assert.True(AsmRecordsBackfill.TryBackfill(SerializationExtensionFactory.Create(project), project, data, out _).IsEmpty);
        // A second backfill finds nothing. ReloadRom still builds a ROM without b8.txt because the
        // disabled record is not read.
        Assert.NotNull(ProjectFileService.ReloadRom(project, data).Rom);
    }

    [Fact]
    public void CloneAndArchive()
    {
        Project project = NewRomProject();
        string projectFile = ProjectFileService.GetProjectFilePath(project);

        // Each Try call's message doubles as the assertion message, so a failure shows why.
        Assert.True(ProjectCloneImporter.TryClone(projectFile, "Copy", _temp.Path, out string? clonePath, out string message), message);
        var clone = ProjectFileService.Load(clonePath!);
        Assert.Equal("Copy", clone.Name);
        Assert.Equal(project.Rom, clone.Rom);

        string archive = _temp.File("Quest.hff1zip");
        Assert.True(ProjectZipExporter.TryExport(project, archive, out message), message);
        Assert.True(ProjectArchiveImporter.TryImport(archive, "Restored", _temp.Path, out string? restoredPath, out message), message);
        var restored = ProjectFileService.Load(restoredPath!);
        Assert.Equal("Restored", restored.Name);
        Assert.Equal(project.Rom, restored.Rom);
        // The data file comes through the archive too: both projects load the same number of ROM
        // values.
        Assert.Equal(ProjectFileService.LoadData(project).RomValues.Count, ProjectFileService.LoadData(restored).RomValues.Count);

        // A zip that is no archive of a project is refused with the importer's message.
        string notArchive = _temp.File("other.zip");
        using (var zip = ZipFile.Open(notArchive, ZipArchiveMode.Create))
            Add(zip, "readme.txt", "hi"u8.ToArray());
        // A zip holding only an unrelated file has no marker, so import fails with that message.
        Assert.False(ProjectArchiveImporter.TryImport(notArchive, "Other", _temp.Path, out _, out message));
        Assert.Equal("That file isn't a valid DALLARO archive - no .archivetag marker found inside it.", message);
    }

    [Fact]
    public void CloneIntoItsOwnFolderRefused()
    {
        Project project = NewRomProject();
        string projectFile = ProjectFileService.GetProjectFilePath(project);
        string projectFolder = Path.GetDirectoryName(projectFile)!;

        Assert.False(ProjectCloneImporter.TryClone(projectFile, "Copy", projectFolder, out _, out string message));
        Assert.Equal("Choose a parent folder outside the source project's own folder.", message);
        // No Copy folder is created inside the source project's folder.
        Assert.False(Directory.Exists(Path.Combine(projectFolder, "Copy")));
    }

    [Fact]
    public void ArchiveExportedOverPreviousOne()
    {
        Project project = NewRomProject();
        string archive = _temp.File("Quest.hff1zip");

        Assert.True(ProjectZipExporter.TryExport(project, archive, out string message), message);
        // Exporting to a path that already holds an archive must also succeed.
        Assert.True(ProjectZipExporter.TryExport(project, archive, out message), message);
    }

    [Fact]
    public void DialogueCommentsSavedUnderTheirOwnKeys()
    {
        string path = _temp.File("dialogue.ini");
        // elem0 has no pipe-separated fields; elem1 and elem2 carry a comment as their last field.
        File.WriteAllText(path, "[Talk 001]\nelem0=junk\nelem1=text|0x10|0|first\nelem2=spr|0x20|1|second\n");
        var routines = DialogueFileService.LoadRoutines(path);
        // Elements[1] is elem2, since the junk line does not load as an element. The new comment
        // itself contains a pipe.
        routines[0].Elements[1].Comment = "a|b";

        DialogueFileService.SaveComments(path, routines);

        // elem1 keeps its comment and elem2 gets the new one whole, pipe included. The junk line
        // is left in the file.
        Assert.Equal(["first", "a|b"], DialogueFileService.LoadRoutines(path)[0].Elements.Select(e => e.Comment));
        Assert.Contains("elem0=junk", File.ReadAllText(path));
    }

    [Fact]
    public void DisassemblyWithoutHeaderRefused()
    {
        string zip = _temp.File("notdisch.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            Add(archive, "bank_00.dat", new byte[16]);

        // The archive lacks nesheader.bin, so the Disch importer throws with that message.
        var error = Assert.Throws<InvalidDataException>(() => TestGame.Create(new DischSerializationExtension(), zip, _temp.Path));
        Assert.StartsWith("Could not find nesheader.bin in the archive", error.Message);
    }

    /// <summary>Edits a class's strength in bank 0, saves it through the project's serializer,
    /// and reloads the project from disk as the load page does.</summary>
    /// <summary>A ROM project created from a fresh test ROM in the temp folder.</summary>
    private Project NewRomProject()
    {
        // Writes a ROM from fresh default data as game.nes and creates a ROM-format project from
        // it.
        File.WriteAllBytes(_temp.File("game.nes"), TestGame.MakeRom(TestGame.NewData()));
        return TestGame.Create(new RomSerializationExtension(), _temp.File("game.nes"), _temp.Path).Project;
    }

    private static Project EditSaveAndReload(Project project, ProjectData data)
    {
        var rom = project.Rom!;
        var names = RomText.GetClassNames(rom, data);
        var classes = ClassRomReader.ReadAll(rom, data, names);
        // Strength 17 is the value each caller then looks for in its own save format.
        classes[0].Str = 17;
        ClassRomWriter.WriteAll(rom, classes, data);
        var serializer = SerializationExtensionFactory.Create(project);
        // Only bank 0's offset key is passed; the Disch check on bank_00.dat shows the class data
        // lies in that bank.
        serializer.Save(project, data, rom, ["Bank00BaseOffset"]);
        ProjectFileService.SaveData(project, data);

        // Reloads in the load page's order: metadata from the project file, then the data file,
        // then the ROM rebuilt from the project's source.
        var loaded = ProjectFileService.LoadMetadata(ProjectFileService.GetProjectFilePath(project));
        var loadedData = ProjectFileService.LoadData(loaded);
        var reloaded = ProjectFileService.ReloadRom(loaded, loadedData);
        Assert.Equal(17, ClassRomReader.ReadAll(reloaded.Rom!, loadedData, names)[0].Str);
        return reloaded;
    }

    private static byte[] Filled(int length, byte value) => Enumerable.Repeat(value, length).ToArray();

    private static void Add(ZipArchive archive, string name, byte[] content)
    {
        // The entry stream is disposed before the next entry is created, since a ZipArchive in
        // create mode allows one open entry stream at a time.
        using var stream = archive.CreateEntry(name).Open();
        stream.Write(content);
    }

    private string AnomiexZip()
    {
        string zip = _temp.File("anomiex.zip");
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        for (int bank = 0; bank < 16; bank++)
            Add(archive, $"ff1/b{bank}.txt", Encoding.ASCII.GetBytes(BankListing(bank)));
        return zip;
    }

    /// <summary>An Anomiex-style listing of one bank: sixteen bytes a line, each line's CPU address
    /// first. Bank 0 opens with the iNES header's bytes as its own; the last bank is mapped at $C000.</summary>
    private static string BankListing(int bank)
    {
        var text = new StringBuilder($"; bank {bank}\n");
        int window = bank == 15 ? 0xC000 : 0x8000;
        // 16384 bytes at 16 a line gives 1024 lines. Each byte is the bank number in two hex
        // digits, so bank 15 reads 0F throughout.
        for (int at = 0; at < TestGame.BankSize; at += 16)
        {
            text.Append($"${window + at:X4}: ");
            for (int i = 0; i < 16; i++)
                text.Append($"{bank:X2} ");
            // The trailing "; data" comment is what AnomiexFormat checks survives a save.
            text.Append("  .db ; data\n");
        }
        return text.ToString();
    }
}
