using DraleVel.Services;
using DraleVel.ViewModels;

namespace DraleVel.Tests.Features;

/// <summary>
/// The README's example extension (examples/HelloTool, built into the app folder's extensions/HelloTool/ by the test
/// project): discovered by the landing page's tool modules, chosen for its slot, and run from its tile.
/// </summary>
public class ExtensionTests
{
    [Fact]
    public void HelloToolIsDiscoveredLoadedAndRun() => Ui.Run(() =>
    {
        Assert.True(File.Exists(Path.Combine(SerializerReference.AppExtensionsFolder, "HelloTool", "HelloTool.hff1.dll")));
        using var flow = new Flow();
        var landing = flow.OpenLanding();

        landing.OpenToolModulesCommand.Execute(null);
        var row = landing.ToolModulePrompt.Rows.Single(r => r.Name == "hellotool");
        row.SelectedCandidate = row.Candidates.Single(c => c.IsExternal);
        Assert.Equal("*APPROOT*/extensions/HelloTool/HelloTool.hff1.dll", row.SelectedCandidate.SourcePath);
        landing.ToolModulePrompt.SelectCommand.Execute(null);
        flow.NoError();

        var tile = landing.Tools.Single(t => t.LaunchKey == "tool:hellotool");
        Assert.Equal("Hello Tool", tile.DisplayName);
        tile.OpenCommand.Execute(null);
        flow.NoError();
        Assert.Contains("Hello, Quest! The project has 15 editors.", flow.Toasts);
        // The choice is kept with the project.
        Assert.Contains(flow.Reload().Data.ToolModules, s => s.ToolName == "hellotool");
    });
}
