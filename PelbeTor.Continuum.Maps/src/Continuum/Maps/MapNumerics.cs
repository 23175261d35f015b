/*
 * Converts corrected diffusion coordinates to apparent mass through a log-log calibration,
 * redistributes binned amplitudes between logarithmic cell grids, and averages completed map
 * results per sample. Averages calls Rebin on each ppm row of each completed frame, onto one
 * log-spaced grid limited to the overlap of all frames' diffusion support. It also records what
 * share of each frame's amplitude fell outside that overlap.
 */
using System.IO;
using PelbeTor.Continuum.Contracts;

namespace PelbeTor.Continuum.Maps;

public static class MapNumerics
{
    public static double[] ToMass(double[] correctedD, MapMassCalibration calibration)
    {
        ValidateMass(calibration, true);
        // ValidateMass has already rejected any other model, so the second pair applies only to
        // "ppg-high-dilution".
        var (slope, intercept) = calibration.Model == "ps-high-dilution" ? (-0.5682, -1.775) : (-0.546, -1.8882);
        return correctedD.Select(d =>
        {
            if (!double.IsFinite(d) || d <= 0) throw new InvalidDataException("Mass conversion requires positive corrected SI diffusion coordinates.");
            // Inverts log10(D/1e-9 · viscosity) = slope·log10(M) + intercept. Example with
            // "ps-high-dilution", d = 1e-9 and viscosity 0.001: (−3 + 1.775)/−0.5682 ≈ 2.156, so M
            // ≈ 143.
            var m = Math.Pow(10, (Math.Log10(d / 1e-9 * calibration.ViscosityPaS) - intercept) / slope);
            if (!double.IsFinite(m) || m <= 0) throw new InvalidDataException("Apparent-mass coordinate is outside finite numerical support; no endpoint invented.");
            return m;
        }).ToArray();
    }

    public static void ValidateMass(MapMassCalibration? mass, bool requireReviewed = false)
    {
        // The review check runs when review is required or the record claims it. It then needs
        // Reviewed set and at least 10 non-blank provenance characters. An unreviewed record
        // passes when review is not required.
        if (mass is null || mass.Model is not ("ps-high-dilution" or "ppg-high-dilution") || !double.IsFinite(mass.ViscosityPaS) || mass.ViscosityPaS <= 0 || mass.ViscosityPaS > 1 || mass.Provenance is null || mass.Provenance.Length > 4000 || ((requireReviewed || mass.Reviewed) && (!mass.Reviewed || mass.Provenance.Trim().Length < 10)))
            throw new InvalidDataException("ZenteTix requires an explicitly reviewed PS/PPG high-dilution model, viscosity in Pa·s and documentary provenance. No concentration-model fallback.");
    }

    public static double[] Rebin(double[] sourceEdges, double[] sourceMass, double[] targetEdges)
    {
        // Each source cell's amplitude is taken as spread evenly in log D. A target cell gets the
        // share log(upper/lower)/log(cell ratio). Example: source [1,100] holding 10 and target
        // [10,100] gives 10·0.5 = 5. Amplitude outside the target range is dropped.
        var result = new double[targetEdges.Length - 1];
        for (var target = 0; target < result.Length; target++)
            for (var source = 0; source < sourceMass.Length; source++)
            {
                var lower = Math.Max(sourceEdges[source], targetEdges[target]);
                var upper = Math.Min(sourceEdges[source + 1], targetEdges[target + 1]);
                if (upper <= lower) continue;
                result[target] += sourceMass[source] * Math.Log(upper / lower) / Math.Log(sourceEdges[source + 1] / sourceEdges[source]);
            }
        return result;
    }

    internal static MapSampleAverage[] Averages(MapMemberResult[] results) =>
        results.GroupBy(r => r.SampleId).Select(g =>
        {
            var completed = g.Where(r => r.Status == "completed").ToArray();
            // Samples with no completed member yield null, which the final Where removes.
            if (completed.Length == 0) return null!;
            var frames = completed.Select(r => r.Map).ToArray();
            var first = frames[0];
            if (frames.Any(f => !f.PpmEdges.SequenceEqual(first.PpmEdges))) throw new InvalidDataException("A sample average requires the same explicitly applied ppm cells.");
            // The common support is the intersection of all frames' ranges: the largest lower edge
            // and the smallest upper edge.
            var lower = frames.Max(f => f.CellEdges[0]);
            var upper = frames.Min(f => f.CellEdges[^1]);
            if (upper <= lower) throw new InvalidDataException("Sample maps have no common corrected D support; no extrapolated average is created.");
            var cells = first.DiffusionAxis.Length;
            // Geometric spacing, for example lower 1, upper 100 and 2 cells gives 1, 10, 100. The
            // next line pins the ends exactly against rounding in Exp/Log.
            var edges = Enumerable.Range(0, cells + 1).Select(i => Math.Exp(Math.Log(lower) + Math.Log(upper / lower) * i / cells)).ToArray();
            edges[0] = lower; edges[^1] = upper;
            var data = first.PpmAxis.Select(_ => new double[cells]).ToArray();
            var censored = new double[frames.Length];
            for (var f = 0; f < frames.Length; f++)
            {
                var original = frames[f].IntegratedAmplitudes.Sum(c => c.Sum());
                double rebinned = 0;
                for (var i = 0; i < data.Length; i++)
                {
                    var row = Rebin(frames[f].CellEdges, frames[f].IntegratedAmplitudes[i], edges);
                    // Dividing by the frame count gives each completed frame equal weight.
                    for (var c = 0; c < cells; c++) { data[i][c] += row[c] / frames.Length; rebinned += row[c]; }
                }
                // Censored fraction is the amplitude lost outside the common support, clamped to
                // [0,1]. It is 0 when the frame has no positive total.
                censored[f] = original > 0 ? Math.Clamp((original - rebinned) / original, 0, 1) : 0;
            }
            var referenced = frames.Where(f => f.ReferencePpm.Length > 0).ToArray();
            double[] refs = referenced.Length == 0 ? [] : [referenced.Average(f => f.ReferencePpm[0])];
            // The half-width covers each reference's distance from the mean plus its own
            // half-width. Only the first reference of each frame is used.
            double[] refHalf = refs.Length == 0 ? [] : [referenced.Max(f => Math.Abs(f.ReferencePpm[0] - refs[0]) + f.ReferenceHalfWidths[0])];
            // Row data from all frames are concatenated. Each row label is prefixed with its
            // member id so rows stay traceable.
            var map = first with
            {
                InputProcessing = null,
                CellEdges = edges,
                DiffusionAxis = edges.Zip(edges.Skip(1), (a, b) => Math.Sqrt(a * b)).ToArray(),
                IntegratedAmplitudes = data,
                Acquired = frames.SelectMany(f => f.Acquired.Select(row => row.ToArray())).ToArray(),
                BValues = frames.SelectMany(f => f.BValues).ToArray(),
                TemperaturesK = frames.SelectMany(f => f.TemperaturesK).ToArray(),
                RowLabels = completed.SelectMany(r => r.Map.RowLabels.Select(label => $"{r.MemberId}:{label}")).ToArray(),
                ReferencePpm = refs, ReferenceHalfWidths = refHalf, ReferenceCorrectedD = refs.Length == 0 ? [] : new double?[1],
                ReferenceLabels = refs.Length == 0 ? [] : [$"TTMS · {referenced.Length} ramps"]
            };
            return new MapSampleAverage { Id = "average:" + g.Key, SampleId = g.Key, SampleName = completed[0].SampleName, MemberIds = completed.Select(r => r.MemberId).ToArray(), ExcludedMemberIds = g.Where(r => r.Status != "completed").Select(r => r.MemberId).ToArray(), CensoredFractions = censored, Map = map };
        }).Where(r => r is not null).ToArray();
}
