/*
 * Shows one class as a toggle chip: changing IsSet reports the new value to the callback and swaps
 * between the standing sprite at full opacity and the gray dead one at half.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraleVel.ViewModels;

public partial class ClassEquipChipViewModel : ObservableObject
{
    private readonly ClassSprite _sprite;
    private readonly Action<bool> _onChanged;

    public ClassEquipChipViewModel(ClassSprite sprite, bool isSet, Action<bool> onChanged)
    {
        _sprite = sprite;
        // Sets the backing field directly, so the initial value does not fire the callback.
        _isSet = isSet;
        _onChanged = onChanged;
    }

    public string ClassName => _sprite.Name;

    [ObservableProperty]
    private bool _isSet;

    partial void OnIsSetChanged(bool value)
    {
        _onChanged(value);
        OnPropertyChanged(nameof(CurrentImage));
        OnPropertyChanged(nameof(CurrentOpacity));
    }

    public global::Avalonia.Media.IImage? CurrentImage => IsSet ? _sprite.Standing : _sprite.DeadGrayscale;
    public double CurrentOpacity => IsSet ? 1.0 : 0.5;
}
