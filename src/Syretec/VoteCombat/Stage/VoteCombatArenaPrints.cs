/*
 * Places flat printed decals on the arena: floor sparkles picked from a fixed pattern and
 * projected into the current shot, and a dark strip along the foot of the wall. Both kinds share
 * one shader, found once through PrintMaterial, and two cached unit quads, one lying on the floor
 * and one standing upright. Scatter reuses earlier sparkle children of the root by name and hides
 * any it does not place, while Skirt destroys and rebuilds its strip on every call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.VoteCombat.Stage {
  public static class VoteCombatArenaPrints {
    public const string ShaderName = "Hidden/Syretec/VoteCombatPrint";
    public const string SparkleResource = "VoteCombatStage/AlbaFloorSparkle";
    public const string SkirtingName = "VoteCombatSkirting";
    public const string SparkleName = "VoteCombatFloorSparkle";
    /// <summary>
    /// A higher render queue draws later, so the skirting (2965) is drawn after the sparkles
    /// (2946).
    /// </summary>
    public const int SparkleQueue = 2946;
    public const int SkirtingQueue = 2965;
    public const float MaxSparkleStretch = 3.2f;
    public const float SparkleLift = 0.005f;
    public const float SparkleNear = -0.7f;
    public const float SparkleFar = 0.45f;
    public const float SparkleFootClear = 0.55f;
    public const float SkirtingHeight = 0.034f;

    public static readonly Color SparklePrint = new Color(1f, 0.97f, 0.90f, 1f);
    /// <summary>
    /// Each slot's x runs 0..1 across the feet's x span, its z runs 0..1 from SparkleNear to
    /// SparkleFar relative to the lowest foot z, and its size drives the on-screen checks and the
    /// scale in Scatter.
    /// </summary>
    public static readonly (float x, float z, float size)[] SparklePattern = {
      (0.00f, 0.55f, 54f), (0.17f, 0.95f, 40f), (0.30f, 0.30f, 60f), (0.43f, 0.90f, 46f),
      (0.57f, 0.15f, 44f), (0.70f, 0.85f, 56f), (0.84f, 0.35f, 46f), (1.00f, 0.75f, 42f)
    };
    public static readonly Color SkirtingInk = new Color32(27, 24, 45, 235);
    /// <summary>
    /// Shared by every material PrintMaterial makes; it is looked up again only while it is still
    /// null.
    /// </summary>
    static Shader shader;
    static Material sparkleMaterial;
    static Mesh floorQuad;
    static Mesh wallQuad;

    /// <summary>
    /// One print material: texture × tint, alpha-blended or additive.
    /// </summary>
    public static Material PrintMaterial(string name, Texture art, Color tint, bool additive, int queue) {
      if (shader == null) shader = Shader.Find(ShaderName);
      if (shader == null) {
        Debug.LogWarning($"[VoteCombatStage] {ShaderName} not found");
        return null;
      }
      // Every call returns a new Material; only the sparkle material is kept, by SparkleMaterial.
      var material = new Material(shader) { name = name, renderQueue = queue };
      if (art != null) material.SetTexture("_MainTex", art);
      material.SetColor("_Color", tint);
      // The source factor is always source alpha; the destination factor is One for additive
      // prints and one minus source alpha otherwise.
      material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
      material.SetFloat("_DstBlend", additive
        ? (float)UnityEngine.Rendering.BlendMode.One
        : (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
      return material;
    }

    static Material SparkleMaterial {
      get {
        // Kept after the first success; a missing texture or shader leaves the field null, so the
        // load is tried again on the next call.
        if (sparkleMaterial != null) return sparkleMaterial;
        var art = Resources.Load<Texture2D>(SparkleResource);
        if (art == null) return null;
        sparkleMaterial = PrintMaterial(
          "VoteCombat floor sparkle (Alba)", art, SparklePrint, additive: false, SparkleQueue);
        return sparkleMaterial;
      }
    }

    /// <summary>
    /// The sparkle over the open floor.
    /// Candidates march across the playable field; those standing close to a feet
    /// cell are skipped, and survivors project into the current shot from the
    /// floor plane. Those that would land too high or off the sides of the screen
    /// are skipped too. Returns how many sparkles were placed.
    /// </summary>
    public static int Scatter(Transform root, Vector3 arenaCenter, float cell,
      IReadOnlyList<(float x, float z)> feet, VoteCombatFramedShot? shot = null,
      float verticalFov = 22f,
      float aspect = 16f / 9f) {
      if (root == null) return 0;
      // Sparkles left by earlier calls are found by name and all switched off first, so every
      // early return below leaves none visible and only the slots placed this time come back on.
      var pool = new List<Transform>();
      foreach (Transform child in root)
        if (child.name == SparkleName) pool.Add(child);
      foreach (var sparkle in pool) sparkle.gameObject.SetActive(false);
      if (feet == null || feet.Count == 0 || shot == null) {
        return 0;
      }
      var material = SparkleMaterial;
      if (material == null) return 0;
      // Only the x span and the lowest z of the feet are needed; the empty case has already
      // returned, so these starting values never reach the placement.
      float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue;
      foreach (var foot in feet) {
        minX = Mathf.Min(minX, foot.x); maxX = Mathf.Max(maxX, foot.x); minZ = Mathf.Min(minZ, foot.z);
      }
      // Compensate for the grid mesh's floor pitch so footprints stay fixed on-screen.
      float pitchStretch = Mathf.Clamp(
        1f / Mathf.Max(0.05f, Mathf.Sin(shot.Value.PitchDegrees * Mathf.Deg2Rad)), 1f, MaxSparkleStretch);
      // Stretch example: pitch 30° gives sin 0.5 and a stretch of 2; pitch 10° gives about 5.8,
      // clamped to 3.2; the 0.05 floor keeps a flat pitch from dividing by zero.
      int used = 0;
      for (int i = 0; i < SparklePattern.Length; i++) {
        var slot = SparklePattern[i];
        // Example: feet x from 2 to 6 and slot x 0.3 give px = lerp(1.8, 6.2, 0.3) = 3.12.
        float px = Mathf.Lerp(minX - 0.2f, maxX + 0.2f, slot.x);
        // Slot z 0 gives minZ + 0.7 and slot z 1 gives minZ − 0.45; with minZ 3 and slot z 0.3, pz
        // = 3 − (−0.355) = 3.355.
        float pz = minZ - Mathf.Lerp(SparkleNear, SparkleFar, slot.z);
        bool clear = true;
        foreach (var foot in feet) {
          float dx = foot.x - px, dz = foot.z - pz;
          // A slot closer than 0.55 to any foot is dropped.
          if (dx * dx + dz * dz < SparkleFootClear * SparkleFootClear) clear = false;
        }
        if (!clear) continue;
        float vcx;
        // The points half a unit either side of the slot are projected, and the slot is skipped if
        // either fails; their separation gives the projected width, and the left point's vy gives
        // the height.
        if (!VoteCombatStageFraming.Project(shot.Value, verticalFov, aspect, px - 0.5f, 0f, pz, out var lvx, out var vy)
            || !VoteCombatStageFraming.Project(shot.Value, verticalFov, aspect, px + 0.5f, 0f, pz, out var rvx, out _)) continue;
        float screenWidthPx = Mathf.Abs(rvx - lvx) * aspect * 1440f;
        // A slot that projects narrower is scaled up: size 54 over a width of 27 gives visibility
        // 2.
        float visibility = slot.size / Mathf.Max(1f, screenWidthPx);
        float halfHeightX = 0.5f * slot.size / 1440f;
        // The sprite is dropped if its top would pass 0.95, or, after dividing by aspect, if it
        // would cross 0.04 or 0.96 horizontally.
        if (vy + halfHeightX > 0.95f) continue;
        vcx = (lvx + rvx) * 0.5f;
        if (vcx - halfHeightX / aspect < 0.04f || vcx + halfHeightX / aspect > 0.96f) continue;
        // Pool entries are reused in order; a new child is created and pooled only once the
        // existing ones run out.
        Transform sparkle = used < pool.Count ? pool[used] : NewSparkle(root, material);
        if (used >= pool.Count) pool.Add(sparkle);
        // px and pz are in cell units from the arena center, lifted slightly so the quad sits
        // above the floor.
        sparkle.position = arenaCenter + new Vector3(px, SparkleLift, pz) * cell;
        // Even slots turn 9° one way and odd slots 9° the other.
        sparkle.rotation = Quaternion.Euler(0f, (i % 2 == 0 ? 1f : -1f) * 9f, 0f);
        // Width follows visibility alone; depth also takes the pitch stretch.
        sparkle.localScale = new Vector3(visibility * cell, 1f, visibility * pitchStretch * cell);
        sparkle.gameObject.SetActive(true);
        used++;
      }
      return used;
    }

    /// <summary>
    /// New sparkle child: it shares the floor quad and the given material, with shadows and probes
    /// off.
    /// </summary>
    static Transform NewSparkle(Transform root, Material material) {
      var go = new GameObject(SparkleName);
      go.transform.SetParent(root, false);
      go.AddComponent<MeshFilter>().sharedMesh = FloorQuad;
      var renderer = go.AddComponent<MeshRenderer>();
      renderer.sharedMaterial = material;
      Quiet(renderer);
      return go.transform;
    }

    /// <summary>
    /// The skirting: a thin dark strip along the foot of the wall.
    /// </summary>
    public static GameObject Skirt(Transform root, Vector3 arenaCenter, float width, float faceZ) {
      if (root == null) return null;
      // The previous strip is removed first, so repeated calls leave only one.
      Remove(root, SkirtingName);
      var material = PrintMaterial("VoteCombat skirting ink", null, SkirtingInk, additive: false, SkirtingQueue);
      if (material == null) return null;
      var go = new GameObject(SkirtingName);
      go.transform.SetParent(root, false);
      // Set in world space at the arena center's x and y, 0.02 toward negative z from faceZ; the
      // wall quad faces negative z.
      go.transform.position = new Vector3(arenaCenter.x, arenaCenter.y, faceZ - 0.02f);
      go.transform.rotation = Quaternion.identity;
      // The wall quad rises from 0 to 1, so its bottom edge sits at arenaCenter.y and the strip
      // stands SkirtingHeight tall.
      go.transform.localScale = new Vector3(width, SkirtingHeight, 1f);
      go.AddComponent<MeshFilter>().sharedMesh = WallQuad;
      var renderer = go.AddComponent<MeshRenderer>();
      renderer.sharedMaterial = material;
      Quiet(renderer);
      return go;
    }

    /// <summary>No shadows, no probes: a print, not a surface.</summary>
    static void Quiet(MeshRenderer renderer) {
      renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      renderer.receiveShadows = false;
      renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
      renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
    }

    static void Remove(Transform root, string name) {
      // Each match is renamed and deactivated before Destroy, because Destroy waits until the end
      // of the frame, and until then a lookup by the old name would still find it.
      for (int i = root.childCount - 1; i >= 0; i--) {
        var child = root.GetChild(i);
        if (child.name != name) continue;
        child.name = name + "_gone";
        child.gameObject.SetActive(false);
        Object.Destroy(child.gameObject);
      }
    }

    /// <summary>
    /// A unit square on the XZ plane, centered at the origin and facing up; it is built once and
    /// shared by every sparkle.
    /// </summary>
    public static Mesh FloorQuad {
      get {
        if (floorQuad != null) return floorQuad;
        floorQuad = new Mesh { name = "VoteCombatFloorQuad" };
        floorQuad.vertices = new[] {
          new Vector3(-0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f),
          new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, -0.5f)
        };
        floorQuad.uv = new[] {
          new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f)
        };
        floorQuad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
        floorQuad.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
        floorQuad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        floorQuad.RecalculateBounds();
        return floorQuad;
      }
    }

    /// <summary>
    /// A unit-wide quad on the XY plane from y 0 to 1, facing negative z; it is built once and
    /// shared.
    /// </summary>
    static Mesh WallQuad {
      get {
        if (wallQuad != null) return wallQuad;
        wallQuad = new Mesh { name = "VoteCombatSkirtingQuad" };
        wallQuad.vertices = new[] {
          new Vector3(-0.5f, 0f, 0f), new Vector3(-0.5f, 1f, 0f),
          new Vector3(0.5f, 1f, 0f), new Vector3(0.5f, 0f, 0f)
        };
        wallQuad.uv = new[] {
          new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f)
        };
        wallQuad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
        wallQuad.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
        wallQuad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        wallQuad.RecalculateBounds();
        return wallQuad;
      }
    }
  }
}
