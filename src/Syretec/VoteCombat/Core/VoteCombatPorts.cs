/*
 * Ports that vote combat draws on for dice rolls, enemy archetype lookup by catalog id, and random
 * integers.
 */
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    public interface IDiceRoller
    {
        int Roll(DiceType type);
    }

    public interface IEnemyCatalog
    {
        bool TryGet(string catalogId, out EnemyArchetype archetype);
        IReadOnlyList<string> WhitelistIds { get; }
    }

    public interface IRandomSource
    {
        int Next(int maxExclusive);
    }
}
