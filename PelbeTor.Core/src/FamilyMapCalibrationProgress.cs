/*
 * Immutable value pairing a stage label with counts of completed and total columns.
 */
namespace PelbeTor.Core;

public sealed record FamilyMapCalibrationProgress(string Stage, int CompletedColumns, int TotalColumns);
