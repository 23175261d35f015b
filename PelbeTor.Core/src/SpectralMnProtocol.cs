/*
 * Three init-only records carry the data for a spectral Mn model: the temperature and
 * concentration domain with its regions, one sample with its spectrum, reference Mn value and
 * conditions, and one candidate model's settings. They hold values and defaults only, with no
 * checks of their own.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Vec = System.Collections.Immutable.ImmutableArray<double>;

namespace PelbeTor.Core;

public sealed record SpectralMnDomain
{
    /// <summary>
    /// Minimum and maximum are independent properties, and nothing here requires the minimum to be
    /// below the maximum.
    /// </summary>
    public double MinimumTemperatureK { get; init; }

    public double MaximumTemperatureK { get; init; }

    public double MinimumConcentration { get; init; }

    public double MaximumConcentration { get; init; }

    public string ConcentrationUnit { get; init; } = "mg/mg";

    public SpectralMnRegion[] Regions { get; init; } = [];

    public string Evidence { get; init; } = "";

    public double MaximumStandardizedDistanceMultiplier { get; init; } = 2.0;
}

public sealed record SpectralMnSample
{
    public string Id { get; init; } = "";

    public string PreparationId { get; init; } = "";

    public string SynthesisId { get; init; } = "";

    public string LotId { get; init; } = "";

    public string PopulationId { get; init; } = "";

    public string Role { get; init; } = "development";

    /// <summary>
    /// Ppm and SignedSpectrum both default to empty arrays, and nothing here makes their lengths
    /// match.
    /// </summary>
    public double[] Ppm { get; init; } = [];

    public double[] SignedSpectrum { get; init; } = [];

    public string SpectrumHash { get; init; } = "";

    public double Mn { get; init; }

    /// <summary>
    /// Nullable, so a missing uncertainty differs from zero, while Mn has no such marker and
    /// defaults to 0.
    /// </summary>
    public double? MnStandardUncertainty { get; init; }

    public string IndependentReferenceMethod { get; init; } = "";

    public string ReferenceOrigin { get; init; } = "independent-reference";

    public string Origin { get; init; } = "experimental";

    public string ReferenceEvidence { get; init; } = "";

    public string ReferenceUncertaintyEvidence { get; init; } = "";

    public bool ReferenceIndependentOfDiffusion { get; init; }

    public double TemperatureK { get; init; }

    public double Concentration { get; init; }

    public string SourceEvidence { get; init; } = "";
}

public sealed record SpectralMnCandidate
{
    public string Id { get; init; } = "pls-2";

    public string Method { get; init; } = "pls1";

    /// <summary>
    /// A with expression can copy a candidate with other settings and leave the original unchanged.
    /// </summary>
    public int Components { get; init; } = 2;

    public double RidgePenalty { get; init; } = 1e-1;

    public string Normalization { get; init; } = "none";

    public bool AutoScale { get; init; } = true;

    public bool Align { get; init; }

    public int MaximumAlignmentBins { get; init; } = 2;

    public double VarianceFraction { get; init; } = 1.0;
}
