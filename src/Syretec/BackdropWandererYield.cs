using System.Collections.Generic;
using DG.Tweening;
using Spine;
using Spine.Unity;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Yields the backdrop's WANDERING parts to a conversation speaker: while a speaker is on,
    /// any wanderer drawn in front of it whose drawn span overlaps the speaker's fades out on
    /// the backdrop's post-update pass, and fades back once it no longer overlaps. When no
    /// speaker is on and every part is back, the hook releases itself.
    ///
    /// WANDERER: a slot whose alpha or colour the backdrop's current animation keys, and whose
    /// drawn area is at most <see cref="MaxShare"/> of the backdrop's.
    /// </summary>
    public sealed class BackdropWandererYield
    {
        public const float FadeSeconds = 0.3f;
        public const float Margin = 20f;

        // A keyed slot larger than this share of the backdrop is not treated as a wanderer.
        public const float MaxShare = 0.25f;

        readonly SkeletonGraphic backdrop;

        Spine.Animation scanned;

        // The speaker being kept clear of, and the speaker the parts were last sorted for.
        SkeletonGraphic speaker;
        SkeletonGraphic partsFor;

        bool listening;

        readonly List<int> wanderers = new List<int>();
        readonly Dictionary<int, float> shown = new Dictionary<int, float>();

        readonly List<bool> effects = new List<bool>();
        readonly HashSet<int> inTheWay = new HashSet<int>();

        // Whether each of the backdrop's parts - the canvases SkeletonGraphic splits across at
        // its separators - is drawn in front of the speaker.
        readonly List<bool> partInFront = new List<bool>();

        // Which part each of the skeleton's slots is in, as of the last read.
        readonly Dictionary<int, int> partOf = new Dictionary<int, int>();

        float[] vertices = new float[8];

        public BackdropWandererYield(SkeletonGraphic backdrop)
        {
            this.backdrop = backdrop;
        }

        public static SkeletonGraphic BackdropOf(SkeletonGraphic rig)
        {
            BoneFollowerGraphic follower = rig != null ? rig.GetComponentInParent<BoneFollowerGraphic>() : null;
            return follower != null ? follower.SkeletonGraphic : null;
        }

        /// <summary>How visible a wanderer's attachment is this frame (1 = not tucked).</summary>
        public float Shown(int slotIndex)
        {
            return shown.TryGetValue(slotIndex, out float alpha) ? alpha : 1f;
        }

        public IReadOnlyList<int> Wanderers => wanderers;

        /// <summary>True while a speaker has this wanderer tucked away.</summary>
        public bool InTheWay(int slotIndex) => inTheWay.Contains(slotIndex);

        /// <summary>
        /// Starts keeping clear of speakerRig on the post-update pass, or keeps doing that - the
        /// caller hands in the same speaker every frame while it talks, or null afterwards.
        /// </summary>
        public void Shelter(SkeletonGraphic speakerRig)
        {
            speaker = speakerRig;

            if (speakerRig == null || listening || backdrop == null)
            {
                return;
            }

            // Subscribing only while not listening keeps repeated calls each frame from adding the
            // handler twice.
            backdrop.UpdateComplete += OnUpdated;
            listening = true;
        }

        void OnUpdated(ISkeletonAnimation animated)
        {
            if (backdrop == null)
            {
                return;
            }

            Scan();
            SortParts();

            bool keepOut = TryKeepOut(out Rect away);

            // Eased by frame time; immediate when UI motion is off.
            float step = HostUi.HostUiMotion.Enabled ? Time.deltaTime / FadeSeconds : 1f;

            Slot[] slots = backdrop.Skeleton.Slots.Items;
            bool settling = false;

            inTheWay.Clear();

            foreach (int index in wanderers)
            {
                Slot slot = slots[index];
                // Tucked only when the speaker is visible, the slot draws something, its part is
                // in front of the speaker, and its bounds meet the margin-grown speaker box.
                bool tuck = keepOut && slot.Attachment != null && InFront(index) && Overlaps(slot, away);

                if (tuck)
                {
                    inTheWay.Add(index);
                }

                float from = Shown(index);
                float to = tuck ? 0f : 1f;

                // With motion on at 60 frames a second, a step is about 0.056, so a full fade
                // takes the 0.3 seconds of FadeSeconds.
                float alpha = Mathf.MoveTowards(from, to, step);
                shown[index] = alpha;

                if (alpha < 1f)
                {
                    // Multiplies the alpha the animation just posed, which is why this runs after
                    // the update; without it, the next frame's animation would overwrite the fade.
                    slot.A *= alpha;
                    settling = true;
                }
            }

            // Released once the parts are back in place and no speaker is on.
            if (settling || speaker != null)
            {
                return;
            }

            backdrop.UpdateComplete -= OnUpdated;
            listening = false;
            shown.Clear();
        }

        void Scan()
        {
            Spine.Animation animation = backdrop.AnimationState?.Tracks.Count > 0 ? backdrop.AnimationState.Tracks.Items[0]?.Animation : null;

            // Wanderers are rebuilt only when the track-0 animation changes, not every frame.
            if (animation == scanned)
            {
                return;
            }

            scanned = animation;
            wanderers.Clear();

            if (animation == null)
            {
                return;
            }

            float backdropArea = Mathf.Abs(backdrop.rectTransform.rect.width * backdrop.rectTransform.rect.height);

            foreach (Timeline timeline in animation.Timelines)
            {
                int slot = timeline switch
                {
                    AlphaTimeline alpha => alpha.SlotIndex,
                    RGBATimeline rgba => rgba.SlotIndex,
                    RGBA2Timeline rgba2 => rgba2.SlotIndex,
                    _ => -1
                };

                if (slot >= 0 && !wanderers.Contains(slot))
                {
                    wanderers.Add(slot);
                }
            }

            // The area test uses the slots as posed at scan time; unmeasurable slots count as 0
            // and stay wanderers.
            wanderers.RemoveAll(index => Area(backdrop.Skeleton.Slots.Items[index]) > MaxShare * backdropArea);
        }

        /// <summary>
        /// Maps each slot to the backdrop part it is drawn in - a new part begins at each
        /// separator slot in the draw order - and, when the speaker changed, works out which
        /// parts are drawn in front of it.
        /// </summary>
        void SortParts()
        {
            partOf.Clear();

            Slot[] drawn = backdrop.Skeleton.DrawOrder.Items;
            int part = 0;

            for (int i = 0, n = backdrop.Skeleton.DrawOrder.Count; i < n; i++)
            {
                if (backdrop.separatorSlots.Contains(drawn[i]))
                {
                    part++;
                }

                // Keyed by slot data index, matching the timelines' slot indices used in
                // wanderers.
                partOf[drawn[i].Data.Index] = part;
            }

            // The front-or-behind test walks the hierarchy, so it is repeated only when the
            // speaker changes.
            if (speaker == partsFor)
            {
                return;
            }

            partsFor = speaker;
            partInFront.Clear();

            if (speaker == null)
            {
                return;
            }

            List<Transform> parts = backdrop.SeparatorParts;

            // Separators split the draw order into one more part than there are separators; parts
            // with no root fall back to the backdrop's own transform.
            for (int i = 0; i <= backdrop.separatorSlots.Count; i++)
            {
                Transform partRoot = parts.Count > i && parts[i] != null ? parts[i] : backdrop.transform;
                partInFront.Add(DrawnAfter(partRoot, speaker.transform));
            }
        }

        bool InFront(int slotIndex)
        {
            return partOf.TryGetValue(slotIndex, out int part) && part < partInFront.Count && partInFront[part];
        }

        /// <summary>
        /// Whether a is drawn after b in the hierarchy: a descendant is drawn after its
        /// ancestor; otherwise the two branches are compared by sibling index under the
        /// parent they share. With no shared parent, a is not counted as drawn after.
        /// </summary>
        static bool DrawnAfter(Transform a, Transform b)
        {
            // An ancestor is drawn before its descendants, so when a contains b, a is not after.
            if (b.IsChildOf(a))
            {
                return false;
            }

            if (a.IsChildOf(b))
            {
                return true;
            }

            // Climb from a to the child of the parent a and b share.
            Transform x = a;

            while (x.parent != null && !b.IsChildOf(x.parent))
            {
                x = x.parent;
            }

            Transform shared = x.parent;

            if (shared == null)
            {
                return false;
            }

            Transform y = b;

            // Ends because b lies under shared, which the climb above proved.
            while (y.parent != shared)
            {
                y = y.parent;
            }

            return x.GetSiblingIndex() > y.GetSiblingIndex();
        }

        bool TryKeepOut(out Rect away)
        {
            away = default;

            if (speaker == null || !speaker.isActiveAndEnabled)
            {
                return false;
            }

            // The speaker's drawn span in the backdrop's space.
            Transform space = backdrop.transform;

            if (!PaperStandeeSilhouette.TryDrawnBoundsIn(speaker, space, effects, out Rect there))
            {
                return false;
            }

            // Margin in root canvas units, converted into the backdrop's own scale.
            Canvas canvas = backdrop.canvas;
            // For example, a root canvas scale of 0.5 and a backdrop scale of 0.25 give 2, so the
            // 20-unit margin becomes 40 backdrop units.
            float perBackdropUnit = canvas != null
                ? Mathf.Abs(canvas.rootCanvas.transform.lossyScale.x / Mathf.Max(1e-6f, space.lossyScale.x))
                : 1f;

            float keepOff = Margin * perBackdropUnit;
            away = Rect.MinMaxRect(there.xMin - keepOff, there.yMin - keepOff, there.xMax + keepOff, there.yMax + keepOff);

            return true;
        }

        bool Overlaps(Slot slot, Rect away)
        {
            return SpineSlotBounds.TryGet(backdrop, slot, ref vertices, out Rect here) && here.Overlaps(away);
        }

        float Area(Slot slot)
        {
            if (!SpineSlotBounds.TryGet(backdrop, slot, ref vertices, out Rect bounds))
            {
                return 0f;
            }

            return bounds.width * bounds.height;
        }
    }
}
