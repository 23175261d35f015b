namespace PelbeTor.Continuum.Scientific;

/// <summary>
/// One method's predictive fit: its held-out squared errors per fold, their
/// sum when one could be formed, and a status describing the outcome.
/// </summary>
public sealed record PredictiveCandidate(string Method, double? Lambda,
 double[] FoldErrors, double? ErrorSum, string Status);
