/*
 * Carries out a random event's stage work: narrator lines through the game's NarratorManager,
 * board text and motion passed straight to the board view, a hundred-sided die rolled in the dice
 * launcher's cage, and sounds and shakes. Coroutines that must run on their own, the spectacle and
 * the shakes, are started on the board view, so they stop if its GameObject is deactivated.
 * RollDie stores the die it builds, and DismissDie later uses it and clears it, so the two are
 * meant to be called in that order. Sounds played through PlaySound are remembered by key so
 * StopSound can stop them again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Syretec.Quality;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
    /// <summary>
    /// The stage's implementation of <see cref="IRandomEventStage"/>: narration, the results board, the die rolled
    /// in the object launcher's cage, and the sounds and shakes the beats ask for.
    /// </summary>
    public sealed class RandomEventStage : IRandomEventStage
    {
        readonly GameManager gameManager;
        readonly GameUIManager uiManager;
        readonly RandomEventBoardView board;
        readonly Transform canvasRoot;
        readonly Camera launcherCamera;
        readonly IRandomEventStageEffects stageEffects;

        /// <summary>
        /// Set by RollDie once the prefab loads and cleared by DismissDie; null means there is
        /// nothing to dismiss.
        /// </summary>
        MysticalD100Die die;

        // The last source started for each sound, so it can be stopped again.
        readonly Dictionary<SoundEffectCommon, AudioSource> startedSounds = new Dictionary<SoundEffectCommon, AudioSource>();

        public RandomEventStage(GameManager gameManager, GameUIManager uiManager, RandomEventBoardView board,
                                Transform canvasRoot, Camera launcherCamera, IRandomEventStageEffects stageEffects)
        {
            this.gameManager = gameManager;
            this.uiManager = uiManager;
            this.board = board;
            this.canvasRoot = canvasRoot;
            this.launcherCamera = launcherCamera;
            this.stageEffects = stageEffects;
        }

        /// <summary>
        /// One narrator line through the game's NarratorManager, with its subtitle. <c>hideAtEnd</c> hides the
        /// narration once the line is done.
        /// </summary>
        public IEnumerator Speak(NarratorDialogue line, bool hideAtEnd)
        {
            NarratorManager narrator = gameManager.narratorManager;
            // Without a narrator the coroutine ends at once, so the sequence moves on silently
            // instead of failing.
            if (narrator == null) yield break;

            yield return narrator.SpeakDialogue(line, hideAtEnd);
        }

        /// <summary>One narrator line voiced without a subtitle.</summary>
        public IEnumerator SpeakVoiceOnly(NarratorDialogue line)
        {
            NarratorManager narrator = gameManager.narratorManager;
            if (narrator == null) yield break;

            yield return narrator.SpeakDialogue(line, false, true);
        }

        public void PrepareOutcomeDescription(string text)
        {
            // Starts preparing the description's voicing before it is spoken.
            gameManager.narratorManager?.PrefetchDynamicText(text, gameManager.useAITTS);
        }

        public IEnumerator SpeakOutcomeDescription(string text)
        {
            NarratorManager narrator = gameManager.narratorManager;
            if (narrator == null) yield break;

            // Passes the same useAITTS flag that PrepareOutcomeDescription used for its prefetch.
            yield return narrator.SpeakDynamicText(text, gameManager.useAITTS);
        }

        /// <summary>
        /// Plays every visible stage effect now, so VFX and shakes overlap the board's roll and settle.
        /// </summary>
        public void StartOutcomeSpectacle(RandomEventRoll roll)
        {
            // Raised before the coroutine starts; the callback handed to Guarded lowers it again.
            OutcomeSpectacleIsPlaying = true;
            IEnumerator spectacle = RandomEventSequencePlayer.Guarded(stageEffects.PlaySpectacle(roll),
                () =>
                {
                    OutcomeSpectacleIsPlaying =
                        false;
                });
            // If the board could not start the coroutine, the flag is lowered here so it does not
            // stay true forever.
            if (board.StartCoroutine(spectacle) == null)
                OutcomeSpectacleIsPlaying = false;
        }

        public bool OutcomeSpectacleIsPlaying { get; private set; }

        public void SetBoardText(string boardTitle, string eventTitle) => board.SetText(boardTitle, eventTitle);

        public void PlayBoard(RandomEventBoardMotion motion, int? targetRow = null) => board.Play(motion, targetRow);

        public bool BoardIsPlaying => board.IsPlaying;

        public int BoardSelectedRow => board.SelectedRow;

        public float BoardScrollPosition => board.ScrollPosition;

        /// <summary>
        /// Loads the hundred-sided die into the dice launcher's cage, shows the launcher view and rolls the die
        /// so that it lands on <paramref name="number"/>.
        /// </summary>
        public IEnumerator RollDie(int number, float rollSeconds, Action onFirstImpact, Action onSettled,
                                   Action onHeartbeat, float heartbeatIntervalSeconds)
        {
            ObjectLauncherManager launcherManager = ObjectLauncherManager.Instance;
            // With no launcher, a one second wait keeps a pause in the sequence; onFirstImpact and
            // onSettled are never called on this path.
            if (launcherManager == null || launcherManager.DiceLauncher == null)
            {
                Debug.LogWarning("[RandomEvents] No object launcher in this scene; skipping the die roll.");
                yield return new WaitForSeconds(1f);
                yield break;
            }

            Transform cage = launcherManager.DiceLauncher.transform;
            var loadTask = AddressablePrefabService.Instance
                .InstantiateAsync<MysticalD100Die>("Assets/MelsaVik/Addressable Groups/UIPrefabs/MysticalD100Die.prefab", cage);
            yield return new WaitUntil(() => loadTask.IsCompleted);
            // A faulted or cancelled load leaves die null, which is handled below the same way as
            // a missing prefab.
            die = loadTask.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? loadTask.Result : null;

            if (die == null)
            {
                Debug.LogError("[RandomEvents] Die prefab missing; skipping the die roll.");
                yield return new WaitForSeconds(1f);
                yield break;
            }

            ObjectLauncherManager.SetCameraView(ObjectLauncherManager.LauncherCameraView.Default);
            uiManager.objectLauncherCanvasViewHandler?.ShowAtPosition(
                ObjectLauncherCanvasViewManager.LauncherViewLayeringPosition.Above);

            // The die takes the layer of the launcher's D20 prefab, falling back to the cage's own
            // layer when no D20 prefab is found.
            DeterministicDice typeReference = launcherManager.DiceLauncher.GetPrefabForType(DiceType.D20);
            int diceLayer = typeReference != null ? typeReference.gameObject.layer : cage.gameObject.layer;
            die.Build(100, diceLayer, 2.4f);

            // The last callback bundles the roll sound, the crumble sound and a shake, and
            // DropAndRoll decides when to run it.
            yield return die.DropAndRoll(number, rollSeconds, onFirstImpact, onSettled, onHeartbeat,
                heartbeatIntervalSeconds, launcherCamera, () =>
                {
                    PlaySound(SoundEffectCommon.Object_Launcher_Dice_Roll_1, 0.85f);
                    PlaySound(SoundEffectCommon.Generic_Impact_Huge_Crumble_1, 0.55f);
                    Shake(0.24f, 30f, 0.45f);
                });
        }

        /// <summary>Shrinks the rolled die away, then hides the launcher views the roll needed.</summary>
        public IEnumerator DismissDie()
        {
            if (die == null) yield break;

            yield return die.Vanish(0.35f);
            // Clearing the field makes a second DismissDie a no-op.
            die = null;
            uiManager.objectLauncherCanvasViewHandler?.HideAll();
        }

        public void PlaySound(SoundEffectCommon key, float volume = 1f, float pitch = 1f)
        {
            AudioSource source = SoundEffectManager.Instance?.PlaySound(key.ToSoundEffectKey(), volume, pitch);
            // Only non-null sources are kept, and playing the same key again overwrites the entry,
            // so only the latest source for a key can be stopped.
            if (source != null) startedSounds[key] = source;
        }

        public void StopSound(SoundEffectCommon key)
        {
            if (!startedSounds.TryGetValue(key, out AudioSource source)) return;

            // The entry is removed before the null check, so a source Unity has already destroyed
            // is still dropped from the map.
            startedSounds.Remove(key);
            if (source == null) return;

            source.Stop();
            // Destroys the source's whole GameObject, not only the AudioSource component.
            UnityEngine.Object.Destroy(source.gameObject);
        }

        public void PlayScrollTick()
        {
            // Not tracked in startedSounds, so it cannot be stopped; the pitch varies between 0.9
            // and 1.15 so repeated ticks do not sound identical.
            SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Pop_Squeak_1.ToSoundEffectKey(), 0.4f,
                UnityEngine.Random.Range(0.9f, 1.15f));
        }

        public void Shake(float duration, float magnitudePixels, float cameraMagnitudeUnits)
        {
            // Started on the board and not waited on, so the caller goes on straight away and
            // shakes started close together run at the same time.
            board.StartCoroutine(UIScreenShake.Shake(canvasRoot, launcherCamera, duration, magnitudePixels,
                                                     cameraMagnitudeUnits));
        }

        /// <summary>
        /// Returned as object so callers can yield it without naming a Unity type.
        /// </summary>
        public object Wait(float seconds) => new WaitForSeconds(seconds);
    }
}
