/*
 * Holds one DOSY inversion result: the diffusion bins, spectral columns, flattened weights,
 * calibration factors and optional audit records, serialised with System.Text.Json. Optional
 * records are left out of the JSON when null, and two internal fields are never written. Axis
 * turns the measured D bins into a calibrated axis or, for the molecular scales, into a mapped
 * one. Projection collapses the weights over the included spectral columns. DescribeDistribution
 * combines both into a distribution measure. Validate checks how every array, factor and attached
 * record fits with the rest and throws InvalidDataException on the first mismatch.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed class DosyMapResult
{
    /// <summary>
    /// Validate rejects any value other than this exact string.
    /// </summary>
    public string Schema { get; set; } = "resinatonce.dosy.v1";
    public string Folder { get; set; } = "";
    public AnalysisProject Project { get; set; } = new();
    public DosyOptions Options { get; set; } = new();
    /// <summary>
    /// Returns false when there is no attenuation report, because null never equals "discrete". An
    /// index outside the columns throws.
    /// </summary>
    public bool IsDiscrete(int j) => Attenuation?.Columns[j].Route == "discrete";
    public double[] Ppm { get; set; } = Array.Empty<double>();
    public double[] WidthPpm { get; set; } = Array.Empty<double>();
    public bool[] Excluded { get; set; } = Array.Empty<bool>();
    /// <summary>
    /// Validate requires every value to be positive and the list to be strictly increasing. The
    /// forward-model check scales it by 1e-9 to compare with SI values.
    /// </summary>
    public double[] MeasuredD { get; set; } = Array.Empty<double>();
    /// <summary>
    /// Flattened column-major: the weight for D bin i in spectral column j sits at j *
    /// MeasuredD.Length + i, so the length must be n * p.
    /// </summary>
    public double[] Weights { get; set; } = Array.Empty<double>();
    /// <summary>
    /// One row per entry of BValuesSi, and each row has one value per ppm column.
    /// </summary>
    public double[][] Spectra { get; set; } = Array.Empty<double[]>();
    public double[] BValuesSi { get; set; } = Array.Empty<double>();
    public double ReferenceFactor { get; set; } = 1;
    public double TemperatureFactor { get; set; } = 1;
    /// <summary>
    /// The molecular scales in Axis accept only 293 K, within 0.5 K.
    /// </summary>
    public double OutputTemperatureK { get; set; } = 293;
    public double RelativeResidual { get; set; }
    public int? SelectedRank { get; set; }
    public double? SelectedLambdaS { get; set; }
    public double ElapsedSeconds { get; set; }
    public Dictionary<string, string> Calibration { get; set; } = new();
    public Dictionary<string, string>[] ReferenceDiagnostics { get; set; } = Array.Empty<Dictionary<string, string>>();
    public string SolverStatus { get; set; } = "";
    public string InputManifestSha256 { get; set; } = "";
    public string SolverDetails { get; set; } = "";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DosySignedV22Fit? SignedV22Fit { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AdaptiveDiffusionSupportReview? AutomaticSupportReview { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SupportPreflightAudit? SupportPreflight { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferenceExtractionEvidence[]? ReferenceExtractions { get; set; }
    /// <summary>
    /// Internal and excluded from JSON, so these two values do not survive a save and reload.
    /// </summary>
    [JsonIgnore]
    internal string? DescriptiveGridIdentity { get; set; }
    [JsonIgnore]
    internal double[]? DescriptiveDiscreteWeights { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DosyEvidenceBinding? AssignmentEvidenceBinding { get; set; }
    public DosyAttenuationReport? Attenuation { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? SourceSpectralBinPoints { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DistributionMeasure? ProjectionDistribution { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ForwardObservationModel? ForwardModel { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AutomaticZentetixReportCalibrationAudit? AutomaticReportCalibration { get; set; }
    /// <summary>
    /// Without a report this is the configured method. With no continuous column it is "no accepted
    /// inversion" when no column is discrete either, and otherwise the support algorithm or the
    /// policy's limited method. When continuous columns exist, the configured method gets " + " and
    /// the limited method appended if any column is discrete.
    /// </summary>
    public string EffectiveMethod => Attenuation is null ? (Options.IsApiGrid ? "grid-api:" + Options.ApiGridSettings.InversionMethod : Options.Algorithm) : (!Attenuation.Columns.Any(c => c.Route == "continuous") ? (!Attenuation.Columns.Any(c => c.Route == "discrete") ? "no accepted inversion" : (Options.IsSupport ? Options.Algorithm : Attenuation.Policy.LimitedMethod)) : (Options.IsApiGrid ? "grid-api:" + Options.ApiGridSettings.InversionMethod : Options.Algorithm) + (Attenuation.Columns.Any(c => c.Route == "discrete") ? " + " + Attenuation.Policy.LimitedMethod : ""));
    /// <summary>
    /// Shows a dash only when a report exists and no column took the continuous route.
    /// </summary>
    public string ContinuousResidualText => Attenuation is null || Attenuation.Columns.Any(c => c.Route == "continuous") ? RelativeResidual.ToString("P2") : "—";
    public string Notice => "Research map / mapa de investigación. Rank ≠ chemical identities. No convection correction. Apparent masses; linear-polymer calibration does not validate branched architectures. " + InternalReferenceStatus.Label(InternalReferenceStatus.Applied(Calibration, Project.Sample), UiText.Language) + ".";
    public double[] Axis(string mode, bool concentration = false, bool corrected = true, AnalysisSettings? viewSettings = null)
    {
        // A corrected axis multiplies each D by ReferenceFactor * TemperatureFactor. For example,
        // factors 1.1 and 0.95 turn 2.0 into 2.09.
        var d = MeasuredD.Select(v => v * (corrected ? ReferenceFactor * TemperatureFactor : 1)).ToArray();
        if (mode == "DOSY") return d;
        if (mode is not ("standard" or "infiniteDilution" or "ps" or "ppg" or "empirical")) throw new ArgumentException("Unknown map scale.");
        // The empirical scale always uses the concentration model.
        concentration = concentration || mode == "empirical";
        // Molecular scales require calibration entries naming CDCl3 and 1H, a corrected axis and
        // 293 K output, checked in this order.
        if (InternalReferenceCatalogue.NormalizeSolvent(Calibration.GetValueOrDefault("Solvent", "")) != "CDCl3" || Calibration.GetValueOrDefault("ObservedNucleus") != "1H") throw new InvalidOperationException("ZenteTix: existing fixed-viscosity molecular curves require 1H/CDCl3. DOSY remains available; a different matrix needs a validated molecular calibration.");
        if (!corrected) throw new InvalidOperationException("ZenteTix requires the calibrated D axis.");
        if (Math.Abs(OutputTemperatureK - 293) > .5) throw new InvalidOperationException("ZenteTix: these molecular curves require the 293 K output protocol. Review temperature settings.");
        // Works on a cloned copy of the settings, so the project settings are never changed.
        // Concentration mode also needs a reviewed preparation and finite, positive solute and
        // solvent masses.
        var s = AnalysisRunner.Clone(viewSettings ?? Project.Settings); s.MolecularCalibration = mode; s.ApplyConcentrationCorrection = concentration; var sample = Project.Sample; if (concentration && (sample.PreparationRequiresReview || sample.PreparationConflictingTitles || !double.IsFinite(sample.SoluteMassMg + sample.SolventMassMg) || sample.SoluteMassMg <= 0 || sample.SolventMassMg <= 0)) throw new InvalidOperationException("Review preparation and enter positive solute / solvent masses for the empirical concentration model.");
        // The concentration ratio is solute mass divided by solvent mass, for example 5 mg / 500
        // mg = 0.01, and 0 when the correction is off. Only the first element of the returned pair
        // is used.
        return NativeScience.Map(d, s, concentration ? sample.SoluteMassMg / sample.SolventMassMg : 0).Item1;
    }
    /// <summary>
    /// For each D bin i, sums weight times column width over the columns that are not excluded.
    /// With two included columns of width 0.02 and weights 3 and 5, bin i gets 0.16.
    /// </summary>
    public double[] Projection() => Enumerable.Range(0, MeasuredD.Length).Select(i => Enumerable.Range(0, Ppm.Length).Where(j => !Excluded[j]).Sum(j => Weights[j * MeasuredD.Length + i] * WidthPpm[j])).ToArray();
    public DistributionMeasure DescribeDistribution(string mode = "DOSY", bool concentration = false, bool corrected = true, AnalysisSettings? viewSettings = null, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The axis spacing is reported as linear only for an independent-train or API grid with
        // linear spacing, and as log10 otherwise.
        var dosy = DistributionMeasure.FromIntegrated(Axis("DOSY", corrected: corrected), Projection(), "D", "1e-9 m2/s", "input response × ppm", "unknown", 0, (Options.IsIndependentTrain || Options.IsApiGrid) && Options.TrainGridSpacing == "linear" ? "linear" : "log10");
        if (mode == "DOSY") return dosy;
        // Axis is called here only for its checks. Its result is discarded, so an unusable scale
        // throws before any mass mapping.
        Axis(mode, concentration, corrected, viewSettings); var settings = AnalysisRunner.Clone(viewSettings ?? Project.Settings);
        settings.MolecularCalibration = mode; settings.ApplyConcentrationCorrection = concentration || mode == "empirical";
        // The ratio divides the masses without checking them. The Axis call above has already
        // rejected bad masses whenever the correction is on.
        double concentrationRatio = settings.ApplyConcentrationCorrection ? Project.Sample.SoluteMassMg / Project.Sample.SolventMassMg : 0;
        return ResinDistributionContractArchive.MapMass(dosy, settings, concentrationRatio, ct);
    }
    public void Validate()
    {
        // A null bin count passes the pattern, so only a present value outside 1 to 128 fails.
        if (SourceSpectralBinPoints is < 1 or > 128) throw new InvalidDataException("Invalid source spectral grouping."); Options.Validate(); int n = MeasuredD.Length, p = Ppm.Length;
        // A signed-v2.2 map must carry its fit, and other protocols must not carry one.
        if (Options.IsSignedV22Mf) { if (SignedV22Fit is null) throw new InvalidDataException("signed-v2.2 map is missing its typed factors and diagnostics; no historical fallback is allowed."); SignedV22Fit.Validate(this); }
        else if (SignedV22Fit is not null) throw new InvalidDataException("signed-v2.2 factors cannot be relabelled as another protocol.");
        // Each column must match its position and ppm value, use a known route, and have Included
        // equal to the negation of Excluded[j]. Its discrete D values must be positive and paired
        // one-to-one with non-negative amplitudes.
        if (Attenuation is { } attenuation) { attenuation.Policy.Validate(); if (attenuation.Schema != "resinatonce.dosy-attenuation.v1" || attenuation.Columns.Length != p || Excluded.Length != p || !double.IsFinite(attenuation.NoiseSigma) || attenuation.NoiseSigma < 0 || attenuation.Columns.Where((c, j) => c.Index != j || c.Ppm != Ppm[j] || c.Route is not ("continuous" or "discrete" or "omitted" or "masked" or "reference") || c.Included == Excluded[j] || c.DiscreteD.Length != c.DiscreteAmplitudes.Length || c.DiscreteD.Any(d => !double.IsFinite(d) || d <= 0) || c.DiscreteAmplitudes.Any(a => !double.IsFinite(a) || a < 0)).Any()) throw new InvalidDataException("Invalid attenuation routing report."); }
        // The product is taken in long so the size check cannot overflow int.
        if (Schema != "resinatonce.dosy.v1" || n != Options.Bins || p < 2 || WidthPpm.Length != p || Excluded.Length != p || Weights.Length != (long)n * p || Spectra.Length != BValuesSi.Length || Spectra.Any(s => s.Length != p)) throw new InvalidDataException("Incomplete DOSY map.");
        if (MeasuredD.Any(v => !double.IsFinite(v) || v <= 0) || MeasuredD.Zip(MeasuredD.Skip(1)).Any(p => p.First >= p.Second) || Weights.Any(v => !double.IsFinite(v) || v < 0) || Ppm.Any(v => !double.IsFinite(v)) || WidthPpm.Any(v => !double.IsFinite(v) || v <= 0) || Spectra.SelectMany(v => v).Any(v => !double.IsFinite(v))) throw new InvalidDataException("Invalid DOSY arrays.");
        if (!double.IsFinite(ReferenceFactor * TemperatureFactor) || ReferenceFactor <= 0 || TemperatureFactor <= 0) throw new InvalidDataException("Invalid calibration factors.");
        // The forward model's b-values may differ by at most 1e-12 relative, with the scale
        // floored at 1. Its SI D values and a saved projection must match exactly.
        if (ForwardModel is { } forward) { forward.Validate(); if (forward.BDisplaySi.Length != BValuesSi.Length || forward.BDisplaySi.Where((b, i) => Math.Abs(b - BValuesSi[i]) > 1.0e-12 * Math.Max(1, Math.Abs(BValuesSi[i]))).Any() || !forward.MeasuredDSi.SequenceEqual(MeasuredD.Select(d => d * 1.0e-9))) throw new InvalidDataException("Forward operator does not match the measured DOSY coordinates."); } if (ProjectionDistribution is { } pd) { pd.Validate(); var axis = Axis("DOSY"); if (pd.Quantity != "D" || pd.Centers.Length != n || !pd.Centers.Select((v, i) => v == axis[i]).All(v => v) || !pd.GetIntegratedWeights().SequenceEqual(Projection())) throw new InvalidDataException("Saved distribution contract does not match the calibrated map projection."); }
        // The ppm values must be strictly decreasing, and there must be at least three distinct
        // non-negative b-values.
        if (Ppm.Zip(Ppm.Skip(1)).Any(p => p.First <= p.Second) || BValuesSi.Length < 3 || BValuesSi.Any(v => !double.IsFinite(v) || v < 0) || BValuesSi.Distinct().Count() < 3 || !double.IsFinite(OutputTemperatureK) || OutputTemperatureK <= 0) throw new InvalidDataException("Invalid spectral or encoding coordinates.");
        // Passes the first and last D bins as the support range for the preflight check.
        if (Options.SupportPolicy is not null) { if (SupportPreflight is null) throw new InvalidDataException("The explicit measured-support map lacks its pre-inversion review."); InversionSupportPreflight.Validate(SupportPreflight, MeasuredD[0], MeasuredD[^1]); }
        // The automatic support option and its review must be both present or both absent.
        if (Options.AutomaticSupport is null != (AutomaticSupportReview is null)) throw new InvalidDataException("Incomplete or mislabelled automatic diffusion-support revision."); AutomaticSupportReview?.ValidateMap(this);
        // Each reference must use the forward model's source b-values when a forward model exists,
        // and the map's own b-values otherwise.
        if (ReferenceExtractions is { } references) foreach (var reference in references) { reference.Validate(); if (!reference.BSi.SequenceEqual(ForwardModel?.SourceBSi ?? BValuesSi)) throw new InvalidDataException("Raw reference evidence does not match the map original acquisition rows."); }
        AutomaticReportCalibration?.Validate(this);
    }
}
