using System.Collections;
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using Syretec.VoteCombat.UI;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// <para>
    /// Puts one overlay kind's drawing up over the scene. What the drawing does is each kind's own build; what is
    /// said here once is the rest: the art arrives on its own (Addressables), so it is waited for, faded in on the
    /// scene's overlay layer once it has landed, and faded out again when the overlay is cleared.
    /// </para>
    /// </summary>
    public sealed class SceneOverlayPresenter
    {
        public const float FadeSeconds = 0.6f;

        private readonly ISceneOverlayHost host;
        private readonly RandomEventOverlay kind;
        private readonly IAddressableLoader<SceneOverlayArt> loader = new AddressablesLoader<SceneOverlayArt>();
        private RectTransform root;
        private int shows;

        /// <summary>The kind says which art is loaded (<see cref="SceneOverlayArt.AddressOf"/>).</summary>
        public SceneOverlayPresenter(ISceneOverlayHost host, RandomEventOverlay kind)
        {
            this.host = host;
            this.kind = kind;
        }

        /// <summary>
        /// <para>
        /// Clears what is up, gets the kind's art, then the kind's building of it on a new root over the layer (the
        /// kind returns the tween to wait for, or none). The root fades in meanwhile.
        /// </para>
        /// <para>
        /// Whether the art lands is the art's to say (SceneOverlayArt.Lands), told whether this show is still the
        /// latest one.
        /// </para>
        /// </summary>
        public IEnumerator Show(System.Func<RectTransform, SceneOverlayArt, Tween> build)
        {
            // Clearing first bumps the show counter, so any earlier show still waiting on its art
            // learns it is no longer the latest.
            Clear();
            // The count after this show's own clear; a later Clear makes it differ, which is how
            // Lands is told whether this show is still current.
            int show = shows;
            RectTransform layer = host.Layer;
            // No layer means nowhere to draw; the show ends before any art is requested.
            if (layer == null)
                yield break;
            IAddressableLoadHandle<SceneOverlayArt> art = loader.StartLoad(SceneOverlayArt.AddressOf(kind));
            // Polled once per frame so the coroutine yields instead of blocking on the load.
            while (!art.Task.IsCompleted)
                yield return null;
            if (!SceneOverlayArt.Lands(art, kind, show == shows))
                yield break;
            root = VoteCombatUiFactory.Stretch($"[{kind} Overlay]", layer);
            // The loaded art's handle is tied to the root's lifetime, so destroying the overlay is
            // what gives the art back.
            AddressableReleaseOnDestroy.Bind(root.gameObject, art);
            CanvasGroup group = root.gameObject.AddComponent<CanvasGroup>();
            // Starts invisible and never catches clicks, so the scene under it stays usable while
            // the overlay fades in.
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;
            // The kind builds under the still-transparent root, so nothing pops in before the
            // fade.
            Tween tween = build(root, art.Result);
            // The fade is linked to the root, so it dies with the root if the overlay is destroyed
            // mid-fade.
            group.DOFade(1f, FadeSeconds).SetLink(root.gameObject);
            if (tween != null)
                yield return tween.SetLink(root.gameObject).WaitForCompletion();
        }

        /// <summary>
        /// <para>
        /// Where the floor is: along the bottom, a given share of the scene, from its edge.
        /// </para>
        /// </summary>
        public static void AlongFloor(RectTransform band, float height)
        {
            band.anchorMin = Vector2.zero;
            // The height is a share of the scene, so 0.2 gives a band over the bottom fifth.
            band.anchorMax = new Vector2(1f, height);
            // Pivot at the bottom edge, so the band grows upward from the floor.
            band.pivot = new Vector2(0.5f, 0f);
            band.offsetMin = Vector2.zero;
            band.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// <para>
        /// Takes the overlay down with the quick fade it came up with (no pops) and destroys it afterwards; nothing
        /// more when nothing is up.
        /// </para>
        /// <para>
        /// Clearing also ends the show in progress: art still on its way is told it is no longer the latest show.
        /// </para>
        /// </summary>
        public void Clear()
        {
            // Bumped even when nothing is up, so a show whose art is still loading is also ended.
            shows++;
            if (root == null)
                return;
            GameObject leaving = root.gameObject;
            // Nulled before the fade-out, so a show started meanwhile builds a fresh root rather
            // than touching the leaving one.
            root = null;
            CanvasGroup group = leaving.GetComponent<CanvasGroup>();
            // Kills the fade-in without completing it, so the fade-out starts from whatever alpha
            // was reached.
            group.DOKill(false);
            // Destroys in OnKill rather than OnComplete, so the object also goes if the fade is
            // killed early.
            group.DOFade(0f, FadeSeconds).SetLink(leaving).OnKill(() => SyretecObjectUtil.DestroySafely(leaving));
        }
    }
}
