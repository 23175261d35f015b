/*
 * Builds the Enemies editor view entirely in code: the constructor runs BuildLayout, which stacks
 * a top banner, a bottom action bar, an error message and a list-plus-detail editor. Data moves
 * only through bindings: the list's selected index goes to the view model, the detail scroller
 * rebinds its DataContext to the selected enemy, and controls inside the detail that need
 * editor-level commands or lists reach back to the view's own DataContext through RootBinding.
 * Overlay prompt views are added after the content in the same Panels, so they draw on top of it.
 * Static helpers build the repeated bordered sections, stat fields and templated item lists.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using DraleVel.Controls;
using DraleVel.ViewModels;

namespace DraleVel.Views;

/// <summary>Code-behind for the Battle Editor's Enemies tab: side-by-side list + detail with a rename dialog over the detail.</summary>
public partial class EnemiesEditorView : UserControl
{
    public EnemiesEditorView() =>
        BuildLayout();

    private void BuildLayout()
    {
        TabOrder.SetSelectFirstOnLoad(this, true);
        Name = "Root";
        // The view is registered under "Root" in a fresh scope so name lookups can find it; the
        // scope is only attached and completed at the end, after every child exists.
        var nameScope = new NameScope();
        nameScope.Register("Root", this);

        // Children of a Panel all share its full area and later children draw above earlier ones,
        // which is how the settings prompt ends up over both banner and editor.
        var root = new Panel();
        Content = root;

        var main = new DockPanel();
        root.Children.Add(main);

        var banner = new TopBanner();
        DockPanel.SetDock(banner, Dock.Top);
        // Bindings without a Source resolve against the inherited DataContext, which here is the
        // editor view model supplied by the host.
        banner.Bind(TopBanner.IsBannerTextVisibleProperty, new Binding("IsBannerTextVisible"));
        banner.Bind(TopBanner.ClientTitleProperty, new Binding("DisplayName"));
        banner.Bind(TopBanner.BackgroundColorHexProperty, new Binding("BackgroundColorHex"));
        banner.Bind(TopBanner.GearCommandProperty, new Binding("OpenEditorSettingsCommand"));
        banner.Bind(TopBanner.HelpCommandProperty, new Binding("OpenAboutCommand"));
        main.Children.Add(banner);

        // The action bar takes row 1, the Auto row at the bottom. The message and the editor both
        // stay in row 0 and overlap, and HasError versus !HasError decides which one shows.
        var body = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        main.Children.Add(body);

        body.Children.Add(BuildActionBar());

        var message = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(16),
            FontSize = 24,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        message.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        message.Bind(IsVisibleProperty, new Binding("HasError"));
        BindResource(message, TextBlock.FontFamilyProperty, "BodyMainFont");
        BindResource(message, TextBlock.ForegroundProperty, "FontAccentBrush");
        body.Children.Add(message);

        var editor = new Panel();
        editor.Bind(IsVisibleProperty, new Binding("!HasError"));
        body.Children.Add(editor);

        var content = new DockPanel { Margin = new Thickness(16) };
        editor.Children.Add(content);

        // 220 pixels for the list, a 16-pixel empty gap, then the rest for the detail, which goes
        // in column 2 so the gap column stays empty.
        var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("220,16,*") };
        content.Children.Add(columns);

        var list = new ListBox();
        Grid.SetColumn(list, 0);
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("EnemyNames"));
        // Selection is exchanged by index, so the order of EnemyNames has to match the order in
        // which the view model indexes its enemies.
        list.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedEnemyIndex"));
        columns.Children.Add(list);

        var detail = new Border();
        Grid.SetColumn(detail, 2);
        detail.Bind(IsVisibleProperty, new Binding("HasSelectedEnemy"));
        columns.Children.Add(detail);

        var scroller = new ScrollViewer();
        // From here down, plain bindings resolve against SelectedEnemy rather than the editor view
        // model, which is why later controls that need editor commands use RootBinding.
        scroller.Bind(DataContextProperty, new Binding("SelectedEnemy"));
        detail.Child = scroller;

        // Two equal star columns with a 16-pixel gap; the trailing 8-pixel column holds nothing
        // and keeps the behaviour column off the right edge.
        var detailGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*,8") };
        scroller.Content = detailGrid;

        var stats = BuildStatsColumn();
        Grid.SetColumn(stats, 0);
        detailGrid.Children.Add(stats);

        var behaviour = BuildBehaviourColumn();
        Grid.SetColumn(behaviour, 2);
        detailGrid.Children.Add(behaviour);

        // The prompts are added after the content DockPanel inside the editor Panel, so they draw
        // over the list and detail and are hidden together with the editor when HasError is true.
        var renamePrompt = new RenamePromptView();
        renamePrompt.Bind(DataContextProperty, new Binding("RenamePrompt"));
        editor.Children.Add(renamePrompt);

        var patternTableEditor = new BattlePatternTableEditorView();
        patternTableEditor.Bind(DataContextProperty, new Binding("BattlePatternTableEditor"));
        editor.Children.Add(patternTableEditor);

        var viewUsage = new ViewUsageView();
        viewUsage.Bind(DataContextProperty, new Binding("ViewUsage"));
        editor.Children.Add(viewUsage);

        var settingsPrompt = new EditorSettingsPromptView();
        settingsPrompt.Bind(DataContextProperty, new Binding("EditorSettingsPrompt"));
        // The settings prompt sits in root, not in editor, so it can still appear while an error
        // hides the editor; the banner's gear command stays available in that state.
        root.Children.Add(settingsPrompt);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Returns the bottom bar for row 1 of the body grid. The settings icon goes into Actions,
    /// while Save and Cancel go into Items.
    /// </summary>
    private ActionBar BuildActionBar()
    {
        var bar = new ActionBar();
        Grid.SetRow(bar, 1);

        var settings = new Button { Padding = new Thickness(4) };
        settings.Classes.Add("iconOption");
        settings.Bind(Button.CommandProperty, new Binding("OpenEditorSettingsCommand"));
        settings.Bind(IsVisibleProperty, new Binding("!HasError"));
        settings.Bind(ToolTip.TipProperty, new Binding("EditorSettingsTooltip"));
        // The Svg gets a base URI for the assembly, and Path then names the icon asset with a full
        // avares URI.
        settings.Content = new Avalonia.Svg.Skia.Svg(new Uri("avares://DraleVel.Features/"))
        {
            Path = "avares://DraleVel.Features/Assets/Icons/iconmonstr-wrench-7.svg",
            Width = 24,
            Height = 24
        };
        bar.Actions.Add(settings);

        var save = new Button { Content = "Save" };
        CommitKey.SetIsCommit(save, true);
        save.Bind(Button.CommandProperty, new Binding("CommitCommand"));
        bar.Items.Add(save);

        var cancel = new Button { Content = "Cancel" };
        cancel.Bind(Button.CommandProperty, new Binding("CancelCommand"));
        bar.Items.Add(cancel);

        return bar;
    }

    private StackPanel BuildStatsColumn()
    {
        var column = new StackPanel { Spacing = 8 };

        column.Children.Add(Section(StatRow(
            StatField("HP", "HpText"),
            StatField("Exp", "ExpText"),
            StatField("Gold", "GoldText"))));
        column.Children.Add(Section(StatRow(
            StatField("Damage", "StrengthText"),
            StatField("Hits", "HitsText"),
            StatField("Hit %", "HitPercentText"),
            StatField("Critical", "CriticalText"))));
        column.Children.Add(Section(StatRow(
            StatField("Defense", "DefenseText"),
            StatField("Resist", "MagicDefenseText"),
            StatField("Agility", "AgilityText"),
            StatField("Morale", "MoraleText"))));

        column.Children.Add(Section(BuildAttackElement()));
        column.Children.Add(FlagSection("Ailment Effectiveness", "EffFlags", BuildAilmentPanel, BuildAilmentChip));
        column.Children.Add(FlagSection("Hurt Category", "CategoryFlags", BuildHurtCategoryPanel, BuildHurtCategoryChip));
        column.Children.Add(FlagSection("Weakness", "WeaknessFlags", BuildWeaknessPanel, BuildWeaknessChip));
        column.Children.Add(FlagSection("Resistance", "ResistFlags", BuildResistancePanel, BuildResistanceChip));

        return column;
    }

    /// <summary>
    /// Shows the attack-element value in one of two forms: a hex label and text box when
    /// Byte15AsFlags is false, or a title and chip list when it is true. The opposite bindings make
    /// exactly one pair visible. For example, if Byte15Name is "Element", the label reads "Element
    /// (hex)".
    /// </summary>
    private StackPanel BuildAttackElement()
    {
        var stack = new StackPanel { Spacing = 4 };

        var label = new TextBlock { FontWeight = FontWeight.Bold };
        label.Bind(TextBlock.TextProperty, new Binding("Byte15Name") { StringFormat = "{0} (hex)" });
        label.Bind(IsVisibleProperty, new Binding("!Byte15AsFlags"));
        stack.Children.Add(label);

        var hex = new TextBox { Width = 60, HorizontalAlignment = HorizontalAlignment.Left };
        hex.Bind(TextBox.TextProperty, new Binding("Byte15HexText"));
        hex.Bind(IsVisibleProperty, new Binding("!Byte15AsFlags"));
        stack.Children.Add(hex);

        var title = new TextBlock { Text = "Attack Element", FontWeight = FontWeight.Bold };
        title.Bind(IsVisibleProperty, new Binding("Byte15AsFlags"));
        stack.Children.Add(title);

        var chips = TemplatedItems<FlagChipViewModel>("Byte15Flags", BuildAttackElementPanel, BuildAttackElementChip);
        chips.Bind(IsVisibleProperty, new Binding("Byte15AsFlags"));
        stack.Children.Add(chips);

        return stack;
    }

    /// <summary>
    /// Builds the right-hand column. Its inherited DataContext is the selected enemy, so
    /// editor-wide commands and the AI label list use RootBinding, while per-enemy values such as
    /// SelectedAiComboIndex and HasAi use plain bindings.
    /// </summary>
    private StackPanel BuildBehaviourColumn()
    {
        var column = new StackPanel { Spacing = 8 };

        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var viewUsage = new Button { Content = "View Usage" };
        viewUsage.Bind(Button.CommandProperty, RootBinding("OpenViewUsageCommand"));
        viewUsage.Bind(IsVisibleProperty, RootBinding("ShowViewUsage"));
        tools.Children.Add(viewUsage);

        var graphic = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        var editGraphic = new Button { Content = "Edit Graphic" };
        editGraphic.Bind(Button.CommandProperty, RootBinding("EditGraphicCommand"));
        graphic.Children.Add(editGraphic);
        var note = new TextBlock { Text = "†", VerticalAlignment = VerticalAlignment.Center };
        BindResource(note, TextBlock.ForegroundProperty, "FontAccentBrush");
        ToolTip.SetTip(note, "Enemies use the pattern table tied to the first battle in which they are used");
        graphic.Children.Add(note);
        tools.Children.Add(graphic);
        column.Children.Add(Section(tools));

        var ai = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        ai.Children.Add(new TextBlock
        {
            Text = "AI",
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 60
        });
        var aiPicker = new ComboBox { MinWidth = 180, VerticalAlignment = VerticalAlignment.Center };
        // The items come from the editor, but the selected index is stored on each enemy, so an
        // enemy's AI choice is a position in the shared AiComboLabels list.
        aiPicker.Bind(ItemsControl.ItemsSourceProperty, RootBinding("AiComboLabels"));
        aiPicker.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedAiComboIndex"));
        ai.Children.Add(aiPicker);
        var renameAi = new Button { Content = "Rename...", VerticalAlignment = VerticalAlignment.Center };
        // Enabling depends on the current enemy, while the command that runs belongs to the editor
        // view model.
        renameAi.Bind(IsEnabledProperty, new Binding("HasAi"));
        renameAi.Bind(Button.CommandProperty, RootBinding("RenameAiLabelCommand"));
        ai.Children.Add(renameAi);
        column.Children.Add(Section(ai));

        var rates = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        // IsEnabled carries down to child controls, so turning off HasAi disables both rate boxes
        // at once; the slot row below follows the same rule.
        rates.Bind(IsEnabledProperty, new Binding("HasAi"));
        rates.Children.Add(RateField("Magic Rate:", "MagicRateText"));
        rates.Children.Add(RateField("Ability Rate:", "AbilityRateText"));
        column.Children.Add(Section(rates));

        var slots = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        slots.Bind(IsEnabledProperty, new Binding("HasAi"));
        slots.Children.Add(SlotList("Magic", "MagicSlots", BuildMagicSlotsPanel, BuildMagicSlot));
        slots.Children.Add(SlotList("Special Attacks", "AbilitySlots", BuildSpecialAttackSlotsPanel, BuildSpecialAttackSlot));
        column.Children.Add(Section(slots));

        return column;
    }

    /// <summary>
    /// Because Source is this view, the path reads the view's own DataContext even when the target
    /// control sits under the SelectedEnemy scope. For example, RootBinding("EditGraphicCommand")
    /// binds to DataContext.EditGraphicCommand on the view.
    /// </summary>
    private Binding RootBinding(string path) =>
        new($"DataContext.{path}") { Source = this };

    /// <summary>
    /// Binds to the resource's observable rather than reading it once, so the property follows the
    /// resource lookup and updates if the resource changes.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));

    /// <summary>
    /// Wraps a child in a bordered, padded box. The border and background brushes come from
    /// resources, so every section follows the same theme keys.
    /// </summary>
    private static Border Section(Control child)
    {
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            Child = child
        };
        BindResource(border, Border.BorderBrushProperty, "SectionPanelBorderBrush");
        BindResource(border, Border.BackgroundProperty, "SectionPanelBackgroundBrush");
        return border;
    }

    /// <summary>
    /// A WrapPanel lets fields move onto another line when the column is narrow. Each field takes
    /// 90 pixels plus a 12-pixel right margin, so a row of four fields needs 408 pixels before it
    /// wraps.
    /// </summary>
    private static WrapPanel StatRow(params StackPanel[] fields)
    {
        var row = new WrapPanel();
        row.Children.AddRange(fields);
        return row;
    }

    private static StackPanel StatField(string label, string path)
    {
        var field = new StackPanel { Margin = new Thickness(0, 0, 12, 4), Width = 90 };
        field.Children.Add(new TextBlock { Text = label, FontWeight = FontWeight.Bold });
        var box = new TextBox();
        box.Bind(TextBox.TextProperty, new Binding(path));
        field.Children.Add(box);
        return field;
    }

    private static StackPanel RateField(string label, string path)
    {
        var field = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        field.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        var box = new TextBox { Width = 50 };
        box.Bind(TextBox.TextProperty, new Binding(path));
        field.Children.Add(box);
        // The "/ 128" suffix is fixed text; only the box to its left is bound.
        field.Children.Add(new TextBlock { Text = "/ 128", VerticalAlignment = VerticalAlignment.Center });
        return field;
    }

    /// <summary>
    /// Produces an items list whose panel and item controls are made fresh on each call to the
    /// factories. The FuncDataTemplate only matches items of type T, and each control it builds
    /// gets that item as its DataContext, so the chip or slot controls bind against one
    /// FlagChipViewModel or AiSlotViewModel.
    /// </summary>
    private static ItemsControl TemplatedItems<T>(string path, Func<Panel> panel, Func<Control> item)
    {
        var items = new ItemsControl();
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding(path));
        // A template is used so the items control can get a new panel instance when it applies it,
        // instead of sharing one control.
        items.ItemsPanel = new FuncTemplate<Panel?>(() => panel());
        items.ItemTemplate = new FuncDataTemplate<T>((_, _) => item());
        return items;
    }

    /// <summary>
    /// Stacks a bold title over a FlagChipViewModel list bound to the given per-enemy path and
    /// returns it already wrapped in a Section.
    /// </summary>
    private static Border FlagSection(string title, string path, Func<Panel> panel, Func<Control> chip)
    {
        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.Bold });
        stack.Children.Add(TemplatedItems<FlagChipViewModel>(path, panel, chip));
        return Section(stack);
    }

    /// <summary>
    /// Unlike FlagSection, this returns an unwrapped stack, because the caller places both slot
    /// lists side by side inside a single Section.
    /// </summary>
    private static StackPanel SlotList(string title, string path, Func<Panel> panel, Func<Control> slot)
    {
        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.Bold });
        stack.Children.Add(TemplatedItems<AiSlotViewModel>(path, panel, slot));
        return stack;
    }
}
