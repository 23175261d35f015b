/*
 * A user control whose constructor only loads its layout from the paired Avalonia markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DraleVel.ViewModels;

namespace DraleVel.Views;

public partial class WorldMapEditorView : UserControl
{
    public WorldMapEditorView()
    {
        InitializeComponent();
    }
}
