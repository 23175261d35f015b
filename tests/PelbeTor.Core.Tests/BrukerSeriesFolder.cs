using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace PelbeTor.Core.Tests;

/// <summary>
/// Writes a made-up 1D Bruker DOSY series into a folder: one experiment (10, 11, ...) per gradient level, each a
/// Gaussian line at the centre column of <paramref name="size"/> that decays as exp(−g²·<paramref name="rate"/>),
/// with up to ±<paramref name="noise"/> added to each point.
/// </summary>
internal static class BrukerSeriesFolder
{
    public static void Write(string folder, double[] percent, int size = 64, double rate = 1e-4, int noise = 0)
    {
        var random = new Random(7);
        for (int e = 0; e < percent.Length; e++)
        {
            var experiment = Path.Combine(folder, (10 + e).ToString(CultureInfo.InvariantCulture));
            Directory.CreateDirectory(Path.Combine(experiment, "pdata", "1"));
            var gpz = string.Join(" ", Enumerable.Range(0, 8).Select(i => i == 6 ? percent[e].ToString(CultureInfo.InvariantCulture) : "0"));
            File.WriteAllText(Path.Combine(experiment, "acqus"), "##TITLE= acqus\n##$PULPROG= <ledbpgp2s1d>\n##$NUC1= <1H>\n##$SOLVENT= <CDCl3>\n##$TE= 298.2\n##$NS= 16\n"
                + "##$D= (0..31)\n" + string.Join(" ", Enumerable.Range(0, 32).Select(i => i == 20 ? "0.1" : "0")) + "\n"
                + "##$P= (0..63)\n" + string.Join(" ", Enumerable.Range(0, 64).Select(i => i == 30 ? "1000" : "0")) + "\n"
                + "##$GPNAM6= <SMSQ10.100>\n##$GPZ= (0..7)\n" + gpz + "\n##END=\n", Encoding.Latin1);
            File.WriteAllText(Path.Combine(experiment, "pdata", "1", "procs"), "##TITLE= procs\n##$SI= " + size + "\n##$DTYPP= 0\n##$BYTORDP= 0\n##$NC_proc= 0\n##$OFFSET= 10\n##$SW_p= 6000\n##$SF= 600\n##END=\n", Encoding.Latin1);
            var spectrum = new byte[size * 4];
            for (int c = 0; c < size; c++)
                BinaryPrimitives.WriteInt32LittleEndian(spectrum.AsSpan(c * 4), (int)(1e6 * Math.Exp(-Math.Pow((c - size / 2) * 64.0 / size, 2) / 4) * Math.Exp(-percent[e] * percent[e] * rate)) + random.Next(-noise, noise + 1));
            File.WriteAllBytes(Path.Combine(experiment, "pdata", "1", "1r"), spectrum);
        }
    }
}
