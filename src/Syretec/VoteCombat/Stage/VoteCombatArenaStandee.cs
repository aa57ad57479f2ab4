using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Syretec.VoteCombat.Stage {
  public static partial class VoteCombatArenaStandee {
    /// <summary>Name of the standee's ground-shadow sprite.</summary>
    public const string ShadowName = "Sprite - Shadow";

    /// <summary>The dithered haze over a dimmed card: the world behind it grows pale and soft.</summary>
    public static readonly Color HazeColor = new Color(0.416f, 0.376f, 0.447f, 1f);
    public const float HazeAmount = 0.34f;
    public const float HazeDesaturation = 0.25f;

    static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
    static readonly int PrintSaturationId = Shader.PropertyToID("_PrintSaturation");

    /// <summary>The color a standee's paper prints carry at rest.</summary>
    public static readonly Color LitPrint = new Color(1.08f, 1.08f, 1.08f, 1f);
    public static Color HazedPrint =>
      new Color(1f - HazeAmount, 1f - HazeAmount, 1f - HazeAmount, 1f);

    /// <summary>Name prefix of the standee's paper surfaces.</summary>
    public const string PaperSurfacePrefix = "Animated paper surface";

    /// <summary>Hides or restores the whole standee; restoring also re-grounds its contact shadow.</summary>
    public static bool SetHidden(GridCharacterVisual visual, bool hidden) {
      if (visual == null) return false;
      // Fading goes first, with no transition time, before the renderers themselves are switched
      // off.
      visual.SetDialogueOcclusionFaded(hidden, 0f);
      HiddenRenderers.Set(visual, hidden);
      // Restoring the renderers does not reapply the shadow's look, so it is grounded again here.
      if (!hidden) GroundContactShadow(visual);
      return true;
    }

    /// <summary>
    /// The standee's own ground shadow, shown with the look last given to it
    /// (the default when none). Returns whether the visual had one.
    /// </summary>
    public static bool GroundContactShadow(GridCharacterVisual visual) {
      if (visual == null) return false;
      // A visual with no stored look gets the default strength 1 and size 1.
      if (!shadowLooks.TryGetValue(visual.GetInstanceID(), out var look))
        return GroundContactShadow(visual, 1f);
      return GroundContactShadow(visual, look.strength, look.size);
    }

    /// <summary>A strengthened (or softened) shadow for one card's pose; 1 is the default.</summary>
    public static bool GroundContactShadow(GridCharacterVisual visual, float strength)
      => GroundContactShadow(visual, strength, 1f);

    /// <summary>Strength and size together; 1 for both is the default look.</summary>
    public static bool GroundContactShadow(GridCharacterVisual visual, float strength, float size) {
      var shadow = ShadowOf(visual);
      if (shadow == null) return false;
      int id = visual.GetInstanceID();
      // Only non-default looks are stored; returning to 1 and 1 forgets the entry so the next
      // grounding uses defaults.
      if (Mathf.Abs(strength - 1f) > 0.0001f || Mathf.Abs(size - 1f) > 0.0001f)
        shadowLooks[id] = (strength, size);
      else
        shadowLooks.Remove(id);
      shadow.gameObject.SetActive(true);
      shadow.enabled = true;
      // Strength scales only the alpha and is clamped to 0..1, so values above 1 cannot darken
      // past ShadowColor.
      var color = ShadowColor; color.a *= Mathf.Clamp01(strength);
      shadow.color = color;
      if (Mathf.Abs(size - 1f) > 0.0001f) {
        // The unscaled size is captured once, on the first resize, so repeated sizes multiply the
        // original rather than compounding.
        if (!shadowBaseScales.ContainsKey(id)) shadowBaseScales[id] = shadow.transform.localScale;
        // Example: a base scale of 1 with size 0.85 becomes 0.85; size is floored at 0.05.
        shadow.transform.localScale = shadowBaseScales[id] * Mathf.Max(0.05f, size);
      } else if (shadowBaseScales.TryGetValue(id, out var baseScale)) {
        shadow.transform.localScale = baseScale;
        shadowBaseScales.Remove(id);
      }
      return true;
    }

    /// <summary>
    /// All three maps are keyed by Unity instance ID and entries are never removed when a visual is
    /// destroyed.
    /// </summary>
    static readonly Dictionary<int, List<Renderer>> hiddenRenderers = new Dictionary<int, List<Renderer>>();
    static readonly Dictionary<int, (float strength, float size)> shadowLooks = new Dictionary<int, (float, float)>();
    static readonly Dictionary<int, Vector3> shadowBaseScales = new Dictionary<int, Vector3>();

    /// <summary>
    /// Remembers exactly which renderers we turned off, so only those are
    /// turned back on.
    /// </summary>
    static class HiddenRenderers {
      public static void Set(GridCharacterVisual visual, bool hidden) {
        int id = visual.GetInstanceID();
        if (hidden) {
          // Hiding twice appends to the same list; only renderers still enabled are recorded, so
          // an already-hidden card adds nothing.
          if (!hiddenRenderers.TryGetValue(id, out var off))
            hiddenRenderers[id] = off = new List<Renderer>();
          foreach (var renderer in visual.GetComponentsInChildren<Renderer>(false)) {
            // Renderers that were off before hiding are left out, so restoring never turns on
            // something that was meant to stay off.
            if (!renderer.enabled) continue;
            renderer.enabled = false;
            off.Add(renderer);
          }
          return;
        }
        if (!hiddenRenderers.TryGetValue(id, out var restore)) return;
        hiddenRenderers.Remove(id);
        // Renderers destroyed while hidden compare equal to null and are skipped.
        foreach (var renderer in restore) if (renderer != null) renderer.enabled = true;
      }
    }

    public static readonly Color ShadowColor = new Color(0.08f, 0.05f, 0.05f, 0.50f);

    /// <summary>Characters that hover above the floor.</summary>
    public static readonly IReadOnlyList<string> HoveringSpecies = new[] { "Imp" };

    /// <summary>The foot drop for hovering characters.</summary>
    public const float HoverFootDrop = 0.26f;

    /// <summary>Ground-shadow strength for a hovering standee.</summary>
    public const float HoverShadowStrength = 0.85f;

    /// <summary>Ground-shadow size for a hovering standee.</summary>
    public const float HoverShadowSize = 0.85f;

    public static bool Hovers(string characterId) => IsOneOf(characterId, HoveringSpecies);

    /// <summary>The foot drop for four-legged characters, well under a hover's.</summary>
    public const float FourLeggedFootDrop = 0.09f;

    /// <summary>Ground-shadow size for a four-legged standee.</summary>
    public const float FourLeggedShadowSize = 1.25f;

    public static readonly IReadOnlyList<string> FourLeggedSpecies = new[] { "Wolf" };

    public static bool FourLegged(string characterId) => IsOneOf(characterId, FourLeggedSpecies);

    /// <summary>The species' foot drop; zero for everyone else.</summary>
    public static float FootDropFor(string characterId) =>
      Hovers(characterId) ? HoverFootDrop : (FourLegged(characterId) ? FourLeggedFootDrop : 0f);

    static bool IsOneOf(string characterId, IReadOnlyList<string> species) {
      if (string.IsNullOrEmpty(characterId)) return false;
      foreach (var species_id in species)
        if (string.Equals(species_id, characterId, System.StringComparison.OrdinalIgnoreCase)) return true;
      return false;
    }

    public static SpriteRenderer ShadowOf(GridCharacterVisual visual) {
      if (visual == null) return null;
      // Inactive children are searched too, since a hidden shadow still has to be found to be
      // shown again.
      foreach (var renderer in visual.GetComponentsInChildren<SpriteRenderer>(true))
        if (renderer.gameObject.name == ShadowName) return renderer;
      return null;
    }

    /// <summary>
    /// Dims or restores the standee's paper surfaces: base color, emission and
    /// print saturation. Returns how many surfaces were painted.
    /// </summary>
    public static int SetDimmed(GridCharacterVisual visual, bool dimmed) {
      if (visual == null) return 0;
      int painted = 0;
      foreach (var renderer in visual.GetComponentsInChildren<MeshRenderer>(true)) {
        if (!renderer.gameObject.name.StartsWith(PaperSurfacePrefix, System.StringComparison.Ordinal))
          continue;
        // sharedMaterial is changed in place, so any other renderer sharing that material is
        // dimmed as well.
        var material = renderer.sharedMaterial;
        if (material == null || !material.HasProperty(BaseColorId)) continue;
        material.SetColor(BaseColorId, dimmed ? HazedPrint : LitPrint);
        if (material.HasProperty(EmissionColorId))
          material.SetColor(EmissionColorId, dimmed ? HazeGlow : Color.clear);
        if (material.HasProperty(PrintSaturationId))
          material.SetFloat(PrintSaturationId, dimmed ? 1f - HazeDesaturation : 1f);
        painted++;
      }
      return painted;
    }
  }
}
