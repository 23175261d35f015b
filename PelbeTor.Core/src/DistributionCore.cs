/*
 * Holds a record of distribution moment results and static helpers for distribution measures.
 * TransformMapped collects a measure's distinct axis values, maps them in one batch and passes the
 * lookup to source.Transform. LocalResponseBasis picks a response basis for one DOSY map column.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO.Compression;
using PelbeTor.Core;

namespace PelbeTor.Core;

public sealed record DistributionMomentSummary(double? Peak, double? Mean, double? HarmonicMean, double? Mn, double? Mw, double? Pdi,
    double IntegratedAmplitude, double RetainedAmplitude, double RetainedFraction, double DomainAmplitudeFraction,
    int Points, double RelativeThreshold, string ResponseBasis, string Notice, string Status)
{
    public double MomentAmplitude { get; init; }
    public double MomentAmplitudeFraction { get; init; }
}

public static class DistributionMeasureAdapters
{
    public static DistributionMeasure TransformMapped(DistributionMeasure source, Func<double[], double[]> map, string targetQuantity,
        string targetUnit, CancellationToken ct = default, bool positiveInputOnly = false)
    {
        ArgumentNullException.ThrowIfNull(source); ArgumentNullException.ThrowIfNull(map); source.Validate(); ct.ThrowIfCancellationRequested();
        // Centers and both edge arrays are pooled, nulls are dropped (and non-positive values when
        // positiveInputOnly is set), then deduplicated so each value is mapped once; e.g. centers
        // {1,2} and edges {0.5,1.5},{1.5,2.5} give {1,2,0.5,1.5,2.5}.
        var distinct = source.Centers.Concat(source.LowerEdges).Concat(source.UpperEdges).Where(q => q.HasValue && (!positiveInputOnly || q.Value > 0)).Select(q => q!.Value).Distinct().ToArray();
        var transformed = map(distinct.ToArray()); ct.ThrowIfCancellationRequested();
        // The map must return one result per input, in the same order, since results are paired by
        // index.
        if (transformed is null || transformed.Length != distinct.Length) throw new InvalidDataException("Axis mapping must preserve every supplied coordinate.");
        var lookup = distinct.Select((q, i) => (q, transformed[i])).ToDictionary(p => p.q, p => p.Item2);
        // Values missing from the lookup, such as excluded non-positive ones, become NaN.
        return source.Transform(q => lookup.GetValueOrDefault(q, double.NaN), targetQuantity, targetUnit, ct);
    }

    public static string LocalResponseBasis(DosyMapResult map, int column)
    {
        if (column < 0 || column >= map.Ppm.Length) throw new ArgumentOutOfRangeException(nameof(column));
        double width = map.WidthPpm.Length == map.Ppm.Length ? map.WidthPpm[column] : 0;
        // Enabled peaks match within half the column width, but never within less than 1e-8 ppm;
        // the width is 0 when WidthPpm and Ppm lengths differ.
        var candidate = map.Project.Sample.Peaks.Where(p => p.Enabled && Math.Abs(p.Ppm - map.Ppm[column]) <= Math.Max(1e-8, width / 2)).ToArray();
        // No match or several matches give "unknown".
        return candidate.Length == 1 ? candidate[0].ResponseBasis : "unknown";
    }
}
