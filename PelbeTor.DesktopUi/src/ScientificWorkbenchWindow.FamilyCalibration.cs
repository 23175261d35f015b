/*
 * Builds a WPF expander panel for a v2 family calibration profile and turns its inputs back into a
 * FamilyCalibrationRequest. The panel holds text fields, an editable table of reference rows, an
 * advanced covariance editor and numbered freeze, fit and apply buttons. Every input edit calls
 * InvalidateFamilyFit, which clears familyPartition, familyProfile and frozenFamilyRequestHash and
 * then cascades to InvalidateFamilyApplication, so any change forces the numbered steps to be
 * redone in order. ReadFamilyRequest copies familyDraft with `with` and overlays the current
 * field, table and covariance values, so familyDraft must already be set before it runs.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using Microsoft.Win32;

namespace PelbeTor.DesktopUi;

public sealed partial class ScientificWorkbenchWindow : Window
{
    /// <summary>
    /// Fills the host with one expanded section. Sample-condition fields added after the fit
    /// buttons only invalidate the application step, while every earlier input invalidates the
    /// whole fit.
    /// </summary>
    private void BuildFamilyV2(StackPanel host)
    {
        var panel = new StackPanel { Margin = new Thickness(8) };
        host.Children.Add(new Expander
        {
            Header = L("Perfil v2 · errores de D/M, dominio y aplicación molecular", "v2 profile · D/M errors, domain and molecular application"),
            Content = panel,
            IsExpanded = true
        });
        panel.Children.Add(Text(L("El OLS superior es histórico y separado. Aquí se congela primero la partición por preparación/lote; se ajusta con errores en ambas coordenadas y covarianzas documentadas. Desconocido no significa cero.",
            "The OLS panel above is historical and separate. Freeze the preparation/lot split first; fit with errors in both coordinates and documented covariances. Unknown does not mean zero.")));

        var actions = new WrapPanel();
        panel.Children.Add(actions);
        actions.Children.Add(Action(L("Cargar entrada JSON…", "Load input JSON…"), () =>
        {
            // FamilyOpen returns the file's text rather than its path, so `path` holds JSON that
            // is deserialized directly; a JSON null result throws instead of configuring an empty
            // request.
            var path = FamilyOpen();
            if (path is not null)
                ConfigureFamilyInput(JsonSerializer.Deserialize<FamilyCalibrationRequest>(path, JsonDefaults.Options) ?? throw new InvalidDataException("Empty request."));
        }));
        actions.Children.Add(Action(L("Ejemplo SINTÉTICO", "SYNTHETIC example"), () => ConfigureFamilyInput(FamilyCalibrationExamples.Request())));
        actions.Children.Add(Action(L("Importar perfil verificado…", "Import verified profile…"), () =>
        {
            var path = FamilyOpen();
            // The imported profile is likewise passed on as file text, not as a file name.
            if (path is not null) TestImportFamilyProfile(path);
        }));
        actions.Children.Add(AsyncAction(L("Exportar perfil + SHA-256…", "Export profile + SHA-256…"), async () =>
        {
            // Snapshot fails when no profile exists, including after any edit has cleared
            // familyProfile through InvalidateFamilyFit. It is validated before the save dialog
            // opens, so an invalid profile never reaches the file dialog.
            var snapshot = familyProfile?.Snapshot() ?? throw new InvalidOperationException("Fit or import a profile first.");
            snapshot.Validate();
            // The suggested file name embeds the snapshot revision, for example
            // family-profile-3.json when Revision is 3.
            var dialog = new SaveFileDialog { Filter = "Family profile JSON|*.json", FileName = "family-profile-" + snapshot.Revision + ".json" };
            // Writing happens only when the dialog returns true and runs through Run, which
            // supplies the cancellation token.
            if (ShowFileDialog(dialog) == true) await Run(token => TraceabilityService.WriteJsonAndHashAsync(dialog.FileName, snapshot, token));
        }));

        // Each tuple is (field key, Spanish label, English label, default text). FamilyText and
        // ReadFamilyRequest later read these same keys from `fields`, so renaming a key here
        // breaks them.
        foreach (var item in new[]
        {
            ("fvFamily", "Familia", "Family", ""),
            ("fvArchitecture", "Arquitectura", "Architecture", ""),
            ("fvSolvent", "Disolvente", "Solvent", ""),
            ("fvSignal", "Señal / región / núcleo", "Signal / region / nucleus", ""),
            ("fvInstrument", "Instrumento / sonda", "Instrument / probe", ""),
            ("fvProtocol", "Protocolo y eje D (medido o corregido)", "Protocol and D axis (measured or corrected)", ""),
            ("fvDUnit", "Unidad D: 1e-9 m2/s, m2/s o cm2/s", "D unit: 1e-9 m2/s, m2/s or cm2/s", "1e-9 m2/s"),
            ("fvMUnit", "Unidad M: Da, g/mol, kDa, kg/mol", "M unit: Da, g/mol, kDa, kg/mol", "Da"),
            ("fvCUnit", "Unidad concentración", "Concentration unit", "mg/mg"),
            ("fvMassKind", "Referencia M: Mn, Mw, modal, nominal, monodisperse", "M reference: Mn, Mw, modal, nominal, monodisperse", ""),
            ("fvMassMethod", "Método y fuente de masas de referencia", "Reference-mass method and source", ""),
            ("fvProvenance", "Procedencia documentada", "Documented provenance", ""),
            ("fvOrigin", "Origen: experimental, synthetic, historical", "Origin: experimental, synthetic, historical", "experimental"),
            ("fvArchitectureEvidence", "Evidencia específica de arquitectura (opcional)", "Architecture-specific evidence (optional)", ""),
            ("fvPartitionEvidence", "Partición ANTES del ajuste: justificación", "Split BEFORE fitting: justification", ""),
            ("fvCovEvidence", "Fuente / revisión de covarianzas", "Covariance source / review", ""),
            ("fvDomainEvidence", "Origen de los límites del dominio", "Domain-limit source", ""),
            ("fvDMin", "Dominio D mínimo", "Minimum domain D", ""),
            ("fvDMax", "Dominio D máximo", "Maximum domain D", ""),
            ("fvMMin", "Dominio M mínimo", "Minimum domain M", ""),
            ("fvMMax", "Dominio M máximo", "Maximum domain M", ""),
            ("fvTMin", "T mínima / K", "Minimum T / K", ""),
            ("fvTMax", "T máxima / K", "Maximum T / K", ""),
            ("fvCMin", "C mínima", "Minimum C", ""),
            ("fvCMax", "C máxima", "Maximum C", "")
        })
            Field(panel, item.Item1, L(item.Item2, item.Item3), item.Item4).TextChanged += (_, _) => InvalidateFamilyFit();

        panel.Children.Add(Text(L("Una fila por referencia; roles training / validation / external. No mezcle preparaciones o lotes entre roles. u es estándar k=1, en las unidades de la columna correspondiente. La masa de referencia debe ser del tipo declarado, no se confunde Mn con Mw.",
            "One row per reference; roles training / validation / external. Do not mix preparations or lots across roles. u is standard k=1 in the corresponding column units. Reference masses must have the declared meaning; Mn is not Mw.")));
        // uD and uM are read with MaybeNumeric, so their values can stay null, which the diagonal
        // builder treats as undocumented uncertainty rather than zero.
        familySamples = Editable(panel,
            ("Id", typeof(string)), ("PreparationId", typeof(string)), ("LotId", typeof(string)), ("Role", typeof(string)),
            ("D", typeof(double)), ("Mass", typeof(double)), ("uD", typeof(double)), ("uM", typeof(double)),
            ("TemperatureK", typeof(double)), ("Concentration", typeof(double)),
            ("DEvidence", typeof(string)), ("MassEvidence", typeof(string)), ("Provenance", typeof(string)));
        // Row edits and row deletions both invalidate the fit, so removing a reference cannot
        // leave a stale partition or profile.
        familySamples.Table.RowChanged += (_, _) => InvalidateFamilyFit();
        familySamples.Table.RowDeleted += (_, _) => InvalidateFamilyFit();
        var advanced = new StackPanel();
        panel.Children.Add(new Expander { Header = L("Avanzado · matriz completa y algoritmo", "Advanced · full covariance and algorithm"), Content = advanced });
        advanced.Children.Add(Text(L("Matriz JSON 2N×2N: [log10(M1)…log10(MN), log10(D1)…log10(DN)]. Conserve correlaciones compartidas. Vacía significa desconocida. Sólo cree una diagonal si ha revisado y documentado independencia: u(log10 z)=u(z)/(z ln10). Parámetros estándar; edite sólo cuando proceda.",
            "JSON 2N×2N matrix: [log10(M1)…log10(MN), log10(D1)…log10(DN)]. Preserve shared correlations. Empty means unknown. Create a diagonal only after reviewed and documented independence: u(log10 z)=u(z)/(z ln10). Standard parameters; edit only when needed.")));
        advanced.Children.Add(familyCovariance);
        familyCovarianceReviewed.Content = L("He revisado covarianzas / independencia y sus fuentes", "I reviewed covariances / independence and their sources");
        advanced.Children.Add(familyCovarianceReviewed);
        // The covariance text and both checkbox transitions invalidate the fit, so ticking or
        // unticking the review also discards an existing profile.
        familyCovariance.TextChanged += (_, _) => InvalidateFamilyFit();
        familyCovarianceReviewed.Checked += (_, _) => InvalidateFamilyFit();
        familyCovarianceReviewed.Unchecked += (_, _) => InvalidateFamilyFit();
        familyIndependentErrors.Content = L("He revisado la independencia entre TODAS las referencias y entre D y M", "I reviewed independence between ALL references and between D and M");
        advanced.Children.Add(familyIndependentErrors);
        advanced.Children.Add(Action(L("Crear covarianza diagonal con independencia documentada", "Create diagonal covariance with documented independence"), () =>
        {
            // Requires the independence checkbox and at least 15 characters of trimmed covariance
            // evidence before any diagonal is generated.
            if (!(familyIndependentErrors.IsChecked ?? false) || FamilyText("fvCovEvidence").Length < 15)
                throw new InvalidOperationException("Review independence and document its source (at least 15 characters). Shared standard errors require a full matrix instead.");
            // ReadFamilyRequest dereferences familyDraft with `!`, so this action needs input
            // loaded first.
            var samples = ReadFamilyRequest().Samples;
            var n = samples.Length;
            // Accepts 4 to 128 references inclusive, each with positive D and Mass and both
            // uncertainties present; a null uncertainty rejects the whole set.
            if (n is < 4 or > 128 || samples.Any(s => s.D <= 0 || s.Mass <= 0 || s.DStandardUncertainty is null || s.MassStandardUncertainty is null))
                throw new InvalidOperationException("4–128 references, positive D/M and documented uncertainties required; unknown is not zero.");
            // Builds the 2N diagonal variances in the documented order: the N mass entries first,
            // then the N D entries. Each entry is (u/z/ln10)², for example uM=500 at M=10000 gives
            // 0.05/2.302585 ≈ 0.021715, whose square is about 4.715e-4.
            var variance = samples.Select(s => Math.Pow(s.MassStandardUncertainty!.Value / s.Mass / Math.Log(10.0), 2)).Concat(samples.Select(s => Math.Pow(s.DStandardUncertainty!.Value / s.D / Math.Log(10.0), 2))).ToArray();
            // Serializes a full 2N×2N jagged array with the variances on the diagonal and zeros
            // elsewhere. Setting the text raises TextChanged, so any existing fit is invalidated.
            familyCovariance.Text = JsonSerializer.Serialize(Enumerable.Range(0, 2 * n).Select(i => Enumerable.Range(0, 2 * n).Select(j => i == j ? variance[i] : 0.0).ToArray()).ToArray(), JsonDefaults.Options);
            // Appends, rather than replaces, a note to the existing covariance evidence; this edit
            // also invalidates the fit.
            fields["fvCovEvidence"].Text += " · Explicitly reviewed independent D/M and reference errors; generated first-order log diagonal.";
            // Marking the review checkbox last fires Checked, and so InvalidateFamilyFit, one
            // final time after the matrix and evidence are in place.
            familyCovarianceReviewed.IsChecked = true;
        }));
        // Fit options start at a slope range of -10 to -0.00001, both negative, with at most 300
        // iterations and a relative tolerance of 1e-10; ReadFamilyRequest parses them with Value
        // and Integer.
        Field(advanced, "fvMinSlope", L("Pendiente mínima", "Minimum slope"), "-10").TextChanged += (_, _) => InvalidateFamilyFit();
        Field(advanced, "fvMaxSlope", L("Pendiente máxima", "Maximum slope"), "-0.00001").TextChanged += (_, _) => InvalidateFamilyFit();
        Field(advanced, "fvIterations", L("Máximo iteraciones", "Maximum iterations"), "300").TextChanged += (_, _) => InvalidateFamilyFit();
        Field(advanced, "fvTolerance", L("Tolerancia relativa", "Relative tolerance"), "1e-10").TextChanged += (_, _) => InvalidateFamilyFit();

        var freeze = Action(L("1 · Congelar partición por preparación / lote", "1 · Freeze preparation / lot split"), TestFreezeFamilyPartition);
        freeze.Name = "FamilyFreezeButton";
        panel.Children.Add(freeze);
        var fit = AsyncAction(L("2 · Ajustar perfil v2", "2 · Fit v2 profile"), TestFitFamilyCalibration);
        fit.Name = "FamilyFitButton";
        panel.Children.Add(fit);
        panel.Children.Add(familyCalibrationStatus);

        panel.Children.Add(Text(L("3 · Aplicar al flujo molecular de una señal vinculada", "3 · Apply to a linked signal's molecular workflow"), 18, true));
        panel.Children.Add(Text(L("Primero calcule una comparación en Fiabilidad. La distribución completa y sus límites deben estar dentro del perfil; reduzca la malla si procede. Los valores D ya incluyen fPatrón × fT una vez. Confirme las condiciones de la muestra, no las deduzca del nombre de la resina.",
            "First calculate a Reliability comparison. The complete distribution and its bounds must be within the profile; narrow the grid if appropriate. D already includes fReference × fT once. Confirm sample conditions; do not infer them from the resin name.")));
        // Each tuple is (field key, Spanish label, English label); these sample-side fields start
        // empty and only invalidate the molecular application, leaving the fitted profile intact.
        foreach (var item in new[] { ("faFamily", "Familia de muestra", "Sample family"), ("faArchitecture", "Arquitectura de muestra", "Sample architecture"),
            ("faSolvent", "Disolvente de muestra", "Sample solvent"), ("faSignal", "Señal de muestra", "Sample signal"),
            ("faInstrument", "Instrumento de muestra", "Sample instrument"), ("faProtocol", "Protocolo de muestra / eje D", "Sample protocol / D axis"),
            ("faT", "T de salida / K", "Output T / K"), ("faC", "Concentración muestra", "Sample concentration"),
            ("faCUnit", "Unidad concentración muestra", "Sample concentration unit"), ("faMassKind", "Significado de la referencia M", "M reference meaning"),
            ("faEvidence", "Condiciones y compatibilidad revisadas", "Reviewed conditions and compatibility"), ("faResponseEvidence", "Fuente de ponderación de respuesta", "Response-weighting source") })
            Field(panel, item.Item1, L(item.Item2, item.Item3), "").TextChanged += (_, _) => InvalidateFamilyApplication();
        panel.Children.Add(Action(L("Actualizar lista de inversiones calculadas", "Refresh completed inversion list"), RefreshFamilyMethods));
        panel.Children.Add(familyMethod);
        panel.Children.Add(Text(L("Ponderación de respuesta: desconocida / numérica / másica / masa asumida", "Response weighting: unknown / number / mass / assumed mass")));
        panel.Children.Add(familyResponse);
        // Changing the chosen inversion or the response weighting discards any pending molecular
        // revision.
        familyMethod.SelectionChanged += (_, _) => InvalidateFamilyApplication();
        familyResponse.SelectionChanged += (_, _) => InvalidateFamilyApplication();
        var apply = AsyncAction(L("Aplicar perfil · NUEVA revisión molecular", "Apply profile · NEW molecular revision"), TestApplyFamilyMolecular);
        apply.Name = "FamilyApplyButton";
        panel.Children.Add(apply);
        panel.Children.Add(familyMolecularStatus);
    }

    /// <summary>
    /// Returns null when the dialog is cancelled. Otherwise it returns the whole file as text,
    /// checking size first so files over 32 MiB (33,554,432 bytes) throw before anything is read.
    /// </summary>
    private string? FamilyOpen()
    {
        var dialog = new OpenFileDialog { Filter = "Family JSON|*.json" };
        if (ShowFileDialog(dialog) != true) return null;
        if (new FileInfo(dialog.FileName).Length > 32L * 1024 * 1024) throw new InvalidDataException("Family JSON exceeds 32 MiB.");
        return File.ReadAllText(dialog.FileName);
    }

    /// <summary>
    /// Clears lastResult only when it holds a FamilyMolecularRevision, so other result kinds
    /// survive. It also empties the molecular status and calls InvalidatePendingReview.
    /// </summary>
    private void InvalidateFamilyApplication()
    {
        if (lastResult is FamilyMolecularRevision) lastResult = null;
        familyMolecularStatus.Text = "";
        InvalidatePendingReview();
    }

    /// <summary>
    /// Resets the whole fit chain: the partition, the profile and the frozen request hash. It drops
    /// lastResult when it is a profile or a revision and then runs the application invalidation
    /// too, so the freeze and fit steps must be repeated.
    /// </summary>
    private void InvalidateFamilyFit()
    {
        familyPartition = null;
        familyProfile = null;
        frozenFamilyRequestHash = "";
        if (lastResult is FamilyCalibrationProfile or FamilyMolecularRevision) lastResult = null;
        InvalidateFamilyApplication();
        familyCalibrationStatus.Text = L("Entrada editada: congele la partición y ajuste de nuevo.", "Input edited: freeze the split and fit again.");
    }

    /// <summary>
    /// Values are trimmed, so whitespace-only input reads as empty and the 15-character evidence
    /// check counts trimmed length.
    /// </summary>
    private string FamilyText(string key) => fields[key].Text.Trim();

    /// <summary>
    /// Produces the request from current UI state on each call. Any metadata or request members not
    /// assigned here keep their values from familyDraft through `with`.
    /// </summary>
    private FamilyCalibrationRequest ReadFamilyRequest()
    {
        var metadata = familyDraft!.Metadata with
        {
            Family = FamilyText("fvFamily"),
            Architecture = FamilyText("fvArchitecture"),
            Solvent = FamilyText("fvSolvent"),
            Signal = FamilyText("fvSignal"),
            Instrument = FamilyText("fvInstrument"),
            Protocol = FamilyText("fvProtocol"),
            DiffusionUnit = FamilyText("fvDUnit"),
            MassUnit = FamilyText("fvMUnit"),
            ConcentrationUnit = FamilyText("fvCUnit"),
            MassReferenceKind = FamilyText("fvMassKind"),
            MassReferenceMethod = FamilyText("fvMassMethod"),
            Provenance = FamilyText("fvProvenance"),
            Origin = FamilyText("fvOrigin"),
            ArchitectureSpecificEvidence = FamilyText("fvArchitectureEvidence")
        };
        // The domain is built fresh from the eight limit fields plus evidence rather than copied
        // from the draft, so any other domain members take their defaults.
        var domain = new FamilyCalibrationDomain
        {
            MinimumD = Value("fvDMin"), MaximumD = Value("fvDMax"),
            MinimumMass = Value("fvMMin"), MaximumMass = Value("fvMMax"),
            MinimumTemperatureK = Value("fvTMin"), MaximumTemperatureK = Value("fvTMax"),
            MinimumConcentration = Value("fvCMin"), MaximumConcentration = Value("fvCMax"),
            Evidence = FamilyText("fvDomainEvidence")
        };
        // Only rows returned by Committed become measurements. D, Mass, temperature and
        // concentration use Numeric, while the two uncertainties may be null.
        var samples = Committed(familySamples.Table, familySamples.Grid).Select(r => new FamilyCalibrationMeasurement
        {
            Id = Cell(r, "Id"), PreparationId = Cell(r, "PreparationId"), LotId = Cell(r, "LotId"), Role = Cell(r, "Role"),
            D = Numeric(r, "D"), Mass = Numeric(r, "Mass"),
            DStandardUncertainty = MaybeNumeric(r, "uD"), MassStandardUncertainty = MaybeNumeric(r, "uM"),
            TemperatureK = Numeric(r, "TemperatureK"), Concentration = Numeric(r, "Concentration"),
            DEvidence = Cell(r, "DEvidence"), MassEvidence = Cell(r, "MassEvidence"), Provenance = Cell(r, "Provenance")
        }).ToArray();
        // A blank covariance box becomes null, meaning unknown, never an empty or zero matrix.
        // Non-blank text must parse as a JSON array of arrays, otherwise deserialization throws.
        return familyDraft with
        {
            Metadata = metadata,
            Domain = domain,
            Samples = samples,
            PartitionEvidence = FamilyText("fvPartitionEvidence"),
            CovarianceReviewed = familyCovarianceReviewed.IsChecked ?? false,
            CovarianceEvidence = FamilyText("fvCovEvidence"),
            LogObservationCovariance = string.IsNullOrWhiteSpace(familyCovariance.Text) ? null : JsonSerializer.Deserialize<double[][]>(familyCovariance.Text, JsonDefaults.Options),
            Options = new FamilyCalibrationFitOptions
            {
                MinimumSlope = Value("fvMinSlope"), MaximumSlope = Value("fvMaxSlope"),
                MaximumIterations = Integer("fvIterations"), RelativeTolerance = Value("fvTolerance")
            }
        };
    }
}
