/*
 * Builds a fixed synthetic AnalysisRequest from 23 irregularly spaced b-values and three signals
 * computed exactly from exponentials, with a plan equal to the AnalysisPlan defaults.
 */
using PelbeTor.Continuum.Contracts;

namespace PelbeTor.Continuum.Scientific;

public static class DevelopmentExamples
{
    public static AnalysisRequest CreateRequest()
    {
        // The coordinates are in SI units, so b times a diffusion coefficient is dimensionless.
        // All generating coefficients below lie inside the plan's 1e-11 to 5e-9 grid.
        double[] b = [0, 17e6, 48e6, 92e6, 161e6, 244e6, 356e6, 493e6, 651e6, 847e6,
            1_059e6, 1_312e6, 1_591e6, 1_912e6, 2_278e6, 2_679e6, 3_126e6, 3_624e6, 4_169e6,
            4_771e6, 5_432e6, 6_151e6, 6_937e6];

        return new()
        {
            Data = new()
            {
                SourceLabel = "SYNTHETIC · 23 irregular explicit b · three arithmetic signals · not KK2",
                SourceKind = "synthetic",
                EncodingReviewed = true,
                EncodingProvenance = "Development fixture v1. Hand-declared SI b coordinates; exact independent exponential generator; no spectrometer or experimental calibration claim.",
                BValues = b,
                Signals =
                [
                    new()
                    {
                        // The mono signal falls from 1 at b=0 to about exp(-3.82)≈0.022 at the
                        // largest b. The third signal's exponential falls to about 1e-5 there, so
                        // adding 0.002·sin(1.7·22) leaves the last point near -0.0006.
                        Id = "synthetic-mono",
                        Ppm = 7.1,
                        Values = b.Select(x => Math.Exp(-x * 5.5e-10)).ToArray()
                    },
                    new()
                    {
                        Id = "synthetic-mixture",
                        Ppm = 4.2,
                        Values = b.Select(x => 0.65 * Math.Exp(-x * 2.8e-10) + 0.35 * Math.Exp(-x * 1.25e-9)).ToArray()
                    },
                    new()
                    {
                        Id = "synthetic-signed-noisy",
                        Ppm = 1.3,
                        Values = b.Select((x, i) => 0.32 * Math.Exp(-x * 1.5e-9) + 0.002 * Math.Sin(i * 1.7)).ToArray()
                    }
                ]
            },
            Plan = new()
            {
                MinimumD = 1e-11,
                MaximumD = 5e-9,
                GridSize = 64,
                Lambda = 1e-4,
                Method = "tikhonov",
                RegularizationOrder = 2
            }
        };
    }
}
