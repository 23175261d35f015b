namespace DraleVel.Models;

/// <summary>
/// A named value written to a ROM target: a single number or (with an
/// element count above one) an array of numbers.
/// </summary>
public class AnomiexDataRecord
{
	public required String Name { get; set; }
	public required String RomTarget { get; set; }
	public Boolean Disabled { get; set; }
	/// <summary>
	/// Both default to 1, so an unset record is one value of size 1.
	/// </summary>
	public Int32 ElementSize { get; set; } = 1;
	public Int32 ElementCount { get; set; } = 1;
}
