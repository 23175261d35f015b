/*
 * Holds an AI entry's id, two rates, eight magic and four ability slots.
 */
namespace DraleVel.Models;

public class AiRecord
{
	public Int32 AiId { get; set; }
	public Int32 MagicRate { get; set; }
	public Int32 AbilityRate { get; set; }
	public Int32[] Magic { get; set; } = new Int32[8];
	public Int32[] Ability { get; set; } = new Int32[4];
}
