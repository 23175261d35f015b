/*
 * Holds the record for a descriptive observed-support audit over a Gaussian field. Each
 * DosyFieldObservedRow describes one ppm cell: its boundary and valley axis indices, peak density
 * and fraction, optional one-sided log10 widths, an eligibility flag with a reason, and its
 * component shape. GaussianFieldObservedSupportAudit gathers these rows with the parent projection
 * and field, hash strings, slot counts, the current QP audit, the before, candidate and final peak
 * metrics, and the adoption decision. Describe reads only the slot counts, the adoption flag and
 * the final metrics to build a Spanish or English summary.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>One executable observed-support row. Reason is domain only.</summary>
public sealed record DosyFieldObservedRow(
    int PpmIndex,
    double Ppm,
    int BoundaryAxisIndex,
    int ValleyAxisIndex,
    string Boundary,
    double OriginalPeakDensity,
    double PeakFraction,
    double? HalfDeclineLog10,
    double? OneSidedSigmaLog10,
    bool Eligible,
    string Reason,
    DosyFieldComponent Shape)
{
    /// <summary>
    /// This property is init-only and sits outside the positional parameters, so it can be set only
    /// through an object initializer or a with-expression. It stays null when not given.
    /// </summary>
    public int? OtherValleyAxisIndex { get; init; }
}

/// <summary>
/// Descriptive fixed-channel research audit. Retains all parent shapes and observed rows
/// and never changes factors, bounds, axes or the 6%/1.2% criteria.
/// </summary>
public sealed class GaussianFieldObservedSupportAudit
{
    public string Schema { get; set; } = "pelbetor.field-observed-support.v1";
    /// <summary>
    /// The null! marker makes the property non-nullable in type but null at creation. It must be
    /// assigned before anything reads it, and the same holds for ParentProjectionSha256.
    /// </summary>
    public DosyProjectionModel ParentProjection { get; set; } = null!;
    public string ParentProjectionSha256 { get; set; } = null!;
    public string InputSha256 { get; set; } = "";
    public string RecipeSha256 { get; set; } = "";
    public string ParentFieldSha256 { get; set; } = "";
    /// <summary>
    /// These two counts go straight into Describe. Nothing in this class checks them against the
    /// length of GeneratedRows.
    /// </summary>
    public int RetainedParentSlots { get; set; }
    public int AddedSlots { get; set; }
    /// <summary>
    /// Empty arrays are used instead of null, so a fresh audit can be enumerated or serialized
    /// without null checks.
    /// </summary>
    public double[] OriginalPpm { get; set; } = Array.Empty<double>();
    public double[] InitialCoefficientsUnitL2 { get; set; } = Array.Empty<double>();
    public DosyFieldObservedRow[] GeneratedRows { get; set; } = Array.Empty<DosyFieldObservedRow>();
    public DosyFieldResidualQpAudit CurrentQp { get; set; } = new DosyFieldResidualQpAudit();
    public double OriginalMaximumContinuousDensity { get; set; }
    public DosyFieldPeakMetrics Before { get; set; } = new DosyFieldPeakMetrics(0d, 0d, 0d, 0d, 0d, 0d);
    public DosyFieldPeakMetrics Candidate { get; set; } = new DosyFieldPeakMetrics(0d, 0d, 0d, 0d, 0d, 0d);
    /// <summary>
    /// Describe reads RelativeError and PositivePeakResidual from this value with P3 formatting
    /// under a fixed culture, so 0.01234 prints as 1.234% in en-US and with a decimal comma in
    /// es-ES. A language value of exactly "es" selects Spanish, and any other value gives English.
    /// </summary>
    public DosyFieldPeakMetrics Final { get; set; } = new DosyFieldPeakMetrics(0d, 0d, 0d, 0d, 0d, 0d);
    public bool CandidateAdopted { get; set; }
    public string Decision { get; set; } = "";
    public string StoppingReason { get; set; } = "";
    public DosyGaussianField ParentField { get; set; } = new DosyGaussianField();
    public string Notice { get; set; } =
        "Observed-domain censored approximation, not a new inverse map or chemical population. " +
        "Each added base belongs to one original unsupported ppm cell, its observed endpoint maximum " +
        "and measured inward half decline; it is zero beyond its first measured valley and outside " +
        "that cell. Width is a one-sided descriptive scale, not symmetric FWHM or full polydispersity. " +
        "All parent shapes and histories are retained; original data, axes, factors and 6%/1.2% criteria " +
        "are unchanged. Unknown exterior tails and noise remain unknown.";

    /// <summary>Concise supplementary summary; never a species identification or fitting statement.</summary>
    public string Describe(string language = "es") =>
        language == "es"
        ? $"Soporte observado V7: {RetainedParentSlots} formas previas y {AddedSlots} bases propuestas de soporte observado; candidato adoptado={CandidateAdopted}. " +
          $"Error global/pico final={Final.RelativeError.ToString("P3", CultureInfo.GetCultureInfo("es-ES"))}/" +
          $"{Final.PositivePeakResidual.ToString("P3", CultureInfo.GetCultureInfo("es-ES"))}. " +
          "Cierre interior o censura de borde registrados por separado; no se completa una cola exterior ni se identifican especies."
        : $"Observed support V7: {RetainedParentSlots} previous shapes and {AddedSlots} proposed observed-support bases; candidate adopted={CandidateAdopted}. " +
          $"Final global/peak error={Final.RelativeError.ToString("P3", CultureInfo.GetCultureInfo("en-US"))}/" +
          $"{Final.PositivePeakResidual.ToString("P3", CultureInfo.GetCultureInfo("en-US"))}. " +
          "Interior closure and boundary censoring are separately recorded; no exterior tail completion or species identification.";
}
