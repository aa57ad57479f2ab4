using UnityEngine;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Keeps a living rig's overhead stack just above the top of its art, whatever size the art
    /// turned out to be; a lift with no rig to follow does nothing.
    /// </summary>
    public sealed class VoteCombatOverheadLift : MonoBehaviour
    {
        /// <summary>Air between the art's top and the stack, in world units.</summary>
        public const float Clearance = 0.15f;

        /// <summary>A smaller air for species-sized (creature) art, whose tops are ragged.</summary>
        public const float SpeciesClearance = 0.05f;

        private GridCharacterVisual follow;
        private bool speciesSized;

        public void Initialize(GridCharacterVisual visual, bool isSpeciesSized)
        {
            follow = visual;
            speciesSized = isSpeciesSized;
        }

        private void LateUpdate()
        {
            if (follow == null || follow.OverheadPanel == null) return;
            if (!TryMeasureArtTop(follow.Representation, out float top)) return;
            Transform panel = follow.OverheadPanel.transform;
            Vector3 at = panel.position;
            at.y = top + (speciesSized ? SpeciesClearance : Clearance);
            panel.position = at;
        }

        /// <summary>The world height of the top of the drawn art; false when nothing is drawn.</summary>
        public static bool TryMeasureArtTop(CharacterRepresentation representation, out float top)
        {
            top = 0f;
            if (representation == null) return false;
            bool any = false;
            foreach (Renderer renderer in representation.GetComponentsInChildren<Renderer>())
            {
                if (renderer == null || !renderer.enabled) continue;
                float y = renderer.bounds.max.y;
                top = any ? Mathf.Max(top, y) : y;
                any = true;
            }
            return any;
        }
    }
}
