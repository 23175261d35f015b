/*
 * Holds a one-dimensional projection of a DOSY map on a log10(Q) axis, split into bands (Gaussian,
 * discrete, mixture lobe, censored continuous) with index-aligned observed, fitted, residual,
 * per-band, assigned and unassigned arrays. The Schema and Algorithm strings pick a model family,
 * and that family decides how Validate, Share, Summary and the export headers behave. Validate
 * rebuilds the projection source from the map and checks fingerprints, array shapes, family rules
 * and per-bin signal accounting. It throws on the first mismatch. ExportAsync validates, writes
 * JSON and CSV files, then a manifest of their hashes. LoadAsync checks the file against that
 * manifest before it deserializes and validates.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>
/// Bands, Profiles and, for support-aware families, AssignedProfiles share one band index, and
/// every per-bin array has the length of Axis. Validate enforces both rules, and the members below
/// index across these arrays without their own length checks.
/// </summary>
public sealed class DosyProjectionModel : IJsonOnDeserialized {
    /// <summary>
    /// Set by the Options setter, which the JSON deserializer also calls when the property is
    /// present. The deserialization hook reads this flag to tell a file with stored options from
    /// one without.
    /// </summary>
    bool _optionsSupplied;
    public double UnassignedAreaFraction {get;set;}
    public int DetectedModes {get;set;}
    public int UnresolvedModes {get;set;}
    /// <summary>
    /// The audit objects are left out of the JSON when null, so a file without them deserializes
    /// back to null. Validate treats that null as meaningful, for example by rejecting a v5 audited
    /// projection that has no SupportAudit.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DosyProjectionSupportAudit? SupportAudit {get;set;}
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DosyProjectionOptimizerAudit? OptimizerAudit {get;set;}
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DosyPpmSelectionAudit? PpmSelectionAudit {get;set;}
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ScientificLateralRefinementAudit? LateralRefinementAudit {get;set;}
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ScientificObservedLateralAudit? ObservedSupportAudit {get;set;}
    /// <summary>
    /// Any assignment, including an explicit one from JSON, marks the options as supplied. Reading
    /// the property returns the shared default instance, so changes made through the getter are not
    /// recorded by the flag.
    /// </summary>
    public DosyProjectionOptions Options { get => _options; set { _options = value; _optionsSupplied = true; } }
    /// <summary>
    /// When the JSON has no Options property, the default options get MaximumComponents 6 and a
    /// null decomposition protocol. Recipe checks such as IsRecipeCompatible then see a null
    /// protocol for such a file.
    /// </summary>
    void IJsonOnDeserialized.OnDeserialized() { if (!_optionsSupplied) { _options.MaximumComponents = 6; _options.DecompositionProtocol = null; } }
    public double RelativeError {get;set;}
    public double RelativeAreaError {get;set;}
    public double Seconds {get;set;}
    /// <summary>
    /// Each family flag needs an exact string match; a one-character difference in Schema or
    /// Algorithm drops the model into the generic branch of every check.
    /// </summary>
    [JsonIgnore]public bool IsDictionaryMarginal=>Algorithm=="dictionary-field-marginal-v1";
    [JsonIgnore]public bool IsObservedSupport=>Schema=="resinatonce.dosy-projection.v5"&&Algorithm=="mode-audited-mixture-lobes-observed-support-v2";
    [JsonIgnore]public bool IsFreeGaussianOrder=>Schema=="pelbetor.dosy-projection.ppm-selection.v1"&&Algorithm=="ppm-block-gaussian-1se-v1";
    /// <summary>
    /// The observed-support family is a subset of mixture lobes, so every IsMixtureLobes test also
    /// covers it. Branches that must treat observed support differently have to test
    /// IsObservedSupport first, as Summary does.
    /// </summary>
    [JsonIgnore]public bool IsMixtureLobes=>IsObservedSupport||(Schema=="resinatonce.dosy-projection.v4"&&Algorithm=="mode-audited-mixture-lobes-v1");
    [JsonIgnore]public int ContinuousLobeCount=>Bands.Count(static b=>b.IsClosedLobe);
    [JsonIgnore]public int CensoredContinuousCount=>Bands.Count(static b=>b.IsCensoredContinuous);
    [JsonIgnore]public int CensoredBasisCount=>CensoredContinuousCount;
    /// <summary>
    /// Mixture bands count their basis components, plain Gaussian bands count one, and all others
    /// count zero. Example: a mixture band with 3 bases plus 2 Gaussian bands gives 5, and a
    /// mixture band whose BasisComponents is null adds 0.
    /// </summary>
    [JsonIgnore]public int GaussianBasisCount=>Bands.Sum(static b=>b.IsMixture?(b.BasisComponents?.Length??0):(b.Kind=="gaussian"?1:0));
    /// <summary>
    /// True for the ppm-selection family, the mixture families, and the v3 schema when paired with
    /// either the audited v5 algorithm or the dictionary marginal. Any other schema and algorithm
    /// pair is treated as not current.
    /// </summary>
    [JsonIgnore]public bool IsCurrent=>IsFreeGaussianOrder||IsMixtureLobes||(Schema=="resinatonce.dosy-projection.v3"&&(Algorithm=="mode-audited-projection-v5"||IsDictionaryMarginal));
    /// <summary>
    /// Pairs each family with the decomposition protocol its Options must declare. The v3
    /// dictionary marginal accepts any protocol here, and the v4 local-support algorithm also
    /// accepts a null protocol.
    /// </summary>
    [JsonIgnore]public bool IsRecipeCompatible=>(IsFreeGaussianOrder&&Options.DecompositionProtocol=="ppm-block-gaussian-1se-v1")||(IsMixtureLobes&&Options.DecompositionProtocol==(IsObservedSupport?"gaussian-mixture-lobes-observed-support-v2":"gaussian-mixture-lobes-v1"))||(Schema=="resinatonce.dosy-projection.v3"&&(IsDictionaryMarginal||(Algorithm=="mode-audited-projection-v5"&&Options.DecompositionProtocol=="lateral-modes-v2-audited")||(Algorithm=="mode-local-support-projection-v4"&&Options.DecompositionProtocol is null or "lateral-modes-v1")));
    /// <summary>
    /// Decides whether AssignedProfiles and Unassigned carry meaning. Share switches its
    /// normalization on this flag, and Summary uses it to label legacy fits. Within the v3 schema,
    /// only current algorithms and the v3/v4 supported-projection algorithms qualify.
    /// </summary>
    [JsonIgnore]public bool HasAssignedSupport=>IsFreeGaussianOrder||IsMixtureLobes||(Schema=="resinatonce.dosy-projection.v3"&&(IsCurrent||Algorithm is "mode-supported-projection-v3"or"mode-local-support-projection-v4"));
    /// <summary>
    /// Returns an empty string for an out-of-range index. The language argument "es" selects
    /// Spanish and any other value selects English. The free-order family gets the same text for
    /// every band, because its evidence is a single order selection rather than per-band
    /// morphology.
    /// </summary>
    public string BandEvidenceDescription(int bandIndex,string language){
        if(bandIndex<0||bandIndex>=Bands.Length)return"";
        if(IsFreeGaussianOrder)
            return language=="es"
                ?"Separación descriptiva sobre la proyección observada. Selección del orden mediante validación por bloques de ppm de la misma adquisición."
                :"Descriptive separation of the observed projection. Gaussian order selected by ppm-block validation within this acquisition.";
        // Censored endpoint supports return fixed text before the audit lookup, so their wording
        // never depends on SupportAudit.
        if(Bands[bandIndex].IsCensoredContinuous)
            return language=="es"
                ?"Soporte continuo de borde censurado; no es lóbulo cerrado, depósito discreto ni especie. Parámetro unilateral de caída observada; anchura completa y cola exterior desconocidas. La censura mantiene la revisión."
                :"Censored continuous endpoint support; not a closed lobe, discrete deposit or species. One-sided observed-decline parameter; full width and exterior tail remain unknown. Censoring retains review.";
        // Matches the audit entry by band Id rather than by position. A missing audit, or a band
        // without an entry, falls back to the unavailable-diagnostics text.
        return SupportAudit?.Bands.FirstOrDefault(b=>b.BandId==Bands[bandIndex].Id)?.Describe(language)
            ??(language=="es"
                ?"Diagnóstico morfológico auditado no disponible en esta revisión histórica. Apoyo estadístico en atenuaciones: desconocido."
                :"Audited morphology diagnostics unavailable in this historical revision. Statistical support in attenuations: unknown.");
    }
    /// <summary>
    /// Uses the assigned profile when AssignedProfiles is aligned with Bands, and otherwise the raw
    /// fitted profile. Legacy fits without assignments therefore report moments over their full
    /// Gaussian profiles.
    /// </summary>
    public double[] MomentProfile(int band)=>AssignedProfiles.Length==Bands.Length?AssignedProfiles[band]:Profiles[band];
    /// <summary>
    /// Per bin, the bands whose assigned profile (see MomentProfile) carries positive weight there;
    /// empty where only unassigned signal remains.
    /// </summary>
    [JsonIgnore]public int[][] CovarianceOwner=>Enumerable.Range(0,Axis.Length).Select(i=>Enumerable.Range(0,Bands.Length).Where(k=>MomentProfile(k)[i]>0).ToArray()).ToArray();
    /// <summary>
    /// Per bin, the unassigned share of the observed signal; 0 where nothing positive is observed
    /// or the model stores no unassigned signal (legacy fits).
    /// </summary>
    [JsonIgnore]public double[] ResidualFraction=>Enumerable.Range(0,Axis.Length).Select(i=>Unassigned.Length==Axis.Length&&Observed[i]>0?Unassigned[i]/Observed[i]:0).ToArray();
    /// <summary>
    /// Out-of-range band or bin returns 0 instead of throwing.
    /// </summary>
    public double Share(int band,int bin){
        // Continuous and discrete supports may share a Q. Normalize each population separately.
        if(band<0||band>=Bands.Length||bin<0||bin>=Axis.Length)return 0;
        // Example: observed 10 at a bin, discrete profiles summing to 4, and a continuous band
        // assigned 3 gives 3/(10−4)=0.5. A discrete band with profile 4 gets 4/4=1. The clamp
        // keeps rounding from pushing a share past 0 or 1.
        if(HasAssignedSupport){
            double denominator=Bands[band].Kind=="discrete"?Profiles.Where((_,k)=>Bands[k].Kind=="discrete").Sum(p=>p[bin]):Observed[bin]-Profiles.Where((_,k)=>Bands[k].Kind=="discrete").Sum(p=>p[bin]);
            // The 1e-280 floor returns 0 where the population has no signal at that bin, instead
            // of dividing by zero or a vanishing value.
            return denominator>1e-280?Math.Clamp(AssignedProfiles[band][bin]/denominator,0,1):0;
        }
        // Legacy path: each band is normalized against the raw profiles of bands of its own Kind.
        // Example: two Gaussian profiles of 2 and 6 give shares 0.25 and 0.75, however much
        // observed signal exists at that bin.
        double group=0;for(int k=0;k<Bands.Length;k++)if(Bands[k].Kind==Bands[band].Kind)group+=Profiles[k][bin];
        return group>1e-280?Profiles[band][bin]/group:0;
    }
    /// <summary>
    /// Checks run in a fixed order: options, general structure, cross-family exclusions, support
    /// accounting, the family-specific checks, then both refinement audits. The first failure
    /// throws InvalidDataException, so the message names the earliest broken rule.
    /// </summary>
    public void Validate(DosyMapResult map,double[] axis,string mode,DosyGaussianField? field=null,string representation="original"){
        Options.Validate(); int n=axis.Length;
        // The free-order family rebuilds its source from the original representation even when the
        // caller asks for the model representation. The later SourceRepresentation comparison then
        // requires the stored value to be "original".
        if(IsFreeGaussianOrder&&representation is "original" or "model")representation="original";
        var source=new DosyProjectionSource(map,axis,mode,field,representation);
        // A dictionary marginal projects atoms of a 2D Gaussian field. It must not declare a
        // lateral-mode recipe, and it only validates against a dictionary field passed in the
        // model representation.
        if(IsDictionaryMarginal&&Options.DecompositionProtocol is "lateral-modes-v1"or"lateral-modes-v2-audited")throw new InvalidDataException("Spatial atom marginal cannot declare a macroscopic lateral-mode decomposition recipe.");
        if(IsDictionaryMarginal&&(representation!="model"||field?.IsDictionary!=true))throw new InvalidDataException("Dictionary projection requires its matching fitted Gaussian field.");
        // Structural gate: known schema; matching representation, source hash (not checked under
        // the v1 schema), axis mode, exact axis and input fingerprint; per-bin arrays of length n;
        // and a band cap. Example: for 100 bins the cap is 164 bands, 228 for a dictionary
        // marginal, and 166 for observed support. Profiles must be finite and nonnegative,
        // Gaussian bands need a nonzero sigma, and each peak must point to a real ppm column with
        // exactly that column's ppm.
        if(!(Schema is "resinatonce.dosy-projection.v1" or "resinatonce.dosy-projection.v2" or "resinatonce.dosy-projection.v3" or "resinatonce.dosy-projection.v4" or "resinatonce.dosy-projection.v5" or "pelbetor.dosy-projection.ppm-selection.v1")||SourceRepresentation!=representation||(Schema!="resinatonce.dosy-projection.v1"&&SourceSha256!=source.Sha256)||AxisMode!=mode||!axis.SequenceEqual(Axis)||InputSha256!=DosyGaussianField.Fingerprint(map,axis)||Bands.Length!=Profiles.Length||Bands.Length>n+(IsDictionaryMarginal?128:64)+(IsObservedSupport?2:0)||Observed.Length!=n||Fitted.Length!=n||Residual.Length!=n||!double.IsFinite(RelativeError+RelativeAreaError)||RelativeError<0||Profiles.Any(p=>p.Length!=n||p.Any(v=>!double.IsFinite(v)||v<0))||Observed.Concat(Fitted).Concat(Residual).Any(v=>!double.IsFinite(v))||Bands.Any(b=>!(b.Kind is "gaussian"or"discrete"or"gaussian-mixture-lobe"or"censored-continuous")||!double.IsFinite(b.Amplitude+b.LogCenter+b.SigmaLog+b.AreaFraction)||(b.Kind=="gaussian"&&b.SigmaLog==0)||b.SigmaLog<0||b.Peaks.Any(p=>p.Column<0||p.Column>=map.Ppm.Length||p.Ppm!=map.Ppm[p.Column]||!double.IsFinite(p.Q+p.Amplitude+p.BandShare))))throw new InvalidDataException("Projection model does not match this map and axis.");
        // Censored shapes, censored bands or observed-support options are accepted only under the
        // observed-support family.
        if(!IsObservedSupport&&(CensoredContinuousCount>0||Bands.Any(b=>b.CensoredShape!=null)||Options.ObservedSupportOptions!=null))throw new InvalidDataException("Censored observed support cannot reinterpret a historical projection.");
        // Mixture fields, an optimizer audit or the v4 schema are accepted only under the
        // mixture-lobe family.
        if(!IsMixtureLobes&&(Bands.Any(b=>b.IsMixture||b.BasisComponents!=null||b.MixtureShape!=null)||OptimizerAudit!=null||Schema=="resinatonce.dosy-projection.v4"))throw new InvalidDataException("Mixture data cannot reinterpret a historical projection schema.");
        // Any single ppm-selection marker (schema, algorithm, protocol or audit) requires all of
        // them together. It also requires a non-DOSY axis mode, the original representation and no
        // morphology audit.
        if((Schema=="pelbetor.dosy-projection.ppm-selection.v1"||Algorithm=="ppm-block-gaussian-1se-v1"||Options.DecompositionProtocol=="ppm-block-gaussian-1se-v1"||PpmSelectionAudit!=null)&&(!IsFreeGaussianOrder||PpmSelectionAudit==null||Options.DecompositionProtocol!="ppm-block-gaussian-1se-v1"||mode=="DOSY"||SourceRepresentation!="original"||SupportAudit is not null))throw new InvalidDataException("Gaussian order selection requires the observed molecular projection and its matching stored validation recipe.");
        if(Schema=="resinatonce.dosy-projection.v3"||IsMixtureLobes||IsFreeGaussianOrder){
            // UnassignedAreaFraction may exceed 1 by 1e-10 to absorb rounding. Unresolved modes
            // cannot outnumber detected ones, and rejected candidates need finite values, a
            // positive sigma and a nonnegative amplitude.
            if(!HasAssignedSupport||AssignedProfiles.Length!=Bands.Length||Unassigned.Length!=n||!double.IsFinite(UnassignedAreaFraction)||UnassignedAreaFraction<0||UnassignedAreaFraction>1.0000000001||DetectedModes<0||UnresolvedModes<0||UnresolvedModes>DetectedModes||AssignedProfiles.Any(p=>p.Length!=n||p.Any(v=>!double.IsFinite(v)||v<0))||Unassigned.Any(v=>!double.IsFinite(v)||v<0)||Rejected.Any(r=>!double.IsFinite(r.LogCenter+r.SigmaLog+r.Amplitude)||r.SigmaLog<=0||r.Amplitude<0))throw new InvalidDataException("Invalid support-aware projection.");
            // The tolerance scales with the observed maximum and has a floor of 1e-280. Example: a
            // peak density of 2000 allows 2e-6 per bin.
            var signal=Math.Max(1e-280,Observed.Max()*1e-9);
            // Per bin, four identities must hold within tolerance. Observed equals the source's
            // continuous plus discrete parts. Observed equals the sum of assigned profiles plus
            // unassigned signal. Fitted equals the sum of profiles. Residual equals observed minus
            // fitted.
            for(int i=0;i<n;i++)if(Math.Abs(Observed[i]-source.Continuous[i]-source.Discrete[i])>signal||Math.Abs(Observed[i]-AssignedProfiles.Sum(p=>p[i])-Unassigned[i])>signal||Math.Abs(Fitted[i]-Profiles.Sum(p=>p[i]))>signal||Math.Abs(Residual[i]-(Observed[i]-Fitted[i]))>signal)throw new InvalidDataException("Projection signal accounting is inconsistent.");
        }
        if(IsFreeGaussianOrder)ValidateFreeOrder(map,source);
        else if(IsMixtureLobes){
            DosyProjectionMixtureFitter.Validate(this,source);
            if(SupportAudit==null||SupportAudit.Schema!=(IsObservedSupport?"pelbetor.projection-morphology-audit.v4-observed-support":"pelbetor.projection-morphology-audit.v3-mixture-lobes"))throw new InvalidDataException("Mixture lobes require their explicit group morphology audit.");
            SupportAudit.Validate(this,map);
            // The stored status must equal what the mixture fitter recomputes from the retained
            // data.
            if(Status!=DosyProjectionMixtureFitter.Status(this,source))throw new InvalidDataException("Mixture status differs from retained residual and group controls.");
        }else if(Algorithm=="mode-audited-projection-v5"){
            if(Options.DecompositionProtocol!="lateral-modes-v2-audited"||SupportAudit==null)throw new InvalidDataException("Audited projection requires its explicit protocol and morphology audit.");
            SupportAudit.Validate(this,map);
            // Recomputes the status. With no positive continuous signal, the status is
            // discrete_only if any discrete signal exists, otherwise no_signal_supported.
            // Otherwise, no bands gives unresolved_projection. Requesting more components than
            // detected modes gives manual_overlap_review; example: Components 3 with 2 detected
            // modes. A clean fit within TargetError gives review_morphology or target_reached,
            // depending on the audit. Anything else gives review_residuals.
            var ok=source.Continuous.Max()>0?(Bands.Length==0?"unresolved_projection":Options.Components>DetectedModes?"manual_overlap_review":RelativeError<=Options.TargetError&&UnresolvedModes==0&&Rejected.Length==0?(SupportAudit.RequiresReview?"review_morphology":"target_reached"):"review_residuals"):source.Discrete.Any(v=>v>0)?"discrete_only":"no_signal_supported";
            if(Status!=ok)throw new InvalidDataException("Projection status does not match residual, morphology and declared mode controls.");
        }else{if(SupportAudit!=null)throw new InvalidDataException("Historical projection cannot declare a new audit without an explicit derived revision.");if(Options.DecompositionProtocol=="lateral-modes-v2-audited")throw new InvalidDataException("Historical projection cannot declare the audited v2 recipe without its v5 diagnostics.");}
        // Both refinement audits are validated for every family, after the family-specific checks.
        ScientificLateralRefinement.ValidateAudit(this,map,axis,mode,field,representation);
        ScientificObservedLateral.ValidateAudit(this,map,axis,mode,field,representation);
    }
    /// <summary>
    /// Relative tolerance 1e-8, which becomes absolute 1e-8 when |expected| ≤ 1. Example: expected
    /// 500 allows 5e-6. A NaN or infinite value never matches.
    /// </summary>
    internal static bool NearlyEquals(double value,double expected)=>double.IsFinite(value)&&Math.Abs(value-expected)<=1E-8*Math.Max(1,Math.Abs(expected));
    /// <summary>
    /// The round-trip format with the invariant culture writes a dot decimal separator and digits
    /// that parse back to the same double.
    /// </summary>
    internal static string FormatInvariant(double v)=>v.ToString("R",System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Recomputes the free-order fit from the band parameters and the rebuilt source, and compares
    /// every stored profile, assignment and area to that recomputation.
    /// </summary>
    void ValidateFreeOrder(DosyMapResult map,DosyProjectionSource source){
        // The earlier ppm-selection rule in Validate already throws when this audit is null, so
        // the null-forgiving access is reached only with an audit present.
        PpmSelectionAudit!.Validate(ContinuousLobeCount,Options.MaximumComponents);
        DosyProjectionPpmSelection.ValidateSource(map,Axis,source,PpmSelectionAudit,Options.MaximumComponents);
        // The free-order family records no mode detection or rejected candidates, so all three
        // must be empty. Its status must equal the audit's selection status.
        if(Status!=PpmSelectionAudit.SelectionStatus||Bands.Any(b=>b.Kind=="gaussian"&&b.Amplitude<=0)||DetectedModes!=0||UnresolvedModes!=0||Rejected.Length!=0)throw new InvalidDataException("Inconsistent free Gaussian selection status or component definition.");
        var widths=DosyGaussianField.LogWidths(Axis);double signalArea=0,fitArea=0,residualArea=0,signalEnergy=0,residualEnergy=0;var bandAreas=new double[Bands.Length];
        // DefaultIfEmpty keeps Max from throwing on an empty observed array.
        var tolerance=Math.Max(1e-280,Observed.DefaultIfEmpty(0).Max()*1e-9);
        for(int i=0;i<Axis.Length;i++){
            double discrete=0,positive=0;
            for(int b=0;b<Bands.Length;b++)if(Bands[b].Kind=="discrete")discrete+=Profiles[b][i];
            else{
                // Each stored Gaussian profile must equal the band's own curve at log10(Q). Bins
                // with zero width must hold zero.
                double expected=widths[i]>0?Bands[b].Value(Math.Log10(Axis[i])):0;
                if(Math.Abs(expected-Profiles[b][i])>tolerance)throw new InvalidDataException("Stored Gaussian profile differs from its amplitude, center or width.");
                positive+=Profiles[b][i];
            }
            // Discrete profiles must reproduce the source's discrete signal. Unassigned must equal
            // the positive part of continuous signal minus the Gaussian sum.
            if(Math.Abs(discrete-source.Discrete[i])>tolerance||Math.Abs(Unassigned[i]-Math.Max(0,source.Continuous[i]-positive))>tolerance)throw new InvalidDataException("Free Gaussian fit lost an observed deposit or retained residual.");
            // Apportion Gaussian mass only in observed positive mass per active bin. Gaussian overshoot is not signal.
            double share=positive>0?Math.Min(1,source.Continuous[i]/positive):0;
            // Example: continuous 3 under Gaussians summing to 4 gives share 0.75, and each
            // Gaussian is assigned 0.75 of its profile. Continuous 5 under a sum of 4 gives share
            // 1 and leaves 1 unassigned. Discrete profiles are assigned whole.
            for(int b=0;b<Bands.Length;b++){var expected=Profiles[b][i]*(Bands[b].Kind=="discrete"?1:share);if(Math.Abs(AssignedProfiles[b][i]-expected)>tolerance)throw new InvalidDataException("Stored Gaussian assignment differs from the model share.");bandAreas[b]+=AssignedProfiles[b][i]*widths[i];}
            // Areas are weighted by log-bin widths. Residual energy uses the signed residual,
            // while signal energy uses only the continuous part.
            signalArea+=Observed[i]*widths[i];fitArea+=Fitted[i]*widths[i];residualArea+=Unassigned[i]*widths[i];residualEnergy+=Residual[i]*Residual[i]*widths[i];signalEnergy+=source.Continuous[i]*source.Continuous[i]*widths[i];
        }
        // Example: residual energy 0.04 against signal energy 4 gives RelativeError 0.1. Fit area
        // 9.5 over signal area 10 gives RelativeAreaError −0.05. Each band's AreaFraction is its
        // assigned area over the observed area.
        if(!NearlyEquals(RelativeError,signalEnergy>0?Math.Sqrt(residualEnergy/signalEnergy):0)||!NearlyEquals(RelativeAreaError,signalArea>0?fitArea/signalArea-1:0)||!NearlyEquals(UnassignedAreaFraction,signalArea>0?residualArea/signalArea:0)||Bands.Where((b,k)=>!NearlyEquals(b.AreaFraction,signalArea>0?bandAreas[k]/signalArea:0)).Any())throw new InvalidDataException("Free Gaussian fit areas or residual differ from the retained projection.");
    }
    /// <summary>
    /// Branch order matters: observed support is tested before mixture lobes because it is also a
    /// mixture family. The generic text is built only for the families that remain.
    /// </summary>
    public string Summary(string lang){bool es=lang=="es";
        int gaussians=Bands.Count(b=>b.Kind=="gaussian");
        int discrete=Bands.Count(b=>b.Kind=="discrete");
        // With no Gaussian selected, the order is reported as unresolved, together with the status
        // and the discrete count.
        if(IsFreeGaussianOrder)return gaussians==0?(es?$"Orden sin resolver en la proyección de masa · {Status} · {discrete} depósitos discretos.":$"Unresolved molecular projection order · {Status} · {discrete} discrete deposits."):(es?$"{gaussians} gaussianas seleccionadas por bloques de ppm (regla de un error estándar) · residuo de la proyección observada {RelativeError:P2} · {discrete} depósitos discretos. Las áreas representan señal de RMN.":$"{gaussians} Gaussians selected by ppm blocks (one-standard-error rule) · observed projection residual {RelativeError:P2} · {discrete} discrete deposits. Areas represent NMR signal.");
        // A null SupportAudit appends nothing after the fixed text.
        if(IsObservedSupport)return(es?$"{ContinuousLobeCount} lóbulos cerrados descriptivos / {GaussianBasisCount} bases gaussianas + {CensoredContinuousCount} soportes continuos censurados + {discrete} depósitos discretos · error continuo {RelativeError:P1} · {Status}. El soporte de borde no es otro lóbulo o especie; anchura completa y cola exterior desconocidas. ":$"{ContinuousLobeCount} descriptive closed lobes / {GaussianBasisCount} Gaussian bases + {CensoredContinuousCount} censored continuous supports + {discrete} discrete deposits · continuous error {RelativeError:P1} · {Status}. Endpoint support is not another lobe or species; full width and exterior tail remain unknown. ")+SupportAudit?.Describe(lang);
        if(IsMixtureLobes)return(es?$"{ContinuousLobeCount} lóbulos descriptivos / {GaussianBasisCount} bases gaussianas + {discrete} soportes discretos · error continuo {RelativeError:P1} · área sin asignar {UnassignedAreaFraction:P1} · {Status}. Las bases aproximan forma, no son nuevos lóbulos ni especies. Sigma gaussiana única: no aplicable. ":$"{ContinuousLobeCount} descriptive lobes / {GaussianBasisCount} Gaussian bases + {discrete} discrete supports · continuous error {RelativeError:P1} · unassigned area {UnassignedAreaFraction:P1} · {Status}. Bases approximate shape; they are not extra lobes or species. A single Gaussian sigma is not applicable. ")+SupportAudit?.Describe(lang);
        string text=es?$"{gaussians} bandas gaussianas + {discrete} soportes discretos · error continuo {RelativeError:P1}":$"{gaussians} Gaussian bands + {discrete} discrete supports · continuous error {RelativeError:P1}";
        if(IsDictionaryMarginal)return es?$"{gaussians} marginales de átomos 2D + {discrete} soportes discretos · error continuo {RelativeError:P1} · área no asignada {UnassignedAreaFraction:P1} · {Status}. Proyección directa del campo gaussiano: sin un segundo ajuste 1D ni número prefijado. Átomos descriptivos, no especies.":$"{gaussians} 2D atom marginals + {discrete} discrete supports · continuous error {RelativeError:P1} · unassigned area {UnassignedAreaFraction:P1} · {Status}. Direct Gaussian-field projection: no second 1D fit or preset count. Descriptive atoms, not species.";
        // Fits without assigned support stop here with a recalculation notice, before unassigned
        // area or mode counts are printed.
        if(!HasAssignedSupport)return text+" · "+Status+". "+(es?"Ajuste histórico: recalcule la proyección con control de soporte; señal sin asignar no evaluada.":"Legacy fit: recalculate with support checks; unassigned signal not evaluated.");
        text+=es?$" · área no asignada {UnassignedAreaFraction:P1} · {Status}. {DetectedModes} máximos morfológicos candidatos; {UnresolvedModes} máximos sin banda. Residuo conservado, no otra especie.":$" · unassigned area {UnassignedAreaFraction:P1} · {Status}. {DetectedModes} candidate morphological maxima; {UnresolvedModes} modes without a band. Residual retained, not another species.";
        // When no audit exists, the Algorithm string chooses which legacy note is appended.
        return text+(SupportAudit!=null?" "+SupportAudit.Describe(lang):Algorithm=="mode-supported-projection-v3"?(es?" Ajuste histórico v3: control de anchura local v4 no aplicado.":" Legacy v3 fit: v4 local-width control not applied."):(es?" Revisión histórica v4: controles morfológicos v5 no aplicados; apoyo estadístico desconocido.":" Legacy v4 revision: v5 morphology controls not applied; statistical support unknown."));
    }
    /// <summary>
    /// Validates against the model's own stored axis, mode and representation before writing
    /// anything. A map that does not match therefore aborts the export with no files written.
    /// </summary>
    public async Task ExportAsync(DosyMapResult map,string folder,AnalysisSettings settings,int selectedBand=-1,DosyCrossPeak? selectedPeak=null,DosyGaussianField? field=null,bool corrected=true){
        Validate(map,Axis,AxisMode,field,SourceRepresentation);Directory.CreateDirectory(folder);
        string modelPath=Path.Combine(folder,"projection_bands.json");
        // The model is wrapped with the export settings, the selection and the map's input
        // manifest hash, so LoadAsync must read the "model" property of this wrapper.
        string modelInputSha=await TraceabilityService.WriteJsonAndHashAsync(modelPath,new{model=this,settings,selectedBand,selectedPeak,inputManifestSha256=map.InputManifestSha256});
        string statsPath=Path.Combine(folder,"projection_statistics.json");
        var equationModel=IsMixtureLobes?"Signal-weighted assigned GROUP-profile moments with log10(Q) bin widths. A Gaussian-mixture lobe has no single Gaussian sigma; its FWHM-equivalent shape descriptor is not used for moments. Gaussian bases are numerical shape functions, not species. Unassigned residual and overshoot are not assigned molecular signal. PDI assumes signal proportional to mass; not validated dispersity. Rh is the mean of kT/(6*pi*eta*D), not Rh(mean D). Originals unchanged.":"Signal-weighted assigned-profile moments with log10(Q) bin widths for v3 (legacy: Gaussian profiles). Unassigned positive residual is not forced into a band; overshoot is not observed signal. PDI assumes signal proportional to mass, not validated dispersity. Rh is the weighted mean of kT/(6*pi*eta*D), not Rh(mean D). Originals unchanged.";
        // Under observed support, censored continuous bands get no moment statistics, because they
        // have no full width or exterior tail.
        string statsInputSha=await TraceabilityService.WriteJsonAndHashAsync(statsPath,new{sourceRepresentation=SourceRepresentation,sourceSha=SourceSha256,axisMode=AxisMode,corrected,algorithm=Algorithm,unassignedAreaFraction=UnassignedAreaFraction,detectedModes=DetectedModes,unresolvedModes=UnresolvedModes,rejected=Rejected,supportAudit=SupportAudit,equationModel,statistics=Bands.Select((b,i)=>new{Band=b,Index=i}).Where(v=>!IsObservedSupport||!v.Band.IsCensoredContinuous).Select(v=>new{BandId=v.Band.Id,Statistics=DosyProjectionStatistics.Calculate(this,v.Index,map,corrected)}).ToArray()});
        await using(var w=new StreamWriter(Path.Combine(folder,"projection_profiles.csv"))){
            string[] assignedNames=Bands.Select(b=>b.Id+"_assigned").ToArray();
            // The column suffix names the band kinds possible in this family. Assigned columns
            // follow all profile columns in band order.
            await w.WriteLineAsync(string.Join(',',new[]{"Q","observed_density_per_log10Q","fitted_density","signed_residual","unassigned_positive_density"}.Concat(Bands.Select(b=>$"{b.Id}_{(IsObservedSupport?"closed_lobe_or_censored_continuous_or_discrete":IsMixtureLobes?"mixture_lobe_or_discrete":"gaussian_or_discrete")}")).Concat(assignedNames)));
            // The unassigned column is NaN when Unassigned is not aligned with Axis. The assigned
            // columns come from MomentProfile, so legacy fits repeat their raw profiles there.
            for(int i=0;i<Axis.Length;i++)await w.WriteLineAsync(string.Join(',',new[]{Axis[i],Observed[i],Fitted[i],Residual[i],Unassigned.Length==Axis.Length?Unassigned[i]:double.NaN}.Concat(Profiles.Select(p=>p[i])).Concat(Enumerable.Range(0,Bands.Length).Select(k=>MomentProfile(k)[i])).Select(FormatInvariant)));
        }
        await using(var w=new StreamWriter(Path.Combine(folder,"projection_cross_peaks.csv")))
        { await w.WriteLineAsync("band,kind,column,ppm,Q,assigned_amplitude,band_share_not_probability");
            foreach(var band in Bands)foreach(var p in band.Peaks)await w.WriteLineAsync(string.Join(',',band.Id,band.Kind,p.Column,FormatInvariant(p.Ppm),FormatInvariant(p.Q),FormatInvariant(p.Amplitude),FormatInvariant(p.BandShare)));}
        // Written only when a morphology audit exists. A missing kernel cosine or operator hash
        // becomes an empty field.
        if(SupportAudit!=null)await using(var w=new StreamWriter(Path.Combine(folder,"projection_candidate_evidence.csv")))
        { await w.WriteLineAsync("band,morphology_status,original_mode_matched,active_mode_matched,left_halfheight_closed,right_halfheight_closed,left_axis_censored,right_axis_censored,grid_resolution_limited,fwhm_bins,matched_controls,total_controls,measured_kernel_constant_cosine,possible_persistent_signal_offset_confounding,statistical_support,original_projection_sha256,active_projection_sha256,measured_operator_sha256");
            foreach(var h in SupportAudit.Bands)await w.WriteLineAsync(string.Join(',',h.BandId,h.MorphologyStatus,h.OriginalModeMatched,h.ActiveModeMatched,h.LeftHalfHeightClosed,h.RightHalfHeightClosed,h.LeftCensored,h.RightCensored,h.GridResolutionLimited,FormatInvariant(h.FwhmInBins),h.MatchedControls,h.TotalControls,h.MeasuredKernelBaselineCosine is double d?FormatInvariant(d):"",h.PersistentSignalOffsetConfounding,h.StatisticalSupport,SupportAudit.OriginalSourceSha256,SupportAudit.ActiveSourceSha256,SupportAudit.MeasuredOperatorSha256??""));}
        // Mixture exports leave the single-sigma column empty on purpose, because a lobe made of
        // several bases has no single Gaussian sigma.
        if(IsMixtureLobes){ await using(var w=new StreamWriter(Path.Combine(folder,"projection_mixture_lobes.csv")))
            { await w.WriteLineAsync("lobe,shape_kind,group_peak_log10Q,group_peak_density,single_gaussian_sigma_log10Q_not_applicable,gaussian_basis_count,group_left_half_log10Q,group_right_half_log10Q,group_fwhm_equivalent_sigma_log10Q_not_a_gaussian_sigma,assigned_area_fraction");
                foreach(var b in Bands.Where(b=>b.IsMixture))await w.WriteLineAsync(string.Join(',',b.Id,b.Kind,FormatInvariant(b.LogCenter),FormatInvariant(b.Amplitude),"",b.BasisComponents!.Length,FormatInvariant(b.MixtureShape!.LeftHalfLog),FormatInvariant(b.MixtureShape.RightHalfLog),FormatInvariant(b.MixtureShape.EquivalentFwhmSigmaLog),FormatInvariant(b.AreaFraction)));}
            await using(var w=new StreamWriter(Path.Combine(folder,"projection_gaussian_bases.csv")))
            { await w.WriteLineAsync("lobe,basis_index,gaussian_peak_density,gaussian_log10Q_center,gaussian_sigma_log10Q,anchor_left_half_log10Q,anchor_right_half_log10Q,minimum_sigma_log10Q,maximum_sigma_log10Q");
                foreach(var b in Bands.Where(b=>b.IsMixture))for(int k=0;k<b.BasisComponents!.Length;k++){var c=b.BasisComponents[k];await w.WriteLineAsync(string.Join(',',b.Id,k+1,FormatInvariant(c.Amplitude),FormatInvariant(c.LogCenter),FormatInvariant(c.SigmaLog),FormatInvariant(b.MixtureShape!.AnchorLeftHalfLog),FormatInvariant(b.MixtureShape.AnchorRightHalfLog),FormatInvariant(b.MixtureShape.MinimumSigmaLog),FormatInvariant(b.MixtureShape.MaximumSigmaLog)));}}
            await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder,"projection_optimizer_audit.json"),new{Algorithm,SourceRepresentation,SourceSha256,Options,Audit=OptimizerAudit,Notice="Own numerical Gaussian approximation audit, not an inverse convergence claim, noise statistic or species test."});
        }
        if(IsObservedSupport){
            // Validate requires a morphology audit for every mixture family, observed support
            // included, so SupportAudit is non-null here.
            await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder,"projection_censored_continuous.json"),new{Algorithm,SourceRepresentation,SourceSha256,Evidence=SupportAudit!.CensoredSupports,Shapes=Bands.Where(b=>b.IsCensoredContinuous).Select(b=>new{b.Id,b.Kind,PeakDensity=b.Amplitude,b.AreaFraction,b.CensoredShape}),Notice="One endpoint-anchored fixed inward-half-height Gaussian shape, clipped inclusively to the observed endpoint/valley interval; zero model basis outside that interval, no observed bins removed. Not a closed lobe, discrete deposit, full molecular moment, exterior tail or species. Sigma is a one-sided shape parameter, not a measured full Gaussian width. Censoring retains morphology review."});
            await using var w=new StreamWriter(Path.Combine(folder,"projection_censored_continuous.csv"));
            await w.WriteLineAsync("support,kind,assigned_area_fraction,peak_density,observed_endpoint_log10Q,observed_valley_log10Q,observed_inward_halfheight_log10Q,fixed_unilateral_shape_sigma_log10Q_not_full_width,one_sided_halfheight_bins,grid_resolution_limited,full_width,exterior_tail");
            // Each censored band is written with full width and exterior tail fixed as unknown.
            foreach(var b in Bands.Where(b=>b.IsCensoredContinuous)){var s=b.CensoredShape!;
                await w.WriteLineAsync(string.Join(',',b.Id,b.Kind,FormatInvariant(b.AreaFraction),FormatInvariant(b.Amplitude),FormatInvariant(s.EndpointLog),FormatInvariant(s.ValleyLog),FormatInvariant(s.HalfHeightLog),FormatInvariant(s.SigmaLog),FormatInvariant(s.OneSidedHalfHeightBins),s.GridResolutionLimited,"unknown","unknown"));}
        }
        if(ObservedSupportAudit is not null)await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder,"projection_observed_support_revision_audit.json"),ObservedSupportAudit);
        string manifestPath=Path.Combine(folder,"projection_manifest.json");
        // The manifest is built after all other writes and covers only files starting with
        // "projection_", excluding the manifest itself, so every file written above is hashed.
        var projectionManifest=await new TraceabilityService().CreateDirectoryManifestAsync(folder,static p=>Path.GetFileName(p).StartsWith("projection_")&&!Path.GetFileName(p).StartsWith("projection_manifest"));
        await TraceabilityService.WriteJsonAndHashAsync(manifestPath,projectionManifest);
    }

    /// <summary>
    /// The manifest must sit in the same folder as the projection file, and the file is looked up
    /// by name alone.
    /// </summary>
    public static async Task<DosyProjectionModel> LoadAsync(string path,DosyMapResult map,double[] axis,string mode,DosyGaussianField? field=null,string representation="original"){var folder=Path.GetDirectoryName(Path.GetFullPath(path))!;
        var manifest=JsonSerializer.Deserialize<DatasetManifest>(await File.ReadAllTextAsync(Path.Combine(folder,"projection_manifest.json")),JsonDefaults.Options);
        var evidence=manifest?.Files.SingleOrDefault(f=>f.RelativePath==Path.GetFileName(path));
        // A missing manifest entry or a hash mismatch rejects the file before any model parsing.
        // Hex case is ignored in the comparison.
        if(evidence is null||!string.Equals(evidence.Sha256,TraceabilityService.ComputeFileSha256(path),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Projection does not match its manifest.");
        using var document=JsonDocument.Parse(await File.ReadAllTextAsync(path));
        // Reads the "model" property of the export wrapper. GetProperty throws if that property is
        // absent.
        var model=JsonSerializer.Deserialize<DosyProjectionModel>(document.RootElement.GetProperty("model"),JsonDefaults.Options)??throw new InvalidDataException("Missing projection.");
        // Validates against the caller's map, axis, mode and field, not the export settings, so a
        // model loaded with another map fails here.
        model.Validate(map,axis,mode,field,representation); return model;}

    /// <summary>
    /// New models default to the v3 schema. An empty Algorithm then matches none of the current
    /// algorithm checks.
    /// </summary>
    public string Schema {get;set;}="resinatonce.dosy-projection.v3";
    public string Algorithm {get;set;}="";
    public string SourceRepresentation {get;set;}="original";
    public string SourceSha256 {get;set;}="";
    public string InputSha256 {get;set;}="";
    public string AxisMode {get;set;}="DOSY";
    public double[] Axis {get;set;}=Array.Empty<double>();
    public double[] Observed {get;set;}=Array.Empty<double>();
    public double[] Fitted {get;set;}=Array.Empty<double>();
    public double[] Residual {get;set;}=Array.Empty<double>();
    public double[][] Profiles {get;set;}=Array.Empty<double[]>();
    public double[][] AssignedProfiles {get;set;}=Array.Empty<double[]>();
    public double[] Unassigned {get;set;}=Array.Empty<double>();
    public DosyProjectionRejected[] Rejected {get;set;}=Array.Empty<DosyProjectionRejected>();
    public DosyProjectionBand[] Bands {get;set;}=Array.Empty<DosyProjectionBand>();
    /// <summary>
    /// Default options used until Options is assigned. The deserialization hook adjusts this
    /// instance when the JSON omits Options.
    /// </summary>
    DosyProjectionOptions _options=new DosyProjectionOptions();
    public string Status {get;set;}="";
    /// <summary>
    /// Default notice text that is serialized with the model.
    /// </summary>
    public string Notice {get;set;}="Mode-supported nonnegative Gaussian fit in log10(Q) to the full active projection; not a new inversion or a species count. Automatic count and widths are constrained by observed prominent modes and their local half-height support, not by SSE or full-axis span alone. Unassigned positive residual remains visible and is not a band. Assigned profiles plus unassigned signal conserve each observed bin; Gaussian overshoot is not attributed. Manual overlap fits are exploratory. Discrete deposits and original quantitative results unchanged.";
}
