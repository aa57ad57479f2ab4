using System;
using UnityEngine;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Keeps a world plaque below a screen rect it must not cover (the hourglass): when the
    /// plaque's top reaches into the rect, the plaque slides down by the overlap, at most
    /// <see cref="MaxSlideUnits"/> of its own units.
    /// </summary>
    public sealed class VoteCombatPlaqueFloor : MonoBehaviour
    {
        private Func<Camera> camera;
        private float heightUnits;
        private RectTransform rect;
        private float applied;

        /// <summary>The viewport rect to stay under; null or no rect means no slide.</summary>
        public Func<Rect?> KeepUnder { get; set; }

        public float MaxSlideUnits { get; set; }

        /// <summary>How far the plaque is slid down now, in its own units.</summary>
        public float Slide => applied;

        public void Initialize(Func<Camera> camera, float plaqueHeightUnits)
        {
            this.camera = camera;
            heightUnits = Mathf.Max(1f, plaqueHeightUnits);
            rect = transform as RectTransform;
        }

        private void LateUpdate()
        {
            if (rect == null) return;
            float wanted = 0f;
            Rect? under = KeepUnder?.Invoke();
            Camera cam = camera?.Invoke();
            if (under.HasValue && cam != null)
            {
                // The plaque's own position without the slide, in viewport space.
                Vector3 position = rect.position - rect.up * (applied * rect.lossyScale.y);
                Vector3 view = cam.WorldToViewportPoint(position);
                Vector3 top = cam.WorldToViewportPoint(position + rect.up * (heightUnits * 0.5f * rect.lossyScale.y));
                float unitsPerViewport = Mathf.Abs(top.y - view.y) > 1e-5f
                    ? heightUnits * 0.5f / Mathf.Abs(top.y - view.y) : 0f;
                bool across = view.x >= under.Value.xMin && view.x <= under.Value.xMax;
                if (view.z > 0f && across && top.y > under.Value.yMin)
                {
                    wanted = Mathf.Min(MaxSlideUnits, (top.y - under.Value.yMin) * unitsPerViewport);
                }
            }
            if (Mathf.Abs(wanted - applied) < 0.001f) return;
            rect.anchoredPosition += new Vector2(0f, applied - wanted);
            applied = wanted;
        }
    }
}
