/*
 * Enumerations for room rules: trigger kinds, condition kinds that test variables or memory marks,
 * and the action kinds a rule can run.
 */
using UnityEngine;
using Sirenix.OdinInspector;

namespace Syretec
{
	public enum RoomTriggerKind
	{
		RoomEnter,
		Interact,
		ObjectOpened,
		ItemPickedUp,
		SkillCheckPassed,
		SkillCheckFailed,
		CombatEnded,
		DialogueChoice,
		ChoiceRoundResolved
	}

	public enum RoomConditionKind
	{
		VarEquals,
		VarAtLeast,
		MemoryMarked,
		MemoryNotMarked
	}

	public enum RoomActionKind
	{
		SayLine,
		ShowPrompt,
		SetVar,
		AddVar,
		MarkMemory,
		UnmarkMemory,
		RevealObject,
		OpenObject,
		UnlockObject,
		RemoveObject,
		StartCombat,
		GrantItem,
		GiveGold,
		ApplyEffects,
		StartChoiceRound
	}
}
