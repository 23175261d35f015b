using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Types;

namespace DraleVel.ViewModels;

/// <summary>
/// One declared setting on the Editor Settings prompt.
/// Created from the declared <see cref="EditorSetting"/>, which loads the control's value.
/// <see cref="ToStoredValue"/> turns the control's value back into the form stored in the
/// project's settings.
/// </summary>
public partial class EditorSettingRowViewModel : ObservableObject
{
	/// <summary>
	/// Key of the declared setting; used as the settings prompt's stable row key.
	/// </summary>
	public string Key { get; }

	/// <summary>Control type the editor declared: Bool, TextNum (numeric) or text.</summary>
	public EditorSettingKind Kind { get; }
	public bool IsBool => Kind == EditorSettingKind.Bool;
	/// <summary>
	/// True for TextNum as well as plain text, so numeric settings use the text box and reset
	/// control.
	/// </summary>
	public bool IsText => Kind != EditorSettingKind.Bool;

	/// <summary>
	/// The editor's default for this value, or <see langword="null"/> when none was given.
	/// When present on a text row it enables the reset control, which restores the
	/// value here on click.
	/// </summary>
	public string? DefaultValue { get; }

	/// <summary>Whether to show the Reset-to-default control (Text/Number with a declared default).</summary>
	public bool CanReset => IsText && DefaultValue is not null;

	/// <summary>Tooltip for the button: "Click to reset to " + the default value.</summary>
	public string ResetTooltip => "Click to reset to " + DefaultValue;

	[ObservableProperty] private bool _boolValue;
	/// <summary>
	/// For TextNum rows, ToStoredValue stores "0" for text int.TryParse rejects. For example,
	/// "3.5", "12a" or a value beyond int range becomes "0", while " 7 " becomes "7".
	/// </summary>
	[ObservableProperty] private string _textValue = string.Empty;

	public EditorSettingRowViewModel(EditorSetting setting, string? defaultValue = null)
	{
		Key = setting.Key;
		Kind = setting.Kind;
		DefaultValue = defaultValue;
		if (Kind == EditorSettingKind.Bool)
			BoolValue = bool.TryParse(setting.Value, out var b) && b;
		else
			TextValue = setting.Value;
	}

	/// <summary>Restores the editor's declared default. A no-op when there is none.</summary>
	[RelayCommand]
	private void Reset()
	{
		// Changes only TextValue. Bool rows never show the control, since CanReset requires
		// IsText.
		if (DefaultValue is not null)
			TextValue = DefaultValue;
	}

	/// <summary>The value as it is stored in the project's settings (Bool "true"/"false", numerics as ints).</summary>
	public string ToStoredValue()
		=> Kind switch
		{
			EditorSettingKind.Bool => BoolValue ? "true" : "false",
			EditorSettingKind.Int => (int.TryParse(TextValue, out var n) ? n : 0).ToString(),
			_ => TextValue,
		};
}
