namespace PelbeTor.Continuum.Maps;

/// <summary>Rigorous, review-only residual and observability envelopes.</summary>
public static class MapResidualAudit
{
    /// <summary>
    /// Diagnostic alarm only.  Failing it cannot accept a fit or select a model,
    /// and succeeding it cannot prove the measurement noise was 3% or below.
    /// </summary>
    public const double ResidualReviewThreshold = 0.03d;

    /// <summary>
    /// Computes lower bounds on the relative L2 residual left by any nonnegative signal
    /// and by any nonnegative signal that does not increase with b, which includes every
    /// positive mixture of exponentials.
    /// </summary>
    /// <param name="bValues">Finite SI b values in s/m².</param>
    /// <param name="signedValues">Finite reversal-corrected signed observations.</param>
    /// <remarks>
    /// A lower bound greater than or equal to <c>r</c> proves that no positive exponential
    /// model fits the observations with relative error below <c>r</c>.  A bound below
    /// <c>r</c> proves no such contradiction; it is not a noise, accuracy, or support
    /// certificate.
    /// </remarks>
    public static MapResidualBounds Evaluate(double[]? bValues, double[]? signedValues)
    {
        // Copies are taken so later validation and sorting see a fixed snapshot of the caller's
        // arrays.
        double[] bs = bValues?.ToArray() ?? [];
        double[]? values = signedValues?.ToArray();
        ValidateB(bs);
        if (values is null || values.Length != bs.Length || values.Any(v => !double.IsFinite(v)))
        {
            throw new ArgumentException(
                "Residual audit requires one finite signed observation for each b value.",
                nameof(signedValues));
        }

        // Dividing by the largest magnitude keeps every value in [-1, 1]; the relative residuals
        // are unchanged by this scaling, and an all-zero input stays all zero.
        double scale = values.Max(Math.Abs);
        double[] normalized = scale == 0d
            ? values.Select(_ => 0d).ToArray()
            : values.Select(v => v / scale).ToArray();
        // Rows are ordered by b so equal b values are adjacent; ties among them form a single
        // group whose mean is their average.
        int[] rows = Enumerable.Range(0, bs.Length).OrderBy(i => bs[i]).ToArray();
        var groups = new List<Group>();
        for (int i = 0; i < rows.Length; i++)
        {
            int end = i + 1;
            while (end < rows.Length && bs[rows[end]] == bs[rows[i]]) end++;
            double sum = 0d, compensation = 0d;
            for (int j = i; j < end; j++) Add(normalized[rows[j]], ref sum, ref compensation);
            groups.Add(new Group(i, end - i, sum));
            // Skips to the last row of this tie group; the loop increment then starts the next
            // distinct b level.
            i = end - 1;
        }

        // Weighted isotonic regression.  Pooling adjacent averages keeps nonincreasing order.
        var pool = new List<Group>();
        foreach (Group group in groups)
        {
            pool.Add(group);
            // Merges the last two blocks while the later one has a larger mean, so block means
            // never increase with b; each merge can expose a new violation further left, hence the
            // loop.
            while (pool.Count > 1 && pool[^2].Mean < pool[^1].Mean)
            {
                Group right = pool[^1];
                Group left = pool[^2];
                pool.RemoveRange(pool.Count - 2, 2);
                // The merged block keeps the left start and the summed count and sum, so its mean
                // is the count-weighted average and Start still indexes a contiguous run of sorted
                // rows.
                pool.Add(new Group(left.Start, left.Count + right.Count, left.Sum + right.Sum));
            }
        }

        var fitted = new double[normalized.Length];
        foreach (Group group in pool)
        {
            // Clamping a pooled mean at zero still yields a nonincreasing, nonnegative sequence,
            // because clamping preserves order.
            double value = Math.Max(0d, group.Mean);
            for (int j = group.Start; j < group.Start + group.Count; j++) fitted[rows[j]] = value;
        }

        double norm = StableNorm(normalized);
        // Distance to the nearest nonnegative vector: only negative entries contribute, e.g.
        // values 1 and -1 give 1 / sqrt(2) ≈ 0.707.
        double negative = norm == 0d
            ? 0d
            : StableNorm(normalized.Select(v => Math.Min(v, 0d))) / norm;
        // The isotonic fit is the closest nonincreasing nonnegative vector, so any such model
        // leaves at least this relative residual.
        double monotone = norm == 0d
            ? 0d
            : StableNorm(normalized.Select((v, i) => v - fitted[i])) / norm;
        return new MapResidualBounds(
            bs.Length,
            groups.Count,
            Math.Clamp(negative, 0d, 1d),
            Math.Clamp(monotone, 0d, 1d));
    }

    /// <summary>
    /// Evaluates the kernel exp(-bD) at the lowest and highest b values for the minimum
    /// and maximum diffusivity.  It reports only data-determined extremes; it does not
    /// choose an unmeasurable support endpoint.
    /// </summary>
    /// <param name="bValues">Finite SI b values in s/m².</param>
    /// <param name="minimumD">A positive SI diffusivity threshold, e.g. 0.25e-9.</param>
    /// <param name="maximumD">A larger positive SI diffusivity, e.g. 3.0e-9.</param>
    /// <remarks>
    /// This communicates support identifiability. It is deliberately not named
    /// acceptance: an arbitrary scanner cannot decide from kernel values alone how much
    /// contribution near any D is physiologically meaningful or whether the chosen
    /// support is truncated.
    /// </remarks>
    public static MapSupportObservability EvaluateSupport(
        double[]? bValues, double minimumD, double maximumD)
    {
        double[] values = bValues?.ToArray() ?? [];
        ValidateB(values);
        if (!double.IsFinite(minimumD) || !double.IsFinite(maximumD)
            || minimumD <= 0d || maximumD <= minimumD)
        {
            throw new ArgumentException(
                "Support audit requires finite 0 < minimum D < maximum D in SI units.");
        }

        static double Kernel(double b, double d) => Math.Exp(-(b * d));
        double minimum = values.Min();
        double maximum = values.Max();
        // A zero b gives a kernel of exactly 1 for every D, so the smallest positive b is reported
        // separately.
        double[] positive = values.Where(value => value > 0d).ToArray();
        double slowFirst = Kernel(minimum, minimumD), slowLast = Kernel(maximum, minimumD);
        double fastFirst = Kernel(minimum, maximumD), fastLast = Kernel(maximum, maximumD);
        return new MapSupportObservability(
            minimum,
            maximum,
            positive.Length == 0 ? null : positive.Min(),
            slowFirst, slowLast, Math.Max(0d, slowFirst - slowLast),
            fastFirst, fastLast, Math.Max(0d, fastFirst - fastLast),
            positive.Length == 0 ? null : Kernel(positive.Min(), maximumD));
    }

    private static void ValidateB(double[]? bValues)
    {
        // Requires one to 512 finite, nonnegative values; an empty, null or oversized array is
        // rejected before any Min or Max call.
        if (bValues is null || bValues.Length is < 1 or > 512
            || bValues.Any(v => !double.IsFinite(v) || v < 0d))
        {
            throw new ArgumentException(
                "Audit requires one to 512 finite nonnegative SI b values.",
                nameof(bValues));
        }
    }

    private static void Add(double value, ref double sum, ref double compensation)
    {
        // Kahan compensated summation: compensation carries the low-order bits lost by the
        // previous addition, so many small normalized values pooled into one group keep their
        // contribution.
        double y = value - compensation;
        double t = sum + y;
        compensation = (t - sum) - y;
        sum = t;
    }

    private static double StableNorm(IEnumerable<double> values)
    {
        double scale = 0d, sum = 1d;
        foreach (double raw in values)
        {
            double value = Math.Abs(raw);
            if (value == 0d) continue;
            if (scale < value)
            {
                // Rescales the running sum to the new largest magnitude so no squared term
                // overflows; e.g. with scale 2, sum 1, a value of 4 gives sum 1 + 1*(0.5)^2 = 1.25
                // and scale 4.
                sum = 1d + sum * Math.Pow(scale / value, 2d);
                scale = value;
            }
            else
            {
                sum += Math.Pow(value / scale, 2d);
            }
        }

        return scale == 0d ? 0d : scale * Math.Sqrt(sum);
    }

    private sealed record Group(int Start, int Count, double Sum)
    {
        public double Mean => Sum / Count;
    }
}

/// <summary>Lower bounds on the relative L2 residual of a set of signed observations.</summary>
public sealed record MapResidualBounds(
    int Observations,
    int DistinctBLevels,
    double NegativeRelativeLowerBound,
    double PositiveMonotoneRelativeLowerBound)
{
    /// <summary>
    /// True when every nonnegative nonincreasing model leaves a relative residual above
    /// <see cref="MapResidualAudit.ResidualReviewThreshold" />.
    /// </summary>
    public bool MathematicallyIncompatibleAtThreePercent
        => PositiveMonotoneRelativeLowerBound > MapResidualAudit.ResidualReviewThreshold;

    /// <summary>Review code for the positive exponential compatibility check.</summary>
    public string CompatibilityCode
        => MathematicallyIncompatibleAtThreePercent
            ? "mathematically-incompatible-positive-exponential-at-3pct"
            : "positive-exponential-not-ruled-out-noise-unknown";

    /// <summary>Always unknown; noise is not estimated.</summary>
    public string NoiseCompatibility => "unknown";
}

/// <summary>Review-only description of the b-range-dependent kernel observability.</summary>
public sealed record MapSupportObservability(
    double MinimumB,
    double MaximumB,
    double? MinimumPositiveB,
    double SlowEndpointFirstKernel,
    double SlowEndpointLastKernel,
    double SlowEndpointKernelChange,
    double FastEndpointFirstKernel,
    double FastEndpointLastKernel,
    double FastEndpointKernelChange,
    double? FastEndpointFirstPositiveBKernel)
{
    /// <summary>No accepted range or physically meaningful support is selected.</summary>
    public string InterpretationCode
        => "operator-observability-review-only-not-support-acceptance";
}
