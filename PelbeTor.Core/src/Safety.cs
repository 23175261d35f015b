/*
 * Holds a user-entered, confirmed per-experiment list of gradient strengths or b-values and turns
 * it into b-values for a sample. Parse reads text into points, Fingerprint hashes the whole input,
 * and ValidateAndGetB checks the list against the calibration profile, data folder and experiment
 * selection before converting values. Every failed check throws InvalidOperationException instead
 * of returning partial results.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelbeTor.Core;

// User-confirmed, explicit numeric b-values. Never guesses semantics.
public sealed class GradientInput
{
    /// <summary>
    /// A Mode of "bValues" means each value is b itself; any other mode means a gradient in Unit. A
    /// null ConfirmedUtc counts as unconfirmed.
    /// </summary>
    public string Mode { get; set; } = "gradientList"; public string Unit { get; set; } = "T/m"; public string DataRoot { get; set; } = ""; public string Source { get; set; } = ""; public DateTimeOffset? ConfirmedUtc { get; set; }
    public List<GradientInputPoint> Points { get; set; } = [];
    /// <summary>
    /// Hashes every serialized field, so changing Source, DataRoot or ConfirmedUtc changes the
    /// fingerprint too.
    /// </summary>
    public static string Fingerprint(GradientInput? input) => input is null ? "none" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(input, JsonDefaults.Options))));
    public static List<GradientInputPoint> Parse(string text)
    {
        var output = new List<GradientInputPoint>(); foreach (var raw in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Each line needs exactly two fields separated by ';' or TAB. Commas become dots, so
            // "3;1,5" parses as 1.5, but "3;1,234.5" becomes "1.234.5" and fails. One bad line
            // rejects the whole text.
            var parts = raw.Split([';', '\t']); if (parts.Length != 2 || !int.TryParse(parts[0].Trim(), out int number) || number <= 0 || !double.TryParse(parts[1].Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value)) throw new InvalidOperationException("Use one experiment;value per line (or TAB), with an explicit unit. No header or thousands separators.");
            output.Add(new() { ExperimentNumber = number, Value = value });
        }
        if (output.Count == 0 || output.Select(p => p.ExperimentNumber).Distinct().Count() != output.Count) throw new InvalidOperationException("The list is empty or contains duplicate experiment numbers.");
        return output;
    }
    // One list is valid only for a complete set of true measured acquisitions and
    // their own calibration. It must not be reused as another sample/ramp's b.
    public double[] ValidateAndGetB(CalibrationProfile profile, SampleConfiguration sample, IReadOnlyList<NumericExperimentInfo> acquisitions)
    {
        profile.Validate();
        if (!profile.UsesExplicitInputs || Mode != profile.AbsoluteInputMode || string.IsNullOrWhiteSpace(Source) || ConfirmedUtc is null) throw new InvalidOperationException("Confirm a sourced encoding list for the active calibration mode and EACH ramp.");
        // Both paths are resolved to full form and trailing separators trimmed, then compared
        // case-insensitively.
        if (string.IsNullOrWhiteSpace(DataRoot) || !Path.GetFullPath(DataRoot).TrimEnd('\\', '/').Equals(Path.GetFullPath(sample.DataRoot).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The encoding list belongs to another data folder. Re-enter/review it for this ramp.");
        int[] numbers = ExperimentExpression.Parse(sample.ExperimentExpression);
        // Points, selected experiment numbers and acquisition numbers must all be the same set,
        // compared after sorting.
        if (Points is null || Points.Any(p => p is null) || Points.Count != numbers.Length || !Points.Select(p => p.ExperimentNumber).Order().SequenceEqual(numbers.Order()) || !acquisitions.Select(a => a.Number).Order().SequenceEqual(numbers.Order())) throw new InvalidOperationException("Encoding list must contain each selected experiment exactly once, without extras.");
        // s/mm² is scaled by 1e6 to s/m². Gradients use the conversion of one unit as a linear
        // factor.
        double unitFactor = Mode == "bValues" ? Unit switch { "s/m²" => 1, "s/mm²" => 1e6, _ => throw new InvalidOperationException("Use s/m² or s/mm² for b.") } : CalibrationProfile.ConvertGradient(1, Unit);
        var values = Points.ToDictionary(p => p.ExperimentNumber, p => p.Value);
        var b = acquisitions.Select(e =>
        {
            profile.ValidateAcquisition(e);
            double value = values[e.Number] * unitFactor;
            // Gradients may be negative; only b entered directly must be nonnegative.
            if (!double.IsFinite(value) || (Mode == "bValues" && value < 0)) throw new InvalidOperationException("b must be finite and nonnegative; gradients may be signed.");
            return Mode == "bValues" ? value : profile.BValue(e, value);
        }).ToArray();
        // Example: b = {0, 5e8, 1e9} passes, while {0, 1e9, 1e9} has only two distinct values and
        // is rejected.
        if (b.Any(v => !double.IsFinite(v) || v < 0) || b.Distinct().Count() < 3 || b.Max() <= 0) throw new InvalidOperationException("At least three distinct finite b values and a positive maximum are required.");
        return b;
    }
}
public sealed class GradientInputPoint { public int ExperimentNumber { get; set; } public double Value { get; set; } }
