using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Syretec
{
    /// <summary>
    /// Changes the place when the day rolls it (ChangeScene): the scene is entered the way a quest move enters it,
    /// and the transition is run when the effect is applied.
    /// </summary>
    /// <remarks>
    /// The rule names an environment, not a scene, so the scene entered is one the quest has already visited in that
    /// environment, else one added at runtime just for this, with the rule's info behind it
    /// (SceneRuntimeState.AddRuntimeScene). A scene that can't be entered changes nothing.
    /// </remarks>
    public sealed class SceneChangeEffect : IRandomEventStageFamily
    {
        internal const string WayBack = "the way back to where the party was";

        private readonly QuestManager questManager;
        private readonly QuestSceneTransitioner scenes;

        // The transition decided when the model was committed, kept with the roll that made it so only that roll's
        // Apply runs it.
        private (RandomEventRoll Roll, EnvironmentTransitionSpec Spec)? arrival;

        public SceneChangeEffect(QuestManager questManager, QuestSceneTransitioner scenes)
        {
            this.questManager = questManager;
            this.scenes = scenes;
        }

        public void CommitModel(RandomEventRoll roll, IReadOnlyList<RandomEventEffect> effects)
        {
            arrival = null;
            SceneRuntimeState runtime = questManager?.SceneRuntimeState;
            foreach (RandomEventEffect effect in effects)
            {
                // The enum's name is used as the environment id.
                string environmentId = effect.Environment.ToString();
                if (runtime == null)
                {
                    // Without runtime state no scene is entered; only the environment id is kept
                    // for the transition.
                    arrival = (roll, new EnvironmentTransitionSpec { EnvironmentId = environmentId });
                    continue;
                }
                QuestScene scene = Destination(environmentId, effect.Info);
                EnvironmentTransitionSpec spec = scenes.EnterScene(scene);
                // A null environment id means the scene couldn't be entered; this effect then
                // changes nothing.
                if (spec.EnvironmentId == null)
                    continue;
                // The model changes here at commit time; the visible transition waits until Apply.
                runtime.CurrentlyVisibleCharacterIds = CastOnArrival(scene, runtime);
                // With several effects the last one that could be entered wins.
                arrival = (roll, spec);
            }
        }

        public IEnumerator Apply(RandomEventRoll roll, IReadOnlyList<RandomEventEffect> effects)
        {
            // Runs only for the roll that committed, matched by number and definition; a stale or
            // different roll does nothing.
            if (arrival is not { } decided || decided.Roll.Number != roll.Number || decided.Roll.Definition != roll.Definition)
                yield break;
            // Cleared before running, so a second Apply for the same roll doesn't replay the
            // transition.
            arrival = null;
            yield return scenes.RunEnvironmentTransition(
                new EnvironmentTransitionSpec
                {
                    EnvironmentId = decided.Spec.EnvironmentId,
                    IsPlaceChange = decided.Spec.IsPlaceChange
                },
                showPromptAfterTransition: false,
                hideNarrator: false,
                applyEnvironmentDrawings: decided.Spec.ApplyEnvironmentDrawings,
                onBackgroundReady: () => scenes.SetupCharactersForCurrentScene());
        }

        /// <summary>
        /// Who stands at the place when the party arrives: the ones the scene's first intro message shows
        /// (its <see cref="QuestMessage.VisibleCharacters"/>), else everyone the scene has, only the living ones,
        /// up to four.
        /// </summary>
        internal static List<string> CastOnArrival(QuestScene scene, SceneRuntimeState runtime) =>
            (scene.GetFirstIntroMessage()?.VisibleCharacters ?? scene.Characters?.Select(character => character.Id) ?? Enumerable.Empty<string>())
            .Where(id => !string.IsNullOrEmpty(id) && !runtime.IsCharacterDead(id))
            .Distinct()
            .Take(4)
            .ToList();

        /// <summary>
        /// The scene stepped into: one of the quest's already visited in this environment, if there is one,
        /// else one added at runtime just for this, with <paramref name="info"/> (the rule's line) behind it.
        /// </summary>
        internal QuestScene Destination(string environmentId, string info)
        {
            QuestData quest = questManager.ActiveQuest;
            SceneRuntimeState runtime = questManager.SceneRuntimeState;
            // The first visited scene in that environment is reused, in the scenes map's
            // enumeration order.
            QuestScene already = quest?.Scenes?.Values.FirstOrDefault(scene => scene.EnvironmentId == environmentId && runtime.HasVisitedScene(scene.Id));
            if (already != null)
                return already;
            // A miss in the catalog leaves entry null; the id then stands in as display name, and
            // the description falls back to null.
            EnvironmentCatalog.TryGet(environmentId, out EnvironmentCatalogEntry entry);
            return runtime.AddRuntimeScene(environmentId, entry?.DisplayName ?? environmentId, info ?? entry?.Description, WayBack);
        }
    }
}
