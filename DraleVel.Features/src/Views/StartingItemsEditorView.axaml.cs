using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using DraleVel.Controls;

namespace DraleVel.Views;

public partial class StartingItemsEditorView : UserControl
{
    public StartingItemsEditorView()
    {
        InitializeComponent();
    }
}
