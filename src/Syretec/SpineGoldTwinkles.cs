using System;
using System.Collections.Generic;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
    // Sparkles on a character's costume: small stars that appear on the gold pieces of the
    // current skin, each one carried by the piece it was spawned on.
    //
    // The stars are UI images on a child of the SkeletonGraphic. They read
    // `HostUiMotion.Enabled` and show nothing without motion.
    //
    // A twinkle keeps the piece it sits on rather than a fixed position, and is relocated on
    // that piece every frame, so it follows the piece's animation.
    //
    // Only SkeletonGraphic costumes are supported. No effect when the character's costume
    // defines no gold piece.
    [DisallowMultipleComponent]
    public sealed class SpineGoldTwinkles : MonoBehaviour
    {
        public const string ContainerName = "Gold twinkles";
        public const string StarResource = "GoldTwinkle/GoldTwinkleStar";
        static Sprite star;

        // A share of the character's standing height rather than fixed pixels.
        public const float SizeShare = 0.07f;

        // How far a twinkle is lifted off the rig when the rig is drawn as a paper plane.
        public const float PaperLift = 0.01f;

        SkeletonGraphic rig;
        SpineUISkinApplicator applicator;

        // The gold pieces of the current skins. Rescanned when a skin is applied.
        readonly SpineGoldPieces pieces = new SpineGoldPieces();
        System.Random random;

        IReadOnlyList<string> goldSkins = Array.Empty<string>();

        // Cached per skin rather than per frame; 0 means "not yet measured".
        float standingHeight;
        readonly List<Twinkle> twinkles = new List<Twinkle>();
        int liveCount;
        GoldTwinkleSchedule schedule;
        Func<int, int> drawnAttachments;
        float[] boundsBuffer = new float[64];

        /// <summary>The gold twinkles on a character's costume, or null when this should show
        /// nothing: not playing, no rig, no costume with gold parts. The component is created on
        /// first use and reused after.</summary>
        public static SpineGoldTwinkles Track(SpineUICharacterRepresentation representation, CharacterId characterId)
        {
            if (!Application.isPlaying || representation == null)
            {
                return null;
            }

            SkeletonGraphic graphic = representation.spineUIAnimationController != null
                ? representation.spineUIAnimationController.skeletonGraphic
                : null;
            SpineUISkinApplicator applicator = representation.spineUISkinApplicator;

            if (graphic == null || applicator == null)
            {
                return null;
            }

            IReadOnlyList<string> skins = GoldSkinCatalog.SkinsOf(characterId);

            // Inactive children are searched too, so a disabled container is found and reused
            // instead of a second one being made.
            SpineGoldTwinkles twinkles = graphic.GetComponentInChildren<SpineGoldTwinkles>(true);

            if (twinkles == null)
            {
                // Nothing is created for a character without gold skins; an existing component is
                // still returned and refreshed.
                if (skins.Count == 0)
                {
                    return null;
                }

                twinkles = Create(graphic, applicator);
            }

            // Reuse takes the new character's gold skins even when the list is empty, so an
            // existing component rescans to no pieces and goes quiet rather than being destroyed.
            twinkles.goldSkins = skins;
            twinkles.OnSkinApplied();
            return twinkles;
        }

        /// <summary>One child of the rig carries every twinkle.</summary>
        static SpineGoldTwinkles Create(SkeletonGraphic graphic, SpineUISkinApplicator skinApplicator)
        {
            GameObject container = new GameObject(ContainerName, typeof(RectTransform))
            {
                layer = graphic.gameObject.layer
            };
            RectTransform rect = (RectTransform)container.transform;
            rect.SetParent(graphic.transform, false);
            // Anchored at the rig's pivot, so the container's origin matches the point MeshOffset
            // is measured from.
            rect.anchorMin = rect.anchorMax = graphic.rectTransform.pivot;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = Vector2.zero;
            rect.anchoredPosition = Vector2.zero;

            SpineGoldTwinkles twinkles = container.AddComponent<SpineGoldTwinkles>();
            twinkles.rig = graphic;
            twinkles.applicator = skinApplicator;

            // Seeded per instance and per session, so the stars' order does not repeat.
            twinkles.random = new System.Random(twinkles.GetInstanceID() * 397 ^ System.Environment.TickCount);
            twinkles.schedule = new GoldTwinkleSchedule(twinkles.random);

            // A method group allocates per call, and this one is asked every frame.
            twinkles.drawnAttachments = twinkles.DrawnAttachments;

            // Only the component made here subscribes; OnDestroy and the dead-object branch in
            // OnSkinApplied both unsubscribe.
            skinApplicator.SkinApplied += twinkles.OnSkinApplied;
            return twinkles;
        }

        Skeleton Pose => rig != null && rig.IsValid ? rig.Skeleton : null;

        void OnEnable()
        {
            // The schedule exists only on components made by Create; a bare component has none and
            // skips this.
            schedule?.Restart(pieces.Count, Time.unscaledTime);
        }

        void OnDisable()
        {
            HideAll();
        }

        void OnDestroy()
        {
            if (applicator != null)
            {
                applicator.SkinApplied -= OnSkinApplied;
            }
        }

        void OnSkinApplied()
        {
            // The event can outlive its subscriber: Destroy() is deferred, so a swap in that
            // window reaches a dead object, which detaches itself here.
            if (this == null)
            {
                // ReferenceEquals tests the managed reference, since Unity's == would call a
                // destroyed applicator null and leave the handler attached.
                if (!ReferenceEquals(applicator, null))
                {
                    applicator.SkinApplied -= OnSkinApplied;
                }

                return;
            }

            // A new skin means a new standing height and may mean different pieces.
            standingHeight = 0f;

            // When the rescan finds nothing changed, live twinkles are kept and the schedule runs
            // on.
            if (!pieces.Rescan(Pose, goldSkins))
            {
                return;
            }

            HideAll();
            schedule.Restart(pieces.Count, Time.unscaledTime);
        }

        void LateUpdate()
        {
            // Nothing to show or move.
            if (pieces.Count == 0 && liveCount == 0)
            {
                return;
            }

            Skeleton skeleton = Pose;

            // Turning motion off hides every star at once rather than letting them finish.
            if (skeleton == null || !HostUi.HostUiMotion.Enabled)
            {
                HideAll();
                return;
            }

            float now = Time.unscaledTime;

            int due = schedule.Take(now, drawnAttachments);

            // A negative value from the schedule means no twinkle is due this frame.
            if (due >= 0)
            {
                Spawn(skeleton, due, now);
            }

            Animate(skeleton, now);
        }

        int DrawnAttachments(int piece) => pieces.DrawnCount(Pose, piece);

        void Spawn(Skeleton skeleton, int piece, float now)
        {
            if (!pieces.TryPick(skeleton, piece, random, out SpineGoldPieces.Spot spot))
            {
                return;
            }

            if (!pieces.TryLocate(skeleton, in spot, out Vector2 at))
            {
                return;
            }

            if (standingHeight <= 0f)
            {
                // Once per skin, not once per twinkle: it is a walk of the skeleton.
                standingHeight = MeasureStandingHeight(skeleton);
            }

            // The height is in skeleton units, so MeshScale turns it into the rig's pixels; for
            // example 0.07 × 800 × 0.5 gives a 28-pixel star.
            float size = SizeShare * standingHeight * Mathf.Abs(rig.MeshScale);
            if (star == null)
            {
                star = Resources.Load<Sprite>(StarResource);
            }

            Sprite art = star;

            // A zero height from a failed measurement or a missing sprite skips the spawn rather
            // than showing an invisible star.
            if (size <= 0f || art == null)
            {
                return;
            }

            Twinkle twinkle = Idle();
            twinkle.image.sprite = art;
            twinkle.rect.sizeDelta = new Vector2(size, size);
            twinkle.spot = spot;
            twinkle.at = at;

            // 0 whenever the rig is not drawn as a paper plane.
            twinkle.lift = Lift();
            twinkle.bornAt = now;
            twinkle.live = true;

            twinkle.image.enabled = true;
            // liveCount must rise exactly once per star marked live, because Hide lowers it once
            // per star.
            liveCount++;

            // Kept last among the rig's children, so it draws on top of the character.
            Transform self = transform;

            // Checked first so an unchanged order does not touch the hierarchy every spawn.
            if (self.GetSiblingIndex() != self.parent.childCount - 1)
            {
                self.SetAsLastSibling();
            }
        }

        void Animate(Skeleton skeleton, float now)
        {
            if (liveCount == 0)
            {
                return;
            }

            float scale = rig.MeshScale;
            Vector2 drawn = rig.MeshOffset;

            // The rig's own tint and fade are folded in, so the twinkles fade with the character.
            Color tint = rig.canvasRenderer.GetColor();
            float alpha = rig.color.a * tint.a;

            for (int i = 0; i < twinkles.Count; i++)
            {
                Twinkle twinkle = twinkles[i];

                if (!twinkle.live)
                {
                    continue;
                }

                float age = now - twinkle.bornAt;

                // Every twinkle lives 0.7 seconds of unscaled time, then returns to the pool.
                if (age >= 0.7f)
                {
                    Hide(twinkle);
                    continue;
                }

                // When the piece cannot be located this frame, the last known position is kept.
                if (pieces.TryLocate(skeleton, in twinkle.spot, out Vector2 at))
                {
                    twinkle.at = at;
                }

                GoldTwinkleSchedule.Pose(age, out float grow, out float turn, out float fade);

                RectTransform rect = twinkle.rect;
                rect.localPosition = new Vector3(
                    twinkle.at.x * scale + drawn.x,
                    twinkle.at.y * scale + drawn.y,
                    twinkle.lift);
                rect.localRotation = Quaternion.Euler(0f, 0f, turn);
                rect.localScale = new Vector3(grow, grow, 1f);
                // The rig's alpha is applied through both its colour and its canvas renderer, so a
                // fade on either reaches the stars.
                twinkle.image.canvasRenderer.SetColor(new Color(tint.r, tint.g, tint.b, fade * alpha));
            }
        }

        float MeasureStandingHeight(Skeleton skeleton)
        {
            float left, bottom, width, height;
            SceneCharacterShadow
                .SetupPoseOf(skeleton)
                .GetBounds(out left, out bottom, out width, out height, ref boundsBuffer);

            // The negated test also rejects NaN, which fails every comparison.
            if (!(height > 0f) || float.IsInfinity(height))
            {
                return 0f;
            }

            return height;
        }

        float Lift()
        {
            // The lift is divided by the container's z scale so it is the same world distance
            // whatever the rig's scale; the floor avoids division by zero.
            return rig.TryGetComponent(out PapercraftSpineRenderer papercraft) && papercraft.IsRendering
                ? -PaperLift / Mathf.Max(Mathf.Abs(transform.lossyScale.z), 0.000001f)
                : 0f;
        }

        Twinkle Idle()
        {
            // Pooled: a finished twinkle is reused before a new object is made, so the list only
            // grows to the peak number live at once.
            for (int i = 0; i < twinkles.Count; i++)
            {
                if (!twinkles[i].live)
                {
                    return twinkles[i];
                }
            }

            GameObject go = new GameObject("Twinkle", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image))
            {
                layer = gameObject.layer
            };

            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(transform, false);

            // The middle, so the position set in Animate is the offset from the container.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);

            // Hidden until Animate gives it a scale.
            rect.localScale = Vector3.zero;

            Image image = go.GetComponent<Image>();
            image.raycastTarget = false;
            image.preserveAspect = true;
            image.enabled = false;

            Twinkle twinkle = new Twinkle { rect = rect, image = image };
            twinkles.Add(twinkle);
            return twinkle;
        }

        void HideAll()
        {
            // Guards both the loop and liveCount, which Hide would otherwise push below zero.
            if (liveCount == 0)
            {
                return;
            }

            for (int i = 0; i < twinkles.Count; i++)
            {
                if (twinkles[i].live)
                {
                    Hide(twinkles[i]);
                }
            }
        }

        void Hide(Twinkle twinkle)
        {
            twinkle.live = false;
            liveCount--;

            if (twinkle.image != null)
            {
                twinkle.image.enabled = false;
            }
        }

        sealed class Twinkle
        {
            public RectTransform rect;
            public Image image;
            public bool live;
            public float bornAt;
            public float lift;

            // The piece the twinkle sits on, so it follows the piece when it moves.
            public SpineGoldPieces.Spot spot;

            // `spot` in the character's own space as of the last frame.
            public Vector2 at;
        }
    }
}
