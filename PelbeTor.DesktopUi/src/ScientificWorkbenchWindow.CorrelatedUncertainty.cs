/*
 * Builds the Uncertainty page of the workbench and supplies the text shown after each propagation
 * run. BuildCorrelatedUncertainty lays out three sections: measured D to final D, mean Rh through
 * a common D scale, and apparent mass from a log–log calibration. Each section has input fields, a
 * correlation block and two buttons that call the same propagation method, with false for first
 * order and true for Monte Carlo. The Monte Carlo trial count and seed are shared fields, and a
 * review checkbox is stored in _uncertaintyReviewed. DescribeUncertainty and DescribeMonteCarlo
 * format the two result types, and the InvalidatePendingReview overloads let grid and row events
 * reset review state through one parameterless method.
 */
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

public sealed partial class ScientificWorkbenchWindow : Window
{
    /// <summary>
    /// Adds every control in a fixed top-to-bottom order, so the order of the Children.Add calls is
    /// the on-screen order. L is always called with the Spanish text first and the English text
    /// second.
    /// </summary>
    private void BuildCorrelatedUncertainty()
    {
        // The page title goes through L like every other label. Each later control is appended to
        // correlatedPanel or to a section panel nested inside it.
        var correlatedPanel = Page(L("Incertidumbre", "Uncertainty"));
        correlatedPanel.Children.Add(Text(L("Fuentes, correlaciones y propagación reproducible", "Sources, correlations and reproducible propagation"), 20, true));
        // The scope note warns that blank inputs mean unknown, not zero. That is why the D fields
        // below are created with empty defaults rather than "0".
        correlatedPanel.Children.Add(Text(L("Las fuentes desconocidas quedan vacías, no a cero. La propagación no incluye sesgos no modelados ni identifica especies. Monte Carlo asume entradas gaussianas; los ensayos fuera del dominio físico se informan explícitamente.", "Unknown sources stay blank, not zero. Propagation excludes unmodelled biases and does not identify species. Monte Carlo assumes Gaussian inputs; draws outside the physical domain are explicitly reported."), 13, false));
        // The advanced and moment sections are added before the evidence field and the checkbox.
        // They therefore appear above them on the page.
        BuildAdvancedUncertainty(correlatedPanel);
        BuildCompatibleMomentUncertainty(correlatedPanel);
        // The justification field takes no default value and is shared by all three sections
        // below.
        Field(correlatedPanel, "uevidence", L("Fuente de cada incertidumbre y justificación", "Source of each uncertainty and justification"));
        // The same checkbox is kept in _uncertaintyReviewed and in a local. The local is used to
        // wire the events without going back through the field.
        var reviewed = _uncertaintyReviewed = Check(L("He revisado las distribuciones de entrada y las correlaciones", "I reviewed input distributions and correlations"));
        correlatedPanel.Children.Add(reviewed);
        // Both Checked and Unchecked call InvalidatePendingReview, so toggling the box in either
        // direction has the same effect on pending review state.
        reviewed.Checked += (_, _) => InvalidatePendingReview();
        reviewed.Unchecked += (_, _) => InvalidatePendingReview();
        var sampling = new StackPanel();
        // The 1000–200000 range appears only in the label text. Nothing in this method checks the
        // typed count.
        Field(sampling, "mcSamples", L("Ensayos Monte Carlo (1000–200000)", "Monte Carlo trials (1000–200000)"), "10000");
        // A fixed default seed means repeated runs with unchanged inputs start from the same
        // value. DescribeMonteCarlo echoes the seed in its output.
        Field(sampling, "mcSeed", L("Semilla reproducible", "Reproducible seed"), "73019");
        // WPF expanders start collapsed, so the sampling settings are hidden until the user opens
        // them.
        correlatedPanel.Children.Add(new Expander { Header = L("Avanzado · muestreo Monte Carlo", "Advanced · Monte Carlo sampling"), Content = sampling, Margin = new Thickness(4) });
        var dPanel = new StackPanel();
        // This is the only section expander set to IsExpanded = true. D propagation is therefore
        // open on first view, while Rh and mass start collapsed.
        correlatedPanel.Children.Add(new Expander
        {
            Header = L("D medida → D final", "Measured D → final D"),
            Content = dPanel,
            IsExpanded = true,
            Margin = new Thickness(4)
        });
        // All five D inputs use an empty default so an unknown source stays blank. The four
        // uncertainties are the fit uncertainty and three relative percentages for b, the
        // reference factor and the thermal factor.
        Field(dPanel, "ud", L("D medida · ×10⁻⁹ m²/s", "Measured D · ×10⁻⁹ m²/s"), "");
        Field(dPanel, "ufit", L("Incertidumbre estándar de D medida", "Standard uncertainty of measured D"), "");
        Field(dPanel, "ub", L("Incertidumbre relativa de b · %", "Relative standard uncertainty of b · %"), "");
        Field(dPanel, "uref", L("Incertidumbre relativa del factor patrón · %", "Relative standard uncertainty of reference factor · %"), "");
        Field(dPanel, "utemp", L("Incertidumbre relativa del factor térmico · %", "Relative standard uncertainty of thermal factor · %"), "");
        // The four correlation labels follow the same order as the four uncertainty sources above:
        // measured D, b scale, reference factor, thermal factor.
        _dCorr = Correlations(dPanel, "D measured", "b scale", "reference factor", "thermal factor");
        // The output text is created before the buttons but added after them, so results appear
        // beneath the two actions.
        _dOutput = Text("", 13);
        // First-order propagation uses the synchronous Action helper. The Monte Carlo variant
        // below uses AsyncAction and passes true to the same method.
        dPanel.Children.Add(Action(L("Propagar D · primer orden", "Propagate D · first order"), () => PropagateD(false)));
        dPanel.Children.Add(AsyncAction(L("Propagar D · Monte Carlo", "Propagate D · Monte Carlo"), () => PropagateD(true)));
        dPanel.Children.Add(_dOutput);
        var rhPanel = new StackPanel();
        correlatedPanel.Children.Add(new Expander { Header = L("Rh · escala común de D", "Rh · common D scale"), Content = rhPanel, Margin = new Thickness(4) });
        // The note limits the scope: the existing mean Rh is scaled through one common D factor.
        // The 1/D averaging and distribution shape are not re-estimated.
        rhPanel.Children.Add(Text(L("Rh medio ya calculado se perturba como escala común de D. No se reemplaza ⟨1/D⟩ por 1/⟨D⟩ ni se estima la incertidumbre de la forma de la distribución.", "The already calculated mean Rh is perturbed through a common D scale. It does not replace ⟨1/D⟩ by 1/⟨D⟩ or estimate uncertainty in distribution shape."), 13, false));
        Field(rhPanel, "urh", "Rh · Å");
        Field(rhPanel, "urhd", "D · ×10⁻⁹ m²/s");
        Field(rhPanel, "urhdu", "u(D)");
        // Temperature and viscosity are prefilled from signal when present, using the "R"
        // round-trip format in the invariant culture. If signal or the property is null, the field
        // starts blank instead.
        Field(rhPanel, "urht", "T · K", signal?.TemperatureK?.ToString("R", CultureInfo.InvariantCulture) ?? "");
        Field(rhPanel, "urhtu", "u(T) · K");
        Field(rhPanel, "urheta", "η · Pa·s", signal?.ViscosityPas?.ToString("R", CultureInfo.InvariantCulture) ?? "");
        Field(rhPanel, "urhetau", "u(η) · Pa·s");
        // Three correlation labels match the three perturbed quantities in field order: D scale, T
        // and η.
        _rhCorr = Correlations(rhPanel, "D common scale", "T", "η");
        _rhOutput = Text("", 13);
        rhPanel.Children.Add(Action(L("Propagar Rh · primer orden", "Propagate Rh · first order"), () => PropagateRh(false)));
        rhPanel.Children.Add(AsyncAction(L("Propagar Rh · Monte Carlo", "Propagate Rh · Monte Carlo"), () => PropagateRh(true)));
        rhPanel.Children.Add(_rhOutput);

        // The mass section repeats the D and Rh layout: fields, correlations, output text, then
        // first-order and Monte Carlo actions.
        var massPanel = new StackPanel();
        correlatedPanel.Children.Add(new Expander { Header = L("Masa aparente · calibración log–log", "Apparent mass · log–log calibration"), Content = massPanel, Margin = new Thickness(4) });
        // Inverting the stated model gives log₁₀(M) = (log₁₀(D) − b)/a. For example, D = 1e-10, a
        // = −0.5 and b = −8 give (−10 + 8)/−0.5 = 4, so M = 1e4. The slope and intercept come from
        // one fit, which is why their correlation must be declared.
        massPanel.Children.Add(Text(L("Modelo explícito log₁₀(D)=a log₁₀(M)+b, unidades y condiciones coherentes. No aplica PS/PPG ni concentración automáticamente. Declare la correlación pendiente–intercepto.", "Explicit model log₁₀(D)=a log₁₀(M)+b, with consistent units and conditions. Does not automatically apply PS/PPG or concentration. Declare slope–intercept correlation."), 13, false));
        Field(massPanel, "umd", "D");
        Field(massPanel, "umdu", "u(D)");
        Field(massPanel, "uma", "a");
        Field(massPanel, "umau", "u(a)");
        Field(massPanel, "umb", "b");
        Field(massPanel, "umbu", "u(b)");
        // The correlation labels list D, slope a and intercept b in the same order as the
        // value/uncertainty field pairs above.
        _mCorr = Correlations(massPanel, "D", "slope a", "intercept b");
        _mOutput = Text("", 13);
        massPanel.Children.Add(Action(L("Propagar M · primer orden", "Propagate M · first order"), () => PropagateMass(false)));
        massPanel.Children.Add(AsyncAction(L("Propagar M · Monte Carlo", "Propagate M · Monte Carlo"), () => PropagateMass(true)));
        massPanel.Children.Add(_mOutput);
    }


    /// <summary>
    /// Writes three lines: quantity with value and k=1 uncertainty, the missing inputs, and the
    /// translated notice. A null StandardUncertainty prints NOT ESTIMABLE instead of a number. An
    /// empty Missing list still prints the "Missing: " prefix with nothing after it. Value uses G8
    /// and uncertainty G6, so 1.23456789012 shows as 1.2345679 and 0.000123456789 as 0.000123457,
    /// with separators from UiText.Culture.
    /// </summary>
    private static string DescribeUncertainty(UncertaintyEstimate result)
        => $"{result.Quantity}: {result.Value.ToString("G8", UiText.Culture)} · u(k=1)={result.StandardUncertainty?.ToString("G6", UiText.Culture) ?? L("NO ESTIMABLE", "NOT ESTIMABLE")}\n"
            + $"{L("Faltan: ", "Missing: ")}{string.Join(", ", result.Missing)}\n{UiText.TranslateDisplay(result.Notice)}";

    /// <summary>
    /// Every optional statistic (mean, u, Lower95, Upper95) prints "—" when null rather than a
    /// number. The 95% interval is labelled conditional and printed next to accepted/requested and
    /// rejected counts, so a reader can see how many of the requested trials it rests on. The seed
    /// is included so the run can be repeated.
    /// </summary>
    private static string DescribeMonteCarlo(MonteCarloUncertainty result)
        => $"{result.Quantity}: {result.NominalValue.ToString("G8", UiText.Culture)} · {L("media MC", "MC mean")}={result.Mean?.ToString("G8", UiText.Culture) ?? "—"} · u={result.StandardUncertainty?.ToString("G6", UiText.Culture) ?? "—"}\n" +
           $"{L("Cobertura central 95 % condicional", "Conditional central 95% coverage")}: [{result.Lower95?.ToString("G8", UiText.Culture) ?? "—"}, {result.Upper95?.ToString("G8", UiText.Culture) ?? "—"}] · " +
           $"{L("aceptados", "accepted")}={result.AcceptedSamples}/{result.RequestedSamples} · " +
           $"{L("rechazados", "rejected")}={result.RejectedSamples} · " +
           $"{L("semilla", "seed")}={result.Seed}\n{L("Faltan: ", "Missing: ")}{string.Join(", ", result.Missing)}\n{UiText.TranslateDisplay(result.Notice)}";

    /// <summary>
    /// Fifteen fixed comparison field keys, covering grid limits, bin and iteration counts, penalty
    /// and regularisation weights, and tolerances. The array is static and readonly, so the same
    /// key set is shared by every window instance.
    /// </summary>
    private static readonly string[] ComparisonFieldKeys =
        ["dmin", "dmax", "bins", "iterations", "lambda", "term_fac", "components", "penaltyOrder", "noiseRadius", "sparsePenalty", "lowRankPenalty", "entropyWeight", "outerIterations", "supportLimit", "inversionTolerance"];

    /// <summary>
    /// Each pair maps an exact English message to its Spanish text. The tuple order is English
    /// first, the reverse of L's Spanish-first order, so keep the two straight when adding entries.
    /// The English side is a whole sentence, so anything that matches on it needs identical
    /// wording, punctuation and figures such as 32 MiB or 131072. Many Spanish entries add a next
    /// step, such as which file to open or what to reduce, that the English lacks.
    /// </summary>
    private static readonly (string English, string Spanish)[] SpectralMnErrorPairs =
    [
        ("Spectral Mn document exceeds 32 MiB.", "El documento de Mn espectral supera el límite de 32 MiB. Use un archivo o contrato más pequeño."),
        ("Missing spectral Mn document.", "Falta el documento de Mn espectral. Abra un contrato JSON completo."),
        ("Missing spectral Mn record.", "Falta la revisión de Mn espectral en el documento."),
        ("Missing spectral Mn model.", "Falta el modelo versionado de Mn espectral."),
        ("Missing spectral Mn prediction.", "Falta la predicción de Mn espectral."),
        ("Missing spectral Mn disagreement.", "Falta la revisión de desacuerdo de Mn espectral."),
        ("Missing spectral Mn comparison.", "Falta la comparación de Mn espectral."),
        ("No coherent spectral Mn review to save.", "No hay una revisión coherente de Mn espectral para guardar. Calcule o abra una revisión válida."),
        ("No coherent spectral Mn review to export.", "No hay una revisión coherente de Mn espectral para exportar. Calcule o abra una revisión válida."),
        ("No coherent spectral Mn review.", "No hay una revisión coherente de Mn espectral."),
        ("Open or train a spectral Mn model first.", "Abra o entrene primero un modelo válido de Mn espectral."),
        ("Predict spectral Mn first.", "Calcule primero una predicción válida de Mn espectral."),
        ("Not a standalone experimental spectral Mn review.", "El documento no es una revisión independiente EXPERIMENTAL de Mn espectral. No se reasigna ni se acepta como resultado de producción."),
        ("Unsupported spectral Mn review kind.", "El tipo de revisión de Mn espectral no es compatible."),
        ("Invalid scientific review schema, identity, source, engine or result integrity.", "La revisión no supera la comprobación de formato, identidad, fuente, motor o integridad. No se ha sustituido la revisión anterior."),
        ("Spectral Mn review must preserve its standalone source, model/query identity, engine and experimental provenance; no retrospective acquisition binding or acceptance.", "La revisión de Mn espectral debe conservar su fuente independiente, modelo o consulta, motor y procedencia experimental. No se vincula retrospectivamente a otra adquisición ni se acepta como resultado de producción."),
        ("Unsupported, altered or improperly promoted experimental spectral model.", "El modelo espectral no es compatible, ha sido modificado o se ha promovido indebidamente. Debe conservar su estado EXPERIMENTAL y sus controles."),
        ("Model coefficients, preprocessing, folds, holdout evaluation or intervals do not reproduce from the conserved inputs and declared engine.", "Los coeficientes, el preprocesado, las particiones, la evaluación reservada o los intervalos del modelo no se reproducen desde las entradas conservadas y el motor declarado. No se abre este modelo."),
        ("Spectral Mn request v1 needs 6..256 documented samples.", "El contrato de Mn espectral v1 requiere entre 6 y 256 espectros documentados y suficientes preparaciones independientes."),
        ("Spectral metadata/references are missing or excessive.", "Faltan metadatos o referencias espectrales, o se supera el número permitido."),
        ("Only the explicitly declared number-average target and consistent real/QA origin are allowed.", "Debe declarar el objetivo Mn promedio numérico y un origen coherente: datos reales documentados o QA sintética separada."),
        ("Reference interpretation must explicitly be absolute, apparent or reference-defined.", "La interpretación de la referencia debe declararse como absoluta, aparente o definida por la referencia."),
        ("An absolute reference scale cannot be relabeled apparent/reference-defined by capitalization or whitespace.", "Una escala de referencia absoluta no puede cambiarse a aparente o definida por la referencia modificando mayúsculas o espacios."),
        ("This pilot expects declared signed spectral response, not an undeclared quantitative concentration.", "Este piloto requiere respuesta espectral firmada declarada; no equivale automáticamente a concentración cuantitativa."),
        ("Absolute star/brush Mn needs architecture-specific independent reference evidence; apparent reference-defined Mn is distinct.", "El Mn absoluto de estrellas o cepillos requiere evidencia independiente específica de esa arquitectura. El Mn aparente definido por una referencia es un objetivo distinto."),
        ("Finite signed spectra, strictly monotonic ppm coordinates and the verified canonical array SHA-256 are required; originals are not edited.", "Se requieren espectros firmados finitos, un eje ppm estrictamente monótono y el SHA-256 canónico correcto de sus matrices. No se modifican los originales."),
        ("Finite declared temperature/concentration/ppm and training-distance domain is required.", "Declare un dominio válido de temperatura, concentración, ppm y distancia al entrenamiento, con valores finitos y límites ordenados."),
        ("Predictive candidate regions require finite ordered ppm limits.", "Las regiones predictivas deben tener límites ppm finitos y ordenados."),
        ("Sample identifiers must be unique.", "Los identificadores de los espectros deben ser únicos."),
        ("Roles are frozen development, calibration or external; no automatic relabeling.", "Los roles se fijan previamente como desarrollo, calibración de intervalos o evaluación externa; no se reasignan automáticamente."),
        ("Each sample origin must explicitly match the real-only or synthetic-QA dataset origin.", "El origen declarado de cada espectro debe coincidir con el conjunto real o de QA sintética."),
        ("D-derived masses are not independent spectral-Mn ground truth; documented independent references are mandatory.", "Las masas obtenidas de difusión no son referencias independientes para entrenar Mn espectral. Debe aportar Mn documentado mediante un método independiente."),
        ("Reference standard uncertainty must be known nonnegative or null, never NaN.", "La incertidumbre típica de la referencia debe ser no negativa y documentada, o quedar desconocida. No se admite NaN."),
        ("Sample temperature and concentration need finite documented values.", "La temperatura y la concentración de cada espectro necesitan valores finitos y documentados."),
        ("Training samples outside the predeclared domain are not silently accepted.", "Los espectros de entrenamiento fuera del dominio declarado no se aceptan silenciosamente. Revise las condiciones y el dominio."),
        ("Interactive spectral pilot is limited to 131072 input cells.", "El piloto interactivo admite como máximo 131072 valores espectrales de entrada. Reduzca la rejilla o el conjunto."),
        ("Bounded nested folds and frozen mean, PLS1 and ridge comparators are required.", "Se requieren particiones anidadas válidas y comparadores media, PLS1 y ridge fijados antes del ajuste."),
        ("Only documented bounded PLS1/mean/ridge pipeline candidates are supported.", "Sólo se admiten recetas documentadas y acotadas de PLS1, media y ridge."),
        ("Alignment bounds must retain at least four common interior ppm coordinates; an empty correlation cannot masquerade as alignment.", "El límite de alineamiento debe conservar al menos cuatro coordenadas ppm interiores comunes. Una correlación vacía no constituye alineamiento."),
        ("At least six independent connected preparation/synthesis/lot groups and feasible nested folds are required; replicas are not independent preparations.", "Se requieren al menos seis grupos independientes de preparación, síntesis o lote y particiones anidadas viables. Las réplicas no son preparaciones independientes."),
        ("Nested interactive budget exceeded; reduce candidate count, independent samples or ppm grid before training.", "Se supera el presupuesto de cálculo interactivo anidado. Reduzca las recetas candidatas, el número de espectros o la rejilla ppm antes de entrenar."),
        ("Spectral query v1 required.", "Se requiere un contrato de predicción espectral v1 compatible."),
        ("Finite query conditions required.", "Las condiciones de la preparación que se quiere predecir deben ser finitas y válidas."),
        ("Experimental prediction v1 required.", "Se requiere una predicción EXPERIMENTAL v1 compatible."),
        ("Prediction engine fingerprint required.", "Falta la huella válida del motor de la predicción."),
        ("Spectral prediction differs from its model/query or domain controls.", "La predicción espectral no coincide con su modelo, consulta o controles de dominio. No se abre una predicción modificada."),
        ("Spectral disagreement v1 required.", "Se requiere una revisión de desacuerdo espectral v1 compatible."),
        ("Disagreement engine fingerprint required.", "Falta la huella válida del motor de la revisión de desacuerdo."),
        ("Disagreement controls or numerical comparison changed.", "Los controles o los valores de la comparación de desacuerdo han cambiado. No se abre una revisión modificada."),
        ("Connected preparation/synthesis/lot groups cannot cross development/calibration/external roles.", "Los espectros conectados por preparación, síntesis o lote deben permanecer en el mismo rol de desarrollo, calibración o evaluación externa."),
        ("Experimental training accepts only documented real data. Synthetic examples have a separate RunSyntheticQa entry point and cannot become real models.", "El entrenamiento experimental sólo admite datos reales documentados. Los ejemplos sintéticos pertenecen a una ruta de QA separada y no se convierten en modelos reales."),
        ("RunSyntheticQa requires an explicitly synthetic-software-qa dataset; use Train only for documented real references.", "La ruta de QA requiere un conjunto marcado explícitamente como sintético. El entrenamiento experimental sólo usa referencias reales documentadas."),
        ("Every frozen spectral candidate failed; no fabricated model or automatic unreported fallback.", "Han fallado todas las recetas espectrales reservadas. No se fabrica un modelo ni se sustituye silenciosamente el método."),
        ("Spectrum does not cover the frozen training ppm support; no missing-feature filling or extrapolation.", "El espectro no cubre el soporte ppm fijado en entrenamiento. No se rellenan regiones ausentes ni se extrapola."),
        ("L2 normalization is undefined for a null/overflow spectrum; no fabricated normalized signal.", "La normalización L2 no está definida para un espectro nulo o desbordado. No se fabrica una señal normalizada."),
        ("At least two training observations are required inside each grouped fold.", "Cada partición agrupada necesita al menos dos observaciones de entrenamiento."),
        ("No training-only spectral variation in the declared regions; spectral Mn is not identifiable from a null/constant spectrum.", "No hay variación espectral en las regiones de entrenamiento declaradas. No se puede identificar Mn espectral a partir de un espectro nulo o constante."),
        ("Unsupported experimental spectral regression.", "El método de regresión espectral experimental no es compatible."),
        ("Nonfinite spectral regression coefficients; fit is not retained.", "El ajuste ha producido coeficientes espectrales no finitos y no se conserva."),
        ("Nonfinite spectral prediction.", "La predicción espectral no es finita y no se conserva."),
        ("Singular spectral regression normal system; no hidden solver substitution.", "El sistema de regresión espectral es singular. No se sustituye silenciosamente el algoritmo."),
        ("A documented diffusion Mn comparison is required.", "Se requiere una comparación de Mn de difusión documentada."),
        ("Finite documented uncertainty/interval/covariance inputs required; unknown stays null.", "Las incertidumbres, intervalos y covarianzas conocidos deben ser finitos y documentados. Lo desconocido permanece vacío."),
        ("Both ordered diffusion interval limits must include its estimate.", "Los dos límites del intervalo de Mn de difusión deben estar ordenados e incluir su estimación."),
        ("Shared covariance is incompatible with marginal standard uncertainties.", "La covarianza compartida no es compatible con las incertidumbres típicas marginales."),
        ("Supported molar-mass units: Da, g/mol, kDa, kg/mol.", "Unidades de masa molar admitidas: Da, g/mol, kDa y kg/mol."),
        ("Finite positive diffusion and molar mass required.", "Se requieren valores finitos y positivos de difusión y masa molar."),
        ("Input changed; no stale model is published.", "La entrada cambió; no se publica un modelo obsoleto."),
        ("Source or model changed; no stale prediction is published.", "La fuente o el modelo cambió; no se publica una predicción obsoleta."),
        ("Comparison changed; no stale disagreement is published.", "La comparación cambió; no se publica un desacuerdo obsoleto."),
        ("Review changed; a stale study is not retained.", "La revisión cambió; no se conserva un estudio obsoleto."),
        ("Cancel before changing documents.", "Cancele antes de cambiar documentos."),
        ("Open or train a model first.", "Abra o entrene primero un modelo."),
        ("Experimental models cannot be trained from synthetic examples or diffusion-derived references.", "No se entrena un modelo experimental con ejemplos sintéticos o referencias derivadas de difusión."),
        ("Confirm independent EXPERIMENTAL retention in a connected project.", "Confirme la conservación independiente EXPERIMENTAL en un proyecto conectado.")
    ];

    /// <summary>
    /// Matches the DataGrid CellEditEnding handler signature and ignores the sender and arguments.
    /// Any committed or cancelled cell edit reaches the same parameterless reset.
    /// </summary>
    private void InvalidatePendingReview(object? sender, DataGridCellEditEndingEventArgs e) => InvalidatePendingReview();
    /// <summary>
    /// Matches the DataTable row-change handler signature and ignores its arguments.
    /// </summary>
    private void InvalidatePendingReview(object? sender, DataRowChangeEventArgs e) => InvalidatePendingReview();
    /// <summary>
    /// Same row-change signature under a separate name. It also forwards to the parameterless
    /// InvalidatePendingReview without reading the event arguments.
    /// </summary>
    private void InvalidatePendingReviewOnRowEvent(object? sender, DataRowChangeEventArgs e) => InvalidatePendingReview();
}
