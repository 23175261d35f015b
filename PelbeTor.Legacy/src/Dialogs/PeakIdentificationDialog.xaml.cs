/*
 * A WPF window that lets the user pick a catalog reference region for an observed NMR peak and
 * records it as a PeakAssignment. The constructor normalizes the declared nucleus and solvent,
 * fills both filter combo boxes from the catalog, preselects the declared context and calls
 * Refresh. Filter handlers call Refresh again, and list selection changes rebuild the detail pane
 * through UpdateDetails. ConfirmSelection runs PeakMatching.Find again with the current filters
 * and stores Selection only if the chosen region is still among the results. The ready flag keeps
 * handlers idle until construction ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Globalization;
using System.Diagnostics;
using PelbeTor.Core;
using PelbeTor.Core.Storage;

namespace PelbeTor.Desktop.Dialogs;

/// <summary>
/// Selection dialog for local, evidence-backed peak references.
/// </summary>
public partial class PeakIdentificationDialog : Window
{
    /// <summary>Candidate row shown in the result list.</summary>
    public sealed class PeakChoice(StructuralRegion region, PeakMatch? match)
    {
        public StructuralRegion Region { get; } = region;
        public PeakMatch? Match { get; } = match;
        public string CandidateTitle => Region.TitleEs;
        /// <summary>
        /// Combines the range, nucleus and solvent, and adds the match distance only for matched
        /// rows. G4 with the invariant culture keeps a dot separator in any locale, so 0.0123456
        /// becomes "0.01235".
        /// </summary>
        public string PpmRange => Range(Region)
            + " · " + Region.Nucleus + " · " + Region.Solvent
            + (Match is null ? "" : " · Δδ " + Match.DistancePpm.ToString("G4", CultureInfo.InvariantCulture) + " ppm");
        /// <summary>
        /// A blank or whitespace site or multiplicity is replaced by placeholder text rather than
        /// left empty.
        /// </summary>
        public string SiteMultiplicity => "Sitio: " + (string.IsNullOrWhiteSpace(Region.PublishedSite) ? "no indicado" : Region.PublishedSite)
            + " · Multiplicidad: " + (string.IsNullOrWhiteSpace(Region.PublishedMultiplicity) ? "no publicada" : Region.PublishedMultiplicity);
        /// <summary>
        /// Rows without a match come from the catalog listing, so they show a fixed label instead
        /// of companion counts.
        /// </summary>
        public string CompanionSummary => Match is { } result
            ? $"Ventanas seguidas: {result.MatchedCompanionCount} / {result.ExpectedCompanionCount}"
            : "Registro del catálogo";
        /// <summary>
        /// A source conflict wins over every other flag. Only runtime candidates are marked for
        /// manual review, and they are split by the laboratory flag.
        /// </summary>
        public string StatusText => !Region.SourceConflict
            ? (Region.RuntimeCandidate
                ? (Region.IsLaboratory ? "Hipótesis del laboratorio · revisión manual" : "Candidato bibliográfico · revisión manual")
                : "Referencia documental · solo consulta")
            : "Conflicto documental · solo consulta";
    }

    private readonly PeakCatalog catalog;
    private readonly TraceState? trace;
    /// <summary>
    /// Passed to PeakMatching.Find together with the searched ppm when a selection is confirmed.
    /// </summary>
    private readonly IReadOnlyList<double> observedPpm;
    /// <summary>
    /// Holds the normalized nucleus, or the raw trimmed text when normalization yields nothing. An
    /// empty value places no constraint in IsDeclaredContextCompatible.
    /// </summary>
    private readonly string declaredNucleus;
    private readonly string declaredSolvent;
    /// <summary>
    /// When set, this value replaces the trace centroid both in the heading and as the ppm searched
    /// on confirmation.
    /// </summary>
    private readonly double? monitoredPpm;
    /// <summary>
    /// Starts empty. CanConfirmSelection needs the selected region's Id in this list, so
    /// confirmation stays disabled until the list holds it.
    /// </summary>
    private IReadOnlyList<PeakMatch> validMatches = Array.Empty<PeakMatch>();
    private IReadOnlyList<PeakChoice> rows = Array.Empty<PeakChoice>();
    /// <summary>
    /// Stays false while the constructor fills and preselects the filters, so the selection and
    /// label handlers do nothing during that phase.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Found in UpdateDetails for the row being shown. It is null when no row is selected or the
    /// SourceId is absent from catalog.Sources, and Open_Source reads it.
    /// </summary>
    private RegionSource? selectedSource;

    /// <summary>
    /// Set only by a successful ConfirmSelection and reset to null by Cancel_Click.
    /// </summary>
    public PeakAssignment? Selection { get; private set; }
    public IReadOnlyList<PeakChoice> MatchRows => rows;

    /// <summary>
    /// An empty declared value accepts any filter choice. A declared "1H" with the nucleus filter
    /// on another nucleus gives false, which blocks confirmation.
    /// </summary>
    private bool IsDeclaredContextCompatible =>
        (declaredNucleus.Length == 0 || SelectedNucleus == declaredNucleus)
        && (declaredSolvent.Length == 0 || SelectedSolvent == declaredSolvent);

    /// <summary>
    /// Mirrors the guard in ConfirmSelection without parsing the tolerance or searching again, and
    /// is used to enable the Confirm button.
    /// </summary>
    public bool CanConfirmSelection =>
        IsDeclaredContextCompatible
        && trace?.Ppm is not null
        && MatchesList.SelectedItem is PeakChoice selected
        && validMatches.Any(match => match.Region.Id == selected.Region.Id)
        && !string.IsNullOrWhiteSpace(AssignmentLabel.Text);

    public string SelectedNucleus
    {
        get => NucleusFilter.SelectedItem as string ?? "";
        // The value is normalized before it is selected, and Refresh is called explicitly after
        // the filter changes.
        set { NucleusFilter.SelectedItem = PeakMatching.NormalizeNucleus(value); Refresh(); }
    }

    public string SelectedSolvent
    {
        get => SolventFilter.SelectedItem as string ?? "";
        set { SolventFilter.SelectedItem = PeakMatching.NormalizeSolvent(value); Refresh(); }
    }

    public double? SelectedTolerancePpm
    {
        // Unparsable or out-of-range text returns null, the same result as blank text, which means
        // per-region padding.
        get => TryTolerance(out var tolerance) ? tolerance : null;
        // Null clears the box, and TryTolerance treats blank text as per-region padding.
        set => ToleranceFilter.Text = value?.ToString("G6", CultureInfo.InvariantCulture) ?? "";
    }

    public bool IncludeLaboratory
    {
        get => LaboratoryCheck.IsChecked == true;
        set => LaboratoryCheck.IsChecked = value;
    }

    public bool ShowEntireCatalog
    {
        get => FullCatalogCheck.IsChecked == true;
        set => FullCatalogCheck.IsChecked = value;
    }

    public PeakIdentificationDialog(
        PeakCatalog catalog,
        TraceState? trace,
        string nucleus,
        string solvent,
        IReadOnlyList<double> observedPpm,
        double? monitoredPpm = null)
    {
        // Only catalog and observedPpm are required. A null trace or monitoredPpm switches the
        // dialog to browsing mode.
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(observedPpm);
        this.catalog = catalog;
        this.trace = trace;
        this.observedPpm = observedPpm;
        this.monitoredPpm = monitoredPpm;
        declaredNucleus = DeclaredContext(nucleus, PeakMatching.NormalizeNucleus);
        declaredSolvent = DeclaredContext(solvent, PeakMatching.NormalizeSolvent);
        InitializeComponent();

        // Starting with "" and the declared value keeps both selectable even when no region uses
        // them. Distinct removes duplicates, such as a declared "" repeating the leading entry,
        // and the ordinal sort puts "" first.
        NucleusFilter.ItemsSource = new[] { "" }
            .Concat(new[] { declaredNucleus })
            .Concat(catalog.Regions.Select(region => PeakMatching.NormalizeNucleus(region.Nucleus)).Where(value => !string.IsNullOrEmpty(value)))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
        SolventFilter.ItemsSource = new[] { "" }
            .Concat(new[] { declaredSolvent })
            .Concat(catalog.Regions.Select(region => PeakMatching.NormalizeSolvent(region.Solvent)).Where(value => !string.IsNullOrEmpty(value)))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
        // Preselect the acquisition context.
        NucleusFilter.SelectedItem = declaredNucleus;
        SolventFilter.SelectedItem = declaredSolvent;
        // With no trace ppm there is no peak to match against, so the full catalog is shown by
        // default.
        FullCatalogCheck.IsChecked = trace?.Ppm is null;
        // monitoredPpm takes precedence over the trace centroid. F3 formatting turns 7.26 into
        // "7.260".
        DialogHeading.Text = this.monitoredPpm is { } peak
            ? $"Identifica el pico a {peak.ToString("F3", CultureInfo.InvariantCulture)} ppm"
            : trace?.Ppm is { } centroid
                ? $"Identifica el pico a {centroid.ToString("F3", CultureInfo.InvariantCulture)} ppm"
                : "Explora moléculas y señales de referencia";
        ContextSummary.Text = trace is null
            ? "Consulta local con procedencia bibliográfica. Selecciona una resonancia en el espectro para asignar una etiqueta."
            : trace.Name + " · coincidencias por desplazamiento químico, núcleo y disolvente. La elección conserva D, Rh y los modelos calculados.";
        // ready is raised only after the filters are populated, and then the first Refresh runs.
        ready = true;
        Refresh();
    }

    /// <summary>Selects the row of the given region in the result list.</summary>
    public bool Highlight(string regionId)
    {
        // Ids are compared with ordinal string equality. An unknown id returns false and leaves
        // the current selection untouched.
        if (rows.FirstOrDefault(row => row.Region.Id == regionId) is not { } choice)
        {
            return false;
        }
        MatchesList.SelectedItem = choice;
        MatchesList.ScrollIntoView(choice);
        return true;
    }

    /// <summary>Validates and stores the selected compatible assignment.</summary>
    public bool ConfirmSelection(bool closeWindow = true)
    {
        // Each failed precondition returns false and leaves Selection unchanged.
        if (!IsDeclaredContextCompatible
            || trace?.Ppm is not { } observed
            || MatchesList.SelectedItem is not PeakChoice choice
            || !TryTolerance(out var tolerance)
            || string.IsNullOrWhiteSpace(AssignmentLabel.Text))
        {
            return false;
        }
        // Matches again with the current filters and tolerance, preferring monitoredPpm over the
        // trace ppm. A null tolerance is passed through, and a region that no longer matches is
        // rejected.
        if (PeakMatching.Find(catalog, monitoredPpm ?? observed, SelectedNucleus, SelectedSolvent, observedPpm, IncludeLaboratory, tolerance)
                .FirstOrDefault(candidate => candidate.Region.Id == choice.Region.Id) is not { } match)
        {
            return false;
        }

        var region = match.Region;
        var source = match.Source;
        // ObservedPpm is always the trace centroid, while a monitored ppm is kept separately. A
        // blank tolerance stores the region's SearchPaddingPpm. ToDictionary throws if two source
        // files share a FileName.
        Selection = new PeakAssignment
        {
            RegionId = region.Id,
            MoleculeTitle = AssignmentLabel.Text.Trim(),
            RegionTitle = region.TitleEs,
            Nucleus = SelectedNucleus,
            Solvent = SelectedSolvent,
            ObservedPpm = observed,
            MonitoredPpmAtAssignment = monitoredPpm,
            PublishedMinPpm = region.MinPpm,
            PublishedMaxPpm = region.MaxPpm,
            SearchTolerancePpm = tolerance ?? region.SearchPaddingPpm,
            SourceId = region.SourceId,
            SourceTitle = source.Title,
            SourceDoi = source.Doi ?? "",
            SourceUrl = source.Url ?? "",
            SourceLocator = string.IsNullOrWhiteSpace(region.SourceLocator) ? source.Locator : region.SourceLocator,
            PublishedMultiplicity = region.PublishedMultiplicity ?? "",
            PublishedSite = region.PublishedSite ?? "",
            Evidence = region.EvidenceEs,
            Status = region.Status,
            LaboratoryHypothesis = region.IsLaboratory,
            AssignedAtUtc = DateTimeOffset.UtcNow,
            CatalogSha256 = catalog.SourceFiles.ToDictionary(
                file => file.FileName,
                file => file.Sha256,
                StringComparer.Ordinal),
        };
        // With closeWindow false or before the window has loaded, the assignment is stored without
        // closing. In a modal loop, setting DialogResult ends ShowDialog with true.
        if (closeWindow && IsLoaded)
        {
            if (ComponentDispatcher.IsThreadModal) DialogResult = true;
            else Close();
        }
        return true;
    }

    /// <summary>
    /// Accepts a comma as the decimal separator, so "0,05" becomes 0.05. It rejects NaN,
    /// infinities, negatives and values above 0.2.
    /// </summary>
    private bool TryTolerance(out double? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(ToleranceFilter.Text))
        {
            // Blank tolerance means "use each published region's own padding".
            return true;
        }
        if (!double.TryParse(ToleranceFilter.Text.Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var tolerance)
            || double.IsFinite(tolerance) == false
            || tolerance < 0 || tolerance > 0.2)
        {
            return false;
        }
        value = tolerance;
        return true;
    }

    private void UpdateDetails()
    {
        // Clears the previous row's source, link and label first so none of them linger when the
        // new row has no source.
        selectedSource = null;
        SourceLinkButton.IsEnabled = false;
        // Clearing the label raises Assignment_TextChanged, which recomputes the Confirm button
        // once ready is set.
        AssignmentLabel.Text = "";
        if (MatchesList.SelectedItem is not PeakChoice choice)
        {
            CandidateHeading.Text = "Selecciona una señal del catálogo";
            CandidateConditions.Text = "";
            CandidateStatus.Text = "";
            CandidateEvidence.Text = "";
            CandidateChecks.Text = "";
            CandidateCompanions.Text = "";
            SourceTitle.Text = "";
            SourceLocator.Text = "";
            SourceConditions.Text = "";
            ConfirmButton.IsEnabled = false;
            return;
        }

        var region = choice.Region;
        // Leaves selectedSource null when the id is missing, and later lines fall back to
        // placeholder text.
        catalog.Sources.TryGetValue(region.SourceId, out selectedSource);
        CandidateHeading.Text = region.TitleEs;
        CandidateConditions.Text = choice.PpmRange + " · " + choice.SiteMultiplicity;
        CandidateStatus.Text = choice.StatusText + " · ID " + region.Id;
        CandidateEvidence.Text = region.EvidenceEs;
        CandidateChecks.Text = region.CheckEs;
        CandidateCompanions.Text = choice.Match is { } match
            ? string.Join("\n", new[] { choice.CompanionSummary }
                .Concat(match.CompanionRegions.Select(companion => companion.TitleEs + " · " + Range(companion))))
            : "Consulta todas las señales de la molécula y contrástalas con el espectro.";
        SourceTitle.Text = selectedSource?.Title ?? "Fuente no disponible";
        // A locator on the region overrides the source's own, and a DOI, when present, is appended
        // on a new line.
        SourceLocator.Text = (!string.IsNullOrWhiteSpace(region.SourceLocator)
            ? region.SourceLocator
            : selectedSource?.Locator ?? "")
            + (string.IsNullOrWhiteSpace(selectedSource?.Doi) ? "" : "\nDOI: " + selectedSource.Doi);
        SourceConditions.Text = selectedSource?.Conditions ?? "";
        // Only absolute http or https URLs enable the link button.
        SourceLinkButton.IsEnabled = IsSourceLink(selectedSource?.Url);
        // The label is prefilled with the region title so the non-blank check passes by default,
        // and the user may edit it.
        AssignmentLabel.Text = region.TitleEs;
        // The hint cases are checked in order: no peak, incompatible context, unmatched row,
        // laboratory hypothesis, then bibliographic candidate.
        AssignmentHint.Text = trace?.Ppm is null
            ? "Consulta bibliográfica: no hay un pico seleccionado para asignar."
            : !IsDeclaredContextCompatible
            ? "La referencia pertenece a otro núcleo o disolvente que la adquisición activa; se muestra solo para consulta."
            : choice.Match is null
            ? "Este registro no coincide con el pico en el contexto seleccionado; se muestra solo para consulta."
            : region.IsLaboratory
                ? "Asignación manual como hipótesis del laboratorio. La etiqueta no confirma la identidad molecular."
                : "Asignación manual como candidato bibliográfico. La etiqueta conserva los cálculos.";
        ConfirmButton.IsEnabled = CanConfirmSelection;
    }

    /// <summary>
    /// Equal bounds print one value. Bounds 1.2 and 1.3 print "δ 1.2–1.3 ppm".
    /// </summary>
    private static string Range(StructuralRegion region) => region.MinPpm == region.MaxPpm
        ? "δ " + region.MinPpm.ToString("G6", CultureInfo.InvariantCulture) + " ppm"
        : $"δ {region.MinPpm.ToString("G6", CultureInfo.InvariantCulture)}–{region.MaxPpm.ToString("G6", CultureInfo.InvariantCulture)} ppm";

    private static bool IsSourceLink(string? link)
        => Uri.TryCreate(link, UriKind.Absolute, out var uri)
           && uri.Scheme is "http" or "https";

    /// <summary>
    /// When normalization returns empty, the raw value is trimmed and angle brackets are stripped,
    /// so " &lt;x&gt; " becomes "x". Null becomes "".
    /// </summary>
    private static string DeclaredContext(string? value, Func<string, string> normalize)
    {
        var normalized = normalize(value!);
        return normalized.Length == 0 ? (value ?? "").Trim().Trim('<', '>').Trim() : normalized;
    }

    private void Open_Source(object sender, RoutedEventArgs e)
    {
        // The URL is checked again here so that only http or https links reach the shell.
        if (!IsSourceLink(selectedSource?.Url)) return;
        try
        {
            Process.Start(new ProcessStartInfo(selectedSource!.Url!) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failed launch is reported in the hint instead of propagating.
            AssignmentHint.Text = "No se pudo abrir la fuente: " + ex.Message;
        }
    }

    private void Filter_Changed(object sender, RoutedEventArgs e) => Refresh();
    private void Filter_TextChanged(object sender, TextChangedEventArgs e) => Refresh();
    /// <summary>
    /// Skipped before ready so construction-time selection changes do not rebuild the pane.
    /// </summary>
    private void Candidate_Changed(object sender, SelectionChangedEventArgs e)
    { if (ready) UpdateDetails(); }
    private void Assignment_TextChanged(object sender, TextChangedEventArgs e)
    { if (ready) ConfirmButton.IsEnabled = CanConfirmSelection; }
    private void Confirm_Click(object sender, RoutedEventArgs e) => ConfirmSelection();
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling clears any earlier confirmed Selection. In a modal loop, DialogResult false
        // ends ShowDialog.
        Selection = null;
        if (ComponentDispatcher.IsThreadModal) DialogResult = false;
        else Close();
    }
    private void Header_Drag(object sender, MouseButtonEventArgs e)
    {
        // Mouse-downs that come from buttons are ignored so header buttons keep working. Only the
        // left button drags the window.
        if (e.ChangedButton == MouseButton.Left && e.OriginalSource is not Button)
        {
            DragMove();
        }
    }
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }
        // Escape reuses the cancel path, and Handled stops further routing of the key.
        Cancel_Click(sender, e);
        e.Handled = true;
    }
}
