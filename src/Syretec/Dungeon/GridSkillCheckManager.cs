using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Shared helper for skillcheck-driven interactions.
namespace Syretec.Dungeon {
public static class GridSkillCheckManager {
	/// Rolls the d20 once, applies the modifier, compares to dc.
	public static SkillCheckResult Resolve(
			Player player,
			Skill skill,
			int dc,
			bool advantage,
			IReadOnlyList<int> riggedFaces = null) {
		return Resolve(SkillCheckUtils.GetSkillModifier(player, skill), skill, dc, advantage, riggedFaces);
	}

	/// Rolls the d20 once against an explicit modifier.
	/// riggedFaces: optional authored outcome list; when it yields a
	/// face, that face replaces the random roll.
	public static SkillCheckResult Resolve(
			int modifier,
			Skill skill,
			int dc,
			bool advantage,
			IReadOnlyList<int> riggedFaces = null) {
		// A rigged roll is authored, not random -- advantage would
		// only muddy it.
		int? rigged = SkillCheckUtils.RollRiggedD20(riggedFaces);
		// Clearing advantage here also records false in the result, so the banner never shows
		// advantage on an authored face.
		if (rigged.HasValue) advantage = false;
		// Any face returned by the rigged list is used as-is, with no clamp to the 1..20 range.
		int raw = rigged ?? SkillCheckUtils.RollD20(advantage);
		int total = raw + modifier;
		// Both the natural roll and the total are passed, so the success rule can look at the
		// natural face as well as the total.
		bool success = SkillCheckUtils.IsSuccess(raw, total, dc);
		return new SkillCheckResult(skill, dc, modifier, raw, total, success, advantage);
	}

	/// Shows the rich numeric banner.
	public static void Present(
			GridCharacterVisual target,
			SkillCheckResult result,
			WorldSpaceSkillCheckBanner.DisplayStyle style = WorldSpaceSkillCheckBanner.DisplayStyle.Normal,
			WorldSpaceSkillCheckBanner.ResultMode mode = WorldSpaceSkillCheckBanner.ResultMode.PassFail,
			Action onPresentationComplete = null,
			Action onResultShown = null,
			bool instant = false) {
		GridSkillCheckBannerService.Present(
			target, result, style, mode, onPresentationComplete, onResultShown, instant);
	}

	/// Resolve + present in one call. Use this for the generic
	/// "authored DC against this player" path.
	public static SkillCheckResult ResolveAndPresent(
			Player player,
			GridCharacterVisual target,
			Skill skill,
			int dc,
			bool advantage,
			WorldSpaceSkillCheckBanner.DisplayStyle style = WorldSpaceSkillCheckBanner.DisplayStyle.Normal,
			Action onPresentationComplete = null) {
		// Skill modifier only (no proficiency added).
		SkillCheckResult result = Resolve(player, skill, dc, advantage);
		Present(target, result, style, onPresentationComplete: onPresentationComplete);
		return result;
	}

	/// Looks up the player record and target visual by id, runs the
	/// authored-check resolver, and presents the result. Returns the
	/// result so the caller can branch off success/failure.
	///
	/// mode     PassFail (default) compares total to dc. RawRoll
	///          shows the natural d20.
	public static SkillCheckResult ResolveAndPresentForPlayer(
			string playerId,
			IPlayerRoster gameManager,
			GridManager gridManager,
			Skill skill,
			int dc,
			bool proficiencyGrantsAdvantage,
			WorldSpaceSkillCheckBanner.DisplayStyle style = WorldSpaceSkillCheckBanner.DisplayStyle.Normal,
			WorldSpaceSkillCheckBanner.ResultMode mode = WorldSpaceSkillCheckBanner.ResultMode.PassFail,
			Action onPresentationComplete = null,
			Action onResultShown = null,
			IReadOnlyList<int> riggedFaces = null) {
		// A missing roster, an unknown id or a null entry all take this path instead of throwing.
		if (gameManager == null || !gameManager.Players.TryGetValue(playerId, out Player player) || player == null) {
			Debug.LogWarning($"[GridSkillCheckManager] No player record for '{playerId}', returning a synthetic failure");
			// The synthetic failure carries the real dc but zero modifier, raw roll and total, so
			// callers branching on Success treat it as a plain failure.
			return new SkillCheckResult(skill, dc, 0, 0, 0, false, false);
		}

		// Proficiency is looked up by the enum's name string, so renaming a Skill member changes
		// which proficiencies match.
		bool advantage = proficiencyGrantsAdvantage && player.HasSkillProficiency(skill.ToString());
		// An invisible player's stealth check in PassFail mode is an automatic success; RawRoll
		// mode and riggedFaces skip this branch.
		if (skill == Skill.Stealth && mode == WorldSpaceSkillCheckBanner.ResultMode.PassFail && GridInvisibilityRules.IsInvisible(player)) {
			int stealthModifier = SkillCheckUtils.GetSkillModifier(player, skill);
			int visibleRoll = SkillCheckUtils.RollD20(advantage);
			// The dc is recorded as 0 and success is forced true, so the roll is shown but cannot
			// fail.
			var visibleResult = new SkillCheckResult(skill, 0, stealthModifier, visibleRoll, visibleRoll + stealthModifier, true, advantage);
			GridCharacterVisual visibleTarget = null;
			gridManager?.CharacterVisuals.TryGetPlayerVisual(playerId, out visibleTarget);
			// Shown instantly, since there is no outcome to build suspense over.
			Present(visibleTarget, visibleResult, style, mode, onPresentationComplete, onResultShown, instant: true);
			return visibleResult;
		}
		SkillCheckResult result = Resolve(player, skill, dc, advantage, riggedFaces);

		GridCharacterVisual target = null;
		// A missing grid manager or visual leaves target null, and the banner service receives
		// null.
		gridManager?.CharacterVisuals.TryGetPlayerVisual(playerId, out target);
		Present(target, result, style, mode, onPresentationComplete, onResultShown);
		return result;
	}

	/// Rolls the character's own natural d20 and shows it on their
	/// banner, no DC involved.
	public static SkillCheckResult RollAndPresentForPlayer(
			string playerId,
			IPlayerRoster gameManager,
			GridManager gridManager,
			Skill skill,
			bool proficiencyGrantsAdvantage = false,
			WorldSpaceSkillCheckBanner.DisplayStyle style = WorldSpaceSkillCheckBanner.DisplayStyle.Normal,
			Action onPresentationComplete = null,
			Action onResultShown = null) {
		// dc 0 with RawRoll mode makes the banner show the natural d20; the Success flag still
		// comes from the normal comparison.
		return ResolveAndPresentForPlayer(
			playerId, gameManager, gridManager, skill, dc: 0,
			proficiencyGrantsAdvantage: proficiencyGrantsAdvantage,
			style: style,
			mode: WorldSpaceSkillCheckBanner.ResultMode.RawRoll,
			onPresentationComplete: onPresentationComplete,
			onResultShown: onResultShown);
	}

	// Shared post-success chain for a dice stage. markPartyResolved
	// reveals the authored action to the whole party (read check,
	// craft, detect trap); a personal stage (search) passes false
	// so one player's find doesn't stamp the room for everyone.
	public static IEnumerator RunPostSuccessActionHandler(
			GridInteractionResolver resolver,
			GridSkillCheckMemory memory,
			string roomId,
			string playerId,
			string objectId,
			string actionId,
			PartyProgression progression = null,
			bool markPartyResolved = true) {
		// The memory key is room, object and action, so marking it affects every player who visits
		// that room.
		if (markPartyResolved) {
			memory?.MarkResolved(
				GridSkillCheckMemory.ObjectActionKey(roomId, objectId, actionId));
		}
		// Experience is granted even when markPartyResolved is false; the -1 is passed through to
		// the progression service.
		progression?.GrantSkillCheckXp(playerId, roomId, objectId, actionId, -1);
		if (resolver == null) {
			yield break;
		}
		// The task is polled each frame instead of awaited because coroutines cannot await; a
		// faulted task also ends the loop.
		var task = resolver.ResolveInteraction(playerId, objectId, actionId, true);
		while (!task.IsCompleted) {
			yield return null;
		}
	}
}
}
