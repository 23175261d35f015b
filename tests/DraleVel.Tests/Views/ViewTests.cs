using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DraleVel.Models;
using DraleVel.Tests.Features;
using DraleVel.ViewModels;
using DraleVel.Views;

// One app for the whole test run, as the program has one: App starts once, and its fonts and resources stay loaded.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace DraleVel.Tests.Views;

/// <summary>
/// The test assembly's headless platform: the program's own app builder (Program.BuildAvaloniaApp, so App.axaml with
/// its theme, resources and view locator), drawn with Skia on the headless windowing platform.
/// </summary>
public static class ProgramTestApp
{
    /// <summary>
    /// The desktop lifetime App runs its start on, as StartWithClassicDesktopLifetime gives it. It shuts down only when
    /// told, so a test closing its window leaves the dispatcher running for the views of the tests after it.
    /// </summary>
    public static readonly ClassicDesktopStyleApplicationLifetime Desktop = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };

    public static AppBuilder BuildAvaloniaApp()
    {
        // The user's folders point at the test run's own folder before App loads the app settings.
        Directory.CreateDirectory(Path.Combine(Ui.Home, ".config"));
        var builder = AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
        // The headless session sets the app up without a lifetime; the builder takes the desktop lifetime the way
        // SetupWithLifetime gives it, so App's start runs its desktop branch.
        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
        var field = typeof(AppBuilder).GetField("_lifetime", flags);
        if (field != null && field.FieldType.IsInstanceOfType(Desktop))
            field.SetValue(builder, Desktop);
        else
            typeof(AppBuilder).GetProperty("LifetimeOverride", flags)!
                .SetValue(builder, new Func<Type, IApplicationLifetime>(_ => Desktop));
        return builder;
    }
}

/// <summary>Collects what Avalonia logs about bindings that do not resolve.</summary>
internal sealed class BindingErrorSink : ILogSink
{
    private readonly List<string> _errors = [];

    public IReadOnlyList<string> Take()
    {
        lock (_errors)
        {
            var copy = _errors.ToList();
            _errors.Clear();
            return copy;
        }
    }

    public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
        Log(level, area, source, messageTemplate, []);

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
    {
        if (!IsEnabled(level, area))
            return;
        string text = messageTemplate;
        foreach (var value in propertyValues)
        {
            int open = text.IndexOf('{'), close = open < 0 ? -1 : text.IndexOf('}', open);
            if (close < 0) break;
            text = text[..open] + value + text[(close + 1)..];
        }

        lock (_errors)
            _errors.Add($"{text} [{source}]");
    }
}

/// <summary>
/// The program started as Program starts it, and every page and editor view opened in its main window on a project
/// made from a test ROM; each view must come up through the view locator with no binding errors.
/// </summary>
public class ViewTests
{
    private static readonly BindingErrorSink Sink = new();

    /// <summary>Shows the shell's current page and returns its view, after one layout and render pass.</summary>
    private static TView Show<TView>(Window window) where TView : Control
    {
        Dispatcher.UIThread.RunJobs();
        window.CaptureRenderedFrame();
        Dispatcher.UIThread.RunJobs();
        var view = window.GetVisualDescendants().OfType<TView>().FirstOrDefault();
        Assert.True(view != null, $"{typeof(TView).Name} is not shown");
        return view!;
    }

    /// <summary>
    /// No binding names a member its data lacks. A null on the way (nothing selected yet, or a page's view letting go
    /// of its data as the next page comes in) is not a wrong name and is not counted.
    /// </summary>
    private static void NoBindingErrors(string where)
    {
        var errors = Sink.Take().Where(e => !e.Contains("Value is null")).ToList();
        Assert.True(errors.Count == 0, where + ":\n" + string.Join("\n", errors));
    }

    /// <summary>A main window over a flow's shell, as App builds it, with the binding log watched.</summary>
    private static Window OpenWindow(Flow flow)
    {
        Logger.Sink = Sink;
        Sink.Take();
        var window = new MainWindow { DataContext = flow.Shell };
        window.Show();
        return window;
    }

    [Fact]
    public void AppStartsOnWelcome() => Ui.Run(() =>
    {
        // App's own start ran when the session set the app up on the desktop lifetime: shell, main window, app
        // settings, welcome.
        var desktop = Assert.IsAssignableFrom<IClassicDesktopStyleApplicationLifetime>(Application.Current!.ApplicationLifetime);
        Logger.Sink = Sink;
        Sink.Take();
        var window = Assert.IsType<MainWindow>(desktop.MainWindow);
        var shell = Assert.IsType<ShellViewModel>(window.DataContext);
        window.Show();
        Assert.IsType<WelcomeViewModel>(shell.CurrentPage);
        Show<WelcomeView>(window);
        NoBindingErrors("welcome");

        // Escape on Welcome, with exit-on-Escape set, closes the window through ExitRequested.
        shell.EscapeExitsApp = true;
        shell.EscapeExitPrompts = false;
        Assert.True(shell.HandleEscape());
        Assert.False(window.IsVisible);
    });

    [Fact]
    public void StartPages() => Ui.Run(() =>
    {
        using var flow = new Flow();
        var window = OpenWindow(flow);
        flow.Shell.NavigateToWelcome();
        var welcome = Assert.IsType<WelcomeViewModel>(flow.Shell.CurrentPage);
        Show<WelcomeView>(window);

        welcome.OpenAboutCommand.Execute(null);
        Assert.True(flow.Shell.About.IsVisible);
        Show<DraleVel.Controls.AboutView>(window);
        flow.Shell.About.OkCommand.Execute(null);

        welcome.OpenAppSettingsCommand.Execute(null);
        Show<AppSettingsView>(window);
        flow.Shell.GoBack();

        welcome.LoadProjectCommand.Execute(null);
        Show<LoadProjectView>(window);
        flow.Shell.GoBack();

        flow.StartNewProject();
        Show<NewProjectView>(window);
        NoBindingErrors("start pages");
        window.Close();
    });

    [Fact]
    public void LandingAndToolPages() => Ui.Run(() =>
    {
        using var flow = new Flow();
        var window = OpenWindow(flow);
        flow.OpenLanding();
        Show<LandingView>(window);
        NoBindingErrors("landing");

        foreach (var (tool, view) in new[]
                 {
                     ("projectsettings", typeof(ProjectSettingsView)), ("labels", typeof(LabelsEditorView)),
                     ("romvalues", typeof(RomValuesEditorView)), ("ramvalues", typeof(RamValuesEditorView)),
                 })
        {
            flow.OpenTool(tool);
            Dispatcher.UIThread.RunJobs();
            window.CaptureRenderedFrame();
            Assert.Contains(window.GetVisualDescendants(), v => v.GetType() == view);
            NoBindingErrors(tool);
            flow.Save(Assert.IsAssignableFrom<CommitCancelPageViewModelBase>(flow.Shell.CurrentPage));
            Show<LandingView>(window);
        }

        window.Close();
    });

    private static void OpenEditorsAndSave(params (string Editor, Type View)[] editors) =>
        OpenEditorsAndSave(editors.Select(e => (e.Editor, e.View, (Action<object>?)null)).ToArray());

    /// <summary>
    /// Opens each editor from the landing page, checks its view, opens the editor's overlays (the inner editors that
    /// the page shows through the view locator) when asked, and saves back to the landing page.
    /// </summary>
    private static void OpenEditorsAndSave(params (string Editor, Type View, Action<object>? Overlays)[] editors) => Ui.Run(() =>
    {
        using var flow = new Flow();
        var window = OpenWindow(flow);
        flow.OpenLanding();
        Show<LandingView>(window);
        foreach (var (editor, view, overlays) in editors)
        {
            flow.Landing.Editors.Single(e => e.LaunchKey == "editor:" + editor).OpenCommand.Execute(null);
            flow.NoError();
            var page = Assert.IsAssignableFrom<CommitCancelPageViewModelBase>(flow.Shell.CurrentPage);
            Dispatcher.UIThread.RunJobs();
            window.CaptureRenderedFrame();
            if (!window.GetVisualDescendants().Any(v => v.GetType() == view))
                Activator.CreateInstance(view); // a view that fails to build throws here, with its reason
            Assert.True(window.GetVisualDescendants().Any(v => v.GetType() == view), view.Name + " is not shown");
            NoBindingErrors(editor);
            if (overlays != null)
            {
                overlays(page);
                Dispatcher.UIThread.RunJobs();
                window.CaptureRenderedFrame();
                NoBindingErrors(editor + " overlays");
                // Each view model the overlays show comes up in its own view, not as its type name.
                var unviewed = window.GetVisualDescendants().OfType<Avalonia.Controls.Presenters.ContentPresenter>()
                    .Where(p => p.Content is CommunityToolkit.Mvvm.ComponentModel.ObservableObject && p.Child is TextBlock t && t.Text == p.Content.ToString())
                    .Select(p => p.Content!.GetType().Name).ToList();
                Assert.True(unviewed.Count == 0, "no view for " + string.Join(", ", unviewed));
            }

            flow.Save(page);
            Show<LandingView>(window);
        }

        window.Close();
    });

    [Fact]
    public void RecordEditors() => OpenEditorsAndSave(
        ("classes", typeof(ClassesEditorView), page =>
        {
            var classes = (ClassesEditorViewModel)page;
            classes.OpenMapmanGraphicEditorCommand.Execute(null);
            Assert.NotNull(classes.ActiveMapmanGraphicEditor);
        }),
        ("armor", typeof(ArmorEditorView), null),
        ("weapons", typeof(WeaponsEditorView), null), ("magic", typeof(MagicEditorView), null),
        ("attacks", typeof(AttacksEditorView), null),
        ("shops", typeof(ShopsEditorView), page =>
        {
            var shops = (ShopsEditorViewModel)page;
            shops.OpenShopGraphicsCommand.Execute(null);
            Assert.NotNull(shops.ActiveShopGraphics);
        }),
        ("battles", typeof(BattlesEditorView), page =>
        {
            var battles = (BattlesEditorViewModel)page;
            battles.SelectedBattleIndex = 0;
            battles.OpenPalette1PickerCommand.Execute(null);
            Assert.True(battles.BattlePalettePicker.IsVisible);
            battles.EditGraphicCommand.Execute(null);
        }),
        ("enemies", typeof(EnemiesEditorView), page => ((EnemiesEditorViewModel)page).SelectedEnemyIndex = 0));

    /// <summary>Opens an editor from the landing page and returns its view, laid out.</summary>
    private static TView OpenEditorView<TView>(Flow flow, Window window, string editor) where TView : Control
    {
        flow.Landing.Editors.Single(e => e.LaunchKey == "editor:" + editor).OpenCommand.Execute(null);
        flow.NoError();
        var view = Show<TView>(window);
        window.UpdateLayout();
        return view;
    }

    /// <summary>The view's shown Save button, pressed: back to the landing page.</summary>
    private static void ClickSave(Control view, Window window)
    {
        window.UpdateLayout();
        var save = view.GetVisualDescendants().OfType<Button>().Single(b => "Save".Equals(b.Content) && b.IsEffectivelyVisible);
        save.Command!.Execute(save.CommandParameter);
        Show<LandingView>(window);
    }

    [Fact]
    public void ShopsPriceSavedWithSave() => Ui.Run(() =>
    {
        using var flow = new Flow();
        var window = OpenWindow(flow);
        flow.OpenLanding();
        // Clinic 0's price lies apart from the other shops' data.
        var offsets = DraleVel.Services.ShopRomService.GetOffsets(flow.Shell.CurrentSession!.Data);
        DraleVel.Services.RomBinary.SetLittleEndianWord(flow.Shell.CurrentSession.Project.Rom!,
            DraleVel.Services.ShopRomService.GetPointerTableOffset(4, 0, offsets), offsets.ShopStart - offsets.ShopPtrAdd);
        var view = OpenEditorView<ShopsEditorView>(flow, window, "shops");
        // No prompt layer lies over the page until a prompt is asked for.
        Assert.DoesNotContain(view.GetVisualDescendants().OfType<Border>(), b => b.ZIndex == 100 && b.IsEffectivelyVisible);
        var shops = (ShopsEditorViewModel)view.DataContext!;
        shops.SelectedShopTypeIndex = 4;
        window.UpdateLayout();
        // Renamed first: the shop stays selected, so the price typed next is its own.
        shops.RenameShopLabelCommand.Execute(null);
        shops.RenamePrompt.Text = "Cnc-Home";
        shops.RenamePrompt.CommitCommand.Execute(null);
        window.UpdateLayout();
        view.GetVisualDescendants().OfType<TextBox>().First(t => t.IsEffectivelyVisible).Text = "321";
        NoBindingErrors("shops");
        ClickSave(view, window);
        var (project, data) = flow.Reload();
        Assert.Equal(321, DraleVel.Services.ShopRomService.LoadValues(project.Rom!, offsets, offsets.ShopStart, true).Price);
        Assert.Equal("Cnc-Home", data.Labels.Shop[40]);
        window.Close();
    });

    [Fact]
    public void ShopsItemAddedWithAddItem() => Ui.Run(() =>
    {
        using var flow = new Flow();
        var window = OpenWindow(flow);
        flow.OpenLanding();
        var view = OpenEditorView<ShopsEditorView>(flow, window, "shops");
        // Weapon shop 0 holds no item yet: its first slot shows Add Item alone.
        var add = view.GetVisualDescendants().OfType<Button>().Single(b => "Add Item".Equals(b.Content) && b.IsEffectivelyVisible);
        add.Command!.Execute(add.CommandParameter);
        // The test game's shops point outside the standard shop block, so the boundary warning is accepted.
        ((ShopsEditorViewModel)view.DataContext!).ConfirmPrompt.YesCommand.Execute(null);
        ClickSave(view, window);
        var (project, data) = flow.Reload();
        var offsets = DraleVel.Services.ShopRomService.GetOffsets(data);
        int dataOffset = DraleVel.Services.ShopRomService.ReadDataOffset(project.Rom!,
            DraleVel.Services.ShopRomService.GetPointerTableOffset(0, 0, offsets), offsets);
        Assert.Equal(1, DraleVel.Services.ShopRomService.LoadValues(project.Rom!, offsets, dataOffset, false).NumItems);
        window.Close();
    });

    [Fact]
    public void SpriteDialogueAssignmentSavedWithSave() => Ui.Run(() =>
    {
        using var flow = new Flow();
        var window = OpenWindow(flow);
        flow.OpenLanding();
        // The project's dialogue file describes one talk routine to assign.
        File.AppendAllText(flow.Shell.CurrentSession!.Project.DialoguePath, "\n[TalkHello]\ndesc=Says hello\nbankaddr=0x9234\n");
        // Sprite 1 is drawn with graphic 1, whose top-left tile is filled with colour 1.
        var rom = flow.Shell.CurrentSession.Project.Rom!;
        var romValues = flow.Shell.CurrentSession.Data.RomValues;
        rom[romValues.GetOffset("MapSpritePicAssignment") + 1] = 1;
        rom.AsSpan(romValues.GetOffset("MapSpritePatternTableOffset") + 256, 8).Fill(0xFF);
        var view = OpenEditorView<SpriteDialogueEditorView>(flow, window, "spritedialogue");
        view.GetVisualDescendants().OfType<ListBox>().First().SelectedIndex = 1;
        window.UpdateLayout();
        // The picture shows that tile (the left half of its top row) over the page colour.
        var preview = view.FindControl<DraleVel.Controls.GraphicRegionPreview>("SpritePreview")!;
        // A second frame is taken: the first after the change does not show it yet.
        Dispatcher.UIThread.RunJobs();
        window.CaptureRenderedFrame();
        using (var frame = window.CaptureRenderedFrame()!.Lock())
        {
            int Pixel(Point p) => System.Runtime.InteropServices.Marshal.ReadInt32(frame.Address + (int)p.Y * frame.RowBytes + (int)p.X * 4);
            Assert.NotEqual(Pixel(preview.TranslatePoint(new Point(120, 8), window)!.Value), Pixel(preview.TranslatePoint(new Point(8, 8), window)!.Value));
        }
        view.GetVisualDescendants().OfType<ComboBox>().First().SelectedIndex = 0;
        window.UpdateLayout();
        Assert.Contains(view.GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("Graphic: ") == true && t.IsEffectivelyVisible);
        NoBindingErrors("spritedialogue");
        ClickSave(view, window);
        var (project, data) = flow.Reload();
        Assert.Equal(0x9234, DraleVel.Services.SpriteDialogueRom.GetHandlerAddr(project.Rom!, data, 1));
        window.Close();
    });

    [Fact]
    public void TextAndSetupEditors() => OpenEditorsAndSave(
        ("text", typeof(InGameTextEditorView)), ("spritedialogue", typeof(SpriteDialogueEditorView)),
        ("startingitems", typeof(StartingItemsEditorView)), ("partysetup", typeof(PartySetupEditorView)));

    [Fact]
    public void GraphicsAndMapEditors() => OpenEditorsAndSave(
        ("graphics", typeof(GraphicsEditorView), null),
        ("worldmap", typeof(WorldMapEditorView), page =>
        {
            var map = (WorldMapEditorViewModel)page;
            map.SelectedToolIndex = 2;
            map.OpenCustomizeToolCommand.Execute(null);
            Assert.NotNull(map.ActiveCustomizeTool);
            map.OpenSourceTileEditorCommand.Execute(0);
            Assert.NotNull(map.ActiveSourceTileEditor);
            map.OpenBackdropGraphicEditorCommand.Execute(null);
        }),
        ("localmaps", typeof(LocalMapsEditorView), page =>
        {
            var map = (LocalMapsEditorViewModel)page;
            map.SelectTileCommand.Execute(0);
            Assert.NotNull(map.SelectedTileProperties);
            map.OpenSourceTileEditorCommand.Execute(0);
            Assert.NotNull(map.ActiveSourceTileEditor);
        }));
}
