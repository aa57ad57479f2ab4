using System;
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Casper: the character's own dark paper, drawn see-through, with torso and feet alike.
    /// A soft floor shadow and a name ribbon over the head go with the ghost.
    /// </summary>
    public sealed class VoteCombatGhostLook : MonoBehaviour
    {
        /// <summary>
        /// The shader looked up by name. When it cannot be found, Template returns null and no
        /// ghost conversion ever happens.
        /// </summary>
        public const string ShaderName = "Syretec/VoteCombatGhostPaper";
        public const float Opacity = 0.92f;
        public const float TailOpacity = 0.62f;
        /// <summary>
        /// How much the ghost's own colour lifts off the page — kept low so the art still reads
        /// as dark paper rather than a blank white silhouette once the ribbon is disabled.
        /// </summary>
        public const float PaperBacking = 0.3f;

        /// <summary>
        /// Graphics already rebuilt on the ghost material. Each one is swapped only once, even
        /// though Convert runs every frame.
        /// </summary>
        private readonly HashSet<SkeletonGraphic> converted = new HashSet<SkeletonGraphic>();
        private readonly List<SkeletonGraphic> graphics = new List<SkeletonGraphic>();
        private readonly List<MeshRenderer> renderers = new List<MeshRenderer>();
        GridCharacterVisual visual;
        Func<Camera> camera;
        GameObject floorShadow;
        RectTransform nameRibbon;
        /// <summary>
        /// Starts at -1 so the first FindParts always scans, because hierarchyCount is at least 1.
        /// </summary>
        int partsFoundAt = -1;
        /// <summary>
        /// One material shared by every ghost. Each converted paper renderer is built from it.
        /// </summary>
        static Material template;

        public static VoteCombatGhostLook Apply(GridCharacterVisual visual, Func<Camera> camera)
        {
            if (visual == null)
            {
                return null;
            }
            // Reuses an existing look, so calling Apply again on the same visual only rebinds the
            // visual and camera and retries conversion.
            var look = visual.GetComponent<VoteCombatGhostLook>();
            if (look == null)
            {
                look = visual.gameObject.AddComponent<VoteCombatGhostLook>();
            }
            look.visual = visual;
            look.camera = camera;
            // A ghost that has left the avatar rides on top of its own paper. Snap it to stand on
            // the boards instead of easing up from wherever the death narration left it: the sink
            // belongs to an avatar's standee, not a floater.
            visual.SetSneaking(Template() == null, 0f);
            look.Convert();
            return look;
        }

        public static void Remove(GridCharacterVisual visual)
        {
            var look = visual != null ? visual.GetComponent<VoteCombatGhostLook>() : null;
            if (look != null)
            {
                // Destroy is deferred, so the shadow and ribbon are cleaned up later in OnDestroy,
                // not here.
                Destroy(look);
            }
        }

        static Material Template()
        {
            if (template != null)
            {
                return template;
            }
            var shader = Shader.Find(ShaderName);
            if (shader == null)
            {
                return null;
            }
            // HideAndDontSave keeps the shared template out of saved scenes and stops scene
            // unloads from destroying it.
            template = new Material(shader) { name = "VoteCombatGhostPaper", hideFlags = HideFlags.HideAndDontSave };
            template.SetFloat("_GhostAlpha", Opacity);
            template.SetFloat("_GhostTailAlpha", TailOpacity);
            template.SetFloat("_PaperBacking", PaperBacking);
            // The page is darkened in the ink colour.
            template.SetColor("_InkColor", VoteCombatHudStyle.Ink);
            template.SetColor("_GhostTint", new Color(1.02f, 1.02f, 1.06f, 1f));
            return template;
        }

        // Late, because the death the ghost inherits must finish overwriting the body first.
        // Refreshed every frame: the standee may swap its art at any time.
        void LateUpdate()
        {
            Convert();
            PoseOpacityRange();
        }

        /// Hands the ghost shader the feet and head heights in world Y, so the art fades from
        /// its feet up to its head.
        void PoseOpacityRange()
        {
            // Nothing is on the ghost shader yet, so there is no range to hand over.
            if (converted.Count == 0)
            {
                return;
            }
            // Only renderers whose material uses the ghost shader get the range. Others on the
            // standee are left untouched.
            var shader = Template() != null ? Template().shader : null;
            var feet = transform.position.y;
            var head = HeadTop();
            foreach (var mesh in renderers)
            {
                if (mesh == null || !mesh.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // Writes go to sharedMaterial, so this loop never creates per-renderer material
                // instances.
                var material = mesh.sharedMaterial;
                if (material == null || material.shader == null || material.shader != shader)
                {
                    continue;
                }
                material.SetFloat(FeetYId, feet);
                material.SetFloat(HeadYId, head);
            }
        }

        void FindParts()
        {
            // Re-scan only when the hierarchy count changed or a cached part has been destroyed.
            var hierarchy = transform.hierarchyCount;
            // The cached lists stay valid only while the hierarchy count is unchanged and no
            // cached entry has been destroyed. Any failure forces a full rescan.
            var known = hierarchy == partsFoundAt;
            for (var i = 0; known && i < graphics.Count; i++)
            {
                known = graphics[i] != null;
            }
            for (var i = 0; known && i < renderers.Count; i++)
            {
                known = renderers[i] != null;
            }
            if (known)
            {
                return;
            }
            partsFoundAt = hierarchy;
            graphics.Clear();
            renderers.Clear();
            // The true argument includes inactive children, so parts that switch on later are
            // already known.
            GetComponentsInChildren(true, graphics);
            GetComponentsInChildren(true, renderers);
        }

        void Convert()
        {
            var material = Template();
            if (material == null || visual == null)
            {
                return;
            }
            FindParts();
            // The whole body, on every graphic the standee has already gathered.
            foreach (var graphic in graphics)
            {
                if (graphic == null || converted.Contains(graphic))
                {
                    continue;
                }
                var paper = graphic.GetComponent<PapercraftSpineRenderer>();
                // A paper renderer that is not rendering yet is skipped without being marked. It
                // is retried on the next LateUpdate.
                if (paper == null || !paper.IsRendering)
                {
                    continue;
                }
                // Rebuild the paper renderer on the ghost material.
                DestroyImmediate(paper);
                paper = graphic.gameObject.AddComponent<PapercraftSpineRenderer>();
                paper.Initialize(material);
                // The see-through paper casts no shadows.
                foreach (var mesh in graphic.GetComponentsInChildren<MeshRenderer>(true))
                {
                    mesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                converted.Add(graphic);
            }
            // A soft shadow under the ghost, unless the stage already draws one for it.
            if (converted.Count > 0 && floorShadow == null && !HasStageShadow())
            {
                floorShadow = BuildFloorShadow();
            }
            // And the name on a ribbon over the head.
            if (converted.Count > 0 && nameRibbon == null)
            {
                nameRibbon = BuildNameRibbon();
            }
            // Re-scan: the paper swap replaced the renderer components the snapshot held.
            FindParts();
            // With the ghost's own floor shadow in place, the animated paper surfaces cast none.
            if (floorShadow != null)
            {
                foreach (var mesh in renderers)
                {
                    if (mesh != null && mesh.name.StartsWith("Animated paper surface", StringComparison.Ordinal))
                    {
                        mesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    }
                }
            }
        }

        bool HasStageShadow()
        {
            var shadow = VoteCombatArenaStandee.ShadowOf(visual);
            return shadow != null && shadow.enabled && shadow.gameObject.activeSelf;
        }

        GameObject BuildFloorShadow()
        {
            var kit = Syretec.VoteCombat.UI.VoteCombatUiKitService.Instance.Cached;
            if (kit == null || kit.SoftShadow == null)
            {
                return null;
            }
            // Flat on the floor, just above it; the soft shadow is tinted in the ink colour.
            var canvas = VoteCombatHudFx.Canvas("VoteCombatGhostShadow", transform, 0, null, false);
            // Lifted 0.015 above the feet so it does not fight the floor. Rotating 90 degrees
            // about X lays the canvas flat.
            canvas.position = transform.position + new Vector3(0f, 0.015f, 0f);
            canvas.rotation = Quaternion.Euler(90f, 0f, 0f);
            // At 1/100 scale, 100 canvas units are one metre, so the 80 by 34 unit image below
            // covers 0.8 m by 0.34 m.
            canvas.localScale = Vector3.one / 100f;
            var art = Syretec.VoteCombat.UI.VoteCombatUiFactory.Image("Shadow", canvas, kit.SoftShadow, 0f, false);
            Syretec.VoteCombat.UI.VoteCombatUiFactory.Place(art.rectTransform, Vector2.zero, new Vector2(0.8f, 0.34f) * 100f);
            art.color = new Color(VoteCombatHudStyle.Ink.r, VoteCombatHudStyle.Ink.g, VoteCombatHudStyle.Ink.b, 0.25f);
            return canvas.gameObject;
        }

        RectTransform BuildNameRibbon()
        {
            var kit = Syretec.VoteCombat.UI.VoteCombatUiKitService.Instance.Cached;
            var name = NameOf(visual);
            if (kit == null || kit.HudRibbon == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            // Its own canvas, facing the stage camera.
            var root = VoteCombatHudFx.Canvas("VoteCombatGhostName", transform, 8, camera, true);
            root.localScale = Vector3.one / 100f;
            root.position = NameHome(root);
            root.GetComponent<CanvasGroup>().alpha = NameAlpha;
            var font = VoteCombatHudStyle.NumeralFont(kit);
            var label = VoteCombatHudStyle.StrokedLabel("Name", root, font, RibbonBelowRoot, VoteCombatHudStyle.Ink, 0f, new Vector2(0.8f, -1.2f));
            label.Stroke.gameObject.SetActive(false);
            label.Shadow.gameObject.SetActive(false);
            label.SetFitWidth(NameMaxTextWidth);
            label.SetText(name);
            // The width is capped at NameMaxTextWidth. For example, a 60-unit name gives a
            // 104-wide ribbon and a 76-wide label, while any name over 96 gives 140 and 112.
            var textWidth = Mathf.Min(NameMaxTextWidth, label.Face.GetPreferredValues(name).x);
            var ribbon = Syretec.VoteCombat.UI.VoteCombatUiFactory.Image("Ribbon", root, kit.HudRibbon, 0f, false);
            Syretec.VoteCombat.UI.VoteCombatUiFactory.Place(
                ribbon.rectTransform,
                new Vector2(0f, -3f),
                new Vector2(textWidth + 44f, 38f));
            ribbon.color = NameFill;
            // Moved to first sibling so the ribbon draws behind the label text.
            ribbon.transform.SetAsFirstSibling();
            Syretec.VoteCombat.UI.VoteCombatUiFactory.Place(
                label.Root,
                new Vector2(0f, 1f),
                new Vector2(textWidth + 16f, 30f));
            Syretec.Dungeon.WorldUIAlwaysOnTop.Apply(root.gameObject);
            VoteCombatHudStyle.OnHudLayer(root.gameObject);
            // NameFloor reads the root's current scale as its base, so it must be added after the
            // 1/100 scale is set.
            var floor = root.gameObject.AddComponent<NameFloor>();
            floor.Initialize(label.Face.fontSize, camera);
            // Unity's null check on the captured transform detects a destroyed ghost. The follower
            // then holds its last position with zero height.
            var ghost = transform;
            VoteCombatHeartLayout.RegisterFollower(
                root,
                () => ghost != null ? NameHome(root) : root.position,
                NameMaxSlide,
                () => ghost != null
                    ? new ValueTuple<Vector3, float>(ghost.position, HeadTop() - ghost.position.y)
                    : new ValueTuple<Vector3, float>(root.position, 0f));
            return root;
        }

        /// <summary>The top of the ghost's own art when it measures plausibly, a fixed height
        /// over the feet otherwise.</summary>
        float HeadTop()
        {
            var feet = transform.position.y;
            if (visual != null && VoteCombatOverheadLift.TryMeasureArtTop(visual.Representation, out var top)
                && top > feet + 0.7f && top < feet + 1.7f)
            {
                return top;
            }
            return feet + GhostTop;
        }

        /// Over the head, with the ribbon's own drop below the canvas root taken into account.
        Vector3 NameHome(RectTransform root)
        {
            // lossyScale includes NameFloor's rescaling. At the base 1/100 scale, the 22-unit drop
            // adds 0.22 m.
            var below = RibbonBelowRoot * Mathf.Abs(root.lossyScale.y);
            var position = transform.position;
            // The name sits 0.05 over the head plus the ribbon drop, and is moved 0.3 toward
            // negative Z (the PaperBacking value).
            return new Vector3(position.x, HeadTop() + NameOverHead + below, position.z - PaperBacking);
        }

        public const float GhostTop = 1.2f;
        const float RibbonBelowRoot = 22f;
        const float NameCapFloor = 0.016f;
        const float NameAlpha = 1f;
        const float NameOverHead = 0.05f;
        const float NameMaxTextWidth = 96f;
        static readonly Color NameFill = new Color(0.9f, 0.9f, 0.9f, 1f);
        static readonly int FeetYId = Shader.PropertyToID("_GhostFeetY");
        static readonly int HeadYId = Shader.PropertyToID("_GhostHeadY");

        sealed class NameFloor : MonoBehaviour
        {
            float fontSize;
            Vector3 baseScale;
            Func<Camera> camera;

            public void Initialize(float size, Func<Camera> stageCamera)
            {
                fontSize = size;
                // The base scale is captured once, so the per-frame multiply never compounds on
                // its own result.
                baseScale = transform.localScale;
                camera = stageCamera;
            }

            void LateUpdate()
            {
                // With no stage camera, the scale set on the last frame stays as it is.
                var stageCamera = camera?.Invoke();
                if (stageCamera == null)
                {
                    return;
                }
                var sizeMeters = 0.667f * fontSize * baseScale.x;
                transform.localScale = baseScale * VoteCombatHudStyle.ScreenFloorScale(stageCamera, transform.position, sizeMeters, NameCapFloor, 3f);
            }
        }

        /// The player's name for the character's entity id, or null when there is none.
        static string NameOf(GridCharacterVisual visual)
        {
            if (visual == null || string.IsNullOrEmpty(visual.EntityId))
            {
                return null;
            }
            var game = FindFirstObjectByType<GameManager>();
            if (game == null || game.players == null || !game.players.TryGetValue(visual.EntityId, out var player))
            {
                return null;
            }
            return player.Name;
        }

        void OnDestroy()
        {
            if (floorShadow != null)
            {
                Destroy(floorShadow);
            }
            if (nameRibbon != null)
            {
                // Unregistered before the root is destroyed, so the layout's getters stop being
                // asked for this root.
                VoteCombatHeartLayout.UnregisterFollower(nameRibbon);
                Destroy(nameRibbon.gameObject);
            }
        }

        const float NameMaxSlide = 0.4f;
    }

    /// <summary>
    /// Cross-player gold-card scheduling primitive, keeping the hold semantic in one place.
    /// The rule: while a combatant has narration staged, every gold card bound to it that
    /// arrives within the hold budget queues behind the narration rather than rising to the
    /// float lane. Release flushes the queue in arrival order, which preserves FIFO per
    /// combatant while different combatants animate concurrently.
    /// </summary>
    public sealed class VoteCombatGoldFloatHold
    {
        public void Hold(string combatantId, float until)
        {
            // An empty or null id is never held, so TryQueue and IsHolding always return false for
            // it.
            if (string.IsNullOrEmpty(combatantId))
            {
                return;
            }
            // A repeated Hold only extends the deadline, never shortens it, and keeps the texts
            // already queued.
            if (holds.TryGetValue(combatantId, out var existing))
            {
                existing.Until = Math.Max(existing.Until, until);
                return;
            }
            holds[combatantId] = new Entry
            {
                Until = until
            };
        }

        public bool IsHolding(string combatantId, float now)
        {
            if (combatantId == null || !holds.TryGetValue(combatantId, out var entry))
            {
                return false;
            }
            // The deadline is inclusive, so now equal to until still holds.
            if (now <= entry.Until)
            {
                return true;
            }
            // An expired hold is removed here unless it still has queued texts. Those stay until a
            // later Release for that id hands them back.
            if (entry.Texts.Count == 0)
            {
                holds.Remove(combatantId);
            }
            return false;
        }

        /// Queues a gold card's text behind the combatant's narration. Returns false when the
        /// combatant is not currently held, so the caller keeps its own lane scheduling.
        public bool TryQueue(string combatantId, string text, float now)
        {
            if (string.IsNullOrEmpty(text) || !IsHolding(combatantId, now))
            {
                return false;
            }
            // IsHolding has just confirmed the entry exists, so this indexer lookup cannot miss.
            holds[combatantId].Texts.Add(text);
            return true;
        }

        /// Removes the hold and hands back the queued texts in FIFO order. Safe to call for
        /// combatants that never held.
        public IReadOnlyList<string> Release(string combatantId)
        {
            if (combatantId == null || !holds.TryGetValue(combatantId, out var entry))
            {
                return Array.Empty<string>();
            }
            // The entry is removed, so the returned list is no longer reachable from the hold and
            // later queues start a fresh list.
            holds.Remove(combatantId);
            return entry.Texts;
        }

        public void Clear()
        {
            holds.Clear();
        }

        /// <summary>
        /// Ordinal comparison matches ids exactly, including case.
        /// </summary>
        readonly Dictionary<string, Entry> holds = new Dictionary<string, Entry>(StringComparer.Ordinal);
        sealed class Entry
        {
            public float Until;
            public readonly List<string> Texts = new List<string>();
        }
    }
}
