/*
 * Builds a plain-text summary of a signed-v2.2 fit, in Spanish when language is "es" and in
 * English otherwise. It returns an empty string when the options are not signed-v2.2, and a fixed
 * review notice when no fit diagnostics exist. Otherwise it works out whether an independent σ is
 * available, and from that a three-state noise compatibility. It then adds locally detected review
 * reasons to the fit's own reasons and lays out rank, convergence, σ, partition and grid-boundary
 * lines. Small helpers format tri-state flags, 1-based row lists and Spanish translations of
 * reason codes.
 */
using System.Globalization;

namespace PelbeTor.Core;

public static class TrainMfV22Presentation
{
    public static string Describe(DosyMapResult map, string language)
    {
        if (!map.Options.IsSignedV22Mf)
        {
            return "";
        }

        var es = language == "es";
        var fit = map.SignedV22Fit;
        if (fit == null)
        {
            return es
                ? "signed-v2.2 · diagnósticos ausentes: requiere revisión. No se infiere compatibilidad a partir del residuo."
                : "signed-v2.2 · diagnostics missing: review required. Compatibility is not inferred from the residual.";
        }

        var diagnostics = fit.Diagnostics;
        // All four conditions must hold: a positive σ, an independent review, exactly the
        // "gaussian-iid-homogeneous" model, and a non-blank source.
        var hasIndependentSigma = fit.ProvidedSigma is > 0.0 &&
                                  fit.SigmaIndependentReviewed &&
                                  fit.NoiseModel == "gaussian-iid-homogeneous" &&
                                  !string.IsNullOrWhiteSpace(fit.SigmaSource);
        // Heterogeneous or correlated noise forces false. Otherwise the engine's ModelCompatible
        // is used only when an independent σ exists, and the result is null (unknown) when it does
        // not.
        bool? noiseCompatible = fit.NoiseModel is "heterogeneous" or "correlated"
            ? false
            : (hasIndependentSigma ? diagnostics.ModelCompatible : null);
        // This copies the fit's reasons, so the additions below leave fit.ReviewReasons untouched.
        // The added entries are already sentences, so ReviewReason later passes them through
        // unchanged.
        var reasons = new List<string>(fit.ReviewReasons);
        if (!hasIndependentSigma)
        {
            reasons.Add(es
                ? "Falta σ independiente revisada en unidades de Y y/o hipótesis gaussiana iid homogénea documentada."
                : "Reviewed independent σ in Y units and/or a documented homogeneous Gaussian iid assumption is missing.");
        }
        if (!diagnostics.NumericalConverged)
        {
            reasons.Add(es ? "Convergencia numérica no alcanzada." : "Numerical convergence not reached.");
        }
        if (noiseCompatible == false)
        {
            reasons.Add(es ? "El modelo no supera el control independiente de ruido." : "The model fails the independent-noise compatibility check.");
        }
        if (diagnostics.BoundaryHit.Any(x => x) || diagnostics.ComponentBoundaryHit.Any(x => x))
        {
            reasons.Add(es ? "Señal o factores en el extremo de la rejilla D." : "Signal or factors reach the D-grid boundary.");
        }
        if (map.Options.MfV22?.FixedRank != null)
        {
            reasons.Add(es ? "Rango fijo: no se ha validado la selección predictiva automática." : "Fixed rank: automatic predictive selection has not been validated.");
        }
        if (diagnostics.RankSelectionApplicable && !diagnostics.RankSelectionResolved)
        {
            reasons.Add(es ? "Selección predictiva de rango no resuelta." : "Predictive rank selection unresolved.");
        }
        // A missing independent σ always adds a reason, so every fit without one reports
        // requires_review=true even if the engine did not ask for review.
        var review = diagnostics.RequiresReview || reasons.Count > 0;
        // G7 with the invariant culture always prints a dot decimal separator, for example
        // 0.00123456789 becomes "0.001234568".
        var sigma = fit.ProvidedSigma.HasValue
            ? fit.ProvidedSigma.Value.ToString("G7", CultureInfo.InvariantCulture)
            : (es ? "desconocida" : "unknown");
        // The requires_review value stays lowercase "true" or "false" in both languages. The
        // boundary counts read as hits over total, for example 2/10 columns.
        var text =
            $"TRAIn-MF signed-v2.2 · {diagnostics.Implementation}\n" +
            (es ? "Rango predictivo nominal" : "Nominal predictive rank") +
            $"={diagnostics.SelectedRank}; " +
            (es ? "rango activo" : "active rank") +
            $"={diagnostics.ActiveRank}. " +
            (es ? "No es recuento de especies ni de gaussianas." : "Not a species or Gaussian count.") + "\n" +
            (es ? "Convergencia numérica" : "Numerical convergence") +
            ": " + YesNoUnknown(diagnostics.NumericalConverged, es) + "; " +
            (es ? "compatibilidad con ruido" : "noise compatibility") + ": " + YesNoUnknown(noiseCompatible, es) +
            "; requires_review=" + review.ToString().ToLowerInvariant() +
            $"\nσ={sigma}; " + (es ? "procedencia" : "source") + ": " +
            (string.IsNullOrWhiteSpace(fit.SigmaSource) ? (es ? "no documentada" : "undocumented") : fit.SigmaSource) +
            "; " + (es ? "modelo de ruido" : "noise model") + ": " + fit.NoiseModel +
            "\n" + (es ? "Partición de adquisiciones (índices desde 1)" : "Acquisition partition (indices start at 1)") +
            ": " + fit.ValidationKind + "; " +
            (es ? "entrenamiento" : "training") + " [" + Rows(diagnostics.TrainingRows, es) + "]; " +
            (es ? "reservadas" : "held out") + " [" + Rows(diagnostics.ValidationRows, es) + "]\n" +
            (es ? "Extremos de rejilla" : "Grid boundaries") +
            $": {diagnostics.BoundaryHit.Count(x => x)}/{diagnostics.BoundaryHit.Length} " +
            (es ? "columnas" : "columns") +
            $"; {diagnostics.ComponentBoundaryHit.Count(x => x)}/{diagnostics.ComponentBoundaryHit.Length} " +
            (es ? "factores" : "factors") + "; " + (es ? "parada" : "stopping") + ": " + diagnostics.ExitReason;
        // Rank zero adds a null-model note on top of the usual lines. It does not replace them.
        if (diagnostics.SelectedRank == 0)
        {
            text += "\n" + (es
                ? "Modelo nulo: no hay D, Rh ni masas que interpretar; los momentos indefinidos son null."
                : "Null model: no D, Rh or mass to interpret; undefined moments are null.");
        }
        // Distinct only removes identical strings before translation. model_incompatible and
        // model_not_compatible both translate to the same Spanish text, so that text can appear
        // twice.
        if (reasons.Count > 0)
        {
            text += "\n" + (es ? "Motivos de revisión" : "Review reasons") + ": " +
                    string.Join(" · ", reasons.Distinct().Select(reason => ReviewReason(reason, language)));
        }
        return text + "\n" + (es
            ? "Hechos del motor, no aprobación de Ralvino. Convergencia o compatibilidad no validan identificación química, masas absolutas ni ausencia de convección."
            : "Engine facts, not Ralvino approval. Convergence or compatibility do not validate chemical identification, absolute masses or absence of convection.");
    }

    /// <summary>
    /// Outside Spanish the code or sentence is returned as is. In Spanish, known codes are mapped
    /// and anything else passes through unchanged.
    /// </summary>
    private static string ReviewReason(string reason, string language)
    {
        if (language != "es")
        {
            return reason;
        }
        return reason switch
        {
            "independent_sigma_missing" => "Falta σ independiente",
            "sigma_provenance_missing" => "Falta procedencia de σ",
            "sigma_not_independently_reviewed" => "Independencia de σ no revisada",
            "independent_sigma_provenance_unreviewed" => "Procedencia e independencia de σ no revisadas",
            "noise_model_unknown" => "Modelo de ruido desconocido",
            "noise_model_not_iid_homogeneous" => "Ruido no iid homogéneo",
            "noise_model_noncompliant" => "Modelo de ruido incumple la hipótesis iid homogénea",
            "numerical_not_converged" => "No alcanza convergencia numérica",
            "model_incompatible" => "Modelo incompatible con el ruido",
            "model_not_compatible" => "Modelo incompatible con el ruido",
            "boundary_hit" => "Señal en extremo de rejilla",
            "diffusion_grid_boundary" => "Señal o factores en extremo de rejilla D",
            "predictive_rank_unresolved" => "Rango predictivo no resuelto",
            "fixed_rank_not_selected" => "Rango fijo, sin selección predictiva automática",
            "fixed_rank" => "Rango fijo exploratorio",
            _ => reason
        };
    }

    /// <summary>
    /// Null becomes unknown. "no" is the same word in both languages.
    /// </summary>
    private static string YesNoUnknown(bool? value, bool es) => value == null ? (es ? "desconocida" : "unknown") : (value == true ? (es ? "sí" : "yes") : "no");

    /// <summary>
    /// Indices are printed from 1, for example [0,2] gives "1,3", and an empty array gives none.
    /// </summary>
    private static string Rows(int[] rows, bool es) => rows.Length == 0
        ? (es ? "ninguna" : "none")
        : string.Join(",", rows.Select(r => (r + 1).ToString(CultureInfo.InvariantCulture)));
}
