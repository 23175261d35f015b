/*
 * Runs a three-entry batch end to end and checks each entry's state, the saved receipt and the
 * mean-ramp report. Two entries use the demo study: the second is a clone with experiment numbers
 * moved up by 100. The third points at a root that does not exist, so it must fail without
 * stopping the others. RunAsync writes batch.prime.json and report/prime_report.json into a
 * temporary folder, which the finally block deletes.
 */
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.Core.Tests.Prime;

public class PrimeBatchRunTests
{
    [Fact]
    public async Task BatchComputesEachRampRecordsFailuresAndWritesReceiptAndMeanRampReport()
    {
        var first = PrimeImport.Demo();
        var second = PrimeJson.Clone(first);
        // The rows are rebuilt with experiment numbers plus 100 before Seal, so the clone is
        // sealed as the distinct ramp 110:125 that the second entry selects.
        second.Rows = second.Rows.Select(r => r with { Experiment = r.Experiment + 100 }).ToArray();
        second.Seal();
        var options = new PrimeMapOptions();
        options.Solver.Algorithm = "train-per-bin"; options.Solver.Engine = "native"; options.Solver.Bins = 64;
        options.Solver.MinimumPpm = 6.0; options.Solver.MaximumPpm = 8.0; options.Solver.SpectralBinPoints = 4; options.Solver.MinimumD = 0.05; options.Solver.MaximumD = 5;
        var document = new PrimeBatchDocument { Name = "batch" };
        document.Entries.Add(new PrimeBatchEntry { Sample = "demo", Experiments = "10:25", Session = new PrimeSession { Study = first } });
        document.Entries.Add(new PrimeBatchEntry { Sample = "demo", Experiments = "110:125", Session = new PrimeSession { Study = second } });
        // A fresh GUID makes sure this root cannot exist, which forces the "gone" entry into the
        // error state.
        var missing = Path.Combine(Path.GetTempPath(), "prime-missing-" + Guid.NewGuid().ToString("N"));
        document.Entries.Add(new PrimeBatchEntry { Sample = "gone", Root = missing, Experiments = "1:8" });
        var folder = Directory.CreateTempSubdirectory("prime-batch-");
        try
        {
            await PrimeBatch.RunAsync(document, folder.FullName, null, CancellationToken.None, options: options);
            // Entries keep their own states, and here the batch as a whole reports "error" because
            // one entry failed even though two completed.
            Assert.Equal(["completed", "completed", "error"], document.Entries.Select(e => e.State).ToArray());
            Assert.Equal("error", document.State);
            var receipt = await PrimeBatchDocuments.OpenAsync(Path.Combine(folder.FullName, "batch.prime.json"), CancellationToken.None);
            Assert.Equal(document.Entries[0].SessionSha256, receipt.Entries[0].SessionSha256);
            Assert.NotEmpty(receipt.Entries[0].SessionSha256);

            using var report = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(folder.FullName, "report", "prime_report.json")));
            // Both completed entries share the sample name "demo" and the failed one wrote
            // nothing, so the report holds exactly one sample.
            var sample = Assert.Single(report.RootElement.GetProperty("samples").EnumerateArray());
            // The mean row near 7.15 ppm (within 0.02) must average both ramps, so ramps is 2 and
            // meanD is about 0.55 within 0.03.
            var row = sample.GetProperty("mean").EnumerateArray().Single(m => Math.Abs(m.GetProperty("ppm").GetDouble() - 7.15) < 0.02);
            Assert.Equal(2, row.GetProperty("ramps").GetInt32());
            Assert.Equal(0.55, row.GetProperty("meanD").GetDouble(), 0.03);
        }
        finally { folder.Delete(true); }
    }
}
