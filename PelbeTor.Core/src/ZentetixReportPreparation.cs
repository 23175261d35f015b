namespace PelbeTor.Core;

/// <summary>The principal UI-independent report figure or its visible reason.</summary>
public sealed record ZentetixReportPreparation(ZentetixReportFigure? Figure, string? UnavailableReason = null);
