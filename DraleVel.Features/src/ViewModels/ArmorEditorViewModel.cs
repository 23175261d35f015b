/*
 * Builds the armor editor page from the current project's ROM: one row view model per armor
 * record, plus the spell and type name lists that the rows' selectors bind to. When there is no
 * session or no ROM bytes, the page only shows an error and its lists stay empty. On commit the
 * rows' records are written back into the ROM bytes and the session is saved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Extensions;
using DraleVel.Types;
using DraleVel.Models;
using DraleVel.Services;

namespace DraleVel.ViewModels
{
    public partial class ArmorEditorViewModel : EditorPageViewModelBase
    {
        public override string DisplayName => "Armor";
        public override string BackgroundColorHex => System.Drawing.Color.FromArgb(64, System.Drawing.Color.Red).ToHex();
        public bool HasError { get; }
        public string ErrorMessage { get; } = string.Empty;

        public IReadOnlyList<string> SpellNames { get; } = Array.Empty<string>();
        public IReadOnlyList<string> TypeNames { get; } = Array.Empty<string>();
        public ObservableCollection<ArmorRowViewModel> Armors { get; } = new();

        public ArmorEditorViewModel(ShellViewModel shell) : base(shell)
        {
            var rom = Shell.CurrentSession?.Project.Rom;
            if (rom == null || rom.Length == 0)
            {
                HasError = true;
                ErrorMessage = Shell.CurrentSession == null
                    ? "No project is currently loaded."
                    : "Project has no ROM data loaded.";
                return;
            }

            ProjectData data = Shell.CurrentSession.Data;
            TypeNames = data.Labels.ArmorTypes;

            // "None" occupies index 0, so a record's Spell value indexes this list directly and
            // ROM spell name k sits at index k + 1.
            var spellNames = new List<string> { "None" };
            spellNames.AddRange(RomText.GetSpellNames(rom, data));
            SpellNames = spellNames;

            List<string> classNames = RomText.GetClassNames(rom, data);
            // Class sprites are built once here and shared by every row's equip chips.
            IReadOnlyList<ClassSprite> classSprites = ClassSpriteBuilder.BuildAll(rom, data, classNames);

            foreach (ArmorRecord armor in ArmorRomReader.ReadAll(rom, data))
            {
                Armors.Add(new ArmorRowViewModel(armor, classSprites));
            }
        }

        // Validation notification: refuse to save while any row has a bad numeric field.
        protected override void OnCommit()
        {
            // With nothing loaded there is nothing to write, so the page closes without touching
            // the ROM.
            if (HasError) { base.OnCommit(); return; }

            if (Armors.Any(row => row.HasErrors))
            {
                Shell.ShowToast("Fix the highlighted field(s) before saving.");
                // Returning without calling base keeps the page open so the flagged fields can be
                // corrected.
                return;
            }

            ProjectSession session = Shell.CurrentSession;
            byte[] rom = session.Project.Rom;
            // Records are written into the session's ROM array in place, and Save then receives
            // that same array.
            ArmorRomWriter.WriteAll(rom, Armors.Select(row => row.Record).ToList(), session.Data);
            session.Serialization.Save(session.Project, session.Data, rom,
                ["ArmorDataOffset", "ArmorTypeOffset", "ArmorPermsOffset", "ArmorPriceOffset"]);
            MarkSessionSaved();
            base.OnCommit();
        }
    }
}
