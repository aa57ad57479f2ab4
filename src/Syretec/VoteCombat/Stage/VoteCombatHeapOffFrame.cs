using UnityEngine;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>Each frame, after the camera has moved, asks the heap whether it has left the
    /// frame.</summary>
    public sealed class VoteCombatHeapOffFrame : MonoBehaviour
    {
        private VoteCombatLootPileProp pile;

        public void Initialize(VoteCombatLootPileProp pile)
        {
            this.pile = pile;
        }

        private void LateUpdate()
        {
            pile?.UpdateOffFrame();
        }
    }
}
