/*
 * Makes algorithm combo-box items show localized names looked up by method id, with the raw id as
 * a fallback, and refreshes them when the UI language changes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

internal static class AlgorithmChoicePresentation
{
    public static void Configure(ComboBox choice)
    {
        choice.ItemTemplate = new DataTemplate()
        { VisualTree = new FrameworkElementFactory(typeof(AlgorithmChoiceLabel)) };
        choice.MaxDropDownHeight = 360;
    }
}

public sealed class AlgorithmChoiceLabel : TextBlock
{
    /// <summary>
    /// Stops repeated Loaded events from adding the same language handler twice.
    /// </summary>
    bool subscribed;
    public AlgorithmChoiceLabel()
    {
        TextWrapping = TextWrapping.NoWrap; TextTrimming = TextTrimming.CharacterEllipsis;
        // The text comes from the catalogue, so the generic localization pass is told to skip this
        // element.
        DesktopUiLocalization.SetSkip(this, true);
        DataContextChanged += (_, _) => Refresh();
        Loaded += (_, _) =>
        {
            if (!subscribed) { UiText.LanguageChanged += LanguageChanged; subscribed = true; }
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            if (subscribed) { UiText.LanguageChanged -= LanguageChanged; subscribed = false; }
        };
    }
    private void LanguageChanged(object? sender, EventArgs e)
    {
        // The language event may be raised off the UI thread, so the refresh is sent to the
        // dispatcher.
        if (Dispatcher.CheckAccess()) Refresh();
        else Dispatcher.BeginInvoke(new Action(Refresh));
    }
    private void Refresh()
    {
        string id = DataContext as string ?? "";
        // SingleOrDefault throws if two choices share the same GridMethod.
        var choice = DiffusionAlgorithmCatalogue.GridChoices.SingleOrDefault(c => c.GridMethod == id);
        Text = choice?.Name(UiText.Language) ?? id;
        ToolTip = choice is null ? id : $"{Text}\n{choice.Description(UiText.Language)}";
    }
}
