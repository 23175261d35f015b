using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelbeTor.Core;

/// <summary>
/// Reads what the pinned pulse program and acquisition parameters say about the diffusion
/// encoding of a 2rr, and resolves reviewed declarations only against the exact pinned source.
/// Nothing here derives b values; it only decides which evidence is coherent.
/// </summary>
public static class Bruker2DEncodingFirewall
{
    const string FingerprintProtocol = "bruker-2rr-source-fingerprint-v1";
    const int MaximumReferences = 16;

    static string PulseSource(Dictionary<string, byte[]> bytes) =>
        bytes.TryGetValue("pulseprogram", out var source) ? TextEncoding.Decode(source, false) : "";

    /// <summary>Pulse-program lines without their ";" comments.</summary>
    static IEnumerable<string> CodeLines(string source) =>
        source.Split('\n').Select(line => line.Split(';', 2)[0]).Where(line => line.Trim().Length > 0);

    /// <summary>Local shape files that the pulse program names (for example "SMSQ10.100" or a .prd file).</summary>
    public static IEnumerable<string> ReferencedShapePaths(Dictionary<string, byte[]> bytes) =>
        Regex.Matches(PulseSource(bytes), "\"(?<name>[A-Za-z0-9_.\\-]+\\.(?:prd|shape|gp|rf))\"", RegexOptions.CultureInvariant)
            .Select(m => m.Groups["name"].Value).Distinct(StringComparer.OrdinalIgnoreCase).Take(MaximumReferences).ToArray();

    /// <summary>Files that rampN() definitions read from the experiment directory, as written.</summary>
    public static IEnumerable<string> ReferencedRampPaths(Dictionary<string, byte[]> bytes) =>
        Regex.Matches(string.Join("\n", CodeLines(PulseSource(bytes))), "\\bramp\\d*\\s*\\(\\s*\"?(?<path>[^\")\\s]+)\"?\\s*\\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            .Select(m => m.Groups["path"].Value).Distinct(StringComparer.Ordinal).Take(MaximumReferences).ToArray();

    /// <summary>
    /// "active" when the pulse program reads the per-increment list, "inactive" when a complete,
    /// unconditional program never reads it, and "unresolved" when includes, conditionals or a
    /// missing program leave that open.
    /// </summary>
    public static string RowParameterUsage(string pulseSource, string listName, string declaredValue)
    {
        if (string.IsNullOrWhiteSpace(pulseSource)) return "unresolved";
        var code = string.Join("\n", CodeLines(pulseSource));
        var name = listName.ToUpperInvariant();
        var token = name switch
        {
            "VDLIST" => "vd", "VPLIST" => "vp", "VTLIST" => "vt", "VCLIST" => "vc",
            _ when Regex.Match(name, "^FQ(\\d)LIST$") is { Success: true } fq => "fq" + fq.Groups[1].Value,
            _ => ""
        };
        bool used = Regex.IsMatch(code, "\\b" + Regex.Escape(listName) + "\\b", RegexOptions.IgnoreCase)
            || token.Length > 0 && Regex.IsMatch(code, "\\b" + token + "(?:\\b|\\[|\\.|\\*)", RegexOptions.IgnoreCase)
            || declaredValue.Trim().Length > 2 && code.Contains("\"" + declaredValue.Trim() + "\"", StringComparison.OrdinalIgnoreCase);
        if (used) return "active";
        return Regex.IsMatch(code, "^\\s*#\\s*(?:include|if|ifdef|ifndef)\\b", RegexOptions.Multiline | RegexOptions.IgnoreCase) ? "unresolved" : "inactive";
    }

    /// <summary>
    /// The diffusion gradient is the gpN the pulse program scales by the gradient list (a "diff"
    /// or ramp multiplier on its line), or the only gpN it uses. Acquisition and processed UUIDs
    /// must name the same acquisition.
    /// </summary>
    public static Bruker2DEncodingCoherence Assess(Dictionary<string, byte[]> bytes, Bruker2DMetadata metadata,
        List<Bruker2DIssue> issues, Bruker2DReview review)
    {
        var acqu = BrukerJcampReader.Parse(bytes.TryGetValue("acqus", out var a) ? Encoding.Latin1.GetString(a) : "");
        var procs = BrukerJcampReader.Parse(bytes.TryGetValue("pdata/" + metadata.ProcessNumber.ToString(CultureInfo.InvariantCulture) + "/procs", out var p)
            ? Encoding.Latin1.GetString(p) : "");
        var lines = CodeLines(PulseSource(bytes)).ToArray();
        var used = lines.SelectMany(l => Regex.Matches(l, "\\bgp(?<i>\\d+)\\b", RegexOptions.IgnoreCase).Select(m => int.Parse(m.Groups["i"].Value, CultureInfo.InvariantCulture)))
            .Distinct().OrderBy(i => i).ToArray();
        var scaled = lines.Where(l => Regex.IsMatch(l, "diff|ramp|\\bgr\\b|\\*\\s*gl", RegexOptions.IgnoreCase))
            .SelectMany(l => Regex.Matches(l, "\\bgp(?<i>\\d+)\\b", RegexOptions.IgnoreCase).Select(m => int.Parse(m.Groups["i"].Value, CultureInfo.InvariantCulture)))
            .Distinct().ToArray();
        int? active = scaled.Length == 1 ? scaled[0] : scaled.Length == 0 && used.Length == 1 ? used[0] : null;
        var summary = new List<string>();
        if (active is null)
        {
            summary.Add(used.Length == 0 ? "No gpN gradient is named in the pulse program." : "Several gradients could carry the diffusion encoding: gp" + string.Join(", gp", used) + ".");
            issues.Add(new("UNRESOLVED_DIFFUSION_GRADIENT", Bruker2DIssueSeverity.Warning, Bruker2DIssueScope.Calculate,
                "El programa de pulsos no identifica un único gradiente de difusión; la forma y el porcentaje no se atribuyen.",
                "The pulse program does not identify a single diffusion gradient; shape and percentage are not attributed.", "pulseprogram"));
        }
        else summary.Add("Diffusion gradient gp" + active.Value.ToString(CultureInfo.InvariantCulture) + " (" + acqu.GetString("GPNAM" + active.Value, "unnamed shape") + ").");
        double? percent = active is int index && acqu.Contains("GPZ") ? At(acqu.GetDoubleArray("GPZ"), index) : null;
        var shapeName = active is int s ? acqu.GetString("GPNAM" + s, "") : "";
        var shapePath = ReferencedShapePaths(bytes).FirstOrDefault(n => n.Equals(shapeName, StringComparison.OrdinalIgnoreCase)) ?? "";
        var rampPath = ReferencedRampPaths(bytes).FirstOrDefault() ?? "";
        var current = acqu.GetString("UUID", "");
        var processed = procs.GetString("UUID", "");
        var consistency = current.Length == 0 || processed.Length == 0 ? BrukerEncodingEvidenceState.Unknown
            : string.Equals(current, processed, StringComparison.OrdinalIgnoreCase) ? BrukerEncodingEvidenceState.Coherent : BrukerEncodingEvidenceState.Conflict;
        if (consistency == BrukerEncodingEvidenceState.Conflict)
            issues.Add(new("ACQUISITION_PROCESSING_UUID_CONFLICT", Bruker2DIssueSeverity.Error, Bruker2DIssueScope.Calculate,
                "El procesado pertenece a otra adquisición (UUID distinto); no se asocian sus filas a estos gradientes.",
                "The processed data belongs to another acquisition (different UUID); its rows are not associated with these gradients.", "acqus/UUID"));
        var shapeState = review.ExplicitBValuesSi is not null ? BrukerEncodingEvidenceState.NotRequired
            : shapeName.Length == 0 ? BrukerEncodingEvidenceState.Unknown
            : shapePath.Length > 0 && bytes.ContainsKey(shapePath) ? BrukerEncodingEvidenceState.Known : BrukerEncodingEvidenceState.Unknown;
        return new Bruker2DEncodingCoherence
        {
            ActiveGradientIndex = active, RampPath = rampPath, ShapePath = shapePath, ShapeState = shapeState, ConsistencyState = consistency,
            GradientZPercent = percent, ProcessedAcquisitionUuid = processed, CurrentAcquisitionUuid = current,
            Summary = string.Join(" ", summary)
        };
    }

    static double? At(double[] values, int index) => index >= 0 && index < values.Length && double.IsFinite(values[index]) ? values[index] : null;

    /// <summary>
    /// SHA-256 over the protocol, the pdata number and every pinned file (path, presence, length,
    /// digest) in ordinal order. The absolute folder is left out so a moved copy keeps its identity.
    /// </summary>
    public static string SourceFingerprint(string root, int processNumber, List<Bruker2DInputPin> pins) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            Protocol = FingerprintProtocol, processNumber,
            Pins = pins.OrderBy(pin => pin.RelativePath, StringComparer.Ordinal).ToArray()
        })));

    /// <summary>
    /// A reviewed resolution marks the Calculate errors it names as resolved, but only when it was
    /// made for this exact pinned source and every path it cites is pinned and present.
    /// </summary>
    public static void ApplyResolution(Bruker2DReview review, string fingerprint, List<Bruker2DInputPin> pins, List<Bruker2DIssue> issues)
    {
        if (review.EncodingResolution is not { } resolution) return;
        bool valid = resolution.Schema == "bruker-2rr-encoding-resolution-v1" && resolution.SourceFingerprint == fingerprint
            && !string.IsNullOrWhiteSpace(resolution.Reviewer) && !string.IsNullOrWhiteSpace(resolution.Model)
            && !string.IsNullOrWhiteSpace(resolution.Evidence) && resolution.ResolvedIssueCodes.Count > 0
            && resolution.SourcePaths.All(path => pins.Any(pin => pin.Exists && pin.RelativePath.Equals(path, StringComparison.OrdinalIgnoreCase)));
        if (!valid)
        {
            issues.Add(new("STALE_OR_INCOMPLETE_ENCODING_RESOLUTION", Bruker2DIssueSeverity.Error, Bruker2DIssueScope.Calculate,
                "La resolución revisada no corresponde a esta fuente exacta o le faltan revisor, modelo, evidencia o archivos citados.",
                "The reviewed resolution does not belong to this exact source or lacks reviewer, model, evidence or cited files.", "review/EncodingResolution", true));
            return;
        }
        for (int i = 0; i < issues.Count; i++)
            if (issues[i].Scope == Bruker2DIssueScope.Calculate && issues[i].Severity == Bruker2DIssueSeverity.Error && !issues[i].Resolved
                && resolution.ResolvedIssueCodes.Contains(issues[i].Code, StringComparer.Ordinal))
                issues[i] = issues[i] with { Resolved = true, ResolutionEvidence = resolution.Reviewer + " · " + resolution.Model + " · " + resolution.Evidence };
    }
}
