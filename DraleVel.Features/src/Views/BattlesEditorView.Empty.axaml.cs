using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using DraleVel.ViewModels;

namespace DraleVel.Views;

public partial class BattlesEditorView : UserControl
{
}
