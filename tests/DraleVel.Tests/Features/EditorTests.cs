using DraleVel.Services;
using DraleVel.ViewModels;

namespace DraleVel.Tests.Features;

/// <summary>
/// Each built-in editor opened from the landing page of a new project: one field edited, saved, and read back from the
/// project's ROM on disk.
/// </summary>
public class EditorTests
{
    [Fact]
    public void Armor() => Ui.Run(() =>
    {
        using var flow = new Flow();
        flow.OpenLanding();
        var page = flow.OpenEditor<ArmorEditorViewModel>("armor");
        page.Armors[2].AbsorbText = "17";
        flow.Save(page);
        var (project, data) = flow.Reload();
        Assert.Equal(17, ArmorRomReader.ReadAll(project.Rom!, data)[2].Absorb);
    });
}
