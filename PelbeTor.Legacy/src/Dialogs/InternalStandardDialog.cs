/*
 * Lets the user choose an internal reference standard for a 1H acquisition and either confirm it
 * with a radius or diffusion value, which activates correction, or save only the chosen signal for
 * later review. The constructor merges the caller's candidates with catalog suggestions matched to
 * trace positions and builds the signal combo. RefreshList filters those rows, UpdateDetails
 * prefills fields from the selected row, and RefreshValidation runs Validate to enable the
 * buttons. The ready and updating flags keep event handlers inert during construction and while
 * code writes fields. Callers read Selection and RequestSpectrumPick after the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.Storage;

namespace PelbeTor.Desktop.Dialogs
{
public partial class InternalStandardDialog : Window
{
    private readonly InternalStandardCatalog catalog;
    private readonly IReadOnlyList<TraceState> traces;
    private readonly double measurementTemperature;
    private readonly string nucleus;
    private readonly string solvent;
    private readonly string acquisitionId;
    private readonly IReadOnlyList<ReferenceChoice> compatible;
    /// <summary>
    /// ready stays false until the constructor ends, so handlers fired by InitializeComponent or by
    /// filling the combo do nothing. updating suppresses revalidation and mode handling while code
    /// writes several controls in a row.
    /// </summary>
    private bool ready, updating;
    /// <summary>
    /// Holds the mode last applied to ValueInput: true for radius, false for diffusion, null when
    /// neither is checked. Parameters_Changed refills the value only when the checked mode differs
    /// from it.
    /// </summary>
    private bool? lastRadiusMode;
    /// <summary>
    /// First http or https URL among the selected definition's sources, or empty; Open_Source reads
    /// it.
    /// </summary>
    private string sourceLink = "";
    public InternalStandardDialog(InternalStandardCatalog catalog,
        IReadOnlyList<InternalStandardCandidate> candidates, IReadOnlyList<TraceState> traces,
        double measurementTemperature, string nucleus, string solvent,
        string preferredTraceId = "", double? selectedPeakPpm = null, string acquisitionId = "")
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(traces);
        this.catalog = catalog;
        this.traces = traces;
        this.measurementTemperature = measurementTemperature;
        this.acquisitionId = acquisitionId;
        this.nucleus = PeakMatching.NormalizeNucleus(nucleus);
        this.solvent = InternalStandardCatalog.NormalizeSolvent(solvent);
        // Catalog suggestions come from traces that have a ppm. Because Where runs before Select,
        // the index i counts only those traces, not positions in the full traces list.
        var fullCatalog = InternalStandardSuggestion.Find(
            catalog, this.nucleus, this.solvent,
            [.. traces.Where(t => t.Ppm.HasValue).Select((t, i) => new InternalStandardObservedPeak(
                i, t.Ppm!.Value, t.Name, AcquisitionId: acquisitionId))]);
        // Caller candidates come before catalog suggestions, so DistinctBy keeps the caller's
        // entry when both share a definition id and ppm. Each kept candidate gets the catalog's
        // own definition object. Single throws unless exactly one catalog definition has that id.
        // Each row is then paired with a trace at the same ppm, if there is one.
        compatible = [.. candidates.Concat(fullCatalog).Where(IsCompatible)
            .DistinctBy(candidate => (candidate.Definition.Id, candidate.Peak.Ppm))
            .Select(candidate => candidate with
            {
                Definition = catalog.Definitions.Single(
                    definition => definition.Id == candidate.Definition.Id)
            })
            .Select(candidate => new ReferenceChoice(candidate, FindTrace(candidate.Peak.Ppm)))];
        InitializeComponent();
        // Shows nucleus and solvent as passed in, not the normalized fields used for matching.
        ContextText.Text = $"{nucleus} · {solvent} · T actual = {Number(measurementTemperature)} K · " +
            $"{catalog.Definitions.Count} referencias locales";
        // The first entry has no trace and no ppm, which RefreshList reads as "no position
        // filter".
        var signalChoices = new List<SignalChoice> { new(null, null, "Todas las sugerencias detectadas") };
        // A peak picked on the spectrum becomes a trace-less entry filtered by its ppm.
        if (selectedPeakPpm is { } selected)
            signalChoices.Add(new SignalChoice(null, selected,
                "Pico elegido en espectro · " + Number(selected) + " ppm"));
        signalChoices.AddRange(traces.Select(t =>
        {
            // Traces without a finite ppm are still listed. Choosing one whose Ppm is null hides
            // every row in RefreshList.
            var position = t.Ppm is { } value && double.IsFinite(value)
                ? " · " + Number(value) + " ppm"
                : " · traza sin posición ppm";
            return new SignalChoice(t, t.Ppm, t.Name + position);
        }));
        ExistingSignalsCombo.ItemsSource = signalChoices;
        // Preselection order is the trace whose id equals preferredTraceId (an empty id never
        // matches), then the picked-peak entry, then "all suggestions".
        ExistingSignalsCombo.SelectedItem = signalChoices.FirstOrDefault(s =>
            s.Trace?.Id == preferredTraceId && preferredTraceId.Length > 0) ??
            signalChoices.FirstOrDefault(s => selectedPeakPpm is { } selected && s.Trace is null
                && s.Ppm == selected) ?? signalChoices[0];
        // Set ready before RefreshList; otherwise RefreshList returns at once and the list stays
        // empty.
        ready = true;
        RefreshList();
    }
    public InternalStandardChoice? Selection { get; private set; }
    public IReadOnlyList<ReferenceChoice> MatchRows { get; private set; } = [];
    public bool RequestSpectrumPick { get; private set; }
    public bool CanConfirmSelection => Validate(out _);
    /// <summary>
    /// True for a selected candidate row, or for any combo entry with a trace or a ppm. The "all
    /// suggestions" entry alone does not qualify.
    /// </summary>
    public bool CanSavePendingSelection =>
        CandidatesList.SelectedItem is ReferenceChoice ||
        ExistingSignalsCombo.SelectedItem is SignalChoice { Trace: not null } or SignalChoice { Ppm: not null };
    /// <summary>
    /// Searches only the currently filtered MatchRows, comparing definition id exactly and ppm
    /// within 1e-9. It returns false when filters hide the row.
    /// </summary>
    public bool Highlight(string definitionId, double ppm)
    {
        var row = MatchRows.FirstOrDefault(choice => choice.Candidate.Definition.Id == definitionId
                                                     && Math.Abs(choice.Candidate.Peak.Ppm - ppm) <= 1e-9);
        if (row is null) return false;
        CandidatesList.SelectedItem = row;
        CandidatesList.ScrollIntoView(row);
        return true;
    }
    /// <summary>
    /// In diffusion mode value is taken in m²/s and shown scaled by 1e9, so 2.3e-9 appears as 2.3.
    /// Selecting a different candidate afterwards runs UpdateDetails, which clears these fields, so
    /// call this after the row is selected.
    /// </summary>
    public void SetParameters(bool useRadius, double value, bool identityConfirmed,
        string identityText = "", string calibrationSource = "")
    {
        updating = true;
        RadiusMode.IsChecked = useRadius;
        DiffusionMode.IsChecked = !useRadius;
        lastRadiusMode = useRadius;
        ValueInput.Text = Number(useRadius ? value : value * 1e9);
        IdentityInput.Text = identityText;
        IdentityCheck.IsChecked = identityConfirmed;
        CalibrationInput.Text = calibrationSource;
        lastRadiusMode = RadiusMode.IsChecked == true ? true
            : DiffusionMode.IsChecked == true ? false : null;
        updating = false;
        RefreshValidation();
    }
    public bool ConfirmSelection(bool closeWindow = true)
    {
        // Validate has already required a selected row and a parsable value, which the cast and
        // the ! on the next lines depend on.
        if (!Validate(out _)) { RefreshValidation(); return false; }
        var row = (ReferenceChoice)CandidatesList.SelectedItem;
        var entered = ParseValue()!.Value;
        // Diffusion is stored in m²/s: an entry of 2.3 becomes 2.3e-9. A blank calibration field
        // is replaced by text built from the catalog version, the definition's source ids and the
        // catalog hash.
        Selection = new InternalStandardChoice
        {
            ActivateCorrection = true,
            AcquisitionId = acquisitionId,
            DefinitionId = row.Candidate.Definition.Id,
            TraceId = row.TraceId,
            Ppm = row.Candidate.Peak.Ppm,
            RadiusAngstrom = RadiusMode.IsChecked == true ? entered : null,
            ExpectedDiffusion = DiffusionMode.IsChecked == true ? entered * 1e-9 : null,
            IdentityConfirmed = true,
            ConfirmedIdentityText = IdentityInput.Text.Trim(),
            CalibrationSource = string.IsNullOrWhiteSpace(CalibrationInput.Text)
                ? $"Catálogo {catalog.Version}; fuentes {string.Join(", ", row.Candidate.Definition.SourceIds)}; " +
                  $"SHA-256 {catalog.CatalogSha256}"
                : CalibrationInput.Text.Trim()
        };
        // closeWindow false keeps the dialog open. When shown modally, setting DialogResult closes
        // it; otherwise Close is called.
        if (closeWindow && IsLoaded)
        {
            if (ComponentDispatcher.IsThreadModal) DialogResult = true;
            else Close();
        }
        return true;
    }
    public bool SavePendingSelection(bool closeWindow = true)
    {
        if (!CanSavePendingSelection) return false;
        var row = CandidatesList.SelectedItem as ReferenceChoice;
        var signal = ExistingSignalsCombo.SelectedItem as SignalChoice;
        // The candidate row's peak position wins over the combo entry's ppm when both exist.
        var ppm = row?.Candidate.Peak.Ppm ?? signal?.Ppm;
        // ActivateCorrection and IdentityConfirmed stay false, and DefinitionId is empty when only
        // a signal was chosen.
        Selection = new InternalStandardChoice
        {
            ActivateCorrection = false,
            AcquisitionId = acquisitionId,
            DefinitionId = row?.Candidate.Definition.Id ?? "",
            TraceId = row?.TraceId ?? signal?.Trace?.Id ?? "",
            Ppm = ppm,
            IdentityConfirmed = false
        };
        if (closeWindow && IsLoaded)
        {
            if (ComponentDispatcher.IsThreadModal) DialogResult = true;
            else Close();
        }
        return true;
    }
    /// <summary>
    /// Accepts only the 1H nucleus with a non-empty solvent. The candidate must have a finite ppm
    /// within its definition's search radius of one listed shift; 1e-12 absorbs rounding at the
    /// edge. With shift 0.00 and radius 0.05, ppm 0.04 passes and 0.06 fails.
    /// </summary>
    private bool IsCompatible(InternalStandardCandidate candidate)
        => nucleus == "1H" && solvent.Length > 0 && catalog.Definitions.Any(definition =>
            definition.Id == candidate.Definition.Id && definition.Nucleus == nucleus
            && definition.Solvents.Contains(solvent, StringComparer.Ordinal)
            && double.IsFinite(candidate.Peak.Ppm)
            && definition.ShiftsPpm.Any(shift =>
                Math.Abs(candidate.Peak.Ppm - shift)
                    <= definition.SearchRadiusPpm + 1e-12));
    /// <summary>
    /// Returns the first trace within 1e-9 ppm, or null, which gives the row an empty TraceId.
    /// </summary>
    private TraceState? FindTrace(double ppm)
        => traces.FirstOrDefault(trace => trace.Ppm is { } value && Math.Abs(value - ppm) <= 1e-9);
    /// <summary>
    /// False when the definition has no reference temperature or the measured one is not finite.
    /// Otherwise the temperatures must agree within about 0.01 K, so 298.15 matches 298.16 but not
    /// 298.2.
    /// </summary>
    private bool ReferenceTemperatureMatches(InternalStandardDefinition definition)
        => definition.ReferenceTemperatureKelvin is { } value && double.IsFinite(measurementTemperature)
           && Math.Abs(value - measurementTemperature) <= 0.010000000001;
    /// <summary>
    /// Radius is compared directly in Å. Diffusion is compared after scaling the entry to m²/s, and
    /// counts as documented only when the reference temperature matches.
    /// </summary>
    private bool UsesDocumentedValue(ReferenceChoice row, double value)
    {
        if (RadiusMode.IsChecked == true)
            return row.Candidate.Definition.RadiusAngstrom is { } expectedRadius && SameNumber(value, expectedRadius);
        return row.Candidate.Definition.ReferenceDiffusion is { } expected
               && ReferenceTemperatureMatches(row.Candidate.Definition)
               && SameNumber(value * 1e-9, expected);
    }
    /// <summary>
    /// Relative tolerance of 1e-10, with an absolute floor of 1e-24 so that diffusion values near
    /// 1e-9 m²/s still have a usable margin.
    /// </summary>
    private static bool SameNumber(double value, double expected)
        => Math.Abs(value - expected) <= Math.Max(Math.Abs(expected) * 1e-10, 1e-24);
    private double? ParseValue()
    {
        // Commas become dots so "2,3" parses as 2.3 under the invariant culture. Non-finite, zero
        // and negative values yield null.
        if (!double.TryParse(ValueInput.Text.Trim().Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value) || value <= 0)
            return null;
        return value;
    }
    /// <summary>
    /// Checks run in a fixed order, and message holds the text of the first one that fails. The row
    /// must be one of the exact ReferenceChoice objects built by the constructor.
    /// </summary>
    private bool Validate(out string message)
    {
        message = "Selecciona una candidata para revisar sus condiciones.";
        if (!ready || CandidatesList.SelectedItem is not ReferenceChoice row
            || !compatible.Contains(row) || !IsCompatible(row.Candidate)) return false;
        if (!double.IsFinite(measurementTemperature) || measurementTemperature <= 0)
        {
            message = "Introduce una temperatura experimental positiva antes de elegir el patrón.";
            return false;
        }
        if (RadiusMode.IsChecked != true && DiffusionMode.IsChecked != true)
        {
            message = "Elige Rh conocido o D esperado a la temperatura actual.";
            return false;
        }
        if (ParseValue() is not { } value) { message = "Indica un valor positivo y finito para el patrón."; return false; }
        // A very small positive entry can underflow to zero once multiplied by 1e-9.
        if (DiffusionMode.IsChecked == true && (!double.IsFinite(value * 1e-9) || value * 1e-9 <= 0))
        { message = "D esperado debe conservar un valor positivo y finito al convertirlo a m²/s."; return false; }
        // A value that differs from the catalog, or any diffusion value when temperatures differ,
        // needs a calibration source.
        if (!UsesDocumentedValue(row, value) && string.IsNullOrWhiteSpace(CalibrationInput.Text))
        {
            message = "El valor es manual: indica su fuente de calibración en esta matriz y temperatura.";
            return false;
        }
        var identity = IdentityInput.Text.Trim();
        // The trimmed identity must be at least four characters long.
        if (identity.Length < 4) { message = "Indica el nombre químico completo, CAS o identificación del frasco."; return false; }
        // For "ttms-lab", the bare abbreviation, the definition name and its catalog identity are
        // all rejected. UpdateDetails leaves the identity blank for this id to match.
        if (row.Candidate.Definition.Id == "ttms-lab" && (
                identity.Equals("TTMS", StringComparison.OrdinalIgnoreCase)
                || identity.Equals(row.Candidate.Definition.Name, StringComparison.OrdinalIgnoreCase)
                || identity.Equals(row.Candidate.Definition.Identity, StringComparison.OrdinalIgnoreCase)))
        { message = "TTMS tiene identidades distintas: concreta el nombre químico, CAS o frasco utilizado."; return false; }
        if (IdentityCheck.IsChecked != true) { message = "Confirma la identidad y las condiciones del patrón elegido."; return false; }
        message = "Se guarda la elección del patrón. Pulsa Calcular en la aplicación para aplicar la corrección a esta rampa.";
        return true;
    }
    private void RefreshList()
    {
        // A constructor-time guard, since combo and filter events can fire before the lists exist.
        if (!ready) return;
        var query = QueryFilter.Text.Trim();
        var signalPpm = (ExistingSignalsCombo.SelectedItem as SignalChoice)?.Ppm;
        var unknownSignal = ExistingSignalsCombo.SelectedItem is SignalChoice
            { Trace: not null, Ppm: null };
        // A trace without a ppm yields no rows. With a position, rows must lie strictly within
        // 0.01 ppm of it. The text query searches name, identity, id, ppm text and trace text,
        // with commas turned into dots so "0,00" matches the displayed ppm.
        MatchRows = [.. compatible.Where(row => !unknownSignal &&
                (signalPpm is null || Math.Abs(row.Candidate.Peak.Ppm - signalPpm.Value) < 0.01) &&
                (DocumentedOnlyCheck.IsChecked != true || row.Candidate.Definition.HasQuantitativeReference) &&
                (query.Length == 0 || $"{row.Name} {row.Candidate.Definition.Identity} {row.Candidate.Definition.Id} {row.PpmText} {row.TraceText}".Contains(query.Replace(',', '.'), StringComparison.OrdinalIgnoreCase)))];
        CandidatesList.ItemsSource = MatchRows;
        // Clearing the selection means every refresh starts without a candidate, and UpdateDetails
        // then shows the empty state.
        CandidatesList.SelectedIndex = -1;
        ResultText.Text = $"{MatchRows.Count} candidatas compatibles · selecciona una";
        DialogHint.Text = compatible.Count == 0
            ? "No hay candidatas compatibles con el núcleo y disolvente de esta adquisición. Selecciona una señal en el espectro y repite la búsqueda."
            : "Las posiciones sugieren referencias; no identifican sustancias. Todos los valores se revisan antes de activar la corrección.";
        UpdateDetails();
        // When a position filter leaves exactly one row, that row is selected, which fills its
        // details through Candidate_Changed.
        if (signalPpm is not null && MatchRows.Count == 1) CandidatesList.SelectedItem = MatchRows[0];
    }
    /// <summary>
    /// Each call wipes identity, value, calibration and mode, so user edits are lost whenever the
    /// selected candidate changes.
    /// </summary>
    private void UpdateDetails()
    {
        updating = true;
        sourceLink = "";
        SourceLinkButton.IsEnabled = false;
        IdentityCheck.IsChecked = false;
        CalibrationInput.Text = "";
        IdentityInput.Text = "";
        ValueInput.Text = "";
        RadiusMode.IsChecked = false;
        DiffusionMode.IsChecked = false;
        if (CandidatesList.SelectedItem is not ReferenceChoice row)
        {
            CandidateTitle.Text = CanSavePendingSelection
                ? "Señal elegida · revisión pendiente"
                : "Selecciona una candidata";
            // A chained assignment that blanks every detail text.
            PeakDetails.Text = EvidenceText.Text = ConditionsText.Text = ValueHint.Text = WarningsText.Text = SourcesText.Text = ValueUnit.Text = "";
        }
        else
        {
            var definition = row.Candidate.Definition;
            CandidateTitle.Text = definition.Name;
            PeakDetails.Text = row.PpmText + " · " + row.TraceText;
            EvidenceText.Text = definition.Evidence;
            ConditionsText.Text = definition.Conditions;
            IdentityInput.Text = definition.Id == "ttms-lab" ? "" : definition.Identity;
            // Radius mode is preferred when the catalog has a radius. Otherwise diffusion mode is
            // checked, and its value is filled only when the reference temperature matches the
            // measurement.
            if (definition.RadiusAngstrom is { } radius) { RadiusMode.IsChecked = true; ValueInput.Text = Number(radius); }
            else
            {
                DiffusionMode.IsChecked = true;
                if (definition.ReferenceDiffusion is { } diffusion && ReferenceTemperatureMatches(definition))
                    ValueInput.Text = Number(diffusion * 1e9);
            }
            // The definition's uncertainty is always appended after the candidate's own warnings.
            WarningsText.Text = string.Join("\n", row.Candidate.Warnings.Concat([definition.Uncertainty]));
            // Source ids missing from the catalog are dropped, and empty fields are skipped in
            // each source block.
            var sources = definition.SourceIds.Select(id => catalog.Sources.GetValueOrDefault(id))
                .Where(source => source is not null).Select(source => source!).ToArray();
            SourcesText.Text = string.Join("\n\n", sources.Select(source =>
                string.Join("\n", new[] { source.Title, source.Locator, source.LocalPath,
                    source.Sha256.Length > 0 ? "SHA-256 " + source.Sha256 : "", source.Url, source.Verification }
                    .Where(text => text.Length > 0))));
            sourceLink = sources.Select(source => source.Url).FirstOrDefault(IsSourceLink) ?? "";
            SourceLinkButton.IsEnabled = sourceLink.Length > 0;
        }
        // Keeps lastRadiusMode in step with the prefilled mode so the next radio event is not
        // taken as a user switch.
        lastRadiusMode = RadiusMode.IsChecked == true ? true
            : DiffusionMode.IsChecked == true ? false : null;
        updating = false;
        RefreshValidation();
    }
    private void RefreshValidation()
    {
        // Skipped while updating so half-written fields do not flash messages; the caller of
        // updating calls this again afterwards.
        if (!ready || updating) return;
        ValueUnit.Text = RadiusMode.IsChecked == true ? "Å · radio hidrodinámico operativo" : "×10⁻⁹ m²/s · a " + Number(measurementTemperature) + " K";
        if (CandidatesList.SelectedItem is ReferenceChoice row)
        {
            var definition = row.Candidate.Definition;
            // Three hints in priority order: the source diffusion is at another temperature, the
            // value equals the catalog value, or the value is manual.
            ValueHint.Text = DiffusionMode.IsChecked == true && definition.ReferenceDiffusion is { } reference
                && !ReferenceTemperatureMatches(definition)
                ? $"La fuente aporta D = {Number(reference * 1e9)} ×10⁻⁹ m²/s a {Number(definition.ReferenceTemperatureKelvin!.Value)} K. A la T actual introduce un valor calibrado y su fuente; no se extrapola automáticamente."
                : ParseValue() is { } entered && UsesDocumentedValue(row, entered)
                    ? "Valor conservado del catálogo con sus condiciones. Revisa su validez para esta matriz."
                    : "Valor manual: documenta su calibración, matriz y temperatura en el campo de fuente.";
        }
        ConfirmButton.IsEnabled = Validate(out var message);
        ConfirmationHint.Text = message;
        SavePendingButton.IsEnabled = CanSavePendingSelection;
        // When only a pending save is possible, the hint says so and keeps the Validate reason at
        // the end.
        if (!ConfirmButton.IsEnabled && CanSavePendingSelection)
            ConfirmationHint.Text = "Puedes guardar sólo la señal ahora. Para activar la corrección, revisa identidad y valor operativo. " + message;
    }
    /// <summary>
    /// Twelve significant digits in invariant format, so scaled values such as diffusion times 1e9
    /// show no long binary tails.
    /// </summary>
    private static string Number(double value) => value.ToString("G12", CultureInfo.InvariantCulture);
    /// <summary>
    /// Accepts only absolute URLs with the http or https scheme.
    /// </summary>
    private static bool IsSourceLink(string link) => Uri.TryCreate(link, UriKind.Absolute, out var uri)
                                                      && uri.Scheme is "http" or "https";
    private void Open_Source(object sender, RoutedEventArgs e)
    {
        if (!IsSourceLink(sourceLink)) return;
        // Opens the link through the shell. A failure is shown in the hint instead of being
        // thrown.
        try { Process.Start(new ProcessStartInfo(sourceLink) { UseShellExecute = true }); }
        catch (Exception error) { ConfirmationHint.Text = "No se pudo abrir la fuente: " + error.Message; }
    }
    private void Filter_Changed(object sender, RoutedEventArgs e) => RefreshList();
    private void ExistingSignal_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!ready) return;
        // Clears the text query so an old search does not hide rows for the newly chosen signal.
        QueryFilter.Text = "";
        RefreshList();
    }
    private void Parameters_Changed(object sender, RoutedEventArgs e)
    {
        // Only radio buttons reload the value. Text and checkbox changes just revalidate.
        if (ready && !updating && sender is System.Windows.Controls.RadioButton
            && CandidatesList.SelectedItem is ReferenceChoice row)
        {
            var radiusMode = RadiusMode.IsChecked == true;
            if (lastRadiusMode != radiusMode)
            {
                updating = true;
                lastRadiusMode = radiusMode;
                var definition = row.Candidate.Definition;
                // On a mode switch the field gets the catalog value in the new unit, or blank when
                // none applies. For diffusion this also requires a matching reference temperature.
                ValueInput.Text = radiusMode
                    ? definition.RadiusAngstrom is { } radius ? Number(radius) : ""
                    : definition.ReferenceDiffusion is { } diffusion
                      && ReferenceTemperatureMatches(definition)
                        ? Number(diffusion * 1e9) : "";
                updating = false;
            }
        }
        RefreshValidation();
    }
    private void Candidate_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    { if (ready) UpdateDetails(); }
    private void Confirm_Click(object sender, RoutedEventArgs e) => ConfirmSelection();
    private void SavePending_Click(object sender, RoutedEventArgs e) => SavePendingSelection();
    /// <summary>
    /// Closes without a selection and sets a flag so the caller can let the user pick a peak and
    /// reopen the dialog.
    /// </summary>
    private void PickSpectrum_Click(object sender, RoutedEventArgs e)
    {
        Selection = null;
        RequestSpectrumPick = true;
        if (ComponentDispatcher.IsThreadModal) DialogResult = false;
        else Close();
    }
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Selection = null;
        if (ComponentDispatcher.IsThreadModal) DialogResult = false;
        else Close();
    }
    /// <summary>
    /// Drags the window with the left button unless the press started on a button.
    /// </summary>
    private void Header_Drag(object sender, MouseButtonEventArgs e)
    { if (e.ChangedButton == MouseButton.Left && e.OriginalSource is not System.Windows.Controls.Button) DragMove(); }
    private void Window_KeyDown(object sender, KeyEventArgs e)
    { if (e.Key == Key.Escape) { Cancel_Click(sender, e); e.Handled = true; } }
    /// <summary>
    /// Pairs a candidate with the trace found at its ppm. With no trace, TraceId is empty and
    /// TraceText says the peak will be added as the standard.
    /// </summary>
    public sealed class ReferenceChoice
    {
        private readonly TraceState? trace;
        public ReferenceChoice(InternalStandardCandidate candidate, TraceState? trace)
            { this.trace = trace; Candidate = candidate; }
        public InternalStandardCandidate Candidate { get; }
        public string TraceId => trace?.Id ?? "";
        public string Name => Candidate.Definition.Name;
        public string PpmText => "δ " + Number(Candidate.Peak.Ppm) + " ppm";
        public string TraceText => trace?.Name ?? "Detectada en espectro · se añadirá como patrón";
        /// <summary>
        /// Shows a radius if known, else the reference diffusion with its temperature, else a note
        /// that the value still needs calibration.
        /// </summary>
        public string ReferenceText => Candidate.Definition.RadiusAngstrom is { } radius
            ? "Rh = " + Number(radius) + " Å · " + Candidate.Definition.Evidence
            : Candidate.Definition.ReferenceDiffusion is { } diffusion
                ? $"D = {Number(diffusion * 1e9)} ×10⁻⁹ m²/s a {Number(Candidate.Definition.ReferenceTemperatureKelvin!.Value)} K"
                : "D / Rh por calibrar en la matriz";
        public string ReviewText => Candidate.Status;
    }
    /// <summary>
    /// Trace and Ppm both null means no position filter. A null Trace with a Ppm is a peak picked
    /// on the spectrum.
    /// </summary>
    public sealed record SignalChoice(TraceState? Trace, double? Ppm, string Label);
}
}
