using System;
using System.Collections;
using System.Collections.Generic;
using Syretec;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// What a run did to how the party is drawn: an optional tint and a scale, held by the event rather than on
    /// the characters, and replayed onto characters as they are dressed.
    /// </summary>
    public readonly struct CharacterLook
    {
        public CharacterLook(Color? tint, float scale)
        {
            Tint = tint;
            Scale = scale;
        }

        /// <summary>The tint the characters are drawn under, or null for the drawn colours.</summary>
        public Color? Tint { get; }

        /// <summary>How many times over the standard the characters are stood, 1 for as authored.</summary>
        public float Scale { get; }

        /// <summary>True when the run changed nothing about how they are drawn.</summary>
        public bool IsAuthored => !Tint.HasValue && Mathf.Approximately(Scale, 1f);

        /// <summary>The look after one more effect is applied.</summary>
        public CharacterLook With(RandomEventEffect effect)
        {
            switch (effect.Type)
            {
                case RandomEventEffectType.TintCharacters:
                    // An unparseable colour string leaves the look unchanged rather than clearing
                    // the tint.
                    return ColorUtility.TryParseHtmlString(effect.Color, out Color tint) ? new CharacterLook(tint, Scale) : this;
                case RandomEventEffectType.ScaleCharacters:
                    // A scale effect without a value keeps the current scale.
                    return effect.Scale.HasValue ? new CharacterLook(Tint, effect.Scale.GetValueOrDefault()) : this;
                default:
                    return this;
            }
        }

        /// <summary>The draw scale to wear wherever the character is drawn, as it sits in one place.</summary>
        public float ScaleAt(StageCastPlacement placement)
        {
            // Party grid figures keep their authored size; everywhere else wears the look's scale.
            return placement == StageCastPlacement.PartyGrid ? 1f : Scale;
        }

        public static readonly CharacterLook Authored = new CharacterLook(tint: null, scale: 1f);
    }

    /// <summary>
    /// Applies tint and scale effects to the characters on the stage and in the party grid.
    /// </summary>
    public sealed class CharacterLookEffect : IRandomEventStageFamily, IRandomEventRunParticipant
    {
        public CharacterLook Look { get; private set; } = CharacterLook.Authored;

        readonly EnvironmentManager2D stage;
        readonly PlayerGridUIManager partyGrid;

        public CharacterLookEffect(EnvironmentManager2D stage, PlayerGridUIManager partyGrid)
        {
            this.stage = stage;
            this.partyGrid = partyGrid;
        }

        public void CommitModel(RandomEventRoll roll, IReadOnlyList<RandomEventEffect> effects)
        {
        }

        /// <summary>
        /// Folds the effects into the look and repaints what is already built - the stage's cast, and the
        /// party frame - so it needs no wait.
        /// </summary>
        public IEnumerator Apply(RandomEventRoll roll, IReadOnlyList<RandomEventEffect> effects)
        {
            // Effects fold in list order, so a later tint or scale overrides an earlier one.
            foreach (RandomEventEffect effect in effects) Look = Look.With(effect);

            // The cast is already built, so the styling is repainted rather than redone.
            if (stage != null) stage.RedecorateCast();
            if (partyGrid != null)
            {
                // Grid slots are decorated here directly; the stage's cast is repainted by the
                // stage itself.
                foreach (PlayerSlot slot in partyGrid.Slots) Decorate(slot.characterRepresentationSlot, StageCastPlacement.PartyGrid);
            }

            yield break;
        }

        /// <summary>Wears the look on a character slot that has a loaded character.</summary>
        public void Decorate(CharacterRepresentationSlot slot, StageCastPlacement placement)
        {
            // An authored look paints nothing, so a reset look does not undo an earlier tint or
            // scale on slots already painted.
            if (Look.IsAuthored || slot == null || !slot.HasValidLoadedCharacter()) return;

            if (Look.Tint is Color tint) slot.Spine()?.spineUIAnimationController?.skeletonGraphic.SetColorKeepAlphaExtension(tint);
            // The scale is relative to the rig's authored size, so repeated calls do not compound.
            CharacterLookScale.Apply(slot.loadedCharacterRepresentation.transform, Look.ScaleAt(placement));
        }

        /// <summary>Wears the look's tint on a combatant.</summary>
        public void Decorate(GridCharacterVisual combatant)
        {
            // Combatants take only the tint, never the scale.
            if (combatant != null && Look.Tint is Color tint) combatant.SetBodyTint(tint);
        }

        public void Activate(RandomEventRoll roll)
        {
        }

        public void CompleteStandardRound(Answer winner)
        {
        }

        public void Rekey(string oldPlayerId, string newPlayerId)
        {
        }

        /// <summary>
        /// Returns the look to authored; already painted characters keep their paint.
        /// </summary>
        public void Reset() => Look = CharacterLook.Authored;
    }

    /// <summary>
    /// Remembers a character rig's authored scale the first time it is resized, so every later scale is taken
    /// relative to that authored size.
    /// </summary>
    public sealed class CharacterLookScale : MonoBehaviour
    {
        Vector3 authored;
        bool hasAuthored;

        /// <summary>Stands the rig at the scale; a rig never resized that is asked for no change gets none.</summary>
        public static void Apply(Transform rig, float factor)
        {
            if (rig == null) return;

            CharacterLookScale existing = rig.GetComponent<CharacterLookScale>();
            if (existing == null)
            {
                // A rig never resized needs no component for a factor of 1, so unaffected rigs
                // stay untouched.
                if (Mathf.Approximately(factor, 1f)) return;
                existing = rig.gameObject.AddComponent<CharacterLookScale>();
            }

            existing.Resize(factor);
        }

        void Resize(float factor)
        {
            if (!hasAuthored)
            {
                // Captured once, on the first resize, so later factors apply to the authored size
                // rather than the last result.
                authored = transform.localScale;
                hasAuthored = true;
            }

            // Only x and y are scaled; z stays authored. With an authored (2, 2, 1) and factor 1.5
            // the rig stands at (3, 3, 1).
            transform.localScale = new Vector3(authored.x * factor, authored.y * factor, authored.z);
        }
    }
}
