namespace PelbeTor.Core;

/// <summary>One training/reserved row split for a holdout fold.</summary>
public sealed record WorkbenchHoldoutReservation(int Fold, int[] TrainingRows, int[] ReservedRows, string Evidence);
