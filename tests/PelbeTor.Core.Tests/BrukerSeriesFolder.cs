using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace PelbeTor.Core.Tests;

/// <summary>
/// Writes a made-up 1D Bruker DOSY series into a folder: one experiment (10, 11, ...) per gradient level, each a
/// Gaussian line at the centre column that decays as exp(−g²·1e-4).
/// </summary>
internal static class BrukerSeriesFolder
{
    public static void Write(string folder, double[] percent)
    {
        for (int e = 0; e < percent.Length; e++)
        {
            var experiment = Path.Combine(folder, (10 + e).ToString(CultureInfo.InvariantCulture));
            Directory.CreateDirectory(Path.Combine(experiment, "pdata", "1"));
            var gpz = string.Join(" ", Enumerable.Range(0, 8).Select(i => i == 6 ? percent[e].ToString(CultureInfo.InvariantCulture) : "0"));
            File.WriteAllText(Path.Combine(experiment, "acqus"), "##TITLE= acqus\n##$PULPROG= <ledbpgp2s1d>\n##$NUC1= <1H>\n##$SOLVENT= <CDCl3>\n##$TE= 298.2\n##$NS= 16\n"
                + "##$D= (0..31)\n" + string.Join(" ", Enumerable.Range(0, 32).Select(i => i == 20 ? "0.1" : "0")) + "\n"
                + "##$P= (0..63)\n" + string.Join(" ", Enumerable.Range(0, 64).Select(i => i == 30 ? "1000" : "0")) + "\n"
                + "##$GPNAM6= <SMSQ10.100>\n##$GPZ= (0..7)\n" + gpz + "\n##END=\n", Encoding.Latin1);
            File.WriteAllText(Path.Combine(experiment, "pdata", "1", "procs"), "##TITLE= procs\n##$SI= 64\n##$DTYPP= 0\n##$BYTORDP= 0\n##$NC_proc= 0\n##$OFFSET= 10\n##$SW_p= 6000\n##$SF= 600\n##END=\n", Encoding.Latin1);
            var spectrum = new byte[64 * 4];
            for (int c = 0; c < 64; c++)
                BinaryPrimitives.WriteInt32LittleEndian(spectrum.AsSpan(c * 4), (int)(1e6 * Math.Exp(-Math.Pow(c - 32, 2) / 4) * Math.Exp(-percent[e] * percent[e] * 1e-4)));
            File.WriteAllBytes(Path.Combine(experiment, "pdata", "1", "1r"), spectrum);
        }
    }
}
