/*
 * Writes a diffusion NMR result as an .xlsx workbook by building the SpreadsheetML parts itself
 * and zipping them, with no spreadsheet library. ExportXlsx checks the inputs. BuildSheets turns
 * the workspace, resonance, fit, diffusion and hydrodynamic results into eight sheets of Cell
 * rows. PrepareLayout splits long text and replaces marker styles with indexes into the cellXfs
 * list that Styles emits. Worksheet, Table and the relationship and content-type builders then
 * serialize everything. Sheet names and several style decisions are compared against
 * ReportLanguage.Text output, so the whole sequence must run inside the language scope that
 * ExportXlsx opens first.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.Storage;

namespace PelbeTor.Desktop.Reports;

public static class SpreadsheetReport
{
    /// <summary>
    /// Every SpreadsheetML element is created in this namespace. Relationships is used in two ways.
    /// It is the r: prefix on the worksheet and workbook roots. Through NamespaceName plus a suffix
    /// such as /worksheet or /table, it is also the base of every relationship Type URI, so both
    /// uses rely on this one value.
    /// </summary>
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace Relationships =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Numbers, dates and column widths formatted for XML go through the invariant culture. The
    /// decimal separator is therefore a period whatever the thread culture, which is the form
    /// SpreadsheetML stores numeric values in.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Writes the workbook to path and replaces any existing file only once the archive is
    /// complete. Null inputs raise ArgumentNullException. A residual array whose length differs
    /// from the point count, or an empty point list, raises InvalidDataException before any file is
    /// touched. The language code selects what ReportLanguage.Text returns for the report's own
    /// texts; strings taken from the project are written as stored.
    /// </summary>
    public static void ExportXlsx(
        string path,
        WorkspaceState p,
        TraceState trace,
        FitResult fit,
        DiffusionResult d,
        HydrodynamicResult h,
        string language = "es")
    {
        // The scope opens before the null checks and lasts until the method ends, so it covers
        // BuildSheets, PrepareLayout and every XML part. Sheet names, disposition texts and status
        // labels are looked up again by their translated text during layout and serialization. If
        // the language changed in between, those comparisons would stop matching and tab colours,
        // row heights and exclusion colours would fall back to their defaults.
        using var reportLanguage = ReportLanguage.Use(language);
        ArgumentNullException.ThrowIfNull(p);
        ArgumentNullException.ThrowIfNull(trace);
        ArgumentNullException.ThrowIfNull(fit);
        ArgumentNullException.ThrowIfNull(d);
        ArgumentNullException.ThrowIfNull(h);
        // The shared validation runs first. The two local checks below protect the positional
        // indexing that BuildSheets relies on.
        ReportInputValidation.ValidateTraceFit(trace, fit);
        // BuildSheets pairs fit.Residuals[i] with trace.Points[i] by position, so the two lengths
        // must agree. With 10 points and 9 residuals, the last point would otherwise throw an
        // index error halfway through the build instead of producing this message.
        if (fit.Residuals.Length != trace.Points.Count)
            throw new InvalidDataException(
                "Los residuales no coinciden con los puntos de la resonancia exportada.");
        // At least one point is required because, when no normalization intensity is stored, the
        // fallback I0 is read from trace.Points[0].
        if (trace.Points.Count == 0)
            throw new InvalidDataException("El informe requiere puntos de la resonancia exportada.");

        // The sheets are built completely and then split and restyled in place by PrepareLayout.
        // This must happen before any XML is written, because the worksheet dimension, row heights
        // and table ranges all use the final row count. The table count sizes the content-type
        // overrides, so that table1 to tableN are declared.
        var sheets = BuildSheets(p, trace, fit, d, h);
        PrepareLayout(sheets);
        var tableCount = sheets.Count(sheet => sheet.StructuredTable);
        var fullPath = Path.GetFullPath(path);
        // The temporary file sits next to the target with a 32-hex-digit GUID suffix. The final
        // File.Move therefore stays within one directory, and a failed export leaves any earlier
        // workbook at path untouched.
        var temporaryPath = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // GetDirectoryName is non-null here because fullPath comes from GetFullPath and names
            // a file. CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            // CreateNew makes the open fail, rather than overwrite, if a file with the random name
            // already exists. FileShare.None keeps other processes out while the archive is
            // written.
            using (var output = new FileStream(
                       temporaryPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None))
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
            {
                // Parts are written in a fixed order. The workbook lists sheets with r:id values
                // rId1 to rIdN, and WorkbookRelationships maps the same ids to sheet1.xml to
                // sheetN.xml and gives the stylesheet rId(N+1). Workbook and WorkbookRelationships
                // must therefore receive the same sheet count and order.
                WriteXml(archive, "[Content_Types].xml", ContentTypes(sheets.Count, tableCount));
                WriteXml(archive, "_rels/.rels", RootRelationships());
                WriteXml(archive, "docProps/core.xml", CoreProperties(p.ProjectName));
                WriteXml(archive, "docProps/app.xml", AppProperties(sheets));
                WriteXml(archive, "xl/workbook.xml", Workbook(sheets));
                WriteXml(archive, "xl/_rels/workbook.xml.rels", WorkbookRelationships(sheets.Count));
                WriteXml(archive, "xl/styles.xml", Styles());
                // Table ids are handed out consecutively, starting at 1, only to sheets flagged
                // StructuredTable; 0 means no table. In the current order, Puntos is sheet4 with
                // table1, Geometría is sheet5 with table2 and Procedencia is sheet6 with table3.
                // This matches the table1 to table3 overrides declared from tableCount.
                var nextTableId = 0;
                for (var i = 0; i < sheets.Count; i++)
                {
                    var sheet = sheets[i];
                    var tableId = sheet.StructuredTable ? ++nextTableId : 0;
                    WriteXml(archive, $"xl/worksheets/sheet{i + 1}.xml", Worksheet(sheet, tableId));
                    if (tableId > 0)
                    {
                        // Each sheet that has a table gets its own relationships part holding the
                        // single id rIdTable, which is the id Worksheet writes into its tablePart
                        // element. The target path is relative to the worksheets folder.
                        WriteXml(archive, $"xl/worksheets/_rels/sheet{i + 1}.xml.rels", TableRelationships(tableId));
                        WriteXml(archive, $"xl/tables/table{tableId}.xml", Table(sheet, tableId));
                    }
                }
            }

            // Both using blocks have closed by this point, so the zip central directory is on disk
            // before the rename. Passing overwrite true replaces an existing workbook at the
            // target.
            File.Move(temporaryPath, fullPath, true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists, so this does nothing.
            // After any exception, including one thrown while building a part, it removes the
            // partial archive and the exception still propagates.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Assembles the eight sheets from the inputs. Each sheet is a list of Cell arrays whose first
    /// row is the header. Add wraps plain values in default-style cells, and Scientific marks a
    /// double for exponent display. Rows are appended in reading order, except that
    /// PromoteSummaryResults later pulls the key summary rows to the top. The Puntos sheet has 24
    /// columns, or 27 when the fit used explicit b values.
    /// </summary>
    private static List<Sheet> BuildSheets(
        WorkspaceState p,
        TraceState trace,
        FitResult fit,
        DiffusionResult d,
        HydrodynamicResult h)
    {
        // When ResolveCalculation yields a linked calculation, its stored settings are preferred.
        // The Adquisición and Patrón sheets then describe the parameters behind the exported
        // result. Without a linked calculation, the workspace settings are the fallback.
        var calculation = ReportInputValidation.ResolveCalculation(trace, d);
        var settings = calculation?.Settings ?? p.Settings;
        var summary = new List<Cell[]>();
        // The summary has three columns: concept, value, and unit or interpretation. Every Add
        // call for this sheet passes exactly three values, matching the three width entries given
        // for Resumen.
        summary.Add(Header(ReportLanguage.Text("Concepto"), ReportLanguage.Text("Valor"), ReportLanguage.Text("Unidad / interpretación")));
        Add(summary, ReportLanguage.Text("Datos originales / evidencia textual"), ReportLanguage.Text("Los nombres, notas, diagnósticos guardados y fuentes se conservan en su idioma original; sólo se traducen los textos propios del informe."), "");
        // The coordinate mode is compared as a literal string in several places here. Only the
        // exact value b-si switches the axis labels, the model text and the extra Puntos columns.
        if (fit.CoordinateMode == "b-si")
            Add(summary, ReportLanguage.Text("Eje del ajuste"), "b / 10^9", ReportLanguage.Text("b en s/m²; D=-m/10^9 m²/s. No se presupone porcentaje ni calibración convencional."));
        Add(summary, ReportLanguage.Text("Proyecto"), p.ProjectName, "");
        Add(summary, ReportLanguage.Text("Tipo de datos"), p.DataKind, ReportLanguage.Text("La identificación de ejemplo sintético se conserva."));
        Add(summary, ReportLanguage.Text("Resonancia"), trace.Name, "");
        if (trace.Ppm is { } ppm) Add(summary, ReportLanguage.Text("Desplazamiento químico"), ppm, "ppm");
        Add(summary, ReportLanguage.Text("Ventana local por lado"), trace.TrackingHalfWindowSamples, ReportLanguage.Text("Muestras; el seguimiento conserva el máximo muestreado, sin interpolarlo."));
        Add(summary, ReportLanguage.Text("Límite local adicional"), trace.TrackingMaximumDistancePpm, ReportLanguage.Text("ppm; vacío conserva la ventana por muestras."));
        // Shows how many points kept their spectral tracking out of all points. For example, 7/10
        // means three points have no Tracking record.
        Add(summary, ReportLanguage.Text("Posiciones originales conservadas"), $"{trace.Points.Count(point => point.Tracking != null)}/{trace.Points.Count}", ReportLanguage.Text("Las señales sin espectro no reciben coordenadas inventadas."));
        Add(summary, ReportLanguage.Text("Historial de nuevas extracciones"), trace.TrackingHistory.Count, ReportLanguage.Text("Revisiones previas conservadas en el proyecto JSON."));
        var monitored = ReportTracking.MonitoredPoint(p, trace);
        // The monitored-point block appears only when a monitored point exists and carries
        // Tracking data; otherwise none of these eight rows is written.
        if (monitored?.Tracking is { } monitoredTracking)
        {
            Add(summary, ReportLanguage.Text("Espectro monitorizado"), monitoredTracking.SpectrumName, monitoredTracking.SpectrumSourcePath);
            Add(summary, ReportLanguage.Text("Máximo local monitorizado"), monitoredTracking.Ppm, ReportLanguage.Text("ppm; posición de la muestra original."));
            // SampleIndex is zero-based, and adding one gives the one-based number shown to the
            // reader, so a stored index of 41 displays as 42. The Puntos sheet shows both forms
            // side by side.
            Add(summary, ReportLanguage.Text("Muestra original monitorizada"), monitoredTracking.SampleIndex + 1, ReportLanguage.Text("Base 1; el índice del array en el JSON es este valor menos uno."));
            Add(summary, ReportLanguage.Text("Intensidad espectral original monitorizada"), monitoredTracking.Intensity, ReportLanguage.Text("Unidades del espectro original."));
            Add(summary, ReportLanguage.Text("Intensidad utilizada del punto monitorizado"), monitored.Intensity, ReportTracking.IntensityState(monitored));
            Add(summary, ReportLanguage.Text("Centro solicitado del punto monitorizado"), monitoredTracking.RequestedPpm, "ppm");
            Add(summary, ReportLanguage.Text("Ventana mínima del punto monitorizado"), monitoredTracking.WindowMinimumPpm, "ppm");
            Add(summary, ReportLanguage.Text("Ventana máxima del punto monitorizado"), monitoredTracking.WindowMaximumPpm, "ppm");
        }
        var molecularAssignment = trace.MolecularAssignment;
        // Each optional block is written only when its object is present, so the summary's length
        // varies between exports. This is why PromoteSummaryResults finds rows by label rather
        // than by position.
        if (molecularAssignment != null)
        {
            Add(summary, ReportLanguage.Text("Familia molecular candidata"), molecularAssignment.FamilyLabel, molecularAssignment.Status);
            Add(summary, ReportLanguage.Text("Identificador de familia"), molecularAssignment.FamilyId,
                molecularAssignment.Nucleus + " / " + molecularAssignment.Solvent);
            Add(summary, ReportLanguage.Text("Máximo observado al etiquetar familia"), molecularAssignment.ObservedPpm,
                ReportLanguage.Text("ppm; observación guardada al aplicar la etiqueta."));
            Add(summary, ReportLanguage.Text("Zonas moleculares compatibles"), string.Join(", ", molecularAssignment.ZoneIds),
                ReportLanguage.Text("Orientación por entorno químico; zonas superpuestas posibles."));
            Add(summary, ReportLanguage.Text("Interpretación molecular"), molecularAssignment.Interpretation,
                ReportLanguage.Text("Familia candidata, sin probabilidad de identidad."));
            Add(summary, ReportLanguage.Text("Orientación de forma molecular"), molecularAssignment.ShapeGuidance,
                ReportLanguage.Text("La etiqueta no aplica una geometría ni modifica D o Rh."));
            Add(summary, ReportLanguage.Text("Fuentes de familia molecular"), string.Join(", ", molecularAssignment.SourceIds),
                molecularAssignment.SourceEvidence);
            Add(summary, ReportLanguage.Text("Catálogo molecular"), molecularAssignment.CatalogSha256, "SHA-256");
            Add(summary, ReportLanguage.Text("Etiqueta molecular guardada UTC"),
                molecularAssignment.AssignedAtUtc.ToString("O", Invariant), "");
        }
        var peakAssignment = trace.PeakAssignment;
        if (peakAssignment != null)
        {
            Add(summary, ReportLanguage.Text("Etiqueta del pico"), peakAssignment.MoleculeTitle, peakAssignment.Status);
            Add(summary, ReportLanguage.Text("Referencia del pico"), peakAssignment.RegionId,
                peakAssignment.Nucleus + " / " + peakAssignment.Solvent);
            Add(summary, ReportLanguage.Text("Ventana publicada mínima"), peakAssignment.PublishedMinPpm, "ppm");
            Add(summary, ReportLanguage.Text("Ventana publicada máxima"), peakAssignment.PublishedMaxPpm, "ppm");
            Add(summary, ReportLanguage.Text("Margen operativo de búsqueda"), peakAssignment.SearchTolerancePpm,
                ReportLanguage.Text("ppm; no incertidumbre publicada"));
            Add(summary, ReportLanguage.Text("Multiplicidad publicada"), peakAssignment.PublishedMultiplicity,
                ReportLanguage.Text("No es una medida automática de la muestra"));
            Add(summary, ReportLanguage.Text("Sitio publicado"), peakAssignment.PublishedSite, "");
            Add(summary, ReportLanguage.Text("Ventanas seguidas"),
                $"{peakAssignment.MatchedCompanionCount}/{peakAssignment.ExpectedCompanionCount}",
                ReportLanguage.Text("Sin probabilidad de identidad"));
            Add(summary, ReportLanguage.Text("Fuente del pico"), peakAssignment.SourceTitle, peakAssignment.SourceDoi);
            Add(summary, ReportLanguage.Text("Localizador del pico"), peakAssignment.SourceLocator, peakAssignment.SourceUrl);
            Add(summary, ReportLanguage.Text("Condiciones de la referencia"), peakAssignment.SourceConditions, "");
            Add(summary, ReportLanguage.Text("Comprobaciones del pico"), peakAssignment.Checks, "");
            Add(summary, ReportLanguage.Text("Etiqueta guardada UTC"),
                peakAssignment.AssignedAtUtc.ToString("O", Invariant), "");
            // Writes one row per catalog entry, labelled with the dictionary key. Row order
            // follows the dictionary's enumeration order.
            foreach (var hash in peakAssignment.CatalogSha256)
                Add(summary, ReportLanguage.Text("Catálogo del pico: ") + hash.Key, hash.Value, "SHA-256");
        }
        Add(summary, ReportLanguage.Text("Método"), d.Method, "");
        // Scientific wraps the value in a style-2 cell. PrepareLayout turns style 2 into the
        // exponent format 0.###E+00, even for values that would otherwise get plain decimals.
        Add(summary, ReportLanguage.Text("Coeficiente de difusión"), Scientific(d.Diffusion), "m²/s");
        // The correction rows depend on MeasuredDiffusion being present. The three factors are
        // then shown as stored, not recomputed.
        if (d.MeasuredDiffusion is { } measuredDiffusion)
        {
            Add(summary, ReportLanguage.Text("Difusión medida antes de correcciones"), measuredDiffusion, "m²/s");
            Add(summary, ReportLanguage.Text("Factor del patrón interno"), d.InternalStandardFactor,
                ReportLanguage.Text("D esperado(T medida) / D patrón medido"));
            Add(summary, ReportLanguage.Text("Factor de temperatura"), d.TemperatureFactor,
                ReportLanguage.Text("T objetivo / T medida"));
            Add(summary, ReportLanguage.Text("Factor de viscosidad"), d.ViscosityFactor,
                ReportLanguage.Text("η medida / η objetivo"));
            Add(summary, ReportLanguage.Text("Temperatura del resultado"), d.EffectiveTemperatureKelvin, "K");
            Add(summary, ReportLanguage.Text("Viscosidad del resultado"), d.EffectiveViscosityMilliPascalSeconds, "mPa·s");
            Add(summary, ReportLanguage.Text("Patrón interno utilizado"), d.InternalStandardSummary,
                ReportLanguage.Text("Procedencia y condiciones conservadas"));
        }
        // Noise-tail rows need a linked calculation and a tail selection stored under that
        // calculation's ScopeKey that has a Detection. Selections saved under other scope keys are
        // not shown.
        if (calculation != null && trace.NoiseTailSelections.TryGetValue(calculation.ScopeKey, out var noiseTail)
            && noiseTail.Detection is not null)
        {
            Add(summary, ReportLanguage.Text("Revisión de cola"), noiseTail.Detection.Reason, noiseTail.NoiseEvidence);
            Add(summary, ReportLanguage.Text("Corte de cola"), noiseTail.Detection.CutoffX,
                ReportLanguage.Text("(g/100)²; umbral operativo"));
            // Excluded indices are sorted ascending and shifted to one-based, so a stored set {4,
            // 2} prints as 3, 5.
            Add(summary, ReportLanguage.Text("Índices excluidos por cola"), string.Join(", ",
                noiseTail.ExcludedIndices.Order().Select(index => index + 1)),
                noiseTail.SuppressedByUser
                    ? ReportLanguage.Text("Restaurados por el usuario")
                    : ReportLanguage.Text("Exclusión reversible"));
        }
        if (trace.ShapeRecommendation is { } shape)
        {
            Add(summary, ReportLanguage.Text("Forma aproximada asignada"), shape.Classification, shape.Diagnostic);
            Add(summary, ReportLanguage.Text("Fuente geométrica"), shape.Evidence.Source, shape.Evidence.Kind.ToString());
            Add(summary, ReportLanguage.Text("Entradas de forma"),
                $"{shape.Evidence.First:G7}; {shape.Evidence.Second:G7}; {shape.Evidence.Third:G7}", shape.Evidence.Units);
            Add(summary, ReportLanguage.Text("Q propuesto"), shape.SuggestedAspectQ,
                ReportLanguage.Text("b/a del esferoide equivalente"));
            Add(summary, ReportLanguage.Text("Anisotropía relativa"), shape.RelativeAnisotropy,
                ReportLanguage.Text("Descriptor de los ejes externos"));
            Add(summary, ReportLanguage.Text("Razón casi esférica"), shape.Evidence.NearSphereRatio,
                ReportLanguage.Text("Criterio revisado por el usuario"));
            Add(summary, ReportLanguage.Text("Tolerancia simetría axial (%)"), shape.Evidence.AxialSymmetryTolerancePercent,
                ReportLanguage.Text("Criterio revisado por el usuario"));
            Add(summary, ReportLanguage.Text("Molécula flexible"), shape.Evidence.IsFlexibleMolecule,
                ReportLanguage.Text("Aproximación mediante sólido equivalente"));
            Add(summary, ReportLanguage.Text("Sólido equivalente aceptado"), shape.Evidence.AcceptEquivalentSolid,
                ReportLanguage.Text("Confirmación explícita"));
            Add(summary, ReportLanguage.Text("Aproximación triaxial"), shape.Evidence.TriaxialApproximation.ToString(),
                ReportLanguage.Text("No identifica una geometría única"));
            Add(summary, ReportLanguage.Text("Deformación ejes pareados (%)"), shape.PairedAxisDeformationPercent,
                ReportLanguage.Text("Porcentaje del emparejamiento equivalente"));
            Add(summary, ReportLanguage.Text("Revisión forma UTC"), shape.ReviewedAtUtc.ToString("O"),
                ReportLanguage.Text("Procedencia de la decisión"));
        }
        // The historical scale multiplies the SI value by 10^9. For example, D = 2.5e-10 m²/s
        // appears as 0.25 in units of 10⁻⁹ m²/s.
        Add(summary, ReportLanguage.Text("Coeficiente de difusión (escala histórica)"), d.Diffusion * 1e9, "×10⁻⁹ m²/s");
        Add(summary, "R²", fit.RSquared, ReportLanguage.Text("Regresión logarítmica sin ponderación"));
        Add(summary, ReportLanguage.Text("Correlación r"), fit.Correlation, ReportLanguage.Text("Con signo"));
        Add(summary, ReportLanguage.Text("Pendiente"), fit.Slope, fit.CoordinateMode == "b-si" ? "ln(I/I0) vs b/10^9" : ReportLanguage.Text("ln(I/I0) frente a (g/100)²"));
        Add(summary, ReportLanguage.Text("Intercepto"), fit.Intercept, "ln(I/I0)");
        Add(summary, ReportLanguage.Text("Error estándar de la pendiente"), Scientific(fit.StandardError), ReportLanguage.Text("Mínimos cuadrados ordinarios"));
        // These rows are written only when ConditionalRelativeError yields a value. The same
        // relative factor scales both D and Rh. A slope of −2.0 with standard error 0.04 gives
        // 0.02, so D = 5e-10 m²/s gets 1e-11 m²/s and Rh = 3 Å gets 0.06 Å.
        if (ConditionalRelativeError(fit) is { } relativeFitError)
        {
            Add(summary, ReportLanguage.Text("u_fit(D), error estándar condicional"),
                Scientific(d.Diffusion * relativeFitError),
                ReportLanguage.Text("m²/s; sólo propagación del ajuste, manteniendo parámetros y factores fijos."));
            Add(summary, ReportLanguage.Text("u_fit(Rh), error estándar condicional"),
                h.SphereRadiusAngstrom * relativeFitError,
                ReportLanguage.Text("Å; sólo ajuste, T y η fijas; no incertidumbre total experimental."));
        }
        Add(summary, ReportLanguage.Text("Incertidumbre de calibración / factores"), ReportLanguage.Text("No evaluada por este ajuste"),
            ReportLanguage.Text("No se supone igual a cero; no hay intervalo experimental de confianza derivado automáticamente."));
        Add(summary, ReportLanguage.Text("Puntos incluidos"), fit.Count, "");
        Add(summary, ReportLanguage.Text("Puntos disponibles"), trace.Points.Count, "");
        Add(summary, ReportLanguage.Text("Fricción"), Scientific(h.Friction), "kg/s");
        Add(summary, ReportLanguage.Text("Radio Stokes–Einstein"), h.SphereRadiusAngstrom, "Å");
        Add(summary, ReportLanguage.Text("Anotaciones"), p.Notes, "");
        Add(summary, ReportLanguage.Text("Modelo"), fit.CoordinateMode == "b-si"
            ? "ln(I/I0) = a + m × b/10^9"
            : ReportLanguage.Text("ln(I/I0) = intercepto + pendiente × (g/100)²"), ReportLanguage.Text("Las cifras se exportan como resultados literales; no hay fórmulas ocultas."));
        // I0 is the stored normalization intensity when present. Otherwise it is the first point's
        // intensity, whether or not that point is in the fit; the empty-points check in ExportXlsx
        // guarantees Points[0] exists. The same value drives the I/I0 and ln(I/I0) columns of
        // Puntos.
        var normalization = trace.NormalizationIntensity ?? trace.Points[0].Intensity;
        Add(summary, ReportLanguage.Text("Intensidad inicial I0"), normalization,
            ReportLanguage.Text("Intensidad; baseline explícita recuperada del archivo histórico si existe."));
        Add(summary, ReportLanguage.Text("Normalización"), trace.NormalizationIntensity is null
                ? ReportLanguage.Text("I0 corresponde a la primera adquisición")
                : ReportLanguage.Text("I0 recuperado de los datos históricos guardados"),
            ReportLanguage.Text("Se conserva aunque se excluya ese punto del ajuste."));

        foreach (var note in d.Notes)
            Add(summary, ReportLanguage.Text("Nota del cálculo"), note, "");
        Add(summary, ReportLanguage.Text("Límite de interpretación"),
            ReportLanguage.Text("Las comprobaciones de software y la convergencia numérica no sustituyen una validación experimental NMR."),
            ReportLanguage.Text("Estimaciones bajo las hipótesis del modelo."));
        Add(summary, ReportLanguage.Text("Autoría original"), "Ana Pérez Gil y Luis Romero Sanz",
            ReportLanguage.Text("PelbeTor primigenio, ©2013; modernización 2026."));
        // Without a linked calculation, both cells fall back to explanatory text instead of a
        // scope label and key.
        Add(summary, ReportLanguage.Text("Ámbito del cálculo exportado"), calculation?.ScopeLabel ?? ReportLanguage.Text("Resultado aportado sin enlace de caché"),
            calculation?.ScopeKey ?? ReportLanguage.Text("Sin inferir una rampa a partir del nombre del archivo."));
        if (calculation != null)
        {
            Add(summary, ReportLanguage.Text("Cálculo guardado UTC"), calculation.CalculatedAtUtc.ToUniversalTime().ToString("O", Invariant),
                ReportLanguage.Text("Resultado ligado a esta resonancia y rampa."));
            Add(summary, ReportLanguage.Text("Firma de entradas del cálculo"), calculation.InputSignature,
                ReportLanguage.Text("SHA-256 / firma guardada; la exportación no recalcula ni cambia selecciones."));
        }
        // Acquisition rows have four columns: parameter, value, unit, and note or provenance. Each
        // Add call for this sheet passes four values.
        var acquisition = new List<Cell[]>();
        acquisition.Add(Header(ReportLanguage.Text("Parámetro"), ReportLanguage.Text("Valor"), ReportLanguage.Text("Unidad"), ReportLanguage.Text("Nota / procedencia")));
        Add(acquisition, ReportLanguage.Text("Secuencia"), settings.Sequence.ToString(), "", "");
        Add(acquisition, ReportLanguage.Text("Forma de gradiente"), settings.Shape.ToString(), "", "");
        Add(acquisition, ReportLanguage.Text("Forma adquirida declarada"), settings.GradientWaveformName, "", ReportLanguage.Text("GPNAM del canal de difusión o selección manual documentada en el historial."));
        // The SMSQ timing model and its equation are shown only for the SquareWave gradient shape.
        // Other shapes get a not-applied text and an empty note.
        Add(acquisition, ReportLanguage.Text("Modelo temporal SMSQ"), settings.Shape == GradientShape.SquareWave ? settings.SmsqTimingModel : ReportLanguage.Text("No aplicado"), "",
            settings.Shape == GradientShape.SquareWave ? ProbeCalibration.SmsqEquation(settings.Sequence, settings.SmsqTimingModel) : "");
        // The value cell uses the first available description: the applied probe profile as name,
        // revision and mode; otherwise the stored calibration id if it is non-empty; otherwise a
        // no-profile text. The note follows the same order, preferring profile evidence over
        // stored evidence.
        Add(acquisition, ReportLanguage.Text("Calibración de sonda aplicada"), settings.AppliedProbeProfile is { } probe
            ? $"{probe.Profile.Name} · r{probe.Profile.Revision} · {probe.Mode}"
            : settings.GradientCalibrationId.Length > 0 ? settings.GradientCalibrationId : ReportLanguage.Text("Sin perfil de sonda aplicado"), "", settings.AppliedProbeProfile?.GradientEvidence ?? settings.GradientCalibrationEvidence);
        Add(acquisition, ReportLanguage.Text("Huella del perfil de calibración"), settings.AppliedProbeProfile?.ProfileSha256 ?? settings.GradientCalibrationProfileSha256, "SHA-256",
            ReportLanguage.Text("Copia del perfil conservada con el resultado; no sustituir G por un nominal."));
        if (settings.AppliedProbeProfile is { } appliedProbe)
        {
            Add(acquisition, ReportLanguage.Text("Fuente del perfil"), appliedProbe.Profile.Source, "", appliedProbe.Profile.Evidence);
            Add(acquisition, ReportLanguage.Text("Aplicado UTC"), appliedProbe.AppliedAtUtc.ToString("O", Invariant), "",
                ProbeProfiles.Equation(appliedProbe.Profile));
        }
        foreach (var scientific in settings.ScientificParameterHistory)
            Add(acquisition, ReportLanguage.Text("Historial científico"), scientific, "",
                ReportLanguage.Text("Configuración anterior conservada; no necesariamente aplicada al resultado exportado."));
        Add(acquisition, ReportLanguage.Text("Constante giromagnética angular γ"), Scientific(settings.Gamma), "rad·s⁻¹·T⁻¹", ReportLanguage.Text("Su cuadrado interviene en la atenuación."));
        Add(acquisition, ReportLanguage.Text("δ, duración de un lóbulo"), settings.DeltaMilliseconds, "ms", ReportLanguage.Text("STE-BPP utiliza δ efectiva = 2δ."));
        Add(acquisition, ReportLanguage.Text("Δ, tiempo de difusión"), settings.BigDeltaMilliseconds, "ms", "");
        Add(acquisition, ReportLanguage.Text("Separación BPP"), settings.BppGapMilliseconds, "ms", ReportLanguage.Text("La corrección BPP emplea gap/2."));
        Add(acquisition, ReportLanguage.Text("Gradiente máximo"), settings.GradientTeslaPerMeter, "T/m", settings.UseReference ? ReportLanguage.Text("No determina D en la calibración por patrón; se presupone la misma escala instrumental.") : ReportLanguage.Text("Debe estar calibrado experimentalmente para la vía absoluta."));
        Add(acquisition, ReportLanguage.Text("Temperatura"), settings.TemperatureKelvin, "K", ReportLanguage.Text("Temperatura absoluta."));
        Add(acquisition, ReportLanguage.Text("Viscosidad"), settings.ViscosityMilliPascalSeconds, "mPa·s", "1 mPa·s = 10⁻³ Pa·s.");
        Add(acquisition, ReportLanguage.Text("Procedencia de viscosidad de medida"), settings.ViscosityModelId, "", settings.ViscosityEvidence);
        Add(acquisition, ReportLanguage.Text("Procedencia de viscosidad objetivo"), settings.TargetViscosityModelId, "",
            settings.UseTemperatureCorrection && settings.CorrectTemperatureViscosity ? settings.TargetViscosityEvidence : ReportLanguage.Text("Modelo almacenado, no aplicado."));
        Add(acquisition, ReportLanguage.Text("P del cilindro"), settings.AspectP, "a/b", "P > 1.");
        // Q comes from the shape recommendation when one exists and from settings otherwise. The
        // Geometría and method sheets use the same order of preference, so all three show the same
        // ratio.
        Add(acquisition, ReportLanguage.Text("Q del elipsoide"), trace.ShapeRecommendation?.SuggestedAspectQ ?? settings.AspectQ, "b/a", "Q < 1 prolato; Q > 1 oblato; Q = 1 esfera.");
        Add(acquisition, ReportLanguage.Text("Radio del disolvente"), settings.SolventRadiusAngstrom, "Å", ReportLanguage.Text("Entrada de las correcciones Wirtz y Chen."));
        Add(acquisition, ReportLanguage.Text("Uso del patrón"), settings.UseReference, "", "");
        Add(acquisition, ReportLanguage.Text("Patrón interno de la misma rampa"), settings.UseInternalStandard, "",
            ReportLanguage.Text("Requiere identidad y condiciones confirmadas; separado de la calibración por pendiente externa."));
        // The effective temperature and viscosity carried by the diffusion result take priority
        // because corrections may have moved the result to other conditions. Settings are used
        // only when the result carries none.
        Add(acquisition, ReportLanguage.Text("Temperatura usada en Rh"), d.EffectiveTemperatureKelvin ?? settings.TemperatureKelvin, "K",
            ReportLanguage.Text("Condición efectiva del resultado exportado, después de correcciones activas."));
        Add(acquisition, ReportLanguage.Text("Viscosidad usada en Rh"), d.EffectiveViscosityMilliPascalSeconds ?? settings.ViscosityMilliPascalSeconds, "mPa·s",
            ReportLanguage.Text("Condición efectiva del resultado; se convierte a Pa·s en Stokes–Einstein."));
        Add(acquisition, ReportLanguage.Text("Estado de las entradas"), ReportLanguage.Text("InputText conserva el texto literal del editor"), "",
            ReportLanguage.Text("En un JSON borrador prevalece sobre los valores numéricos de Settings; el informe se obtiene tras recalcular."));
        // Editor texts are sorted by key with ordinal comparison. Row order is therefore stable
        // across runs regardless of dictionary order or culture.
        foreach (var value in p.InputText.OrderBy(v => v.Key, StringComparer.Ordinal))
            Add(acquisition, ReportLanguage.Text("Entrada literal: ") + value.Key, value.Value, ReportLanguage.Text("Texto"),
                ReportLanguage.Text("Conservada sin convertirla en fórmula ni interpretar su contenido."));

        // The reference sheet uses the same four-column layout and reports the standard's
        // parameters whether or not the standard was applied. The note column states which case
        // holds.
        var reference = new List<Cell[]>();
        reference.Add(Header(ReportLanguage.Text("Parámetro del patrón"), ReportLanguage.Text("Valor"), ReportLanguage.Text("Unidad"), ReportLanguage.Text("Nota")));
        Add(reference, ReportLanguage.Text("Patrón activo"), settings.UseReference, "", settings.UseReference ? ReportLanguage.Text("Aplicado al cálculo exportado.") : ReportLanguage.Text("Parámetros almacenados; no aplicados al cálculo exportado."));
        Add(reference, ReportLanguage.Text("D del patrón"), Scientific(settings.ReferenceDiffusion), "m²/s", ReportLanguage.Text("Debe corresponder a la temperatura de calibración."));
        Add(reference, ReportLanguage.Text("D del patrón (escala histórica)"), settings.ReferenceDiffusion * 1e9, "×10⁻⁹ m²/s", "");
        Add(reference, ReportLanguage.Text("Pendiente del patrón"), settings.ReferenceSlope, "ln(I/I0) / (g/100)²", ReportLanguage.Text("Negativa para un patrón de atenuación."));
        Add(reference, ReportLanguage.Text("γ del patrón"), Scientific(settings.ReferenceGamma), "rad·s⁻¹·T⁻¹", "");
        Add(reference, ReportLanguage.Text("δ del patrón, un lóbulo"), settings.ReferenceDeltaMilliseconds, "ms", "");
        Add(reference, ReportLanguage.Text("Δ del patrón"), settings.ReferenceBigDeltaMilliseconds, "ms", "");
        Add(reference, ReportLanguage.Text("Separación BPP del patrón"), settings.ReferenceBppGapMilliseconds, "ms", "");
        Add(reference, ReportLanguage.Text("Temperatura del patrón"), settings.ReferenceTemperatureKelvin, "K", ReportLanguage.Text("No se aplica una corrección automática de temperatura."));
        Add(reference, ReportLanguage.Text("Secuencia del patrón"), settings.ReferenceSequence.ToString(), "", "");
        Add(reference, ReportLanguage.Text("Forma del gradiente del patrón"), settings.ReferenceShape.ToString(), "", "");
        Add(reference, ReportLanguage.Text("Modelo temporal SMSQ del patrón"), settings.ReferenceSmsqTimingModel, "",
            settings.ReferenceShape == GradientShape.SquareWave
                ? ProbeCalibration.SmsqEquation(settings.ReferenceSequence, settings.ReferenceSmsqTimingModel)
                : ReportLanguage.Text("No aplicado."));
        // The object cast gives both branches of the conditional a common type: a double factor
        // when the reference is active, and a text otherwise.
        Add(reference, ReportLanguage.Text("Factor de corrección Kpatrón/Kmuestra"), settings.UseReference ? (object)d.CorrectionFactor : ReportLanguage.Text("No aplicado"), "", ReportLanguage.Text("K = γ² δef² H τ; misma escala máxima de gradiente."));
        Add(reference, ReportLanguage.Text("Ecuación de calibración"), ReportLanguage.Text("D = Dpatrón × (pendiente/pendientepatrón) × (Kpatrón/Kmuestra)"), "", "");
        Add(reference, ReportLanguage.Text("Patrón interno activo"), settings.UseInternalStandard, "",
            settings.UseInternalStandard ? ReportLanguage.Text("Normalización del mismo bloque; el coeficiente base del patrón se obtiene antes de correcciones.") : ReportLanguage.Text("No aplicado al resultado exportado."));
        Add(reference, ReportLanguage.Text("Identificador interno"), settings.InternalStandardDefinitionId, "", settings.InternalStandardTraceId);
        Add(reference, ReportLanguage.Text("Identidad confirmada"), settings.InternalStandardIdentityConfirmed, "",
            settings.InternalStandardIdentityText);
        Add(reference, ReportLanguage.Text("Rh operativo interno"), settings.InternalStandardRadiusAngstrom, "Å",
            ReportLanguage.Text("Vacío cuando se usa un D esperado en lugar de Rh."));
        // A missing expected D gives a null value, which WriteCell writes as an empty styled cell
        // rather than a zero.
        Add(reference, ReportLanguage.Text("D esperado interno"),
            settings.InternalStandardExpectedDiffusion is { } expectedInternal ? Scientific(expectedInternal) : null, "m²/s",
            ReportLanguage.Text("Vacío cuando se usa Rh conocido; el informe no inventa el valor faltante."));
        Add(reference, ReportLanguage.Text("Temperatura del D esperado interno"), settings.InternalStandardExpectedTemperatureKelvin,
            "K", ReportLanguage.Text("Revisar matriz y temperatura de la referencia."));
        Add(reference, ReportLanguage.Text("Factor interno aplicado"), d.InternalStandardFactor, "1",
            ReportLanguage.Text("Dinterno esperado(T medida) / Dinterno base(T medida)."));
        Add(reference, ReportLanguage.Text("Factor térmico aplicado"), d.TemperatureFactor, "1",
            ReportLanguage.Text("T resultado / T medida; optativo y separado del patrón."));
        Add(reference, ReportLanguage.Text("Factor de viscosidad aplicado"), d.ViscosityFactor, "1",
            ReportLanguage.Text("η medida / η resultado; optativo y separado del patrón."));
        // The combined factor is the product of the three stored factors; for example, 1.02 × 1.05
        // × 0.98 = 1.04958. It is shown for reading only and is not applied to D again.
        Add(reference, ReportLanguage.Text("Factor conjunto aplicado después de D base"),
            d.InternalStandardFactor * d.TemperatureFactor * d.ViscosityFactor, "1",
            ReportLanguage.Text("Producto de factores almacenados, sin volver a corregir el resultado exportado."));
        Add(reference, ReportLanguage.Text("Fuente del patrón interno"), settings.InternalStandardEvidence, "",
            ReportLanguage.Text("Identidad, matriz, valor operativo y procedencia revisados por el usuario."));
        Add(reference, ReportLanguage.Text("Procedencia del patrón aplicado"), d.InternalStandardSummary, "",
            ReportLanguage.Text("Resumen literal del resultado calculado."));

        // The header order fixes column positions that PrepareLayout reads back: column 3 holds
        // the Included flag and column 7 the disposition text used for exclusion colouring. These
        // 24 headers pair with the 24 widths given in the return statement.
        var points = new List<Cell[]>();
        points.Add(Header(ReportLanguage.Text("Experimento"), ReportLanguage.Text("Gradiente (%)"), ReportLanguage.Text("Intensidad"),
            ReportLanguage.Text("Incluido"), "I/I0", "ln(I/I0)", "Residual ln(I/I0)", ReportLanguage.Text("Estado del residual"), ReportLanguage.Text("ppm del máximo"),
            ReportLanguage.Text("Muestra original (base 1)"), ReportLanguage.Text("Intensidad espectral original"), ReportLanguage.Text("Estado de intensidad"),
            ReportLanguage.Text("Centro solicitado (ppm)"), ReportLanguage.Text("Ventana mínima (ppm)"), ReportLanguage.Text("Ventana máxima (ppm)"),
            ReportLanguage.Text("Radio local (muestras/lado)"), ReportLanguage.Text("Límite adicional (ppm)"), ReportLanguage.Text("Espectro original"), ReportLanguage.Text("Archivo espectral"),
            ReportLanguage.Text("Índice original (base 0)"), ReportLanguage.Text("Centro (índice base 0)"), ReportLanguage.Text("Ventana inicial (índice base 0)"),
            ReportLanguage.Text("Ventana final (índice base 0)"), ReportLanguage.Text("Muestras candidatas")));
        var bSi = fit.CoordinateMode == "b-si";
        // In b-si mode three header cells are appended, giving 27 columns to match the longer
        // width array. Table and Worksheet take their column count from the widths, so the header
        // and the widths must grow together.
        if (bSi)
            points[0] = points[0].Concat(new[]
            {
                new Cell("b (s/m²)", 1),
                new Cell("x = b / 10^9", 1),
                new Cell(ReportLanguage.Text("Revisión b SHA-256"), 1)
            }).ToArray();
        for (var i = 0; i < trace.Points.Count; i++)
        {
            var pt = trace.Points[i]; var res = fit.Residuals[i];
            // Logarithms are taken only when both intensity and I0 are finite and positive;
            // otherwise the I/I0 and ln cells are null and stay empty. For I = 50 and I0 = 200,
            // the row shows 0.25 and ln 50 − ln 200 ≈ −1.386.
            var logOk = double.IsFinite(pt.Intensity) && pt.Intensity > 0 && double.IsFinite(normalization) && normalization > 0;
            // Passing an object?[] directly makes it the params array. Missing residuals and
            // missing tracking fields become nulls and are written as empty cells. Index and
            // sample numbers are shifted to one-based where the header says base 1, and left
            // zero-based where it says base 0.
            Add(points, new object?[]
            {
                pt.Index + 1, pt.GradientPercent, pt.Intensity, pt.Included,
                logOk ? pt.Intensity / normalization : null,
                logOk ? Math.Log(pt.Intensity) - Math.Log(normalization) : null,
                double.IsFinite(res) ? Scientific(res) : null,
                PointDisposition(p, trace, pt, calculation, double.IsFinite(res)),
                pt.Tracking?.Ppm, pt.Tracking is { } tracking ? tracking.SampleIndex + 1 : null, pt.Tracking?.Intensity,
                ReportTracking.IntensityState(pt), pt.Tracking?.RequestedPpm, pt.Tracking?.WindowMinimumPpm,
                pt.Tracking?.WindowMaximumPpm, pt.Tracking?.HalfWindowSamples, pt.Tracking?.MaximumDistancePpm,
                pt.Tracking?.SpectrumName, pt.Tracking?.SpectrumSourcePath,
                pt.Tracking?.SampleIndex, pt.Tracking?.CenterSampleIndex, pt.Tracking?.WindowStartSampleIndex,
                pt.Tracking?.WindowEndSampleIndex, pt.Tracking?.CandidateSampleCount
            });
            // The b value and the attenuation coordinate are marked with style 2 so they display
            // in exponent form. The review fingerprint keeps the default style; if it is a
            // 64-hex-digit string, PrepareLayout later gives it the monospaced hash style.
            if (bSi)
                points[^1] = points[^1].Concat(new[]
                {
                    new Cell(pt.BValueSi, 2),
                    new Cell(ScientificEngine.AttenuationCoordinate(pt), 2),
                    new Cell(pt.BReviewFingerprint)
                }).ToArray();
        }

        // Geometry rows have nine columns. The three closed-form models put 6 in the microfriction
        // column and leave the iteration count empty; only the microfriction rows below report
        // convergence and iterations.
        var geometry = new List<Cell[]>();
        geometry.Add(Header(ReportLanguage.Text("Forma / modelo"), ReportLanguage.Text("Relación geométrica"), "R equivalente (Å)", "a (Å)", "b (Å)", ReportLanguage.Text("c microfricción"), ReportLanguage.Text("Convergencia"), ReportLanguage.Text("Iteraciones"), ReportLanguage.Text("Interpretación")));
        Add(geometry, ReportLanguage.Text("Esfera · Stokes–Einstein"), "a=b=R", h.SphereRadiusAngstrom, h.SphereRadiusAngstrom, h.SphereRadiusAngstrom, 6, ReportLanguage.Text("No iterativo"), null, ReportLanguage.Text("Radio hidrodinámico esférico bajo el modelo."));
        Add(geometry, ReportLanguage.Text("Cilindro"), "P=a/b=" + settings.AspectP.ToString("G7", Invariant), h.CylinderRadiusAngstrom, h.CylinderAAngstrom, h.CylinderBAngstrom, 6, ReportLanguage.Text("No iterativo"), null, ReportLanguage.Text("Radio de esfera de volumen equivalente; longitud del cilindro = 2a, diámetro = 2b."));
        Add(geometry, ReportLanguage.Text("Elipsoide"), "Q=b/a=" + (trace.ShapeRecommendation?.SuggestedAspectQ ?? settings.AspectQ).ToString("G7", Invariant), h.EllipsoidRadiusAngstrom, h.EllipsoidAAngstrom, h.EllipsoidBAngstrom, 6, ReportLanguage.Text("No iterativo"), null, ReportLanguage.Text("Semiejes a,b,b; R³=a·b². El límite Q=1 es esférico."));
        // Each of the six microfriction results shows its radius and friction factor only when
        // converged. A non-converged model leaves both cells empty but still reports its iteration
        // count and diagnostic.
        foreach (var model in new[]
        {
            (ReportLanguage.Text("Esfera · Wirtz"), h.Wirtz), (ReportLanguage.Text("Esfera · Chen"), h.Chen),
            (ReportLanguage.Text("Cilindro · Wirtz"), h.CylinderWirtz), (ReportLanguage.Text("Cilindro · Chen"), h.CylinderChen),
            (ReportLanguage.Text("Elipsoide · Wirtz"), h.EllipsoidWirtz), (ReportLanguage.Text("Elipsoide · Chen"), h.EllipsoidChen)
        })
        {
            Add(geometry, model.Item1, ReportLanguage.Text("Corrección autoconsistente"), model.Item2.Converged ? model.Item2.RadiusAngstrom : null, null, null, model.Item2.Converged ? model.Item2.FrictionFactor : null, model.Item2.Converged ? ReportLanguage.Text("Convergencia numérica") : ReportLanguage.Text("Sin convergencia"), model.Item2.Iterations, model.Item2.Diagnostic);
        }
        // Writes one row per recorded iteration of each microfriction model. In a converged model,
        // only the iteration whose number equals the model's Iterations count is labelled as the
        // final converged one; every other row is marked provisional.
        foreach (var model in MicrofrictionModels(h))
        foreach (var iteration in model.Item2.History)
            Add(geometry, ReportLanguage.Text("Iteración · ") + model.Item1, ReportLanguage.Text("Historial de la solución numérica"),
                iteration.RadiusAngstrom, null, null, iteration.FrictionFactor,
                model.Item2.Converged && iteration.Iteration == model.Item2.Iterations
                    ? ReportLanguage.Text("Última iteración convergida")
                    : ReportLanguage.Text("Iteración provisional"), iteration.Iteration,
                ReportLanguage.Text("Historial inspeccionable; una iteración provisional no es una dimensión molecular utilizable."));

        // Provenance has five columns. Each imported source contributes its path, hash, byte
        // length and UTC import time. With no sources, a single placeholder row naming the data
        // kind is written instead.
        var provenance = new List<Cell[]>();
        provenance.Add(Header(ReportLanguage.Text("Archivo / registro"), ReportLanguage.Text("SHA-256 / contenido"), "Bytes", ReportLanguage.Text("Importación UTC"), ReportLanguage.Text("Interpretación")));
        foreach (var source in p.Provenance)
            Add(provenance, source.Path, source.Sha256, source.Length, source.ImportedAtUtc.ToUniversalTime().ToString("O", Invariant), ReportLanguage.Text("Hash del archivo original leído durante la importación."));
        if (p.Provenance.Count == 0)
            Add(provenance, ReportLanguage.Text("Sin archivo de origen"), p.DataKind, null, "", ReportLanguage.Text("Ejemplo generado o datos introducidos manualmente; revisar las anotaciones."));
        Add(provenance, ReportLanguage.Text("Diagnóstico de importación"), p.Diagnostics, null, "", ReportLanguage.Text("Texto conservado del proyecto."));
        Add(provenance, ReportLanguage.Text("Datos editados"), ReportLanguage.Text("El proyecto JSON conserva los valores, exclusiones y entradas del editor."), null, "",
            ReportLanguage.Text("Los hashes corresponden a los originales; no certifican valores editados ni una validación experimental."));
        Add(provenance, ReportLanguage.Text("Máximos espectrales originales"), ReportLanguage.Text("Puntos conserva el índice y ppm original de cada máximo; intensidad espectral separada de intensidad utilizada."), null, "",
            ReportLanguage.Text("No se interpolan coordenadas ni se modifican los espectros originales."));
        // Each earlier tracking revision yields two rows, a parameter summary and a count audit,
        // both stamped with the revision's UTC time.
        foreach (var revision in trace.TrackingHistory)
        {
            Add(provenance, ReportLanguage.Text("Revisión de seguimiento"), $"{ReportLanguage.Text("Centro ")}{revision.AnchorPpm:G7} ppm; ±{revision.HalfWindowSamples}{ReportLanguage.Text(" muestras; límite ppm ")}{(revision.MaximumDistancePpm is { } distance ? distance.ToString("G7", Invariant) : ReportLanguage.Text("sin límite adicional"))}; {revision.Points.Count}{ReportLanguage.Text(" puntos previos.")}", null,
                revision.RecordedAtUtc.ToUniversalTime().ToString("O", Invariant), ReportLanguage.Text("El proyecto JSON conserva puntos, exclusiones de cola y cálculos de la revisión anterior."));
            Add(provenance, ReportLanguage.Text("Auditoría de reextracción"), $"{revision.Points.Count(point => point.Tracking is not null)}{ReportLanguage.Text(" máximos con muestra original; ")}{revision.Points.Count(point => point.Included)}{ReportLanguage.Text(" puntos incluidos previamente; ")}{revision.NoiseDecisions.Count}{ReportLanguage.Text(" decisiones de cola; ")}{revision.Calculations.Count}{ReportLanguage.Text(" cálculos anteriores.")}", null,
                revision.RecordedAtUtc.ToUniversalTime().ToString("O", Invariant), ReportLanguage.Text("Instantánea anterior conservada, sin atribuir al resultado actual los cálculos históricos."));
        }
        var assignment = trace.MolecularAssignment;
        if (assignment != null)
        {
            Add(provenance, ReportLanguage.Text("Familia molecular candidata"), assignment.FamilyLabel, null,
                assignment.AssignedAtUtc.ToUniversalTime().ToString("O", Invariant), assignment.Status);
            Add(provenance, ReportLanguage.Text("Catálogo molecular"), assignment.CatalogSha256, null, "",
                ReportLanguage.Text("SHA-256 del catálogo empleado al etiquetar."));
            Add(provenance, ReportLanguage.Text("Fuentes de zonas y familia"), string.Join(", ", assignment.SourceIds), null, "",
                assignment.SourceEvidence);
        }

        // The method and mass sheets are built after the summary is complete.
        // PromoteSummaryResults runs last so that it can move rows added anywhere above.
        var method = BuildMethod(p, trace, fit, d, h, calculation);
        var molecularMass = BuildMolecularMass(p, trace, d, calculation);
        PromoteSummaryResults(summary);
        // The order here fixes the sheetN numbering, the rId numbering and the table ids. Names
        // are translated texts that PrepareLayout, Worksheet and Workbook compare against
        // ReportLanguage.Text again, so a name must change through the same text everywhere.
        // Puntos freezes its first column, and Puntos, Geometría and Procedencia become structured
        // tables.
        return
        [
            new Sheet(ReportLanguage.Text("Resumen"), [47, 32, 92], summary),
            new Sheet(ReportLanguage.Text("Adquisición"), [43, 28, 23, 88], acquisition),
            new Sheet(ReportLanguage.Text("Patrón"), [43, 28, 24, 88], reference),
            new Sheet(ReportLanguage.Text("Puntos"), bSi
                ? [12, 16, 18, 12, 18, 18, 21, 46, 15, 19, 22, 47, 21, 20, 20, 22, 22, 26, 63, 22, 23, 25, 25, 22, 22, 22, 72]
                : [12, 16, 18, 12, 18, 18, 21, 46, 15, 19, 22, 47, 21, 20, 20, 22, 22, 26, 63, 22, 23, 25, 25, 22], points, FreezeFirstColumn: true, StructuredTable: true),
            new Sheet(ReportLanguage.Text("Geometría"), [29, 30, 23, 19, 19, 22, 28, 17, 85], geometry, StructuredTable: true),
            new Sheet(ReportLanguage.Text("Procedencia"), [61, 72, 18, 34, 84], provenance, StructuredTable: true),
            new Sheet(ReportLanguage.Text("Método y ecuaciones"), [27, 71, 38, 91], method),
            new Sheet(ReportLanguage.Text("Masa molecular"), [43, 34, 25, 89], molecularMass)
        ];
    }

    /// <summary>
    /// Marks a double for exponent display. The value stays numeric; only the style marker changes.
    /// </summary>
    private static Cell Scientific(double value) => new(value, 2);

    /// <summary>
    /// Returns the relative standard error of the slope, SE/|m|, or null. It requires more than two
    /// fitted points, because the standard error uses n − 2 degrees of freedom. It also requires a
    /// finite negative slope and a finite, non-negative standard error. For example, slope −0.5
    /// with SE 0.01 returns 0.02.
    /// </summary>
    private static double? ConditionalRelativeError(FitResult fit)
    {
        return fit.Count > 2 && double.IsFinite(fit.Slope) && fit.Slope < 0
            && double.IsFinite(fit.StandardError) && fit.StandardError >= 0
            ? fit.StandardError / Math.Abs(fit.Slope) : null;
    }

    /// <summary>
    /// Pairs the six microfriction results with display names, in the same order as the Geometría
    /// convergence rows. It feeds the iteration history and the status rows on the method sheet.
    /// </summary>
    private static IEnumerable<(string Name, MicrofrictionResult Value)> MicrofrictionModels(HydrodynamicResult h) =>
    [
        (ReportLanguage.Text("Esfera · Wirtz"), h.Wirtz), (ReportLanguage.Text("Esfera · Chen"), h.Chen),
        (ReportLanguage.Text("Cilindro · Wirtz"), h.CylinderWirtz), (ReportLanguage.Text("Cilindro · Chen"), h.CylinderChen),
        (ReportLanguage.Text("Elipsoide · Wirtz"), h.EllipsoidWirtz), (ReportLanguage.Text("Elipsoide · Chen"), h.EllipsoidChen)
    ];

    /// <summary>
    /// Explains why a point is or is not in the fit, checking causes in a fixed priority. Included
    /// points come first, then a manual exclusion, then an automatic tail exclusion for this
    /// calculation's ramp that the user has not suppressed, then a disabled spectrum at the same
    /// index, and finally an unexplained saved state. Only the first matching cause is reported.
    /// PrepareLayout colours excluded rows by searching this text for the translated words manual
    /// and cola automática.
    /// </summary>
    private static string PointDisposition(
        WorkspaceState p,
        TraceState trace,
        DataPoint point,
        ResonanceCalculation? calculation,
        bool residualAvailable)
    {
        if (point.Included)
            return residualAvailable
                ? ReportLanguage.Text("Calculado · incluido en OLS")
                : ReportLanguage.Text("Incluido · residual no disponible");
        if (trace.UserExcludedIndices?.Contains(point.Index) ?? false)
            return ReportLanguage.Text("Excluido · decisión manual de la resonancia");
        if (calculation != null && trace.NoiseTailSelections.TryGetValue(calculation.ScopeKey, out var selection)
            && !selection.SuppressedByUser && selection.ExcludedIndices.Contains(point.Index))
            return ReportLanguage.Text("Excluido · cola automática de esta rampa");
        // The index is range-checked before it is used to look up the spectrum. A point whose
        // index falls outside the spectrum list therefore drops through to the generic text.
        if (point.Index >= 0 && point.Index < p.Spectra.Count && !p.Spectra[point.Index].Included)
            return ReportLanguage.Text("Excluido · espectro desactivado / otra serie");
        return ReportLanguage.Text("Excluido · estado guardado; causa no registrada");
    }

    /// <summary>
    /// Builds the four-column method sheet: numbered sections of equations next to the values the
    /// stored result used. It uses the same settings preference as BuildSheets. D, the radii and
    /// the factors are displayed as stored; only δ effective and H are computed here, for display.
    /// </summary>
    private static List<Cell[]> BuildMethod(
        WorkspaceState p,
        TraceState trace,
        FitResult fit,
        DiffusionResult d,
        HydrodynamicResult h,
        ResonanceCalculation? calculation)
    {
        var settings = calculation?.Settings ?? p.Settings;
        var rows = new List<Cell[]>();
        rows.Add(Header(ReportLanguage.Text("Etapa"), ReportLanguage.Text("Ecuación / operación"), ReportLanguage.Text("Valor / condición"), ReportLanguage.Text("Hipótesis y procedencia")));
        Section(rows, ReportLanguage.Text("01 · SELECCIÓN Y AJUSTE"), 4);
        Add(rows, ReportLanguage.Text("Punto original"), ReportLanguage.Text("Máximo de intensidad positiva muestreada dentro del entorno local de cada espectro"), trace.Ppm,
            ReportLanguage.Text("Se conservan muestra original, ppm, intensidad original y la intensidad usada. No se interpola un máximo ni se fabrica para un CSV sin espectro."));
        Add(rows, ReportLanguage.Text("Normalización"), "y_i = ln(I_i / I0) = ln(I_i) − ln(I0)", trace.NormalizationIntensity ?? trace.Points.FirstOrDefault()?.Intensity,
            ReportLanguage.Text("I0 conservada aun cuando su punto no entra en el ajuste. Sólo intensidades positivas y finitas son logaritmables."));
        Add(rows, fit.CoordinateMode == "b-si" ? ReportLanguage.Text("b explícito revisado") : ReportLanguage.Text("Gradiente relativo"), fit.CoordinateMode == "b-si" ? "x_i = b_i / 10^9" : "x_i = (g_i / 100)²", fit.CoordinateMode == "b-si" ? "b_i en s/m²" : ReportLanguage.Text("g en %; x sin dimensiones"),
            ReportLanguage.Text("El índice del punto y la adquisición se conservan; ordenar gradientes para revisar la cola no cambia los datos originales."));
        Add(rows, ReportLanguage.Text("Ajuste OLS"), "y_i = a + m x_i + ε_i; m = Σ[(x−x̄)(y−ȳ)] / Σ[(x−x̄)²]; a = ȳ − m x̄",
            fit.Count, ReportLanguage.Text("Mínimos cuadrados ordinarios en escala logarítmica, sin ponderación. La selección final consta en Puntos; no se deduce una distribución de D."));
        Add(rows, ReportLanguage.Text("Calidad de ajuste"), "R² = 1 − SSE/Syy; r = Sxy/√(Sxx Syy)", $"R² = {fit.RSquared:G7}; r = {fit.Correlation:G7}",
            ReportLanguage.Text("R² alto no verifica identidad, modelo monocomponente ni calibración instrumental."));
        Add(rows, "Residual", "ε_i = y_i − (a + m x_i)", ReportLanguage.Text("Orden original; excluidos sin residual"),
            ReportLanguage.Text("El residual de un punto excluido queda vacío. Puntos no válidos no reciben ln(I/I0) inventado."));
        Add(rows, ReportLanguage.Text("SE de pendiente"), "SE(m) = √[(SSE/(n−2)) / Sxx]", Scientific(fit.StandardError),
            ReportLanguage.Text("Error estándar condicional de OLS. Sus hipótesis de error en ln(I) no incorporan automáticamente ruido heteroscedástico ni calibración."));
        Add(rows, ReportLanguage.Text("Grados de libertad"), "n − 2", fit.Count - 2, ReportLanguage.Text("Sólo grados de libertad residuales del ajuste de recta."));
        Add(rows, ReportLanguage.Text("Incertidumbre parcial"), "u_fit(D)/D = SE(m)/|m|; u_fit(Rh)/Rh = SE(m)/|m|", ConditionalRelativeError(fit),
            ReportLanguage.Text("Derivadas locales, manteniendo factores, T y η fijos. No es incertidumbre total ni intervalo de confianza experimental; las contribuciones no evaluadas no se toman como cero."));

        Section(rows, ReportLanguage.Text("02 · ECUACIÓN DE DIFUSIÓN"), 4);
        // With explicit b values the slope is already in units of b/10^9, so D base is −m/10^9 and
        // the K and gradient rows are skipped. The classical branch instead documents δ, H, τ, K
        // and the gradient path.
        if (fit.CoordinateMode == "b-si")
        {
            Add(rows, ReportLanguage.Text("b explícito revisado"), "x = b / 10^9; Dbase = -m / 10^9", Scientific(d.MeasuredDiffusion ?? d.Diffusion),
                ReportLanguage.Text("b en s/m², ligado a las filas y revisión originales. No se aplica K, Gmax ni una calibración temporal convencional por segunda vez."));
            if (settings.BrukerExplicitBReview is { } bReview)
                Add(rows, ReportLanguage.Text("Revisión b SHA-256"), bReview.Fingerprint, bReview.SourceFingerprint, bReview.Evidence);
        }
        else
        {
        // Gives the effective lobe length in seconds: stimulated echo doubles δ, and the
        // millisecond input is divided by 1000. With δ = 1.5 ms under StimulatedEcho, the value is
        // 2 × 1.5 / 1000 = 0.003 s.
        var smallDelta = (settings.Sequence == PulseSequence.StimulatedEcho ? 2 : 1) * settings.DeltaMilliseconds / 1000.0;
        // Sets the shape factor H shown on the sheet: 4/π² ≈ 0.405 for Sine, 0.81 for SquareWave,
        // and 1 for any other shape.
        var shapeH = settings.Shape switch
        {
            GradientShape.Sine => 4 / (Math.PI * Math.PI),
            GradientShape.SquareWave => 0.81,
            _ => 1.0
        };
        // The arms are tried in order. NormalBpp and StimulatedEcho with Rectangular or Sine get a
        // fixed formula. Any other combination with SquareWave gets the SMSQ equation for the
        // stored timing model, and everything else falls to a not-recognised text.
        var timingModel = settings.Sequence switch
        {
            PulseSequence.NormalBpp when settings.Shape == GradientShape.Rectangular => "τ = Δ − δef/3",
            PulseSequence.NormalBpp when settings.Shape == GradientShape.Sine => "τ = Δ − δef/4",
            PulseSequence.StimulatedEcho when settings.Shape == GradientShape.Rectangular => "τ = Δ − δef/3 − gap/2",
            PulseSequence.StimulatedEcho when settings.Shape == GradientShape.Sine => "τ = Δ − 5δef/16 − gap/2",
            _ when settings.Shape == GradientShape.SquareWave => ProbeCalibration.SmsqEquation(settings.Sequence, settings.SmsqTimingModel),
            _ => ReportLanguage.Text("Modelo temporal no calculable / no reconocido")
        };
        Add(rows, ReportLanguage.Text("Secuencia y forma"), settings.Sequence + " · " + settings.Shape, timingModel,
            ReportLanguage.Text("Ecuaciones implementadas en ScientificEngine.TimingFactor. SMSQ10.100 analítico: Sinnaeve (2012), DOI 10.1002/cmr.a.21223, tablas 1–2. El perfil TBO conserva separadamente el coeficiente literal 0,32525 de su calibración."));
        Add(rows, ReportLanguage.Text("Lóbulo efectivo"), settings.Sequence == PulseSequence.StimulatedEcho ? "δef = 2δ" : "δef = δ", smallDelta,
            ReportLanguage.Text("s; los tiempos de entrada en ms se dividen por 1000. STE-BPP conserva la duración de un lóbulo en el editor."));
        Add(rows, ReportLanguage.Text("Forma de gradiente"), settings.Shape == GradientShape.Sine ? "H = 4/π²" : settings.Shape == GradientShape.SquareWave ? "H = 0,9² = 0,81" : "H = 1", shapeH,
            ReportLanguage.Text("Factor de la forma según la implementación revisada; no una calibración empírica nueva."));
        // With a reference, the stored attenuation factor is shown directly as K. Otherwise it is
        // divided by G², consistent with the next row presenting the same stored value as bmax =
        // K·G²; a stored 5e9 s/m² with G = 0.5 T/m shows K = 2e10. A zero gradient gives a
        // non-finite value, which WriteCell writes as a not-available text.
        Add(rows, ReportLanguage.Text("Factor temporal"), "K = γ² δef² H τ",
            Scientific(settings.UseReference ? d.AttenuationFactor : d.AttenuationFactor / (settings.GradientTeslaPerMeter * settings.GradientTeslaPerMeter)),
            ReportLanguage.Text("γ angular en rad·s⁻¹·T⁻¹; K en s/T² si el radián se trata como adimensional. Requiere τ positivo."));
        Add(rows, ReportLanguage.Text("Gradiente absoluto"), "bmax = K Gmax²; Dbase = −m / bmax", settings.UseReference ? null : Scientific(d.AttenuationFactor),
            ReportLanguage.Text("Gmax en T/m; bmax en s/m². En la vía absoluta, el gradiente debe estar calibrado experimentalmente. Sin valor bmax aplicado en la vía de patrón externo. 1 G/cm = 0,01 T/m; 1 G/mm = 0,1 T/m."));
        Add(rows, ReportLanguage.Text("Patrón externo"), "Dbase = Dref · (m/mref) · (Kref/Kmuestra)", settings.UseReference ? ReportLanguage.Text("Aplicado") : ReportLanguage.Text("No aplicado"),
            ReportLanguage.Text("Supone escala máxima de gradiente común. La temperatura del patrón debe corresponder a su D declarado; la calibración externa no identifica una sustancia automáticamente."));
        Add(rows, ReportLanguage.Text("Método que produjo el resultado"), d.Method, Scientific(d.MeasuredDiffusion ?? d.Diffusion),
            ReportLanguage.Text("m²/s; coeficiente base guardado antes de los factores explícitos de patrón interno, temperatura y viscosidad."));
        }
        // Section 3 lists the three multiplicative factors separately and then the final D as
        // stored; the sheet does not multiply them itself.
        Section(rows, ReportLanguage.Text("03 · FACTORES SEPARADOS"), 4);
        Add(rows, ReportLanguage.Text("Patrón interno"), "fpat = Dpat esperado(Tmedida) / Dpat base(Tmedida)", d.InternalStandardFactor,
            ReportLanguage.Text("Mismo bloque, núcleo, matriz y protocolo. No usar el D ya corregido del patrón para volver a normalizar. Una escala instrumental común se cancela en la razón sólo bajo estas condiciones."));
        Add(rows, ReportLanguage.Text("Temperatura"), "fT = Tresultado / Tmedida", d.TemperatureFactor,
            ReportLanguage.Text("Optativo. La forma T/η deriva del modelo Stokes–Einstein; T en K. No duplicar una corrección que ya figure en el resultado."));
        Add(rows, ReportLanguage.Text("Viscosidad"), "fη = ηmedida / ηresultado", d.ViscosityFactor,
            ReportLanguage.Text("Optativo. Si no se activa se conserva viscosidad constante como hipótesis, sin atribuirle incertidumbre nula."));
        Add(rows, ReportLanguage.Text("Difusión final"), "D = Dbase × fpat × fT × fη", Scientific(d.Diffusion),
            ReportLanguage.Text("m²/s; se exporta el resultado guardado, sin aplicar una segunda corrección durante la exportación."));

        Section(rows, ReportLanguage.Text("04 · FRICCIÓN Y GEOMETRÍA"), 4);
        Add(rows, ReportLanguage.Text("Fricción"), "f = kB T / D", Scientific(h.Friction), ReportLanguage.Text("kg/s; kB = 1,380649 × 10⁻²³ J/K. T es la temperatura efectiva del resultado."));
        Add(rows, ReportLanguage.Text("Radio esférico"), "Rh = kB T / (6π η D)", h.SphereRadiusAngstrom,
            ReportLanguage.Text("Å; η en Pa·s = (mPa·s)/1000; metros → Å multiplicando por 10¹⁰. Es un radio equivalente del modelo."));
        Add(rows, ReportLanguage.Text("Condiciones hidrodinámicas"), ReportLanguage.Text("Tresultado y ηresultado"), $"{d.EffectiveTemperatureKelvin ?? settings.TemperatureKelvin:G7} K; {d.EffectiveViscosityMilliPascalSeconds ?? settings.ViscosityMilliPascalSeconds:G7} mPa·s",
            ReportLanguage.Text("No sustituir estas condiciones por los textos sin convertir del editor."));
        Add(rows, ReportLanguage.Text("Cilindro"), "P=a/b; Fcyl = (2P²/3)^(1/3) / [ln(P)+0,312+0,565/P+0,1/P²]", settings.AspectP,
            ReportLanguage.Text("Rvol=Rh/Fcyl; b=Rvol·[2/(3P)]^(1/3); a=P·b. Longitud=2a, diámetro=2b. Relación P elegida, no inferida de un pico."));
        Add(rows, ReportLanguage.Text("Elipsoide prolato"), "Q=b/a<1; Fell = √(1−Q²) / [Q^(2/3) ln((1+√(1−Q²))/Q)]", trace.ShapeRecommendation?.SuggestedAspectQ ?? settings.AspectQ,
            "Rvol=Rh/Fell; a=Rvol/Q^(2/3); b=Q·a. Se conservan a,b,b y Rvol³=a·b².");
        Add(rows, ReportLanguage.Text("Elipsoide oblato"), "Q=b/a>1; Fell = √(Q²−1) / [Q^(2/3) atan(√(Q²−1))]", "Q=1 → Fell=1",
            ReportLanguage.Text("El límite esférico se trata explícitamente. La propuesta de forma requiere ejes o estructura; D escalar/ppm no determinan una geometría única."));

        Section(rows, ReportLanguage.Text("05 · MICROFRICCIÓN AUTOCONSISTENTE"), 4);
        Add(rows, "Wirtz", "z = rdisolvente/r; c(r) = 6 / [1,5z + 1/(1+z)]", settings.SolventRadiusAngstrom,
            ReportLanguage.Text("Å del disolvente. Ecuación heredada de SolveMicrofriction; c es factor adimensional y no un parámetro ajustado al ruido de esta señal."));
        Add(rows, "Chen", "z = rdisolvente/r; c(r) = 6 / [1 + 0,695 z^2,234]", settings.SolventRadiusAngstrom,
            ReportLanguage.Text("Å; su resultado depende del radio del disolvente y del radio inicial del modelo geométrico seleccionado."));
        Add(rows, ReportLanguage.Text("Punto fijo amortiguado"), "r_objetivo = 6r0/c(r); r_siguiente = (r + r_objetivo)/2", ReportLanguage.Text("r0 = radio equivalente sin microfricción"),
            ReportLanguage.Text("El promedio amortigua oscilaciones manteniendo la ecuación del punto fijo. Se calcula por esfera, cilindro y elipsoide."));
        Add(rows, ReportLanguage.Text("Criterio del motor"), "|r_siguiente − r| ≤ 10⁻⁸·max(1,r_siguiente)", ReportLanguage.Text("Valores en Å; límite por defecto 1000 iteraciones"),
            ReportLanguage.Text("Convergencia numérica no equivale a validez física. Los valores finales no convergidos se dejan vacíos; el historial provisional se conserva en Geometría."));
        // Writes one status row per microfriction model by deconstructing each name and result
        // pair.
        foreach (var (name, model) in MicrofrictionModels(h))
            Add(rows, ReportLanguage.Text("Estado · ") + name, model.Converged ? ReportLanguage.Text("Convergido") : ReportLanguage.Text("Sin convergencia"), model.Iterations, model.Diagnostic);

        Section(rows, ReportLanguage.Text("06 · SELECCIÓN Y LÍMITES"), 4);
        Add(rows, ReportLanguage.Text("Incluido · color normal"), ReportLanguage.Text("Entra en el ajuste OLS"), trace.Points.Count(point => point.Included),
            ReportLanguage.Text("Sólo se calcula residual para puntos utilizados."));
        Add(rows, ReportLanguage.Text("Exclusión manual · rojo suave"), ReportLanguage.Text("Decisión registrada en UserExcludedIndices"), ReportLanguage.Text("Reversible por resonancia"),
            ReportLanguage.Text("Tiene prioridad documental sobre otras causas de exclusión que coincidan en el mismo punto."));
        Add(rows, ReportLanguage.Text("Cola automática · ámbar"), ReportLanguage.Text("Revisión explícita de ruido/atenuación de la rampa exportada"), ReportLanguage.Text("No fija siempre el corte en x=0,5"),
            ReportLanguage.Text("El corte usa la señal y ruido o suelo declarado. Los puntos originales se conservan; restaurarlos suprime la exclusión y se registra."));
        Add(rows, ReportLanguage.Text("Otra serie / espectro desactivado · gris azul"), ReportLanguage.Text("Espectro excluido en la selección activa"), ReportLanguage.Text("No se interpreta como cola ni exclusión manual del pico"),
            ReportLanguage.Text("Sin evidencia de causa se declara estado guardado, sin inventar una rampa o un fallo de ajuste."));
        // Tail diagnostics appear here only for the selection stored under the exported
        // calculation's scope key, using the same lookup as the summary.
        if (calculation != null && trace.NoiseTailSelections.TryGetValue(calculation.ScopeKey, out var selection) && selection.Detection is { } detection)
        {
            Add(rows, ReportLanguage.Text("Diagnóstico de cola"), detection.Status.ToString(), detection.CutoffX, detection.Reason);
            Add(rows, ReportLanguage.Text("Ruido / suelo empleado"), selection.NoiseEvidence, detection.RelativeFloorIntensity,
                ReportLanguage.Text("Suelo relativo y umbrales operativos; no son límites de detección experimental validados."));
            foreach (var evidence in detection.Evidence)
                Add(rows, ReportLanguage.Text("Evidencia de cola"), evidence, "", ReportLanguage.Text("Detección asociada a la rampa exportada; no se mezcla con decisiones de otra adquisición."));
            Add(rows, ReportLanguage.Text("Decisión actual de cola"), selection.SuppressedByUser ? ReportLanguage.Text("Restaurada / suprimida por el usuario") : ReportLanguage.Text("Activa"),
                selection.ExcludedIndices.Count, selection.ReviewedAtUtc.ToUniversalTime().ToString("O", Invariant));
        }
        Add(rows, ReportLanguage.Text("Clasificación molecular"), ReportLanguage.Text("Comparación de ppm con zonas y ventanas documentales"), ReportLanguage.Text("Candidatas; nunca identidad automática"),
            ReportLanguage.Text("La familia ni una coincidencia de catálogo determinan el peso molecular, Q o arquitectura del polímero. Se mantienen fuentes y condiciones en Resumen/Procedencia."));
        Add(rows, ReportLanguage.Text("Procedencia del método"), "ScientificEngine.cs, InternalStandardCorrection.cs y AttenuationTailDetector.cs",
            ReportLanguage.Text("Implementación actual de PelbeTor"), ReportLanguage.Text("Este informe documenta las ecuaciones ejecutadas; no presenta comprobaciones de software como nueva validación experimental ni altera calibraciones originales."));
        return rows;
    }

    /// <summary>
    /// Builds the molecular mass sheet. Settings come from the linked calculation, or from the
    /// trace when there is none. The saved mass result is printed only if it passes a strict
    /// consistency check against the exported D and settings. Otherwise the sheet states that no
    /// current value exists and stops after showing the active D.
    /// </summary>
    private static List<Cell[]> BuildMolecularMass(
        WorkspaceState p,
        TraceState trace,
        DiffusionResult d,
        ResonanceCalculation? calculation)
    {
        var rows = new List<Cell[]>();
        rows.Add(Header(ReportLanguage.Text("Concepto"), ReportLanguage.Text("Valor / ecuación"), ReportLanguage.Text("Unidad"), ReportLanguage.Text("Condiciones / procedencia")));
        Section(rows, ReportLanguage.Text("MASA MOLECULAR APARENTE · CONVERSIÓN OPCIONAL"), 4);
        Add(rows, ReportLanguage.Text("Ámbito"), ReportLanguage.Text("Una conversión empírica de D produce una estimación aparente bajo el modelo elegido."), "",
            ReportLanguage.Text("No produce automáticamente Mn, Mw ni PDI. Una señal puede contener más de una especie y una familia espectral no valida una curva de masa."));
        var settings = calculation?.MolecularMassSettings ?? trace.MolecularMassSettings;
        // A null settings object makes the switch receive null and take the default arm, so the
        // method reads as disabled.
        Add(rows, ReportLanguage.Text("Método elegido"),
            settings?.Method switch
            {
                MolecularMassMethod.HighDilution => ReportLanguage.Text("Alta dilución"),
                MolecularMassMethod.ConcentrationOriginalCommon => ReportLanguage.Text("A concentración · modelo común original"),
                _ => ReportLanguage.Text("Desactivado")
            },
            "", ReportLanguage.Text("Selección explícita; la exportación no activa métodos ni calcula un resultado nuevo."));
        // The common concentration model has no curve choice. Only high dilution maps a curve to
        // PS or PPG; any other state reports that no curve was applied.
        Add(rows, ReportLanguage.Text("Curva elegida"),
            settings is { Method: MolecularMassMethod.ConcentrationOriginalCommon }
                ? ReportLanguage.Text("Común (origen PS); no aplica selector PS/PPG")
                : settings is { Method: MolecularMassMethod.HighDilution }
                    ? settings.Curve switch
                    {
                        MolecularMassCurve.PolystyreneBenzene => "PS",
                        MolecularMassCurve.PolypropyleneGlycolDioxaneChlorinated => "PPG",
                        _ => ReportLanguage.Text("Sin curva elegida")
                    }
                    : ReportLanguage.Text("Sin curva aplicada"), "", ReportLanguage.Text("PS/PPG designan escalas empíricas, no identifican la molécula a partir de un pico."));
        if (settings != null)
        {
            Add(rows, ReportLanguage.Text("Disolvente declarado"), settings.DeclaredSolvent, "", ReportLanguage.Text("Revisar matriz y aplicabilidad de la curva."));
            Add(rows, ReportLanguage.Text("Masa de soluto"), settings.SoluteMassMg, "mg", ReportLanguage.Text("Preparación declarada; no se supone concentración cero si falta la entrada."));
            Add(rows, ReportLanguage.Text("Masa de disolvente"), settings.SolventMassMg, "mg", ReportLanguage.Text("Entrada requerida para el modo de concentración."));
            Add(rows, ReportLanguage.Text("Exponente de concentración"), settings.ConcentrationExponent, "1", settings.ConcentrationLaw.ToString());
            Add(rows, ReportLanguage.Text("K constante declarado"), settings.ConstantK, ReportLanguage.Text("Según modelo"), settings.ParameterSource);
        }
        var result = trace.MolecularMass;
        // The saved mass is accepted only if it still describes this export. Its effective D must
        // be finite and exactly equal to the exported D. Method and curve must equal the trace
        // settings, with curve None outside high dilution. Temperature and viscosity must match
        // whenever the diffusion result carries them. Without a calculation, the mass must have no
        // source scope. With one, the scope key, input signature, a freshly computed settings
        // signature, the calculation's stored signature and the calculation's mass D must all
        // match.
        var resultValid = result is not null
            && double.IsFinite(result.EffectiveDiffusion)
            && result.EffectiveDiffusion == d.Diffusion
            && result.Method == trace.MolecularMassSettings.Method
            && (result.Method == MolecularMassMethod.HighDilution
                ? result.Curve == trace.MolecularMassSettings.Curve
                : result.Curve == MolecularMassCurve.None)
            && (d.EffectiveTemperatureKelvin is not { } massTemperature || result.EffectiveTemperatureKelvin == massTemperature)
            && (d.EffectiveViscosityMilliPascalSeconds is not { } massViscosity || result.EffectiveViscosityMilliPascalSeconds == massViscosity)
            && (calculation is null
                ? trace.MolecularMassSourceScopeKey.Length == 0
                : trace.MolecularMassSourceScopeKey == calculation.ScopeKey
                  && trace.MolecularMassSourceInputSignature == calculation.InputSignature
                  && trace.MolecularMassSettingsSignature == MassSettingsSignature(trace)
                  && calculation.MolecularMassSettingsSignature == trace.MolecularMassSettingsSignature
                  && calculation.MolecularMass?.EffectiveDiffusion == d.Diffusion);
        // The early return leaves only the header, section, method and curve rows, any declared
        // settings, this status and the active D. A stale mass therefore never appears next to a
        // newer D.
        if (!resultValid || result is null)
        {
            Add(rows, ReportLanguage.Text("Estado"), result is null ? ReportLanguage.Text("No calculada") : ReportLanguage.Text("Resultado guardado no vigente para el D / rampa exportados"), "",
                ReportLanguage.Text("Recalcula la masa con las condiciones del resultado activo antes de publicar una cifra. La exportación conserva esta abstención."));
            Add(rows, ReportLanguage.Text("D activo"), Scientific(d.Diffusion), "m²/s",
                ReportLanguage.Text("Difusión final exportada, después de los factores que constan en Patrón."));
            return rows;
        }
        Section(rows, ReportLanguage.Text("RESULTADO Y CONDICIONES EFECTIVAS"), 4);
        Add(rows, ReportLanguage.Text("Estado del modelo"), result.Status switch
        {
            MolecularMassStatus.EstimateAvailable => ReportLanguage.Text("Estimación disponible"),
            MolecularMassStatus.OutsideNumericalSupport => ReportLanguage.Text("Fuera del soporte numérico"),
            MolecularMassStatus.DiscontinuousModelGap => ReportLanguage.Text("Discontinuidad del modelo"),
            _ => ReportLanguage.Text("Desactivado")
        }, "", ReportLanguage.Text("Fuera del soporte numérico o en una discontinuidad se conserva el diagnóstico; no se presenta una cifra provisional de masa."));
        // The mass cell is filled only when the status says an estimate is available and the value
        // is finite. Diagnostic states keep the labelled row with an empty value.
        Add(rows, result.Label,
            result.IsEstimateAvailable && result.MassDa is { } mass && double.IsFinite(mass) ? mass : null,
            ReportLanguage.Text("Da; valor numérico en g/mol"),
            ReportLanguage.Text("Masa molecular en Da y masa molar en g/mol comparten el valor numérico. Estimación aparente bajo la curva; las cifras visibles no representan una precisión experimental certificada."));
        Add(rows, ReportLanguage.Text("D empleado"), Scientific(result.EffectiveDiffusion), "m²/s",
            ReportLanguage.Text("Es el D final del resultado; no se vuelve a aplicar patrón ni temperatura durante la conversión/exportación."));
        Add(rows, ReportLanguage.Text("Temperatura efectiva"), result.EffectiveTemperatureKelvin, "K",
            ReportLanguage.Text("Condición empleada por el modelo de masa."));
        Add(rows, ReportLanguage.Text("Viscosidad efectiva"), result.EffectiveViscosityMilliPascalSeconds, "mPa·s",
            ReportLanguage.Text("La ecuación usa su conversión a Pa·s cuando así lo declara la curva."));
        Add(rows, ReportLanguage.Text("Producto de calibración D9·η"), Scientific(result.DiffusionTimesViscosity), "(10⁻⁹ m²/s) · Pa·s",
            ReportLanguage.Text("Producto de la escala histórica: D9 = D×10⁹; no confundir con D SI multiplicado directamente por mPa·s."));
        Add(rows, ReportLanguage.Text("Razón de concentración"), result.ConcentrationRatio, ReportLanguage.Text("m_soluto / m_disolvente"),
            ReportLanguage.Text("Las masas se expresan en la misma unidad. La razón no es molaridad ni porcentaje en volumen."));
        Add(rows, ReportLanguage.Text("Difusión extrapolada a dilución infinita"), result.InfiniteDilutionDiffusion is { } infinite ? Scientific(infinite) : null, "m²/s",
            ReportLanguage.Text("Sólo cuando el método lo estima; no es una nueva medición experimental."));
        Add(rows, ReportLanguage.Text("κ de concentración"), result.ConcentrationKappa, ReportLanguage.Text("Según ecuación"),
            ReportLanguage.Text("Valor del modelo guardado, no ajustado de nuevo durante la exportación."));
        Add(rows, ReportLanguage.Text("Coeficiente log10 · pendiente"), result.Log10Slope, ReportLanguage.Text("Según curva"),
            ReportLanguage.Text("Coeficiente literal del modelo, separado de la pendiente de atenuación NMR."));
        Add(rows, ReportLanguage.Text("Coeficiente log10 · intercepto"), result.Log10Intercept, ReportLanguage.Text("Según curva"),
            ReportLanguage.Text("No es el intercepto de ln(I/I0)."));
        Add(rows, ReportLanguage.Text("Ecuación aplicada"), result.Equation, "",
            ReportLanguage.Text("Se conserva la ecuación emitida por el motor, con unidades y conversiones propias del método."));
        foreach (var step in result.CalculationSteps)
            Add(rows, ReportLanguage.Text("Paso de conversión"), step, "", ReportLanguage.Text("Procedencia del cálculo guardado; no es una fórmula oculta de Excel."));
        Add(rows, ReportLanguage.Text("Soporte numérico mínimo"), result.NumericalMinimumMassDa, "Da", ReportLanguage.Text("Límite numérico del algoritmo; no intervalo experimental validado de la curva."));
        Add(rows, ReportLanguage.Text("Soporte numérico máximo"), result.NumericalMaximumMassDa, "Da", ReportLanguage.Text("No es un límite de detección experimental."));
        Add(rows, ReportLanguage.Text("Fuera del soporte numérico"), result.OutsideNumericalSupport, "", ReportLanguage.Text("Conservar advertencias; no extrapolar silenciosamente."));
        Add(rows, ReportLanguage.Text("Revisión de aplicabilidad requerida"), result.RequiresApplicabilityReview, "", ReportLanguage.Text("Composición, arquitectura, disolvente, temperatura y concentración condicionan la interpretación."));

        Section(rows, ReportLanguage.Text("INCERTIDUMBRE CONDICIONAL Y LÍMITES"), 4);
        // Partial uncertainty rows appear only when the result carries them; otherwise a single
        // row says no propagation is available.
        if (result.PartialUncertainty is { } uncertainty)
        {
            Add(rows, ReportLanguage.Text("SE relativo de D empleado"), uncertainty.RelativeDiffusionStandardError, "1", uncertainty.Basis);
            Add(rows, ReportLanguage.Text("u_fit(M), propagación parcial"), uncertainty.MassStandardErrorDa, "Da",
                ReportLanguage.Text("Sólo sensibilidad al ajuste de D bajo parámetros fijos; no incertidumbre total de masa."));
            Add(rows, ReportLanguage.Text("Límite inferior de sensibilidad (1 SE)"), uncertainty.LowerMassDa, "Da",
                ReportLanguage.Text("No es intervalo de confianza del 95 % ni validación de calibración."));
            Add(rows, ReportLanguage.Text("Límite superior de sensibilidad (1 SE)"), uncertainty.UpperMassDa, "Da",
                ReportLanguage.Text("Resultado condicional del modelo; se conserva vacío si la conversión no está definida."));
            Add(rows, ReportLanguage.Text("Incluye incertidumbre de calibración"), uncertainty.IncludesCalibrationUncertainty, "",
                ReportLanguage.Text("Las contribuciones no incluidas son desconocidas, no nulas."));
        }
        else
            Add(rows, ReportLanguage.Text("Incertidumbre"), ReportLanguage.Text("Sin propagación parcial disponible"), "", ReportLanguage.Text("No se inventa un error numérico ni una precisión experimental."));
        foreach (var warning in result.Warnings)
            Add(rows, ReportLanguage.Text("Advertencia de aplicabilidad"), warning, "", ReportLanguage.Text("Revisión necesaria antes de interpretar la cifra como propiedad molecular."));

        Section(rows, ReportLanguage.Text("FUENTES Y VINCULACIÓN DEL RESULTADO"), 4);
        Add(rows, ReportLanguage.Text("Método / curva / estado · códigos"), $"{result.Method} / {result.Curve} / {result.Status}", ReportLanguage.Text("Metadatos"),
            ReportLanguage.Text("Códigos literales del motor; los nombres interpretables se presentan al inicio de la hoja."));
        Add(rows, ReportLanguage.Text("Evaluación guardada UTC"), result.EvaluatedAtUtc.ToUniversalTime().ToString("O", Invariant), "",
            ReportLanguage.Text("No es una fecha de nueva medición."));
        Add(rows, ReportLanguage.Text("Firma de configuración de masa"), trace.MolecularMassSettingsSignature, ReportLanguage.Text("SHA-256 / firma"), ReportLanguage.Text("Configuración asociada al resultado activo."));
        Add(rows, ReportLanguage.Text("Rampa de D fuente"), trace.MolecularMassSourceScopeKey, "", trace.MolecularMassSourceInputSignature);
        Add(rows, ReportLanguage.Text("Catálogo de fuentes de masa"), result.SourceCatalogSha256, "SHA-256", ReportLanguage.Text("Huella de la procedencia de las ecuaciones."));
        // Each source adds a title row and a locator row. It then adds a local path row and a hash
        // row when those are non-empty, and either a DOI row or, with no DOI, a link row if a URL
        // exists.
        foreach (var source in result.Sources)
        {
            Add(rows, ReportLanguage.Text("Fuente · ") + source.Id, source.Title, "", source.Conditions);
            Add(rows, ReportLanguage.Text("Localizador · ") + source.Id, source.Locator, "", source.Verification);
            if (source.LocalPath.Length > 0)
                Add(rows, ReportLanguage.Text("Archivo original · ") + source.Id, source.LocalPath, "", ReportLanguage.Text("Lectura trazable; no se modifica el archivo original."));
            if (source.Sha256.Length > 0)
                Add(rows, "SHA-256 · " + source.Id, source.Sha256, "SHA-256", ReportLanguage.Text("Huella del archivo local leído."));
            if (source.Doi.Length > 0)
                Add(rows, "DOI · " + source.Id, source.Doi, "", source.Url);
            else if (source.Url.Length > 0)
                Add(rows, ReportLanguage.Text("Enlace · ") + source.Id, source.Url, "", ReportLanguage.Text("Fuente consultable declarada por el motor."));
        }
        return rows;
    }

    /// <summary>
    /// Recomputes the mass-settings signature as the uppercase hex SHA-256 of a JSON document. The
    /// document holds the nine settings fields and the mass input texts sorted ordinally by key,
    /// serialized with JsonFileStore's options. BuildMolecularMass compares the result with the
    /// stored signature. Changing the fields, their order or the serializer options changes the
    /// hash, so every saved mass would appear out of date unless the stored value is produced the
    /// same way.
    /// </summary>
    private static string MassSettingsSignature(TraceState trace)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            trace.MolecularMassSettings.Method,
            trace.MolecularMassSettings.Curve,
            trace.MolecularMassSettings.SoluteMassMg,
            trace.MolecularMassSettings.SolventMassMg,
            trace.MolecularMassSettings.ConcentrationExponent,
            trace.MolecularMassSettings.ConcentrationLaw,
            trace.MolecularMassSettings.ConstantK,
            trace.MolecularMassSettings.ParameterSource,
            trace.MolecularMassSettings.DeclaredSolvent,
            InputText = trace.MolecularMassInputText.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToArray()
        }, JsonFileStore.SerializerOptions)));

    /// <summary>
    /// Adds a section row of the given width whose cells carry style 11. PrepareLayout neither
    /// splits nor restyles rows with that style, and Worksheet gives them a fixed height of 29. In
    /// Styles, index 11 uses the same font and fill as the header.
    /// </summary>
    private static void Section(List<Cell[]> rows, string label, int columns) =>
        rows.Add(Enumerable.Range(0, columns).Select(index => new Cell(index == 0 ? label : "", 11)).ToArray());

    /// <summary>
    /// Moves the key summary rows, in label-list order, to just after the header and inserts a
    /// three-cell style-11 divider after them. Each label matches the first row whose first cell
    /// equals it, and labels with no row are skipped. With all 13 present, they occupy rows 1–13
    /// and the divider sits at index 14. Without the ppm row and both u_fit rows, the divider sits
    /// at index 11.
    /// </summary>
    private static void PromoteSummaryResults(List<Cell[]> rows)
    {
        var labels = new[]
        {
            ReportLanguage.Text("Proyecto"), ReportLanguage.Text("Resonancia"), ReportLanguage.Text("Desplazamiento químico"), ReportLanguage.Text("Método"),
            ReportLanguage.Text("Coeficiente de difusión"), ReportLanguage.Text("Coeficiente de difusión (escala histórica)"), ReportLanguage.Text("Radio Stokes–Einstein"), "R²",
            ReportLanguage.Text("Puntos incluidos"), ReportLanguage.Text("Puntos disponibles"), ReportLanguage.Text("u_fit(D), error estándar condicional"), ReportLanguage.Text("u_fit(Rh), error estándar condicional"), ReportLanguage.Text("Incertidumbre de calibración / factores")
        };
        // Skip(1) keeps the header out of the search, and Equals compares the boxed first-cell
        // value with the label text.
        var highlighted = labels
            .Select(label => rows.Skip(1).FirstOrDefault(row => Equals(row[0].Value, label)))
            .OfType<Cell[]>()
            .ToArray();
        // Rows are removed by reference before reinsertion, so each promoted row appears only
        // once.
        foreach (var row in highlighted) rows.Remove(row);
        rows.InsertRange(1, highlighted);
        rows.Insert(1 + highlighted.Length, Enumerable.Range(0, 3)
            .Select(index => new Cell(index == 0 ? ReportLanguage.Text("SEGUIMIENTO, CORRECCIONES Y PROCEDENCIA") : "", 11))
            .ToArray());
    }

    /// <summary>
    /// Header cells use style 1, which PrepareLayout leaves alone because its styling loop starts
    /// at row 1. In Styles, index 1 is the header format.
    /// </summary>
    private static Cell[] Header(params string[] names) => names.Select(n => new Cell(n, 1)).ToArray();

    /// <summary>
    /// Values already wrapped as Cell, such as those from Scientific, keep their style; every other
    /// value becomes a style-0 cell. Each row is exactly as long as the number of values passed.
    /// </summary>
    private static void Add(List<Cell[]> rows, params object?[] values) => rows.Add(
        values.Select(v => v is Cell cell ? cell : new Cell(v)).ToArray());

    /// <summary>
    /// Runs two passes per sheet. First, on every sheet except Puntos, long strings are split
    /// across continuation rows so that no cell exceeds a length tied to its column width. Second,
    /// every row after the header gets its final index into the cellXfs list built by Styles. The
    /// index depends on value type, magnitude, alternating stripes and special content.
    /// </summary>
    private static void PrepareLayout(IReadOnlyList<Sheet> sheets)
    {
        foreach (var sheet in sheets)
        {
            if (sheet.Name != ReportLanguage.Text("Puntos"))
            {
                var expandedRows = new List<Cell[]> { sheet.Rows[0] };
                foreach (var row in sheet.Rows.Skip(1))
                {
                    // Section and divider rows are copied whole, without splitting.
                    if (row.Any(cell => cell.Style == 11)) { expandedRows.Add(row); continue; }
                    // Each string is split into chunks of at most max(200, width × 6) characters:
                    // width 92 gives 552, and width 28 gives 200 because 168 is below the floor.
                    // Non-strings become a one-element array. Columns beyond the width array reuse
                    // the last width.
                    var columns = row.Select((cell, c) => cell.Value is string text
                        ? SplitText(text, Math.Max(200, (int)sheet.Widths[Math.Min(c, sheet.Widths.Length - 1)] * 6))
                        : [cell.Value]).ToArray();
                    // The row expands into as many rows as its longest column has chunks. A row
                    // whose texts all fit stays a single row.
                    var lines = columns.Max(parts => parts.Length);
                    for (var line = 0; line < lines; line++)
                    {
                        var expanded = new Cell[row.Length];
                        for (var c = 0; c < row.Length; c++)
                        {
                            var value = line < columns[c].Length ? columns[c][line] : null;
                            // A continuation row with nothing in its first column gets a
                            // continuation marker there, so the reader sees that it extends the
                            // row above. Non-text values appear only on the first line.
                            if (line > 0 && c == 0 && value is null) value = ReportLanguage.Text("↳ continuación");
                            expanded[c] = new Cell(value, row[c].Style);
                        }
                        expandedRows.Add(expanded);
                    }
                }

                // The expanded list replaces the rows in place. The Sheet record shares this list,
                // so Worksheet and Table see the new count.
                sheet.Rows.Clear();
                sheet.Rows.AddRange(expandedRows);
            }

            for (var r = 1; r < sheet.Rows.Count; r++)
            {
                var row = sheet.Rows[r];
                // Stripes are based on the row index after splitting, so continuation rows
                // alternate like any other row.
                var zebra = r % 2 == 0;
                var exclusionGroup = -1;
                // On Puntos, a row whose Included cell is false gets an exclusion group from its
                // disposition text: 0 if it contains the translated word manual, 1 for the
                // automatic tail, 2 otherwise. Puntos is never split, so column 3 always holds the
                // flag and column 7 the disposition.
                if (sheet.Name == ReportLanguage.Text("Puntos") && row.Length > 7 && row[3].Value is false)
                {
                    var disposition = Convert.ToString(row[7].Value, Invariant) ?? "";
                    exclusionGroup = disposition.Contains(ReportLanguage.Text("manual"), StringComparison.Ordinal) ? 0
                        : disposition.Contains(ReportLanguage.Text("cola automática"), StringComparison.Ordinal) ? 1 : 2;
                }
                for (var c = 0; c < row.Length; c++)
                {
                    var cell = row[c];
                    // Cells carrying section style 11 keep it, and their rows get no stripe or
                    // number format.
                    if (cell.Style >= 10) continue;
                    // Picks the number-format category: 1 (exponent) for cells marked by
                    // Scientific, 3 (integer) for int and long, 2 (short decimal) for other
                    // numbers, and 0 (general) for text, booleans and nulls.
                    var numberFormat = cell.Style == 2 ? 1
                        : cell.Value is int or long ? 3
                        : cell.Value is double or decimal ? 2 : 0;
                    // Finite non-zero doubles smaller than 0.0001 or at least 100000 in magnitude
                    // switch to exponent form. For example, 3.2e-10 and 123456.0 switch, while
                    // 0.25 and 0 do not.
                    if (cell.Value is double value && double.IsFinite(value) && value != 0
                        && (Math.Abs(value) < 0.0001 || Math.Abs(value) >= 100000))
                        numberFormat = 1;
                    // Excluded Puntos rows use indexes 20–31, computed as 20 + group × 4 +
                    // category. A tail-excluded integer is 20 + 4 + 3 = 27, which Styles defines
                    // as the integer format on fill 6. Other cells pick a pair from the base list:
                    // exponent 2 or 8, decimal 4 or 5, integer 6 or 7, general 0 or 3, with the
                    // second of each pair used on striped rows.
                    var style = exclusionGroup >= 0 ? 20 + exclusionGroup * 4 + numberFormat
                        : numberFormat switch { 1 => zebra ? 8 : 2, 2 => zebra ? 5 : 4, 3 => zebra ? 7 : 6, _ => zebra ? 3 : 0 };
                    // Later assignments override earlier ones in this order: bold first-column
                    // labels outside Puntos, the title style for the whole Proyecto row of
                    // Resumen, a monospaced style for 64-character hex strings, warning and
                    // convergence styles for status texts, and last the R² value format. A hash or
                    // status string therefore overrides exclusion colouring.
                    if (exclusionGroup < 0 && c == 0 && sheet.Name != ReportLanguage.Text("Puntos")) style = 9;
                    if (sheet.Name == ReportLanguage.Text("Resumen") && Equals(row[0].Value, ReportLanguage.Text("Proyecto"))) style = 10;
                    // Any 64-character string made only of hex digits is treated as a hash,
                    // whatever column it is in. Uri.IsHexDigit accepts both letter cases.
                    if (cell.Value is string hash && hash.Length == 64 && hash.All(Uri.IsHexDigit))
                        style = zebra ? 16 : 15;
                    if (cell.Value is string status
                        && (status == ReportLanguage.Text("Sin convergencia") || status == ReportLanguage.Text("No calculada")
                            || status is "DiscontinuousModelGap" or "OutsideNumericalSupport"))
                        style = 13;
                    if (cell.Value is string state && state.Contains(ReportLanguage.Text("Convergencia numérica"), StringComparison.Ordinal))
                        style = 14;
                    // Only the value column of the R² summary row gets format 167 (0.########),
                    // which shows up to eight decimals instead of the five of the ordinary decimal
                    // format.
                    if (sheet.Name == ReportLanguage.Text("Resumen") && Equals(row[0].Value, "R²") && c == 1) style = zebra ? 18 : 17;
                    // Cell is a record, so the with expression creates a new cell with the final
                    // style, which is stored back into the row array.
                    row[c] = cell with { Style = style };
                }
            }
        }
    }

    /// <summary>
    /// Cuts text into pieces of at most maximum characters. In each window, the cut moves back to
    /// just after the last newline if that newline lies at least a third of the way in. A piece
    /// never ends on a high surrogate, so surrogate pairs stay together. With 500 characters,
    /// maximum 200 and a newline at offset 150, the first piece has 151 characters; a newline at
    /// offset 40 is ignored and the piece stays at 200. Text that already fits is returned as one
    /// piece.
    /// </summary>
    private static object[] SplitText(string text, int maximum)
    {
        if (text.Length <= maximum) return [text];
        var parts = new List<object>();
        var start = 0;
        while (start < text.Length)
        {
            var length = Math.Min(maximum, text.Length - start);
            // The final piece is taken as is, since nothing follows it.
            if (start + length < text.Length)
            {
                // LastIndexOf scans backward over the current window only. When it finds nothing
                // it returns −1, the difference below is negative, and the window length stays
                // unchanged.
                var newline = text.LastIndexOf('\n', start + length - 1, length);
                if (newline - start >= maximum / 3) length = newline - start + 1;
                if (length > 0 && char.IsHighSurrogate(text[start + length - 1])) length--;
            }
            parts.Add(text.Substring(start, length));
            start += length;
        }
        return [.. parts];
    }

    /// <summary>
    /// Serializes one sheet. Children are added in the sequence the SpreadsheetML schema prescribes
    /// for a worksheet: properties, dimension, views, format, columns, data, filter, print
    /// settings, header and footer, then table parts. The dimension and filter range run from A1 to
    /// the last column given by the widths and the last row; for example, 27 columns and 40 rows
    /// give A1:AA40.
    /// </summary>
    private static XElement Worksheet(Sheet sheet, int tableId)
    {
        var rows = sheet.Rows.Count;
        var columns = sheet.Widths.Length;
        var lastAddress = $"{ColumnName(columns)}{rows}";
        // The tab colour is chosen by translated sheet name, and the other sheets share one
        // colour. fitToPage enables the fit settings that pageSetup uses below. The first row is
        // always frozen. Puntos also freezes column A, so its scroll origin and selection move to
        // B2 and the active pane becomes bottomRight.
        var root = new XElement(Main + "worksheet",
            new XAttribute(XNamespace.Xmlns + "r", Relationships),
            new XElement(Main + "sheetPr",
                new XElement(Main + "tabColor", new XAttribute("rgb",
                    sheet.Name == ReportLanguage.Text("Puntos") ? "FF169C91"
                    : sheet.Name == ReportLanguage.Text("Geometría") ? "FFAD8FCA"
                    : sheet.Name == ReportLanguage.Text("Masa molecular") ? "FFBD9455"
                    : "FF203B53")),
                new XElement(Main + "pageSetUpPr", new XAttribute("fitToPage", 1))),
            new XElement(Main + "dimension", new XAttribute("ref", $"A1:{lastAddress}")),
            new XElement(Main + "sheetViews", new XElement(Main + "sheetView",
                new XAttribute("workbookViewId", 0),
                new XAttribute("showGridLines", 0),
                new XAttribute("zoomScale", 90),
                new XElement(Main + "pane",
                    new XAttribute("ySplit", 1),
                    new XAttribute("xSplit", sheet.FreezeFirstColumn ? 1 : 0),
                    new XAttribute("topLeftCell", sheet.FreezeFirstColumn ? "B2" : "A2"),
                    new XAttribute("activePane", sheet.FreezeFirstColumn ? "bottomRight" : "bottomLeft"), new XAttribute("state", "frozen")),
                new XElement(Main + "selection", new XAttribute("pane", sheet.FreezeFirstColumn ? "bottomRight" : "bottomLeft"), new XAttribute("activeCell", sheet.FreezeFirstColumn ? "B2" : "A2"), new XAttribute("sqref", sheet.FreezeFirstColumn ? "B2" : "A2")))),
            new XElement(Main + "sheetFormatPr", new XAttribute("defaultRowHeight", 24)),
            new XElement(Main + "cols", sheet.Widths.Select((width, i) => new XElement(Main + "col",
                new XAttribute("min", i + 1), new XAttribute("max", i + 1),
                new XAttribute("width", width.ToString(Invariant)),
                new XAttribute("customWidth", 1)))));
        var data = new XElement(Main + "sheetData");
        for (var r = 0; r < sheet.Rows.Count; r++)
        {
            var row = new XElement(Main + "row", new XAttribute("r", r + 1));
            // The header row's height depends on the sheet: 78 for Puntos, 56 for Geometría, 34
            // for the others.
            if (r == 0)
            {
                row.Add(new XAttribute("ht", sheet.Name == ReportLanguage.Text("Puntos") ? 78 : sheet.Name == ReportLanguage.Text("Geometría") ? 56 : 34), new XAttribute("customHeight", 1));
            }
            else if (sheet.Rows[r].Any(cell => cell.Style is 11 or 10))
            {
                // The row containing style 10, which is only the Proyecto row of Resumen, gets 72
                // points; section and divider rows get 29.
                row.Add(new XAttribute("ht", sheet.Rows[r].Any(cell => cell.Style == 10) ? 72 : 29), new XAttribute("customHeight", 1));
            }
            else
            {
                // Encode a readable height estimate for wrapped rows.
                var lines = 1;
                // Each string cell counts lines as ceil(length / (width − 2)) per
                // newline-separated segment, with at least 8 characters per line, and the tallest
                // cell decides. A 200-character text in a width-92 column counts ceil(200/90) = 3
                // lines and gets 3 × 14 + 9 = 51 points. Heights are capped at 150, and
                // single-line rows keep the default height.
                for (var c = 0; c < sheet.Rows[r].Length; c++)
                {
                    if (sheet.Rows[r][c].Value is not string text) continue;
                    var available = Math.Max(8, (int)sheet.Widths[Math.Min(c, sheet.Widths.Length - 1)] - 2);
                    var cellLines = text.Replace("\r", "").Split('\n')
                        .Sum(line => Math.Max(1, (int)Math.Ceiling(line.Length / (double)available)));
                    lines = Math.Max(lines, cellLines);
                }
                if (lines > 1)
                {
                    row.Add(new XAttribute("ht", Math.Min(150, lines * 14 + 9)), new XAttribute("customHeight", 1));
                }
            }
            // Every cell, including nulls, is written with an explicit address and style, so empty
            // cells still show their stripe or exclusion fill.
            for (var c = 0; c < sheet.Rows[r].Length; c++)
                row.Add(WriteCell(ColumnName(c + 1) + (r + 1).ToString(), sheet.Rows[r][c]));
            data.Add(row);
        }
        root.Add(data);
        // Sheets without a table get a worksheet-level autoFilter over the whole range. Table
        // sheets get filtering from the autoFilter inside their table part instead.
        if (tableId == 0) root.Add(new XElement(Main + "autoFilter", new XAttribute("ref", $"A1:{lastAddress}")));
        root.Add(new XElement(Main + "printOptions", new XAttribute("horizontalCentered", 1)));
        root.Add(new XElement(Main + "pageMargins",
            new XAttribute("left", "0.3"), new XAttribute("right", "0.3"),
            new XAttribute("top", "0.4"), new XAttribute("bottom", "0.4"),
            new XAttribute("header", "0.2"), new XAttribute("footer", "0.2")));
        // Puntos and Geometría use paper size code 8 and the other sheets code 9, all in
        // landscape. fitToHeight 0 leaves the page count down open, while fitToWidth fits Puntos
        // to three pages across and every other sheet to one.
        root.Add(new XElement(Main + "pageSetup",
            new XAttribute("paperSize", sheet.Name == ReportLanguage.Text("Puntos") || sheet.Name == ReportLanguage.Text("Geometría") ? 8 : 9), new XAttribute("orientation", "landscape"),
            new XAttribute("fitToWidth", sheet.Name == ReportLanguage.Text("Puntos") ? 3 : 1), new XAttribute("fitToHeight", 0)));
        // &L, &R and &B are header and footer codes for the left section, the right section and
        // bold; &P and &N insert the page number and the page count. The sheet name is inserted
        // literally.
        root.Add(new XElement(Main + "headerFooter",
            new XElement(Main + "oddHeader", "&L&B" + sheet.Name + "&RPelbeTor Legacy · NMR / DOSY"),
            new XElement(Main + "oddFooter", ReportLanguage.Text("&LEstimaciones y datos trazables&RPágina &P de &N"))));
        // tablePart refers to rIdTable, the id that TableRelationships writes into this sheet's
        // relationships part.
        if (tableId > 0)
            root.Add(new XElement(Main + "tableParts", new XAttribute("count", 1),
                new XElement(Main + "tablePart", new XAttribute(Relationships + "id", "rIdTable"))));
        return root;
    }

    /// <summary>
    /// Writes one c element with its address and style. Booleans use the b type with 1 or 0. Finite
    /// doubles use round-trip form so no digits are lost, and non-finite doubles become a
    /// not-available text. Integers and decimals are written in invariant form. Anything else,
    /// strings included, becomes an inline string through TextCell. A null value gives a styled
    /// empty cell.
    /// </summary>
    private static XElement WriteCell(string address, Cell cell)
    {
        var element = new XElement(Main + "c", new XAttribute("r", address), new XAttribute("s", cell.Style));
        if (cell.Value is null) return element;
        switch (cell.Value)
        {
            case bool b:
                element.Add(new XAttribute("t", "b"), new XElement(Main + "v", b ? "1" : "0"));
                break;
            case double d when double.IsFinite(d):
                element.Add(new XElement(Main + "v", d.ToString("R", Invariant)));
                break;
            case double:
                TextCell(element, ReportLanguage.Text("No disponible"));
                break;
            case int or long or decimal:
                element.Add(new XElement(Main + "v", Convert.ToString(cell.Value, Invariant)));
                break;
            default:
                TextCell(element, Convert.ToString(cell.Value, Invariant) ?? "");
                break;
        }
        return element;
    }

    /// <summary>
    /// Drops characters that XML 1.0 cannot carry, such as control characters below U+0020 other
    /// than tab, newline and carriage return, and copies valid surrogate pairs intact. An unpaired
    /// surrogate is dropped because IsXmlChar rejects a surrogate on its own. The text is stored as
    /// an inline string, so no shared-strings part is written, and xml:space preserve keeps leading
    /// and trailing spaces and line breaks.
    /// </summary>
    private static XElement TextCell(XElement element, string value)
    {
        var builder = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            if (char.IsHighSurrogate(value[i]) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                builder.Append(value[i++]).Append(value[i]);
            else if (XmlConvert.IsXmlChar(value[i])) builder.Append(value[i]);
        }
        value = builder.ToString();
        element.Add(new XAttribute("t", "inlineStr"),
            new XElement(Main + "is", new XElement(Main + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), value)));
        return element;
    }

    /// <summary>
    /// Converts a one-based column number to letters in bijective base 26, which has no zero digit:
    /// 1 is A, 26 is Z, 27 is AA and 28 is AB. For 28, (28 − 1) % 26 = 1 gives B, then (28 − 1) /
    /// 26 = 1 gives A. Zero or negative input returns an empty string.
    /// </summary>
    private static string ColumnName(int index)
    {
        var name = "";
        for (var n = index; n > 0; n = (n - 1) / 26)
        {
            var letter = (char)('A' + ((n - 1) % 26));
            name = letter + name;
        }
        return name;
    }

    /// <summary>
    /// Builds the stylesheet whose cellXfs order PrepareLayout depends on. In the fixed list, 0 and
    /// 3 are general, 2 and 8 exponent, 4 and 5 short decimal, and 6 and 7 integer, each pair plain
    /// then striped. Index 1 is the header, 9 first-column labels, 10 the title, 11 section rows,
    /// 13 warnings, 14 convergence, 15 and 16 hashes, 17 and 18 R². Indexes 20–31 are appended for
    /// the exclusion fills. Reordering either list changes how every cell looks.
    /// </summary>
    private static XElement Styles()
    {
        // A null child passed to XElement is ignored, so the b element is present only for bold
        // fonts.
        XElement Font(double size, string color, bool bold = false, string name = "Calibri") =>
            new(Main + "font", bold ? new XElement(Main + "b") : null,
                new XElement(Main + "sz", new XAttribute("val", size)),
                new XElement(Main + "color", new XAttribute("rgb", color)),
                new XElement(Main + "name", new XAttribute("val", name)));
        // A solid pattern fill uses its foreground colour as the cell background.
        XElement Fill(string color) => new(Main + "fill", new XElement(Main + "patternFill",
            new XAttribute("patternType", "solid"), new XElement(Main + "fgColor", new XAttribute("rgb", color)),
            new XElement(Main + "bgColor", new XAttribute("indexed", 64))));
        // Border 1 draws only a hairline bottom edge. Format assigns border 1 to every cell
        // format, so every styled cell has that line.
        XElement Border(bool line) => new(Main + "border",
            new XElement(Main + "left"), new XElement(Main + "right"), new XElement(Main + "top"),
            line ? new XElement(Main + "bottom", new XAttribute("style", "hair"),
                new XElement(Main + "color", new XAttribute("rgb", "FFE1EAF0"))) : new XElement(Main + "bottom"),
            new XElement(Main + "diagonal"));
        // Format takes a number format id, a font index and a fill index. Font and fill indexes
        // count from zero into the fonts and fills lists below.
        List<XElement> cellFormats =
        [
            Format(0, 0, 0), Format(0, 1, 2), Format(164, 2, 0), Format(0, 0, 3), Format(165, 2, 0), Format(165, 2, 3),
            Format(166, 0, 0), Format(166, 0, 3), Format(164, 2, 3), Format(0, 3, 0), Format(0, 4, 4),
            Format(0, 1, 2), Format(0, 5, 0), Format(0, 0, 8), Format(0, 2, 4), Format(0, 6, 0), Format(0, 6, 3),
            Format(167, 2, 0), Format(167, 2, 3), Format(0, 5, 0)
        ];
        // Appends twelve formats: the four number formats for each of fills 5, 6 and 7. The order
        // matches PrepareLayout's 20 + group × 4 + category: 0 general, 1 exponent (164), 2
        // decimal (165), 3 integer (166).
        for (byte category = 0; category < 3; category++)
            foreach (var numberFormat in new[] { 0, 164, 165, 166 })
                cellFormats.Add(Format(numberFormat, 5, 5 + category));
        // Custom number formats start at 164, above the built-in ids: 164 is exponent with up to
        // three decimals, 165 up to five decimals, 166 integer, and 167 up to eight decimals. The
        // first two fills are the none and gray125 entries that the format reserves, so custom
        // fills start at index 2.
        return new XElement(Main + "styleSheet",
            new XElement(Main + "numFmts", new XAttribute("count", 4),
                new XElement(Main + "numFmt", new XAttribute("numFmtId", 164), new XAttribute("formatCode", "0.###E+00")),
                new XElement(Main + "numFmt", new XAttribute("numFmtId", 165), new XAttribute("formatCode", "0.#####")),
                new XElement(Main + "numFmt", new XAttribute("numFmtId", 166), new XAttribute("formatCode", "0")),
                new XElement(Main + "numFmt", new XAttribute("numFmtId", 167), new XAttribute("formatCode", "0.########"))),
            new XElement(Main + "fonts", new XAttribute("count", 7),
                Font(11, "FF29465E"), Font(11, "FFFFFFFF", true), Font(11, "FF08756E"),
                Font(11, "FF294A64", true), Font(16, "FF0A6A65", true), Font(10, "FF657B8C"),
                Font(9, "FF365067", false, "Consolas")),
            new XElement(Main + "fills", new XAttribute("count", 9),
                new XElement(Main + "fill", new XElement(Main + "patternFill", new XAttribute("patternType", "none"))),
                new XElement(Main + "fill", new XElement(Main + "patternFill", new XAttribute("patternType", "gray125"))),
                Fill("FF19364D"), Fill("FFF5F9FB"), Fill("FFE9F8F4"), Fill("FFFBECEE"), Fill("FFFFF3D6"), Fill("FFEAF0F7"), Fill("FFFFF3D6")),
            new XElement(Main + "borders", new XAttribute("count", 2), Border(false), Border(true)),
            new XElement(Main + "cellStyleXfs", new XAttribute("count", 1), Format(0, 0, 0)),
            new XElement(Main + "cellXfs", new XAttribute("count", cellFormats.Count), cellFormats),
            new XElement(Main + "cellStyles", new XAttribute("count", 1),
                new XElement(Main + "cellStyle", new XAttribute("name", "Normal"), new XAttribute("xfId", 0), new XAttribute("builtinId", 0))),
            new XElement(Main + "dxfs", new XAttribute("count", 0)),
            new XElement(Main + "tableStyles", new XAttribute("count", 0), new XAttribute("defaultTableStyle", "TableStyleMedium2"),
                new XAttribute("defaultPivotStyle", "PivotStyleLight16")));
    }

    /// <summary>
    /// Builds one xf entry. Every entry uses border 1, vertical centring and wrapped text. The
    /// apply flags are set only when the font, fill or number format index is not 0.
    /// </summary>
    private static XElement Format(int numberFormat, int font, int fill) => new(Main + "xf",
        new XAttribute("numFmtId", numberFormat), new XAttribute("fontId", font), new XAttribute("fillId", fill),
        new XAttribute("borderId", 1), new XAttribute("xfId", 0), new XAttribute("applyAlignment", 1),
        new XAttribute("applyBorder", 1), new XAttribute("applyFont", font == 0 ? 0 : 1),
        new XAttribute("applyFill", fill == 0 ? 0 : 1), new XAttribute("applyNumberFormat", numberFormat == 0 ? 0 : 1),
        new XElement(Main + "alignment", new XAttribute("vertical", "center"), new XAttribute("wrapText", 1)));

    /// <summary>
    /// Lists the sheets with sheetId i + 1 and relationship id rId(i + 1), matching
    /// WorkbookRelationships. It also defines a print-titles name per sheet that repeats row 1 on
    /// every printed page, and for Puntos also columns A to D. localSheetId is the zero-based sheet
    /// position, and date1904 0 selects the 1900 date system.
    /// </summary>
    private static XElement Workbook(IReadOnlyList<Sheet> sheets) => new(Main + "workbook",
        new XAttribute(XNamespace.Xmlns + "r", Relationships),
        new XElement(Main + "workbookPr", new XAttribute("date1904", 0)),
        new XElement(Main + "bookViews", new XElement(Main + "workbookView", new XAttribute("activeTab", 0))),
        new XElement(Main + "sheets", sheets.Select((sheet, i) => new XElement(Main + "sheet",
            new XAttribute("name", sheet.Name), new XAttribute("sheetId", i + 1),
            new XAttribute(Relationships + "id", "rId" + (i + 1))))),
        new XElement(Main + "definedNames", sheets.Select((sheet, i) => new XElement(Main + "definedName",
            new XAttribute("name", "_xlnm.Print_Titles"), new XAttribute("localSheetId", i),
            "'" + sheet.Name + "'!$1:$1" + (sheet.Name == ReportLanguage.Text("Puntos") ? ",'" + sheet.Name + "'!$A:$D" : "")))));

    /// <summary>
    /// Describes a sheet's structured table: id and names PelbeTorTable{id}, a range equal to the
    /// worksheet dimension, and one column per header cell, named by its text. The tableColumns
    /// count comes from the widths while the columns come from the header row, so both must have
    /// the same length. They do for Puntos (24 or 27), Geometría (9) and Procedencia (5).
    /// </summary>
    private static XElement Table(Sheet sheet, int id)
    {
        var reference = $"A1:{ColumnName(sheet.Widths.Length)}{sheet.Rows.Count}";
        return new XElement(Main + "table", new XAttribute("id", id), new XAttribute("name", "PelbeTorTable" + id),
            new XAttribute("displayName", "PelbeTorTable" + id), new XAttribute("ref", reference),
            new XAttribute("totalsRowShown", 0), new XElement(Main + "autoFilter", new XAttribute("ref", reference)),
            new XElement(Main + "tableColumns", new XAttribute("count", sheet.Widths.Length),
                sheet.Rows[0].Select((cell, index) => new XElement(Main + "tableColumn",
                    new XAttribute("id", index + 1), new XAttribute("name", Convert.ToString(cell.Value, Invariant) ?? ReportLanguage.Text("Columna ") + (index + 1))))),
            new XElement(Main + "tableStyleInfo", new XAttribute("name", "TableStyleMedium2"),
                new XAttribute("showFirstColumn", 0), new XAttribute("showLastColumn", 0),
                new XAttribute("showRowStripes", 1), new XAttribute("showColumnStripes", 0)));
    }

    /// <summary>
    /// The single relationship uses the fixed id rIdTable and points one folder up to the numbered
    /// table part.
    /// </summary>
    private static XElement TableRelationships(int id)
    {
        XNamespace ns = "http://schemas.openxmlformats.org/package/2006/relationships";
        return new XElement(ns + "Relationships",
            new XElement(ns + "Relationship", new XAttribute("Id", "rIdTable"),
                new XAttribute("Type", Relationships.NamespaceName + "/table"),
                new XAttribute("Target", $"../tables/table{id}.xml")));
    }

    /// <summary>
    /// Produces rId1 to rIdN for sheet1 to sheetN and rId(N+1) for the stylesheet, so the styles id
    /// follows the last sheet id that Workbook uses.
    /// </summary>
    private static XElement WorkbookRelationships(int count)
    {
        XNamespace ns = "http://schemas.openxmlformats.org/package/2006/relationships";
        var root = new XElement(ns + "Relationships");
        for (var i = 1; i <= count; i++)
            root.Add(new XElement(ns + "Relationship", new XAttribute("Id", "rId" + i),
                new XAttribute("Type", Relationships.NamespaceName + "/worksheet"),
                new XAttribute("Target", $"worksheets/sheet{i}.xml")));
        root.Add(new XElement(ns + "Relationship", new XAttribute("Id", "rId" + (count + 1)),
            new XAttribute("Type", Relationships.NamespaceName + "/styles"), new XAttribute("Target", "styles.xml")));
        return root;
    }

    /// <summary>
    /// Package-level relationships pointing to the workbook and to the core and extended properties
    /// parts.
    /// </summary>
    private static XElement RootRelationships()
    {
        XNamespace ns = "http://schemas.openxmlformats.org/package/2006/relationships";
        return new XElement(ns + "Relationships",
            new XElement(ns + "Relationship", new XAttribute("Id", "rId1"),
                new XAttribute("Type", Relationships.NamespaceName + "/officeDocument"), new XAttribute("Target", "xl/workbook.xml")),
            new XElement(ns + "Relationship", new XAttribute("Id", "rId2"),
                new XAttribute("Type", "http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties"),
                new XAttribute("Target", "docProps/core.xml")),
            new XElement(ns + "Relationship", new XAttribute("Id", "rId3"),
                new XAttribute("Type", Relationships.NamespaceName + "/extended-properties"), new XAttribute("Target", "docProps/app.xml")));
    }

    /// <summary>
    /// Declares defaults for .rels and .xml and an override for each specific part. The sheet and
    /// table overrides come from the same counts ExportXlsx uses to name the parts, so sheetN and
    /// tableN must be numbered contiguously from 1.
    /// </summary>
    private static XElement ContentTypes(int count, int tableCount)
    {
        XNamespace ns = "http://schemas.openxmlformats.org/package/2006/content-types";
        XElement Override(string part, string type) => new(ns + "Override", new XAttribute("PartName", part), new XAttribute("ContentType", type));
        var root = new XElement(ns + "Types",
            new XElement(ns + "Default", new XAttribute("Extension", "rels"),
                new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(ns + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
            Override("/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"),
            Override("/xl/styles.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml"),
            Override("/docProps/core.xml", "application/vnd.openxmlformats-package.core-properties+xml"),
            Override("/docProps/app.xml", "application/vnd.openxmlformats-officedocument.extended-properties+xml"));
        for (var i = 1; i <= count; i++)
            root.Add(Override($"/xl/worksheets/sheet{i}.xml",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"));
        for (var i = 1; i <= tableCount; i++)
            root.Add(Override($"/xl/tables/table{i}.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.table+xml"));
        return root;
    }

    /// <summary>
    /// The project name becomes the document title, and the creation time is the UTC moment of
    /// export in W3CDTF form. Two exports of the same data therefore differ in this part.
    /// </summary>
    private static XElement CoreProperties(string title)
    {
        XNamespace cp = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";
        XNamespace dc = "http://purl.org/dc/elements/1.1/";
        XNamespace dcterms = "http://purl.org/dc/terms/";
        XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
        return new XElement(cp + "coreProperties", new XAttribute(XNamespace.Xmlns + "dc", dc),
            new XAttribute(XNamespace.Xmlns + "dcterms", dcterms), new XAttribute(XNamespace.Xmlns + "xsi", xsi),
            new XElement(dc + "title", title), new XElement(dc + "creator", "PelbeTor Legacy"),
            new XElement(dc + "description", ReportLanguage.Text("Informe literal de difusión, ajuste, geometría y procedencia.")),
            new XElement(dcterms + "created", new XAttribute(xsi + "type", "dcterms:W3CDTF"),
                DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", Invariant)));
    }

    /// <summary>
    /// Lists the sheet names as TitlesOfParts, with the vector size equal to the sheet count.
    /// </summary>
    private static XElement AppProperties(IReadOnlyList<Sheet> sheets)
    {
        XNamespace app = "http://schemas.openxmlformats.org/officeDocument/2006/extended-properties";
        XNamespace vt = "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";
        return new XElement(app + "Properties", new XAttribute(XNamespace.Xmlns + "vt", vt),
            new XElement(app + "Application", "PelbeTor Legacy"),
            new XElement(app + "TitlesOfParts", new XElement(vt + "vector", new XAttribute("size", sheets.Count), new XAttribute("baseType", "lpstr"),
                sheets.Select(sheet => new XElement(vt + "lpstr", sheet.Name)))));
    }

    /// <summary>
    /// Writes one archive entry. In Create mode a ZipArchive accepts only one open entry at a time.
    /// The using declarations dispose the writer before the entry stream, so each part is flushed
    /// and closed before the next one is created. The encoding is UTF-8 without a byte-order mark,
    /// with a standalone declaration.
    /// </summary>
    private static void WriteXml(ZipArchive archive, string path, XElement root)
    {
        using var stream = archive.CreateEntry(path, CompressionLevel.Optimal).Open();
        using var xml = XmlWriter.Create(stream, new XmlWriterSettings
        { Encoding = new UTF8Encoding(false), Indent = false });
        new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(xml);
    }

    /// <summary>
    /// Value is null, a bool, a number or text. Before PrepareLayout, Style is a marker (1 header,
    /// 2 exponent, 11 section); afterwards it is an index into cellXfs.
    /// </summary>
    private sealed record Cell(object? Value, int Style = 0);
    /// <summary>
    /// Widths set the column count used for the dimension, the table and the layout. Rows is the
    /// mutable list that PrepareLayout rewrites. FreezeFirstColumn adds a vertical freeze, and
    /// StructuredTable adds a table part.
    /// </summary>
    private sealed record Sheet(string Name, double[] Widths, List<Cell[]> Rows, bool FreezeFirstColumn = false, bool StructuredTable = false);
}
