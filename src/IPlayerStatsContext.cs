using System.Collections.Generic;
using System.Threading.Tasks;
using Syretec;

/// <summary>
/// The player-stats services this room reads.
/// </summary>
public interface IPlayerStatsContext
{
    StatsService Stats { get; }
    PlayerEquipmentService Equipment { get; }
    /// <summary>
    /// Await this for every player id before reading their stats from Stats.
    /// </summary>
    Task EnsureAllPlayerStatsBootstrappedAsync(IEnumerable<string> playerIds);
}
