/*
 * Builds, in code, the control tree for one enemy slot of the battles editor. The slot is a
 * bordered panel holding a 48-pixel preview, a title, an enemy picker, graphic-set and palette
 * radio buttons, and minimum and maximum quantity boxes. Nearly every control reads its value by
 * binding to a property of the slot's DataContext, so the returned Border does nothing useful
 * until a slot object is set as its data context. Only the enemy list comes from elsewhere: the
 * DataContext of the element named "Root" in this view's name scope.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DraleVel.Controls;
using DraleVel.Converters;
using DraleVel.Models;
using DraleVel.ViewModels;

namespace DraleVel.Views;

public partial class BattlesEditorView : UserControl
{
    public BattlesEditorView()
    {
        InitializeComponent();
    }

    private Control BuildEnemySlot()
    {
        // The view's name scope is kept so that the ElementName binding below can find "Root",
        // even though the slot is created in code rather than declared in XAML.
        var nameScope = NameScope.GetNameScope(this);

        var slot = new Border
        {
            BorderBrush = this.FindResource("SectionPanelBorderBrush") as IBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6),
            Margin = new Thickness(2)
        };
        // The converter receives the slot number, with "Alt+D{0}" as its parameter, so each slot
        // can get its own focus gesture.
        slot.Bind(FocusShortcut.GestureProperty, new Binding("SlotNumber")
        {
            Converter = KeyGestureFormatConverter.Instance,
            ConverterParameter = "Alt+D{0}"
        });
        slot.Bind(FocusShortcut.DescriptionProperty, new Binding("SlotNumber") { StringFormat = "Enemy {0}" });

        var content = new StackPanel { Spacing = 4 };
        slot.Child = content;

        // Header: preview picture, slot title and enemy selector
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(header);

        var previewFrame = new Border
        {
            Width = 48,
            Height = 48,
            Background = new SolidColorBrush(Colors.Black),
            BorderBrush = this.FindResource("SectionPanelBorderBrush") as IBrush,
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Top
        };
        header.Children.Add(previewFrame);

        var preview = new Image { Stretch = Stretch.None };
        preview.Bind(Image.SourceProperty, new Binding("PreviewImage"));
        // Interpolation is turned off so the preview's pixels stay hard-edged if the image is ever
        // scaled, for example by display scaling.
        RenderOptions.SetBitmapInterpolationMode(preview, BitmapInterpolationMode.None);
        previewFrame.Child = preview;

        var titleColumn = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        header.Children.Add(titleColumn);

        var title = new TextBlock { FontWeight = FontWeight.Bold };
        title.Bind(TextBlock.TextProperty, new Binding("SlotNumber") { StringFormat = "Enemy {0}" });
        titleColumn.Children.Add(title);

        var enemySelector = new ComboBox { MinWidth = 160 };
        // The names come from the view's DataContext, not the slot's. The name scope is held
        // through a weak reference, so this binding does not keep the scope alive.
        enemySelector.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataContext.EnemyNames")
        {
            ElementName = "Root",
            NameScope = new WeakReference<INameScope?>(nameScope)
        });
        // The selected index is a position in EnemyNames, so the order of that list must line up
        // with the values stored in EnemyIndex.
        enemySelector.Bind(ComboBox.SelectedIndexProperty, new Binding("EnemyIndex"));
        titleColumn.Children.Add(enemySelector);

        // Graphic set and palette choices
        var options = new WrapPanel();
        content.Children.Add(options);

        var picPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 0, 12, 0)
        };
        options.Children.Add(picPanel);
        picPanel.Children.Add(new TextBlock { Text = "Pic:", VerticalAlignment = VerticalAlignment.Center });

        string[] picLabels = { "A", "B", "C", "D" };
        for (int i = 0; i < picLabels.Length; i++)
        {
            var picOption = new RadioButton { Content = picLabels[i] };
            // The button's position is passed as a string, from "0" for A through "3" for D, so
            // each button is checked only when PicIndex matches it.
            picOption.Bind(RadioButton.IsCheckedProperty, new Binding("PicIndex")
            {
                Converter = IntEqualsConverter.Instance,
                ConverterParameter = i.ToString()
            });
            picPanel.Children.Add(picOption);
        }

        var palettePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        options.Children.Add(palettePanel);
        palettePanel.Children.Add(new TextBlock { Text = "Palette:", VerticalAlignment = VerticalAlignment.Center });

        var paletteOne = new RadioButton { Content = "1" };
        // The two palette buttons share a parent, so they act as one radio group and checking one
        // unchecks the other.
        paletteOne.Bind(RadioButton.IsCheckedProperty, new Binding("IsPaletteOne"));
        palettePanel.Children.Add(paletteOne);

        var paletteTwo = new RadioButton { Content = "2" };
        paletteTwo.Bind(RadioButton.IsCheckedProperty, new Binding("IsPaletteTwo"));
        palettePanel.Children.Add(paletteTwo);

        // Quantity range
        var quantityPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Disabling this panel disables both labels and both text boxes together.
        quantityPanel.Bind(InputElement.IsEnabledProperty, new Binding("QuantityEnabled"));
        content.Children.Add(quantityPanel);

        quantityPanel.Children.Add(new TextBlock { Text = "Qty Min:", VerticalAlignment = VerticalAlignment.Center });

        // MaxLength of 2 limits entry to two characters. The text goes to QuantityMinText as
        // typed, with no parsing here.
        var quantityMin = new TextBox { Width = 40, MaxLength = 2 };
        quantityMin.Bind(TextBox.TextProperty, new Binding("QuantityMinText"));
        quantityPanel.Children.Add(quantityMin);

        quantityPanel.Children.Add(new TextBlock { Text = "Qty Max:", VerticalAlignment = VerticalAlignment.Center });

        var quantityMax = new TextBox { Width = 40, MaxLength = 2 };
        quantityMax.Bind(TextBox.TextProperty, new Binding("QuantityMaxText"));
        quantityPanel.Children.Add(quantityMax);

        return slot;
    }
}
