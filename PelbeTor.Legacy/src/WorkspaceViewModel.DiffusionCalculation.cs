/*
 * Runs the diffusion workflow on the workspace's spectra and resonance points. It decides which
 * spectra feed the analysis and checks that they come from one usable acquisition group. It turns
 * the settings text into `Settings`, fits the attenuation points and derives D and, when a
 * viscosity is available, the hydrodynamic results. It also redraws the attenuation plot and adds
 * resonances. It imports a Bruker folder in the background, using a per-import cancellation source
 * so that stale progress updates are dropped. `Calculate` and `FitOnly` share the same order of
 * steps: clear old results, redraw, validate, prepare, then fit.
 */
using System.IO;
using System.Security.Principal;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using PelbeTor.Core;
using PelbeTor.Core.IO;
using PelbeTor.Core.Storage;
using PelbeTor.Desktop.Controls;
using PelbeTor.Desktop.Infrastructure;

namespace PelbeTor.Desktop;

public sealed partial class WorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Picks the spectra behind the current analysis. When the selected resonance has a ppm and
    /// there is one point per spectrum, each included point maps to the spectrum at its index. For
    /// example, with 5 spectra, 5 points and point 2 excluded, this returns 4 spectra. Otherwise
    /// the spectrum-level Included flags decide.
    /// </summary>
    List<Spectrum> AnalysisSpectra()
    {
        // The count check guards against points that no longer line up one-to-one with spectra.
        if (SelectedResonance?.Model.Ppm != null && Points.Count == Spectra.Count)
        {
            // Out-of-range indices are dropped rather than thrown on.
            return Points.Where(p => p.Included && p.Model.Index >= 0 && p.Model.Index < Spectra.Count)
                .Select(p => Spectra[p.Model.Index].Model).ToList();
        }

        return Spectra.Where(s => s.Included).Select(s => s.Model).ToList();
    }

    IReadOnlyList<AcquisitionGroup> CurrentAnalysisGroups()
    {
        // Names are compared ordinally, so names differing only in case count as different
        // spectra.
        var names = AnalysisSpectra().Select(s => s.Name).ToHashSet(StringComparer.Ordinal);
        // A group matches if any one of its spectra is in the analysis, so a partly included group
        // still counts.
        return AcquisitionGroups.Where(g => g.SpectrumNames.Any(names.Contains)).ToArray();
    }

    IReadOnlyDictionary<string, string> IncludedAcquisitionMetadata() =>
        AcquisitionGrouping.MetadataFor(AnalysisSpectra(), AcquisitionMetadata);

    void ValidateAcquisitionSelection()
    {
        // With nothing imported there is nothing to check, so the method returns without error.
        if (Spectra.Count == 0)
        {
            return;
        }

        // This check runs before the grouping checks, so older Bruker projects are rejected even
        // when groups exist.
        if (AnalysisSpectra().Any(LegacyBruker))
        {
            throw new InvalidDataException("Proyecto anterior: reimporta las carpetas Bruker para detectar adquisiciones. Los datos y decisiones se conservan; su asociación antigua no habilita el cálculo.");
        }

        // A workspace with no detected groups is not restricted to one series.
        if (AcquisitionGroups.Count == 0)
        {
            return;
        }

        var groups = CurrentAnalysisGroups();
        // More than one matching group means the included points mix series, which a single fit
        // cannot use.
        if (groups.Count > 1)
        {
            throw new InvalidDataException("Los puntos incluidos pertenecen a adquisiciones o procesados distintos. Elige una única rampa antes de calcular D.");
        }

        if (groups.Count == 0)
        {
            throw new InvalidDataException("Selecciona una rampa e incluye al menos tres puntos válidos.");
        }

        // The group may exist but still not support an attenuation fit; its status and diagnostic
        // form the message.
        if (!GroupAllowsAttenuation(groups[0]))
        {
            throw new InvalidDataException($"{AcquisitionStatus(groups[0])} {groups[0].Diagnostic}");
        }
    }

    void UpdateSpectra()
    {
        // Colours cycle by position among included spectra, so the sixth included spectrum reuses
        // the first colour (5 % 5 = 0).
        var colors = new[] { Color.FromRgb(79, 224, 208), Color.FromRgb(137, 176, 245), Color.FromRgb(181, 149, 239), Color.FromRgb(238, 189, 115), Color.FromRgb(101, 189, 217) };
        // `Ppm` is asserted non-null here; spectra without a ppm axis would fail when plotted.
        SpectrumSeries = Spectra.Where(s => s.Included).Select((s, i) => new PlotSeries
        {
            Name = s.Name, X = s.Model.Ppm!, Y = s.Model.Intensity, Color = colors[i % colors.Length], StrokeWidth = 1.2
        }).ToArray();
        Notify(nameof(SpectrumSeries));
        RefreshMonitoringSpectra();
    }

    void UpdateFitPlot()
    {
        // The plot is cleared when there are no points, when the project uses older Bruker data,
        // or when the displayed group cannot be fitted.
        if (Points.Count == 0 || AnalysisSpectra().Any(LegacyBruker) ||
            (DisplayedAcquisition is { } displayed && !GroupAllowsAttenuation(displayed)))
        {
            FitSeries = Array.Empty<PlotSeries>();
            ClearAttenuationInspectionDisplay();
            Notify(nameof(FitSeries)); return;
        }
        var normalization = SelectedResonance?.Model.NormalizationIntensity;
        // Falls back to the first point's intensity, whether or not that point is included.
        var i0 = normalization ?? Points[0].Intensity;
        // `i0` feeds a logarithm, so zero, negative or non-finite values leave the plot empty
        // instead of producing NaN.
        if (i0 <= 0 || !double.IsFinite(i0))
        {
            FitSeries = Array.Empty<PlotSeries>();
            ClearAttenuationInspectionDisplay();
            Notify(nameof(FitSeries));
            return;
        }

        // Groups that hold at least one included spectrum; only when exactly one exists are the
        // points limited to that group.
        var acquisitions = AcquisitionGroups.Where(g => g.SpectrumNames.Any(name => Spectra.Any(s => s.Included && s.Name == name))).ToArray();
        var visibleNames = acquisitions.Length == 1
            ? acquisitions[0].SpectrumNames.ToHashSet(StringComparer.Ordinal)
            : null;
        // Points need a finite coordinate and a positive, finite intensity, because their log is
        // plotted.
        var visible = Points.Where(p => double.IsFinite(AttenuationCoordinate(p.Model)) && p.Intensity > 0
                                        && double.IsFinite(p.Intensity)
                                        && (visibleNames == null
                                            || (p.Model.Index >= 0 && p.Model.Index < Spectra.Count
                                                && visibleNames.Contains(Spectra[p.Model.Index].Name))))
            .ToList();
        var series = new List<PlotSeries>();
        // Included points form the first series and excluded points the second; an empty subset
        // adds no series.
        foreach (var included in new[] { true, false })
        {
            var rows = visible.Where(p => p.Included == included).ToList();
            if (rows.Count == 0) continue;
            series.Add(new PlotSeries
            {
                Name = included ? "Incluidos" : "Excluidos",
                X = rows.Select(p => AttenuationCoordinate(p.Model)).ToArray(),
                Y = rows.Select(p => Math.Log(p.Intensity) - Math.Log(i0)).ToArray(),
                PointIndices = rows.Select(p => p.Model.Index).ToArray(),
                Color = included ? Color.FromRgb(79, 224, 208) : Color.FromRgb(213, 119, 136), Scatter = true
            });
        }

        if (Fit != null && visible.Count > 0)
        {
            // The fitted line spans the visible points, excluded ones included, using the fit's
            // intercept and slope.
            var xs = new[] { visible.Min(p => AttenuationCoordinate(p.Model)), visible.Max(p => AttenuationCoordinate(p.Model)) };
            series.Add(new PlotSeries { Name = "Ajuste", X = xs, Y = xs.Select(v => Fit.Intercept + Fit.Slope * v).ToArray(), Color = Color.FromRgb(188, 166, 255), StrokeWidth = 2 });
        }
        AppendAttenuationInspectionSeries(series);
        FitSeries = series.ToArray(); Notify(nameof(FitSeries)); Notify(nameof(SelectionText));
        Notify(nameof(AttenuationAxisLabel)); Notify(nameof(PhysicalEncodingSummary));
    }

    void ParseSettings()
    {
        // With an explicit physical b-value, the pulse and gradient fields are neither parsed nor
        // validated.
        if (!UsesExplicitPhysicalB)
        {
            Settings.Gamma = Number(GammaText, "γ");
            Settings.DeltaMilliseconds = Number(DeltaText, "δ");
            Settings.BigDeltaMilliseconds = Number(BigDeltaText, "Δ");
            Settings.BppGapMilliseconds = Number(GapText, "separación BPP");
            Settings.GradientTeslaPerMeter = Number(GradientText, "G máximo");
        }
        Settings.TemperatureKelvin = Number(TemperatureText, "temperatura");
        // A blank viscosity becomes 0 rather than raising a parse error.
        Settings.ViscosityMilliPascalSeconds = string.IsNullOrWhiteSpace(ViscosityText) ? 0 : Number(ViscosityText, "viscosidad");
        Settings.AspectP = Number(AspectPText, "P");
        // Q is parsed only when the resonance carries no shape recommendation.
        if (SelectedResonance?.Model.ShapeRecommendation == null)
        {
            Settings.AspectQ = Number(AspectQText, "Q");
        }
        Settings.SolventRadiusAngstrom = Number(SolventRadiusText, "radio del disolvente");
        if (Settings.UseReference)
        {
            // D is entered in units of 10⁻⁹ m²/s, so an entry of 2.3 becomes 2.3e-9.
            Settings.ReferenceDiffusion = Number(ReferenceDiffusionText, "D patrón") * 1e-9;
            Settings.ReferenceSlope = Number(ReferenceSlopeText, "pendiente patrón");
        }
        // A catalog viscosity equation overrides the typed value. The result is scaled by 1000, so
        // 0.00089 becomes 0.89, and it is written back to the text box.
        if (AppliedCatalog.TryGetValue("Viscosity", out var viscosityCatalog) && viscosityCatalog.ViscosityEquation != 0)
        {
            Settings.ViscosityMilliPascalSeconds = LocalLibrary.CalculateViscosity(viscosityCatalog, Settings.TemperatureKelvin) * 1000;
            input["ViscosityText"] = F(Settings.ViscosityMilliPascalSeconds, "G12");
            Notify(nameof(ViscosityText));
        }

        if (!UsesExplicitPhysicalB)
        {
            ValidateGradientConversionScale();
        }
        // Assistance settings and viscosity resolution run last, after every numeric field has
        // been read.
        ParseAssistanceSettings();
        ResolveSelectedViscosity();
    }

    public void Calculate()
    {
        // Runs before the edit scope opens.
        EnsureExchangeReviewed();
        using var edit = BeginScientificEdit("Cálculo de la resonancia");
        try
        {
            // Results are cleared and redrawn first, so a failure in any later step leaves no
            // stale fit or D on screen.
            Fit = null; Diffusion = null; Hydro = null; MicroSeries = Array.Empty<PlotSeries>();
            UpdateFitPlot(); NotifyResults();
            ValidatePhysicalReviewForCalculation();
            PreparePhysicalPointCoordinates();
            // Validation of the selection comes before settings parsing, so a bad selection is
            // reported ahead of any bad number.
            ValidateAcquisitionSelection();
            ParseSettings();
            PrepareSelectedInternalReference();
            PrepareNoiseSelection(SelectedResonance!.Model, false);
            var fit = ScientificEngine.Fit(Points.Select(p => p.Model).ToList(), SelectedResonance?.Model.NormalizationIntensity);
            var diffusion = ApplyDiffusionCorrections(ScientificEngine.CalculateDiffusion(fit, Settings), SelectedResonance!.Model);
            var hydroSettings = HydrodynamicSettings(diffusion);
            // Q comes from the resonance's shape settings, overriding the value parsed into
            // `Settings`.
            hydroSettings.AspectQ = ShapeSettings(SelectedResonance.Model).AspectQ;
            // Hydrodynamics are skipped when viscosity is not positive; D and the fit are still
            // stored.
            var hydro = hydroSettings.ViscosityMilliPascalSeconds > 0
                ? ScientificEngine.CalculateHydrodynamics(diffusion.Diffusion, hydroSettings)
                : null;
            Fit = fit; Diffusion = diffusion; Hydro = hydro;
            StoreCalculation(SelectedResonance.Model, fit, diffusion, hydro, hydroSettings);
            // Each model becomes two scatter points: the viscosity contribution at x = 0.5 and the
            // shape correction at x = 1.5.
            MicroSeries = Hydro == null ? Array.Empty<PlotSeries>() : new[] { Hydro.Wirtz, Hydro.Chen }.Select((m, i) => new PlotSeries { Name = m.Model, X = new[] { 0.5d, 1.5d }, Y = new[] { m.ViscosityContribution, m.ShapeCorrection }, Scatter = true, Color = i == 0 ? Color.FromRgb(79, 224, 208) : Color.FromRgb(238, 189, 115) }).ToArray();
            UpdateFitPlot(); NotifyResults(); RefreshAnnotations(); MarkDirty();
            Status = $"{Diffusion.Method} · D = {DiffusionText} ×10⁻⁹ m²/s · {Fit.Count} puntos · R² = {F(Fit.RSquared, "F5")}. Parámetros y correcciones conservados en el proyecto y el informe." +
                (Hydro == null ? " Rh, forma y masa pendientes: introduce la viscosidad documentada de la muestra para esos modelos. D y su ajuste se conservan." : "");
            RefreshAssistance();
            InspectAttenuationWhenShown();
        }
        catch (Exception ex)
        {
            // The failure is recorded on the resonance before the exception leaves.
            if (SelectedResonance != null)
            {
                StoreCalculationFailure(SelectedResonance.Model, ex.Message);
            }

            RefreshAnnotations();
            // An `ArgumentException` is rewrapped only when the explanation adds something,
            // keeping the original as inner exception.
            if (ex is ArgumentException && SelectedResonance != null)
            {
                var explanation = DescribeCalculationError(SelectedResonance.Model, ex.Message);
                if (explanation != ex.Message)
                {
                    throw new ArgumentException(explanation, ex);
                }
            }
            // A bare `throw` keeps the original stack trace.
            throw;
        }
    }

    /// <summary>
    /// Returns true only when a calculation actually ran.
    /// </summary>
    public bool CalculateWithSelection()
    {
        if (NeedsAcquisitionSelection)
        {
            // A null choice, meaning the dialog was cancelled or no handler is set, leaves the
            // project unchanged.
            var chosen = ChooseAcquisitionGroup?.Invoke(AcquisitionGroups.ToList());
            if (chosen == null)
            {
                Status = "Elige una serie para continuar. Puedes conservar todas las resonancias y cancelar sin cambiar el proyecto.";
                return false;
            }
            // The choice is looked up again by key in the live list, so a stale or foreign group
            // object is never applied.
            var group = AcquisitionGroups.FirstOrDefault(g => g.Key == chosen.Key);
            if (group == null || !GroupAllowsAttenuation(group))
            {
                throw new InvalidDataException("Elige una serie con al menos tres espectros para ajustar la difusión.");
            }
            SelectedAcquisitionGroup = group;
            ApplyAcquisitionGroup();
            // After choosing, the user is moved to the diffusion section to review parameters; no
            // calculation happens on this call.
            Section = 1;
            Status = $"Serie elegida: {group.Label}. Revisa los parámetros de difusión y pulsa Calcular D; tus resonancias y exclusiones se conservan.";
            return false;
        }
        Calculate();
        return true;
    }

    /// <summary>
    /// Does the same preparation as `Calculate` but skips settings parsing and derivation of D.
    /// Failures propagate without a stored failure record.
    /// </summary>
    public void FitOnly()
    {
        EnsureExchangeReviewed();
        using var edit = BeginScientificEdit("Ajuste de la resonancia");
        Fit = null; Diffusion = null; Hydro = null; MicroSeries = Array.Empty<PlotSeries>();
        UpdateFitPlot(); NotifyResults();
        ValidatePhysicalReviewForCalculation();
        PreparePhysicalPointCoordinates();
        ValidateAcquisitionSelection();
        PrepareSelectedInternalReference();
        PrepareNoiseSelection(SelectedResonance!.Model, false);
        Fit = ScientificEngine.Fit(Points.Select(p => p.Model).ToList(), SelectedResonance?.Model.NormalizationIntensity);
        UpdateFitPlot(); NotifyResults();
        Status = "Recta ajustada. Revisa la adquisición y la calibración para calcular D y el tamaño.";
        InspectAttenuationWhenShown();
    }

    public void AddResonance(double ppm)
    {
        if (Spectra.Count == 0)
        {
            throw new InvalidOperationException("Importa espectros para seleccionar una resonancia.");
        }

        // The trace is extracted from every spectrum, including excluded ones, so point indices
        // match spectrum indices.
        var trace = ScientificEngine.ExtractTrace(Spectra.Select(s => s.Model).ToList(), new Resonance
        {
            Name = $"Señal {Resonances.Count + 1}", Ppm = ppm
        });
        CommitResonance(ppm, trace);
    }

    public async Task AddResonanceAsync(double ppm)
    {
        // Unlike `ImportBrukerAsync`, a busy workspace makes this call a silent no-op.
        if (Busy) return;
        if (Spectra.Count == 0)
        {
            throw new InvalidOperationException("Importa espectros para seleccionar una resonancia.");
        }
        // The spectrum list is copied on the calling thread, so the background extraction reads a
        // fixed list.
        var spectra = Spectra.Select(s => s.Model).ToList();
        SetBusy(true);
        Status = $"Extrayendo la resonancia {F(ppm, "F4")} ppm en {spectra.Count} espectros…";
        try
        {
            var trace = await Task.Run(() => ScientificEngine.ExtractTrace(spectra, new Resonance { Ppm = ppm }));
            // Committing happens after the await, back on the caller's context; the finally block
            // clears Busy even if extraction fails.
            CommitResonance(ppm, trace);
        }
        finally { SetBusy(false); }
    }

    void CommitResonance(double ppm, List<DataPoint> trace)
    {
        using var edit = BeginScientificEdit("Añadir resonancia");
        // The label uses the current count plus one, and the resonance starts with no user
        // exclusions.
        var row = new ResonanceRow(new TraceState
        {
            Name = $"Señal {Resonances.Count + 1}", Ppm = ppm,
            Points = trace, UserExcludedIndices = new HashSet<int>()
        });
        Resonances.Add(row); SelectedResonance = row;
        RefreshAnnotations(); MarkDirty();
        Status = $"Resonancia {F(ppm, "F4")} ppm añadida. Abre Difusión y revisa los parámetros.";
    }

    bool ConfirmReplace()
    {
        if (!IsDirty) return true;
        // Yes saves and only then replaces the workspace. No deliberately discards
        // the current workspace at the import boundary; Cancel stops the action.
        var answer = System.Windows.MessageBox.Show("¿Guardar los cambios antes de abrir otro proyecto?\nSí: guardar. No: descartar al completar la nueva carga. Cancelar: continuar con el proyecto actual.",
            "PelbeTor", System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question);
        // Yes replaces the workspace only if `Save` succeeds; Cancel or a failed save keeps the
        // current project.
        return answer == System.Windows.MessageBoxResult.No || (answer == System.Windows.MessageBoxResult.Yes && Save());
    }

    async Task ImportBruker()
    {
        var dialog = new OpenFolderDialog { Title = "Carpeta de experimentos Bruker", Multiselect = false };
        // The folder is chosen before confirmation, so cancelling either dialog leaves everything
        // untouched.
        if (dialog.ShowDialog() != true || !ConfirmReplace()) return;
        await GuardAsync(() => ImportBrukerAsync(dialog.FolderName));
    }

    public async Task ImportBrukerAsync(
        string folder,
        CancellationToken cancellationToken = default,
        IProgress<BrukerImportProgress> progressObserver = null)
    {
        // Rejects overlapping operations instead of queueing them.
        if (Busy) throw new InvalidOperationException("Espera a que termine la operación actual.");
        // Normalises the path, e.g. `C:\data\exp\` becomes `C:\data\exp`, so `GetFileName` yields
        // `exp` as the project name.
        var importFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var previousProject = ProjectName;
        var importApplied = false;
        // Linked so that both the caller's token and this import's own source cancel the work.
        using var importCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Marks this import as the current one; progress callbacks compare against it.
        activeImportCancellation = importCancellation;
        ImportProgressPercent = 0;
        ImportProgressText = "Buscando datos procesados…";
        BeginBrukerImportReport(importFolder);
        NotifyImportProgress();
        SetBusy(true);
        Status = $"Leyendo {importFolder} y comprobando sus archivos…";
        try
        {
            // The options are cloned, so changes made during the import do not affect this run.
            var options = Clone(ImportOptions);
            // Captured post-to-UI-thread callbacks must remain attached to their
            // own operation. After cancellation or a newer import starts, their
            // scheduled updates are ignored rather than writing into the
            // current workspace.
            var progress = new Progress<BrukerImportProgress>(update =>
            {
                if (!ReferenceEquals(activeImportCancellation, importCancellation))
                    return;
                ImportProgressPercent = update.Percent;
                ImportProgressText = $"{update.Stage} · {update.Completed}/{update.Total}";
                NotifyImportProgress();
            });
            var progressReporter = new ImportProgressForwarder(progress, progressObserver);
            var result = await Task.Run(
                () => BrukerImporter.Import(importFolder, options, importCancellation.Token, progressReporter),
                importCancellation.Token);
            // Catches a cancellation that arrives after the importer has already returned.
            importCancellation.Token.ThrowIfCancellationRequested();
            // An import with no spectra fails with the importer's diagnostics and is handled as
            // not applied.
            if (result.Spectra.Count == 0) throw new InvalidDataException(BrukerDiagnosticText(result));
            var loaded = new WorkspaceState
            {
                CreatedEngineVersion = ApplicationVersion,
                ProjectName = Path.GetFileName(importFolder),
                DataKind = "Datos importados · Bruker",
                AcquisitionAssociationVersion = 1,
                Spectra = result.Spectra,
                Provenance = result.Provenance,
                AcquisitionMetadata = result.Metadata,
                Diagnostics = $"Carpeta seleccionada: {importFolder}\n{BrukerDiagnosticText(result)}\n{string.Join("\n", result.Metadata.Select(m => $"{m.Key}: {m.Value}"))}"
            };
            // From here on the new data is in the workspace; later failures keep it and only add a
            // note.
            LoadState(loaded, newAcquisitions: true);
            importApplied = true;
            SourceSummary = importFolder;
            CompleteBrukerImportReport(result);
            var groups = CurrentAnalysisGroups();
            // Parameter suggestions apply only when exactly one fit-capable group is in the
            // analysis.
            if (groups.Count == 1 && GroupAllowsAttenuation(groups[0]))
            {
                ApplyAcquisitionParameterSuggestions(groups[0]);
            }
            MarkDirty();
            Status = $"{ProjectName}: {LastBrukerImportSummary}. Revisa gradientes, núcleo y tiempos; selecciona las resonancias.";
        }
        catch (OperationCanceledException)
        {
            // Restores the report state for an uncommitted import, then rethrows the original
            // cancellation.
            FinishBrukerImportWithoutCommit("Cancelada", previousProject, "La importación no se ha aplicado.");
            Status = LastBrukerImportDetails;
            throw;
        }
        catch (Exception ex)
        {
            if (!importApplied)
            {
                FinishBrukerImportWithoutCommit("Fallida", previousProject, ex.Message);
            }
            else
            {
                // The data stays loaded, and the preparation error is appended to the report.
                LastBrukerImportDetails += $"\nLos espectros se han cargado; la preparación de parámetros requiere revisión: {ex.Message}";
            }
            Status = LastBrukerImportDetails;
            // Failures reach the caller as `InvalidDataException` carrying the full report, with
            // the cause kept as inner exception.
            throw new InvalidDataException(LastBrukerImportDetails, ex);
        }
        finally
        {
            // Clearing the field makes any late progress callback fail the reference check and do
            // nothing.
            activeImportCancellation = null;
            NotifyImportProgress();
            SetBusy(false);
        }
    }
}
