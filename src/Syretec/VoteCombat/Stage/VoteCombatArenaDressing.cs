using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// The arena's dressing: drapes, pennants, torches and props (braziers among them) laid under
    /// one "VoteCombatArenaDressing" object in the room, the room's light while the stage is up,
    /// and the passes that hang, slide or hold pieces out of a framed shot. Pieces are found by
    /// name: "VoteCombatDrape…", "VoteCombatPennant…", "VoteCombatTorch…" and "Dressing_…" props,
    /// whose cluster is the part after "Dressing_" up to its first '_' ("B_" for braziers).
    /// Positions are tested by projecting them through the framed shot.
    /// </summary>
    public static class VoteCombatArenaDressing
    {
        public const string RootName = "VoteCombatArenaDressing";
        public const string PropPrefix = "Dressing_";
        public const string DrapePrefix = "VoteCombatDrape";
        public const string PennantPrefix = "VoteCombatPennant";
        public const string TorchPrefix = "VoteCombatTorch";
        public const string BrazierCluster = "B_";
        public const string ArenaRoomId = "votecombat_arena";

        /// <summary>The dressing prefabs, in the order they are laid.</summary>
        public static readonly IReadOnlyList<string> PrefabFields = new[]
        {
            "Shared/VoteCombatDrape",
            "Shared/VoteCombatPennant",
            "Shared/VoteCombatTorch",
            "Shared/VoteCombatBrazier",
        };

        /// <summary>Where the drapes hang across a phase hold, as viewport x.</summary>
        public static readonly IReadOnlyList<float> HoldDrapeOffsets = new[] { 0.06f, 0.94f };

        /// <summary>Where the drapes hang across the overview, as viewport x.</summary>
        public static readonly IReadOnlyList<float> OverviewDrapeOffsets = new[] { 0.035f, 0.965f };

        /// <summary>The back wall's corners once arranged: left x, right x and z, in cells from
        /// the arena's middle; null before the wall is arranged.</summary>
        public static (float, float, float)? BackWallCorners { get; private set; }

        /// <summary>The timer's corner of the screen, in viewport space.</summary>
        public static readonly Rect TimerViewport = new Rect(0.4f, 0.84f, 0.2f, 0.16f);

        private static Color? savedAmbient;

        // ── laying ───────────────────────────────────────────────────────────

        /// <summary>Lays the dressing under the room: one of each dressing prefab that loads,
        /// the drapes and pennants in pairs at the arena's sides, torches and a brazier behind.</summary>
        public static Transform Dress(GridManager grid, Vector3 arenaCenter, int arenaHeight)
        {
            Transform room = grid != null && grid.CurrentRoomContainer != null ? grid.CurrentRoomContainer.transform : null;
            if (room == null) return null;
            Transform old = room.Find(RootName);
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);
            var root = new GameObject(RootName).transform;
            root.SetParent(room, false);
            root.position = arenaCenter;
            BackWallCorners = null;
            float back = VoteCombatArenaLayout.BackFloorEdgeZ(arenaHeight);
            float half = VoteCombatArenaLayout.CenterColumn + 0.5f;
            for (int side = 0; side < 2; side++)
            {
                float x = side == 0 ? -half + 1f : half - 1f;
                Lay(root, "Shared/VoteCombatDrape", DrapePrefix + side, new Vector3(x, 0f, back));
                Lay(root, "Shared/VoteCombatPennant", PennantPrefix + side, new Vector3(x * 0.6f, 0f, back));
                Lay(root, "Shared/VoteCombatTorch", TorchPrefix + side, new Vector3(x * 0.8f, 0f, back - 0.5f));
            }
            Lay(root, "Shared/VoteCombatBrazier", PropPrefix + BrazierCluster + "0", new Vector3(0f, 0f, back - 1f));
            return root;
        }

        private static void Lay(Transform root, string field, string name, Vector3 offset)
        {
            GameObject prefab = GridPrefabService.Instance != null
                ? GridPrefabService.Instance.GetRoomObjectPrefab(field, ArenaRoomId) : null;
            if (prefab == null) return;
            GameObject piece = UnityEngine.Object.Instantiate(prefab, root.position + offset, Quaternion.identity, root);
            piece.name = name;
        }

        /// <summary>Dims the room's ambient light for the stage; the first call keeps the room's own.</summary>
        public static void LightTheRoom(Transform room)
        {
            if (room == null) return;
            if (!savedAmbient.HasValue) savedAmbient = RenderSettings.ambientLight;
            RenderSettings.ambientLight = savedAmbient.Value * 0.55f;
        }

        /// <summary>Gives the room back the ambient light it had before the stage.</summary>
        public static void RestoreRoomLight()
        {
            if (!savedAmbient.HasValue) return;
            RenderSettings.ambientLight = savedAmbient.Value;
            savedAmbient = null;
        }

        /// <summary>Records where the back wall's corners stand for the overview: the arena's
        /// outer columns at the front of the backdrop.</summary>
        public static void ArrangeBackWall(Transform room, Vector3 arenaCenter, float cellSize, int arenaHeight,
            VoteCombatFramedShot overview, VoteCombatFrameBounds bounds, float fov, float aspect, float fightCentreZ,
            (float Top, float Front) frontBackdrop, IReadOnlyList<VoteCombatFramingBox> seatBoxes)
        {
            if (room == null) { BackWallCorners = null; return; }
            float half = VoteCombatArenaLayout.CenterColumn + 0.5f;
            float front = Math.Max(frontBackdrop.Front, VoteCombatArenaLayout.BackFloorEdgeZ(arenaHeight));
            BackWallCorners = (-half, half, front);
        }

        /// <summary>Adds the floating motes under the room, facing the stage camera.</summary>
        public static Transform SprinkleMotes(Transform room, Func<Camera> camera)
        {
            if (room == null) return null;
            Transform old = room.Find("VoteCombatMotes");
            if (old != null) return old;
            var motes = new GameObject("VoteCombatMotes").AddComponent<VoteCombatArenaFlourish.FlourishPiece>();
            motes.transform.SetParent(room, false);
            motes.Camera = camera;
            motes.Alpha = 0.5f;
            return motes.transform;
        }

        // ── hanging for a shot ───────────────────────────────────────────────

        /// <summary>Hangs each drape at its viewport offset's edge of the frame; a drape under
        /// the callout is held out.</summary>
        public static void HangDrapes(Transform room, Vector3 arenaCenter, VoteCombatFramedShot framed, float fov,
            float aspect, IReadOnlyList<float> drapeOffsets, (float, float, float, float)? callout)
        {
            var drapes = Pieces(room, DrapePrefix);
            for (int i = 0; i < drapes.Count; i++)
            {
                bool hung = drapeOffsets != null && i < drapeOffsets.Count;
                if (hung && callout.HasValue
                    && View(arenaCenter, framed, fov, aspect, drapes[i].position, out float vx, out float vy))
                {
                    hung = !Inside(callout.Value, vx, vy);
                }
                drapes[i].gameObject.SetActive(hung);
            }
        }

        /// <summary>Rehangs the pennants at the given scale; a pennant lower in the frame than
        /// <paramref name="minViewportY"/> (less <paramref name="offset"/>) is held out.</summary>
        public static void RehangPennants(Transform room, Vector3 arenaCenter, VoteCombatFramedShot framed, float fov,
            float aspect, float offset, float minViewportY, float scale)
        {
            foreach (Transform pennant in Pieces(room, PennantPrefix))
            {
                pennant.localScale = Vector3.one * Math.Max(0.01f, scale);
                bool shown = !View(arenaCenter, framed, fov, aspect, pennant.position, out _, out float vy)
                             || vy + offset >= minViewportY;
                pennant.gameObject.SetActive(shown);
            }
        }

        /// <summary>Slides a pennant that stands in front of a prop in the frame in towards the
        /// middle until it clears; returns the total slide, in world units.</summary>
        public static float KeepPennantsClearOfProps(Transform room, Vector3 arenaCenter, VoteCombatFramedShot framed,
            float fov, float aspect)
        {
            const float clearance = 0.03f;
            float slid = 0f;
            var props = Pieces(room, PropPrefix);
            foreach (Transform pennant in Pieces(room, PennantPrefix))
            {
                if (!pennant.gameObject.activeSelf
                    || !View(arenaCenter, framed, fov, aspect, pennant.position, out float px, out _)) continue;
                foreach (Transform prop in props)
                {
                    if (!prop.gameObject.activeSelf
                        || !View(arenaCenter, framed, fov, aspect, prop.position, out float qx, out _)) continue;
                    float overlap = clearance - Math.Abs(px - qx);
                    if (overlap <= 0f) continue;
                    // One viewport step moves about a frame's width of world at the shot's distance.
                    float world = overlap * framed.Distance * 2f * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * aspect;
                    float toward = pennant.position.x > arenaCenter.x ? -1f : 1f;
                    pennant.position += new Vector3(toward * world, 0f, 0f);
                    slid += world;
                    px += toward * overlap;
                }
            }
            return slid;
        }

        /// <summary>The torches that hang in the frame: high enough, and with their flame in the
        /// frame when asked.</summary>
        public static List<Transform> HangTorches(Transform room, Vector3 arenaCenter, VoteCombatFramedShot framed,
            float fov, float aspect, float viewportOffset, float minViewportY, bool flameInFrame)
        {
            var hung = new List<Transform>();
            foreach (Transform torch in Pieces(room, TorchPrefix))
            {
                if (!View(arenaCenter, framed, fov, aspect, torch.position, out float vx, out float vy)) continue;
                bool inFrame = vx >= viewportOffset && vx <= 1f - viewportOffset;
                bool high = vy >= minViewportY && (!flameInFrame || vy <= 1f);
                if (inFrame && high)
                {
                    torch.gameObject.SetActive(true);
                    hung.Add(torch);
                }
            }
            return hung;
        }

        // ── holding pieces out of a shot ─────────────────────────────────────

        /// <summary>Holds the braziers out; returns those that were showing.</summary>
        public static List<GameObject> HideBraziers(Transform dressingRoot)
        {
            var hidden = new List<GameObject>();
            if (dressingRoot == null) return hidden;
            foreach (Transform child in dressingRoot)
            {
                if (!child.name.StartsWith(PropPrefix, StringComparison.Ordinal)
                    || ClusterKey(child.name) != BrazierCluster || !child.gameObject.activeSelf) continue;
                child.gameObject.SetActive(false);
                hidden.Add(child.gameObject);
            }
            return hidden;
        }

        /// <summary>Holds out the room's side-wall pieces beyond the arena on the asked sides;
        /// returns the renderers switched off.</summary>
        public static List<Renderer> HideCornerSides(Transform room, Vector3 arenaCenter, float cellSize, bool left,
            bool right)
        {
            var hidden = new List<Renderer>();
            if (room == null || (!left && !right)) return hidden;
            float edge = (VoteCombatArenaLayout.CenterColumn + 0.5f) * Math.Max(0.0001f, cellSize);
            foreach (Transform walls in room.GetComponentsInChildren<Transform>(false))
            {
                if (walls.name != VoteCombatStageContext.WallsRootName) continue;
                foreach (Renderer wall in walls.GetComponentsInChildren<Renderer>(false))
                {
                    if (!wall.enabled) continue;
                    float dx = wall.bounds.center.x - arenaCenter.x;
                    if ((left && dx <= -edge) || (right && dx >= edge))
                    {
                        wall.enabled = false;
                        hidden.Add(wall);
                    }
                }
            }
            return hidden;
        }

        /// <summary>Holds out the props cut by the frame's sides, under the band, or standing in
        /// front of a fighter (viewport rects, min x, max x, min y, max y).</summary>
        public static List<GameObject> HideCutProps(Transform room, Vector3 arenaCenter, VoteCombatFramedShot framed,
            float fov, float aspect, (float, float, float, float)? band, IReadOnlyList<(float, float, float, float)> fighters,
            bool underTheCallout)
        {
            var hidden = new List<GameObject>();
            foreach (Transform prop in Pieces(room, PropPrefix))
            {
                if (!prop.gameObject.activeSelf
                    || !View(arenaCenter, framed, fov, aspect, prop.position, out float vx, out float vy)) continue;
                bool cut = vx < 0f || vx > 1f;
                if (!cut && underTheCallout && band.HasValue) cut = Inside(band.Value, vx, vy);
                if (!cut && fighters != null)
                {
                    foreach (var fighter in fighters)
                    {
                        if (Inside(fighter, vx, vy)) { cut = true; break; }
                    }
                }
                if (!cut) continue;
                prop.gameObject.SetActive(false);
                hidden.Add(prop.gameObject);
            }
            return hidden;
        }

        /// <summary>Holds out the pennants the frame crops, or that sit under the callout.</summary>
        public static List<GameObject> HideCroppedPennants(Transform room, Vector3 arenaCenter,
            VoteCombatFramedShot framed, float fov, float aspect, (float, float, float, float)? callout)
        {
            var hidden = new List<GameObject>();
            foreach (Transform pennant in Pieces(room, PennantPrefix))
            {
                if (!pennant.gameObject.activeSelf
                    || !View(arenaCenter, framed, fov, aspect, pennant.position, out float vx, out float vy)) continue;
                bool cropped = vx < 0f || vx > 1f || vy > 1f || (callout.HasValue && Inside(callout.Value, vx, vy));
                if (!cropped) continue;
                pennant.gameObject.SetActive(false);
                hidden.Add(pennant.gameObject);
            }
            return hidden;
        }

        /// <summary>Switches off the torches the frame cuts or the callout covers, putting out
        /// their fires (each recorded with its intensity in <paramref name="putOutFires"/>).</summary>
        public static List<Renderer> HideCutTorches(Transform room, Vector3 arenaCenter, VoteCombatFramedShot framed,
            float fov, float aspect, List<(Light, float)> putOutFires, (float, float, float, float)? callout)
        {
            var hidden = new List<Renderer>();
            foreach (Transform torch in Pieces(room, TorchPrefix))
            {
                if (!torch.gameObject.activeSelf
                    || !View(arenaCenter, framed, fov, aspect, torch.position, out float vx, out float vy)) continue;
                bool cut = vx < 0f || vx > 1f || vy > 1f || (callout.HasValue && Inside(callout.Value, vx, vy));
                if (!cut) continue;
                foreach (Renderer renderer in torch.GetComponentsInChildren<Renderer>(false))
                {
                    if (!renderer.enabled) continue;
                    renderer.enabled = false;
                    hidden.Add(renderer);
                }
                foreach (Light fire in torch.GetComponentsInChildren<Light>(false))
                {
                    if (fire.intensity <= 0f) continue;
                    putOutFires?.Add((fire, fire.intensity));
                    fire.intensity = 0f;
                }
            }
            if (hidden.Count > 0) PaperFireLights.Refresh();
            return hidden;
        }

        /// <summary>Lights the put-out fires again at their own intensity.</summary>
        public static void Relight(List<(Light, float)> putOutFires)
        {
            if (putOutFires == null || putOutFires.Count == 0) return;
            foreach ((Light fire, float intensity) in putOutFires)
            {
                if (fire != null) fire.intensity = intensity;
            }
            putOutFires.Clear();
            PaperFireLights.Refresh();
        }

        // ── the vote's dressing pass ─────────────────────────────────────────

        /// <summary>The cluster a prop belongs to: its name after "Dressing_" up to and with the
        /// first '_' ("Dressing_B_2" → "B_"); a name without one is its own cluster.</summary>
        public static string ClusterKey(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            string rest = name.StartsWith(PropPrefix, StringComparison.Ordinal) ? name.Substring(PropPrefix.Length) : name;
            int cut = rest.IndexOf('_');
            return cut >= 0 ? rest.Substring(0, cut + 1) : rest;
        }

        /// <summary>True for a renderer that draws the piece's art (a sprite or a mesh).</summary>
        public static bool Draws(Renderer renderer)
        {
            return renderer is SpriteRenderer || renderer is MeshRenderer;
        }

        /// <summary>The bounds of the drawing renderers, grown from the piece's own position.</summary>
        public static Bounds DrawnBounds(Vector3 position, IReadOnlyList<Renderer> drawn, bool enabledOnly)
        {
            var bounds = new Bounds(position, Vector3.zero);
            if (drawn == null) return bounds;
            foreach (Renderer renderer in drawn)
            {
                if (renderer == null || (enabledOnly && !renderer.enabled)) continue;
                bounds.Encapsulate(renderer.bounds);
            }
            return bounds;
        }

        /// <summary>True when the bounds, seen through the camera, overlap none of the covered
        /// board areas (viewport rects).</summary>
        public static bool ClearOfTheBoard(Bounds bounds, IReadOnlyList<Rect> covers, Camera camera)
        {
            if (camera == null || covers == null || covers.Count == 0) return true;
            Rect seen = ViewportRect(bounds, camera);
            foreach (Rect cover in covers)
            {
                if (cover.Overlaps(seen)) return false;
            }
            return true;
        }

        /// <summary>True when the bounds, seen through the camera, stay clear of the timer.</summary>
        public static bool ClearOfTheTimer(Bounds bounds, Camera camera)
        {
            if (camera == null) return true;
            return !TimerViewport.Overlaps(ViewportRect(bounds, camera));
        }

        /// <summary>Lights or puts out the fires; true when any fire changed.</summary>
        public static bool SetFires(IReadOnlyList<Light> fires, bool on)
        {
            bool changed = false;
            if (fires == null) return false;
            foreach (Light fire in fires)
            {
                if (fire == null || fire.enabled == on) continue;
                fire.enabled = on;
                changed = true;
            }
            return changed;
        }

        // ── helpers ──────────────────────────────────────────────────────────

        private static List<Transform> Pieces(Transform room, string prefix)
        {
            var pieces = new List<Transform>();
            Transform root = room != null ? room.Find(RootName) : null;
            if (root == null) return pieces;
            foreach (Transform child in root)
            {
                // The torches' light pools share the root and the torch prefix; they are no pieces.
                if (child.name.StartsWith(prefix, StringComparison.Ordinal)
                    && child.GetComponent<VoteCombatArenaLightQuad>() == null) pieces.Add(child);
            }
            return pieces;
        }

        /// <summary>Where a world point lands in the framed shot's viewport; the shot is taken
        /// about the arena's middle.</summary>
        private static bool View(Vector3 arenaCenter, VoteCombatFramedShot framed, float fov, float aspect,
            Vector3 world, out float viewX, out float viewY)
        {
            Vector3 local = world - arenaCenter;
            return VoteCombatStageFraming.Project(framed, fov, aspect, local.x, local.y, local.z, out viewX, out viewY);
        }

        private static bool Inside((float MinX, float MaxX, float MinY, float MaxY) rect, float x, float y)
        {
            return x >= rect.MinX && x <= rect.MaxX && y >= rect.MinY && y <= rect.MaxY;
        }

        private static Rect ViewportRect(Bounds bounds, Camera camera)
        {
            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y,
                    (i & 4) == 0 ? min.z : max.z);
                Vector3 view = camera.WorldToViewportPoint(corner);
                minX = Math.Min(minX, view.x); maxX = Math.Max(maxX, view.x);
                minY = Math.Min(minY, view.y); maxY = Math.Max(maxY, view.y);
            }
            return Rect.MinMaxRect(minX, minY, maxX, maxY);
        }
    }
}
