/*
 * Fits only the primary TTMS reference of a study and saves the result as a brand-new archive
 * file, through two confirmation dialogs. ArchiveAsync gates the fit behind an acknowledgement and
 * a note, then clones the inputs and prepares the archive off the UI thread. It re-reads the raw
 * observations and requires them to match the archived extraction evidence before showing the
 * preview built by CreateArchivePreviewWindow. A file is written only after the preview and the
 * save dialog both return true, and the saved pin is then registered with the nearest MainWindow
 * in the owner chain.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

/// <summary>
/// Explicit TTMS fit, independent preview and NEW-only archive.
/// </summary>
internal static class PrimeTtmsArchiveWorkflow
{
    /// <summary>
    /// Returns the Spanish text only when UiText.Language is exactly "es"; any other value,
    /// including null, yields the English text.
    /// </summary>
    static string L(string es, string en)
        => UiText.Language == "es" ? es : en;

    /// <summary>
    /// Returns null when the user declines any of the three dialogs. Cancellation through ct, or a
    /// mismatch in the observations, surfaces as an exception instead, and no file is written in
    /// those cases.
    /// </summary>
    internal static async Task<ReferenceInputHash?> ArchiveAsync(
        Window owner, PrimeStudy study, CalibrationSettings settings,
        ReferenceRegion primary, CancellationToken ct)
    {
        var warning = new PrimeWindow
        {
            Owner = owner,
            Title = L(
                "Confirmar y archivar TTMS de esta rampa",
                "Confirm and archive this ramp's TTMS"),
            Width = 780, Height = 610, MinWidth = 610, MinHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var root = new DockPanel { Margin = new Thickness(22) };
        warning.Content = root;
        var buttons = new WrapPanel();
        // The button row is docked and added before the scroll viewer, so the DockPanel keeps it
        // pinned at the bottom while the last child, the scroll area, fills the remaining space.
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        var stack = new StackPanel();
        var scroll = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(scroll);
        stack.Children.Add(StudioUi.Text(
            L("Archivo local TTMS independiente del cálculo",
              "Local TTMS archive independent of calculation"),
            21, true));
        // The ppm centre and half width come from the extraction when one exists and fall back to
        // the region's own Ppm and HalfWidthPpm when Extraction is null.
        stack.Children.Add(StudioUi.Text(
            study.Name + " · " + study.Root + "\n" +
            L("Experimentos: ", "Experiments: ") +
            string.Join(",", study.Rows.Select(r => r.Experiment)) +
            $"\nTTMS · δ {primary.Extraction?.CenterPpm ?? primary.Ppm:G9} ± {primary.Extraction?.HalfWidthPpm ?? primary.HalfWidthPpm:G6} ppm · " +
            $"Rh={primary.RadiusAngstrom:G6} Å · T={study.TemperatureK:G9} K",
            13));
        stack.Children.Add(StudioUi.Text(
            L("Se ajustará sólo el TTMS primario local con el protocolo seleccionado y sus criterios actuales. " +
              "Los controles y definiciones originales se conservan, pero no contribuyen a este factor. " +
              "Selección automática aceptada o manual confirmada; no se eligen puntos para maximizar R².",
              "Only the local primary TTMS is fitted with the selected protocol and its current criteria. " +
              "Original definitions and controls are retained but do not contribute to this factor. " +
              "Accepted automatic or confirmed manual selection; points are not selected to maximise R²."),
            13));
        stack.Children.Add(StudioUi.Text(
            L("No se calcula ILT, distribución ni mapa. No se aplica el factor a resultados anteriores ni se autoriza transferirlo a otra rampa. " +
              "La identidad química, Rh y la aproximación de viscosidad requieren su confirmación; el archivo no constituye validación experimental.",
              "No ILT, distribution or map is calculated. No factor is applied to previous results and no transfer to another ramp is authorised. " +
              "Chemical identity, Rh and the viscosity approximation require your confirmation; the archive is not experimental validation."),
            13));
        stack.Children.Add(StudioUi.Text(
            L("Nota trazable de esta confirmación (al menos 15 caracteres)",
              "Traceable confirmation note (at least 15 characters)"), 12));
        var note = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 85, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        stack.Children.Add(note);
        var ack = new CheckBox
        {
            Content = new TextBlock
            {
                Text = L(
                    "Confirmo que el TTMS y su Rh documentado corresponden a esta muestra/rampa; " +
                    "he revisado su región, identidad y convención de viscosidad.",
                    "I confirm that TTMS and its documented Rh correspond to this sample/ramp; " +
                    "I reviewed its region, identity and viscosity convention."),
                TextWrapping = TextWrapping.Wrap
            },
            Margin = new Thickness(0, 12, 0, 12)
        };
        stack.Children.Add(ack);
        var error = StudioUi.Text("", 13);
        stack.Children.Add(error);
        buttons.Children.Add(StudioUi.Action(L("Ajustar y revisar antes de archivar…", "Fit and review before archiving…"), () =>
        {
            // The check runs inside the click handler, so a failed attempt keeps the dialog open
            // and shows the message instead of closing it. The length is measured after trimming,
            // so a note of fifteen spaces fails.
            if (ack.IsChecked != true || note.Text.Trim().Length < 15)
            {
                error.Text = L("Falta la confirmación explícita o una nota de al menos 15 caracteres.",
                    "Explicit acknowledgement or a note of at least 15 characters is missing.");
                return;
            }
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            warning.DialogResult = true;
        }, true));
        buttons.Children.Add(StudioUi.Action(L("Cancelar sin cambios", "Cancel without changes"), () => warning.DialogResult = false));
        // Any result other than true, including closing the window from its title bar, ends the
        // workflow with null before anything is fitted.
        if (warning.ShowDialog() != true) return null;
        // The note is kept untrimmed, so leading and trailing whitespace travel into the archive
        // even though the check ignored them.
        var comment = note.Text;
        // Snapshot the inputs before the off-UI refit.
        var snapshot = PrimeJson.Clone(study);
        var recipe = PrimeJson.Clone(settings);
        var reference = PrimeJson.Clone(primary);
        // Prepare runs on a thread-pool thread against the clones, so edits made to the live
        // study, settings or region during the refit cannot leak into the archive. The current
        // Windows user name and the note are passed along with the inputs.
        var archive = await Task.Run(() => PrimeTtmsReferenceArchives.Prepare(
            snapshot, recipe, reference, Environment.UserName, comment,
            true, ct), ct);
        // Reads the observations again from the same snapshot, using the archive's own extraction
        // definition. This gives independent data both for the consistency check below and for the
        // preview plot.
        var data = await Task.Run(() => RawReferenceExtraction.Inspect(
            snapshot, archive.PrimaryTtms.Extraction, ct), ct);
        // Single throws unless the calibration holds exactly one reference, and the null-forgiving
        // operator assumes that this reference carries extraction evidence.
        var archivedEvidence = archive.Calibration.References.Single().ExtractionEvidence!;
        // Experiment ids, BSi values and signals are compared element by element and in order. Any
        // difference in length or value, down to the last floating-point bit, aborts the workflow
        // before the preview is shown or anything is saved.
        if (!data.Experiments.AsSpan().SequenceEqual(archivedEvidence.Experiments) ||
            !data.BSi.AsSpan().SequenceEqual(archivedEvidence.BSi) ||
            !data.Signal.AsSpan().SequenceEqual(archivedEvidence.Signal))
            throw new InvalidDataException(
                "The original diagnostic observations changed after the local fit; no archive was saved.");
        // Checked after both background steps, so a cancellation that arrives while they finish
        // still stops the workflow before the preview opens.
        ct.ThrowIfCancellationRequested();
        if (CreateArchivePreviewWindow(owner, archive, data).ShowDialog() != true)
            return null;
        // The default name joins the first and last row experiments with a local timestamp, for
        // example rows from experiment 10 to 24 give "TTMS_10-24_" plus the yyyyMMdd_HHmmss stamp.
        // Rows[0] needs at least one row; with a single row both ends name the same experiment.
        var save = new SaveFileDialog
        {
            Filter = "Prime local TTMS reference|*.ttms-reference.prime.json",
            FileName = "TTMS_" + study.Rows[0].Experiment + "-" +
                study.Rows[^1].Experiment + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") +
                ".ttms-reference.prime.json",
            OverwritePrompt = true,
            Title = L("Guardar una revisión TTMS nueva · no sustituir anteriores",
                "Save a new TTMS revision · do not replace previous archives")
        };
        if (Dialogs.Show(save, owner) != true) return null;
        // OverwritePrompt only asks the user, so this explicit check refuses any existing path
        // outright. An earlier revision is not replaced even if the user agreed to overwrite it.
        if (File.Exists(save.FileName))
            throw new IOException(L("Elija un nombre nuevo. No se sobrescribe una revisión TTMS anterior.",
                "Choose a new name. A preceding TTMS revision is never overwritten."));
        var pin = await PrimeTtmsReferenceArchives.SaveNewAsync(save.FileName, archive, ct);
        // Register the newly created archive with the first owning main window.
        for (Window? candidate = owner; candidate != null; candidate = candidate.Owner)
            if (candidate is MainWindow main)
            {
                // Walks from owner up through each Owner and registers with the first MainWindow
                // it meets, passing the snapshot rather than the live study. If no MainWindow is
                // found, the file stays saved but unregistered, and the pin is still returned.
                await main.RegisterReferenceSourceArchiveAsync(snapshot, pin, ct);
                break;
            }
        return pin;
    }

    /// <summary>
    /// Builds the preview window without showing it; ArchiveAsync calls ShowDialog itself and
    /// treats only true as approval to save.
    /// </summary>
    internal static Window CreateArchivePreviewWindow(
        Window owner, PrimeTtmsReferenceArchive archive,
        ReferenceAttenuationReviewData data)
    {
        // Validation runs first, so an inconsistent archive throws before any UI is built.
        archive.Validate();
        var evidence = archive.Calibration.References.Single().ExtractionEvidence!;
        var manual = evidence.ManualSelection is not null;
        // Fmt uses G9 with the UI culture, so under es-ES a value of 1.25 shows as "1,25".
        var culture = CultureInfo.GetCultureInfo(UiText.Language == "es" ? "es-ES" : "en-GB");
        string Fmt(double value) => value.ToString("G9", culture);
        var confirm = new PrimeWindow
        {
            Owner = owner,
            Title = L("TTMS ajustado · revisar antes de archivar",
                "Fitted TTMS · review before archiving"),
            Width = 900, Height = 790, MinWidth = 670, MinHeight = 530,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var root = new DockPanel { Margin = new Thickness(20) };
        confirm.Content = root;
        var buttons = new WrapPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        buttons.Children.Add(StudioUi.Action(L("Confirmar archivo nuevo…", "Confirm new archive…"),
            () => confirm.DialogResult = true, true));
        buttons.Children.Add(StudioUi.Action(L("Cancelar · no archivar", "Cancel · do not archive"),
            () => confirm.DialogResult = false));
        var stack = new StackPanel();
        var scroll = new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        root.Children.Add(scroll);
        stack.Children.Add(StudioUi.Text(L("Propuesta local TTMS aceptada por los controles actuales",
            "Local TTMS proposal accepted by the current guards"), 21, true));
        // N shows the selected row count over all experiments in the evidence. Relative precision
        // is scaled to percent, so a RelativeStandardError of 0.012 shows as 1.2 %.
        // RadiusAngstrom.Value throws if the primary reference has no radius.
        stack.Children.Add(StudioUi.Text(
            archive.Context.DataRoot + "\n" + L("Experimentos: ", "Experiments: ") +
            archive.Context.ExperimentExpression + "\n" +
            (manual ? L("Selección manual confirmada", "Confirmed manual selection")
                    : L("Selección automática aceptada", "Accepted automatic selection")) +
            $" · N={ReferenceFactorTransfer.SelectedRows(evidence)}/{evidence.Experiments.Length}\n" +
            $"D={Fmt(evidence.MeasuredD)} ×10⁻⁹ m²/s · SE={Fmt(evidence.DStandardError)} ×10⁻⁹ m²/s · R²={Fmt(evidence.R2)}\n" +
            L("Precisión relativa condicional: ", "Conditional relative precision: ") +
            Fmt(100.0 * evidence.RelativeStandardError) + " %\n" +
            $"Rh={Fmt(archive.PrimaryTtms.RadiusAngstrom!.Value)} Å · T={Fmt(archive.Context.MeanTemperatureK)} K · " +
            $"η={Fmt(archive.EffectiveSettings.ViscosityAtAcquisitionPas)} Pa·s\n" +
            $"fTTMS={Fmt(archive.Calibration.ReferenceFactor)} · fT={Fmt(archive.Calibration.TemperatureFactor)} · " +
            L("producto=", "product=") + Fmt(archive.Calibration.TotalFactor), 14, true));
        // A manual selection lists the ids stored with its evidence. An automatic one keeps each
        // experiment whose PointSelection.Used flag at the same index is true; for example
        // Experiments [5, 6, 7] with Used [true, false, true] lists "5, 7". Used must therefore be
        // at least as long as Experiments.
        var selected = manual
            ? evidence.ManualSelection!.Evidence.SelectedExperimentIds
            : evidence.Experiments.Where((_, i) => evidence.PointSelection.Used[i]).ToArray();
        stack.Children.Add(StudioUi.Text(L("Experimentos usados por el ajuste: ", "Experiments used by the fit: ") +
            string.Join(", ", selected), 12));
        stack.Children.Add(StudioUi.Text(
            L("Todas las observaciones originales firmadas se conservan, incluidas las excluidas.",
              "All original signed observations are retained, including excluded ones.") +
            L(" SE y R² describen este ajuste condicional; no cuantifican la incertidumbre de transferencia ni prueban identidad o ausencia de convección.",
              " SE and R² describe this conditional fit; they do not quantify transfer uncertainty or prove identity or absence of convection."), 12));
        // The panel plots the freshly inspected data passed in by the caller, not the evidence
        // stored in the archive; the two were required to match before this window was built.
        var diagnostic = new ReferenceDiagnosticPanel();
        diagnostic.SetData(
            ReferenceDiagnosticSnapshot.FromWindow(data),
            L("TTMS local para archivar", "Local TTMS to archive"),
            L("Sin transferencia aplicada", "No transfer applied"),
            null,
            L("Vista de las observaciones originales del ajuste; archivo todavía NO guardado.",
              "Original fit observations; archive is NOT yet saved."));
        stack.Children.Add(diagnostic);
        stack.Children.Add(StudioUi.Text(
            L("Guardar crea sólo un archivo nuevo de referencia. No se modifica ningún resultado anterior, ni se ejecuta una ILT/mapa. " +
              "La reutilización en otra rampa exige una decisión adicional explícita con su temperatura propia.",
              "Saving creates only a new reference archive. No earlier result is modified and no ILT/map is run. " +
              "Reuse in another ramp requires a further explicit decision with that target's own temperature."), 13));
        // Returned unshown, with DialogResult set by the two buttons: confirm gives true and
        // cancel gives false.
        return confirm;
    }
}
