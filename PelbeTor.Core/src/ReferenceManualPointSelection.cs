/*
 * Fits a single-exponential decay to a manually chosen subset of reference observations, and gates
 * whether such a manual mask may be confirmed. Propose runs the shared assessment and rejects fits
 * with non-finite statistics. Confirm re-assesses the stored mask and requires both the stored and
 * the re-computed results to be accepted with matching input and evidence hashes before it builds
 * a hashed decision. Fit rescales b and signal, fits, and derives relative SE, relative residual
 * and an information ratio. ExplainGuard turns guard codes into English or Spanish text.
 */
using System.Text.Json;
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

public static partial class ReferenceManualPointSelection
{
    public const string CurrentVersion = "reference-points-manual-v1";
    public const string Notice = "Explicit manual mask of the original signed raw-window observations. No automatic R2-maximizing subset search. Full and selected fits and every original observation are retained; replicate b groups move together. Acceptance requires at least six useful distinct b levels, unchanged positive-signal/SNR/floor, count, coverage, transition, information, R2, precision and residual controls. A rejected mask is diagnostic only and cannot supply a calibration factor. Confirmation is local to the exact input hashes and is separate from chemical identity/Rh review. Selected-fit SE is conditional, not full-procedure uncertainty; noise compatibility and experimental validation remain unknown.";
    /// <summary>
    /// Maps a guard reason code to localized text and embeds the current policy thresholds, so the
    /// message matches the limits actually applied.
    /// </summary>
    public static string ExplainGuard(string reason, string language, ReferencePointSelectionPolicy? policy = null)
    {
        // Only the exact string "en" selects English; any other value, including null, gives
        // Spanish.
        bool en = language == "en";
        policy ??= new();
        var culture = System.Globalization.CultureInfo.GetCultureInfo(en ? "en-GB" : "es-ES");
        // Thresholds are printed with up to seven significant digits in the chosen culture, e.g.
        // MaxOutlierFraction 0.25 becomes "25" and 2.5 prints as "2,5" in Spanish.
        string N(double value) => value.ToString("G7", culture);
        string text = reason switch
        {
            "partial-replicate-b-group" => en ? "Select or reject every replicate of the same b level together" : "Seleccione o rechace juntas todas las réplicas del mismo nivel b",
            "anchor-not-positive" => en ? "The initial b level has no positive signal" : "El nivel b inicial no tiene señal positiva",
            "noise-proxy-unavailable" => en ? "No operational spectral-noise proxy is available" : "No hay proxy operativo del ruido espectral",
            "selected-observations-below-signal-snr-floor" => en ? "A selected observation fails the fixed positive-signal, 2% or S/N8 controls" : "Una observación seleccionada incumple los controles fijos de señal positiva, 2 % o S/R8",
            "insufficient-distinct-b" => en ? $"Fewer than {policy.MinimumDistinctB} distinct useful b levels are selected" : $"Se han seleccionado menos de {policy.MinimumDistinctB} niveles b distintos útiles",
            "manual-removal-count-budget" => en ? "More than " + N(100d * policy.MaxOutlierFraction) + "% of useful b groups were rejected" : "Se ha rechazado más del " + N(100d * policy.MaxOutlierFraction) + " % de los grupos b útiles",
            "insufficient-useful-b-span" => en ? "The selected useful b span is below " + N(100d * policy.MinimumBSpanFraction) + "%" : "El intervalo b útil seleccionado es inferior al " + N(100d * policy.MinimumBSpanFraction) + " %",
            "insufficient-transition-levels" => en ? "Fewer than three levels resolve the decay transition" : "Menos de tres niveles resuelven la transición de atenuación",
            "unidentifiable-selected-fit" => en ? "The selected fit lacks finite independent information" : "El ajuste seleccionado no tiene información independiente finita suficiente",
            "selected-r2-below-minimum" => en ? "Selected-fit R² is below " + N(policy.MinimumR2) + " or unavailable" : "El R² seleccionado es inferior a " + N(policy.MinimumR2) + " o no está disponible",
            "selected-relative-se-exceeds-maximum" => en ? "Selected-fit relative SE exceeds " + N(100d * policy.MaximumRelativeSE) + "% or is unavailable" : "La SE relativa seleccionada supera el " + N(100d * policy.MaximumRelativeSE) + " % o no está disponible",
            "selected-maximum-residual" => en ? "A selected residual exceeds the fixed operational limit" : "Un residuo seleccionado supera el límite operativo fijo",
            "structured-adjacent-residuals" => en ? "Adjacent same-sign residual structure requires review" : "Hay estructura de residuos adyacentes del mismo signo pendiente de revisión",
            "shared-calibration-guards" => en ? "The unchanged shared calibration controls are not met" : "No se cumplen los controles compartidos de calibración sin cambios",
            _ => reason
        };
        // Unknown codes pass through unchanged, so "x" yields "x [x]"; the code is always appended
        // for traceability.
        return $"{text} [{reason}]";
    }
    public static ReferencePointSelectionEvidence Propose(ReferenceAttenuationReviewData data, System.Threading.CancellationToken ct = default)
    {
        data.Validate();
        var evidence = ReferencePointSelection.Assess(data.BSi, data.NormalizedSignal, data.RowSigmaProxy, data.Experiments, data.Policy, ct);
        // Any NaN or infinity in either fit aborts the proposal rather than returning evidence
        // whose hash or serialization would carry non-finite values.
        if (!IsRepresentable(evidence.FullFit) || !IsRepresentable(evidence.SelectedFit)) throw new System.IO.InvalidDataException("Automatic reference proposal has unrepresentable fit statistics; no mask or calibration was accepted.");
        return evidence;
    }
    public static ReferenceManualSelectionDecision Confirm(ReferenceAttenuationReviewData data, ReferenceManualPointSelectionEvidence evidence, string note, System.Threading.CancellationToken ct = default)
    {
        data.Validate(); ct.ThrowIfCancellationRequested();
        // The trimmed note needs at least ten characters, while the 4000 limit applies to the
        // untrimmed length.
        if (note is null || note.Trim().Length < 10 || note.Length > 4000) throw new System.InvalidOperationException("Record a manual-selection reason of at least ten characters before confirmation.");
        // Re-runs the assessment with the stored mask and the evidence's own note, because
        // EvidenceHash includes Note; a different note here would change the recomputed hash.
        var current = Assess(data, evidence.SelectedExperimentIds, evidence.Note, ct);
        // Both the stored and the recomputed results must be accepted, and the hashes tie the
        // evidence to these exact inputs, so data or evidence edited after assessment is rejected.
        if (!evidence.Accepted || !current.Accepted || evidence.InputSha256 != data.InputSha256 || evidence.EvidenceSha256 != current.EvidenceSha256) throw new System.InvalidOperationException("A rejected, stale or modified manual mask is diagnostic only; no reference factor can be accepted.");
        SharedReferenceAttenuation.VerifyInputs(data.InputHashes, ct);
        // The selected IDs are copied into a new array, so later changes to the evidence list do
        // not alter the decision.
        var d = new ReferenceManualSelectionDecision {InputSha256=data.InputSha256,InputSetSha256=data.InputSetSha256,BaseFootprintSha256=data.FootprintSha256,SelectedExperimentIds=evidence.SelectedExperimentIds.ToArray(),Note=note.Trim(),ConfirmedUtc=System.DateTimeOffset.UtcNow,Evidence=evidence };
        // The hash is taken before DecisionSha256 is set, and DecisionHash does not include that
        // field, so recomputing it later from the stored decision gives the same value.
        d = d with { DecisionSha256 = DecisionHash(d) }; d.Validate(); return d;
    }
    public static string InputHash(ReferenceAttenuationReviewData d) => ScientificReliability.Hash(new {d.Spec,d.Policy,d.IndicesZeroBased,d.Ppm,d.Weights,d.Experiments,d.BSi,d.Signal,d.NormalizedSignal,d.RowSigmaProxy,d.NormalizationScale,d.SigmaProxy,d.InputSetSha256,d.FootprintSha256});
    public static string EvidenceHash(ReferenceManualPointSelectionEvidence e) => ScientificReliability.Hash(new {e.Version,e.Policy,e.SelectedExperimentIds,e.Used,e.Eligible,e.Reasons,e.FullFit,e.SelectedFit,e.FullResidual,e.SelectedResidual,e.EligibleRows,e.EligibleDistinctB,e.SelectedRows,e.SelectedDistinctB,e.EligibleBSpan,e.SelectedBSpan,e.CoverageFraction,e.Accepted,e.Status,e.GuardReasons,e.Note,e.InputSha256,e.NoiseCompatibility,e.Notice});
    public static string DecisionHash(ReferenceManualSelectionDecision d) => ScientificReliability.Hash(new {d.Version,d.InputSha256,d.InputSetSha256,d.BaseFootprintSha256,d.SelectedExperimentIds,d.Note,d.ConfirmedUtc,d.Evidence});
    /// <summary>
    /// When the prediction covers every experiment, each residual is the normalized signal minus
    /// the prediction; otherwise every entry is null instead of indexing a short array.
    /// </summary>
    static double?[] Residuals(ReferenceAttenuationReviewData data, ReferencePointFitStatistics fit) => fit.Prediction.Length==data.Experiments.Length ? data.NormalizedSignal.Select((v,i)=>(double?)(v-fit.Prediction[i])).ToArray() : data.Experiments.Select(_=>(double?)null).ToArray();
    /// <summary>
    /// A null DStandardError fails the &gt;= comparison, so every statistic must be present and
    /// finite, with positive D and no error text.
    /// </summary>
    static bool FiniteFit(ReferencePointFitStatistics fit)=>fit.Error.Length==0 && fit.MeasuredD is > 0 && fit.DStandardError>=0 && fit.R2 is {} r2 && double.IsFinite(r2) && fit.RelativeStandardError is {} relSe && double.IsFinite(relSe) && fit.InformationRatio is {} information && double.IsFinite(information) && fit.RelativeResidual is {} relResidual && double.IsFinite(relResidual);
    /// <summary>
    /// On even counts the two middle values are halved before adding to avoid overflow, e.g.
    /// [1,3,5,7] gives 1.5+2.5=4; an empty input gives 0.
    /// </summary>
    static double Median(IEnumerable<double> values) { var v=values.Order().ToArray(); return v.Length==0 ? 0 : v.Length%2==1 ? v[v.Length/2] : v[v.Length/2-1]/2+v[v.Length/2]/2; }
    /// <summary>
    /// The robust spread is the median absolute deviation divided by 0.6745, e.g. residuals
    /// [1,-1,2] have centre 1 and deviations [0,2,1], giving about 1.48; the result is never below
    /// the median row noise proxy or a tiny signal-relative floor.
    /// </summary>
    static double ResidualScale(ReferenceAttenuationReviewData data,int[] rows,ReferencePointFitStatistics fit) { var residual=rows.Select(i=>data.NormalizedSignal[i]-fit.Prediction[i]).ToArray(); var center=Median(residual); var robust=Math.Max(1e-12*Math.Max(data.NormalizedSignal.Max(Math.Abs),1e-300),Median(residual.Select(v=>Math.Abs(v-center)))/0.6744897501960817); return Math.Max(Median(rows.Select(i=>data.RowSigmaProxy[i])), robust); }
    static ReferencePointFitStatistics Fit(ReferenceAttenuationReviewData data,int[] rows,System.Threading.CancellationToken ct)
    {
        // Rows are sorted by b and then by experiment, so rows[0] holds the smallest b and becomes
        // the origin, and the order stays the same when b values are equal.
        ct.ThrowIfCancellationRequested(); rows=rows.OrderBy(i=>data.BSi[i]).ThenBy(i=>data.Experiments[i]).ToArray(); var distinct=rows.Select(i=>data.BSi[i]).Distinct().Count(); var empty=new ReferencePointFitStatistics{Rows=rows.Length,DistinctB=distinct};
        if (rows.Length<3 || distinct<3) return empty with {Error="fewer-than-three-distinct-b"};
        // The scale is taken over all observations, not only the selected rows, so full and
        // selected fits share the same normalization.
        double normalization=Math.Max(data.NormalizedSignal.Max(Math.Abs),1e-300);
        try
        {
            // b is shifted to the first selected level and multiplied by 1e-9 to keep the fit
            // variable close to order one.
            double origin=data.BSi[rows[0]]; var x=rows.Select(i=>(data.BSi[i]-origin)*1e-9).ToArray(); var y=rows.Select(i=>data.NormalizedSignal[i]/normalization).ToArray(); var fit=NativeScience.Fit(x,y,true); ct.ThrowIfCancellationRequested();
            // Prediction[0] is the fitted amplitude at the origin; a non-positive amplitude or
            // decay has no meaningful exponential.
            if (!double.IsFinite(fit.Decay+fit.DecaySE+fit.R2) || fit.Decay<=0 || fit.DecaySE<0 || fit.Prediction.Any(v=>!double.IsFinite(v)) || fit.Prediction[0]<=0) return empty with {Error="nonfinite-or-nonpositive-fit"};
            // The prediction is rebuilt for every observation, including excluded ones, so
            // residuals of rejected points stay available for diagnostics.
            var originalPrediction=data.BSi.Select(b=>normalization*fit.Prediction[0]*Math.Exp(-fit.Decay*(b-origin)*1e-9)).ToArray();
            if (originalPrediction.Any(v=>!double.IsFinite(v))) return empty with {Error="nonfinite-original-coordinate-prediction"};
            // The sums of squares run over selected rows only; rms below is the residual norm
            // relative to the signal norm, e.g. 0.01 against 1 gives 0.1.
            double signal=rows.Sum(i=>Math.Pow(data.NormalizedSignal[i]/normalization,2)), residual=rows.Sum(i=>Math.Pow((data.NormalizedSignal[i]-originalPrediction[i])/normalization,2));
            // g and -Decay·x·g are the sensitivities of the model to log-amplitude and log-decay;
            // their norms and cosine measure how separable the two parameters are.
            var g=fit.Prediction; var derivative=g.Select((v,i)=>-fit.Decay*x[i]*v).ToArray(); double normA=Math.Sqrt(g.Sum(v=>v*v)), normD=Math.Sqrt(derivative.Sum(v=>v*v));
            // A zero-length column counts as fully correlated, which forces information to 0.
            double correlation=normA>0&&normD>0 ? g.Zip(derivative,(u,v)=>u/normA*(v/normD)).Sum() : 1;
            double scale=Math.Max(normA,normD), A=scale>0 ? normA/scale : 0, D=scale>0 ? normD/scale : 0, denominator=A*A+D*D;
            // The ratio is 4·det/trace² of the 2×2 normalized information matrix; it is 1 for
            // equal orthogonal columns and 0 for collinear ones, e.g. A=1, D=0.5, correlation 0
            // gives 1/1.5625=0.64.
            double information=denominator>0 ? Math.Clamp(4*A*A*D*D*(1-correlation*correlation)/(denominator*denominator),0,1) : 0;
            double rse=fit.DecaySE/fit.Decay;
            double rms=Math.Sqrt(residual/Math.Max(signal,1e-300));
            if (!double.IsFinite(rse)||!double.IsFinite(rms)||!double.IsFinite(information)) return empty with {Error="nonfinite-derived-fit-statistics"}; return empty with {MeasuredD=fit.Decay,DStandardError=fit.DecaySE,R2=fit.R2,RelativeStandardError=rse,RelativeResidual=rms,InformationRatio=information,Prediction=originalPrediction};
        }
        catch (System.OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is System.IO.InvalidDataException||ex is ArgumentException||ex is ArithmeticException||ex is InvalidOperationException) { return empty with {Error=ex.Message}; }
    }
    /// <summary>
    /// A null fit counts as representable, and absent statistics are allowed; only present values
    /// and every prediction entry must be finite.
    /// </summary>
    internal static bool IsRepresentable(ReferencePointFitStatistics fit)
    {
        if (fit is null) return true;
        return new double?[] {fit.MeasuredD,fit.DStandardError,fit.R2,fit.RelativeStandardError,fit.RelativeResidual,fit.InformationRatio}.All(v=>!v.HasValue || double.IsFinite(v.Value)) && fit.Prediction.All(double.IsFinite);
    }
}
