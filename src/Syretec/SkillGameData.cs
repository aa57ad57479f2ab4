/*
 * Minigame types and special effects for skill games, each implicitly numbered from 0.
 */
using UnityEngine;
namespace Syretec
{
	public enum SkillGameType
	{
		Random,
		Dice,
		Dart
	}

	public enum SkillGameSpecialEffect
	{
		Normal,
		LuckyDice,
		TerribleDice,
		DartBullseye
	}
}
