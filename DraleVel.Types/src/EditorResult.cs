/*
 * Carries an editor's exit back to the host: Completed holds only for Saved or SavedAndApplied,
 * and Outcome defaults to Cancelled.
 */
using System;
using System.Collections.Generic;

namespace DraleVel.Types;

public sealed class EditorResult
{
    public bool Completed => Outcome is AcceptedResult.Saved or AcceptedResult.SavedAndApplied;
    public byte[]? Rom { get; init; }
    public AcceptedResult Outcome { get; init; } = AcceptedResult.Cancelled;
    public IReadOnlyList<string> SavedTargetNames { get; init; } = Array.Empty<string>();
    public EditorExitRequest? ExitAction { get; init; }
}
