namespace PelbeTor.SharedUI;

using PelbeTor.Core;

/// <summary>What the station window shows of the current study: a title and named facts.</summary>
public sealed record RalvinoStationScientificContext(string Title, Dictionary<string, string> Facts);

/// <summary>A prepared station plan as the window shows it; <see cref="Payload"/> is the program's
/// own plan object, handed back unchanged on execution.</summary>
public sealed record RalvinoStationUiPlan(string SourceContextSha256, string Summary, string OutputDirectory, bool CanExecute,
    IReadOnlyList<string> ValidationIssues, object Payload, string ReviewConfigurationJson);

/// <summary>The calls through which a station window reaches its program: state, context and the
/// prepare/execute steps.</summary>
public sealed class RalvinoStationUiHost
{
    public Func<bool> IsBusy { get; init; } = () => false;
    public Func<RalvinoStationScientificContext> ScientificContext { get; init; } = () => new("", new());
    public Func<string> ContextSha256 { get; init; } = () => "";
    public Func<SpectrumData?> Spectrum { get; init; } = () => null;
    public Func<string, CancellationToken, Task<RalvinoStationUiPlan>>? PrepareAsync { get; init; }
    public Func<RalvinoStationUiPlan, IProgress<string>, CancellationToken, Task<string>>? ExecuteAsync { get; init; }
}
