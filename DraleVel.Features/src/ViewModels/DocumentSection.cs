namespace DraleVel.ViewModels;

/// <summary>Section jump target shown beside the documentation viewer.</summary>
public sealed record DocumentSection(string Title, int Offset);
