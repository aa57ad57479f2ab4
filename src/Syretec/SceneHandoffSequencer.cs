using System;
using System.Collections;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Owns the black cover of a scene handoff and decides when it is allowed to fade in: it fades
    /// to black, requests the scene load, waits (up to a cap) for the destination to mark its first
    /// view ready, then fades in.
    /// </summary>
    public sealed class SceneHandoffSequencer
    {
        public const float DefaultFadeOutSeconds = 1f;
        public const float DefaultFadeInSeconds = 1f;
        public const float DefaultMaxContentWaitSeconds = 10f;
        private readonly ISceneHandoffView view;
        private readonly float fadeOutSeconds;
        private readonly float fadeInSeconds;
        private readonly float maxContentWaitSeconds;
        private readonly Func<float> deltaTimeProvider;

        /// <summary>
        /// The handoff in flight, if any — for components that must not raise their own cover over a
        /// black screen that is already there. Set by <see cref="Begin"/> and cleared when that
        /// handoff has faded in.
        /// </summary>
        public static SceneHandoffSequencer Active { get; private set; }

        /// <summary>
        /// True while the active handoff's cover is up — after its fade-out, before it fades in.
        /// </summary>
        public static bool IsHoldingBlackCover => Active != null && Active.IsHoldingBlack;

        /// <summary><c>true</c> once the destination scene has been asked to load.</summary>
        public bool SceneLoadRequested { get; private set; }

        /// <summary><c>true</c> once the destination scene has marked its first view ready.</summary>
        public bool ContentReady { get; private set; }

        /// <summary><c>true</c> once the fade in has actually been raised.</summary>
        public bool FadeInStarted { get; private set; }

        /// <summary><c>true</c> once the fade out has finished, i.e. the screen is entirely black.</summary>
        public bool FadeOutComplete { get; private set; }

        /// <summary>
        /// True while the screen is entirely black — after fade-out, before fade-in.
        /// </summary>
        public bool IsHoldingBlack => FadeOutComplete && !FadeInStarted;

        /// <summary>
        /// <paramref name="deltaTimeProvider"/> advances the wait for content; it defaults to unscaled
        /// delta time, so a paused game does not stop the cap's clock.
        /// </summary>
        public SceneHandoffSequencer(
            ISceneHandoffView view,
            float fadeOutSeconds = DefaultFadeOutSeconds,
            float fadeInSeconds = DefaultFadeInSeconds,
            float maxContentWaitSeconds = DefaultMaxContentWaitSeconds,
            Func<float> deltaTimeProvider = null)
        {
            this.view = view ?? throw new ArgumentNullException(nameof(view));
            this.fadeOutSeconds = fadeOutSeconds;
            this.fadeInSeconds = fadeInSeconds;
            this.maxContentWaitSeconds = maxContentWaitSeconds;
            this.deltaTimeProvider = deltaTimeProvider ?? (() => Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Creates a handoff and registers it as <see cref="Active"/>, so the rest of the game can
        /// tell a black screen is expected and must not be covered.
        /// </summary>
        public static SceneHandoffSequencer Begin(
            ISceneHandoffView view,
            float fadeOutSeconds = DefaultFadeOutSeconds,
            float fadeInSeconds = DefaultFadeInSeconds,
            float maxContentWaitSeconds = DefaultMaxContentWaitSeconds,
            Func<float> deltaTimeProvider = null)
        {
            // A newer Begin replaces the previous handoff, and the previous one's Run then leaves
            // Active alone when it ends.
            Active = new SceneHandoffSequencer(view, fadeOutSeconds, fadeInSeconds, maxContentWaitSeconds, deltaTimeProvider);
            return Active;
        }

        /// <summary>
        /// The destination scene's signal that its first view is on screen, so the fade in reveals
        /// it.
        ///
        /// Consumed rather than waited on: because it flips a flag instead of completing a coroutine, a
        /// scene that never calls it cannot stall the handoff — the cap still ends the wait.
        /// </summary>
        public void MarkContentReady()
        {
            ContentReady = true;
        }

        internal static void ResetActiveForTests()
        {
            Active = null;
        }

        /// <summary>
        /// True when no environment transition is running and <paramref name="currentEnvironmentId"/>
        /// is the required environment, or when no environment is required.
        /// </summary>
        public static bool IsFirstViewReady(string requiredEnvironmentId, string currentEnvironmentId, bool environmentTransitioning)
        {
            // A transition in progress always blocks readiness, even when no environment is
            // required.
            if (environmentTransitioning)
            {
                return false;
            }

            if (string.IsNullOrEmpty(requiredEnvironmentId))
            {
                return true;
            }

            return string.Equals(requiredEnvironmentId, currentEnvironmentId, StringComparison.Ordinal);
        }

        public IEnumerator Run()
        {
            yield return view.FadeToBlack(fadeOutSeconds);
            // This is set only after the fade completes, so IsHoldingBlack is never true while the
            // screen is still partly visible.
            FadeOutComplete = true;

            // The load is requested only under full black, so the scene swap is never seen.
            view.RequestSceneLoad();
            SceneLoadRequested = true;

            float waitedSeconds = 0f;
            while (!ContentReady && waitedSeconds < maxContentWaitSeconds)
            {
                yield return null;
                // The time is added after the yield, so at least one frame passes before the cap
                // is counted, and a ready mark set on this frame is seen first.
                waitedSeconds += deltaTimeProvider();
            }

            if (!ContentReady)
            {
                Debug.LogWarning(
                    "[SceneHandoffSequencer] Destination scene never marked its first view ready " +
                    $"within {maxContentWaitSeconds:0.#}s; fading in anyway.");
            }

            // Set before the fade runs, so IsHoldingBlack goes false as soon as the reveal begins.
            FadeInStarted = true;
            yield return view.FadeIn(fadeInSeconds);

            // Handed back only once the handoff is genuinely finished.
            if (ReferenceEquals(Active, this))
            {
                Active = null;
            }
        }
    }
}
