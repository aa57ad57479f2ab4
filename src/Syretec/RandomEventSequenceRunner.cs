/*
 * Plays a rolled event's board spectacle on the game manager's shared sequence player, so it waits
 * behind any sequence already running. PlaySequence loads the board prefab under a height-fitting
 * wrapper while preloading the die, slots the board beneath the narrator, and runs the
 * choreography against a stage built from the live managers. Destroying the wrapper releases both
 * addressable assets, and both ways out of PlaySequence destroy it. The remaining view methods
 * show a loading prompt, reveal the outcome's dialogue lines and show the final prompt.
 */
using System.Collections;
using Syretec.ReadingPrompt;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Adapts the live game objects to <see cref="RandomEventStage"/> and plays the event board's
    /// sequence beneath the narrator.
    /// </summary>
    public sealed class RandomEventSequenceRunner : IRandomEventView
    {
        private const string BoardPrefabAddress = "Assets/MelsaVik/Prefabs/UI/RandomEventBoard.prefab";
        private const string DiePrefabAddress = "Assets/MelsaVik/Addressable Groups/UIPrefabs/MysticalD100Die.prefab";

        private readonly GameManager gameManager;
        private readonly GameUIManager uiManager;
        private readonly IRandomEventStageEffects stageEffects;

        public RandomEventSequenceRunner(
            GameManager gameManager,
            GameUIManager uiManager,
            IRandomEventStageEffects stageEffects)
        {
            this.gameManager = gameManager;
            this.uiManager = uiManager;
            this.stageEffects = stageEffects;
        }

        public IEnumerator Play(RandomEventRoll roll, bool playFullDieIntro)
        {
            // Reusing the existing component shares its IsPlaying flag, which is what queues this
            // sequence behind another; a second component would carry its own flag.
            RandomEventSequencePlayer host = gameManager.GetComponent<RandomEventSequencePlayer>();
            if (host == null) host = gameManager.gameObject.AddComponent<RandomEventSequencePlayer>();
            yield return host.Play(PlaySequence(roll, playFullDieIntro));
        }

        private IEnumerator PlaySequence(RandomEventRoll roll, bool playFullDieIntro)
        {
            Transform canvasRoot = uiManager.canvas != null ? uiManager.canvas.transform : null;
            Camera launcherCamera = ObjectLauncherManager.Instance != null
                ? ObjectLauncherManager.Instance.ObjectLauncherViewCamera
                : null;

            gameManager.narratorManager?.PrepareLines(RandomEventChoreography.NarratorLines(playFullDieIntro));

            // Wait for the board prefab to finish loading under its height-fitting wrapper.
            RectTransform boardWrapper = RandomEventBoardHeightFitter.CreateWrapper(canvasRoot, "Random Event Board (height fit)");
            System.Threading.Tasks.Task<RandomEventBoardView> loadTask =
                LoadShow(AddressablePrefabService.Instance, boardWrapper);
            // WaitUntil polls once per frame, and a faulted or canceled task also counts as
            // completed, so the status is checked before the result is read.
            yield return new WaitUntil(() => loadTask.IsCompleted);

            RandomEventBoardView boardView = loadTask.Status == System.Threading.Tasks.TaskStatus.RanToCompletion
                ? loadTask.Result
                : null;

            // A failed load and a load that produced no view both land here. Ending the routine
            // still lets the sequence player report the finish, so the caller continues without
            // the board.
            if (boardView == null)
            {
                Debug.LogError("[RandomEvents] Board prefab missing; skipping the spectacle and applying the event directly.");
                // Destroying the wrapper is what fires the bound release of the board and die.
                Object.Destroy(boardWrapper.gameObject);
                yield break;
            }

            PlaceBeneathNarrator(boardWrapper, canvasRoot);
            uiManager.HidePrompt();
            RandomEventStage stage = new RandomEventStage(
                gameManager,
                uiManager,
                boardView,
                canvasRoot,
                launcherCamera,
                stageEffects);
            yield return new RandomEventChoreography().Play(
                stage,
                roll,
                Localization.T("randomEvent.boardTitle"),
                playFullDieIntro);
            Object.Destroy(boardWrapper.gameObject);
        }

        /// <summary>
        /// Instantiates the board under the wrapper and preloads the die, releasing both when the
        /// wrapper is destroyed.
        /// </summary>
        internal static System.Threading.Tasks.Task<RandomEventBoardView> LoadShow(
            AddressablePrefabService prefabs, RectTransform wrapper)
        {
            // The release is bound before either load starts, so it is in place however the loads
            // end.
            AddressableReleaseOnDestroy.Bind(wrapper.gameObject, () =>
            {
                prefabs.Release(BoardPrefabAddress);
                prefabs.Release(DiePrefabAddress);
            });
            var loadTask = prefabs.InstantiateAsync<RandomEventBoardView>(
                BoardPrefabAddress, wrapper);
            // The die load is not awaited or returned; it only warms the asset for the
            // choreography.
            prefabs.LoadAsync(DiePrefabAddress);
            return loadTask;
        }

        private void PlaceBeneathNarrator(Transform boardRoot, Transform canvasRoot)
        {
            if (boardRoot == null || canvasRoot == null) return;

            // Looks for the narrator container first, falling back to the launcher canvas's
            // above-view transform. Either is climbed to its top-level branch under the canvas.
            Transform narratorBranch = TopLevelAncestor(gameManager.narratorManager != null ? gameManager.narratorManager.ContainerTransform : null, canvasRoot)
                ?? TopLevelAncestor(uiManager.objectLauncherCanvasViewHandler?.AboveViewTransform, canvasRoot);
            // Take the narrator branch's slot so the board sits beneath it.
            if (narratorBranch != null && boardRoot.parent == canvasRoot)
                boardRoot.SetSiblingIndex(narratorBranch.GetSiblingIndex());
        }

        /// <summary>
        /// Returns the ancestor whose parent is root, e.g. Canvas/NarratorPanel/Container gives
        /// NarratorPanel. It returns null when t is null or not under root, since the climb runs
        /// out of parents.
        /// </summary>
        private static Transform TopLevelAncestor(Transform t, Transform root)
        {
            while (t != null && t.parent != root) t = t.parent;
            return t;
        }

        public void ShowLoading()
        {
            uiManager.ShowPrompt();
            uiManager.SetPromptTextAndLayout(
                Localization.T("common.loading"));
        }

        /// <summary>
        /// Returns the game manager's reveal routine without starting it; the caller drives it.
        /// </summary>
        public IEnumerator ReadOutcome(AIChatMessage message) =>
            gameManager.RevealAllDialogueLines(message.DialogueLines, PromptHeightPolicy.Story);

        public void ShowOutcome(string prompt)
        {
            uiManager.ShowPrompt();
            uiManager.SetPromptTextAndLayout(prompt);
        }
    }
}
