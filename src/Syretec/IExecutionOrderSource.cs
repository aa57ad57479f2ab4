/*
 * Exposes the turn order entries, an event carrying each refreshed list, whether the lead entry is
 * the active turn, and a per-actor override sprite.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    public interface IExecutionOrderSource
    {
        event Action<IReadOnlyList<ExecutionOrderEntry>> OnExecutionOrderRefreshed;
        IReadOnlyList<ExecutionOrderEntry> CurrentEntries { get; }
        bool LeadEntryIsActiveTurn { get; }
        Sprite GetOverrideSprite(string actorId);
    }
}
