/*
 * Reads a JSON export of an older Access database and rebuilds stored projects, each holding
 * fitted traces plus analysis settings and Spanish diagnostic notes for whoever reviews them.
 * ReadTables checks the export header and loads every table's rows into a case-insensitive
 * dictionary. ImportStoredProjects walks projects, traces and data points through the lookup
 * helpers, refits each trace and compares the fit with the stored slope. TrySettings then fills
 * the shared AnalysisSettings from the diffusion, shape, pattern and size tables, and reports
 * whether every required value was recovered.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using PelbeTor.Core.Storage;

namespace PelbeTor.Core.IO;

/// <summary>
/// Converts the reviewed Access snapshot without pretending to recover absent raw data or an
/// unauditable empirical normalization constant.
/// </summary>
public static partial class LegacyAccessImporter
{
    /// <summary>
    /// Returns one project per known Proyectos row or orphan Puntos project ID that still has at
    /// least one usable trace; malformed integer IDs anywhere abort the whole import with
    /// InvalidDataException.
    /// </summary>
    public static List<LegacyStoredProject> ImportStoredProjects(string path)
    {
        var tables = ReadTables(path, out SourceFile provenance);
        // Loads the catalogue from the same file; TrySettings later looks up nuclei and reference
        // standards in it.
        CatalogDocument library = ConvertCatalog(path);
        var projects = new List<LegacyStoredProject>();
        // Datos rows are grouped once by trace ID so each trace finds its intensity rows without
        // rescanning the table.
        var pointsByTrace = Rows(tables, "Datos").GroupBy(row => Integer(row, "id_puntos"))
            .ToDictionary(group => group.Key, group => group.ToArray());
        var knownProjects = Rows(tables, "Proyectos").ToDictionary(row => Integer(row, "Id_proyecto"));
        // Known projects come first, followed by IDs that Puntos references but Proyectos lacks;
        // those orphans carry a default JsonElement, so every Text lookup on their metadata yields
        // an empty string.
        foreach (var group in knownProjects
                     .Select(pair => (Id: pair.Key, Metadata: pair.Value, Known: true))
                     .Concat(Rows(tables, "Puntos").Select(row => Integer(row, "id_proyecto")).Distinct()
                         .Where(id => !knownProjects.ContainsKey(id))
                         .Select(id => (Id: id, Metadata: default(JsonElement), Known: false)))
                     .ToArray())
        {
            string projectName = group.Known
                ? Text(group.Metadata, "Nombredelexperimento") : "Registros sin proyecto";
            // A known project with a blank experiment name falls back to its Nombre column, which
            // may also be empty.
            if (string.IsNullOrWhiteSpace(projectName))
                projectName = Text(group.Metadata, "Nombre");
            var project = new LegacyStoredProject
            {
                LegacyId = group.Id,
                Name = $"{projectName} · legado #{group.Id}",
                Provenance = [provenance]
            };
            // Every project starts with these caveats; project-specific messages are appended in
            // order and deduplicated at the end.
            List<string> messages =
            [
                "Reproducción histórica de datos guardados; no es una nueva adquisición ni una validación experimental.",
                "G² procede del registro histórico, que podía generarse mediante una rampa supuesta. Se convierte a 100·√G² para reproducir aquel ajuste; la polaridad original no es recuperable.",
                "El programa original solo guardaba puntos incluidos. Se incluyen los registros conservados; los puntos previamente excluidos no se reconstruyen.",
                "No se han reconstruido espectros brutos ni una serie Bruker completa. Revise los parámetros antes de calcular difusión."
            ];
            if (!group.Known)
                messages.Add("El registro Proyectos para este ID está ausente. Este contenedor reúne sus rectas conservadas sin inventar el nombre, la ruta ni la adquisición del proyecto eliminado.");
            foreach (JsonElement traceRow in Rows(tables, "Puntos").Where(row => Integer(row, "id_proyecto") == group.Id))
            {
                int traceId = Integer(traceRow, "Id_puntos");
                // A trace with no intensity rows is not added, but the project-level message keeps
                // a record of its name.
                if (!pointsByTrace.TryGetValue(traceId, out JsonElement[]? rows) || rows.Length == 0)
                {
                    messages.Add($"La recta {Text(traceRow, "Nombrerecta")} no tiene intensidades asociadas guardadas; se conserva en la exportación y no se ha reconstruido.");
                    continue;
                }
                var trace = new LegacyStoredTrace
                {
                    Name = Text(traceRow, "Nombrerecta"),
                    StoredSlope = Number(traceRow, "m"),
                    StoredIntercept = Number(traceRow, "n"),
                    StoredCorrelation = Number(traceRow, "r")
                };
                List<string> notes = [];
                if (trace.StoredSlope is null)
                    notes.Add("La pendiente guardada no es un número válido; las intensidades conservadas pueden revisarse, pero no se afirma paridad con ese valor.");
                // Rows are sorted by Id_datos so point indices and the choice of normalization row
                // follow the stored order.
                foreach (JsonElement row in rows.OrderBy(row => Integer(row, "Id_datos")))
                {
                    double? gradientSquared = Number(row, "G2");
                    double? intensity = Number(row, "I");
                    // G² must lie in [0, 1] because it is turned into a percentage; for example G²
                    // = 0.25 gives 100·√0.25 = 50 %.
                    if (gradientSquared is null || gradientSquared < 0 || gradientSquared > 1 || intensity is null)
                    {
                        notes.Add("Un registro G²/I inválido se conserva en la exportación bruta, pero no se convirtió en punto calculable.");
                        continue;
                    }
                    trace.Points.Add(new DataPoint
                    {
                        Index = trace.Points.Count,
                        GradientPercent = 100 * Math.Sqrt(gradientSquared.Value),
                        Intensity = intensity.Value,
                        Included = true
                    });
                    if (trace.NormalizationIntensity is null)
                    {
                        double? importedIntensityRatio = Number(row, "IIo");
                        if (importedIntensityRatio is { } recordedRatio
                            && recordedRatio > 0
                            && intensity is { } recordedIntensity
                            && recordedIntensity > 0)
                        {
                            double inferredNormalization = recordedIntensity / recordedRatio;
                            if (double.IsFinite(inferredNormalization) && inferredNormalization > 0)
                                trace.NormalizationIntensity = inferredNormalization;
                        }
                    }
                    // The chemical shift comes from the first row that has a numeric X and is
                    // stored as its absolute value.
                    if (trace.Ppm is null && Number(row, "X") is { } shift)
                        trace.Ppm = Math.Abs(shift);
                }
                try
                {
                    // When NormalizationIntensity stays null the fit receives null, and the note
                    // below explains that the editor then normalizes by the first stored
                    // intensity.
                    FitResult fit = ScientificEngine.Fit(trace.Points, trace.NormalizationIntensity);
                    if (trace.StoredSlope is { } storedSlope)
                        notes.Add($"Pendiente guardada {storedSlope:G17}; recalculada {fit.Slope:G17}; diferencia {fit.Slope - storedSlope:G5}.");
                    notes.Add(trace.NormalizationIntensity is null
                        ? "I0 histórico no recuperable; la normalización del editor usa la primera intensidad guardada y puede cambiar el intercepto."
                        : "I0 histórico recuperado de I/(I/I0), incluso cuando la primera adquisición no está guardada.");
                }
                catch (Exception error) when (error is ArgumentException or InvalidOperationException)
                {
                    notes.Add($"Ajuste no reproducible: {error.Message}");
                }
                // Distinct collapses repeated notes, such as one per invalid G²/I row, into a
                // single sentence.
                trace.Diagnostic = string.Join(" ", notes.Distinct());
                project.Traces.Add(trace);
            }
            // Projects left with no usable traces are dropped together with all their messages.
            if (project.Traces.Count == 0)
                continue;
            // TrySettings runs first so that orphan projects still get whatever settings exist;
            // the && then forces SettingsComplete to false for them.
            project.SettingsComplete = TrySettings(group.Id, tables, library, project.Settings, messages) && group.Known;
            project.Diagnostic = string.Join("\n", messages.Distinct());
            projects.Add(project);
        }
        return projects;
    }

    /// <summary>
    /// Writes every value it can recover into settings, even when the result is incomplete, and
    /// returns true only if all required values were present and valid.
    /// </summary>
    private static bool TrySettings(int id, IReadOnlyDictionary<string, JsonElement[]> tables,
        CatalogDocument library, AnalysisSettings settings, List<string> messages)
    {
        JsonElement diffusionRow = Rows(tables, "Difusion_parametros").FirstOrDefault(row => Integer(row, "id_proyecto") == id);
        JsonElement[] shapeRows = Rows(tables, "Difusion_rectas").Where(row => Integer(row, "id_proyecto") == id).ToArray();
        // FirstOrDefault on JsonElement yields a default element whose ValueKind is Undefined,
        // which is how a missing parameters row is detected.
        if (diffusionRow.ValueKind == JsonValueKind.Undefined || shapeRows.Length == 0)
        {
            messages.Add("Faltan parámetros de difusión guardados; se muestran valores iniciales editables que no describen este experimento.");
            return false;
        }
        bool complete = true;
        if (Number(diffusionRow, "Temperatura") is { } temperature && temperature > 0)
            settings.TemperatureKelvin = temperature;
        else complete = false;
        // The stored viscosity is read as Pa·s and scaled to mPa·s; for example 0.00089 becomes
        // 0.89.
        if (Number(diffusionRow, "Viscosidad_dinamica") is { } viscosityPascal && viscosityPascal > 0)
            settings.ViscosityMilliPascalSeconds = viscosityPascal * 1000;
        else complete = false;
        if (TrySequence(Text(diffusionRow, "Secuencia"), out PulseSequence sequence))
            settings.Sequence = sequence;
        else
        {
            complete = false;
            messages.Add("La secuencia histórica es doble o no soportada; seleccione un modelo revisado.");
        }
        if (TryShape(Text(diffusionRow, "Forma_gradiente"), out GradientShape shape))
        {
            settings.Shape = shape;
            // SMSQ is accepted as a shape but still marks the settings incomplete.
            if (shape == GradientShape.Smsq)
            {
                complete = false;
                messages.Add("SMSQ histórico: el cálculo de difusión queda pendiente de revisión.");
            }
        }
        else complete = false;
        // Only the first shape row supplies timings and nucleus; the check below flags a project
        // whose resonances disagree.
        JsonElement first = shapeRows[0];
        if (Number(first, "Delta_m") is { } delta && delta > 0) settings.DeltaMilliseconds = delta; else complete = false;
        if (Number(first, "Delta_May") is { } bigDelta && bigDelta > 0) settings.BigDeltaMilliseconds = bigDelta; else complete = false;
        // A missing BPP gap defaults to zero and does not affect completeness.
        settings.BppGapMilliseconds = Number(first, "Delta_BPP") ?? 0;
        // The nucleus name is matched case-insensitively against catalogue nucleus entries to
        // obtain gamma.
        if (library.Entries.FirstOrDefault(entry => entry.Kind == CatalogKind.Nucleus && entry.Name.Equals(Text(first, "Nucleo"), StringComparison.OrdinalIgnoreCase)) is { } gyromagnetic)
            settings.Gamma = gyromagnetic.Gamma;
        else complete = false;
        if (shapeRows.Any(row => Text(row, "Nucleo") != Text(first, "Nucleo")
                || Number(row, "Delta_m") != Number(first, "Delta_m")
                || Number(row, "Delta_May") != Number(first, "Delta_May")
                || Number(row, "Delta_BPP") != Number(first, "Delta_BPP")))
        {
            complete = false;
            messages.Add("Las resonancias tienen núcleos o tiempos distintos; se han mostrado los de la primera recta y deben revisarse al cambiar de resonancia.");
        }

        double? patternId = Number(diffusionRow, "id_patron");
        JsonElement patternRow = Rows(tables, "Patrones").FirstOrDefault(row => Number(row, "Id_patron") == patternId);
        // A missing pattern row gives an empty name, which no standard is expected to match.
        string patternName = patternRow.ValueKind == JsonValueKind.Undefined ? "" : Text(patternRow, "Nombre");
        // Standard names are compared case-sensitively, unlike nucleus names.
        if (library.Entries.FirstOrDefault(entry => entry.Kind == CatalogKind.Standard && entry.Name == patternName) is { } reference)
        {
            settings.UseReference = true;
            settings.ReferenceDiffusion = reference.Diffusion;
            settings.ReferenceSlope = reference.Slope;
            settings.ReferenceGamma = reference.Gamma;
            // Catalogue timing values are multiplied by 1000 to fill the millisecond reference
            // fields.
            settings.ReferenceDeltaMilliseconds = reference.SmallDelta * 1000;
            settings.ReferenceBigDeltaMilliseconds = reference.Delta * 1000;
            settings.ReferenceBppGapMilliseconds = reference.Tau * 1000;
            settings.ReferenceTemperatureKelvin = reference.TemperatureKelvin;
            settings.ReferenceSequence = reference.Sequence;
            settings.ReferenceShape = reference.GradientShape;
            messages.Add("Patrón enlazado recuperado con conversiones explícitas. Revise que conserva la escala instrumental de gradiente y el valor a su temperatura.");
        }
        else
        {
            settings.UseReference = false;
            complete = false;
            messages.Add("No hay patrón recuperable. Gmáx calibrado no está guardado: el valor inicial del editor debe sustituirse antes de calcular difusión absoluta.");
        }

        // Aspect ratios are optional: P is kept only when above 1 and Q only when positive,
        // otherwise the existing values remain, and neither affects completeness.
        JsonElement size = Rows(tables, "Difusion_tamaño_einstein").FirstOrDefault(row => Integer(row, "id_proyecto") == id);
        if (size.ValueKind != JsonValueKind.Undefined)
        {
            if (Number(size, "P") is { } p && p > 1) settings.AspectP = p;
            if (Number(size, "Q") is { } q && q > 0) settings.AspectQ = q;
        }
        messages.Add(complete
            ? "Los parámetros guardados se han recuperado; confirme su vigencia antes de recalcular."
            : "Parámetros incompletos: hay valores iniciales editables que requieren revisión.");
        // This message is added on every path that reaches here, since the solvent radius is never
        // part of the export.
        messages.Add("El radio del disolvente para microfricción no está guardado; su valor inicial requiere revisión.");
        return complete;
    }

    /// <summary>
    /// Validates the header fields before reading any table, so a schema-only export or a wrong
    /// format fails early with a message telling the user how to re-export.
    /// </summary>
    private static Dictionary<string, JsonElement[]> ReadTables(string path, out SourceFile provenance)
    {
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
        JsonElement root = document.RootElement;
        if (Text(root, "Format") != "PelbeTor.LegacyAccessExport" || Integer(root, "SchemaVersion") != 1)
            throw new InvalidDataException("Se necesita una exportación Access de PelbeTor, versión 1.");
        if (!root.TryGetProperty("ScientificDataIncluded", out JsonElement included) || included.ValueKind != JsonValueKind.True)
            throw new InvalidDataException("La exportación solo contiene esquema; vuelva a exportar con -ExportScientificData.");
        if (!root.TryGetProperty("Tables", out JsonElement tables) || tables.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("La exportación no contiene tablas.");
        // When two tables share a name, ignoring case, the later one replaces the earlier one.
        var result = new Dictionary<string, JsonElement[]>(StringComparer.OrdinalIgnoreCase);
        foreach (JsonElement table in tables.EnumerateArray())
        {
            if (table.TryGetProperty("Rows", out JsonElement rows) && rows.ValueKind == JsonValueKind.Array)
                result[Text(table, "Name")] = rows.EnumerateArray().Select(row => row.Clone()).ToArray();
        }
        // The provenance fingerprint is taken from the file path after parsing succeeds.
        provenance = BrukerImporter.Fingerprint(path);
        return result;
    }

    /// <summary>
    /// An absent table yields an empty array, so callers iterate without null checks.
    /// </summary>
    private static JsonElement[] Rows(IReadOnlyDictionary<string, JsonElement[]> tables, string name)
        => tables.GetValueOrDefault(name) ?? [];

    /// <summary>
    /// Keys are matched case-insensitively by a linear scan, and the first matching property wins;
    /// non-object elements, including default ones, return null.
    /// </summary>
    private static JsonElement? Property(JsonElement row, string key)
    {
        if (row.ValueKind != JsonValueKind.Object)
            return null;
        foreach (JsonProperty property in row.EnumerateObject())
            if (property.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
                return property.Value;
        return null;
    }

    /// <summary>
    /// JSON null and absent keys both become an empty string; numbers keep their raw JSON text.
    /// </summary>
    private static string Text(JsonElement row, string key)
        => Property(row, key) is { ValueKind: not JsonValueKind.Null } value ? value.ToString() : "";

    /// <summary>
    /// Decimal commas are normalized before invariant parsing, so "1,5" reads as 1.5; infinities
    /// and NaN return null.
    /// </summary>
    private static double? Number(JsonElement row, string key)
    {
        if (!double.TryParse(Text(row, key).Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value))
            return null;
        return value;
    }

    private static double RequiredNumber(JsonElement row, string key)
        => Number(row, key) ?? throw new InvalidDataException($"Falta un valor numérico válido para {key}.");

    /// <summary>
    /// Requires a whole number within int range, so 3.0 returns 3 while 3.5 or an empty value
    /// throws.
    /// </summary>
    private static int Integer(JsonElement row, string key)
    {
        if (Number(row, key) is not { } value || value != Math.Truncate(value) || value is < int.MinValue or > int.MaxValue)
            throw new InvalidDataException($"Falta un identificador entero válido para {key}.");
        return (int)value;
    }

    private static bool NearlyEqual(double first, double second, double relative)
        => Math.Abs(first - second) <= Math.Max(Math.Abs(first), Math.Abs(second)) * relative;

    /// <summary>
    /// Double stimulated-echo sequences and empty text are rejected first; any text containing BPP
    /// maps to SteBpp, e.g. "PGSTE-BPP"; the remaining accepted forms keep the Pgse default.
    /// </summary>
    private static bool TrySequence(string text, out PulseSequence sequence)
    {
        sequence = PulseSequence.Pgse;
        string upper = text.ToUpperInvariant();
        if (upper.Contains("DSTE") || upper.Contains("DTSE") || upper.Length == 0)
            return false;
        if (upper.Contains("BPP"))
        {
            sequence = PulseSequence.SteBpp;
            return true;
        }
        return upper.Contains("PGSE") || upper.Contains("PGSTE") || upper == "SE/STE" || upper == "SE" || upper == "STE";
    }

    /// <summary>
    /// Checks run in order and the first substring match wins, so a text containing "rect" is
    /// rectangular even if it also mentions sine or SMSQ.
    /// </summary>
    private static bool TryShape(string text, out GradientShape shape)
    {
        shape = GradientShape.Rectangular;
        if (text.Contains("rect", StringComparison.OrdinalIgnoreCase)) return true;
        if (text.Contains("sin", StringComparison.OrdinalIgnoreCase)
            || text.Contains("seno", StringComparison.OrdinalIgnoreCase))
        {
            shape = GradientShape.Sine;
            return true;
        }
        if (text.Contains("SMSQ", StringComparison.OrdinalIgnoreCase))
        {
            shape = GradientShape.Smsq;
            return true;
        }
        return false;
    }
}
