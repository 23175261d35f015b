namespace DraleVel.ViewModels;

/// <summary>Acknowledged upstream source for app-neutral reference data.</summary>
public sealed record ResourceItem(string Name, string Credit, Uri Url);
