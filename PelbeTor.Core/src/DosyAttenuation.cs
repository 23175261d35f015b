/*
 * Holds the attenuation screening policy, the per-column screening results and the report that
 * summarizes and exports them. Route strings such as "continuous", "discrete",
 * "discrete_candidate", "reference", "masked" and "omitted" tie these together: Included, Decision
 * and Summary all test the same literal values. The report writes a hashed JSON file through
 * TraceabilityService and then a CSV with one row per column.
 */
using System.Globalization;using System.Text.Json;using System.Text.Json.Serialization;
namespace PelbeTor.Core;
/// <summary>
/// Project-specific screening thresholds stated in every output. They are
/// operational criteria for inspection, not universal practical limits.
/// </summary>
public sealed class DosyAttenuationOptions { public string LimitedMethod{get;set;}="dome-s";public string NoiseMode{get;set;}="automatic";public double RelativeNoise{get;set;}=.002;public double MinimumSnr{get;set;}=10;public double PointSnr{get;set;}=3;public int MinimumUsefulPoints{get;set;}=4;public int ContinuousUsefulPoints{get;set;}=8;
    /// <summary>
    /// Left null, this value is not written to JSON; readers get 0.65 through the effective
    /// property.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public double? ContinuousMinimumDecay{get;set;}
    internal double EffectiveContinuousMinimumDecay=>ContinuousMinimumDecay??.65;
    public double MinimumDecay{get;set;}=.2;public double MaximumRelativeDUncertainty{get;set;}=.25;public int MaximumDiscreteRegions{get;set;}=128;
    /// <summary>
    /// Adding the five doubles makes any NaN or infinity among them produce a non-finite sum.
    /// MinimumSnr must be at least both 5 and PointSnr, and ContinuousUsefulPoints must lie between
    /// MinimumUsefulPoints and 100. The defaults (.002, 10, 3, 4, 8, .65, .2, .25, 128) all pass.
    /// </summary>
    public void Validate(){if(LimitedMethod is not ("omit"or"dome-s"or"rai-s")||NoiseMode is not ("automatic"or"manual")||!double.IsFinite(RelativeNoise+MinimumSnr+PointSnr+MinimumDecay+MaximumRelativeDUncertainty)||RelativeNoise<=0||RelativeNoise>=1||MinimumSnr<5||PointSnr<2||MinimumSnr<PointSnr||MinimumUsefulPoints<4||ContinuousUsefulPoints<MinimumUsefulPoints||ContinuousUsefulPoints>100||!double.IsFinite(EffectiveContinuousMinimumDecay)||EffectiveContinuousMinimumDecay<=0||EffectiveContinuousMinimumDecay>1||MinimumDecay<.1||MinimumDecay>=.9||MaximumRelativeDUncertainty<=0||MaximumRelativeDUncertainty>.5||MaximumDiscreteRegions is < 1 or > 512) throw new ArgumentException("Invalid attenuation screening policy / política de atenuaciones no válida.");}
}
public sealed class DosyAttenuationColumn {
    public int Index{get;set;}public double Ppm{get;set;}public int UsefulPoints{get;set;}public int TransitionPoints{get;set;}public double Snr{get;set;}public double DecayFraction{get;set;}public double MonoD{get;set;}public double RelativeDPrecisionProxy{get;set;}public double MonoRelativeResidual{get;set;}public double FirstSignalFraction{get;set;}
    /// <summary>
    /// Route starts as "omitted". Only "continuous" and "discrete" count as included, so pending
    /// discrete and reference bins are excluded.
    /// </summary>
    public string BeforeReferenceRoute{get;set;}="";public string BeforeReferenceReason{get;set;}="";public string Route{get;set;}="omitted";public string Reason{get;set;}="";public bool Included=>Route is "continuous"or"discrete";
    public double[] DiscreteD{get;set;}=Array.Empty<double>();public double[] DiscreteAmplitudes{get;set;}=Array.Empty<double>();
    /// <summary>
    /// Any route not listed, including the default, gets the omitted label. The explanation text
    /// comes from DosyAttenuationScreen.Explain using the Reason code.
    /// </summary>
    public string Decision=>Route switch{"reference"=>"Referencia separada / separate reference","continuous"=>"Continua candidata / continuous candidate","discrete"=>"Discreta / discrete","discrete_candidate"=>"Discreta pendiente / discrete pending","masked"=>"Exclusión del usuario / user mask",_=>"Omitida / omitted"};public string Explanation=>DosyAttenuationScreen.Explain(Reason);
}
public sealed class DosyAttenuationReport {
    /// <summary>
    /// The round-trip "R" format with invariant culture always writes "." as the decimal separator,
    /// so values parse back exactly on any locale.
    /// </summary>
    internal static string Format(double x)=>x.ToString("R",CultureInfo.InvariantCulture);
    public string Schema{get;set;}="resinatonce.dosy-attenuation.v1";public DosyAttenuationOptions Policy{get;set;}=new();public string NoiseEvidence{get;set;}="";public string ParentMapSha256{get;set;}="";public double NoiseSigma{get;set;}public DosyAttenuationColumn[] Columns{get;set;}=Array.Empty<DosyAttenuationColumn>();
    /// <summary>
    /// Any language other than "es" produces English. Reference bins are appended only when at
    /// least one exists.
    /// </summary>
    public string Summary(string language)=>(language=="es"
        ? $"Atenuaciones: {Columns.Count(c=>c.Route=="continuous")} bins continuos candidatos · {Columns.Count(c=>c.Route=="discrete")} discretos · {Columns.Count(c=>c.Route=="discrete_candidate")} discretos pendientes · {Columns.Count(c=>c.Route=="omitted")} omitidos · {Columns.Count(c=>c.Route=="masked")} excluidos. σ={NoiseSigma:G4}. Cribado operativo, no validación de especies ni distribución."
        : $"Attenuations: {Columns.Count(c=>c.Route=="continuous")} candidate continuous bins · {Columns.Count(c=>c.Route=="discrete")} discrete · {Columns.Count(c=>c.Route=="discrete_candidate")} discrete pending · {Columns.Count(c=>c.Route=="omitted")} omitted · {Columns.Count(c=>c.Route=="masked")} user-masked. σ={NoiseSigma:G4}. Operational screening, not species/distribution validation.")
        + (Columns.Any(c=>c.Route=="reference")?$" · {Columns.Count(c=>c.Route=="reference")} "+(language=="es"?"bins de referencia separados":"separate reference bins"):"");
    /// <summary>
    /// The JSON is written before the CSV. Cancellation is checked before each row. Index is cast
    /// to object so string.Join uses its params-object overload for the mixed values.
    /// </summary>
    public async Task ExportAsync(string folder,CancellationToken ct){await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder,"attenuation_quality.json"),this,ct);using var writer=new StreamWriter(Path.Combine(folder,"attenuation_quality.csv"));await writer.WriteLineAsync("index,ppm,route,reason,useful_distinct_b,transition_distinct_b,SNR,decay_fraction,D_mono_diagnostic_1e-9,relative_precision_proxy,relative_residual,first_signal_fraction");foreach(var c in Columns){ct.ThrowIfCancellationRequested();await writer.WriteLineAsync(string.Join(',' ,(object)c.Index,c.Ppm.ToString("R",CultureInfo.InvariantCulture),c.Route,c.Reason,c.UsefulPoints,c.TransitionPoints,Format(c.Snr),Format(c.DecayFraction),Format(c.MonoD),Format(c.RelativeDPrecisionProxy),Format(c.MonoRelativeResidual),Format(c.FirstSignalFraction)));}}
}
