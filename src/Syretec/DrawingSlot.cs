using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
    /// <summary>
    /// One player's pick on the voting grid — their drawing, shown alongside the
    /// name, vote count and pop animation handled by BaseAnswerSlot.
    /// </summary>
    public class DrawingSlot : BaseAnswerSlot
    {
        [SerializeField] public Image playerDrawing;

        /// <summary>
        /// Present this player's pick: the drawing, the name, the votes, the
        /// audience marker and the pop animation.
        /// </summary>
        public void SetDrawing(Sprite drawingSprite, string playerName, int votes, bool showVotes, bool isAudienceVote, bool showPop = true)
        {
            if (playerDrawing != null)
            {
                playerDrawing.sprite = drawingSprite;
                // Hides the image when there is no sprite so an empty Image does not render as a
                // blank white box.
                playerDrawing.enabled = drawingSprite != null;
            }
            SetPlayerName(playerName);
            SetVotesValue(votes, showVotes);
            SetAudienceVoteActive(isAudienceVote);
            PlayPop(showPop);
        }

        public override void ClearCommon()
        {
            base.ClearCommon();
            // Clears the sprite as well as hiding it so a reused slot cannot show the previous
            // player's drawing.
            if (playerDrawing != null) { playerDrawing.sprite = null; playerDrawing.enabled = false; }
        }
    }
}
