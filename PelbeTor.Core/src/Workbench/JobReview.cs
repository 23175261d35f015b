namespace PelbeTor.Core;

/// <summary>
/// A workbench job kept together with the result it produced, so a stored review names the exact
/// input its numbers came from.
/// </summary>
public sealed record JobReview<TJob, TResult>(TJob Job, TResult Result);
