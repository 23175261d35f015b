/*
 * Builds bilingual tables that summarise a stored projection (observed signal over a positive
 * axis) as a Global row, one row per band and an optional unassigned row. Each row is built from
 * cell-width-weighted area, mean, spread and percentiles on the sorted valid grid. The first From
 * validates the model and produces the base table. The evidence overload calls it and then writes
 * externally supplied Mn/Mw/Đ into the matching rows after strict consistency checks. Scenario
 * also runs From, but only as validation, then builds a separate table of illustrative moments
 * under an assumed mass or number response.
 */
using System.Globalization;

namespace PelbeTor.Core;

public sealed record ProjectionComponentSummary(
    string[] Headers,
    string[][] Rows,
    string Note)
{
    /// <summary>
    /// Throws on any inconsistency instead of returning a partial table. Rows are appended in a
    /// fixed order (Global, bands in array order, then Unassigned) that the evidence overload
    /// relies on.
    /// </summary>
    public static ProjectionComponentSummary From(
        DosyProjectionModel model,
        string sourceRevision,
        string language)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Only the exact codes "es" and "en" are accepted; any other value, including "ES",
        // throws.
        if (language is not ("es" or "en") || string.IsNullOrWhiteSpace(sourceRevision))
            throw new ArgumentException("A report language and an explicit source revision are required.");
        bool es = language == "es";
        CultureInfo culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-US");
        string L(string a, string b) => es ? a : b;
        // Renders non-finite values as a dash, so NaN statistics from empty profiles show as a
        // dash rather than "NaN".
        string Fmt(double x) => double.IsFinite(x) ? x.ToString("G5", culture) : "—";

        double[] axis = model.Axis;
        if (axis.Length < 2 || model.Observed.Length != axis.Length ||
            model.Observed.Any(x => !double.IsFinite(x) || x < 0))
            throw new InvalidDataException("Missing or invalid observed projection.");
        double[] widths = DosyGaussianField.LogWidths(axis);
        // Drops non-positive, non-finite or zero-width cells and sorts by axis value, so
        // cumulative sums in Percentile walk the axis in ascending order.
        int[] valid = Enumerable.Range(0, axis.Length)
            .Where(i => double.IsFinite(axis[i]) && axis[i] > 0 && widths[i] > 0)
            .OrderBy(i => axis[i]).ToArray();
        // Band profiles are used only when the flag is set and there is exactly one profile per
        // band; otherwise band rows get no area or statistics.
        bool assigned = model.HasAssignedSupport && model.AssignedProfiles.Length == model.Bands.Length;
        if (assigned && model.AssignedProfiles.Any(p => p.Length != axis.Length ||
            p.Any(x => !double.IsFinite(x) || x < 0)))
            throw new InvalidDataException("Invalid saved band assignments.");
        double maxObserved = model.Observed.Max();
        // The absolute floor keeps the tolerance positive when all signal is zero. With a maximum
        // of 1000, the tolerance is 1e-6.
        double tolerance = Math.Max(1e-280, maxObserved * 1e-9);
        // Per cell, the sum of all band allocations may not exceed the observed value plus the
        // tolerance.
        if (assigned && valid.Any(i => model.AssignedProfiles.Sum(p => p[i]) > model.Observed[i] + tolerance))
            throw new InvalidDataException("Assigned band signal exceeds observed signal.");
        double total = valid.Sum(i => model.Observed[i] * widths[i]);
        if (!double.IsFinite(total)) throw new InvalidDataException("Non-finite observed area.");

        var rows = new List<string[]>();
        string xUnit = model.AxisMode == "DOSY" ? "10⁻⁹ m²/s" : "Da";
        // Skipped when total is zero, which also covers an empty valid set; MaxBy over that set
        // would fail.
        Add("Global", model.Observed,
            total > 0 ? axis[valid.MaxBy(i => model.Observed[i])] : null,
            model.SourceRepresentation == "original"
                ? L("Proyección observada", "Observed projection")
                : L("Proyección del modelo", "Model projection"));
        for (int k = 0; k < model.Bands.Length; k++)
        {
            DosyProjectionBand band = model.Bands[k];
            // Precedence: edge or censoring wins, then discrete, then overlap, else descriptive.
            string state = band.IsCensoredContinuous || band.Boundary
                ? L("Borde: soporte parcial", "Edge: partial support")
                : band.Kind == "discrete" ? L("Depósito discreto", "Discrete deposit")
                : band.Overlap ? L("Ajuste solapado", "Overlapping fit") : L("Banda descriptiva", "Descriptive band");
            if (!assigned) state += " · " + L("sin reparto observado", "no observed allocation");
            if (band.Kind == "gaussian" && double.IsFinite(band.SigmaLog) && band.SigmaLog > 0)
                state += " · σlog₁₀=" + Fmt(band.SigmaLog);
            else if (band.IsMixture && band.MixtureShape is { } s)
                state += " · FWHMlog₁₀=" + Fmt(s.RightHalfLog - s.LeftHalfLog);
            // The centre is shown only for closed, uncensored lobes with a finite fitted centre.
            Add(band.Id, assigned ? model.AssignedProfiles[k] : null,
                band.IsClosedLobe && !band.IsCensoredContinuous && double.IsFinite(band.Center)
                    ? band.Center : null, state);
        }
        // Added only when the unassigned array matches the grid and holds some positive signal.
        if (assigned && model.Unassigned.Length == axis.Length && model.Unassigned.Any(v => v > 0))
            Add(L("Sin asignar", "Unassigned"), model.Unassigned, null, L("Señal, no banda", "Signal, not a band"));
        string note = L("Revisión: ", "Revision: ") + sourceRevision + " · " +
            model.Algorithm + " · " + model.Status + ". " +
            L("Global: máximo de la proyección guardada. Bandas: centro ajustado, no máximo observado. " +
             "Media ± σ y percentiles ponderados por señal en el soporte guardado. σ es la desviación poblacional " +
             "en este eje, no incertidumbre ni σlog₁₀ del ajuste. Área respecto a toda la señal, no fracción de " +
             "polímero. Mn, Mw y Đ exigen evidencia molecular independiente para cada población.",
              "Global: maximum of the saved projection. Bands: fitted center, not an observed maximum. Signal-weighted mean ± SD " +
              "and percentiles on the stored grid. SD is the population spread along this axis, not uncertainty or the fitted σlog₁₀. Area " +
              "relative to all signal, not a polymer fraction. Mn, Mw and Đ require independent molecular evidence for each population.");
        var a=model.PpmSelectionAudit;
        if(a!=null){
            note += " "+L("Selección 1 SE: ","1-SE selection: ")+a.SelectedOrder+" · "+a.BlockCount+" "+L("bloques ppm","ppm blocks")+" · "+a.FoldCount+" "+L("pliegues de la misma adquisición; no son réplicas.","folds from the same acquisition; not independent replicates.");
            // Uses the candidate whose order equals the selected order. MeanError is scaled by 100
            // and shown as a percentage, and is omitted when no candidate matches.
            var candidate=a.Candidates.FirstOrDefault(x=>x.Order==a.SelectedOrder);
            if(candidate!=null) note+=" "+L("Error predictivo de forma: ","Predictive shape error: ")+Fmt(candidate.MeanError*100)+" %.";
        }
        // Seven columns matching the seven cells written by Add. The Mn / Mw / Đ column is always
        // a dash here and is filled only by the evidence overload.
        return new ProjectionComponentSummary(new[]
        {
            L("Ámbito", "Scope"),
            L("Máx. / centro", "Max. / center") + " (" + xUnit + ")",
            L("Media ± σ", "Mean ± SD") + " (" + xUnit + ")",
            L("P10–P90 señal", "Signal P10–P90") + " (" + xUnit + ")",
            L("Área (%)", "Area (%)"), "Mn / Mw / Đ",
            L("Lectura", "Interpretation")
        }, rows.ToArray(), note);

        // Local function that captures valid, widths, axis and total and appends one row to rows.
        // A null profile yields zero area and dashes in every statistic column.
        void Add(string name, double[]? profile, double? centre, string assessment)
        {
            double area = profile == null ? 0 : valid.Sum(i => profile[i] * widths[i]);
            double mean = double.NaN, sd = double.NaN;
            string range = "—";
            if (profile != null && area > 0)
            {
                // Each cell weight is profile times width over area, so the weights sum to 1 and
                // mean is the weighted average of axis values.
                mean = valid.Sum(i => profile[i] * widths[i] / area * axis[i]);
                // Population standard deviation (no n−1 correction) of axis values under the same
                // weights.
                sd = Math.Sqrt(valid.Sum(i => profile[i] * widths[i] / area * Math.Pow(axis[i] - mean, 2)));
                double Percentile(double p)
                {
                    double q = 0;
                    // Returns the first axis value at which cumulative weighted signal reaches
                    // p·area. With area 10 and p 0.1, it returns the first cell where the running
                    // sum reaches 1. The last valid value is a fallback in case rounding keeps q
                    // just below the target.
                    foreach (int i in valid) { q += profile[i] * widths[i]; if (q >= p * area) return axis[i]; }
                    return axis[valid[^1]];
                }
                range = Fmt(Percentile(.1)) + "–" + Fmt(Percentile(.9));
            }
            rows.Add(new[]
            {
                name, centre is { } c ? Fmt(c) : "—",
                double.IsFinite(mean) ? Fmt(mean) + " ± " + Fmt(sd) : "—", range,
                profile != null && total > 0 ? Fmt(100 * area / total) : "—", "—", assessment
            });
        }
    }


    /// <summary>
    /// Produces the base table, then, for each evidence item, validates it against the model and
    /// writes its Mn/Mw/Đ into the row for its scope. Any failing item throws for the whole call.
    /// </summary>
    public static ProjectionComponentSummary From(DosyProjectionModel model,string sourceRevision,string language,IReadOnlyList<ProjectionPopulationEvidence> evidence)
    {
        var ordinary=From(model,sourceRevision,language);bool es=language=="es";
        // With no evidence the base table is returned unchanged.
        if(evidence.Count==0)return ordinary;
        // Each scope may appear at most once, compared ordinally.
        if(evidence.GroupBy(e=>e.Scope,StringComparer.Ordinal).Any(g=>g.Count()!=1))throw new InvalidDataException("Conflicting molecular evidence for the same scope.");
        double[] w=DosyGaussianField.LogWidths(model.Axis); var extra=new List<string>();
        foreach(var e in evidence){
            // Evidence must be for the same revision on a non-DOSY axis from the original
            // representation. All four evidence texts must be present, and the measure must be of
            // quantity "M" with a mass or number response basis.
            if(e.SourceRevision!=sourceRevision||model.AxisMode=="DOSY"||model.SourceRepresentation!="original"||string.IsNullOrWhiteSpace(e.CalibrationEvidence)||string.IsNullOrWhiteSpace(e.ResponseEvidence)||string.IsNullOrWhiteSpace(e.ClosedSupportEvidence)||string.IsNullOrWhiteSpace(e.PopulationEvidence)||e.Measure==null||e.Measure.Quantity!="M"||e.Measure.ResponseBasis is not "mass" and not "number")throw new InvalidDataException("Incomplete, assumed or incompatible molecular evidence.");
            // Global maps to -1, so row+1 indexes Rows[0]; band k maps to Rows[k+1], following the
            // order in which the base table adds rows.
            int row=e.Scope=="Global"?-1:Array.FindIndex(model.Bands,b=>b.Id==e.Scope);
            if(row<0&&e.Scope!="Global")throw new InvalidDataException("Molecular evidence does not identify a saved band.");
            var bands=row<0?model.Bands:new[]{model.Bands[row]};
            // Global requires that no band is cut. A band scope also needs one assigned profile
            // per band, a closed lobe and no overlap.
            if(bands.Any(b=>b.Boundary||b.IsCensoredContinuous)||(row>=0&&(!model.HasAssignedSupport||model.AssignedProfiles.Length!=model.Bands.Length||!model.Bands[row].IsClosedLobe||model.Bands[row].Overlap)))throw new InvalidDataException("A cut or unresolved assignment cannot provide complete molecular moments.");
            // The comparison with true lets a missing audit pass. Any audited entry for a covered
            // band that is open, censored, offset-confounded, grid-limited or mode-mismatched
            // throws.
            if(model.SupportAudit?.Bands.Any(b=>bands.Any(v=>v.Id==b.BandId)&&(!b.LeftHalfHeightClosed||!b.RightHalfHeightClosed||b.LeftCensored||b.RightCensored||b.PersistentSignalOffsetConfounding||b.GridResolutionLimited||!b.OriginalModeMatched))==true)throw new InvalidDataException("Archived morphology contradicts the claimed support.");
            e.Measure.Validate(); var centres=e.Measure.Centers;var integrated=e.Measure.GetIntegratedWeights();
            double[] density=row<0?model.Observed:model.AssignedProfiles[row];
            var idx=Enumerable.Range(0,w.Length).Where(i=>w[i]>0).OrderBy(i=>model.Axis[i]).ToArray();
            // Both grid endpoints must be below 1% of the density maximum: with a maximum of 200,
            // each endpoint must be under 2.
            if(idx.Length<2||density.Max()<=0||density[idx[0]]>=.01*density.Max()||density[idx[^1]]>=.01*density.Max())throw new InvalidDataException("Observed signal remains at the endpoint or has no support.");
            // The measure must be on the same centres as the axis, and each integrated weight must
            // equal density times width within a relative 1e-10, with a tiny absolute floor.
            if(centres.Length!=model.Axis.Length||integrated.Length!=model.Axis.Length||Enumerable.Range(0,centres.Length).Any(i=>!centres[i].HasValue||centres[i]!=model.Axis[i]||!double.IsFinite(density[i]*w[i])||Math.Abs(density[i]*w[i]-integrated[i])>1e-10*Math.Max(1e-280,Math.Max(integrated[i],density[i]*w[i]))))throw new InvalidDataException("Molecular measure does not match the stored observed allocation.");
            var lo=e.Measure.LowerEdges;var hi=e.Measure.UpperEdges;
            // Every cell that carries weight needs positive lower and upper edges.
            if(Enumerable.Range(0,centres.Length).Any(i=>integrated[i]>0&&(!lo[i].HasValue||lo[i]<=0||!hi[i].HasValue||hi[i]<=0)))throw new InvalidDataException("Incomplete molecular domain.");
            // The negated comparison also rejects a NaN fraction, as well as missing moments.
            var m=e.Measure.Moments();if(m.Mn is not {} mn||m.Mw is not {} mw||m.Pdi is not {} pdi||!(m.DomainAmplitudeFraction<0.999999999999))throw new InvalidDataException("Molecular measure has no complete supported moments.");
            string F(double value)=>value.ToString("G6",es?CultureInfo.GetCultureInfo("es-ES"):CultureInfo.GetCultureInfo("en-US"));
            // Column 5 holds the Mn / Mw / Đ cells and column 6 the interpretation. The row arrays
            // are shared with the returned copy, so the change is kept.
            ordinary.Rows[row+1][5]=F(mn)+" / "+F(mw)+" / "+F(pdi);ordinary.Rows[row+1][6]=es?"Contrato molecular independiente":"Independent molecular contract";
            extra.Add(e.Scope+": "+e.Measure.Revision+" · "+e.Measure.ResponseBasis+" · "+e.CalibrationEvidence+" · "+e.ResponseEvidence+" · "+e.PopulationEvidence+" · "+e.ClosedSupportEvidence);
        }
        // The with-copy keeps the updated rows and appends the provenance of each evidence item to
        // the note.
        return ordinary with{Note=ordinary.Note+" "+(es?"Valores numéricos sólo del contrato independiente, Mn/Mw en Da: ":"Numerical values only from the independent contract, Mn/Mw in Da: ")+string.Join("; ",extra)};
    }
    /// <summary>
    /// Computes number- and weight-average moments from fitted band profiles under an assumed
    /// response. Each row either shows values or gives a reason why it cannot.
    /// </summary>
    public static ProjectionComponentSummary Scenario(DosyProjectionModel model,string sourceRevision,string language,
        string response)
    {
        if (response is not ("mass" or "number")) throw new ArgumentException("Choose mass or number explicitly.");
        // Called only for its validation; its result is discarded.
        From(model, sourceRevision, language);
        bool es = language == "es";
        CultureInfo culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-US");
        string L(string a, string b) => es ? a : b;
        double[] widths = DosyGaussianField.LogWidths(model.Axis);
        int[] idx = Enumerable.Range(0, widths.Length)
            .Where(i => widths[i] > 0 && model.Axis[i] > 0 && double.IsFinite(model.Axis[i])).OrderBy(i => model.Axis[i]).ToArray();
        var rows = new List<string[]>();
        // Global is blocked whenever any band is cut or censored.
        Add("Global", model.Observed, model.Bands.Any(b => b.Boundary || b.IsCensoredContinuous),
            model.SourceRepresentation == "original" ? L("Proyección observada", "Observed projection") : L("Proyección del modelo", "Model projection"));
        for (int i = 0; i < model.Bands.Length; i++)
        {
            var evidence = model.SupportAudit?.Bands.FirstOrDefault(e => e.BandId == model.Bands[i].Id);
            // ElementAtOrDefault yields null when fewer profiles than bands exist, which leads to
            // "Profile unavailable".
            Add(model.Bands[i].Id, model.Profiles.ElementAtOrDefault(i),
                !model.Bands[i].IsClosedLobe || model.Bands[i].Boundary || evidence != null && (evidence.LeftCensored ||
                    evidence.RightCensored || !evidence.LeftHalfHeightClosed || !evidence.RightHalfHeightClosed),
                L("Perfil ajustado", "Fitted profile"));
        }
        string label = response == "mass" ? L("masa", "mass") : L("número de cadenas", "chain count");
        return new ProjectionComponentSummary(
            new[]
            {
                L("Ámbito", "Scope"), L("Perfil", "Profile"), "Mn* (Da)", "Mw* (Da)", "Đ*", L("Límite", "Limitation")
            },
            rows.ToArray(),
            L("Escenario ilustrativo: si señal ∝ ", "Illustrative scenario: if signal ∝ ") + label + ". " +
            L("Integración por anchura de celda en log₁₀ M, sólo en la rejilla guardada. Global: proyección indicada en la tabla. Cada banda: perfil ajustado, no reparto observado. No extrapola colas ni mide fracciones de polímero. No son resultados moleculares aceptados. Revisión: ",
             "Cell-width integration in log₁₀ M, on the saved grid only. Global: projection identified in the table. Each band: fitted profile, not an observed allocation. No tail extrapolation or polymer fractions. Not accepted molecular results. Revision: ") + sourceRevision + ".");
        void Add(string name, double[]? profile, bool blocked, string origin)
        {
            string reason = "";
            // Reasons are checked in order: DOSY axis, blocked support, unusable profile, then an
            // open tail. Only the first applicable reason is kept.
            if (model.AxisMode == "DOSY") reason = L("Eje D: no es masa", "D axis: not mass");
            else if (blocked) reason = L("Soporte cortado, discreto o no resuelto", "Cut, discrete or unresolved support");
            else if (profile == null || profile.Length != widths.Length || idx.Length < 2 ||
                     profile.Any(x => !double.IsFinite(x) || x < 0)) reason = L("Perfil no disponible", "Profile unavailable");
            else if (idx.Any() && (profile[idx[0]] >= .01 * profile.Max() || profile[idx[^1]] >= .01 * profile.Max()))
                reason = L("Extremo ≥1 % del máximo; cola no cerrada", "Endpoint ≥1% of peak; open tail");
            if (reason.Length == 0)
            {
                double[] p = profile!;
                double area = idx.Sum(i => p[i] * widths[i]);
                // With equal weights at 1000 and 3000 Da: under mass response, mass =
                // 1/(0.5/1000+0.5/3000) = 1500 and massWeighted = 2000, so Đ ≈ 1.33. Under number
                // response, mass = 2000 and massWeighted = 2500, so Đ = 1.25.
                double number = idx.Sum(i => p[i] * widths[i] / area * model.Axis[i]), mass =
                    response == "mass" ? 1 / idx.Sum(i => p[i] * widths[i] / area / model.Axis[i]) : number;
                double massWeighted = response == "mass" ? number : idx.Sum(i => p[i] * widths[i] / area * model.Axis[i] * model
                    .Axis[i]) / number;
                // Zero area produces NaN through division, which fails here and falls through to
                // "No finite support".
                if (area > 0 && mass > 0 && massWeighted > 0 && double.IsFinite(mass + massWeighted + massWeighted / mass))
                {
                    rows.Add(new[]
                        {
                            name, origin, F(mass), F(massWeighted), F(massWeighted / mass), L("Sólo escenario", "Scenario only")
                        });
                    return;
                }
                reason = L("Sin soporte finito", "No finite support");
            }
            rows.Add(new[] { name, origin, "—", "—", "—", reason });
        }

        // Local function declared after the return; it is reachable from Add because local
        // functions are hoisted.
        string F(double x) => x.ToString("G6", culture);
    }
}
