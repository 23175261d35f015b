/*
 * Walks a directory tree to find folders that hold numbered experiments, splits each folder's
 * experiments into gradient ramps, and builds one sample configuration per complete ramp, with
 * names taken from the folder path. It also carries peak and reference selections from one ramp to
 * another. Each chosen signal is re-located at the nearest maximum of a target spectrum, labels
 * and indices are checked for clashes, and each move is recorded as a transfer. MapSelections does
 * the re-location, and MergeSelections wraps it with label checks, merging into the target and the
 * transfer log.
 */
using System.Text.RegularExpressions;

namespace PelbeTor.Core;

public sealed class BatchDiscoveryService(IEnumerable<CalibrationProfile>? profiles = null)
{
    private IEnumerable<CalibrationProfile>? _profiles = profiles;
    private readonly BrukerSpectrumService _spectra = new();
    /// <summary>
    /// Drops a leading eight-digit prefix, cuts the name at the first solvent or experiment-kind
    /// token, then splits "letters[-]digits_rest" into project and sample. For example,
    /// "12345678_AB-12_resin3_CDCl3" becomes "AB-12_resin3_CDCl3", then "AB-12_resin3", and yields
    /// ("AB-12", "resin3").
    /// </summary>
    public static (string ProjectName, string SampleName) InferNames(string path)
    {
        string raw = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        string name = System.Text.RegularExpressions.Regex.Replace(raw, "^\\d{8}[_ -]*", "");
        name = System.Text.RegularExpressions.Regex.Split(name, "_(?:CDCL3|CDCl3|D2O|DMSO|DIFF|DOSY)(?:_|$)", RegexOptions.IgnoreCase)[0].Trim('_', ' ');
        Match m = Regex.Match(name, @"^(?<project>[A-Za-z]+-?\d+)[_-](?<sample>.+)$");
        if (m.Success) return (m.Groups["project"].Value, m.Groups["sample"].Value);
        // Without a project prefix, the parent folder becomes the project, unless it is missing or
        // is itself an eight-digit name; in those cases the fixed default name is used.
        string parent = Directory.GetParent(path)?.Name ?? "Proyecto de resinas";
        string project = Regex.IsMatch(parent, "^\\d{8}$") ? "Proyecto de resinas" : parent;
        return (project, name);
    }

    public static Preparation? ParsePreparation(string title, string source) => TitleWeighings.Parse(title, source);

    /// <summary>
    /// Depth-first walk with an explicit stack, checking cancellation once per folder. Throws
    /// DirectoryNotFoundException when root does not exist.
    /// </summary>
    public IReadOnlyList<BatchSample> Discover(string root, int processNumber = 1, CancellationToken ct = default)
    {
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException(root);
        List<BatchSample> samples = [];
        Stack<string> pending = new();
        pending.Push(Path.GetFullPath(root));
        while (pending.TryPop(out string? path))
        {
            ct.ThrowIfCancellationRequested();
            // Reparse points such as links and junctions are skipped, so a link cannot lead the
            // walk back into folders it has already visited.
            string[] subdirectories = Directory.GetDirectories(path)
                .Where(p => (File.GetAttributes(p) & FileAttributes.ReparsePoint) == 0)
                .ToArray();
            // A folder counts as a dataset when any direct child has an integer name and an acqus
            // file; its children are then not walked. Other folders push their subfolders, except
            // hidden ones and "pdata".
            if (subdirectories.Any(p => int.TryParse(Path.GetFileName(p), out _) && File.Exists(Path.Combine(p, "acqus"))))
            {
                IReadOnlyList<NumericExperimentInfo> experiments = _spectra.Discover(path, processNumber, _profiles);
                IReadOnlyList<List<NumericExperimentInfo>> segments = RampDetector.Split(experiments);
                var names = InferNames(path);
                // Only complete ramps become samples. The experiment expression spans the
                // segment's first to last number, for example "10:25".
                foreach (var complete in segments.Where(RampDetector.IsComplete))
                {
                    // The preview experiment is the one with the smallest absolute gradient
                    // percent; GradientPercent is read with "!", so a null value here throws.
                    var preview = complete[0];
                    var configuration = new SampleConfiguration
                    {
                        DataRoot = path, ExperimentExpression = $"{preview.Number}:{complete[^1].Number}",
                        PreviewExperiment = complete.OrderBy(e => Math.Abs(e.GradientPercent!.Value)).First().Number,
                        ProcessNumber = processNumber
                    };
                    // Both calls receive the folder's full experiment list, not just this segment.
                    RampDetector.Describe(configuration, experiments);
                    PreparationService.ReadForRamp(configuration, experiments);
                    samples.Add(new BatchSample { Name = names.SampleName, ProjectName = names.ProjectName, Configuration = configuration });
                }
            }
            else foreach (string next in subdirectories.Where(p => { string n = Path.GetFileName(p); return !n.StartsWith('.') && n != "pdata"; })) pending.Push(next);
        }
        // Sorting by data root and preview experiment makes the result independent of stack order.
        return samples.OrderBy(s => s.DataRoot).ThenBy(s => s.Configuration.PreviewExperiment).ToArray();
    }

    /// <summary>
    /// Matches when the experiment is flagged as diffusion or its pulse program name contains any
    /// listed fragment, ignoring case.
    /// </summary>
    internal static bool IsDiffusion(NumericExperimentInfo e)
        => e.RegisteredDiffusion || System.Text.RegularExpressions.Regex.IsMatch(e.PulseProgram, "steb|diff|dosy|dsteg|ledbpg|stegp", RegexOptions.IgnoreCase);

    /// <summary>
    /// Disabled entries are dropped. Each enabled one is re-placed at the maximum PeakFinder
    /// returns within radius of its old ppm; SpectrumIndex stores that index plus one, so it is
    /// one-based. References get a cloned review marked as needing review and an extraction
    /// re-centred on the new ppm. The target is written only after the clash check passes.
    /// </summary>
    public static void MapSelections(SampleConfiguration source, SampleConfiguration target, SpectrumData spectrum, double radius)
    {
        var peaks = source.Peaks.Where(p => p.Enabled).Select(p =>
        {
            int i = PeakFinder.FindMaximum(spectrum.Ppm, spectrum.Intensity, p.Ppm, radius);
            return new PeakSelection { Label = p.Label, SpectrumIndex = i + 1, Ppm = spectrum.Ppm[i], SummaryMembership = p.SummaryMembership, ResponseBasis = p.ResponseBasis, ResinRole = p.ResinRole };
        }).ToList();
        var references = source.References.Where(p => p.Enabled).Select(p =>
        {
            int i = PeakFinder.FindMaximum(spectrum.Ppm, spectrum.Intensity, p.Ppm, radius);
            var review = p.Review == null ? null : AnalysisRunner.Clone(p.Review);
            if (review != null) review.RequiresReview = true;
            return new ReferenceSelection
            {
                Label = p.Label, SpectrumIndex = i + 1, Ppm = spectrum.Ppm[i], KnownRadiusAngstrom = p.KnownRadiusAngstrom, IsPrimary = p.IsPrimary, Review = review,
                Extraction = p.Extraction is null ? null : p.Extraction with { CenterPpm = spectrum.Ppm[i] }
            };
        }).ToList();
        // Peaks are checked only among peaks and references only among references; a peak landing
        // on a reference's index is caught later by MergeSelections.
        if (peaks.Select(p => p.SpectrumIndex).Distinct().Count() != peaks.Count ||
            references.Select(p => p.SpectrumIndex).Distinct().Count() != references.Count)
            throw new InvalidOperationException("Dos señales coinciden en el mismo máximo; revise el entorno de búsqueda.");
        target.Peaks = peaks;
        target.References = references;
    }

    /// <summary>
    /// Works on a clone of the target, so any thrown check leaves the target unchanged. Enabled
    /// labels must be non-blank and unique, ignoring case and surrounding spaces.
    /// </summary>
    public static void MergeSelections(SampleConfiguration source, SampleConfiguration target, SpectrumData spectrum, double radius)
    {
        static bool InvalidLabels(IEnumerable<PeakSelection> items)
        {
            var labels = items.Where(p => p.Enabled).Select(p => p.Label.Trim()).ToArray();
            return labels.Any(string.IsNullOrWhiteSpace) || labels.Distinct(StringComparer.OrdinalIgnoreCase).Count() != labels.Length;
        }
        if (InvalidLabels(source.Peaks) || InvalidLabels(source.References))
            throw new InvalidOperationException("Las etiquetas activas deben ser únicas y no estar vacías antes de propagar.");
        var mapped = new SampleConfiguration();
        MapSelections(source, mapped, spectrum, radius);
        var candidate = AnalysisRunner.Clone(target);
        foreach (var peak in mapped.Peaks)
        {
            peak.Label = peak.Label.Trim();
            // A missing summary membership or an "unreviewed" role is inherited from the target
            // peak at the same index; SingleOrDefault throws if the target has two peaks there.
            peak.SummaryMembership ??= candidate.Peaks.SingleOrDefault(p => p.SpectrumIndex == peak.SpectrumIndex)?.SummaryMembership;
            if (peak.ResinRole == "unreviewed")
                peak.ResinRole = candidate.Peaks.SingleOrDefault(p => p.SpectrumIndex == peak.SpectrumIndex)?.ResinRole ?? "unreviewed";
            // An incoming peak replaces target peaks with the same trimmed label, ignoring case;
            // target peaks with other labels are kept.
            candidate.Peaks.RemoveAll(p => string.Equals(p.Label.Trim(), peak.Label, StringComparison.OrdinalIgnoreCase));
            candidate.Peaks.Add(peak);
        }
        // When any incoming reference is primary, retained references lose the flag so the
        // incoming one takes over.
        if (mapped.References.Any(r => r.IsPrimary)) foreach (var retained in candidate.References) retained.IsPrimary = false;
        foreach (var reference in mapped.References)
        {
            reference.Label = reference.Label.Trim();
            candidate.References.RemoveAll(p => string.Equals(p.Label.Trim(), reference.Label, StringComparison.OrdinalIgnoreCase));
            candidate.References.Add(reference);
        }
        // Checks enabled peaks and references together, so a signal and a reference cannot share a
        // maximum after merging.
        var active = candidate.Peaks.Where(p => p.Enabled).Concat<PeakSelection>(candidate.References.Where(p => p.Enabled)).ToArray();
        if (InvalidLabels(candidate.Peaks) || InvalidLabels(candidate.References))
            throw new InvalidOperationException("Hay etiquetas activas duplicadas o vacías en la rampa de destino.");
        if (active.Select(p => p.SpectrumIndex).Distinct().Count() != active.Length)
            throw new InvalidOperationException("Dos señales o una señal y su referencia coinciden en el mismo máximo; revise la asignación.");
        // Each mapped selection must sit on a positive interior point that is not lower than
        // either neighbour; otherwise the merge stops with that label.
        foreach (var peak in mapped.Peaks.Concat<PeakSelection>(mapped.References))
        {
            int i = peak.SpectrumIndex - 1;
            if (spectrum.Intensity[i] <= 0 || i <= 0 || i >= spectrum.Intensity.Length - 1 ||
                spectrum.Intensity[i] < spectrum.Intensity[i - 1] || spectrum.Intensity[i] < spectrum.Intensity[i + 1])
                throw new InvalidOperationException(peak.Label + ": no hay un máximo positivo interior al entorno. Revise el pico o amplíe la búsqueda.");
            // The old ppm for the transfer record comes from the source entry with the same
            // trimmed label.
            PeakSelection previous = peak is ReferenceSelection ? source.References.First(p => p.Label.Trim() == peak.Label) : source.Peaks.First(p => p.Label.Trim() == peak.Label);
            candidate.SelectionTransfers.Add(new SelectionTransfer(DateTimeOffset.UtcNow, source.DataRoot, source.ExperimentExpression, peak.Label,
                peak is ReferenceSelection, previous.Ppm, peak.Ppm, peak.SpectrumIndex, spectrum.ExperimentNumber, radius));
        }
        target.Peaks = candidate.Peaks; target.References = candidate.References; target.SelectionTransfers = candidate.SelectionTransfers;
    }
}
