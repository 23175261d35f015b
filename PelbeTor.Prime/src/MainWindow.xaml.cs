/*
 * Handles the algorithm and projection settings of the main window. UpdateAlgorithmRecipeInfo
 * reads the editable options without validation and labels them as standard or custom for the
 * selected method. RestoreAlgorithmDefaults_Click maps the current options back to the standard
 * algorithm values. Both projection handlers build a projection options object and pass it to
 * ApplyProjectionOptionsAsync. With no map, that method stores the options for the next
 * calculation; with a map, it rebuilds a copy of the map and puts it into the session only after
 * validation, the publication check and the cancellation check.
 */
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using Microsoft.Win32;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using SWMouse = System.Windows.Input.Mouse;

namespace PelbeTor.Prime.App;

public partial class MainWindow : Window
{
    AnalysisSettings? apiGridDraft;
    string? assistantAnswerStamp;
    string? assistantRequestStamp;
    bool assistantRunning;
    SupportPreviewReceipt? supportPreviewReceipt;
    PrimeBatchDocument? batchDocument;
    PrimeBatchWindow? batchManagerWindow;
    bool refreshingBatch;
    IReadOnlyDictionary<string, string>? reviewedScientificConfiguration;
    bool languageLoading;
    bool languageSubscribed;
    Popup? advicePopup;
    bool plotLayoutInstalled;
    RecoveryJournal<PrimeWorkingSnapshot>? recovery;
    bool recoveryApplying;
    bool recoveryClosing;
    bool recoveryClosed;
    bool recoveryRequested;
    long recoveryDirtyEpoch;
    FrozenPrimeReportContext? frozenReportContext;
    FrozenPrimeReportContext? lastExportedReportContext;
    ToolTip? peakTip;
    VisualThresholdControl? visualThreshold;
    WorkspacePanels? workspacePanels;
    DispatcherTimer? workspaceTimer;
    (string, string)? scientificWorkflowStatus;
    WorkspaceLayoutStore? layoutPreferences;
    double? selected;
    bool focus;
    FlowInput? physicalInput;

    const string HelpText = "PELBETOR PRIME 0.9.1 · Investigación\n\nFalta GUIA_PRIME.md en esta instalación. Abra la guía de desktop/prime o restaure el paquete completo. Revise también PARIDAD_RESIN_PRIME.md para conocer funciones y límites.\n\nLos originales no se modifican. Diagnóstico, corrección física y medida control son operaciones distintas. Mw es aparente; las sugerencias son hipótesis documentales. SPEN/ultrafast siguen como I+D.";

    void UpdateAlgorithmRecipeInfo()
    {
        // The Tag of the selected ComboBoxItem is the method key passed to IsStandard, so nothing
        // is shown until a method item is selected and the window is ready.
        if (!ready || AlgorithmRecipeInfo is null || Method.SelectedItem is not ComboBoxItem method)
            return;
        try
        {
            // Reading with validate: false lets a half-edited form still be classified; anything
            // thrown while reading or comparing falls to the catch and shows the
            // incomplete-settings message instead.
            var options = ReadOptions(validate: false);
            var standard = PrimeAlgorithmDefaults.IsStandard(options,
                method.Tag!.ToString()!);
            AlgorithmRecipeInfo.Text = UiText.T(standard
                ? "Standard algorithm settings"
                : "Custom algorithm settings · preserved; available in Advanced");
        }
        catch
        {
            AlgorithmRecipeInfo.Text = UiText.T("Incomplete advanced settings · review before calculating");
        }
        // The notice is refreshed whichever label was chosen.
        RefreshScientificConfigurationNotice();
    }

    void RestoreAlgorithmDefaults_Click(object sender, RoutedEventArgs e) => Safe(() =>
    {
        var tag = ((ComboBoxItem)Method.SelectedItem).Tag!.ToString()!;
        var source = PrimeJson.Clone(session.Options);
        // If the form cannot be read, the clone of the session options is used, so Map never works
        // on session.Options itself.
        try { source = ReadOptions(validate: false); }
        catch
        {
            // Si la sesión aún no tiene campos editables, se parte de sus valores
            // y se sustituyen únicamente las opciones de algoritmo estándar.
        }
        var options = PrimeAlgorithmDefaults.Map(source, tag);
        // Validation runs on the mapped options before they are written back to the editable
        // fields.
        options.Validate();
        UpdateEditableOptions(options,
            "Standard algorithm values restored. Sample regions, calibration, references, temperature and molecular model are preserved.");
    });

    async void ProjectionOptions_Click(object sender, RoutedEventArgs e)
    {
        // While another job runs, the click is ignored before any dialog opens.
        if (busy) return;
        DosyProjectionOptions? edited = null;
        Safe(() =>
        {
            var candidate = Dialogs.Json(this, "Advanced · projection decomposition",
                session.Map?.Options.Projection ?? session.Options.Projection,
                "Descriptive components of the active projection, not chemical species. Adjust numerical bounds only when needed; the source field, inversion and calibration do not change.");
            if (candidate is not null)
            {
                // Protocol adjustments happen before Validate. For a non-DOSY axis, the audited
                // lateral-modes protocol forces PreserveMolecularProtocol to true. The
                // block-gaussian protocol clears it to null on any axis.
                if ((session.Map?.Options.Mass.Model ?? session.Options.Mass.Model) != "DOSY"
                    && candidate.DecompositionProtocol == "lateral-modes-v2-audited")
                    candidate.PreserveMolecularProtocol = true;
                if (candidate.DecompositionProtocol == "ppm-block-gaussian-1se-v1")
                    candidate.PreserveMolecularProtocol = null;
                candidate.Validate();
            }
            // edited stays null when the dialog returns null or when this assignment is not
            // reached, and the method then stops.
            edited = candidate;
        });
        if (edited is null) return;
        // The clone, not the dialog's object, goes on to be validated and applied.
        var next = PrimeJson.Clone(edited);
        await ApplyProjectionOptionsAsync(next);
    }

    async void ProjectionRebuild_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        var next = PrimeJson.Clone(session.Map?.Options.Projection ?? session.Options.Projection);
        var axis = session.Map?.Options.Mass.Model ?? session.Options.Mass.Model;
        // Example: on a DOSY axis, a null or dictionary-marginal-v1 protocol becomes
        // lateral-modes-v2-audited, while any other protocol is kept. ProjectionForAxis then
        // adapts the result to the axis.
        if (axis == "DOSY"
            && next.DecompositionProtocol is null or "dictionary-marginal-v1")
            next.DecompositionProtocol = "lateral-modes-v2-audited";
        next = PrimeMapOptions.ProjectionForAxis(next, axis);
        await ApplyProjectionOptionsAsync(next);
    }

    async Task ApplyProjectionOptionsAsync(DosyProjectionOptions next)
    {
        next.Validate();
        // Without a computed map there is nothing to rebuild, so the options only take effect at
        // the next calculation.
        if (session.Map == null)
        {
            session.Options.Projection = next;
            UpdateAlgorithmRecipeInfo();
            Status.Text = "Projection settings saved for the next calculation.";
            return;
        }
        await Work(UiText.Language == "es"
            ? "Recalculando sólo los componentes de la proyección lateral…"
            : "Recalculating only the lateral projection components…", async (ct, p) =>
        {
            // The publication state is captured before the rebuild and checked by
            // EnsureMapPublication afterwards, before the copy replaces session.Map.
            var publication = CaptureMapPublication(ct);
            // The rebuild works on a copy, so a failed rebuild, a failed validation or a
            // cancellation leaves the current map untouched.
            var copy = PrimeJson.Clone(session.Map);
            copy.Options.Projection = PrimeJson.Clone(next);
            await Task.Run(() => copy.RebuildView(Study, copy.Options.Mass,
                copy.Representation == "model", p, ct), ct);
            copy.Validate(Study);
            EnsureMapPublication(publication);
            ct.ThrowIfCancellationRequested();
            // The map is swapped first, then the session projection is synced from the rebuilt
            // copy, and then the plot is refit and the UI refreshed.
            session.Map = copy;
            session.Options.Projection = PrimeJson.Clone(copy.Options.Projection);
            Plot.Set(Study, copy, fit: true);
            UpdateMapUi(); UpdateAlgorithmRecipeInfo();
        });
    }
}
