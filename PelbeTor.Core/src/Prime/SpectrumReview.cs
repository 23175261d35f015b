namespace PelbeTor.Core;

/// <summary>One acquisition of a region review: its experiment, b (null while the encoding is
/// pending), gradient and the signed mean intensity of the window on the common import scale.</summary>
public sealed record SpectrumRegionPoint(int Experiment, double? BSi, double GradientPercent, double SignedIntensity);

/// <summary>The original signed observations of one spectral window, row by row, without any fit.</summary>
public static class SpectrumReview
{
    public static SpectrumRegionPoint[] Region(PrimeStudy study, double ppm, double halfWidth)
    {
        var values = Signals.Extract(study, ppm, halfWidth);
        bool hasB = study.BSi.Length == study.Spectra.Length;
        return values.Select((v, i) => new SpectrumRegionPoint(
            study.Rows.Length > i ? study.Rows[i].Experiment : i + 1,
            hasB ? study.BSi[i] : null,
            study.Rows.Length > i ? study.Rows[i].GradientPercent : double.NaN, v)).ToArray();
    }
}
