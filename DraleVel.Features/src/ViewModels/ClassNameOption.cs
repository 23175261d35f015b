using CommunityToolkit.Mvvm.ComponentModel;

namespace DraleVel.ViewModels;

/// <summary>
/// Display wrapper for one entry in a class's name dropdown.
/// <c>ToString</c> returns <see cref="Name"/> so the dropdown shows
/// the name as its label.
/// </summary>
public partial class ClassNameOption : ObservableObject
{
    public ClassNameOption(string name) => _name = name;

    /// <summary>
    /// The generated Name property raises change notifications, so renames reach bound views.
    /// </summary>
    [ObservableProperty]
    private string _name;

    public override string ToString() => Name;
}
