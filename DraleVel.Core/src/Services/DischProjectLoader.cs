/*
 * Turns a disch project's asm source into ROM bytes, and fills gaps in its record catalog. Both
 * public entry points first build the same two name-to-address maps: dialogue routine bank
 * addresses from the project's dialogue file, and RAM value addresses from the optional list. They
 * also build a format provider over the project's asm root. SynthesizeRom then reads the catalog
 * and hands everything to DischRomSynthesizer. BackfillCatalog instead gives AsmRecordsBackfill
 * the synthesizer's Check as its per-record test. The two map builders are internal and are reused
 * by DischProjectSaver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraleVel.Extensions;
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Builds a ROM from a disch project's asm source, using <see cref="DischRomSynthesizer"/>,
/// and backfills the project's data record catalog.
/// </summary>
public static class DischProjectLoader
{
    /// <summary>
    /// Returns a new Project that copies the listed identity and metadata fields and carries the
    /// freshly synthesized Rom and RomSize; the input project is left untouched, and properties not
    /// named in the initializer keep their defaults.
    /// </summary>
    public static Project SynthesizeRom(Project project, List<RomValue> romValues, List<RamValue>? ramValues = null)
    {
        IReadOnlyDictionary<string, int> labelAddresses = BuildLabelAddresses(project);
        IReadOnlyDictionary<string, int> ramValueAddresses = BuildRamValueAddresses(ramValues);
        DischAsmFormatProvider provider = new(new FileSystemAsmProjectSource(project.AsmRoot), labelAddresses, ramValueAddresses, romValues);

        IReadOnlyList<AsmDataRecord> records = DischDataRecordCatalog.Load(project);

        // The buffer size comes from the "RomSize" rom value, not from the project, so a wrong or
        // missing rom value list changes the size of every synthesized ROM.
        int romSize = romValues.GetCount("RomSize");
        byte[] rom = DischRomSynthesizer.Synthesize(romSize, records, romValues, provider, labelAddresses);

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
            Link = project.Link,
        };
    }

    /// <summary>
    /// Reads this project's record catalog and grows it with the default records it lacks
    /// (see <see cref="AsmRecordsBackfill"/>), disabling records that don't read cleanly
    /// against the asm source.
    /// </summary>
    public static AsmRecordsBackfillReport BackfillCatalog(Project project, List<RomValue> romValues, List<RamValue>? ramValues = null, IReadOnlyList<AsmDataRecord>? defaults = null)
    {
        // EnsureExists must run before the read so that AsmRecordsPath exists even for a project
        // that never had a catalog.
        DischDataRecordCatalog.EnsureExists(project);
        List<AsmDataRecord> existing = DischDataRecordCatalog.Parse(File.ReadAllText(project.AsmRecordsPath));

        IReadOnlyDictionary<string, int> labelAddresses = BuildLabelAddresses(project);
        FileSystemAsmProjectSource source = new(project.AsmRoot);
        IReadOnlyDictionary<string, int> ramValueAddresses = BuildRamValueAddresses(ramValues);
        DischAsmFormatProvider provider = new(source, labelAddresses, ramValueAddresses, romValues);
        int romSize = romValues.GetCount("RomSize");

        // Run gets the record name as its key, Check as the per-record test (null means the record
        // reads cleanly against source), an action that sets Disabled, and the catalog serializer;
        // with no defaults given, DefaultAsmDataRecords.CreateDefaults supplies them.
        return AsmRecordsBackfill.Run(
            project,
            existing,
            defaults ?? DefaultAsmDataRecords.CreateDefaults(),
            r => r.Name,
            r => DischRomSynthesizer.Check(r, romSize, romValues, provider, labelAddresses),
            r => r.Disabled = true,
            DischDataRecordCatalog.Serialize);
    }

    /// <summary>
    /// Builds the routine name -> bank address map from this project's dialogue file.
    /// </summary>
    internal static IReadOnlyDictionary<string, int> BuildLabelAddresses(Project project)
    {
        // Ordinal comparison, so routine names are matched case-sensitively when records resolve
        // their DialogueRoutine.
        Dictionary<string, int> labels = new(StringComparer.Ordinal);
        foreach (DialogueRoutine routine in DialogueFileService.LoadRoutines(project.DialoguePath))
        {
            // TryAdd keeps the first routine of a given name; a later duplicate is ignored instead
            // of throwing.
            labels.TryAdd(routine.Name, routine.BankAddr);
        }
        return labels;
    }

    internal static IReadOnlyDictionary<string, int> BuildRamValueAddresses(List<RamValue>? ramValues)
    {
        Dictionary<string, int> ramValueAddresses = new(StringComparer.Ordinal);
        // A null list yields an empty map rather than an error, so providers built from it simply
        // know no RAM value names.
        if (ramValues != null)
        {
            foreach (RamValue ramValue in ramValues)
            {
                ramValueAddresses.TryAdd(ramValue.Name, ramValue.Value);
            }
        }
        return ramValueAddresses;
    }
}
