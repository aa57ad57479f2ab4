using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Syretec
{
    /// <summary>
    /// <para>
    /// The overlays' family on the scene's stage: which kind shows what is the effect's own
    /// (<see cref="RandomEventEffect.Overlay"/>) and the kind's business (<see cref="ISceneOverlay"/>, registered in
    /// <see cref="RandomEventStageEffectsFactory.Overlays"/>). An overlay stays up for the effect's lifetime: a kind
    /// left up when the scene changes goes with it unless it lasts the quest, one lasting to the next round goes when
    /// a standard round completes, and the reset takes them all down. Showing a kind again replaces it.
    /// </para>
    /// </summary>
    public sealed class SceneOverlayEffect : IRandomEventStageFamily, IRandomEventRunParticipant
    {
        private readonly IReadOnlyDictionary<RandomEventOverlay, ISceneOverlay> kinds;
        private readonly Dictionary<RandomEventOverlay, RandomEventLifetime> up = new Dictionary<RandomEventOverlay, RandomEventLifetime>();

        public SceneOverlayEffect(ISceneOverlayHost host, IReadOnlyDictionary<RandomEventOverlay, ISceneOverlay> kinds)
        {
            this.kinds = kinds;
            // On a scene change everything goes except overlays lasting the quest.
            host.SceneChanged += () => TakeDown(lifetime => lifetime != RandomEventLifetime.Quest);
        }

        public void CommitModel(RandomEventRoll roll, IReadOnlyList<RandomEventEffect> effects)
        {
        }

        public IEnumerator Apply(RandomEventRoll roll, IReadOnlyList<RandomEventEffect> effects)
        {
            foreach (RandomEventEffect effect in effects)
                if (effect.Overlay is { } kind && kinds.TryGetValue(kind, out ISceneOverlay overlay))
                {
                    // Recorded before showing, so a clear during the show still finds the kind.
                    up[kind] = effect.EffectiveLifetime;
                    yield return overlay.Show(effect);
                }
        }

        public void Activate(RandomEventRoll roll)
        {
        }

        public void CompleteStandardRound(Answer winner) => TakeDown(lifetime => lifetime == RandomEventLifetime.NextRound);

        public void Rekey(string oldPlayerId, string newPlayerId)
        {
        }

        public void Reset() => TakeDown(_ => true);

        private void TakeDown(System.Func<RandomEventLifetime, bool> ends)
        {
            // Copied to a list first, because removing from up while enumerating it would throw.
            foreach (RandomEventOverlay kind in up.Where(overlay => ends(overlay.Value)).Select(overlay => overlay.Key).ToList())
            {
                up.Remove(kind);
                // Every recorded kind came from kinds, so this lookup can't miss.
                kinds[kind].Clear();
            }
        }
    }
}
