namespace PelbeTor.Core;

/// <summary>
/// The assistant input and findings to consult before deciding what to tell
/// the user, plus an optional ppm to focus on.
/// </summary>
public sealed record ProactiveAdvicePlan(AssistantInput Input,HelpFinding[] Findings,double? FocusPpm);
