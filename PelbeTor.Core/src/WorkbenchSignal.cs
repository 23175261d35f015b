/*
 * Holds one signed decay signal as b values and intensities, with correction factors, optional
 * temperature and viscosity, and optional spectral region, forward observation model and noise
 * model. Validate checks sizes and finiteness, positive factors, that the noise unit matches the
 * observation amplitude unit, and that any observation model reproduces this exact signal with at
 * least six distinct measured b values. Fingerprint hashes the whole record, and Snapshot
 * deep-copies the arrays and nested models.
 */
namespace PelbeTor.Core;

/// <summary>Uma única visão validada do sinal partilhada pela interface da bancada.</summary>
public sealed record WorkbenchSignal(double[] BSi,double[] Intensity,double ReferenceFactor=1d,double TemperatureFactor=1d,
double? TemperatureK=null,double? ViscosityPas=null,string Provenance="",double? Ppm=null)
{
    public WorkbenchSpectralRegion? SpectralRegion { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]public ForwardObservationModel? ObservationModel { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]public ForwardNoiseModel? NoiseModel { get; init; }
    public void Validate()
    {
        ArgumentNullException.ThrowIfNull(BSi); ArgumentNullException.ThrowIfNull(Intensity);
        // Requires equal lengths of 6 to 10000 points, finite non-negative b values, finite signed
        // intensities, and at least one nonzero intensity; distinct b values are counted later.
        if(BSi.Length!=Intensity.Length||BSi.Length<6||BSi.Length>10000||BSi.Any(b=>!double.IsFinite(b)||b<0)||
           Intensity.Any(v=>!double.IsFinite(v))||Intensity.Max(Math.Abs)==0)
            throw new ArgumentException("Se requieren ≥6 valores b distintos, finitos y no negativos, e intensidades firmadas finitas. Revise los originales; no se eliminan puntos silenciosamente.");
        if(!double.IsFinite(ReferenceFactor)||ReferenceFactor<=0||!double.IsFinite(TemperatureFactor)||TemperatureFactor<=0||
           TemperatureK is double t&&(!double.IsFinite(t)||t<=0)||ViscosityPas is double p&&(!double.IsFinite(p)||p<=0))
            throw new ArgumentException("Factores, temperatura o viscosidad no válidos.");
        SpectralRegion?.Validate(BSi.Length);
        NoiseModel?.Validate(BSi.Length);
        // Without an observation model the noise unit must be "input-response"; otherwise it must
        // equal the model's amplitude unit.
        if(NoiseModel is not null&&NoiseModel.Unit!=(ObservationModel?.AmplitudeUnit??"input-response"))
            throw new ArgumentException("Workbench noise must be in the same signed observation units, not silently normalized or relative units.");
        if(ObservationModel is not null)
        {
            ObservationModel.Validate();
            var expectedB=ObservationModel.BDisplaySi;
            // Both the display b labels and the observed values must match this signal element by
            // element, so a model built for a different selection is rejected.
            if(!expectedB.SequenceEqual(BSi)||ObservationModel.Observed is null||!ObservationModel.Observed.SequenceEqual(Intensity))
                throw new ArgumentException("Forward observations differ from the selected signed signal or b labels; stale context is not reusable.");
            // A single-b kernel counts distinct values in BSi, and any other kernel counts them in
            // SourceBSi; for example, 8 labels with only 5 distinct source b values are rejected.
            if((ObservationModel.UsesSingleBKernel?BSi:ObservationModel.SourceBSi)!.Distinct().Count()<6)
                throw new ArgumentException("At least six distinct measured source b coordinates are required; display labels do not replace an explicit measured operator.");
        }
        else if(BSi.Distinct().Count()<6)
            throw new ArgumentException("Se requieren ≥6 valores b medidos distintos; sin operador explícito no se reinterpretan etiquetas como coordenadas de adquisición.");
    }
    /// <summary>
    /// Excluded from serialization, so the hash covers the stored signal and not this property
    /// itself.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]public string Fingerprint=>ScientificReliability.Hash(this);
    /// <summary>Cópia immutável y profunda: mutaciones de llamadores compartidos no alteran un estudio guardado.</summary>
    public WorkbenchSignal Snapshot()=>this with { BSi=BSi.ToArray(), Intensity=Intensity.ToArray(), SpectralRegion=SpectralRegion?.Snapshot(), ObservationModel=ObservationModel?.Snapshot(), NoiseModel=NoiseModel?.Snapshot() };
}
