/*
 * View models for a weapons editor page, which turns each weapon record read from the loaded ROM
 * into an editable row and writes all rows back on commit. WeaponsEditorViewModel builds one
 * WeaponRowViewModel per record, each with its decoded graphic, palette swatches and flag chips.
 * Row setters and chip callbacks write straight into the shared WeaponRecord, while text fields
 * are parsed, clamped and tracked as validation errors so that commit refuses to save while any
 * row has one. The palette, graphic and magic-graphic pickers each serve one row at a time: an
 * owner field remembers that row until the picker's callback applies the choice, refreshes the
 * row's image and clears the owner.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Extensions;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace DraleVel.ViewModels
{
    public partial class WeaponPaletteSwatchViewModel : ObservableObject
    {
        /// <summary>
        /// Fixed at construction and never changed afterwards.
        /// </summary>
        public int SlotIndex { get; }

        [ObservableProperty]
        private IBrush _color1 = Brushes.Transparent;

        [ObservableProperty]
        private IBrush _color2 = Brushes.Transparent;

        [ObservableProperty]
        private IBrush _color3 = Brushes.Transparent;

        [ObservableProperty]
        private bool _isSelected;

        public WeaponPaletteSwatchViewModel(int slotIndex) => SlotIndex = slotIndex;
    }

    public partial class WeaponRowViewModel : ObservableObject, INotifyDataErrorInfo
    {
        /// <summary>
        /// The same instance that Record returns for commit. Every setter and chip callback below
        /// changes it in place, so edits reach it without a separate copy step.
        /// </summary>
        private readonly WeaponRecord _weapon;

        /// <summary>
        /// Offset between stored palette IDs and the number shown to the user. For example,
        /// PaletteId 0x25 (37) displays as "5", which matches the slot index that
        /// OnWeaponPaletteSlotSelected adds to 0x20. The same offset also feeds the first swatch
        /// colour.
        /// </summary>
        private const int _palIndex1Base = 32;

        public WeaponRecord Record => _weapon;

        public string Name => _weapon.Name;

        private string _damageText;

        public string DamageText
        {
            get => _damageText;
            // Damage is clamped to 0..255 before it is stored.
            set => SetTextField(ref _damageText, value, 0xFF, v => _weapon.Damage = v);
        }

        private string _hitPercentText;
        public string HitPercentText
        {
            get => _hitPercentText;
            set => SetTextField(ref _hitPercentText, value, 0xFF, v => _weapon.HitPercent = v);
        }

        private string _critText;
        public string CritText
        {
            get => _critText;
            set => SetTextField(ref _critText, value, 0xFF, v => _weapon.Crit = v);
        }

        private string _priceText;
        public string PriceText
        {
            get => _priceText;
            // Price allows the wider range 0..65535.
            set => SetTextField(ref _priceText, value, 0xFFFF, v => _weapon.Price = v);
        }

        [ObservableProperty]
        private int _selectedSpellIndex;

        /// <summary>
        /// The selected index is stored unchanged as the record's Spell value.
        /// </summary>
        partial void OnSelectedSpellIndexChanged(int value) => _weapon.Spell = value;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PaletteIdDisplay))]
        private int _paletteId;

        public string PaletteIdDisplay => (PaletteId - _palIndex1Base).ToString();

        partial void OnPaletteIdChanged(int value)
        {
            // The record must be updated first, because the swatches are rebuilt from the record's
            // DecodedPaletteId and not from the raw value.
            _weapon.PaletteId = value;
            PaletteColorSwatches = BuildPaletteSwatches(_weapon.DecodedPaletteId);
        }

        [ObservableProperty]
        private int _graphicId;

        partial void OnGraphicIdChanged(int value) => _weapon.GraphicId = value;

        /// <summary>
        /// This is not rebuilt when GraphicId or PaletteId change. The editor's RefreshGraphicImage
        /// sets it after each picker choice.
        /// </summary>
        [ObservableProperty]
        private IImage? _graphicImage;

        [ObservableProperty]
        private IReadOnlyList<IBrush> _paletteColorSwatches = Array.Empty<IBrush>();

        public ObservableCollection<FlagChipViewModel> ElementFlags { get; } = new();
        public ObservableCollection<FlagChipViewModel> CategoryFlags { get; } = new();
        public ObservableCollection<ClassEquipChipViewModel> UserFlags { get; } = new();

        /// <summary>
        /// Backing fields are filled directly rather than through the setters, so building a row
        /// parses nothing, raises no change or error events and writes nothing back to the record.
        /// </summary>
        public WeaponRowViewModel(
            WeaponRecord weapon,
            IReadOnlyList<string> categoryNames,
            IReadOnlyList<ClassSprite> classSprites,
            IImage graphicImage)
        {
            _weapon = weapon;
            _damageText = weapon.Damage.ToString();
            _hitPercentText = weapon.HitPercent.ToString();
            _critText = weapon.Crit.ToString();
            _priceText = weapon.Price.ToString();
            _selectedSpellIndex = weapon.Spell;
            _graphicImage = graphicImage;
            _graphicId = weapon.GraphicId;
            _paletteId = weapon.PaletteId;
            _paletteColorSwatches = BuildPaletteSwatches(weapon.DecodedPaletteId);

            // Elements is indexed with the same i as DefaultElements, so the record's Elements
            // array must be at least that long.
            for (int i = 0; i < FF1Elements.DefaultElements.Length; i++)
            {
                // Each lambda needs its own copy of the index, because the for-loop variable is
                // shared across iterations and every callback would otherwise see its final value.
                int index = i;
                string elementName = FF1Elements.DefaultElements[i];
                ElementFlags.Add(new FlagChipViewModel(Abbreviate(elementName), elementName, weapon.Elements[i], v => weapon.Elements[index] = v));
            }

            for (int i = 0; i < weapon.EnemyCategories.Length; i++)
            {
                int index = i;
                // When the labels list is shorter than the record's array, a generated name such
                // as "Category 3" is used instead.
                string categoryName = i < categoryNames.Count ? categoryNames[i] : $"Category {i}";
                CategoryFlags.Add(new FlagChipViewModel(Abbreviate(categoryName), categoryName, weapon.EnemyCategories[i], v => weapon.EnemyCategories[index] = v));
            }

            for (int i = 0; i < weapon.Users.Length; i++)
            {
                int index = i;
                // When there are fewer sprites than users, the last sprite is reused, so
                // classSprites must not be empty.
                ClassSprite sprite = i < classSprites.Count ? classSprites[i] : classSprites[^1];
                UserFlags.Add(new ClassEquipChipViewModel(sprite, weapon.Users[i], v => weapon.Users[index] = v));
            }
        }

        /// <summary>
        /// Shortens a label to at most three characters, e.g. "Fire" becomes "Fir", and leaves
        /// shorter names as they are.
        /// </summary>
        private static string Abbreviate(string name) => name.Length > 3 ? name[..3] : name;

        /// <summary>
        /// Since + binds tighter than &amp;, each index is (base + paletteRef) &amp; 0x3F, which
        /// keeps it within 0..63. For paletteRef 5 the indices are 37, 21 and 5.
        /// </summary>
        private static IReadOnlyList<IBrush> BuildPaletteSwatches(int paletteRef) => new IBrush[]
        {
            ToBrush(NesPalette.Colors[_palIndex1Base + paletteRef & 0x3F]),
            ToBrush(NesPalette.Colors[0x10 + paletteRef & 0x3F]),
            ToBrush(NesPalette.Colors[paletteRef & 0x3F]),
        };

        /// <summary>
        /// Expects rgb packed as 0xRRGGBB. Each cast keeps only the low byte of the shifted value.
        /// </summary>
        private static IBrush ToBrush(uint rgb) => new SolidColorBrush(Avalonia.Media.Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));

        /// <summary>
        /// The raw text is always kept so the box shows what was typed, but only a parsed number
        /// reaches the record, clamped to 0..max. With max 255, "300" stores 255 and "-4" stores 0,
        /// while "abc" leaves the record unchanged and sets an error under the calling property's
        /// name, e.g. "DamageText".
        /// </summary>
        private void SetTextField(ref string field, string value, int max, Action<int> apply, [CallerMemberName] string? propertyName = null)
        {
            field = value;
            OnPropertyChanged(propertyName);

            if (int.TryParse(value, out int parsed))
            {
                apply(Math.Clamp(parsed, 0, max));
                SetError(propertyName, null);
            }
            else
            {
                SetError(propertyName, "Must be a whole number.");
            }
        }

        // --- INotifyDataErrorInfo ---------------------

        private readonly Dictionary<string, string> _errorsByProperty = new();

        /// <summary>
        /// Stays true while any text field holds unparsable input. The editor checks this before
        /// saving.
        /// </summary>
        public bool HasErrors => _errorsByProperty.Count > 0;

        public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

        /// <summary>
        /// Returns at most one message per property, and an empty sequence for null or error-free
        /// names.
        /// </summary>
        public IEnumerable GetErrors(string? propertyName) =>
            propertyName != null && _errorsByProperty.TryGetValue(propertyName, out string? error) ? new[] { error } : Array.Empty<string>();

        /// <summary>
        /// Clearing raises ErrorsChanged only when an entry was actually removed. Setting an error
        /// always raises it, even if the message is unchanged.
        /// </summary>
        private void SetError(string? propertyName, string? error)
        {
            if (error == null)
            {
                if (_errorsByProperty.Remove(propertyName!))
                    ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName!));
            }
            else
            {
                _errorsByProperty[propertyName!] = error;
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName!));
            }
        }
    }

    public partial class WeaponsEditorViewModel : EditorPageViewModelBase
    {
        /// <summary>
        /// Stays empty when the constructor stops early on a missing ROM.
        /// </summary>
        public IReadOnlyList<string> SpellNames { get; } = Array.Empty<string>();
        public ObservableCollection<WeaponRowViewModel> Weapons { get; } = new();

        public override string DisplayName => "Weapons";
        /// <summary>
        /// Red at alpha 64.
        /// </summary>
        public override string BackgroundColorHex => System.Drawing.Color.FromArgb(64, System.Drawing.Color.Red).ToHex();

        /// <summary>
        /// Set only when there is no session or the ROM is empty. In that case Weapons and
        /// SpellNames stay empty.
        /// </summary>
        public bool HasError { get; }
        public string ErrorMessage { get; } = string.Empty;

        public WeaponPalettePickerViewModel WeaponPalettePicker { get; }
        public WeaponGraphicPickerViewModel WeaponGraphicPicker { get; }

        public WeaponsEditorViewModel(ShellViewModel shell) : base(shell)
        {
            // The pickers are created before the ROM check, so they exist even on the error path.
            WeaponPalettePicker = new WeaponPalettePickerViewModel(OnWeaponPaletteSlotSelected);
            WeaponGraphicPicker = new WeaponGraphicPickerViewModel(OnWeaponGraphicSelected);
            byte[]? rom = Shell.CurrentSession?.Project.Rom;
            if (rom == null || rom.Length == 0)
            {
                HasError = true;
                ErrorMessage = Shell.CurrentSession == null ? "No project is currently loaded." : "Project has no ROM data loaded.";
                return;
            }

            ProjectData data = Shell.CurrentSession!.Data;
            // "None" takes index 0, followed by the spell names and then the attack names.
            var spellNames = new List<string> { "None" };
            spellNames.AddRange(RomText.GetSpellNames(rom, data, 0));
            spellNames.AddRange(RomText.GetAttackNames(rom, data, 0));

            SpellNames = spellNames;

            var classNames = RomText.GetClassNames(rom, data, 0);
            var classSprites = ClassSpriteBuilder.BuildAll(rom, data, classNames);
            var categoryNames = data.Labels.EnemyCategories;

            foreach (WeaponRecord weapon in WeaponRomReader.ReadAll(rom, data))
            {
                // Each graphic is decoded at 16×16 with the record's decoded palette. A null
                // decode leaves the row without an image.
                byte[]? graphic = WeaponGraphicReader.Decode(rom, data, weapon.DecodedGraphicId, weapon.DecodedPaletteId);
                IImage? image = graphic == null ? null : BitmapBuilder.CreateBitmap(graphic, 16, 16);
                Weapons.Add(new WeaponRowViewModel(weapon, categoryNames, classSprites, image));
            }
        }

        /// <summary>
        /// In the error state this only runs the base commit. If any row has a validation error, it
        /// shows a toast and returns without calling the base, so nothing is written.
        /// </summary>
        protected override void OnCommit()
        {
            if (HasError)
            {
                base.OnCommit();
                return;
            }

            if (Weapons.Any(row => row.HasErrors))
            {
                Shell.ShowToast("Fix the highlighted field(s) before saving.");
                return;
            }

            ProjectSession session = Shell.CurrentSession!;
            byte[] rom = session.Project.Rom;

            // Writes every row's record into the project's ROM array in place, and Save then
            // receives that same array.
            WeaponRomWriter.WriteAll(rom, Weapons.Select(row => row.Record).ToList(), session.Data);
            session.Serialization.Save(session.Project, session.Data, rom, new[]
            {
                "WeaponDataOffset", "WeaponPermsOffset", "WeaponPriceOffset", "Bank09Data2Offset",
            });

            MarkSessionSaved();
            base.OnCommit();
        }

        [ObservableProperty]
        private bool _isWeaponMagicGraphicOverlayVisible;

        [ObservableProperty]
        private WeaponMagicGraphicViewModel? _activeWeaponMagicGraphic;

        private WeaponRowViewModel? _weaponMagicGraphicOwner;

        [RelayCommand]
        private void OpenWeaponMagicGraphicEditor(WeaponRowViewModel row)
        {
            // A negative decoded graphic ID leaves no graphic to edit, so the overlay is not
            // opened.
            if (row.Record.DecodedGraphicId < 0)
                return;

            byte[]? rom = Shell.CurrentSession?.Project.Rom;
            if (rom == null) return;
            ProjectData data = Shell.CurrentSession!.Data;

            // The owner is stored before the overlay opens so that the commit callback knows which
            // row's image to refresh.
            _weaponMagicGraphicOwner = row;
            ActiveWeaponMagicGraphic = new WeaponMagicGraphicViewModel(
                WeaponMagicGraphicReader.Read(rom, data, row.Record.DecodedGraphicId, row.Record.DecodedPaletteId, true),
                CommitWeaponMagicGraphicEditor,
                CloseWeaponMagicGraphicOverlay);
            IsWeaponMagicGraphicOverlayVisible = true;
        }

        /// <summary>
        /// Writes the edited graphic into the ROM array only when an editor and an owner both
        /// exist. The overlay is closed in every case.
        /// </summary>
        private void CommitWeaponMagicGraphicEditor()
        {
            if (ActiveWeaponMagicGraphic != null && _weaponMagicGraphicOwner != null)
            {
                byte[]? rom = Shell.CurrentSession?.Project.Rom;
                if (rom != null)
                {
                    WeaponMagicGraphicReader.Write(rom, Shell.CurrentSession!.Data, ActiveWeaponMagicGraphic.Graphic);
                    RefreshGraphicImage(_weaponMagicGraphicOwner);
                }
            }
            CloseWeaponMagicGraphicOverlay();
        }

        /// <summary>
        /// All three fields are reset together so that a later callback cannot act on a stale row
        /// or graphic.
        /// </summary>
        private void CloseWeaponMagicGraphicOverlay()
        {
            IsWeaponMagicGraphicOverlayVisible = false;
            ActiveWeaponMagicGraphic = null;
            _weaponMagicGraphicOwner = null;
        }

        private WeaponRowViewModel? _weaponPaletteOwner;

        [RelayCommand]
        private void OpenWeaponPaletteEditor(WeaponRowViewModel row)
        {
            // Must be set before Open, because the slot callback ignores selections when no owner
            // is stored.
            _weaponPaletteOwner = row;
            WeaponPalettePicker.Open(row.Record.DecodedPaletteId);
        }

        private void OnWeaponPaletteSlotSelected(int slotIndex)
        {
            if (_weaponPaletteOwner is not { } row)
                return;

            // Slot 5 becomes 0x25. Setting PaletteId runs OnPaletteIdChanged, which updates the
            // record and swatches, so the refresh below decodes with the new palette.
            row.PaletteId = 0x20 + slotIndex;
            RefreshGraphicImage(row);
            // Clearing the owner makes any further slot callback a no-op until the picker is
            // opened again for a row.
            _weaponPaletteOwner = null;
        }

        private WeaponRowViewModel? _weaponGraphicOwner;

        [RelayCommand]
        private void OpenWeaponGraphicPicker(WeaponRowViewModel row)
        {
            byte[]? rom = Shell.CurrentSession?.Project.Rom;
            if (rom == null) return;

            _weaponGraphicOwner = row;
            WeaponGraphicPicker.Open(rom, Shell.CurrentSession!.Data, row.Record.DecodedGraphicId, row.Record.DecodedPaletteId);
        }

        private void OnWeaponGraphicSelected(int graphicIndex)
        {
            if (_weaponGraphicOwner is not { } row)
                return;

            // A negative index stores 0, while any other index maps to index * 4 + 128, e.g. 3
            // becomes 140.
            row.GraphicId = graphicIndex < 0 ? 0 : graphicIndex * 4 + 128;
            RefreshGraphicImage(row);
            _weaponGraphicOwner = null;
        }

        /// <summary>
        /// Decodes the image again from the row's current decoded graphic and palette IDs, and does
        /// nothing when no ROM is loaded.
        /// </summary>
        private void RefreshGraphicImage(WeaponRowViewModel row)
        {
            byte[]? rom = Shell.CurrentSession?.Project.Rom;
            if (rom == null) return;

            byte[]? graphic = WeaponGraphicReader.Decode(rom, Shell.CurrentSession!.Data, row.Record.DecodedGraphicId, row.Record.DecodedPaletteId);
            row.GraphicImage = graphic == null ? null : BitmapBuilder.CreateBitmap(graphic, 16, 16);
        }
    }
}
