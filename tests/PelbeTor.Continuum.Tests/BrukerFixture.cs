/*
 * Zip fills a row-major 10 × 1024 float64 matrix, one row per b value, summing every peak's
 * decayed line at each column. It writes the acquisition, processing and pulse-program texts as
 * Latin-1, hashes each file's exact bytes with lowercase hex SHA-256, and places those hashes in a
 * reviewed encoding record saved as JSON beside the matrix. All files go under dataset/10 and
 * dataset/10/pdata/1 in a zip that is returned as bytes. Because the hashes are taken from the
 * final bytes, changing any bound file afterwards breaks the match.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelbeTor.Continuum.Contracts;

namespace PelbeTor.Continuum.Tests;

/// <summary>
/// Builds, in memory, a small F2-processed pseudo-2D Bruker data set (2rr, float64) with a
/// hash-bound reviewed row encoding, as the 2rr reader accepts it. Each peak is a Lorentzian
/// line that decays as exp(-b D) over the rows.
/// </summary>
internal static class BrukerFixture
{
    internal sealed record Peak(double Ppm, double Amplitude, double D);

    /// <summary>
    /// There are ten b values in s/m2, the unit named in the encoding; their count sets the number
    /// of rows, TD and the proc2s SI.
    /// </summary>
    internal static readonly double[] BValues = [0, 1.5e8, 3.5e8, 6e8, 9e8, 1.3e9, 1.8e9, 2.4e9, 3.1e9, 4e9];

    /// <summary>
    /// Peaks are given as ppm, relative amplitude and D in m2/s.
    /// </summary>
    internal static readonly Peak[] DefaultPeaks = [new(0.2, 1.0, 1.0e-9), new(3.5, 0.8, 4.0e-10), new(7.0, 0.6, 1.5e-9)];

    internal static byte[] Zip(string dataset = "KK2-7", Peak[]? peaks = null, double temperatureK = 298.0)
    {
        peaks ??= DefaultPeaks;
        const int columns = 1024; const double offset = 9.0, sweepHz = 4000, frequencyMHz = 400;
        int rows = BValues.Length;
        // step = 4000 / 400 / 1024, about 0.00977 ppm per column, so the columns run from 9.0 down
        // to about -0.99 ppm and cover every default peak.
        double step = sweepHz / frequencyMHz / columns;
        var matrix = new byte[rows * columns * 8];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < columns; c++)
            {
                double ppm = offset - c * step, value = 0;
                // This is a Lorentzian with a half-width of sqrt(0.0004) = 0.02 ppm, and its
                // height at the centre is 1e6 × amplitude × exp(-b D).
                foreach (var p in peaks) value += 1e6 * p.Amplitude * Math.Exp(-BValues[r] * p.D) * 0.0004 / ((ppm - p.Ppm) * (ppm - p.Ppm) + 0.0004);
                // Row r, column c is stored at byte offset (r × 1024 + c) × 8.
                BitConverter.TryWriteBytes(matrix.AsSpan((r * columns + c) * 8, 8), value);
            }
        // The "R" format with the invariant culture writes numbers that parse back to the same
        // double, with '.' as the separator.
        string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        byte[] acqus = Latin1($"##TITLE= fixture\n##$PARMODE= 1\n##$PULPROG= <ledbpgp2s>\n##$SOLVENT= <CDCl3>\n##$PROBHD= <5 mm fixture probe>\n##$TE= {N(temperatureK)}\n##END=\n");
        byte[] acqu2s = Latin1($"##TITLE= fixture\n##$TD= {rows}\n##END=\n");
        byte[] procs = Latin1($"##TITLE= fixture\n##$SI= {columns}\n##$XDIM= {columns}\n##$DTYPP= 2\n##$BYTORDP= 0\n##$NC_PROC= 0\n##$OFFSET= {N(offset)}\n##$SW_p= {N(sweepHz)}\n##$SF= {N(frequencyMHz)}\n##$FT_MOD= 6\n##$PPARMOD= 1\n##END=\n");
        byte[] proc2s = Latin1($"##TITLE= fixture\n##$SI= {rows}\n##$XDIM= {rows}\n##$FT_MOD= 0\n##$AXUNIT= <>\n##$AXNAME= <>\n##END=\n");
        byte[] pulse = Latin1("1 ze\n2 30m\n  p1 ph1\n  go=2 ph31\n  30m wr #0\nexit\n");
        // Every hash is taken from the same array that goes into the zip, so a change to any bound
        // file after this point no longer matches.
        var encoding = new Bruker2DExplicitEncoding
        {
            Reviewed = true, IsF2Processed = true, Reviewer = "test fixture", Method = "synthetic explicit b per row", BUnit = "s/m2",
            MatrixSha256 = Hash(matrix), AcqusSha256 = Hash(acqus), Acqu2sSha256 = Hash(acqu2s), ProcsSha256 = Hash(procs), Proc2sSha256 = Hash(proc2s), PulseProgramSha256 = Hash(pulse),
            GradientInputsSha256 = [], BValues = BValues, TemperaturesK = BValues.Select(_ => temperatureK).ToArray(), RowLabels = BValues.Select((_, i) => "row-" + (i + 1)).ToArray()
        };
        var files = new Dictionary<string, byte[]>
        {
            [$"{dataset}/10/acqus"] = acqus, [$"{dataset}/10/acqu2s"] = acqu2s, [$"{dataset}/10/pulseprogram"] = pulse,
            [$"{dataset}/10/pdata/1/procs"] = procs, [$"{dataset}/10/pdata/1/proc2s"] = proc2s, [$"{dataset}/10/pdata/1/2rr"] = matrix,
            [$"{dataset}/10/pdata/1/continuum-encoding.json"] = JsonSerializer.SerializeToUtf8Bytes(encoding, new JsonSerializerOptions(JsonSerializerDefaults.Web)),
        };
        using var stream = new MemoryStream();
        // The archive is disposed before ToArray so that its entries are fully written into the
        // stream.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (path, bytes) in files)
                using (var entry = archive.CreateEntry(path).Open()) entry.Write(bytes);
        return stream.ToArray();
    }

    private static byte[] Latin1(string text) => Encoding.Latin1.GetBytes(text);
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
