using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace PelbeTor.Core;

/// <summary>
/// Persists report map figures together with their ramp snapshots and completion receipt, and verifies them.
/// </summary>
public static class ReportMapFigures {
  public const string CurrentPresentationRevision = "reference-coordinates-v4-20261015";
  /// <summary>
  /// Collapses runs of three or more consecutive integers in a ramp label into ranges for display.
  /// Lists that contain anything other than integers remain untouched.
  /// </summary>
  public static string DisplayRampLabel(string label) {
    // Matches only comma lists of at least three integers. For example "3,4,5,7,8" becomes "3–5,
    // 7, 8", while "1,2" and "1,2,x" stay as written.
    return System.Text.RegularExpressions.Regex.Replace(
      label,
      @"\d+(?:\s*,\s*\d+){2,}",
      static match => {
        // A piece that int.TryParse rejects becomes null, such as a number too large for int. The
        // check below then returns the whole match unchanged rather than a partial range.
        int?[] numbers = match.Value.Split(',').Select(static text =>
          int.TryParse(text.Trim(), out int number) ? number : (int?)null)
          .ToArray();
        if (numbers.Any(static number => number == null)) return match.Value;
        var spans = new List<string>();
        int index = 0;
        while (index < numbers.Length) {
          int stop = index;
          // Grows the run while each next value is exactly one above the previous one. Descending
          // or repeated values each start a new run.
          while (stop + 1 < numbers.Length && numbers[stop + 1] == numbers[stop] + 1)
            stop++;
          // Only runs of three or more collapse. With "4,5,9" the pair 4,5 is emitted as "4, 5",
          // not "4–5".
          if (stop - index >= 2) {
            spans.Add(numbers[index] + "–" + numbers[stop]);
            index = stop + 1;
          } else {
            // Invariant culture keeps the digits stable whatever the UI culture, matching the en
            // dash form above.
            spans.Add(numbers[index].Value.ToString(CultureInfo.InvariantCulture));
            index++;
          }
        }
        return string.Join(", ", spans);
      },
      System.Text.RegularExpressions.RegexOptions.CultureInvariant,
      TimeSpan.FromMilliseconds(100));
  }

  /// <summary>
  /// Returns a short hexadecimal prefix of the ramp key, hashing the key first unless it already is a
  /// SHA-256 hexadecimal digest.
  /// </summary>
  public static string DisplaySampleKey(string sampleKey, int length = 12) {
    ArgumentException.ThrowIfNullOrWhiteSpace(sampleKey);
    if (length is < 1 or > 64) throw new ArgumentOutOfRangeException(nameof(length));
    // A 64-character hex key is used as is, keeping its letter case. Any other key is hashed to
    // uppercase SHA-256 hex, so "abc" and its digest give different prefixes.
    string digest = sampleKey.Length == 64 && sampleKey.All(Uri.IsHexDigit)
      ? sampleKey
      : HashBytes(System.Text.Encoding.UTF8.GetBytes(sampleKey));
    // The length is limited to 1..64, so the slice always fits within the 64-character digest.
    return digest[..length];
  }

#if REPORT_MAP_EXPORT_HANDOFF // CreateAsync is from a newer version (export hand-off, Zentetix/DOSY figure styles, ~30 types this repo lacks) and nothing calls it; kept out of the build.
  /// <summary>
  /// Builds, stages, verifies and publishes one report figure folder. On any failure the staging
  /// folder is deleted and the archive transaction is rolled back. On success newFolder holds the
  /// figure with a COMPLETED.json receipt.
  /// </summary>
  public static async Task<ReportMapFigure> CreateAsync(IReadOnlyList<RampMapSource> sources,
      string sampleKey, string sampleLabel, ReportMapOptions options, string language, string newFolder,
      Func<Average2D, RampMapSource, string, CancellationToken, Task<byte[]>> render,
      IProgress<string>? progress = null, CancellationToken ct = default,
      string? presentationRevision = null,
      ReportSpectrumAnnotations? spectrumAnnotations = null,
      ReportMapSingleView? singleView = null) {
    ReportMapOptions.Validate(options);
    ZentetixReportFigureOptions.ValidateReport(options.Style);
    DosyReportFigureOptions.ValidateReport(options.DosyStyle);
    DosyReportFigureOptions.ValidateModelReport(options.DosyModelStyle);
    ZentetixReportFigureOptions.ValidateModelReport(options.Style);
    ZentetixReportFigureOptions.ValidateModelReport(options.PerturbationStyle);
    if (options.IncludeTwoRampCorrelation) throw new ArgumentException("Use the report's bounded single-map representation; do not combine two ramps in one exported map.");
    if (!string.Equals(language, "es", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(language, "en", StringComparison.OrdinalIgnoreCase))
      throw new ArgumentOutOfRangeException(nameof(language), "Expected English or Spanish.");
    if (sources == null || sources.Count < 1 || sources.Count > MapExportHandoffRequest.MaximumSourceCount)
      throw new ArgumentException("A report figure requires between one and 64 ramp sources.");
    if (presentationRevision != null && presentationRevision != CurrentPresentationRevision)
      throw new ArgumentOutOfRangeException(nameof(presentationRevision),
        "Only the current harmonized report presentation can seal new figures.");
    // presentationRevision and singleView must be supplied together or both left null.
    if ((presentationRevision == null) != (singleView == null))
      throw new ArgumentOutOfRangeException(
        "DOSY presentations are valid only for single measured ramps under semantic report revision v4.");
    string mode = sources[0].Map.Mode;
    var snapshot = sources.ToArray();
    if (snapshot.Any(source => source.CompatibilityKey != snapshot[0].CompatibilityKey
        || source.AxisMode != snapshot[0].AxisMode))
      throw new ArgumentException("One report figure cannot combine incompatible ramp bundles.");
    // Sources are sorted by ordinal Id so that the metadata arrays and sources.json share one
    // order. Verify depends on this when it compares sources[i] with SourceIds[i] by position.
    snapshot = snapshot.OrderBy(source => source.Id, StringComparer.Ordinal).ToArray();
    foreach (RampMapSource source in snapshot) ValidateSource(source, mode);
    // Uniqueness is checked after validation. Duplicate IDs would make the positional binding in
    // Verify ambiguous.
    if (snapshot.Select(source => source.Id).Distinct(StringComparer.Ordinal).Count() != snapshot.Length)
      throw new ArgumentException("Report figure source IDs must be unique.");
    // The key becomes a path-free, single-line label. Length 64 also lets a SHA-256 hex key pass
    // to DisplaySampleKey unchanged.
    if (string.IsNullOrWhiteSpace(sampleKey) || sampleKey.Length > 64
        || sampleKey.Any(character => char.IsControl(character) || char.IsWhiteSpace(character)
          || " /\\?%*:|\"<>".Contains(character)))
      throw new ArgumentException("The report ramp key is empty or is not a single-line safe label.");
    // A single source uses the caller's single view. Two or more are averaged from the sources as
    // passed, not the sorted snapshot.
    Average2D average = sources.Count == 1 ? singleView!.CreatePresentation(sources[0])
      : await Task.Run(() => Average2D.FromSourcesAsync(sources, ct), ct);
    average.ValidateAverageInput(language);
    if (sources.Count == 1) {
      singleView!.Validate(average.SourceSnapshots[0]);
    } else if (options.Style.DisplayMode == ZentetixPlotMode.Model) {
      // Only a multi-source mean in Model mode is fitted here. An empty fit is rejected, so a
      // model figure never ships without components.
      await Task.Run(() => average.FitGaussian(new DosyFieldOptions(), new DosyProjectionOptions(), progress, ct), ct);
      if (average.Field == null || average.Field.Peaks.Count < 1)
        throw new ArgumentException("No credible Gaussian components were available for this compatible mean.");
    }

    MapExportHandoffRequest request = MapExportHandoffRequest.Create(options.Style, options.DosyStyle, options.DosyModelStyle);
    string figureRepresentation = sources.Count == 1
      ? singleView!.Representation
      : options.Style.DisplayMode switch {
        ZentetixPlotMode.Average => "original",
        ZentetixPlotMode.Model => "model",
        ZentetixPlotMode.Residual => "residual",
        _ => throw new ArgumentOutOfRangeException(nameof(options))
      };
    // DOSY original and model maps take the DOSY style. Every other combination uses the general
    // style.
    RampMapFigureStyle selectedStyle = mode == "DOSY"
      && figureRepresentation is "original" or "model"
      ? options.DosyStyle
      : options.Style;
    byte[] png = await render(average, snapshot[0], "report", ct).ConfigureAwait(false);
    byte[]? modelPng = null;
    RampMapFigureStyle? modelPngStyle = null;
    byte[]? perturbationPng = null;
    RampMapFigureStyle? perturbationPngStyle = null;
    // A peak-model single view adds a second image rendered from the validated Gaussian field of
    // the presentation.
    if (sources.Count == 1 && singleView is PeakSelectedModelView pm) {
      if (average.Field == null)
        throw new InvalidDataException("A peak-model report map needs a validated Gaussian field.");
      Average2D modelSnapshot = pm.CreateModelPresentation(average.Field);
      modelPng = await render(modelSnapshot, snapshot[0], "report", ct).ConfigureAwait(false);
      modelPngStyle = pm.IsDosyReference
        ? pm.DosyModelStyleSnapshot!.ToRampMapStyle()
        : pm.DosyStyle.ToRampMapStyle();
    }
    if (sources.Count == 1 && singleView is PeakSelectedPerturbationView pv) {
      Average2D perturbationSnapshot = pv.CreatePerturbationPresentation(average.CreateModelResidual());
      perturbationPng = await render(perturbationSnapshot, snapshot[0], "report", ct).ConfigureAwait(false);
      perturbationPngStyle = pv.DosyStyleSnapshot is { } invariantStyle
        ? invariantStyle.ToRampMapStyle()
        : options.Style;
    }

    // Staging sits beside the target under a hidden, GUID-suffixed name, so two exports never
    // share it. The final Directory.Move is then a rename within one parent directory.
    string figureRoot = newFolder;
    string parent = Path.GetDirectoryName(figureRoot)!;
    Directory.CreateDirectory(parent);
    string staging = Path.Combine(parent, "." + Path.GetFileName(figureRoot) + "-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture));
    ScientificExportTransaction? transaction = null;
    progress?.Report(language == "es" ? "Figura del informe" : "Report figure");
    try {
      Directory.CreateDirectory(staging);
      var metadata = new ReportMapMetadata {
        Schema = "pelbetor.report-map.v1",
        RevisionId = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture),
        CreatedAtUtc = DateTimeOffset.UtcNow,
        SampleKey = sampleKey,
        SampleLabel = sampleLabel,
        SourceIds = snapshot.Select(static source => source.Id).ToArray(),
        SourceLabels = snapshot.Select(static source => source.Label).ToArray(),
        SourceFingerprints = snapshot.Select(static source => source.SourceFingerprint).ToArray(),
        SourceSnapshotHashes = snapshot.Select(HashSource).ToArray(),
        AverageInputSha256 = sources.Count == 1 ? null : average.InputSha256,
        SingleViewSha256 = singleView == null ? null : ScientificReliability.Hash(singleView),
        Language = language,
        Mode = mode,
        AxisMode = sources[0].AxisMode,
        Representation = figureRepresentation,
        ConfiguredRepresentation = selectedStyle.DisplayMode switch {
          ZentetixPlotMode.Average => "original",
          ZentetixPlotMode.Model => "model",
          ZentetixPlotMode.Residual => "residual",
          _ => throw new InvalidDataException("Unsupported configured map representation.")
        },
        Options = options with { Language = language },
        PresentationRevision = presentationRevision,
        SpectrumAnnotations = spectrumAnnotations,
        SpectrumAnnotationsSha256 = spectrumAnnotations == null
          ? null
          : ScientificReliability.Hash(spectrumAnnotations),
        RequestSha256 = ScientificReliability.Hash(request),
        PngSha256 = HashBytes(png),
        SourceWorkspacePath = null,
        AverageModelPngSha256 = modelPng == null ? null : HashBytes(modelPng),
        AverageModelRequestSha256 = modelPng == null ? null : ScientificReliability.Hash(
          new MapExportHandoffRequest(modelPngStyle!.Value, options.DosyStyle.ToRampMapStyle(),
            options.DosyModelStyle.ToRampMapStyle()) with { RenderableAverageModel = true }),
        PerturbationPngSha256 = perturbationPng == null ? null : HashBytes(perturbationPng),
        PerturbationRequestSha256 = perturbationPng == null
          ? null
          : ScientificReliability.Hash(new MapExportHandoffRequest(
            perturbationPngStyle!.Value, options.DosyStyle.ToRampMapStyle(),
            options.DosyModelStyle.ToRampMapStyle())),
        DosyInvariantPngSha256 = selectedStyle.DisplayMode is ZentetixPlotMode.Average or ZentetixPlotMode.Model
          ? HashBytes(png) : null
      };
      // Metadata is validated before anything existing is archived. An invalid figure therefore
      // leaves the current folder untouched.
      metadata.Validate();
      transaction = new ScientificExportTransaction();
      // Moves any earlier figure at the target aside under the transaction. Rollback can restore
      // it if publishing fails.
      await transaction.ArchiveExistingAsync(figureRoot, ".previous-figure", ct);
      void Write(string file, byte[] bytes) => transaction.WriteAtomic(Path.Combine(staging, file), bytes, substitution: null);
      void WriteJson<T>(string file, T value) => Write(file, JsonSerializer.SerializeToUtf8Bytes(value, JsonDefaults.Options));
      Write("map.png", png);
      if (modelPng != null) Write("average_model.png", modelPng);
      if (perturbationPng != null) Write("perturbation_map.png", perturbationPng);
      WriteJson("report_map.json", metadata);
      WriteJson("sources.json", snapshot);
      // Multi-source exports must not carry a single_view.json; the else branch archives any such
      // file in staging.
      if (sources.Count == 1) WriteJson("single_view.json", singleView);
      else await transaction.ArchiveExistingAsync(Path.Combine(staging, "single_view.json"), ".stale-single-view", ct);
      if (sources.Count == 1 && singleView is PeakSelectedPerturbationView p
          && p.PhaseCompensatedWorkspaceState is { Length: > 0 } stage2)
        Write("phase_compensated_workspace_state.json", stage2);
      else if (sources.Count == 1)
        await transaction.ArchiveExistingAsync(Path.Combine(staging, "phase_compensated_workspace_state.json"), ".stale-phase-compensated-workspace-state", ct);
      else {
        WriteJson("spectrum_identity.json", average.SourceSnapshots
          .Select(source => source.IdentityManifest).OrderBy(static value => value.Sha256, StringComparer.Ordinal).ToArray());
        // The mean and model are copied byte for byte from their source paths, so the receipt
        // hashes the exact files that Verify reloads.
        Write("ramp_average.json", await Task.Run(() => File.ReadAllBytes(average.SourcePath!), ct));
        if (average.Field != null) Write("ramp_model.json", await Task.Run(() => File.ReadAllBytes(average.Field.SourcePath), ct));
      }
      await transaction.ArchiveExistingAsync(Path.Combine(staging, "README.md"), ".stale-readme", ct);
      string markdown = new FunctionalGroupSpectralRequest { Language = language, ExploratoryOnly = true, PeakLabels = sampleLabel.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries), SampleCdRatio = 1 }.ExportMarkdown(sources.Where(static source => source.Visible).ToArray());
      // The generated markdown is rejected outright if it contains a script tag, before it can be
      // written or hashed.
      if (markdown.Contains("<script", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Generated report text contains untrusted active content.");
      Write("README.md", System.Text.Encoding.UTF8.GetBytes(markdown));

      // Read the staged bytes back before publishing. A tampered stage must never receive a receipt.
      var files = new List<ExportArtifactFile>();
      // The expected image height depends on the request. It is the average-only height when a
      // model was requested but no field exists, the stacked report height, or the request's own
      // height.
      int expectedHeight = request.AverageModel && average.Field == null
        ? ZentetixReportFigures.AverageOnlyHeight
        : request.StackedReporting ? ZentetixReportFigures.ReportHeight : request.ReportHeight;
      foreach (string file in new[] { "map.png" }) {
        byte[] bytes = await File.ReadAllBytesAsync(Path.Combine(staging, file), ct);
        Size size = ZentetixReportFigures.PngDimensions(bytes);
        if (size.Width != request.ReportWidth || size.Height != expectedHeight)
          throw new InvalidDataException("A report figure snapshot has unexpected dimensions.");
        // The staged file must equal the in-memory render byte for byte, so any change on disk
        // between write and read-back aborts the export.
        byte[] expected = file == "average_model.png" ? modelPng! : file == "perturbation_map.png" ? perturbationPng! : png;
        if (!expected.SequenceEqual(bytes)) throw new InvalidDataException("The exported map image no longer matches the measured snapshot.");
        files.Add(new("export/" + file, "map-image", bytes.Length, HashBytes(bytes)));
      }
      if (modelPng != null) files.Add(new("export/average_model.png", "exploratory-average-model-image", modelPng.Length, HashBytes(modelPng)));
      if (perturbationPng != null) files.Add(new("export/perturbation_map.png", "diagnostic-average-residual-image", perturbationPng.Length, HashBytes(perturbationPng)));
      if (sources.Count == 1 && singleView is PeakSelectedPerturbationView stagedPerturbation
          && stagedPerturbation.PhaseCompensatedWorkspaceState is { Length: > 0 })
        files.Add(new("export/phase_compensated_workspace_state.json",
          "phase-compensated-spectral-display-state", stagedPerturbation.PhaseCompensatedWorkspaceState.Length,
          HashBytes(stagedPerturbation.PhaseCompensatedWorkspaceState)));
      foreach (string f in new[] { "report_map.json", "sources.json" }) {
        byte[] bytes = await File.ReadAllBytesAsync(Path.Combine(staging, f), ct);
        files.Add(new("export/" + f, f == "report_map.json" ? "map-export-metadata" : "ramp-provenance",
          bytes.Length, HashBytes(bytes)));
      }
      if (sources.Count == 1) {
        byte[] bytes = await File.ReadAllBytesAsync(Path.Combine(staging, "single_view.json"), ct);
        files.Add(new("export/single_view.json", "single-ramp-snapshot", bytes.Length, HashBytes(bytes)));
      } else {
        byte[] avg = await File.ReadAllBytesAsync(Path.Combine(staging, "ramp_average.json"), ct);
        files.Add(new("export/ramp_average.json", "ramp-average", avg.Length, HashBytes(avg)));
        if (average.Field != null) {
          byte[] model = await File.ReadAllBytesAsync(Path.Combine(staging, "ramp_model.json"), ct);
          files.Add(new("export/ramp_model.json", "reproducible-ramp-model", model.Length, HashBytes(model)));
        }
        if (File.Exists(Path.Combine(staging, "spectrum_identity.json"))) {
          byte[] identity = await File.ReadAllBytesAsync(Path.Combine(staging, "spectrum_identity.json"), ct);
          files.Add(new("export/spectrum_identity.json", "spectrum-identity-manifests", identity.Length, HashBytes(identity)));
        }
      }
      byte[] readme = await File.ReadAllBytesAsync(Path.Combine(staging, "README.md"), ct);
      files.Add(new("export/README.md", "map-interpretation", readme.Length, HashBytes(readme)));
      // The evidence keys are bare file names while the receipt paths carry the "export/" prefix.
      var evidence = new Dictionary<string, byte[]> {
        ["map.png"] = png,
        ["report_map.json"] = await File.ReadAllBytesAsync(Path.Combine(staging, "report_map.json"), ct),
        ["sources.json"] = await File.ReadAllBytesAsync(Path.Combine(staging, "sources.json"), ct),
        ["README.md"] = readme
      };
      if (sources.Count == 1) evidence["single_view.json"] = await File.ReadAllBytesAsync(Path.Combine(staging, "single_view.json"), ct);
      else {
        evidence["ramp_average.json"] = await File.ReadAllBytesAsync(Path.Combine(staging, "ramp_average.json"), ct);
        if (average.Field != null) evidence["ramp_model.json"] = await File.ReadAllBytesAsync(Path.Combine(staging, "ramp_model.json"), ct);
        if (File.Exists(Path.Combine(staging, "spectrum_identity.json")))
          evidence["spectrum_identity.json"] = await File.ReadAllBytesAsync(Path.Combine(staging, "spectrum_identity.json"), ct);
      }
      if (modelPng != null) evidence["average_model.png"] = modelPng;
      if (perturbationPng != null) evidence["perturbation_map.png"] = perturbationPng;
      // Optional companions are included only when present in staging, so their absence never
      // fails the receipt.
      foreach (string optionalEvidence in new[] {
        "phase_compensated_workspace_state.json", "average.json", "average.png", "residual.png",
        "individual_model_panels.png", "ramp_peaks.json", "ramp_model_fit.csv"
      })
        if (File.Exists(Path.Combine(staging, optionalEvidence)))
          evidence[optionalEvidence] = await File.ReadAllBytesAsync(Path.Combine(staging, optionalEvidence), ct);
      string receipt = Path.Combine(staging, "COMPLETED.json");
      // The receipt is written last, after every companion has been read back and hashed.
      DatasetExportCompleteness.Write(receipt, "report-map", evidence, files);
      transaction.WriteAtomic(receipt, File.ReadAllBytes(receipt), substitution: null);
      await transaction.ArchiveExistingAsync(Path.Combine(staging, "completion.successful"), ".stale-completion-receipt", ct);
      // Publishing happens only after the receipt exists. A figure folder without COMPLETED.json
      // is therefore never moved into place by this method.
      Directory.Move(staging, figureRoot);
      try {
        // If the ledger append fails, the published folder is removed and earlier content
        // restored. If that cleanup also fails, an IOException wraps the cleanup error.
        SemanticRevisionLog.Append(parent, "lab", figureRoot, SemanticRevisionLog.HashTree(figureRoot, metadata),
          "report-map-figure", "Prepared a publication-grade spectral-map report figure.");
      } catch {
        try {
          transaction.Rollback();
          Directory.Delete(figureRoot, recursive: true);
        } catch (Exception rollback) {
          throw new IOException("The report-map ledger append failed and the published report could not be atomically removed.", rollback);
        }
        throw;
      }
      // The commit runs only after both the publish and the ledger entry have succeeded.
      transaction.CommitAfterPublish();
      return new ReportMapFigure(figureRoot, png, metadata);
    } catch {
      // This handler runs for failures before the move. After the move, staging no longer exists
      // and only the rollback applies.
      if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
      transaction?.Rollback();
      throw;
    }
  }
#endif

  public static string DescribeModeling(Average2D average, string language) {
    return GaussianModelReview.Analyze(average, CancellationToken.None).Describe(language);
  }

  /// <summary>Validates a prepared report figure against its archived snapshot and completion receipt.</summary>
  public static void Verify(ReportMapFigure figure) => VerifyAndReadAverage(figure);

  /// <summary>
  /// Returns the reloaded mean for multi-source figures, and null for single-ramp figures.
  /// </summary>
  internal static Average2D? VerifyAndReadAverage(ReportMapFigure figure) {
    ReportMapMetadata metadata = figure.Metadata;
    // Figures that carry captured-average hashes are verified entirely by
    // ReportMapCapturedAverage.
    if (metadata.AverageViewSha256 != null || metadata.CapturedAverageSha256 != null) {
      return ReportMapCapturedAverage.VerifyAndReadAverage(figure, CancellationToken.None);
    }
    metadata.SpectrumAnnotations?.Validate(metadata.SourceIds);
    // Annotations and their hash must be both absent or both present and equal. A hash without
    // annotations, or the reverse, is rejected.
    bool legacyWithoutSpectrumHash = metadata.SpectrumAnnotations == null
      && metadata.SpectrumAnnotationsSha256 == null;
    bool currentSpectrumHash = metadata.SpectrumAnnotations != null
      && metadata.SpectrumAnnotationsSha256 != null
      && metadata.SpectrumAnnotations.Sha256() == metadata.SpectrumAnnotationsSha256;
    if (!legacyWithoutSpectrumHash && !currentSpectrumHash) {
      throw new InvalidDataException("Report spectral annotation hash or source binding changed.");
    }
    if (metadata.Schema != "pelbetor.report-map.v1"
        || !Guid.TryParseExact(metadata.RevisionId, "N", out _)
        || metadata.Language is not ("es" or "en")
        || metadata.Mode is not ("DOSY" or "ZenteTix")
        || string.IsNullOrWhiteSpace(metadata.SampleKey) || string.IsNullOrWhiteSpace(metadata.SampleLabel)
        || metadata.SourceIds.Length < 1 || metadata.SourceIds.Distinct().Count() != metadata.SourceIds.Length
        || metadata.SourceLabels.Length != metadata.SourceIds.Length
        || metadata.SourceFingerprints.Length != metadata.SourceIds.Length
        || metadata.SourceSnapshotHashes.Length != metadata.SourceIds.Length
        || metadata.PngSha256 != HashBytes(figure.PngBytes)
        || metadata.Representation is not ("original" or "model" or "residual")) {
      throw new InvalidDataException("The report figure metadata or image binding changed.");
    }
    // Parses the PNG header only to reject bytes that are not a readable PNG; the dimensions are
    // discarded.
    ZentetixReportFigures.PngDimensions(figure.PngBytes);
    string folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(figure.Folder));
    using JsonDocument receipt = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "COMPLETED.json")));
    if (receipt.RootElement.GetProperty("schema").GetString() != "pelbetor.report-map.v1")
      throw new InvalidDataException("Unsupported report map receipt.");
    var companions = receipt.RootElement.GetProperty("files").EnumerateArray().ToArray();
    foreach (JsonElement record in companions) {
      string relative = record.GetProperty("path").GetString() ?? "";
      string path = Path.GetFullPath(Path.Combine(folder, relative));
      // The trailing separator in the prefix check keeps a sibling such as "<folder>2" from
      // passing as inside the folder. Rooted or empty paths are also rejected.
      if (relative.Length == 0 || Path.IsPathRooted(relative)
          || !path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
          || !File.Exists(path) || TraceabilityService.ComputeFileSha256(path) != record.GetProperty("sha256").GetString())
        throw new InvalidDataException("Report map receipt or companion hash mismatch.");
    }
    // Receipt paths are compared exactly, so these required names must appear in the receipt
    // exactly as written.
    foreach (string required in new[] { "map.png", "sources.json", "report_map.json" })
      if (!companions.Any(f => f.GetProperty("path").GetString() == required))
        throw new InvalidDataException("Report map receipt omits a required file.");
    var archivedMetadata = JsonSerializer.Deserialize<ReportMapMetadata>(
      File.ReadAllText(Path.Combine(folder, "report_map.json")), JsonDefaults.Options)
      ?? throw new InvalidDataException("Missing report map metadata.");
    // The archived metadata must hash to the same value as the in-memory copy, and the stored
    // map.png must match the figure bytes exactly.
    if (ScientificReliability.Hash(archivedMetadata) != ScientificReliability.Hash(metadata)
        || !File.ReadAllBytes(Path.Combine(folder, "map.png")).SequenceEqual(figure.PngBytes))
      throw new InvalidDataException("The report map snapshot changed after preparation.");
    var sources = JsonSerializer.Deserialize<RampMapSource[]>(
      File.ReadAllText(Path.Combine(folder, "sources.json")), JsonDefaults.Options)
      ?? throw new InvalidDataException("Missing report sources.");
    if (sources.Length != metadata.SourceIds.Length)
      throw new InvalidDataException("Report source coverage changed.");
    // Positional comparison relies on the ordinal Id order in which CreateAsync wrote
    // sources.json.
    for (int i = 0; i < sources.Length; i++) {
      ValidateSource(sources[i], metadata.Mode);
      if (sources[i].AxisMode != metadata.AxisMode || sources[i].Id != metadata.SourceIds[i]
          || sources[i].Label != metadata.SourceLabels[i] || sources[i].SourceFingerprint != metadata.SourceFingerprints[i]
          || !SnapshotDisplayHashCompatibility.SourceMatches(sources[i], metadata.SourceSnapshotHashes[i]))
        throw new InvalidDataException("Report figure is bound to different ramp sources.");
    }
    Average2D? average = null;
    if (sources.Length > 1) {
      // A residual representation or a single-view hash is never valid for a multi-source mean.
      if (metadata.SingleViewSha256 != null || metadata.Representation == "residual")
        throw new InvalidDataException("An average cannot claim a single-ramp view.");
      average = Task.Run(() => Average2D.LoadAsync(Path.Combine(folder, "average", "ramp_average.json")))
        .GetAwaiter().GetResult();
      // The reloaded mean must reproduce the input hash and match each source snapshot in order. A
      // model figure also needs a fitted field.
      if (average.InputSha256 != metadata.AverageInputSha256
          || average.SourceSnapshots.Length != metadata.SourceSnapshotHashes.Length
          || average.SourceSnapshots.Where((source, i) =>
            !SnapshotDisplayHashCompatibility.SourceMatches(source, metadata.SourceSnapshotHashes[i])).Any()
          || (metadata.Representation == "model" && average.Field == null))
        throw new InvalidDataException("Report mean does not replay its declared sources.");
    } else if (metadata.SingleViewSha256 is { } preparedSingle) {
      if (metadata.AverageInputSha256 != null
          || !companions.Any(f => f.GetProperty("path").GetString() == "single_view.json"))
        throw new InvalidDataException("A single-ramp presentation is missing or claims an average.");
      var archived = JsonSerializer.Deserialize<ReportMapSingleView>(
        File.ReadAllText(Path.Combine(folder, "single_view.json")), JsonDefaults.Options)
        ?? throw new InvalidDataException("Missing single-ramp presentation.");
      archived.Validate(sources[0]);
      if (ScientificReliability.Hash(archived) != preparedSingle || archived.Representation != metadata.Representation)
        throw new InvalidDataException("The single-ramp report presentation changed after capture.");
    } else if (metadata.AverageInputSha256 != null || metadata.Representation != "original") {
      throw new InvalidDataException("A single ramp cannot claim an averaged revision or an unavailable mean-field model.");
    }
    return average;
  }

  /// <summary>
  /// The map "notice" is dropped before hashing, so notice text alone never changes a snapshot
  /// hash.
  /// </summary>
  private static string HashSource(RampMapSource source) {
    var json = JsonSerializer.SerializeToNode(source, JsonDefaults.Options)!.AsObject();
    json["map"]!.AsObject().Remove("notice");
    return ScientificReliability.Hash(json);
  }

  private static string HashBytes(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

  private static void ValidateSource(RampMapSource source, string mode) {
    source.Map.Validate();
    bool axisInvalid = string.IsNullOrWhiteSpace(source.Id) || string.IsNullOrWhiteSpace(source.Label)
      || string.IsNullOrWhiteSpace(source.CompatibilityKey)
      || source.SourceFingerprint != FamilyMapCalibration.SourceFingerprint(source.Map)
      || !RampMapAverage.IsAxisMode(source.AxisMode) || (mode == "DOSY") != (source.AxisMode == "DOSY")
      || source.Axis.Length != source.Map.MeasuredD.Length || source.Axis.Count(v => double.IsFinite(v) && v > 0) < 2
      || source.AxisSupportPolicy is not ("complete" or "declared-molecular-domain");
    if (axisInvalid || (source.AxisMode == "DOSY" && source.Axis.Any(v => !double.IsFinite(v) || v <= 0)))
      throw new InvalidDataException("A report ramp lacks a compatible corrected axis or source binding.");
  }
}

public sealed record ReportSpectrumAnnotation {
  public string SourceId { get; init; } = "";
  public string Id { get; init; } = "";
  public string Kind { get; init; } = "monitored";
  public double Ppm { get; init; }
  public string Label { get; init; } = "";
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public double? HalfWidthPpm { get; init; }
}

public sealed record ReportSpectrumMarker(string Id, string Kind, double Ppm, string Label,
  string[] SourceIds, string[] AnnotationIds);
