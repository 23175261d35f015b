using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Services;

namespace DraleVel.ViewModels;

/// <summary>
/// Drives the popup that picks a tileset's palette (tint) and its tint variant.
/// </summary>
public partial class TintPickerViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isVisible;

    /// <summary>Index into <see cref="NesTintPalette.VariantNames"/>.</summary>
    [ObservableProperty]
    private int _selectedTint;

    /// <summary>
    /// The tint variant to save, clamped to 0–255 on Save. Null before
    /// <see cref="Open"/> has run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanResetTintVariant))]
    private decimal? _tintVariant;

    /// <summary>
    /// The project's default tint variant; the reset command snaps the variant
    /// back to this value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanResetTintVariant), nameof(ResetTintVariantTooltip))]
    private byte _defaultTintVariant;

    /// <summary>The heading above the variant spinner.</summary>
    public string TintVariantLabel => "Tint Variant for Tileset " + TilesetName;

    /// <summary>The palette names the picker offers.</summary>
    public IReadOnlyList<string> VariantNames => NesTintPalette.VariantNames;

    /// <summary>
    /// False when the variant already equals the project default, so the
    /// reset command has nothing to undo.
    /// </summary>
    public bool CanResetTintVariant => TintVariant != DefaultTintVariant;

    /// <summary>
    /// Tooltip for the reset command. Includes the value itself, because "reset"
    /// alone does not say what it would reset *to*.
    /// </summary>
    public string ResetTintVariantTooltip => $"Reset to the project default ({DefaultTintVariant})";

    /// <summary>Tileset whose palette and variant this picker is editing.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TintVariantLabel))]
    private string _tilesetName = string.Empty;

    /// <summary>
    /// Cleared on Close, so a cancelled picker never reports a stale choice on a later Save.
    /// </summary>
    private Action<byte, byte>? _onSave;

    /// <summary>
    /// Opens the picker with the current values and a callback invoked with the
    /// chosen palette and variant on Save.
    /// </summary>
    public void Open(byte currentTint, byte currentTintVariant, byte defaultTintVariant,
        string tilesetName, Action<byte, byte> onSave)
    {
        SelectedTint = currentTint;
        TilesetName = tilesetName;
        TintVariant = currentTintVariant;
        DefaultTintVariant = defaultTintVariant;
        _onSave = onSave;
        IsVisible = true;
    }

    [RelayCommand]
    private void ResetTintVariant() => TintVariant = DefaultTintVariant;

    [RelayCommand]
    private void Save()
    {
        // Captured before Close clears the field, so Save can still deliver the result after the
        // popup is hidden.
        var onSave = _onSave;
        // Keeps the palette index inside the list the picker offers; a negative index becomes 0.
        var tint = (byte)Math.Clamp(SelectedTint, 0, NesTintPalette.VariantNames.Count - 1);
        // An empty spinner falls back to the project default. Out-of-range values are pinned, so
        // 300 becomes 255 and -4 becomes 0. The cast to byte drops any fraction, so 12.7 becomes
        // 12.
        var variant = (byte)Math.Clamp(TintVariant ?? DefaultTintVariant, 0m, 255m);
        // Close runs before the callback, so a callback that reopens the picker is not hidden
        // again straight afterwards.
        Close();
        onSave?.Invoke(tint, variant);
    }

    [RelayCommand]
    private void Cancel() => Close();

    private void Close()
    {
        IsVisible = false;
        _onSave = null;
    }
}
