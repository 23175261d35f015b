/*
 * Feature tests of the built-in tools and settings, each on a fresh Flow on the headless UI
 * thread. A tool test builds a project, opens its tile from the landing page, changes a value, and
 * saves through Flow.Save, which requires a return to the landing page with no error. Flow.Reload
 * then reads the project file and data back from disk, so each assertion checks what Save wrote
 * and not the page's memory. The settings tests write the app settings file, which lies under the
 * test run's own home folder.
 */
using System.Diagnostics;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.ViewModels;

namespace DraleVel.Tests.Features;

/// <summary>
/// The built-in tools opened from the landing page of a new project, the app settings page, and the checks that
/// stop a mistake.
/// </summary>
public class ToolTests
{
    [Fact]
    public void LandingOffersEveryBuiltInEditorAndTool() => Ui.Run(() =>
    {
        using var flow = new Flow();
        var landing = flow.OpenLanding();
        // Fifteen is also the editor count the HelloTool extension reports in ExtensionTests, so
        // adding an editor tile changes both tests.
        Assert.Equal(15, landing.Editors.Count());
        // The display name is the failure message, so a failing assertion names the tile that
        // lacks an implementation or icon.
        Assert.All(landing.Editors, editor => Assert.True(editor.IsImplemented && editor.HasIcon, editor.DisplayName));
        Assert.All(landing.Tools, tool => Assert.True(tool.IsImplemented && tool.HasIcon, tool.DisplayName));
    });

    [Fact]
    public void ProjectSettings() => Ui.Run(() =>
    {
        using var flow = new Flow();
        flow.OpenLanding();
        flow.OpenTool("projectsettings");
        var page = Assert.IsType<ProjectSettingsViewModel>(flow.Shell.CurrentPage);
        page.Author = "Ann";
        page.TintVariant = 0x31;
        flow.Save(page);
        var (project, data) = flow.Reload();
        Assert.Equal("Ann", project.Author);
        Assert.Equal(0x31, data.TintVariant);
    });

    [Fact]
    public void Labels() => Ui.Run(() =>
    {
        using var flow = new Flow();
        flow.OpenLanding();
        flow.OpenTool("labels");
        var page = Assert.IsType<LabelsEditorViewModel>(flow.Shell.CurrentPage);
        // The category is found by its key, not by position, so the test does not depend on the
        // order of the categories.
        page.SelectedCategoryIndex = page.Categories.ToList().FindIndex(c => c.Key == "Battle");
        var entry = page.Entries[2];
        // The text is changed between BeginEdit and CommitEdit, the way an inline edit does it,
        // and entry 2 of Battle is then checked after reload.
        entry.BeginEdit();
        entry.Text = "Ambush";
        entry.CommitEdit();
        flow.Save(page);
        Assert.Equal("Ambush", flow.Reload().Data.Labels["Battle"][2]);
    });

    [Fact]
    public void RomValues() => Ui.Run(() =>
    {
        using var flow = new Flow();
        flow.OpenLanding();
        flow.OpenTool("romvalues");
        var page = Assert.IsType<RomValuesEditorViewModel>(flow.Shell.CurrentPage);
        // The first Offset-kind row is used because its saved value is read back through
        // GetOffset; the text "$1234" must come back as 0x1234.
        var row = page.Values.First(v => v.Record.Kind == DraleVel.Types.RomValueKind.Offset);
        row.ValueText = "$1234";
        flow.Save(page);
        Assert.Equal(0x1234, flow.Reload().Data.RomValues.GetOffset(row.Name));
    });

    [Fact]
    public void RamValues() => Ui.Run(() =>
    {
        using var flow = new Flow();
        flow.OpenLanding();
        flow.OpenTool("ramvalues");
        var page = Assert.IsType<RamValuesEditorViewModel>(flow.Shell.CurrentPage);
        var row = page.Values[0];
        row.ValueText = "$0321";
        flow.Save(page);
        Assert.Equal(0x0321, flow.Reload().Data.RamValues.Single(v => v.Name == row.Name).Value);
    });

    [Fact]
    public void Publish() => Ui.Run(() =>
    {
        using var flow = new Flow();
        flow.OpenLanding();
        flow.OpenTool("publish");
        // Publishing must raise exactly one toast, and the published path is the text after its
        // fixed prefix.
        var message = Assert.Single(flow.Toasts);
        Assert.StartsWith("Published to ", message);
        string published = message["Published to ".Length..];
        Assert.Equal(File.ReadAllBytes(flow.Shell.CurrentSession!.Project.WorkingRomPath), File.ReadAllBytes(published));
    });

    [Fact]
    public void RunStartsTheConfiguredEmulator() => Ui.Run(() =>
    {
        using var flow = new Flow();
        flow.OpenLanding();
        // The emulator setting points at a small script that records what it was started with.
        string script = flow.Temp.File("emulator.sh"), record = flow.Temp.File("started.txt");
        // The script writes its first argument into the record file. With the parameter string
        // "%1", that argument should be the working ROM path.
        File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" > '{record}'\n");
        // The script needs a Unix shell and an execute bit, so this test runs only where Unix file
        // modes exist.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var settings = AppSettingsService.Load();
        settings.RunExePath = script;
        settings.RunParamString = "%1";
        AppSettingsService.Save(settings);

        flow.OpenTool("run");
        Assert.Equal($"Launched {script}", Assert.Single(flow.Toasts));
        var clock = Stopwatch.StartNew();
        // The emulator starts as a separate process, so the test polls every 20 ms for up to 10
        // seconds. A file that exists but is still empty is not yet written.
        while (!File.Exists(record) || new FileInfo(record).Length == 0)
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "the emulator script did not start");
            Thread.Sleep(20);
        }
        // Trim drops the newline that echo adds.
        Assert.Equal(flow.Shell.CurrentSession!.Project.WorkingRomPath, File.ReadAllText(record).Trim());
    });

    [Fact]
    public void RunWithoutAnEmulatorIsRefused() => Ui.Run(() =>
    {
        using var flow = new Flow();
        flow.OpenLanding();
        var settings = AppSettingsService.Load();
        // An empty executable path counts as no emulator, so Run refuses with a toast and starts
        // nothing.
        settings.RunExePath = "";
        AppSettingsService.Save(settings);
        flow.OpenTool("run");
        Assert.Equal("No Run executable is configured - set one in App Settings first.", Assert.Single(flow.Toasts));
    });

    [Fact]
    public void AppSettingsAreSavedAndLoaded() => Ui.Run(() =>
    {
        using var flow = new Flow();
        flow.Shell.NavigateToWelcome();
        Assert.IsType<WelcomeViewModel>(flow.Shell.CurrentPage).OpenAppSettingsCommand.Execute(null);
        var page = Assert.IsType<AppSettingsViewModel>(flow.Shell.CurrentPage);
        page.EscapeExitsApp = true;
        page.EscapeExitPrompts = false;
        page.RunParamString = "--fullscreen %1";
        page.SelectedFocusRingOption = "Custom";
        // The colour is stored as a hex string: red FF, green 80 and blue 00 give "#FF8000".
        page.FocusRingCustomColor = Avalonia.Media.Color.FromRgb(0xFF, 0x80, 0x00);
        page.CommitCommand.Execute(null);
        flow.NoError();
        Assert.IsType<WelcomeViewModel>(flow.Shell.CurrentPage);

        var stored = AppSettingsService.Load();
        Assert.Equal("--fullscreen %1", stored.RunParamString);
        Assert.Equal("#FF8000", stored.FocusRingCustomColor);

        // A new shell (the next start of the app) loads them; Escape on Welcome then asks the window to close.
        var next = new ShellViewModel();
        // The new shell takes the saved settings from disk, with exit-on-Escape set and the prompt
        // off. HandleEscape therefore raises ExitRequested at once and returns true.
        next.LoadAppSettings();
        next.NavigateToWelcome();
        bool exited = false;
        next.ExitRequested += () => exited = true;
        Assert.True(next.HandleEscape());
        Assert.True(exited);
    });

    [Fact]
    public void NewProjectWithAMissingRomIsRefused() => Ui.Run(() =>
    {
        using var flow = new Flow();
        var page = flow.StartNewProject();
        // StartNewProject wrote a real ROM, so only the changed path is missing.
        page.PrototypePath = flow.Temp.File("missing.nes");
        page.CommitCommand.Execute(null);
        Assert.Same(page, flow.Shell.CurrentPage);
        Assert.Equal("Couldn't find \"missing.nes\" - check the ROM path before creating the project.", Assert.Single(flow.Toasts));
        // No project folder may be made under the parent folder when creation is refused.
        Assert.False(Directory.Exists(flow.Temp.File("Quest")));
    });
}
