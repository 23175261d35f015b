namespace DraleVel.ViewModels;

/// <summary>Hyperlink used inside an About/Acknowledgements paragraph.</summary>
public sealed record AcknowledgementLink(string Title, Uri Url);

/// <summary>One software or resource entry rendered in the Acknowledgements tab.</summary>
public sealed record AcknowledgementEntry(
    string Name,
    IReadOnlyList<AcknowledgementLink> Links);

/// <summary>Introductory text followed by the acknowledged entries.</summary>
public sealed record AcknowledgementsDocument(
    string Intro,
    IReadOnlyList<AcknowledgementEntry> Entries);
