namespace DraleVel.ViewModels;

/// <summary>One dialogue script-engine routine, as shown in the dialog item's routine picker.</summary>
/// <param name="Name">Script-engine routine name.</param>
/// <param name="Description">One-line human description.</param>
/// <param name="BankAddr">Script-engine routine address.</param>
public sealed record DialogueRoutineOptionViewModel(string Name, string Description, int BankAddr);
