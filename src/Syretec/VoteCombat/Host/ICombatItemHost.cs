/*
 * Host checks and effects for items in combat: ghost status, whether an item use is accepted,
 * applying item effects a given number of times, and reviving a target with some hp.
 */
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Host
{
    public interface ICombatItemHost
    {
        bool IsGhost(string pid);
        bool AcceptsItemUse(string pid, string itemId);
        bool TryApplyItemEffects(string entityId, IReadOnlyList<EventEffect> effects, string sourceId, int times);
        bool TryRevive(string userId, string targetId, int hp);
    }
}
