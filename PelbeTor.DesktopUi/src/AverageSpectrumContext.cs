/*
 * Turns a sequence of ramp map sources into one list of per-row spectra. A source is skipped, with
 * a coded warning instead, when its ppm, width, spectrum or b arrays are missing or inconsistent.
 * Each valid row becomes a trace keyed "source:row" and is flagged if it is the source's
 * smallest-b row. It gets an experiment number only when the forward model's row operator, the
 * acquisition audit and the recorded b all agree on a single unit-weight acquisition row. The
 * finished context exposes all traces, the lowest-b subset and the warnings, and Select turns a
 * key or "all-lowest" into the traces to show.
 */
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>
/// A loaded row whose origin is known exactly. Rows are stored and offered in the original
/// physical order even if their recorded b values are not nondecreasing.
/// </summary>
public sealed record AverageSpectrumTrace(
    string Key,
    int SourceIndex,
    string SourceId,
    string SourceLabel,
    int RowIndex,
    double BValueSi,
    int? ExperimentNumber,
    string IdentityEvidence,
    string ObservationKind,
    bool IsLowestB,
    double[] Ppm,
    double[] WidthPpm,
    double[] Intensity)
{
    /// <summary>
    /// Any language other than "es" gives English text with en-GB number formatting, and indexes
    /// are shown one-based. For example, SourceIndex 0, RowIndex 2, experiment 12 and b 250 in
    /// English gives "R1 · label · exp. 12 · row 3 · b=250 s/m²".
    /// </summary>
    public string DisplayLabel(string language)
    {
        bool spanish = language == "es";
        var culture = System.Globalization.CultureInfo.GetCultureInfo(spanish ? "es-ES" : "en-GB");
        string experiment = ExperimentNumber is { } number
            ? spanish ? $"exp. {number} · fila {RowIndex + 1}" : $"exp. {number} · row {RowIndex + 1}"
            : spanish ? $"fila {RowIndex + 1} · exp. no identificado" : $"row {RowIndex + 1} · experiment unidentified";
        // Only "composite" rows get a suffix; "direct" and "unverified" rows show none.
        string composite = ObservationKind == "composite"
            ? spanish ? " · observación compuesta" : " · composite observation"
            : "";
        return $"{(spanish ? "R" : "R")}{SourceIndex + 1} · {SourceLabel} · {experiment} · b={BValueSi.ToString("G5", culture)} s/m²{composite}";
    }
}

/// <summary>
/// Pure sidecar-only context. The ppm and width arrays are shared by all traces of one source;
/// callers must treat the returned arrays as read-only like the rest of DosyMapResult.
/// </summary>
public sealed class AverageSpectrumContext
{
    public int SourceCount { get; }
    public IReadOnlyList<AverageSpectrumTrace> Traces { get; }
    public IReadOnlyList<AverageSpectrumTrace> LowestBTraces { get; }
    public IReadOnlyList<string> Warnings { get; }

    private AverageSpectrumContext(AverageSpectrumTrace[] traces, string[] warnings, int sourceCount)
    {
        SourceCount = sourceCount;
        Traces = Array.AsReadOnly(traces);
        // Keeps the order of Traces, and at most one trace per source can carry IsLowestB, so this
        // holds at most one row per source.
        LowestBTraces = Array.AsReadOnly(traces.Where(t => t.IsLowestB).ToArray());
        Warnings = Array.AsReadOnly(warnings);
    }

    /// <summary>
    /// "all-lowest" returns the shared lowest-b list. Any other key returns the first trace with
    /// that "source:row" key, or an empty list when nothing matches.
    /// </summary>
    public IReadOnlyList<AverageSpectrumTrace> Select(string key) =>
        key == "all-lowest" ? LowestBTraces :
        Traces.FirstOrDefault(t => t.Key == key) is { } trace ? new[] { trace } : Array.Empty<AverageSpectrumTrace>();

    public static AverageSpectrumContext FromSources(IEnumerable<RampMapSource> sources, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ct.ThrowIfCancellationRequested();
        var traces = new List<AverageSpectrumTrace>();
        var warnings = new List<string>();
        // Counts every enumerated source, including null and rejected ones, so keys and warnings
        // use input positions and SourceCount includes skipped sources.
        int sourceIndex = 0;
        foreach (var source in sources)
        {
            ct.ThrowIfCancellationRequested();
            int index = sourceIndex++;
            var map = source?.Map;
            if (map is null || map.Ppm is null || map.WidthPpm is null || map.Spectra is null || map.BValuesSi is null)
            {
                warnings.Add($"source:{index}:missing-spectral-arrays");
                continue;
            }
            int width = map.Ppm.Length;
            // The ppm axis needs at least two finite points, strictly decreasing or strictly
            // increasing. For example, [5, 4, 4] fails both directions. Widths must match it in
            // length and be finite and positive.
            if (width < 2 ||
                map.WidthPpm.Length != width ||
                map.Ppm.Any(v => !double.IsFinite(v)) ||
                map.WidthPpm.Any(v => !double.IsFinite(v) || v <= 0) ||
                !map.Ppm.Zip(map.Ppm.Skip(1)).All(p => p.First > p.Second) &&
                !map.Ppm.Zip(map.Ppm.Skip(1)).All(p => p.First < p.Second))
            {
                warnings.Add($"source:{index}:invalid-spectral-cells");
                continue;
            }
            // Needs exactly one b value per spectrum row; b may be zero but not negative or
            // nonfinite.
            if (map.Spectra.Length == 0 || map.Spectra.Length != map.BValuesSi.Length ||
                map.BValuesSi.Any(v => !double.IsFinite(v) || v < 0))
            {
                warnings.Add($"source:{index}:missing-or-incompatible-observation-rows");
                continue;
            }
            // These copies are shared by every trace of this source; only the intensity row is
            // copied per trace.
            var ppm = map.Ppm.ToArray();
            var widths = map.WidthPpm.ToArray();
            // MinBy returns the first index of the smallest b, so b = [0, 10, 0] picks row 0. This
            // is chosen before rows are checked, so a rejected lowest row is not replaced by
            // another.
            int lowest = Enumerable.Range(0, map.BValuesSi.Length).MinBy(i => map.BValuesSi[i]);
            var model = map.ForwardModel;
            var rows = model?.RowOperator;
            var sourceB = model?.SourceBSi;
            // The model is only used if its display b values equal the map's b values element by
            // element and it has one operator row per spectrum row.
            bool modelUsable = model is not null && model.BDisplaySi is not null && rows is not null &&
                model.BDisplaySi.SequenceEqual(map.BValuesSi) && rows.Length == map.Spectra.Length;
            var audit = model?.AcquisitionAudit;
            var auditRows = audit?.Rows;
            bool measuredBMatches = false;
            // If Validate throws either of these exception types, a warning is recorded and
            // measuredBMatches stays false, so no row of this source can get an experiment number.
            if (modelUsable && audit is not null && sourceB is not null)
            {
                try
                {
                    audit.Validate();
                    measuredBMatches = audit.MeasuredBSi.SequenceEqual(sourceB);
                }
                catch (ArgumentException)
                {
                    warnings.Add($"source:{index}:invalid-acquisition-identity-audit");
                }
                catch (InvalidDataException)
                {
                    warnings.Add($"source:{index}:invalid-acquisition-identity-audit");
                }
            }
            for (int row = 0; row < map.Spectra.Length; row++)
            {
                ct.ThrowIfCancellationRequested();
                var values = map.Spectra[row];
                // A bad row is skipped, but the later rows keep their original indexes in their
                // keys.
                if (values is null || values.Length != width || values.Any(v => !double.IsFinite(v)))
                {
                    warnings.Add($"source:{index}:row:{row}:invalid-signed-spectral-response");
                    continue;
                }
                int? experiment = null;
                string evidence = "unverified-saved-row; experiment number unavailable";
                string kind = "unverified";
                if (modelUsable && rows is not null)
                {
                    var observation = rows[row];
                    if (observation?.SourceIndices is not null && observation.Weights is not null &&
                        observation.SourceIndices.Length == observation.Weights.Length)
                    {
                        // More than one contributing source row marks the observation composite; a
                        // single one stays unverified unless every direct check below passes.
                        kind = observation.SourceIndices.Length > 1 ? "composite" : "unverified";
                        // Exact acquisition and recorded-b identity must agree before an experiment number is shown.
                        bool direct = observation.SourceIndices.Length == 1 && observation.Weights[0] == 1 &&
                            measuredBMatches && auditRows is not null && sourceB is not null;
                        if (direct)
                        {
                            int aggregate = observation.SourceIndices[0];
                            // The aggregate index must fall inside both the audit rows and the
                            // source b array, and its source b must equal the displayed b exactly.
                            if (aggregate >= 0 && aggregate < auditRows!.Length && aggregate < sourceB!.Length &&
                                sourceB[aggregate] == map.BValuesSi[row])
                            {
                                int number = auditRows[aggregate].Experiment;
                                // An experiment number found on more than one audit row is
                                // ambiguous, so the row stays unverified.
                                if (auditRows.Count(a => a.Experiment == number) == 1)
                                {
                                    experiment = number;
                                    kind = "direct";
                                    evidence = "unit-weight-single-source forward operator + acquisition audit + exact recorded b";
                                }
                            }
                        }
                    }
                }
                // The null-forgiving use of source is reached only after map was non-null, which
                // requires source to be non-null.
                traces.Add(new AverageSpectrumTrace(
                    $"{index}:{row}", index, source!.Id, source.Label, row, map.BValuesSi[row],
                    experiment, evidence, kind, row == lowest, ppm, widths, values.ToArray()));
            }
            // Warns when the smallest-b row was dropped by the row checks.
            if (!traces.Any(t => t.SourceIndex == index && t.IsLowestB))
                warnings.Add($"source:{index}:lowest-b-row-unavailable; no substitution");
        }
        ct.ThrowIfCancellationRequested();
        return new AverageSpectrumContext(traces.ToArray(), warnings.ToArray(), sourceIndex);
    }

    public static AverageSpectrumContext Empty { get; } = new(Array.Empty<AverageSpectrumTrace>(), Array.Empty<string>(), 0);
}
