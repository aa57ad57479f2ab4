using System.Collections;
using System.Collections.Generic;
using Syretec;
using Syretec.Dungeon;
using UnityEngine;

/// <summary>
/// The impact moment of a player's attack or spell: the action resolves step by step (each step's
/// pause is waited out so the hits land in order), the props in its footprint are smashed, its
/// charge and turn action are spent, and the fight's state follows from what it hit.
/// </summary>
public partial class GridCombatCoordinator
{
    /// <summary>
    /// In a fight. A swing that never reached its cell (out of range, actor gone...) spends
    /// nothing. A damaging blow that directly struck a non-hostile party member marks the attacker
    /// hostile; the fight is then checked for its end.
    /// </summary>
    private IEnumerator InCombatActionImpactRoutine(string playerId, ActionDefinition action, string actionId,
        int targetX, int targetY, bool damaging, bool friendlyFire, List<string> responseTargetIds)
    {
        // The aimed cell's occupants are read before the blow can push or kill them.
        HashSet<string> directlyTargeted = EntityIdsCoveringCell(targetX, targetY);

        GridActionResolution resolution = new GridActionResolution();
        yield return ResolveSteps(playerId, action, targetX, targetY, resolution, friendlyFire);
        GridActionOutcome outcome = resolution.Outcome;

        if (!SwingReachedItsCell(outcome))
        {
            Debug.Log($"[GridCombatCoordinator] Action '{actionId}' from {playerId} failed: {outcome.FailReason}");
            yield break;
        }

        if (damaging)
        {
            SmashAttackableObjectsInFootprint(playerId, action, targetX, targetY);
        }

        chargeTracker?.Spend(playerId, actionId);
        turns.TrySpendAction(playerId);
        Debug.Log($"[GridCombatCoordinator] {playerId} used '{actionId}' at ({targetX},{targetY}) — hit {outcome.AffectedEntityIds.Count} of {responseTargetIds?.Count ?? 0} previewed");

        if (damaging && ShouldMarkAttackerHostile(playerId, outcome.AffectedEntityIds,
                IsPartyMember, IsHostile, directlyTargeted.Contains))
        {
            MarkHostile(playerId);
        }

        CheckCombatEnd();
    }

    /// <summary>
    /// Out of a fight. Spends the charge only when the swing reached its cell. A damaging action
    /// that promoted NPCs in its footprint, or that struck an enemy, starts the fight with the
    /// caster as its initiator.
    /// </summary>
    private IEnumerator OutOfCombatActionImpactRoutine(string playerId, ActionDefinition action, string actionId,
        int targetX, int targetY, bool damaging, bool friendlyFire, List<string> promotedEnemyIds,
        List<string> responseTargetIds)
    {
        GridActionResolution resolution = new GridActionResolution();
        yield return ResolveSteps(playerId, action, targetX, targetY, resolution, friendlyFire);
        GridActionOutcome outcome = resolution.Outcome;

        if (!SwingReachedItsCell(outcome))
        {
            Debug.Log($"[GridCombatCoordinator] OOC action '{actionId}' from {playerId} failed: {outcome.FailReason}");
            yield break;
        }

        if (damaging)
        {
            SmashAttackableObjectsInFootprint(playerId, action, targetX, targetY);
        }

        chargeTracker?.Spend(playerId, actionId);
        Debug.Log($"[GridCombatCoordinator] {playerId} used '{actionId}' out of combat at ({targetX},{targetY}) — hit {outcome.AffectedEntityIds.Count} of {responseTargetIds?.Count ?? 0} previewed");

        if (!damaging || InCombat)
        {
            yield break;
        }

        bool struckEnemy = false;
        foreach (string id in outcome.AffectedEntityIds)
        {
            if (GridEnemyRoster.IsEnemyId(id))
            {
                struckEnemy = true;
                break;
            }
        }

        if ((promotedEnemyIds != null && promotedEnemyIds.Count > 0) || struckEnemy)
        {
            StartCombatIfEnemiesAlive(playerId);
        }
    }

    /// <summary>Resolves the action step by step, waiting out each step's pause so the hits land in order.</summary>
    private IEnumerator ResolveSteps(string playerId, ActionDefinition action, int targetX, int targetY,
        GridActionResolution resolution, bool friendlyFire)
    {
        foreach (float delay in actionResolver.ResolveStepped(playerId, action, targetX, targetY, resolution, friendlyFire))
        {
            if (delay > 0f)
            {
                yield return new WaitForSeconds(delay);
            }
        }
    }
}
