using Syretec;

/// <summary>
/// Defense formula + attack-roll verdict math for grid attacks, kept as one
/// pure static class so it is unit-testable without the grid manager or Unity
/// scene wiring.
/// </summary>
public static class GridToHitRules
{
	/// <summary>
	/// Flat defense baseline every target has before its own Speed bonus
	/// (Defense = 6 + Speed).
	/// </summary>
	public const int BaseDefense = 6;

	/// <summary>
	/// Height advantage: attacker at least 3 levels above the target -> +2 attack;
	/// at least 3 levels below -> -2.
	/// </summary>
	public const int HighGroundBonus = 2;

	/// <summary>The combatant's defense: the flat baseline plus its Speed stat bonus.</summary>
	public static int DefenseFor(CombatantModel target)
	{
		// Example: a target with Speed bonus 2 has defense 8.
		return BaseDefense + StatBonusCalculator.ComputeStatBonus(target, CharacterStat.Speed);
	}

	/// <summary>
	/// A step rolls when it is not a heal and has power or a scaling stat.
	/// alwaysHits steps still roll their verdict but skip the to-hit check.
	/// </summary>
	public static bool StepRolls(ActionStep step)
	{
		// Heals never roll, even with power or a scaling stat.
		return step != null && !step.isHeal && (step.power > 0 || step.GetScalingStat().HasValue);
	}

	/// <summary>True if the step goes through the to-hit check (rolled and not alwaysHits).</summary>
	public static bool StepRollsToHit(ActionStep step)
	{
		return StepRolls(step) && !step.alwaysHits;
	}

	/// <summary>Elevation modifier: +<see cref="HighGroundBonus"/>, -<see cref="HighGroundBonus"/> or 0.</summary>
	public static int HeightModifier(int attackerLevel, int targetLevel)
	{
		int delta = attackerLevel - targetLevel;
		if (delta >= 3)
		{
			return HighGroundBonus;
		}

		// The threshold is symmetric: a delta of -3 or lower gives the penalty, -2 through 2 give
		// 0.
		if (-delta >= 3)
		{
			return -HighGroundBonus;
		}

		return 0;
	}

	/// <summary>
	/// d20 verdict vs defense: 1 always misses, 20 always crits;
	/// otherwise hit iff (d20 + attackBonus) >= <paramref name="defense"/>.
	/// </summary>
	public static GridAttackVerdict Evaluate(int d20, int attackBonus, int defense)
	{
		// Out-of-range rolls clamp: anything at or below 1 misses, at or above 20 crits, whatever
		// the bonus.
		if (d20 <= 1)
		{
			return GridAttackVerdict.Miss;
		}

		if (d20 >= 20)
		{
			return GridAttackVerdict.Crit;
		}

		// Meeting defense exactly hits: d20 9 with bonus 2 against defense 11 is a hit.
		return (d20 + attackBonus) < defense ? GridAttackVerdict.Miss : GridAttackVerdict.Hit;
	}

	/// <summary>
	/// Critical damage rule: double the magnitude.
	/// </summary>
	public static int CritMagnitude(int magnitude)
	{
		return magnitude * 2;
	}
}
