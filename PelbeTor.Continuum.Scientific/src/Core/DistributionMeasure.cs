/*
 * Holds a binned distribution over one positive axis: nullable bin centers and edges, nonnegative
 * values, and declared units, response basis and representation (integrated bin amplitudes, or
 * linear or log10 densities). FromIntegrated builds one from finite centers and bin integrals,
 * inferring edges when none are given. Validate enforces the structural rules, and every public
 * operation and every derived instance passes through it. GetIntegratedWeights turns densities
 * back into bin integrals, and ToRepresentation, Transform, Reversed and Moments all start from
 * those integrals. Moments computes the mode and weighted coordinate means with mantissa/exponent
 * arithmetic so extreme values stay representable, and Describe renders both threshold variants as
 * text.
 */
using System.Globalization;
using System.IO;

namespace PelbeTor.Core;

/// <summary>
/// Finite-volume distribution of one scalar axis capturing the amplitude in each bin.
/// It records the contract; it does not silently calibrate a response, invent geometry,
/// fabricate a density on missing support or assign a molecular-weight basis.
/// </summary>
public sealed class DistributionMeasure
{
    /// <summary>
    /// Validate rejects any instance whose Schema differs from this constant.
    /// </summary>
    public const string Protocol = "pelbetor.distribution-measure.v1";
    public string Schema { get; init; } = Protocol;

    /// <summary>
    /// Defaults to a fresh GUID in "N" format (32 hex digits, no hyphens); Copy and Transform store
    /// it as SourceRevision on what they derive.
    /// </summary>
    public string Revision { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Moments treats "M", "mass" or "molecular-weight" (case-insensitive) as a mass axis; any
    /// other quantity leaves Mn, Mw and PDI unset.
    /// </summary>
    public string Quantity { get; init; } = "D";

    // The default coordinate is D in units of 1e-9 m²/s.
    public string AxisUnit { get; init; } = "1e-9 m2/s";

    public string AmplitudeUnit { get; init; } = "arbitrary-response";

    /// <summary>
    /// Validate accepts only number, mass, mass_assumed or unknown; Moments uses it to decide which
    /// coordinate mean is Mn and which is Mw.
    /// </summary>
    public string ResponseBasis { get; init; } = "unknown";

    /// <summary>
    /// bin-amplitude stores integrals directly; linear-density and log10-density store each
    /// integral divided by the bin width in the coordinate or in its log10.
    /// </summary>
    public string Representation { get; init; } = "bin-amplitude";

    /// <summary>
    /// A null center marks a bin whose coordinate is unsupported, for example one that Transform
    /// mapped to a nonfinite or nonpositive value.
    /// </summary>
    private readonly double?[] _centers = [];

    public double?[] Centers
    {
        // Both getter and init clone, so neither the caller's array nor a returned array aliases
        // internal storage; a null init becomes an empty array, which Validate rejects as a length
        // mismatch or an empty distribution.
        get => (double?[])_centers.Clone();
        init => _centers = value is null ? [] : (double?[])value.Clone();
    }

    private readonly double?[] _lowerEdges = [];

    public double?[] LowerEdges
    {
        get => (double?[])_lowerEdges.Clone();
        init => _lowerEdges = value is null ? [] : (double?[])value.Clone();
    }

    private readonly double?[] _upperEdges = [];

    public double?[] UpperEdges
    {
        get => (double?[])_upperEdges.Clone();
        init => _upperEdges = value is null ? [] : (double?[])value.Clone();
    }

    /// <summary>
    /// The length of this array is the bin count that Validate requires of centers and both edge
    /// arrays.
    /// </summary>
    private double[] _values = [];

    public double[] Values
    {
        get => (double[])_values.Clone();
        init => _values = value is null ? [] : (double[])value.Clone();
    }

    /// <summary>
    /// Validate requires this to equal FindOrientation of the centers, so derived instances
    /// recompute it instead of copying it.
    /// </summary>
    public string Orientation { get; init; } = "ascending";

    public string BinGeometryProtocol { get; init; } = "unspecified";

    public string Operation { get; init; } = "integrated-bin capture; no calibration applied by this contract";

    /// <summary>
    /// A fraction of the largest integrated bin weight, defaulting to 0; Validate keeps it finite
    /// and within [0,1].
    /// </summary>
    public double MomentRelativeThreshold { get; init; }

    /// <summary>
    /// Set only by Copy and Transform, to the instance they derive from; null on instances built by
    /// FromIntegrated.
    /// </summary>
    public string? SourceRevision { get; init; }

    public string? SourceQuantity { get; init; }

    public string? SourceAxisUnit { get; init; }

    /// <summary>
    /// On a valid instance every non-null center is positive, so this lists all mapped bins; for
    /// example, centers [null, 2, 5] give [1, 2].
    /// </summary>
    public int[] DomainSupportIndices =>
        Enumerable.Range(0, _centers.Length).Where(i => _centers[i] is > 0).ToArray();

    public int[] MomentSupportIndices
    {
        get
        {
            // GetIntegratedWeights validates first, so an invalid instance throws here, and Max
            // never sees an empty array. Bins need a center, positive weight and weight at least
            // threshold times maximum: weights [1, 4, 10] at threshold 0.2 give cutoff 2 and keep
            // indices 1 and 2. Even at threshold 0, zero-weight bins stay out.
            double[] w = GetIntegratedWeights();
            double maximum = w.Max();
            return Enumerable.Range(0, w.Length)
                .Where(i => _centers[i] is > 0 && w[i] > 0 && w[i] >= MomentRelativeThreshold * maximum)
                .ToArray();
        }
    }

    /// <summary>
    /// For example, AmplitudeUnit "a" with the default axis unit gives "a / (1e-9 m2/s)" for
    /// linear-density and "a / log10(D/[1e-9 m2/s])" for log10-density.
    /// </summary>
    public string ValueUnit => Representation switch
    {
        "linear-density" => $"{AmplitudeUnit} / ({AxisUnit})",
        "log10-density" => $"{AmplitudeUnit} / log10({Quantity}/[{AxisUnit}])",
        _ => AmplitudeUnit,
    };

    /// <summary>
    /// The weights are bin integrals and the result keeps the default bin-amplitude representation;
    /// binCoordinate matters only when edges are inferred.
    /// </summary>
    public static DistributionMeasure FromIntegrated(
        double[] centers,
        double[] weights,
        string quantity,
        string axisUnit,
        string amplitudeUnit,
        string responseBasis,
        double relativeThreshold,
        string binCoordinate = "log10",
        double[]? lowerEdges = null,
        double[]? upperEdges = null)
    {
        ArgumentNullException.ThrowIfNull(centers); ArgumentNullException.ThrowIfNull(weights);
        if (binCoordinate is not ("log10" or "linear"))
            throw new InvalidDataException("Bin coordinate must be log10 or linear.");
        if ((lowerEdges is null) != (upperEdges is null))
            throw new InvalidDataException("Both lower and upper bin edges are required together.");
        // Nonfinite centers are converted to null and then rejected, so a new distribution starts
        // with every center supported.
        double?[] c = centers.Select(FiniteOrNull).ToArray();
        if (c.Any(v => v is null)) throw new InvalidDataException("Initial centers must be finite; unsupported transformed coordinates are recorded as null only by Transform.");
        double?[] lo; double?[] hi; string geometry;
        // Supplied edges are not checked against the center count here; Validate catches length
        // mismatches. Nonfinite supplied edges become null.
        if (lowerEdges is not null && upperEdges is not null) { lo = lowerEdges.Select(FiniteOrNull).ToArray(); hi = upperEdges.Select(FiniteOrNull).ToArray(); geometry = "explicit finite-volume bounds supplied; not inferred from transformed centers"; }
        else { (lo, hi) = InferEdges(c, binCoordinate); geometry = c.Length < 2 ? "single-bin bounds unavailable; width not invented" : binCoordinate == "log10" ? "inferred log10 half-spacing; end half-spacing extrapolation; numerical geometry, not experimental resolution" : "inferred linear midpoints; end half-spacing extrapolation clipped at zero; numerical geometry, not experimental resolution"; }
        // FindOrientation throws here on nonmonotone or duplicate centers, before Validate runs;
        // the weights are cloned by the Values init.
        var result = new DistributionMeasure { Quantity = quantity, AxisUnit = axisUnit, AmplitudeUnit = amplitudeUnit, ResponseBasis = responseBasis, Centers = c, LowerEdges = lo, UpperEdges = hi, Values = weights, Orientation = FindOrientation(c), BinGeometryProtocol = geometry, MomentRelativeThreshold = relativeThreshold };
        result.Validate();
        return result;
    }

    /// <summary>
    /// Throws InvalidDataException at the first broken rule. Object initializers can combine any
    /// property values, so each public operation calls this before trusting the arrays.
    /// </summary>
    public void Validate()
    {
        if (Schema != Protocol || string.IsNullOrWhiteSpace(Revision)) throw new InvalidDataException("Unsupported distribution schema or missing revision.");
        if (string.IsNullOrWhiteSpace(Quantity) || string.IsNullOrWhiteSpace(AxisUnit) || string.IsNullOrWhiteSpace(AmplitudeUnit) || string.IsNullOrWhiteSpace(BinGeometryProtocol)) throw new InvalidDataException("Quantity, units and bin geometry protocol must be declared.");
        if (ResponseBasis is not ("number" or "mass" or "mass_assumed" or "unknown")) throw new InvalidDataException("Unknown response basis.");
        if (Representation is not ("bin-amplitude" or "linear-density" or "log10-density")) throw new InvalidDataException("Unknown distribution representation.");
        if (!double.IsFinite(MomentRelativeThreshold) || MomentRelativeThreshold < 0 || MomentRelativeThreshold > 1) throw new InvalidDataException("Moment threshold must be a finite fraction in [0,1].");
        int count = _values.Length; if (count == 0 || _centers.Length != count || _lowerEdges.Length != count || _upperEdges.Length != count) throw new InvalidDataException("Centers, bounds and values must have the same nonzero length.");
        if (_values.Any(v => !double.IsFinite(v) || v < 0)) throw new InvalidDataException("Distribution amplitudes/densities must be finite and nonnegative.");
        // Edges may be zero, which lets linear inference clip the first boundary to 0; centers
        // must be strictly positive, as checked next.
        if (_centers.Concat(_lowerEdges).Concat(_upperEdges).Any(v => v is not null && (!double.IsFinite(v.Value) || v.Value < 0))) throw new InvalidDataException("Supported axis coordinates must be finite and nonnegative; unsupported coordinates use null.");
        if (_centers.Any(v => v is not null && v.Value <= 0)) throw new InvalidDataException("Supported bin centers must be positive.");
        if (Orientation != FindOrientation(_centers)) throw new InvalidDataException("Declared orientation differs from the complete indexed axis.");
        for (int i = 0; i < count; i++)
        {
            if (_lowerEdges[i] is not null && _upperEdges[i] is not null)
            {
                // Width and containment are checked only where both edges exist; a center equal to
                // either edge still counts as inside.
                if (_upperEdges[i]!.Value <= _lowerEdges[i]!.Value) throw new InvalidDataException("Bin bounds must have strictly positive linear width.");
                if (_centers[i] is not null && (_centers[i]!.Value < _lowerEdges[i]!.Value || _centers[i]!.Value > _upperEdges[i]!.Value))
                    throw new InvalidDataException("A supported center must lie within its supplied bin bounds.");
            }
            // Called only for its exceptions: a positive density bin must have a center, both
            // edges and a finite positive width, and log10 also needs both edges above zero.
            // Zero-valued bins may lack bounds.
            if (Representation != "bin-amplitude" && _values[i] > 0) Width(i, Representation);
        }
        // Supplied finite-volume bins must be disjoint when stored in the declared axis order; gaps are allowed,
        // double-counted support is not (including identical duplicate bounds).
        int? previousWithBounds = null;
        for (int i = 0; i < count; i++) if (_lowerEdges[i] is not null && _upperEdges[i] is not null)
        {
            if (previousWithBounds is int previous)
            {
                // Ascending order compares the previous upper edge with the current lower edge;
                // descending order uses the mirrored pair. With ascending bins [1,2] then [2,3], 2
                // > 2 + tolerance is false, so touching bins pass.
                double overlapUpper = Orientation == "descending" ? _upperEdges[i]!.Value : _upperEdges[previous]!.Value;
                double overlapLower = Orientation == "descending" ? _lowerEdges[previous]!.Value : _lowerEdges[i]!.Value;
                // The tolerance is 1e-12 of the larger magnitude; the 1e-300 floor keeps it
                // positive when both edges are zero.
                double tolerance = 1.0e-12 * Math.Max(1.0e-300, Math.Max(Math.Abs(overlapUpper), Math.Abs(overlapLower)));
                // With fewer than two supported centers the order is undetermined, so a general
                // interval intersection test is used instead.
                bool overlaps = Orientation == "undetermined"
                    ? Math.Min(_upperEdges[i]!.Value, _upperEdges[previous]!.Value) > Math.Max(_lowerEdges[i]!.Value, _lowerEdges[previous]!.Value) + tolerance
                    : overlapUpper > overlapLower + tolerance;
                if (overlaps) throw new InvalidDataException("Indexed finite-volume bins overlap or conflict with the declared orientation; explicit gaps are allowed, double-counted support is not.");
            }
            previousWithBounds = i;
        }
        // Integrated amplitude must be a finite nonnegative sum; checking it here
        // protects moments, transform and invocation from a hidden distribution overflow.
        _ = SumFinite(Representation == "bin-amplitude" ? _values : IntegratedDensityWeights());
    }

    /// <summary>
    /// Returns a new array on each call, so callers may modify it.
    /// </summary>
    public double[] GetIntegratedWeights()
    {
        Validate();
        if (Representation == "bin-amplitude") return (double[])_values.Clone();
        double[] result = IntegratedDensityWeights();
        // Called only so that a nonfinite total throws.
        SumFinite(result);
        return result;
    }

    /// <summary>
    /// Multiplies each nonzero density by its bin width; for example, a log10 density of 2 on bin
    /// [1,10] (width 1) gives an integral of 2. Zero values skip Width and so need no bounds, and a
    /// positive product that underflows to 0 throws rather than losing amplitude.
    /// </summary>
    private double[] IntegratedDensityWeights()
    {
        double[] weights = new double[_values.Length];
        for (int i = 0; i < weights.Length; i++) if (_values[i] != 0)
            {
                weights[i] = _values[i] * Width(i, Representation);
                if (!double.IsFinite(weights[i]) || weights[i] == 0)
                    throw new InvalidDataException("Positive density has an unrepresentable bin integral (overflow/underflow); amplitude must not be silently lost.");
            }
        return weights;
    }

    /// <summary>
    /// Conversion always goes through integrals: a linear density of 1 on bin [1,10] gives an
    /// integral of 9 and a log10 density of 9. Width uses the target representation, so converting
    /// to log10-density throws for a positive bin whose lower edge is 0.
    /// </summary>
    public DistributionMeasure ToRepresentation(string representation)
    {
        if (representation is not ("bin-amplitude" or "linear-density" or "log10-density")) throw new InvalidDataException("Unknown distribution representation.");
        double[] weights = (double[])GetIntegratedWeights().Clone();
        if (representation != "bin-amplitude")
            for (int i = 0; i < weights.Length; i++) if (weights[i] > 0)
                {
                    weights[i] /= Width(i, representation);
                    if (!double.IsFinite(weights[i]) || weights[i] == 0)
                        throw new InvalidDataException("Density overflow/underflow; retain the integrated-bin representation instead of losing a positive amplitude.");
                }
        return Copy(weights, representation, _centers, _lowerEdges, _upperEdges, "representation conversion; finite-volume Jacobian only for densities");
    }

    /// <summary>
    /// Maps every center and edge through map, keeps the bin integrals, and recomputes a density
    /// only on the mapped bounds. Values stay in index order, so a decreasing map yields a
    /// descending axis rather than a re-sorted one.
    /// </summary>
    public DistributionMeasure Transform(Func<double, double> map, string targetQuantity, string targetUnit, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(map); ct.ThrowIfCancellationRequested(); var weights = GetIntegratedWeights();
        double?[] center = new double?[_centers.Length], lo = new double?[center.Length], hi = new double?[center.Length];
        for (int i = 0; i < center.Length; i++)
        {
            // Bin geometry must remain cancellable on long grids; without these
            // checks only the integration loops below would stop on cancellation.
            ct.ThrowIfCancellationRequested();
            // Centers must map to finite positive values and edges to finite nonnegative ones, or
            // they become null. If only one edge maps, both stay null because lo and hi start
            // null.
            center[i] = SafeMap(_centers[i], true); var a = SafeMap(_lowerEdges[i]); var b = SafeMap(_upperEdges[i]);
            // Min and Max restore lower-below-upper ordering when the map reverses direction.
            if (a is not null && b is not null) { lo[i] = Math.Min(a.Value, b.Value); hi[i] = Math.Max(a.Value, b.Value); }
        }
        // The density form survives only if every positive bin has a mapped center and strictly
        // ordered bounds, with a positive lower bound for log10; otherwise the whole result
        // becomes bin-amplitude and Operation records the fallback.
        bool coordinateDensityAvailable = Enumerable.Range(0, weights.Length).All(i =>
            weights[i] == 0 || (center[i] is not null && lo[i] is not null && hi[i] is not null && hi[i] > lo[i]
                && (Representation == "linear-density" || lo[i] > 0)));
        string representation = Representation == "bin-amplitude" || !coordinateDensityAvailable
            ? "bin-amplitude" : Representation;
        double[] transformed = (double[])weights.Clone();
        if (representation != "bin-amplitude")
            for (int i = 0; i < transformed.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                if (transformed[i] == 0) continue;
                // Width is computed from the new bounds here because Width reads this instance's
                // own edges.
                double width = representation == "linear-density"
                    ? hi[i]!.Value - lo[i]!.Value : Math.Log10(hi[i]!.Value) - Math.Log10(lo[i]!.Value);
                transformed[i] /= width;
                if (!double.IsFinite(transformed[i]) || transformed[i] == 0)
                    throw new InvalidDataException("Transformed density overflow/underflow; retain integrated bins instead of losing a positive amplitude.");
            }
        // Validate, through FindOrientation, throws if the mapped centers are not strictly
        // monotone, for example under a nonmonotone map.
        var result = new DistributionMeasure { Quantity = targetQuantity, AxisUnit = targetUnit, AmplitudeUnit = AmplitudeUnit, ResponseBasis = ResponseBasis, Representation = representation, Centers = center, LowerEdges = lo, UpperEdges = hi, Values = transformed, Orientation = FindOrientation(center), BinGeometryProtocol = "transformed source bounds; " + BinGeometryProtocol, MomentRelativeThreshold = MomentRelativeThreshold, SourceRevision = Revision, SourceQuantity = Quantity, SourceAxisUnit = AxisUnit, Operation = "complete-axis supplied mapping; bin integrals preserved; unsupported coordinates explicit; no calibration inferred" + (Representation != "bin-amplitude" && !coordinateDensityAvailable ? "; source density representation unavailable on transformed support: explicit bin-amplitude fallback" : "") };
        result.Validate();
        ct.ThrowIfCancellationRequested();
        return result;

        double? SafeMap(double? coordinate, bool isCenter = false)
        {
            // Shares map and ct with the enclosing method and checks cancellation once per
            // coordinate.
            ct.ThrowIfCancellationRequested(); if (coordinate is null) return null; double value = map(coordinate.Value);
            return double.IsFinite(value) && (isCenter ? value > 0 : value >= 0) ? value : null;
        }
    }

    /// <summary>
    /// Reverses values, centers and both edge arrays together so each bin keeps its amplitude and
    /// bounds; Copy then recomputes the orientation, for example ascending to descending, and the
    /// disjointness check uses the mirrored edge pair.
    /// </summary>
    public DistributionMeasure Reversed()
    {
        Validate();
        return Copy(
            [.. _values.AsEnumerable().Reverse()],
            Representation,
            [.. _centers.AsEnumerable().Reverse()],
            [.. _lowerEdges.AsEnumerable().Reverse()],
            [.. _upperEdges.AsEnumerable().Reverse()],
            "indexed axis orientation reversal; all bins and integrals retained");
    }

    public DistributionMomentSummary Moments(double? threshold = null)
    {
        // An explicit argument overrides the stored threshold without changing it; Describe passes
        // 0 to include every positive bin.
        double t = threshold ?? MomentRelativeThreshold;
        if (!double.IsFinite(t) || t < 0 || t > 1)
            throw new InvalidDataException("Moment threshold must be a finite fraction in [0,1].");
        double[] weights = GetIntegratedWeights();
        double total = SumFinite(weights);
        double maximum = weights.Max();
        // Unlike MomentSupportIndices, this support does not require a center, so the retained
        // amount can include unmapped bins.
        int[] support = Enumerable.Range(0, weights.Length)
            .Where(i => weights[i] > 0 && weights[i] >= t * maximum).ToArray();
        double retained = SumFinite(support.Select(i => weights[i]));
        int[] mapped = support.Where(i => _centers[i] != null).ToArray();
        double mappedAmplitude = SumFinite(mapped.Select(i => weights[i]));
        // Domain amplitude counts every mapped bin, ignoring the threshold.
        double domainAmplitude = SumFinite(Enumerable.Range(0, weights.Length)
            .Where(i => _centers[i] != null).Select(i => weights[i]));
        double? mode = null, number = null, numberInverse = null, natural = null, mass = null, pdi = null;
        if (mappedAmplitude > 0)
        {
            // The mode is the mapped bin with the largest weight; on ties the smaller center wins.
            int modeIndex = mapped.OrderByDescending(i => weights[i]).ThenBy(i => _centers[i]!.Value).First();
            mode = _centers[modeIndex]!.Value;
            // number becomes Σw·x/Σw, the weighted mean, and numberInverse becomes Σw/Σ(w/x), the
            // weighted harmonic mean. With weights [1,1] at centers [1,3] these are 2 and
            // 2/(1+1/3) = 1.5.
            var mass1 = CoordinateSum(mapped, weights, 1);
            var total0 = ScaledPositive.From(mappedAmplitude);
            number = PositiveRatio(mass1, total0);
            numberInverse = PositiveRatio(total0, CoordinateSum(mapped, weights, -1));
            bool massBasis = Quantity.Equals("M", StringComparison.OrdinalIgnoreCase) || Quantity.Equals("mass", StringComparison.OrdinalIgnoreCase) || Quantity.Equals("molecular-weight", StringComparison.OrdinalIgnoreCase);
            // Under mass response, Mn is the harmonic mean and Mw the arithmetic mean; in the
            // example, 1.5 and 2. Under number response, Mn is the mean and Mw is Σw·x²/Σw·x =
            // 10/4 = 2.5, giving PDI 1.25.
            if (massBasis && ResponseBasis is "mass" or "mass_assumed") { natural = numberInverse; mass = number; }
            if (massBasis && ResponseBasis == "number") { natural = number; mass = PositiveRatio(CoordinateSum(mapped, weights, 2), mass1); }
            if (natural is not null && mass is not null) { if (natural > 0) pdi = FiniteOrNull(mass.Value / natural.Value); }
        }
        string notice = ResponseBasis switch
        {
            "number" => "Declared number weighting: Mn = <M>; Mw = <M²>/<M>. This declaration is not validated by a diffusion fit.",
            "mass" => "Declared mass weighting: Mn = 1/<1/M>; Mw = <M>. This declaration is not validated by a diffusion fit.",
            "mass_assumed" => "Response assumed proportional to mass: Mn, Mw and PDI are apparent descriptors, not experimentally validated mass fractions.",
            _ => "Unknown response weighting: response-weighted descriptors only; Mn, Mw and PDI are unavailable, not silently assigned a mass basis.",
        };
        notice += " Moments use integrated bin amplitudes, not density heights; support threshold >= "
            + t.ToString("G17", CultureInfo.InvariantCulture) + " of maximum integrated bin amplitude.";
        // Reached when a positive mapped amplitude still produced a null moment because
        // PositiveRatio over- or underflowed; the Mw check applies only to the quantity "M".
        if (mappedAmplitude > 0 && (number is null || numberInverse is null || (Quantity.Equals("M", StringComparison.OrdinalIgnoreCase) && ResponseBasis == "number" && mass is null)))
            notice += " An unrepresentable positive coordinate moment is unavailable, not silently rounded to zero; retained amplitudes are unchanged.";
        // A smaller domain amplitude means some positive weight sits on bins with null centers.
        if (domainAmplitude < total) notice += " Unmapped integrated amplitude is retained in the contract but excluded from coordinate moments; review domain coverage.";
        if (Enumerable.Range(0, weights.Length).Any(i => weights[i] > 0 && (_lowerEdges[i] is null || _upperEdges[i] is null)))
            notice += " Domain amplitude coverage refers to mapped centers; unsupported bin bounds remain explicit and cannot be used to invent a density.";
        // Status is "no-signal" when every weight is zero and "no-domain-support" when signal
        // exists but no mapped bin passes the threshold; fractions are reported as 0 rather than
        // divided by a zero total.
        return new DistributionMomentSummary(mode, number, numberInverse, natural, mass, pdi, total, retained, total > 0 ? retained / total : 0, total > 0 ? domainAmplitude / total : 0, mapped.Length, t, ResponseBasis, notice, total == 0 ? "no-signal" : mappedAmplitude == 0 ? "no-domain-support" : "computed") { MomentAmplitude = mappedAmplitude, MomentAmplitudeFraction = total > 0 ? mappedAmplitude / total : 0 };
    }

    /// <summary>
    /// Runs Moments twice, at the declared threshold and at 0, and chooses Spanish text when
    /// language starts with "es", the default. Numbers use G8 in the invariant culture, while the
    /// P2 percentages follow the current culture.
    /// </summary>
    public string Describe(string language = "es")
    {
        var complete = Moments();
        var laboratory = Moments(0);
        bool es = language.StartsWith("es", StringComparison.OrdinalIgnoreCase);
        string N(double? v) => v?.ToString("G8", CultureInfo.InvariantCulture) ?? (es ? "no disponible" : "unavailable");
        string notice = (ResponseBasis switch
        {
            "number" => "Ponderación numérica declarada: Mn = <M>; Mw = <M²>/<M>. El ajuste de difusión no valida esta declaración.",
            "mass" => "Ponderación másica declarada: Mn = 1/<1/M>; Mw = <M>. El ajuste de difusión no valida esta declaración.",
            "mass_assumed" => "Se supone respuesta proporcional a masa: Mn, Mw y PDI son descriptores aparentes, no fracciones másicas validadas experimentalmente.",
            _ => "Ponderación de respuesta desconocida: sólo descriptores ponderados por respuesta; Mn, Mw y PDI no disponibles. No se supone ponderación másica.",
        })
            + " Momentos por amplitud integrada de bin, no por altura de densidad. La cobertura se refiere a los centros admitidos; los límites no admitidos se conservan como no disponibles.";
        return es
            ? $"Distribución {Quantity} · {Representation} · valores {ValueUnit} · eje {AxisUnit} · {Orientation}\nPonderación declarada: {ResponseBasis}; centros/límites: {BinGeometryProtocol}.\nUmbral histórico/declarado {MomentRelativeThreshold:P2}; amplitud sobre umbral (incluye fuera del dominio) {complete.RetainedFraction:P2}; amplitud usada por los momentos {N(complete.MomentAmplitude)} {AmplitudeUnit} ({complete.MomentAmplitudeFraction:P2} del total, sólo centros admitidos); cobertura de todos los centros admitidos antes del umbral {complete.DomainAmplitudeFraction:P2}. Soporte completo laboratorio 0 %: media {N(laboratory.Mean)}, Mn {N(laboratory.Mn)}, Mw {N(laboratory.Mw)}; protocolo declarado: media {N(complete.Mean)}, Mn {N(complete.Mn)}, Mw {N(complete.Mw)}.\nMn/Mw son momentos de la distribución; M(D central) es una estimación distinta. Revisión {Revision}. {notice}"
            : $"Distribution {Quantity} · {Representation} · values {ValueUnit} · axis {AxisUnit} · {Orientation}\nDeclared weighting: {ResponseBasis}; centers/bounds: {BinGeometryProtocol}.\nHistorical/declared threshold {MomentRelativeThreshold:P2}; above-threshold amplitude (including unmapped bins) {complete.RetainedFraction:P2}; amplitude used by moments {N(complete.MomentAmplitude)} {AmplitudeUnit} ({complete.MomentAmplitudeFraction:P2} of total, supported centers only); all mapped-center coverage before threshold {complete.DomainAmplitudeFraction:P2}. Laboratory full support 0 %: mean {N(laboratory.Mean)}, Mn {N(laboratory.Mn)}, Mw {N(laboratory.Mw)}; declared protocol: mean {N(complete.Mean)}, Mn {N(complete.Mn)}, Mw {N(complete.Mw)}.\nMn/Mw are distribution moments; M(central D) is a different estimate. Revision {Revision}. {complete.Notice}";
    }

    /// <summary>
    /// Every derived instance keeps this instance's metadata, records it as the source, recomputes
    /// orientation from the given centers and is validated before it is returned.
    /// </summary>
    private DistributionMeasure Copy(double[] values, string representation, double?[] centers, double?[] lower, double?[] upper, string operation)
    {
        var copy = new DistributionMeasure
        {
            Quantity = Quantity,
            AxisUnit = AxisUnit,
            AmplitudeUnit = AmplitudeUnit,
            ResponseBasis = ResponseBasis,
            Representation = representation,
            Centers = centers,
            LowerEdges = lower,
            UpperEdges = upper,
            Values = values,
            Orientation = FindOrientation(centers),
            BinGeometryProtocol = BinGeometryProtocol,
            MomentRelativeThreshold = MomentRelativeThreshold,
            SourceRevision = Revision,
            SourceQuantity = Quantity,
            SourceAxisUnit = AxisUnit,
            Operation = operation,
        };
        copy.Validate();
        return copy;
    }

    /// <summary>
    /// For bin [1,100], the linear width is 99 and the log10 width is 2; log10 width is NaN, and
    /// therefore rejected, unless both edges are positive.
    /// </summary>
    private double Width(int i, string representation)
    {
        if (_centers[i] is null || _lowerEdges[i] is null || _upperEdges[i] is null)
            throw new InvalidDataException("A nonzero-amplitude bin has unsupported bounds; a density cannot invent a width or drop its amplitude.");
        double lower = _lowerEdges[i]!.Value, upper = _upperEdges[i]!.Value;
        double width = representation == "linear-density"
            ? upper - lower
            : lower > 0 && upper > 0 ? Math.Log10(upper) - Math.Log10(lower) : double.NaN;
        if (!double.IsFinite(width) || width <= 0)
            throw new InvalidDataException("A nonzero-amplitude bin requires a finite, positive coordinate width for a density.");
        return width;
    }

    /// <summary>
    /// Places boundaries at midpoints between neighbouring centers in the chosen coordinate and
    /// extends each end by half the adjacent spacing. Log10 centers [1,10,100] give boundaries
    /// -0.5, 0.5, 1.5 and 2.5, so the first bin is about [0.316, 3.16]; linear centers [1,5] give
    /// -1, 3 and 7, and -1 is clipped to 0.
    /// </summary>
    private static (double?[] Lower, double?[] Upper) InferEdges(double?[] centers, string coordinate)
    {
        int count = centers.Length;
        var lower = new double?[count]; var upper = new double?[count];
        if (count < 2) return (lower, upper);
        // Called only for its exception on nonmonotone or duplicate centers; the returned
        // orientation is not needed because Min and Max below order each pair.
        FindOrientation(centers);
        if (centers.Any(v => v is null || v.Value <= 0)) throw new InvalidDataException("Positive complete centers are required to infer bin geometry.");
        double[] internalCoordinates = [.. centers.Select(v => coordinate == "log10" ? Math.Log10(v!.Value) : v!.Value)];
        double[] boundary = new double[count + 1];
        boundary[0] = internalCoordinates[0] - (internalCoordinates[1] - internalCoordinates[0]) / 2;
        boundary[count] = internalCoordinates[count - 1] + (internalCoordinates[count - 1] - internalCoordinates[count - 2]) / 2;
        for (int i = 1; i < count; i++) boundary[i] = internalCoordinates[i - 1] + (internalCoordinates[i] - internalCoordinates[i - 1]) / 2;
        for (int i = 0; i < count; i++)
        {
            double a = coordinate == "log10" ? Math.Pow(10, boundary[i]) : Math.Max(0, boundary[i]);
            double b = coordinate == "log10" ? Math.Pow(10, boundary[i + 1]) : Math.Max(0, boundary[i + 1]);
            // Powers of ten that overflow, or boundaries that collapse to equal values, cannot
            // form a bin, so explicit bounds are required instead.
            if (!double.IsFinite(a) || !double.IsFinite(b) || a == b) throw new InvalidDataException("Inferred geometry is nonfinite or degenerate; supply explicit bounds.");
            lower[i] = Math.Min(a, b); upper[i] = Math.Max(a, b);
        }
        return (lower, upper);
    }

    /// <summary>
    /// Null centers are skipped, the first two defined values set the direction, and every later
    /// step must continue it strictly: [1, null, 3] is ascending, [3, 2, 2] throws, and a single
    /// defined center is undetermined.
    /// </summary>
    private static string FindOrientation(double?[] centers)
    {
        double[] defined = [.. centers.Where(v => v is not null).Select(v => v!.Value)];
        if (defined.Length < 2) return "undetermined";
        if (defined.Any(v => !double.IsFinite(v))) throw new InvalidDataException("Nonfinite centers must be stored explicitly as null.");
        bool ascending = defined[1] > defined[0];
        for (int i = 1; i < defined.Length; i++)
            if (ascending ? defined[i] <= defined[i - 1] : defined[i] >= defined[i - 1])
                throw new InvalidDataException("Supported centers must be strictly monotone; a nonmonotone/duplicate mapped axis is not a supported distribution.");
        return ascending ? "ascending" : "descending";
    }

    private static double? FiniteOrNull(double value) => double.IsFinite(value) ? value : null;
    /// <summary>
    /// Represents Mantissa·2^Exponent. From uses ILogB, so a positive input yields a mantissa in
    /// [1,2); callers pass only positive values.
    /// </summary>
    private readonly record struct ScaledPositive(double Mantissa, int Exponent)
    {
        public static ScaledPositive From(double value) { int exponent = Math.ILogB(value); return new(Math.ScaleB(value, -exponent), exponent); }
    }

    /// <summary>
    /// Returns Σ w·x^power as a scaled pair; callers use power -1, 1 or 2. For w = 3 (1.5·2^1) and
    /// x = 8 (1·2^3) at power 2, the term is 1.5·2^7 = 192 = 3·64. Terms are aligned to the largest
    /// exponent before summing.
    /// </summary>
    private ScaledPositive CoordinateSum(int[] indices, double[] weights, int power)
    {
        // Scale the integrated amplitude and all coordinate powers independently,
        // so A*x^power stays representable where a direct product would overflow.
        ScaledPositive[] scaled = indices.Select(i =>
        {
            ScaledPositive weight = ScaledPositive.From(weights[i]);
            ScaledPositive coordinate = ScaledPositive.From(_centers[i]!.Value);
            double factor = power == -1 ? 1 / coordinate.Mantissa : power == 2 ? coordinate.Mantissa * coordinate.Mantissa : coordinate.Mantissa;
            return new ScaledPositive(weight.Mantissa * factor, weight.Exponent + power * coordinate.Exponent);
        }).ToArray();
        int exponent = scaled.Max(t => t.Exponent); return new(SumFinite(scaled.Select(t => Math.ScaleB(t.Mantissa, t.Exponent - exponent))), exponent);
    }

    private static double? PositiveRatio(ScaledPositive numerator, ScaledPositive denominator)
    {
        // Divides mantissas and applies the exponent difference: 1.5·2^7 over 1·2^2 gives 1.5·2^5
        // = 48. An overflow, or an underflow to 0, returns null.
        double value = Math.ScaleB(numerator.Mantissa / denominator.Mantissa, numerator.Exponent - denominator.Exponent);
        return double.IsFinite(value) && value > 0 ? value : null;
    }

    // Compensated summation limits rounding error when a grid has many small contributions.
    private static double SumFinite(IEnumerable<double> values)
    {
        // Each step feeds the rounding lost by the previous addition back into the next term; an
        // empty sequence returns 0.
        double sum = 0, compensation = 0;
        foreach (double value in values)
        {
            double corrected = value - compensation;
            double provisional = sum + corrected;
            compensation = provisional - sum - corrected;
            sum = provisional;
        }
        // A NaN or infinite term, or a sum that overflows, throws here instead of propagating into
        // moments or densities.
        if (!double.IsFinite(sum)) throw new InvalidDataException("Distribution amplitude sum is nonfinite.");
        return sum;
    }
}
