using System;
using System.Collections.Generic;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Core.Helpers;
using DraleVel.Models;

namespace DraleVel.ViewModels;

/// <summary>
/// Display VM for one level-up row in the per-class analysis panel.
/// Per-level totals are displayed as decimal text; the HP total is
/// capped at the global HP maximum and every Total Magic cell at the
/// global MP maximum.
///
/// <para>Flag changes write straight into the underlying
/// <see cref="ClassLevelUpEntry"/> and trigger the recalc callback,
/// which refreshes the totals through <see cref="SetTotals"/>.</para>
///
/// <para>XP is treated as a per-class input, not a derived total: the
/// editor's XP cell stays where the user typed it.</para>
///
/// <para>Spell-charge flags (1M, 2M, …) are rendered as
/// <see cref="FlagChipViewModel"/>s alongside the SAIVL flags.</para>
/// </summary>
public partial class ClassLevelEntryViewModel : ObservableObject
{
    private const int StrongIndex = 5;

    /// <summary>
    /// Row 0 is the first level-up, so index 0 is shown as level 2.
    /// </summary>
    public int LevelNumber => _levelIndex + 2;

    [ObservableProperty]
    private string _totalHpText = "";
    [ObservableProperty]
    private string _totalStrText = "";
    [ObservableProperty]
    private string _totalAgiText = "";
    [ObservableProperty]
    private string _totalIntText = "";
    [ObservableProperty]
    private string _totalVitText = "";
    [ObservableProperty]
    private string _totalLucText = "";
    [ObservableProperty]
    private string _totalMagicText = "";
    /// <summary>
    /// Labels indexed by flag position in the entry: Luc, Vit, Int,
    /// Agi, Str, and the Strong flag at <see cref="StrongIndex"/>.
    /// </summary>
    private static readonly string[] SaivlLabels = ["Luc", "Vit", "Int", "Agi", "Str", "Strong"];

    /// <summary>
    /// Order in which the five SAIVL flags are pushed to
    /// <see cref="SaivlFlags"/>: Str, Int, Vit, Agi, Luc.
    /// </summary>
    private static readonly int[] SaivlDisplayOrder = [4, 2, 1, 3, 0];

    private readonly int _levelIndex;
    private readonly IList<int> _expTable;
    private readonly Action _recalc;
    private string _expText = "0";

    public ClassLevelEntryViewModel(
        int levelIndex,
        ClassLevelUpEntry entry,
        IList<int> expTable,
        Action recalc)
    {
        _levelIndex = levelIndex;
        _expTable = expTable;
        _recalc = recalc;
        // expTable must already hold an entry at levelIndex, or construction throws.
        _expText = expTable[levelIndex].ToString();

        foreach (int displayIdx in SaivlDisplayOrder)
        {
            int captured = displayIdx;
            SaivlFlags.Add(new FlagChipViewModel(
                label: SaivlLabels[captured],
                tooltip: SaivlLabels[captured],
                isSet: entry.SaivlFlags[captured],
                onChanged: isSet =>
                {
                    // Writes straight into the shared entry, then recalculates so SetTotals
                    // refreshes every total cell.
                    entry.SaivlFlags[captured] = isSet;
                    _recalc();
                }));
        }

        // Strong flag — kept apart from the SAIVL chips and rendered
        // on its own as a single chip.
        StrongFlag = new FlagChipViewModel(
            label: SaivlLabels[StrongIndex],
            tooltip: SaivlLabels[StrongIndex],
            isSet: entry.SaivlFlags[StrongIndex],
            onChanged: isSet =>
            {
                // Same write-then-recalc path as the SAIVL chips, but for the Strong slot at index
                // 5.
                entry.SaivlFlags[StrongIndex] = isSet;
                _recalc();
            });

        for (int i = 0; i < entry.SpellFlags.Length; i++)
        {
            // A per-iteration copy is required because the for variable is shared; otherwise every
            // setter would use the final i and index past the array.
            int captured = i;
            string fixedLabel = $"{i + 1}M";
            string hoverLabel = $"Level {i + 1} spell charge";
            SpellFlags.Add(new FlagChipViewModel(
                label: fixedLabel,
                tooltip: hoverLabel,
                isSet: entry.SpellFlags[i],
                onChanged: isSet =>
                {
                    entry.SpellFlags[captured] = isSet;
                    _recalc();
                }));
        }

        // The SAIVL group uses the default sizing; the spell-charge
        // group is sized by its widest label.
        FlagChipGroup.Configure(SaivlFlags, FlagChipSizing.Default, null);
        FlagChipGroup.Configure(SpellFlags, FlagChipSizing.WidestLabel, null);
    }

    /// <summary>
    /// Flag chip collections for the SAIVL flags (in
    /// <see cref="SaivlDisplayOrder"/>) and the spell-charge flags
    /// (1M, 2M, …).
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<FlagChipViewModel> SaivlFlags { get; } = [];
    public System.Collections.ObjectModel.ObservableCollection<FlagChipViewModel> SpellFlags { get; } = [];

    /// <summary>
    /// Strong flag exposed as its own VM so it can be rendered as a
    /// standalone chip outside the SAIVL group.
    /// </summary>
    public FlagChipViewModel StrongFlag { get; }

    /// <summary>
    /// Editable XP entry. Parsed values are clamped to 0..0xFFFFFF and
    /// written into the XP table.
    /// </summary>
    public string ExpText
    {
        get => _expText;
        set
        {
            // The typed text is kept even when it does not parse, and the table is then left
            // unchanged.
            _expText = value;
            OnPropertyChanged();
            if (int.TryParse(value, out int parsed))
            {
                // The clamp keeps out-of-range input in range: "-5" stores 0 and "20000000" stores
                // 16777215.
                _expTable[_levelIndex] = Math.Clamp(parsed, 0, 16777215);
            }
        }
    }

    /// <summary>
    /// Writes the per-level totals as decimal text. HP is capped at
    /// <paramref name="hpMax"/>; each Total Magic cell is capped at
    /// <paramref name="mpMax"/>, cells are separated by a slash and a
    /// line break is inserted before the fifth cell.
    /// </summary>
    public void SetTotals(int totalHp, int totalStr, int totalAgi, int totalInt, int totalVit, int totalLuc, IReadOnlyList<int> totalMagic, int hpMax, int mpMax)
    {
        // Only HP is capped; the five stat totals are shown as given.
        TotalHpText = (totalHp > hpMax ? hpMax : totalHp).ToString();
        TotalStrText = totalStr.ToString();
        TotalAgiText = totalAgi.ToString();
        TotalIntText = totalInt.ToString();
        TotalVitText = totalVit.ToString();
        TotalLucText = totalLuc.ToString();

        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < totalMagic.Count; i++)
        {
            int displayValue = totalMagic[i] > mpMax ? mpMax : totalMagic[i];
            // Every cell but the first and fifth gets a leading slash, so eight cells a..h render
            // as "a/b/c/d", a line break, then "e/f/g/h". An empty list gives empty text.
            if (i > 0 && i % 4 != 0)
            {
                sb.Append('/');
            }
            if (i == 4)
            {
                sb.Append('\n');
            }
            sb.Append(displayValue);
        }
        TotalMagicText = sb.ToString();
    }
}
