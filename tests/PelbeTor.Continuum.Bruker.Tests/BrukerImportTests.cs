using System.IO.Compression;
using PelbeTor.Continuum.Bruker;

namespace PelbeTor.Continuum.Tests;

public sealed class BrukerImportTests
{
    [Fact]
    public void ZipOfAReviewedPseudo2DRampIsReadAndItsWindowDecays()
    {
        const double diffusion = 5e-10;
        using var zip = BrukerFixture.Zip(BrukerFixture.Files(diffusion));
        var document = BrukerImportService.InspectZip(zip);

        var ramp = Assert.Single(document.Ramps);
        Assert.True(ramp.CanAnalyze, string.Join("; ", ramp.Diagnostics.Select(d => d.MessageEn)));
        Assert.Equal("KK2-7", ramp.SampleName);
        Assert.Equal(BrukerFixture.BValues, ramp.BValues);
        BrukerImportService.VerifyDocument(document);

        var window = BrukerImportService.ExtractMeanWindow(ramp, BrukerFixture.PeakPpm, 0.4);
        for (int i = 1; i < window.Length; i++)
            Assert.Equal(Math.Exp(-(BrukerFixture.BValues[i] - BrukerFixture.BValues[0]) * diffusion), window[i] / window[0], 2);
    }

    [Fact]
    public void ChangedBytesAndNonBrukerZipsAreRefusedWithTheirOwnMessages()
    {
        var files = BrukerFixture.Files(5e-10);
        files["KK2-7/10/pdata/1/2rr"][0] ^= 1; // the reviewed encoding no longer binds the matrix
        using (var zip = BrukerFixture.Zip(files))
        {
            var ramp = Assert.Single(BrukerImportService.InspectZip(zip).Ramps);
            Assert.False(ramp.CanAnalyze);
            Assert.Contains(ramp.Diagnostics, d => d.MessageEn.Contains("hashes do not match"));
        }

        using var other = BrukerFixture.Zip(new() { ["notes/readme.txt"] = "not NMR"u8.ToArray() });
        var document = BrukerImportService.InspectZip(other);
        Assert.Empty(document.Ramps);
        Assert.Contains(document.Diagnostics, d => d.Code == "bruker.no-processed-data" && d.MessageEn == "No 1r/2rr exists in the selected processing.");

        using var traversal = BrukerFixture.Zip(new() { ["../acqus"] = "x"u8.ToArray() });
        Assert.Throws<InvalidDataException>(() => BrukerImportService.InspectZip(traversal));
    }
}
