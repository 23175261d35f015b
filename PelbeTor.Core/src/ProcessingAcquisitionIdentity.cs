/*
 * Builds a normalized identity from an acquired-data root, a parsed set of experiment numbers and
 * a positive process number. Create validates the inputs and canonicalizes the root before the
 * private constructor derives a combined key. OverlapsAcquisitions reports whether two identities
 * share a canonical root and at least one experiment, ignoring process numbers.
 */
namespace PelbeTor.Core;

/// <summary>
/// Exact acquired-dataset authority composed from one canonical data root and
/// one nonoverlapping pdata process. The experiment expression is evidence and
/// the process number is a namespace key, but neither restricts reconstruction.
/// </summary>
public sealed class ProcessingAcquisitionIdentity
{
    private readonly int[] experiments;

    private ProcessingAcquisitionIdentity(string root, int[] experiments, int processNumber)
    {
        DataRoot = root;
        this.experiments = experiments.ToArray();
        Experiments = Array.AsReadOnly(this.experiments);
        ProcessNumber = processNumber;
        // Joins the root, the invariant-culture process number and the comma-joined experiments;
        // for example, root C:\DATA, process 1 and experiments 3 and 5 give "C:\DATA|1|3,5".
        ProcessingKey = DataRoot + "|" + ProcessNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + string.Join(',', this.experiments);
    }
    public string DataRoot { get; }
    public int ProcessNumber { get; }
    public System.Collections.ObjectModel.ReadOnlyCollection<int> Experiments { get; }
    public string ProcessingKey { get; }

    public static ProcessingAcquisitionIdentity Create(string dataRoot, string experimentExpression, int processNumber)
    {
        if (string.IsNullOrWhiteSpace(dataRoot)) throw new ArgumentException("An acquired-data root is required.", nameof(dataRoot));
        if (processNumber <= 0) throw new ArgumentOutOfRangeException(nameof(processNumber), "A positive pdata process number is required.");
        // Trimming, converting forward slashes to backslashes, dropping a trailing separator and
        // uppercasing let differently spelled roots match under the ordinal comparison in
        // OverlapsAcquisitions.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot.Trim()).Replace('/', '\\')).ToUpperInvariant();
        return new(root, ExperimentExpression.Parse(experimentExpression), processNumber);
    }
    public bool OverlapsAcquisitions(ProcessingAcquisitionIdentity other)
    {
        ArgumentNullException.ThrowIfNull(other);
        if (!string.Equals(DataRoot, other.DataRoot, StringComparison.Ordinal)) return false;
        // This two-pointer walk advances the side with the smaller value and finds a shared value
        // only when both arrays are ascending; for example, [1,3,5] against [2,3] advances left,
        // then right, then matches 3.
        int leftIndex = 0, rightIndex = 0;
        while (leftIndex < experiments.Length && rightIndex < other.experiments.Length)
        {
            int comparison = experiments[leftIndex].CompareTo(other.experiments[rightIndex]);
            if (comparison == 0) return true;
            if (comparison < 0) leftIndex++; else rightIndex++;
        }
        return false;
    }
}
