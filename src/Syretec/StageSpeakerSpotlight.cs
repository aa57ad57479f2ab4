using System;
using System.Collections.Generic;
using DG.Tweening;
using Spine.Unity;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Tracks who is speaking on the stage. The speaking character's rig gets a <see cref="SpeakingIndicator"/>
    /// backing and every other on-stage character gets a listener dim. The backdrop the speaker stands in is told to
    /// shelter its back cast.
    /// </summary>
    public sealed class StageSpeakerSpotlight
    {
        public const float HoldSeconds = 1.25f;

        /// <summary>Resolves a character id to its rig.</summary>
        private readonly Func<string, SpineUICharacterRepresentation> rigFor;
        private readonly Func<IReadOnlyCollection<string>> onStage;
        private readonly GameObject owner;
        private readonly SpeakerSpotlightPlan plan = new SpeakerSpotlightPlan();
        private readonly Dictionary<string, StagedRig> staged = new Dictionary<string, StagedRig>();
        private readonly List<string> ids = new List<string>();
        private readonly List<(StagedRig rig, StageSpeakerCue cue)> cues = new List<(StagedRig rig, StageSpeakerCue cue)>();
        private readonly Dictionary<SkeletonGraphic, BackdropWandererYield> backdrops = new Dictionary<SkeletonGraphic, BackdropWandererYield>();
        private readonly List<SkeletonGraphic> goneBackdrops = new List<SkeletonGraphic>();
        private Tween hold;

        public StageSpeakerSpotlight(
            Func<string, SpineUICharacterRepresentation> rigFor,
            Func<IReadOnlyCollection<string>> onStage,
            GameObject owner)
        {
            this.rigFor = rigFor;
            this.onStage = onStage;
            this.owner = owner;
        }

        public string Speaker { get { return plan.Speaker; } }

        /// <summary>Null when the id has no staged rig.</summary>
        public SpeakingIndicator IndicatorFor(string characterId)
        {
            StagedRig staged;
            return characterId != null && this.staged.TryGetValue(characterId, out staged) ? staged.Backing : null;
        }

        /// <summary>
        /// The listener dim for a character. Null while the id has no staged rig.
        /// </summary>
        public ListenerDim DimFor(string characterId)
        {
            StagedRig staged;
            return characterId != null && this.staged.TryGetValue(characterId, out staged) ? staged.Dim : null;
        }

        /// <summary>
        /// The tracked back-cast yield of the given backdrop. Null for a backdrop that is not tracked.
        /// </summary>
        public BackdropWandererYield WanderersOf(SkeletonGraphic backdrop)
        {
            BackdropWandererYield yield;
            return backdrop != null && this.backdrops.TryGetValue(backdrop, out yield) ? yield : null;
        }

        /// <summary>
        /// Records the speaking fact. When a speaker ends, the release is deferred by <see cref="HoldSeconds"/>.
        /// </summary>
        public void SetSpeaking(string characterId, bool speaking)
        {
            if (speaking)
            {
                // A new speaker cancels a pending release so the old one's hold cannot clear the
                // new speaker's cue.
                hold?.Kill();
                // The speaking mark is decided by the plan; the calls below only redraw from it.
                plan.Began(characterId);
            }
            else if (plan.Ended(characterId))
            {
                hold?.Kill();
                // The hold runs on scaled time (ignoreTimeScale false), so a paused game also
                // pauses the release.
                hold = DOVirtual.DelayedCall(HoldSeconds, Release, false);
                if (owner != null)
                {
                    hold.SetLink(owner);
                }
            }

            Refresh();
        }

        /// <summary>Re-stages the cue of every on-stage or already staged character.</summary>
        public void Refresh()
        {
            // A null on-stage list counts as an empty stage, so every staged rig is re-examined
            // for removal.
            var stage = (IReadOnlyCollection<string>) onStage() ?? Array.Empty<string>();
            this.ids.Clear();
            this.ids.AddRange(stage);
            // Staged ids that left the stage are kept in the pass so their backing and dim get
            // retired.
            foreach (var id in this.staged.Keys)
            {
                if (!this.ids.Contains(id))
                {
                    this.ids.Add(id);
                }
            }

            this.cues.Clear();
            foreach (var id in this.ids)
            {
                var cue = plan.CueFor(id, stage);
                // A rig is only resolved through RigOnStage, so an id that has left the stage gets
                // null and is cleared below.
                var rig = cue != StageSpeakerCue.Neutral || this.staged.ContainsKey(id) ? RigOnStage(id, stage) : null;
                // Compares against the rig now on stage; a Unity-destroyed rig reads as null here.
                if (this.staged.TryGetValue(id, out var existing) && (existing.Rig == null || existing.Rig != rig))
                {
                    // The rig this character was staged on is gone or replaced: clear it and stage the fresh rig.
                    existing.Clear();
                    this.staged.Remove(id);
                    existing = null;
                }

                // Never stages a fresh rig just to show it as not present.
                if (rig == null || (existing == null && cue == StageSpeakerCue.Neutral))
                {
                    continue;
                }

                var next = existing ?? (this.staged[id] = new StagedRig(rig));
                this.cues.Add((next, cue));
            }

            // Non-speakers first, so the old speaker's mark is retired in the same pass the new one is drawn.
            foreach (var (rig, cue) in this.cues)
            {
                if (cue != StageSpeakerCue.Speaking)
                {
                    rig.Apply(cue, growDelay: 0f);
                }
            }

            // The speaker's grow waits out any other backing that is still folding away.
            SkeletonGraphic spotlit = null;
            foreach (var (rig, cue) in this.cues)
            {
                if (cue == StageSpeakerCue.Speaking)
                {
                    // Example: the old speaker's fold has 0.09 s left, so the new grow and its dim
                    // wait 0.09 s.
                    rig.Apply(cue, growDelay: FoldingElsewhere(rig));
                    spotlit = rig.Graphic;
                }
            }

            ShelterIn(spotlit);
        }

        /// <summary>
        /// Shelters the back cast of the backdrop the speaking rig stands in. Every other tracked backdrop is told
        /// there is no speaker. Backdrops destroyed since the last pass are dropped first.
        /// </summary>
        private void ShelterIn(SkeletonGraphic speaking)
        {
            var speakingBacking = BackdropWandererYield.BackdropOf(speaking);
            this.goneBackdrops.Clear();
            // Destroyed Unity objects still sit as keys but compare equal to null; they are
            // collected first because the dictionary cannot be changed while iterated.
            foreach (var destroyed in this.backdrops.Keys)
            {
                if (destroyed == null)
                {
                    this.goneBackdrops.Add(destroyed);
                }
            }

            foreach (var destroyed in this.goneBackdrops)
            {
                this.backdrops.Remove(destroyed);
            }

            if (speakingBacking != null && !this.backdrops.ContainsKey(speakingBacking))
            {
                this.backdrops[speakingBacking] = new BackdropWandererYield(speakingBacking);
            }

            foreach (var pair in this.backdrops)
            {
                // Every tracked backdrop gets a call each pass, so one that lost the speaker is
                // told so rather than keeping the old shelter.
                pair.Value.Shelter(pair.Key == speakingBacking ? speaking : null);
            }
        }

        /// <summary>
        /// Seconds the longest other backing still takes to fold away, so the grow waits exactly that long.
        /// </summary>
        private float FoldingElsewhere(StagedRig speaker)
        {
            var elsewhere = 0f;
            foreach (var staged in this.staged.Values)
            {
                if (!ReferenceEquals(staged, speaker))
                {
                    // Only other staged rigs are counted; the speaker's own backing reports zero
                    // while shown.
                    elsewhere = Mathf.Max(elsewhere, staged.Backing.FoldRemaining);
                }
            }

            return elsewhere;
        }

        private SpineUICharacterRepresentation RigOnStage(string id, IReadOnlyCollection<string> stage)
        {
            // Only ids in the stage list resolve to a rig; any other id gets null.
            foreach (var onStage in stage)
            {
                if (onStage == id)
                {
                    return this.rigFor(id);
                }
            }

            return null;
        }

        private void Release()
        {
            // Cleared before Refresh so a SetSpeaking raised from inside it does not kill this
            // finished tween.
            hold = null;
            plan.Release();
            Refresh();
        }

        /// <summary>One staged rig: its backing and its listener dim, created together and cleared together.</summary>
        private sealed class StagedRig
        {
            public StagedRig(SpineUICharacterRepresentation rig)
            {
                Rig = rig;
                // Graphic may be null; the indicator then never shows, since Show returns early
                // for a null rig.
                Graphic = rig.spineUIAnimationController != null ? rig.spineUIAnimationController.skeletonGraphic : null;
                Backing = new SpeakingIndicator(Graphic);
                Dim = new ListenerDim(rig.transform);
            }

            public SpineUICharacterRepresentation Rig { get; }
            public SkeletonGraphic Graphic { get; }
            public SpeakingIndicator Backing { get; }
            public ListenerDim Dim { get; }

            /// <summary>Draws the cue on both the backing and the dim.</summary>
            public void Apply(StageSpeakerCue cue, float growDelay)
            {
                if (cue == StageSpeakerCue.Speaking)
                {
                    Backing.Show(growDelay);
                }
                else
                {
                    Backing.Hide();
                }

                // The dim leaves with the same delay as the speaker's grow, so the speaker stays
                // dimmed until its backing appears.
                Dim.Set(cue == StageSpeakerCue.Listening, cue == StageSpeakerCue.Speaking ? growDelay : 0f);
            }

            public void Clear()
            {
                Backing.Clear();
                Dim.Clear();
            }
        }
    }
}
