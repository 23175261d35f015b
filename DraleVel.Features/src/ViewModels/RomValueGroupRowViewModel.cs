/*
 * A grid row pairing a fixed group name with a count that raises change notification when updated.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using System.CodeDom.Compiler;

namespace DraleVel.ViewModels;

public partial class RomValueGroupRowViewModel : ObservableObject
{
    public string Name { get; }

    [ObservableProperty]
    private int _count;

    public RomValueGroupRowViewModel(string name, int count)
    {
        Name = name;
        _count = count;
    }
}
