/*
 * Execution states of a vote card in the UI; Pending is 0 and so the default.
 */
using Syretec.VoteCombat.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Syretec.VoteCombat.UI
{
    public enum CardExecutionState
    {
        Pending,
        Executing,
        Done,
        Fizzled,
        Skipped,
        Dropped,
    }
}
