using System;
using System.Collections.Generic;
using Syretec.VoteCombat.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// The small world-space HUD pieces the stage floats over its rigs: a canvas to hang them on,
    /// sparkle stars, arcs of sparkles and the blocker's shield.
    /// </summary>
    public static class VoteCombatHudFx
    {
        /// <summary>Canvas units per world unit on a world-sized canvas.</summary>
        public const float UnitsPerWorld = 100f;

        /// <summary>Seconds a sparkle arc or a shield stays up before it removes itself.</summary>
        public const float FlourishSeconds = 0.8f;

        private static readonly List<Transform> raised = new List<Transform>();

        /// <summary>The shields standing right now (destroyed ones are dropped as this is read).</summary>
        public static IReadOnlyList<Transform> RaisedShields
        {
            get
            {
                raised.RemoveAll(t => t == null);
                return raised;
            }
        }

        /// <summary>
        /// A world-space canvas under <paramref name="parent"/> drawn at <paramref name="sortingOrder"/>
        /// for the given camera, with a canvas group for fading. A world-sized canvas is scaled so one
        /// canvas unit is 1/100 of a world unit; <paramref name="buttons"/> lets it take clicks.
        /// </summary>
        public static RectTransform Canvas(string name, Transform parent, int sortingOrder, Func<Camera> camera,
            bool worldSize = false, bool buttons = false)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.overrideSorting = true;
            canvas.sortingOrder = sortingOrder;
            canvas.worldCamera = camera?.Invoke();
            go.AddComponent<CanvasGroup>();
            if (buttons) go.AddComponent<GraphicRaycaster>();
            if (worldSize) rect.localScale = Vector3.one / UnitsPerWorld;
            return rect;
        }

        /// <summary>One sparkle star at <paramref name="at"/>, <paramref name="size"/> units wide, turned by <paramref name="angle"/> degrees.</summary>
        public static Image Star(RectTransform root, Sprite sprite, Vector2 at, float size, float angle)
        {
            if (root == null) return null;
            Image star = VoteCombatUiFactory.Image("Star", root, sprite, 0f, true);
            VoteCombatUiFactory.Place(star.rectTransform, at, new Vector2(size, size));
            star.rectTransform.localRotation = Quaternion.Euler(0f, 0f, angle);
            return star;
        }

        /// <summary>
        /// Sparkles around a body: one star per angle, placed on the ellipse of
        /// <paramref name="size"/> (world units) around <paramref name="center"/>, each scaled by its
        /// entry in <paramref name="scales"/>. The arc removes itself after <paramref name="seconds"/>.
        /// </summary>
        public static RectTransform SparkleArc(Vector3 center, Vector2 size, Func<Camera> camera,
            float[] angles, float[] scales, int sortingOrder = 5, float seconds = FlourishSeconds)
        {
            RectTransform root = Canvas("VoteCombatSparkleArc", null, sortingOrder, camera, worldSize: true);
            root.position = center;
            Sprite sparkle = VoteCombatUiKitService.Instance.Cached?.HudSparkle;
            if (angles != null)
            {
                for (int i = 0; i < angles.Length; i++)
                {
                    float rad = angles[i] * Mathf.Deg2Rad;
                    var at = new Vector2(Mathf.Cos(rad) * size.x, Mathf.Sin(rad) * size.y) * (UnitsPerWorld / 2f);
                    float scale = scales != null && i < scales.Length ? scales[i] : 1f;
                    Star(root, sparkle, at, 30f * scale, angles[i]);
                }
            }
            UnityEngine.Object.Destroy(root.gameObject, Mathf.Max(0f, seconds));
            return root;
        }

        /// <summary>
        /// The shield a blocker raises against an attacker standing at <paramref name="attackerX"/>:
        /// drawn at the blocker's float point, on the attacker's side. Removes itself after a moment.
        /// </summary>
        public static GameObject RaiseShield(GridCharacterVisual blocker, float attackerX, Func<Camera> camera)
        {
            if (blocker == null) return null;
            RectTransform root = Canvas("VoteCombatShield", null, 30, camera, worldSize: true);
            Vector3 at = blocker.FloatingTextPosition;
            float side = attackerX >= blocker.transform.position.x ? 1f : -1f;
            root.position = at + Vector3.right * (0.35f * side);
            Image shield = VoteCombatUiFactory.Image("Shield", root, VoteCombatUiKitService.Instance.Cached?.HudShield, 0f, true);
            VoteCombatUiFactory.Place(shield.rectTransform, Vector2.zero, new Vector2(60f, 60f));
            shield.rectTransform.localScale = new Vector3(side, 1f, 1f);
            raised.Add(shield.rectTransform);
            UnityEngine.Object.Destroy(root.gameObject, FlourishSeconds);
            return root.gameObject;
        }
    }
}
