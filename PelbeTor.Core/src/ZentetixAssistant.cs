/*
 * Declares two asynchronous contracts for report figures: one prepares map figures for a list of
 * batch entries into a folder, and the other prepares one entry.
 */
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.Core;

public interface IReportMapFigureProvider
{
    Task<ReportMapPreparation[]> PrepareReportMapsAsync(IReadOnlyList<BatchReportEntry> entries, ReportMapOptions options, string language, string folder, IProgress<string>? progress, CancellationToken ct);
}

public interface IZentetixReportFigureProvider
{
    Task<ZentetixReportPreparation> PrepareAsync(BatchReportEntry entry, string language, IProgress<string>? progress, CancellationToken ct);
}
