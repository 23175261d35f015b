using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelbeTor.Continuum.Tests;

/// <summary>
/// Builds a small pseudo-2D Bruker DOSY copy (F2-processed 2rr with a reviewed, hash-bound
/// row encoding) in memory: one signal at <see cref="PeakPpm"/> decaying as exp(-b·D).
/// </summary>
public static class BrukerFixture
{
    public const double PeakPpm = 5.0;
    public static readonly double[] BValues = [0, 1e9, 2e9, 3e9, 4e9, 5e9];

    public static Dictionary<string, byte[]> Files(double diffusion, string dataset = "KK2-7", int experiment = 10)
    {
        const int columns = 16;
        int rows = BValues.Length;
        string acquisition = $"{dataset}/{experiment}/", pdata = acquisition + "pdata/1/";
        var files = new Dictionary<string, byte[]>
        {
            [acquisition + "acqus"] = Latin("##TITLE= acqus\n##$PARMODE= 1\n##$PULPROG= <ledbpgp2s>\n##$SOLVENT= <D2O>\n##$PROBHD= <5 mm BBO>\n##$TE= 298.15\n##END=\n"),
            [acquisition + "acqu2s"] = Latin($"##TITLE= acqu2s\n##$TD= {rows}\n##END=\n"),
            [acquisition + "pulseprogram"] = Latin("1 ze\n2 d1\n  p1 ph1\n  go=2 ph31\nexit\n"),
            [pdata + "procs"] = Latin($"##TITLE= procs\n##$SI= {columns}\n##$XDIM= {columns}\n##$DTYPP= 0\n##$BYTORDP= 0\n##$NC_proc= 0\n##$OFFSET= 10\n##$SW_p= 6000\n##$SF= 600\n##$FT_mod= 6\n##$PPARMOD= 1\n##END=\n"),
            [pdata + "proc2s"] = Latin($"##TITLE= proc2s\n##$SI= {rows}\n##$XDIM= {rows}\n##$FT_mod= 0\n##END=\n"),
            [pdata + "title"] = Latin("Made-up DOSY ramp"),
        };
        // ppm axis: 10 - i * (6000 / 600 / 16); the peak column sits at PeakPpm.
        int peak = (int)Math.Round((10 - PeakPpm) / (6000.0 / 600 / columns));
        var matrix = new byte[rows * columns * 4];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < columns; c++)
            {
                double shape = Math.Exp(-Math.Pow(c - peak, 2) / 2.0);
                int value = (int)Math.Round(1_000_000 * shape * Math.Exp(-BValues[r] * diffusion));
                BinaryPrimitives.WriteInt32LittleEndian(matrix.AsSpan((r * columns + c) * 4), value);
            }
        files[pdata + "2rr"] = matrix;
        var encoding = new
        {
            schema = "pelbetor.continuum.bruker-2rr-encoding.v1",
            reviewed = true,
            isF2Processed = true,
            reviewer = "test",
            method = "made-up b list",
            bUnit = "s/m2",
            matrixSha256 = Sha(files[pdata + "2rr"]),
            acqusSha256 = Sha(files[acquisition + "acqus"]),
            acqu2sSha256 = Sha(files[acquisition + "acqu2s"]),
            procsSha256 = Sha(files[pdata + "procs"]),
            proc2sSha256 = Sha(files[pdata + "proc2s"]),
            pulseProgramSha256 = Sha(files[acquisition + "pulseprogram"]),
            gradientInputsSha256 = new Dictionary<string, string>(),
            bValues = BValues,
            temperaturesK = BValues.Select(_ => 298.15).ToArray(),
            rowLabels = BValues.Select((_, i) => "row " + (i + 1).ToString(CultureInfo.InvariantCulture)).ToArray(),
        };
        files[acquisition + "continuum-encoding.json"] = JsonSerializer.SerializeToUtf8Bytes(encoding);
        return files;
    }

    public static MemoryStream Zip(Dictionary<string, byte[]> files)
    {
        var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (path, bytes) in files)
            {
                using var entry = archive.CreateEntry(path).Open();
                entry.Write(bytes);
            }
        stream.Position = 0;
        return stream;
    }

    private static byte[] Latin(string text) => Encoding.Latin1.GetBytes(text);
    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
