/*
 * Builds and checks 23-point direct-execution requests from a signed acquisition matrix. Prepare
 * crops a raw matrix by ppm, averages contiguous columns into groups, keeps only groups that pass
 * a mask on the smallest-b row, and records both kept and excluded groups. FromPrepared reuses a
 * matrix that is already grouped. Both builders deep-copy their input, prepend EvidencePrefix to
 * the evidence text and end with Validate. Validate checks the group indices and runs TensorHash
 * only so that a non-finite feature throws.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

public static class NeuralDosyDirectPreparation
{
    /// <summary>
    /// Validate requires evidence that starts with this exact text under ordinal comparison, so
    /// both builders prepend it.
    /// </summary>
    public const string EvidencePrefix = "DIRECT23_EXECUTION: exactly23 acquired signed b-signal pairs; no interpolation, no extrapolation, no30-point tensor; I(acquired bmin), not I(0). ";
    /// <summary>
    /// The JSON round trip makes a deep copy, so the result shares no arrays with the caller's
    /// record; a null result throws.
    /// </summary>
    internal static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value)) ?? throw new InvalidDataException("Empty direct23 snapshot.");
    public static NeuralDosyRequest FromPrepared(NeuralDosyRequest prepared)
    {
        ArgumentNullException.ThrowIfNull(prepared); prepared.Validate(true);
        if (prepared.BSi.Length != 23) throw new ArgumentException("Direct23 requires exactly 23 original acquired b/signal pairs; no resampling is offered.");
        // Text that already starts with the prefix is kept as is, so the prefix is never added
        // twice; any other text is embedded as a JSON-quoted string.
        var q = Copy(prepared) with { PreparationEvidence = prepared.PreparationEvidence.StartsWith(EvidencePrefix, StringComparison.Ordinal) ? prepared.PreparationEvidence : EvidencePrefix + "Exact saved prepared matrix/group ancestry reused, no new extraction. HISTORICAL_PREPARATION_TEXT (not this execution): " + JsonSerializer.Serialize(prepared.PreparationEvidence) };
        Validate(q); return q;
    }
    public static NeuralDosyRequest Prepare(NeuralDosyRequest raw, string method, double minPpm, double maxPpm, int maxColumns, double baselineFraction, bool reviewed)
    {
        ArgumentNullException.ThrowIfNull(raw); raw.Validate(false);
        if (raw.BSi.Length != 23 || raw.ColumnGroups.Length != 0 || raw.PreparationReviewed) throw new ArgumentException("Direct23 requires 23 original pairs and an unprepared matrix; use FromPrepared to preserve existing group ancestry.");
        if (!reviewed || (method is not ("DRECT" or "DREAM")) || !double.IsFinite(minPpm) || !double.IsFinite(maxPpm) || minPpm >= maxPpm || maxColumns is < 2 or > 300 || !double.IsFinite(baselineFraction) || baselineFraction is < 0 or >= 1) throw new ArgumentException("Explicitly review direct23 crop, signed grouping and first-level mask.");
        var selected = Enumerable.Range(0, raw.Ppm.Length).Where(i => raw.Ppm[i] >= minPpm && raw.Ppm[i] <= maxPpm).ToArray(); if (selected.Length < 2) throw new ArgumentException("At least two ppm points are required.");
        // The chunk size is ceil(n/maxColumns), which gives at most maxColumns groups: 1000
        // selected points with maxColumns 300 give chunks of 4, so 250 groups. The anchor is the
        // first row with the smallest b.
        var groups = selected.Chunk((int)Math.Ceiling(selected.Length / (double)maxColumns)).ToArray(); int anchor = Array.IndexOf(raw.BSi, raw.BSi.Min());
        var amplitude = groups.Select(g => g.Average(i => raw.SignedSpectra[anchor][i])).ToArray(); double maximum = amplitude.Max();
        // With a maximum of 10 and a fraction of 0.2, group means of 3 and 2 are kept, while 1.5
        // and -4 are excluded.
        var used = Enumerable.Range(0, groups.Length).Where(i => amplitude[i] > 0 && amplitude[i] >= maximum * baselineFraction).ToArray(); if (used.Length < 2) throw new ArgumentException("Fewer than two positive groups meet the declared first-b mask; no decay point has been clipped.");
        // Ppm values and signals are averaged over each kept group, but widths are summed; every
        // row is reduced with the same groups.
        var q = Copy(raw) with { Method=method, OriginalPpmCount=raw.Ppm.Length, Ppm=used.Select(i=>groups[i].Average(j=>raw.Ppm[j])).ToArray(), WidthPpm=used.Select(i=>groups[i].Sum(j=>raw.WidthPpm[j])).ToArray(), SignedSpectra=raw.SignedSpectra.Select(r=>used.Select(i=>groups[i].Average(j=>r[j])).ToArray()).ToArray(), ColumnGroups=used.Select(i=>groups[i].ToArray()).ToArray(), ExcludedColumnGroups=groups.Where((_,i)=>!used.Contains(i)).Select(g=>g.ToArray()).ToArray(), PreparationReviewed=true, PreparationEvidence=EvidencePrefix + FormattableString.Invariant($"Explicit ppm crop [{minPpm:R},{maxPpm:R}]; contiguous uniform signed group means; max columns={maxColumns}; first-b positive mask fraction={baselineFraction:R}; kept={used.Length}/{groups.Length}. No negative acquired signal clipped. Source matrix linked by SourceHash. Historical source evidence: ")+JsonSerializer.Serialize(raw.PreparationEvidence) };
        Validate(q); return q;
    }
    public static void Validate(NeuralDosyRequest input)
    {
        input.Validate(true); NeuralDosyDirectPins.Require(input.BSi.Length== 23 && input.PreparationEvidence.StartsWith(EvidencePrefix,StringComparison.Ordinal),"A reviewed direct23 preparation contract is required, not native30 execution evidence.");
        // The kept and excluded groups together must use each index only once, and each index must
        // lie within [0, OriginalPpmCount).
        var groups = input.ColumnGroups.Concat(input.ExcludedColumnGroups).ToArray(); NeuralDosyDirectPins.Require(groups.All(g=>g!=null&&g.Length>0&&g.All(i=>i>=0&&i<input.OriginalPpmCount))&&groups.SelectMany(g=>g).Distinct().Count()==groups.Sum(g=>g.Length),"Direct23 spectral group ancestry overlaps or is out of range."); TensorHash(input,false);
    }
    public static string TensorHash(NeuralDosyRequest q,bool inferenceOrder)
    {
        // Rows are visited in ascending b order. When inferenceOrder is set, columns are sorted by
        // ppm; otherwise they keep their storage order.
        int anchor=Array.IndexOf(q.BSi,q.BSi.Min()); var order=Enumerable.Range(0,23).OrderBy(i=>q.BSi[i]).ToArray(); var columns=inferenceOrder?Enumerable.Range(0,q.Ppm.Length).OrderBy(i=>q.Ppm[i]).ToArray():Enumerable.Range(0,q.Ppm.Length).ToArray(); byte[] b=new byte[checked(q.Ppm.Length*23*4*sizeof(float))]; int p=0;
        // Each cell yields four features: the signal over the anchor-row signal in the same
        // column, the scaled log1p of b minus the smallest b, the scaled log1p of b, and the
        // constant 1. A zero anchor signal gives a non-finite ratio, which throws.
        foreach(int c in columns)foreach(int i in order){double bi=q.BSi[i],width=bi-q.BSi[anchor];double[] f={q.SignedSpectra[i][c]/q.SignedSpectra[anchor][c],Log1P(width*1e-9)/6,Log1P(bi*1e-9)/6,1};foreach(double v in f){float s=(float)v; if(!float.IsFinite(s))throw new InvalidDataException("Nonfinite direct23 float32 feature; no clipping/replacement.");BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(p,4),BitConverter.SingleToInt32Bits(s));p+=4;}}
        return Convert.ToHexString(SHA256.HashData(b));
    }
    /// <summary>
    /// Scaling by x/(y-1) offsets the rounding in 1+x; when 1+x rounds to exactly 1, as with
    /// x=1e-20, x is returned.
    /// </summary>
    static double Log1P(double x){double y=1+x;return y!=1?Math.Log(y)*(x/(y-1)):x;}
}
