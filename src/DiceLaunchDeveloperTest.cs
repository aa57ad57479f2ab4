/*
 * Inspector-driven harness for test throws. LaunchDice turns an angle and speed into a throw
 * velocity. It then either forces every die to one clamped face or throws freely with an optional
 * landing log. ClearDice fades out all dice, and GetDiceStyles fills the style dropdown.
 */
using System.Collections.Generic;
using Syretec;
using Sirenix.OdinInspector;
using UnityEngine;

public class DiceLaunchDeveloperTest : MonoBehaviour
{
	[Header("Launch mode")]
	public bool deterministic = true;

	[Header("-> Deterministic Mode")]
	public int desiredDiceValue = 1;
	public bool tweenToTopAnswerPositionOnLand = false;

	[Header("-> Non-deterministic Mode")]
	public bool logDiceLandingCallbacks = false;

	[Header("Dice")]
	public DiceType diceType = DiceType.D20;

	public DiceSkinId requestedDiceSkin = DiceSkinId.Red;

	public string diceStyle = "";

	public SkillGameSpecialEffect specialEffect;

	[Range(1, 8)] public int numberOfDice = 1;

	[Range(-60, 60)] public float playerThrowAngle;
	[Range(8,50)] public float playerThrowSpeed = 50;
	[Range(-7, 7)] public float horizontalSpawnpointOffset;

	public bool playCriticalVFXAndSFXOnLanding;

	public void LaunchDice()
	{
		// Rotates forward about Y and scales it. Angle 0 and speed 50 give (0, 0, 50).
		Vector3 direction = Quaternion.Euler(0f, playerThrowAngle, 0f) * Vector3.forward * playerThrowSpeed;

		if (deterministic)
		{
			int maxValue = DeterministicDice.GetNumberOfSides(diceType);
			// Keeps the forced face in 1..sides. If GetNumberOfSides reports 20, a request of 25
			// becomes 20 and 0 becomes 1.
			int clampedValue = Mathf.Clamp(desiredDiceValue, 1, maxValue);

			List<(DiceType, int)> dice = new();
			for (int i = 0; i < numberOfDice; i++)
				dice.Add((diceType, clampedValue));

			// The UI is only looked up when tweening is on. Otherwise landOn is passed as null.
			GameUIManager ui = tweenToTopAnswerPositionOnLand ? FindAnyObjectByType<GameUIManager>() : null;

			// The special effect is sent only for D20 throws. Other dice types get 0.
			ObjectLauncherManager.LaunchDiceDeterministic(
				diceRequests: dice,
				specialEffect: diceType == DiceType.D20 ? specialEffect : 0,
				requestedThrowVelocity: direction,
				requestedDiceSkin: requestedDiceSkin,
				fallbackDiceSkin: DiceTextureAddressableService.GlobalFallbackDiceSkinId,
				playCriticalVFXAndSFXOnLanding: playCriticalVFXAndSFXOnLanding,
				landOn: ui != null ? (Vector3?)ui.TopVoteDieRest() : null,
				horizontalSpawnpointOffset: horizontalSpawnpointOffset,
				diceStyle: diceStyle
				);
		} else
		{
			List<DiceType> dice = new();
			for (int i = 0; i < numberOfDice; i++)
				dice.Add(diceType);

			ObjectLauncherManager.LaunchDiceNonDeterministic(
				types: dice,
				specialEffect: diceType == DiceType.D20 ? specialEffect : 0,
				requestedThrowVelocity: direction,
				horizontalSpawnpointOffset: horizontalSpawnpointOffset,
				requestedDiceSkin: requestedDiceSkin,
				fallbackDiceSkin: DiceTextureAddressableService.GlobalFallbackDiceSkinId,
				playCriticalVFXAndSFXOnLanding: playCriticalVFXAndSFXOnLanding,
				onDiceCameToRest: logDiceLandingCallbacks ? (deterministicDice, value) =>
				{
					Debug.Log($"[DiceLaunchDeveloperTest] Die came to rest: {value}");
				} : null,
				diceStyle: diceStyle
				);
		}
	}

	public void ClearDice()
	{
		// Fades all dice over 0.1 seconds before clearing them.
		ObjectLauncherManager.FadeOutAndClearAllDice(0.1f);
	}

	// Lists the dice style options: (None) for no recipe, then each recipe style.
	private static IEnumerable<ValueDropdownItem<string>> GetDiceStyles()
	{
		// The empty value matches diceStyle's default, meaning no style.
		yield return new ValueDropdownItem<string>("(None)", "");
		foreach (string style in DiceStyleRecipe.Styles)
			yield return new ValueDropdownItem<string>(style, style);
	}
}
