/*
 * Loads class data from the session's ROM into editable view models, lets the user change it, and
 * writes it back on commit. The constructor reads names, level-up groups, an experience table,
 * global byte values and code-slot toggles, then builds one ClassRowViewModel per class. Text
 * properties and combo indexes update private fields and call RecalculateTotals on the selected
 * row, which reads the current values back through GetGlobalContext. OnCommit writes all of it
 * into the ROM array and passes SaveTargets, plus any names added by pastes, to the session
 * serializer. Mapman and battle-pic overlays edit bitmap and palette buffers held in fields, and
 * class-to-class paste or swap writes straight into the ROM.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DraleVel.Extensions;
using System.IO;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;

public partial class ClassesEditorViewModel : EditorPageViewModelBase, INotifyDataErrorInfo
{
	public override string DisplayName => "Classes";

	public override string BackgroundColorHex => System.Drawing.Color.FromArgb(64, System.Drawing.Color.Red).ToHex();

	protected override string SettingsEditorName => "classes";

	/// <summary>
	/// The Show* flags read editor settings on every get, so they must be re-raised here to update
	/// bindings. Totals are recalculated because ShowInitialMpClassesRange also goes into
	/// GetGlobalContext.
	/// </summary>
	protected override void OnEditorSettingsChanged()
	{
		OnPropertyChanged(nameof(ShowBbma1));
		OnPropertyChanged(nameof(ShowBbma2));
		OnPropertyChanged(nameof(ShowCapMp1));
		OnPropertyChanged(nameof(ShowCapMp2));
		OnPropertyChanged(nameof(ShowHoldMp1));
		OnPropertyChanged(nameof(ShowHoldMp2));
		OnPropertyChanged(nameof(ShowInitialMpClassesRange));
		SelectedClass?.RecalculateTotals();
	}

	/// <summary>
	/// Set only by the constructor, when there is no ROM or the group map can't be read. It is
	/// separate from HasErrors, which reports per-field input validation.
	/// </summary>
	public bool HasError { get; }
	public string ErrorMessage { get; } = string.Empty;

	/// <summary>
	/// Null while the index is -1, its starting value, or whenever it falls outside Classes.
	/// </summary>
	public ClassRowViewModel? SelectedClass =>
		SelectedClassIndex >= 0 && SelectedClassIndex < Classes.Count ? Classes[SelectedClassIndex] : null;

	public bool HasSelectedClass => SelectedClass is not null;

	/// <summary>
	/// Parsed and clamped values used for totals and for commit. The matching *Text fields below
	/// keep the raw user input, which may differ or be invalid.
	/// </summary>
	private int _startingMp;
	private int _maxHp;
	private int _strongHpBonusRangeMin;
	private int _strongHpBonusRangeMax;
	private int _mpCapAllChars;
	private int _postHoldCapLimit;

	private string _startingMpText = "0";
	private string _maxHpText = "0";
	private string _strongHpBonusRangeMinText = "0";
	private string _strongHpBonusRangeMaxText = "0";
	private string _mpCapAllCharsText = "0";
	private string _postHoldCapLimitText = "0";

	/// <summary>
	/// Typing "300" keeps "300" in the box, but 255 reaches _startingMp because SetGlobalText
	/// clamps to 0..255.
	/// </summary>
	public string StartingMpText
	{
		get => _startingMpText;
		set => SetGlobalText(ref _startingMpText, value, 255, parsed => _startingMp = parsed);
	}

	public string MaxHpText
	{
		get => _maxHpText;
		// Held as the ROM word minus one. OnCommit adds the one back and caps the result at
		// 0xFFFF.
		set => SetGlobalText(ref _maxHpText, value, 65535, parsed => _maxHp = parsed);
	}

	public string StrongHpBonusRangeMinText
	{
		get => _strongHpBonusRangeMinText;
		set => SetGlobalText(ref _strongHpBonusRangeMinText, value, 255, parsed => _strongHpBonusRangeMin = parsed);
	}

	public string StrongHpBonusRangeMaxText
	{
		get => _strongHpBonusRangeMaxText;
		set => SetGlobalText(ref _strongHpBonusRangeMaxText, value, 255, parsed => _strongHpBonusRangeMax = parsed);
	}

	public string MpCapAllCharsText
	{
		get => _mpCapAllCharsText;
		// The limit is 254 because commit stores the value plus one in a single byte: 254 + 1 =
		// 255.
		set => SetGlobalText(ref _mpCapAllCharsText, value, 254, parsed => _mpCapAllChars = parsed);
	}

	public string PostHoldCapLimitText
	{
		get => _postHoldCapLimitText;
		set => SetGlobalText(ref _postHoldCapLimitText, value, 254, parsed => _postHoldCapLimit = parsed);
	}

	/// <summary>
	/// With no session every option shows. Otherwise each flag is the inverse of its "Ignore..."
	/// setting in the "classes" section, which defaults to false, so the option shows.
	/// </summary>
	public bool ShowBbma1 => Shell.CurrentSession is null || !Shell.CurrentSession.Data.EditorSettings.GetBool("classes", "IgnoreBBMA1", false);
	public bool ShowBbma2 => Shell.CurrentSession is null || !Shell.CurrentSession.Data.EditorSettings.GetBool("classes", "IgnoreBBMA2", false);
	public bool ShowCapMp1 => Shell.CurrentSession is null || !Shell.CurrentSession.Data.EditorSettings.GetBool("classes", "IgnoreCapMP1", false);
	public bool ShowCapMp2 => Shell.CurrentSession is null || !Shell.CurrentSession.Data.EditorSettings.GetBool("classes", "IgnoreCapMP2", false);
	public bool ShowHoldMp1 => Shell.CurrentSession is null || !Shell.CurrentSession.Data.EditorSettings.GetBool("classes", "IgnoreHoldMP1", false);
	public bool ShowHoldMp2 => Shell.CurrentSession is null || !Shell.CurrentSession.Data.EditorSettings.GetBool("classes", "IgnoreHoldMP2", false);
	public bool ShowInitialMpClassesRange => Shell.CurrentSession is null || !Shell.CurrentSession.Data.EditorSettings.GetBool("classes", "IgnoreInitialMpClassesRange", false);

	/// <summary>
	/// Both lists stay empty when the constructor returns early on an error.
	/// </summary>
	public IReadOnlyList<ClassNameOption> ClassNames { get; } = [];
	/// <summary>
	/// The &lt;ignore&gt; option sits at index ClassNames.Count. That is why an index equal to the
	/// class count means "ignore" in ClampBbmaIndex, ReadClassSlotIndex and WriteClassSlot.
	/// </summary>
	public IReadOnlyList<ClassNameOption> ClassNamesWithIgnore { get; } = [];

	public ObservableCollection<ClassRowViewModel> Classes { get; } = [];

	/// <summary>
	/// At most one message per property name. Filled by SetError and read through GetErrors and
	/// HasErrors.
	/// </summary>
	private readonly Dictionary<string, string> _errorsByProperty = [];
	private readonly List<ClassLevelUpGroup> _levelUpGroups = [];
	private readonly List<int> _expTable = [];
	/// <summary>
	/// Maps a class index to an index in _levelUpGroups. Several classes can map to the same group,
	/// and they then share one level-up block.
	/// </summary>
	private readonly List<int> _classGroupMap = [];

	/// <summary>
	/// A selection change must refresh the menu headers, the paste/swap availability and the
	/// can-execute state of the three copy/paste commands.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedClass)),
	 NotifyPropertyChangedFor(nameof(HasSelectedClass)),
	 NotifyPropertyChangedFor(nameof(CopyMenuHeader)),
	 NotifyPropertyChangedFor(nameof(PasteMenuHeader)), NotifyPropertyChangedFor(nameof(SwapMenuHeader)), NotifyPropertyChangedFor(nameof(CanPasteOrSwap)),
	 NotifyCanExecuteChangedFor(nameof(CopyClassCommand)), NotifyCanExecuteChangedFor(nameof(OpenPasteCommand)), NotifyCanExecuteChangedFor(nameof(OpenSwapCommand))]
	private int _selectedClassIndex = -1;

	/// <summary>
	/// Rows read this through the lambda passed to them in the constructor, so they always see the
	/// current scale.
	/// </summary>
	[ObservableProperty]
	private int _viewScale = 1;

	[ObservableProperty]
	private int _selectedBbma1StatsIndex;

	[ObservableProperty]
	private int _selectedBbma1HitsIndex;

	[ObservableProperty]
	private int _selectedBbma2StatsIndex;

	[ObservableProperty]
	private int _selectedBbma2HitsIndex;

	[ObservableProperty]
	private int _selectedCapMp1Index;

	[ObservableProperty]
	private int _selectedCapMp2Index;

	[ObservableProperty]
	private int _selectedHoldMp1Index;

	[ObservableProperty]
	private int _selectedHoldMp2Index;

	/// <summary>
	/// Only the first class or &lt;ignore&gt; can be chosen. Index 0 means the slot is active and
	/// index 1 means it is ignored.
	/// </summary>
	public IReadOnlyList<ClassNameOption> HoldMp1Options { get; } = [];

	[ObservableProperty]
	private int _selectedInitialMpClassesRangeMinIndex;

	[ObservableProperty]
	private int _selectedInitialMpClassesRangeMaxIndex;

	/// <summary>
	/// Each of these indexes goes into GetGlobalContext, so the selected row's derived columns must
	/// be rebuilt.
	/// </summary>
	partial void OnViewScaleChanged(int value) => SelectedClass?.RecalculateTotals();

	partial void OnSelectedCapMp1IndexChanged(int value) => SelectedClass?.RecalculateTotals();

	partial void OnSelectedCapMp2IndexChanged(int value) => SelectedClass?.RecalculateTotals();

	partial void OnSelectedHoldMp1IndexChanged(int value) => SelectedClass?.RecalculateTotals();

	partial void OnSelectedHoldMp2IndexChanged(int value) => SelectedClass?.RecalculateTotals();

	/// <summary>
	/// Keeps min &lt;= max. If min moves to 5 while max is 3, max is set to 5. The max handler then
	/// sees 5 is not below 5 and leaves min alone, so the two handlers never loop.
	/// </summary>
	partial void OnSelectedInitialMpClassesRangeMinIndexChanged(int value)
	{
		if (value > SelectedInitialMpClassesRangeMaxIndex)
			SelectedInitialMpClassesRangeMaxIndex = value;
		SelectedClass?.RecalculateTotals();
	}

	partial void OnSelectedInitialMpClassesRangeMaxIndexChanged(int value)
	{
		if (value < SelectedInitialMpClassesRangeMinIndex)
			SelectedInitialMpClassesRangeMinIndex = value;
		SelectedClass?.RecalculateTotals();
	}

	/// <summary>
	/// The order of steps matters: names come first because their count bounds every index, and the
	/// group map must exist before rows look up their groups. Each early return leaves HasError set
	/// and all collections empty.
	/// </summary>
	public ClassesEditorViewModel(ShellViewModel shell) : base(shell)
	{
		byte[]? rom = Shell.CurrentSession?.Project.Rom;
		if (rom is null || rom.Length == 0)
		{
			HasError = true;
			ErrorMessage = Shell.CurrentSession is null
				? "No project is currently loaded."
				: "Project has no ROM data loaded.";
			return;
		}

		ProjectData data = Shell.CurrentSession!.Data;
		List<string> classNamePool = RomText.GetClassNames(rom, data);
		List<ClassNameOption> classNames = classNamePool.Select(name => new ClassNameOption(name)).ToList();
		ClassNameOption ignoreOption = new("<ignore>");
		ClassNames = classNames;
		ClassNamesWithIgnore = [.. classNames, ignoreOption];
		// If there are no class names, the only choice is <ignore>.
		HoldMp1Options = classNames.Count > 0 ? [classNames[0], ignoreOption] : [ignoreOption];

		// Only an InvalidDataException from the group map read is turned into an error message.
		// Exceptions from the other readers are not caught here.
		try
		{
			_classGroupMap = ClassLevelUpReader.ReadClassGroupMap(rom, data);
		}
		catch (InvalidDataException ex)
		{
			HasError = true;
			ErrorMessage = ex.Message;
			return;
		}
		_levelUpGroups.AddRange(ClassLevelUpReader.ReadGroups(rom, data));
		_expTable.AddRange(ClassLevelUpReader.ReadExpTable(rom, data));

		_startingMp = rom[data.RomValues.GetOffset("StartingMpOffset")];
		_startingMpText = _startingMp.ToString();
		// The ROM stores max HP plus one. A word of 1000 shows as 999, and a word of 0 shows as 0
		// rather than -1.
		int hpMaxWord = RomBinary.GetLittleEndianWord(rom, data.RomValues.GetOffset("HpMaxOffset"));
		_maxHp = hpMaxWord > 0 ? hpMaxWord - 1 : 0;
		_maxHpText = _maxHp.ToString();
		_strongHpBonusRangeMin = rom[data.RomValues.GetOffset("StrongHpBonusRangeMinOffset")];
		_strongHpBonusRangeMinText = _strongHpBonusRangeMin.ToString();
		_strongHpBonusRangeMax = rom[data.RomValues.GetOffset("StrongHpBonusRangeMaxOffset")];
		_strongHpBonusRangeMaxText = _strongHpBonusRangeMax.ToString();
		// The same plus-one storage applies here. A byte of 0 gives -1, which Math.Max turns into
		// 0.
		int mpCapAll = rom[data.RomValues.GetOffset("MpCapOffset")] - 1;
		_mpCapAllChars = Math.Max(mpCapAll, 0);
		_mpCapAllCharsText = _mpCapAllChars.ToString();
		int capMpLimit = rom[data.RomValues.GetOffset("CapMpLimitOffset")] - 1;
		_postHoldCapLimit = Math.Max(capMpLimit, 0);
		_postHoldCapLimitText = _postHoldCapLimit.ToString();

		// Any stored byte outside the class range selects the <ignore> entry.
		_selectedBbma1StatsIndex = ClampBbmaIndex(rom[data.RomValues.GetOffset("BbmaClass1StatsOffset")], classNamePool.Count);
		_selectedBbma1HitsIndex = ClampBbmaIndex(rom[data.RomValues.GetOffset("BbmaClass1HitsOffset")], classNamePool.Count);
		_selectedBbma2StatsIndex = ClampBbmaIndex(rom[data.RomValues.GetOffset("BbmaClass2StatsOffset")], classNamePool.Count);
		_selectedBbma2HitsIndex = ClampBbmaIndex(rom[data.RomValues.GetOffset("BbmaClass2HitsOffset")], classNamePool.Count);

		int capMpBase = data.RomValues.GetOffset("CapMpCodeOffset");
		// The first CapMP slot has its code bytes at base+2/+3 and its class id at base+1. The
		// second has code at +6/+7 and id at +5.
		_selectedCapMp1Index = ReadClassSlotIndex(rom, CapMpCodeDefault, capMpBase, 2, 1, classNamePool.Count);
		_selectedCapMp2Index = ReadClassSlotIndex(rom, CapMpCodeDefault, capMpBase, 6, 5, classNamePool.Count);

		int holdMpBase = data.RomValues.GetOffset("HoldMpCodeOffset");
		// The first HoldMP slot has no class id byte. Only whether its code bytes at base+0/+1
		// match the default is read.
		_selectedHoldMp1Index = ReadSlotActive(rom, HoldMpCodeDefault, holdMpBase, 0) ? 0 : 1;
		_selectedHoldMp2Index = ReadClassSlotIndex(rom, HoldMpCodeDefault, holdMpBase, 4, 3, classNamePool.Count);

		byte initialMpRangeMin = rom[data.RomValues.GetOffset("InitialMpClassesRangeMinOffset")];
		_selectedInitialMpClassesRangeMinIndex = ClampClassIndex(initialMpRangeMin, classNamePool.Count);
		// The max is stored plus one, so a byte of 4 gives index 3. A byte of 0 gives -1, which is
		// out of range and falls back to the min index.
		int initialMpRangeMax = rom[data.RomValues.GetOffset("InitialMpClassesRangeMaxOffset")] - 1;
		_selectedInitialMpClassesRangeMaxIndex = initialMpRangeMax >= 0 && initialMpRangeMax < classNamePool.Count
			? initialMpRangeMax
			: _selectedInitialMpClassesRangeMinIndex;

		// Each row gets its shared level-up group through the map, plus the shared experience
		// table. It also gets callbacks, so later totals use the current globals and scale.
		foreach (ClassRecord record in ClassRomReader.ReadAll(rom, data, classNamePool))
		{
			ClassLevelUpGroup group = _levelUpGroups[_classGroupMap[record.ClassIndex]];
			Classes.Add(new ClassRowViewModel(record, group, _expTable, GetGlobalContext, () => ViewScale));
		}

		// Going through the generated property raises the notifications that make the first class
		// visible as selected.
		if (Classes.Count > 0)
			SelectedClassIndex = 0;
	}

	/// <summary>
	/// An out-of-range id falls back to the first class instead of &lt;ignore&gt;.
	/// </summary>
	private static int ClampClassIndex(int value, int count) =>
		value >= 0 && value < count ? value : 0;

	private static int ClampBbmaIndex(int value, int count) =>
		value >= 0 && value < count ? value : count; // count = the <ignore> entry

	// A class slot is active only when its compare/branch bytes match the stock code
	private static readonly byte[] CapMpCodeDefault = [0xC9, 0x06, 0xF0, 0x08, 0xC9, 0x07, 0xF0, 0x04];
	private static readonly byte[] HoldMpCodeDefault = [0xF0, 0x40, 0xC9, 0x01, 0xF0, 0x3C];

	/// <summary>
	/// Names of RomValues offsets passed to session.Serialization.Save on every commit. Targets
	/// added by pastes are appended to them.
	/// </summary>
	public static readonly IReadOnlyList<string> SaveTargets =
	[
		"Bank00BaseOffset", "ExpOffset", "LevelUpOffset", "HitPctIncreaseOffset", "MagDefIncreaseOffset",
		"HpMaxOffset", "StrongHpBonusRangeMinOffset", "StrongHpBonusRangeMaxOffset",
		"HoldMpClassId2Offset", "HoldMpClass1Offset", "HoldMpClass2Offset",
		"CapMpClassId1Offset", "CapMpClassId2Offset", "CapMpClass1Offset", "CapMpClass2Offset",
		"MpCapOffset", "CapMpLimitOffset",
		"BbmaClass1StatsOffset", "BbmaClass2StatsOffset", "BbmaClass1HitsOffset", "BbmaClass2HitsOffset",
		"BbmaClass1UnadjOffset", "BbmaClass2UnadjOffset", "BbmaClass1ReadjOffset", "BbmaClass2ReadjOffset",
		"InitialMpClassesRangeMinOffset", "InitialMpClassesRangeMaxOffset", "StartingMpOffset",
		"Bank09ChrData", "Bank09ChrData2", "BattleSpritePalettes", "InBattleCharPaletteAssign",
		"ClassBattleSpritePalette2", "OverworldPatternTableOffset",
	];

	/// <summary>
	/// With classCount 8: matching code and id byte 3 give 3. Matching code and id byte 9 give 8
	/// (&lt;ignore&gt;). Code that does not match gives 8 whatever the id is.
	/// </summary>
	private static int ReadClassSlotIndex(byte[] rom, byte[] referenceBytes, int baseOffset, int relCodeOffset, int relIdOffset, int classCount)
	{
		if (!ReadSlotActive(rom, referenceBytes, baseOffset, relCodeOffset))
			return classCount; // <ignore>
		byte id = rom[baseOffset + relIdOffset];
		return id < classCount ? id : classCount;
	}

	/// <summary>
	/// Compares the two bytes at relCodeOffset and relCodeOffset + 1 with the same positions in the
	/// reference array.
	/// </summary>
	private static bool ReadSlotActive(byte[] rom, byte[] referenceBytes, int baseOffset, int relCodeOffset) =>
		rom[baseOffset + relCodeOffset] == referenceBytes[relCodeOffset]
		&& rom[baseOffset + relCodeOffset + 1] == referenceBytes[relCodeOffset + 1];

	/// <summary>
	/// The id byte is written in both cases. An ignored slot therefore stores the class count as
	/// its id.
	/// </summary>
	private static void WriteClassSlot(byte[] rom, byte[] referenceBytes, int baseOffset, int relCodeOffset, int relIdOffset, int selectedIndex, int classCount)
	{
		bool active = selectedIndex < classCount; // the <ignore> entry is the last combo item
		WriteSlotActive(rom, referenceBytes, baseOffset, relCodeOffset, active);
		rom[baseOffset + relIdOffset] = (byte)selectedIndex;
	}

	// Disabled (<ignore>) form is two 0xEA NOP bytes; enabled restores the stock compare/branch bytes
	private static void WriteSlotActive(byte[] rom, byte[] referenceBytes, int baseOffset, int relCodeOffset, bool active)
	{
		rom[baseOffset + relCodeOffset] = active ? referenceBytes[relCodeOffset] : (byte)0xEA;
		rom[baseOffset + relCodeOffset + 1] = active ? referenceBytes[relCodeOffset + 1] : (byte)0xEA;
	}

	/// <summary>
	/// Built fresh on each call, so every row recalculation sees the latest parsed text values and
	/// combo indexes. HoldMP1 is passed as a flag because it has no class id.
	/// </summary>
	private ClassGlobalContext GetGlobalContext() => new(
		_startingMp, _mpCapAllChars, _postHoldCapLimit,
		SelectedCapMp1Index, SelectedCapMp2Index,
		SelectedHoldMp1Index == 0, SelectedHoldMp2Index,
		_maxHp, _strongHpBonusRangeMin, _strongHpBonusRangeMax,
		ShowInitialMpClassesRange, SelectedInitialMpClassesRangeMinIndex, SelectedInitialMpClassesRangeMaxIndex);

	// texts only hold the value between keystrokes; invalid input highlights the cell
	private void SetGlobalText(ref string field, string value, int max, Action<int> apply, [CallerMemberName] string propertyName = null!)
	{
		// The field is stored and announced before parsing, so the box keeps whatever was typed
		// even when it doesn't parse.
		field = value;
		OnPropertyChanged(propertyName);
		if (int.TryParse(value, out int parsed))
		{
			// Valid input out of range is clamped silently. "-5" becomes 0 and no error is shown.
			parsed = Math.Clamp(parsed, 0, max);
			apply(parsed);
			SetError(propertyName, null);
			SelectedClass?.RecalculateTotals(); // global fields feed the derived columns
		}
		else
		{
			SetError(propertyName, "Must be a whole number.");
		}
	}

	private void SetError(string propertyName, string? error)
	{
		// Clearing raises ErrorsChanged only when an entry was actually removed. Setting always
		// raises it, even when the message is unchanged.
		if (error is null) { if (_errorsByProperty.Remove(propertyName)) ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName)); }
		else
		{
			_errorsByProperty[propertyName] = error;
			ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
		}
	}

	public bool HasErrors => _errorsByProperty.Count > 0;
	public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;
	/// <summary>
	/// A null or unknown property name returns an empty sequence.
	/// </summary>
	public IEnumerable GetErrors(string? propertyName) =>
		propertyName is not null && _errorsByProperty.TryGetValue(propertyName, out string? error) ? new[] { error } : [];

	/// <summary>
	/// With a load error nothing is written, and only the base commit runs. Pending field errors,
	/// at page or row level, block the whole save.
	/// </summary>
	protected override void OnCommit()
	{
		if (HasError) { base.OnCommit(); return; }
		if (HasErrors || Classes.Any(row => row.HasErrors))
		{
			Shell.ShowToast("Fix the highlighted field(s) before saving.");
			return;
		}

		var session = Shell.CurrentSession!;
		byte[] rom = session.Project.Rom!;
		ProjectData data = session.Data;
		ClassRomWriter.WriteAll(rom, [.. Classes.Select(row => row.Record)], data);
		ClassLevelUpWriter.WriteGroups(rom, _levelUpGroups, data);
		ClassLevelUpWriter.WriteExpTable(rom, _expTable, data);

		rom[data.RomValues.GetOffset("StartingMpOffset")] = (byte)_startingMp;
		// Reverses the constructor's minus one.
		int hpMax = Math.Min(_maxHp + 1, 0xFFFF);
		RomBinary.SetLittleEndianWord(rom, data.RomValues.GetOffset("HpMaxOffset"), hpMax);
		rom[data.RomValues.GetOffset("StrongHpBonusRangeMinOffset")] = (byte)_strongHpBonusRangeMin;
		rom[data.RomValues.GetOffset("StrongHpBonusRangeMaxOffset")] = (byte)_strongHpBonusRangeMax;

		// Both caps get back their plus one and are limited to a byte.
		rom[data.RomValues.GetOffset("MpCapOffset")] = (byte)Math.Min(_mpCapAllChars + 1, 0xFF);
		rom[data.RomValues.GetOffset("CapMpLimitOffset")] = (byte)Math.Min(_postHoldCapLimit + 1, 0xFF);

		// BBMA
		rom[data.RomValues.GetOffset("BbmaClass1StatsOffset")] = (byte)SelectedBbma1StatsIndex;
		// The chosen stats class is written to three offsets per BBMA slot: stats, Unadj and
		// Readj. The hits class is written to one.
		rom[data.RomValues.GetOffset("BbmaClass1UnadjOffset")] = (byte)SelectedBbma1StatsIndex;
		rom[data.RomValues.GetOffset("BbmaClass1ReadjOffset")] = (byte)SelectedBbma1StatsIndex;
		rom[data.RomValues.GetOffset("BbmaClass1HitsOffset")] = (byte)SelectedBbma1HitsIndex;
		rom[data.RomValues.GetOffset("BbmaClass2StatsOffset")] = (byte)SelectedBbma2StatsIndex;
		rom[data.RomValues.GetOffset("BbmaClass2UnadjOffset")] = (byte)SelectedBbma2StatsIndex;
		rom[data.RomValues.GetOffset("BbmaClass2ReadjOffset")] = (byte)SelectedBbma2StatsIndex;
		rom[data.RomValues.GetOffset("BbmaClass2HitsOffset")] = (byte)SelectedBbma2HitsIndex;

		// CapMP compare-list slots and HoldMP list slots
		int capMpBase = data.RomValues.GetOffset("CapMpCodeOffset");
		// ClassNames.Count is the same count the constructor used, so <ignore> round-trips as the
		// last index.
		WriteClassSlot(rom, CapMpCodeDefault, capMpBase, 2, 1, SelectedCapMp1Index, ClassNames.Count);
		WriteClassSlot(rom, CapMpCodeDefault, capMpBase, 6, 5, SelectedCapMp2Index, ClassNames.Count);
		int holdMpBase = data.RomValues.GetOffset("HoldMpCodeOffset");
		WriteSlotActive(rom, HoldMpCodeDefault, holdMpBase, 0, SelectedHoldMp1Index == 0);
		WriteClassSlot(rom, HoldMpCodeDefault, holdMpBase, 4, 3, SelectedHoldMp2Index, ClassNames.Count);
		rom[data.RomValues.GetOffset("InitialMpClassesRangeMinOffset")] = (byte)SelectedInitialMpClassesRangeMinIndex;
		// The plus one reverses the minus one applied when the constructor read the max.
		rom[data.RomValues.GetOffset("InitialMpClassesRangeMaxOffset")] = (byte)(SelectedInitialMpClassesRangeMaxIndex + 1);

		// Copied so SaveTargets itself is never changed. Pasted targets pile up and are not
		// cleared by this class, so each later commit saves them again.
		var work = new List<string>(SaveTargets);
		work.AddRange(_pastedSaveTargets);
		session.Serialization.Save(session.Project, session.Data, rom, work);
		MarkSessionSaved();
		base.OnCommit();
	}

	// ------------ class mapman graphic editing ------------

	public ObservableCollection<SpriteGraphicColorSwatchViewModel> MapmanTopColors { get; } = [];
	public ObservableCollection<SpriteGraphicColorSwatchViewModel> MapmanBottomColors { get; } = [];

	[ObservableProperty]
	private bool _isMapmanGraphicEditorOverlayVisible;

	[ObservableProperty]
	private ChrBlockPixelEditorViewModel? _activeMapmanGraphicEditor;

	[ObservableProperty]
	private ChrImageTransfer? _mapmanImageTransfer;

	[ObservableProperty]
	private ITileGridSelection? _mapmanTopColorSelection;

	[ObservableProperty]
	private ITileGridSelection? _mapmanBottomColorSelection;

	/// <summary>
	/// Buffers of the open mapman editor. The palette has two four-entry halves: 0-3 for top blocks
	/// and 4-7 for bottom blocks. The bitmap holds one byte per pixel, 64 per block.
	/// </summary>
	private byte[]? _activeMapmanBitmap;
	private byte[]? _activeMapmanPalette;
	private int _activeMapmanClassIndex;
	private NesPalettePickerViewModel? _mapmanColorPicker;

	/// <summary>
	/// Created on first use and reused. A picked color comes back through OnMapmanColorPicked.
	/// </summary>
	public NesPalettePickerViewModel MapmanColorPicker =>
		_mapmanColorPicker ??= new NesPalettePickerViewModel(OnMapmanColorPicked);

	[RelayCommand]
	private void OpenMapmanGraphicEditor()
	{
		var session = Shell.CurrentSession;
		ClassRowViewModel? selected = SelectedClass;
		if (session?.Project.Rom is not { } rom || selected is null)
			return;
		_activeMapmanClassIndex = selected.Record.ClassIndex;
		_activeMapmanBitmap = ClassMapmanGraphicReader.ReadPixelBitmap(rom, session.Data, _activeMapmanClassIndex);
		_activeMapmanPalette = ClassMapmanGraphicReader.ReadPalette(rom, session.Data, _activeMapmanClassIndex);
		// resolveColor needs the editor's selected block, but the editor doesn't exist yet when
		// the lambda is made. The lambda captures this variable, which is filled in afterwards,
		// and falls back to block 0 until then.
		ChrBlockPixelEditorViewModel? editorRef = null;
		var editor = new ChrBlockPixelEditorViewModel(
			_activeMapmanBitmap,
			blockCount: 16,
			buildBlockImage: BuildMapmanBlockImage,
			resolveColor: pixelValue => ResolveMapmanColor(editorRef?.SelectedBlockIndex ?? 0, pixelValue));
		editorRef = editor;
		editor.PropertyChanged += OnMapmanGraphicEditorPropertyChanged;
		ActiveMapmanGraphicEditor = editor;
		// Row offsets 0 and 4 make the two swatch rows open palette entries 1-3 and 5-7.
		MapmanTopColorSelection = MapmanColorRowSelection(editor, rowOffset: 0);
		MapmanBottomColorSelection = MapmanColorRowSelection(editor, rowOffset: 4);
		// Exported images are 8 blocks wide and 2 high, with each block tagged by its half. The
		// palette predicate marks indices 0 and 4, the first entry of each half.
		MapmanImageTransfer = new ChrImageTransfer(
			suggestedName: () => selected.Name + " Mapman",
			getBitmap: () => _activeMapmanBitmap,
			getLayout: () => ChrImageLayout.Sequential(
				8,
				2,
				i => (byte)(LocalSpriteGraphicReader.IsBottomHalfDisplayPosition(i) ? 1 : 0)),
			getPalette: () => ChrImageTransfer.ResolveNesPalette(_activeMapmanPalette!, i => i % 4 == 0),
			apply: editor.ReplaceBitmap);
		IsMapmanGraphicEditorOverlayVisible = true;
		// Swatches are built after the editor is assigned, so the selected slot comes from it.
		RefreshMapmanPaintColors();
	}

	/// <summary>
	/// Rebuilds three swatches per half from palette entries 1-3 and 5-7. Entries 0 and 4 never get
	/// a swatch. With no editor, slot 1 is marked selected.
	/// </summary>
	private void RefreshMapmanPaintColors()
	{
		MapmanTopColors.Clear();
		MapmanBottomColors.Clear();
		if (_activeMapmanPalette is not { } palette)
			return;
		int slot = ActiveMapmanGraphicEditor?.SelectedColorSlot ?? 1;
		foreach (int slotIndex in new[] { 1, 2, 3 })
		{
			MapmanTopColors.Add(new SpriteGraphicColorSwatchViewModel(slotIndex)
			{
				Color = ToAvaloniaBrush(NesPalette.Colors[palette[slotIndex]]),
				IsSelected = slotIndex == slot,
			});
		}
		foreach (int slotIndex in new[] { 1, 2, 3 })
		{
			MapmanBottomColors.Add(new SpriteGraphicColorSwatchViewModel(slotIndex)
			{
				Color = ToAvaloniaBrush(NesPalette.Colors[palette[4 + slotIndex]]),
				IsSelected = slotIndex == slot,
			});
		}
	}

	// The overlay editor is owned here, so its slot changes route through this VM to
	// keep the bordered swatches in step.
	private void OnMapmanGraphicEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		// Only a change of the color slot matters here. The same slot is highlighted in both rows.
		if (e.PropertyName != nameof(ChrBlockPixelEditorViewModel.SelectedColorSlot)
			|| ActiveMapmanGraphicEditor is not { } editor)
			return;
		foreach (SpriteGraphicColorSwatchViewModel swatch in MapmanTopColors)
			swatch.IsSelected = swatch.SlotIndex == editor.SelectedColorSlot;
		foreach (SpriteGraphicColorSwatchViewModel swatch in MapmanBottomColors)
			swatch.IsSelected = swatch.SlotIndex == editor.SelectedColorSlot;
	}

	[RelayCommand]
	private void SelectMapmanColor(int slotIndex)
	{
		if (ActiveMapmanGraphicEditor is { } editor)
			editor.SelectedColorSlot = slotIndex;
	}

	[RelayCommand]
	private void OpenMapmanColorPicker(int paletteIndex)
	{
		byte[]? palette = _activeMapmanPalette;
		// Accepts entries 1-3 and 5-7 only.
		if (palette is null || paletteIndex < 1 || paletteIndex > 7 || paletteIndex == 4)
			return; // index 4 is the shared backdrop - never poke it from an editor
		MapmanColorPicker.Open(paletteIndex, palette[paletteIndex]);
	}

	/// <summary>
	/// Tile i stands for color slot i + 1. Activating bottom-row tile 2 opens the picker on palette
	/// entry 4 + 2 + 1 = 7.
	/// </summary>
	private TileGridSelection MapmanColorRowSelection(ChrBlockPixelEditorViewModel editor, int rowOffset) =>
		new(
			tileCount: () => 3,
			selectedTileIndex: () => editor.SelectedColorSlot - 1,
			selectTile: i => editor.SelectedColorSlot = i + 1,
			activate: i => OpenMapmanColorPicker(rowOffset + i + 1));

	/// <summary>
	/// Changes only the in-memory palette. The ROM is not touched until CommitMapmanGraphicEditor.
	/// </summary>
	private void OnMapmanColorPicked(int paletteIndex, byte nesIndex)
	{
		byte[]? palette = _activeMapmanPalette;
		ChrBlockPixelEditorViewModel? editor = ActiveMapmanGraphicEditor;
		if (palette is null || editor is null)
			return;
		palette[paletteIndex] = nesIndex;
		RefreshMapmanPaintColors(); // the swatch chips repaint from the shared buffer
		editor.RefreshAllBlockImages(); // pixels on screen follow the recolored entry
		editor.RefreshCloseup();
	}

	[RelayCommand]
	private void CommitMapmanGraphicEditor()
	{
		// If any piece is missing, the overlay just closes and the edits are dropped, as with
		// Cancel.
		if (ActiveMapmanGraphicEditor is not null && _activeMapmanBitmap is not null && _activeMapmanPalette is not null &&
			Shell.CurrentSession?.Project.Rom is { } rom)
		{
			var session = Shell.CurrentSession!;
			ClassMapmanGraphicWriter.WritePixelBitmap(rom, session.Data, _activeMapmanClassIndex, _activeMapmanBitmap);
			ClassMapmanGraphicWriter.WritePalette(rom, session.Data, _activeMapmanClassIndex, _activeMapmanPalette);
		}

		CloseMapmanGraphicEditorOverlay();
	}

	[RelayCommand]
	private void CancelMapmanGraphicEditor()
	{
		CloseMapmanGraphicEditorOverlay();
	}

	private void CloseMapmanGraphicEditorOverlay()
	{
		// The handler is detached before the editor reference is cleared, so the closed editor no
		// longer updates these swatches. An open color picker is hidden too.
		ChrBlockPixelEditorViewModel? editor = ActiveMapmanGraphicEditor;
		if (editor is not null)
			editor.PropertyChanged -= OnMapmanGraphicEditorPropertyChanged;
		IsMapmanGraphicEditorOverlayVisible = false;
		if (_mapmanColorPicker is { } picker)
			picker.IsVisible = false;
		ActiveMapmanGraphicEditor = null;
		MapmanTopColorSelection = null;
		MapmanBottomColorSelection = null;
		MapmanImageTransfer = null;
		_activeMapmanBitmap = null;
		_activeMapmanPalette = null;
		MapmanTopColors.Clear();
		MapmanBottomColors.Clear();
	}

	// Renders one 8x8 mapman block, resolving through the top or bottom sprite palette.
	private IImage BuildMapmanBlockImage(int blockIndex)
	{
		// Each block's 64 pixel values start at blockIndex * 64. The output is BGRA taken from the
		// 0xRRGGBB color. Pixel value 0 gets alpha 0, so it is drawn transparent.
		byte[] bitmap = _activeMapmanBitmap!;
		int half = LocalSpriteGraphicReader.IsBottomHalfDisplayPosition(blockIndex) ? 1 : 0;
		int baseIndex = blockIndex * 64;
		byte[] bgra = new byte[64 * 4];
		for (int pixelIndex = 0; pixelIndex < 64; pixelIndex++)
		{
			byte pixelValue = bitmap[baseIndex + pixelIndex];
			byte alpha = TryResolveMapmanRgb(half, pixelValue, out uint rgb) ? (byte)255 : (byte)0;
			bgra[pixelIndex * 4 + 0] = (byte)(rgb & 0xFF);
			bgra[pixelIndex * 4 + 1] = (byte)((rgb >> 8) & 0xFF);
			bgra[pixelIndex * 4 + 2] = (byte)((rgb >> 16) & 0xFF);
			bgra[pixelIndex * 4 + 3] = alpha;
		}
		return BitmapBuilder.CreateBitmap(bgra, 8, 8);
	}

	IBrush ResolveMapmanColor(int blockIndex, int pixelValue)
	{
		int half = LocalSpriteGraphicReader.IsBottomHalfDisplayPosition(blockIndex) ? 1 : 0;
		return TryResolveMapmanRgb(half, pixelValue, out uint rgb) ? ToAvaloniaBrush(rgb) : Brushes.Transparent;
	}

	/// <summary>
	/// Index 0 in either half is transparent. Otherwise a bottom-half pixel of 2 reads palette[4 +
	/// 2] = palette[6].
	/// </summary>
	private bool TryResolveMapmanRgb(int half, int pixelValue, out uint rgb)
	{
		if (pixelValue == 0 || _activeMapmanPalette is not { } palette)
		{
			rgb = 0;
			return false;
		}
		byte nesIndex = palette[(half * 4) + pixelValue];
		rgb = NesPalette.Colors[nesIndex];
		return true;
	}

	// ------------ class battle-pic editing ------------

	public ObservableCollection<SpriteGraphicColorSwatchViewModel> BattlePicColors { get; } = [];

	[ObservableProperty]
	private bool _isBattlePicEditorOverlayVisible;

	[ObservableProperty]
	private ChrBlockPixelEditorViewModel? _activeBattlePicEditor;

	[ObservableProperty]
	private ChrImageTransfer? _battlePicImageTransfer;

	/// <summary>
	/// Which palette set the class uses. Setting it runs the Changing/Changed hooks below, which
	/// save and reload the palette buffer.
	/// </summary>
	[ObservableProperty]
	private int _activeBattlePicPalAssign;

	// one block per formation cell (13 wide); empty slots are transparent holes
	public ObservableCollection<SourceTilePatternBlockViewModel?> BattlePicBlockCells { get; } = [];

	[ObservableProperty]
	private ITileGridSelection? _battlePicBlockSelection;

	/// <summary>
	/// Buffers of the open battle-pic editor. The palette is indexed directly by pixel value.
	/// </summary>
	private byte[]? _activeBattlePicBitmap;
	private byte[]? _activeBattlePicPalette;
	private int _activeBattlePicClassIndex;
	private int _battlePicCellIndex; // formation cell currently selected in the picker

	[RelayCommand]
	private void OpenBattlePicEditor()
	{
		var session = Shell.CurrentSession;
		ClassRowViewModel? selected = SelectedClass;
		if (session?.Project.Rom is not { } rom || selected is null)
			return;
		// The steps run in order: bitmap, then palette assignment, then the palette read for that
		// assignment. The assignment hooks do nothing while no palette is loaded, as after a
		// close.
		_activeBattlePicClassIndex = selected.Record.ClassIndex;
		_activeBattlePicBitmap = ClassBattlePicReader.ReadPixelBitmap(rom, session.Data, _activeBattlePicClassIndex);
		ActiveBattlePicPalAssign = ClassBattlePicReader.ReadPalAssign(rom, session.Data, _activeBattlePicClassIndex);
		_activeBattlePicPalette = ClassBattlePicReader.ReadPalette(rom, session.Data, ActiveBattlePicPalAssign);
		var editor = new ChrBlockPixelEditorViewModel(
			_activeBattlePicBitmap,
			blockCount: 32,
			buildBlockImage: BuildBattlePicBlockImage,
			resolveColor: ResolveBattlePicColor);
		editor.PropertyChanged += OnBattlePicEditorPropertyChanged;
		BattlePicBlockCells.Clear();
		ReadOnlySpan<byte> formation = ClassBattlePicReader.PicFormation;
		// A formation byte of 0xFF leaves a null hole. Any other byte points at that block of the
		// editor.
		for (int cellIndex = 0; cellIndex < formation.Length; cellIndex++)
		{
			byte blockIndex = formation[cellIndex];
			BattlePicBlockCells.Add(blockIndex == 0xFF ? null : editor.Blocks[blockIndex]);
		}
		ActiveBattlePicEditor = editor;
		_battlePicCellIndex = 0;
		// Grid selection is done through cells rather than blocks, using the two methods below.
		BattlePicBlockSelection = new TileGridSelection(
			tileCount: () => BattlePicBlockCells.Count,
			selectedTileIndex: SelectedBattlePicCell,
			selectTile: SelectBattlePicCell);
		BattlePicImageTransfer = new ChrImageTransfer(
			suggestedName: () => selected.Name + " Battle Pic",
			getBitmap: () => _activeBattlePicBitmap,
			getLayout: BuildBattlePicImageLayout,
			getPalette: () => ChrImageTransfer.ResolveNesPalette(_activeBattlePicPalette!),
			apply: editor.ReplaceBitmap);
		IsBattlePicEditorOverlayVisible = true;
		RefreshBattlePicPaintColors();
	}

	/// <summary>
	/// Battle pics use a single palette row, with swatches for entries 1-3.
	/// </summary>
	private void RefreshBattlePicPaintColors()
	{
		BattlePicColors.Clear();
		if (_activeBattlePicPalette is not { } palette)
			return;
		int slot = ActiveBattlePicEditor?.SelectedColorSlot ?? 1;
		foreach (int slotIndex in new[] { 1, 2, 3 })
		{
			BattlePicColors.Add(new SpriteGraphicColorSwatchViewModel(slotIndex)
			{
				Color = ToAvaloniaBrush(NesPalette.Colors[palette[slotIndex]]),
				IsSelected = slotIndex == slot,
			});
		}
	}

	// The overlay editor is owned here, so its slot changes route through this VM to
	// keep the bordered swatches in step.
	private void OnBattlePicEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName != nameof(ChrBlockPixelEditorViewModel.SelectedColorSlot)
			|| ActiveBattlePicEditor is not { } editor)
			return;
		foreach (SpriteGraphicColorSwatchViewModel swatch in BattlePicColors)
			swatch.IsSelected = swatch.SlotIndex == editor.SelectedColorSlot;
	}

	// Highlight the active block's formation cell, preferring the one last picked.
	private int SelectedBattlePicCell()
	{
		if (ActiveBattlePicEditor is not { } editor)
			return -1;
		// The remembered cell wins when it still shows the selected block. Otherwise the first
		// cell showing that block is used, and -1 means none does.
		int blockIndex = editor.SelectedBlockIndex;
		if (_battlePicCellIndex < BattlePicBlockCells.Count
			&& BattlePicBlockCells[_battlePicCellIndex]?.BlockIndex == blockIndex)
		{
			return _battlePicCellIndex;
		}
		for (int cellIndex = 0; cellIndex < BattlePicBlockCells.Count; cellIndex++)
		{
			if (BattlePicBlockCells[cellIndex]?.BlockIndex == blockIndex)
				return cellIndex;
		}
		return -1;
	}

	// Empty formation cells can't be picked.
	private void SelectBattlePicCell(int cellIndex)
	{
		if (ActiveBattlePicEditor is not { } editor || cellIndex < 0 || cellIndex >= BattlePicBlockCells.Count
			|| BattlePicBlockCells[cellIndex] is not { } cell)
		{
			return;
		}
		// The cell is stored before the block is selected, so SelectedBattlePicCell returns this
		// exact cell.
		_battlePicCellIndex = cellIndex;
		editor.SelectBlockCommand.Execute(cell.BlockIndex);
	}

	[RelayCommand]
	private void SelectBattlePicColor(int slotIndex)
	{
		if (ActiveBattlePicEditor is { } editor)
			editor.SelectedColorSlot = slotIndex;
	}

	[RelayCommand]
	private void CommitBattlePicEditor()
	{
		// The palette is written to the set chosen by the current assignment. A missing piece just
		// closes the overlay.
		if (ActiveBattlePicEditor is not null && _activeBattlePicBitmap is not null && _activeBattlePicPalette is not null &&
			Shell.CurrentSession?.Project.Rom is { } rom)
		{
			var session = Shell.CurrentSession!;
			int palAssign = ActiveBattlePicPalAssign;
			ClassBattlePicWriter.WritePixelBitmap(rom, session.Data, _activeBattlePicClassIndex, _activeBattlePicBitmap);
			ClassBattlePicWriter.WritePalAssign(rom, session.Data, _activeBattlePicClassIndex, palAssign);
			ClassBattlePicWriter.WritePalette(rom, session.Data, palAssign, _activeBattlePicPalette);
		}

		CloseBattlePicEditorOverlay();
	}

	[RelayCommand]
	private void CancelBattlePicEditor()
	{
		CloseBattlePicEditorOverlay();
	}

	private void CloseBattlePicEditorOverlay()
	{
		if (_activeBattlePicEditor is not null)
			_activeBattlePicEditor.PropertyChanged -= OnBattlePicEditorPropertyChanged;
		IsBattlePicEditorOverlayVisible = false;
		ActiveBattlePicEditor = null;
		BattlePicBlockSelection = null;
		BattlePicImageTransfer = null;
		_activeBattlePicBitmap = null;
		_activeBattlePicPalette = null;
		BattlePicColors.Clear();
		BattlePicBlockCells.Clear();
	}

	// Renders one 8x8 block through the class's battle palette.
	private IImage BuildBattlePicBlockImage(int blockIndex)
	{
		// Unlike the mapman renderer, every pixel, value 0 included, is opaque and colored from
		// the palette.
		byte[] bitmap = _activeBattlePicBitmap!;
		byte[] palette = _activeBattlePicPalette!;
		int baseIndex = blockIndex * 64;
		byte[] bgra = new byte[64 * 4];
		for (int pixelIndex = 0; pixelIndex < 64; pixelIndex++)
		{
			uint rgb = NesPalette.Colors[palette[bitmap[baseIndex + pixelIndex]]];
			bgra[pixelIndex * 4 + 0] = (byte)(rgb & 0xFF);
			bgra[pixelIndex * 4 + 1] = (byte)((rgb >> 8) & 0xFF);
			bgra[pixelIndex * 4 + 2] = (byte)((rgb >> 16) & 0xFF);
			bgra[pixelIndex * 4 + 3] = 255;
		}
		return BitmapBuilder.CreateBitmap(bgra, 8, 8);
	}

	// Lays the formation out 13 blocks wide; hole cells map to -1.
	private static ChrImageLayout BuildBattlePicImageLayout()
	{
		// The height is formation.Length / 13 rows. Every block gets half tag 0, from the zeroed
		// byte array.
		ReadOnlySpan<byte> formation = ClassBattlePicReader.PicFormation;
		var rowIndices = new int[formation.Length];
		for (int cellIndex = 0; cellIndex < formation.Length; cellIndex++)
			rowIndices[cellIndex] = formation[cellIndex] == 0xFF ? -1 : formation[cellIndex];
		return new ChrImageLayout(13,
			formation.Length / 13, rowIndices, new byte[rowIndices.Length], null);
	}

	private IBrush ResolveBattlePicColor(int pixelValue)
	{
		return ToAvaloniaBrush(NesPalette.Colors[_activeBattlePicPalette![pixelValue]]);
	}

	/// <summary>
	/// Unpacks a 0xRRGGBB value into a fully opaque brush.
	/// </summary>
	private static SolidColorBrush ToAvaloniaBrush(uint rgb) =>
		new(Color.FromRgb((byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF)), 1d);

	// Switching palette sets writes the edited palette back to the old set, then reads the new one.
	partial void OnActiveBattlePicPalAssignChanging(int oldValue, int newValue)
	{
		// Saves edits to the old set before the Changed hook reads the new one, so switching sets
		// keeps the work. This write goes into the ROM at once, and Cancel does not undo it.
		if (_activeBattlePicPalette is not null && oldValue != newValue &&
			Shell.CurrentSession?.Project.Rom is { } rom)
			ClassBattlePicWriter.WritePalette(rom, Shell.CurrentSession.Data, oldValue, _activeBattlePicPalette);
	}

	partial void OnActiveBattlePicPalAssignChanged(int value)
	{
		if (_activeBattlePicPalette is not null &&
			Shell.CurrentSession?.Project.Rom is { } rom)
		{
			// Reloads the palette and repaints the swatches, every block and the close-up with the
			// new colors.
			_activeBattlePicPalette = ClassBattlePicReader.ReadPalette(rom, Shell.CurrentSession.Data, value);
			RefreshBattlePicPaintColors();
			ActiveBattlePicEditor?.RefreshAllBlockImages();
			ActiveBattlePicEditor?.RefreshCloseup();
		}
	}

	// ---------- copy/paste class data between classes ----------

	public bool CanPasteOrSwap => CopiedClassIndex >= 0 && CopiedClassIndex < Classes.Count && SelectedClassIndex >= 0 && SelectedClassIndex != CopiedClassIndex;

	// Class names for the menu headers
	private string ClassName(int index) => index >= 0 && index < ClassNames.Count ? ClassNames[index].Name.Trim() : "";
	public string CopyMenuHeader => $"Copy {ClassName(SelectedClassIndex)}";
	public string PasteMenuHeader => $"Paste from {ClassName(CopiedClassIndex)} to {ClassName(SelectedClassIndex)}...";
	public string SwapMenuHeader => $"Swap {ClassName(CopiedClassIndex)} with {ClassName(SelectedClassIndex)}...";
	/// <summary>
	/// -1 means nothing has been copied yet.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(PasteMenuHeader)), NotifyPropertyChangedFor(nameof(SwapMenuHeader)), NotifyPropertyChangedFor(nameof(CanPasteOrSwap)),
	 NotifyCanExecuteChangedFor(nameof(OpenPasteCommand)), NotifyCanExecuteChangedFor(nameof(OpenSwapCommand))]
	private int _copiedClassIndex = -1;

	// extra save targets touched by pastes, saved along with SaveTargets
	private readonly HashSet<string> _pastedSaveTargets = [];

	public PasteTargetsPromptViewModel PasteTargetsPrompt { get; } = new();

	private bool CanCopyClass() => HasSelectedClass;
	[RelayCommand(CanExecute = nameof(CanCopyClass))]
	private void CopyClass() => CopiedClassIndex = SelectedClassIndex;

	[RelayCommand(CanExecute = nameof(CanPasteOrSwap))]
	private void OpenPaste() => OpenPasteTargets(swap: false);

	[RelayCommand(CanExecute = nameof(CanPasteOrSwap))]
	private void OpenSwap() => OpenPasteTargets(swap: true);

	private void OpenPasteTargets(bool swap)
	{
		// Checked again so a direct call with no valid pair does nothing.
		if (!CanPasteOrSwap)
			return;
		int src = CopiedClassIndex, dst = SelectedClassIndex;
		string srcName = ClassName(src), dstName = ClassName(dst);
		// When both classes use the same level-up group, the level-data options are blocked, since
		// copying would change nothing.
		string? groupBlocked = _classGroupMap[src] == _classGroupMap[dst] ? $"Blocked: {srcName} and {dstName} share the same level-up data." : null;
		// swap exchanges level-data occupants, paste replaces one - enumerate whichever classes end up sharing the rewritten block
		string? sideEffects = groupBlocked == null ? DescribeLevelDataSideEffects(src, dst, swap) : null;
		// Checkbox i becomes flag 1 << i, so this array's order must match the ClassPasteTargets
		// bit values.
		PasteTargetViewModel[] targets =
		[
			new PasteTargetViewModel("Startup data", null, null),
			new PasteTargetViewModel("SAIVL/Strong level data", sideEffects, groupBlocked),
			new PasteTargetViewModel("Spell charge level data", sideEffects, groupBlocked),
			new PasteTargetViewModel("Battle graphics and palette assignment", null, null),
			new PasteTargetViewModel("Mapman graphics (image only)", null, null),
			new PasteTargetViewModel("Mapman palette", "Careful - this cannot be restored by simply importing a bitmap.", null),
			new PasteTargetViewModel("Weapon permissions", null, null),
			new PasteTargetViewModel("Armor permissions", null, null),
			new PasteTargetViewModel("Magic permissions", null, null),
			new PasteTargetViewModel("Class names", null, null),
		];
		string title = swap ? $"Swap {srcName} with {dstName}" : $"Paste from {srcName} to {dstName}";
		PasteTargetsPrompt.Open(title, swap ? "Swap" : "Paste", targets, checkedFlags =>
		{
			var selected = ClassPasteTargets.None;
			for (int i = 0; i < checkedFlags.Count; i++)
				if (checkedFlags[i])
					selected |= (ClassPasteTargets)(1 << i);
			ApplyCopySwap(src, dst, swap, selected);
		});
	}

	private string? DescribeLevelDataSideEffects(int src, int dst, bool swap)
	{
		// A paste rewrites only the target's group, while a swap rewrites both. For example, if
		// src is in group 2, dst in group 5 and class 7 also uses group 5, a paste warns about
		// class 7.
		var groups = swap ? new[] { _classGroupMap[src], _classGroupMap[dst] } : new[] { _classGroupMap[dst] };
		List<string> others = Enumerable.Range(0, _classGroupMap.Count)
			.Where(i => i != src && i != dst && groups.Contains(_classGroupMap[i]))
			.Select(ClassName)
			.ToList();
		return others.Count > 0
			? "Also changes " + string.Join(", ", others) + ", which share this level-up data."
			: null;
	}

	private void ApplyCopySwap(int src, int dst, bool swap, ClassPasteTargets targets)
	{
		// Names are handled first because that step can fail. Returning at that point keeps the
		// "Nothing was changed" message true.
		if (targets == ClassPasteTargets.None)
			return;
		if (Shell.CurrentSession is not { Project.Rom: { } rom } session)
			return;
		ProjectData data = session.Data;
		ClassRowViewModel srcRow = Classes[src], dstRow = Classes[dst];
		// This check runs before any write, so a blocked startup paste leaves every other chosen
		// target unchanged too.
		if (targets.HasFlag(ClassPasteTargets.StartupData) && (srcRow.HasErrors || dstRow.HasErrors))
		{
			Shell.ShowToast("Fix the highlighted field(s) before pasting startup data.");
			return;
		}
		if (targets.HasFlag(ClassPasteTargets.Names))
		{
			InGameTextResult result = ClassCopySwapService.CopySwapNames(rom, data, src, dst, swap);
			if (result.Kind != InGameTextResultKind.Ok)
			{
				Shell.ShowToast("Nothing was changed. " + result.Message);
				return;
			}
			RefreshClassNames(rom, data);
			_pastedSaveTargets.Add("Bank0ATextPointers");
		}
		if (targets.HasFlag(ClassPasteTargets.StartupData))
		{
			ClassCopySwapService.CopySwapStartupData(rom, data, srcRow.Record, dstRow.Record, swap);
			// Rows reload from their records after the service call. On a swap both rows change.
			dstRow.ReloadStartupFields();
			if (swap)
				srcRow.ReloadStartupFields();
		}
		// Checked again here because the level-data flags can be set even when the groups match.
		if ((targets & (ClassPasteTargets.SaivlLevelData | ClassPasteTargets.SpellLevelData)) != 0 && _classGroupMap[src] != _classGroupMap[dst])
		{
			ClassLevelUpGroup srcGroup = srcRow.LevelUpGroup, dstGroup = dstRow.LevelUpGroup;
			ClassCopySwapService.CopySwapLevelData(srcGroup, dstGroup, targets.HasFlag(ClassPasteTargets.SaivlLevelData), targets.HasFlag(ClassPasteTargets.SpellLevelData), swap);
			// Every class that shares a changed group must rebuild its level display, not only src
			// and dst.
			foreach (ClassRowViewModel row in Classes.Where(r => r.LevelUpGroup == dstGroup || (swap && r.LevelUpGroup == srcGroup)))
				row.RebuildLevels();
		}
		if (targets.HasFlag(ClassPasteTargets.BattleGraphics))
			ClassCopySwapService.CopySwapBattleGraphics(rom, data, src, dst, swap);
		if (targets.HasFlag(ClassPasteTargets.MapmanGraphics))
			ClassCopySwapService.CopySwapMapmanGraphics(rom, data, src, dst, swap);
		if (targets.HasFlag(ClassPasteTargets.MapmanPalette))
			ClassCopySwapService.CopySwapMapmanPalette(rom, data, src, dst, swap);
		// Permission pastes add their offset names to the save targets for the next commit.
		if (targets.HasFlag(ClassPasteTargets.WeaponPermissions)) { ClassCopySwapService.CopySwapWeaponPermissions(rom, data, src, dst, swap); _pastedSaveTargets.Add("WeaponPermsOffset"); }
		if (targets.HasFlag(ClassPasteTargets.ArmorPermissions)) { ClassCopySwapService.CopySwapArmorPermissions(rom, data, src, dst, swap); _pastedSaveTargets.Add("ArmorPermsOffset"); }
		if (targets.HasFlag(ClassPasteTargets.MagicPermissions)) { ClassCopySwapService.CopySwapMagicPermissions(rom, data, src, dst, swap); _pastedSaveTargets.Add("MagicPermissionsOffset"); }
	}

	private void RefreshClassNames(byte[] rom, ProjectData data)
	{
		// Updates the existing name objects in place, so bound lists keep their items. This relies
		// on Classes and ClassNames sharing the same index order.
		List<string> names = RomText.GetClassNames(rom, data);
		for (int i = 0; i < Math.Min(names.Count, ClassNames.Count); i++)
		{
			ClassNames[i].Name = names[i];
			Classes[i].Name = names[i];
		}
		OnPropertyChanged(nameof(CopyMenuHeader));
		OnPropertyChanged(nameof(PasteMenuHeader));
		OnPropertyChanged(nameof(SwapMenuHeader));
	}
}
