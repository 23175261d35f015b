/*
 * Groups experiments, sorted by number, into runs of consecutive eligible experiments that share
 * acquisition settings. Each run is then cut into equal repeating gradient trains when an exact
 * period exists; otherwise it is kept whole, unless a gradient value comes back after other
 * values, which throws. Describe resets and then fills the ramp position, d20 and gradient range
 * for a parsed experiment selection. ValidateRange rejects any selection that is not one
 * contiguous, complete, compatible run, and SelectionExperiment picks its weakest-gradient member.
 */
namespace PelbeTor.Core;

/// <summary>Detects one proven gradient ramp within a contiguous numbered dataset range.</summary>
public static class RampDetector
{
    /// <summary>Splits the experiments into contiguous compatible ramps; a permuted gradient order raises an ambiguity exception.</summary>
    public static IReadOnlyList<List<NumericExperimentInfo>> Split(IEnumerable<NumericExperimentInfo> experiments)
    {
        var ramps = new List<List<NumericExperimentInfo>>();
        var block = new List<NumericExperimentInfo>();

        // Flushes the current block into ramps and empties it. It is called on an ineligible
        // experiment, on a numbering gap or acquisition change, and once after the loop.
        void AddBlock()
        {
            if (block.Count == 0) return;
            // A result of 0 means no exact repeating decomposition was found.
            int period = ExactTrainPeriod(block);
            if (period > 0)
            {
                // Example: gradients 2,50,95,2,50,95 give period 3 and two ramps of three. The
                // block count is a multiple of the period, so GetRange never runs past the end.
                for (int start = 0; start < block.Count; start += period) ramps.Add(block.GetRange(start, period));
            }
            else
            {
                var gradients = new HashSet<double>();
                double? previous = null;
                foreach (var experiment in block)
                {
                    double gradient = experiment.GradientPercent!.Value;
                    // Adjacent repeats such as 2,2,50 are allowed. Returning to an earlier value
                    // after a different one, such as 2,50,2, throws for the whole block.
                    if (previous != gradient && !gradients.Add(gradient))
                        throw new AmbiguousAcquisitionTrainException(block[0].Number, block[^1].Number);
                    previous = gradient;
                }
                // The block is copied because it is cleared right after.
                ramps.Add([.. block]);
            }
            block.Clear();
        }

        foreach (var current in experiments.OrderBy(e => e.Number))
        {
            if (!Eligible(current))
                AddBlock();
            else
            {
                var previous = block.LastOrDefault();
                // A number gap or a settings change closes the block, and the current experiment
                // then starts a new one.
                if (previous is not null && (current.Number != previous.Number + 1 || !SameAcquisition(current, previous))) AddBlock();
                block.Add(current);
            }
        }
        AddBlock();
        return ramps;
    }

    static bool Eligible(NumericExperimentInfo exp) =>
        exp.HasProcessedSpectrum && exp.GradientPercent is { } g && double.IsFinite(g) && BatchDiscoveryService.IsDiffusion(exp);

    // Only a decomposition proven on the full emitted block is used. A merely internally
    // repeated tail is not silently discarded, and permuted gradient order is a symmetry
    // stop rather than a reason to remove measurements.
    static int ExactTrainPeriod(IReadOnlyList<NumericExperimentInfo> block)
    {
        // The period must be at least 3 and must fit at least twice. For 7 experiments only period
        // 3 is tried, 7 % 3 fails, and the result is 0.
        for (int period = 3; period <= block.Count / 2; period++)
        {
            if (block.Count % period != 0) continue;
            // Magnitudes are compared, so signs are ignored here: 5,-5,10 counts as only two
            // distinct values.
            if (block.Take(period).Select(e => Math.Abs(e.GradientPercent!.Value)).Distinct().Count() < 3) continue;
            bool repeats = true;
            // Signed gradients are compared exactly, with element i matched against element i %
            // period.
            for (int index = period; index < block.Count && repeats; index++) repeats = block[index].GradientPercent == block[index % period].GradientPercent;
            if (repeats) return period;
        }
        return 0;
    }

    /// <summary>Checks acquisition identity, including d20.</summary>
    public static bool SameAcquisition(NumericExperimentInfo a, NumericExperimentInfo b) =>
        string.Equals(a.PulseProgram, b.PulseProgram, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(a.ProbeHeader, b.ProbeHeader, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(a.GradientShape, b.GradientShape, StringComparison.OrdinalIgnoreCase) &&
        a.ReceiverGain == b.ReceiverGain && a.ScanCount == b.ScanCount &&
        string.Equals(a.ObservedNucleus, b.ObservedNucleus, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(a.Solvent, b.Solvent, StringComparison.OrdinalIgnoreCase) &&
        Math.Abs(a.BigDeltaSeconds - b.BigDeltaSeconds) < 1e-9 &&
        Math.Abs(a.PulseMicroseconds - b.PulseMicroseconds) < 1e-6 &&
        Math.Abs(a.RecoverySeconds - b.RecoverySeconds) < 1e-9;

    /// <summary>Applies d20 and gradient information once the NMR Manager expression has selected one ramp.</summary>
    public static void Describe(SampleConfiguration config, IReadOnlyList<NumericExperimentInfo> all)
    {
        // All outputs are reset first, so any early return or failure leaves no stale values.
        config.RampNumber = 0;
        config.RampCount = 0;
        config.D20Milliseconds = null;
        config.MinimumGradientPercent = null;
        config.MaximumGradientPercent = null;

        int[] numbers = ExperimentExpression.Parse(config.ExperimentExpression);
        var selected = all.Where(e => numbers.Contains(e.Number)).ToArray();
        if (selected.Length == 0) return;

        try
        {
            var ramps = Split(all).Where(IsComplete).ToArray();
            // FindIndex gives -1 when no complete ramp holds every selected number, which yields
            // RampNumber 0. Otherwise the number is 1-based in ascending experiment order.
            int index = Array.FindIndex(ramps, r => numbers.All(n => r.Any(e => e.Number == n)));
            config.RampCount = ramps.Length;
            config.RampNumber = index + 1;
        }
        catch (AmbiguousAcquisitionTrainException)
        {
            // An ambiguous gradient order anywhere in the data set reports no ramp position at
            // all.
            config.RampCount = 0;
            config.RampNumber = 0;
        }

        // d20 is set only when every selected experiment has the same positive, finite delay
        // within 1e-9 s. For example, 0.1 s becomes 100 ms.
        if (selected.All(e => double.IsFinite(e.BigDeltaSeconds) && e.BigDeltaSeconds > 0 && Math.Abs(e.BigDeltaSeconds - selected[0].BigDeltaSeconds) < 1e-9))
            config.D20Milliseconds = selected[0].BigDeltaSeconds * 1000.0;
        // Min and max use signed values over the selection as parsed, even when it is not a single
        // ramp.
        var gradients = selected.Where(e => e.GradientPercent is { } g && double.IsFinite(g)).Select(e => e.GradientPercent!.Value).ToArray();
        if (gradients.Length > 0)
        {
            config.MinimumGradientPercent = gradients.Min();
            config.MaximumGradientPercent = gradients.Max();
        }
    }

    /// <summary>A usable ramp has at least three distinct gradient magnitudes.</summary>
    public static bool IsComplete(IReadOnlyList<NumericExperimentInfo> ramp) =>
        ramp.Count >= 3 && ramp.Select(e => Math.Abs(e.GradientPercent!.Value)).Distinct().Count() >= 3;

    /// <summary>Checks that a user range is one contiguous compatible acquisition, in numerical order.</summary>
    public static NumericExperimentInfo[] ValidateRange(SampleConfiguration config, IReadOnlyList<NumericExperimentInfo> all)
    {
        int[] numbers = ExperimentExpression.Parse(config.ExperimentExpression);
        var selected = all.Where(e => numbers.Contains(e.Number)).OrderBy(e => e.Number).ToArray();
        // A count mismatch, such as a parsed number with no experiment, rejects the range. So do
        // an ineligible member, a non-positive delay, too few distinct magnitudes, or any adjacent
        // pair that is not consecutive or not the same acquisition.
        if (selected.Length != numbers.Length || selected.Any(e => !Eligible(e) || !double.IsFinite(e.BigDeltaSeconds) || e.BigDeltaSeconds <= 0) ||
            !IsComplete(selected) ||
            selected.Zip(selected.Skip(1)).Any(pair => pair.Second.Number != pair.First.Number + 1 || !SameAcquisition(pair.First, pair.Second)))
            throw new InvalidOperationException(
                "El rango no es una única adquisición compatible: revise d20, secuencia, forma de gradiente, RG, NS, núcleo, disolvente y espectros ausentes. Un orden de gradientes permutado no elimina observaciones. Seleccione las adquisiciones incompatibles por separado. / The range is not one compatible acquisition: review timing, sequence, gradient shape, RG, NS, nucleus, solvent and missing spectra. Permuted gradient order does not remove observations; select incompatible acquisitions separately.");
        return selected;
    }

    /// <summary>Resolves a validated range to its experiment with the smallest gradient magnitude, retaining the lowest row number on a tie.</summary>
    public static int SelectionExperiment(SampleConfiguration config, IReadOnlyList<NumericExperimentInfo> all) =>
        ValidateRange(config, all).OrderBy(e => Math.Abs(e.GradientPercent!.Value)).ThenBy(e => e.Number).First().Number;
}
