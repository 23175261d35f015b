using System;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Globalization;
using PelbeTor.Core;
using PelbeTor.DesktopServices;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Cryptography;

namespace PelbeTor.DesktopUi;

public sealed partial class ScientificWorkbenchWindow : Window
{
    public void TestConfigureJoint(ScientificJointReconstructionRequest request) => SetJointRequest(request);
    public Task TestRunJoint() => RunJoint();
    public void TestImportJoint(string json) => ImportJoint(json);
    public void TestReviewJointRetention()
    {
        jointRetainReviewed.IsChecked = true;
        UpdateJointActions();
    }
    public void TestReviewJointStationarity(bool reviewed = true)
    {
        jointStationary.IsChecked = reviewed;
    }
    public Task TestRetainJoint() => RetainJoint();
    public void TestCancelJoint() => cancellation?.Cancel();
    public string TestExportJointJson()
    {
        if (!JointCurrent) throw new InvalidOperationException("No coherent joint draft.");
        // The export works on a snapshot rather than the live pending review, so later edits
        // cannot change what is serialized.
        return JsonSerializer.Serialize(pendingReview!.Snapshot(), JsonDefaults.Options);
    }
    public Task TestExportJoint(string path, CancellationToken token = default)
    {
        var target = path;
        if (!JointCurrent) throw new InvalidOperationException("No coherent joint draft.");
        return WriteJoint(target, pendingReview!.Snapshot(), token);
    }
    static string Cell(DataRow row, string name) => Convert.ToString(row[name], CultureInfo.InvariantCulture)?.Trim() ?? "";
    static double Numeric(DataRow row, string name) => Number(Cell(row, name));
    static double? MaybeNumeric(DataRow row, string name) => string.IsNullOrWhiteSpace(Cell(row, name)) ? null : Numeric(row, name);
    (DataTable data, DataGrid grid) Editable(Panel panel, params (string name, Type type)[] columns)
    {
        var data = new DataTable();
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = true, CanUserDeleteRows = true, IsReadOnly = false, MinHeight = 150, MaxHeight = 270, Margin = new Thickness(4), HeadersVisibility = DataGridHeadersVisibility.Column };
        foreach (var (name, type) in columns)
        {
            data.Columns.Add(name, type);
            grid.Columns.Add(type == typeof(bool)
                ? new DataGridCheckBoxColumn { Header = StudyColumn(name), SortMemberPath = name, Binding = new Binding($"[{name}]") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 100 }
                : new DataGridTextColumn { Header = StudyColumn(name), SortMemberPath = name, Binding = new Binding($"[{name}]") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus }, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        }
        grid.ItemsSource = data.DefaultView;
        panel.Children.Add(grid);
        // DataGridTextColumn keeps a row's uncommitted cell inside the column
        // after clicking another row. Record completed edits explicitly, before
        // row switches or file actions can observe the stale row as saved.
        grid.CellEditEnding += (_, _) => InvalidatePendingReview();
        data.RowChanged += (_, _) => InvalidatePendingReview();
        data.RowDeleted += (_, _) => InvalidatePendingReview();
        return (data, grid);
    }
    static string StudyColumn(string name) => name switch
    {
        "Sample" => L("Muestra", "Sample"),
        "Preparation" => L("Preparación", "Preparation"),
        "Control" => L("Control", "Control"),
        "Feature" => L("Característica", "Feature"),
        "Value" => L("Valor", "Value"),
        "ElapsedSeconds" => L("Tiempo transcurrido / s", "Elapsed time / s"),
        "AcquisitionDurationSeconds" => L("Duración adquisición / s", "Acquisition duration / s"),
        "Signal" => L("Señal", "Signal"),
        "StandardUncertainty" => L("Incertidumbre estándar", "Standard uncertainty"),
        "ReferenceMass" => L("Masa de referencia", "Reference mass"),
        "ValidationOnly" => L("Sólo validación", "Validation only"),
        "MeasuredD" => L("D medida ×10⁻⁹", "Measured D ×10⁻⁹"),
        "IndependentEvidence" => L("Evidencia independiente", "Independent evidence"),
        _ => name
    };
    static DataRow[] Committed(DataTable data, DataGrid grid)
    {
        // Both the cell and the row are committed before reading. Without this, the value being
        // edited in the grid is missing from the rows returned. A commit that fails validation
        // raises an error instead of silently using old data.
        if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true))
            throw new ArgumentException("Finish the table edit and review invalid cells.");
        // The limit counts every row, including ones marked Deleted, so a table can be rejected
        // even though fewer than 10000 rows are visible.
        if (data.Rows.Count > 10_000) throw new ArgumentException("Scientific table limited to 10000 rows.");
        // Deleted rows stay in the table until changes are accepted, and reading their fields
        // would throw, so they are filtered out here.
        return data.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted).ToArray();
    }

    void BuildNativeQnmr()
    {
        var page = Page("qNMR");
        page.Children.Add(Text(L("Integrales, protocolo y cantidad de sustancia", "Integrals, protocol and amount of substance"), 20, true));
        page.Children.Add(Text(L("No convierta altura del pico ni fracción DOSY en concentración. El patrón cuantitativo no equivale necesariamente al patrón de difusión. La cantidad nominal del patrón se corrige por pureza UNA vez.", "Peak height and DOSY fractions are not concentrations. The quantitative standard is not necessarily the diffusion reference. The nominal standard amount is corrected for purity ONCE."), 13, false));
        Field(page, "qa", L("Integral del analito", "Analyte integral"));
        Field(page, "qna", L("Protones del analito", "Analyte protons"));
        var region = signal?.SpectralRegion;
        if (region is not null)
        {
            Field(page, "qppmMin", "δ min / ppm", region.Ppm.Min().ToString("R", CultureInfo.InvariantCulture));
            Field(page, "qppmMax", "δ max / ppm", region.Ppm.Max().ToString("R", CultureInfo.InvariantCulture));
            page.Children.Add(Action(L("Integrar región original vinculada (b mínimo)", "Integrate linked original region (lowest b)"), () =>
            {
                var document = signal?.SpectralRegion ?? throw new ArgumentException(L("No hay región espectral original vinculada.", "No original spectral region is linked."));
                // The region is compared by reference with the one captured when the page was
                // built. Reloading a region, even one with identical data, forces a page rebuild
                // before integration.
                if (document != region || !LineageAliasMatches(document.Sample, document.Preparation, document.Control, document.Feature, signal!)) throw new ArgumentException(L("La región cambió; vuelva a cargarla antes de integrar.", "The region changed; reload it before integrating."));
                var integral = QuantitativeIntegral.Calculate(document.Ppm, document.Signal, NumericField("qppmMin"), NumericField("qppmMax"));
                fields["qa"].Text = integral.Area.ToString("R", CultureInfo.InvariantCulture);
                fields["qau"].Text = integral.StandardUncertainty.ToString("R", CultureInfo.InvariantCulture);
                // A repeated or Monte Carlo-based correlation calculation must
                // know that this derived value is now stale, not merely the two
                // static text boxes.
                InvalidatePendingReview();
            }));
            page.Children.Add(Text(region.Evidence, 13, false));
        }
        Field(page, "qs", L("Integral del patrón cuantitativo", "Quantitative-standard integral"));
        Field(page, "qns", L("Protones del patrón", "Standard protons"));
        Field(page, "qamount", L("Cantidad NOMINAL de patrón · mol", "NOMINAL standard amount · mol"));
        Field(page, "qpurity", L("Pureza del patrón · fracción 0–1", "Standard purity · fraction 0–1"));
        Field(page, "qvolume", L("Volumen · L (opcional)", "Volume · L (optional)"));
        Field(page, "qevidence", L("Fuente, adquisición, relajación y procesado", "Source, acquisition, relaxation and processing"));
        Field(page, "qt1", L("T₁ mayor medida · s (si disponible)", "Longest measured T₁ · s (if available)"));
        Field(page, "qd1", L("Retardo de relajación · s (si documentado)", "Relaxation delay · s (if documented)"));
        var acquisition = Check(L("Adquisición cuantitativa revisada", "Quantitative acquisition reviewed"));
        var relaxation = Check(L("Relajación, ángulo y tiempos revisados", "Relaxation, pulse angle and timing reviewed"));
        var baseline = Check(L("Fase, línea base, solapamiento y regiones revisados", "Phase, baseline, overlap and regions reviewed"));
        page.Children.Add(acquisition); page.Children.Add(relaxation); page.Children.Add(baseline);
        foreach (var protocolCheck in new[] { acquisition, relaxation, baseline })
        {
            // Both directions invalidate the review, because clearing a protocol check must also
            // discard a result that was computed while it was checked.
            protocolCheck.Checked += (_, _) => InvalidatePendingReview();
            protocolCheck.Unchecked += (_, _) => InvalidatePendingReview();
        }
        var output = Text("", 13, false);
        page.Children.Add(Action(L("Calcular cantidad / concentración", "Calculate amount / concentration"), () =>
        {
            var signalIntegral = QuantitativeIntegral.AreaOnly(NumericField("qa"));
            var standardIntegral = QuantitativeIntegral.AreaOnly(NumericField("qs"));
            var t1 = OptionalDouble(Field("qt1")); var d1 = OptionalDouble(Field("qd1"));
            // This rule applies only when a T₁ is supplied. With T₁ = 2 s, d1 must be at least 10
            // s, and a missing d1 is rejected. With no T₁ given, the check is skipped entirely.
            if (t1 is double longestT1 && (!d1.HasValue || d1.Value < 5 * longestT1)) throw new ArgumentException("qNMR relaxation delay must be ≥5× the longest reliably measured T₁ when T₁/d1 metadata are supplied.");
            var result = Quantification.Calculate(
                new QuantitativeMeasurement(signalIntegral, NumericField("qna")),
                new QuantitativeMeasurement(standardIntegral, NumericField("qns")),
                new StandardProvenance(NumericField("qamount"), NumericField("qpurity"), OptionalDouble(Field("qvolume")), Field("qevidence")),
                acquisition.IsChecked == true, relaxation.IsChecked == true, baseline.IsChecked == true);
            SetReviewResult("qnmr", result, false);
            output.Text = UiText.TranslateDisplay(result.Notice);
        }));
        page.Children.Add(output);

        var advanced = new StackPanel();
        advanced.Children.Add(Text(L("Incertidumbre de la cantidad qNMR", "qNMR amount uncertainty"), 15));
        Field(advanced, "qau", "u(analyte integral)");
        Field(advanced, "qsu", "u(standard integral)");
        Field(advanced, "qamountu", "u(nominal amount) / mol");
        Field(advanced, "qpurityu", "u(purity fraction)");
        var corr = Correlations(advanced, "analyte integral", "standard integral", "nominal amount", "purity");
        var reviewed = Check(L("Fuentes y correlaciones qNMR revisadas", "qNMR sources and correlations reviewed"));
        advanced.Children.Add(reviewed);
        var monte = new StackPanel();
        Field(monte, "qmcSamples", "Monte Carlo trials", "10000"); Field(monte, "qmcSeed", "Seed", "73019");
        advanced.Children.Add(new Expander { Header = L("Avanzado · muestreo", "Advanced · sampling"), Content = monte });
        advanced.Children.Add(AsyncAction(L("Propagar cantidad qNMR · Monte Carlo", "Propagate qNMR amount · Monte Carlo"), async () =>
        {
            // The Monte Carlo inputs reuse the central values from the last calculation instead of
            // the text boxes. The amount therefore has to be calculated before it can be
            // propagated.
            var prior = Current as UncertaintyResult ?? throw new ArgumentException(L("Calcule primero; no se introducen valores anteriores.", "Calculate first; previous values are not manually entered."));
            // The rounded trial count must fall in 100..250000. For example, 99.6 rounds to 100
            // and is accepted, while 250000.6 rounds to 250001 and is rejected.
            int n = (int)Math.Round(NumericField("qmcSamples")); if (n is < 100 or > 250_000) throw new ArgumentException("Monte Carlo must be 100..250000.");
            var uncertainty = ScientificJobs.QuantificationUncertainty(
                new QuantitativeIntegral(prior.AnalyteIntegral, NumericField("qau")), NumericField("qna"),
                new QuantitativeIntegral(prior.StandardIntegral, NumericField("qsu")), NumericField("qns"),
                prior.StandardAmount, NumericField("qamountu"), prior.StandardPurityFraction, NumericField("qpurityu"),
                Field("qevidence"), reviewed.IsChecked == true && corr.All(x => x.Check.IsChecked == true), corr.All(x => x.Check.IsChecked == true), (int)Math.Round(NumericField("qmcSeed")), n);
            // Cancelling any earlier job first means at most one background computation per window
            // owns the shared token. The local copy lets the worker keep the token it started with
            // even after a later action replaces the field.
            cancellation?.Cancel(); cancellation = new CancellationTokenSource(); var cts = cancellation; Progress($"Propagating qNMR uncertainty · N={n}");
            var result = await Task.Run(() => ScientificJobs.PropagateQuantification(uncertainty, cts.Token), cancellation.Token);
            // The result is stored only if nothing changed while the propagation ran: the current
            // result is still the one sampled, the pending review is still a qNMR record, and its
            // uncertainty input is the same. A recalculation, a different study or an edited
            // review during the await drops this result, so Monte Carlo output never attaches to
            // inputs it was not drawn from.
            if (Current?.Equals(prior) == true && pendingReview is ScientificReviewRecord current && current.Operation == ReviewOperation.Qnmr && current.QuantificationUncertainty == uncertainty)
            {
                pendingReview = pendingReview with { QuantificationUncertainty = result };
                output.Text += "\n" + UiText.TranslateDisplay(result.Notice);
                await PersistReviewIfLinkedAsync();
            }
        }));
        page.Children.Add(new Expander { Header = L("Incertidumbre de la cantidad qNMR", "qNMR amount uncertainty"), Content = advanced, Margin = new Thickness(4) });
    }

    void BuildNativeStudies()
    {
        var page = Page(L("Resinas y estudios", "Resins and studies"));
        page.Children.Add(Text(L("Formularios nativos: datos documentados, no plantillas disfrazadas de muestras", "Native forms: documented data, not templates disguised as samples"), 20, true));
        var tabs = new TabControl { Margin = new Thickness(4) };
        StackPanel Study(string es, string en)
        {
            var p = new StackPanel { Margin = new Thickness(10) };
            tabs.Items.Add(new TabItem { Header = L(es, en), Content = new ScrollViewer { Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
            return p;
        }
        page.Children.Add(tabs);

        BuildNativeLots(Study("Lotes", "Lots"));
        BuildNativeKinetics(Study("Cinética", "Kinetics"));
        BuildNativeFamily(Study("Calibración por familia", "Family calibration"));
        BuildNativeOverlap(Study("Solapamientos", "Overlap"));
        BuildJoint(tabs);
        BuildSpectralMn(tabs);
        BuildSampleStudies(tabs);
    }

    void BuildNativeLots(StackPanel p)
    {
        p.Children.Add(Text(L("Una fila por característica y preparación. Exactamente una muestra evaluada (Control=false), ≥3 controles independientes. Condiciones comunes revisadas; no se reescala a tablas anteriores.", "One row per feature and preparation. Exactly one evaluated sample (Control=false), ≥3 independent controls. Reviewed common conditions; no rescaling to earlier tables."), 13, false));
        Field(p, "lotFamily", L("Familia", "Family")); Field(p, "lotNucleus", L("Núcleo", "Nucleus")); Field(p, "lotSolvent", L("Disolvente", "Solvent"));
        Field(p, "lotProtocol", L("Huella del protocolo común", "Common protocol fingerprint")); Field(p, "lotT", "T / K"); Field(p, "lotC", "C / mg·mg⁻¹");
        var table = Editable(p, ("Sample", typeof(string)), ("Preparation", typeof(string)), ("Control", typeof(bool)), ("Feature", typeof(string)), ("Value", typeof(double)));
        var advanced = new StackPanel(); Field(advanced, "lotZ", L("Límite z descriptivo", "Descriptive z limit"), "3");
        p.Children.Add(new Expander { Header = L("Avanzado · cribado", "Advanced · screening"), Content = advanced });
        DataGrid result = Table();
        var note = Text("", 13, false);
        p.Children.Add(Action(L("Comparar lote", "Compare lot"), () =>
        {
            // The first row's Value is passed as a separate job argument, read from the raw table
            // before the commit that follows. This makes an empty lot table fail at index 0.
            var job = new LotComparisonJob(Field("lotFamily"), Field("lotNucleus"), Field("lotSolvent"), Field("lotProtocol"), Numeric(table.data.Rows[0], "Value"), NumericField("lotT"), NumericField("lotC"), NumericField("lotZ"),
                Committed(table.data, table.grid).Select(r => new LotFeatureMeasurement(Cell(r, "Sample"), Cell(r, "Preparation"), r.Field<bool>("Control"), Cell(r, "Feature"), Numeric(r, "Value"))).ToArray());
            var decision = LotComparison.Compare(job);
            SetReviewResult("lot", new BatchReviewResult(job, decision), false);
            result.ItemsSource = decision.Findings.Select(x => new { Stage = UiText.TranslateDisplay(x.Stage), Feature = x.Feature, Result = UiText.TranslateDisplay(x.Result), ObservedPpm = x.ObservedPpm.ToString("G7"), LimitPpm = x.LimitPpm.ToString("G7"), Detail = UiText.TranslateDisplay(x.Detail) });
            note.Text = UiText.TranslateDisplay(string.Concat(decision.Notice, decision.Incomplete ? L(" Decisión incompleta.", " Incomplete decision.") : L(" Decisión completa.", " Complete decision.")));
        }));
        p.Children.Add(result); p.Children.Add(note);
    }

    void BuildNativeKinetics(StackPanel p)
    {
        p.Children.Add(Text(L("La tasa es aparente; señal relativa no es automáticamente conversión química. Registre la duración real de cada adquisición para comprobar evolución durante la rampa.", "The rate is apparent; relative signal is not automatically chemical conversion. Record each acquisition's actual duration to check evolution during a ramp."), 13, false));
        Field(p, "kinSample", L("Identidad de la misma muestra", "Same-sample identity"));
        var table = Editable(p, ("ElapsedSeconds", typeof(double)), ("AcquisitionDurationSeconds", typeof(double)), ("Signal", typeof(double)), ("StandardUncertainty", typeof(double)));
        var quantitative = Check(L("Protocolo cuantitativo revisado", "Quantitative protocol reviewed")); p.Children.Add(quantitative);
        var note = Text("", 13, false);
        p.Children.Add(Action(L("Revisar serie temporal", "Review time series"), () =>
        {
            var job = new KineticsJob(Committed(table.data, table.grid).Select(r => new KineticPoint(fields["kinSample"].Text, Numeric(r, "ElapsedSeconds"), Numeric(r, "AcquisitionDurationSeconds"), Numeric(r, "Signal"), MaybeNumeric(r, "StandardUncertainty"))).ToArray(), quantitative.IsChecked == true);
            var result = ResinKinetics.Analyze(job.Points, job.QuantitativeProtocolReviewed);
            SetReviewResult("kinetics", new JobReview<KineticsJob, KineticResult>(job, result), false);
            note.Text = string.Concat(L("k aparente", "k apparent"), $"={result.ApparentRatePerSecond:G7} s⁻¹ · R²={result.R2:G7} · ", L("evolución durante rampa", "evolution during ramp"), $"={result.EvolutionDuringRampRisk}\n", UiText.TranslateDisplay(result.Notice));
        }));
        p.Children.Add(note);
    }

    void BuildNativeFamily(StackPanel p)
    {
        p.Children.Add(Text(L("Preparaciones independientes y condiciones idénticas. Decida la partición ajuste/validación ANTES del cálculo. No valida masas absolutas de resinas ramificadas ni sustituye PS/PPG/TBO.", "Independent preparations and identical conditions. Decide training/validation separation BEFORE fitting. Does not validate absolute branched-resin masses or replace PS/PPG/TBO."), 13, false));
        Field(p, "familyName", L("Familia molecular", "Molecular family")); Field(p, "familyConditions", L("Unidades de D, condiciones y fuente de las masas", "D units, conditions and reference-mass source"));
        var table = Editable(p, ("Preparation", typeof(string)), ("D", typeof(double)), ("ReferenceMass", typeof(double)), ("ValidationOnly", typeof(bool)));
        var note = Text("", 13, false);
        p.Children.Add(Action(L("Ajustar y comprobar calibración", "Fit and check calibration"), () =>
        {
            // ValidationOnly is read as a non-nullable bool, so every row needs the checkbox set
            // explicitly or this line throws.
            var job = new FamilyCalibrationJob(fields["familyName"].Text, fields["familyConditions"].Text, Committed(table.data, table.grid).Select(r => new CalibrationSample(Cell(r, "Preparation"), Numeric(r, "D"), Numeric(r, "ReferenceMass"), r.Field<bool>("ValidationOnly"))).ToArray());
            var result = FamilyMassCalibration.Fit(job.Family, job.Conditions, job.Samples);
            SetReviewResult("family-calibration", new JobReview<FamilyCalibrationJob, FamilyCalibration>(job, result), false);
            note.Text = string.Concat($"log10(D)={result.Slope:G8} log10(M)+{result.Intercept:G8}\n", L("Dominio D", "D domain"), $"=[{result.MinimumD:G7},{result.MaximumD:G7}] · ", L("RMSE validación log10(M)", "validation RMSE log10(M)"), $"={result.ValidationRmseLog10Mass:G7}\n", UiText.TranslateDisplay(result.Notice));
        }));
        p.Children.Add(note);
        BuildFamilyV2(p);
    }

    void BuildNativeOverlap(StackPanel p)
    {
        p.Children.Add(Text(L("Anclas D MEDIDAS, no corregidas, y evidencia independiente obligatorias. La suma de componentes más residuo firmado conserva el área observada; no fuerza concentraciones ni una jerarquía de intensidades.", "MEASURED, uncorrected D anchors and independent evidence are mandatory. Components plus signed residual conserve observed area; no concentrations or intensity hierarchy are forced."), 13, false));
        Field(p, "overlapPreparation", L("Identidad de preparación", "Preparation identity"));
        var stationary = Check(L("Preparación estacionaria y extracciones revisadas", "Stationary preparation and extraction reviewed")); p.Children.Add(stationary);
        var anchors = Editable(p, ("MeasuredD", typeof(double)), ("IndependentEvidence", typeof(string)));
        Field(p, "overlapPpm", L("Eje ppm descendente (separado por ;)", "Descending ppm axis (separated by ;)"));
        var matrixPanel = new StackPanel(); p.Children.Add(matrixPanel);
        (DataTable data, DataGrid grid)? matrix = null;
        p.Children.Add(Action(L("Crear tabla de espectros firmados", "Create signed spectra table"), () =>
        {
            // One Component column is created per entry in the ppm list. For example,
            // "7.2;7.1;7.0" produces Component1..Component3.
            int count = NumericList("overlapPpm").Length;
            // Replace the whole editable grid rather than adding/removing
            // columns in place.
            matrixPanel.Children.Clear();
            matrix = Editable(matrixPanel, Enumerable.Range(0, count).Select(i => ($"Component{i + 1}", typeof(double))).ToArray());
        }));
        var linked = signal?.SpectralRegion;
        if (linked is not null)
        {
            p.Children.Add(Action(L("Cargar región original vinculada", "Load linked original region"), () =>
            {
                // The axis and spectrum columns are fixed by the immutable
                // acquisition region and by the one factor row exposed by its
                // homogeneous multi-factor boundary. Do not ask the researcher
                // to retype those values or choose columns; component values
                // remain the separate measured spectra.
                if (linked is not SpectralRegionDocument fixedRegion || fixedRegion.Signal.Count != 1)
                    throw new ArgumentException(L("No hay una factura multifactor homogénea para las señales del solapamiento.", "No homogeneous multi-factor receipt is available for the overlap signals."));
                // Two to eight components are accepted. The loop below guarantees columns
                // Component1..Component(count+2), where the first two hold the axis and the linked
                // spectrum.
                int count = (int)Math.Round(NumericField("overlapComponents"));
                if (count is < 2 or > 8) throw new ArgumentOutOfRangeException(nameof(count));
                var (data, grid) = matrix ?? throw new ArgumentException(L("Cree primero la tabla de espectros firmados.", "Create the signed-spectrum table first."));
                // The rows must already match the region's points one to one, because values are
                // written by index and no rows are added.
                if (data.Rows.Count != fixedRegion.Ppm.Count) throw new ArgumentException(L("La tabla de espectros y la región vinculada tienen distinta longitud.", "The spectrum table and linked region have different lengths."));
                for (var i = 0; i < 2 + count; i++) if (!data.Columns.Contains($"Component{i + 1}")) data.Columns.Add($"Component{i + 1}", typeof(double));
                for (var i = 0; i < fixedRegion.Ppm.Count; i++)
                {
                    data.Rows[i]["Component1"] = fixedRegion.Ppm[i];
                    data.Rows[i]["Component2"] = fixedRegion.Signal[0].Intensity[i];
                }
                fields["overlapPpm"].Text = string.Join(";", fixedRegion.Ppm.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
                // A control region leaves the preparation identity empty, so control data is not
                // presented as belonging to a sample preparation.
                overlapPrepTextBox.Text = fixedRegion.Control || string.Equals(fixedRegion.Preparation, "control", StringComparison.OrdinalIgnoreCase) ? "" : fixedRegion.Preparation;
                if (fixedRegion.Factor is not null)
                {
                    mixAxisTextBox.Text = fixedRegion.Factor.Row.NominalDValue.ToString("R", CultureInfo.InvariantCulture);
                    mixAxisReagentTextBox.Text = fixedRegion.Factor.Row.PolymerReagent;
                    mixAxisConcentrationTextBox.Text = fixedRegion.Factor.Row.PolymerConcentrationMgMl.ToString("R", CultureInfo.InvariantCulture);
                }
                // Values written straight into the DataTable are refreshed in the grid explicitly
                // here.
                grid.Items.Refresh();
                // The linked receipt fixes the displayed intensities, but it is
                // not independent component evidence. Migrating an old D-domain
                // overlap record or loading another region must not let an
                // earlier stationarity checkbox authorize a new spectral array.
                stationary.IsChecked = false;
                InvalidatePendingReview();
            }));
        }
        var note = Text("", 13, false);
        var areas = Table();
        p.Children.Add(AsyncAction(L("Separar con anclas D y revisar residuo", "Separate with D anchors and review residual"), async () =>
        {
            var components = NumericList("overlapPpm");
            // The D axis value is NaN both when no linked region with a factor exists and when the
            // field does not parse. The job therefore receives NaN rather than a default value.
            var regionAxis = signal?.SpectralRegion is { Factor: not null } readAxisRegion ? (readAxisRegion, DecimalParser.TryParseRequired(fields["mixAxis"].Text, out var axisD) ? axisD : double.NaN) : (null, double.NaN);
            // The warning is shown only when the spectra do not come from the current linked
            // region. Choosing Cancel aborts before any job is built.
            if ((signal?.SpectralRegion is null || !OverlapUsesCurrentRegion || !OverlapSpectralFieldsAreCurrent()) && MessageBox.Show(L("Espectro independiente no cargado; se revisará el eje y la tabla de señales. No es una medida separada.", "Independent spectrum not loaded; axis and signal table will be reviewed. It is not a separate measurement."), L("Solapamiento", "Overlap"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            // Matrix values are read from column index 2 onward, skipping the two columns filled
            // with the axis and the linked spectrum. Empty cells become NaN. Rows are indexed by
            // position in the table, so this assumes no deleted rows come before the committed
            // ones.
            var job = new OverlapSeparationJob(components, Committed(matrix!.Value.data, matrix.Value.grid).Select((_, index) => Enumerable.Range(0, components.Length).Select(i => 2 + i).Select(i => matrix.Value.data.Rows[index][i] is DBNull ? double.NaN : Convert.ToDouble(matrix.Value.data.Rows[index][i], CultureInfo.InvariantCulture)).ToArray()).ToArray(), Committed(anchors.data, anchors.grid).Select(r => new OverlapDiffusionAnchor(Numeric(r, "MeasuredD"), Cell(r, "IndependentEvidence"))).ToArray(), NumericField("overlapLambda"), NumericField("overlapTSquared"), stationary.IsChecked == true, fields["overlapPreparation"].Text, store.CurrentProtocol, fields["overlapEvidence"].Text, regionAxis.Item1, regionAxis.Item2);
            cancellation?.Cancel(); cancellation = new CancellationTokenSource(); var cts = cancellation;
            Progress("Revisando separación de solapamiento");
            var result = await Task.Run(() => OverlapSeparation.Separate(job, cts.Token), cancellation.Token);
            // Only retain reviewed evidence for the identity whose commands
            // the research record currently owns. The comparison below also
            // catches a sample deselection/switch while the optimisation ran.
            if (ReferenceEquals(cts, cancellation) &&
                LineageAliasMatches(fields["overlapPreparation"].Text, fields["overlapPreparation"].Text, signal?.Control ?? false, "", signal) &&
                overlapPrepTextBox.Text == fields["overlapPreparation"].Text &&
                Selected(appService.Pyramid.Segments, PyramidSegment).Segments.Any(segment => string.Equals(segment.Preparation, fields["overlapPreparation"].Text, StringComparison.Ordinal)))
            {
                SetReviewResult("overlap", new OverlapSeparationReviewResult(job, result), false);
            }
            // The areas are listed first, followed by one Residual entry. Together they add up to
            // the observed area, and the residual keeps its sign.
            areas.ItemsSource = result.ComponentAreas.Select((v, i) => new { Parameter = $"Area{i + 1}", Value = v.ToString("G7") }).Concat(new[] { new { Parameter = "Residual", Value = result.ResidualArea.ToString("G7") } });
            note.Text = UiText.TranslateDisplay(result.Notice);
        }));
        p.Children.Add(areas); p.Children.Add(note);
    }

    void BuildResolution()
    {
        var page = Page(L("Resolución · ensayos sintéticos", "Resolution · synthetic trials"));
        page.Children.Add(Text(L("¿Qué puede separar esta rampa bajo un modelo declarado?", "What can this ramp separate under a declared model?"), 20, true));
        page.Children.Add(Text(L("Esto genera mezclas sintéticas, NO nuevas mediciones. Todos los métodos reciben exactamente el mismo ruido en cada repetición. Se comparan componentes de la distribución original, nunca gaussianas visuales ni probabilidades de identidad.", "This generates synthetic mixtures, NOT new measurements. All methods receive exactly the same noise in each repetition. It compares original-distribution components, never visual Gaussians or identity probabilities."), 13, false));
        Field(page, "resSlow", L("D lenta sintética · ×10⁻⁹ m²/s", "Synthetic slow D · ×10⁻⁹ m²/s"), ".3");
        Field(page, "resRatios", L("Relaciones D rápida/lenta (separadas por ;)", "Fast/slow D ratios (separated by ;)"), "2;4");
        Field(page, "resAreas", L("Relaciones amplitud rápida/lenta", "Fast/slow amplitude ratios"), ".1;1;10");
        Field(page, "resSnr", "SNR", "30;100");
        var advanced = new StackPanel();
        Field(advanced, "resRepeats", L("Repeticiones por condición", "Repetitions per condition"), "3");
        Field(advanced, "resSeed", L("Semilla", "Seed"), "73019");
        Field(advanced, "resDTolerance", L("Tolerancia relativa de recuperación D", "Relative D recovery tolerance"), ".15");
        Field(advanced, "resAreaTolerance", L("Tolerancia absoluta de fracción de área", "Absolute area-fraction tolerance"), ".1");
        page.Children.Add(new Expander { Header = L("Avanzado · criterios del ensayo", "Advanced · trial criteria"), Content = advanced, Margin = new Thickness(4) });
        page.Children.Add(Text(L("Se utilizan los métodos y la rejilla elegidos en Fiabilidad. Debe haber ≥9 b distintos y ambas D verdaderas dentro del rango. Máximo 500 inversiones. Las incertidumbres experimentales no se deducen de estos ensayos.", "Uses the methods and grid selected in Reliability. Requires ≥9 distinct b values and both truth D values inside the range. Maximum 500 inversions. Experimental uncertainty is not inferred from these trials."), 13, false));
        var table = Table(); var note = Text("", 13, false);
        page.Children.Add(AsyncAction(L("Ejecutar ensayo de recuperación sintético", "Run synthetic recovery benchmark"), async () =>
        {
            var job = new SpectralResolutionStudyJob(NumericField("resSlow"), NumericList("resRatios"), NumericList("resAreas"), NumericList("resSnr"), (int)Math.Round(NumericField("resRepeats")), (int)Math.Round(NumericField("resSeed")), NumericField("resDTolerance"), NumericField("resAreaTolerance"));
            cancellation?.Cancel(); cancellation = new CancellationTokenSource(); var cts = cancellation;
            Progress("Ejecutando resolución sintética");
            var result = await Task.Run(() => SpectralResolutionStudy.Run(job, Reliability, signal!.Sample, SelectedMethods(), t => GridFromWorkspace(), null, null, cts.Token), cancellation.Token);
            // Results are shown and recorded only when no later job has replaced this token
            // source. A stale benchmark therefore neither overwrites the table nor registers a
            // review.
            if (ReferenceEquals(cancellation, cts)) { SetReviewResult("resolution", new ResolutionReviewResult(job, Reliability, result.RuleResults, result.Points), false); table.ItemsSource = result.Points.Select(p => new { p.RatioD, p.AreaRatio, p.SignalToNoise, Criterion = UiText.TranslateDisplay(p.CriterionResult), Paired = UiText.TranslateDisplay(p.Paired), PairedWins = p.PairedWins.ToString("0.##"), PairedTotal = p.PairedTotal, Median = ((double?)p.MedianDRatio)?.ToString("G6") ?? L("ninguna", "none") }); note.Text = RuleText(result.RuleResults) + "\n" + UiText.TranslateDisplay(result.Notice); }
        }));
        page.Children.Add(table); page.Children.Add(note);
    }

    /// <summary>
    /// Readers always get a snapshot, never the mutable pending record.
    /// </summary>
    public ScientificReviewRecord? CurrentReview => pendingReview?.Snapshot();
    public void ShowSourceNotice(string notice) => context.Text += "\n" + UiText.TranslateDisplay(notice);
}
