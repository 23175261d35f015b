/*
 * An Avalonia user control with a bindable Title defaulting to "Weapon/Magic Graphic", whose
 * swatch press handler forwards a palette id to the view model's palette selection command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using DraleVel.ViewModels;

namespace DraleVel.Controls;
public partial class WeaponMagicGraphicView : UserControl
{
    public static readonly StyledProperty<string> TitleProperty = AvaloniaProperty.Register<WeaponMagicGraphicView, string>(nameof(Title), "Weapon/Magic Graphic");

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public WeaponMagicGraphicView()
    {
        InitializeComponent();
    }

    private void PaletteSwatch_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses are ignored until the DataContext is this view model.
        if (DataContext is not WeaponMagicGraphicViewModel vm)
        {
            return;
        }

        // Only Border senders whose Tag holds a boxed int count; other tags do nothing.
        if (sender is Border { Tag: int paletteId })
        {
            vm.SelectPaletteCommand.Execute(paletteId);
        }
    }
}
