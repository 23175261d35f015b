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
    /// <summary>Spectral maxima chosen on the plot for the report figures.</summary>
    public List<SelectedMaximum> Maxima { get; set; } = [];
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
    /// <summary>The last receiver-noise inspection of this acquisition.</summary>
    public ReceiverNoiseAudit? NoiseAudit { get; set; }
    /// <summary>The active conditional flow-corrected result; cleared by a new flow diagnosis.</summary>
    public ConditionalDiffusionResult? FinalCorrection { get; set; }
    public PrimeControlResult? Control { get; set; }
    public string FlowCorrectionFolder { get; set; } = "";
    public string FlowCorrectionReport { get; set; } = "";
    /// <summary>Unsaved editor text (for example distribution settings) restored with the session.</summary>
    public Dictionary<string, string>? WorkingEditor { get; set; }

    /// <summary>The original data folder of the open study (null without one).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? StudyRoot => Study?.Root;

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

/// <summary>Checks a retained session before it is shown: its results must still belong to its
/// study, and no product it names (flow-correction outputs, captured average reports) may lie
/// inside an original acquisition folder, which Prime never writes into.</summary>
public static class PrimeResultProducts
{
    public static void Validate(string? currentStudyRoot, PrimeSession session)
    {
        session.Validate();
        var roots = new[] { currentStudyRoot, session.StudyRoot }.Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => Path.GetFullPath(r!).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var products = new[] { session.FlowCorrectionFolder, session.FlowCorrectionReport }.Concat(session.CapturedAverageReports.Values)
            .Where(p => !string.IsNullOrWhiteSpace(p)).Select(Path.GetFullPath);
        foreach (var product in products)
            if (roots.Any(root => product.Equals(root, StringComparison.OrdinalIgnoreCase) || product.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Un producto del resultado está dentro de la carpeta original de la adquisición: " + product);
    }
}
