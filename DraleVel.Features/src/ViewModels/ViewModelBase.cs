/*
 * Empty abstract base for the editor view models ToolRegistry creates.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraleVel.ViewModels;

/// <summary>
/// Adds nothing; subclasses inherit ObservableObject's change notification.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
