using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Extensions;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;

/// <summary>
/// Editing state for a set of <see cref="GraphicRegion"/>s. Creates one
/// <see cref="GraphicRegionEditorViewModel"/> per region the first time it is
/// selected, and writes the dirty ones into a ROM via <see cref="Apply"/>.
/// </summary>
public partial class GraphicRegionSetViewModel : ObservableObject
{
    private readonly byte[] _rom;
    private readonly ProjectData _data;
    /// <summary>
    /// One editor per region key, created on first selection and kept so its edits survive
    /// switching regions. Regions sharing a key share an editor.
    /// </summary>
    private readonly Dictionary<string, GraphicRegionEditorViewModel> _editors = new();
    private readonly GraphicPaletteValues _palette;
    private readonly GraphicScreenAttributes _attributes;
    private readonly GraphicBgDisplayViewModel _bgDisplay = GraphicBgDisplayViewModel.FromAppSettings();

    /// <summary>
    /// Every region, in the order passed to the constructor.
    /// </summary>
    public IReadOnlyList<GraphicRegion> Regions { get; }

    public GraphicRegionSetViewModel(IReadOnlyList<GraphicRegion> regions, byte[] rom, ProjectData data)
    {
        Regions = regions;
        _rom = rom;
        _data = data;
        // Palette and screen attributes are built once over all regions and shared by every
        // editor.
        _palette = new GraphicPaletteValues(rom, data, regions);
        _attributes = new GraphicScreenAttributes(rom, data, regions);
        // Setting the property here runs OnSelectedRegionChanged, so the first region's editor
        // exists up front. An empty list leaves ActiveEditor null.
        SelectedRegion = regions.FirstOrDefault();
    }

    [ObservableProperty]
    private GraphicRegion? _selectedRegion;

    [ObservableProperty]
    private GraphicRegionEditorViewModel? _activeEditor;

    partial void OnSelectedRegionChanged(GraphicRegion? value)
    {
        if (value is null)
        {
            ActiveEditor = null;
            return;
        }
        if (!_editors.TryGetValue(value.Key, out var editor))
        {
            _editors[value.Key] = editor = new GraphicRegionEditorViewModel(value, _rom, _data, _palette, _bgDisplay, _attributes);
        }
        ActiveEditor = editor;
    }

    /// <summary>
    /// Whether any opened region editor or the screen attributes hold
    /// unapplied edits.
    /// </summary>
    public bool IsDirty => _editors.Values.Any(e => e.IsDirty) || _attributes.IsDirty;

    /// <summary>
    /// Writes every dirty region's buffered edits, and any dirty screen
    /// attribute, into <paramref name="rom"/> without saving to disk. Returns
    /// the distinct save targets the caller should serialize.
    /// </summary>
    public IReadOnlyList<string> Apply(byte[] rom)
    {
        var targets = new List<string>();
        // Only editors that were ever opened are checked, so a region that was never selected is
        // never written.
        foreach (var editor in _editors.Values.Where(e => e.IsDirty))
        {
            editor.Apply(rom);
            targets.AddRange(editor.Region.SaveTargets);
        }
        // Attribute targets are collected whether or not any region was dirty.
        targets.AddRange(_attributes.Apply(rom));
        // Several regions can name the same save target. Each one is returned once, and the list
        // is empty when nothing was dirty.
        return targets.Distinct().ToList();
    }
}

/// <summary>
/// Editor page for the project's graphic regions. On commit, dirty regions
/// are written into the ROM and the affected targets are saved.
/// </summary>
public class GraphicsEditorViewModel : EditorPageViewModelBase
{
    public override string DisplayName => "Graphics";
    public override string BackgroundColorHex => System.Drawing.Color.FromArgb(64, System.Drawing.Color.Red).ToHex();
    public bool HasError { get; }
    public GraphicRegionSetViewModel? RegionSet { get; }
    public string ErrorMessage { get; } = string.Empty;

    public GraphicsEditorViewModel(ShellViewModel shell) : base(shell)
    {
        var session = Shell.CurrentSession;
        // Requires a project whose ROM is non-null and non-empty. Otherwise the page shows an
        // error and RegionSet stays null.
        if (session?.Project is not { Rom: { Length: > 0 } rom })
        {
            HasError = true;
            ErrorMessage = session is null ? "No project is currently loaded." : "Project has no ROM data loaded.";
            return;
        }
        var regions = DefaultGraphicRegions.CreateDefaults();
        RegionSet = new GraphicRegionSetViewModel(regions, rom, session.Data);
    }

    protected override void OnCommit()
    {
        if (RegionSet is null)
        {
            base.OnCommit();
            return;
        }
        // A non-null RegionSet means a session with a ROM existed at construction, and this
        // assumes it is still current.
        var session = Shell.CurrentSession!;
        var rom = session.Project.Rom!;
        var targets = RegionSet.Apply(rom);
        // Nothing is serialized when no targets are returned, but the session is still marked
        // saved below.
        if (targets.Count > 0)
            session.Serialization.Save(session.Project, session.Data, rom, targets);
        MarkSessionSaved();
        base.OnCommit();
    }
}
