using PelbeTor.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelbeTor.Prime.App;

internal static class PrimeRetainedFigureSelection
{
    /// <summary>True when the session's study has a non-empty captured average report.</summary>
    internal static bool HasOwnCapture(PrimeSession session)
    {
        var study = session?.Study;
        return study != null && session!.CapturedAverageReports.TryGetValue(PrimeRampMeanReport.SampleKey(study), out var captured)
            && !string.IsNullOrWhiteSpace(captured);
    }

    /// <summary>
    /// One exchange axis is required before figures are embedded in a mixed DOSY/ZenteTix
    /// bundle.  It reloads the already produced paths and never recalculates processing.
    /// </summary>
    internal static async Task<string> ModeAsync(IReadOnlyList<PrimeSession> sessions, string language,
        CancellationToken ct,
        Func<string, string, CancellationToken, Task<ReportMapFigure>>? load = null)
    {
        var es = language == "es";
        load ??= ReportMapCapturedAverage.LoadAsync;
        string? mode = null;
        // Sessions are grouped by sample key with ordinal comparison, so keys differing only in
        // case count as separate samples.
        foreach (var group in sessions.GroupBy(s => PrimeRampMeanReport.SampleKey(s.Study), StringComparer.Ordinal))
        {
            ct.ThrowIfCancellationRequested();
            // Paths are made absolute and trailing separators removed before the case-insensitive
            // Distinct, so two spellings of one file count as a single capture.
            var paths = group
                .Select(s => s.CapturedAverageReports.GetValueOrDefault(group.Key))
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p!)))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // A sample with no retained capture is skipped and does not constrain the axis.
            if (paths.Length == 0) continue;
            if (paths.Length != 1)
            {
                var label = group.First().Study.Name;
                throw new InvalidDataException(es
                    ? $"Hay varias capturas seleccionadas para {label}; elija una única revisión antes de exportar."
                    : $"There are multiple selected captures for {label}; choose one retained revision before exporting.");
            }
            // The loader may be swapped by the caller; when none is given,
            // ReportMapCapturedAverage.LoadAsync reads the existing file.
            var figure = await load(paths[0], language, ct);
            // The figure must carry the group's exact sample key and declare either DOSY or ZenteTix;
            // any other mode, including null, is rejected.
            if (figure.Metadata.SampleKey != group.Key || figure.Metadata.Mode is not ("DOSY" or "ZenteTix"))
                throw new InvalidDataException(es
                    ? $"La captura seleccionada no corresponde a {group.First().Study.Name} o no declara un eje válido."
                    : $"The selected capture does not belong to {group.First().Study.Name} or does not declare a valid axis.");
            // The first accepted capture fixes the axis, and every later sample must match it.
            if (mode != null && mode != figure.Metadata.Mode)
                throw new InvalidDataException(es
                    ? "Las capturas seleccionadas mezclan DOSY y ZenteTix. Exporte por separado las muestras de cada eje o elija no incluir figuras. No se recalcula ninguna captura."
                    : "The selected captures mix DOSY and ZenteTix. Export the samples for each axis separately or choose not to include figures. No capture is recalculated.");
            mode = figure.Metadata.Mode;
        }
        // Without retained captures the default axis is returned.
        return mode ?? "ZenteTix";
    }
}
