/*
 * Plays the random-event presentation as one coroutine over an IRandomEventStage. The board
 * appears, the narrator speaks, the die rolls to roll.Number, the board scrolls to that row with
 * ticks and a drumroll, then the reveal, the outcome spectacle and the exit follow. Every sound
 * and visual goes through the stage. Play polls BoardIsPlaying and OutcomeSpectacleIsPlaying, so
 * each board motion ends before the next begins. NarratorLines lists the voice lines in the order
 * Play speaks them for the same flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Syretec
{
    public sealed class RandomEventChoreography
    {
        public const float BoardLandingHitSeconds = 0.7f;
        public const float BoardLandingHitLeadSeconds = 0.15f;
        public const float DieRollSeconds = 2.5f;
        public const float DieHeartbeatIntervalSeconds = 1.1f;
        public const float DieHeartbeatVolume = 0.8f;
        public const float DieHeartbeatPitch = 1.3f;
        public const float DieHoldSeconds = 1.1f;

        /// <summary>
        /// The short form swaps RollIntro and DieName for RollShort, as Play's branch does.
        /// </summary>
        public static NarratorDialogue[] NarratorLines(bool playFullDieIntro) => playFullDieIntro
            ? new[]
            {
                NarratorDialogue.RandomEventIntro,
                NarratorDialogue.RandomEventTitle,
                NarratorDialogue.RandomEventRollIntro,
                NarratorDialogue.RandomEventDieName,
                NarratorDialogue.RandomEventReveal
            }
            : new[]
            {
                NarratorDialogue.RandomEventIntro,
                NarratorDialogue.RandomEventTitle,
                NarratorDialogue.RandomEventRollShort,
                NarratorDialogue.RandomEventReveal
            };

        public IEnumerator Play(IRandomEventStage stage, RandomEventRoll roll, string boardTitle, bool playFullDieIntro)
        {
            if (stage == null) throw new ArgumentNullException(nameof(stage));
            if (roll == null) throw new ArgumentNullException(nameof(roll));

            // Board text and the outcome description are handed over before anything is spoken.
            stage.SetBoardText(boardTitle, roll.Title);
            stage.PrepareOutcomeDescription(roll.Description);

            yield return stage.Speak(NarratorDialogue.RandomEventIntro, true);

            stage.PlaySound(SoundEffectCommon.UI_Slide_Quick_1);

            stage.PlaySound(SoundEffectCommon.UI_Doors_Target_Map_Slide, pitch: 1.2f);

            stage.PlayBoard(RandomEventBoardMotion.Appear);
            // The landing hit sounds 0.7 s after Appear starts, and the shake follows 0.15 s
            // later. Then the loop waits for the appear motion to end.
            yield return stage.Wait(BoardLandingHitSeconds);
            stage.PlaySound(SoundEffectCommon.UI_Hit_Dramatic_4);
            yield return stage.Wait(BoardLandingHitLeadSeconds);
            stage.Shake(0.5f, 30, 0.6f);
            while (stage.BoardIsPlaying) yield return null;

            stage.PlayBoard(RandomEventBoardMotion.Idle);
            yield return stage.Wait(0.3f);

            yield return stage.SpeakVoiceOnly(NarratorDialogue.RandomEventTitle);
            if (playFullDieIntro)
            {
                yield return stage.SpeakVoiceOnly(NarratorDialogue.RandomEventRollIntro);
                yield return stage.SpeakVoiceOnly(NarratorDialogue.RandomEventDieName);
            }
            else
                yield return stage.SpeakVoiceOnly(NarratorDialogue.RandomEventRollShort);

            yield return stage.RollDie(
                roll.Number,
                DieRollSeconds,
                onFirstImpact: () =>
                {
                    // Both opening thuds land together; the roll's moving cue sounds under them.
                    stage.PlaySound(SoundEffectCommon.Generic_Impact_Huge_Crumble_1, DieHeartbeatVolume);
                    stage.PlaySound(SoundEffectCommon.Object_Launcher_Dice_Roll_1);
                    stage.Shake(0.3f, 38, 0.55f);
                },
                onSettled: () => stage.PlaySound(SoundEffectCommon.UI_Confirmation_Jingle_1),
                onHeartbeat: () => stage.PlaySound(SoundEffectCommon.Generic_Object_Heartbeat_1, DieHeartbeatVolume, DieHeartbeatPitch),
                heartbeatIntervalSeconds: DieHeartbeatIntervalSeconds);
            // The settled die is held for the same 1.1 s as one heartbeat interval before it is
            // dismissed.
            yield return stage.Wait(DieHeartbeatIntervalSeconds);
            yield return stage.DismissDie();

            yield return stage.SpeakVoiceOnly(NarratorDialogue.RandomEventReveal);

            stage.PlaySound(SoundEffectCommon.Generic_Drumroll_Roll_Long_1, BoardLandingHitSeconds);
            int selectedRow = stage.BoardSelectedRow;
            // This is the predicted length of the scroll, not a measured one, and it is 0 when the
            // board already sits on the rolled row.
            float scrollSeconds = selectedRow == roll.Number
                ? 0f
                : RandomEventBoardAnimation.Duration(RandomEventBoardMotion.Scroll, roll.Number, selectedRow);
            if (selectedRow != roll.Number)
            {
                stage.PlayBoard(RandomEventBoardMotion.Scroll, roll.Number);
                // A tick plays whenever the scroll crosses a multiple of four rows. Moving from
                // 3.9 to 4.1 plays one tick, but crossing two multiples in one frame still plays
                // only one.
                int lastTick = TickIndex(stage.BoardScrollPosition);
                while (stage.BoardIsPlaying)
                {
                    int tick = TickIndex(stage.BoardScrollPosition);
                    if (tick != lastTick)
                    {
                        lastTick = tick;
                        stage.PlayScrollTick();
                    }
                    yield return null;
                }
            }
            // Pads the drumroll to at least 1.5 s. A 0.9 s scroll waits 0.6 s more, and no scroll
            // waits the full 1.5 s.
            if (scrollSeconds < DrumrollMinimumSeconds)
                yield return stage.Wait(DrumrollMinimumSeconds - scrollSeconds);
            stage.StopSound(SoundEffectCommon.Generic_Drumroll_Roll_Long_1);
            stage.PlaySound(SoundEffectCommon.Generic_Drumroll_Crash_1);

            stage.PlaySound(SoundEffectCommon.General_Book_Page_Flip_1);
            stage.PlayBoard(RandomEventBoardMotion.Reveal);
            while (stage.BoardIsPlaying) yield return null;
            stage.PlaySound(SoundEffectCommon.UI_Confirmations_Reward_1);

            stage.PlaySound(SoundEffectCommon.UI_Applause_And_Cheering_1, DieHeartbeatVolume);

            stage.PlayBoard(RandomEventBoardMotion.Idle);
            yield return stage.Wait(1.8f);

            // The spectacle runs while the description is spoken, and only then does the loop wait
            // for it to finish.
            stage.StartOutcomeSpectacle(roll);
            yield return stage.SpeakOutcomeDescription(roll.Description);

            while (stage.OutcomeSpectacleIsPlaying) yield return null;

            stage.PlaySound(SoundEffectCommon.UI_Slide_Quick_2);

            stage.PlaySound(SoundEffectCommon.UI_Doors_Target_Map_Slide);
            stage.PlayBoard(RandomEventBoardMotion.Exit);
            while (stage.BoardIsPlaying) yield return null;
        }

        /// <summary>Board rows scrolled per tick sound.</summary>
        public const float ScrollTickRows = 4f;

        /// <summary>
        /// Floor, unlike an int cast, keeps negative positions in their own bands: −0.5 gives −1,
        /// not 0.
        /// </summary>
        private static int TickIndex(float scrollPosition)
            => (int)Math.Floor(scrollPosition / ScrollTickRows);

        /// <summary>Even on a found row there is drumroll suspense: the scroll's result must
        /// not arrive before this many seconds have passed.</summary>
        public const float DrumrollMinimumSeconds = 1.5f;

    }
}
