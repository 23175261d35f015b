using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PelbeTor.Core;

/// <summary>A title read from one experiment inside the same numeric range.</summary>
public sealed record PreparationObservation(int Experiment,double SoluteMg,double TotalMg,string Title,string Source);

/// <summary>Keeps ramp and dilution chemistry grouped by the user's numeric selection.</summary>
public static class PreparationService
{
    /// <summary>Reads the own 1D title inside the complete numeric selection, or only suggests.</summary>
    public static void ReadForRamp(SampleConfiguration sample,IReadOnlyList<NumericExperimentInfo> all)
    {
        // Any earlier confirmation is cleared first, so re-reading titles always leaves the ramp
        // unconfirmed, even when the amounts come back unchanged.
        sample.PreparationConfirmedUtc=null;
        sample.PreparationConfirmationBatchId=null;
        var numbers=ExperimentExpression.Parse(sample.ExperimentExpression);
        var own=all.Where(e=>numbers.Contains(e.Number)).OrderBy(e=>e.Number).ToArray();
        var observations=own.Select(e=>{
            var source=Path.Combine(e.Directory,"pdata",sample.ProcessNumber.ToString(),"title");
            var p=BatchDiscoveryService.ParsePreparation(e.Title,source);
            return p is null?null:new PreparationObservation(e.Number,p.SoluteMg,p.TotalMg,p.Title,source);
        }).OfType<PreparationObservation>().ToList();
        sample.PreparationObservations=observations;
        // Every observation is compared with the first one. An empty list short-circuits Any, so
        // no titles means no conflict rather than an index error.
        sample.PreparationConflictingTitles=observations.Any(p=>!SameAmounts(p,observations[0]));
        sample.PreparationRequiresReview=sample.PreparationConflictingTitles;
        // Masses are zeroed before the branches, so the conflict path returns with zero amounts
        // and ValidateAmounts rejects it until the user enters values.
        sample.SoluteMassMg=0;
        sample.SolventMassMg=0;
        sample.PreparationSource="";
        // This falls back to the first experiment's raw title even when none of the titles parsed,
        // so the user still sees what was read.
        sample.PreparationTitle=own.FirstOrDefault()?.Title??"";
        if (sample.PreparationConflictingTitles)
        {
            sample.PreparationSourceKind="conflict";
            sample.PreparationNote="Hay pesadas distintas dentro de la rampa. Separe los experimentos por preparación antes de ajustar una atenuación.";
            return;
        }
        var own1=observations.FirstOrDefault();
        if (own1 is not null)
        {
            sample.PreparationSourceKind="ramp-title";
            sample.PreparationNote=$"Pesadas del title del experimento {own1.Experiment}, dentro de esta rampa.";
        }
        else
        {
            // The nearest earlier non-diffusion experiment with a readable title.
            // The result is only a SUGGESTION and has to be confirmed.
            own1=all.Where(e=>e.Number<numbers.Min()&&!BatchDiscoveryService.IsDiffusion(e))
                .OrderByDescending(e=>e.Number).Select(e=>{
                    var source=Path.Combine(e.Directory,"pdata",sample.ProcessNumber.ToString(),"title");
                    var p=BatchDiscoveryService.ParsePreparation(e.Title,source);
                    return p is null?null:new PreparationObservation(e.Number,p.SoluteMg,p.TotalMg,p.Title,source);
                }).OfType<PreparationObservation>().FirstOrDefault();
            sample.PreparationSourceKind=own1 is null?"missing":"suggested-title";
            // A suggestion must be reviewed. The missing case needs no review flag because no
            // amounts are set, and the zero masses already fail validation.
            sample.PreparationRequiresReview=own1 is not null;
            sample.PreparationNote=own1 is null
                ?"Sin pesadas propias: introduzca las cantidades de esta rampa."
                :$"Sugerencia del experimento {own1.Experiment}, fuera de esta rampa. Confirme o edite las dos pesadas para esta rampa.";
        }
        if (own1 is not null)
        {
            sample.SoluteMassMg=own1.SoluteMg;
            // This sets TotalMassMg, while SolventMassMg was only zeroed above, so both masses are
            // derived from the same title.
            sample.TotalMassMg=own1.TotalMg;
            sample.PreparationTitle=own1.Title;
            sample.PreparationSource=own1.Source;
        }
    }

    /// <summary>
    /// The 1e-8 mg tolerance absorbs floating-point noise from parsing. Any real difference in
    /// weighing counts as a conflict.
    /// </summary>
    private static bool SameAmounts(PreparationObservation a,PreparationObservation b)
        => Math.Abs(a.SoluteMg-b.SoluteMg)<1e-8 && Math.Abs(a.TotalMg-b.TotalMg)<1e-8;

    /// <summary>Marks specific amounts entered by hand for the current ramp.</summary>
    public static void MarkManual(SampleConfiguration sample)
    {
        sample.PreparationConfirmedUtc=null;
        sample.PreparationConfirmationBatchId=null;
        // The prefix check keeps repeated manual edits from stacking the "Entrada manual" prefix.
        // The earlier source text is kept after it as evidence.
        if(!sample.PreparationSource.StartsWith("Entrada manual",StringComparison.Ordinal))
            sample.PreparationSource=string.IsNullOrWhiteSpace(sample.PreparationSource)
                ? "Entrada manual" : "Entrada manual; title original: "+sample.PreparationSource;
        sample.PreparationSourceKind="manual";
        sample.PreparationRequiresReview=false;
        sample.PreparationNote="Pesadas editadas manualmente para esta rampa; los títulos originales se conservan como evidencia.";
    }

    /// <summary>Confirms the current values for this ramp's calculations.</summary>
    public static void Confirm(SampleConfiguration sample)
    {
        ValidateAmounts(sample);
        // Amounts are validated first, so a ramp with bad amounts reports that error even when its
        // titles also conflict.
        if(sample.PreparationConflictingTitles) throw new InvalidOperationException(
            "No se puede confirmar una rampa que contiene preparaciones distintas. Separe la serie y vuelva a leer sus title.");
        sample.PreparationRequiresReview=false;
        sample.PreparationSourceKind="confirmed";
        sample.PreparationConfirmedUtc=DateTimeOffset.UtcNow;
        sample.PreparationConfirmationBatchId=null;
        sample.PreparationNote="Pesadas confirmadas por el usuario para esta rampa.";
    }

    /// <summary>Validates positive dilution chemistry.</summary>
    public static void ValidateAmounts(SampleConfiguration sample)
    {
        // The ordering rule requires total > solute, so the solvent mass (total minus solute) is
        // always positive. A solute of 0 is allowed, e.g. 0 mg in 500 mg.
        if(!double.IsFinite(sample.SoluteMassMg)||!double.IsFinite(sample.TotalMassMg)
           ||sample.SoluteMassMg<0||sample.TotalMassMg<=sample.SoluteMassMg)
            throw new InvalidOperationException("Indique una masa de soluto no negativa y una masa total mayor que el soluto.");
    }

    /// <summary>Called when the selected range or replication changes.</summary>
    public static void RequireReviewAfterRangeChange(SampleConfiguration sample)
    {
        sample.PreparationRequiresReview=true;
        sample.PreparationConfirmedUtc=null;
        sample.PreparationConfirmationBatchId=null;
        sample.PreparationNote="Ha cambiado la serie: vuelva a leer los title o revise y confirme las pesadas de los experimentos seleccionados.";
    }

    /// <summary>
    /// Batch confirmation for what has just been imported together. Each sample
    /// still goes through its own validation -- one ramp whose title is missing
    /// or ambiguous must not force the whole batch through, and its reason is
    /// returned alongside the ramp that is still pending.
    /// </summary>
    public static IReadOnlyList<(BatchSample Sample,string? Reason)> ConfirmAll(
        System.Collections.Generic.IEnumerable<BatchSample> samples,Guid batchId)
    {
        var results=new System.Collections.Generic.List<(BatchSample,string?)>();
        foreach(var s in samples)
        {
            try
            {
                Confirm(s.Configuration);
                // The batch id is set only after Confirm succeeds, because Confirm itself clears
                // it.
                s.Configuration.PreparationConfirmationBatchId=batchId;
                results.Add((s,null));
            }
            catch(InvalidOperationException ex) { results.Add((s,ex.Message)); }
            // This runs for both successes and failures, so each sample's displayed state matches
            // its configuration after the attempt.
            s.RefreshPreparation();
        }
        return results;
    }
}
