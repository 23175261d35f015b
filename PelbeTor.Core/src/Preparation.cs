namespace PelbeTor.Core;

/// <summary>A user's maximum asserted solute for one tube, independent of later solvent changes.</summary>
public sealed record Preparation(double SoluteMg, double TotalMg, string Title, string Source);
