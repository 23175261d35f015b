namespace DraleVel.ViewModels;

/// <summary>One selectable meaning for a dialogue marker value.</summary>
public sealed record DialogueOptionViewModel(string Name, int Value);
