using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using DraleVel.Controls;
using DraleVel.ViewModels;

namespace DraleVel.Views;

public partial class ClassesEditorView : UserControl
{
}
