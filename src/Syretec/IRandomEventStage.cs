/*
 * The methods returning IEnumerator let the event flow yield on speech, die rolls and dismissal.
 * The board and the outcome spectacle are started by plain calls and then polled through their
 * playing flags.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Syretec
{
    /// <summary>Everything the event needs from the live World Map.</summary>
    public interface IRandomEventStage
    {
        IEnumerator Speak(NarratorDialogue line, bool hideAtEnd);
        IEnumerator SpeakVoiceOnly(NarratorDialogue line);
        void PrepareOutcomeDescription(string text);
        IEnumerator SpeakOutcomeDescription(string text);
        void StartOutcomeSpectacle(RandomEventRoll roll);
        bool OutcomeSpectacleIsPlaying { get; }
        void SetBoardText(string boardTitle, string eventTitle);
        void PlayBoard(RandomEventBoardMotion motion, int? targetRow = null);
        bool BoardIsPlaying { get; }
        int BoardSelectedRow { get; }
        float BoardScrollPosition { get; }
        /// <summary>
        /// The three callbacks are passed into the roll and named for first impact, settling, and a
        /// heartbeat at the given interval.
        /// </summary>
        IEnumerator RollDie(int number, float rollSeconds, Action onFirstImpact, Action onSettled, Action onHeartbeat, float heartbeatIntervalSeconds);
        IEnumerator DismissDie();
        void PlaySound(SoundEffectCommon key, float volume = 1f, float pitch = 1f);
        void StopSound(SoundEffectCommon key);
        void PlayScrollTick();
        void Shake(float duration, float magnitudePixels, float cameraMagnitudeUnits);
        /// <summary>
        /// Returns an object rather than an IEnumerator, so a caller can yield it from its own
        /// coroutine as a wait.
        /// </summary>
        object Wait(float seconds);
    }
}
