/*
 * Holds a snapshot of app state for question suggestions, set only through init-only properties.
 * Arrays and configuration objects start as empty instances rather than null, so callers can
 * enumerate them directly; only the nullable scalars, strings and Results need null checks.
 */
namespace PelbeTor.Core;

/// <summary>Minimal current process/app state supplied to question suggestions.</summary>
public sealed class ScientificHelpContext
{
    public bool Busy { get; init; }
    public bool HasSpectrum { get; init; }
    public int? SpectrumExperiment { get; init; }
    public double? CursorPpm { get; init; }
    public double? CursorIntensity { get; init; }
    public ResultBundle? Results { get; init; }
    public string? ResultIdentity { get; init; }
    public bool ResultMatchesConfiguration { get; init; }
    public ScientificReviewRecord[] ScientificReviews { get; init; } =
        Array.Empty<ScientificReviewRecord>();
    public ScientificReviewApplication[] ScientificReviewApplications { get; init; } =
        Array.Empty<ScientificReviewApplication>();
    public string? ScientificOriginalContentHash { get; init; }
    public string? ConvectionSummary { get; init; }
    public string[] ConvectionDetectionStates { get; init; } = Array.Empty<string>();
    public SampleConfiguration Sample { get; init; } = new();
    public AnalysisSettings Settings { get; init; } = new();
    public string Identity { get; init; } = "";
    public NumericExperimentInfo[] Acquisitions { get; init; } = Array.Empty<NumericExperimentInfo>();
    /// <summary>
    /// Starts at -1, outside any valid array index, while CurrentPageIndex starts at 0.
    /// </summary>
    public int SelectedResultIndex { get; init; } = -1;
    public int CurrentPageIndex { get; init; }
}
