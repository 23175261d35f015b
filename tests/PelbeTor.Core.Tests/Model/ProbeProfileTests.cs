/*
 * Tests ProbeProfiles in two ways. The first applies a reference-mode profile to sample settings
 * and checks that D = |m|·Dref·Kref/(|mref|·K) and that applying it turns UseReference off. It
 * also checks that a later gradient edit, or a reference Δ of 0.5 ms, is refused. The second
 * matches acquisitions by their PROBHD header: a profile with a matching serial wins, a
 * family-only match goes to review, and differing headers are flagged as mixed.
 */
using PelbeTor.Core;
using PelbeTor.Core.Analysis;

namespace PelbeTor.Core.Tests.Model;

public class ProbeProfileTests
{
    [Fact]
    public void AppliedReferenceProfileScalesTheSampleSlopeByTheReferenceAndRefusesLaterEdits()
    {
        // A sine PGSE standard (Dref = 1.902e-9, |mref| = 1.8875, δef = 3.5 ms, Δ = 50 ms) applied
        // to an SMSQ STE-BPP literal sample.
        var profile = new ProbeProfile
        {
            Id = "custom-test", Name = "Test probe", Mode = "reference",
            Reference = new ProbeReference { Diffusion1e9 = 1.902, SlopeMagnitude = 1.8875, DeltaEffectiveMs = 3.5, BigDeltaMs = 50, BppGapMs = 1, Model = "sine-pgse" }
        };
        var settings = new AnalysisSettings { DeltaMilliseconds = 1.2, BigDeltaMilliseconds = 80, UseReference = true };
        ProbeProfiles.Apply(settings, profile);

        Assert.False(settings.UseReference);
        Assert.Equal("literal-probe-recipes-0.32525", settings.SmsqTimingModel);
        Assert.Equal(ProbeProfiles.DeriveGradient(profile), settings.AppliedProbeProfile!.AppliedGmaxTeslaPerMeter);
        var k = ScientificEngine.TimingFactor(settings.Gamma, 1.2, 80, 1, PulseSequence.SteBpp, GradientShape.Smsq, "literal-probe-recipes-0.32525");
        var d = ProbeProfiles.Calculate(new FitResult { Slope = -2.5, Count = 3 }, settings).Diffusion;
        // For a sine PGSE reference, K = γ²δ²(4/π²)(Δ − δ/4) in seconds. ReferenceFactor gives the
        // same bracket in milliseconds: (4/π²)(50 − 0.875) ≈ 19.91.
        var kReference = settings.Gamma * settings.Gamma * .0035 * .0035 * 4 / (Math.PI * Math.PI) * (.05 - .0035 / 4);
        Assert.Equal(4 / (Math.PI * Math.PI) * (50 - 3.5 / 4), ProbeProfiles.ReferenceFactor(profile), 1e-12);
        Assert.Equal(2.5 * 1.902e-9 * kReference / (1.8875 * k), d, 1e-20);

        // A 1 % change to the gradient strength after Apply no longer agrees with the applied
        // profile, so Calculate throws.
        settings.GradientTeslaPerMeter *= 1.01;
        Assert.Throws<ArgumentException>(() => ProbeProfiles.Calculate(new FitResult { Slope = -2.5, Count = 3 }, settings));
        Assert.Throws<ArgumentException>(() => ProbeProfiles.Validate(profile with { Reference = profile.Reference with { BigDeltaMs = 0.5 } }));
    }

    [Fact]
    public void MatchPrefersTheMostSpecificEnabledProfileAndLeavesFamilyMatchesForReview()
    {
        static Spectrum Acquired(string header) => new()
        {
            Name = "1",
            Acquisition = new PelbeTor.Core.IO.AcquisitionSource { Parameters = new(StringComparer.OrdinalIgnoreCase) { ["PROBHD"] = $"<{header}>", ["INSTRUM"] = "<spect>", ["NUC1"] = "<1H>" } }
        };
        Assert.All(ProbeProfiles.BuiltIns, ProbeProfiles.Validate);
        // A copy of the first built-in profile restricted to serial Z1_2, making it the more
        // specific candidate for headers that carry that serial.
        var serialProfile = ProbeProfiles.BuiltIns[0] with { Id = "custom-serial", Name = "Serial", Serials = ["Z1_2"] };

        var bySerial = ProbeProfiles.Match([Acquired("5 mm TBI Z1_2"), Acquired("5 mm TBI Z1_2")], [.. ProbeProfiles.BuiltIns, serialProfile]);
        Assert.Equal("matched-literal-profile", bySerial.Status);
        Assert.Equal("custom-serial", bySerial.Selected!.Id);
        Assert.True(bySerial.CanApplyAutomatically);

        var byFamily = ProbeProfiles.Match([Acquired("5 mm TBI Z9_9")], [.. ProbeProfiles.BuiltIns, serialProfile]);
        Assert.Equal("review-required", byFamily.Status);
        Assert.False(byFamily.CanApplyAutomatically);

        Assert.Equal("mixed-acquisition", ProbeProfiles.Match([Acquired("5 mm TBI Z1_2"), Acquired("5 mm TBO Z1_2")], ProbeProfiles.BuiltIns).Status);
    }
}
