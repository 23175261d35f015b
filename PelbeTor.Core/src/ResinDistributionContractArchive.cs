/*
 * Captures, saves and reloads a JSON archive of typed distribution entries that are built from a
 * folder's saved analysis CSVs and bound to those files by SHA-256 hashes. CaptureFromCsvAsync
 * reads the distribution, component, calibration and summary tables. For each peak column and each
 * assigned component column it builds a diffusion-axis measure, and where allowed a mass-axis
 * measure, while collecting limitation notes. It then hands the archive to SaveAsync, which
 * validates, cross-checks against source metadata, hashes the files and writes
 * distribution_contracts.json. Load runs the same checks in reverse and also compares every
 * entry's weights and centres with the CSV bins. Create builds entries directly from a live run
 * state instead of from CSVs.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>
/// Additive distribution contract. Records the typed diffusion (and, where
/// mappable, molecular-mass) distribution of every peak and assigned
/// component, bound by hash to the saved CSV sources and summaries.
/// </summary>
public sealed class ResinDistributionContractArchive
{
    /// <summary>
    /// Validate rejects any other value, so a schema change must update Validate in step.
    /// </summary>
    public string Schema { get; set; } = "resinatonce.distribution-contracts.v1";
    /// <summary>
    /// Defaults to a fresh GUID in "N" form, which is 32 hex digits with no hyphens. Validate
    /// requires exactly that format.
    /// </summary>
    public string RevisionId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Validate rejects the default DateTimeOffset, so a deserialized archive must carry a real
    /// timestamp.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// SaveAsync fills this from distribuciones.csv. Load always recomputes that file's hash and
    /// compares it case-insensitively.
    /// </summary>
    public string DistributionCsvSha256 { get; set; } = "";
    /// <summary>
    /// Set to null by SaveAsync when the component CSV is absent. Load checks it only when it is
    /// non-null.
    /// </summary>
    public string? ComponentCsvSha256 { get; set; }
    public string? CalibrationCsvSha256 { get; set; }
    /// <summary>
    /// Left out of the JSON when null. Validate requires 64 hex characters when it is present.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SummaryCsvSha256 { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GlobalSummaryCsvSha256 { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ComponentSummaryCsvSha256 { get; set; }
    /// <summary>
    /// These three are copied from the first calibration row. Validate requires the first two to be
    /// positive and TotalFactor to equal their product within 1e-12 relative. For example, 1.02 and
    /// 0.98 require a total of 0.9996.
    /// </summary>
    public double ReferenceFactor { get; set; }
    public double TemperatureFactor { get; set; }
    public double TotalFactor { get; set; }
    /// <summary>
    /// Validate requires exactly 0.01, the same threshold that capture and Create pass to
    /// DistributionMeasure.FromIntegrated.
    /// </summary>
    public double HistoricalRelativeThreshold { get; set; } = 0.010;
    /// <summary>
    /// Validate requires this to stay 0.
    /// </summary>
    public double LaboratoryRelativeThreshold { get; set; }
    public ResinDistributionContractEntry[] Entries { get; set; } = Array.Empty<ResinDistributionContractEntry>();
    /// <summary>
    /// Must be "complete" or "partial". Validate rejects "partial" with an empty
    /// MetadataLimitations array.
    /// </summary>
    public string CaptureStatus { get; set; } = "complete";
    public string[] MetadataLimitations { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Not serialized. Only VerifySourceMetadata fills it, during SaveAsync or Load. The public
    /// getter returns a new array each time, so callers cannot change the stored list.
    /// </summary>
    private string[] _sourceVerificationLimitations = Array.Empty<string>();
    [JsonIgnore]
    public string[] SourceVerificationLimitations => _sourceVerificationLimitations.ToArray();

    /// <summary>
    /// Returns an empty string when there are no limitations. Otherwise it uses the Spanish prefix
    /// for "es" and the English one for any other value, then joins the stored limitations with
    /// spaces.
    /// </summary>
    public string DescribeSourceVerificationLimitations(string language = "es")
        => _sourceVerificationLimitations.Length == 0 ? ""
            : (language == "es"
                ? "Límites de verificación de la fuente (no acreditan unidades físicas ni ponderación experimental): "
                : "Source verification limitations (not certification of physical units or experimental weighting): ")
              + string.Join(" ", _sourceVerificationLimitations);
    public string Notice { get; set; } = "Additive distribution revision: bin-integrated response amplitudes are conserved under the complete D-to-M axis transformation. Density Jacobians apply only to density representations. Historical 1% moments remain in the original CSV; full-support 0% moments are separate descriptors. Unknown response cannot provide Mn/Mw. Execution or convergence does not establish noise compatibility, identifiability, chemical identity or experimental validation.";

    /// <summary>
    /// The two flags default to true. Passing false records a limitation instead of building
    /// entries, or forces every response to "unknown". The archive is always written through
    /// SaveAsync, so it is validated before it is stored.
    /// </summary>
    public static async Task CaptureFromCsvAsync(
        AnalysisJob job, string folder, CancellationToken ct = default,
        bool documentedGeometry = true, bool documentedResponse = true)
    {
        ct.ThrowIfCancellationRequested();
        // A folder holds at most one revision. An existing archive is never replaced, and the
        // capture stops before it reads anything.
        if (File.Exists(Path.Combine(folder, "distribution_contracts.json")))
            throw new InvalidOperationException("A distribution revision already exists; create a new identified result instead of replacing metadata.");
        var original = CsvTable.Read(Path.Combine(folder, "distribuciones.csv"));
        // Only the first calibration row is used. A calibration file with no rows aborts the
        // capture.
        var calibration = CsvTable.Read(Path.Combine(folder, "calibracion_difusion.csv")).Rows.FirstOrDefault()
                          ?? throw new InvalidDataException("A new distribution capture requires the saved block calibration.");
        // If the calibration factors are inconsistent, they pass through here unchanged but fail
        // the product check in Validate when SaveAsync runs.
        var state = new ResinDistributionContractArchive
        {
            ReferenceFactor = NativeAnalysisService.Read(calibration, "InternalStandardFactor"),
            TemperatureFactor = NativeAnalysisService.Read(calibration, "TemperatureFactor"),
            TotalFactor = NativeAnalysisService.Read(calibration, "TotalCorrectionFactor")
        };
        var limitations = new List<string>();
        var entries = new List<ResinDistributionContractEntry>();
        var numericPrefix = "Distribution_";
        // Peak columns are kept in CSV column order. Index i here must describe job.Peaks[i] and
        // summary.Rows[i], which the identity check below enforces.
        var original1Columns = original.Columns.Where(c => c.StartsWith(numericPrefix, StringComparison.Ordinal)).ToArray();
        // The global summary is preferred. The per-peak summary is read only when the global table
        // has no rows.
        var summary = CsvTable.Read(Path.Combine(folder, "resumen_picos_global.csv"));
        if (!summary.HasRows)
            summary = CsvTable.Read(Path.Combine(folder, "resumen_picos.csv"));
        var components = CsvTable.Read(Path.Combine(folder, "distribuciones_componentes.csv"));
        var componentSummary = CsvTable.Read(Path.Combine(folder, "componentes_gaussianos.csv"));
        // There are three outcomes. With no job or no geometry declaration, only a limitation is
        // recorded. With mismatched identities, likewise. Only in the last branch are entries
        // built. In the first two cases the archive is still saved, with no entries and status
        // "partial".
        if (job == null || !documentedGeometry)
            Limit("Original job or explicit grid-coordinate declaration is unavailable. No bin boundaries or response weighting have been inferred from historical defaults.");
        else if (job.Peaks.Length != original1Columns.Length || summary.Rows.Count != original1Columns.Length || job.Peaks.Where((p, i) => p.Label != summary.Rows[i].GetValueOrDefault("PeakLabel")).Any())
            Limit("CSV signal identities do not match the documented job. Typed signal assignment was not guessed.");
        else
        {
            if (!documentedResponse)
                Limit("At least one original response-basis declaration is unavailable. All captured responses remain unknown rather than inheriting a historical mass assumption.");
            // These diffusion and molecular-weight columns are shared by every entry built for
            // this folder.
            var axisValues = original.GetNumericColumn("ObservedDiffusion_1e9m2s");
            var molecularValues = original.GetNumericColumn("MolecularWeightDa");
            // "linear" is kept as is, and "log" or "log10" both become "log10". Any other spacing
            // yields an empty coordinate, which blocks every entry.
            var coordinate = job.Settings.GridSpacing is "linear" ? "linear" : job.Settings.GridSpacing is "log" or "log10" ? "log10" : "";
            if (coordinate.Length == 0)
                Limit("The frozen job does not provide a supported bin coordinate; boundaries were not invented.");
            else for (var peak = 0; peak < original1Columns.Length; peak++)
            {
                ct.ThrowIfCancellationRequested();
                var selected = job.Peaks[peak];
                // The suffix is the text after "Distribution_". For example, "Distribution_A"
                // gives "A", which then locates component columns such as "Assigned_A_C1".
                var suffix = original1Columns[peak][numericPrefix.Length..];
                // When the response is not documented, every entry gets the "unknown" basis. That
                // makes the entry ineligible and gives it the status "blocked-response-unknown".
                var basis = documentedResponse ? selected.ResponseBasis : "unknown";
                // The aggregate entry for the peak is added first, with no component number, and
                // uses the summary row at the same index.
                entries.Add(CreateEntry(original.GetNumericColumn(original1Columns[peak]), null, summary.Rows[peak]));
                var prefix = "Assigned_" + suffix + "_C";
                foreach (var column in components.Columns.Where(c => c.StartsWith(prefix, StringComparison.Ordinal)))
                {
                    ct.ThrowIfCancellationRequested();
                    // For example, "Assigned_A_C2" gives component 2. A non-integer or a number
                    // below 1 throws, which aborts the capture before anything is saved.
                    if (!int.TryParse(column[prefix.Length..], out var number) || number < 1) throw new InvalidDataException("Invalid assigned component source identity.");
                    // SingleOrDefault throws if two summary rows match. When none match, the row
                    // is null and the entry becomes ineligible with status "not established".
                    var row = componentSummary.Rows.SingleOrDefault(r => NativeAnalysisService.Read(r, "SourcePeakNumber") == peak + 1 && NativeAnalysisService.Read(r, "ComponentNumber") == number);
                    entries.Add(CreateEntry(components.GetNumericColumn(column), number, row));
                }

                // This local function captures peak, selected, basis, coordinate and the shared
                // axis columns from the enclosing loop, so it must stay inside that loop.
                ResinDistributionContractEntry CreateEntry(double[] weights, int? componentNumber, IReadOnlyDictionary<string, string>? row)
                {
                    // The weights are bin-integrated amplitudes on the D axis. The bin edges come
                    // from the declared coordinate, not from any default.
                    var axis = DistributionMeasure.FromIntegrated(
                        axisValues, weights, "D", "1e-9 m2/s", "normalized input response",
                        basis, 0.010, coordinate);
                    DistributionMeasure? mass = null;
                    // Mass mapping is attempted only for resin roles that ResinScope.CanContribute
                    // accepts. All other entries keep a null mass measure.
                    if (ResinScope.CanContribute(selected.ResinRole))
                        try
                        {
                            // When correction is enabled, the concentration is the
                            // solute-to-solvent mass ratio, for example 5 mg / 1000 mg = 0.005.
                            // Otherwise it is 0.
                            var concentration = job.Settings.ApplyConcentrationCorrection ? job.Mass.SoluteMg / job.Mass.SolventMg : 0d;
                            var massMap = MapMass(axis, job.Settings, concentration, ct);
                            // The mapping is accepted only if it has the same length as the CSV
                            // and every centre agrees. Null centres must meet NaN in the CSV, and
                            // finite centres must agree within 1e-9 relative, so 10000.000005
                            // against 10000 passes. WithCsvCenters then stores the exact CSV
                            // values, which lets Load's exact comparison succeed.
                            mass = massMap.Centers.Length == molecularValues.Length
                                   && massMap.Centers.Select((v, i) => v == null ? double.IsNaN(molecularValues[i])
                                           : double.IsFinite(molecularValues[i]) && Math.Abs(v.Value / molecularValues[i] - 1d) <= 1e-9)
                                   .All(v => v) ? WithCsvCenters(massMap, molecularValues) : null;
                            // On a mismatch the mass stays null and only a limitation is recorded.
                            // The D measure is still captured.
                            if (mass == null)
                                Limit("Frozen molecular mapping differs from the shared curve. Original M centers/CSV are preserved; no unsupported D-to-M boundary transformation was certified.");
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
                        {
                            // Only data and operation exceptions are turned into this limitation.
                            // Cancellation is rethrown by the clause above, and every other
                            // exception type propagates and aborts the capture.
                            Limit("The frozen molecular mapping is not reproducible with its documented prerequisites; only the D contract was captured.");
                        }
                    // Aggregate rows take the global mono-exponential estimator
                    // when declared, otherwise the average columns unless the row
                    // is component-selected; component rows carry no central value.
                    double? d = null, m = null;
                    // Component entries, and aggregate entries with no summary row, keep null
                    // central values.
                    if (!componentNumber.HasValue && row != null)
                    {
                        var hasGlobalEstimator = row.ContainsKey("GlobalMonoexponentialD_1e9m2s");
                        if (hasGlobalEstimator || !row.ContainsKey("SelectedComponentNumber"))
                        {
                            // Finite turns NaN or infinite saved values into null, so only usable
                            // numbers are stored.
                            d = Finite(NativeAnalysisService.Read(row, hasGlobalEstimator ? "GlobalMonoexponentialD_1e9m2s" : "AverageObservedDiffusion_1e9m2s"));
                            m = Finite(NativeAnalysisService.Read(row, hasGlobalEstimator ? "GlobalMonoexponentialMWDa" : "AverageMolecularWeightDa"));
                        }
                    }
                    // An entry is eligible only when its basis is known, it has a row, and
                    // ScientificResultPolicy accepts that row. For the status, an unknown basis
                    // wins, then the row's ScientificResultState, then "not established". The
                    // documented flag is stored so that Validate can check the basis.
                    return new ResinDistributionContractEntry(peak + 1, selected.Label, suffix, componentNumber,
                        basis != "unknown" && row != null && ScientificResultPolicy.Eligible(row),
                        basis == "unknown" ? "blocked-response-unknown" : row?.GetValueOrDefault("ScientificResultState") ?? "not established",
                        axis, mass, d, m){ResponseBasisDocumented = documentedResponse};
                }
            }
        }
        // Every branch reaches this point, including those that built no entries.
        state.Entries = entries.ToArray();
        state.MetadataLimitations = limitations.ToArray();
        // Any recorded limitation marks the capture as partial. That satisfies Validate's rule
        // that a partial capture must explain itself.
        state.CaptureStatus = limitations.Count == 0 ? "complete" : "partial";
        // If validation or source verification fails inside SaveAsync, it throws before writing,
        // so no archive file is created.
        await state.SaveAsync(folder, ct);
        // Exact duplicates are dropped, and first-seen order is kept.
        void Limit(string reason) { if (!limitations.Contains(reason)) limitations.Add(reason); }
    }


    /// <summary>
    /// Reads job.json from the original folder but captures the CSVs of the new folder. Both flags
    /// come from the raw JSON, so a value that deserialization merely defaulted never counts as
    /// declared.
    /// </summary>
    public static async Task CaptureNewComponentRevisionAsync(string originalFolder, string newFolder, CancellationToken ct = default)
    {
        var jobPath = Path.Combine(originalFolder, "job.json");
        AnalysisJob? job = null;
        var documentedGeometry = false;
        var documentedResponse = false;
        // Without job.json, the job stays null and both flags stay false. The capture then records
        // only the geometry limitation.
        if (File.Exists(jobPath))
        {
            var json = await File.ReadAllTextAsync(jobPath, ct);
            job = JsonSerializer.Deserialize<AnalysisJob>(json, JsonDefaults.Options);
            using var document = JsonDocument.Parse(json);
            // Geometry counts as documented only when Settings explicitly contains GridSpacing.
            // TryProperty matches names ignoring case.
            documentedGeometry = TryProperty(document.RootElement, "Settings", out var settings)
                                 && TryProperty(settings, "GridSpacing", out _);
            // Response counts as documented only when every element of Peaks carries its own
            // ResponseBasis property.
            documentedResponse = TryProperty(document.RootElement, "Peaks", out var peaks)
                                 && peaks.ValueKind == JsonValueKind.Array
                                 && peaks.EnumerateArray().All(p => TryProperty(p, "ResponseBasis", out _));
        }
        // The job may still be null here. CaptureFromCsvAsync checks for null before using it.
        await CaptureFromCsvAsync(job!, newFolder, ct, documentedGeometry, documentedResponse);
    }
    /// <summary>
    /// Copies every field of the mapped measure but replaces the centres with the CSV values,
    /// storing non-finite values as null. It also notes the parity check in BinGeometryProtocol.
    /// Edges and values are kept, so amplitudes are unchanged.
    /// </summary>
    private static DistributionMeasure WithCsvCenters(DistributionMeasure mapped, double[] csv) => new()
    {
        Schema = mapped.Schema, Revision = mapped.Revision, Quantity = mapped.Quantity,
        AxisUnit = mapped.AxisUnit, AmplitudeUnit = mapped.AmplitudeUnit,
        ResponseBasis = mapped.ResponseBasis, Representation = mapped.Representation,
        Centers = csv.Select(v => double.IsFinite(v) ? (double?)v : null).ToArray(),
        LowerEdges = mapped.LowerEdges, UpperEdges = mapped.UpperEdges,
        Values = mapped.Values, Orientation = mapped.Orientation,
        BinGeometryProtocol = mapped.BinGeometryProtocol + "; frozen CSV center parity verified within 1e-9 relative; exact CSV centers retained",
        MomentRelativeThreshold = mapped.MomentRelativeThreshold,
        SourceRevision = mapped.SourceRevision, SourceQuantity = mapped.SourceQuantity,
        SourceAxisUnit = mapped.SourceAxisUnit, Operation = mapped.Operation
    };

    /// <summary>
    /// Performs structural checks only, with no file access. SaveAsync and Load both call it before
    /// anything else.
    /// </summary>
    public void Validate()
    {
        // All header invariants are checked in one test: schema, GUID format, timestamp, fixed
        // thresholds, positive factors and the product relation of the factors.
        if (Schema != "resinatonce.distribution-contracts.v1" || !Guid.TryParseExact(RevisionId, "N", out _)
            || CreatedUtc == default || HistoricalRelativeThreshold != .01 || LaboratoryRelativeThreshold != 0
            || !double.IsFinite(ReferenceFactor * TemperatureFactor * TotalFactor) || ReferenceFactor <= 0 || TemperatureFactor <= 0
            || Math.Abs(TotalFactor / (ReferenceFactor * TemperatureFactor) - 1) > 1e-12 || Entries == null)
            throw new InvalidDataException("Invalid additive resin distribution revision.");
        // Each (peak, component) pair may appear only once. For example, two aggregate entries for
        // peak 1 both map to (1, null) and are rejected.
        if (Entries.Any(e => e == null) || Entries.Select(e => (e.SourcePeakNumber, e.ComponentNumber)).Distinct().Count() != Entries.Length)
            throw new InvalidDataException("Duplicate distribution source identities.");
        foreach (var e in Entries)
        {
            // A null ComponentNumber passes the "< 1" pattern, so aggregate entries are allowed.
            // An entry flagged as undocumented must carry the "unknown" basis.
            if (e == null || e.SourcePeakNumber < 1 || e.ComponentNumber is < 1 || string.IsNullOrWhiteSpace(e.Signal)
                || string.IsNullOrWhiteSpace(e.Suffix) || e.ResponseBasisDocumented == false && e.Diffusion.ResponseBasis != "unknown")
                throw new InvalidDataException("Invalid distribution source identity.");
            e.Diffusion.Validate(); e.Mass?.Validate();
            // Diffusion entries must use quantity D in 1e-9 m2/s. This matches what FromIntegrated
            // is given in capture and in Create.
            if (e.Diffusion.Quantity != "D" || e.Diffusion.AxisUnit != "1e-9 m2/s")
                throw new InvalidDataException("Unexpected diffusion quantity or unit.");
            // A mass measure must keep exactly the same integrated weights as its diffusion
            // source. It must also point back to that source's revision, quantity, unit, basis,
            // threshold and amplitude unit.
            if (e.Mass != null && (!e.Diffusion.GetIntegratedWeights().AsSpan().SequenceEqual(e.Mass.GetIntegratedWeights())
                || e.Mass.Quantity != "M" || e.Mass.AxisUnit != "Da" || e.Mass.SourceRevision != e.Diffusion.Revision
                || e.Mass.SourceQuantity != e.Diffusion.Quantity || e.Mass.SourceAxisUnit != e.Diffusion.AxisUnit
                || e.Mass.ResponseBasis != e.Diffusion.ResponseBasis || e.Mass.MomentRelativeThreshold != e.Diffusion.MomentRelativeThreshold
                || e.Mass.AmplitudeUnit != e.Diffusion.AmplitudeUnit))
                throw new InvalidDataException("Molecular transformation changed amplitudes, response weighting or source-axis linkage.");
        }
        // A partial capture requires a non-empty MetadataLimitations array.
        if (CaptureStatus is not ("complete" or "partial") || MetadataLimitations == null || CaptureStatus == "partial" && MetadataLimitations.Length == 0)
            throw new InvalidDataException("Incomplete capture must explicitly describe its metadata limitations.");
        // Optional summary hashes, when present, must be 64 hex characters, the length of a
        // SHA-256 hex digest.
        foreach (var digest in new[] { SummaryCsvSha256, GlobalSummaryCsvSha256, ComponentSummaryCsvSha256 })
            if (digest != null && (digest.Length != 64 || digest.Any(c => !Uri.IsHexDigit(c))))
                throw new InvalidDataException("Invalid optional distribution source-metadata hash.");
    }

    /// <summary>
    /// Returns null when no archive exists. Otherwise it throws InvalidDataException on the first
    /// mismatch, in this order: structure, summary hashes, CSV hashes, calibration hash, factors,
    /// source metadata, then per-entry bins.
    /// </summary>
    public static ResinDistributionContractArchive? Load(string folder)
    {
        var path = Path.Combine(folder, "distribution_contracts.json");
        if (!File.Exists(path)) return null;
        var archive = JsonSerializer.Deserialize<ResinDistributionContractArchive>(File.ReadAllText(path), JsonDefaults.Options)
                      ?? throw new InvalidDataException("Empty distribution contract archive.");
        archive.Validate();
        // A null hash skips its file. A recorded hash requires the file to exist and to match,
        // ignoring case.
        foreach (var (name, hash) in new[] {
            ("resumen_picos.csv", archive.SummaryCsvSha256), ("resumen_picos_global.csv", archive.GlobalSummaryCsvSha256),
            ("componentes_gaussianos.csv", archive.ComponentSummaryCsvSha256)})
            if (hash != null && (!File.Exists(Path.Combine(folder, name)) || !string.Equals(hash,
                    TraceabilityService.ComputeFileSha256(Path.Combine(folder, name)), StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Distribution declarations are not bound to the saved source summary.");
        // The distribution CSV is always checked. The component CSV is checked only when its hash
        // was recorded.
        if (!string.Equals(archive.DistributionCsvSha256, TraceabilityService.ComputeFileSha256(Path.Combine(folder, "distribuciones.csv")), StringComparison.OrdinalIgnoreCase)
            || (archive.ComponentCsvSha256 != null && !string.Equals(archive.ComponentCsvSha256, TraceabilityService.ComputeFileSha256(Path.Combine(folder, "distribuciones_componentes.csv")), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Distribution contract is not bound to these CSV amplitudes.");
        var calibrationPath = Path.Combine(folder, "calibracion_difusion.csv");
        // This check runs only when a calibration hash was recorded at save time.
        if (archive.CalibrationCsvSha256 != null && (!File.Exists(calibrationPath) || archive.CalibrationCsvSha256 != TraceabilityService.ComputeFileSha256(calibrationPath)))
            throw new InvalidDataException("Distribution correction metadata is not bound to the saved block calibration.");
        // The factors are compared for exact equality, and only for fields present in the first
        // row. With no row, this check is skipped.
        var mass = CsvTable.Read(calibrationPath).Rows.FirstOrDefault();
        if (mass != null) foreach (var (field, expected) in new[] {
            ("InternalStandardFactor", archive.ReferenceFactor), ("TemperatureFactor", archive.TemperatureFactor),
            ("TotalCorrectionFactor", archive.TotalFactor)})
            if (mass.ContainsKey(field) && NativeAnalysisService.Read(mass, field) != expected)
                throw new InvalidDataException("Distribution correction factors differ from the saved block calibration.");
        var original = CsvTable.Read(Path.Combine(folder, "distribuciones.csv"));
        var components = CsvTable.Read(Path.Combine(folder, "distribuciones_componentes.csv"));
        // This repopulates SourceVerificationLimitations on the loaded instance and throws on any
        // contradiction.
        archive.VerifySourceMetadata(folder, original, components);
        foreach (var e in archive.Entries)
        {
            // The source column is rebuilt from the suffix and component number. Suffix "A" with
            // component 2 gives "Assigned_A_C2" in the component table, and no component gives
            // "Distribution_A" in the main table.
            var column = e.ComponentNumber is { } n ? "Assigned_" + e.Suffix + "_C" + n : "Distribution_" + e.Suffix;
            var table = e.ComponentNumber is null ? original : components;
            var weights = table.GetNumericColumn(column);
            var axis = original.GetNumericColumn("ObservedDiffusion_1e9m2s");
            // The weights must be identical. Every diffusion centre must be non-null and exactly
            // equal to the observed-diffusion CSV value in the same position.
            if (!e.Diffusion.GetIntegratedWeights().AsSpan().SequenceEqual(weights) || e.Diffusion.Centers.Length != axis.Length
                || !e.Diffusion.Centers.Select((v, i) => v is { } x && x == axis[i]).All(v => v))
                throw new InvalidDataException("Typed distribution differs from its source CSV bins.");
            if (e.Mass != null)
            {
                var molecular = original.GetNumericColumn("MolecularWeightDa");
                // The molecular-weight CSV column must equal the typed centres exactly.
                if (e.Mass.Centers.Length != molecular.Length || !e.Mass.Centers.Select((v, i) => v is { } x
                    ? x == molecular[i]
                    : double.IsNaN(molecular[i])).All(v => v))
                    throw new InvalidDataException("Typed molecular centres differ from the source molecular mapping.");
            }
        }
        return archive;
    }

    /// <summary>
    /// Cross-checks each entry against CSV column order, an optional job.json and the summary
    /// tables. Contradictions throw, while absent declarations become limitation notes. It ends by
    /// storing the sorted notes, and it relies on Validate having run first so that peak numbers
    /// are at least 1.
    /// </summary>
    private void VerifySourceMetadata(string folder, CsvTable original, CsvTable components)
    {
        var limitations = new HashSet<string>(StringComparer.Ordinal);
        var prefix = "Distribution_";
        var primary = original.Columns.Where(c => c.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
        // Both summary tables are checked when they have rows, not only the one capture preferred.
        var global = new[] { CsvTable.Read(Path.Combine(folder, "resumen_picos_global.csv")), CsvTable.Read(Path.Combine(folder, "resumen_picos.csv")) };
        var componentSummary = CsvTable.Read(Path.Combine(folder, "componentes_gaussianos.csv"));
        var jobPath = Path.Combine(folder, "job.json");
        // The job is parsed as raw JSON, so only properties actually written count. The document
        // is disposed when the method returns.
        using var jobDocument = File.Exists(jobPath) ? JsonDocument.Parse(File.ReadAllText(jobPath)) : null;
        // Original contracts predate explicit peak/component identity columns.
        // Use them when present; otherwise retain the documented row/column
        // order and record the history limitation. Value mismatches remain fatal.
        IReadOnlyDictionary<string, string>? SourceRow(CsvTable table, int number, string numberField)
        {
            // A table without rows yields null. Callers filter out empty tables beforehand.
            if (!table.HasRows) return null;
            if (table.Columns.Contains(numberField))
            {
                // The number must pick out exactly one row. For example, two rows with PeakNumber
                // 2 throw.
                var rows = table.Rows.Where(r => NativeAnalysisService.Read(r, numberField) == number).ToArray();
                if (rows.Length != 1) throw new InvalidDataException("Distribution source number does not identify one saved summary row.");
                return rows[0];
            }
            limitations.Add("Original peak-number declaration is unavailable; identity is checked against documented CSV column/row order only.");
            // This is the positional fallback. A number beyond the row count yields null, which
            // the caller rejects as a missing row.
            return number <= table.Rows.Count ? table.Rows[number - 1] : null;
        }
        // A missing field only adds a note. A present field must be finite and exactly equal to
        // the actual value, and a null actual value skips the comparison.
        void Declared(IReadOnlyDictionary<string, string> row, string field, double? actual, string description)
        {
            if (!row.ContainsKey(field)) { limitations.Add(description + " is unavailable in the saved source; no historical default was inferred."); return; }
            var value = NativeAnalysisService.Read(row, field);
            if (actual.HasValue && (!double.IsFinite(value) || value != actual.Value))
                throw new InvalidDataException("Distribution " + description + " differs from its saved source declaration.");
        }
        // There are three outcomes: a false flag adds a note, a matching basis passes, and a
        // mismatch throws. The one exception is an entry with no flag and an "unknown" basis,
        // which adds a note instead of throwing.
        void ValidateResponse(ResinDistributionContractEntry entry, string basis)
        {
            if (entry.ResponseBasisDocumented == false)
            {
                limitations.Add("Original response-basis declaration is unavailable; unknown response is retained without inheriting a historical mass assumption.");
                return;
            }
            if (entry.Diffusion.ResponseBasis != basis)
            {
                if (entry.ResponseBasisDocumented == null && entry.Diffusion.ResponseBasis == "unknown")
                {
                    limitations.Add("Historical unknown response has no independently documented declaration; it is not promoted to the source's assumed mass weighting.");
                    return;
                }
                throw new InvalidDataException("Distribution response weighting differs from its saved source declaration.");
            }
        }
        foreach (var e in Entries)
        {
            // For example, SourcePeakNumber 2 with suffix "A" requires the second Distribution_
            // column to be named "Distribution_A".
            if (e.SourcePeakNumber > primary.Length || primary[e.SourcePeakNumber - 1] != "Distribution_" + e.Suffix)
                throw new InvalidDataException("Distribution source number or suffix does not identify its original CSV column.");
            // The job checks run only when job.json exists and its Peaks property is an array.
            if (jobDocument != null && TryProperty(jobDocument.RootElement, "Peaks", out var peaks) && peaks.ValueKind == JsonValueKind.Array)
            {
                // The saved job must list exactly as many peaks as the CSV has Distribution_
                // columns.
                if (peaks.GetArrayLength() != primary.Length) throw new InvalidDataException("Distribution source signals differ from the saved job.");
                var peak = peaks[e.SourcePeakNumber - 1];
                // The label is compared only when the job stores it as a string.
                if (TryProperty(peak, "Label", out var label) && label.ValueKind == JsonValueKind.String && label.GetString() != e.Signal)
                    throw new InvalidDataException("Distribution signal differs from its explicit saved job label.");
                if (TryProperty(peak, "ResponseBasis", out var basis) && basis.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(basis.GetString()))
                    ValidateResponse(e, basis.GetString()!);
                else { limitations.Add("The saved job has no explicit original response declaration; no deserialization default was used."); }
            }
            // One row is looked up per non-empty summary table. If any table lacks a matching row,
            // the loop below throws.
            var rows = global.Where(t => t.HasRows).Select(t => SourceRow(t, e.SourcePeakNumber, "PeakNumber")).ToArray();
            foreach (var row in rows)
            {
                if (row == null) throw new InvalidDataException("Missing saved source summary row.");
                if (row.ContainsKey("PeakLabel") && row["PeakLabel"] != e.Signal)
                    throw new InvalidDataException("Distribution signal label differs from its saved source summary.");
                if (!row.ContainsKey("PeakLabel")) limitations.Add("Original peak-label declaration is unavailable in the saved source.");
            }
            if (rows.Length == 0) limitations.Add("Original peak summary is unavailable; signal label cannot be independently verified.");
            // The global table's row comes first and is used for aggregate checks. Component
            // entries replace it with their component summary row.
            var globalRow = rows.FirstOrDefault();
            if (e.ComponentNumber is { } number)
            {
                if (!components.Columns.Contains("Assigned_" + e.Suffix + "_C" + number)) throw new InvalidDataException("Distribution component does not identify an assigned source CSV column.");
                var componentRows = componentSummary.Rows.Where(r => NativeAnalysisService.Read(r, "SourcePeakNumber") == e.SourcePeakNumber && NativeAnalysisService.Read(r, "ComponentNumber") == number).ToArray();
                // More than one matching row always fails. Zero rows fail only when the component
                // summary has rows; otherwise globalRow becomes null and a note is added instead.
                if (componentRows.Length > 1 || componentSummary.HasRows && componentRows.Length != 1)
                    throw new InvalidDataException("Distribution component does not identify one saved component summary row.");
                globalRow = componentRows.FirstOrDefault();
                if (globalRow != null && globalRow.ContainsKey("SourcePeakLabel") && globalRow["SourcePeakLabel"] != e.Signal)
                    throw new InvalidDataException("Distribution component source label differs from its saved summary.");
            }
            if (globalRow == null) limitations.Add("Source response, threshold, units and central estimator cannot be verified without their saved summary declarations.");
            else
            {
                // An entry flagged as undocumented skips the basis comparison and only records the
                // note.
                if (e.ResponseBasisDocumented == false)
                    limitations.Add("Original response-basis declaration is unavailable; unknown response is retained without inheriting a historical mass assumption.");
                else if (globalRow.TryGetValue("SignalResponseBasis", out var sourceBasis) && !string.IsNullOrWhiteSpace(sourceBasis))
                    ValidateResponse(e, sourceBasis);
                else limitations.Add("Original response-basis declaration is unavailable in the saved summary; it cannot be independently verified.");
                // The saved threshold must equal the entry's exactly, for example 0.01 against
                // 0.01.
                Declared(globalRow, "MomentRelativeThreshold", e.Diffusion.MomentRelativeThreshold, "moment threshold");
                if (globalRow.TryGetValue("DistributionAmplitudeUnit", out var sourceAmplitudeUnit) && !string.IsNullOrWhiteSpace(sourceAmplitudeUnit))
                {
                    // The amplitude unit is compared as an exact string when the source declares
                    // one.
                    if (sourceAmplitudeUnit != e.Diffusion.AmplitudeUnit) throw new InvalidDataException("Distribution amplitude unit differs from its saved source declaration.");
                }
                else limitations.Add("Original amplitude unit is not declared in the source CSV; D/M unit consistency is checked but a physical concentration unit is not certified.");
                // Central values are checked only for aggregate entries that captured one. The
                // estimator is chosen by the same rule capture used, so both read the same column.
                if (e.ComponentNumber is null && (e.CentralDiffusion.HasValue || e.MassFromCentralDiffusion.HasValue))
                {
                    // Must match the saved overall estimator: the global
                    // mono-exponential column when declared, otherwise the
                    // average column — never a component-selected value.
                    var measuredDPrimary = globalRow.ContainsKey("GlobalMonoexponentialD_1e9m2s");
                    if (measuredDPrimary || !globalRow.ContainsKey("SelectedComponentNumber"))
                    {
                        Declared(globalRow, measuredDPrimary ? "GlobalMonoexponentialD_1e9m2s" : "AverageObservedDiffusion_1e9m2s", e.CentralDiffusion, "independent central D");
                        Declared(globalRow, measuredDPrimary ? "GlobalMonoexponentialMWDa" : "AverageMolecularWeightDa", e.MassFromCentralDiffusion, "mass from independent central D");
                    }
                    else limitations.Add("Independent central-D estimator is not declared; a component-selected average cannot verify M(central D).");
                }
            }
        }
        // The HashSet removes duplicates and the ordinal sort makes the stored list independent of
        // entry order.
        _sourceVerificationLimitations = limitations.Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Validation and source verification run before any hashing, so an invalid archive is never
    /// written. Hashes describe the files as they are at save time. This method does not refuse an
    /// existing archive; CaptureFromCsvAsync does that.
    /// </summary>
    public async Task SaveAsync(string folder, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        Validate(); VerifySourceMetadata(folder, CsvTable.Read(Path.Combine(folder, "distribuciones.csv")), CsvTable.Read(Path.Combine(folder, "distribuciones_componentes.csv")));
        DistributionCsvSha256 = TraceabilityService.ComputeFileSha256(Path.Combine(folder, "distribuciones.csv"));
        var componentCsv = Path.Combine(folder, "distribuciones_componentes.csv");
        // An absent file leaves the hash null, which Load treats as nothing to check.
        ComponentCsvSha256 = File.Exists(componentCsv) ? TraceabilityService.ComputeFileSha256(componentCsv) : null;
        var calibrationCsv = Path.Combine(folder, "calibracion_difusion.csv");
        CalibrationCsvSha256 = File.Exists(calibrationCsv) ? TraceabilityService.ComputeFileSha256(calibrationCsv) : null;
        // This local helper gives null for a missing summary file, which also keeps that field out
        // of the JSON.
        string? OptionalHash(string name) => File.Exists(Path.Combine(folder, name)) ? TraceabilityService.ComputeFileSha256(Path.Combine(folder, name)) : null;
        SummaryCsvSha256 = OptionalHash("resumen_picos.csv");
        GlobalSummaryCsvSha256 = OptionalHash("resumen_picos_global.csv");
        ComponentSummaryCsvSha256 = OptionalHash("componentes_gaussianos.csv");
        // A last cancellation check runs after hashing and before the file is written.
        ct.ThrowIfCancellationRequested();
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder, "distribution_contracts.json"), this, ct);
    }

    /// <summary>
    /// Builds an entry from a live run rather than from CSVs. Any grid spacing other than "linear"
    /// becomes "log10", mapping exceptions propagate, CSV centres are not substituted, and the
    /// response basis is always marked documented.
    /// </summary>
    public static ResinDistributionContractEntry Create(NativeRunState state, NativePeakState peak, int peakNumber, double[] weights, int? componentNumber, bool eligible, string status, double? centralD = null, double? centralMass = null, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var axis = DistributionMeasure.FromIntegrated(
            state.Observed, weights, "D", "1e-9 m2/s", "normalized input response",
            peak.Peak.ResponseBasis, 0.01, state.Job.Settings.GridSpacing == "linear" ? "linear" : "log10");
        DistributionMeasure? mass = null;
        if (ResinScope.CanContribute(peak.Peak.ResinRole))
        {
            // The concentration rule is the same as in capture: the solute-to-solvent ratio when
            // correction is on, otherwise 0.
            var concentration = state.Job.Settings.ApplyConcentrationCorrection ? state.Job.Mass.SoluteMg / state.Job.Mass.SolventMg : 0d;
            mass = MapMass(axis, state.Job.Settings, concentration, ct);
        }
        // The central values pass through Finite, so NaN or infinity is stored as null.
        return new ResinDistributionContractEntry(
            peakNumber, peak.Peak.Label, peak.Suffix, componentNumber, eligible, status,
            axis, mass, Finite(centralD), Finite(centralMass)){ResponseBasisDocumented = true};
    }
    /// <summary>
    /// Runs NativeScience.Map over the axis values through TransformMapped to produce an M measure
    /// in Da. Only the first item of the returned tuple is used.
    /// </summary>
    internal static DistributionMeasure MapMass(DistributionMeasure source, AnalysisSettings settings, double concentration, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return DistributionMeasureAdapters.TransformMapped(source, values => NativeScience.Map(values, settings, concentration).Item1, "M", "Da", ct);
    }

    /// <summary>
    /// Returns null for null, NaN or infinite input, and otherwise the value itself.
    /// </summary>
    private static double? Finite(double? value) => value is { } v && double.IsFinite(v) ? v : null;
    /// <summary>
    /// Matches property names ignoring case and returns the first match. Non-object elements return
    /// false with a default value.
    /// </summary>
    internal static bool TryProperty(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
            foreach (var p in element.EnumerateObject())
                if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) { value = p.Value; return true; }
        value = default;
        return false;
    }
}
