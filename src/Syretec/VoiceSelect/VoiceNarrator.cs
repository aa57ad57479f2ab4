using DG.Tweening;
using Syretec.HostUi;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoiceSelect
{
    /// <summary>
    /// The narrator's way while she speaks (her book hops as each word inks in, leans toward the text and breathes, her lamp warms,
    /// little sparkles rise from her book while she speaks), and the two between-line motions: the nod, and the sway while she waits.
    /// </summary>
    public sealed class VoiceNarrator : MonoBehaviour, IHostMotion
    {
        private const float HopTime = 0.2f;
        private const float HopHeight = 5f;
        private const float BreathePeriod = 3.2f;
        private const float SwayPeriod = 5.3f;
        private const float SwayDegrees = 1.2f;
        private const float LeanDegrees = 5f;
        private const float LeanTime = 0.16f;
        private const float UnleanTime = 0.24f;
        private const float NodDegrees = 6f;
        private const float NodTime = 0.26f;
        private const float LampLift = 0.1f;
        private const float SparkleLife = 1f;
        private const int WordsPerSparkle = 3;
        private const float StillSparkle = 0.4f;
        [Tooltip("The tome (pivot at its bottom centre): it hops, leans and breathes; its shadow stays on the page.")]
        [SerializeField] private RectTransform body = null;
        [Tooltip("Its line: a hop as each word inks in.")]
        [SerializeField] private InkedSampleLine sample = null;
        [Tooltip("The book's lamp (a soft warm pool over the page): it warms while a voice speaks.")]
        [SerializeField] private UnityEngine.UI.Graphic lamp = null;
        [Tooltip("Her gold sparkles, rising off the tome while it speaks.")]
        [SerializeField] private UnityEngine.UI.Graphic[] sparkles = System.Array.Empty<UnityEngine.UI.Graphic>();
        [Tooltip("Where a sparkle leaves the tome (px from the root's centre) and how far it rises (x, y) over its life.")]
        [SerializeField] private Vector2 mouth = new Vector2(10f, 40f);
        [SerializeField] private Vector2 rise = new Vector2(-26f, 52f);
        private float leanSince = float.NegativeInfinity;
        private int lastSpoken = -1;
        private float hopAt = float.NegativeInfinity;
        private float nodAt = float.NegativeInfinity;
        private float lampRest = -1f;
        private bool speaking;
        private float leanFrom;
        private int words;
        private float[] born;

        //  The resting pose: captured on wake, so the script lands anywhere the layout put the book.
        private Vector2 rest;
        private bool rested;

        public bool Speaking { get { return speaking; } }

        /// <summary>Nods at the listener.</summary>
        public void Nod()
        {
            nodAt = Syretec.HostUi.HostUiMotion.Enabled ? VoiceMotionClock.Now : float.NegativeInfinity;
            Pose();
        }

        /// <summary>Turns the speaking look on or off: the lean eases there and back, and the sparkles reset.</summary>
        public void SetSpeaking(bool on)
        {
            // A repeated call returns early, so the lean, word count and sparkles are not reset
            // mid-ease.
            if (on == speaking) return;
            float now = VoiceMotionClock.Now;
            //  `Lean` reads `speaking`: capture the eased lean before flipping the flag.
            leanFrom = Lean(now);
            speaking = on;
            leanSince = now;
            lastSpoken = -1;
            words = 0;
            Born();
            for (int at = 0; at < born.Length; at++) born[at] = float.NegativeInfinity;
            Pose();
        }

        /// <summary>Clears the hop, the lean's ease and the nod.</summary>
        public void Settle()
        {
            hopAt = float.NegativeInfinity;
            leanSince = float.NegativeInfinity;
            nodAt = float.NegativeInfinity;
            Pose();
        }

        private void Awake()
        {
            Born();
            if (body != null)
            {
                rest = body.anchoredPosition;
                rested = true;
            }
        }

        private void OnDisable()
        {
            //  A sleeping book can't be speaking.
            speaking = false;
            // Clearing every start time leaves the book at rest when it next wakes.
            hopAt = leanSince = nodAt = float.NegativeInfinity;
            Pose();
        }

        //  Pose once a frame, after the line's Update has read the clock.
        private void LateUpdate()
        {
            Pose();
        }

        private void Born()
        {
            // The array is reallocated only when the sparkle count changes, and every sparkle
            // starts unborn.
            if (born != null && born.Length == sparkles.Length) return;
            born = new float[sparkles.Length];
            for (int at = 0; at < born.Length; at++) born[at] = float.NegativeInfinity;
        }

        /// <returns>the eased lean from the pose it left toward its target, now.</returns>
        private float Lean(float now)
        {
            float target = speaking ? LeanDegrees : 0f;
            float t = Mathf.Clamp01((now - leanSince) / (speaking ? LeanTime : UnleanTime));
            return Mathf.Lerp(leanFrom, target, t >= 1f ? 1f : Mathf.SmoothStep(0f, 1f, t));
        }

        //  The poses: the hop, the breath, the sway, the lean and the nod on the book, then the lamp and the sparkles.
        private void Pose()
        {
            if (body == null) return;
            // The rest pose is captured here if body was not yet available at Awake.
            if (!rested)
            {
                rest = body.anchoredPosition;
                rested = true;
            }
            Born();
            bool motion = Syretec.HostUi.HostUiMotion.Enabled;
            float now = VoiceMotionClock.Now;

            //  A freshly spoken word: a hop, and a sparkle every few words.
            if (speaking && sample != null && sample.Speaking)
            {
                int now_words = sample.Spoken;
                if (now_words != lastSpoken)
                {
                    // The first count read after speaking starts only records a baseline. After
                    // that, only a rising count hops, and only with motions on.
                    if (lastSpoken >= 0 && now_words > lastSpoken && motion)
                    {
                        hopAt = now;
                        // The counter increments after the test, so sparkles fall on the 1st, 4th,
                        // 7th hop and so on.
                        if (words++ % WordsPerSparkle == 0)
                        {
                            Emit(now);
                        }
                    }
                    lastSpoken = now_words;
                }
            }

            // When hopAt is negative infinity, hop is 1 and the arc is 0. At hop 0.5 the arc is
            // sin(PI/2) = 1, a 5 px lift.
            float hop = motion ? Mathf.Clamp01((now - hopAt) / HopTime) : 1f;
            float arc = hop < 1f ? Mathf.Sin(Mathf.PI * hop) : 0f;
            // The breath runs from 0 to 1 and back over 3.2 s, and is 0 with motions off.
            float breathe = motion ? 0.5f * (1f - Mathf.Cos(2f * Mathf.PI * now / BreathePeriod)) : 0f;
            float sway = motion ? SwayDegrees * Mathf.Sin(2f * Mathf.PI * now / SwayPeriod) : 0f;
            // With motions off, the lean jumps straight to its target instead of easing.
            float tilt = motion ? Lean(now) : speaking ? LeanDegrees : 0f;
            float nod = motion ? Mathf.Clamp01((now - nodAt) / NodTime) : 1f;
            // OutBack with overshoot 2 starts the nod at 6 degrees, swings past rest, and settles
            // at 0 when nod reaches 1.
            float nodded = nod < 1f ? NodDegrees * (1f - DOVirtual.EasedValue(0f, 1f, nod, Ease.OutBack, 2f)) : 0f;

            body.anchoredPosition = rest + new Vector2(0f, HopHeight * arc);
            //  The book narrows with the hop, then with its breath.
            body.localScale = new Vector3(1f - 0.06f * arc - 0.01f * breathe, 1f - 0.02f * (1f - breathe) - 0.02f * arc, 1f);
            body.localRotation = Quaternion.Euler(0f, 0f, tilt + sway + nodded);
            PoseLamp(motion, now);

            //  The sparkles: each one's clock from its birth, out to rise, spark and die.
            for (int sparkle = 0; sparkle < sparkles.Length; sparkle++)
            {
                UnityEngine.UI.Graphic star = sparkles[sparkle];
                if (star == null) continue;
                // An unborn sparkle has born at negative infinity, so its fraction is negative
                // infinity and it stays hidden.
                float fraction = (now - born[sparkle]) / SparkleLife;
                //  With motions off, the first sparkle is parked mid-rise while she speaks.
                bool parked = !motion && speaking && sparkle == 0;
                float poseFraction = parked ? StillSparkle : fraction;
                // && binds tighter than ||, so a parked sparkle is live even with motions off.
                bool live = parked || motion && poseFraction >= 0f && poseFraction < 1f;
                if (star.gameObject.activeSelf != live) star.gameObject.SetActive(live);
                if (!live) continue;
                RectTransform star_rect = star.rectTransform;
                float drift = 4f * Mathf.Sin(poseFraction * 7f + sparkle);
                star_rect.anchoredPosition = mouth + new Vector2(rise.x * poseFraction + drift, rise.y * poseFraction);
                //  Swell over the first quarter of its life, then shrink to half.
                float size = poseFraction < 0.25f ? Mathf.SmoothStep(HopTime, 1f, poseFraction / 0.25f) : Mathf.SmoothStep(1f, 0.5f, (poseFraction - 0.25f) / 0.75f);
                star_rect.localScale = new Vector3(size, size, 1f);
                star_rect.localRotation = Quaternion.Euler(0f, 0f, 60f * poseFraction);
                //  A quadratic fade: slow at first, fast at the end.
                Color colour = star.color;
                // At half its life, alpha is 1 - 0.25 = 0.75.
                colour.a = 1f - poseFraction * poseFraction;
                star.color = colour;
            }
        }

        /// <summary>The lamp's warmth: up one lift while she speaks, eased with the lean.</summary>
        private void PoseLamp(bool motion, float now)
        {
            if (lamp == null) return;
            // The -1 sentinel captures the lamp's resting alpha once, at the first pose.
            if (lampRest < 0f) lampRest = lamp.color.a;
            float t = motion ? Mathf.Clamp01((now - leanSince) / (speaking ? LeanTime : UnleanTime)) : 1f;
            // Speaking eases the warmth from 0 to 1, and silence eases it from 1 to 0. A leanSince
            // of negative infinity gives t = 1, the end state.
            float warmth = Mathf.Lerp(speaking ? 0f : 1f, speaking ? 1f : 0f, Mathf.SmoothStep(0f, 1f, t));
            Color colour = lamp.color;
            float alpha = lampRest + LampLift * warmth;
            if (!Mathf.Approximately(colour.a, alpha)) lamp.color = new Color(colour.r, colour.g, colour.b, alpha);
        }

        /// <summary>Gives birth to the oldest sparkle, so live ones are reused last.</summary>
        private void Emit(float now)
        {
            int slot = 0;
            // The smallest born value wins, so unborn slots at negative infinity are used before
            // live ones. An empty array writes nothing.
            for (int at = 1; at < born.Length; at++)
            {
                if (born[at] < born[slot]) slot = at;
            }
            if (born.Length > 0) born[slot] = now;
        }
    }
}
