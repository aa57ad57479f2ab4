/*
 * Keeps one invisible UI button over each spine card rig on the showing poster stage, so that a
 * tap reports which card was hit. Each LateUpdate, Bind finds the showing stage view that holds a
 * SpineSkinDealer and takes its rigs. The button list grows to match the rig count and is never
 * shrunk. Each button is then fitted to its rig's mesh bounds, which the view projects into screen
 * space and which are converted into this host's local space; the button is hidden when any step
 * fails. A click recomputes the rect and raises Clicked with the card derived from the rig's
 * current skin name.
 */
using System;
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
    /// Tappable cards on the world spine poster (offscreen stage). Cards bind to
    /// the poster's spine instances: clickable only when their skin is present
    /// and the poster is visibly showing.
    [DisallowMultipleComponent]
    public sealed class WantedPosterHotspots : MonoBehaviour
    {
        /// <summary>
        /// Buttons and rigs pair up by index, and buttons past rigs.Count stay hidden.
        /// </summary>
        private readonly List<Button> buttons = new List<Button>();
        private readonly List<SkeletonAnimation> rigs = new List<SkeletonAnimation>();

        private OffscreenStageView view;
        private GameObject stage;

        public event Action<string, Rect> Clicked;

        public IReadOnlyList<Button> Buttons => buttons;

        public static WantedPosterHotspots Create(Transform parent)
        {
            GameObject go = new GameObject("Wanted Poster Hotspots", typeof(RectTransform));
            RectTransform rt = go.transform as RectTransform;
            rt.SetParent(parent, false);
            // As the first sibling, the hotspots draw beneath later siblings, which also receive
            // raycasts first.
            rt.SetAsFirstSibling();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return go.AddComponent<WantedPosterHotspots>();
        }

        private void LateUpdate()
        {
            Bind();
            for (int i = 0; i < buttons.Count; i++)
            {
                bool clickable = i < rigs.Count
                                 && rigs[i] != null
                                 && TryGetScreenRect(rigs[i], out Rect screen)
                                 && Place((RectTransform)buttons[i].transform, screen);
                buttons[i].gameObject.SetActive(clickable);
            }
        }

        private void Bind()
        {
            // Rebinding happens only when the cached view is gone or its stage instance has
            // changed; otherwise the rig list is kept.
            if (view != null && view.StageInstance != null && view.StageInstance == stage) return;
            view = null;
            stage = null;
            rigs.Clear();
            // The loop keeps overwriting, so when several showing views qualify, the last one with
            // a dealer wins.
            foreach (OffscreenStageView v in OffscreenStageView.Showing)
            {
                SpineSkinDealer dealer = v.StageInstance != null
                    ? v.StageInstance.GetComponentInChildren<SpineSkinDealer>()
                    : null;
                if (dealer == null) continue;
                view = v;
                stage = v.StageInstance;
                rigs.Clear();
                rigs.AddRange(dealer.Rigs);
            }
            while (buttons.Count < rigs.Count) buttons.Add(CreateButton(buttons.Count));
        }

        private Button CreateButton(int index)
        {
            GameObject go = new GameObject("Poster " + index, typeof(RectTransform));
            RectTransform rt = go.transform as RectTransform;
            rt.SetParent(transform, false);
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            Image image = go.AddComponent<Image>();
            image.color = Color.clear;
            Button button = go.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            // Each listener keeps its own slot index and looks up whatever rig occupies that slot
            // at click time.
            button.onClick.AddListener(() => Click(index));
            go.SetActive(false);
            return button;
        }

        private void Click(int index)
        {
            // The rig is checked again because rebinding or deactivation may have happened since
            // the last LateUpdate.
            if (index >= rigs.Count || rigs[index] == null || !TryGetScreenRect(rigs[index], out Rect screen)) return;
            Clicked?.Invoke(SpineSkinDealer.Card(rigs[index].Skeleton.Skin.Name), screen);
        }

        /// The card's screen rect, only when its spine instance is active with a skin and the poster is showing.
        private bool TryGetScreenRect(SkeletonAnimation rig, out Rect screen)
        {
            screen = default;
            MeshRenderer mesh = rig.GetComponent<MeshRenderer>();
            return rig.isActiveAndEnabled
                   && rig.Skeleton?.Skin != null
                   && mesh != null
                   && mesh.enabled
                   && view != null
                   && view.TryGetScreenRect(mesh.bounds, out screen);
        }

        private bool Place(RectTransform button, Rect screen)
        {
            RectTransform hostRect = transform as RectTransform;
            Canvas canvas = hostRect.GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for the conversion, while other render modes use
            // the canvas camera.
            Camera camera = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(hostRect, screen.min, camera, out Vector2 min)
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(hostRect, screen.max, camera, out Vector2 max))
                return false;
            // Button anchors sit at the host's center, so positions are made relative to
            // rect.center. For example, with a host rect spanning (0,0)-(800,600) and a card
            // spanning local (100,100)-(300,200), the result is anchoredPosition (-200,-150) and
            // size (200,100).
            Vector2 pivot = hostRect.rect.center;
            button.anchoredPosition = (min + max) / 2f - pivot;
            button.sizeDelta = max - min;
            return true;
        }
    }
}
