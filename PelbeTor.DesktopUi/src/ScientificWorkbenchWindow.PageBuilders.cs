/*
 * Builds several pages of the scientific workbench window: an uncertainty budget, a qNMR
 * calculator, an acquisition planner and a data/research tab. It also renders the stored
 * reliability review as text, parses integer fields and runs asynchronous jobs. Form values are
 * read by string key through Value, Optional and the fields dictionary. Each page's action stores
 * what it computed in lastResult. Run uses the cancellation field as its in-progress marker, so
 * only one job runs at a time, and it restores the controls afterwards whether the job succeeds,
 * is cancelled or fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.DesktopServices;

namespace PelbeTor.DesktopUi
{
    public sealed partial class ScientificWorkbenchWindow : Window
    {
        /// <summary>
        /// Builds one text block from the stored review, or leaves the summary unchanged when there
        /// is none. The sections come in this order: stability per method (or a placeholder when
        /// the list is empty), warnings, distribution contracts, forward diagnostics with any
        /// acquisition audit, and finally the all-points fit. Each section is joined with newlines
        /// and separated by "\n", so an empty section leaves a blank line.
        /// </summary>
        private void RenderReliabilitySummary()
        {
            // Reads the field once, so the null check and all the formatting below use the same
            // review instance.
            ReliabilityReview? review = reliability;
            if (review is null) return;
            summary.Text = (review.MethodStabilities.Length == 0
                ? L("Estabilidad no calculada.", "Stability not calculated.")
                : string.Join("\n", review.MethodStabilities.Select(s => s.Method + ": " + UiText.TranslateDisplay(s.Review.Conclusion) + "\n" + UiText.TranslateDisplay(s.Review.Notice)))) + "\n" +
                string.Join("\n", review.Methods.SelectMany(r => r.Warnings.Select(w => r.Method + ": " + UiText.TranslateDisplay(w)))) + "\n" +
                string.Join("\n", review.Methods.Where(r => r.DistributionContract is not null).Select(r => r.Method + ": " + r.DistributionContract!.Describe(UiText.Language))) + "\n" +
                string.Join("\n", review.Methods.Where(r => r.ForwardDiagnostics is not null).Select(r => r.Method + ": " + r.ForwardDiagnostics!.Describe(UiText.Language) + "\n" + r.ForwardModel?.AcquisitionAudit?.Describe(UiText.Language))) +
                (review.LinearAllPoints?.Baseline is LogFitStatistics all
                    ? "\n" + L($"Ajuste lineal TODOS los puntos positivos: D medida {all.MeasuredD.ToString("G6", UiText.Culture)}; R² {all.R2.ToString("G6", UiText.Culture)}; n={all.Count}. No elimina puntos para mejorar R²." , $"Linear fit of ALL positive points: measured D {all.MeasuredD.ToString("G6", UiText.Culture)}; R² {all.R2.ToString("G6", UiText.Culture)}; n={all.Count}. Does not remove points to improve R².")
                    : "\n" + L("Sin ajuste logarítmico evaluable.", "No evaluable logarithmic fit."));
        }

        /// <summary>
        /// Accepts only whole numbers within int range. For example, 3.0 returns 3 and 2.5 throws.
        /// NaN also throws, because NaN never equals its own truncation, and ±∞ throws on the range
        /// checks.
        /// </summary>
        private int Integer(string key)
        {
            double v = Value(key);
            if (v != Math.Truncate(v) || v < int.MinValue || v > int.MaxValue) throw new ArgumentException("Se requiere un entero en " + key);
            return (int)v;
        }

        /// <summary>
        /// Runs one cancellable job while the window's controls are locked. The passed action
        /// receives the token. An OperationCanceledException becomes the cancelled status, and any
        /// other exception becomes a translated "not completed" message instead of propagating.
        /// </summary>
        private async Task Run(Func<CancellationToken, Task> action)
        {
            // A non-null cancellation source means a job is already running, so a second call
            // returns without doing anything.
            if (cancellation is not null) return;
            cancellation = new();
            cancel.IsEnabled = true;
            progress.Visibility = Visibility.Visible;
            tabs.IsEnabled = false;
            foreach (var button in actions) button.IsEnabled = false;
            // The finally block disposes the source and sets it to null, which allows the next
            // Run. It then re-enables the tabs and buttons and refreshes the review, benchmark and
            // exchange action states, on success, cancellation or error alike.
            try
            {
                await action(cancellation.Token);
                status.Text = L("Revisión completada. Puede exportarla; no se ha añadido al resultado final ni demuestra validación experimental.", "Review completed. You can export it; it has not been added to the final result and does not demonstrate experimental validation.");
            }
            catch (OperationCanceledException) { status.Text = L("Cancelado. Los puntos de control de métodos terminados se conservan si estaban activados.", "Cancelled. Completed-method checkpoints were preserved if enabled."); }
            catch (Exception exception) { status.Text = L("No se completó: ", "Not completed: ") + UiText.TranslateDisplay(exception.Message); }
            finally { cancellation.Dispose(); cancellation = null; cancel.IsEnabled = false; progress.Visibility = Visibility.Collapsed; tabs.IsEnabled = true; foreach (var button in actions) button.IsEnabled = true; UpdateReviewAcceptance(); UpdateBenchmarkActions(); UpdateExchangeActions(); }
        }

        /// <summary>
        /// The uncertainty page is built by BuildCorrelatedUncertainty.
        /// </summary>
        private void BuildUncertainty() { BuildCorrelatedUncertainty(); }

        /// <summary>
        /// Builds an uncertainty page with three calculations: D, then Rh and apparent mass in
        /// expanders. All three share one evidence field and one independence checkbox, and each
        /// writes its estimate to lastResult and to its own output block.
        /// </summary>
        private void BuildLegacyUncertainty()
        {
            StackPanel p = Page("Incertidumbre");
            p.Children.Add(Text("Presupuesto explícito, no falsa precisión", 20, true));
            p.Children.Add(Text("Déjelo vacío si no se conoce. Un valor desconocido no se convierte en cero. La incertidumbre del ajuste no cubre calibración, viscosidad ni sesgos del modelo. Este formulario supone independencia; el motor admite matrices de correlación para análisis documentados.", 13));
            Field(p, "ud", "D medida · ×10⁻⁹ m²/s", "");
            Field(p, "ufit", "Incertidumbre estándar de D medida", "");
            Field(p, "ub", "Incertidumbre relativa de b · %", "");
            Field(p, "uref", "Incertidumbre relativa del factor patrón · %", "");
            Field(p, "utemp", "Incertidumbre relativa del factor térmico · %", "");
            Field(p, "uevidence", "Fuente / justificación de las incertidumbres", "");
            CheckBox independence = Check("He revisado la hipótesis de independencia entre las fuentes", false);
            p.Children.Add(independence);
            TextBlock output = Text("", 13);
            p.Children.Add(Action("Calcular incertidumbre de D", () =>
            {
                // Combining is refused until the independence checkbox is ticked. The Rh and mass
                // actions below check the same box.
                if (independence.IsChecked != true) throw new InvalidOperationException("Revise las correlaciones antes de combinar incertidumbres.");
                // With no loaded signal, or a null factor, the reference and thermal factors
                // default to 1. The percentage fields are divided by 100, so entering 2 passes
                // 0.02.
                var estimate = ScientificUncertainty.Diffusion(Value("ud"), signal?.ReferenceFactor ?? 1, signal?.TemperatureFactor ?? 1,
                    Optional("ufit"), Optional("ub") / 100, Optional("uref") / 100, Optional("utemp") / 100, fields["uevidence"].Text);
                lastResult = estimate;
                // A null standard uncertainty is shown as not estimable rather than zero, and
                // Missing lists the inputs the budget lacked.
                output.Text = UiText.F($"{estimate.Quantity}: {estimate.Value:G8}\nIncertidumbre estándar: {estimate.StandardUncertainty?.ToString("G6", UiText.Culture) ?? UiText.T("NO ESTIMABLE: presupuesto incompleto")}\nFaltan: {string.Join(", ", estimate.Missing)}\n{UiText.TranslateDisplay(estimate.Notice)}");
            }));
            p.Children.Add(output);
            var rhPanel = new StackPanel(); p.Children.Add(new Expander { Header = "Propagar a Rh · escala común de D", Content = rhPanel, Margin = new Thickness(6) });
            rhPanel.Children.Add(Text("No estima incertidumbre de la forma de una distribución. Rh medio y D media deben proceder de la misma banda y condiciones; no sustituye ⟨1/D⟩ por 1/⟨D⟩.", 13));
            Field(rhPanel, "urh", "Rh medio calculado · Å", "");
            Field(rhPanel, "urhd", "D media final · ×10⁻⁹ m²/s", ""); Field(rhPanel, "urhdu", "Incertidumbre estándar de D final", "");
            // Temperature and viscosity are prefilled from the signal with invariant-culture G8
            // text, and left empty when the signal lacks them.
            Field(rhPanel, "urht", "Temperatura del resultado · K", signal?.TemperatureK?.ToString("G8", System.Globalization.CultureInfo.InvariantCulture) ?? ""); Field(rhPanel, "urhtu", "Incertidumbre estándar de T · K", "");
            Field(rhPanel, "urheta", "Viscosidad del resultado · Pa·s", signal?.ViscosityPas?.ToString("G8", System.Globalization.CultureInfo.InvariantCulture) ?? ""); Field(rhPanel, "urhetau", "Incertidumbre estándar de η · Pa·s", "");
            TextBlock rhOutput = Text("", 13); rhPanel.Children.Add(Action("Propagar incertidumbre a Rh", () => {
                if (independence.IsChecked != true) throw new InvalidOperationException("Revise independencia/correlaciones; fuente obligatoria en el presupuesto superior.");
                // The evidence text comes from the upper budget's uevidence field, not from a
                // field of this panel.
                var e = ScientificUncertainty.Radius(Value("urh"), Value("urhd"), Value("urht"), Value("urheta"), Optional("urhdu"), Optional("urhtu"), Optional("urhetau"), fields["uevidence"].Text);
                lastResult = e; rhOutput.Text = UiText.F($"Rh {e.Value:G7} Å · u(k=1) {e.StandardUncertainty?.ToString("G6", UiText.Culture) ?? UiText.T("incompleta")}\n{UiText.TranslateDisplay(e.Notice)}");
            })); rhPanel.Children.Add(rhOutput);
            // The displayed model log₁₀D = a·log₁₀M + b inverts to M = 10^((log₁₀D − b)/a). For
            // example, a = −0.5, b = −8 and D = 1e−10 give (−10 + 8)/−0.5 = 4, so M = 10⁴.
            var mPanel = new StackPanel(); p.Children.Add(new Expander { Header = "Propagar a M aparente · calibración log–log", Content = mPanel, Margin = new Thickness(6) });
            mPanel.Children.Add(Text("Modelo explícito log₁₀(D)=a log₁₀(M)+b; D y coeficientes deben usar las mismas unidades y condiciones. No aplica automáticamente PS/PPG ni el modelo de concentración. Pendiente e intercepto suelen estar correlacionados: use el motor con su matriz cuando corresponda.", 13));
            Field(mPanel, "umd", "D según unidades de la calibración", ""); Field(mPanel, "umdu", "Incertidumbre estándar de D", "");
            Field(mPanel, "uma", "Pendiente a", ""); Field(mPanel, "umau", "Incertidumbre estándar de a", "");
            Field(mPanel, "umb", "Intercepto b", ""); Field(mPanel, "umbu", "Incertidumbre estándar de b", "");
            TextBlock mOutput = Text("", 13); mPanel.Children.Add(Action("Propagar incertidumbre a masa aparente", () => {
                if (independence.IsChecked != true) throw new InvalidOperationException("Revise independencia/correlaciones; fuente obligatoria en el presupuesto superior.");
                // Slope, intercept and D uncertainties are passed separately. This form supplies
                // no slope–intercept correlation.
                var e = ScientificUncertainty.PowerLawMass(Value("umd"), Value("uma"), Value("umb"), Optional("umdu"), Optional("umau"), Optional("umbu"), fields["uevidence"].Text);
                lastResult = e; mOutput.Text = UiText.F($"M aparente {e.Value:G7} Da · u(k=1) {e.StandardUncertainty?.ToString("G6", UiText.Culture) ?? UiText.T("incompleta")}\n{UiText.TranslateDisplay(e.Notice)}");
            })); mPanel.Children.Add(mOutput);
        }

        /// <summary>
        /// The qNMR page is built by BuildNativeQnmr.
        /// </summary>
        private void BuildQnmr() { BuildNativeQnmr(); }

        /// <summary>
        /// Builds a qNMR form that packs integrals, proton counts, standard amount, purity, an
        /// optional volume and three review checkboxes into a QnmrInput for
        /// QuantitativeNmr.Calculate.
        /// </summary>
        private void BuildLegacyQnmr()
        {
            StackPanel p = Page("qNMR");
            p.Children.Add(Text("De integrales a cantidad de sustancia", 20, true));
            p.Children.Add(Text("Use integrales comparables de adquisición cuantitativa. Ni altura del pico ni fracción de una banda DOSY equivalen por sí solas a concentración.", 13));
            Field(p, "qa", "Integral del analito", ""); Field(p, "qna", "Protones del analito", "");
            Field(p, "qs", "Integral del patrón", ""); Field(p, "qns", "Protones del patrón", "");
            Field(p, "qamount", "Cantidad nominal de patrón · mol", ""); Field(p, "qpurity", "Pureza del patrón · fracción 0–1", "");
            Field(p, "qvolume", "Volumen de disolución · L (opcional)", ""); Field(p, "qevidence", "Protocolo y evidencia", "");
            CheckBox acquisition = Check("Adquisición cuantitativa revisada", false), relaxation = Check("Relajación y tiempos revisados", false), baseline = Check("Línea base, solapamiento y regiones revisados", false);
            p.Children.Add(acquisition); p.Children.Add(relaxation); p.Children.Add(baseline);
            TextBlock output = Text("", 13);
            p.Children.Add(Action("Calcular cantidad / concentración", () =>
            {
                double integral = Value("qa");
                // Proton counts go through Integer, so a fractional count such as 1.5 throws
                // before any calculation.
                int analyteProtons = Integer("qna");
                double standardIntegral = Value("qs");
                int standardProtons = Integer("qns");
                double amount = Value("qamount"), purity = Value("qpurity");
                // Volume is optional. When the result carries no concentration, the output says it
                // was not calculated without volume.
                double? volume = Optional("qvolume");
                // The three checkbox states are passed as booleans, unchecked or indeterminate
                // both count as false, and the evidence text is passed as typed.
                var input = new QnmrInput(integral, analyteProtons, standardIntegral, standardProtons, amount, purity, volume, acquisition.IsChecked == true, relaxation.IsChecked == true, baseline.IsChecked == true, fields["qevidence"].Text);
                QnmrResult result = QuantitativeNmr.Calculate(input);
                // Stores the input and its result together, so lastResult keeps the values the
                // result came from.
                lastResult = new { input, result };
                output.Text = UiText.F($"Cantidad {result.AmountMol:G8} mol\nConcentración {result.ConcentrationMolPerLiter?.ToString("G8", UiText.Culture) ?? UiText.T("no calculada sin volumen")} mol/L\n{UiText.TranslateDisplay(result.Notice)}");
            }));
            p.Children.Add(output);
        }

        /// <summary>
        /// Builds the acquisition planner: a structure-prediction button, gradient design access,
        /// the expected D range and point count, and an action that fills the table and detail
        /// text.
        /// </summary>
        private void BuildPlanner()
        {
            StackPanel p = Page("Adquisición");
            p.Children.Add(Text("Planificar la rampa y los controles", 20, true));
            TextBlock structurePrediction = Text("", 13);
            // The button starts with empty content. Its caption is set by the language handler
            // below rather than by this label.
            Button predictStructure = Action("", () =>
            {
                OpenStructureDiffusion();
            });
            predictStructure.Name = "StructureDiffusionPredictor";
            DesktopUiLocalization.SetSkip(predictStructure, true);
            EventHandler languageChanged = (_, _) => predictStructure.Content = L("Predecir difusión desde una estructura…", "Predict diffusion from a structure…");
            // The handler is attached to the static UiText.LanguageChanged event and detached when
            // the window closes. Otherwise the static event would keep this button and window
            // reachable after closing.
            UiText.LanguageChanged += languageChanged;
            Closed += (_, _) => UiText.LanguageChanged -= languageChanged;
            // Invoked once right away to set the caption in the current language.
            languageChanged(null, EventArgs.Empty);
            p.Children.Add(predictStructure);
            BuildGradientDesignAccess(p);
            // Defaults: slowest D 0.2 and fastest D 2 (×10⁻⁹ m²/s), 24 points, and a 0.05 final
            // fraction for the slow component.
            Field(p, "slow", "D más lenta esperada · ×10⁻⁹ m²/s", ".2"); Field(p, "fast", "D más rápida esperada · ×10⁻⁹ m²/s", "2"); Field(p, "npoints", "Número de puntos", "24"); Field(p, "target", "Fracción final objetivo para D lenta", ".05");
            CheckBox evolving = Check("La muestra evoluciona durante la adquisición (proponer p-DOSY)", false); p.Children.Add(evolving);
            DataGrid table = Table(); TextBlock detail = Text("", 13);
            p.Children.Add(Action("Proponer b y orden de adquisición", () =>
            {
                // The p-DOSY checkbox is passed in so the proposal can take the evolving-sample
                // case into account.
                ProposeAcquisition(evolving, table, detail);
            }));
            p.Children.Add(table); p.Children.Add(detail);
        }

        /// <summary>
        /// Builds the data tab as a four-row grid: the toolbar and job description size to their
        /// content, the job editor takes the remaining height, and the summary and result tabs get
        /// a fixed 180 pixels.
        /// </summary>
        private void BuildResearch()
        {
            Grid content = new() { Margin = new Thickness(12) };
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.RowDefinitions.Add(new RowDefinition());
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(180) });
            WrapPanel toolbar = new(); toolbar.Children.Add(operation);
            toolbar.Children.Add(Action("Cargar datos JSON…", LoadJob));
            toolbar.Children.Add(Action("Plantilla sintética", LoadTemplate));
            toolbar.Children.Add(Action("Guardar entrada…", SaveInput));
            toolbar.Children.Add(AsyncAction("Ejecutar revisión", ExecuteJob));
            // The Bruker FID import and the ultrafast CPMG window are offered only when the
            // product name does not contain "Resin", ignoring case.
            if (!product.Contains("Resin", StringComparison.OrdinalIgnoreCase))
            {
                toolbar.Children.Add(Action("Importar FID Bruker 1D…", ImportFid));
                // Each click opens a new CPMG window, passing this window to it.
                toolbar.Children.Add(Action("Ultrafast CPMG · abrir SER…", () => new UltrafastCpmgWindow(this).Show()));
            }
            content.Children.Add(toolbar);
            // The toolbar stays in row 0 by default, so only the later children need an explicit
            // row.
            Grid.SetRow(jobDescription, 1); content.Children.Add(jobDescription);
            Grid.SetRow(jobEditor, 2); content.Children.Add(jobEditor);
            TabControl detailTabs = new();
            detailTabs.Items.Add(new TabItem { Header = "Resumen", Content = new ScrollViewer { Content = jobSummary, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
            detailTabs.Items.Add(new TabItem { Header = "Resultado completo", Content = resultJson });
            Grid.SetRow(detailTabs, 3); content.Children.Add(detailTabs);
            tabs.Items.Add(new TabItem { Header = "Datos / I+D", Content = content });
            // The index is set before the SelectionChanged handler is attached, so that first
            // change does not update the text. The initial description is therefore set directly
            // from the "overlap" key below.
            operation.SelectedIndex = 0;
            operation.SelectionChanged += (_, _) => jobDescription.Text = Description(operation.SelectedItem?.ToString() ?? "");
            jobDescription.Text = Description("overlap");
        }
    }
}
