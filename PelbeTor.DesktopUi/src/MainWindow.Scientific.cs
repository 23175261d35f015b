/*
 * Builds the collapsed advanced panel for re-extracting results from the processed originals of
 * the loaded exchange package, and runs its actions. The panel has a JSON recipe editor, three
 * buttons (prepare a draft, verify and seal, re-extract and run) and a summary text. Editor edits
 * mark the recipe dirty and clear any verified evidence, while SetProcessedExchange loads a
 * package's sealed recipe without doing so. Bind and replay work on a snapshot of the package on a
 * background task inside Run. They publish only if exchangeEpoch is unchanged when the work
 * finishes. Button enablement is recomputed from the idle state, the package, both dirty flags and
 * whether a sealed recipe exists.
 */
using PelbeTor.Core;
using PelbeTor.DesktopServices;
using Microsoft.Win32;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace PelbeTor.DesktopUi;

public sealed partial class ScientificWorkbenchWindow : Window
{
  /// <summary>
  /// The closures collected in processedLabels reset each button's localized caption, and the last
  /// one recomputes enablement. All of them run in order on every LanguageChanged event.
  /// </summary>
  private void BuildProcessedExchange(StackPanel page)
  {
    var section = new StackPanel();
    processedExchangeSummary.Name = "ExchangeProcessedSummary";
    var processedLabels = new List<Action>();
    section.Children.Add(Label("Reextracción verificable desde originales procesados",
      "Verifiable re-extraction from processed originals", 18, true));
    section.Children.Add(Label(
      "Seleccione payloads y orden; declare límites ppm, promedio/suma firmada y escala fija documentada. El botón sólo genera un borrador sin confirmar. La extracción debe coincidir con los puntos conservados; no se ajusta a predicciones. Ruido y kernel agrupado se conservan. No se hacen FFT, fase, línea base, alineamiento ni normalización por señal.",
      "Select payloads/order; declare ppm bounds, signed mean/sum and documented fixed scale. The button only creates an unconfirmed draft. Extraction must match preserved points, never fitted predictions. Noise and grouped kernel are retained. No FFT, phase, baseline, alignment or signal normalization is performed.",
      13, false));
    var actions = new WrapPanel();
    processedExchangeTemplate = Action(L("Preparar borrador de originales", "Prepare originals draft"), PrepareProcessedExchange);
    processedExchangeTemplate.Name = "ExchangeProcessedTemplate"; actions.Children.Add(processedExchangeTemplate);
    processedLabels.Add(() => processedExchangeTemplate.Content = L("Preparar borrador de originales", "Prepare originals draft"));
    processedExchangeBind = AsyncAction(L("Verificar y sellar nueva revisión v2", "Verify and seal new v2 revision"), BindProcessedExchange);
    processedExchangeBind.Name = "ExchangeProcessedBind"; actions.Children.Add(processedExchangeBind);
    processedLabels.Add(() => processedExchangeBind.Content = L("Verificar y sellar nueva revisión v2", "Verify and seal new v2 revision"));
    processedExchangeReplay = AsyncAction(L("Reextraer y ejecutar desde originales", "Re-extract and run from originals"), ReplayProcessedExchange);
    processedExchangeReplay.Name = "ExchangeProcessedReplay"; actions.Children.Add(processedExchangeReplay);
    processedLabels.Add(() => processedExchangeReplay.Content = L("Reextraer y ejecutar desde originales", "Re-extract and run from originals"));
    section.Children.Add(actions);
    section.Children.Add(processedExchangeEditor);
    section.Children.Add(processedExchangeSummary);
    var processedAdvancedSection = new Expander { Name = "ExchangeProcessedAdvanced", Header = L("Avanzado · replay desde originales procesados", "Advanced · replay from processed originals"), IsExpanded = false, Content = section, Margin = new(4) };
    page.Children.Add(processedAdvancedSection); DesktopUiLocalization.SetSkip(processedAdvancedSection, true);
    // Re-applies enablement on language change; the window is idle when no operation is running.
    processedLabels.Add(() => UpdateProcessedExchangeActions(cancellation is null));
    UiText.LanguageChanged += ProcessedExchangeLanguage;
    // The handler is detached when the window closes, so language changes no longer reach this
    // closed window's controls.
    Closed += (_, _) => UiText.LanguageChanged -= ProcessedExchangeLanguage;
    void ProcessedExchangeLanguage(object? sender, EventArgs e) { foreach (var item in processedLabels) item(); }
    // Writes made while processedExchangeUpdating is set are ignored. PrepareProcessedExchange and
    // the test setter write Text without that flag, so their text counts as a dirty draft, just
    // like typing.
    processedExchangeEditor.TextChanged += (_, _) => {
      if (processedExchangeUpdating) return;
      processedExchangeDirty = true; processedExchangeEvidence = null;
      if (exchangePackage is not null) RenderProcessedExchangeSummary();
      UpdateProcessedExchangeActions(cancellation is null);
    };
  }

  /// <summary>
  /// Enablement example: a package is loaded, no operation is running, the exchange draft is clean
  /// and a recipe is sealed, but the editor was edited. In that case Bind is enabled and Replay is
  /// disabled until a new seal resets processedExchangeDirty.
  /// </summary>
  private void UpdateProcessedExchangeActions(bool idle)
  {
    bool canTransform = idle && exchangePackage is not null && !exchangeDraftDirty;
    if (processedExchangeTemplate is not null)
      processedExchangeTemplate.IsEnabled = canTransform && exchangePackage!.Manifest.Originals.Any(o => o.Role == "retained-original");
    if (processedExchangeBind is not null)
      processedExchangeBind.IsEnabled = canTransform && !string.IsNullOrWhiteSpace(processedExchangeEditor.Text);
    if (processedExchangeReplay is not null)
      processedExchangeReplay.IsEnabled = canTransform && !processedExchangeDirty && exchangePackage!.Manifest.ProcessedExtraction is not null;
  }

  /// <summary>
  /// The guard flag stops the TextChanged handler from marking the loaded recipe dirty. The finally
  /// block clears the flag even if serialization throws, and dirty and evidence are then reset
  /// explicitly. A package with no recipe leaves the editor empty.
  /// </summary>
  private void SetProcessedExchange(ScientificExchangePackage package)
  {
    processedExchangeUpdating = true;
    try { processedExchangeEditor.Text = package.Manifest.ProcessedExtraction is null ? "" : JsonSerializer.Serialize(package.Manifest.ProcessedExtraction, JsonDefaults.Options); }
    finally { processedExchangeUpdating = false; }
    processedExchangeDirty = false; processedExchangeEvidence = null; RenderProcessedExchangeSummary();
  }
  private void RenderProcessedExchangeSummary()
  {
    // An unsealed draft takes priority: its message replaces the summary and the sealed
    // fingerprint is not shown.
    if (processedExchangeDirty)
    {
      processedExchangeSummary.Text = L("BORRADOR: revise orden, unidades, región y evidencias antes de sellar. El resultado anterior no se recalcula automáticamente.",
        "DRAFT: review order, units, region and evidence before sealing. The prior result is not automatically recalculated.");
      return;
    }
    processedExchangeSummary.Text = exchangePackage?.Manifest.ProcessedExtraction is null
      ? L("No hay receta sellada. Añadir originales no prueba la extracción ni habilita automáticamente esta ruta.", "No sealed recipe. Adding originals does not prove extraction or automatically enable this route.")
      : L("Receta sellada · SHA-256 ", "Sealed recipe · SHA-256 ") + exchangePackage.Manifest.ProcessedExtraction.Fingerprint
        + "\n" + L("Ámbito: frecuencia procesada y bins fijos; originales sin cambios; b y factores no inferidos.", "Scope: processed frequency and fixed bins; originals unchanged; b and factors not inferred.");
    // Evidence exists only after a successful replay, and any editor change or reload clears it.
    if (processedExchangeEvidence is { } evidence)
      processedExchangeSummary.Text += "\n" + L("Verificado desde bytes: ", "Verified from bytes: ") + evidence.SourceBytesHash
        + "\n" + L("Diferencia máxima relativa: ", "Maximum relative difference: ") + evidence.MaximumRelativeDifference.ToString("G6")
        + " · " + L("Correcciones en extracción: 0; los factores se aplican una vez al eje del resultado.", "Corrections in extraction: 0; factors are applied once to the result axis.");
  }
  /// <summary>
  /// This does nothing while no package is loaded or an operation is running. Setting Text fires
  /// TextChanged synchronously, so the handler's generic draft message is overwritten by the more
  /// specific one below.
  /// </summary>
  private void PrepareProcessedExchange()
  {
    if (exchangePackage is null || cancellation is not null) return;
    var recipe = ScientificExchange.ProcessedExtractionTemplate(exchangePackage);
    processedExchangeEditor.Text = JsonSerializer.Serialize(recipe, JsonDefaults.Options);
    processedExchangeSummary.Text = L("BORRADOR: revise el orden (incluidas las réplicas), unidades y región, confirme AcquisitionOrderReviewed y documente las cuatro evidencias. No se han extraído ni calculado resultados.",
      "DRAFT: review order (including replicas), units and region, confirm AcquisitionOrderReviewed and document all four evidence fields. No extraction or calculation has run.");
  }
  private async Task BindProcessedExchange()
  {
    // Invalid JSON throws from Deserialize here, before Run starts, and the literal null becomes
    // InvalidDataException.
    if (exchangePackage is null || exchangeDraftDirty || cancellation is not null) throw new InvalidOperationException("Preserve/import a valid package first.");
    var recipe = JsonSerializer.Deserialize<ScientificProcessedExtractionRecipe>(processedExchangeEditor.Text, JsonDefaults.Options)
      ?? throw new InvalidDataException("Missing extraction recipe.");
    // The snapshot gives the background binding a fixed copy of the package. The captured epoch
    // lets the code detect whether the window's exchange state moved on while the work was
    // running.
    var source = exchangePackage.Snapshot(); long epoch = exchangeEpoch;
    await Run(async token => {
      // Task.Run keeps binding off the UI thread. The continuation after await then checks
      // cancellation and the epoch before committing.
      var revised = await Task.Run(() => ScientificExchange.BindProcessedOriginals(source, recipe, token), token);
      token.ThrowIfCancellationRequested();
      if (epoch != exchangeEpoch) throw new InvalidOperationException("Extraction recipe changed; no revision published.");
      // The sealed revision is committed as a new package, with the second argument passed as
      // null.
      CommitValidatedExchange(revised, null);
    });
  }
  private async Task ReplayProcessedExchange()
  {
    // These preconditions match the Replay button's enablement rule, so calls that bypass the
    // button, such as the test hook, fail in the same cases.
    if (exchangePackage?.Manifest.ProcessedExtraction is null || processedExchangeDirty || exchangeDraftDirty || cancellation is not null)
      throw new InvalidOperationException(L("Verifique y selle primero una receta válida de originales.", "Verify and seal a valid original recipe first."));
    var input = exchangePackage.Snapshot(); long epoch = exchangeEpoch;
    // When the cache box is checked, results go under
    // LocalApplicationData\PelbeTor\ScientificExchangeCache. Comparing with true treats an unset
    // (null) checkbox as unchecked.
    var options = new ScientificExchangeReplayOptions(exchangeCache.IsChecked == true
      ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTor", "ScientificExchangeCache") : null,
      exchangeEngineChange.IsChecked == true, null, null);
    await Run(async token => {
      var replay = await Task.Run(() => ScientificExchangeReplay.RunFromOriginalsAsync(input, options, token, null), token);
      token.ThrowIfCancellationRequested();
      if (epoch != exchangeEpoch) throw new InvalidOperationException("Input changed; original replay not published.");
      // The derived package is committed first. The replay, review snapshot and evidence are
      // stored afterward, and only then is the summary re-rendered so it shows the verified source
      // hash and maximum relative difference.
      CommitValidatedExchange(replay.DerivedPackage, null);
      exchangeReplay = replay;
      pendingReview = replay.Review.Snapshot();
      lastResult = replay.Evidence; processedExchangeEvidence = replay.Evidence.OriginalExtraction;
      RenderProcessedExchangeSummary();
      // The exchange summary is appended to the existing details text rather than replacing it.
      exchangeDetails.Text += "\n\n" + ScientificReviewReporting.ExchangeSummary(replay.Evidence, UiText.Language);
      UpdateReviewAcceptance();
    });
    // This runs after Run returns, outside the lambda, so exchange button states are refreshed
    // once the operation ends.
    UpdateExchangeActions();
  }
  /// <summary>
  /// These test hooks drive the same private paths. Setting the recipe goes through TextChanged, so
  /// it leaves the editor dirty until a bind reloads it.
  /// </summary>
  public void TestSetProcessedExchangeRecipe(ScientificProcessedExtractionRecipe recipe) => processedExchangeEditor.Text = JsonSerializer.Serialize(recipe, JsonDefaults.Options);
  public Task TestBindProcessedExchange() => BindProcessedExchange();
  public Task TestReplayProcessedExchange() => ReplayProcessedExchange();
  public FamilyCalibrationProfile? FamilyProfile => familyProfile?.Snapshot();
  /// <summary>
  /// Serializing and deserializing with JsonDefaults.Options produces a separate instance, so
  /// callers cannot change the window's partition through the returned object.
  /// </summary>
  public FamilyCalibrationPartition? FamilyPartition
    => familyPartition is null ? null : JsonSerializer.Deserialize<FamilyCalibrationPartition>(JsonSerializer.Serialize(familyPartition, JsonDefaults.Options), JsonDefaults.Options);
  public string FamilyCalibrationStatus => familyCalibrationStatus.Text;
  public string FamilyMolecularStatus => familyMolecularStatus.Text;
}
