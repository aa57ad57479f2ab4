using System.Collections.Generic;
using DG.Tweening;
using Syretec.HostUi;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoiceSelect
{
    /// <summary>
    /// The backdrop behind the voice picker: the boot screen when nothing lies behind it, or a wash over the menus behind it, whose
    /// books step back and dim.
    /// </summary>
    public sealed class VoicePickerBackdrop : MonoBehaviour
    {
        private const float StepBackTime = 0.16f;
        private const float DimIn = 0.16f;
        [Header("Boot screen")]
        [Tooltip("The field behind the book: the boot navy lifted a step (the corners deepen to the vignette's colour).")]
        [SerializeField] private Color bootColour = new Color32(36, 32, 60, 255);
        [SerializeField] private Color bootCorners = new Color32(12, 10, 23, 255);
        [Range(0f, 1f)][SerializeField] private float bootVignette = 1f;
        [Header("Over a menu")]
        [SerializeField] private Color overMenuColour = new Color32(26, 15, 10, 237);
        [Range(0f, 1f)][SerializeField] private float overMenuVignette = 0.4f;
        [Tooltip("The book behind settles this far (reference px, x right, y up), at this scale and tilt (degrees, + = anticlockwise).")]
        [SerializeField] private Vector2 stepBackShift = new Vector2(-36f, -28f);
        [Range(0.8f, 1f)][SerializeField] private float stepBackScale = 1f;
        [Range(-5f, 5f)][SerializeField] private float stepBackTilt = -2.5f;
        [Tooltip("The book behind's paper, a step darker (multiplied).")]
        [SerializeField] private Color stepBackPaper = new Color(0.72f, 0.67f, 0.6f, 1f);

        [Tooltip("Her drifting gold stars: shown on the boot screen only.")]
        [SerializeField] private GameObject bootStars = null;

        [SerializeField] private Image flat = null;
        [SerializeField] private Image vignette = null;

        private static readonly string[] FadedParts = { "Content", "Prompts", "Bookmarks", "Brooch", "Plant", "Stars" };

        private readonly List<SteppedBack> stepped = new List<SteppedBack>();
        // The books last restored, whose rest poses and alphas still hold while they ease back.
        private readonly List<SteppedBack> earlier = new List<SteppedBack>();

        /// <param name="behind">the menus behind the picker: none is the boot screen.</param>
        public void Show(IReadOnlyList<MenuPanelController> behind)
        {
            // A null or empty list means the boot screen.
            bool boot = behind == null || behind.Count == 0;
            //  The translucent wash fades in over a menu.
            CanvasGroup group = GetComponent<CanvasGroup>();
            if (group != null)
            {
                // Any running fade is killed first, so repeated Show calls don't stack tweens on
                // the group.
                DOTween.Kill(group);
                // The boot screen and motions off show the wash at full alpha at once. Only over a
                // menu with motions on does it fade in from 0.
                group.alpha = boot || !Syretec.HostUi.HostUiMotion.Enabled ? 1f : 0f;
                if (group.alpha < 1f) group.DOFade(1f, DimIn).SetEase(Ease.OutQuad).SetUpdate(true).SetTarget(group);
            }
            Color fill = boot ? bootColour : overMenuColour;
            if (flat != null) flat.color = fill;
            // Over a menu the corners take the fill colour, so the vignette only changes alpha.
            Color corner = boot ? bootCorners : fill;
            if (vignette != null) vignette.color = new Color(corner.r, corner.g, corner.b, boot ? bootVignette : overMenuVignette);
            //  Her drifting golds: boot screen only.
            if (bootStars != null) bootStars.SetActive(boot);
            //  Back to the rest pose, then any book behind steps back.
            Restore();
            // Restore has emptied the list, so a repeated Show steps each book back only once.
            if (boot) return;
            foreach (MenuPanelController menu in behind)
            {
                foreach (HostBookLayout book in menu.GetComponentsInChildren<HostBookLayout>(false)) StepBack(book);
            }
        }

        /// <summary>Puts any stepped-back book back where it was (idempotent).</summary>
        public void Restore()
        {
            foreach (SteppedBack back in stepped)
            {
                if (back.Body == null) continue;
                Tween(back.Body, back.Rest, back.Paper, back.PaperColour, back.Faded, back.Alphas);
            }
            // Kept while the books ease back, so a Show that follows soon steps them back from their rest.
            if (stepped.Count > 0) { earlier.Clear(); earlier.AddRange(stepped); }
            // Clearing the list makes a second call do nothing.
            stepped.Clear();
        }

        /// <summary>Steps one book back: shifts, scales and tilts its body, darkens its paper and fades out its parts, its prompt rows
        /// and its tabs, remembering how to put them back.</summary>
        private void StepBack(HostBookLayout book)
        {
            Transform body = book.transform.Find("Body");
            if (body == null) return;
            List<CanvasGroup> groups = new List<CanvasGroup>();
            foreach (string name in FadedParts)
            {
                Transform part = body.Find(name);
                // Only parts active in the hierarchy are faded and recorded.
                if (part != null && part.gameObject.activeInHierarchy) groups.Add(GroupOf(part));
            }
            MenuPanelController host = book.GetComponentInParent<MenuPanelController>();
            Transform under = host != null ? host.transform : book.transform.parent;
            foreach (HostPromptGlyph glyph in under.GetComponentsInChildren<HostPromptGlyph>(false))
            {
                Transform row = glyph.transform.parent;
                // Prompt rows and tabs inside the body are skipped here; only those outside it are
                // added.
                if (row != null && !row.IsChildOf(body)) groups.Add(GroupOf(row));
            }
            foreach (HostTab tab in under.GetComponentsInChildren<HostTab>(false))
            {
                if (!tab.transform.IsChildOf(body)) groups.Add(GroupOf(tab.transform));
            }
            Transform page = body.Find("Page");
            Image paper = page != null ? page.GetComponent<Image>() : null;
            // The current alphas are recorded before fading, so Restore can put them back.
            SteppedBack back = new SteppedBack { Body = body, Rest = new BodyPose { Position = body.localPosition, Scale = body.localScale, Tilt = body.localEulerAngles.z }, Paper = paper, PaperColour = paper != null ? paper.color : Color.white, Faded = groups.ToArray(), Alphas = groups.ConvertAll(g => g.alpha).ToArray() };
            // A body still easing back from an earlier step keeps the rest pose, paper and alphas recorded then.
            int prior = earlier.FindIndex(p => p.Body == body);
            if (prior >= 0 && DOTween.IsTweening(body))
            {
                back.Rest = earlier[prior].Rest;
                back.PaperColour = earlier[prior].PaperColour;
                for (int at = 0; at < back.Faded.Length; at++)
                {
                    int was = System.Array.IndexOf(earlier[prior].Faded, back.Faded[at]);
                    if (was >= 0) back.Alphas[at] = earlier[prior].Alphas[was];
                }
            }
            stepped.Add(back);
            //  The shift is in reference pixels: scaled by the root canvas and divided by the parent's scale.
            Vector3 parent_scale = body.parent != null ? body.parent.lossyScale : Vector3.one;
            Canvas canvas = body.GetComponentInParent<Canvas>();
            Vector3 canvas_scale = canvas != null ? canvas.rootCanvas.transform.lossyScale : Vector3.one;
            // Example: with a root canvas scale of 0.5 and a parent scale of 1, the shift (-36,
            // -28) becomes (-18, -14) locally. The 1e-5 floor keeps a zero parent scale from
            // dividing by zero.
            Vector3 shift = new Vector3(stepBackShift.x * canvas_scale.x / Mathf.Max(1e-5f, parent_scale.x), stepBackShift.y * canvas_scale.y / Mathf.Max(1e-5f, parent_scale.y), 0f);
            BodyPose pose = new BodyPose { Position = back.Rest.Position + shift, Scale = back.Rest.Scale * stepBackScale, Tilt = back.Rest.Tilt + stepBackTilt };
            // A fresh float array is all zeros, so every recorded group fades out.
            Tween(body, pose, paper, back.PaperColour * stepBackPaper, groups.ToArray(), new float[groups.Count]);
        }

        /// <returns>the part's CanvasGroup, added if it has none.</returns>
        private static CanvasGroup GroupOf(Transform part)
        {
            CanvasGroup group = part.GetComponent<CanvasGroup>();
            // An added CanvasGroup stays on the part after Restore.
            return group != null ? group : part.gameObject.AddComponent<CanvasGroup>();
        }

        /// <summary>Eases a body to a pose from its current position, scale and tilt (OutCubic, 0.16 s, unscaled); the paper and the
        /// groups ease on the same clock. With motions off, everything snaps.</summary>
        private static void Tween(Transform body, BodyPose pose, Image paper, Color paperColour, CanvasGroup[] groups, float[] alphas)
        {
            // Tweens on the same targets are killed first, so a new pose never fights an older
            // one.
            DOTween.Kill(body);
            if (paper != null) DOTween.Kill(paper);
            foreach (CanvasGroup group in groups) DOTween.Kill(group);
            Vector3 tilt = new Vector3(0f, 0f, pose.Tilt);
            if (!Syretec.HostUi.HostUiMotion.Enabled)
            {
                body.localPosition = pose.Position;
                body.localScale = pose.Scale;
                body.localEulerAngles = tilt;
                if (paper != null) paper.color = paperColour;
                for (int at = 0; at < groups.Length; at++) groups[at].alpha = alphas[at];
                return;
            }
            body.DOLocalMove(pose.Position, StepBackTime).SetEase(Ease.OutCubic).SetUpdate(true).SetTarget(body);
            body.DOScale(pose.Scale, StepBackTime).SetEase(Ease.OutCubic).SetUpdate(true).SetTarget(body);
            body.DOLocalRotate(tilt, StepBackTime).SetEase(Ease.OutCubic).SetUpdate(true).SetTarget(body);
            if (paper != null) paper.DOColor(paperColour, StepBackTime).SetEase(Ease.OutCubic).SetUpdate(true).SetTarget(paper);
            for (int at = 0; at < groups.Length; at++) groups[at].DOFade(alphas[at], StepBackTime).SetEase(Ease.OutCubic).SetUpdate(true).SetTarget(groups[at]);
        }

        //  A body's pose: position, scale and tilt.
        private struct BodyPose
        {
            public Vector3 Position;
            public Vector3 Scale;
            public float Tilt;
        }

        /// <summary>A stepped-back body and the bookkeeping to put it back.</summary>
        private struct SteppedBack
        {
            public Transform Body;
            public BodyPose Rest;
            public Image Paper;
            public Color PaperColour;
            public CanvasGroup[] Faded;
            public float[] Alphas;
        }
    }
}
