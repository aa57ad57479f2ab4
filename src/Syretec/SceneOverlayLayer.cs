using System;
using Syretec.VoteCombat.UI;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// The layer an overlay is put on, over the scene's own picture. It also tells the overlays when the scene
    /// has changed (ISceneOverlayHost), never which kind is up.
    /// </summary>
    public sealed class SceneOverlayLayer : ISceneOverlayHost
    {
        private readonly Transform container;
        private readonly Func<string> currentSceneId;
        private RectTransform layer;
        private string seenSceneId;

        /// <summary>The layer goes on top of <paramref name="container"/> (null: there is no layer, and overlays don't show).</summary>
        public SceneOverlayLayer(Transform container, Func<string> currentSceneId)
        {
            this.container = container;
            this.currentSceneId = currentSceneId;
        }

        /// <summary>Created on first use.</summary>
        public RectTransform Layer
        {
            get
            {
                if (layer == null && container != null)
                {
                    layer = VoteCombatUiFactory.Stretch("[Scene Overlay Layer]", container);
                    // Its own Canvas so the layer's drawing order is kept apart from the
                    // container's.
                    layer.gameObject.AddComponent<Canvas>();
                    // Last sibling draws on top of the container's other children.
                    layer.SetAsLastSibling();
                }
                return layer;
            }
        }

        public event Action SceneChanged;

        /// <summary>A scene's own picture landed: the overlays go back in front of it, and a change of scene is noticed.</summary>
        public void OnBackdropLanded()
        {
            if (layer != null)
                layer.SetAsLastSibling();
            NoticeScene();
        }

        /// <summary>The place's people were set up: a change of scene is noticed.</summary>
        public void OnCastChanged() => NoticeScene();

        private void NoticeScene()
        {
            string now = currentSceneId?.Invoke();
            // Ordinal compare; the same scene reported twice fires nothing, and null to null is no
            // change.
            if (string.Equals(now, seenSceneId, StringComparison.Ordinal))
                return;
            seenSceneId = now;
            SceneChanged?.Invoke();
        }
    }
}
