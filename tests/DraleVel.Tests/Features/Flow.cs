using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Tests.Core;
using DraleVel.ViewModels;

namespace DraleVel.Tests.Features;

/// <summary>
/// The app's shell on a project made from a test game: welcome, new project (ROM format), landing - as the user
/// clicks through them.
/// </summary>
internal sealed class Flow : IDisposable
{
    public TempFolder Temp { get; } = new();
    public ShellViewModel Shell { get; } = new();
    public List<string> Toasts { get; } = [];

    public Flow()
    {
        Shell.ToastRequested += Toasts.Add;
    }

    public string RomPath => Temp.File("game.nes");

    /// <summary>Welcome, then New Project with the given name and prototype; returns the page after Create.</summary>
    public NewProjectViewModel StartNewProject()
    {
        File.WriteAllBytes(RomPath, MakeRom());
        Shell.NavigateToWelcome();
        var welcome = Assert.IsType<WelcomeViewModel>(Shell.CurrentPage);
        welcome.NewProjectCommand.Execute(null);
        var page = Assert.IsType<NewProjectViewModel>(Shell.CurrentPage);
        page.ParentFolder = Temp.Path;
        page.ProjectName = "Quest";
        page.PrototypePath = RomPath;
        return page;
    }

    /// <summary>A new ROM project, open on its landing page.</summary>
    public LandingViewModel OpenLanding()
    {
        StartNewProject().CommitCommand.Execute(null);
        NoError();
        return Assert.IsType<LandingViewModel>(Shell.CurrentPage);
    }

    public LandingViewModel Landing => Assert.IsType<LandingViewModel>(Shell.CurrentPage);

    /// <summary>Opens an editor's tile on the landing page.</summary>
    public T OpenEditor<T>(string name) where T : class
    {
        Landing.Editors.Single(e => e.LaunchKey == "editor:" + name).OpenCommand.Execute(null);
        NoError();
        return Assert.IsType<T>(Shell.CurrentPage);
    }

    /// <summary>Opens a tool's tile on the landing page.</summary>
    public void OpenTool(string name)
    {
        Landing.Tools.Single(t => t.LaunchKey == "tool:" + name).OpenCommand.Execute(null);
        NoError();
    }

    /// <summary>Save on an editor page: back to landing, with no error shown.</summary>
    public void Save(CommitCancelPageViewModelBase page)
    {
        page.CommitCommand.Execute(null);
        NoError();
        Assert.IsType<LandingViewModel>(Shell.CurrentPage);
    }

    /// <summary>
    /// The test game, plus what the map and class editors read: every overworld row an empty run (its 0xFF end), and
    /// every class's level-up pointer at the first level-up group.
    /// </summary>
    public static byte[] MakeRom()
    {
        var data = TestGame.NewData();
        var rom = TestGame.MakeRom(data);
        int table = data.RomValues.GetOffset("OverworldMapOffset"), add = data.RomValues.GetOffset("OverworldMapPtrAdd");
        int rows = table + 256 * 2;
        rom[rows] = 0xFF;
        for (int row = 0; row < 256; row++)
            RomBinary.SetLittleEndianWord(rom, table + row * 2, rows - add);
        int classMap = data.RomValues.GetOffset("LevelUpClassMapOffset");
        for (int cls = 0; cls < data.RomValues.GetCount("ClassCount"); cls++)
            RomBinary.SetLittleEndianWord(rom, classMap + cls * 2, data.RomValues.GetOffset("LevelUpBankAddress"));
        return rom;
    }

    public void NoError() => Assert.False(Shell.ErrorPrompt.IsVisible, Shell.ErrorPrompt.Message);

    /// <summary>The project as it is on disk now: its file reloaded, with its ROM and data.</summary>
    public (DraleVel.Types.Project Project, DraleVel.Types.ProjectData Data) Reload()
    {
        var project = ProjectFileService.Load(ProjectFileService.GetProjectFilePath(Shell.CurrentSession!.Project));
        return (project, ProjectFileService.LoadData(project));
    }

    public void Dispose()
    {
        Shell.ReleaseProject();
        Temp.Dispose();
    }
}
