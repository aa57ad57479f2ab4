/*
 * Enumerations that describe random events: the kind of effect, how long it lasts, its environment
 * and overlay, the vote target, a Replace-or-Drop miss policy, and a spectacle.
 */
using UnityEngine;

namespace Syretec
{
	public enum RandomEventEffectType
	{
		RemoveLetters,
		RequireWord,
		MaxWords,
		Uppercase,
		EndWithQuestion,
		HonorRule,
		VoteBonus,
		ForceRoll,
		LoseIfWinnerHasWord,
		ResetScores,
		SkipTurns,
		Traitor,
		RenameEveryone,
		TintCharacters,
		ScaleCharacters,
		SceneOverlay,
		SpawnCharacters,
		ChangeScene,
		Spectacle,
		NarratorLanguage,
		ForbidWord
	}

	public enum RandomEventLifetime
	{
		NextRound,
		Quest,
		Scene
	}

	public enum RandomEventEnvironment
	{
		Underworld,
		Tavern,
		CaveInterior
	}

	public enum RandomEventOverlay
	{
		Fire,
		Lava,
		Truck,
		Chickens
	}

	public enum RandomEventVoteTarget
	{
		LastPlace,
		FirstPlace,
		WordInAnswer,
		ActiveTarget,
		ThreatenerVotingAgainst,
		Host
	}

	public enum RandomEventMissPolicy
	{
		Replace,
		Drop
	}

	/// <summary>
	/// This enum has a single member, so SixSeven is also its default value, 0.
	/// </summary>
	public enum RandomEventSpectacle
	{
		SixSeven
	}
}
