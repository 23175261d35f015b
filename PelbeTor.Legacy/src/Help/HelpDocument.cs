namespace PelbeTor.Desktop.Help;

/// <summary>One help topic or question as the help window shows it (Body is light Markdown).</summary>
public sealed record HelpArticle(string Id, string Title, string Body, string Tags);

/// <summary>The guide or FAQ articles of one language.</summary>
public sealed record HelpDocument(string Language, IReadOnlyList<HelpArticle> Articles);

/// <summary>A language the help can be read in.</summary>
public sealed record HelpLanguage(string Code, string Name)
{
    public override string ToString() => Name;
}
