/*
 * Lays soft light and shade patches on and around a grid arena floor and its back wall by spawning
 * flat quads that share one lazily built unit mesh and one shader, each quad with its own
 * material. The static class works out positions and sizes, mostly in cell units scaled by the
 * cell size, and hands them to VoteCombatArenaLightQuad.Lay, which builds the object, renderer and
 * material. The methods that spawn quads first call Resolve, which returns false and makes them do
 * nothing if the shader cannot be found. ShadeWall records WallFaceWorldZ, which PoolUnderTorches
 * reads when it is set. FocusOn and Unfocus retint the fight pool that Lay spawned, finding it by
 * name under the same root.
 */
using UnityEngine;

namespace Syretec.VoteCombat.Stage
{
    public static class VoteCombatArenaLight
    {
        public const string ShaderName = "Hidden/Syretec/VoteCombatFloorLight";

        /// <summary>
        /// Measured in cells; Lay multiplies it by the cell size, so a cell of 2 gives a pool 26
        /// wide and 21 deep in world units.
        /// </summary>
        public static readonly Vector2 PoolSize = new Vector2(13f, 10.5f);

        /// <summary>
        /// Passed as the pool's centre colour with white at the edge; components above 1 are
        /// allowed.
        /// </summary>
        public static readonly Color PoolColor = new Color(2.00f, 1.86f, 1.60f);

        /// <summary>
        /// Replaces PoolSize as the pool's scale when CentreFightPool moves the pool.
        /// </summary>
        public static readonly Vector2 CentredPoolSize = new Vector2(9.5f, 9.5f);

        public static readonly Color RoomShadeColor = new Color(0.72f, 0.70f, 0.70f);

        public static readonly Color WallShadeColor = new Color(0.80f, 0.74f, 0.70f);
        /// <summary>
        /// Height above the floor in cells for the floor quads; FocusOn and Pool use 1.3 and 2
        /// times it without the cell factor, so overlapping quads sit at different heights.
        /// </summary>
        public const float Lift = 0.006f;

        /// <summary>
        /// Offset of the fight pool from the arena centre along z, in cells.
        /// </summary>
        public const float PoolCentreZ = -0.8f;

        public const string FightPoolName = "VoteCombatFightPool";

        public const float PoolInner = 0.08f;

        public const float PoolOuter = 1f;

        public const float RoomShadeInner = 0.40f;

        public const float RoomShadeOuter = 1.05f;

        public const float WallShadeDepth = 1.6f;

        /// <summary>
        /// Used with WallShadeDepth in Lay: the foot strip is 1.8 cells deep and centred 0.6 cells
        /// inside wallEdge, so it spans from 1.5 cells inside the edge to 0.3 cells past it.
        /// </summary>
        public const float WallTuck = 0.2f;

        public const string TorchPoolName = "VoteCombatTorchPool";

        public static readonly Vector2 TorchPoolSize = new Vector2(3.4f, 2.6f);

        public static readonly Color TorchPoolColor = new Color(1.30f, 1.17f, 0.98f);

        public const string PropShadeName = "VoteCombatPropShade";

        public static readonly Color PropShadeColor = new Color(0.44f, 0.41f, 0.43f);

        /// <summary>
        /// ShadeUnderProp turns a footprint of 2 into a shade 3 wide and 2.4 deep.
        /// </summary>
        public const float PropShadeSpread = 1.5f;
        /// <summary>
        /// Unit square built once by Resolve and shared by every quad; each quad gets its size from
        /// its localScale.
        /// </summary>
        private static Mesh quad;

        private static Shader shader;

        /// <summary>
        /// Lays the room shade, fight pool, apron shade and wall-foot shade in that order and
        /// returns how many were spawned. It returns 0 if root is null or the shader is missing.
        /// Earlier quads are not removed, so each call adds another set.
        /// </summary>
        public static int Lay(Transform root, Vector3 arenaCenter, float cell, int arenaWidth, int arenaHeight)
        {
            if (root == null || !Resolve())
            {
                return 0;
            }
            int laid = 0;
            // Back floor edge in cells from the centre; it is scaled by cell wherever it becomes a
            // position.
            float wallEdge = VoteCombatArenaLayout.BackFloorEdgeZ(arenaHeight);
            Vector3 lift = Vector3.up * (Lift * cell);
            // Covers the arena plus half a cell on each side. A 12 by 8 arena with cell 1 gets a
            // 13 by 9 shade that is white at the centre and RoomShadeColor towards the edge.
            if (VoteCombatArenaLightQuad.Lay(root, "VoteCombatRoomShade", arenaCenter + lift,
                    (arenaWidth + 1f) * cell, (arenaHeight + 1f) * cell, Color.white, RoomShadeColor,
                    RoomShadeInner, RoomShadeOuter, false, shader, quad) != null)
            {
                laid++;
            }

            if (VoteCombatArenaLightQuad.Lay(root, FightPoolName, arenaCenter + lift + new Vector3(0f, 0f, PoolCentreZ) * cell,
                    PoolSize.x * cell, PoolSize.y * cell, PoolColor, Color.white,
                    PoolInner, PoolOuter, false, shader, quad) != null)
            {
                laid++;
            }

            // Front edge of the room shade in cells. With arenaHeight 8 it is -4.5, so the 4-cell
            // apron centred at -6.5 spans -8.5 to -4.5 and meets the room shade.
            float foreEdge = -(arenaHeight + 1f) * 0.5f;
            if (VoteCombatArenaLightQuad.Lay(root, "VoteCombatApronShade", arenaCenter + lift + new Vector3(0f, 0f, foreEdge - 2f) * cell,
                    (arenaWidth + 1f) * cell, 4f * cell, RoomShadeColor, RoomShadeColor,
                    0f, 1f, false, shader, quad) != null)
            {
                laid++;
            }

            // The only quad here laid with linear set to true.
            float wallFootZ = wallEdge + WallTuck - WallShadeDepth * 0.5f;
            if (VoteCombatArenaLightQuad.Lay(root, "VoteCombatWallFootShade", arenaCenter + lift + new Vector3(0f, 0f, wallFootZ) * cell,
                    (arenaWidth + 1f) * cell, (WallShadeDepth + WallTuck) * cell, WallShadeColor, Color.white,
                    0f, 1f, true, shader, quad) != null)
            {
                laid++;
            }

            return laid;
        }

        /// <summary>
        /// Moves the fight pool that Lay spawned to centreZ cells from the arena centre, keeping
        /// its height, and resizes it to CentredPoolSize. Transform.Find with a plain name searches
        /// only direct children. Returns false when there is no such pool.
        /// </summary>
        public static bool CentreFightPool(Transform root, Vector3 arenaCenter, float cell, float centreZ)
        {
            Transform pool = root != null ? root.Find(FightPoolName) : null;
            if (pool == null)
            {
                return false;
            }

            pool.position = new Vector3(arenaCenter.x, pool.position.y, arenaCenter.z + centreZ * cell);
            pool.localScale = new Vector3(CentredPoolSize.x * cell, 1f, CentredPoolSize.y * cell);
            return true;
        }

        /// <summary>
        /// Replaces the wall shading with an upright cap quad over the wall face and a thin foot
        /// quad at its base, and returns how many were spawned. Width, height and faceZ are world
        /// units, not cells.
        /// </summary>
        public static int ShadeWall(Transform root, Vector3 arenaCenter, float width, float faceZ, float height)
        {
            if (root == null || !Resolve() || height <= 0f)
            {
                return 0;
            }
            // Destroy takes effect at the end of the frame, so each old quad is also deactivated
            // to stop it drawing next to its replacement.
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                Transform child = root.GetChild(i);
                if (child.name != WallShadeName)
                {
                    continue;
                }
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }

            // Keeps the quads WallShadeStandOff short of the face in z, so they do not share the
            // face's depth.
            float edge = arenaCenter.z + faceZ - WallShadeStandOff;
            // Set before either quad is laid, so PoolUnderTorches sees it even if laying fails.
            WallFaceWorldZ = arenaCenter.z + faceZ;
            int laid = 0;
            // Centred at half the height, so once stood upright the cap spans from the floor to
            // the top of the wall.
            VoteCombatArenaLightQuad cap = VoteCombatArenaLightQuad.Lay(root, WallShadeName,
                    new Vector3(arenaCenter.x, arenaCenter.y + height * 0.5f, edge), width, height,
                    WallTopShade, Color.white, 0f, WallTopShadeReach, true, shader, quad);
            if (cap != null)
            {
                // A -90 degree turn about x sends the mesh's local z to world up and its normal to
                // -z, so uv v rises from bottom to top.
                cap.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
                laid++;
            }

            VoteCombatArenaLightQuad foot = VoteCombatArenaLightQuad.Lay(root, WallShadeName,
                    new Vector3(arenaCenter.x, arenaCenter.y + 0.11f, edge), width, WallFootShadeHeight,
                    WallFootShade, Color.white, 0f, 1f, true, shader, quad);
            if (foot != null)
            {
                // The opposite turn stands the 0.22-tall foot upright, spanning 0 to 0.22 above
                // arenaCenter.y, with uv v running from top to bottom instead.
                foot.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                laid++;
            }

            return laid;
        }

        /// <summary>
        /// Turns a bounding box into a pool centre and size. Each extent is scaled by
        /// SubjectPoolSpread, padded, and floored at SubjectPoolLeast: an x span of 0 to 2 gives 2
        /// times 1.4 plus 1.8 = 4.6, while a zero-size box gives 3.4 by 2.6.
        /// </summary>
        public static (float cx, float cz, float sizeX, float sizeZ) SubjectPool(float minX, float maxX, float minZ, float maxZ)
        {
            float sizeX = Mathf.Max(SubjectPoolLeast.x, (maxX - minX) * SubjectPoolSpread + SubjectPoolPadding.x);
            float sizeZ = Mathf.Max(SubjectPoolLeast.y, (maxZ - minZ) * SubjectPoolSpread + SubjectPoolPadding.y);
            return ((minX + maxX) * 0.5f, (minZ + maxZ) * 0.5f, sizeX, sizeZ);
        }

        /// <summary>
        /// Clears any earlier subject pool, lays a new one at centre in world units, and dims the
        /// fight pool. Returns whether the subject pool was spawned; the dimming happens either way
        /// once the shader resolves.
        /// </summary>
        public static bool FocusOn(Transform root, Vector3 centre, float sizeX, float sizeZ)
        {
            Unfocus(root);
            if (root == null || !Resolve())
            {
                return false;
            }
            VoteCombatArenaLightQuad pool = VoteCombatArenaLightQuad.Lay(root, SubjectPoolName,
                    centre + Vector3.up * (Lift * 1.3f), sizeX, sizeZ, SubjectPoolColor, Color.white,
                    0.12f, 1f, false, shader, quad);
            // Sets the fight pool 55% of the way from white to PoolColor; the red channel becomes
            // 1 plus 0.55 times 1.0, which is 1.55.
            SetFightPool(root, Color.Lerp(Color.white, PoolColor, LineupPoolHoldShare));
            return pool != null;
        }

        /// <summary>
        /// Removes every subject pool under root and restores the fight pool to full PoolColor.
        /// Unlike the spawning methods it does not need the shader.
        /// </summary>
        public static void Unfocus(Transform root)
        {
            if (root == null)
            {
                return;
            }
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                Transform child = root.GetChild(i);
                if (child.name != SubjectPoolName)
                {
                    continue;
                }
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            SetFightPool(root, PoolColor);
        }

        /// <summary>
        /// Writes only to the fight pool's own material, so other quads keep their colours. Does
        /// nothing if the pool or its material is missing.
        /// </summary>
        private static void SetFightPool(Transform root, Color heart)
        {
            Transform pool = root != null ? root.Find(FightPoolName) : null;
            VoteCombatArenaLightQuad quadPool = pool != null ? pool.GetComponent<VoteCombatArenaLightQuad>() : null;
            if (quadPool != null && quadPool.Material != null)
            {
                quadPool.Material.SetColor(PoolColorId, heart);
            }
        }

        private static readonly int PoolColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// Lays a pool under a name the caller chooses. None of the name-based clean-ups here match
        /// that name unless the caller reuses one of theirs.
        /// </summary>
        public static VoteCombatArenaLightQuad Pool(Transform root, string name, Vector3 centre, float sizeX, float sizeZ, Color heart)
        {
            if (root == null || !Resolve())
            {
                return null;
            }
            return VoteCombatArenaLightQuad.Lay(root, name, centre + Vector3.up * (Lift * 2f), sizeX, sizeZ,
                    heart, Color.white, 0.05f, 1f, false, shader, quad);
        }

        public const string WallShadeName = "VoteCombatWallShade";

        public const float WallTopShadeReach = 0.62f;

        public const float WallFootShadeHeight = 0.22f;

        public const float WallShadeStandOff = 0.012f;

        public static readonly Color WallTopShade = new Color(0.84f, 0.84f, 0.88f);

        public static readonly Color WallFootShade = new Color(0.82f, 0.80f, 0.90f);

        /// <summary>
        /// Null until ShadeWall gets past its early return; after that it holds the most recent
        /// wall face z.
        /// </summary>
        public static float? WallFaceWorldZ { get; private set; }

        public const string SubjectPoolName = "VoteCombatSubjectPool";

        public const float LineupPoolHoldShare = 0.55f;

        public const float SubjectPoolSpread = 1.4f;

        public static readonly Color SubjectPoolColor = new Color(1.60f, 1.52f, 1.38f);

        public static readonly Vector2 SubjectPoolPadding = new Vector2(1.8f, 1.5f);

        public static readonly Vector2 SubjectPoolLeast = new Vector2(3.4f, 2.6f);

        public const string TorchWallPoolName = "VoteCombatTorchWallPool";

        public static readonly Color TorchWallPoolColor = new Color(1.55f, 1.36f, 1.10f);

        public const float TorchWallPoolRadius = 1.6f;

        public const float TorchWallPoolRise = 0.45f;

        /// <summary>
        /// Written to each torch quad's _Steps, which plain Lay leaves unset.
        /// </summary>
        public const float TorchPoolSteps = 2f;

        private static readonly int StepsId = Shader.PropertyToID("_Steps");

        /// <summary>
        /// Replaces all torch floor and wall pools with one pair per non-null torch. The count it
        /// returns covers only the floor pools.
        /// </summary>
        public static int PoolUnderTorches(Transform root, System.Collections.Generic.IReadOnlyList<Transform> torches,
                Vector3 arenaCenter, float cell, int arenaHeight)
        {
            if (root == null || torches == null || !Resolve())
            {
                return 0;
            }
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                Transform child = root.GetChild(i);
                if (child.name != TorchPoolName && child.name != TorchWallPoolName)
                {
                    continue;
                }
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }

            float wallEdge = VoteCombatArenaLayout.BackFloorEdgeZ(arenaHeight);
            // This works out to wallEdge plus 0.2 minus 1.3 plus 0.4, so each floor pool is
            // centred 0.7 cells inside the back floor edge.
            float poolCentreZ = wallEdge + WallTuck - TorchPoolSize.y * 0.5f + RoomShadeInner;
            // Falls back to the layout's wall edge in world units when ShadeWall has not run.
            float wallFaceWorld = WallFaceWorldZ ?? arenaCenter.z + wallEdge * cell;
            int laid = 0;
            foreach (Transform torch in torches)
            {
                if (torch == null)
                {
                    continue;
                }
                // Only x follows the torch; height and depth are the same for every torch.
                Vector3 poolCentre = new Vector3(torch.position.x,
                        arenaCenter.y + Lift * cell, arenaCenter.z + poolCentreZ * cell);
                VoteCombatArenaLightQuad quadPool = VoteCombatArenaLightQuad.Lay(root, TorchPoolName, poolCentre,
                        TorchPoolSize.x * cell, TorchPoolSize.y * cell, TorchPoolColor, Color.white,
                        0f, 1f, false, shader, quad);
                if (quadPool != null)
                {
                    quadPool.Material.SetFloat(StepsId, TorchPoolSteps);
                    laid++;
                }

                // A square 3.2 cells across.
                float wallSize = TorchWallPoolRadius * 2f * cell;
                Vector3 wallCentre = new Vector3(torch.position.x,
                        torch.position.y + TorchWallPoolRise * cell, wallFaceWorld - Lift);
                VoteCombatArenaLightQuad wallQuad = VoteCombatArenaLightQuad.Lay(root, TorchWallPoolName, wallCentre,
                        wallSize, wallSize, TorchWallPoolColor, Color.white,
                        0f, 1f, false, shader, quad);
                if (wallQuad != null)
                {
                    // The same turn as the wall cap, so the pool stands flat against the wall.
                    wallQuad.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
                    wallQuad.Material.SetFloat(StepsId, TorchPoolSteps);
                }
            }
            return laid;
        }

        /// <summary>
        /// Lays one oval shade under a prop, 1.5 times the footprint wide and 0.8 times that deep,
        /// 0.009 world units above at. No method here removes these by name.
        /// </summary>
        public static VoteCombatArenaLightQuad ShadeUnderProp(Transform root, Vector3 at, float footprint)
        {
            if (root == null || !Resolve())
            {
                return null;
            }
            float radius = footprint * PropShadeSpread;
            Vector3 centre = new Vector3(at.x, at.y + 0.009f, at.z);
            return VoteCombatArenaLightQuad.Lay(root, PropShadeName, centre, radius, radius * 0.8f,
                    PropShadeColor, Color.white, RoomShadeInner, 0.85f, false, shader, quad);
        }

        /// <summary>
        /// Caches the shader and mesh in statics. While the shader is missing, each call looks it
        /// up again and logs a warning.
        /// </summary>
        private static bool Resolve()
        {
            if (shader == null)
            {
                shader = Shader.Find(ShaderName);
            }
            if (shader == null)
            {
                Debug.LogWarning($"[VoteCombatStage] {ShaderName} not found; the arena floor keeps its flat light");
                return false;
            }
            if (quad == null)
            {
                // A 1 by 1 square in the xz plane, centred on the origin and facing up, with uv
                // running from 0 to 1 across it.
                quad = new Mesh { name = "VoteCombatFloorLightQuad" };
                quad.vertices = new[]
                {
                    new Vector3(-0.5f, 0f, -0.5f),
                    new Vector3(-0.5f, 0f, 0.5f),
                    new Vector3(0.5f, 0f, 0.5f),
                    new Vector3(0.5f, 0f, -0.5f)
                };
                quad.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
                quad.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
                quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                quad.RecalculateBounds();
            }
            return true;
        }
    }

    /// <summary>
    /// Holds the material that Lay creates for one quad and destroys it with the quad.
    /// </summary>
    public sealed class VoteCombatArenaLightQuad : MonoBehaviour
    {
        private Material material;

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EdgeColorId = Shader.PropertyToID("_EdgeColor");
        private static readonly int InnerId = Shader.PropertyToID("_Inner");
        private static readonly int OuterId = Shader.PropertyToID("_Outer");
        private static readonly int LinearId = Shader.PropertyToID("_Linear");

        public Material Material => material;

        /// <summary>
        /// Spawns one quad under parent and returns null if the shader or mesh is null. Each quad
        /// gets a new material, so a later SetColor on one quad leaves the others unchanged.
        /// </summary>
        public static VoteCombatArenaLightQuad Lay(Transform parent, string name, Vector3 centre,
            float sizeX, float sizeZ, Color centreMultiplier, Color edgeMultiplier,
            float inner, float outer, bool linear, Shader shader, Mesh quad)
        {
            if (shader == null || quad == null)
            {
                return null;
            }

            GameObject go = new GameObject(name);
            // Parenting without keeping world position and then setting the position makes centre
            // a world position. The scale set next is still relative to the parent.
            go.transform.SetParent(parent, false);
            go.transform.position = centre;
            go.transform.rotation = Quaternion.identity;
            go.transform.localScale = new Vector3(sizeX, 1f, sizeZ);

            MeshFilter filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = quad;
            MeshRenderer meshRenderer = go.AddComponent<MeshRenderer>();
            // The quads are flat overlays, so they neither cast nor receive shadows and ignore
            // light and reflection probes.
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            meshRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            meshRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            VoteCombatArenaLightQuad lightQuad = go.AddComponent<VoteCombatArenaLightQuad>();
            lightQuad.material = new Material(shader) { name = name };
            lightQuad.material.SetColor(ColorId, centreMultiplier);
            lightQuad.material.SetColor(EdgeColorId, edgeMultiplier);
            lightQuad.material.SetFloat(InnerId, inner);
            lightQuad.material.SetFloat(OuterId, outer);
            lightQuad.material.SetFloat(LinearId, linear ? 1f : 0f);
            meshRenderer.sharedMaterial = lightQuad.material;
            return lightQuad;
        }

        /// <summary>
        /// Materials made with new Material are not freed with the object, so each quad frees its
        /// own.
        /// </summary>
        private void OnDestroy()
        {
            if (material != null)
            {
                Destroy(material);
            }
        }
    }
}
