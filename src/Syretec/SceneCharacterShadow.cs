using System.Collections.Generic;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
    /// <summary>
    /// The drop-shadow a scene character casts. A rig either carries an authored 'Shadow' graphic beside its
    /// skeleton, which is reused, or gets a flat black ellipse built under the body, measured from the body's
    /// setup-pose vertices. Either way the shadow follows the bone carrying most of the drawn slots and fades
    /// with the body's alpha.
    /// </summary>
    public sealed class SceneCharacterShadow : MonoBehaviour
    {
        public const string ShadowName = "Shadow";

        /// <summary>The lowest share of the vertices' Y range that counts as the stance.</summary>
        public const float StanceBand = 0.15f;

        /// <summary>The shadow's width relative to the stance footprint.</summary>
        public const float Spread = 1.2f;

        /// <summary>The shadow's height, in units of its width.</summary>
        public const float Flatness = 0.28f;

        /// <summary>
        /// The built shadow is black at one third opacity; that alpha becomes the strength the
        /// body's alpha scales.
        /// </summary>
        public static readonly Color Ink = new Color(0, 0, 0, 1f / 3f);

        SkeletonGraphic body;
        Graphic shadow;
        bool authored;
        float strength;

        bool laidOut;
        Skin laidOutSkin;
        int carrierIndex;
        float carrierFacing;
        float offsetFromCarrier;

        /// <summary>The shadow graphic; null when the rig casts none.</summary>
        public Graphic Shadow => shadow;

        /// <summary>
        /// This rig's shadow: the authored one, else one built from the body's setup pose. Null when the rig
        /// has no body, or has no authored shadow and its data asks for none.
        /// </summary>
        public static SceneCharacterShadow Attach(SpineUICharacterRepresentation rig)
        {
            var body = rig != null ? rig.spineUIAnimationController?.skeletonGraphic : null;
            // A body without a parent has nowhere to put a sibling shadow, so none is made.
            if (body == null || body.transform.parent == null) return null;

            var existing = rig.GetComponent<SceneCharacterShadow>();
            // A second attach returns the component already on the rig instead of adding another.
            if (existing != null) return existing;

            var authored = AuthoredShadow(body);
            var data = rig.spineUIAnimationController.spineDataSO;
            // Missing data still gets a built shadow; only data that explicitly opts out is
            // skipped.
            if (authored == null && data != null && !data.requiresShadowSprite) return null;

            var component = rig.gameObject.AddComponent<SceneCharacterShadow>();
            component.body = body;
            if (authored != null)
            {
                int index = body.transform.GetSiblingIndex();
                // The authored shadow is moved just before the body when it sits after it, so it
                // draws behind.
                if (authored.transform.GetSiblingIndex() > index) authored.transform.SetSiblingIndex(index);
                component.shadow = authored;
                component.authored = true;
                // The authored graphic's own alpha is kept as its full strength before any body
                // fade is applied.
                component.strength = authored.color.a;
            }
            component.FollowBody();
            return component;
        }

        void LateUpdate() => FollowBody();

        /// <summary>
        /// Lays the shadow out once, and again on every skin change of a built shadow; then dims it with the
        /// body's alpha and moves it along with the carrier bone.
        /// </summary>
        public void FollowBody()
        {
            if (body == null || !body.IsValid) return;
            var live = body.Skeleton;

            // An authored shadow is laid out once; a built one is remeasured whenever the skin
            // changes, because the footprint depends on which attachments show.
            if (!laidOut || !authored && live.Skin != laidOutSkin) LayOut(live);

            if (shadow == null) return;
            float alpha = strength * body.color.a;
            var color = shadow.color;
            if (!Mathf.Approximately(color.a, alpha))
            {
                color.a = alpha;
                shadow.color = color;
            }
            // Guards against a carrier index from an earlier skeleton that has fewer bones.
            if (carrierIndex >= live.Bones.Count) return;

            var carrier = live.Bones.Items[carrierIndex];
            // The offset is multiplied by the facing at layout time and the facing now, so a
            // carrier that flips mirrors the shadow to the other side of it.
            float x = ParentX(body, carrier.WorldX + Facing(carrier) * carrierFacing * offsetFromCarrier);
            var transform = shadow.transform;
            var local = transform.localPosition;
            // Moves smaller than a hundredth of a unit are skipped to avoid touching the transform
            // every frame.
            if (Mathf.Abs(local.x - x) < 0.01f) return;
            local.x = x;
            transform.localPosition = local;
        }

        /// <summary>
        /// Measures this rig's footprint and picks its carrier bone, for the current skin.
        /// </summary>
        void LayOut(Skeleton live)
        {
            // Marked laid out before measuring, so a rig with no measurable stance is not retried
            // every frame until its skin changes.
            laidOut = true;
            laidOutSkin = live.Skin;

            // The setup pose is measured, not the live one, so animation does not change the
            // shadow's size.
            var pose = SetupPoseOf(live);
            float left, right, x;
            if (authored)
            {
                // The authored shadow keeps its own size; only its x position is tracked.
                x = SkeletonX(body, shadow.rectTransform.localPosition.x);
            }
            else if (TryMeasureStance(pose, out left, out right))
            {
                if (shadow == null)
                {
                    shadow = Build(body);
                    strength = Ink.a;
                }

                x = 0.5f * (left + right);
                // Width is taken in parent space so the mesh scale and transform scale are
                // applied; the absolute value handles a negative X scale.
                float width = Mathf.Abs(ParentX(body, right) - ParentX(body, left)) * Spread;
                var rect = shadow.rectTransform;
                rect.sizeDelta = new Vector2(width, width * Flatness);
                // Y of zero is the skeleton origin, so the shadow sits at the character's root
                // level.
                rect.localPosition = new Vector3(ParentX(body, x), ParentY(body, 0f), 0f);
            }
            else return;

            var carrier = CarrierOf(pose);
            carrierIndex = carrier.Data.Index;
            carrierFacing = Facing(carrier);
            // The offset is kept in skeleton units along the carrier's X, and reapplied every
            // frame from the carrier's live position.
            offsetFromCarrier = x - carrier.WorldX;
        }

        /// <summary>
        /// Stance footprint of a set-up skeleton, in its own units: left and right are the widest extents of
        /// the drawn vertices lying no higher than StanceBand of the Y range above the lowest one.
        /// </summary>
        public static bool TryMeasureStance(Skeleton pose, out float left, out float right)
        {
            left = right = 0f;
            if (!CollectDrawnVertices(pose)) return false;

            float low = float.MaxValue, high = float.MinValue;
            // Odd entries are Y values, since vertices hold X and Y back to back.
            for (int j = 1; j < vertices.Count; j += 2) { low = Mathf.Min(low, vertices[j]); high = Mathf.Max(high, vertices[j]); }
            // With Y from 0 to 200, the cutoff is 30, so only vertices in the lowest 30 units
            // count as stance.
            float cutoff = low + StanceBand * (high - low);

            left = float.MaxValue;
            right = float.MinValue;
            for (int j = 0; j < vertices.Count; j += 2)
                if (vertices[j + 1] <= cutoff) { left = Mathf.Min(left, vertices[j]); right = Mathf.Max(right, vertices[j]); }
            // False when no vertex is in the band or the band collapses to one X, so a zero-width
            // shadow is never built.
            return right > left;
        }

        /// <summary>
        /// A copy of the skeleton frozen at its setup pose, on the same skin and scale.
        /// </summary>
        public static Skeleton SetupPoseOf(Skeleton live)
        {
            // A fresh skeleton keeps the live one's bones and slots untouched while the setup pose
            // is measured.
            var pose = new Skeleton(live.Data) { ScaleX = live.ScaleX, ScaleY = live.ScaleY };
            pose.SetSkin(live.Skin);
            pose.SetSlotsToSetupPose();
            // Physics is left out so the frozen pose does not depend on simulation state.
            pose.UpdateWorldTransform(Skeleton.Physics.None);
            return pose;
        }

        /// <summary>
        /// The direct child of the skeleton root under which the most slots with an attachment sit; the root
        /// itself when at least as many slots sit directly on it.
        /// </summary>
        public static Bone CarrierOf(Skeleton pose)
        {
            var root = pose.RootBone;
            var alpha = new Dictionary<Bone, int>();
            int rootAlpha = 0;
            foreach (var slot in pose.DrawOrder)
            {
                if (slot.Attachment == null) continue;
                // Climbs from the slot's bone to the ancestor that sits directly under the root
                // and counts the slot once for it.
                for (var child = slot.Bone; child != root; child = child.Parent)
                {
                    if (child.Parent != root) continue;
                    alpha[child] = alpha.TryGetValue(child, out int seen) ? seen + 1 : 1;
                    break;
                }
                // Slots on the root itself never enter the loop above and are tallied here
                // instead.
                if (slot.Bone == root) rootAlpha++;
            }

            var carrier = root;
            // The root starts as the best, and a child must strictly exceed its count to replace
            // it, so ties keep the root.
            int best = rootAlpha;
            foreach (var entry in alpha)
                if (entry.Value > best) { carrier = entry.Key; best = entry.Value; }
            return carrier;
        }

        /// <summary>
        /// Whether the bone's world transform is mirrored: -1 when it is, else 1.
        /// </summary>
        static float Facing(Bone bone) => bone.A * bone.D - bone.B * bone.C < 0 ? -1f : 1f;

        // Skeleton X to parent-local X: localPosition.x + scale.x * (x * MeshScale + MeshOffset.x).
        static float ParentX(SkeletonGraphic body, float x) =>
            body.transform.localPosition.x + body.transform.localScale.x * (x * body.MeshScale + body.MeshOffset.x);

        static float ParentY(SkeletonGraphic body, float y) =>
            body.transform.localPosition.y + body.transform.localScale.y * (y * body.MeshScale + body.MeshOffset.y);

        /// <summary>
        /// Inverse of ParentX; it divides by the X scale and mesh scale, so either being zero gives
        /// no finite result.
        /// </summary>
        static float SkeletonX(SkeletonGraphic body, float parentX) =>
            ((parentX - body.transform.localPosition.x) / body.transform.localScale.x - body.MeshOffset.x) / body.MeshScale;

        static Graphic AuthoredShadow(SkeletonGraphic body)
        {
            var rig = body.transform.parent;
            foreach (Transform sibling in rig)
            {
                if (sibling == body.transform) continue;
                // Any sibling whose name contains the shadow name, in any case, counts, provided
                // it has a Graphic; the first such sibling wins.
                if (sibling.name.IndexOf(ShadowName, System.StringComparison.OrdinalIgnoreCase) >= 0
                    && sibling.TryGetComponent(out Graphic graphic)) return graphic;
            }
            return null;
        }

        /// <summary>
        /// A fresh disc image beside the body, placed just before it in the sibling order so it draws behind.
        /// </summary>
        static Graphic Build(SkeletonGraphic body)
        {
            var gameObject = new GameObject(ShadowName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image))
            {
                layer = body.gameObject.layer
            };
            var rect = (RectTransform)gameObject.transform;
            rect.SetParent(body.transform.parent, false);
            // Taking the body's index pushes the body one place later, so the new shadow draws
            // behind it.
            rect.SetSiblingIndex(body.transform.GetSiblingIndex());
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);

            var image = gameObject.GetComponent<Image>();
            image.sprite = RuntimeDiscSprite.Get();
            image.color = Ink;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>X then Y, back to back, for every visible region and mesh attachment; a region carries
        /// 8 values, a mesh its world vertices length.</summary>
        static bool CollectDrawnVertices(Skeleton pose)
        {
            vertices.Clear();
            foreach (var slot in pose.DrawOrder)
            {
                // Inactive bones and transparent slots are skipped so hidden art does not widen
                // the footprint.
                if (!slot.Bone.Active || slot.A <= 0f) continue;
                int length;
                switch (slot.Attachment)
                {
                    case RegionAttachment region when region.A > 0f:
                        length = 8;
                        Reserve(length);
                        region.ComputeWorldVertices(slot, attachmentVertices, 0, 2);
                        break;
                    case MeshAttachment mesh when mesh.A > 0f:
                        length = mesh.WorldVerticesLength;
                        Reserve(length);
                        mesh.ComputeWorldVertices(slot, 0, length, attachmentVertices, 0, 2);
                        break;
                    default:
                        continue;
                }
                // Only the first length values are copied; the shared buffer may be longer from an
                // earlier attachment.
                for (int j = 0; j < length; j++) vertices.Add(attachmentVertices[j]);
            }
            return vertices.Count > 0;
        }

        static void Reserve(int count)
        {
            // The buffer is only grown, to the next power of two, so repeated layouts allocate
            // rarely.
            if (attachmentVertices.Length < count) attachmentVertices = new float[Mathf.NextPowerOfTwo(count)];
        }

        /// <summary>
        /// These buffers are static and shared by every shadow, so measuring must stay on one
        /// thread.
        /// </summary>
        static readonly List<float> vertices = new List<float>(1024);
        static float[] attachmentVertices = new float[64];
    }
}
