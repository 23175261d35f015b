/*
 * Positional record pairing a workspace state with a review flag, warning strings and raw JSON
 * snapshots.
 */
namespace PelbeTor.Desktop.Interchange;

public sealed record ExchangeImportResult(
    WorkspaceState State,
    bool RequiresReview,
    string[] Warnings,
    System.Text.Json.JsonElement ResultSnapshots);
