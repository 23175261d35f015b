/*
 * Presents one armor record as an editable row with three numeric text fields, spell and type
 * selectors, and chip collections for element defense and class equip flags. Each edit writes
 * straight into the wrapped ArmorRecord, which the editor later collects through Record for
 * saving. Text fields go through SetTextField, which parses and clamps the value and records parse
 * failures in a per-property error map exposed through INotifyDataErrorInfo. HasErrors lets the
 * editor block saving while any bad entry remains.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Models;

namespace DraleVel.ViewModels
{
    public partial class ArmorRowViewModel : ObservableObject, INotifyDataErrorInfo
    {
        private readonly ArmorRecord _armor;
        private string _absorbText;
        private string _evadeText;
        private string _priceText;

        public ArmorRecord Record => _armor;
        public string Name => _armor.Name;

        public ObservableCollection<FlagChipViewModel> DefenseFlags { get; } = new();
        public ObservableCollection<ClassEquipChipViewModel> UserFlags { get; } = new();

        [ObservableProperty] private int _selectedSpellIndex;
        [ObservableProperty] private int _selectedTypeIndex;

        // INotifyDataErrorInfo bindings for the validated numeric fields.
        private readonly Dictionary<string, string> _errorsByProperty = new();
        /// <summary>
        /// True while any text field holds unparsable input; ArmorEditorViewModel checks this
        /// before saving.
        /// </summary>
        public bool HasErrors => _errorsByProperty.Count > 0;
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public string AbsorbText
        {
            get => _absorbText;
            set => SetTextField(ref _absorbText, value, 255, parsed => _armor.Absorb = parsed);
        }

        public string EvadeText
        {
            get => _evadeText;
            set => SetTextField(ref _evadeText, value, 255, parsed => _armor.Evade = parsed);
        }

        public string PriceText
        {
            get => _priceText;
            set => SetTextField(ref _priceText, value, 65535, parsed => _armor.Price = parsed);
        }

        public ArmorRowViewModel(ArmorRecord armor, IReadOnlyList<ClassSprite> classSprites)
        {
            _armor = armor;
            _absorbText = armor.Absorb.ToString();
            _evadeText = armor.Evade.ToString();
            _priceText = armor.Price.ToString();
            // Backing fields are set directly, so the change hooks below do not write back to the
            // record during construction.
            _selectedSpellIndex = armor.Spell;
            _selectedTypeIndex = armor.TypeValue;

            for (int e = 0; e < FF1Elements.DefaultElements.Length; e++)
            {
                // A per-iteration copy is needed because a for loop's variable is shared by all
                // iterations, so the lambdas would otherwise all see its final value.
                int index = e;
                string name = FF1Elements.DefaultElements[e];
                DefenseFlags.Add(new FlagChipViewModel(Abbreviate(name), name, armor.Defense[e],
                    isSet => armor.Defense[index] = isSet));
            }

            for (int c = 0; c < armor.Users.Length; c++)
            {
                int index = c;
                // When there are more user flags than sprites, the extra flags reuse the last
                // sprite.
                ClassSprite sprite = c < classSprites.Count ? classSprites[c] : classSprites[^1];
                UserFlags.Add(new ClassEquipChipViewModel(sprite, armor.Users[c],
                    isSet => armor.Users[index] = isSet));
            }
        }

        partial void OnSelectedSpellIndexChanged(int value) => _armor.Spell = value;
        partial void OnSelectedTypeIndexChanged(int value) => _armor.TypeValue = value;

        /// <summary>
        /// Shortens a name to at most three characters for the chip label, for example "Poison" to
        /// "Poi".
        /// </summary>
        private static string Abbreviate(string name) => name.Length > 3 ? name[..3] : name;

        // Parses a numeric string into `apply`, clamping to [0, max]; non-numeric input records
        // an inline error (shown via INotifyDataErrorInfo) and leaves the model untouched. The
        // failed input is still stored so the textbox keeps the user's text visible.
        private void SetTextField(ref string field, string value, int max, Action<int> apply,
            [CallerMemberName] string propertyName = null)
        {
            field = value;
            OnPropertyChanged(propertyName);
            // For PriceText, "70000" stores 65535 and "-5" stores 0; "abc" keeps the text but
            // leaves the record's previous price unchanged.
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

        private void SetError(string propertyName, string error)
        {
            if (error == null)
            {
                // Clearing raises ErrorsChanged only when an error actually existed, while setting
                // raises it every time, even when the message is unchanged.
                if (_errorsByProperty.Remove(propertyName))
                {
                    ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
                }
            }
            else
            {
                _errorsByProperty[propertyName] = error;
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            }
        }

        public IEnumerable GetErrors(string propertyName)
        {
            // A null property name, which asks for object-level errors, gets an empty list, since
            // errors are kept only per property.
            return propertyName != null && _errorsByProperty.TryGetValue(propertyName, out string error)
                ? [error]
                : Array.Empty<string>();
        }
    }
}
