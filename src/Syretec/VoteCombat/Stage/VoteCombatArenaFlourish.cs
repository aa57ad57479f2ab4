using System;
using UnityEngine;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// The arena's short flourishes (a revive's light column and sparkles, a victory's bursts):
    /// each piece is an object under one flourish root, placed where it appears, with its delay
    /// and size kept on it. Clearing the root removes the whole flourish.
    /// </summary>
    public static class VoteCombatArenaFlourish
    {
        /// <summary>A fresh flourish root under the stage.</summary>
        public static Transform NewRoot(Transform stageRoot, string name)
        {
            var root = new GameObject("Flourish_" + (name ?? string.Empty));
            if (stageRoot != null) root.transform.SetParent(stageRoot, false);
            return root.transform;
        }

        public static void Clear(Transform root)
        {
            if (root != null) UnityEngine.Object.Destroy(root.gameObject);
        }

        /// <summary>A column of light standing on <paramref name="floor"/>.</summary>
        public static Transform LightColumn(Transform root, Vector3 floor, float width, float height, Func<Camera> camera)
        {
            var column = Piece(root, "LightColumn", floor + Vector3.up * (height * 0.5f), 0f, 1f, camera);
            if (column != null) column.localScale = new Vector3(width, height, 1f);
            return column;
        }

        /// <summary>Sparkles hopping out from <paramref name="anchor"/> across the arc between
        /// two angles (degrees, 0 to the right, counter-clockwise), one after another.</summary>
        public static void Sparkles(Transform root, Vector3 anchor, float alpha, float hopHeight, float fromDegrees,
            float toDegrees, int count, float size, Func<Camera> camera, int seed, float stagger, float delay,
            float reach)
        {
            var random = new System.Random(seed);
            for (int i = 0; i < count; i++)
            {
                float t = count > 1 ? i / (float)(count - 1) : 0.5f;
                float angle = Mathf.Lerp(fromDegrees, toDegrees, t) * Mathf.Deg2Rad;
                float distance = reach * (0.75f + 0.5f * (float)random.NextDouble());
                var at = anchor + new Vector3(Mathf.Cos(angle) * distance, Mathf.Sin(angle) * distance + hopHeight, 0f);
                Piece(root, "Sparkle" + i, at, delay + i * stagger, size, camera, alpha);
            }
        }

        /// <summary>Sparkles spiralling up from <paramref name="floor"/> to <paramref name="height"/>,
        /// kept <paramref name="clearance"/> out from the middle.</summary>
        public static void SpiralUp(Transform root, Vector3 floor, float height, float alpha, int count, float size,
            Func<Camera> camera, int seed, float stagger, float delay, float clearance)
        {
            var random = new System.Random(seed);
            float turn = (float)random.NextDouble() * Mathf.PI * 2f;
            for (int i = 0; i < count; i++)
            {
                float t = count > 1 ? i / (float)(count - 1) : 1f;
                float angle = turn + t * Mathf.PI * 2f;
                var at = floor + new Vector3(Mathf.Cos(angle) * clearance, t * height, Mathf.Sin(angle) * clearance);
                Piece(root, "Spiral" + i, at, delay + i * stagger, size, camera, alpha);
            }
        }

        /// <summary>Stars rising from around <paramref name="floor"/>, spread within
        /// <paramref name="radius"/>, each rising between the two heights of the span.</summary>
        public static void RisingStars(Transform root, Vector3 floor, int count, float radius, float riseFrom,
            float riseTo, float size, float alpha, Func<Camera> camera, int seed, float stagger, float delay)
        {
            var random = new System.Random(seed);
            for (int i = 0; i < count; i++)
            {
                float angle = (float)random.NextDouble() * Mathf.PI * 2f;
                float rise = Mathf.Lerp(riseFrom, riseTo, (float)random.NextDouble());
                var at = floor + new Vector3(Mathf.Cos(angle) * radius, rise, Mathf.Sin(angle) * radius);
                Piece(root, "Star" + i, at, delay + i * stagger, size, camera, alpha);
            }
        }

        private static Transform Piece(Transform root, string name, Vector3 at, float delay, float size,
            Func<Camera> camera, float alpha = 1f)
        {
            if (root == null) return null;
            var piece = new GameObject(name).AddComponent<FlourishPiece>();
            piece.transform.SetParent(root, false);
            piece.transform.position = at;
            piece.transform.localScale = Vector3.one * Mathf.Max(0f, size);
            piece.Delay = Mathf.Max(0f, delay);
            piece.Alpha = Mathf.Clamp01(alpha);
            piece.Camera = camera;
            return piece.transform;
        }

        /// <summary>One flourish piece: when it shows, how opaque, and which camera it faces.</summary>
        public sealed class FlourishPiece : MonoBehaviour
        {
            public float Delay;
            public float Alpha;
            public Func<Camera> Camera;

            private void LateUpdate()
            {
                var cam = Camera?.Invoke();
                if (cam != null) transform.rotation = cam.transform.rotation;
            }
        }
    }
}
