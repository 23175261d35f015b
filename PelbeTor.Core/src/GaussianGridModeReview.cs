namespace PelbeTor.Core;

/// <summary>A full-resolution maximum with no original match, classified by its FWHM in grid bins.</summary>
public sealed record GaussianGridModeReview(
    double LogCenter,
    double FwhmInBins,
    double ProminenceFraction,
    string Diagnostic);
