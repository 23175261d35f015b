/*
 * Holds a DOSY projection's component analysis as a snapshot that can be checked and exported: a
 * set of shared density arrays plus one record per fitted component with its own densities, cross
 * peaks and metrics. Structural checks, snapshot creation and export are all done by the static
 * DosyProjectionComponents helpers, which the set's methods forward to. Integrity rests on
 * PayloadSha256, which ties the snapshot to the model, map and revision that produced it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace PelbeTor.Core;

public sealed class DosyProjectionComponentSet
{
    /// <summary>
    /// Protocol tag written into every new set unless an initializer overrides it.
    /// </summary>
    public string Protocol { get; init; } = "pelbetor.projection-component-analysis.v1";
    public string SourceRevisionId { get; init; } = "";
    public string FitId { get; init; } = "";
    public string MapFingerprint { get; init; } = "";
    public string ProjectionFingerprint { get; init; } = "";
    public string AxisMode { get; init; } = "";
    public string SourceRepresentation { get; init; } = "";
    public double[] Axis { get; init; } = Array.Empty<double>();
    public double[] Ppm { get; init; } = Array.Empty<double>();
    public double[] WidthPpm { get; init; } = Array.Empty<double>();
    public double[] OriginalContinuousDensity { get; init; } = Array.Empty<double>();
    public double[] ActiveObservedDensity { get; init; } = Array.Empty<double>();
    public double[] TotalFittedDensity { get; init; } = Array.Empty<double>();
    public double[] SignedResidualDensity { get; init; } = Array.Empty<double>();
    public double[] UnassignedPositiveDensity { get; init; }
    public DosyProjectionComponent[] Components { get; init; } = Array.Empty<DosyProjectionComponent>();
    /// <summary>
    /// The only settable property; ValidateAgainst matches it against the hash of a freshly created
    /// set.
    /// </summary>
    public string PayloadSha256 { get; set; } = "";

    public DosyProjectionComponentSet() { }

    public void Validate() => DosyProjectionComponents.Validate(this);

    /// Rejects a structurally perfect component folder whose contents belong
    /// to a different fit, spectrum choice, mapping or saved projection.
    public void ValidateAgainst(DosyProjectionModel model, DosyMapResult map,
                                DosyGaussianField? field = null)
    {
        Validate();
        // Rebuilds the expected set from the supplied model and map, reusing this set's own
        // SourceRevisionId, so a mismatch means different inputs rather than a different revision
        // label.
        var expected = DosyProjectionComponents.Create(model, map, SourceRevisionId, field);
        if (PayloadSha256 != expected.PayloadSha256)
            throw new InvalidDataException(
                "Component snapshot belongs to another saved fit, map or revision.");
    }

    /// <summary>
    /// Export options pass straight through; when annotations are given, they are matched to
    /// components by EntityId.
    /// </summary>
    public Task<string> ExportAsync(string newFolder, string language,
        string? componentId = null,
        IReadOnlyList<DosyProjectionComponentAnnotation>? annotations = null,
        System.Threading.CancellationToken ct = default)
        => DosyProjectionComponents.ExportAsync(this, newFolder, language, componentId,
            annotations, ct);
}

public sealed record DosyProjectionComponent(
    string EntityId, int Number, string BandId, string Kind,
    BandPresentation Presentation, DosyProjectionBandEvidence Evidence,
    double[] ModelDensity, double[] AssignedDensity, double[] RemainingModelDensity,
    DosyCrossPeak[] CrossPeaks, DosyProjectionComponentMetrics Metrics)
{
    public double[] AssignedPpmSignal { get; init; }
    /// <summary>
    /// The model definition is left out of serialized JSON whenever it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DosyProjectionBand? ModelDefinition { get; init; }
}

/// <summary>
/// Nullable fields stay null where a value cannot be derived, while the boolean flags mark
/// censoring, boundary and overlap conditions.
/// </summary>
public sealed record DosyProjectionComponentMetrics(
    double? FittedCenter, double? MatchedOriginalMaximum,
    double? NearestOriginalMaximum, double? ModelFwhmLog10,
    double? ModelHalfHeightLowerQ, double? ModelHalfHeightUpperQ,
    double FittedSignalArea, double? AssignedSignalArea,
    double? ObservedSupportMeanQ, bool LeftCensored, bool RightCensored,
    bool Boundary, bool Overlap, bool AssignedAvailable);

public sealed record DosyProjectionComponentAnnotation(
    string EntityId, string DisplayName, string Notes);
