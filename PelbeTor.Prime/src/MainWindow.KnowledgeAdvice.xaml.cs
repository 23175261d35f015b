using Microsoft.Win32;
using System.Text;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Controls;
using PelbeTor.Core;
using System.Numerics;

namespace PelbeTor.Prime.App;
public partial class MainWindow : Window
{
    private AssistantContext AddKnowledge(AssistantContext context)
    {
        if (session.Study is null) return context;
        var facts = "";
        var candidates = Array.Empty<PrimeCandidate>();
        var map = session.Map;
        // Band index 0 in the selector means no band, so valid selector values run from 1 to the
        // band count and map to array index value − 1.
        if (map is not null && Band.SelectedIndex > 0 && map.Projection is { } projection && Band.SelectedIndex <= projection.Bands.Length)
        {
            var index = Band.SelectedIndex - 1;
            // The selected shift counts as a band crossing only when it lies within 0.025 ppm of a
            // peak in that band. For example, 3.510 against a peak at 3.500 matches, but 3.530
            // does not.
            double? ppm = selected is double s && projection.Bands[index].Peaks.Any(p => Math.Abs(p.Ppm - s) < .025) ? s : null;
            facts = BandDescription(map, index) + "\n" + (ppm is double p ? PelbeTor.Core.UiText.F($"Cruce seleccionado δ {p:F4} ppm") : PelbeTor.Core.UiText.T("Banda completa"));
            candidates = PrimeKnowledge.Band(Study, map, index, ppm);
        }
        else if (selected is double peak) candidates = PrimeKnowledge.AtPeak(Scan(), peak);
        // The corpus hash is part of the fingerprint, so a changed knowledge corpus yields new
        // advice even when the selection is the same.
        return context with { Fingerprint = PrimeJson.Hash(new { context.Fingerprint, facts, candidates, PrimeKnowledge.Corpus.Sha256 }), BandFacts = facts, Candidates = candidates };
    }

    private static string BandDescription(PrimeMap map, int index)
    {
        // Censored continuous bands have no moment description; only their evidence text is shown.
        if (map.Projection.Bands[index].IsCensoredContinuous)
            return map.Projection.Bands[index].Id + " · " + map.Projection.BandEvidenceDescription(index, UiText.Language);
        return BandDescription(map, index, DistributionAnalysis.BandMoments(map, index));
    }

    private static string BandDescription(PrimeMap map, int index, SignalMoments m)
    {
        var band = map.Projection.Bands[index];
        string detail;
        if (map.Options.Mass.Model == "DOSY")
        {
            detail = UiText.F($"D pico (log): {m.Peak:G5} · D media: {m.Mean:G5} ×10⁻⁹ m²/s\n") + (m.MeanRhAngstrom is { } rh ? UiText.F($"Rh medio: {rh:G4} Å · viscosidad revisada") : UiText.T("Rh no disponible: revise la viscosidad del medio"));
        }
        else
        {
            // The PDI fallback text is chosen in this order: discrete support, then unknown
            // response basis, then not available. When a PDI exists the fallback is unused.
            var pdiText = m.ApparentPdi is { } pdi ? "" : band.Kind == "discrete" ? UiText.T("no definido para soporte discreto") : map.MolecularDistributionContract?.ResponseBasis == "unknown" ? (UiText.Language == "en" ? "unknown response; no molecular PDI" : "respuesta desconocida; sin PDI molecular") : (UiText.Language == "en" ? "not available" : "no disponible");
            detail = UiText.F($"M pico (log): {m.Peak:G5} · M media: {m.Mean:G5} Da\nPDI aparente: {m.ApparentPdi?.ToString("G4", UiText.Culture) ?? pdiText}");
            if (map.MolecularDistributionContract is { } contract)
            {
                // Each moment-profile value is multiplied by its log-axis bin width before the
                // contract moments are assigned.
                var widths = map.Projection.MomentProfile(index).Zip(DosyGaussianField.LogWidths(map.Projection.Axis), (mass, width) => mass * width).ToArray();
                var mom = PrimeDistributionContracts.AssignedMoments(contract, widths, 0);
                // Mn and Mw are shown only when both are available; otherwise only signal-response
                // moments are stated.
                detail += (UiText.Language == "en" ? "\nDeclared weighting: " : "\nPonderación declarada: ") + mom.ResponseBasis + ". " + (mom.Mn is double mn && mom.Mw is double mw ? $"Mn {mn.ToString("G5", UiText.Culture)} · Mw {mw.ToString("G5", UiText.Culture)} Da." : (UiText.Language == "en" ? "Signal-response moments only; no molecular Mn/Mw." : "Sólo momentos de respuesta de señal; sin Mn/Mw moleculares."));
            }
        }
        var support = UiText.T(map.Projection.HasAssignedSupport ? "señal asignada a la banda" : "perfil gaussiano histórico");
        return UiText.F($"BANDA GLOBAL · no es el cálculo local del pico\n{band.Id} · {map.Representation} · área de señal {band.AreaFraction:P2}\n{detail}\nMomentos de {support}, sin umbral visual. Ponderación por señal, no fracciones molares; no identifica especies. Para comparar una señal use Señal local · TRAIn / comparar.") + "\n" + map.Projection.BandEvidenceDescription(index, UiText.Language);
    }

    private void MaybeSuggest()
    {
        // Runs only when proactive advice is enabled, not muted, visible and idle, with at least 8
        // seconds since the last pop-up. Smoke-test runs never show it.
        if (Environment.GetCommandLineArgs().Contains("--smoke") || Proactive.IsChecked != true || DateTime.Now < mutedUntil || DateTime.Now - lastPopup < TimeSpan.FromSeconds(8) || !IsVisible || busy) return;
        AssistantContext context;
        try { context = CurrentContext(); } catch (Exception ex) { Status.Text = UiText.T("Consejo no disponible: ") + UiText.TranslateDisplay(ex.Message); return; }
        // The fingerprint covers the selection, band facts, candidates and corpus hash, so an
        // unchanged context shows no repeated pop-up.
        if (adviceHistory.LastOrDefault()?.Fingerprint == context.Fingerprint) return;
        adviceHistory.Add(context);
        // History keeps at most 30 contexts; the oldest is dropped first.
        if (adviceHistory.Count > 30) adviceHistory.RemoveAt(0);
        lastPopup = DateTime.Now;
        // Any earlier pop-up is closed before a new one is built, so only one advice card is open
        // at a time.
        advicePopup?.SetCurrentValue(Popup.IsOpenProperty, false);
        var panel = new StackPanel { Margin = new(16) };
        panel.Children.Add(new TextBlock { Text = "Ralvino · " + context.Selection, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        var pending = session.Study?.Alignment is null && session.AlignmentAudit?.Proposed > 0;
        var knowledgeReview = !session.Options.Calibration.UseInternalReferences && referenceCandidates.Any(c => c.Tone == "ok");
        // Pending alignment advice wins over knowledge candidates, which win over the generic
        // recommendation. At most three candidate titles are listed.
        var message = pending ? session.AlignmentAudit!.Recommendation : context.Candidates.Length > 0 ? string.Join("\n", context.Candidates.Take(3).Select(c => "• " + c.Title)) + UiText.T("\nPosibilidades documentales; consulte sus fuentes.") : context.Recommendation;
        // Long messages are cut to 480 characters plus an ellipsis to keep the fixed-width card
        // short.
        panel.Children.Add(new TextBlock { Text = message.Length > 480 ? message[..480] + "…" : message, TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 10) });
        var actions = new WrapPanel();
        // The current context is appended, duplicates by fingerprint are dropped and the list is
        // reversed, so the newest context comes first.
        var more = new Button { Content = "Ver consejo y fuentes" }; more.Click += (_, _) => StudioWindows.Ralvino(this, adviceHistory.Append(CurrentContext()).DistinctBy(c => c.Fingerprint).Reverse().ToArray(), CurrentContext().Fingerprint).ShowDialog();
        var mute = new Button { Content = "Pausar 10 min" }; mute.Click += (_, _) => { mutedUntil = DateTime.Now.AddMinutes(10); advicePopup!.IsOpen = false; };
        actions.Children.Add(more); actions.Children.Add(mute);
        panel.Children.Add(actions);
        // The source fingerprint is captured now, so the alignment window can tell whether the
        // data changed after the pop-up was shown.
#if PRIME_KNOWLEDGE_WINDOWS // PrimeAlignmentWindow/RenderPlan/NavigationPage and InternalReferenceKnowledgeWindow are another version's windows that no part defines.
        if (pending) { var source = session.AlignmentAudit!.SourceFingerprint; actions.Children.Insert(0, StudioUi.Action("Revisar / alinear…", () => { new PrimeAlignmentWindow(this, session, new RenderPlan(NavigationPage.Align, "Ver alineación pico a pico", session.AlignmentAudit!.Admissions), source).ShowDialog(); })); }
#else
        // The alignment review opens on its own handler, which re-audits the open study before showing it.
        if (pending) actions.Children.Insert(0, StudioUi.Action("Revisar / alinear…", () => Alignment_Click(this, new RoutedEventArgs())));
#endif
        // Status updates from the knowledge window are shown only while the study fingerprint
        // still matches the one captured here. This keeps a stale window from writing over the
        // status of a newly opened study.
#if PRIME_KNOWLEDGE_WINDOWS
        if (knowledgeReview) { var source = Study.Fingerprint; actions.Children.Insert(0, StudioUi.Action("Revisar patrones / calibrar…", () => { var kr = new InternalReferenceKnowledgeWindow(this, referenceCandidates, session.Study is null ? session.Options.Calibration.InternalShiftCorrectionPpm : null, session.Options.Calibration.BasisStart, session.Options.Calibration.BasisEnd, Study.Fingerprint, report => RebindReferenceCalibration(report)); var saved = new List<InternalReference>(session.Options.Calibration.ProjectStandards.Items); kr.StatusChanged += (_, text) => { if (Study.Fingerprint == source) Status.Text = text; }; kr.ProjectStandardsChanged += (_, standards) => { var capability = standards.SoftwareVersion == ProgramInformation.Version && ProjectStandardRegistry.BuiltIns.Items.Take(InternalReferenceCatalogue.BuiltInCount).Select(r => r.Name).All(standards.Items.Concat(saved).Select(r => r.Name).Contains); if (!Ask("Actualizar patrones del proyecto", capability ? $"Use el paquete {ProgramInformation.Version} y añada {standards.NewCount} patrones fijados desde el catálogo actual. Sus condiciones, incertidumbres y procedencias se guardarán en el proyecto." : $"Use el {StandardCapability(standards, What().Standards.Source)} y añada {standards.NewCount} patrones fijados. Sus condiciones, incertidumbres y procedencias se guardarán persistentemente en este proyecto.", out _)) return; session.Options.Calibration = session.Options.Calibration with { ProjectStandards = standards }; referenceCandidates = PrimeKnowledge.Candidates(session.Study, session.Options.Calibration); UpdateCalibrationSummary(); new OptionsWindow(this, What(), SaveOptions, standards).Show(); Status.Text = UiText.T(capability ? "Catálogo de patrones del proyecto actualizado en la vista activa." : "Patrones del proyecto actualizados persistentemente en la muestra activa."); }; kr.Show(); })); }
#else
        // The reference candidates are reviewed on the references page of the preparation window.
        if (knowledgeReview) actions.Children.Insert(0, StudioUi.Action("Revisar patrones / calibrar…", () => ManageReferences_Click(this, new RoutedEventArgs())));
#endif
        var card = StudioUi.Card(panel, false);
        card.Width = 500; card.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "InkBrush");
        advicePopup = new Popup { PlacementTarget = Plot, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, Child = card };
        advicePopup.IsOpen = true;
        StudioUi.Appear(card);
    }
    private void Proactive_Click(object sender, RoutedEventArgs e)
    {
        if (!ready) return;
        SavePreferences();
        if (Proactive.IsChecked != true && advicePopup is not null) advicePopup.IsOpen = false;
    }
    private void History_Click(object sender, RoutedEventArgs e) => Safe(() => StudioWindows.Ralvino(this, adviceHistory.Append(CurrentContext()).DistinctBy(c => c.Fingerprint).Reverse().ToArray(), CurrentContext().Fingerprint).ShowDialog());

    /// <summary>
    /// Edited options are applied only while quality is inspected; the finally block always
    /// restores the previous options, even when the inspection throws.
    /// </summary>
    private void Quality_Click(object sender, RoutedEventArgs e) => Safe(() => {
        var options = ReadOptions();
        var previous = session.Options;
        try { session.Options = options; AnalysisWindows.Table(this, "Prime · revisión de calidad", PrimeQuality.Inspect(session), "Revisión de programación y controles operativos; no certificación experimental. Cada advertencia indica qué revisar. No cambie tolerancias para ocultar errores.").ShowDialog(); }
        finally { session.Options = previous; }
    });

    private void Catalog_Click(object sender, RoutedEventArgs e) => Safe(() => {
        // Reading Study first makes the missing-study failure surface inside Safe before Rows[0]
        // is used.
        _ = Study;
        // The nucleus and solvent of the first row decide which catalogue regions are listed. Both
        // sides are normalised through the same key functions.
        var nucleus = StructuralRegions.NucleusKey(Study.Rows[0].Nucleus);
        var solvent = StructuralRegions.SolventKey(Study.Rows[0].Solvent);
        var regions = PrimeKnowledge.Corpus.Regions.Where(r => StructuralRegions.NucleusKey(r.Nucleus) == nucleus && StructuralRegions.SolventKey(r.Solvent) == solvent)
            .Select(r => new { Región = r.Title(UiText.Language), r.Family, r.Nucleus, r.Solvent, δ0 = r.MinPpm, δ1 = r.MaxPpm, Estado = r.Status, CondiciónPublicada = r.SourceConflict, FuenteAbierta = r.SourceId, Nota = UiText.Language == "es" ? r.CheckEs : r.CheckEn });
        AnalysisWindows.Table(this, "Prime · catálogo molecular con fuentes", regions, $"{nucleus} / {solvent}. Biblioteca documental compartida, no identificación. No hay transferencia automática de asignaciones de una resina a otra muestra. Corpus SHA-256 {PrimeKnowledge.Corpus.Sha256}.\nPara ver cita completa y condiciones, pulse la señal y abra Ralvino.").ShowDialog();
    });

    private void ReferenceCatalog_Click(object sender, RoutedEventArgs e) => Safe(() => AnalysisWindows.Table(this, "Prime · patrones y condiciones", InternalReferenceCatalogue.All.Select(r => new { r.Name, Especies = r.Identity, Solvents = string.Join(", ", r.Solvents), Partes = string.Join(", ", r.ShiftsPpm), Radio = r.RadiusAngstrom, Evidencia = UiText.Language == "es" ? r.EvidenceEs : r.EvidenceEn, Condiciones = UiText.Language == "es" ? r.ConditionsEs : r.ConditionsEn, r.LaboratoryValue }), "Un nombre o una coincidencia ppm no calibra la muestra. Seleccione la región, revise identidad y D esperada a la temperatura adquirida, y pulse Añadir región como patrón. TTMS de laboratorio y otros patrones conservan condiciones separadas. Rh necesita viscosidad revisada.").ShowDialog());
    private async void Distribution_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        var ppm = selected ?? double.NaN;
        // NaN stands for no selection, so calculation needs a finite selected shift.
        if (!double.IsFinite(ppm)) { Status.Text = "Seleccione primero una señal en el espectro."; return; }
        var config = DistributionOptions();
        if (config is null) return;
        var options = ReadOptions();
        if (!ReviewScientificConfigurationBeforeCalculation(options)) return;
        // The settings are kept before the work starts, so the next dialog opens with them even if
        // the calculation fails.
        distributionSettings = config;
        await Work("Calculando distribución de la región…", (ct, p) => Task.Run(() => {
            var r = DistributionAnalysis.Compute(session, ppm, options, config, NullProgress.Instance, ct);
            session.Distributions.Add(r);
            return Task.CompletedTask;
        }));
    }

    private AnalysisSettings? DistributionOptions()
    {
        var window = new DistributionSettingsWindow(this, distributionSettings);
        return window.ShowDialog() == true ? window.Result : null;
    }

    private void SavedRegions_Click(object sender, RoutedEventArgs e) => Safe(() => {
        if (session.Distributions.Count == 0)
        {
            // With no distributions yet, the saved single-peak fits are listed instead, or a hint
            // is shown when there are none.
            Dialogs.Text(this, "Regiones guardadas", session.Peaks.Count == 0 ? "Todavía no hay cálculos de regiones. Pulse un pico y calcule D o una distribución." : string.Join("\n\n", session.Peaks.Select(p => $"δ {p.CenterPpm:F4} ±{p.HalfWidthPpm:F4} ppm · D {p.FinalD:G6} ±{p.FinalStandardError:G3} · R² {p.R2:F5}\n{p.Note}")));
            return;
        }
        // The row index is carried in the anonymous rows so a double-click can find the matching
        // distribution.
        var w = AnalysisWindows.Table(this, "Regiones calculadas · doble clic para abrir", session.Distributions.Select((d, i) => new { Index = i, δ = d.Ppm, Borde = d.HalfWidth, Método = d.Settings.InversionMethod, D = d.DiffusionMoments.Mean, Rh = d.DiffusionMoments.MeanRhAngstrom, Residuo = d.RelativeResidual, d.Status }), "Cada resultado conserva parámetros y calibración. No se sobreescriben ajustes anteriores. Las curvas se comparan normalizadas sólo en la vista.");
        // The table window is expected to be a DockPanel that holds exactly one DataGrid; Single
        // throws otherwise.
        var grid = ((DockPanel)w.Content).Children.OfType<DataGrid>().Single();
        grid.MouseDoubleClick += (_, _) => { if (grid.SelectedItem is { } item && item.GetType().GetProperty("Index")?.GetValue(item) is int i) AnalysisWindows.Distribution(w, session.Distributions[i], session.Distributions, Study, CommitComponentRevision).ShowDialog(); };
        w.ShowDialog();
    });

    private void CommitComponentRevision(RegionDistribution revision)
    {
        revision.Validate(Study);
        // Revisions are only added and never replace an entry; a repeated identity is rejected
        // after validation.
        if (session.Distributions.Any(d => d.Id == revision.Id)) throw new InvalidOperationException("The component revision identity is already stored.");
        session.Distributions.Add(revision);
        MarkRecoveryDirty();
        ResultText.Text = (PelbeTor.Core.UiText.Language == "es" ? "Nueva revisión de componentes guardada en el proyecto; origen conservado. " : "New component revision retained in the project; source preserved. ") + revision.Id + "\n" + revision.Summary;
    }

    private async void Noise_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        // Reading Study.Root throws when no acquisition is open; that case is turned into a status
        // message.
        try { _ = Study.Root; } catch { Status.Text = "Abra una adquisición primero."; return; }
        var values = Dialogs.Fields(this, "Inspección de ruido receptor", "Esta revisión examina la cola del FID sin apodizar. No sustituye un modelo de ruido coloreado ni aprueba por sí sola la corrección.", ("experiment", "Número de experimento", Study.Rows[0].Experiment.ToString()), ("start", "Inicio relativo de cola (≥0.5)", "0.75"));
        if (values is null) return;
        await Work("Leyendo ruido receptor…", (ct, p) => Task.Run(() => session.NoiseAudit = ReceiverNoiseDiagnostics.Compute(Study.Root, Dialogs.Natural(values["experiment"]), Dialogs.Number(values["start"])), ct));
    }

    private async void FlowEncoding_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        var dlg = new OpenFileDialog { Filter = "Primeros momentos SI revisados|*.json" };
        if (Dialogs.Show(dlg, this) != true) return;
        await Work("Comprobando primeros momentos…", async (ct,p) =>
        {
            // The input comes from the pending physical input, then the stored flow request, and
            // only then is it prepared from the selection. The last path requires a selected
            // signal.
            var input = physicalInput ?? session.Flow?.Study.Request ?? PrimeConvection.Prepare(Study, selected ?? throw new InvalidOperationException("Seleccione una señal."), Dialogs.Number(HalfWidth.Text));
            var encoding = await PrimeJson.ReadAsync<FlowEncodingReview>(dlg.FileName, ct);
            var corrected = input with { Encoding = encoding };
            // The imported moments are validated before any state is replaced, so a failed import
            // leaves the earlier results in place.
            ConvectionDataService.ValidateEncoding(corrected);
            physicalInput = corrected;
            // Any earlier flow result and correction no longer match the new encoding, so they are
            // cleared and the analysis must be run again.
            session.Flow = null; session.FinalCorrection = null; session.FlowCorrectionFolder = session.FlowCorrectionReport = "";
            FlowInfo.Text = "Momentos importados. Pulse Analizar rampas para repetir el diagnóstico; el ruido y la estabilidad se comprobarán de nuevo.";
        });
    }
}
