/*
 * Declares a vote card glyph that exposes a read-only string LinkId.
 */
using Syretec.VoteCombat.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Syretec.VoteCombat.UI
{
    public interface IVoteCardGlyph
    {
        string LinkId { get; }
    }
}
