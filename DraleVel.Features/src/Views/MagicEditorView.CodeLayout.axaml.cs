/*
 * Builds the magic editor's controls in code, binding a row list, a detail form for the selected
 * row, and overlay prompts to view-model properties.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using DraleVel.Controls;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.ViewModels;

namespace DraleVel.Views;

public partial class MagicEditorView : UserControl
{
    /// <summary>
    /// The detail form's DataContext is Selected, so bindings to lists on the view model itself
    /// read DataContext through Source = this.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        TabOrder.SetSelectFirstOnLoad(this, true);
        Name = "Root";
        nameScope.Register("Root", this);

        var rootPanel = new Panel();
        Content = rootPanel;

        var mainDock = new DockPanel();
        rootPanel.Children.Add(mainDock);

        var banner = new TopBanner();
        mainDock.Children.Add(banner);
        DockPanel.SetDock(banner, Dock.Top);
        banner[!TopBanner.IsBannerTextVisibleProperty] = new Binding("IsBannerTextVisible");
        banner[!TopBanner.ClientTitleProperty] = new Binding("ClientTitle");
        banner[!TopBanner.BackgroundColorHexProperty] = new Binding("BackgroundColorHex");
        banner[!TopBanner.GearCommandProperty] = new Binding("OpenSettingsCommand");
        banner[!TopBanner.HelpCommandProperty] = new Binding("HelpCommand");

        var contentGrid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        mainDock.Children.Add(contentGrid);

        var actionBar = new ActionBar();
        contentGrid.Children.Add(actionBar);
        Grid.SetRow(actionBar, 1);

        var optionsButton = new Button { Padding = new Thickness(4) };
        actionBar.Actions.Add(optionsButton);
        optionsButton.Classes.Add("iconOption");
        optionsButton[!Button.CommandProperty] = new Binding("OptionsCommand");
        optionsButton[!Visual.IsVisibleProperty] = new Binding("!HasStatusMessage");
        optionsButton[!ToolTip.TipProperty] = new Binding("OptionsTooltip");
        optionsButton.Content = new Avalonia.Svg.Skia.Svg(new Uri("avares://DraleVel.Features/"))
        {
            Path = "avares://DraleVel.Features/Assets/Icons/iconmonstr-wrench-7.svg",
            Width = 24,
            Height = 24,
        };

        var saveButton = new Button { Content = "Save" };
        actionBar.Items.Add(saveButton);
        CommitKey.SetIsCommit(saveButton, true);
        saveButton[!Button.CommandProperty] = new Binding("SaveCommand");

        var cancelButton = new Button { Content = "Cancel" };
        actionBar.Items.Add(cancelButton);
        cancelButton[!Button.CommandProperty] = new Binding("CancelCommand");

        var statusText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(16),
            FontSize = 24,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        contentGrid.Children.Add(statusText);
        statusText[!TextBlock.TextProperty] = new Binding("StatusMessage");
        statusText[!Visual.IsVisibleProperty] = new Binding("HasStatusMessage");
        statusText[!TextBlock.FontFamilyProperty] = new DynamicResourceExtension("BodyMainFont");
        statusText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("FontAccentBrush");

        var editorPanel = new Panel();
        contentGrid.Children.Add(editorPanel);
        editorPanel[!Visual.IsVisibleProperty] = new Binding("!HasStatusMessage");

        var editorDock = new DockPanel { Margin = new Thickness(16) };
        editorPanel.Children.Add(editorDock);

        var editorGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("200,16,*") };
        editorDock.Children.Add(editorGrid);

        var magicList = new ListBox();
        editorGrid.Children.Add(magicList);
        Grid.SetColumn(magicList, 0);
        magicList[!ItemsControl.ItemsSourceProperty] = new Binding("Rows");
        magicList[!ListBox.SelectedIndexProperty] = new Binding("SelectedIndex");
        magicList.ItemTemplate = new FuncDataTemplate<MagicRowViewModel>((_, _) => BuildMagicRowItem());

        var detailBorder = new Border();
        editorGrid.Children.Add(detailBorder);
        Grid.SetColumn(detailBorder, 2);
        detailBorder[!Visual.IsVisibleProperty] = new Binding("HasSelection");

        var detailScroll = new ScrollViewer();
        detailBorder.Child = detailScroll;
        detailScroll[!StyledElement.DataContextProperty] = new Binding("Selected");

        var detailStack = new StackPanel { Spacing = 8 };
        detailScroll.Content = detailStack;

        var titleText = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 18 };
        detailStack.Children.Add(titleText);
        titleText[!TextBlock.TextProperty] = new Binding("Title");

        // Effect
        var effectStack = new StackPanel { Spacing = 2 };
        detailStack.Children.Add(effectStack);
        effectStack.Children.Add(new TextBlock { Text = "Effect:", FontWeight = FontWeight.Bold });
        var effectCombo = new ComboBox
        {
            ItemsSource = MagicEffectTypes.Labels,
            MinWidth = 160,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        effectStack.Children.Add(effectCombo);
        effectCombo[!ComboBox.SelectedIndexProperty] = new Binding("EffectIndex");

        // Effectivity as a damage value
        var damageStack = new StackPanel { Spacing = 2 };
        detailStack.Children.Add(damageStack);
        damageStack[!Visual.IsVisibleProperty] = new Binding("ShowsDamage");
        damageStack.Children.Add(new TextBlock { Text = "Effectivity (Damage):", FontWeight = FontWeight.Bold });
        var damageBox = new TextBox { Width = 60, MaxLength = 3, HorizontalAlignment = HorizontalAlignment.Left };
        damageStack.Children.Add(damageBox);
        damageBox[!TextBox.TextProperty] = new Binding("DamageText");

        // Effectivity as flags
        var effectivityStack = new StackPanel { Spacing = 2 };
        detailStack.Children.Add(effectivityStack);
        effectivityStack[!Visual.IsVisibleProperty] = new Binding("ShowsEffectivityFlags");
        effectivityStack.Children.Add(new TextBlock { Text = "Effectivity:", FontWeight = FontWeight.Bold });
        var effectivityItems = new ItemsControl { HorizontalAlignment = HorizontalAlignment.Left };
        effectivityStack.Children.Add(effectivityItems);
        effectivityItems[!ItemsControl.ItemsSourceProperty] = new Binding("EffectivityFlags");
        effectivityItems.ItemsPanel = new FuncTemplate<Panel?>(BuildEffectivityPanel);
        effectivityItems.ItemTemplate = new FuncDataTemplate<FlagChipViewModel>((_, _) => BuildEffectivityChip());

        // Target
        var targetStack = new StackPanel { Spacing = 2 };
        detailStack.Children.Add(targetStack);
        targetStack.Children.Add(new TextBlock { Text = "Target:", FontWeight = FontWeight.Bold });
        var targetCombo = new ComboBox
        {
            ItemsSource = MagicEffectTypes.TargetLabels,
            MinWidth = 140,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        targetStack.Children.Add(targetCombo);
        targetCombo[!ComboBox.SelectedIndexProperty] = new Binding("TargetIndex");

        // Element
        var elementStack = new StackPanel { Spacing = 2 };
        detailStack.Children.Add(elementStack);
        elementStack.Children.Add(new TextBlock { Text = "Element:", FontWeight = FontWeight.Bold });
        var elementItems = new ItemsControl();
        elementStack.Children.Add(elementItems);
        elementItems[!ItemsControl.ItemsSourceProperty] = new Binding("ElementFlags");
        elementItems.ItemsPanel = new FuncTemplate<Panel?>(BuildElementPanel);
        elementItems.ItemTemplate = new FuncDataTemplate<FlagChipViewModel>((_, _) => BuildElementChip());

        // Graphic and palette
        var graphicStack = new StackPanel { Spacing = 2 };
        detailStack.Children.Add(graphicStack);
        graphicStack.Children.Add(new TextBlock { Text = "Graphic and Palette:", FontWeight = FontWeight.Bold });
        var graphicWrap = new WrapPanel();
        graphicStack.Children.Add(graphicWrap);

        var graphicPreviewStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        graphicWrap.Children.Add(graphicPreviewStack);

        var graphicBorder = new Border
        {
            Width = 32,
            Height = 32,
            Background = new ImmutableSolidColorBrush(0xFF000000),
            BorderThickness = new Thickness(1),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        graphicPreviewStack.Children.Add(graphicBorder);
        graphicBorder[!Border.BorderBrushProperty] = new DynamicResourceExtension("SectionPanelBorderBrush");
        graphicBorder.PointerPressed += GraphicImage_OnPointerPressed;

        var graphicImage = new Image { Stretch = Stretch.None };
        graphicBorder.Child = graphicImage;
        graphicImage[!Image.SourceProperty] = new Binding("GraphicImage");
        RenderOptions.SetBitmapInterpolationMode(graphicImage, BitmapInterpolationMode.None);

        var graphicDownGlyph = new TextBlock
        {
            Text = "▼",
            FontSize = 10,
            Width = 16,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        graphicPreviewStack.Children.Add(graphicDownGlyph);
        graphicDownGlyph.PointerPressed += GraphicDownGlyph_OnPointerPressed;

        var graphicCombo = new ComboBox
        {
            MinWidth = 160,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        graphicWrap.Children.Add(graphicCombo);
        graphicCombo[!ItemsControl.ItemsSourceProperty] = new Binding("DataContext.GraphicOptions") { Source = this };
        graphicCombo[!ComboBox.SelectedIndexProperty] = new Binding("GraphicIndex");

        var renameButton = new Button
        {
            Content = "Rename...",
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        graphicWrap.Children.Add(renameButton);
        renameButton[!Button.CommandProperty] = new Binding("DataContext.RenameGraphicCommand") { Source = this };

        var paletteSwatches = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        graphicWrap.Children.Add(paletteSwatches);
        paletteSwatches.PointerPressed += PaletteSwatches_OnPointerPressed;

        var swatch1 = new Rectangle { Width = 16, Height = 16 };
        paletteSwatches.Children.Add(swatch1);
        swatch1[!Shape.FillProperty] = new Binding("Palette.Color1Brush");

        var swatch2 = new Rectangle { Width = 16, Height = 16 };
        paletteSwatches.Children.Add(swatch2);
        swatch2[!Shape.FillProperty] = new Binding("Palette.Color2Brush");

        var swatch3 = new Rectangle { Width = 16, Height = 16 };
        paletteSwatches.Children.Add(swatch3);
        swatch3[!Shape.FillProperty] = new Binding("Palette.Color3Brush");

        var paletteUpDown = new NumericUpDown
        {
            Minimum = decimal.Parse("0", CultureInfo.InvariantCulture),
            Maximum = decimal.Parse("15", CultureInfo.InvariantCulture),
            Increment = decimal.Parse("1", CultureInfo.InvariantCulture),
            FormatString = "0",
            ParsingNumberStyle = NumberStyles.Integer,
            Width = 120,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        graphicWrap.Children.Add(paletteUpDown);
        paletteUpDown[!NumericUpDown.ValueProperty] = new Binding("PaletteIndex");

        // Accuracy, second stat and price
        var statsWrap = new WrapPanel();
        detailStack.Children.Add(statsWrap);

        var accuracyStack = new StackPanel { Spacing = 2 };
        statsWrap.Children.Add(accuracyStack);
        accuracyStack.Children.Add(new TextBlock { Text = "Accuracy (hex):", FontWeight = FontWeight.Bold });
        var accuracyBox = new TextBox { Width = 56, MaxLength = 4, HorizontalAlignment = HorizontalAlignment.Left };
        accuracyStack.Children.Add(accuracyBox);
        accuracyBox[!TextBox.TextProperty] = new Binding("AccuracyText");

        var secondStatStack = new StackPanel { Spacing = 2, Margin = new Thickness(16, 0, 0, 0) };
        statsWrap.Children.Add(secondStatStack);
        var secondStatLabel = new TextBlock { FontWeight = FontWeight.Bold };
        secondStatStack.Children.Add(secondStatLabel);
        secondStatLabel[!TextBlock.TextProperty] = new Binding("DataContext.SecondStatLabel")
        {
            Source = this,
            StringFormat = "{0} (hex):",
        };
        var secondStatBox = new TextBox { Width = 56, MaxLength = 4, HorizontalAlignment = HorizontalAlignment.Left };
        secondStatStack.Children.Add(secondStatBox);
        secondStatBox[!TextBox.TextProperty] = new Binding("SecondStatText");

        var priceStack = new StackPanel { Spacing = 2, Margin = new Thickness(16, 0, 0, 0) };
        statsWrap.Children.Add(priceStack);
        priceStack[!InputElement.IsEnabledProperty] = new Binding("!IsLocked");
        priceStack.Children.Add(new TextBlock { Text = "Price:", FontWeight = FontWeight.Bold });
        var priceBox = new TextBox { Width = 70, MaxLength = 5, HorizontalAlignment = HorizontalAlignment.Left };
        priceStack.Children.Add(priceBox);
        priceBox[!TextBox.TextProperty] = new Binding("PriceText");

        // Learned by
        var learnedByStack = new StackPanel { Spacing = 2 };
        detailStack.Children.Add(learnedByStack);
        learnedByStack[!InputElement.IsEnabledProperty] = new Binding("!IsLocked");
        learnedByStack.Children.Add(new TextBlock { Text = "Learned By:", FontWeight = FontWeight.Bold });
        var learnedByItems = new ItemsControl();
        learnedByStack.Children.Add(learnedByItems);
        learnedByItems[!ItemsControl.ItemsSourceProperty] = new Binding("LearnedBy");
        learnedByItems.ItemsPanel = new FuncTemplate<Panel?>(BuildLearnedByPanel);
        learnedByItems.ItemTemplate = new FuncDataTemplate<ClassEquipChipViewModel>((_, _) => BuildLearnedByChip());

        // Battle message
        var battleMessageStack = new StackPanel { Spacing = 2 };
        detailStack.Children.Add(battleMessageStack);
        battleMessageStack[!InputElement.IsEnabledProperty] = new Binding("!IsLocked");
        battleMessageStack.Children.Add(new TextBlock { Text = "Battle Message:", FontWeight = FontWeight.Bold });
        var battleMessageCombo = new ComboBox { MinWidth = 180, HorizontalAlignment = HorizontalAlignment.Left };
        battleMessageStack.Children.Add(battleMessageCombo);
        battleMessageCombo[!ItemsControl.ItemsSourceProperty] = new Binding("DataContext.BattleMessages") { Source = this };
        battleMessageCombo[!ComboBox.SelectedIndexProperty] = new Binding("BattleMessageIndex");

        // Outside of battle
        var outOfBattleStack = new StackPanel { Spacing = 2 };
        detailStack.Children.Add(outOfBattleStack);
        outOfBattleStack[!InputElement.IsEnabledProperty] = new Binding("!IsLocked");
        outOfBattleStack.Children.Add(new TextBlock { Text = "Outside of Battle:", FontWeight = FontWeight.Bold });

        var outOfBattleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        outOfBattleStack.Children.Add(outOfBattleRow);

        var outOfBattleCombo = new ComboBox { MinWidth = 140 };
        outOfBattleRow.Children.Add(outOfBattleCombo);
        outOfBattleCombo[!ItemsControl.ItemsSourceProperty] = new Binding("DataContext.OutOfBattleEffects") { Source = this };
        outOfBattleCombo[!ComboBox.SelectedIndexProperty] = new Binding("OutOfBattleIndex");

        var outOfBattleValues = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        outOfBattleRow.Children.Add(outOfBattleValues);
        outOfBattleValues[!InputElement.IsEnabledProperty] = new Binding("HasOutOfBattleEffect");

        outOfBattleValues.Children.Add(new TextBlock { Text = "Base:", VerticalAlignment = VerticalAlignment.Center });

        var baseCombo = new ComboBox
        {
            IsEditable = true,
            ItemsSource = MagicOutOfBattleService.BasePresets,
            Width = 80,
        };
        outOfBattleValues.Children.Add(baseCombo);
        baseCombo[!Visual.IsVisibleProperty] = new Binding("UsesPresets");
        baseCombo[!ComboBox.TextProperty] = new Binding("OutOfBattleBaseText");

        var baseBox = new TextBox { Width = 40, MaxLength = 3 };
        outOfBattleValues.Children.Add(baseBox);
        baseBox[!Visual.IsVisibleProperty] = new Binding("!UsesPresets");
        baseBox[!TextBox.TextProperty] = new Binding("OutOfBattleBaseText");

        outOfBattleValues.Children.Add(new TextBlock { Text = "Range:", VerticalAlignment = VerticalAlignment.Center });

        var rangeCombo = new ComboBox
        {
            IsEditable = true,
            ItemsSource = MagicOutOfBattleService.RangePresets,
            Width = 80,
        };
        outOfBattleValues.Children.Add(rangeCombo);
        rangeCombo[!Visual.IsVisibleProperty] = new Binding("UsesPresets");
        rangeCombo[!ComboBox.TextProperty] = new Binding("OutOfBattleRangeText");

        var rangeBox = new TextBox { Width = 40, MaxLength = 3 };
        outOfBattleValues.Children.Add(rangeBox);
        rangeBox[!Visual.IsVisibleProperty] = new Binding("!UsesPresets");
        rangeBox[!TextBox.TextProperty] = new Binding("OutOfBattleRangeText");

        var curePotionRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        outOfBattleStack.Children.Add(curePotionRow);
        curePotionRow[!Visual.IsVisibleProperty] = new Binding("ShowsCurePotionBase");
        curePotionRow.Children.Add(new TextBlock
        {
            Text = "Cure Potion Base:",
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var curePotionBox = new TextBox { Width = 40, MaxLength = 3 };
        curePotionRow.Children.Add(curePotionBox);
        curePotionBox[!TextBox.TextProperty] = new Binding("CurePotionBaseText");

        // Prompts and pickers over the editor
        var renamePrompt = new RenamePromptView();
        editorPanel.Children.Add(renamePrompt);
        renamePrompt[!StyledElement.DataContextProperty] = new Binding("RenamePrompt");

        var graphicEditorHost = new Panel();
        editorPanel.Children.Add(graphicEditorHost);
        ModalFocusScope.SetIsModal(graphicEditorHost, true);
        graphicEditorHost[!Visual.IsVisibleProperty] = new Binding("IsGraphicEditorOpen");

        var graphicEditor = new WeaponMagicGraphicView { Title = "Magic Graphic" };
        graphicEditorHost.Children.Add(graphicEditor);
        graphicEditor[!StyledElement.DataContextProperty] = new Binding("GraphicEditor");

        var graphicPicker = new WeaponGraphicPickerView();
        editorPanel.Children.Add(graphicPicker);
        graphicPicker[!StyledElement.DataContextProperty] = new Binding("GraphicPicker");

        var palettePicker = new WeaponPalettePickerView();
        editorPanel.Children.Add(palettePicker);
        palettePicker[!StyledElement.DataContextProperty] = new Binding("PalettePicker");

        var settingsPrompt = new EditorSettingsPromptView();
        rootPanel.Children.Add(settingsPrompt);
        settingsPrompt[!StyledElement.DataContextProperty] = new Binding("SettingsPrompt");

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
