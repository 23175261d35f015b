/*
 * Holds a proposed measured-D range for the next inversion, together with the current range, a
 * hash of the inputs it came from, and preflight estimates. Validate requires the fixed schema,
 * protocol, unit and noise strings and checks the structure of the record. ValidateAppliedRange
 * and VerifyInputs each call Validate first. They then check that the requested bounds equal the
 * suggestion, and that the present observations hash to InputSha256. Describe renders a Spanish or
 * English summary, and the record itself never changes any result.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

public sealed record DistributionSupportProposal
{
    public string Schema { get; init; } = "pelbetor.distribution-support-proposal.v1";
    public string Protocol { get; init; } = "measured-observation-window-proposal-v1";
    public string RangeBasis { get; init; } = "measured";
    public string DiffusionUnit { get; init; } = "1e-9 m2/s";
    /// <summary>
    /// Validate accepts this only if DistributionSupportReviewService.ValidHash passes.
    /// VerifyInputs compares it, as an exact string, with a fingerprint of the supplied inputs.
    /// </summary>
    public string InputSha256 { get; init; } = "";
    /// <summary>
    /// When null, this is left out of written JSON. Validate checks its hash only when a value is
    /// present.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AcquisitionFingerprint { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OriginalContentSha256 { get; init; }
    /// <summary>
    /// Validate needs at least three distinct non-negative indices here, and every estimate must
    /// carry the same indices in the same order.
    /// </summary>
    public int[] SourceRows { get; init; } = Array.Empty<int>();
    public double CurrentMinimumMeasuredD { get; init; }
    public double CurrentMaximumMeasuredD { get; init; }
    public double SuggestedMinimumMeasuredD { get; init; }
    public double SuggestedMaximumMeasuredD { get; init; }
    /// <summary>
    /// These two values are optional, but if present Validate requires each to be finite and
    /// greater than zero.
    /// </summary>
    public double? FivePercentSlowSensitivityD { get; init; }
    public double? OnePercentFastVisibilityD { get; init; }
    public string Status { get; init; } = "unassessed";
    /// <summary>
    /// Validate throws if ReviewRequired is false. CanApply is true only for the review status, so
    /// an "unassessed" proposal passes Validate but cannot be applied.
    /// </summary>
    public bool ReviewRequired { get; init; } = true; public bool CanApply => Status == "proposal-requires-explicit-review";
    /// <summary>
    /// Validate throws if this is anything other than "unknown".
    /// </summary>
    public string NoiseCompatibility { get; init; } = "unknown";
    public SupportPreflightEstimate[] Estimates { get; init; } = Array.Empty<SupportPreflightEstimate>();
    public string[] Limitations { get; init; } = Array.Empty<string>();
    public void Validate()
    { if ((Schema != "pelbetor.distribution-support-proposal.v1") || (Protocol != "measured-observation-window-proposal-v1") ||
          (RangeBasis != "measured") || (DiffusionUnit != "1e-9 m2/s") || (NoiseCompatibility != "unknown") || !ReviewRequired ||
          !DistributionSupportReviewService.ValidHash(InputSha256) || SourceRows.Length < 3 ||
          SourceRows.Any(i => i < 0) || SourceRows.Distinct().Count() != SourceRows.Length ||
          !DistributionSupportReviewService.ValidRange(CurrentMinimumMeasuredD, CurrentMaximumMeasuredD) ||
          !DistributionSupportReviewService.ValidRange(SuggestedMinimumMeasuredD, SuggestedMaximumMeasuredD) || Status is not ("proposal-requires-explicit-review" or "unassessed") ||
          Estimates.Any(e => !DistributionSupportReviewService.ValidHash(e.InputSha256) || !((ReadOnlySpan<int>)e.SourceRows).SequenceEqual(SourceRows)) ||
          ((OriginalContentSha256 != null && !DistributionSupportReviewService.ValidHash(OriginalContentSha256)) || new[]{FivePercentSlowSensitivityD,OnePercentFastVisibilityD}.Any(d=>d.HasValue && (!double.IsFinite(d.Value)||d.Value<=0))))
            throw new InvalidDataException("Invalid or incompatible measured-D support proposal; no historical bounds are reinterpreted."); }
    /// <summary>
    /// Compares bounds by ratio with a relative tolerance of 1e-10. For example, with a suggested
    /// minimum of 0.5, a request of 0.50000000001 deviates by 2e-11 and passes, while 0.5001
    /// deviates by 2e-4 and throws.
    /// </summary>
    public void ValidateAppliedRange(double minimum, double maximum) { Validate(); if(!CanApply || Math.Abs(minimum/SuggestedMinimumMeasuredD-1)>1e-10 || Math.Abs(maximum/SuggestedMaximumMeasuredD-1)>1e-10) throw new InvalidDataException("The accepted support proposal does not match the requested measured-D bounds. Review the edited bounds and create a new proposal or clear the proposal explicitly."); }
    /// <summary>
    /// Hashes an anonymous object built from the inputs, the current bounds and ppm, which is null
    /// when omitted. Its SourceRows member is rebuilt as 0 to bSi.Length-1, so four b values give
    /// [0,1,2,3].
    /// </summary>
    public void VerifyInputs(double[] bSi,double[][] signals,double[]? ppm=null) { Validate(); if(DistributionSupportReviewService.Fingerprint(new{bSi,signals,CurrentMinimumMeasuredD,CurrentMaximumMeasuredD,ppm,SourceRows=Enumerable.Range(0,bSi.Length).ToArray()})!=InputSha256) throw new InvalidDataException("The accepted support proposal belongs to different signed observations, b values or selected spectral points. Generate and explicitly review a new proposal; no calculation has started."); }
    /// <summary>
    /// Any language other than "es" gets English with en-GB formatting. Values use G6, so
    /// 0.0123456789 prints as "0,0123457" in es-ES. The middle sentence depends on CanApply.
    /// </summary>
    public string Describe(string language="es")
    { bool es=language=="es"; var culture=CultureInfo.GetCultureInfo(es?"es-ES":"en-GB"); string N(double v)=>v.ToString("G6",culture); return es ? "Propuesta para el próximo cálculo (D medida): "+N(SuggestedMinimumMeasuredD)+"–"+N(SuggestedMaximumMeasuredD)+" ×10⁻⁹ m²/s. "+(CanApply?"Requiere aplicación explícita; no se ha invertido ni cambiado ningún resultado. ":"No hay evidencia scalar admisible suficiente para proponer otro soporte. ")+"Ventana operativa: cambio lento del 5 % y visibilidad rápida del 1 %; margen ×3 de los D monoexponenciales admisibles, si es más amplio. No estima el número de distribuciones ni garantiza que sus colas estén resueltas. Compatibilidad con ruido desconocida. Conserve la revisión anterior y compruebe los bordes tras invertir." : "Proposal for the next calculation (measured D): "+N(SuggestedMinimumMeasuredD)+"–"+N(SuggestedMaximumMeasuredD)+" ×10⁻⁹ m²/s. "+(CanApply?"Explicit application is required; no inversion or result has changed. ":"Insufficient admissible scalar evidence to propose another support. ")+"Operational window: 5% slow attenuation change and 1% fast visibility; ×3 margin around admissible monoexponential D values if wider. This does not estimate the number of distributions or guarantee resolved tails. Noise compatibility is unknown. Retain the previous revision and inspect endpoints after inversion."; }
}
