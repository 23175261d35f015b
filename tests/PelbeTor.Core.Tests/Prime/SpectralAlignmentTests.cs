/*
 * Shifts one row of the demo study by three points and checks that the alignment audit finds only
 * that row, reporting an offset of −3. It then checks that Apply moves the row back only when the
 * review flag and an admission text are given. The untouched rows stay as they were, and the
 * admission is recorded on the aligned study.
 */
using PelbeTor.Core;

namespace PelbeTor.Core.Tests.Prime;

public class SpectralAlignmentTests
{
    [Fact]
    public void DriftedSpectrumIsFoundAndOnlyAReviewedAlignmentMovesItBack()
    {
        var original = PrimeImport.Demo();
        var drifted = PrimeJson.Clone(original);
        // Row 5 is shifted 3 points and resealed; the other rows stay as in the original.
        drifted.Spectra[5] = SpectralAlignment.Shift(original.Spectra[5], 3);
        drifted.Seal();

        var audit = Alignment.Audit(drifted);
        var region = audit.Regions.Single(r => r.MinimumPpm < 7.15 && r.MaximumPpm > 7.15);
        Assert.Equal(-3, region.Estimates[5].SourceOffsetPoints);
        Assert.True(region.Estimates[5].CanApply);
        Assert.All(region.Estimates.Where((_, row) => row != 5), e => Assert.False(e.CanApply));

        // Apply refuses when the review flag is false and the admission text is empty.
        Assert.Throws<InvalidOperationException>(() => SpectralAlignment.Apply(drifted, audit, [region.Id], false, "", CancellationToken.None));
        var aligned = SpectralAlignment.Apply(drifted, audit, [region.Id], true, "line moved as a whole", CancellationToken.None);
        aligned.Validate(true);
        Assert.NotEqual(drifted.Fingerprint, aligned.Fingerprint);
        // Range(First + 3, Last − First − 6) covers indices First + 3 through Last − 4. It leaves
        // out the edge points the shift could not restore.
        var index = Enumerable.Range(region.First + 3, region.Last - region.First - 6);
        Assert.All(index, i => Assert.Equal(original.Spectra[5][i], aligned.Spectra[5][i], 1e-12));
        // Row 4 was not drifted, so alignment leaves it unchanged.
        Assert.Equal(drifted.Spectra[4], aligned.Spectra[4]);
        Assert.Contains("line moved as a whole", aligned.Alignment!.Admissions.Single());
    }
}
