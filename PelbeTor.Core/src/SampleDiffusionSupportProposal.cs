/*
 * Holds a proposal to widen a sample's measured diffusion-coefficient range, and checks that every
 * stored number matches what it recomputes from the attached linear review. Validate reruns the
 * derivation from the review's b values and admissible signals. VerifyInputs and
 * ValidateAppliedRange both call Validate first; the first then compares the input hash with fresh
 * observations, and the second compares a requested range with the suggestion. Describe renders
 * the range and status in Spanish or English and appends the review's own text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed record SampleDiffusionSupportProposal
{
    public string Schema { get; init; } = "pelbetor.sample-diffusion-support-proposal.v2";
    public string Protocol { get; init; } = "sample-linear-multisignal-expand-only-v2";
    public string RangeBasis { get; init; } = "measured";
    public string DiffusionUnit { get; init; } = "1e-9 m2/s";
    public string InputSha256 { get; init; } = "";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AcquisitionFingerprint { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OriginalContentSha256 { get; init; }
    public double CurrentMinimumMeasuredD { get; init; }
    public double CurrentMaximumMeasuredD { get; init; }
    public double SuggestedMinimumMeasuredD { get; init; }
    public double SuggestedMaximumMeasuredD { get; init; }
    public double FivePercentSlowSensitivityD { get; init; }
    public double OnePercentFastVisibilityD { get; init; }
    public SampleDiffusionLinearReview Review { get; init; } = null!;
    public string Status { get; init; } = "unassessed";
    /// <summary>
    /// Validate ties Status to whether admissible signals exist, so this is true exactly when at
    /// least one admissible signal backed the suggestion.
    /// </summary>
    public bool CanApply => Status == "proposal-requires-explicit-review";
    public string[] Limitations { get; init; } = [];

    public void Validate()
    {
        Review.Validate();
        var signals=Review.Signals.Where(s=>s.IsAdmissible).ToArray();
        var b=Review.Signals[0].BSi;
        // Converts to 1e-9 m²/s the D that loses 5% of signal across the full b span of the first
        // signal. For example, b from 0 to 2e9 s/m² gives 0.0513/2e9·1e9 ≈ 0.0256.
        double fivePercent=-Math.Log(0.95)/(b.Max()-b.Min())*1e9;
        // Gives the D whose signal falls to 1% at the smallest positive b. For example, with b =
        // 1e8 s/m² this is 4.605/1e8·1e9 ≈ 46.05.
        double onePercent=-Math.Log(0.01)/b.Where(v=>v>0).Min()*1e9;
        // Takes the lowest of the current minimum, the 5% figure and a third of the slowest
        // admissible measured D. With no admissible signal, the bound stays unchanged.
        double expectedMinimum=signals.Length>0?Math.Min(CurrentMinimumMeasuredD,Math.Min(fivePercent,signals.Min(s=>s.MeasuredD!.Value)/3)):CurrentMinimumMeasuredD;
        double expectedMaximum=signals.Length>0?Math.Max(CurrentMaximumMeasuredD,Math.Max(onePercent,signals.Max(s=>s.MeasuredD!.Value)*3)):CurrentMaximumMeasuredD;
        // Stored values are compared with exact equality, so they must come from the same
        // arithmetic as the lines above. The suggested range may only contain the current one,
        // never shrink it.
        if (Schema!="pelbetor.sample-diffusion-support-proposal.v2" || Protocol!="sample-linear-multisignal-expand-only-v2"
         || RangeBasis!="measured" || DiffusionUnit!="1e-9 m2/s" || InputSha256!=Review.InputSha256
         || CurrentMinimumMeasuredD!=Review.MinimumMeasuredD || CurrentMaximumMeasuredD!=Review.MaximumMeasuredD
         || !SampleDiffusionLinearDiagnostic.ValidRange(SuggestedMinimumMeasuredD,SuggestedMaximumMeasuredD)
         || SuggestedMinimumMeasuredD>CurrentMinimumMeasuredD || SuggestedMaximumMeasuredD<CurrentMaximumMeasuredD
         || !double.IsFinite(FivePercentSlowSensitivityD+OnePercentFastVisibilityD)
         || FivePercentSlowSensitivityD<=0 || OnePercentFastVisibilityD<=0
         || FivePercentSlowSensitivityD!=fivePercent || OnePercentFastVisibilityD!=onePercent
         || SuggestedMinimumMeasuredD!=expectedMinimum || SuggestedMaximumMeasuredD!=expectedMaximum
         || Status!=(signals.Length>0?"proposal-requires-explicit-review":"unassessed")
         || (OriginalContentSha256!=null && !SampleDiffusionLinearDiagnostic.ValidHash(OriginalContentSha256)))
            throw new InvalidDataException("Invalid expansion-only measured-D linear proposal.");
    }


    /// <summary>Ties the proposal to the same immutable scientific inputs before calculation.</summary>
    public void VerifyInputs(double[] bSi, double[][] signedSignals, double[]? ppm = null)
    {
        // Validate runs first so that a proposal whose fields are inconsistent fails before any
        // hashing.
        Validate();
        var expected = SampleDiffusionLinearDiagnostic.InputHash(bSi, signedSignals,
            CurrentMinimumMeasuredD, CurrentMaximumMeasuredD, ppm, Review.Policy);
        // The hash also covers the current range, the spectral points and the review policy, so a
        // change to any of them rejects the proposal.
        if (InputSha256 != expected)
            throw new InvalidDataException("The sample linear proposal belongs to different signed observations, b values or spectral points. Review this ramp again before calculation.");
    }

    public void ValidateAppliedRange(double minimum, double maximum)
    {
        Validate();
        // Uses a relative tolerance of 1e-10. A suggested minimum of 0.02 accepts a request only
        // within about 2e-12 of it.
        if (!CanApply || Math.Abs(minimum / SuggestedMinimumMeasuredD - 1) > 1e-10
                      || Math.Abs(maximum / SuggestedMaximumMeasuredD - 1) > 1e-10)
            throw new InvalidDataException("The requested measured-D range does not match the explicitly reviewed sample linear proposal.");
    }

    public string Describe(string language = "es")
    {
        var es = language == "es";
        // Any language other than "es" falls back to English text with en-GB number formatting.
        var culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        return (es ? "Propuesta v2, sólo ampliación de D MEDIDA: " : "V2 expansion-only MEASURED-D proposal: ")
            + $"{SuggestedMinimumMeasuredD.ToString("G8",culture)}–{SuggestedMaximumMeasuredD.ToString("G8",culture)} ×10⁻⁹ m²/s. "
            + (CanApply ? (es ? "Pendiente de revisión y aplicación explícitas a esta rampa; no cambia resultados ni ejecuta ILT. " : "Explicit review and application to this ramp are pending; no results change or ILT is run. ")
                        : (es ? "Sin evidencia lineal admisible suficiente; se conservan los límites y no se permite aplicar esta propuesta. " : "Insufficient admissible linear evidence; bounds are retained and this proposal cannot be applied. "))
            + Review.Describe(language);
    }
}
