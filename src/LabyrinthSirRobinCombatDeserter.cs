using System.Collections;
using System.Collections.Generic;
using Syretec;
using UnityEngine;

// Sir Robin leaves during a fight. When he is involved (as the party's companion
// or as a living enemy), the combat opening plays his cramp lines, he flees toward
// the nearest human, then leaves the fight and drops his boots where he stood.
public class LabyrinthSirRobinCombatDeserter : IGridCombatOpeningInterrupt
{
    public bool ClaimsFight(GridExplorationContext context)
        => ResolveInvolvement(context, out _) != null;

    // Who Sir Robin is in THIS fight: the party's companion, a living enemy, or nobody.
    internal static string ResolveInvolvement(GridExplorationContext context, out bool asCompanion)
    {
        asCompanion = false;
        var game = context?.Game;
        if (game == null) return null;
        string companionId = LabyrinthSirRobinNpc.CompanionEntityId;
        // Companion status is checked first, so when he is both a companion and a living enemy he
        // counts as the companion.
        if (game.Companions != null && game.Companions.ContainsKey(companionId))
        {
            asCompanion = true;
            return companionId;
        }
        string enemyId = LabyrinthSirRobinNpc.EnemyEntityId;
        if (game.Stats != null && game.Stats.IsAlive(enemyId))
            return enemyId;
        return null;
    }

    public IEnumerator Play(GridExplorationContext context)
    {
        string entityId = ResolveInvolvement(context, out bool asCompanion);
        // Involvement is re-resolved here, because it can change between the claim and play.
        if (entityId == null) yield break;

        GridCombatCoordinator coordinator = context.CombatCoordinator;
        // A missing coordinator does not stop the cramp; only a coordinator that reports no combat
        // does.
        if (coordinator != null && !coordinator.InCombat) yield break;
        Debug.Log($"[LabyrinthSirRobinCombatDeserter] Sir Robin is in this fight as {(asCompanion ? "a companion" : "the enemy")} — cue the cramp");

        // The tile he stood on is kept for the flee and the boot drop; the cramp
        // lines focus on his visual, or on that tile.
        (int x, int y, string)? standing = context.GridManager?.Logic?.GetPlayerPosition(entityId);
        (int x, int y)? stood = standing.HasValue
            ? (standing.Value.x, standing.Value.y)
            : ((int x, int y)?)null;
        (int x, int y)? fleeTile = stood;
        GridCharacterVisual visual = null;
        context.GridManager?.CharacterVisuals?.TryGetPlayerVisual(entityId, out visual);
        Vector3? sirWorld = null;
        // The live visual position is preferred over the grid cell for the camera focus.
        if (visual != null)
            sirWorld = visual.transform.position;
        else if (fleeTile != null)
            sirWorld = context.GridToWorld(fleeTile.Value.x, fleeTile.Value.y);

        yield return ScriptedDialogueSequence.Play(
            new List<string>(LabyrinthSirRobinNpc.CrampLineKeys),
            context,
            "dialogues.labyrinth.sirRobin.name",
            sirWorld,
            0f,
            entityId);

        // The target is null when no human qualifies; the flee choreography receives that as
        // given.
        yield return LabyrinthSirRobinNpc.PlayFleeChoreography(context, visual, fleeTile, NearestHumanCell(context, entityId));
        Depart(context, entityId, asCompanion, stood);
    }

    // An enemy is retired from combat; a companion is dismissed from the party and
    // the turn order is refreshed. Either way he is removed from the room, and if he
    // actually left, his boots drop where he stood.
    internal static void Depart(GridExplorationContext context, string entityId, bool asCompanion, (int x, int y)? stood)
    {
        bool left;
        if (asCompanion)
        {
            // Turn order is refreshed only for a companion; a retired enemy is left to the
            // coordinator.
            left = context.Game?.TryDismissCompanion(entityId) ?? false;
            Debug.Log($"[LabyrinthSirRobinCombatDeserter] Sir Robin left the party ({(left ? "dismissed" : "was not a companion")})");
            GridCombatCoordinator coord = context.CombatCoordinator;
            if (coord != null && coord.InCombat)
                coord.RefreshTurnOrder();
        }
        else
        {
            left = context.CombatCoordinator?.RetireEnemy(entityId) ?? false;
        }

        // He is removed from the room even when dismissal or retirement failed; only the boot drop
        // depends on that result.
        LabyrinthSirRobinNpc.RemoveFromRoom(context);

        if (left && stood.HasValue)
            LabyrinthSirRobinNpc.DropBoots(context, stood.Value.x, stood.Value.y);
    }

    // Nearest living, non-excluded player by grid (Chebyshev) distance.
    static (int x, int y)? NearestHumanCell(GridExplorationContext context, string selfId)
    {
        GridLogic logic = context?.GridManager?.Logic;
        var players = context?.Game?.Players;
        // A null result means no flee target, including when Sir Robin himself has no grid
        // position.
        if (logic == null || players == null || logic.GetPlayerPosition(selfId) == null) return null;
        Syretec.StatsService stats = context.Game.Stats;
        GridCombatCoordinator coord = context.CombatCoordinator;

        (int x, int y)? best = null;
        int bestDist = int.MaxValue;
        foreach (var kv in players)
        {
            string id = kv.Key;
            // Skips players who are dead or excluded from combat.
            if (stats != null && !stats.IsAlive(id)) continue;
            if (coord != null && coord.IsCombatExcluded(id)) continue;
            (int x, int y, string)? pos = logic.GetPlayerPosition(id);
            if (pos == null) continue;
            int dist = logic.ChebyshevBetweenEntities(selfId, id);
            // Strict less-than keeps the first player found when distances tie, so the pick
            // follows the order the players are enumerated in.
            if (dist < bestDist)
            {
                bestDist = dist;
                best = (pos.Value.x, pos.Value.y);
            }
        }
        return best;
    }
}
