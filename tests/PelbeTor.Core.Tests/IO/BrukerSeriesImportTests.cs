using System.Buffers.Binary;
using System.Text;
using PelbeTor.Core.IO;

namespace PelbeTor.Core.Tests.IO;

/// <summary>A made-up 1D Bruker DOSY series (one experiment per gradient level) imported folder-wise.</summary>
public sealed class BrukerSeriesImportTests : IDisposable
{
    static readonly double[] Percent = [5, 20, 35, 50, 65, 80];
    readonly string root = Path.Combine(Path.GetTempPath(), "core-io-series-" + Guid.NewGuid().ToString("N"));

    public BrukerSeriesImportTests()
    {
        for (int e = 0; e < Percent.Length; e++)
        {
            var experiment = Path.Combine(root, "sample", (10 + e).ToString());
            Directory.CreateDirectory(Path.Combine(experiment, "pdata", "1"));
            var gpz = string.Join(" ", Enumerable.Range(0, 8).Select(i => i == 6 ? Percent[e].ToString(System.Globalization.CultureInfo.InvariantCulture) : "0"));
            File.WriteAllText(Path.Combine(experiment, "acqus"), "##TITLE= acqus\n##$PULPROG= <ledbpgp2s1d>\n##$NUC1= <1H>\n##$SOLVENT= <CDCl3>\n##$TE= 298.2\n##$NS= 16\n"
                + "##$D= (0..31)\n" + string.Join(" ", Enumerable.Range(0, 32).Select(i => i == 20 ? "0.1" : "0")) + "\n"
                + "##$P= (0..63)\n" + string.Join(" ", Enumerable.Range(0, 64).Select(i => i == 30 ? "1000" : "0")) + "\n"
                + "##$GPNAM6= <SMSQ10.100>\n##$GPZ= (0..7)\n" + gpz + "\n##END=\n", Encoding.Latin1);
            File.WriteAllText(Path.Combine(experiment, "pdata", "1", "procs"), "##TITLE= procs\n##$SI= 64\n##$DTYPP= 0\n##$BYTORDP= 0\n##$NC_proc= 0\n##$OFFSET= 10\n##$SW_p= 6000\n##$SF= 600\n##END=\n", Encoding.Latin1);
            var spectrum = new byte[64 * 4];
            for (int c = 0; c < 64; c++)
                BinaryPrimitives.WriteInt32LittleEndian(spectrum.AsSpan(c * 4), (int)(1e6 * Math.Exp(-Math.Pow(c - 32, 2) / 4) * Math.Exp(-Percent[e] * Percent[e] * 1e-4)));
            File.WriteAllBytes(Path.Combine(experiment, "pdata", "1", "1r"), spectrum);
        }
    }

    public void Dispose()
    {
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    [Fact]
    public void Series_folder_imports_one_spectrum_per_gradient_and_groups_as_one_ramp()
    {
        var result = BrukerImporter.Import(root, new BrukerImportOptions());

        Assert.Equal(Percent, result.Spectra.Select(s => s.GradientPercent));
        Assert.All(result.Acquisitions, a => Assert.Equal("imported", a.Status));
        Assert.Equal("ledbpgp2s1d", result.Spectra[0].Acquisition!.PulseProgram);
        Assert.Equal(64, result.Spectra[0].Ppm.Length);
        Assert.True(result.Spectra[0].Intensity.Max() > result.Spectra[^1].Intensity.Max());
        Assert.Equal("<ledbpgp2s1d>", result.Metadata["10:PULPROG"]);
        Assert.Equal(Percent.Length * 3, result.Provenance.Count);

        var group = Assert.Single(AcquisitionGrouping.Group(result.Spectra, result.Metadata));
        Assert.Equal(Percent.Length, group.SpectrumNames.Count);
        Assert.True(group.HasMetadata);
    }

    [Fact]
    public void Damaged_processed_file_is_reported_and_the_rest_imported()
    {
        File.WriteAllBytes(Path.Combine(root, "sample", "12", "pdata", "1", "1r"), new byte[8]);

        var result = BrukerImporter.Import(root, new BrukerImportOptions());

        Assert.Equal(Percent.Length - 1, result.Spectra.Count);
        var failed = Assert.Single(result.Acquisitions, a => a.Status == "error");
        Assert.Equal("Incomplete spectrum: SI=64, available int32 points=2.", failed.Error);
    }

    [Fact]
    public void Folder_without_acquisitions_is_reported()
    {
        var empty = Directory.CreateDirectory(Path.Combine(root, "empty")).FullName;

        var result = BrukerImporter.Import(empty, new BrukerImportOptions());

        Assert.Empty(result.Spectra);
        Assert.Equal("NO_ACQUISITION", Assert.Single(result.Diagnostics).Code);
    }
}
