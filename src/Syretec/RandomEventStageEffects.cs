/*
 * Splits a roll's effects among four stage families and runs them in a fixed order: scene change,
 * then spawns, then looks, then overlays. CommitModel and Apply both walk the same dispatch, so
 * each family gets the same list of effects in both passes. Apply yields each family's enumerator
 * in turn, so a runner that drives nested enumerators finishes one family before starting the
 * next. Spectacle effects skip the families and are looked up by kind instead, and the cast
 * decorator is only held and exposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Syretec
{
    /// <summary>
    /// All the stage has to do that people see, in this order:
    /// where they are, then who stands there, then how they look, then what is put over the scene —
    /// each family taking its own effects into its own keeping.
    /// </summary>
    public sealed class RandomEventStageEffects : IRandomEventStageEffects
    {
        /// <summary>
        /// The order of this array is the order in which families commit and apply; one family may
        /// own several effect types.
        /// </summary>
        private readonly (RandomEventEffectType[] Types, IRandomEventStageFamily Family)[] families;
        private readonly IReadOnlyDictionary<RandomEventSpectacle, IRandomEventSpectacle> spectacles;

        public RandomEventStageEffects(
            IRandomEventStageFamily scene,
            IRandomEventStageFamily spawns,
            IRandomEventStageFamily looks,
            IRandomEventStageFamily overlays,
            IReadOnlyDictionary<RandomEventSpectacle, IRandomEventSpectacle> spectacles,
            IStageCastDecorator cast)
        {
            families = new[]
            {
                (new[] { RandomEventEffectType.ChangeScene }, scene),
                (new[] { RandomEventEffectType.SpawnCharacters }, spawns),
                (new[] { RandomEventEffectType.TintCharacters, RandomEventEffectType.ScaleCharacters }, looks),
                (new[] { RandomEventEffectType.SceneOverlay }, overlays)
            };
            this.spectacles = spectacles;
            Cast = cast;
        }

        public IStageCastDecorator Cast { get; }

        public void CommitModel(RandomEventRoll roll)
        {
            foreach ((IRandomEventStageFamily family, IReadOnlyList<RandomEventEffect> effects) in Dispatch(roll))
                family.CommitModel(roll, effects);
        }

        public IEnumerator Apply(RandomEventRoll roll)
        {
            foreach ((IRandomEventStageFamily family, IReadOnlyList<RandomEventEffect> effects) in Dispatch(roll))
                yield return family.Apply(roll, effects);
        }

        public IEnumerator PlaySpectacle(RandomEventRoll roll)
        {
            // An effect with no spectacle kind, or with a kind missing from the dictionary, plays
            // nothing.
            foreach (RandomEventEffect effect in roll.Definition.Effects.Where(effect => effect.Type == RandomEventEffectType.Spectacle))
                if (effect.Spectacle is { } kind && spectacles.TryGetValue(kind, out IRandomEventSpectacle spectacle))
                    yield return spectacle.Play(roll);
        }

        private IEnumerable<(IRandomEventStageFamily Family, IReadOnlyList<RandomEventEffect> Effects)> Dispatch(RandomEventRoll roll)
        {
            foreach ((RandomEventEffectType[] types, IRandomEventStageFamily family) in families)
            {
                // For example, a roll with a tint, a scale and an overlay gives looks one list of
                // two and overlays a list of one, while scene and spawns are never called.
                List<RandomEventEffect> mine = roll.Definition.Effects.Where(effect => types.Contains(effect.Type)).ToList();
                if (mine.Count > 0)
                    yield return (family, mine);
            }
        }
    }
}
