/*
 * Builds the About dialog's state. Identity strings are read once in the constructor from assembly
 * attributes and the runtime. Text and JSON assets are loaded lazily by Open, which fills each
 * group of observable properties only while it is still empty. Each text passes through
 * ParseSections, which records the title and character offset of every banner heading. The license
 * tab first joins three documents with ComposeLicense, so its banners match the same pattern. Load
 * failures are caught and shown as a message in the text or intro, and Ok hides the dialog again.
 */
namespace DraleVel.ViewModels;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

public sealed record ResourceGroup(string Name, IReadOnlyList<ResourceItem> Items);

/// <summary>
/// Read from a JSON asset with options that respect required constructor parameters, so a missing
/// Intro or Groups fails the load rather than leaving a null.
/// </summary>
public sealed record ResourcesDocument(string Intro, IReadOnlyList<ResourceGroup> Groups);

/// <summary>
///     The About dialog: the application's identity, the licensing/consent texts, and the acknowledgements of the projects
///     and resources FF1 Booty stands on. The texts and documents are loaded the first time <c>Open()</c> runs.
/// </summary>
public partial class AboutViewModel : ObservableObject
{
    public const string NoticesUri = "avares://DraleVel.Features/Assets/THIRD-PARTY-NOTICES.txt";
    public const string AcknowledgementsUri = "avares://DraleVel.Features/Assets/Acknowledgements.json";
    public const string ResourcesUri = "avares://DraleVel.Features/Assets/Resources.json";

    /// <summary>
    /// Matches a whole banner in multiline mode: a line of exactly 80 equals signs, a line "N.
    /// Title", then another such line, allowing an optional carriage return before each break. The
    /// title group stops before the line ending. ComposeLicense writes exactly this shape.
    /// </summary>
    private static readonly Regex SectionHeading = new(
        "^={80}\\r?\\n\\d+\\. (?<title>[^\\r\\n]+)\\r?\\n={80}\\r?$",
        RegexOptions.Multiline);

    /// <summary>The three Apache 2.0 documents, in reading order, each under a section heading that names it.</summary>
    public static readonly IReadOnlyList<(string Title, string Uri)> LicenseDocuments =
    [
        ("Notice", "avares://DraleVel.Features/Assets/NOTICE.txt"),
        ("Apache License 2.0", "avares://DraleVel.Features/Assets/LICENSE.txt"),
        ("Trademark Policy", "avares://DraleVel.Features/Assets/TRADEMARKS.txt"),
    ];

    /// <summary>
    /// Case-insensitive names let the JSON use any casing. The nullable and required-parameter
    /// checks turn null or missing members into exceptions, which LoadJsonAsset reports as an error
    /// message.
    /// </summary>
    private static readonly JsonSerializerOptions JsonAssetOptions = new()
        { PropertyNameCaseInsensitive = true, RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true };

    public string Tagline => "An editor for the original FF1, inspired by FFHacksterEX.";

    public string Version { get; }

    public string Runtime { get; }

    public string Platform { get; }

    public string Copyright { get; }

    public string PrincipalDevelopment { get; }

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private int _selectedTabIndex;

    [ObservableProperty]
    private string _notices;

    [ObservableProperty]
    private IReadOnlyList<DocumentSection> _noticeSections;

    [ObservableProperty]
    private string _license;

    [ObservableProperty]
    private IReadOnlyList<DocumentSection> _licenseSections;

    [ObservableProperty]
    private string _acknowledgementsIntro;

    [ObservableProperty]
    private IReadOnlyList<AcknowledgementEntry> _acknowledgements;

    [ObservableProperty]
    private string _resourcesIntro;

    [ObservableProperty]
    private IReadOnlyList<ResourceGroup> _resourceGroups;

    public AboutViewModel()
    {
        _notices = "";
        _noticeSections = [];
        _license = "";
        _licenseSections = [];
        _acknowledgementsIntro = "";
        _acknowledgements = [];
        _resourcesIntro = "";
        _resourceGroups = [];

        Version = FormatVersion(InformationalVersionOf(typeof(AboutViewModel).Assembly));

        string? avaloniaVersion = InformationalVersionOf(typeof(Avalonia.AvaloniaObject).Assembly);
        // Only the part before '+' is shown, so "1.2.3+abc" appears as "1.2.3". A missing
        // attribute shows "unknown".
        Runtime = $".NET {Environment.Version}, Avalonia {avaloniaVersion?.Split('+')[0] ?? "unknown"}";
        Platform = $"{System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})";

        Copyright = typeof(AboutViewModel).Assembly.GetCustomAttribute<System.Reflection.AssemblyCopyrightAttribute>()?.Copyright ?? "";
        // Takes the first AssemblyMetadata entry keyed "DeveloperName"; with none the value stays
        // empty.
        PrincipalDevelopment = typeof(AboutViewModel).Assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "DeveloperName")?.Value ?? "";
    }

    /// <summary>Opens the dialog on its first tab, loading the texts and documents on first use.</summary>
    public void Open()
    {
        // An empty string means "not loaded yet". Failure messages are not empty, so a failed load
        // is not retried on later opens.
        if (Notices.Length == 0)
        {
            Notices = LoadText(NoticesUri, "third-party notices");
            NoticeSections = ParseSections(Notices);
        }

        if (License.Length == 0)
        {
            var documents = new List<(string Title, string Text)>();
            // Order and numbering follow LicenseDocuments. A document that fails to load
            // contributes its error message under its own heading.
            documents.AddRange(LicenseDocuments.Select(d => (d.Title, LoadText(d.Uri, d.Title))));
            License = ComposeLicense([.. documents]);
            LicenseSections = ParseSections(License);
        }

        if (AcknowledgementsIntro.Length == 0)
        {
            (AcknowledgementsDocument? document, string? error) = LoadJsonAsset<AcknowledgementsDocument>(AcknowledgementsUri);
            // With no document, the error becomes the intro and the list stays empty; the
            // non-empty intro also stops later reloads.
            AcknowledgementsIntro = document?.Intro ?? $"The acknowledgements couldn't be loaded ({error}).";
            Acknowledgements = document?.Entries ?? [];
        }

        if (ResourcesIntro.Length == 0)
        {
            (ResourcesDocument? document, string? error) = LoadJsonAsset<ResourcesDocument>(ResourcesUri);
            ResourcesIntro = document?.Intro ?? $"The resources couldn't be loaded ({error}).";
            ResourceGroups = document?.Groups ?? [];
        }

        // Every open starts on the first tab, whatever tab was left selected before.
        SelectedTabIndex = 0;
        IsVisible = true;
    }

    [RelayCommand]
    private void Ok() => IsVisible = false;

    /// <summary>
    ///     The section list the jump controls navigate: a first-level heading — a line of <c>=</c> signs, a numbered
    ///     title, a line of <c>=</c> signs.
    /// </summary>
    public static IReadOnlyList<DocumentSection> ParseSections(string text)
    {
        var sections = new List<DocumentSection>();
        foreach (Match heading in SectionHeading.Matches(text))
        {
            // The index is the offset of the banner's first '=' in the whole text, so jumping
            // there shows the full banner. Text without banners gives an empty list.
            sections.Add(new DocumentSection(heading.Groups["title"].Value, heading.Index));
        }

        return sections;
    }

    /// <summary>Joins the license documents in reading order, each under a numbered heading banner.</summary>
    public static string ComposeLicense(IReadOnlyList<(string Title, string Text)> documents)
    {
        string rule = new('=', 80);
        var builder = new System.Text.StringBuilder();
        for (int i = 0; i < documents.Count; i++)
        {
            // Each document already ends with '\n', so this extra break leaves one blank line
            // before the next banner. Trimming CR/LF from each text keeps that spacing independent
            // of the files' own leading and trailing blank lines.
            if (i > 0) builder.Append('\n');
            builder.Append($"{rule}\n{i + 1}. {documents[i].Title}\n{rule}\n\n{documents[i].Text.Trim('\r', '\n')}\n");
        }

        return builder.ToString();
    }

    /// <summary>
    ///     Shows the version with SourceLink's commit-hash metadata shortened (<c>1.0.0+abc123def</c> → <c>1.0.0 (abc123d)</c>).
    /// </summary>
    public static string FormatVersion(string? informationalVersion)
    {
        if (string.IsNullOrWhiteSpace(informationalVersion))
        {
            return "unknown";
        }

        // Only the first '+' splits the value. "1.0.0" is returned unchanged, and "1.0.0+" becomes
        // "1.0.0". "1.0.0+abc" becomes "1.0.0 (abc)", since a commit shorter than seven characters
        // is kept whole.
        int plus = informationalVersion.IndexOf('+');
        if (plus < 0)
        {
            return informationalVersion;
        }

        string release = informationalVersion[..plus];
        string commit = informationalVersion[(plus + 1)..];
        return commit.Length != 0 ? $"{release} ({commit[..Math.Min(7, commit.Length)]})" : release;
    }

    private static string? InformationalVersionOf(System.Reflection.Assembly assembly) =>
        assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;

    private static (T? Document, string? Error) LoadJsonAsset<T>(string uri) where T : class
    {
        try
        {
            using Stream stream = AssetLoader.Open(new Uri(uri));
            // A JSON literal null deserializes to null without throwing. Throwing here makes it
            // reported like any other failure instead of giving a null document with a null error.
            return (JsonSerializer.Deserialize<T>(stream, JsonAssetOptions) ?? throw new JsonException("The file is empty."), null);
        }
        catch (Exception ex)
        {
            // Any exception, whether a missing asset, a bad URI or invalid JSON, becomes its
            // message for the caller to show.
            return (null, ex.Message);
        }
    }

    private static string LoadText(string uri, string description)
    {
        try
        {
            using var reader = new StreamReader(AssetLoader.Open(new Uri(uri)));
            return reader.ReadToEnd();
        }
        catch (Exception ex)
        {
            // The message is returned as the document text itself, so the tab shows it in place of
            // the document.
            return $"The {description} couldn't be loaded ({ex.Message}).";
        }
    }
}
