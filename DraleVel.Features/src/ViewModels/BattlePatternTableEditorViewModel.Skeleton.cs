/*
 * Declares the bindable surface of the battle pattern table editor: an observable backdrop
 * selection and layout mode, swatch collections for the background, the border and two palettes,
 * optional grid selections, assignment, save and cancel commands, and a NES palette picker.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DraleVel.ViewModels;

public sealed partial class BattlePatternTableEditorViewModel : ObservableObject
{
    public IReadOnlyList<string> BackdropNames { get; set; }

    /// <summary>
    /// The toolkit generates the body of this partial property, and setting it raises
    /// PropertyChanged.
    /// </summary>
    [ObservableProperty]
    public partial int SelectedBackdropIndex { get; set; }

    public ObservableCollection<SourceTilePaletteSwatchViewModel> BackgroundSwatches { get; }

    /// <summary>
    /// A value of 0 means reshape and 1 means repalette; any other value makes both mode flags
    /// false.
    /// </summary>
    [ObservableProperty]
    public partial int LayoutMode { get; set; }

    public ObservableCollection<SourceTilePaletteSwatchViewModel> BorderSwatches { get; }

    public ITileGridSelection? BorderSelection { get; }

    public ObservableCollection<SourceTilePaletteSwatchViewModel> Palette1Swatches { get; }

    public ITileGridSelection? Palette1Selection { get; }

    public ObservableCollection<SourceTilePaletteSwatchViewModel> Palette2Swatches { get; }

    public ITileGridSelection? Palette2Selection { get; }

    /// <summary>
    /// This is computed from LayoutMode on each read and stores nothing of its own.
    /// </summary>
    public bool IsReshapeMode => LayoutMode == 0;
    public bool IsRepaletteMode => LayoutMode == 1;
    public IRelayCommand<string> AssignRepaletteGroupCommand { get; }
    public IRelayCommand<int> AssignReshapeBlockCommand { get; }
    public IRelayCommand SaveCommand { get; }
    public IRelayCommand CancelCommand { get; }
    public NesPalettePickerViewModel NesPicker { get; }
}
