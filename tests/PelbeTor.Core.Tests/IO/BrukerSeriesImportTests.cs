/*
 * Writes a 1D Bruker series, one experiment per gradient percentage, through the shared
 * BrukerSeriesFolder helper and imports the whole folder. The tests expect one spectrum per level,
 * metadata keys prefixed by experiment number, three provenance entries per experiment and one
 * acquisition group. A truncated 1r must fail its own experiment only, and an empty folder must
 * yield a single NO_ACQUISITION diagnostic.
 */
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
        BrukerSeriesFolder.Write(Path.Combine(root, "sample"), Percent);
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
        // The first spectrum must be stronger than the last, since attenuation grows with the
        // gradient.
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
        // An 8-byte 1r holds only two int32 values while procs asks for 64 points, so experiment
        // 12 fails and the other five still import.
        File.WriteAllBytes(Path.Combine(root, "sample", "12", "pdata", "1", "1r"), new byte[8]);

        var result = BrukerImporter.Import(root, new BrukerImportOptions());

        Assert.Equal(Percent.Length - 1, result.Spectra.Count);
        var failed = Assert.Single(result.Acquisitions, a => a.Status == "error");
        Assert.Equal("Incomplete spectrum: SI=64, available int32 points=2.", failed.Error);
    }

    [Fact]
    public void Folder_without_acquisitions_is_reported()
    {
        // A subfolder with no experiments at all, separate from the generated series.
        var empty = Directory.CreateDirectory(Path.Combine(root, "empty")).FullName;

        var result = BrukerImporter.Import(empty, new BrukerImportOptions());

        Assert.Empty(result.Spectra);
        Assert.Equal("NO_ACQUISITION", Assert.Single(result.Diagnostics).Code);
    }
}
