/*
 * Tests the Bruker zip import. An archive built by BrukerFixture is inspected into one analyzable
 * ramp whose sample name and b values survive the import, and whose mean window at a peak decays
 * as exp(-b D). The second test builds a zip whose 2rr matrix has one changed byte, a zip with no
 * processed data, and a zip with an entry path that climbs out of the archive, and checks that
 * each is refused in its own way.
 */
using System.IO.Compression;
using PelbeTor.Continuum.Bruker;

namespace PelbeTor.Continuum.Tests;

public sealed class BrukerImportTests
{
    [Fact]
    public void ZipOfAReviewedPseudo2DRampIsReadAndItsWindowDecays()
    {
        // DefaultPeaks[1] is the 3.5 ppm peak with D = 4e-10, so at the last b of 4e9 the expected
        // ratio is exp(-1.6), about 0.20.
        var peak = BrukerFixture.DefaultPeaks[1];
        using var zip = new MemoryStream(BrukerFixture.Zip());
        var document = BrukerImportService.InspectZip(zip);

        var ramp = Assert.Single(document.Ramps);
        // Joining the ramp's diagnostics into the message shows why a blocked ramp cannot be
        // analyzed.
        Assert.True(ramp.CanAnalyze, string.Join("; ", ramp.Diagnostics.Select(d => d.MessageEn)));
        Assert.Equal("KK2-7", ramp.SampleName);
        Assert.Equal(BrukerFixture.BValues, ramp.BValues);
        BrukerImportService.VerifyDocument(document);

        var window = BrukerImportService.ExtractMeanWindow(ramp, peak.Ppm, 0.02);
        // Dividing each row by the b = 0 row cancels the amplitude and line shape, leaving exp(-b
        // D), compared to two decimal places.
        for (int i = 1; i < window.Length; i++)
            Assert.Equal(Math.Exp(-BrukerFixture.BValues[i] * peak.D), window[i] / window[0], 2);
    }

    [Fact]
    public void ChangedBytesAndNonBrukerZipsAreRefusedWithTheirOwnMessages()
    {
        using var changed = new MemoryStream();
        changed.Write(BrukerFixture.Zip());
        // Update mode lets the entry be replaced, and leaveOpen keeps the stream readable after
        // the archive is disposed.
        using (var archive = new ZipArchive(changed, ZipArchiveMode.Update, leaveOpen: true))
        {
            var entry = archive.GetEntry("KK2-7/10/pdata/1/2rr")!;
            byte[] bytes;
            using (var read = entry.Open()) { using var copy = new MemoryStream(); read.CopyTo(copy); bytes = copy.ToArray(); }
            bytes[0] ^= 1; // the reviewed encoding no longer binds the matrix
            entry.Delete();
            using var write = archive.CreateEntry("KK2-7/10/pdata/1/2rr").Open();
            write.Write(bytes);
        }
        // The stream is rewound so InspectZip reads the rewritten archive from its start.
        changed.Position = 0;
        var blocked = Assert.Single(BrukerImportService.InspectZip(changed).Ramps);
        Assert.False(blocked.CanAnalyze);
        Assert.Contains(blocked.Diagnostics, d => d.MessageEn.Contains("hashes do not match"));

        // A zip with no Bruker files gives no ramps and a document-level diagnostic, not an
        // exception.
        using var other = Zip(("notes/readme.txt", "not NMR"u8.ToArray()));
        var document = BrukerImportService.InspectZip(other);
        Assert.Empty(document.Ramps);
        Assert.Contains(document.Diagnostics, d => d.Code == "bruker.no-processed-data" && d.MessageEn == "No 1r/2rr exists in the selected processing.");

        // An entry path with "../" is refused by throwing, unlike the two cases above.
        using var traversal = Zip(("../acqus", "x"u8.ToArray()));
        Assert.Throws<InvalidDataException>(() => BrukerImportService.InspectZip(traversal));
    }

    private static MemoryStream Zip(params (string Path, byte[] Bytes)[] files)
    {
        var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (path, bytes) in files)
            {
                using var entry = archive.CreateEntry(path).Open();
                entry.Write(bytes);
            }
        // The stream is rewound so the caller reads the archive from its start.
        stream.Position = 0;
        return stream;
    }
}
