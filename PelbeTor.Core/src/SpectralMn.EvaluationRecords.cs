using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml.Schema;
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

/// <summary>One predicted or intervalled Mn evaluation row.</summary>
public sealed record SpectralMnEvaluationPoint(
    string Id,
    string Role,
    string Group,
    double ReferenceMnGPerMol,
    double? PredictedMnGPerMol,
    double? ErrorGPerMol,
    string State,
    double? LowerMnGPerMol,
    double? UpperMnGPerMol,
    double? ReferenceStandardUncertaintyGPerMol,
    string Notice);

/// <summary>One contiguous positive- or negative-coefficient ppm region.</summary>
public sealed record SpectralMnPredictiveRegion(
    double MinimumPpm,
    double MaximumPpm,
    double SignedCoefficientSum,
    double AbsoluteCoefficientSum,
    string Meaning);

/// <summary>Training-only preprocessing and parsimony choices applied unchanged to held-out data.</summary>
public sealed record SpectralMnPreprocessing
{
    /// <summary>
    /// Ascending ppm axis shared by every array here: FeatureIndices index into it, and the
    /// full-axis alignment reference runs over the same support. Arrays default to empty rather
    /// than null, so an unset instance has zero features instead of throwing on access.
    /// </summary>
    public double[] CanonicalAscendingPpm { get; init; } = Array.Empty<double>();

    /// <summary>Full-axis training-only shift-to-align reference.</summary>
    public double[] TrainingAlignmentReference { get; init; } = Array.Empty<double>();

    /// <summary>Canonical axis indices used as regression features.</summary>
    public int[] FeatureIndices { get; init; } = Array.Empty<int>();

    /// <summary>Training-only centre for every regression/prediction feature.</summary>
    public double[] TrainingFeatureMean { get; init; } = Array.Empty<double>();

    /// <summary>Training-only per-feature scale divided after centring; 1 when AutoScale is false.</summary>
    public double[] TrainingFeatureScale { get; init; } = Array.Empty<double>();

    /// <summary>Training-chosen shifts of the whole spectrum axis; 0 when Align is false.</summary>
    public int[] TrainingAlignmentShifts { get; init; } = Array.Empty<int>();

    /// <summary>none or per-spectrum-l2.</summary>
    public string Normalization { get; init; } = "none";

    /// <summary>
    /// When false, TrainingFeatureScale holds 1 for every feature, so the division after centring
    /// leaves values unchanged. Keep the flag and the stored scale consistent; the scale array is
    /// what gets applied to held-out data.
    /// </summary>
    public bool AutoScale { get; init; }

    /// <summary>Whether spectra are shift-aligned to the training reference before scaling.</summary>
    public bool Align { get; init; }

    /// <summary>Upper bound on the shift search (bins) used when Align is true.</summary>
    public int MaximumAlignmentBins { get; init; }

    /// <summary>
    /// Fixed on training data like every other member here and reused as stored on held-out
    /// samples. It is not re-derived from the data being predicted.
    /// </summary>
    public double VarianceFraction { get; init; }

    /// <summary>training-only.</summary>
    public string FitScope { get; init; } = "training-only";

    /// <summary>endpoint-held; no Fourier wrap-around.</summary>
    public string AlignmentPadding { get; init; } = "endpoint-held; no Fourier wrap-around";

    /// <summary>Declares how alignment, normalization and feature regions relate to the ppm axis.</summary>
    public string InfluenceScope { get; init; } =
        "Alignment and optional per-spectrum L2 normalization use the full frozen ppm support; regression features are selected only within declared regions. Regions are not isolated causal effects.";
}
