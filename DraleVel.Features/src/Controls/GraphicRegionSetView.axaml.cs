using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using DraleVel.ViewModels;

namespace DraleVel.Controls;

/// <summary>
/// Two-pane graphic-region set editor: left list of regions, right editor for the
/// active one. An editor view is built lazily per editor view-model and cached
/// while the set stays bound.
/// </summary>
public partial class GraphicRegionSetView : UserControl
{
    private GraphicRegionSetViewModel? _set;

    /// <summary>View-model -> view cache, one editor per region.</summary>
    private readonly Dictionary<GraphicRegionEditorViewModel, GraphicRegionEditorView> _views = new();

    public GraphicRegionSetView() => InitializeComponent();

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the old set first. Otherwise its ActiveEditor changes would keep swapping
        // this view's content.
        if (_set is not null) _set.PropertyChanged -= OnSetPropertyChanged;
        // The cached views belong to the previous set's editors. Clearing the cache drops them so
        // that a new set never reuses them.
        _views.Clear();
        _set = DataContext as GraphicRegionSetViewModel;
        if (_set is not null) _set.PropertyChanged += OnSetPropertyChanged;
        // Binding a set raises no ActiveEditor change, so its current editor has to be shown here.
        ShowActiveEditor();
    }

    private void OnSetPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(GraphicRegionSetViewModel.ActiveEditor))
        {
            ShowActiveEditor();
        }
    }

    private void ShowActiveEditor()
    {
        GraphicRegionEditorViewModel? editor = _set?.ActiveEditor;
        if (editor is null)
        {
            // With no set or no active editor, the right pane is left empty.
            EditorHost.Content = null;
            return;
        }

        if (!_views.TryGetValue(editor, out GraphicRegionEditorView? view))
        {
            _views[editor] = view = new GraphicRegionEditorView { DataContext = editor };
        }

        EditorHost.Content = view;
    }
}
