/*
 * Builds the native study pages of the scientific workbench: qNMR quantitation, resin lot
 * comparison, kinetics, family mass calibration, D-anchored overlap separation and a synthetic
 * resolution benchmark, plus public test hooks for the joint reconstruction workflow. Each page
 * registers keyed input fields and editable tables; Editable pairs a typed DataTable with a
 * DataGrid, and every edit, row change or deletion invalidates the pending review. When an action
 * runs, it reads tables through Committed, builds an input record on the UI thread, calls a core
 * analysis routine, and stores the input together with its result through SetReviewResult under a
 * per-study key. It then writes a summary back to the page. Longer computations go through
 * AsyncAction and Run, which supply a cancellation token.
 */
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
    /// <summary>
    /// The Test members forward to the private joint workflow methods so automated callers reach
    /// the same code paths without clicking; TestConfigureJoint passes false as the second argument
    /// of SetJointRequest.
    /// </summary>
    public void TestConfigureJoint(ScientificJointReconstructionRequest request) => SetJointRequest(request, false);
    public Task TestRunJoint() => RunJoint();
    public void TestImportJoint(string json) => ImportJoint(json);
    public void TestReviewJointRetention()
    {
        // UpdateJointActions is called right after the check is set, so the enabled joint actions
        // are recomputed from the new retention state.
        jointRetainReviewed.IsChecked = true;
        UpdateJointActions();
    }
    public void TestReviewJointStationarity(bool reviewed = true)
    {
        jointStationary.IsChecked = reviewed;
    }
    public Task TestRetainJoint() => RetainJoint();
    /// <summary>
    /// With no cancellation source present, the null-conditional call does nothing.
    /// </summary>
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
        // The coherence check runs before any write starts, so an incoherent draft never reaches
        // WriteJoint; the token is handed through to the write.
        var target = path;
        if (!JointCurrent) throw new InvalidOperationException("No coherent joint draft.");
        return WriteJoint(target, pendingReview!.Snapshot(), token);
    }
    /// <summary>
    /// A DBNull or empty cell converts to an empty string, and surrounding whitespace is trimmed,
    /// so a blank cell always reads as "" rather than null.
    /// </summary>
    static string Cell(DataRow row, string name) => Convert.ToString(row[name], CultureInfo.InvariantCulture)?.Trim() ?? "";
    /// <summary>
    /// Typed double cells pass through their invariant-culture text before being parsed by Number,
    /// so the parsing is the same as for text cells.
    /// </summary>
    static double Numeric(DataRow row, string name) => Number(Cell(row, name));
    /// <summary>
    /// A blank cell becomes null instead of going to Number, so optional columns such as
    /// StandardUncertainty stay absent rather than becoming zero.
    /// </summary>
    static double? MaybeNumeric(DataRow row, string name) => string.IsNullOrWhiteSpace(Cell(row, name)) ? null : Numeric(row, name);
    (DataTable data, DataGrid grid) Editable(Panel panel, params (string name, Type type)[] columns)
    {
        // Returns the table together with the grid, because Committed needs both: the grid to
        // commit the open edit and the table to read rows. Each column name is used both as the
        // DataTable column and as the DataRowView indexer binding path, for example "[Value]".
        var data = new DataTable();
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = true, CanUserDeleteRows = true, IsReadOnly = false, MinHeight = 150, MaxHeight = 270, Margin = new Thickness(4), HeadersVisibility = DataGridHeadersVisibility.Column };
        foreach (var (name, type) in columns)
        {
            data.Columns.Add(name, type);
            // Boolean columns become checkboxes that push each click to the row at once
            // (PropertyChanged), while text columns push when focus leaves the cell;
            // SortMemberPath keeps sorting on the raw column rather than on the translated header.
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
        // Rows added in code fire RowChanged as well, so filling a table from a loaded region also
        // invalidates the pending review.
        data.RowChanged += (_, _) => InvalidatePendingReview();
        data.RowDeleted += (_, _) => InvalidatePendingReview();
        return (data, grid);
    }
    /// <summary>
    /// Only the listed names get bilingual headers; any other column, such as "D", "bSI" or "I0",
    /// keeps its raw name as the header.
    /// </summary>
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
    /// <summary>
    /// Every calculation on these pages reads its tables through this method, never through
    /// data.Rows directly.
    /// </summary>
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
        // The qNMR page combines typed fields, an optional integration of a linked spectral
        // region, three protocol checkboxes, a direct amount calculation and an expander for Monte
        // Carlo uncertainty propagation. All of them share the nested Input function.
        var page = Page("qNMR");
        page.Children.Add(Text(L("Integrales, protocolo y cantidad de sustancia", "Integrals, protocol and amount of substance"), 20, true));
        page.Children.Add(Text(L("No convierta altura del pico ni fracción DOSY en concentración. El patrón cuantitativo no equivale necesariamente al patrón de difusión. La cantidad nominal del patrón se corrige por pureza UNA vez.", "Peak height and DOSY fractions are not concentrations. The quantitative standard is not necessarily the diffusion reference. The nominal standard amount is corrected for purity ONCE."), 13, false));
        Field(page, "qa", L("Integral del analito", "Analyte integral"));
        Field(page, "qna", L("Protones del analito", "Analyte protons"));
        // The region is captured once, when the page is built. The ppm range fields and the
        // integrate action only exist if a signal with a region was present at that moment.
        var region = signal?.SpectralRegion;
        if (region is not null)
        {
            // The defaults cover the full ppm extent of the region, written with invariant "R"
            // formatting so they parse back to the same doubles.
            Field(page, "qppmMin", "δ min / ppm", region.Ppm.Min().ToString("R", CultureInfo.InvariantCulture));
            Field(page, "qppmMax", "δ max / ppm", region.Ppm.Max().ToString("R", CultureInfo.InvariantCulture));
            page.Children.Add(Action(L("Integrar región original vinculada (b mínimo)", "Integrate linked original region (lowest b)"), () =>
            {
                var document = signal?.SpectralRegion ?? throw new ArgumentException(L("No hay región espectral original vinculada.", "No original spectral region is linked."));
                // The region is compared by reference with the one captured when the page was
                // built. Reloading a region, even one with identical data, forces a page rebuild
                // before integration.
                if (document != region) throw new ArgumentException(L("La región cambió; vuelva a cargarla antes de integrar.", "The region changed; reload it before integrating."));
                // Indices are sorted by descending ppm so the integral runs along the native NMR
                // axis direction; the spectrum used is the one at the smallest b value.
                var indices = Enumerable.Range(0, region.Ppm.Length).Where(i => region.Ppm[i] >= NumericField("qppmMin") && region.Ppm[i] <= NumericField("qppmMax")).OrderByDescending(i => region.Ppm[i]).ToArray(); var first = Array.IndexOf(signal!.BSi, signal.BSi.Min());
                // Array.IndexOf returns the first index that holds the minimum, so with BSi = [50,
                // 10, 10] the spectrum at index 1 is used. The signed result overwrites the qa
                // field in round-trip format and feeds Calculate until the field is edited.
                fields["qa"].Text = QuantitativeOverlap.Integrate([.. indices.Select(i => region.Ppm[i])], [.. indices.Select(i => region.Spectra[first][i])]).ToString("R", CultureInfo.InvariantCulture);
                status.Text = L("Integral firmada del espectro original a b mínimo. No es extrapolación a b=0 ni adquisición cuantitativa validada.", "Signed integral from the original lowest-b spectrum. It is not b=0 extrapolation or a validated quantitative acquisition.");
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
        // Missing T1 or delay values are recorded as "unknown" in the evidence text; values that are
        // present must be greater than zero.
        QnmrInput Input()
        {
            if ((Optional("qt1") is { } t1 && t1 <= 0) || (Optional("qd1") is { } delay && delay <= 0)) throw new ArgumentException("T1 and relaxation delay must be positive when provided.");
            // Input reads every field again on each call, so Calculate and the Monte Carlo run
            // each use the values shown at click time. With qt1 = 2.5 and qd1 blank, the evidence
            // text ends "Measured T1(s)=2.5; relaxation delay(s)=unknown".
            return new(Value("qa"), Integer("qna"), Value("qs"), Integer("qns"), Value("qamount"), Value("qpurity"), Optional("qvolume"), acquisition.IsChecked == true, relaxation.IsChecked == true, baseline.IsChecked == true, $"{fields["qevidence"].Text}\nMeasured T1(s)={Optional("qt1")?.ToString("R", CultureInfo.InvariantCulture) ?? "unknown"}; relaxation delay(s)={Optional("qd1")?.ToString("R", CultureInfo.InvariantCulture) ?? "unknown"}");
        }
        var output = Text("", 13, false);
        page.Children.Add(Action(L("Calcular cantidad / concentración", "Calculate amount / concentration"), () =>
        {
            // This ratio check runs before Input's positivity check. A negative T₁ with a delay
            // present passes here and is then rejected by Input, while a negative T₁ with no delay
            // fails here first.
            var t1 = OptionalDouble(Field("qt1")); var d1 = OptionalDouble(Field("qd1"));
            // This rule applies only when a T₁ is supplied. With T₁ = 2 s, d1 must be at least 10
            // s, and a missing d1 is rejected. With no T₁ given, the check is skipped entirely.
            if (t1 is double longestT1 && (!d1.HasValue || d1.Value < 5 * longestT1)) throw new ArgumentException("qNMR relaxation delay must be ≥5× the longest reliably measured T₁ when T₁/d1 metadata are supplied.");
            var input = Input(); var result = QuantitativeNmr.Calculate(input);
            // The exact input and its result are stored together under the "qnmr" key, so the
            // pending review describes this calculation and not later field edits.
            SetReviewResult("qnmr", new JobReview<QnmrInput, QnmrResult>(input, result), false);
            // Amount and concentration are shown with eight significant digits, followed by the
            // calculator's translated notice.
            output.Text = $"n={result.AmountMol:G8} mol · c={result.ConcentrationMolPerLiter:G8} mol/L\n{UiText.TranslateDisplay(result.Notice)}";
        }));
        page.Children.Add(output);

        var advanced = new StackPanel();
        advanced.Children.Add(Text(L("Incertidumbre de la cantidad qNMR", "qNMR amount uncertainty"), 15));
        Field(advanced, "qau", "u(analyte integral)");
        Field(advanced, "qsu", "u(standard integral)");
        Field(advanced, "qamountu", "u(nominal amount) / mol");
        Field(advanced, "qpurityu", "u(purity fraction)");
        // The four names define the inputs whose pairwise correlations are entered here; the
        // values are read through corr.Read only when the propagation runs.
        var corr = Correlations(advanced, "analyte integral", "standard integral", "nominal amount", "purity");
        var reviewed = Check(L("Fuentes y correlaciones qNMR revisadas", "qNMR sources and correlations reviewed"));
        advanced.Children.Add(reviewed);
        var monte = new StackPanel();
        // Trial count and seed default to 10000 and 73019 and are read only when the action runs.
        Field(monte, "qmcSamples", "Monte Carlo trials", "10000"); Field(monte, "qmcSeed", "Seed", "73019");
        advanced.Children.Add(new Expander { Header = L("Avanzado · muestreo", "Advanced · sampling"), Content = monte });
        advanced.Children.Add(AsyncAction(L("Propagar cantidad qNMR · Monte Carlo", "Propagate qNMR amount · Monte Carlo"), async () =>
        {
            // The Monte Carlo run is refused until the reviewer confirms the uncertainties and
            // correlations. All inputs are read on the UI thread before Run, so the background
            // task never touches controls.
            if (reviewed.IsChecked != true) throw new InvalidOperationException("Review qNMR uncertainties and correlations.");
            var q = Input();
            // Each standard uncertainty is optional and is passed as null when its field is blank.
            var au = Optional("qau"); var su = Optional("qsu"); var nu = Optional("qamountu"); var pu = Optional("qpurityu");
            // The rounded trial count must fall in 100..250000.
            int n = (int)Math.Round(NumericField("qmcSamples")); if (n is < 100 or > 250_000) throw new ArgumentException("Monte Carlo must be 100..250000.");
            var correlations = corr.Read(); var seed = Integer("qmcSeed");
            await Run(async ct =>
            {
                // The sampling runs on the thread pool. The same token goes both to Task.Run and
                // to the routine, so a cancellation can take effect before the task starts or
                // while it runs.
                var uncertainty = await Task.Run(() => ScientificUncertainty.MonteCarloQnmr(q, au, su, nu, pu, q.Evidence, correlations, n, seed, ct), ct);
                // The uncertainty is stored under its own key, paired with the qNMR input it was
                // sampled from, and its description replaces the earlier Calculate summary in the
                // same output block.
                SetReviewResult("uncertainty-monte-carlo", new JobReview<QnmrInput, MonteCarloUncertainty>(q, uncertainty), false); output.Text = DescribeMonteCarlo(uncertainty);
            });
        }));
        page.Children.Add(new Expander { Header = L("Incertidumbre de la cantidad qNMR", "qNMR amount uncertainty"), Content = advanced, Margin = new Thickness(4) });
    }

    void BuildNativeStudies()
    {
        // The studies page is a tab control. Study adds a scrollable tab and returns its panel,
        // and tabs appear in call order. The joint, spectral Mn and sample builders receive the
        // TabControl itself so they can add their own tabs.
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
        // The lot tab pairs shared condition fields with a long-format table that has one row per
        // sample, preparation and feature, plus a descriptive z limit in an expander.
        p.Children.Add(Text(L("Una fila por característica y preparación. Exactamente una muestra evaluada (Control=false), ≥3 controles independientes. Condiciones comunes revisadas; no se reescala a tablas anteriores.", "One row per feature and preparation. Exactly one evaluated sample (Control=false), ≥3 independent controls. Reviewed common conditions; no rescaling to earlier tables."), 13, false));
        Field(p, "lotFamily", L("Familia", "Family")); Field(p, "lotNucleus", L("Núcleo", "Nucleus")); Field(p, "lotSolvent", L("Disolvente", "Solvent"));
        Field(p, "lotProtocol", L("Huella del protocolo común", "Common protocol fingerprint")); Field(p, "lotT", "T / K"); Field(p, "lotC", "C / mg·mg⁻¹");
        var table = Editable(p, ("Sample", typeof(string)), ("Preparation", typeof(string)), ("Control", typeof(bool)), ("Feature", typeof(string)), ("Value", typeof(double)));
        // The z limit defaults to 3 and is parsed only when Compare is clicked.
        var advanced = new StackPanel(); Field(advanced, "lotZ", L("Límite z descriptivo", "Descriptive z limit"), "3");
        p.Children.Add(new Expander { Header = L("Avanzado · cribado", "Advanced · screening"), Content = advanced });
        DataGrid result = Table();
        var note = Text("", 13, false);
        p.Children.Add(Action(L("Comparar lote", "Compare lot"), () =>
        {
            // Rows are grouped by sample, preparation and control role together, so the same
            // sample listed once as control and once as evaluated becomes two fingerprints. Only
            // one evaluated preparation is allowed.
            var samples = Committed(table.data, table.grid).GroupBy(r => (Sample: Cell(r, "Sample"), Preparation: Cell(r, "Preparation"), Control: r.Field<bool?>("Control") == true)).ToArray();
            var tests = samples.Where(g => !g.Key.Control).ToArray(); if (tests.Length != 1) throw new ArgumentException("Exactly one evaluated sample/preparation is required.");
            // Features are ordered ordinally so every fingerprint lists names and values in the
            // same order whatever the row order in the grid.
            SampleFingerprint Fingerprint(IGrouping<(string Sample, string Preparation, bool Control), DataRow> g) { var rows = g.OrderBy(r => Cell(r, "Feature"), StringComparer.Ordinal).ToArray(); return new(g.Key.Sample, g.Key.Preparation, Field("lotFamily"), Field("lotNucleus"), Field("lotSolvent"), Field("lotProtocol"), NumericField("lotT"), NumericField("lotC"), [.. rows.Select(r => Cell(r, "Feature"))], [.. rows.Select(r => Numeric(r, "Value"))]); }
            var job = new LotJob(Fingerprint(tests[0]), [.. samples.Where(g => g.Key.Control).Select(Fingerprint)], NumericField("lotZ"));
            // Compare receives the parts of the job itself, so the stored review input is exactly
            // what was compared.
            var decision = ResinLotAnalysis.Compare(job.Current, job.Controls, job.ZLimit);
            SetReviewResult("resin-lots", new JobReview<LotJob, LotReview>(job, decision), false);
            // The per-feature rows of the decision fill the result grid; the translated notice
            // goes below it.
            result.ItemsSource = decision.Features;
            note.Text = UiText.TranslateDisplay(decision.Notice);
        }));
        p.Children.Add(result); p.Children.Add(note);
    }

    void BuildNativeKinetics(StackPanel p)
    {
        p.Children.Add(Text(L("La tasa es aparente; señal relativa no es automáticamente conversión química. Registre la duración real de cada adquisición para comprobar evolución durante la rampa.", "The rate is apparent; relative signal is not automatically chemical conversion. Record each acquisition's actual duration to check evolution during a ramp."), 13, false));
        Field(p, "kinSample", L("Identidad de la misma muestra", "Same-sample identity"));
        // Each row is one acquisition: start time, acquisition duration, signal and an optional
        // standard uncertainty.
        var table = Editable(p, ("ElapsedSeconds", typeof(double)), ("AcquisitionDurationSeconds", typeof(double)), ("Signal", typeof(double)), ("StandardUncertainty", typeof(double)));
        var quantitative = Check(L("Protocolo cuantitativo revisado", "Quantitative protocol reviewed")); p.Children.Add(quantitative);
        var note = Text("", 13, false);
        p.Children.Add(Action(L("Revisar serie temporal", "Review time series"), () =>
        {
            // Every point gets the same sample identity, taken from the kinSample field at click
            // time. Rows keep grid order, and a blank uncertainty becomes null through
            // MaybeNumeric.
            var job = new KineticsJob(Committed(table.data, table.grid).Select(r => new KineticPoint(fields["kinSample"].Text, Numeric(r, "ElapsedSeconds"), Numeric(r, "AcquisitionDurationSeconds"), Numeric(r, "Signal"), MaybeNumeric(r, "StandardUncertainty"))).ToArray(), quantitative.IsChecked == true);
            var result = ResinKinetics.Analyze(job.Points, job.QuantitativeProtocolReviewed);
            SetReviewResult("kinetics", new JobReview<KineticsJob, KineticResult>(job, result), false);
            // The apparent rate and R² are shown with seven significant digits, alongside the
            // ramp-evolution flag and the translated notice.
            note.Text = string.Concat(L("k aparente", "k apparent"), $"={result.ApparentRatePerSecond:G7} s⁻¹ · R²={result.R2:G7} · ", L("evolución durante rampa", "evolution during ramp"), $"={result.EvolutionDuringRampRisk}\n", UiText.TranslateDisplay(result.Notice));
        }));
        p.Children.Add(note);
    }

    void BuildNativeFamily(StackPanel p)
    {
        p.Children.Add(Text(L("Preparaciones independientes y condiciones idénticas. Decida la partición ajuste/validación ANTES del cálculo. No valida masas absolutas de resinas ramificadas ni sustituye PS/PPG/TBO.", "Independent preparations and identical conditions. Decide training/validation separation BEFORE fitting. Does not validate absolute branched-resin masses or replace PS/PPG/TBO."), 13, false));
        Field(p, "familyName", L("Familia molecular", "Molecular family")); Field(p, "familyConditions", L("Unidades de D, condiciones y fuente de las masas", "D units, conditions and reference-mass source"));
        // Column D has no StudyColumn entry, so its header reads simply "D"; ValidationOnly marks
        // rows held out of the fit.
        var table = Editable(p, ("Preparation", typeof(string)), ("D", typeof(double)), ("ReferenceMass", typeof(double)), ("ValidationOnly", typeof(bool)));
        var note = Text("", 13, false);
        p.Children.Add(Action(L("Ajustar y comprobar calibración", "Fit and check calibration"), () =>
        {
            // An untouched ValidationOnly checkbox holds no value and counts as a training row.
            var job = new FamilyCalibrationJob(fields["familyName"].Text, fields["familyConditions"].Text, Committed(table.data, table.grid).Select(r => new CalibrationSample(Cell(r, "Preparation"), Numeric(r, "D"), Numeric(r, "ReferenceMass"), r.Field<bool?>("ValidationOnly") == true)).ToArray());
            // Fit receives the job's own fields, so the stored review input matches the fitted
            // data.
            var result = FamilyMassCalibration.Fit(job.Family, job.Conditions, job.Samples);
            SetReviewResult("family-calibration", new JobReview<FamilyCalibrationJob, FamilyCalibration>(job, result), false);
            // The fitted line is printed as a formula. A slope of -0.5 and an intercept of -8
            // appear as "log10(D)=-0.5 log10(M)+-8", followed by the D domain of the data and the
            // validation RMSE.
            note.Text = string.Concat($"log10(D)={result.Slope:G8} log10(M)+{result.Intercept:G8}\n", L("Dominio D", "D domain"), $"=[{result.MinimumD:G7},{result.MaximumD:G7}] · ", L("RMSE validación log10(M)", "validation RMSE log10(M)"), $"={result.ValidationRmseLog10Mass:G7}\n", UiText.TranslateDisplay(result.Notice));
        }));
        p.Children.Add(note);
        // The second family calibration section is appended to the same tab panel, below this one.
        BuildFamilyV2(p);
    }

    void BuildNativeOverlap(StackPanel p)
    {
        // The overlap tab gathers measured D anchors with their evidence, a descending ppm axis
        // and a signed spectra table, either typed or loaded from a linked region, and then
        // separates components asynchronously.
        p.Children.Add(Text(L("Anclas D MEDIDAS, no corregidas, y evidencia independiente obligatorias. La suma de componentes más residuo firmado conserva el área observada; no fuerza concentraciones ni una jerarquía de intensidades.", "MEASURED, uncorrected D anchors and independent evidence are mandatory. Components plus signed residual conserve observed area; no concentrations or intensity hierarchy are forced."), 13, false));
        Field(p, "overlapPreparation", L("Identidad de preparación", "Preparation identity"));
        var stationary = Check(L("Preparación estacionaria y extracciones revisadas", "Stationary preparation and extraction reviewed")); p.Children.Add(stationary);
        var anchors = Editable(p, ("MeasuredD", typeof(double)), ("IndependentEvidence", typeof(string)));
        Field(p, "overlapPpm", L("Eje ppm descendente (separado por ;)", "Descending ppm axis (separated by ;)"));
        var matrixPanel = new StackPanel(); p.Children.Add(matrixPanel);
        (DataTable data, DataGrid grid)? matrix = null; double[]? matrixPpm = null;
        p.Children.Add(Action(L("Crear tabla de espectros firmados", "Create signed spectra table"), () =>
        {
            // Positions must be strictly descending with no duplicates. The first column holds
            // the b value and I0..I(n-1) the intensities, one per ppm position.
            var ppm = NumericList("overlapPpm");
            // With "7.2;7.1;7.1" the pair (7.1, 7.1) fails the strict descending test and the
            // table is not created.
            if (ppm.Length < 2 || ppm.Length > 256 || ppm.Zip(ppm.Skip(1)).Any(v => v.First <= v.Second)) throw new ArgumentException("Use 2–256 descending ppm positions in the native table; larger arrays can use the typed research contract.");
            matrixPanel.Children.Clear();
            // Clearing the panel drops the previous grid and its data, so any intensities typed
            // earlier are lost when the table is recreated.
            matrix = Editable(matrixPanel, [("bSI", typeof(double)), .. ppm.Select((_, i) => ("I" + i, typeof(double)))]); matrixPpm = ppm;
            // Column 0 is bSI, so data column c shows ppm[c - 1]; the G6 header in the UI culture
            // is for display only and never parsed.
            for (int c = 1; c < matrix.Value.grid.Columns.Count; c++) matrix.Value.grid.Columns[c].Header = "δ " + ppm[c - 1].ToString("G6", UiText.Culture);
        }));
        // As on the qNMR page, the region is captured when the page is built, and the load action
        // exists only if a region was linked at that moment.
        var linked = signal?.SpectralRegion;
        if (linked is not null)
        {
            p.Children.Add(Action(L("Cargar región original vinculada", "Load linked original region"), () =>
            {
                // The ppm axis is written in descending order and each row pairs the b value of
                // acquisition r with spectrum r read in that same order, so cells line up with the
                // column headers. A newly loaded region never inherits an earlier stationarity
                // review.
                var indices = Enumerable.Range(0, linked.Ppm.Length).OrderByDescending(i => linked.Ppm[i]).ToArray();
                // The axis is written in invariant "R" form and parsed back through NumericList,
                // so matrixPpm equals what the separate action will parse from the same text.
                fields["overlapPpm"].Text = string.Join(';', indices.Select(i => linked.Ppm[i].ToString("R", CultureInfo.InvariantCulture)));
                var ppm = NumericList("overlapPpm");
                matrixPanel.Children.Clear();
                matrix = Editable(matrixPanel, [("bSI", typeof(double)), .. ppm.Select((_, i) => ("I" + i, typeof(double)))]); matrixPpm = ppm;
                for (int c = 1; c < matrix.Value.grid.Columns.Count; c++) matrix.Value.grid.Columns[c].Header = "δ " + ppm[c - 1].ToString("G6", UiText.Culture);
                // One row is added per b value, and each Rows.Add also fires RowChanged on the new
                // table.
                for (int r = 0; r < signal!.BSi.Length; r++) matrix.Value.data.Rows.Add(new object[] { signal.BSi[r] }.Concat(indices.Select(i => (object)linked.Spectra[r][i])).ToArray());
                status.Text = linked.Evidence;
                stationary.IsChecked = false;
                InvalidatePendingReview();
            }));
        }
        var note = Text("", 13, false);
        var areas = Table();
        p.Children.Add(AsyncAction(L("Separar con anclas D y revisar residuo", "Separate with D anchors and review residual"), async () =>
        {
            if (matrix is null) throw new ArgumentException("Create or load the signed spectra table first.");
            // The spectra and anchor tables are both committed before either is read, so an open
            // cell in one grid cannot be missed while the other is read.
            var m = Committed(matrix.Value.data, matrix.Value.grid); var anchorRows = Committed(anchors.data, anchors.grid);
            var ppm = NumericList("overlapPpm");
            // If overlapPpm is edited after the table is built, the column count or the positions no
            // longer match and the calculation stops instead of pairing intensities with the wrong positions.
            if (matrix.Value.data.Columns.Count != ppm.Length + 1 || matrixPpm is not null && !ppm.SequenceEqual(matrixPpm)) throw new ArgumentException("The ppm axis changed; recreate the spectral table before calculating.");
            // The anchor D values and evidence strings are built from the same committed rows in
            // the same order, so each D stays paired with its evidence; the stationarity flag is
            // read at click time.
            var input = new OverlapInput([.. m.Select(r => Numeric(r, "bSI"))], ppm, [.. m.Select(r => SignalIntensities(ppm, r))], [.. anchorRows.Select(r => Numeric(r, "MeasuredD"))], [.. anchorRows.Select(r => Cell(r, "IndependentEvidence"))], fields["overlapPreparation"].Text, stationary.IsChecked == true);
            // FitOverlap runs under Run with its token and writes to the areas grid and the note.
            await Run(ct => FitOverlap(input, areas, note, ct));
        }));
        p.Children.Add(areas); p.Children.Add(note);
    }

    void BuildResolution()
    {
        var page = Page(L("Resolución · ensayos sintéticos", "Resolution · synthetic trials"));
        page.Children.Add(Text(L("¿Qué puede separar esta rampa bajo un modelo declarado?", "What can this ramp separate under a declared model?"), 20, true));
        // The resolution page only gathers trial settings in keyed fields; its single action
        // receives just the output table and note.
        page.Children.Add(Text(L("Esto genera mezclas sintéticas, NO nuevas mediciones. Todos los métodos reciben exactamente el mismo ruido en cada repetición. Se comparan componentes de la distribución original, nunca gaussianas visuales ni probabilidades de identidad.", "This generates synthetic mixtures, NOT new measurements. All methods receive exactly the same noise in each repetition. It compares original-distribution components, never visual Gaussians or identity probabilities."), 13, false));
        // Slow D defaults to .3 in units of 10⁻⁹ m²/s; ratios, amplitude ratios and SNR are
        // semicolon-separated lists.
        Field(page, "resSlow", L("D lenta sintética · ×10⁻⁹ m²/s", "Synthetic slow D · ×10⁻⁹ m²/s"), ".3");
        Field(page, "resRatios", L("Relaciones D rápida/lenta (separadas por ;)", "Fast/slow D ratios (separated by ;)"), "2;4");
        Field(page, "resAreas", L("Relaciones amplitud rápida/lenta", "Fast/slow amplitude ratios"), ".1;1;10");
        Field(page, "resSnr", "SNR", "30;100");
        var advanced = new StackPanel();
        // Repeats, seed and the D and area tolerances default to 3, 73019, .15 and .1.
        Field(advanced, "resRepeats", L("Repeticiones por condición", "Repetitions per condition"), "3");
        Field(advanced, "resSeed", L("Semilla", "Seed"), "73019");
        Field(advanced, "resDTolerance", L("Tolerancia relativa de recuperación D", "Relative D recovery tolerance"), ".15");
        Field(advanced, "resAreaTolerance", L("Tolerancia absoluta de fracción de área", "Absolute area-fraction tolerance"), ".1");
        page.Children.Add(new Expander { Header = L("Avanzado · criterios del ensayo", "Advanced · trial criteria"), Content = advanced, Margin = new Thickness(4) });
        page.Children.Add(Text(L("Se utilizan los métodos y la rejilla elegidos en Fiabilidad. Debe haber ≥9 b distintos y ambas D verdaderas dentro del rango. Máximo 500 inversiones. Las incertidumbres experimentales no se deducen de estos ensayos.", "Uses the methods and grid selected in Reliability. Requires ≥9 distinct b values and both truth D values inside the range. Maximum 500 inversions. Experimental uncertainty is not inferred from these trials."), 13, false));
        var table = Table(); var note = Text("", 13, false);
        page.Children.Add(AsyncAction(L("Ejecutar ensayo de recuperación sintético", "Run synthetic recovery benchmark"), async () =>
        {
            await RunResolutionBenchmark(table, note);
        }));
        page.Children.Add(table); page.Children.Add(note);
    }

    /// <summary>
    /// Readers always get a snapshot, never the mutable pending record.
    /// </summary>
    public ScientificReviewRecord? CurrentReview => pendingReview?.Snapshot();
    /// <summary>
    /// Each call appends the translated notice on a new line, so repeated notices accumulate in the
    /// context text.
    /// </summary>
    public void ShowSourceNotice(string notice) => context.Text += "\n" + UiText.TranslateDisplay(notice);
}
