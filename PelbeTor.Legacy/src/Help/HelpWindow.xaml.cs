/*
 * Shows an offline help window that switches between a user guide and a FAQ, each in Spanish or
 * English, loaded through HelpCatalog. SetLanguage loads the document for the current mode and
 * relabels the UI. ApplyFilter then fills the topic list, and the list's selection-change handler
 * renders the chosen article through ShowArticle. Article bodies use a small markdown subset,
 * turned into a FlowDocument by Render and Paragraph; links inside them can open other topics,
 * switch mode or open external https pages. A shared ready flag keeps event handlers quiet while
 * controls are repopulated.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using PelbeTor.Core;
using System.Windows.Media;

namespace PelbeTor.Desktop.Help;


public partial class HelpWindow : Window
{
    /// <summary>
    /// Selects which catalogue SetLanguage loads (guide or FAQ) and which wording the labels use.
    /// </summary>
    private HelpMode mode;
    /// <summary>
    /// False while SetLanguage rewrites controls, so the change handlers it triggers return early
    /// instead of re-entering SetLanguage, SetMode or ApplyFilter.
    /// </summary>
    private bool ready;
    public HelpDocument CurrentDocument => document;
    public string? CurrentTopicId => (TopicList.SelectedItem as HelpArticle)?.Id;
    public string CurrentLanguage => document.Language;
    public HelpMode CurrentMode => mode;
    /// <summary>
    /// The Spanish guide is only an initial value; the constructor's SetLanguage call replaces it.
    /// </summary>
    private HelpDocument document = Core.HelpCatalog.Load("es");
    /// <summary>
    /// Articles that match the current search, in list order; Previous/Next and the result count
    /// use this, not the full document.
    /// </summary>
    private IReadOnlyList<HelpArticle> visible = Array.Empty<HelpArticle>();
    /// <summary>
    /// Last topic shown in each mode, so switching back to a mode restores its topic.
    /// </summary>
    private readonly Dictionary<HelpMode, string?> lastTopics = new();

    /// <summary>
    /// An undefined mode value cast into HelpMode is rejected before any UI is built.
    /// </summary>
    public HelpWindow(string language = "es", string? topicId = null, HelpMode mode = HelpMode.Guide)
    {
        if (!Enum.IsDefined(typeof(HelpMode), mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        this.mode = mode;
        InitializeComponent();
        var available = SystemParameters.WorkArea;
        // The window is sized to the work area minus a 32-pixel margin. For example, a 1366×728
        // work area gives a maximum of 1334×696, a minimum of 760×560 and a start size of
        // 1120×696.
        MaxWidth = Math.Max(640, available.Width - 32);
        MaxHeight = Math.Max(420, available.Height - 32);
        MinWidth = Math.Min(760, MaxWidth); MinHeight = Math.Min(560, MaxHeight);
        Width = Math.Min(1120, MaxWidth); Height = Math.Min(820, MaxHeight);
        LanguagePicker.ItemsSource = Core.HelpCatalog.Languages;
        // Does the first load and filter; with no topicId the first visible article is selected.
        SetLanguage(language);
        if (topicId != null) OpenTopic(topicId);
    }

    /// <summary>
    /// Reloads the document for the current mode in the requested language, relabels every control
    /// and refilters while trying to keep the same topic selected.
    /// </summary>
    public void SetLanguage(string language)
    {
        // Read before the reload so the same topic id can be reselected in the new language.
        var previous = CurrentTopicId;
        ready = false;
        document = mode == HelpMode.Faq ? Core.HelpCatalog.LoadFaq(language) : Core.HelpCatalog.Load(language);
        var en = document.Language == "en";
        // The loaded document's language code must appear in HelpCatalog.Languages, otherwise
        // First throws InvalidOperationException.
        LanguagePicker.SelectedItem = Core.HelpCatalog.Languages.First(item => item.Code == document.Language);
        GuideModeButton.Content = en ? "User guide" : "Guía";
        FaqModeButton.Content = en ? "Frequently asked questions (FAQ)" : "Preguntas frecuentes (FAQ)";
        GuideModeButton.IsChecked = mode == HelpMode.Guide; FaqModeButton.IsChecked = mode == HelpMode.Faq;
        Title = $"{(mode == HelpMode.Faq ? (en ? "FAQ" : "Preguntas frecuentes") : (en ? "Help" : "Ayuda"))} · PelbeTor Legacy";
        EyebrowText.Text = mode == HelpMode.Faq ? (en ? "PRACTICAL ANSWERS · OFFLINE" : "RESPUESTAS PRÁCTICAS · SIN CONEXIÓN") : (en ? "USER DOCUMENTATION" : "DOCUMENTACIÓN DE USO");
        IntroText.Text = mode == HelpMode.Faq ? (en ? "Find a practical answer and open its related guide." : "Encuentra una respuesta práctica y consulta su guía relacionada.") : (en ? "From the spectrum to a documented result." : "Del espectro a un resultado documentado.");
        LanguageLabel.Text = en ? "Help language" : "Idioma de la ayuda";
        SearchLabel.Text = mode == HelpMode.Faq ? (en ? "Search questions and answers" : "Buscar preguntas y respuestas") : (en ? "Search help" : "Buscar en la ayuda");
        ClearSearchButton.ToolTip = en ? "Clear search" : "Limpiar búsqueda";
        VersionText.Text = $"2.12.5{(en ? " · OFFLINE HELP" : " · AYUDA SIN CONEXIÓN")}";
        PreviousButton.Content = en ? "← Previous" : "← Anterior";
        NextButton.Content = en ? "Next →" : "Siguiente →";
        CloseButton.Content = en ? "Close help" : "Cerrar ayuda";
        RelatedGuideButton.Content = en ? "Read guide" : "Ver guía";
        ReadHint.Text = en ? "Select text to copy · Ctrl+F to search" : "Selecciona texto para copiar · Ctrl+F para buscar";
        FooterText.Text = en ? "Guide and FAQ work offline. The main interface remains in Spanish. Reading help does not change project data." : "La guía y las FAQ funcionan sin conexión. Leer la ayuda o cambiar su idioma no modifica el proyecto.";
        // Clearing the search while ready is still false does not trigger a filter; the single
        // ApplyFilter afterwards prefers the previous topic and falls back to the first article.
        SearchBox.Text = ""; ready = true; ApplyFilter(previous);
    }

    /// <summary>
    /// Switches between guide and FAQ, keeping the language and remembering the topic of the mode
    /// being left.
    /// </summary>
    public void SetMode(HelpMode nextMode)
    {
        if (!Enum.IsDefined(typeof(HelpMode), nextMode)) throw new ArgumentOutOfRangeException(nameof(nextMode));
        if (mode == nextMode) return;
        var currentTopic = CurrentTopicId;
        if (currentTopic != null) lastTopics[mode] = currentTopic;
        var language = CurrentLanguage;
        mode = nextMode;
        SetLanguage(language);
        // Without a remembered topic, SetLanguage's fallback applies, so the first article of the
        // new mode is selected.
        if (lastTopics.TryGetValue(mode, out var lastTopic)) OpenTopic(lastTopic);
    }

    /// <summary>
    /// Returns false only when the id exists in neither the guide nor the FAQ of the current
    /// language; an id found only in the other catalogue switches mode first.
    /// </summary>
    public bool OpenTopic(string topicId)
    {
        var article = document.Articles.FirstOrDefault(item => item.Id == topicId);
        if (article == null)
        {
            // Loaded on demand just to test whether the id belongs to the other mode.
            var otherMode = mode == HelpMode.Faq ? Core.HelpCatalog.Load(CurrentLanguage) : Core.HelpCatalog.LoadFaq(CurrentLanguage);
            article = otherMode.Articles.FirstOrDefault(item => item.Id == topicId);
            if (article == null) return false;
            SetMode(mode == HelpMode.Faq ? HelpMode.Guide : HelpMode.Faq);
        }
        SearchBox.Text = "";
        // Clearing the text normally refilters through Search_Changed. If the search was already
        // empty, no change event fires, so the list is rebuilt only when the article is still
        // missing.
        if (!visible.Contains(article)) ApplyFilter();
        // Setting the selection raises Topic_Changed, which renders the article.
        TopicList.SelectedItem = article; TopicList.ScrollIntoView(article);
        return true;
    }

    /// <summary>
    /// A null query counts as empty; the current topic stays selected if it still matches.
    /// </summary>
    public IReadOnlyList<HelpArticle> Search(string query) { SearchBox.Text = query ?? ""; ApplyFilter(CurrentTopicId); return visible; }

    private void ApplyFilter(string? preferred = null)
    {
        // Ignored while SetLanguage is mid-update, so the filter runs once with the final document
        // and search text.
        if (!ready) return;
        preferred ??= CurrentTopicId;
        visible = Core.HelpCatalog.Search(document, SearchBox.Text);
        TopicList.ItemsSource = visible;
        var phrase = mode == HelpMode.Faq ? (document.Language == "en" ? "questions" : "preguntas") : (document.Language == "en" ? "topics" : "temas");
        // For example, three matches among twelve guide articles in English reads "3 of 12
        // topics".
        ResultsText.Text = document.Language == "en" ? $"{visible.Count} of {document.Articles.Count} {phrase}" : $"{visible.Count} de {document.Articles.Count} {phrase}";
        // Selects the preferred topic if it survived the filter, else the first match. With no
        // matches the selection is null and ShowArticle does not run, so the block below fills the
        // reader itself.
        TopicList.SelectedItem = visible.FirstOrDefault(item => item.Id == preferred) ?? visible.FirstOrDefault();
        if (visible.Count == 0)
        {
            ArticleTitle.Text = mode == HelpMode.Faq ? (document.Language == "en" ? "No matching questions" : "Sin preguntas coincidentes") : (document.Language == "en" ? "No matching topics" : "Sin temas coincidentes");
            TopicPositionText.Text = document.Language == "en" ? "SEARCH" : "BÚSQUEDA";
            Reader.Document = Render(document.Language == "en" ? "Try fewer words, a parameter such as Rh, or a feature such as PS. Search also covers article text." : "Prueba con menos palabras, un parámetro como Rh o una función como PS. La búsqueda incluye el texto de los artículos.");
            PreviousButton.IsEnabled = NextButton.IsEnabled = false; RelatedGuideButton.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Renders one article and updates the position label, the navigation buttons and the
    /// related-guide link.
    /// </summary>
    private void ShowArticle(HelpArticle article)
    {
        ArticleTitle.Text = article.Title;
        // Position is counted in the whole document, not the filtered list; the fifth of twelve
        // shows "TOPIC 05 / 12".
        var index = document.Articles.ToList().IndexOf(article);
        TopicPositionText.Text = (mode == HelpMode.Faq ? (document.Language == "en" ? "QUESTION " : "PREGUNTA ") : (document.Language == "en" ? "TOPIC " : "TEMA ")) + $"{index + 1:00} / {document.Articles.Count:00}";
        Reader.Document = Render(article.Body);
        // Index within the filtered list drives Previous/Next; -1 disables both.
        var selected = visible.ToList().IndexOf(article);
        PreviousButton.IsEnabled = selected > 0;
        NextButton.IsEnabled = selected >= 0 && selected + 1 < visible.Count;
        // Only FAQ articles can have a related guide topic; RelatedGuide_Click reads the id from
        // Tag.
        var guideId = mode == HelpMode.Faq ? Core.HelpCatalog.RelatedGuideTopic(article.Id) : null;
        RelatedGuideButton.Tag = guideId;
        RelatedGuideButton.Visibility = guideId == null ? Visibility.Collapsed : Visibility.Visible;
        // The tooltip looks up the guide title in the current language. Single throws unless
        // exactly one guide article has that id.
        RelatedGuideButton.ToolTip = guideId == null ? null : Core.HelpCatalog.Load(CurrentLanguage).Articles.Single(item => item.Id == guideId).Title;
    }

    /// <summary>
    /// Converts a markdown subset line by line: ``` fences, "### " headings, "N. " and "- " list
    /// items and blank-line paragraph breaks. Consecutive text lines are joined into one paragraph.
    /// </summary>
    private FlowDocument Render(string markdown)
    {
        // The very large ColumnWidth keeps the reader from splitting text into several columns.
        var result = new FlowDocument { FontFamily = new FontFamily("Segoe UI"), FontSize = 14, TextAlignment = TextAlignment.Left, PagePadding = new Thickness(0, 0, 12, 10), ColumnWidth = 10000 };
        result.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
        var paragraph = new StringBuilder();
        void Flush() { if (paragraph.Length > 0) { result.Blocks.Add(Paragraph(paragraph.ToString().Trim())); paragraph.Clear(); } }
        // list is the list block now being filled; consecutive items append to it until a non-item
        // line sets it back to null.
        var code = new StringBuilder(); List? list = null; var ordered = false; var inCode = false;
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            if (raw.StartsWith("```", StringComparison.Ordinal))
            {
                Flush(); list = null;
                // A closing fence emits the gathered lines as one monospaced block; an opening
                // fence only flips inCode.
                if (inCode) { var block = Paragraph(code.ToString().TrimEnd()); block.FontFamily = new FontFamily("Consolas"); block.FontSize = 12; block.Padding = new Thickness(12); block.SetResourceReference(TextElement.BackgroundProperty, "InputBrush"); result.Blocks.Add(block); code.Clear(); }
                inCode = !inCode; continue;
            }
            // Lines inside a fence keep their own line breaks and skip heading and list detection.
            if (inCode) { code.AppendLine(raw); continue; }
            if (String.IsNullOrWhiteSpace(raw)) { Flush(); list = null; continue; }
            if (raw.StartsWith("### ", StringComparison.Ordinal)) { Flush(); list = null; var heading = Paragraph(raw[4..]); heading.FontWeight = FontWeights.SemiBold; heading.FontSize = 18; heading.Margin = new Thickness(0, 16, 0, 10); result.Blocks.Add(heading); continue; }
            // "2. Open the file" matches with the item text "Open the file"; "2." with nothing
            // after it stays ordinary text.
            var numbered = Regex.Match(raw, @"^\d+\.\s+(.+)$");
            if (numbered.Success || raw.StartsWith("- ", StringComparison.Ordinal))
            {
                Flush(); var wantOrdered = numbered.Success;
                // A change between numbered and bulleted items starts a new list, so "1. a"
                // followed by "- b" gives two lists.
                if (list == null || wantOrdered != ordered) { ordered = wantOrdered; list = new List { MarkerStyle = ordered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc, Margin = new Thickness(4, 0, 0, 12), Padding = new Thickness(20, 0, 0, 0) }; result.Blocks.Add(list); }
                var item = Paragraph(numbered.Success ? numbered.Groups[1].Value : raw[2..]); item.Margin = new Thickness(0, 0, 0, 7); list.ListItems.Add(new ListItem(item));
                continue;
            }
            // Plain text ends any open list and joins the pending paragraph with a space: lines
            // "first" and "second" become "first second".
            list = null; if (paragraph.Length > 0) paragraph.Append(' '); paragraph.Append(raw);
        }
        // If a fence is never closed, its lines are still emitted, but as an unstyled paragraph.
        Flush(); if (code.Length > 0) result.Blocks.Add(Paragraph(code.ToString().TrimEnd()));
        return result;
    }

    private Paragraph Paragraph(string text)
    {
        var result = new Paragraph { Margin = new Thickness(0, 0, 0, 15), LineHeight = 22 };
        result.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
        // Inline markup: **bold**, `code` and [label](url); matches are processed left to right
        // and the text between them is copied as plain runs.
        var matches = Regex.Matches(text, @"\*\*(?<bold>.+?)\*\*|`(?<code>[^`]+)`|\[(?<label>[^\]]+)\]\((?<url>[^\)]+)\)");
        var position = 0;
        foreach (Match match in matches)
        {
            if (match.Index > position) result.Inlines.Add(new Run(text[position..match.Index]));
            if (match.Groups["bold"].Success) result.Inlines.Add(new Bold(new Run(match.Groups["bold"].Value)));
            else if (match.Groups["code"].Success) { var code = new Run(match.Groups["code"].Value) { FontFamily = new FontFamily("Consolas"), FontSize = 12.5 }; code.SetResourceReference(TextElement.ForegroundProperty, "AccentBrush"); result.Inlines.Add(code); }
            else if (match.Groups["url"].Value.StartsWith('#') && (Core.HelpCatalog.ArticleIds.Contains(match.Groups["url"].Value[1..]) || Core.HelpCatalog.FaqArticleIds.Contains(match.Groups["url"].Value[1..])))
            { var id = match.Groups["url"].Value[1..]; var link = new Hyperlink(new Run(match.Groups["label"].Value)); link.SetResourceReference(TextElement.ForegroundProperty, "AccentBrush"); link.Click += (_, _) => OpenTopic(id); result.Inlines.Add(link); }
            else if (Uri.TryCreate(match.Groups["url"].Value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0) { var link = new Hyperlink(new Run(match.Groups["label"].Value)) { NavigateUri = uri }; link.SetResourceReference(TextElement.ForegroundProperty, "AccentBrush"); link.RequestNavigate += Open_Link; result.Inlines.Add(link); }
            else result.Inlines.Add(new Run(match.Groups["label"].Value));
            // Moves past the match so the next gap or the trailing text is copied once.
            position = match.Index + match.Length;
        }
        if (position < text.Length) result.Inlines.Add(new Run(text[position..]));
        return result;
    }

    /// <summary>
    /// Marks navigation handled so the reader never loads the page itself, then tries the in-window
    /// help and falls back to the system's default handler.
    /// </summary>
    private void Open_Link(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        e.Handled = true;
        if (e.Uri.Scheme != Uri.UriSchemeHttps || e.Uri.UserInfo.Length != 0) return;
        // Links to the help site's own guide or FAQ pages open inside this window instead of a
        // browser.
        if (OpenLocalDocumentation(e.Uri.AbsoluteUri)) return;
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        { MessageBox.Show(this, document.Language == "en" ? "The link could not be opened. Check your browser configuration." : "No se pudo abrir el enlace. Revisa la configuración del navegador.", Title, MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    /// <summary>
    /// Returns true only for the help host's four guide/FAQ paths over https with no user info or
    /// query. It then sets language from the "/en/" prefix, switches mode and opens the fragment
    /// topic.
    /// </summary>
    public bool OpenLocalDocumentation(string target)
    {
        if (!Uri.TryCreate(target, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || !uri.Host.Equals("legacy-help.example", StringComparison.OrdinalIgnoreCase)) return false;
        var path = uri.AbsolutePath.TrimEnd('/');
        // The trailing slash is trimmed first, so "/en/faq-legacy/" selects the English FAQ.
        var targetMode = path is "/faq-legacy" or "/en/faq-legacy" ? HelpMode.Faq : path is "/help-legacy" or "/en/help-legacy" ? HelpMode.Guide : (HelpMode?)null;
        if (targetMode == null) return false;
        // Language is set before the mode because SetMode reloads using CurrentLanguage.
        SetLanguage(path.StartsWith("/en/", StringComparison.Ordinal) ? "en" : "es");
        SetMode(targetMode.Value);
        // The fragment is unescaped, so "#some%20id" opens "some id"; a bare "#" is ignored.
        if (uri.Fragment.Length > 1) OpenTopic(Uri.UnescapeDataString(uri.Fragment[1..]));
        return true;
    }

    private void Language_Changed(object sender, SelectionChangedEventArgs e) { if (ready && LanguagePicker.SelectedItem is HelpLanguage language) SetLanguage(language.Code); }
    /// <summary>
    /// Each radio button's Tag must parse as a HelpMode name, otherwise the click is ignored.
    /// </summary>
    private void Mode_Changed(object sender, RoutedEventArgs e) { if (ready && sender is RadioButton button && Enum.TryParse(button.Tag?.ToString(), out HelpMode newMode)) SetMode(newMode); }
    private void RelatedGuide_Click(object sender, RoutedEventArgs e) { if (RelatedGuideButton.Tag is string id) OpenTopic(id); }
    private void Search_Changed(object sender, TextChangedEventArgs e) { if (ready) ApplyFilter(); }
    private void Topic_Changed(object sender, SelectionChangedEventArgs e) { if (ready && TopicList.SelectedItem is HelpArticle article) ShowArticle(article); }
    private void Clear_Search(object sender, RoutedEventArgs e) { SearchBox.Clear(); SearchBox.Focus(); }
    /// <summary>
    /// Changing SelectedIndex raises Topic_Changed, which shows the new article; the bounds checks
    /// keep the index inside the filtered list.
    /// </summary>
    private void Previous_Click(object sender, RoutedEventArgs e) { if (TopicList.SelectedIndex > 0) TopicList.SelectedIndex--; }
    private void Next_Click(object sender, RoutedEventArgs e) { if (TopicList.SelectedIndex + 1 < visible.Count) TopicList.SelectedIndex++; }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+F focuses and selects the search text; Escape closes the window.
        if (e.Key == Key.F && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { SearchBox.Focus(); SearchBox.SelectAll(); e.Handled = true; }
        else if (e.Key == Key.Escape) { Close(); e.Handled = true; }
    }
}
