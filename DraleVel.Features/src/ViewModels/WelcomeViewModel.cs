/*
 * Welcome-screen view model: each command builds the next screen's view model around the same
 * shell and has the shell navigate to it, except About, which opens the shell's about view.
 */
using CommunityToolkit.Mvvm.Input;

namespace DraleVel.ViewModels;

public partial class WelcomeViewModel : ViewModelBase
{
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Fixed at false; nothing here changes it.
    /// </summary>
    public bool IsBannerTextVisible => false;

    public WelcomeViewModel(ShellViewModel shell)
    {
        _shell = shell;
    }

    /// <summary>
    /// The toolkit generates a bindable NewProjectCommand from this method, and likewise for the
    /// others.
    /// </summary>
    [RelayCommand]
    private void NewProject()
    {
        _shell.NavigateTo(new NewProjectViewModel(_shell, null));
    }

    [RelayCommand]
    private void LoadProject()
    {
        _shell.NavigateTo(new LoadProjectViewModel(_shell));
    }

    [RelayCommand]
    private void OpenAppSettings()
    {
        _shell.NavigateTo(new AppSettingsViewModel(_shell));
    }

    [RelayCommand]
    private void OpenAbout()
    {
        _shell.About.Open();
    }
}
