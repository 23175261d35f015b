using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.Core.Storage;

namespace PelbeTor.Desktop.Dialogs;

public partial class PeakIdentificationDialog
{
    /// <summary>
    /// Rebuilds the result list from the filters: with a peak and without "full catalogue", the
    /// catalogue matches of the monitored peak (or the trace centroid) in the chosen nucleus and
    /// solvent within the tolerance; otherwise the catalogue records that fit the filters and the
    /// query, shown for consultation. The selected region stays selected when it is still listed.
    /// </summary>
    private void Refresh()
    {
        if (!ready) return;
        var selectedRegion = (MatchesList.SelectedItem as PeakChoice)?.Region.Id;
        validMatches = Array.Empty<PeakMatch>();
        if (!TryTolerance(out var tolerance))
        {
            rows = Array.Empty<PeakChoice>();
            MatchesList.ItemsSource = rows;
            ResultSummary.Text = "La tolerancia debe estar entre 0 y 0,2 ppm; déjala vacía para usar el margen de cada región.";
            UpdateDetails();
            return;
        }
        var query = QueryFilter.Text.Trim();
        if (trace?.Ppm is { } observed && !ShowEntireCatalog)
        {
            validMatches = PeakMatching.Find(catalog, monitoredPpm ?? observed, SelectedNucleus, SelectedSolvent, observedPpm, IncludeLaboratory, tolerance);
            rows = validMatches
                .Where(match => query.Length == 0 || Matches(match.Region, query))
                .Select(match => new PeakChoice(match.Region, match)).ToArray();
            MatchingHint.Text = "Coincidencias por desplazamiento químico, núcleo y disolvente; ninguna confirma la identidad.";
        }
        else
        {
            if (trace?.Ppm is { } centroid)
                validMatches = PeakMatching.Find(catalog, monitoredPpm ?? centroid, SelectedNucleus, SelectedSolvent, observedPpm, IncludeLaboratory, tolerance);
            rows = PeakMatching.Search(catalog, query, SelectedNucleus, SelectedSolvent, includeLaboratory: IncludeLaboratory)
                .Select(region => new PeakChoice(region, validMatches.FirstOrDefault(match => match.Region.Id == region.Id))).ToArray();
            MatchingHint.Text = "Catálogo completo: registros para consulta; solo las coincidencias con el pico pueden asignarse.";
        }
        MatchesList.ItemsSource = rows;
        ResultSummary.Text = rows.Count == 1 ? "1 resultado" : $"{rows.Count} resultados";
        if (selectedRegion is not null) Highlight(selectedRegion);
        UpdateDetails();
    }

    private static bool Matches(StructuralRegion region, string query) =>
        query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).All(word =>
            (region.TitleEs + " " + region.Id + " " + region.EvidenceEs).Contains(word, StringComparison.OrdinalIgnoreCase));
}
