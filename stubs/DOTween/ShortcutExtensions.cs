// Stand-in for DOTween (DG.Tweening): the DO* shortcuts on engine components.
using System;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Core.PathCore;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        /// <summary>
        /// The snapping flag of the DO* shortcuts never reaches these helpers, so values are not
        /// rounded to whole numbers as DOTween does when snapping is true.
        /// </summary>
        static TweenerCore<Vector3, Vector3, VectorOptions> V3(DOGetter<Vector3> g, DOSetter<Vector3> s, Vector3 end, float duration, object target)
            => DOTween.Make<Vector3, Vector3, VectorOptions>(g, s, end, duration, v => v, DOTween.LerpV3).SetTarget(target);

        static TweenerCore<Vector2, Vector2, VectorOptions> V2(DOGetter<Vector2> g, DOSetter<Vector2> s, Vector2 end, float duration, object target)
            => DOTween.Make<Vector2, Vector2, VectorOptions>(g, s, end, duration, v => v, DOTween.LerpV2).SetTarget(target);

        static TweenerCore<float, float, FloatOptions> F(DOGetter<float> g, DOSetter<float> s, float end, float duration, object target)
            => DOTween.Make<float, float, FloatOptions>(g, s, end, duration, v => v, DOTween.LerpF).SetTarget(target);

        static TweenerCore<Color, Color, ColorOptions> C(DOGetter<Color> g, DOSetter<Color> s, Color end, float duration, object target)
            => DOTween.Make<Color, Color, ColorOptions>(g, s, end, duration, v => v, DOTween.LerpC).SetTarget(target);

        static TweenerCore<Color, Color, ColorOptions> Alpha(DOGetter<Color> g, DOSetter<Color> s, float end, float duration, object target)
            => DOTween.ToAlpha(g, s, end, duration).SetTarget(target);

        // ---- Transform: position ----
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => V3(() => target.position, x => target.position = x, endValue, duration, target);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOMoveX(this Transform target, float endValue, float duration, bool snapping = false)
            => Axis(() => target.position, x => target.position = x, 0, endValue, duration, target);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOMoveY(this Transform target, float endValue, float duration, bool snapping = false)
            => Axis(() => target.position, x => target.position = x, 1, endValue, duration, target);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOMoveZ(this Transform target, float endValue, float duration, bool snapping = false)
            => Axis(() => target.position, x => target.position = x, 2, endValue, duration, target);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => V3(() => target.localPosition, x => target.localPosition = x, endValue, duration, target);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMoveX(this Transform target, float endValue, float duration, bool snapping = false)
            => Axis(() => target.localPosition, x => target.localPosition = x, 0, endValue, duration, target);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false)
            => Axis(() => target.localPosition, x => target.localPosition = x, 1, endValue, duration, target);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMoveZ(this Transform target, float endValue, float duration, bool snapping = false)
            => Axis(() => target.localPosition, x => target.localPosition = x, 2, endValue, duration, target);

        /// <summary>A tween of one axis of a vector; the other axes keep their live values.</summary>
        static TweenerCore<Vector3, Vector3, VectorOptions> Axis(DOGetter<Vector3> g, DOSetter<Vector3> s, int axis, float end, float duration, object target)
        {
            DOSetter<Vector3> set = x =>
            {
                Vector3 cur = g();
                cur[axis] = x[axis];
                s(cur);
            };
            var endV = new Vector3();
            endV[axis] = end;
            return DOTween.Make<Vector3, Vector3, VectorOptions>(g, set, endV, duration, v => v, (a, b, e) =>
            {
                var r = a;
                r[axis] = a[axis] + (b[axis] - a[axis]) * e;
                return r;
            }).SetTarget(target);
        }

        /// <summary>Moves by <paramref name="byValue"/> in local space, adding only its own change each frame so other tweens blend.</summary>
        public static Tweener DOBlendableLocalMoveBy(this Transform target, Vector3 byValue, float duration, bool snapping = false)
        {
            Vector3 applied = Vector3.zero;
            return DOTween.Make<Vector3, Vector3, VectorOptions>(() => applied, x =>
            {
                target.localPosition += x - applied;
                applied = x;
            }, byValue, duration, v => Vector3.zero, DOTween.LerpV3).SetTarget(target);
        }

        /// <summary>Jumps to <paramref name="endValue"/> in <paramref name="numJumps"/> hops of <paramref name="jumpPower"/> height.</summary>
        public static Sequence DOJump(this Transform target, Vector3 endValue, float jumpPower, int numJumps, float duration, bool snapping = false)
        {
            int jumps = Math.Max(1, numJumps);
            var move = DOTween.Make<Vector3, Vector3, VectorOptions>(() => target.position, x => target.position = x, endValue, duration, v => v,
                (a, b, e) =>
                {
                    Vector3 p = DOTween.LerpV3(a, b, e);
                    float u = e * jumps;
                    u -= (float)Math.Floor(u);
                    if (e >= 1f) u = 0f;
                    p.y += jumpPower * 4f * u * (1f - u);
                    return p;
                }).SetEase(Ease.Linear);
            var s = DOTween.Sequence().SetTarget(target);
            s.Append(move);
            return s;
        }

        // ---- Transform: scale ----
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, Vector3 endValue, float duration)
            => V3(() => target.localScale, x => target.localScale = x, endValue, duration, target);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, float endValue, float duration)
            => V3(() => target.localScale, x => target.localScale = x, new Vector3(endValue, endValue, endValue), duration, target);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScaleX(this Transform target, float endValue, float duration)
            => Axis(() => target.localScale, x => target.localScale = x, 0, endValue, duration, target);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScaleY(this Transform target, float endValue, float duration)
            => Axis(() => target.localScale, x => target.localScale = x, 1, endValue, duration, target);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScaleZ(this Transform target, float endValue, float duration)
            => Axis(() => target.localScale, x => target.localScale = x, 2, endValue, duration, target);

        // ---- Transform: rotation ----
        public static TweenerCore<Quaternion, Vector3, QuaternionOptions> DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
            => Rotate(() => target.rotation, x => target.rotation = x, endValue, duration, mode, target);

        public static TweenerCore<Quaternion, Vector3, QuaternionOptions> DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
            => Rotate(() => target.localRotation, x => target.localRotation = x, endValue, duration, mode, target);

        public static TweenerCore<Quaternion, Quaternion, NoOptions> DORotateQuaternion(this Transform target, Quaternion endValue, float duration)
            => DOTween.To(() => target.rotation, x => target.rotation = x, endValue, duration).SetTarget(target);

        public static TweenerCore<Quaternion, Quaternion, NoOptions> DOLocalRotateQuaternion(this Transform target, Quaternion endValue, float duration)
            => DOTween.To(() => target.localRotation, x => target.localRotation = x, endValue, duration).SetTarget(target);

        static TweenerCore<Quaternion, Vector3, QuaternionOptions> Rotate(DOGetter<Quaternion> g, DOSetter<Quaternion> s, Vector3 end, float duration, RotateMode mode, object target)
        {
            Quaternion startRot = Quaternion.identity;
            var t = DOTween.Make<Quaternion, Vector3, QuaternionOptions>(g, s, end, duration,
                q => { startRot = q; return q.eulerAngles; },
                (a, b, e) =>
                {
                    switch (mode)
                    {
                        case RotateMode.WorldAxisAdd: return Quaternion.Euler(b * e) * startRot;
                        case RotateMode.LocalAxisAdd: return startRot * Quaternion.Euler(b * e);
                        case RotateMode.FastBeyond360: return Quaternion.Euler(DOTween.LerpV3(a, b, e));
                        default:
                            // The shortest way round to the end angles.
                            var d = new Vector3(Mathf.DeltaAngle(a.x, b.x), Mathf.DeltaAngle(a.y, b.y), Mathf.DeltaAngle(a.z, b.z));
                            return Quaternion.Euler(a + d * e);
                    }
                });
            t.plugOptions.rotateMode = mode;
            return t.SetTarget(target);
        }

        // ---- Transform: punches and paths ----

        /// <summary>Offset factor of a punch at eased time <paramref name="e"/>: half-waves that shrink to 0, back-swings scaled by elasticity.</summary>
        internal static float PunchFactor(float e, int vibrato, float elasticity)
        {
            if (e <= 0f || e >= 1f) return 0f;
            int n = Math.Max(1, vibrato);
            float x = e * n;
            int k = (int)Math.Floor(x);
            float u = x - k;
            float amp = (float)(n - k) / n;
            float f = (float)Math.Sin(Math.PI * u) * amp;
            return k % 2 == 1 ? -f * Mathf.Clamp01(elasticity) : f;
        }

        static Tweener Punch(DOGetter<Vector3> g, DOSetter<Vector3> s, Vector3 punch, float duration, int vibrato, float elasticity, object target)
            => DOTween.Make<Vector3, Vector3, VectorOptions>(g, s, punch, duration, v => v,
                (a, b, e) => a + b * PunchFactor(e, vibrato, elasticity)).SetTarget(target);

        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
            => Punch(() => target.localScale, x => target.localScale = x, punch, duration, vibrato, elasticity, target);

        public static Tweener DOPunchPosition(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f, bool snapping = false)
            => Punch(() => target.localPosition, x => target.localPosition = x, punch, duration, vibrato, elasticity, target);

        public static Tweener DOPunchRotation(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
            => Punch(() => target.localEulerAngles, x => target.localEulerAngles = x, punch, duration, vibrato, elasticity, target);

        /// <summary>Moves through <paramref name="path"/> (from the current local position), straight or on a Catmull-Rom curve.</summary>
        public static TweenerCore<Vector3, Path, PathOptions> DOLocalPath(this Transform target, Vector3[] path, float duration,
            PathType pathType = PathType.Linear, PathMode pathMode = PathMode.Full3D, int resolution = 10, Color? gizmoColor = null)
            => PathTween(() => target.localPosition, x => target.localPosition = x, path, duration, pathType, target);

        public static TweenerCore<Vector3, Path, PathOptions> DOPath(this Transform target, Vector3[] path, float duration,
            PathType pathType = PathType.Linear, PathMode pathMode = PathMode.Full3D, int resolution = 10, Color? gizmoColor = null)
            => PathTween(() => target.position, x => target.position = x, path, duration, pathType, target);

        /// <summary>
        /// pathMode, resolution and gizmoColor are ignored here, and each segment gets an equal
        /// share of the time whatever its length, whereas DOTween moves at a constant speed along
        /// the path's length.
        /// </summary>
        static TweenerCore<Vector3, Path, PathOptions> PathTween(DOGetter<Vector3> g, DOSetter<Vector3> s, Vector3[] path, float duration, PathType type, object target)
        {
            var end = new Path(type, path ?? new Vector3[0]);
            return DOTween.Make<Vector3, Path, PathOptions>(g, s, end, duration,
                v =>
                {
                    var pts = new Vector3[end.wps.Length + 1];
                    pts[0] = v;
                    Array.Copy(end.wps, 0, pts, 1, end.wps.Length);
                    return new Path(type, pts);
                },
                (a, b, e) => PathPoint(a.wps, a.type, e)).SetTarget(target);
        }

        internal static Vector3 PathPoint(Vector3[] p, PathType type, float e)
        {
            if (p.Length == 0) return Vector3.zero;
            if (p.Length == 1) return p[0];
            e = Mathf.Clamp01(e);
            int segs = p.Length - 1;
            float x = e * segs;
            int i = Math.Min(segs - 1, (int)Math.Floor(x));
            float u = x - i;
            // CubicBezier falls back to straight segments in this stub, while DOTween draws it as
            // a curve.
            if (type != PathType.CatmullRom) return DOTween.LerpV3(p[i], p[i + 1], u);
            Vector3 p0 = p[Math.Max(0, i - 1)], p1 = p[i], p2 = p[i + 1], p3 = p[Math.Min(p.Length - 1, i + 2)];
            float u2 = u * u, u3 = u2 * u;
            return 0.5f * ((2f * p1) + (-p0 + p2) * u + (2f * p0 - 5f * p1 + 4f * p2 - p3) * u2 + (-p0 + 3f * p1 - 3f * p2 + p3) * u3);
        }

        // ---- RectTransform ----
        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
            => V2(() => target.anchoredPosition, x => target.anchoredPosition = x, endValue, duration, target);

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPosX(this RectTransform target, float endValue, float duration, bool snapping = false)
            => DOTween.Make<Vector2, Vector2, VectorOptions>(() => target.anchoredPosition,
                x => target.anchoredPosition = new Vector2(x.x, target.anchoredPosition.y), new Vector2(endValue, 0f), duration, v => v,
                (a, b, e) => new Vector2(a.x + (b.x - a.x) * e, a.y)).SetTarget(target);

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false)
            => DOTween.Make<Vector2, Vector2, VectorOptions>(() => target.anchoredPosition,
                x => target.anchoredPosition = new Vector2(target.anchoredPosition.x, x.y), new Vector2(0f, endValue), duration, v => v,
                (a, b, e) => new Vector2(a.x, a.y + (b.y - a.y) * e)).SetTarget(target);

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
            => V2(() => target.sizeDelta, x => target.sizeDelta = x, endValue, duration, target);

        public static Tweener DOPunchAnchorPos(this RectTransform target, Vector2 punch, float duration, int vibrato = 10, float elasticity = 1f, bool snapping = false)
            => DOTween.Make<Vector2, Vector2, VectorOptions>(() => target.anchoredPosition, x => target.anchoredPosition = x, punch, duration, v => v,
                (a, b, e) => a + b * PunchFactor(e, vibrato, elasticity)).SetTarget(target);

        // ---- Graphics, groups, audio, scroll ----
        public static TweenerCore<Color, Color, ColorOptions> DOColor(this Graphic target, Color endValue, float duration)
            => C(() => target.color, x => target.color = x, endValue, duration, target);

        public static TweenerCore<Color, Color, ColorOptions> DOFade(this Graphic target, float endValue, float duration)
            => Alpha(() => target.color, x => target.color = x, endValue, duration, target);

        public static TweenerCore<Color, Color, ColorOptions> DOColor(this SpriteRenderer target, Color endValue, float duration)
            => C(() => target.color, x => target.color = x, endValue, duration, target);

        public static TweenerCore<Color, Color, ColorOptions> DOFade(this SpriteRenderer target, float endValue, float duration)
            => Alpha(() => target.color, x => target.color = x, endValue, duration, target);

        public static TweenerCore<float, float, FloatOptions> DOFade(this CanvasGroup target, float endValue, float duration)
            => F(() => target.alpha, x => target.alpha = x, endValue, duration, target);

        public static TweenerCore<float, float, FloatOptions> DOFade(this AudioSource target, float endValue, float duration)
            => F(() => target.volume, x => target.volume = x, endValue < 0f ? 0f : endValue > 1f ? 1f : endValue, duration, target);

        public static Tweener DONormalizedPos(this ScrollRect target, Vector2 endValue, float duration, bool snapping = false)
            => V2(() => target.normalizedPosition, x => target.normalizedPosition = x, endValue, duration, target);

        // ---- Kill / complete by target ----
        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);
        public static int DOComplete(this Component target, bool withCallbacks = false) => DOTween.Complete(target, withCallbacks);
    }
}
