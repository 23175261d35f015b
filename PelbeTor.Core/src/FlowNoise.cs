/*
 * Estimates receiver noise from the tail of a complex FID, carries a noise sigma through a
 * weighted spectral integral, and reads raw Bruker FID samples. Estimate takes a robust MAD-based
 * sigma from the real and imaginary channels. It marks the result verified only when both channels
 * pass an autocorrelation check and a half-window stability check. IntegralSigma scales a sigma by
 * the windowed Fourier transform of the spectral weights. ReadReceiverFid decodes int32 complex
 * pairs using acqus parameters and drops the group-delay points.
 */
using MathNet.Numerics.IntegralTransforms;
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Numerics;

namespace PelbeTor.Core;

/// <summary>
/// Its last three fields match the tuple that FlowNoise.Estimate returns.
/// </summary>
public sealed record FlowSpectrum(double[] X, Complex[] Y, double[] Window, double ReceiverSigma, bool NoiseVerified, string NoiseReview);
public static class FlowNoise
{
    public static (double Sigma, bool Verified, string Review) Estimate(Complex[] fid, double startFraction = .75, double endFraction = 1)
    {
        // Sorts its argument in place. For even lengths it averages the two middle values; for odd
        // lengths both indices point at the same element.
        static double Median(double[] p) { Array.Sort(p); return (p[(p.Length - 1) / 2] + p[p.Length / 2]) / 2; }
        // 1.4826 scales the MAD to the standard deviation of Gaussian noise. The clone keeps q
        // unsorted for the deviation pass.
        static double Mad(double[] q) { double med = Median((double[])q.Clone()); return 1.4826022185 * Median(q.Select(x => Math.Abs(x - med)).ToArray()); }
        if (!double.IsFinite(startFraction) || !double.IsFinite(endFraction) || startFraction < .5 || endFraction > 1 || endFraction <= startFraction) throw new ArgumentException("Noise window must be within the second half of the unapodized FID.");
        // For example, with 2048 points and the defaults, a=1536 and b=2048, giving a 512-point
        // tail. Fewer than 128 points returns NaN with Verified false rather than throwing.
        int a = (int)(fid.Length * startFraction), b = (int)(fid.Length * endFraction); var t = fid[a..b]; if (t.Length < 128) return (double.NaN, false, "FID tail has fewer than 128 points");
        bool ok = true; double sigma = 0, rho = 0, asym = 0;
        foreach (var f in new[] { t.Select(z => z.Real).ToArray(), t.Select(z => z.Imaginary).ToArray() })
        {
            double s = Mad(f), mean = f.Average(), den = f.Sum(x => (x - mean) * (x - mean));
            // Finds the largest absolute normalized autocorrelation over lags 1 to 8. The 1e-30
            // floor avoids dividing by zero on a constant channel.
            double r = Enumerable.Range(1, 8).Max(lag => Math.Abs(Enumerable.Range(0, f.Length - lag).Sum(i => (f[i] - mean) * (f[i + lag] - mean)) / Math.Max(1e-30, den)));
            double h = t.Length / 2;
            double ma = Mad(f[..(int)h]), mb = Mad(f[(int)h..]);
            // Verification needs both channels to pass, because each pass ANDs into ok. The checks
            // are a positive finite sigma, correlation below 0.15, and half-window MADs within a
            // factor of 1.5.
            ok &= s > 0 && double.IsFinite(s) && r < .15 && Math.Min(ma, mb) > 0 && Math.Max(ma, mb) / Math.Min(ma, mb) < 1.5;
            // The reported sigma, rho and asymmetry are the worse of the two channels.
            sigma = Math.Max(sigma, s); rho = Math.Max(rho, r); asym = Math.Max(asym, Math.Max(ma, mb) / Math.Max(1e-30, Math.Min(ma, mb)));
        }
        return (sigma, ok, FormattableString.Invariant($"FID window {startFraction:P1}–{endFraction:P1}, n={t.Length}; max |rho(1..8)|={rho:G4} (<0.15); half-MAD ratio={asym:G4} (<1.5); quadrature sigma={sigma:G6}. Normalization/phase uncertainty not included."));
    }
    public static double IntegralSigma(double[] spectralWeights, double[] window, double sigma)
    {
        if (spectralWeights.Length != window.Length) throw new ArgumentException("Noise propagation dimensions");
        // Reverses the weights and rotates them by n/2. For n=4, indices 0,1,2,3 land at 1,0,3,2.
        int n = window.Length; var k = new Complex[n]; for (int i = 0; i < n; i++) k[(n - 1 - i + n / 2) % n] = spectralWeights[i];
        // AsymmetricScaling leaves the forward transform unscaled, so the result is sigma times
        // the root of the summed, window-weighted squared magnitudes.
        Fourier.Forward(k, FourierOptions.AsymmetricScaling); return sigma * Math.Sqrt(k.Select((v, j) => v.Magnitude * v.Magnitude * window[j] * window[j]).Sum());
    }
}
public static class FlowNoiseInspection
{
    public static Complex[] ReadReceiverFid(string directory)
    {
        var acq = BrukerJcampReader.Read(Path.Combine(directory, "acqus"));
        int td = acq.GetInt("TD") ?? 0; double delay = acq.GetDouble("GRPDLY") ?? double.NaN;
        // Accepts only DTYPA 0 (int32) with an even TD from 16 to 8,000,000. GRPDLY must be a
        // whole number below TD/2, so at least one complex point survives.
        if (acq.GetInt("DTYPA") != 0 || td < 16 || td > 8000000 || td % 2 != 0 || !double.IsFinite(delay) || delay < 0 || delay >= td / 2 || Math.Abs(delay - Math.Round(delay)) > 1e-9) throw new InvalidDataException("Unsupported FID: int32 complex pairs and integer GRPDLY required. No conversion guessed.");
        byte[] b = File.ReadAllBytes(Path.Combine(directory, "fid")); if (b.Length < td * 4) throw new InvalidDataException("Truncated FID."); bool big = acq.GetInt("BYTORDA") == 1;
        int ri(int i) => big ? BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(i * 4, 4)) : BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(i * 4, 4));
        // Skips GRPDLY complex points. For example, TD=32768 and GRPDLY=76 yield 16308 points,
        // starting at int index 152.
        return Enumerable.Range((int)delay, td / 2 - (int)delay).Select(j => new Complex(ri(2 * j), ri(2 * j + 1))).ToArray();
    }
}
