/*
 * Sixteen skills, implicitly numbered from 0 (Strength) to 15 (Survival).
 */
namespace Syretec
{
	public enum Skill
	{
		Strength,
		Speed,
		Wisdom,
		Charisma,
		Perception,
		Stealth,
		Thievery,
		Lockpicking,
		Acrobatics,
		Persuasion,
		Deception,
		Intimidation,
		Performance,
		Investigation,
		Nature,
		Survival
	}
}
