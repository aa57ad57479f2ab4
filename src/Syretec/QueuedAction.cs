using System;
using System.Collections.Generic;

namespace Syretec
{
  [Serializable]
  public class QueuedAction
  {
    public string actorId;
    public string actionId;
    /// <summary>
    /// Holds the chosen targets, several for an area action.
    /// </summary>
    public List<string> targetIds = new();   // supports multi-target AOE
    /// <summary>
    /// Taken when the action is queued, so later speed changes do not reorder actions already
    /// waiting.
    /// </summary>
    public int resolvedSpeed;                // snapshot so queue order is stable
    /// <summary>
    /// One list of target ids per action step, in step order.
    /// </summary>
    public List<List<string>> resolvedTargetIdsByStep = new();
  }
}
