/*
 * Writes a player's combat stats from a combatant model and their statuses keyed by ailment type,
 * and reads back base stats; every call returns a Task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Syretec
{
    /// <summary>
    /// Write-through combat stats and status record.
    /// </summary>
    public interface IPlayerStatsPersistence
    {
        Task WriteStats(string playerId, CombatantModel model);
        Task WriteStatuses(string playerId, IReadOnlyDictionary<StatusAilmentType, StatusEffect> statuses);

        Task<CharacterStats> ReadBaseStats(string playerId);
    }
}
