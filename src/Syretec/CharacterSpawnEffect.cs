using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Brings the characters a <see cref="RandomEventEffect"/> names into the scene's cast: each is added to the
    /// cast when the roll is committed, their art is preloaded, and they are shown on the stage when the effect
    /// is applied. Arrivals marked as recruits are then offered to the companion recruiter.
    /// </summary>
    public sealed class CharacterSpawnEffect : IRandomEventStageFamily
    {
        readonly QuestManager questManager;
        readonly ICompanionRecruiter recruiter;
        readonly CharacterPrefabAddressableService prefabs;
        readonly EnvironmentManager2D stage;

        // One arrival per spawned character, and whether they are to be recruited.
        readonly List<(QuestCharacter who, bool recruit)> arrivals = new();

        // Who was visible before the roll and had to make room.
        readonly List<string> madeRoom = new();

        // The arrivals' art, loading while the sequence plays.
        System.Threading.Tasks.Task preload = System.Threading.Tasks.Task.CompletedTask;

        public CharacterSpawnEffect(QuestManager questManager, ICompanionRecruiter recruiter,
                                    CharacterPrefabAddressableService prefabs, EnvironmentManager2D stage)
        {
            this.questManager = questManager;
            this.recruiter = recruiter;
            this.prefabs = prefabs;
            this.stage = stage;
        }

        /// <summary>
        /// Enters each arrival in the cast and takes off the visible cast whoever no longer fits, then starts
        /// preloading the arrivals' art.
        /// </summary>
        public void CommitModel(RandomEventRoll roll, IReadOnlyList<RandomEventEffect> effects)
        {
            SceneRuntimeState state = questManager?.SceneRuntimeState;
            if (state == null) return;

            foreach (RandomEventEffect effect in effects)
            {
                // Spawn effects are expected to carry a character and a count; Value throws if
                // either is null.
                CharacterId who = effect.Character.Value;

                // Each spawn takes a name of its own, so two of a kind are two characters.
                for (int matched = 0; matched < effect.Count.Value; matched++)
                {
                    // Each spawn asks the lexicon for its own name, so a count of 3 adds three
                    // distinct cast members.
                    QuestCharacter incomer = state.AddToCast(who, roll.Lexicon.SpawnName(who), effect.Info, effect.Follows);
                    arrivals.Add((incomer, effect.Recruit));
                }
            }

            // Only pinned characters stay visible; everyone else who was visible is recorded as
            // having made room.
            List<string> pinned = state.WithPinnedCast(state.CurrentlyVisibleCharacterIds, null);
            madeRoom.AddRange(state.CurrentlyVisibleCharacterIds.Except(pinned));
            state.CurrentlyVisibleCharacterIds = pinned;

            // Distinct keeps a character spawned several times from being preloaded more than
            // once.
            preload = prefabs.PreloadCharactersAsync(effects.Select(effect => effect.Character.Value).Distinct());
        }

        /// <summary>
        /// Waits for the art, shows the arrivals on the stage in place of those who made room, and recruits the
        /// arrivals marked as recruits.
        /// </summary>
        public IEnumerator Apply(RandomEventRoll roll, IReadOnlyList<RandomEventEffect> effects)
        {
            // With no arrivals nothing is hidden, not even those who made room.
            if (arrivals.Count == 0) yield break;

            // Waits for the preload however it ends; a failed load does not stop the arrivals
            // being shown.
            yield return new WaitUntil(() => preload.IsCompleted);

            if (stage != null)
            {
                // Those who made room are hidden before the arrivals are added, so the stage never
                // shows both at once.
                foreach (string left in madeRoom) stage.HideCharacter(left);

                foreach ((QuestCharacter who, bool _) in arrivals)
                {
                    stage.AddSceneCharacter(who);
                }
            }

            foreach ((QuestCharacter who, bool recruit) in arrivals)
            {
                if (!recruit) continue;

                // Recruitment runs even without a stage; the result is only logged and a refusal
                // does not undo the arrival.
                CompanionRecruitResult status = recruiter.TryRecruitCompanion(who, out CombatantModel _);
                Debug.Log($"[CharacterSpawnEffect] Recruiting '{who.Id}': {status}");
            }

            // Cleared so the next commit starts fresh; a commit without an Apply in between would
            // carry its arrivals over.
            arrivals.Clear();
            madeRoom.Clear();
        }
    }

    /// <summary>A stage cast decorator that leaves the cast as drawn and named.</summary>
    public sealed class NullStageCastDecorator : IStageCastDecorator
    {
        public static readonly NullStageCastDecorator Instance = new NullStageCastDecorator();

        public void Decorate(CharacterRepresentationSlot slot, StageCastPlacement placement)
        {
        }

        public void Decorate(GridCharacterVisual combatant)
        {
        }

        public string NameFor(string name) => name;

        public bool IsPinned(string characterId) => false;
    }
}
