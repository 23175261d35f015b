/*
 * Shows a Markdown guide as a searchable list of chapters beside a rendered reader pane. Load
 * splits the file into chapters at each "## " heading and FilterChapters narrows the list by the
 * search text. Choosing a list item calls Render, which turns a small Markdown subset (fenced
 * code, pipe tables, headings, list items, paragraphs, bold, inline code, links) into a
 * FlowDocument. A language change reloads the matching language file while keeping the query and,
 * where the title can be matched, the chapter. Links open https addresses externally, or open a
 * local .md file in a nested modal HelpWindow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
namespace PelbeTor.Prime.App;
/// <summary>Lee la guía del paquete con una tabla interna de capítulos para localizar apartados sin editar archivos.</summary>
internal sealed class HelpWindow : PrimeWindow
{
    private readonly ListBox index = new();
    private readonly TextBox search = new();
    private readonly FlowDocumentScrollViewer reader = new() { IsToolBarVisible = false, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// chapters holds every parsed chapter, while the list's ItemsSource holds only the filtered
    /// subset; sourcePath is the full path of the loaded file, used later to find its
    /// other-language counterpart.
    /// </summary>
    private Chapter[] chapters = Array.Empty<Chapter>(); private string sourcePath = "";
    private sealed record Chapter(string Title, string Body) { public override string ToString() => Title; }
    internal FlowDocument Document => reader.Document;
    internal int ChapterCount => chapters.Length;
    internal string SourcePath => sourcePath;
    internal string SearchQuery { get => search.Text; set => search.Text = value; }
    public HelpWindow(Window owner, string? section = null, string? path = null)
    {
        // ToString(3) keeps only the first three version components in the title.
        Owner = owner; Title = UiText.F($"Prime {typeof(MainWindow).Assembly.GetName().Version?.ToString(3)} · Ayuda de uso"); Width = 1080; Height = 800; MinWidth = 820; MinHeight = 580; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(22) }; Content = root;
        var header = StudioUi.Section("GUÍA DE USO  /  PELBETOR PRIME", "Busque un tema o elija un paso. Las recomendaciones no modifican datos ni resultados."); header.Children.Insert(1, StudioUi.Text("Del espectro al resultado", 27, true)); DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        Button videos = StudioUi.Action(UiText.Language == "es" ? "Vídeos de uso" : "Use-case videos",
            () => new TutorialVideosWindow("prime", this).ShowDialog());
        DesktopUiLocalization.SetSkip(videos, true);
        System.Windows.Automation.AutomationProperties.SetAutomationId(videos, "OpenTutorialVideos");
        // Language events may arrive on another thread, so the handler reposts itself to the
        // dispatcher and only updates the button text on the UI thread.
        void RefreshVideos(object? sender, EventArgs e)
        {
            if (Dispatcher.CheckAccess()) { videos.Content = UiText.Language == "es" ? "Vídeos de uso" : "Use-case videos"; return; }
            Dispatcher.BeginInvoke(() => RefreshVideos(sender, e));
        }
        UiText.LanguageChanged += RefreshVideos;
        // Unsubscribing on close stops the handler from running once the window is gone.
        Closed += (_, _) => UiText.LanguageChanged -= RefreshVideos;
        actions.Children.Add(videos);
        actions.Children.Add(StudioUi.Action("Cerrar ayuda", Close)); DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        var split = new Grid(); split.ColumnDefinitions.Add(new() { Width = new GridLength(245) }); split.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) }); root.Children.Add(split);
        var nav = new DockPanel { Margin = new Thickness(0, 0, 16, 0) }; split.Children.Add(nav); var searchLabel = StudioUi.Text("Buscar en la guía", 12, true); DockPanel.SetDock(searchLabel, Dock.Top); nav.Children.Add(searchLabel);
        search.ToolTip = "Buscar título o contenido"; DockPanel.SetDock(search, Dock.Top); nav.Children.Add(search); nav.Children.Add(index); index.SetResourceReference(Control.BackgroundProperty, "PanelBrush"); ScrollViewer.SetHorizontalScrollBarVisibility(index, ScrollBarVisibility.Disabled);
        Style chapterItemStyle = new(typeof(ListBoxItem));
        chapterItemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        index.ItemContainerStyle = chapterItemStyle;
        FrameworkElementFactory chapterText = new(typeof(TextBlock));
        // Items are bound by Title; Chapter.ToString also returns Title, so both display paths
        // show the same text.
        chapterText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Chapter.Title)));
        chapterText.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        chapterText.SetValue(FrameworkElement.MarginProperty, new Thickness(5, 6, 5, 6));
        index.ItemTemplate = new DataTemplate { VisualTree = chapterText };
        reader.SetResourceReference(Control.BackgroundProperty, "PanelBrush"); Grid.SetColumn(reader, 1); split.Children.Add(reader);
        DesktopUiLocalization.SetSkip(reader, true);
        DesktopUiLocalization.SetSkip(index, true);
        // The null check matters because FilterChapters can clear the selection to -1.
        index.SelectionChanged += (_, _) => { if (index.SelectedItem is Chapter c) Render(c); };
        search.TextChanged += (_, _) => FilterChapters();
        // Without an explicit path, the guide is read from the application's base directory, in
        // Spanish or English by the current language.
        Load(path ?? Path.Combine(AppContext.BaseDirectory, UiText.Language == "es" ? "GUIA_PRIME.md" : "GUIA_PRIME_EN.md"));
        // Must run after Load, since SelectSection searches the chapters that Load fills.
        SelectSection(section ?? (UiText.Language == "es" ? "Inicio rápido" : "Quick start"));
        UiText.LanguageChanged += LanguageChanged;
        Closed += (_, _) => UiText.LanguageChanged -= LanguageChanged;
    }
    private void Load(string path, string query = "")
    {
        // A missing file still yields a single built-in chapter, so the window always has
        // something to show.
        sourcePath = Path.GetFullPath(path);
        string markdown = File.Exists(path) ? File.ReadAllText(path) : UiText.Language == "es"
            ? "## Empezar\nNo se encuentra la guía en este paquete. Conserve GUIA_PRIME.md junto al ejecutable."
            : "## Get started\nThe English user guide is missing from this package. Keep GUIA_PRIME_EN.md next to the executable; no Spanish guide has been substituted.";
        // Carriage returns are removed first so that the later splits on '\n' work for CRLF files.
        // Text before the first "## " heading is dropped: "intro\n## A\nx\n## B" splits into
        // ["intro\n", "A\nx\n", "B"], giving chapter A with body "x\n" and chapter B with an empty
        // body.
        string[] parts = Regex.Split(markdown.Replace("\r", ""), @"(?m)^## ");
        // A file with no "## " heading becomes one chapter named after the file without its
        // extension.
        var loaded = new List<Chapter>(); if (parts.Length == 1) loaded.Add(new(Path.GetFileNameWithoutExtension(path), markdown)); else foreach (string part in parts.Skip(1)) { int break_ = part.IndexOf('\n'); loaded.Add(new(break_ < 0 ? part : part[..break_], break_ < 0 ? "" : part[(break_ + 1)..])); }
        // Setting search.Text fires TextChanged, which already filters, so FilterChapters may run
        // twice here; both runs give the same result.
        chapters = loaded.ToArray(); search.Text = query; FilterChapters();
    }
    private void FilterChapters()
    {
        // Title and body are joined so one query matches either. An empty or all-space query trims
        // to "", which every string contains, so all chapters are shown.
        var visible = chapters.Where(c => (c.Title + " " + c.Body).Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();
        // Selecting index 0 raises SelectionChanged, which renders the first match.
        index.ItemsSource = visible; index.SelectedIndex = visible.Length > 0 ? 0 : -1;
        // With no match, a placeholder chapter is rendered directly without being added to the
        // list.
        if (visible.Length == 0) Render(new Chapter(UiText.Language == "es" ? "Sin coincidencias en la guía" : "No matching guide chapters", UiText.Language == "es" ? "Modifique el texto de búsqueda para consultar la guía en el idioma elegido." : "Change the search text to browse the guide in the selected language."));
    }
    private void LanguageChanged(object? sender, EventArgs e)
    {
        // Reposts to the UI thread before touching controls.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => LanguageChanged(sender, e)); return; }
        string name = Path.GetFileName(sourcePath); string query = search.Text; var chapter = index.SelectedItem as Chapter;
        // Only the listed file pairs swap language; any other loaded file keeps its content and
        // the method returns early.
        string? localized = name is "GUIA_PRIME.md" or "GUIA_PRIME_EN.md" ? (UiText.Language == "es" ? "GUIA_PRIME.md" : "GUIA_PRIME_EN.md") :
            name is "BIBLIOGRAFIA_ULTRAFAST_SPEN.md" or "BIBLIOGRAFIA_ULTRAFAST_SPEN_EN.md" ? (UiText.Language == "es" ? "BIBLIOGRAFIA_ULTRAFAST_SPEN.md" : "BIBLIOGRAFIA_ULTRAFAST_SPEN_EN.md") :
            name is "SCIENTIFIC_GAPS_20261006.md" or "SCIENTIFIC_GAPS_20261006_EN.md" ? (UiText.Language == "es" ? "SCIENTIFIC_GAPS_20261006.md" : "SCIENTIFIC_GAPS_20261006_EN.md") : null;
        if (localized is null) return;
        // The previous query is passed so the filter survives the reload.
        Load(Path.Combine(Path.GetDirectoryName(sourcePath)!, localized), query);
        if (chapter is not null && index.ItemsSource is IEnumerable<Chapter> chapters)
        {
            // The old title is translated and then compared ignoring case. If nothing matches, the
            // first filtered chapter chosen by FilterChapters stays selected.
            string translated = UiText.TranslateDisplay(chapter.Title);
            if (chapters.FirstOrDefault(c => c.Title.Equals(translated, StringComparison.OrdinalIgnoreCase)) is { } selected) index.SelectedItem = selected;
        }
    }
    /// <summary>
    /// Picks the first chapter whose title contains the query, else the first chapter overall, else
    /// null when there are no chapters.
    /// </summary>
    internal void SelectSection(string query) => index.SelectedItem = chapters.FirstOrDefault(c => c.Title.Contains(query, StringComparison.OrdinalIgnoreCase)) ?? chapters.FirstOrDefault();

    private void Render(Chapter chapter)
    {
        // "| a | b |" becomes ["a", "b"]; outer pipes are trimmed before splitting.
        static string[] Cells(string row) => row.Trim().Trim('|').Split('|').Select(s => s.Trim()).ToArray();
        // An infinite ColumnWidth keeps the document in a single column instead of paginating it
        // into several.
        var doc = new FlowDocument { FontFamily = new FontFamily("Segoe UI"), FontSize = 15, PagePadding = new Thickness(28), ColumnWidth = double.PositiveInfinity };
        doc.SetResourceReference(FlowDocument.ForegroundProperty, "InkBrush"); doc.SetResourceReference(FlowDocument.BackgroundProperty, "PanelBrush");
        doc.Blocks.Add(new Paragraph(new Run(chapter.Title)) { FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 22) });
        var lines = chapter.Body.Split('\n'); string paragraph = "";
        void Flush()
        {
            if (paragraph.Length == 0) return;
            var p = new Paragraph { Margin = new Thickness(0, 0, 0, 15), LineHeight = 23 }; Inline(p.Inlines, paragraph.Trim()); doc.Blocks.Add(p); paragraph = "";
        }
        bool fence = false; var code = new StringBuilder();
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            // A ``` line toggles fence mode. Closing a fence emits the collected code as one
            // monospace paragraph.
            if (line.StartsWith("```")) { Flush(); if (fence) { doc.Blocks.Add(new Paragraph(new Run(code.ToString())) { FontFamily = new FontFamily("Consolas"), FontSize = 13 }); code.Clear(); } fence = !fence; continue; }
            if (fence) { code.AppendLine(line); continue; }
            // A pipe line counts as a table header only when the next line is a separator row such
            // as "|---|:---:|", with at least three dashes per column.
            if (line.TrimStart().StartsWith('|') && i + 1 < lines.Length && Regex.IsMatch(lines[i + 1].Trim(), @"^\|(?:\s*:?-{3,}:?\s*\|)+$"))
            {
                Flush(); string[] header = Cells(line);
                var table = new Table { Margin = new Thickness(0, 6, 0, 18), CellSpacing = 0 };
                for (int c = 0; c < header.Length; c++) table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
                var group = new TableRowGroup(); table.RowGroups.Add(group);
                void Row(string[] cells, bool heading)
                {
                    var row = new TableRow(); group.Rows.Add(row);
                    // Every row gets exactly as many cells as the header: missing cells are left
                    // blank and extra cells are ignored.
                    for (int c = 0; c < header.Length; c++)
                    {
                        var bodyText = new Paragraph { Margin = new Thickness(0), FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal }; Inline(bodyText.Inlines, c < cells.Length ? cells[c] : "");
                        var cell = new TableCell(bodyText) { Padding = new Thickness(7), BorderThickness = new Thickness(0, 0, 0, 1) }; cell.SetResourceReference(TableCell.BorderBrushProperty, "LineBrush"); row.Cells.Add(cell);
                    }
                }
                // The extra i++ skips the separator row. Following lines that start with '|' are
                // taken as body rows until one does not.
                Row(header, true); i++;
                while (i + 1 < lines.Length && lines[i + 1].TrimStart().StartsWith('|')) Row(Cells(lines[++i]), false);
                doc.Blocks.Add(table);
            }
            else if (string.IsNullOrWhiteSpace(line)) Flush();
            else if (line.StartsWith('#')) { Flush(); var h = new Paragraph { FontSize = 19, FontWeight = FontWeights.SemiBold }; Inline(h.Inlines, line.TrimStart('#', ' ')); doc.Blocks.Add(h); }
            else if (Regex.IsMatch(line, @"^(?:[-*] |\d+\. )")) { Flush(); var item = new Paragraph { Margin = new Thickness(12, 0, 0, 10) }; Inline(item.Inlines, Regex.Replace(line, @"^[-*] ", "• ")); doc.Blocks.Add(item); }
            else paragraph += (paragraph.Length > 0 ? " " : "") + line.Trim();
        }
        // The final Flush emits a paragraph still pending at the end of the body.
        Flush(); reader.Document = doc;
    }
    private void Inline(InlineCollection target, string text)
    {
        // The alternatives fill different groups: 1 for **bold**, 2 for `code`, 3 and 4 for
        // [text](target). Matches are taken left to right without overlap.
        var regex = new Regex(@"\*\*(.+?)\*\*|`([^`]+)`|\[([^\]]+)\]\(([^)]+)\)");
        int cursor = 0;
        foreach (Match match in regex.Matches(text))
        {
            // The text between matches is kept as plain runs: "Use **X** and `y`" gives "Use ",
            // bold X, " and ", then monospace y.
            if (match.Index > cursor) target.Add(new Run(text[cursor..match.Index]));
            if (match.Groups[1].Success) target.Add(new Bold(new Run(match.Groups[1].Value)));
            else if (match.Groups[2].Success) target.Add(new Run(match.Groups[2].Value) { FontFamily = new FontFamily("Consolas"), FontSize = 13 });
            else
            {
                var link = new Hyperlink(new Run(match.Groups[3].Value)); link.SetResourceReference(TextElement.ForegroundProperty, "AccentTextBrush"); string destination = match.Groups[4].Value; link.ToolTip = destination;
                link.Click += (_, _) => OpenLink(destination);
                target.Add(link);
            }
            // Moving the cursor past each match stops matched markup from being output again as
            // plain text.
            cursor = match.Index + match.Length;
        }
        if (cursor < text.Length) target.Add(new Run(text[cursor..]));
    }
    internal static string? LocalDocument(string destination)
    {
        // Absolute URIs and anything with a '#' anchor are rejected before any path handling.
        if (Uri.TryCreate(destination, UriKind.Absolute, out _) || destination.Contains('#')) return null;
        string root = Path.GetFullPath(AppContext.BaseDirectory);
        string resolved = Path.GetFullPath(Path.Combine(root, destination));
        // Returns the resolved path only when it starts with the base directory and has a .md
        // extension (compared ignoring case); otherwise it returns null.
        return resolved.StartsWith(root, StringComparison.OrdinalIgnoreCase) && Path.GetExtension(resolved).Equals(".md", StringComparison.OrdinalIgnoreCase) ? resolved : null;
    }
    private void OpenLink(string destination)
    {
        try
        {
            // Only https addresses go to the external opener; every other target must resolve to a
            // local .md file.
            if (destination.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) { StudioUi.OpenUrl(destination); return; }
            string? local = LocalDocument(destination);
            // Throwing sends unavailable targets to the catch below, which shows the message in a
            // dialog.
            if (local is null || !File.Exists(local)) throw new InvalidOperationException("La referencia no está disponible en este paquete. No se ha abierto ningún archivo externo.");
            // The nested window gets no section, so it opens at the default quick-start chapter if
            // one exists, otherwise at its first chapter.
            new HelpWindow(this, path: local).ShowDialog();
        }
        catch (Exception ex) { Dialogs.Message(this, ex.Message, "Ayuda · referencia"); }
    }
}
