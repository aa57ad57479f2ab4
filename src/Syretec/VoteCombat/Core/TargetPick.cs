/*
 * Holds a card's chosen target ids and the one combatant deliberately left out, if any; a null id
 * list becomes empty.
 */
using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    public sealed class TargetPick
    {
        public static readonly TargetPick None = new TargetPick(Array.Empty<string>(), null);

        public TargetPick(IReadOnlyList<string> targetIds, string sparedId)
        {
            TargetIds = targetIds ?? Array.Empty<string>();
            SparedId = sparedId;
        }

        public IReadOnlyList<string> TargetIds { get; }
        public string SparedId { get; }
    }
}
