using System.Runtime.CompilerServices;

namespace PelbeTor.Core;

/// <summary>Low-level request evidence that is independent of the reference factor.</summary>
public static class ReferenceRequestDiagnostics
{
    /// <summary>True only when propagation blocked the request for a reviewed duplicate assignment.</summary>
    public static bool IsDuplicateReferenceMapping(SampleConfiguration sample) =>
        sample.SelectionMappingError.Length > 0 && sample.ReferenceAssignmentErrors.Values.Any(
            reason => !string.IsNullOrWhiteSpace(reason) &&
                      string.Equals(sample.SelectionMappingError,
                          "Propagation not applied: " + reason, StringComparison.Ordinal));
}
