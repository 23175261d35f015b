/*
 * Sorts spectra into acquisition cohorts and turns each cohort into a labelled AcquisitionGroup.
 * Describe gathers each spectrum's parameters, parses its source path and hashes them into a
 * cohort key. Group sorts the descriptions and starts a new cohort when that key changes or when
 * the gradient magnitude turns back past where the run began. CreateGroup builds the Spanish
 * label, the diagnostics, the evidence and a SHA-256 source identity, and Group then numbers the
 * ramps in order. MetadataFor and Describe both match metadata keys against the experiment name
 * from SourceExperimentName.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PelbeTor.Core.IO;

public static class AcquisitionGrouping
{
    /// <summary>
    /// Works in three passes: describe and sort the spectra, split them into cohorts, then build
    /// the groups and number the ramps. The input lists are only read.
    /// </summary>
    public static IReadOnlyList<AcquisitionGroup> Group(IReadOnlyList<Spectrum> spectra,
        IReadOnlyDictionary<string, string> metadata)
    {
        ArgumentNullException.ThrowIfNull(spectra);
        ArgumentNullException.ThrowIfNull(metadata);
        // Sorts by sample root, source kind and processing number. For bruker-2rr rows the file
        // path comes next, so rows from different 2rr files never interleave. The original index
        // is the last tie-breaker, so acquisition order is kept inside a cohort.
        var orderedDescriptions = spectra.Select((spectrum, order) => (Description: Describe(spectrum, metadata), order))
            .OrderBy(entry => entry.Description.SampleRoot, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.Description.SourceKind, StringComparer.Ordinal)
            .ThenBy(entry => entry.Description.ProcessingNumber)
            .ThenBy(entry => entry.Description.SourceKind == "bruker-2rr"
                ? entry.Description.Spectrum.SourcePath
                : "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.order)
            .Select(entry => entry.Description)
            .ToArray();
        // The loop state below describes only the open cohort: direction is the first nonzero step
        // (+1 or −1), and startMagnitude is the magnitude of the cohort's first item.
        var cohorts = new List<List<Description>>();
        var cohort = new List<Description>();
        int direction = 0;
        double startMagnitude = double.NaN;
        foreach (Description item in orderedDescriptions)
        {
            double magnitude = Magnitude(item.Spectrum);
            bool cohortChanged = cohort.Count > 0 && cohort[^1].Key != item.Key;
            // Compare returns 0 when either side is NaN, so an empty cohort or an unknown gradient
            // never sets or reverses a direction.
            double lastMagnitude = cohort.Count == 0 ? double.NaN : Magnitude(cohort[^1].Spectrum);
            int relation = Compare(magnitude, lastMagnitude);
            // A split happens only when the new value moves against the set direction and also
            // reaches or passes the start value. For example, 10, 20, 30, 25 stays one cohort (25
            // > 10), but a following 5 (below the 25 before it and ≤ 10) opens a new one.
            bool directionReversed = cohort.Count > 1 && direction != 0 && relation == -direction
                && double.IsFinite(startMagnitude) && double.IsFinite(magnitude)
                && (direction > 0 ? Compare(magnitude, startMagnitude) <= 0.0
                    : Compare(magnitude, startMagnitude) >= 0.0);
            if (cohortChanged || directionReversed)
            {
                cohorts.Add(cohort);
                cohort = [];
                direction = 0;
                startMagnitude = double.NaN;
                // Resetting relation stops the comparison with the previous cohort's last item
                // from setting the new cohort's direction.
                relation = 0;
            }

            if (cohort.Count == 0) startMagnitude = magnitude;
            if (direction == 0 && relation != 0) direction = relation;
            cohort.Add(item);
        }

        // Flushes the last open cohort. An empty input gives no cohorts and an empty result.
        if (cohort.Count > 0) cohorts.Add(cohort);

        // Ramps are numbered only among ramp groups, in output order. For groups [ramp, other,
        // ramp] the labels get "Rampa 1" and "Rampa 2", RampIndex is 1, 0 and 2, and RampCount is
        // 2 on every group.
        AcquisitionGroup[] groups = cohorts.Select(CreateGroup).ToArray();
        int rampCount = groups.Count(group => group.IsRamp);
        int rampIndex = 0;
        return groups.Select(group =>
        {
            AcquisitionGroup copy = group with
            {
                Label = group.IsRamp ? $"Rampa {++rampIndex} · {group.Label}" : group.Label,
                RampIndex = group.IsRamp ? rampIndex : 0,
                RampCount = rampCount
            };
            return copy;
        }).ToArray();
    }

    /// <summary>
    /// Takes labels, parameters and classification from the cohort's first item. Group never passes
    /// an empty cohort, so cohort[0] always exists.
    /// </summary>
    private static AcquisitionGroup CreateGroup(List<Description> cohort)
    {
        Description first = cohort[0];
        string[] experiments = cohort.Select(entry => entry.Experiment).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Distinct experiments keep cohort order, so a range label shows the first and last
        // experiment, not the lowest and highest.
        string experimentLabel = experiments.Length == 1 ? experiments[0] : $"{experiments[0]}–{experiments[^1]}";
        string label = first.HasMetadata
            ? $"{first.Pulse} · exp. {experimentLabel} · {(cohort.Count == 1 ? "1 espectro" : $"{cohort.Count} espectros")}"
            : $"Sin metadatos de adquisición completos · exp. {experimentLabel} · {(cohort.Count == 1 ? "1 espectro" : $"{cohort.Count} espectros")}";
        if (first.Parameters.ArrayValue("D", 20) is double duration)
            label += " · D20=" + duration.ToString("G8", Invariant) + " s";
        if (first.Parameters.ArrayValue("P", 30) is double pulse)
            label += " · P30=" + pulse.ToString("G8", Invariant) + " µs";
        if (first.Parameters.Scalar("NS") is double scans)
            label += " · NS=" + scans.ToString("G8", Invariant);
        // Only non-negative whole DS values count. Any other or missing value is reported as
        // unknown: a cohort of 5 with 3 valid values adds "DS desconocido: 2".
        var durations = cohort.Select(entry => entry.Parameters.Scalar("DS"))
            .Where(value => value.HasValue && value.Value >= 0 &&
                             value == Math.Truncate(value.Value))
            .OfType<double>().ToArray();
        if (durations.Length != 0)
        {
            double minimumDelay = durations.Min(), maximumDelay = durations.Max();
            label += minimumDelay == maximumDelay
                ? " · DS=" + minimumDelay.ToString("G8", Invariant)
                : " · DS=" + minimumDelay.ToString("G8", Invariant) + "–" + maximumDelay.ToString("G8", Invariant);
        }
        if (durations.Length < cohort.Count)
            label += " · DS desconocido: " + (cohort.Count - durations.Length);

        var temperatures = cohort.Select(entry => entry.Parameters.Scalar("TE"))
            .Where(value => value.HasValue && double.IsFinite(value.Value))
            .OfType<double>().ToArray();
        if (temperatures.Length != 0)
        {
            double minimumTemperature = temperatures.Min(), maximumTemperature = temperatures.Max();
            label += minimumTemperature == maximumTemperature
                ? " · TE=" + minimumTemperature.ToString("G8", Invariant) + " K"
                : " · TE=" + minimumTemperature.ToString("G8", Invariant) + "–" +
                  maximumTemperature.ToString("G8", Invariant) + " K";
        }

        // A gradient outside ±100 % or not finite becomes NaN here. Despite its name,
        // distinctGradients keeps every finite magnitude, sorted and with duplicates, so its
        // length is the number of known gradients.
        double[] gradients = cohort.Select(entry => Magnitude(entry.Spectrum)).ToArray();
        double[] distinctGradients = gradients.Where(double.IsFinite).Order().ToArray();
        int gradientLevels = 0;
        double previousGradient = double.NaN;
        // Counts levels that differ by more than Compare's tolerance. For 10, 10, 20, 30 the count
        // is 3.
        foreach (double value in distinctGradients)
        {
            if (gradientLevels == 0 || Compare(value, previousGradient) != 0)
            {
                gradientLevels++;
                previousGradient = value;
            }
        }

        int gradientDirection = 0;
        bool monotonicGradients = true;
        // Walks the gradients in acquisition order and skips equal neighbours and NaN pairs. For
        // 10, 20, 20, 15 the first step sets +1 and the drop to 15 marks the series as not
        // monotonic.
        for (int i = 1; i < gradients.Length; i++)
        {
            int relation = Compare(gradients[i], gradients[i - 1]);
            if (relation == 0) continue;
            if (gradientDirection == 0) gradientDirection = relation;
            else if (gradientDirection != relation) monotonicGradients = false;
        }

        var messages = new List<string>();
        var explanations = new List<string>();
        var importDiagnostics = cohort.SelectMany(e => e.Spectrum.Acquisition?.Diagnostics ?? [])
            .Select(d => d.Code).ToList();
        var evidence = cohort.SelectMany(e => e.Spectrum.Acquisition?.Evidence ?? []).ToList();
        // More than 0.1 K of spread is flagged but does not split the cohort. The 1e-9 margin
        // stops a spread of exactly 0.1 K from being flagged through rounding.
        if (temperatures.Length != 0 && temperatures.Max() - temperatures.Min() > 0.1 + 1.0e-9)
        {
            messages.Add("Temperatura medida " + temperatures.Min().ToString("G8", Invariant) + "–" +
                         temperatures.Max().ToString("G8", Invariant) +
                         " K: deriva superior a 0,1 K dentro de la misma rampa. Revise las condiciones antes de ajustar; no se han supuesto temperatura constante ni nuevas rampas.");
            importDiagnostics.Add("TEMPERATURE_DRIFT_REVIEW");
        }

        if (temperatures.Length != 0)
            evidence.Add("TE original de cada adquisición conservada; intervalo " +
                         temperatures.Min().ToString("G8", Invariant) + "–" +
                         temperatures.Max().ToString("G8", Invariant) +
                         " K. La temperatura medida no define por sí sola otra serie de gradientes.");
        if (!first.HasMetadata)
            messages.Add("Metadatos de adquisición incompletos: revise programa, núcleo, D/P y NS.");
        // Shows how many gradients were unknown, taken from the difference between the cohort size
        // and the finite count.
        if (distinctGradients.Length < cohort.Count)
            messages.Add($"{cohort.Count - distinctGradients.Length} gradiente(s) desconocido(s) o fuera de ±100 %; no se han supuesto valores ni límites de rampas.");
        if (gradientLevels < 3)
            messages.Add("Menos de tres magnitudes de gradiente distintas: este bloque no identifica una rampa calculable.");
        if (!monotonicGradients)
            messages.Add("El orden de |g| no es monótono y no permite asociar rampas inequívocamente; revise la adquisición sin ordenar ni mezclar los puntos.");
        bool isDiffusionRow = first.Classification == "one-dimensional-series" ||
                               first.Classification == "diffusion-series-candidate";
        if (!isDiffusionRow)
            messages.Add("Este bloque no está identificado como filas de atenuación; no se ajusta como rampa de gradientes.");
        // Import diagnostic messages are added after the local messages. messages.Distinct later
        // removes repeats before they are joined into Diagnostic.
        messages.AddRange(cohort.SelectMany(e => e.Spectrum.Acquisition?.Diagnostics ?? [])
            .Select(d => d.Message));
        // A cohort is a ramp only if its metadata is complete, it is a diffusion row, every
        // gradient is known, and it has at least three levels that run one way. That also makes
        // gradientDirection nonzero.
        bool ramp = first.HasMetadata && isDiffusionRow && distinctGradients.Length == cohort.Count &&
                    gradientLevels >= 3 && monotonicGradients;
        if (ramp) label += gradientDirection > 0 ? " · |g| ascendente" : " · |g| descendente";
        // The names and paths are sorted and joined with a NUL separator, so the hash does not
        // depend on cohort order and a name cannot run into its path.
        string[] spectrumIdentity = cohort.Select(entry => entry.Spectrum.Name + "\0" + entry.Spectrum.SourcePath)
            .Order(StringComparer.Ordinal).ToArray();
        string canonical = first.Key + "\0" + string.Join("\n", spectrumIdentity);
        string sourceIdentity = Hash(canonical);
        // CanConfirmDiffusionAxis holds only while the first item is still unclassified-2rr.
        // GradientTeslaPerMeter takes the first imported scale found in the cohort.
        var group = new AcquisitionGroup(label, cohort.Select(entry => entry.Spectrum.Name).ToArray(),
            first.HasMetadata, sourceIdentity)
        {
            MetadataKey = first.Key, IsRamp = ramp, Diagnostic = string.Join(" ", messages.Distinct()),
            SourceKind = first.SourceKind, Classification = first.Classification, SampleRoot = first.SampleRoot,
            AcquisitionPaths = cohort.Select(e => e.AcquisitionPath).Where(p => p.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            ProcessingPaths = cohort.Select(e => e.ProcessingPath).Where(p => p.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            ProcessingNumber = first.ProcessingNumber,
            CanConfirmDiffusionAxis = first.Spectrum.Acquisition?.CanConfirmDiffusionAxis == true &&
                first.Classification == "unclassified-2rr",
            GradientList = first.Spectrum.Acquisition?.GradientList,
            GradientTeslaPerMeter = cohort.Select(e => ImportedGradientScale(e.Spectrum))
                .FirstOrDefault(v => v.HasValue),
            TemperatureMinimumKelvin = temperatures.Length == 0 ? null : temperatures.Min(),
            TemperatureMaximumKelvin = temperatures.Length == 0 ? null : temperatures.Max(),
            Parameters = first.Parameters.Values,
            Evidence = evidence.Distinct().ToArray(),
            DiagnosticCodes = importDiagnostics.Distinct().ToArray()
        };
        return group;
    }

    /// <summary>
    /// Returns the declared list's tesla-per-metre scale only when the gradient source is a
    /// declared or operator-declared list with percent values and a percent-based unit. In every
    /// other case it returns null.
    /// </summary>
    public static double? ImportedGradientScale(Spectrum spectrum)
    {
        AcquisitionSource? acquisition = spectrum.Acquisition;
        GradientListData? declaration = acquisition?.GradientList;
        bool apply = acquisition?.GradientSource is "declared-list" or "operator-declared-list" &&
                     declaration?.PercentValues != null &&
                     declaration.Unit is GradientListUnit.PercentMilliTeslaPerMeter or GradientListUnit.Percent;
        return apply ? declaration!.GradientTeslaPerMeter : null;
    }

    /// <summary>
    /// Gives the absolute gradient percent, or NaN when it is not finite or over 100: −40 gives 40,
    /// and 120 gives NaN.
    /// </summary>
    private static double Magnitude(Spectrum spectrum)
    {
        if (!double.IsFinite(spectrum.GradientPercent) || Math.Abs(spectrum.GradientPercent) > 100.0)
            return double.NaN;
        return Math.Abs(spectrum.GradientPercent);
    }

    /// <summary>
    /// Treats values as equal within 1e-9 of the larger one, with a floor of 1. For 50 against
    /// 50.00000004 the tolerance is 5e-8, so the result is 0.
    /// </summary>
    private static int Compare(double left, double right)
    {
        if (!double.IsFinite(left) || !double.IsFinite(right)) return 0;
        double difference = left - right;
        return Math.Abs(difference) <= 1.0e-9 * Math.Max(1.0,
                   Math.Max(left, right)) ? 0 : Math.Sign(difference);
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text. It is used for both cohort keys and source
    /// identities.
    /// </summary>
    private static string Hash(string signature)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(signature))).ToLowerInvariant();

    /// <summary>
    /// Keeps keys with no colon, plus keys whose part before the first colon matches an experiment
    /// name of the given spectra, ignoring case.
    /// </summary>
    public static IReadOnlyDictionary<string, string> MetadataFor(
        IReadOnlyList<Spectrum> spectra,
        IReadOnlyDictionary<string, string> metadata)
    {
        ArgumentNullException.ThrowIfNull(spectra);
        ArgumentNullException.ThrowIfNull(metadata);
        var experiments = spectra.Select(SourceExperimentName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return metadata.Where(pair =>
        {
            int separator = pair.Key.IndexOf(':');
            return separator < 0 || experiments.Contains(pair.Key[..separator]);
        }).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Takes the name from the first of these that works: the acquisition's metadata prefix, the
    /// experiment folder of a Bruker-style path, then the spectrum name before " / ".
    /// </summary>
    public static string SourceExperimentName(Spectrum spectrum)
    {
        ArgumentNullException.ThrowIfNull(spectrum);
        if (!string.IsNullOrWhiteSpace(spectrum.Acquisition?.MetadataPrefix))
            return spectrum.Acquisition.MetadataPrefix;
        string path = spectrum.SourcePath;
        if (!string.IsNullOrWhiteSpace(path))
        {
            string[] components = path.Replace('\\', '/').TrimEnd('/').Split('/');
            // For "x/12/pdata/1/1r" the components end with 12, pdata, 1, 1r, so [^4] gives "12".
            // A trailing slash is trimmed first so it does not shift the indices.
            if (components.Length >= 4 &&
                string.Equals(components[^3], "pdata", StringComparison.OrdinalIgnoreCase) &&
                (string.Equals(components[^1], "1r", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(components[^1], "2rr", StringComparison.OrdinalIgnoreCase)))
            {
                return components[^4];
            }
        }
        int separator = spectrum.Name.IndexOf(" / ", StringComparison.Ordinal);
        return separator < 0 ? spectrum.Name : spectrum.Name[..separator];
    }

    /// <summary>
    /// Matches a leading "(first..last)" index header and captures both bounds.
    /// </summary>
    private static readonly Regex ArrayDeclaration = new(
        @"^\s*\(\s*(\d+)\s*\.\.\s*(\d+)\s*\)",
        RegexOptions.Compiled);

    private sealed record Description(Spectrum Spectrum, string Experiment, string Pulse, JcampParameters Parameters,
        bool HasMetadata, string Key, string SourceKind, string SampleRoot, string AcquisitionPath,
        string ProcessingPath, int? ProcessingNumber, string Classification);

    /// <summary>
    /// Builds one spectrum's grouping facts. The cohort key joins the 2rr set, the classification
    /// and an acquisition fingerprint, so spectra share a cohort only when all three match.
    /// </summary>
    private static Description Describe(Spectrum spectrum, IReadOnlyDictionary<string, string> metadata)
    {
        string source = SourceExperimentName(spectrum);
        string prefix = source + ":";
        // Parameters come from the acquisition when it has them. Otherwise they come from metadata
        // entries prefixed "experiment:", with the prefix removed.
        JcampParameters parameters = JcampParameters.FromValues(spectrum.Acquisition?.Parameters ??
            metadata.Where(pair => pair.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToDictionary(pair => pair.Key[prefix.Length..], pair => pair.Value,
                    StringComparer.OrdinalIgnoreCase));
        string? pulse = parameters.Text("PULPROG")?.Trim();
        string? nucleus = parameters.Text("NUC1")?.Trim();
        string? duration = CanonicalArray(parameters, "D");
        string? pulseTime = CanonicalArray(parameters, "P");
        double? scans = parameters.Scalar("NS");
        // Complete metadata needs a pulse program, a nucleus, valid D and P arrays, a positive
        // whole NS, and an acquisition status other than "missing".
        bool hasMetadata = !string.IsNullOrWhiteSpace(pulse) && !string.IsNullOrWhiteSpace(nucleus)
            && duration != null && pulseTime != null && scans is > 0
            && scans == Math.Truncate(scans.Value)
            && !string.Equals(parameters.Text("AcquisitionStatus"), "missing", StringComparison.OrdinalIgnoreCase);
        // Gives a scalar in round-trip form, or the text with whitespace collapsed. A missing
        // parameter gives an empty string.
        string Value(string name)
            => parameters.Scalar(name)?.ToString("R", Invariant)
               ?? Regex.Replace(parameters.Text(name) ?? "", @"\s+", " ");
        string path = spectrum.SourcePath.Replace('\\', '/');
        // Group 1 is the acquisition folder, group 2 the processing number and group 3 the file
        // kind. These are used only when the acquisition does not supply its own values.
        Match bruker = Regex.Match(path, @"^(.*)/pdata/(\d+)/(1r|2rr)$", RegexOptions.IgnoreCase);
        string sourceKind = spectrum.Acquisition?.SourceKind
            ?? (bruker.Success ? "bruker-" + bruker.Groups[3].Value.ToLowerInvariant() : "legacy-unspecified");
        string acquisitionPath = spectrum.Acquisition?.AcquisitionPath
            ?? (bruker.Success ? bruker.Groups[1].Value : "");
        // The sample root is the parent folder of the acquisition path, or empty when that path
        // has no slash.
        string sampleRoot = spectrum.Acquisition?.SampleRoot
            ?? (acquisitionPath.Contains('/')
                ? acquisitionPath[..acquisitionPath.LastIndexOf('/')]
                : "");
        int? processingNumber = spectrum.Acquisition?.ProcessingNumber
            ?? (bruker.Success ? int.Parse(bruker.Groups[2].Value, Invariant) : null);
        string processingPath = spectrum.Acquisition?.ProcessingPath
            ?? (bruker.Success ? path[..path.LastIndexOf('/')] : "");
        string classification = spectrum.Acquisition?.Classification
            ?? (sourceKind == "bruker-2rr" ? "unclassified-2rr" : "one-dimensional-series");
        // An unclassified 2rr becomes a diffusion candidate only if axis confirmation is possible,
        // confirmed, and backed by non-empty evidence text.
        if (classification == "unclassified-2rr" &&
            spectrum.Acquisition?.CanConfirmDiffusionAxis == true &&
            spectrum.Acquisition.IndirectAxisConfirmed &&
            !string.IsNullOrWhiteSpace(spectrum.Acquisition.IndirectAxisEvidence))
            classification = "diffusion-series-candidate";
        if (spectrum.Acquisition?.RowRole == "processing-padding")
            classification = "processing-padding";
        // A 2rr file forms its own set by path. Other spectra share a set by source kind, sample
        // root and processing number.
        string string2rrSet = sourceKind == "bruker-2rr"
            ? path
            : (sourceKind + "|" + sampleRoot + "|" + processingNumber);
        // Fingerprints the listed acquisition parameters in case-insensitive key order, plus the
        // waveform and pulse-program hashes, so a change in any of them splits cohorts.
        string supportedParameters = string.Join(";", parameters.Values.Keys
            .Where(k => Regex.IsMatch(k, @"^(CPDPRG\d*|(O|BF|SFO|NUC)\d+|L|CNST|VDLIST|VPLIST|VTLIST|VCLIST|FQ\d+LIST|PARMODE|AQSEQ|TEG|GPNAM\d*|PROBHD|PROBID|INSTRUM)$", RegexOptions.IgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase).Select(k => k.ToUpperInvariant() + "=" + Value(k))) +
            "|waveform=" + spectrum.Acquisition?.WaveformEvidence?.Sha256 +
            "|pulseprogram=" + spectrum.Acquisition?.PulseProgramFileSha256;
        JcampParameters processing = JcampParameters.FromValues(spectrum.Acquisition?.ProcessingParameters ?? []);
        // Adds the processing scalars, the point count and the first and last ppm, so spectra
        // processed on different axes do not group together.
        string processingFingerprint = string.Join("/", new[] { "SI", "SF", "SW_p", "OFFSET" }.Select(
            key => processing.Scalar(key)?.ToString("R", Invariant) ?? ""))
            + "/" + spectrum.Ppm.Length + "/" + spectrum.Ppm.FirstOrDefault().ToString("R", Invariant)
            + "/" + spectrum.Ppm.LastOrDefault().ToString("R", Invariant);
        // Without full metadata, the key falls back to the source experiment, so each such
        // experiment forms its own cohort.
        string key = hasMetadata
            ? string.Join("|", pulse!.ToLowerInvariant(), nucleus!.ToUpperInvariant(), duration!, pulseTime!,
            scans!.Value.ToString("R", Invariant), Value("SOLVENT").ToLowerInvariant(), Value("RG"), supportedParameters, processingFingerprint,
                parameters.Scalar("TE").HasValue) : "missing|" + source;
        string identity = string2rrSet + "|" + classification + "|" + key;
        string cohortKey = Hash(identity);
        return new Description(spectrum, source, pulse ?? "desconocido", parameters, hasMetadata,
            cohortKey, sourceKind, sampleRoot, acquisitionPath, processingPath,
            processingNumber, classification);
    }

    /// <summary>
    /// Returns "first:v1,v2,…" in round-trip form, or null when the key is absent, a value is not
    /// finite, or a declared range does not match the value count. For a "(0..2)" header, exactly
    /// three values are needed.
    /// </summary>
    private static string? CanonicalArray(JcampParameters parameters, string key)
    {
        if (!parameters.Values.TryGetValue(key, out string? text)) return null;
        try
        {
            double[] numbers = parameters.Numbers(key);
            if (numbers.Length == 0 || numbers.Any(value => !double.IsFinite(value))) return null;
            Match declared = ArrayDeclaration.Match(text);
            int first = 0;
            if (declared.Success)
            {
                first = int.Parse(declared.Groups[1].Value, Invariant);
                int last = int.Parse(declared.Groups[2].Value, Invariant);
                if (last < first || (long)last - first + 1 != numbers.Length) return null;
            }

            // −0 is written as 0, so a signed zero does not change the cohort key.
            return first.ToString(Invariant) + ":" +
                   string.Join(",", numbers.Select(value =>
                       ((value == 0.0 ? 0.0 : value).ToString("R", Invariant))));
        }
        catch (Exception exception) when (exception is FormatException or OverflowException) { return null; }
    }

    /// <summary>
    /// All formatting uses the invariant culture, so labels and hash inputs do not depend on the
    /// machine's locale.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
}
