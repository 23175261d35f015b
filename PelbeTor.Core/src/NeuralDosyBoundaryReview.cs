/*
 * Describes a neural DOSY boundary-review result as an immutable record: init-only properties
 * carry provenance hashes, calibration factors, acquisition count, geometry and per-column data,
 * while getter-only properties always report that nothing was accepted, recalculated or refitted.
 */
namespace PelbeTor.Core;

/// <summary>
/// Closed, fixed-amplitude algebraic beyond-boundary supplement for an existing neural spectrum.
/// It adds no signed observations, refits no coefficients and does not recalculate maps.
/// </summary>
public sealed record NeuralDosyBoundaryReview
{
    /// <summary>
    /// Schema, Protocol and Status start at fixed defaults, but an object initializer can replace
    /// them.
    /// </summary>
    public string Schema { get; init; } = "pelbetor.neural-dosy.boundary-review.v1";
    public string Protocol { get; init; } = "signed-shape-and-endpoint-geometry-v1";
    public string Status { get; init; } = "requires-review";
    public DateTimeOffset CreatedUtc { get; init; }
    /// <summary>
    /// String properties default to empty rather than null, so they are null only if an initializer
    /// passes null.
    /// </summary>
    public string Product { get; init; } = "";
    public string SourceLabel { get; init; } = "";
    public string Method { get; init; } = "";
    public string ResultKind { get; init; } = "";
    public string ParentRevisionSha256 { get; init; } = "";
    public string InputFingerprint { get; init; } = "";
    public string OutputSha256 { get; init; } = "";
    public string RefinementEvidenceSha256 { get; init; } = "";
    public string CoefficientsSha256 { get; init; } = "";
    /// <summary>Identifier of the adjacent boundary-interior evidence, not a scientific endorsement.</summary>
    public string EvidenceSha256 { get; init; } = "";
    public double ReferenceFactor { get; init; }
    public double TemperatureFactor { get; init; }
    public int AcquisitionCount { get; init; }
    /// <summary>
    /// Geometry stays null unless an initializer sets it; null! only silences the nullable warning.
    /// </summary>
    public NeuralDosyBoundaryGeometry Geometry { get; init; } = null!;
    /// <summary>
    /// Columns defaults to an empty array, so enumerating it works when no columns are given.
    /// </summary>
    public NeuralDosyBoundaryColumn[] Columns { get; init; } = Array.Empty<NeuralDosyBoundaryColumn>();
    /// <summary>
    /// These getter-only properties have no init accessor, so every instance returns the same
    /// constant values.
    /// </summary>
    public bool ScientificallyAccepted => false;
    public bool RecalculatedMaps => false;
    public bool RefittedObservations => false;
    public string ReferenceRole => "not-available-no-chemical-identity-inferred";

    /// <summary>
    /// Notice is rebuilt from constant text on each access and cannot vary per instance.
    /// </summary>
    public string Notice =>
        "Separate algebraic supplement, not a fit or an improved map. All original signed observations, " +
        "coefficients and calibration factors remain unchanged. A boundary grid coordinate is not an " +
        "identified diffusion coefficient. Kernel distances and fixed-coefficient counterfactuals do not " +
        "measure noise, establish identifiability or validate a chemical species. No molecular moments, " +
        "reference calibration or scientific acceptance. Reference identity is not inferred from ppm.";
}
