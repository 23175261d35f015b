namespace PelbeTor.Core;

/// <summary>
/// The working state of one Prime study: the study, the options of its analyses and the results
/// computed from it (map, peak fits, distributions, linear fits), with the report captures and
/// review records that belong to it. Saved and read whole through <see cref="PrimeJson"/>.
/// </summary>
public sealed class PrimeSession
{
    public string Schema { get; set; } = "pelbetor.prime.session.v1";
    public PrimeStudy? Study { get; set; }
    public PrimeMapOptions Options { get; set; } = new();
    public InstrumentSettings Instrument { get; set; } = new();
    public PrimeMap? Map { get; set; }
    /// <summary>The peak fit currently shown; also kept in <see cref="Peaks"/> once accepted.</summary>
    public PeakResult? Peak { get; set; }
    public List<PeakResult> Peaks { get; set; } = [];
    public List<RegionDistribution> Distributions { get; set; } = [];
    public List<LinearAttenuationResult> LinearFits { get; set; } = [];
    /// <summary>Captured mean-ramp report folders, keyed by <see cref="PrimeRampMeanReport.SampleKey"/>.</summary>
    public Dictionary<string, string> CapturedAverageReports { get; set; } = new(StringComparer.Ordinal);
    public List<ReferenceInputHash> ReferenceSourceArchives { get; set; } = [];
    public List<ScientificExchangeReference> ScientificExchanges { get; set; } = [];
    public List<ScientificReviewRecord> ScientificReviews { get; set; } = [];
    public List<ScientificReviewApplication> ScientificReviewApplications { get; set; } = [];
    public AlignmentAudit? AlignmentAudit { get; set; }
    public List<FamilyMapCalibrationRevision> FamilyMapRevisions { get; set; } = [];
    public FlowAudit? Flow { get; set; }
    /// <summary>The active conditional flow-corrected result; cleared by a new flow diagnosis.</summary>
    public ConditionalDiffusionResult? FinalCorrection { get; set; }
    public PrimeControlResult? Control { get; set; }
    public string FlowCorrectionFolder { get; set; } = "";
    public string FlowCorrectionReport { get; set; } = "";
    /// <summary>Unsaved editor text (for example distribution settings) restored with the session.</summary>
    public Dictionary<string, string>? WorkingEditor { get; set; }

    /// <summary>Checks the study and that every stored result still belongs to it.</summary>
    public void Validate()
    {
        if (Study is null)
        {
            if (Map is not null || Peak is not null || Peaks.Count != 0 || Distributions.Count != 0)
                throw new InvalidDataException("Prime session has results but no study.");
            return;
        }
        Study.Validate(true);
        Options.Validate();
        var fingerprint = Study.Fingerprint;
        if (Map is not null) Map.Validate(Study);
        foreach (var peak in Peaks.Append(Peak).OfType<PeakResult>())
            if (peak.StudyFingerprint != fingerprint)
                throw new InvalidDataException($"The fit at {peak.CenterPpm:G6} ppm belongs to another study.");
        foreach (var distribution in Distributions) distribution.Validate(Study);
        foreach (var linear in LinearFits) linear.Validate(Study);
    }
}
