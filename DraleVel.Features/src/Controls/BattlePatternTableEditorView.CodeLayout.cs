/*
 * Builds the battle pattern table editor entirely in code. A modal overlay dims the window and
 * centres a dialog with a header, three columns (graphics preview or layout grid, closeup with
 * palettes and backdrop, and the pattern table with layout tools) and a footer. Nearly every
 * control reads its data through string bindings against the DataContext, so the view model must
 * expose each bound name. Tab order is fixed by explicit indices from 1 to 10, and the footer
 * controls use a trailing index. Pointer presses on the graphics preview become a tile focus
 * through GraphicsCellIndexAt and the FocusTile overload that takes a cell index.
 */
using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using DraleVel.Converters;
using DraleVel.ViewModels;

namespace DraleVel.Controls;

public partial class BattlePatternTableEditorView : UserControl
{
    /// <summary>
    /// Styled property with a null default, so it can be set, bound or styled like any Avalonia
    /// property.
    /// </summary>
    public static readonly StyledProperty<ICommand?> SaveCommandProperty =
        AvaloniaProperty.Register<BattlePatternTableEditorView, ICommand?>(nameof(SaveCommand));

    public static readonly StyledProperty<ICommand?> CancelCommandProperty =
        AvaloniaProperty.Register<BattlePatternTableEditorView, ICommand?>(nameof(CancelCommand));

    public static readonly StyledProperty<bool> IsOpenProperty =
        AvaloniaProperty.Register<BattlePatternTableEditorView, bool>(nameof(IsOpen));

    /// <summary>
    /// Sorts after every other tab index set here (the highest of those is 10). The shortcuts, Save
    /// and Cancel controls all share this value.
    /// </summary>
    private const int TrailingTabIndex = int.MaxValue - 2;

    public ICommand? SaveCommand
    {
        get => GetValue(SaveCommandProperty);
        set => SetValue(SaveCommandProperty, value);
    }

    public bool IsOpen
    {
        get => GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    public ICommand? CancelCommand
    {
        get => GetValue(CancelCommandProperty);
        set => SetValue(CancelCommandProperty, value);
    }

    /// <summary>
    /// The tree is built once, at construction, before any DataContext arrives. Each string binding
    /// resolves later, when a DataContext is assigned or changed.
    /// </summary>
    public BattlePatternTableEditorView()
    {
        InitializeLayout();
    }

    private void InitializeLayout()
    {
        // The same name is registered in the scope created at the end of this method, so lookups
        // for "Root" find this control.
        Name = "Root";

        var overlay = new Panel();
        Content = overlay;
        // The modal scope is attached to the overlay, so it covers the dialog, the palette picker
        // and the shortcuts view together.
        ModalFocusScope.SetIsModal(overlay, true);
        // The whole overlay, including the picker and shortcuts view, is hidden whenever the bound
        // IsOpen is false.
        overlay.Bind(IsVisibleProperty, new Binding("IsOpen"));

        // ARGB 0x80000000 is half-transparent black. A Panel draws its children in order, so this
        // scrim is added first and sits under everything that follows.
        overlay.Children.Add(new Rectangle { Fill = new ImmutableSolidColorBrush(0x80000000) });
        overlay.Children.Add(BuildDialog());

        // Added after the dialog, so the picker draws above it. Its DataContext is the editor's
        // PalettePicker object, not the editor itself.
        var palettePicker = new NesPalettePickerView();
        palettePicker.Bind(DataContextProperty, new Binding("PalettePicker"));
        overlay.Children.Add(palettePicker);

        overlay.Children.Add(new KeyboardShortcutsView());

        // A new scope is created with "Root" as its only entry, then marked complete.
        var nameScope = new NameScope();
        nameScope.Register("Root", this);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private Control BuildDialog()
    {
        var dialog = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            BorderBrush = new ImmutableSolidColorBrush(0xFF000000),
            BorderThickness = new Thickness(2),
            Padding = new Thickness(16),
        };
        // The brush comes through a resource observable, so the dialog follows changes to the
        // resource rather than copying its value once.
        BindResource(dialog, Border.BackgroundProperty, "SectionPanelBackgroundBrush");

        var body = new StackPanel();
        dialog.Child = body;

        body.Children.Add(BuildHeader());

        // The three columns are added left to right in the same order as their tab indices:
        // graphics 1, closeup 2, pattern table 3.
        var columns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24 };
        columns.Children.Add(BuildGraphicsColumn());
        columns.Children.Add(BuildCloseupColumn());
        columns.Children.Add(BuildPatternTableColumn());
        body.Children.Add(columns);

        body.Children.Add(BuildFooter());
        return dialog;
    }

    private static Control BuildHeader()
    {
        // The "*,Auto" columns let the title take the remaining width while the transfer button
        // keeps its natural size at the right.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 8),
        };

        var title = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);

        var transferButton = new ImageTransferButton();
        Grid.SetColumn(transferButton, 1);
        transferButton.Bind(ImageTransferButton.TransferProperty, new Binding("ImageTransfer"));
        // Index 10 is the last numbered stop, so the transfer button is reached after the backdrop
        // picker (9) and before the trailing footer controls.
        KeyboardNavigation.SetTabIndex(transferButton, 10);
        header.Children.Add(transferButton);

        return header;
    }

    private Control BuildGraphicsColumn()
    {
        var column = new StackPanel { Spacing = 4 };
        column.Children.Add(BoldText("Graphics"));

        // This frame and the layout frame are bound to opposite values of IsLayoutEditable, so
        // exactly one is visible. That is why both can take tab index 1 and initial focus.
        var imageFrame = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFF000000),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        imageFrame.Bind(IsVisibleProperty, new Binding("!IsLayoutEditable"));
        KeyboardNavigation.SetTabIndex(imageFrame, 1);
        ModalFocusScope.SetIsInitialFocus(imageFrame, true);
        imageFrame.Bind(TileGridNavigation.SelectionProperty, new Binding("GraphicsSelection"));
        // The preview grid has a fixed 12 columns for keyboard navigation, while the layout grid
        // takes its column count from LayoutColumns.
        TileGridNavigation.SetColumns(imageFrame, 12);

        // A fully transparent brush (alpha 0) makes the Canvas hit-testable over empty areas. With
        // no background, presses between children would not reach it.
        var surface = new Canvas { Background = new ImmutableSolidColorBrush(0x00FFFFFF) };
        surface.Bind(WidthProperty, new Binding("GraphicsWidth"));
        surface.Bind(HeightProperty, new Binding("GraphicsHeight"));
        // Direct plus Bubble catches presses on the canvas itself and presses bubbling up from the
        // image and highlight. Events already marked handled are not received.
        surface.AddHandler(PointerPressedEvent, GraphicsPreview_OnPointerPressed,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var image = new Image();
        image.Bind(Image.SourceProperty, new Binding("GraphicsBitmap"));
        image.Bind(WidthProperty, new Binding("GraphicsWidth"));
        image.Bind(HeightProperty, new Binding("GraphicsHeight"));
        // Nearest-neighbour sampling keeps pixel art sharp when GraphicsWidth and GraphicsHeight
        // scale the bitmap.
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);
        surface.Children.Add(image);

        // Added after the image, so the highlight draws on top of it.
        surface.Children.Add(SelectionHighlight(
            "HasGraphicsSelection", "GraphicsSelectionLeft", "GraphicsSelectionTop", "GraphicsSelectionSize"));

        imageFrame.Child = surface;
        column.Children.Add(imageFrame);

        var layoutFrame = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFF000000),
            BorderThickness = new Thickness(1),
            Background = new ImmutableSolidColorBrush(0xFF000000),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        layoutFrame.Bind(IsVisibleProperty, new Binding("IsLayoutEditable"));
        KeyboardNavigation.SetTabIndex(layoutFrame, 1);
        ModalFocusScope.SetIsInitialFocus(layoutFrame, true);
        layoutFrame.Bind(TileGridNavigation.SelectionProperty, new Binding("LayoutSelection"));
        layoutFrame.Bind(TileGridNavigation.ColumnsProperty, new Binding("LayoutColumns"));

        var layoutPanel = new Panel();

        // Each layout item is drawn by CreateGraphicsBlockView. The typed template applies only to
        // SourceTilePatternBlockViewModel items.
        var blocks = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateGraphicsBlocksPanel),
            ItemTemplate = new FuncDataTemplate<SourceTilePatternBlockViewModel>((_, _) => CreateGraphicsBlockView()),
        };
        blocks.Bind(ItemsControl.ItemsSourceProperty, new Binding("LayoutBlocks"));
        layoutPanel.Children.Add(blocks);

        // Hit testing is turned off so clicks pass through the highlight to the blocks underneath.
        var highlightLayer = new Canvas { IsHitTestVisible = false };
        highlightLayer.Children.Add(SelectionHighlight(
            "HasLayoutSelection", "LayoutSelectionLeft", "LayoutSelectionTop", "LayoutSelectionSize"));
        layoutPanel.Children.Add(highlightLayer);

        layoutFrame.Child = layoutPanel;
        column.Children.Add(layoutFrame);

        return column;
    }

    private Control BuildCloseupColumn()
    {
        var column = new StackPanel { Spacing = 4 };
        column.Children.Add(BoldText("Closeup"));

        var closeup = new ItemsControl
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            ItemsPanel = new FuncTemplate<Panel?>(CreateCloseupPixelsPanel),
            ItemTemplate = new FuncDataTemplate<BackdropPixelViewModel>((_, _) => CreateCloseupPixelView()),
        };
        // The dotted path reads CloseupPixels from the PatternTable object on the DataContext.
        closeup.Bind(ItemsControl.ItemsSourceProperty, new Binding("PatternTable.CloseupPixels"));
        KeyboardNavigation.SetTabIndex(closeup, 2);
        // A Binding with no path supplies the DataContext itself, so the editor object becomes the
        // painter for strokes on the closeup.
        closeup.Bind(PixelPaintStroke.PainterProperty, new Binding());
        column.Children.Add(closeup);

        column.Children.Add(new TextBlock
        {
            Text = "Palette (click = select, double-click = change color)",
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 180,
        });

        // The four palette rows take tab indices 4 to 7 and the shortcuts Alt+1 to Alt+4, in the
        // same order. Each row has its own panel and swatch factories.
        column.Children.Add(PaletteRow("Bg", 4, "BgPaletteSelection", "Alt+D1", "Bg palette",
            "BgPaletteSwatches", CreateBgSwatchesPanel, CreateBgSwatchView, new Thickness(0)));
        column.Children.Add(PaletteRow("A", 5, "APaletteSelection", "Alt+D2", "A palette",
            "APaletteSwatches", CreateASwatchesPanel, CreateASwatchView, new Thickness(0, 4, 0, 0)));
        column.Children.Add(PaletteRow("B", 6, "BPaletteSelection", "Alt+D3", "B palette",
            "BPaletteSwatches", CreateBSwatchesPanel, CreateBSwatchView, new Thickness(0, 4, 0, 0)));
        column.Children.Add(PaletteRow("Border", 7, "BorderPaletteSelection", "Alt+D4", "Border palette",
            "BorderPaletteSwatches", CreateBorderSwatchesPanel, CreateBorderSwatchView, new Thickness(0, 4, 0, 0)));

        var backdrop = new StackPanel { Spacing = 2, Margin = new Thickness(0, 8, 0, 0) };
        backdrop.Children.Add(BoldText("Backdrop"));

        var backdropPicker = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        backdropPicker.Bind(ItemsControl.ItemsSourceProperty, new Binding("BackdropOptions"));
        backdropPicker.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("BackdropIndex"));
        // Index 9 places the backdrop picker after the layout section (8) and before the header's
        // transfer button (10).
        KeyboardNavigation.SetTabIndex(backdropPicker, 9);
        backdrop.Children.Add(backdropPicker);

        column.Children.Add(backdrop);
        return column;
    }

    /// <summary>
    /// Builds one labelled palette row. The fixed label width of 44 keeps the four swatch groups
    /// aligned in a column. The frame carries grid selection, tab order and a focus shortcut for
    /// the swatches inside it.
    /// </summary>
    private static Control PaletteRow(string label, int tabIndex, string selectionPath, string gesture,
        string description, string swatchesPath, Func<Panel> createPanel, Func<Control> createSwatch,
        Thickness margin)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = margin };
        row.Children.Add(new TextBlock
        {
            Text = label,
            Width = 44,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var frame = new Border();
        KeyboardNavigation.SetTabIndex(frame, tabIndex);
        frame.Bind(TileGridNavigation.SelectionProperty, new Binding(selectionPath));
        // KeyGesture.Parse throws on a malformed gesture string, so a bad gesture argument fails
        // while the layout is being built.
        FocusShortcut.SetGesture(frame, KeyGesture.Parse(gesture));
        FocusShortcut.SetDescription(frame, description);
        // Three columns lets arrow-key navigation move across each palette's swatches as a
        // three-wide grid.
        TileGridNavigation.SetColumns(frame, 3);

        var swatches = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(createPanel),
            ItemTemplate = new FuncDataTemplate<SourceTilePaletteSwatchViewModel>((_, _) => createSwatch()),
        };
        swatches.Bind(ItemsControl.ItemsSourceProperty, new Binding(swatchesPath));
        frame.Child = swatches;

        row.Children.Add(frame);
        return row;
    }

    private Control BuildPatternTableColumn()
    {
        var column = new StackPanel { Spacing = 4, Width = 300 };
        column.Children.Add(BoldText("Pattern Table"));

        // The selection is bound to the PatternTable object itself, and the grid navigates 16
        // blocks per row. Activating a block runs ActivatePatternBlockCommand.
        var tableFrame = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        KeyboardNavigation.SetTabIndex(tableFrame, 3);
        tableFrame.Bind(TileGridNavigation.SelectionProperty, new Binding("PatternTable"));
        TileGridNavigation.SetColumns(tableFrame, 16);
        tableFrame.Bind(TileGridNavigation.ActivateCommandProperty, new Binding("ActivatePatternBlockCommand"));

        var scroller = new ScrollViewer { MaxHeight = 256, MaxWidth = 272 };
        var tableBlocks = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreatePatternTableBlocksPanel),
            ItemTemplate = new FuncDataTemplate<SourceTilePatternBlockViewModel>((_, _) => CreatePatternTableBlockView()),
        };
        tableBlocks.Bind(ItemsControl.ItemsSourceProperty, new Binding("PatternTable.Blocks"));
        scroller.Content = tableBlocks;
        tableFrame.Child = scroller;
        column.Children.Add(tableFrame);

        column.Children.Add(BuildLayoutSection());
        return column;
    }

    /// <summary>
    /// Shown only when the layout is editable. Local tab navigation resolves the indices of its
    /// children inside the section, while the section as a whole sits at tab index 8.
    /// </summary>
    private static Control BuildLayoutSection()
    {
        var section = new StackPanel
        {
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0),
        };
        section.Bind(IsVisibleProperty, new Binding("IsLayoutEditable"));
        KeyboardNavigation.SetTabNavigation(section, KeyboardNavigationMode.Local);
        KeyboardNavigation.SetTabIndex(section, 8);

        section.Children.Add(BoldText("Layout"));

        var modes = new StackPanel { Spacing = 2 };
        // The mode strings "0", "1" and "2" are converter parameters compared against the integer
        // LayoutMode.
        modes.Children.Add(LayoutModeRow("Draw", "0", "Edits what a block looks like."));
        modes.Children.Add(LayoutModeRow("Repalette", "1", "Edits which colors each area uses."));
        modes.Children.Add(LayoutModeRow("Reshape", "2", "Edits where blocks go."));
        section.Children.Add(modes);

        var reshapeHint = new TextBlock
        {
            Text = "Reshape: select a position in Graphics, then click a Pattern Table block to assign it.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
        };
        // The reshape hint and the repalette hint each follow their own mode flag, so only the
        // hint for the active mode appears.
        reshapeHint.Bind(IsVisibleProperty, new Binding("IsReshapeMode"));
        section.Children.Add(reshapeHint);

        var repaletteHint = new TextBlock
        {
            Text = "Repalette: select a position in Graphics, then click a group below to assign it.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
        };
        repaletteHint.Bind(IsVisibleProperty, new Binding("IsRepaletteMode"));
        section.Children.Add(repaletteHint);

        var groups = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // The assign buttons appear only in repalette mode, matching the hint above them.
        groups.Bind(IsVisibleProperty, new Binding("IsRepaletteMode"));
        groups.Children.Add(AssignPaletteButton("Bg", "0"));
        groups.Children.Add(AssignPaletteButton("A", "1"));
        groups.Children.Add(AssignPaletteButton("B", "2"));
        groups.Children.Add(AssignPaletteButton("Border", "3"));
        section.Children.Add(groups);

        return section;
    }

    /// <summary>
    /// Builds one layout mode option with a marker that shows its tip as a tooltip.
    /// </summary>
    private static Control LayoutModeRow(string label, string mode, string tip)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };

        // All options share the "LayoutMode" group, so checking one unchecks the others.
        var option = new RadioButton { GroupName = "LayoutMode", Content = label };
        // IntEqualsConverter decides whether LayoutMode matches this row's parameter. For example,
        // with LayoutMode 1 the converter is asked about "1" for the Repalette row.
        option.Bind(ToggleButton.IsCheckedProperty, new Binding("LayoutMode")
        {
            Converter = IntEqualsConverter.Instance,
            ConverterParameter = mode,
        });
        row.Children.Add(option);

        var marker = new TextBlock { Text = "†", VerticalAlignment = VerticalAlignment.Center };
        BindResource(marker, TextBlock.ForegroundProperty, "FontAccentBrush");
        ToolTip.SetTip(marker, tip);
        row.Children.Add(marker);

        return row;
    }

    /// <summary>
    /// Each button passes its group string, "0" to "3" for Bg, A, B and Border, to
    /// AssignPaletteCommand on the DataContext.
    /// </summary>
    private static Control AssignPaletteButton(string label, string group)
    {
        var button = new Button { Content = label, CommandParameter = group };
        button.Bind(Button.CommandProperty, new Binding("AssignPaletteCommand"));
        return button;
    }

    private static Control BuildFooter()
    {
        // The shortcuts button docks left. The action panel is the last child, so it fills the
        // remaining space and right-aligns the buttons within it.
        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };

        var shortcutsButton = new KeyboardShortcutsButton { VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(shortcutsButton, Dock.Left);
        KeyboardNavigation.SetTabIndex(shortcutsButton, TrailingTabIndex);
        footer.Children.Add(shortcutsButton);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
        };

        var save = new Button { Content = "Save" };
        // Marks Save as the commit button, the button tied to the commit key.
        CommitKey.SetIsCommit(save, true);
        save.Bind(Button.CommandProperty, new Binding("SaveCommand"));
        KeyboardNavigation.SetTabIndex(save, TrailingTabIndex);
        actions.Children.Add(save);

        var cancel = new Button { Content = "Cancel" };
        // Marks Cancel as the button tied to the Escape key.
        EscapeKey.SetIsCancel(cancel, true);
        cancel.Bind(Button.CommandProperty, new Binding("CancelCommand"));
        KeyboardNavigation.SetTabIndex(cancel, TrailingTabIndex);
        actions.Children.Add(cancel);

        footer.Children.Add(actions);
        return footer;
    }

    /// <summary>
    /// Builds a square outline on a Canvas: one size path sets both width and height, and one
    /// boolean path drives both visibility and the "tileHighlight" class.
    /// </summary>
    private static Rectangle SelectionHighlight(string visiblePath, string leftPath, string topPath, string sizePath)
    {
        var highlight = new Rectangle { StrokeThickness = 1 };
        highlight.Bind(IsVisibleProperty, new Binding(visiblePath));
        // The same flag toggles the class, so styles that target "tileHighlight" apply only while
        // the highlight is visible.
        highlight.BindClass("tileHighlight", new Binding(visiblePath), null!);
        highlight.Bind(Canvas.LeftProperty, new Binding(leftPath));
        highlight.Bind(Canvas.TopProperty, new Binding(topPath));
        highlight.Bind(WidthProperty, new Binding(sizePath));
        highlight.Bind(HeightProperty, new Binding(sizePath));
        return highlight;
    }

    private static TextBlock BoldText(string text) =>
        new TextBlock { Text = text, FontWeight = FontWeight.Bold };

    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        // Binding to the resource observable reapplies the value each time the resource with this
        // key changes or is found in a different scope.
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// Ignores presses unless the sender is a control and the DataContext is a
    /// BattlePatternTableEditor. The position is taken relative to the canvas, so the image scaling
    /// cancels out.
    /// </summary>
    private void GraphicsPreview_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control surface) return;
        if (DataContext is not BattlePatternTableEditor editor) return;
        // The event is marked handled only when a tile was focused. Presses that miss every cell
        // keep bubbling.
        if (FocusTile(e.GetCurrentPoint(surface).Position)) e.Handled = true;
    }
    
    /// <summary>
    /// Maps a point to a cell index and focuses that cell. A null index, meaning no cell at the
    /// point, returns false without changing focus.
    /// </summary>
    private bool FocusTile(Point position)
    {
        var cellIndex = GraphicsCellIndexAt(position);
        if (cellIndex == null) return false;
        return FocusTile(cellIndex.Value);
    }
}
