/*
 * Manages the UI language: a per-product JSON preference, in-place translation of window texts,
 * and a selector control. Install sets the preference path, loads the saved language, translates
 * every window when it loads, and re-translates all open windows on LanguageChanged. SetLanguage
 * validates the language, writes the preference through a temporary file, then sets
 * UiText.Language. The inherited Skip property lets a subtree render its own texts.
 * DesktopLanguageSelector is a Skip-marked combo box that calls SetLanguage and the owner's render
 * callback.
 */
using PelbeTor.Core;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using PelbeTor.DesktopServices;

namespace PelbeTor.DesktopUi;

public static class DesktopUiLocalization
{
    /// <summary>
    /// Inherits, so marking a container also covers its descendants; RefreshTree stops at the first
    /// marked element.
    /// </summary>
    public static readonly DependencyProperty SkipProperty = DependencyProperty.RegisterAttached(
        "Skip", typeof(bool), typeof(DesktopUiLocalization),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
    private sealed record SupportLanguagePreference(int SchemaVersion, string Language);
    /// <summary>
    /// Null until Install runs; until then SetLanguage changes the language without saving it.
    /// </summary>
    private static string? preferencesPath;
    public static void SetSkip(DependencyObject value, bool skip) => value.SetValue(SkipProperty, skip);
    public static bool GetSkip(DependencyObject value) => (bool)value.GetValue(SkipProperty);
    /// <summary>
    /// Holds the message of a failed load during Install; null after a successful load.
    /// </summary>
    public static string? PreferenceWarning { get; private set; }

    public static void SetLanguage(string language, bool persist = true)
    {
        // Any value other than "en" or "es" throws before anything is written.
        if (language is not "en" and not "es") throw new ArgumentException("Unsupported language.");
        if (persist && preferencesPath is { } path)
        {
            // Re-reads the existing file first; a corrupt or oversized file throws here, so it is
            // not overwritten. The result is discarded.
            LoadLanguage(UiText.Language);
            var fullPath = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            // A unique temporary file in the target folder, such as "<product>.json.<32 hex>.tmp",
            // which Move then puts in place of the target.
            var temporary = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, JsonSerializer.Serialize(new SupportLanguagePreference(1, language)),
                    new System.Text.UTF8Encoding(false));
                File.Move(temporary, fullPath, overwrite: true);
            }
            finally
            {
                // Still present only if writing or moving failed.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
        // Runs only after a successful save when persisting; if saving throws, the language stays
        // unchanged.
        UiText.Language = language;
    }

    /// <summary>
    /// Loads the product's saved language (a bad file leaves the current language and sets
    /// PreferenceWarning), then translates every window as it loads and again on each language
    /// change.
    /// </summary>
    public static void Install(Application application, string product)
    {
        // For example, <LocalApplicationData>\PelbeTor\Language\<product>.json.
        preferencesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelbeTor", "Language", product + ".json");
        try { UiText.Language = LoadLanguage(UiText.Language); PreferenceWarning = null; }
        catch (Exception error) when (error is InvalidDataException or JsonException or IOException or UnauthorizedAccessException)
        { PreferenceWarning = error.Message; }
        // A class handler fires for every Window's Loaded event, including windows created later.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => { if (sender is Window window) Refresh(window); }));
        // Marshalled through BeginInvoke, so subscribers may raise the event from any thread.
        UiText.LanguageChanged += (_, _) => application.Dispatcher.BeginInvoke(() =>
        {
            foreach (Window window in application.Windows) Refresh(window);
        });
    }

    /// <summary>
    /// Translates the fixed texts of a window and its descendants in place. UiText.T maps Spanish
    /// sources to English and English back to Spanish, so re-running it after a change is enough.
    /// Elements marked Skip (and everything under them) render their own texts.
    /// </summary>
    public static void Refresh(Window window)
    {
        if (GetSkip(window)) return;
        if (window.Title is { Length: > 0 } title) window.Title = UiText.T(title);
        RefreshTree(window);
    }

    private static void RefreshTree(DependencyObject element)
    {
        if (GetSkip(element)) return;
        switch (element)
        {
            // Only TextBlocks with at most one inline are touched; multi-inline formatted text is
            // left as is.
            case TextBlock { Inlines.Count: <= 1 } text when text.Text.Length > 0: text.Text = UiText.T(text.Text); break;
            case HeaderedContentControl { Header: string header } headered: headered.Header = UiText.T(header); break;
            case HeaderedItemsControl { Header: string header } headeredItems: headeredItems.Header = UiText.T(header); break;
        }
        // Only plain string content is translated; windows are excluded.
        if (element is ContentControl { Content: string content } control and not Window) control.Content = UiText.T(content);
        if (element is FrameworkElement { ToolTip: string tip } framework) framework.ToolTip = UiText.T(tip);
        // Walks the logical tree, so elements created by templates are not visited.
        foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>()) RefreshTree(child);
    }

    private static string LoadLanguage(string fallback)
    {
        if (preferencesPath is null || !File.Exists(preferencesPath)) return fallback;
        // Files over 8192 bytes are rejected before reading.
        if (new FileInfo(preferencesPath).Length > 8192) throw new InvalidDataException("Preferencias de idioma no válidas.");
        var value = JsonSerializer.Deserialize<SupportLanguagePreference>(File.ReadAllText(preferencesPath))
                    ?? throw new InvalidDataException("Preferencias de idioma no válidas.");
        // A JSON null, another schema version or another language all throw the same error.
        if (value.SchemaVersion != 1 || value.Language is not ("en" or "es"))
            throw new InvalidDataException("Preferencias de idioma no válidas.");
        return value.Language;
    }
}

public sealed class DesktopLanguageSelector : ComboBox
{
    /// <summary>
    /// Suppresses SelectionChanged while the selection is being matched to UiText.Language.
    /// </summary>
    private bool synchronizing;

    public DesktopLanguageSelector(Window owner, Action render)
    {
        MinWidth = 150;
        Padding = new Thickness(8, 5, 8, 5);
        HorizontalAlignment = HorizontalAlignment.Right;
        // Skip keeps the localization pass from rewriting the fixed bilingual labels.
        DesktopUiLocalization.SetSkip(this, true);
        AutomationProperties.SetName(this, "Language / Idioma");
        Items.Add(new ComboBoxItem { Content = "English (EN)", Tag = "en" });
        Items.Add(new ComboBoxItem { Content = "Español (ES)", Tag = "es" });
        Synchronize();
        SelectionChanged += (_, _) =>
        {
            if (synchronizing || SelectedItem is not ComboBoxItem { Tag: string language }) return;
            try { DesktopUiLocalization.SetLanguage(language); }
            catch (Exception error)
            {
                // Reverts the combo to the language still in effect, since a failed SetLanguage
                // leaves it unchanged.
                Synchronize();
                MessageBox.Show(owner, UiText.TranslateDisplay(error.Message), UiText.T("Language preferences"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        void Render(object? sender, EventArgs args)
        {
            // Runs synchronously on the owner's dispatcher when the event is raised on another
            // thread.
            if (!owner.Dispatcher.CheckAccess()) { owner.Dispatcher.Invoke(() => Render(sender, args)); return; }
            Synchronize();
            render();
        }
        UiText.LanguageChanged += Render;
        // Unsubscribes on close so the static event stops calling into a closed window.
        owner.Closed += (_, _) => UiText.LanguageChanged -= Render;
    }

    private void Synchronize()
    {
        synchronizing = true;
        // Single requires exactly one item to match, so a language other than en or es throws.
        try { SelectedItem = Items.OfType<ComboBoxItem>().Single(item => Equals(item.Tag, UiText.Language)); }
        finally { synchronizing = false; }
    }
}
