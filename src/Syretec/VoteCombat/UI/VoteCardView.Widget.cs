using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// One vote card on the board, the rail or the callout: it holds the card's model, its mode,
    /// its size at the current metrics, its home on the board and its name plaque. The decoration
    /// (<see cref="VoteCombatBoardCardDecor"/>) and the board lay it out; the widget keeps the
    /// state they read.
    /// </summary>
    public sealed class VoteCardView : MonoBehaviour
    {
        /// <summary>How far the corner plaque sits in from the card's corner, in design units.</summary>
        public static readonly Vector2 CornerPlaqueInset = new Vector2(VoteCardMetrics.TuckedPillMargin + 14f,
            VoteCardMetrics.TuckedPillMargin + 14f);

        /// <summary>A flick-in lasts this long once its delay has passed, in seconds.</summary>
        public const float FlickSeconds = 0.28f;

        private VoteCombatUiKit kit;
        private VoteCombatPortraitResolver portraits;
        private IVoteCombatText text;
        private bool motion;
        private RectTransform rect;
        private RectTransform namePlaque;
        private VoteCardMetrics metrics;
        private float scale = 1f;
        private float width;
        private float railNameCap = float.MaxValue;
        private Vector2 home;
        private readonly List<int> poppedCircles = new List<int>();

        /// <summary>Builds a card under <paramref name="parent"/>.</summary>
        public static VoteCardView Create(Transform parent, VoteCombatUiKit kit,
            VoteCombatPortraitResolver portraits, IVoteCombatText text, bool motion)
        {
            RectTransform root = VoteCombatUiFactory.Rect("VoteCard", parent);
            VoteCardView view = root.gameObject.AddComponent<VoteCardView>();
            view.kit = kit;
            view.portraits = portraits;
            view.text = text;
            view.motion = motion;
            view.rect = root;
            view.namePlaque = VoteCombatUiFactory.Rect("NamePlaque", root);
            view.NameLabel = VoteCombatUiFactory.Text("Name", view.namePlaque,
                kit != null ? kit.DisplayFont : null, VoteCardMetrics.MinBodyFontSize, Color.black,
                TextAlignmentOptions.Center);
            view.PictogramView = new Pictogram();
            return view;
        }

        /// <summary>
        /// The slice multiplier that keeps a sliced sprite's borders in proportion when it is
        /// drawn <paramref name="height"/> tall: its own pixel height over the drawn height.
        /// </summary>
        public static float SliceFor(Sprite sprite, float height)
        {
            if (sprite == null || height <= 0f || sprite.rect.height <= 0f) return 1f;
            return sprite.rect.height / height;
        }

        public RectTransform RectTransform => rect != null ? rect : (rect = transform as RectTransform);
        public VoteCardViewModel Model { get; private set; }
        public VoteCardViewMode Mode { get; private set; }
        public VoteCardMetrics Metrics => metrics;
        public float Scale => scale;
        public VoteCombatUiKit Kit => kit;
        public VoteCombatPortraitResolver Portraits => portraits;
        public IVoteCombatText Text => text;
        public bool Motion => motion;

        /// <summary>The card's size in design units: its width by the metrics' design height.</summary>
        public Vector2 DesignSize => new Vector2(width, metrics != null ? metrics.DesignHeight : 0f);

        /// <summary>The hp ring a combatant's circle shows, by combatant id.</summary>
        public Func<string, VoteCombatHpRing> HpRings { get; set; }

        public TextMeshProUGUI NameLabel { get; private set; }

        /// <summary>The name pill's width; 0 when the card shows no name.</summary>
        public float NamePillWidth { get; private set; }

        public Pictogram PictogramView { get; private set; }

        /// <summary>The name size the rail would give this card on its own.</summary>
        public float RailNameFontSize =>
            metrics == null ? 0f : Mathf.Min(metrics.NameFontMax, railNameCap);

        /// <summary>Where the card rests, in its parent's space.</summary>
        public Vector2 Home => home;

        /// <summary>The circles popped by the last vote, by index.</summary>
        public IReadOnlyList<int> PoppedCircles => poppedCircles;

        /// <summary>Seconds of the flick-in still to wait, then to play; 0 when none is running.</summary>
        public float FlickDelay { get; private set; }
        public Vector2 FlickOffset { get; private set; }
        public bool IsFlicking { get; private set; }

        /// <summary>Shows <paramref name="model"/> at the given metrics, scale and width.</summary>
        public void Apply(VoteCardViewModel model, VoteCardMetrics metrics, float scale, float width,
            VoteCardViewMode mode)
        {
            bool modeChanged = mode != Mode;
            Model = model;
            Mode = mode;
            this.metrics = metrics;
            this.scale = scale > 0f ? scale : 1f;
            this.width = Mathf.Max(0f, width);
            // A rail cap belongs to one rail layout; any other mode starts uncapped.
            if (modeChanged || mode != VoteCardViewMode.Rail) railNameCap = float.MaxValue;

            RectTransform.sizeDelta = DesignSize;
            RectTransform.localScale = new Vector3(this.scale, this.scale, 1f);

            string name = model != null ? model.Name : null;
            bool hasName = !string.IsNullOrEmpty(name);
            VoteCombatUiFactory.SetText(NameLabel, hasName ? name : string.Empty);
            NamePillWidth = hasName ? VoteCardNamePill.DesignWidth(this.width) : 0f;
            if (NameLabel != null && metrics != null)
            {
                NameLabel.fontSize = Mathf.Min(metrics.NameFontMax, railNameCap);
            }
            if (namePlaque != null)
            {
                float pillHeight = metrics != null ? metrics.PillHeight : 0f;
                VoteCombatUiFactory.Place(namePlaque,
                    new Vector2(0f, metrics != null ? metrics.PillCenterY : 0f),
                    new Vector2(NamePillWidth, pillHeight));
                VoteCombatUiFactory.SetActive(namePlaque, hasName);
            }

            float badge = metrics != null ? metrics.BadgeSize : 0f;
            Vector2 half = DesignSize / 2f;
            PictogramView.CornerRect = new Rect(half.x - CornerPlaqueInset.x - badge,
                half.y - CornerPlaqueInset.y - badge, badge, badge);
        }

        /// <summary>Caps the name size on the rail, so a rail's names share one size.</summary>
        public void CapRailNameSize(float size)
        {
            railNameCap = Mathf.Max(0f, size);
            if (NameLabel != null && metrics != null)
            {
                NameLabel.fontSize = Mathf.Min(metrics.NameFontMax, railNameCap);
            }
        }

        /// <summary>Sets the card's resting place. The card goes there at once; a running
        /// flick-in lands there.</summary>
        public void SetHome(Vector2 position, bool animate)
        {
            home = position;
            if (!IsFlicking) RectTransform.anchoredPosition = position;
        }

        /// <summary>Starts the card off by <paramref name="offset"/> from home, to slide in
        /// after <paramref name="delay"/>; without motion it simply rests at home.</summary>
        public void PlayFlickIn(float delay, Vector2 offset)
        {
            if (!motion)
            {
                RectTransform.anchoredPosition = home;
                return;
            }
            FlickDelay = Mathf.Max(0f, delay);
            FlickOffset = offset;
            flickElapsed = 0f;
            IsFlicking = true;
            RectTransform.anchoredPosition = home + offset;
        }

        /// <summary>Marks the circles the last vote filled.</summary>
        public void PopCircles(IReadOnlyList<int> circles)
        {
            poppedCircles.Clear();
            if (circles != null) poppedCircles.AddRange(circles);
        }

        /// <summary>Stops any motion and leaves the card at rest at home.</summary>
        public void KillTweens()
        {
            IsFlicking = false;
            FlickDelay = 0f;
            flickElapsed = 0f;
            RectTransform.anchoredPosition = home;
        }

        private float flickElapsed;

        private void Update()
        {
            if (!IsFlicking) return;
            float dt = Time.unscaledDeltaTime;
            if (FlickDelay > 0f)
            {
                FlickDelay = Mathf.Max(0f, FlickDelay - dt);
                return;
            }
            flickElapsed += dt;
            float t = Mathf.Clamp01(flickElapsed / FlickSeconds);
            // Ease out: fast at first, settling onto home.
            float eased = 1f - (1f - t) * (1f - t);
            RectTransform.anchoredPosition = home + FlickOffset * (1f - eased);
            if (t >= 1f) IsFlicking = false;
        }

        /// <summary>The pictogram panel's placement on the card.</summary>
        public sealed class Pictogram
        {
            /// <summary>The corner the pictogram's plaque takes, in the card's local space.</summary>
            public Rect CornerRect { get; set; }
        }
    }
}
