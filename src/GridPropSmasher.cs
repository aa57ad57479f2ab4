using System;
using System.Collections.Generic;
using Syretec;
using UnityEngine;

/// <summary>Multi-cell shard/destroy hits on loaded props.</summary>
public static class GridPropSmasher
{
    /// <summary>Collects prop ids whose expanded footprint intersects <c>targetX/Y</c> within Chebyshev <paramref name="radius"/> (inclusive).</summary>
    /// <remarks>
    /// Uses the same <c>Pos</c> + size expansion as <see cref="GridLogic.ExpandMultiCellPositions"/>.
    /// </remarks>
    public static List<string> CollectObjectIdsInFootprint(GridLogic logic, int targetX, int targetY, int radius)
    {
        var ids = new List<string>();
        if (logic == null)
        {
            return ids;
        }

        foreach (var kvp in logic.AllObjects)
        {
            var state = kvp.Value;
            // Hidden props and props with fewer than two coordinates are skipped in both scans.
            if (state.Hidden || state.Pos == null || state.Pos.Length < 2)
            {
                continue;
            }

            var touches = false;
            foreach (var (ox, oy) in GridLogic.ExpandMultiCellPositions(state.Pos, state.Size))
            {
                // Example: radius 1 around (5,5) takes any prop with a cell in 4..6 on both axes;
                // radius 0 takes only a cell exactly on the target.
                if (GridActionResolver.Chebyshev(ox, oy, targetX, targetY) <= radius)
                {
                    touches = true;
                    // Stops at the first touching cell so a prop is listed once.
                    break;
                }
            }

            if (touches)
            {
                ids.Add(state.Id);
            }
        }

        return ids;
    }

    /// <summary>Collects prop ids with at least one live footprint cell in <paramref name="cells"/>.</summary>
    /// <remarks>
    /// Same <see cref="RoomObjectState.Pos"/> + <see cref="RoomObjectState.Size"/> expansion
    /// as the footprint scan above; a multi-cell prop contributes once no matter how many
    /// of its cells the set hits.
    /// </remarks>
    public static List<string> CollectObjectIdsInCells(GridLogic logic, ICollection<(int, int)> cells)
    {
        var ids = new List<string>();
        if (logic == null || cells == null || cells.Count == 0)
        {
            return ids;
        }

        foreach (var kvp in logic.AllObjects)
        {
            var state = kvp.Value;
            if (state.Hidden || state.Pos == null || state.Pos.Length < 2)
            {
                continue;
            }

            foreach (var cell in GridLogic.ExpandMultiCellPositions(state.Pos, state.Size))
            {
                if (cells.Contains(cell))
                {
                    // Breaking after the first hit keeps one id per prop whatever its size.
                    ids.Add(state.Id);
                    break;
                }
            }
        }

        return ids;
    }

    /// <summary>
    /// Attacks the on-grid objects in the attacker's footprint projection of the action, resolving
    /// each through <see cref="GridInteractionResolver.ResolveValidatedAttack"/> when it routes through
    /// the action's <c>attackMarker</c>. Objects that do not are skipped.
    /// <para>
    /// <paramref name="objectFilter"/> narrows which objects the projection may strike, e.g.
    /// <see cref="ExplosivePropsOnly"/>.
    /// </para>
    /// </summary>
    public static List<string> SmashAttackableObjectsInFootprint(
        GridInteractionResolver resolver,
        GridLogic logic,
        string attackerId,
        ActionDefinition action,
        int targetX,
        int targetY,
        Func<string, bool> objectFilter = null)
    {
        var resolved = new List<string>();
        if (resolver == null || logic == null || action == null)
        {
            return resolved;
        }

        var attackerPos = logic.GetPlayerPosition(attackerId);
        if (!attackerPos.HasValue)
        {
            return resolved;
        }

        var (fw, fh) = logic.GetEntityFootprint(attackerId);
        // A set, so the per-cell Contains checks in CollectObjectIdsInCells are constant time.
        var cover = new HashSet<(int, int)>(GridActionResolver.FootprintCells(
            action, attackerPos.Value.x, attackerPos.Value.y, targetX, targetY,
            logic.Width, logic.Height, fw, fh));

        foreach (var id in CollectObjectIdsInCells(logic, cover))
        {
            // The filter runs before routing, so excluded objects are never resolved.
            if (objectFilter != null && !objectFilter(id))
            {
                continue;
            }
            if (resolver.RoutesThroughAttackMarker(id, action.id))
            {
                // Only objects that resolve here are returned; filtered and unrouted ones are left
                // out.
                resolver.ResolveValidatedAttack(attackerId, id);
                resolved.Add(id);
            }
        }

        return resolved;
    }

    /// <summary>
    /// Filter accepting only objects with a destroy action: either authored
    /// (<see cref="RoomObject.destroyActionId"/>) or held by the live state
    /// (<see cref="RoomObjectState.DestroyActionId"/>).
    /// </summary>
    public static Func<string, bool> ExplosivePropsOnly(GridLogic logic, Func<string, RoomObject> authoringLookup)
    {
        return objectId =>
        {
            var authoring = authoringLookup?.Invoke(objectId);
            // Authoring wins; the live state is consulted only when authoring has no destroy
            // action.
            if (!string.IsNullOrEmpty(authoring?.destroyActionId))
            {
                return true;
            }

            return logic != null
                && logic.TryGetObject(objectId, out var state)
                && !string.IsNullOrEmpty(state.DestroyActionId);
        };
    }
}
