/*
 * Exposes one class record for editing as text fields and computes the running per-level totals
 * shown for that class. Each text setter stores the raw text, parses it, clamps the number to
 * 0–255, writes it into Record, and records or clears a validation error for INotifyDataErrorInfo.
 * Setters for stats that feed the totals also call RecalculateTotals. That method walks the
 * level-up group's levels, accumulating HP, stats and spell counts from the record, the current
 * globals and the view scale. It pushes each level's snapshot into the entry at the same index in
 * Levels, so Levels must match the group's level count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Models;

namespace DraleVel.ViewModels
{
    public class ClassRowViewModel : ObservableObject, INotifyDataErrorInfo
    {
        private readonly ClassLevelUpGroup _group;
        private readonly List<int> _expTable;
        /// <summary>
        /// Both getters are called on every recalculation, so totals use the globals and view scale
        /// current at that moment, not values fixed at construction.
        /// </summary>
        private readonly Func<ClassGlobalContext> _getGlobals;
        private readonly Func<int> _getViewScale;

        public ClassRecord Record { get; }

        public string Name
        {
            get => Record.Name;
            set => SetProperty(Record.Name, value, Record, (r, v) => r.Name = v);
        }

        public int ClassIndex => Record.ClassIndex;

        public string ClassIdHexText
        {
            get => _classIdHexText;
            // Parsed as hexadecimal, unlike the decimal stat fields; no totals depend on ClassId,
            // so nothing is recalculated.
            set => SetHexField(ref _classIdHexText, value, parsed => Record.ClassId = parsed);
        }

        public string StartingHpText
        {
            get => _startingHpText;
            set => SetTextField(ref _startingHpText, value, parsed =>
            {
                Record.StartingHp = parsed;
                // Record is written before recalculating so the walk reads the new value.
                RecalculateTotals();
            });
        }

        public string StrText
        {
            get => _strText;
            set => SetTextField(ref _strText, value, parsed =>
            {
                Record.Str = parsed;
                RecalculateTotals();
            });
        }

        public string AgiText
        {
            get => _agiText;
            set => SetTextField(ref _agiText, value, parsed =>
            {
                Record.Agi = parsed;
                RecalculateTotals();
            });
        }

        public string IntText
        {
            get => _intText;
            set => SetTextField(ref _intText, value, parsed =>
            {
                Record.Int = parsed;
                RecalculateTotals();
            });
        }

        public string VitText
        {
            get => _vitText;
            set => SetTextField(ref _vitText, value, parsed =>
            {
                Record.Vit = parsed;
                RecalculateTotals();
            });
        }

        public string LuckText
        {
            get => _luckText;
            set => SetTextField(ref _luckText, value, parsed =>
            {
                Record.Luck = parsed;
                RecalculateTotals();
            });
        }

        public string DamageText
        {
            get => _damageText;
            // Damage, hit, evade and magic-defense values don't enter RecalculateTotals, so these
            // setters only write Record.
            set => SetTextField(ref _damageText, value, parsed => Record.Damage = parsed);
        }

        public string HitText
        {
            get => _hitText;
            set => SetTextField(ref _hitText, value, parsed => Record.Hit = parsed);
        }

        public string EvadeText
        {
            get => _evadeText;
            set => SetTextField(ref _evadeText, value, parsed => Record.Evade = parsed);
        }

        public string MagDefText
        {
            get => _magDefText;
            set => SetTextField(ref _magDefText, value, parsed => Record.MagDef = parsed);
        }

        public string HitPctUpText
        {
            get => _hitPctUpText;
            set => SetTextField(ref _hitPctUpText, value, parsed => Record.HitPctUp = parsed);
        }

        public string MagDefUpText
        {
            get => _magDefUpText;
            set => SetTextField(ref _magDefUpText, value, parsed => Record.MagDefUp = parsed);
        }

        public ObservableCollection<ClassLevelEntryViewModel> Levels { get; } = new();

        public ClassRowViewModel(
            ClassRecord record,
            ClassLevelUpGroup group,
            List<int> expTable,
            Func<ClassGlobalContext> getGlobals,
            Func<int> getViewScale)
        {
            Record = record;
            _group = group;
            _expTable = expTable;
            _getGlobals = getGlobals;
            _getViewScale = getViewScale;
            // Seeds the backing fields directly, bypassing the setters, so construction raises no
            // change events and reports no errors; ClassId shows as two uppercase hex digits, e.g.
            // 10 becomes "0A".
            _classIdHexText = record.ClassId.ToString("X2");
            _startingHpText = record.StartingHp.ToString();
            _strText = record.Str.ToString();
            _agiText = record.Agi.ToString();
            _intText = record.Int.ToString();
            _vitText = record.Vit.ToString();
            _luckText = record.Luck.ToString();
            _damageText = record.Damage.ToString();
            _hitText = record.Hit.ToString();
            _evadeText = record.Evade.ToString();
            _magDefText = record.MagDef.ToString();
            _hitPctUpText = record.HitPctUp.ToString();
            _magDefUpText = record.MagDefUp.ToString();
            // Runs last because it recalculates totals, which reads Record and needs the level
            // entries it creates.
            RebuildLevels();
        }

        public ClassLevelUpGroup LevelUpGroup => _group;

        /// <summary>
        /// Goes through the setters, so each field raises a change and clears any error, and each
        /// of the six totals-related fields triggers its own recalculation.
        /// </summary>
        public void ReloadStartupFields()
        {
            StartingHpText = Record.StartingHp.ToString();
            StrText = Record.Str.ToString();
            AgiText = Record.Agi.ToString();
            IntText = Record.Int.ToString();
            VitText = Record.Vit.ToString();
            LuckText = Record.Luck.ToString();
            DamageText = Record.Damage.ToString();
            HitText = Record.Hit.ToString();
            EvadeText = Record.Evade.ToString();
            MagDefText = Record.MagDef.ToString();
            HitPctUpText = Record.HitPctUp.ToString();
            MagDefUpText = Record.MagDefUp.ToString();
        }

        public void RebuildLevels()
        {
            // Each entry receives its index, its level data, the shared experience table and
            // RecalculateTotals as a callback.
            Levels.Clear();
            for (var l = 0; l < _group.Levels.Count; l++)
                Levels.Add(new ClassLevelEntryViewModel(l, _group.Levels[l], _expTable, RecalculateTotals));
            // New entries start without totals, so a full walk follows immediately.
            RecalculateTotals();
        }

        public void RecalculateTotals()
        {
            var globals = _getGlobals();
            var viewScale = _getViewScale();

            var currentHp = Record.StartingHp;
            // Stats are tracked doubled so that a view scale of 1 can add half a point per level,
            // and SetTotals receives them shifted right by one. E.g. Str 5 starts at 10, three
            // unflagged levels at scale 1 give 13, and 6 is shown.
            var currentStr = Record.Str * 2;
            var currentAgi = Record.Agi * 2;
            var currentInt = Record.Int * 2;
            var currentVit = Record.Vit * 2;
            var currentLuck = Record.Luck * 2;

            int saivlMagicBonusHp;
            // Bonus HP for levels with flag 5 uses the maximum at scale 2, the minimum at 0, and
            // otherwise the midpoint rounded down. E.g. min 10, max 21 gives (11 >> 1) + 10 = 15.
            if (viewScale == 2) saivlMagicBonusHp = globals.StrongHpBonusRangeMax;
            else if (viewScale == 0) saivlMagicBonusHp = globals.StrongHpBonusRangeMin;
            else saivlMagicBonusHp = ((globals.StrongHpBonusRangeMax - globals.StrongHpBonusRangeMin) >> 1) + globals.StrongHpBonusRangeMin;

            var mpStartingValues = new int[8];
            var classIndexMod6 = ClassIndex % 6;
            // With no range in use, every class starts with StartingMp in slot 0; otherwise only
            // classes whose index modulo 6 lies inside the inclusive range do, e.g. index 8 checks
            // 2.
            var firstMp = !globals.UsingInitialMpClassesRange
                || (classIndexMod6 >= globals.InitialMpClassesRangeMinIndex
                    && classIndexMod6 <= globals.InitialMpClassesRangeMaxIndex);
            mpStartingValues[0] = firstMp ? globals.StartingMp : 0;

            // Hold takes precedence over cap: a held class gets an MP cap of 0, a capped class
            // PostHoldCapLimit, and every other class MpCapAllChars. Class 0 counts as held only
            // while HoldMp1Active is set.
            var holdMp = (globals.HoldMp1Active && ClassIndex == 0) || ClassIndex == globals.HoldMp2ClassIndex;
            var capMp = !holdMp && (ClassIndex == globals.CapMp1ClassIndex || ClassIndex == globals.CapMp2ClassIndex);
            var mpCap = holdMp ? 0 : (capMp ? globals.PostHoldCapLimit : globals.MpCapAllChars);

            for (var l = 0; l < _group.Levels.Count; l++)
            {
                var level = _group.Levels[l];
                var flags = level.SaivlFlags;

                // Uses VIT as accumulated before this level's increase. Because VIT is doubled, >>
                // 3 adds a quarter of the shown VIT, e.g. 20 (VIT 10) adds 1 + 2 = 3.
                currentHp += 1 + (currentVit >> 3);
                if (flags[5]) currentHp += saivlMagicBonusHp;

                // Scale 2 grants every stat a full point regardless of flags. Otherwise a set flag
                // grants a full point and a clear flag adds the scale in half points: nothing at
                // 0, half at 1. Flags 4 to 0 map to STR, AGI, INT, VIT, LUCK.
                if (viewScale == 2)
                {
                    currentStr += 2; currentAgi += 2; currentInt += 2; currentVit += 2; currentLuck += 2;
                }
                else
                {
                    currentStr += flags[4] ? 2 : viewScale;
                    currentAgi += flags[3] ? 2 : viewScale;
                    currentInt += flags[2] ? 2 : viewScale;
                    currentVit += flags[1] ? 2 : viewScale;
                    currentLuck += flags[0] ? 2 : viewScale;
                }

                // Spell counts are cumulative across levels; each set flag adds one to its slot.
                for (var id = 0; id < 8; id++)
                    if (level.SpellFlags[id]) mpStartingValues[id]++;

                // The MP array is cloned because later iterations keep changing it, and each level
                // needs its own snapshot.
                Levels[l].SetTotals(
                    currentHp, currentStr >> 1, currentAgi >> 1, currentInt >> 1, currentVit >> 1, currentLuck >> 1,
                    (int[])mpStartingValues.Clone(), globals.HpMax, mpCap);
            }
        }

        #region Validation

        /// <summary>
        /// Holds at most one message per property; HasErrors and GetErrors read from it.
        /// </summary>
        private readonly Dictionary<string, string> _errorsByProperty = new();

        /// <summary>
        /// Stores and announces the raw text even when it is invalid, so the box keeps what was
        /// typed. Only a parsed number reaches apply, clamped to 0–255, so "300" writes 255 while
        /// the text stays "300". On a failed parse, Record keeps its previous value.
        /// </summary>
        private void SetTextField(ref string field, string value, Action<int> apply, [CallerMemberName] string? propertyName = null)
        {
            field = value;
            OnPropertyChanged(propertyName);
            if (int.TryParse(value, out var parsed))
            {
                apply(Math.Clamp(parsed, 0, 255));
                SetError(propertyName, null);
            }
            else
            {
                SetError(propertyName, "Must be a whole number.");
            }
        }

        private void SetHexField(ref string field, string value, Action<int> apply, [CallerMemberName] string? propertyName = null)
        {
            field = value;
            OnPropertyChanged(propertyName);
            // Accepts bare hex digits under the invariant culture; e.g. "1F" applies 31 and "100"
            // is clamped to 255.
            if (int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsed))
            {
                apply(Math.Clamp(parsed, 0, 255));
                SetError(propertyName, null);
            }
            else
            {
                SetError(propertyName, "Must be a hex value (0-FF).");
            }
        }

        /// <summary>
        /// Clearing raises ErrorsChanged only if an error was present; setting always raises it,
        /// even when the same message is already stored.
        /// </summary>
        private void SetError(string? propertyName, string? error)
        {
            if (error is null)
            {
                if (_errorsByProperty.Remove(propertyName!))
                    ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            }
            else
            {
                _errorsByProperty[propertyName!] = error;
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            }
        }

        public bool HasErrors => _errorsByProperty.Count > 0;
        public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;
        /// <summary>
        /// Returns a one-element sequence for a property with an error and an empty one otherwise;
        /// a null name yields empty, so no entity-level errors are reported.
        /// </summary>
        public IEnumerable GetErrors(string? propertyName)
            => propertyName is not null && _errorsByProperty.TryGetValue(propertyName, out var error)
                ? [error] : Array.Empty<string>();

        /// <summary>
        /// These stay empty only until the constructor fills them from Record.
        /// </summary>
        private string _classIdHexText = "";
        private string _startingHpText = "";
        private string _strText = "";
        private string _agiText = "";
        private string _intText = "";
        private string _vitText = "";
        private string _luckText = "";
        private string _damageText = "";
        private string _hitText = "";
        private string _evadeText = "";
        private string _magDefText = "";
        private string _hitPctUpText = "";
        private string _magDefUpText = "";

        #endregion
    }
}
