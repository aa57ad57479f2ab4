// Stand-in for DOTween (DG.Tweening): the ease curves (normalized time in, eased fraction out).
using System;

namespace DG.Tweening.Core.Easing
{
    public static class EaseManager
    {
        const float PiOver2 = (float)(Math.PI / 2);
        const float TwoPi = (float)(Math.PI * 2);

        /// <summary>Eased fraction for <paramref name="time"/> of <paramref name="duration"/>.</summary>
        public static float Evaluate(Ease ease, float time, float duration, float overshootOrAmplitude, float period)
        {
            float t = duration <= 0f ? 1f : time / duration;
            return Evaluate(ease, t, overshootOrAmplitude, period);
        }

        internal static float Evaluate(Ease ease, float t, float s, float period)
        {
            switch (ease)
            {
                // A custom ease gives plain progress in this stub. DOTween instead runs the
                // tween's own curve or function.
                case Ease.Linear: case Ease.Unset: case Ease.INTERNAL_Custom: return t;
                case Ease.INTERNAL_Zero: return 1f;
                case Ease.InSine: return 1f - (float)Math.Cos(t * PiOver2);
                case Ease.OutSine: return (float)Math.Sin(t * PiOver2);
                case Ease.InOutSine: return -0.5f * ((float)Math.Cos(Math.PI * t) - 1f);
                case Ease.InQuad: return t * t;
                case Ease.OutQuad: return -t * (t - 2f);
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : 1f - Pow(-2f * t + 2f, 2) / 2f;
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: return 1f - Pow(1f - t, 3);
                case Ease.InOutCubic: return t < 0.5f ? 4f * t * t * t : 1f - Pow(-2f * t + 2f, 3) / 2f;
                case Ease.InQuart: return Pow(t, 4);
                case Ease.OutQuart: return 1f - Pow(1f - t, 4);
                case Ease.InOutQuart: return t < 0.5f ? 8f * Pow(t, 4) : 1f - Pow(-2f * t + 2f, 4) / 2f;
                case Ease.InQuint: return Pow(t, 5);
                case Ease.OutQuint: return 1f - Pow(1f - t, 5);
                case Ease.InOutQuint: return t < 0.5f ? 16f * Pow(t, 5) : 1f - Pow(-2f * t + 2f, 5) / 2f;
                case Ease.InExpo: return t <= 0f ? 0f : (float)Math.Pow(2, 10 * (t - 1f));
                case Ease.OutExpo: return t >= 1f ? 1f : 1f - (float)Math.Pow(2, -10 * t);
                case Ease.InOutExpo:
                    if (t <= 0f) return 0f;
                    if (t >= 1f) return 1f;
                    return t < 0.5f ? (float)Math.Pow(2, 20 * t - 10) / 2f : (2f - (float)Math.Pow(2, -20 * t + 10)) / 2f;
                case Ease.InCirc: return 1f - (float)Math.Sqrt(Math.Max(0f, 1f - t * t));
                case Ease.OutCirc: return (float)Math.Sqrt(Math.Max(0f, 1f - (t - 1f) * (t - 1f)));
                case Ease.InOutCirc:
                    return t < 0.5f
                        ? (1f - (float)Math.Sqrt(Math.Max(0f, 1f - 4f * t * t))) / 2f
                        : ((float)Math.Sqrt(Math.Max(0f, 1f - Pow(-2f * t + 2f, 2))) + 1f) / 2f;
                case Ease.InBack: return t * t * ((s + 1f) * t - s);
                case Ease.OutBack: { float u = t - 1f; return u * u * ((s + 1f) * u + s) + 1f; }
                case Ease.InOutBack:
                {
                    float c = s * 1.525f;
                    return t < 0.5f
                        ? (Pow(2f * t, 2) * ((c + 1f) * 2f * t - c)) / 2f
                        : (Pow(2f * t - 2f, 2) * ((c + 1f) * (t * 2f - 2f) + c) + 2f) / 2f;
                }
                case Ease.InElastic: return 1f - Elastic(1f - t, s, period);
                case Ease.OutElastic: return Elastic(t, s, period);
                case Ease.InOutElastic:
                    return t < 0.5f ? (1f - Elastic(1f - 2f * t, s, period)) / 2f : (1f + Elastic(2f * t - 1f, s, period)) / 2f;
                case Ease.InBounce: return 1f - Bounce(1f - t);
                case Ease.OutBounce: return Bounce(t);
                case Ease.InOutBounce: return t < 0.5f ? (1f - Bounce(1f - 2f * t)) / 2f : (1f + Bounce(2f * t - 1f)) / 2f;
                // DOTween shapes Flash, InFlash, OutFlash and InOutFlash into a flashing curve;
                // this stub does not.
                default: return t; // Flash eases: plain progress
            }
        }

        static float Pow(float v, int n)
        {
            float r = 1f;
            for (int i = 0; i < n; i++) r *= v;
            return r;
        }

        // Out-elastic: overshoots around 1 and settles; amplitude below 1 counts as 1.
        static float Elastic(float t, float amplitude, float period)
        {
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            float p = period > 0f ? period : 0.3f;
            float a = amplitude < 1f ? 1f : amplitude;
            float shift = p / TwoPi * (float)Math.Asin(1f / a);
            return a * (float)Math.Pow(2, -10 * t) * (float)Math.Sin((t - shift) * TwoPi / p) + 1f;
        }

        static float Bounce(float t)
        {
            const float n = 7.5625f, d = 2.75f;
            if (t < 1f / d) return n * t * t;
            if (t < 2f / d) { t -= 1.5f / d; return n * t * t + 0.75f; }
            if (t < 2.5f / d) { t -= 2.25f / d; return n * t * t + 0.9375f; }
            t -= 2.625f / d;
            return n * t * t + 0.984375f;
        }
    }
}
