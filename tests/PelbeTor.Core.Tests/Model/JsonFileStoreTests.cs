/*
 * Saves four revisions of one fit to the same path with three backups kept, then reads every file
 * back. It checks the rotation order, that no older backup survives, that no temporary file
 * remains, and that the excluded point's residual comes back as NaN.
 */
using PelbeTor.Core;
using PelbeTor.Core.Storage;

namespace PelbeTor.Core.Tests.Model;

public class JsonFileStoreTests
{
    [Fact]
    public void SaveKeepsRotatingBackupsAndRoundTripsAFitWithExcludedPoints()
    {
        var folder = Path.Combine(Path.GetTempPath(), "core-model-store-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(folder, "recovery.json");
        try
        {
            var points = Enumerable.Range(0, 5).Select(i => new DataPoint { Index = i, GradientPercent = 10 + 20 * i, Intensity = Math.Exp(-i), Included = i != 2 }).ToList();
            for (var revision = 1; revision <= 4; revision++)
            {
                var fit = ScientificEngine.Fit(points, 1);
                // Count is overwritten with the revision number so each saved file can be told
                // apart on load.
                fit.Count = revision;
                JsonFileStore.Save(path, fit, keepBackups: 3);
            }

            // Newest first: path, path.bak, path.bak.1, path.bak.2 hold revisions 4, 3, 2, 1.
            Assert.Equal(new[] { 4, 3, 2, 1 }, new[] { path, path + ".bak", path + ".bak.1", path + ".bak.2" }.Select(p => JsonFileStore.Load<FitResult>(p).Count));
            Assert.False(File.Exists(path + ".bak.3"));
            var loaded = JsonFileStore.Load<FitResult>(path);
            Assert.True(double.IsNaN(loaded.Residuals[2]));
            Assert.Empty(Directory.GetFiles(folder, "*.tmp"));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
