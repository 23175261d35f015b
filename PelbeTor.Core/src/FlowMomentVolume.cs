namespace PelbeTor.Core;

/// <summary>
///     One reviewed real flow observation as the second and time moments of its gradient waveform.
///     <paramref name="BSecondsPerM2" /> is integral g(t)^2 dt in s/m^2 and
///     <paramref name="FirstMomentSecondsPerM" /> is integral t g(t) dt in s/m.
/// </summary>
public sealed record FlowGridPoint(
    string Id,
    double BSecondsPerM2,
    double FirstMomentSecondsPerM,
    double Real,
    double Imaginary,
    double Sigma,
    double TimeSeconds,
    string Waveform,
    string Block);

/// <summary>
///     Reviewed complex flow measurements on a shared (b,m) lattice, with the sources and review
///     flags for encoding, normalization, noise, and phase.
/// </summary>
public sealed record FlowGridInput(
    string Schema,
    string Signal,
    string Preparation,
    string EncodingSource,
    bool EncodingReviewed,
    string NormalizationSource,
    bool NormalizationReviewed,
    bool NoiseReviewed,
    string PhaseSource,
    bool PhaseReviewed,
    FlowGridPoint[] Points,
    double MinimumD = .01,
    double MaximumD = 1d,
    int Bins = 96,
    double FastThresholdD = .15,
    double BandSigma = 3d)
{
    /// <summary>
    ///     The B/m grid schema identifier consumed by the real-acquisition path.
    /// </summary>
    public const string CurrentSchema = "resinatonce.ba-grid.v1";

    /// <summary>
    ///     Spacing of the bounds axis; logarithmic by default.
    /// </summary>
    public string AxisSpacing { get; init; } = "log";
}

/// <summary>
///     Empirical bounds on a dimensionless quantity <c>P = sum_j w_j(x) f_j</c>.
/// </summary>
public sealed record FlowBound(
    string Quantity,
    double Minimum,
    double Maximum,
    double[] MinimumWeights,
    double[] MaximumWeights);
