/*
 * Pulses the alpha of sprite colours and the intensity of 2D lights together, scaling each
 * object's stored peak by one shared strength. Configure validates its inputs, copies the arrays
 * and records each object's current colour and intensity as its peak. Update adds frame time to a
 * clock that restarts at zero on enable, and ShowAt turns that time into a strength through
 * Strength. OnDisable writes the peaks back, and drawing and restoring both need the peak arrays
 * to match the object arrays in length.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Syretec
{
    /// A living light: a steady glow that softly pulses, opacity changing and nothing else.
    [DisallowMultipleComponent]
    public sealed class GlowPulse : MonoBehaviour
    {
        [SerializeField] private SpriteRenderer[] renderers = Array.Empty<SpriteRenderer>();

        [SerializeField] private Light2D[] lights = Array.Empty<Light2D>();

        [SerializeField] private float period = 10f;

        [SerializeField, Range(0f, 1f)] private float minimum = 0.5f;

        [SerializeField] private float phase;

        [SerializeField, Range(0f, 1f)] private float flutter;

        // Each object's own peak: the colour alpha and intensity it is dealt with.
        [SerializeField, HideInInspector] private Color[] peakColors = Array.Empty<Color>();

        [SerializeField, HideInInspector] private float[] peakIntensities = Array.Empty<float>();

        /// <summary>
        /// Seconds since the last enable or Configure, advanced by Time.deltaTime in Update.
        /// </summary>
        private double elapsed;

        public void Configure(
            SpriteRenderer[] renderers,
            Light2D[] lights,
            float period,
            float minimum,
            float phase,
            float flutter
        )
        {
            if (renderers == null || lights == null || renderers.Length + lights.Length == 0)
                throw new ArgumentException("A glow pulse needs at least one sprite or light.");
            if (Array.IndexOf(renderers, null) >= 0 || Array.IndexOf(lights, null) >= 0)
                throw new ArgumentException("A glow pulse cannot drive a missing sprite or light.");
            // The negated comparison also rejects NaN, which fails every comparison.
            if (!(period > 0f) || float.IsInfinity(period))
                throw new ArgumentOutOfRangeException(nameof(period));
            if (!(minimum >= 0f) || !(minimum <= 1f))
                throw new ArgumentOutOfRangeException(nameof(minimum));
            if (float.IsNaN(phase) || float.IsInfinity(phase))
                throw new ArgumentOutOfRangeException(nameof(phase));
            if (!(flutter >= 0f) || !(flutter <= 1f))
                throw new ArgumentOutOfRangeException(nameof(flutter));

            this.renderers = (SpriteRenderer[])renderers.Clone();
            this.lights = (Light2D[])lights.Clone();
            peakColors = Array.ConvertAll(this.renderers, renderer => renderer.color);
            peakIntensities = Array.ConvertAll(this.lights, light => light.intensity);
            this.period = period;
            this.minimum = minimum;
            // Only the fractional cycle offset is kept, and a negative phase stays negative (-1.25
            // becomes -0.25). The sine has the same value either way.
            this.phase = phase % 1f;
            this.flutter = flutter;
            elapsed = 0.0;
            // Applies the new peaks at once, and does nothing while the component is inactive.
            ShowAt(0.0);
        }

        /// Every object scales its OWN established peak by one strength, so their relative
        /// brightness stays as authored.
        public static float Strength(double seconds, float period, float minimum, float phase, float flutter)
        {
            // A sine wave in [0, 1] over the period. For example, with period 10 and phase 0, 2.5
            // s gives a quarter cycle, sin(π/2) = 1 and breath 1, while 7.5 s gives breath 0.
            var breath =
                0.5
                + 0.5
                    * Math.Sin((2.0 * Math.PI) * (((seconds % period) / period) + phase));
            if (flutter > 0f)
            {
                // Two high, incommensurate rates: lit and beholding you, never a metronome.
                var noise = 0.5 + 0.5 * (0.65 * Math.Sin(seconds * 5.7) + 0.35 * Math.Sin(seconds * 9.1));
                // The noise weights sum to one, so noise stays in [0, 1], and this weighted
                // average keeps breath there too. With flutter 1, breath 1 and noise 0, the result
                // is 0.5.
                breath = (breath + flutter * noise) / (1f + flutter);
            }
            // Maps breath onto [minimum, 1]: with minimum 0.5, breath 0 gives 0.5 and breath 1
            // gives 1.
            return minimum + (1f - minimum) * (float)breath;
        }

        public void ShowAt(double seconds)
        {
            // Skips drawing when the peak arrays do not line up with the object arrays, so
            // peakColors[index] and peakIntensities[index] stay in range.
            if (!isActiveAndEnabled || !HasPeaks)
                return;
            var strength = Strength(seconds, period, minimum, phase, flutter);
            for (var index = 0; index < renderers.Length; index += 1)
            {
                if (renderers[index] == null)
                    continue;
                var color = peakColors[index];
                // Only the alpha is scaled; the RGB of the peak colour is kept.
                color.a *= strength;
                renderers[index].color = color;
            }
            for (var index = 0; index < lights.Length; index += 1)
                if (lights[index] != null)
                    lights[index].intensity = peakIntensities[index] * strength;
        }

        private bool HasPeaks =>
            peakColors.Length == renderers.Length && peakIntensities.Length == lights.Length;

        private void OnEnable()
        {
            elapsed = 0.0;
            ShowAt(0.0);
        }

        private void Update()
        {
            elapsed += Time.deltaTime;
            ShowAt(elapsed);
        }

        /// The established peaks are put back exactly: the art owns brightness, not the behaviour.
        private void OnDisable()
        {
            // Restores nothing when the arrays do not line up, for the same indexing reason as in
            // ShowAt.
            if (!HasPeaks)
                return;
            for (var index = 0; index < renderers.Length; index += 1)
                if (renderers[index] != null)
                    renderers[index].color = peakColors[index];
            for (var index = 0; index < lights.Length; index += 1)
                if (lights[index] != null)
                    lights[index].intensity = peakIntensities[index];
        }
    }
}
