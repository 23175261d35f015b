/*
 * Holds one bindable Avalonia brush, with change notification generated by the toolkit.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraleVel.ViewModels;

public sealed partial class GraphicColorSwatchViewModel : ObservableObject
{
    [ObservableProperty] public partial IBrush Color { get; set; }
}
