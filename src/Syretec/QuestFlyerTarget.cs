using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Attach to the board-side component that receives quest-flyer drops.
    /// </summary>
    public class QuestFlyerTarget : MonoBehaviour
    {
        /// <summary>
        /// Must match this flyer's position in the board's quest list; SetFlyerIndex overwrites the
        /// serialized value at runtime.
        /// </summary>
        [Tooltip("0-based index of this flyer in the QuestBoard.")]
        [SerializeField] private int flyerIndex;

        public int FlyerIndex => flyerIndex;

        public void SetFlyerIndex(int index)
        {
            flyerIndex = index;
        }
    }
}
