/*
 * Turns a chosen dialogue outcome into room actions. Effects go to the room's effect resolver and
 * then to player feedback. Combat starts through the coordinator, and NPC removal goes through the
 * despawn helper. The resolver and coordinator come from delegates invoked on every call, so each
 * call sees whatever the room provides at that moment.
 */
using System.Collections.Generic;
using Syretec.Dungeon;
using UnityEngine;

/// <summary>
/// Real <see cref="IDialogueChoiceOutcomeApplier"/>.
///
/// Effects route through the room's <see cref="EventEffectResolver"/>;
/// `startsCombat` goes to the <see cref="GridCombatCoordinator"/> and
/// `despawnsNpc` to <c>GridNpcDespawn.Remove</c>. A missing resolver or
/// combat coordinator is downgraded to a logged warning rather than a
/// null-reference.
/// </summary>
public class GridDialogueOutcomeApplier : IDialogueChoiceOutcomeApplier
{
    readonly System.Func<EventEffectResolver> effectResolver;
    readonly System.Func<GridCombatCoordinator> combatCoordinator;
    readonly IGridGameContext game;
    readonly GridManager gridManager;
    readonly IGridCommunicator gridCommunicator;

    public GridDialogueOutcomeApplier(
        System.Func<EventEffectResolver> effectResolver,
        System.Func<GridCombatCoordinator> combatCoordinator,
        IGridGameContext game,
        GridManager gridManager,
        IGridCommunicator gridCommunicator)
    {
        this.effectResolver = effectResolver;
        this.combatCoordinator = combatCoordinator;
        this.game = game;
        this.gridManager = gridManager;
        this.gridCommunicator = gridCommunicator;
        GridEffectFeedback.PreloadOnce(gridManager);
    }

    public void ApplyEffects(List<EventEffect> effects, string npcObjectId, string playerId)
    {
        // Null or empty effect lists return before the resolver is fetched, so they log no
        // warning.
        if (effects == null || effects.Count == 0)
            return;

        EventEffectResolver resolver = effectResolver?.Invoke();
        if (resolver == null)
        {
            Debug.LogWarning("[GridDialogueOutcomeApplier] No EventEffectResolver for this room; dropping dialogue outcome effects");
            return;
        }

        resolver.ApplyEffects(effects, npcObjectId, playerId);
        // Feedback plays only after the resolver has applied the effects, and it targets the
        // acting player.
        GridEffectFeedback.PlayForEffects(gridManager, playerId, effects);
    }

    public void StartCombat(string playerId, string npcObjectId)
    {
        GridCombatCoordinator coordinator = combatCoordinator?.Invoke();
        if (coordinator == null)
        {
            Debug.LogWarning($"[GridDialogueOutcomeApplier] No combat coordinator; cannot start combat with '{npcObjectId}'");
            return;
        }

        coordinator.HandleStartCombatOutcome(playerId, npcObjectId, "gridCombat.combatStarted");
    }

    public void DespawnNpc(string npcObjectId)
    {
        // An empty id returns without calling the despawn helper or logging.
        if (string.IsNullOrEmpty(npcObjectId))
            return;

        // When no game context is set, the skill-check memory is passed as null.
        GridNpcDespawn.Remove(gridManager, gridCommunicator, game?.SkillCheckMemory, npcObjectId);
        Debug.Log($"[GridDialogueOutcomeApplier] Despawned NPC '{npcObjectId}' via dialogue outcome");
    }
}
