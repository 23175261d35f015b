using DraleVel.Extensions;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.Tests.Core;

/// <summary>
/// A game image the tests make: an iNES header and sixteen empty 16 KiB banks, with the text
/// pointer tables and the local-map table pointing at empty entries, as the readers expect.
/// </summary>
internal static class TestGame
{
    public const int BankSize = 16384;
    public const int RomSize = 16 + 16 * BankSize;
    public static readonly byte[] Header = [0x4E, 0x45, 0x53, 0x1A, 0x10, 0x00, 0x12, 0x00, 0, 0, 0, 0, 0, 0, 0, 0];

    public static ProjectData NewData()
    {
        var labels = new Labels();
        labels.Map.AddRange(DefaultMapLabels.CreateDefaults());
        labels.Tileset.AddRange(DefaultTilesetLabels.CreateDefaults());
        labels.Ailments.AddRange(DefaultAilmentLabels.CreateDefaults());
        return new ProjectData
        {
            Labels = labels,
            LabelTitles = DefaultLabelTitles.CreateDefaults(),
            TextTables = DefaultTextTables.CreateDefaults(),
            RomValues = DefaultRomValues.CreateDefaults(),
            RamValues = DefaultRamValues.CreateDefaults(),
            Tools = DefaultTools.CreateDefaults(),
            Editors = DefaultEditors.CreateDefaults(),
            EditorSettings = DefaultEditorSettings.CreateDefaults(),
        };
    }

    public static byte[] MakeRom(ProjectData data)
    {
        var rom = new byte[RomSize];
        Header.CopyTo(rom, 0);
        // Every pointer of a text table points at its own empty (NUL) entry in the text block.
        foreach (var ctx in InGameTextContextDefinition.BuildAll(data).Where(c => c.HasPointerTable && !c.HasRunStructure))
            for (int k = 0; k < ctx.PtrTableCount; k++)
                RomBinary.SetLittleEndianWord(rom, ctx.PtrTableStart + k * 2, ctx.TextStart + k - ctx.PtrAdd);
        // Each local map is an empty stream: its 0xFF terminator.
        int mapStart = data.RomValues.GetOffset("MapStart"), mapPtrAdd = data.RomValues.GetOffset("MapPtrAdd");
        for (int i = 0; i < data.RomValues.GetCount("MapCount"); i++)
        {
            RomBinary.SetLittleEndianWord(rom, data.RomValues.GetOffset("MapOffset") + i * 2, mapStart + i - mapPtrAdd);
            rom[mapStart + i] = 0xFF;
        }
        return rom;
    }

    /// <summary>Creates a project as the new-project page does: dialogue file, ImportNew, then the
    /// project and data files.</summary>
    public static (Project Project, ProjectData Data) Create(ISerializationExtension serializer, string? prototypePath, string parentFolder, string name = "Quest")
    {
        var data = NewData();
        var dto = new ProjectDto
        {
            Name = name,
            ParentFolder = parentFolder,
            ProjectFolder = Path.Combine(parentFolder, name),
            Type = serializer.Type,
            SerializerId = serializer.ExtensionId,
            SerializerName = serializer.Name,
            SerializerPath = SerializerReference.BuiltinToken,
            SerializerDisplayName = serializer.DisplayName,
            CreatedDate = DateTime.UtcNow.ToString("o"),
        };
        DialogueFileService.EnsureFileExists(dto.DialoguePath);
        var project = serializer.ImportNew(prototypePath, dto, data.RomValues, data.RamValues).ToProject();
        ProjectFileService.Save(project);
        ProjectFileService.SaveData(project, data);
        return (project, data);
    }
}

/// <summary>A temporary folder removed after the test.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("DraleVelTests_").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose() { try { Directory.Delete(Path, recursive: true); } catch (IOException) { } }
}
