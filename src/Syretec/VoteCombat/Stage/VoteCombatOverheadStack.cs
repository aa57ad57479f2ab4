using UnityEngine;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// The vote-combat state of a rig's overhead stack (name, HP bar, statuses): pinned over the
    /// rig for the fight, and concealed while the TV board covers it.
    /// </summary>
    public static class VoteCombatOverheadStack
    {
        /// <summary>The stack state carried by the panel, added on first use; null without a panel.</summary>
        public static State On(GridCharacterOverheadPanel panel)
        {
            if (panel == null) return null;
            State state = panel.GetComponent<State>();
            return state != null ? state : panel.gameObject.AddComponent<State>();
        }

        /// <summary>True while the board conceals this panel's stack.</summary>
        public static bool IsConcealedOn(GridCharacterOverheadPanel panel)
        {
            if (panel == null) return false;
            State state = panel.GetComponent<State>();
            return state != null && state.IsConcealed;
        }

        /// <summary>Pinned and concealed flags of one stack; concealing fades its canvas group.</summary>
        public sealed class State : MonoBehaviour
        {
            private CanvasGroup group;
            private float from;
            private float to = 1f;
            private float seconds;
            private float elapsed;

            public bool IsPinned { get; private set; }
            public bool IsConcealed { get; private set; }

            public void SetPinned(bool pinned)
            {
                IsPinned = pinned;
            }

            /// <summary>Fades the stack out (or back in) over <paramref name="fadeSeconds"/>; zero is at once.</summary>
            public void SetConcealed(bool concealed, float fadeSeconds)
            {
                IsConcealed = concealed;
                if (group == null)
                {
                    group = GetComponent<CanvasGroup>();
                    if (group == null) group = gameObject.AddComponent<CanvasGroup>();
                }
                from = group.alpha;
                to = concealed ? 0f : 1f;
                seconds = Mathf.Max(0f, fadeSeconds);
                elapsed = 0f;
                if (seconds <= 0f) group.alpha = to;
            }

            private void Update()
            {
                if (group == null || seconds <= 0f || elapsed >= seconds) return;
                elapsed += Time.deltaTime;
                group.alpha = Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / seconds));
            }
        }
    }
}
